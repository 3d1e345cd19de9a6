/*
 * Runs the first-run dialog that links this PC to an account, drawing whatever stage the view
 * model reports and sending button presses to it. The constructor builds the layout. When the
 * dialog is shown, it flashes itself forward, renders, starts the view model and then may begin
 * sign-in polling. Each Changed notification is marshalled to the UI thread with BeginInvoke
 * before Render reads the view model. Every view-model call shares one cancellation token, which
 * is cancelled when the form closes, and the handlers swallow the resulting
 * OperationCanceledException. After the stage reaches paired, a timer closes the dialog with OK.
 */
using System.Runtime.InteropServices;
using Evralix.CloudClient;

namespace Evralix.App.UI;

public sealed class FirstRunForm : Form
{
    private readonly FirstRunViewModel _vm;
    private readonly Label _title, _body, _note, _codeCaption, _waiting;
    private readonly TextBox _code, _entry;
    private readonly Button _primary, _secondary;
    /// <summary>
    /// Passed to every view-model call and cancelled in FormClosed, so pending sign-in or connect
    /// work ends when the dialog goes away.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Started by Render once the view model reports Paired, then fires a single time after 2500 ms
    /// because its Tick handler stops it first.
    /// </summary>
    private readonly System.Windows.Forms.Timer _closeTimer = new() { Interval = 2500 };
    /// <summary>
    /// _polling keeps AfterStepAsync from starting a second RunSignInAsync while one is awaited.
    /// _formatting marks the window in which OnEntryChanged rewrites the text itself.
    /// </summary>
    private bool _polling, _formatting;

    public FirstRunForm(FirstRunViewModel vm,
        Func<SelfNotice, IWin32Window, Task<bool>> askToAccept)
    {
        _title = Theme.Label("", Theme.Title, Theme.Text);
        _body = Theme.Label("", Theme.Big, Theme.Text);
        _note = Theme.Label("", Theme.BigSmall, Theme.Warn);
        _codeCaption = Theme.Label("Your code", Theme.BigSmall, Theme.Muted);
        _waiting = Theme.Label("Waiting for you to finish in the browser...",
            Theme.BigSmall, Theme.Muted);
        _code = new TextBox
        {
            ReadOnly = true, Font = Theme.Mono(28f), TextAlign = HorizontalAlignment.Center,
            Width = Theme.Px(400), AccessibleName = "Your sign-in code"
        };
        // MaxLength 9 allows eight code characters plus the hyphen that OnEntryChanged inserts.
        _entry = new TextBox
        {
            Font = Theme.Mono(28f), TextAlign = HorizontalAlignment.Center,
            Width = Theme.Px(400), MaxLength = 9,
            CharacterCasing = CharacterCasing.Upper, AccessibleDescription = "XXXX-XXXX",
            AccessibleName = "The 8-character code from your parent"
        };
        _primary = Theme.Primary("", 200);
        _secondary = Theme.Secondary("", 300);

        _vm = vm;
        // Binds the callback to this form as the owner window, so the view model can raise the
        // prompt without holding a reference to the form.
        _vm.AskToAccept = (SelfNotice n) => askToAccept(n, this);

        Theme.ApplyForm(this, "Set up Evralix", new Size(620, 620));
        Theme.StyleInput(_code);
        Theme.StyleInput(_entry);

        // Sizable with a scrolling body, so the dialog stays usable on a
        // small display.
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = false;
        MinimizeBox = true;
        TopMost = true;
        Theme.KeepOnScreen(this);

        var flow = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown,
            WrapContents = false, Padding = new Padding(Theme.Px(32), Theme.Px(22),
                Theme.Px(32), Theme.Px(8)), BackColor = Theme.Bg, AutoScroll = true
        };
        flow.Controls.Add(_title);
        flow.Controls.Add(_body);
        flow.Controls.Add(_note);
        _codeCaption.Margin = new Padding(0, Theme.Px(10), 0, Theme.Px(2));
        flow.Controls.Add(_codeCaption);
        _code.Margin = new Padding(0, 0, 0, Theme.Px(8));
        _entry.Margin = new Padding(0, Theme.Px(6), 0, Theme.Px(10));
        flow.Controls.Add(_code);
        flow.Controls.Add(_entry);
        flow.Controls.Add(_waiting);

        var actions = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.LeftToRight, AutoSize = true,
            WrapContents = true, Margin = new Padding(0, Theme.Px(8), 0, 0)
        };
        _primary.Font = Theme.BigBold;
        _secondary.Font = Theme.Big;
        _primary.MinimumSize = new Size(Theme.Px(200), Theme.Px(56));
        _secondary.MinimumSize = new Size(Theme.Px(200), Theme.Px(56));
        actions.Controls.AddRange(new Control[] { _primary, _secondary });
        flow.Controls.Add(actions);
        Controls.Add(flow);
        Controls.Add(Theme.Header("Set up Evralix",
            "Linking this PC to your Evralix account", 92));

        _entry.TextChanged += OnEntryChanged;
        // Enter acts only while the primary button is enabled, which in the Connect stage means
        // eight characters have been typed. SuppressKeyPress keeps the key from reaching the text
        // box.
        _entry.KeyDown += async (_, e) =>
        {
            if (e.KeyCode == Keys.Enter && _primary.Enabled)
            {
                e.SuppressKeyPress = true;
                await OnPrimaryAsync();
            }
        };
        _primary.Click += async (_, _) => await OnPrimaryAsync();
        _secondary.Click += async (_, _) => await OnSecondaryAsync();
        AcceptButton = _primary;

        _closeTimer.Tick += (_, _) =>
        {
            _closeTimer.Stop();
            DialogResult = DialogResult.OK;
            Close();
        };

        _vm.Changed += OnChanged;
        // Unsubscribing stops later Changed events from queueing Render on a closed form, and
        // cancelling the token ends any awaited view-model call.
        FormClosed += (_, _) =>
        {
            _vm.Changed -= OnChanged;
            _cts.Cancel();
            _closeTimer.Dispose();
        };

        // StartAsync runs before AfterStepAsync, so polling begins only if starting lands the view
        // model in the SignIn stage.
        Shown += async (_, _) =>
        {
            ComeToFront();
            Render();
            try
            {
                await _vm.StartAsync(_cts.Token);
                await AfterStepAsync();
            }
            catch (OperationCanceledException) { }
        };

        // Fills the labels before the window is first shown. Render runs again on Shown, once the
        // handle exists.
        Render();
    }

    /// <summary>
    /// Activates the dialog, brings it forward and flashes its window and
    /// taskbar button so it gets noticed.
    /// </summary>
    private void ComeToFront()
    {
        try
        {
            Activate();
            BringToFront();
            // Windows requires cbSize to be the marshalled size of the struct.
            var info = new FLASHWINFO
            {
                cbSize = (uint)Marshal.SizeOf<FLASHWINFO>(),
                hwnd = Handle,
                dwFlags = 0x0000000F, // FLASHW_ALL | FLASHW_TIMERNOCF
                uCount = 5,
                dwTimeout = 0
            };
            FlashWindowEx(ref info);
        }
        catch (Exception) { }
    }

    [DllImport("user32.dll")]
    private static extern bool FlashWindowEx(ref FLASHWINFO pwfi);

    [StructLayout(LayoutKind.Sequential)]
    private struct FLASHWINFO
    {
        public uint cbSize;
        public nint hwnd;
        public uint dwFlags;
        public uint uCount;
        public uint dwTimeout;
    }

    /// <summary>
    /// Keeps the single-use code in the canonical XXXX-XXXX display form.
    /// The _formatting flag stops TextChanged from re-entering while Text
    /// is being rewritten.
    /// </summary>
    private void OnEntryChanged(object? sender, EventArgs e)
    {
        if (_formatting) return;
        _formatting = true;
        // Removes separators and lowercase before regrouping. For example, typing "ab12-cd3"
        // becomes "AB12CD3" and then "AB12-CD3". A pasted "ABCD12345" is cut to eight characters
        // and shown as "ABCD-1234".
        var digits = new string(_entry.Text.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        if (digits.Length > 8) digits = digits[..8];
        var formatted = digits.Length <= 4 ? digits : digits[..4] + "-" + digits[4..];
        if (formatted != _entry.Text)
        {
            _entry.Text = formatted;
            // Rewriting Text would otherwise move the caret, so it is put back at the end.
            _entry.SelectionStart = formatted.Length;
        }
        _formatting = false;
        // Outside the Connect stage the button stays enabled. In Connect it needs exactly eight
        // code characters.
        _primary.Enabled = _vm.Stage != FirstRunStage.Connect || digits.Length == 8;
    }

    private void OnChanged()
    {
        try
        {
            // BeginInvoke needs a window handle. If the handle is destroyed between the check and
            // the call, the InvalidOperationException is dropped and that render is skipped.
            if (IsHandleCreated && !IsDisposed) BeginInvoke(Render);
        }
        catch (InvalidOperationException) { }
    }

    private void Render()
    {
        if (IsDisposed) return;
        _title.Text = _vm.Title;
        _body.Text = _vm.Body;
        _note.Text = _vm.Note ?? "";
        _note.Visible = !string.IsNullOrEmpty(_vm.Note);
        var signIn = _vm.Stage == FirstRunStage.SignIn;
        var connect = _vm.Stage == FirstRunStage.Connect;
        _code.Visible = _codeCaption.Visible = signIn;
        _entry.Visible = connect;
        _waiting.Visible = signIn;
        _code.Text = _vm.UserCode ?? "";
        _primary.Visible = _vm.PrimaryVisible;
        _primary.Text = _vm.PrimaryText;
        _secondary.Visible = _vm.SecondaryVisible;
        _secondary.Text = _vm.SecondaryText;

        var digits = new string(_entry.Text.Where(char.IsLetterOrDigit).ToArray());
        // Applies the same eight-character rule as OnEntryChanged and also disables the button
        // while the stage is Checking or Paired.
        _primary.Enabled = connect
            ? digits.Length == 8
            : _vm.Stage is not (FirstRunStage.Checking or FirstRunStage.Paired);
        if (connect && !_entry.Focused) _entry.Focus();

        // Checking Enabled keeps repeated renders from restarting the close countdown.
        if (_vm.Paired && !_closeTimer.Enabled) _closeTimer.Start();
    }

    private async Task OnPrimaryAsync()
    {
        try
        {
            // Stages not listed here do nothing before AfterStepAsync runs.
            switch (_vm.Stage)
            {
                case FirstRunStage.ConfirmTicket:
                    await _vm.ContinueAsync(_cts.Token);
                    break;
                case FirstRunStage.Connect:
                    await _vm.ConnectWithCodeAsync(_entry.Text, _cts.Token);
                    break;
                case FirstRunStage.SignIn:
                    // Copying returns straight away, without AfterStepAsync, and clipboard errors
                    // are ignored.
                    try { Clipboard.SetText(_vm.CopyCode() ?? ""); }
                    catch (Exception) { }
                    return;
                case FirstRunStage.Offline:
                case FirstRunStage.Failed:
                    await _vm.RetryAsync(_cts.Token);
                    break;
                case FirstRunStage.Paired:
                    DialogResult = DialogResult.OK;
                    Close();
                    return;
            }
            // Any step that leaves the view model in SignIn starts the polling loop here.
            await AfterStepAsync();
        }
        catch (OperationCanceledException) { }
    }

    private async Task OnSecondaryAsync()
    {
        try
        {
            if (_vm.Stage == FirstRunStage.ConfirmTicket)
            {
                await _vm.NotRightAsync(_cts.Token);
                await AfterStepAsync();
                return;
            }
            if (_vm.Stage == FirstRunStage.Connect)
            {
                // Switch back to signing in through the browser.
                await _vm.UseBrowserLoginAsync(_cts.Token);
                await AfterStepAsync();
                return;
            }
            // In any other stage the secondary button does nothing.
            if (_vm.Stage == FirstRunStage.SignIn) _vm.OpenBrowser();
        }
        catch (OperationCanceledException) { }
    }

    private async Task AfterStepAsync()
    {
        // Makes the call safe to repeat after every step: it starts polling only once, and only in
        // the SignIn stage.
        if (_polling || _vm.Stage != FirstRunStage.SignIn) return;
        _polling = true;
        try { await _vm.RunSignInAsync(_cts.Token); }
        catch (OperationCanceledException) { }
        finally { _polling = false; }
    }
}
