/*
 * Builds the window that offers a claim link and a claim code for continuing on the user's own
 * account, and explains what happens if the user does nothing. The code lives on the controller's
 * Claim object: the form asks for one when it is first shown and none exists, and redraws whenever
 * Claim raises Changed. GetCodeAsync runs one refresh at a time, and the New code button is
 * disabled while it runs. ShowCode is the one place that turns Claim's code, LastError and the
 * busy flag into the code box, the copy button state and the status line.
 */
using Evralix.Core;
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Evralix.App.UI;

/// <summary>
/// Shown once the user has come of age and Evralix has stopped. It offers a link and a claim
/// code for continuing on the user's own account, and explains that doing nothing leaves
/// Evralix off.
/// </summary>
public sealed class GraduationForm : Form
{
    private readonly AgentController _c;
    private readonly TextBox _code;
    private readonly Label _msg;
    private readonly Button _copyCode;
    private readonly Button _newCode;
    /// <summary>
    /// True while a refresh is running. GetCodeAsync reads it to drop overlapping requests, and
    /// ShowCode reads it to show the waiting message.
    /// </summary>
    private bool _busy;

    public GraduationForm(AgentController controller)
    {
        _c = controller;
        Theme.ApplyForm(this, "You are now an adult", new Size(600, 740));
        MinimumSize = new Size(520, 520);

        // May be null. It is only used for the optional ClaimUntil deadline.
        var cfg = _c.Config.Raw.Protection.Graduation;

        // Fixed here and used only in the body text.
        var adultAge = 18;

        // The main part: the link, the code and the steps to continue, and what happens if
        // the user does nothing.
        var scroll = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        scroll.AutoScroll = true;
        scroll.Padding = new Padding(26, 18, 26, 8);
        scroll.BackColor = Theme.Bg;
        scroll.Controls.Add(Theme.Label(Strings.GraduatedBody(adultAge), Theme.Big, Theme.Text, 520));

        var stays = new Theme.CardPanel("If you want to continue", null);
        stays.Controls.Add(Theme.Label("1.  Open this page on any device:", Theme.Base, Theme.Text, 480));
        var linkBox = new TextBox
        {
            ReadOnly = true,
            Text = _c.Claim.ClaimUrl,
            Width = Theme.Px(460),
            Font = Theme.F("Consolas", 13f),
            Margin = new Padding(0, 0, 0, 6),
        };
        stays.Controls.Add(linkBox);
        var copyLink = Theme.Secondary("Copy link", 120);
        // Reads ClaimUrl again on each click rather than copying the text shown in linkBox.
        copyLink.Click += (_, _) => CopyToClipboard(_c.Claim.ClaimUrl);
        stays.Controls.Add(copyLink);
        stays.Controls.Add(Theme.Label("2.  Sign in, or create your own account, and choose to continue for yourself.", Theme.Base, Theme.Text, 480));
        stays.Controls.Add(Theme.Label("3.  Type this code when it asks for it:", Theme.Base, Theme.Text, 480));
        _code = new TextBox
        {
            ReadOnly = true,
            Font = Theme.Mono(24f),
            TextAlign = HorizontalAlignment.Center,
            Width = Theme.Px(300),
            Margin = new Padding(0, 4, 0, 6),
        };
        stays.Controls.Add(_code);
        var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true, WrapContents = false };
        _copyCode = Theme.Primary("Copy code", 130);
        _copyCode.Click += (_, _) => { if (!string.IsNullOrEmpty(_c.Claim.Code)) CopyToClipboard(_c.Claim.Code!); };
        _newCode = Theme.Secondary("New code", 120);
        // Uses the same _busy guard, so clicks during a running request are ignored.
        _newCode.Click += async (_, _) => await GetCodeAsync();
        buttons.Controls.AddRange(new Control[] { _copyCode, _newCode });
        stays.Controls.Add(buttons);
        stays.Controls.Add(_msg = Theme.Label("", Theme.Small, Theme.Muted, 500));
        // ClaimUntil is in Unix milliseconds and is shown in local time. Without it, no deadline
        // line appears.
        if (cfg?.ClaimUntil is long cu)
        {
            stays.Controls.Add(Theme.Label(Strings.GraduatedUntil(DateTimeOffset.FromUnixTimeMilliseconds(cu).ToLocalTime().DateTime),
                Theme.Base, Theme.Text, 480));
        }
        scroll.Controls.Add(stays);

        var walks = new Theme.CardPanel("If you do not want to continue", null);
        walks.Controls.Add(Theme.Label("You don't have to do anything. After the date above Evralix will stay off and delete what it kept. You can also remove it from Windows settings at any time.", Theme.Base, Theme.Text, 480));
        scroll.Controls.Add(walks);

        var bottom = new Panel { Dock = DockStyle.Bottom, Height = 56, BackColor = Theme.Bg, Padding = new Padding(26, 8, 26, 8) };
        var close = Theme.Secondary("Close", 110);
        close.Dock = DockStyle.Right;
        close.Click += (_, _) => Close();
        bottom.Controls.Add(close);

        // WinForms docks later-added controls first, so the header takes the top edge and the
        // bottom panel takes the bottom edge before scroll fills what is left.
        Controls.Add(scroll);
        Controls.Add(bottom);
        Controls.Add(Theme.Header("You are now an adult", "Evralix has stopped. You decide what happens next.", 88));
        CancelButton = close;

        _c.Claim.Changed += OnClaimChanged;
        // Unsubscribing on close stops Claim from calling into a disposed form.
        FormClosed += (_, _) => _c.Claim.Changed -= OnClaimChanged;
        Shown += async (_, _) =>
        {
            // Shows any cached code right away and fetches only when none exists.
            ShowCode();
            if (string.IsNullOrEmpty(_c.Claim.Code)) await GetCodeAsync();
        };
    }

    private void OnClaimChanged()
    {
        // Changed may fire off the UI thread, so the redraw is posted with BeginInvoke. The catch
        // covers a handle that is destroyed between the check and the call.
        try { if (IsHandleCreated && !IsDisposed) BeginInvoke(new Action(ShowCode)); }
        catch (InvalidOperationException) { /* closing */ }
    }

    private void ShowCode()
    {
        var code = _c.Claim.Code;
        _code.Text = string.IsNullOrEmpty(code) ? "" : code!;
        // The copy button is enabled only when there is a code to copy.
        _copyCode.Enabled = !string.IsNullOrEmpty(code);
        _msg.ForeColor = _c.Claim.LastError is null ? Theme.Muted : Theme.Bad;
        // Busy wins over error, and error wins over the replacement hint. For example, a refresh
        // running after a failed one shows red text that reads "Getting your code...".
        _msg.Text = _busy ? "Getting your code..."
            : _c.Claim.LastError is not null ? "Couldn't get a code right now. Check your internet connection and press \"New code\"."
            : string.IsNullOrEmpty(code) ? "" : "A new code replaces the old one. The old code stops working.";
    }

    /// <summary>
    /// Ask the server for a (new) claim code. A new code replaces the old one, so the old
    /// code stops working.
    /// </summary>
    private async Task GetCodeAsync()
    {
        if (_busy) return;
        _busy = true;
        // ShowCode runs before the await so the waiting message appears right away.
        _newCode.Enabled = false;
        ShowCode();
        try { await _c.Claim.RefreshCodeAsync(); }
        finally
        {
            // Runs even if RefreshCodeAsync throws, so the button is never left disabled.
            _busy = false;
            _newCode.Enabled = true;
            ShowCode();
        }
    }

    private static void CopyToClipboard(string text)
    {
        // A failed copy is ignored; the code stays visible on the screen.
        try { Clipboard.SetText(text); } catch (Exception) { /* clipboard busy or absent */ }
    }
}
