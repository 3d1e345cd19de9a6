using Evralix.Core;

namespace Evralix.App.UI;

public sealed class HomeForm : Form
{
    private readonly AgentController _c;
    private readonly HomeViewModel _vm;
    private readonly HomeActions _act;
    private readonly AlertsViewModel _alerts;

    private readonly Panel _page;               // the entire scrollable body
    private readonly TableLayoutPanel _stack;   // stacked cards, full page width
    private readonly FlowLayoutPanel _footer;   // docked bottom: action buttons
    private readonly System.Windows.Forms.Timer _timer;
    private readonly Widgets.WrapGroup _wrap;
    private readonly Dictionary<string, bool> _open = new(StringComparer.Ordinal);
    // One Pause menu for the form: it stays alive while shown, through rebuilds of the footer.
    private readonly ContextMenuStrip _pauseMenu = new() { Font = Theme.Base, ShowImageMargin = false };
    private string _sig = "";

    /// <summary>Set when the user opens the newest alert from the home screen, so
    /// the alert list can land on that alert instead of the top.</summary>
    public string? OpenedAlertId { get; private set; }

    public HomeForm(AgentController c, HomeActions actions)
    {
        _c = c; _act = actions; _vm = new HomeViewModel(c);
        _alerts = new AlertsViewModel(c.Alerts, () => c.Config.Raw);

        // The whole page scrolls. Putting the stack in a ScrollableControl lets its
        // own docked panel report its preferred height, so the scroll range is exact.
        _page = new Panel
        {
            Dock = System.Windows.Forms.DockStyle.Fill, AutoScroll = true, BackColor = Theme.Bg,
        };
        _stack = new TableLayoutPanel
        {
            Dock = System.Windows.Forms.DockStyle.Top, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 1, BackColor = Theme.Bg,
            Padding = new Padding(Theme.Px(22), Theme.Px(10), Theme.Px(22), Theme.Px(4)),
        };
        _footer = new FlowLayoutPanel
        {
            Dock = System.Windows.Forms.DockStyle.Bottom, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink, FlowDirection = System.Windows.Forms.FlowDirection.LeftToRight,
            WrapContents = true, BackColor = Theme.Bg,
            Padding = new Padding(Theme.Px(22), Theme.Px(4), Theme.Px(22), Theme.Px(6)),
        };
        _timer = new System.Windows.Forms.Timer { Interval = 2000 };

        Theme.ApplyForm(this, "Evralix", new Size(760, 780));
        MinimumSize = new Size(Theme.Px(560), Theme.Px(420));
        // Fixed text so NVDA announces the window by its name, not its filename.
        AccessibleName = "Evralix";
        _stack.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        _page.Controls.Add(_stack);
        _wrap = new(_page);

        Controls.Add(_page);
        Controls.Add(_footer);
        Controls.Add(Theme.Header("Evralix", "Here to help keep you safe online", 84));
        Theme.KeepOnScreen(this);

        _timer.Tick += (_, _) => RefreshIfChanged();
        _alerts.Changed += OnAlertsChanged;
        FormClosed += (_, _) => { _timer.Dispose(); _pauseMenu.Dispose(); _alerts.Changed -= OnAlertsChanged; };
        _pauseMenu.Items.Add("Pause for 15 minutes", null, (_, _) => _act.Pause(TimeSpan.FromMinutes(15)));
        _pauseMenu.Items.Add("Pause for 1 hour", null, (_, _) => _act.Pause(TimeSpan.FromHours(1)));
        Build();
        // Nothing in the stack should hold keyboard focus on launch: every Link is a
        // tab stop in .NET, and a stray focus both draws a mis-sized focus rectangle
        // and, worse, makes NVDA speak the first link instead of this form's name.
        Shown += (_, _) =>
        {
            _timer.Start();
            ActiveControl = null;
            _page.AutoScrollPosition = Point.Empty;
        };
    }

    private void OnAlertsChanged()
    {
        try { if (IsHandleCreated && !IsDisposed) BeginInvoke(new Action(RefreshIfChanged)); }
        catch (InvalidOperationException) { }
    }

    public void RefreshIfChanged()
    {
        if (IsDisposed) return;
        if (_vm.Signature() != _sig) Build();
    }

    // ---------------------------------------------------------------- layout

    /// <summary>Add a section as its own row so it fills the page width.</summary>
    private void Add(Control ctl)
    {
        ctl.Dock = System.Windows.Forms.DockStyle.Top;
        ctl.Margin = new Padding(0, 0, 0, Theme.Px(8));
        _stack.RowStyles.Add(new(SizeType.AutoSize));
        _stack.Controls.Add(ctl, 0, _stack.RowCount++);
    }

    private void Build()
    {
        _sig = _vm.Signature();
        // Remember which disclosure panels are open, so relabelling a panel with
        // the same title doesn't snap it shut while someone is reading it.
        foreach (var exp in _stack.Controls.OfType<Widgets.Expander>())
            _open[exp.Header.AccessibleName ?? ""] = exp.Expanded;
        _stack.SuspendLayout(); _footer.SuspendLayout();
        while (_stack.Controls.Count > 0) { var x = _stack.Controls[0]; _stack.Controls.RemoveAt(0); x.Dispose(); }
        _stack.RowStyles.Clear(); _stack.RowCount = 0;
        _wrap.Clear();
        // The footer is rebuilt along with the rest of the page.
        while (_footer.Controls.Count > 0) { var x = _footer.Controls[0]; _footer.Controls.RemoveAt(0); x.Dispose(); }

        var st = _vm.Status();
        Add(StatusCard(st));

        if (_vm.ShowAlerts) Add(AlertSection());
        else if (_vm.Paired)
            Add(GuardianLine());

        var today = _vm.TodayLine();
        if (today != null) Add(TodayCard(today));

        Add(DoesSection());
        Add(HelpSection());
        BuildFooter();
        _stack.ResumeLayout(true); _footer.ResumeLayout(true);
        _page.AutoScrollPosition = Point.Empty;
    }

    private Control StatusCard(HomeStatus st)
    {
        var (bar, bg) = st.Tone switch
        {
            HomeTone.Good => (Theme.Good, Theme.Palette.GoodBg),
            HomeTone.Warn => (Theme.Warn, Theme.Palette.WarnBg),
            HomeTone.Bad => (Theme.Bad, Theme.Palette.BadBg),
            _ => (Theme.Muted, Theme.Palette.InfoBg),
        };
        var card = new Widgets.BarPanel(bar, bg)
        {
            Name = "statusCard",
            AccessibleName = st.Title + ". " + st.Detail,
            AccessibleRole = System.Windows.Forms.AccessibleRole.Grouping,
        };
        card.Padding = new Padding(Theme.Px(22), Theme.Px(10), Theme.Px(14), Theme.Px(8));

        var title = Theme.Label(st.Title, Theme.Title, Theme.Text);
        title.Name = "statusTitle"; title.Margin = new Padding(0, 0, 0, Theme.Px(2));
        var detail = Theme.Label(st.Detail, Theme.Big, Theme.Text);
        detail.Name = "statusDetail";
        _wrap.Add(title, 70); _wrap.Add(detail, 70);
        card.Controls.AddRange(new Control[] { title, detail });

        if (st.Action != HomeAction.None && st.ActionText is { } at)
        {
            var btn = Theme.Primary(at, 220);
            btn.Font = Theme.BigBold; btn.MinimumSize = new Size(Theme.Px(220), Theme.Px(56));
            btn.Name = "primaryAction"; btn.AccessibleName = at;
            btn.Margin = new Padding(0, Theme.Px(8), 0, 0);
            btn.Click += (_, _) =>
            {
                switch (st.Action)
                {
                    case HomeAction.Connect: _act.Connect(); break;
                    case HomeAction.Resume: _act.Resume(); break;
                    case HomeAction.ReadNote: _act.ReadNote(); break;
                    case HomeAction.SeeNext: _act.SeeNext(); break;
                }
            };
            card.Controls.Add(btn);
        }
        return card;
    }

    private Control AlertSection()
    {
        var box = new TableLayoutPanel
        {
            ColumnCount = 1, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            BackColor = Theme.Bg, Margin = Padding.Empty, Name = "alertSection",
        };
        box.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        void Row(Control ctl)
        {
            ctl.Dock = System.Windows.Forms.DockStyle.Top;
            box.RowStyles.Add(new(SizeType.AutoSize));
            box.Controls.Add(ctl, 0, box.RowCount++);
        }

        var newest = _alerts.Newest();
        if (newest is null)
        {
            // All quiet: a calm card, not a bare line of text.
            var quiet = new Widgets.BarPanel(Theme.Good, Theme.Palette.GoodBg)
            {
                Name = "alertsQuiet", AccessibleName = "All quiet. " + _alerts.EmptyText,
            };
            var head = Theme.Label("All quiet", Theme.H2, Theme.Good);
            head.Margin = new Padding(0, 0, 0, Theme.Px(2));
            var line = Theme.Label(_alerts.EmptyText, Theme.Base, Theme.Text);
            _wrap.Add(line, 90);
            quiet.Controls.AddRange(new Control[] { head, line });
            if (_alerts.DismissedCount > 0)
            {
                var see = Theme.Secondary("See all alerts", 170);
                see.Name = "seeAll"; see.Margin = new Padding(0, Theme.Px(6), 0, 0);
                see.Click += (_, _) => _act.OpenAlerts(null);
                quiet.Controls.Add(see);
            }
            Row(quiet);
        }
        else
        {
            var card = new AlertSummaryCard(newest, _alerts.OpenCount,
                open: () =>
                {
                    OpenedAlertId = newest.Id;
                    _act.OpenAlerts(newest.Id);
                },
                seeAll: () => _act.OpenAlerts(null), wrap: _wrap);
            Row(card);
        }
        return box;
    }

    private Control TodayCard(string line)
    {
        // Not an alert: a bare count card, muted, with no severity cue.
        var card = new Widgets.BarPanel(Theme.Border, Theme.CardBg)
        {
            Name = "todayCard",
            AccessibleName = "Today. " + line + ". Evralix's AI checks these chats. They are not shown to anyone unless something worrying is found. These numbers are only counts.",
            AccessibleDescription = "Evralix's AI checks these chats. They are not shown to anyone unless something worrying is found. These numbers are only counts.",
            AccessibleRole = System.Windows.Forms.AccessibleRole.Grouping,
        };
        card.FlowDirection = System.Windows.Forms.FlowDirection.LeftToRight;
        card.WrapContents = true; // counts wrap instead of running off the card
        var l = Theme.Label("Today", Theme.Bold, Theme.Text);
        l.Margin = new Padding(0, 0, Theme.Px(12), 0);
        var v = Theme.Label(line, Theme.Base, Theme.Text);
        v.Name = "todayLine";
        v.Margin = Padding.Empty;
        card.Controls.AddRange(new Control[] { l, v });
        // What Evralix is NOT reading is as much part of the story as what it is.
        var skipped = _vm.NotReadingLine();
        if (skipped != null)
        {
            var s = Theme.Label(skipped, Theme.Small, Theme.Muted);
            s.Name = "notReading";
            s.Margin = new Padding(0, Theme.Px(4), 0, 0);
            _wrap.Add(s, 90);
            card.Controls.Add(s);
            card.AccessibleName += ". " + skipped;
        }
        return card;
    }

    private Control GuardianLine()
    {
        var line = Theme.Label("Serious concerns go to your parent. They are not shown on this PC.", Theme.Base, Theme.Muted);
        line.Name = "guardianAlerts";
        _wrap.Add(line, 60);
        return line;
    }

    /// <summary>A titled, collapsed-by-default section with a toggle.</summary>
    private Widgets.Expander NewExpander(string title)
    {
        var open = _open.TryGetValue(title, out var was) && was;
        var e = new Widgets.Expander(title, open);
        e.Toggled += () => _open[title] = e.Expanded;
        return e;
    }

    private Control DoesSection()
    {
        var x = NewExpander("What Evralix does and who sees what");
        x.Name = "doesSection";

        var who = Theme.Label(_vm.WhoSees(), Theme.Base, Theme.Text);
        who.Name = "whoSees";
        _wrap.Add(who, 90);
        x.Body.Controls.Add(who);

        var also = _vm.WhoSeesMore;
        if (also != null)
        {
            var more = Theme.Label(also, Theme.Small, Theme.Muted);
            _wrap.Add(more, 90);
            x.Body.Controls.Add(more);
        }

        // The oversight line is a fixed sentence, not composed from any dynamic fields.
        if (_vm.TodayLine() != null)
        {
            var over = Theme.Label("Evralix's AI checks these chats. They are not shown to anyone unless something worrying is found. These numbers are only counts.", Theme.Small, Theme.Muted);
            _wrap.Add(over, 90);
            x.Body.Controls.Add(over);
        }

        var looks = _vm.LooksAt();
        if (looks.Count > 0)
        {
            var head = Theme.Label("What Evralix is doing", Theme.Bold, Theme.Text);
            head.Margin = new Padding(0, Theme.Px(6), 0, Theme.Px(2));
            x.Body.Controls.Add(head);
            // Plain BULLET LINES, not a read-only ListBox: every item in a list
            // announces its role and its position in the set ("list item 2 of 5"),
            // which for a few static facts is noise a parent should never hear.
            foreach (var it in looks)
            {
                var bullet = Theme.Label("•  " + it, Theme.Small, Theme.Text);
                _wrap.Add(bullet, 100);
                x.Body.Controls.Add(bullet);
            }
        }

        var links = new FlowLayoutPanel
        {
            FlowDirection = System.Windows.Forms.FlowDirection.LeftToRight, WrapContents = true,
            AutoSize = true, BackColor = Color.Transparent, Margin = new Padding(0, Theme.Px(6), 0, 0),
        };
        links.Controls.Add(Theme.Link("Read the full notice", _act.OpenFullNotice));
        links.Controls.Add(Theme.Link("All details and status", _act.OpenDetails));
        x.Body.Controls.Add(links);
        return x;
    }

    private Control HelpSection()
    {
        var x = NewExpander("Help and support");
        x.Name = "helpSection";

        var contact = _vm.HelpContact;
        if (contact != null)
        {
            var l = Theme.Label(contact, Theme.Base, Theme.Text);
            l.Name = "helpContact";
            _wrap.Add(l, 90);
            x.Body.Controls.Add(l);
        }

        // Cap the resource list so a long HelpResource[] can't push the footer
        // buttons off a short window.
        var shown = _vm.Resources.Take(4);
        foreach (var r in shown)
        {
            var line = new FlowLayoutPanel
            {
                FlowDirection = System.Windows.Forms.FlowDirection.LeftToRight, WrapContents = true,
                AutoSize = true, BackColor = Color.Transparent, Margin = new Padding(0, 0, 0, Theme.Px(2)),
            };
            if (!string.IsNullOrEmpty(r.Url) &&
                (r.Url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
                 r.Url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)))
            {
                // Opens the page in the default browser.
                var link = Theme.Link(r.Title, () => new ShellBrowserLauncher().Open(r.Url), Theme.Base);
                link.AccessibleName = r.Title + " (opens a web page)";
                line.Controls.Add(link);
            }
            else
            {
                line.Controls.Add(Theme.Label(r.Title, Theme.Bold, Theme.Text));
            }
            var why = Theme.Label(r.Text, Theme.Small, Theme.Muted);
            why.Margin = new Padding(0, Theme.Px(5), 0, 0);
            line.Controls.Add(why);
            x.Body.Controls.Add(line);
        }
        if (_vm.HelpContact == null && _vm.Resources.Count == 0)
            x.Body.Controls.Add(Theme.Label("If something is worrying you, tell someone you trust.", Theme.Base, Theme.Text));
        return x;
    }

    private void BuildFooter()
    {
        if (_vm.CanPause)
        {
            var pause = Theme.Secondary("Pause  ▾", 120);
            pause.Name = "pause"; pause.AccessibleName = "Pause Evralix";
            pause.Click += (_, _) => _pauseMenu.Show(pause, new Point(0, pause.Height));
            _footer.Controls.Add(pause);
        }
        if (_vm.Paired)
        {
            var run = Theme.Secondary("Run a test", 120);
            run.Name = "runTest"; run.AccessibleName = "Run a test of Evralix";
            run.Click += (_, _) => _act.RunTest();
            _footer.Controls.Add(run);
        }
        var more = Theme.Secondary("Details", 110);
        more.Name = "details"; more.AccessibleName = "Details and status";
        more.Click += (_, _) => _act.OpenDetails();
        var quit = Theme.Secondary("Quit", 90);
        quit.Name = "quit"; quit.AccessibleName = "Quit Evralix";
        quit.Click += (_, _) => _act.Quit();
        _footer.Controls.AddRange(new Control[] { more, quit });
        // The version lives down here, at the opposite corner from the header.
        var ver = Theme.Label("Evralix " + _vm.Version, Theme.Small, Theme.Muted);
        ver.Margin = new Padding(Theme.Px(10), Theme.Px(14), 0, 0);
        ver.Name = "version";
        _footer.Controls.Add(ver);

        // After a check, the version label follows the live version status for a while.
        var updates = new LinkLabel
        {
            Text = "Check for updates", AutoSize = true, Font = Theme.Small,
            Margin = new Padding(Theme.Px(8), Theme.Px(14), 0, 0),
            Name = "checkUpdates", AccessibleName = "Check for updates",
        };
        var poll = new System.Windows.Forms.Timer { Interval = 1500 };
        int ticks = 0;
        string LiveStatus() => _vm.StatusRows().FirstOrDefault(r => r.Id == "version")?.Value is { } s
            ? "Evralix " + s : "Evralix " + _vm.Version;
        poll.Tick += (_, _) =>
        {
            ver.Text = LiveStatus();
            if (++ticks > 60) poll.Stop(); // ~90s, then stop
        };
        updates.LinkClicked += (_, _) =>
        {
            _act.CheckUpdates();
            ticks = 0;
            ver.Text = LiveStatus();
            poll.Start();
        };
        updates.Disposed += (_, _) => poll.Dispose();
        _footer.Controls.Add(updates);
    }
}
