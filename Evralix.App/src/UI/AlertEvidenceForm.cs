/*
 * Shows one alert's LocalEvidence. When there are frames, a picture box shows them one at a time,
 * with Previous and Next moving the index _i. When there are text lines, a time-ordered chat list
 * is shown. Null evidence, or evidence with neither frames nor text, gets a single message
 * instead. ShowFrame decodes each frame's JPEG bytes into a new Bitmap, disposes the one it
 * replaces, and updates the counter and buttons. The last Bitmap is released when the form closes.
 */
namespace Evralix.App.UI;

using Evralix.Core;

// Shows the screenshots and chat text kept on this computer for one alert.
public sealed class AlertEvidenceForm : Form
{
    private readonly LocalEvidence? _ev;
    /// <summary>
    /// Index of the frame on screen, set only by ShowFrame.
    /// </summary>
    private int _i;
    private readonly PictureBox _pic = new() { SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Black, Width = 560, Height = 315, Margin = new Padding(0, 0, 0, 6) };
    private readonly Label _count = Theme.Label("", Theme.Small, Theme.Muted, 300);
    private readonly Button _prev = Theme.Secondary("Previous", 110), _next = Theme.Secondary("Next", 110);

    public AlertEvidenceForm(string alertHeadline, LocalEvidence? evidence)
    {
        _ev = evidence;
        Theme.ApplyForm(this, "Screenshots Evralix kept", new Size(620, 720));
        MinimumSize = new Size(560, 480);

        var panel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false,
            AutoScroll = true, Padding = new Padding(22, 16, 22, 8), BackColor = Theme.Bg
        };
        panel.Controls.Add(Theme.Label(alertHeadline, Theme.Bold, Theme.Text, 560));

        if (evidence == null || (evidence.Frames.Count == 0 && evidence.TextLines.Count == 0))
        {
            panel.Controls.Add(Theme.Label("No screenshots or text were kept for this alert, or they were already deleted.", Theme.Base, Theme.Muted, 560));
        }
        else
        {
            if (evidence.Frames.Count > 0)
            {
                panel.Controls.Add(_pic);
                var nav = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, 10) };
                _prev.Click += (_, _) => Go(-1);
                _next.Click += (_, _) => Go(1);
                nav.Controls.AddRange([_prev, _next, _count]);
                _count.Margin = new Padding(12, 10, 0, 0);
                panel.Controls.Add(nav);
                // The first frame is shown at once so the box and counter are filled and Previous
                // starts disabled.
                ShowFrame(0);
            }
            if (evidence.TextLines.Count > 0)
            {
                panel.Controls.Add(Theme.Label("The chat around that time (names hidden)", Theme.Bold, Theme.Text, 560));
                var box = new ListBox
                {
                    Width = 560, Height = 220, Font = Theme.Base, BorderStyle = BorderStyle.FixedSingle, IntegralHeight = false,
                    HorizontalScrollbar = true
                };
                // Lines are sorted by their Unix-millisecond time and shown in local short-time
                // format. A line counts as "You" when Child is true or Who is "CHILD"; all others
                // go through Strings.AlertSpeaker.
                foreach (var l in evidence.TextLines.OrderBy(l => l.T))
                    box.Items.Add($"{DateTimeOffset.FromUnixTimeMilliseconds(l.T).ToLocalTime():t}  {(l.Child is true || l.Who == "CHILD" ? "You" : Strings.AlertSpeaker(l.Who))}: {l.Text}");
                panel.Controls.Add(box);
            }
        }

        var bar = new Panel { Dock = DockStyle.Bottom, Height = 56, BackColor = Theme.Bg, Padding = new Padding(22, 8, 22, 8) };
        var close = Theme.Secondary("Close", 110); close.Dock = DockStyle.Right;
        close.Click += (_, _) => Close();
        bar.Controls.Add(close);
        Controls.Add(panel);
        Controls.Add(bar);
        Controls.Add(Theme.Header("Screenshots Evralix kept", "Kept on this computer, encrypted, and removed with the alert.", 88));
        CancelButton = close;
        // The Bitmap made in ShowFrame is owned by this form and is freed here.
        FormClosed += (_, _) => { _pic.Image?.Dispose(); _pic.Image = null; };
    }

    /// <summary>
    /// The target index is clamped to 0..Count-1. For example, with 3 frames, Next from index 2
    /// gives 3, which clamps to 2, and Previous from 0 clamps to 0.
    /// </summary>
    private void Go(int d) => ShowFrame(Math.Clamp(_i + d, 0, (_ev?.Frames.Count ?? 1) - 1));

    private void ShowFrame(int i)
    {
        if (_ev == null || _ev.Frames.Count == 0) return;
        _i = i;
        var f = _ev.Frames[i];
        try
        {
            // Image.FromStream needs its stream for the life of the image. Copying into a new
            // Bitmap lets both the stream and the decoded image be disposed at the end of this
            // block.
            using var ms = new MemoryStream(f.Jpeg);
            using var img = Image.FromStream(ms);
            // The new image is assigned before the old one is disposed, so the box never holds a
            // disposed image.
            var old = _pic.Image;
            _pic.Image = new Bitmap(img);
            old?.Dispose();
        }
        catch (Exception) { _pic.Image = null; }
        // The position is shown 1-based: index 0 of 4 frames is passed as ShotsCount(1, 4).
        _count.Text = $"{Strings.ShotsCount(i + 1, _ev.Frames.Count)}  -  {DateTimeOffset.FromUnixTimeMilliseconds(f.Ts).ToLocalTime():t}";
        _prev.Enabled = i > 0;
        // With a single frame, both buttons end up disabled.
        _next.Enabled = i < _ev.Frames.Count - 1;
    }
}
