/*
 * Collects an 8-character pairing code, shows it as XXXX-XXXX while it is typed, and passes it to
 * a caller-supplied async delegate. A null result closes the form with DialogResult.OK; any other
 * string is shown as the error and the inputs are unlocked for another try. Enter and the Connect
 * button both go through ConnectAsync. ConnectAsync uses the Connect button's Enabled flag as its
 * guard, so a short code or a second submit while a request is pending is ignored.
 */
namespace Evralix.App.UI;

public sealed class PairingForm : Form
{
    private readonly Func<string, Task<string>> _pair;
    private readonly TextBox _code = new();
    private readonly Button _connect = Theme.Primary("Connect", 150);
    private readonly Button _cancel = Theme.Secondary("Not now");
    private readonly Label _msg = Theme.Label("", Theme.Small, Theme.Bad, 400);
    /// <summary>
    /// Set while OnCodeChanged rewrites the text, because assigning _code.Text raises TextChanged
    /// again and would otherwise re-enter the handler.
    /// </summary>
    private bool _formatting;

    /// <param name="pair">async (code) → null on success, or a friendly error message</param>
    public PairingForm(Func<string, Task<string>> pair, string? initialError = null) : base()
    {
        _pair = pair;
        Theme.ApplyForm(this, "Connect this computer to Evralix", new Size(480, 540));
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;

        var body = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false,
            Padding = new Padding(28, 22, 28, 12), BackColor = Theme.Bg,
        };
        body.Controls.Add(Theme.Label("Enter the code from your parent", Theme.H2));
        body.Controls.Add(Theme.Label(
            "Ask your parent to open the Evralix parent portal, choose your profile, then \"Add a device\". It shows an 8-character code that works for 15 minutes.",
            Theme.Base, Theme.Muted, 420));
        body.Controls.Add(Theme.Label("Setting Evralix up for yourself? Use the 8-character code from your own Evralix account (\"Add a device\"). You will read and accept a short notice first.", Theme.Small, Theme.Muted, 420));

        _code.Font = Theme.Mono(24);
        _code.TextAlign = HorizontalAlignment.Center;
        // Eight code characters plus the hyphen that OnCodeChanged inserts.
        _code.MaxLength = 9; // XXXX-XXXX
        _code.CharacterCasing = CharacterCasing.Upper;
        _code.Width = 420;
        _code.Margin = new Padding(0, 10, 0, 6);
        _code.BorderStyle = BorderStyle.FixedSingle;
        _code.AccessibleDescription = "XXXX-XXXX";
        _code.TextChanged += OnCodeChanged;
        _code.KeyDown += (_, e) =>
        {
            // SuppressKeyPress keeps the Enter keystroke out of the textbox. The task is discarded
            // because ConnectAsync reports its own errors in _msg.
            if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; _ = ConnectAsync(); }
        };
        body.Controls.Add(_code);

        _msg.Text = initialError ?? "";
        _msg.Margin = new Padding(0, 4, 0, 8);
        body.Controls.Add(_msg);

        var buttons = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.LeftToRight, AutoSize = true,
            Margin = new Padding(0, 4, 0, 14),
        };
        _connect.Click += async (_, _) => await ConnectAsync();
        _cancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        // Starts disabled; only OnCodeChanged turns it on, once exactly 8 letters or digits are
        // present.
        _connect.Enabled = false;
        buttons.Controls.AddRange(new Control[] { _connect, _cancel });
        body.Controls.Add(buttons);

        // Trust note: what Evralix will show.
        var note = new Panel { Width = 420, Height = 84, BackColor = Color.White, Padding = new Padding(14, 10, 14, 8) };
        var noteTxt = Theme.Label(
            "Evralix is visible by design. After you connect, you will see a notice about what it does, and the lantern icon is shown in the taskbar while Evralix is running. You can open \"What Evralix monitors\" at any time.",
            Theme.Small, Theme.Muted, 392);
        note.Controls.Add(noteTxt);
        note.Paint += (_, e) => { using var p = new Pen(Theme.Border); e.Graphics.DrawRectangle(p, 0, 0, note.Width - 1, note.Height - 1); };
        body.Controls.Add(note);

        Controls.Add(body);
        Controls.Add(Theme.Header("Connect this computer", "Set up Evralix on this computer", 88));
        AcceptButton = _connect;
        CancelButton = _cancel;

        Shown += (_, _) => _code.Focus();
    }

    /// <summary>Group the pairing code as XXXX-XXXX while typing; enable Connect at 8 chars.</summary>
    private void OnCodeChanged(object? sender, EventArgs e)
    {
        if (_formatting) return;
        _formatting = true;
        // Strips everything but letters and digits and uppercases the rest. For example, "ab-12
        // cd34x" gives "AB12CD34X", which is cut to "AB12CD34" and formatted as "AB12-CD34".
        var raw = new string(_code.Text.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        if (raw.Length > 8) raw = raw[..8];
        var formatted = raw.Length <= 4 ? raw : raw[..4] + "-" + raw[4..];
        // Writing back only when the text differs avoids needless updates. The caret is moved to
        // the end because replacing the text would otherwise reset its position.
        if (formatted != _code.Text)
        {
            _code.Text = formatted;
            _code.SelectionStart = formatted.Length;
        }
        _connect.Enabled = raw.Length == 8;
        _formatting = false;
    }

    private async Task ConnectAsync()
    {
        // Blocks Enter presses that arrive before the code is complete or while a request is
        // already running.
        if (!_connect.Enabled) return;
        _connect.Enabled = false;
        _code.Enabled = false;
        _cancel.Enabled = false;
        _msg.ForeColor = Theme.Muted;
        _msg.Text = "Connecting...";
        string? error;
        // The delegate receives the formatted text, hyphen included (e.g. "AB12-CD34"). Any
        // exception it throws is turned into a generic message instead of escaping the event
        // handler.
        try { error = await _pair(_code.Text); }
        catch { error = "Something went wrong. Please try again."; }

        if (error is null) // success
        {
            DialogResult = DialogResult.OK;
            Close();
            return;
        }
        _msg.ForeColor = Theme.Bad;
        _msg.Text = error;
        _code.Enabled = true;
        _cancel.Enabled = true;
        // Connect can be re-enabled directly because the code field still holds the same 8
        // characters.
        _connect.Enabled = true;
        // Selecting the whole code lets the user retype it straight away.
        _code.SelectAll();
        _code.Focus();
    }
}
