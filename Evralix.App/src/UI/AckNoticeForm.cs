/*
 * Shows a notice that the user can leave only by pressing its one button. The body is split on
 * newlines into one label per line, and an optional note is shown in smaller, muted text below it.
 * Pressing the button sets the acknowledged flag, sets the OK result and closes the form.
 * OnFormClosing turns away other closes until then, so callers can read Acknowledged after the
 * form closes to learn whether the button was used.
 */
namespace Evralix.App.UI;

public sealed class AckNoticeForm : Form
{
    private bool _acknowledged;

    public bool Acknowledged => _acknowledged;

    public AckNoticeForm(string windowTitle, string heading, string body, string note, string buttonText)
    {
        Theme.ApplyForm(this, windowTitle, new Size(560, 430));
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        // Without a control box there is no title-bar close button, so the button below is the
        // visible way out.
        ControlBox = false;
        ShowInTaskbar = true;
        TopMost = true;
        AccessibleName = windowTitle;
        AccessibleDescription = heading;

        var content = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false,
            AutoScroll = true, Padding = new Padding(28, 20, 28, 8), BackColor = Theme.Bg
        };
        // A blank line, as in "a\n\nb", becomes a 6-pixel spacer label rather than an empty text
        // label, which keeps paragraphs apart.
        foreach (var line in body.Split('\n'))
        {
            content.Controls.Add(line.Length > 0
                ? Theme.Label(line, Theme.Big, Theme.Text, 490)
                : new Label { Height = 6, Width = 10 });
        }
        if (!string.IsNullOrWhiteSpace(note))
            content.Controls.Add(Theme.Label(note, Theme.Small, Theme.Muted, 490));

        var bar = new Panel { Dock = DockStyle.Bottom, Height = 70, BackColor = Theme.Bg, Padding = new Padding(28, 12, 28, 12) };
        var ok = Theme.Primary(buttonText, 260);
        ok.Dock = DockStyle.Left;
        ok.AccessibleName = buttonText;
        // The flag is set before Close so that OnFormClosing lets this close through.
        ok.Click += (_, _) => { _acknowledged = true; DialogResult = DialogResult.OK; Close(); };
        bar.Controls.Add(ok);
        AcceptButton = ok;

        // The fill panel is added first and the edge-docked bar and header after it. Docking works
        // from the end of the collection, so the header and bar claim their edges before the
        // content fills the rest.
        Controls.Add(content);
        Controls.Add(bar);
        Controls.Add(Theme.Header(heading, "", 76));
        Shown += (_, _) => ok.Focus();
    }

    // Until the button is pressed, a close by the user (or with no stated reason)
    // is refused, so the notice cannot be skipped.
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (!_acknowledged && e.CloseReason is CloseReason.UserClosing or CloseReason.None)
        {
            e.Cancel = true;
            return;
        }
        base.OnFormClosing(e);
    }
}
