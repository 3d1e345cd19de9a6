/*
 * Prompts for a numeric PIN and checks it with a ParentPinGate. The dialog closes with OK when the
 * gate reports the PIN verified or no PIN set. While the gate reports a LockedUntil time, a
 * one-second timer keeps calling RefreshLock, which keeps input disabled and shows the lock
 * message, then unlocks the input once the time clears. PinPrompt.Authorize wraps the dialog: it
 * returns true without prompting when no PIN is set, otherwise it returns whether the dialog ended
 * with OK. The self flag changes only the wording.
 */
using Evralix.CloudClient;

namespace Evralix.App.UI;

/// <summary>One reusable prompt for parent-only actions.</summary>
public sealed class PinDialog : Form
{
    private readonly ParentPinGate _gate;
    private readonly TextBox _pin = new();
    private readonly Button _ok = Theme.Primary("Confirm", 130);
    private readonly Label _msg = Theme.Label("", Theme.Small, Theme.Bad, 340);
    /// <summary>
    /// Runs only while a lock is in effect. RefreshLock starts and stops it, and it is disposed
    /// when the form closes.
    /// </summary>
    private readonly System.Windows.Forms.Timer _lockTimer = new() { Interval = 1000 };

    public PinDialog(ParentPinGate gate, string action, bool self = false)
    {
        _gate = gate;
        Theme.ApplyForm(this, self ? "Your PIN" : "Parent PIN", new Size(420, 330));
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = true;
        TopMost = true;

        var body = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false,
            Padding = new Padding(28, 20, 28, 10), BackColor = Theme.Bg,
        };
        body.Controls.Add(Theme.Label(self ? Strings.PinPromptSelf(action) : Strings.PinPrompt(action), Theme.Base, Theme.Text, 360));

        _pin.UseSystemPasswordChar = true;
        _pin.MaxLength = 12;
        _pin.Font = Theme.F("Segoe UI", 16);
        _pin.Width = Theme.Px(360);
        _pin.TextAlign = HorizontalAlignment.Center;
        _pin.Margin = new Padding(0, 8, 0, 6);
        _pin.KeyPress += (_, e) =>
        {
            // Control characters such as Backspace pass through; every other non-digit keystroke
            // is dropped.
            if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar)) e.Handled = true; // numeric PIN
        };
        _pin.KeyDown += (_, e) =>
        {
            // Enter is routed to ConfirmAsync directly, with the keystroke suppressed so it does
            // not reach the textbox.
            if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; _ = ConfirmAsync(); }
        };
        body.Controls.Add(_pin);
        body.Controls.Add(_msg);

        var buttons = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.LeftToRight, AutoSize = true, Margin = new Padding(0, 6, 0, 0),
        };
        _ok.Click += async (_, _) => await ConfirmAsync();
        var cancel = Theme.Secondary("Cancel");
        cancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        buttons.Controls.AddRange(new Control[] { _ok, cancel });
        body.Controls.Add(buttons);

        Controls.Add(body);
        Controls.Add(Theme.Header(self ? "Your PIN" : "Parent PIN", self ? "The PIN you set for yourself" : "This needs a parent", 76));
        CancelButton = cancel;
        AcceptButton = _ok;

        _lockTimer.Tick += (_, _) => RefreshLock();
        // Checking the lock on Shown disables input at once if the gate was already locked before
        // the dialog opened.
        Shown += (_, _) => { RefreshLock(); _pin.Focus(); };
        FormClosed += (_, _) => _lockTimer.Dispose();
    }

    private void RefreshLock()
    {
        // The else branch acts only when the input had been disabled by a lock. When no lock is in
        // effect and input is already enabled, nothing changes, so a wrong-PIN message stays
        // visible.
        if (_gate.LockedUntil is { } until)
        {
            _pin.Enabled = false;
            _ok.Enabled = false;
            _lockTimer.Start();
            _msg.Text = Strings.PinLocked(until.ToLocalTime().DateTime);
        }
        else if (!_pin.Enabled)
        {
            _pin.Enabled = true;
            _ok.Enabled = true;
            _msg.Text = "";
            _lockTimer.Stop();
            _pin.Focus();
        }
    }

    private async Task ConfirmAsync()
    {
        if (!_ok.Enabled) return;
        // The text is read before the textbox is disabled and the gate is awaited.
        var entered = _pin.Text;
        _ok.Enabled = false;
        _pin.Enabled = false;
        var result = await _gate.VerifyAsync(entered);
        // Input is re-enabled before the outcome is checked. The default branch then calls
        // RefreshLock, which disables it again if the gate now reports a lock.
        _pin.Enabled = true;
        _ok.Enabled = true;

        switch (result.Outcome)
        {
            case PinOutcome.Verified:
            // Treated the same as a correct PIN, in line with Authorize letting the action through
            // when no PIN exists.
            case PinOutcome.NoPinSet:
                DialogResult = DialogResult.OK;
                Close();
                return;
            case PinOutcome.Wrong:
                _msg.Text = Strings.PinWrong(result.AttemptsLeft);
                break;
            default: // cooldown or locked
                RefreshLock();
                break;
        }
        // The field is cleared after every failed attempt, whether the PIN was wrong or a lock
        // applies.
        _pin.Clear();
        _pin.Focus();
    }
}

/// <summary>Asks for the parent PIN before a parent-only action.</summary>
public static class PinPrompt
{
    public static bool Authorize(ParentPinGate gate, string action, IWin32Window? owner = null)
    {
        // With no PIN configured, the user is told and the action is allowed without showing the
        // dialog.
        if (!gate.IsPinSet)
        {
            MessageBox.Show(owner, "No parent PIN is set up yet, so anyone can do this for now.\n\nAsk your parent to set a PIN in the Evralix parent portal.", "Evralix", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return true; // nothing to gate against yet
        }
        // using disposes the dialog after ShowDialog returns, since a form shown modally is not
        // disposed when it closes.
        using var dialog = new PinDialog(gate, action);
        return dialog.ShowDialog(owner) == DialogResult.OK;
    }
}
