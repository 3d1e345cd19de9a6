/*
 * Builds the on-screen view of one opened alert from WinForms controls: a tinted head, a summary
 * area that scrolls once it grows too tall, the chat timeline and a row of action buttons. The
 * constructor lays everything out once from the AlertVm. It wires buttons that call back into
 * AlertsViewModel and raise Changed so the owner can refresh. CapSummary recomputes the summary's
 * height on each resize. BuildTimeline rebuilds the chat from scratch whenever the fold toggle
 * flips _expanded, then scrolls to where the concern starts.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using static Evralix.App.UI.Widgets;

namespace Evralix.App.UI;

/// One alert, opened: a head line with the same severity band the row had, a plain summary
/// with what to do and where to get help, then a timeline of the chat with the lines
/// Evralix flagged marked. Earlier messages fold behind a toggle.
public sealed class AlertDetailPanel : Panel
{
    private readonly AlertsViewModel _vm;
    private readonly AlertVm _a;
    /// <summary>
    /// _timelineHost is the scrolling viewport, while _timeline inside it sizes itself to its rows,
    /// so scrolling happens on the host.
    /// </summary>
    private readonly Panel _timelineHost;
    private readonly FlowLayoutPanel _timeline;
    private readonly Panel _summary;
    private readonly FlowLayoutPanel _summaryFlow;
    /// <summary>
    /// Each group is bound to the panel its labels sit in, and summary and timeline labels are
    /// registered with the matching one.
    /// </summary>
    private readonly WrapGroup _summaryWrap, _timelineWrap;
    /// <summary>
    /// True while earlier messages are unfolded; it is passed to AlertTimeline.Build and flipped by
    /// the fold toggle.
    /// </summary>
    private bool _expanded;
    /// Confirms deleting the alert.
    public Func<string, bool> Confirm { get; set; }
    /// <summary>
    /// Raised after the alert is marked reviewed or deleted, so the owner can reload its list or
    /// close this panel.
    /// </summary>
    public event Action Changed;
    /// <summary>
    /// Lets the owner tell which alert this panel shows.
    /// </summary>
    public string AlertId => _a.Id;

    public AlertDetailPanel(AlertsViewModel vm, AlertVm alert,
        IWin32Window ownerForDialogs = null)
    {
        _vm = vm;
        _a = alert;
        // The default confirmation asks Yes or No and makes No the default button, so pressing
        // Enter does not delete; callers can swap it through the property.
        Confirm = text =>
            MessageBox.Show(FindForm(), text, "Alerts for you",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                MessageBoxDefaultButton.Button2) == DialogResult.Yes;
        BackColor = Theme.CardBg;
        Dock = DockStyle.Fill;

        AccessibleName = alert.Headline;
        AccessibleRole = AccessibleRole.Pane;

        (Color edge, Color tint) = Theme.Severity(alert.Severity);
        var head = new FlowLayoutPanel
        {
            Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            FlowDirection = FlowDirection.LeftToRight, WrapContents = false,
            BackColor = tint,
            Padding = new Padding(Theme.Px(16), Theme.Px(12), Theme.Px(16), Theme.Px(10)),
        };
        head.Controls.Add(new SeverityIcon(alert.Severity, 38)
        {
            Margin = new Padding(0, Theme.Px(2), Theme.Px(12), 0),
        });
        var text = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = Color.Transparent,
            Margin = Padding.Empty };
        var badges = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.LeftToRight, WrapContents = false,
            AutoSize = true, BackColor = Color.Transparent, Margin = Padding.Empty,
        };
        // Labels here set UseMnemonic to false so an ampersand in alert or chat text shows as
        // written instead of turning into a keyboard access key.
        var sevBadge = new Label
        {
            Text = alert.SeverityLabel, AutoSize = true, Font = Theme.Bold, ForeColor = edge,
            BackColor = Color.Transparent, Margin = new Padding(0, 0, Theme.Px(10), 0),
            UseMnemonic = false, Name = "severityBadge",
        };
        badges.Controls.Add(sevBadge);
        // A review state takes precedence over the New chip, so at most one of the two appears;
        // the value "reviewed" is drawn muted, any other review in the severity edge colour.
        if (alert.Review != null)
            badges.Controls.Add(Widgets.Chip(alert.ReviewLabel,
                alert.Review == "reviewed" ? Theme.Muted : edge, tint));
        else if (alert.IsNew)
            badges.Controls.Add(Widgets.Chip("New", edge, tint));
        if (alert.Updated) badges.Controls.Add(Widgets.Chip("Updated", Theme.Muted, tint));
        var headline = new Label
        {
            Text = alert.Headline, AutoSize = true, Font = Theme.H2, ForeColor = Theme.Text,
            BackColor = Color.Transparent, Margin = new Padding(0, 0, 0, Theme.Px(2)),
            UseMnemonic = false, Name = "headline",
        };
        var meta = new Label
        {
            Text = alert.Where + "  ·  " + alert.When, AutoSize = true, Font = Theme.Small,
            ForeColor = Theme.Muted, BackColor = Color.Transparent, Margin = Padding.Empty,
            UseMnemonic = false,
        };
        text.Controls.AddRange(new Control[] { badges, headline, meta });
        head.Controls.Add(text);

        // AutoScroll lets the summary scroll its flow once CapSummary makes it shorter than the
        // flow's natural height.
        _summary = new Panel { Dock = DockStyle.Top, BackColor = Theme.CardBg, AutoScroll = true };
        _summaryFlow = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink, Dock = DockStyle.Top,
            BackColor = Theme.CardBg, Padding = new Padding(Theme.Px(16), Theme.Px(8), Theme.Px(16), Theme.Px(4)),
        };
        _summaryWrap = new WrapGroup(_summary);
        // The lede falls back to Why when Summary is blank, so "What happened" still has text.
        string lede = !string.IsNullOrWhiteSpace(alert.Summary) ? alert.Summary.Trim() : alert.Why.Trim();
        void Section(string title)
        {
            Label head = Theme.Label(title, Theme.Bold, Theme.Text);
            head.Margin = new Padding(0, Theme.Px(6), 0, Theme.Px(1));
            _summaryFlow.Controls.Add(head);
        }
        void Note(string t, System.Drawing.Font f = null, Color? c = null)
        {
            // A note uses Theme.Base and Theme.Text unless a font or colour is passed, and each
            // note label is registered with the summary wrap group.
            Label l = Theme.Label(t, f ?? Theme.Base, c ?? Theme.Text);
            l.Margin = new Padding(0, 0, 0, Theme.Px(4));
            _summaryFlow.Controls.Add(l);
            _summaryWrap.Add(l, 40);
        }
        if (lede.Length > 0) { Section("What happened"); Note(lede); }
        // The why note is skipped when it equals the lede, which is the case when Summary was
        // blank and Why became the lede, so the same sentence is not shown twice.
        if (!string.IsNullOrWhiteSpace(alert.Why) && alert.Why.Trim() != lede)
            Note("Why Evralix raised this: " + alert.Why.Trim(), Theme.Small, Theme.Muted);
        if (alert.Guidance.Count > 0)
        {
            Section("What you can do");
            // Steps are numbered from one: the first guidance string appears as "1.  " followed by
            // its text.
            for (int i = 0; i < alert.Guidance.Count; i++)
                Note((i + 1) + ".  " + alert.Guidance[i]);
        }
        if (alert.Resources.Count > 0)
        {
            Section("Where to get help");
            foreach (AlertResourceVm r in alert.Resources)
            {
                var row = new FlowLayoutPanel
                {
                    FlowDirection = FlowDirection.LeftToRight, WrapContents = true,
                    AutoSize = true, BackColor = Color.Transparent,
                    Margin = new Padding(0, 0, 0, Theme.Px(2)),
                };
                bool web = r.Url is { Length: > 0 } &&
                    (r.Url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
                     r.Url.StartsWith("http://", StringComparison.OrdinalIgnoreCase));
                if (web)
                {
                    var link = Theme.Link(r.Title, () => new ShellBrowserLauncher().Open(r.Url), Theme.Small);
                    link.AccessibleName = r.Title + " (opens a web page)";
                    row.Controls.Add(link);
                }
                else row.Controls.Add(Theme.Label(r.Title, Theme.Small, Theme.Text));
                Label desc = Theme.Label(r.Text, Theme.Small, Theme.Muted);
                desc.Margin = new Padding(0, Theme.Px(4), 0, 0);
                row.Controls.Add(desc);
                _summaryFlow.Controls.Add(row);
            }
        }
        _summary.Controls.Add(_summaryFlow);

        var saidHead = new Label
        {
            Text = "What was said", AutoSize = false, Dock = DockStyle.Top,
            Height = Theme.Px(40), Font = Theme.Bold, ForeColor = Theme.Text,
            BackColor = Theme.Palette.InfoBg,
            Padding = new Padding(Theme.Px(16), Theme.Px(8), 0, 0),
            UseMnemonic = false, Name = "saidHead",
        };
        // The timeline flows top to bottom without wrapping and grows with its rows; the host
        // around it, docked to fill, supplies the scrollbar.
        _timeline = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown, WrapContents = false,
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Dock = DockStyle.Top, BackColor = Theme.CardBg,
            Padding = new Padding(Theme.Px(10), Theme.Px(6), Theme.Px(10), Theme.Px(8)),
        };
        _timelineHost = new Panel { Dock = DockStyle.Fill, BackColor = Theme.CardBg, AutoScroll = true };
        _timelineHost.Controls.Add(_timeline);
        // Keyboard can reach the chat.
        _timelineHost.TabStop = true;
        _timelineHost.AccessibleName = "What was said";
        _timelineHost.AccessibleRole = AccessibleRole.List;
        _timelineWrap = new WrapGroup(_timelineHost);

        var actions = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            FlowDirection = FlowDirection.LeftToRight, WrapContents = true,
            BackColor = Theme.Bg,
            Padding = new Padding(Theme.Px(12), Theme.Px(8), Theme.Px(12), Theme.Px(2)),
        };
        var copy = Theme.Secondary("Copy summary", 150);
        copy.Name = "copySummary";
        // Each click shows "Copied" and starts its own two-second timer that puts the text back;
        // the timer stops and disposes itself on its first tick, and the IsDisposed check covers
        // the button having been disposed in between. If setting the clipboard throws, the
        // exception is swallowed and the text stays as it was.
        copy.Click += (_, _) =>
        {
            try
            {
                Clipboard.SetText(alert.SummaryText());
                copy.Text = "Copied";
                var t = new System.Windows.Forms.Timer { Interval = 2000 };
                t.Tick += (_, _) =>
                {
                    t.Stop(); t.Dispose();
                    if (!copy.IsDisposed) copy.Text = "Copy summary";
                };
                t.Start();
            }
            catch (Exception) { /* no clipboard in this session */ }
        };
        if (!alert.ReadOnly) actions.Controls.Add(copy);
        if (alert.CanShowScreenshots && !alert.ReadOnly)
        {
            Button shots = Theme.Secondary("Show the screenshots I kept", 200);
            shots.Name = "showShots";
            shots.Click += (_, _) =>
            {
                // Viewing screenshots counts as seeing the alert. The evidence form is modal and
                // is disposed by the using declaration once ShowDialog returns, since a form shown
                // with ShowDialog is not disposed on close.
                _vm.MarkSeen(alert.Id);
                using var form = new AlertEvidenceForm(alert.Headline, _vm.Screenshots(alert.Id));
                form.ShowDialog(FindForm());
            };
            actions.Controls.Add(shots);
        }
        if (!alert.IsDismissed && !alert.ReadOnly)
        {
            Button dismiss = Theme.Secondary("Mark as reviewed", 110);
            dismiss.Name = "dismiss";
            dismiss.Click += (_, _) => { _vm.Dismiss(alert.Id); Changed?.Invoke(); };
            actions.Controls.Add(dismiss);
        }
        Button delete = Theme.Secondary("Delete this alert", 170);
        delete.Name = "deleteAlert";
        delete.Click += (_, _) =>
        {
            // Nothing is deleted and Changed is not raised unless Confirm returns true.
            if (!Confirm("Delete this alert and the screenshots and text kept for it? This can't be undone.")) return;
            _vm.Delete(alert.Id);
            Changed?.Invoke();
        };
        if (!alert.ReadOnly) actions.Controls.Add(delete);

        // A read-only alert gets neither the timeline nor its heading, and every button above was
        // left out for it.
        if (!alert.ReadOnly)
        {
            // Docked controls are laid out from the last one added backwards, so head, added last,
            // claims the top edge first, then the summary below it, the action row at the bottom
            // and the heading; the fill host, added first, gets whatever space remains.
            Controls.Add(_timelineHost);
            Controls.Add(saidHead);
        }
        // The action row is added only when at least one button went into it, which never happens
        // for a read-only alert.
        if (actions.Controls.Count > 0) Controls.Add(actions);
        Controls.Add(_summary);
        Controls.Add(head);

        // The summary's limit depends on the panel's height and the other docked controls, so it
        // is recomputed on every resize and once here after the timeline is built.
        Resize += (_, _) => CapSummary();
        BuildTimeline();
        CapSummary();
        // The alert is marked seen only after the head was built, so the New chip still shows on
        // this opening.
        if (alert.IsNew) _vm.MarkSeen(alert.Id);
    }

    /// The summary keeps its natural height while it fits and scrolls once it would leave
    /// too little room for the conversation.
    private void CapSummary()
    {
        // The wanted height is the flow's natural height plus a small margin.
        int wanted = _summaryFlow.PreferredSize.Height + Theme.Px(6);
        // Chrome sums the heights of every docked control except the summary and the fill host,
        // that is the head, the heading and the action row when present; it is zero while the
        // summary has no parent.
        int chrome = _summary.Parent is null ? 0 : Controls.OfType<Control>()
            .Where(c => c != _summary && c != _timelineHost && c.Dock != DockStyle.Fill)
            .Sum(c => c.Height);
        // Worked example in Theme.Px units: in a panel 600 high with 200 of chrome, max is 600 −
        // 200 − 150 = 250, so a summary wanting 400 is held to 250 and scrolls. At a height of 300
        // the difference is negative and the floor of 110 applies.
        int max = Math.Max(Theme.Px(110), Height - chrome - Theme.Px(150));
        _summary.Height = Math.Min(wanted, max);
    }

    private void BuildTimeline()
    {
        // Layout is suspended so the whole rebuild lays out once at ResumeLayout. Old rows are
        // taken from index 0 one at a time and disposed, so the collection is never changed under
        // an enumeration.
        _timeline.SuspendLayout();
        while (_timeline.Controls.Count > 0)
        {
            Control remove = _timeline.Controls[0];
            _timeline.Controls.RemoveAt(0);
            remove.Dispose();
        }
        var entries = AlertTimeline.Build(_a, _expanded);
        (Color edge, Color tint) = Theme.Severity(_a.Severity);
        // An empty result shows one muted note in place of chat lines.
        if (entries.Count == 0)
        {
            Label none = Theme.Label("The text of this chat is not kept with this alert.",
                Theme.Base, Theme.Muted);
            _timeline.Controls.Add(none);
            _timelineWrap.Add(none, 50);
        }
        foreach (TimelineEntry e in entries)
        {
            switch (e.Kind)
            {
                case TimelineKind.ShowEarlier:
                case TimelineKind.HideEarlier:
                    // Both fold entries become a single link whose click flips _expanded and calls
                    // BuildTimeline again, replacing the whole list, this link included.
                    LinkLabel toggle = Theme.Link(e.Kind == TimelineKind.ShowEarlier
                        ? Strings.AlertShowEarlier(e.Hidden) : "Hide earlier messages",
                        () => { _expanded = !_expanded; BuildTimeline(); });
                    toggle.Name = "foldToggle";
                    _timeline.Controls.Add(toggle);
                    break;
                case TimelineKind.Gap:
                    // A gap entry shows its text between dashes, slightly indented.
                    Label gap = Theme.Label("—  " + e.Text + "  —", Theme.Small, Theme.Muted);
                    gap.Margin = new Padding(Theme.Px(10), Theme.Px(4), 0, Theme.Px(4));
                    _timeline.Controls.Add(gap);
                    break;
                case TimelineKind.ConcernStart:
                    Label start = Theme.Label("▼  Evralix's concern starts here",
                        Theme.Small, edge);
                    start.Font = Theme.F("Segoe UI Semibold", 13f, FontStyle.Regular);
                    start.Margin = new Padding(0, Theme.Px(6), 0, Theme.Px(2));
                    start.Name = "concernStart";
                    _timeline.Controls.Add(start);
                    break;
                // Every other kind is drawn as a chat line by Line.
                default:
                    _timeline.Controls.Add(Line(e, edge, tint));
                    break;
            }
        }
        _timeline.ResumeLayout(true);

        // Bring the line Evralix was reacting to into view, with a little of what came
        // before it.
        Control concernCtl = _timeline.Controls.Find("concernStart", false).FirstOrDefault();
        // Find with false searches only the direct children of _timeline, where the marker was
        // added. The scroll is queued with BeginInvoke so it runs after the pending layout gives
        // the marker its final Top, and it places the marker 70 below the viewport top, clamped at
        // zero. BeginInvoke needs a window handle, so before one exists the same scroll waits for
        // HandleCreated.
        if (concernCtl is not null)
        {
            if (_timelineHost.IsHandleCreated)
                BeginInvoke(new Action(() =>
                {
                    // The host may have been disposed by the time the queued call runs.
                    if (!_timelineHost.IsDisposed)
                        _timelineHost.AutoScrollPosition =
                            new Point(0, Math.Max(0, concernCtl.Top - Theme.Px(70)));
                }));
            else
                HandleCreated += (_, _) => BeginInvoke(new Action(() =>
                {
                    if (!_timelineHost.IsDisposed)
                        _timelineHost.AutoScrollPosition =
                            new Point(0, Math.Max(0, concernCtl.Top - Theme.Px(70)));
                }));
        }
    }

    /// A line of the chat. A flagged line uses the alert's tint and edge and says flagged
    /// in its accessible name, so readers don't have to see colour to tell it apart from
    /// the rest.
    private Control Line(TimelineEntry e, Color sev, Color tint)
    {
        // A flagged line takes the severity edge for its bar and the tint for its background;
        // every other line uses the border colour on the card background. The user's own lines are
        // indented 48 on the left.
        var w = new BarPanel(e.Flagged ? sev : e.IsContext ? Theme.Border : Theme.Border,
            e.Flagged ? tint : Theme.CardBg)
        {
            Margin = new Padding(e.IsYou ? Theme.Px(48) : 0, 0, 0, Theme.Px(4)),
        };
        var head = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.LeftToRight, WrapContents = false, AutoSize = true,
            BackColor = Color.Transparent, Margin = Padding.Empty,
        };
        var speaker = new Label
        {
            Text = e.Speaker, AutoSize = true,
            Font = e.IsContext ? Theme.Small : Theme.Bold,
            ForeColor = e.IsYou ? Theme.Palette.Link : (e.IsContext ? Theme.Muted : Theme.Text),
            BackColor = Color.Transparent, Margin = new Padding(0, 0, Theme.Px(10), 0),
            UseMnemonic = false,
        };
        var time = new Label
        {
            Text = e.Time, AutoSize = true, Font = Theme.Small, ForeColor = Theme.Muted,
            BackColor = Color.Transparent, Margin = new Padding(0, 0, Theme.Px(10), 0),
            UseMnemonic = false,
        };
        head.Controls.AddRange(new Control[] { speaker, time });
        // A tag chip is added only for a non-empty Tag.
        if (e.Tag.Length > 0) head.Controls.Add(Widgets.Chip(e.Tag, sev, tint));
        w.Controls.Add(head);
        var text = new Label
        {
            Text = e.Text, AutoSize = true,
            Font = e.IsContext ? Theme.Small : Theme.Base,
            ForeColor = e.IsContext ? Theme.Muted : Theme.Text,
            BackColor = Color.Transparent, Margin = Padding.Empty, UseMnemonic = false,
        };
        w.Controls.Add(text);
        // The number registered for the text grows by 48 for the user's lines, the same amount as
        // their left indent.
        _timelineWrap.Add(text, 60 + (e.IsYou ? 48 : 0));
        // For example, a flagged line with speaker "Friend", time "9:14" and text "ok" reads
        // "Friend, 9:14, flagged: ok"; on an unflagged line the ", flagged" part is absent.
        w.AccessibleName = $"{e.Speaker}, {e.Time}{(e.Flagged ? ", flagged" : "")}: {e.Text}";
        return w;
    }
}
