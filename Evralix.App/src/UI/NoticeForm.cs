using Evralix.App.Web;
using Evralix.CloudClient;

namespace Evralix.App.UI;

/// <summary>The full notice: what Evralix does, what it looks for and never does, who sees what, what is on and off.</summary>
public sealed class NoticeForm : Form
{
    public bool Acknowledged { get; private set; }

    /// <param name="teenAck">The teen confirms having read it (the cloud asked for it).</param>
    /// <param name="live">The purposes switched on here; null uses the notice's own word for each.</param>
    public NoticeForm(ChildNotice n, bool teenAck, string? childName, IReadOnlyCollection<string>? live, bool adult)
    {
        var f = SnapshotBuilder.FullNotice(n, adult, live);
        Theme.ApplyForm(this, "About Evralix", new Size(680, 640));
        MinimizeBox = false;
        var body = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true,
            Padding = new Padding(Theme.Px(28), Theme.Px(16), Theme.Px(28), Theme.Px(8)), BackColor = Theme.Bg,
        };
        void Say(string? t, Font? font = null, Color? c = null) { if (!string.IsNullOrWhiteSpace(t)) body.Controls.Add(Theme.Label(t!, font, c, 600)); }
        void Section(string head, IEnumerable<string>? lines)
        {
            var l = lines?.Where(x => !string.IsNullOrWhiteSpace(x)).ToList() ?? [];
            if (l.Count == 0) return;
            Say(head, Theme.H2);
            foreach (var x in l) Say("•  " + x, Theme.Base);
        }
        Say(adult ? f.Subtitle : Strings.NoticeShortGreeting(childName) + " " + f.Subtitle, Theme.Big);
        foreach (var p in f.Paragraphs) Say(p);
        Section("What Evralix looks for", f.LooksFor);
        Section("What Evralix does not do", f.DoesNot);
        if (f.WhoSees != null) Section("Who sees what", [f.WhoSees]);
        Section("What is switched on", f.On);
        Section("What is switched off", f.Off);
        Say(f.Talk, Theme.Small, Theme.Muted);

        var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, BackColor = Theme.Bg, Padding = new Padding(Theme.Px(28), Theme.Px(8), Theme.Px(28), Theme.Px(8)) };
        var ok = Theme.Primary(teenAck ? "I have read this" : "Close", 200);
        ok.Click += (_, _) => { Acknowledged = teenAck; DialogResult = DialogResult.OK; Close(); };
        bar.Controls.Add(ok);
        AcceptButton = ok;
        Controls.Add(body);
        Controls.Add(bar);
        Controls.Add(Theme.Header(string.IsNullOrWhiteSpace(f.Title) ? "What Evralix does" : f.Title, "The full notice", 76));
        Theme.KeepOnScreen(this);
    }
}

/// <summary>The short notice shown before Evralix starts (and whenever it changes): what it does, who sees what, and the
/// acknowledgement or acceptance when one is asked for.</summary>
public sealed class NoticeSummaryForm : Form
{
    public bool Acknowledged { get; private set; }

    public NoticeSummaryForm(ChildNotice n, string? childName, string mode, bool needAck, bool adult, bool childCanReadAlerts)
    {
        var u = SnapshotBuilder.Notice(new NoticeContext(n, needAck, adult, childName ?? "", mode, childCanReadAlerts))!;
        Theme.ApplyForm(this, adult ? "Before Evralix starts" : "About Evralix", new Size(620, 520));
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        var body = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true,
            Padding = new Padding(Theme.Px(28), Theme.Px(16), Theme.Px(28), Theme.Px(8)), BackColor = Theme.Bg,
        };
        body.Controls.Add(Theme.Label(u.What, Theme.Big, Theme.Text, 550));
        body.Controls.Add(Theme.Label(u.Who, Theme.Base, Theme.Text, 550));
        body.Controls.Add(Theme.Link(u.FullText, () =>
        {
            using var full = new NoticeForm(n, false, childName, null, adult);
            full.ShowDialog(this);
        }, Theme.Base));
        if (u.Explain != null) body.Controls.Add(Theme.Label(u.Explain, Theme.Small, Theme.Muted, 550));

        var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, BackColor = Theme.Bg, Padding = new Padding(Theme.Px(28), Theme.Px(8), Theme.Px(28), Theme.Px(8)) };
        var ok = Theme.Primary(u.OkText, 220);
        ok.Click += (_, _) => { Acknowledged = true; DialogResult = DialogResult.OK; Close(); };
        bar.Controls.Add(ok);
        if (u.NotNowText != null)
        {
            var no = Theme.Secondary(u.NotNowText, 140);
            no.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
            bar.Controls.Add(no);
        }
        AcceptButton = ok;
        Controls.Add(body);
        Controls.Add(bar);
        Controls.Add(Theme.Header(u.Greeting, "Evralix", 76));
    }

    /// <summary>Who sees the alerts, in the notice's words where it has some.</summary>
    public static string WhoLine(string mode, string? whoSeesWhat, bool childCanReadAlerts)
    {
        if (mode != "guardian") return Strings.ModeText(mode);
        var who = string.IsNullOrWhiteSpace(whoSeesWhat) ? Strings.ModeText(mode) : whoSeesWhat!.TrimEnd();
        return childCanReadAlerts ? who + " You can read these alerts here too." : who;
    }
}
