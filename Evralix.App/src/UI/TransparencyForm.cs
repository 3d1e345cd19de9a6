/*
 * Builds and keeps current a read-only window that shows the child what Evralix watches, why it is
 * on, what leaves the computer, who sees alerts and live component status. In guardian mode it
 * also lists the alerts the cloud has logged. Build tears down and re-creates every card from the
 * current config, the saved raw config, the cached notice and the controller's state, and records
 * the stop flag, graduation phase and mode it used. A two-second timer calls UpdateStatus, which
 * only rewrites the status row values unless one of those recorded values changed; in that case it
 * rebuilds the whole page. LoadReportsAsync fills the report list once the form is shown and again
 * on Refresh, using the list and note label that Build placed on the page.
 */
using Evralix.Capture;
using Evralix.CloudClient;
using Evralix.Core;
using Evralix.Pipeline;

namespace Evralix.App.UI;

/// <summary>
/// "What Evralix monitors" - the transparency page. It describes what Evralix does and what it
/// does not do, and the status refreshes so the child can see it is alive and what state it is in.
/// </summary>
public sealed class TransparencyForm : Form
{
    /// <summary>
    /// The form reads all of its state from this controller: config, stop and pause flags,
    /// graduation phase, mode, health, the send queue, the cached notice and the cloud API.
    /// </summary>
    private readonly AgentController _c;
    private bool _lastStopped;   // to notice a manual Stop while this page is open
    private GraduationPhase _lastPhase;  // to notice graduating while this page is open
    /// <summary>
    /// The "guardian" default only matters until the constructor's call to Build overwrites it with
    /// the live mode.
    /// </summary>
    private string _lastMode = "guardian";  // to notice "we chose this" turning on while it's open

    private readonly TableLayoutPanel _flow = new();        // the page
    /// <summary>
    /// Maps each status row's English key to its dot and value labels. It is cleared and refilled
    /// on every Build, so Set always writes to the labels currently on the page.
    /// </summary>
    private readonly Dictionary<string, (Label Dot, Label Text)> _rows = new();
    /// <summary>
    /// The list and its note label are created once and re-added to a fresh card on every Build, so
    /// the list control itself survives rebuilds.
    /// </summary>
    private readonly ListView _reports = new();              // what was reported about you (guardian only)
    private readonly Label _reportsNote = Theme.Label("", Theme.Small, Theme.Muted, 500);
    /// <summary>
    /// A Windows Forms timer raises Tick on the UI thread, so UpdateStatus can change labels
    /// directly without marshalling.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timer = new()
        { Interval = 2000 }; // refreshes the status rows only WHILE the page is open.

    public TransparencyForm(AgentController controller)
    {
        _c = controller;
        Theme.ApplyForm(this, "What Evralix monitors", new Size(780, 760));
        MinimumSize = new Size(Theme.Px(600), Theme.Px(480));
        Theme.KeepOnScreen(this);

        // The whole page scrolls when the window is short or the text is large - the buttons can
        // never be pushed off the bottom.
        _flow.Dock = DockStyle.Fill;
        _flow.ColumnCount = 1;
        _flow.AutoScroll = true;
        // AddRows lets each Controls.Add append a new row, which matters because Build resets
        // RowCount to zero before adding the cards.
        _flow.GrowStyle = TableLayoutPanelGrowStyle.AddRows;
        // A single column at 100% makes every card span the full width of the page.
        _flow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        _flow.Padding = new Padding(Theme.Px(22), Theme.Px(18), Theme.Px(22), Theme.Px(12));
        _flow.BackColor = Theme.Bg;

        // Buttons always visible at the bottom, outside the scrolling area.
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink, FlowDirection = FlowDirection.RightToLeft,
            BackColor = Theme.Bg, Padding = new Padding(Theme.Px(22), Theme.Px(8), Theme.Px(22), Theme.Px(4)) };
        var close = Theme.Secondary("Close", 110);
        close.Click += (_, _) => Close();
        var refresh = Theme.Secondary("Refresh", 110);
        // Build runs synchronously and refreshes the status rows itself; the reports are then
        // reloaded from the cloud after it.
        refresh.Click += async (_, _) => { Build(); await LoadReportsAsync(); };  // also re-reads the reports
        buttons.Controls.Add(close);
        buttons.Controls.Add(refresh);
        // Setting CancelButton lets the Escape key close the window.
        CancelButton = close;

        // Docking is laid out in reverse order of adding, so the Fill panel is added first and
        // takes only the space left by the bottom buttons and the header added after it.
        Controls.Add(_flow);
        Controls.Add(buttons);
        Controls.Add(Theme.Header("What Evralix monitors", "Evralix is visible by design. This page describes what it does.", 88));

        // Build runs before the timer is wired up, so the status rows already exist when the first
        // tick arrives.
        Build();

        // The timer starts only in Shown, so no status reads happen before the window is on
        // screen.
        _timer.Tick += (_, _) => UpdateStatus();
        Shown += async (_, _) =>
        {
            ActiveControl = null;                 // the status card can't grab the page-down position
            _flow.AutoScrollPosition = Point.Empty;  // every visit starts at the top
            UpdateStatus();
            _timer.Start();
            await LoadReportsAsync();
            _flow.AutoScrollPosition = Point.Empty;  // reports change the page height mid-load
        };
        // Disposing the timer stops its ticks once the form has closed.
        FormClosed += (_, _) => _timer.Dispose();
    }

    /// <summary>
    /// Re-read on every access, so each Build or tick sees the latest configuration rather than a
    /// copy held by the form.
    /// </summary>
    private AgentConfig Cfg => _c.Config.Current;

    /// <summary>
    /// Recreates the whole page in a fixed card order: banner, monitoring, purposes, discovery,
    /// what leaves, shared PC, who sees alerts, contact, status and reports. SuspendLayout and
    /// ResumeLayout wrap the work so the panel lays out once instead of once per card.
    /// </summary>
    private void Build()
    {
        _flow.SuspendLayout();
        _flow.Controls.Clear();
        _flow.RowStyles.Clear();
        _flow.RowCount = 0;
        _rows.Clear();
        var cfg = Cfg;
        // The raw config feeds the purposes, shared-PC and alert-view checks, while the current
        // config feeds the capture switches and buffer lengths.
        var raw = _c.Config.Raw;   // the child sees what was actually saved
        // A blank or whitespace child name falls back to "you" in the monitoring card's title.
        var name = string.IsNullOrWhiteSpace(cfg.Child.Name) ? "you" : cfg.Child.Name;
        int textW = 620;
        _lastStopped = _c.Authority.Stopped;   // remembered so a parent's Stop shows up while open
        _lastPhase = _c.Protection.Phase;
        var mode = _lastMode = _c.Mode;
        // True for every mode other than "guardian", including "device_only", which switches the
        // "what leaves" wording to the self-chosen text.
        bool selfChose = mode != "guardian";

        // Graduating to adult: Evralix is off on this machine and this page says so.
        if (_lastPhase == GraduationPhase.Graduating)
        {
            // Graduating is checked before Stopped, so at most one of the two banners is shown and
            // graduating wins when both apply.
            var grad = new Theme.CardPanel("You are now an adult", default);
            grad.BackColor = Theme.Palette.GoodBg;
            grad.Controls.Add(Theme.Label("You are now an adult. Evralix has stopped looking at this PC and is not sending anything. Open the \"continue\" window from the Evralix icon to decide what happens next.", Theme.Base,
                Theme.Text, textW));
            _flow.Controls.Add(grad);
        }
        else if (_lastStopped)
        {
            var stopped = new Theme.CardPanel("Evralix is paused by your parent", default);
            stopped.BackColor = Theme.Palette.WarnBg;
            stopped.Controls.Add(Theme.Label("Evralix is paused by your parent. It has stopped looking at this computer and is not sending anything.", Theme.Base,
                Theme.Text, textW));
            _flow.Controls.Add(stopped);
        }

        // What is being monitored, in plain words.
        var monitors = new Theme.CardPanel(Strings.TransMonitorsFor(name),
            mode == "self" ? "You chose this. Evralix is visible by design: the lantern icon is shown in the taskbar while it runs."
            : mode == "device_only" ? "Set by your guardian. Evralix is visible by design: the lantern icon is shown in the taskbar while it runs."
            : "Set by your parent. Evralix is visible by design: the lantern icon is shown in the taskbar while it runs.");
        // Adds one ON/OFF row to the monitoring card. "ON " is padded to three characters to line
        // up with "OFF", and rows that are off use the muted colour.
        void Item(string head, bool on, string detail)
        {
            var row = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Margin = new Padding(0, 6, 0, 6) };
            var h = Theme.Label((on ? "ON " : "OFF") + "   " + head, Theme.Bold, on ? Theme.Text : Theme.Muted, 0);
            h.Margin = new Padding(0, 0, 0, 2);
            row.Controls.Add(h); row.Controls.Add(Theme.Label(detail, Theme.Small, Theme.Muted, textW));
            monitors.Controls.Add(row);
        }
        var cap = cfg.Policy.Capture;
        // A positive buffer length is rounded up, so 4.2 minutes shows as 5. Zero or a negative
        // value falls back to 8.
        Item("Chat text on screen", cap.Ocr, Strings.TransOcrBody(cfg.Typing.BufferMinutes > 0 ? (int)Math.Ceiling(cfg.Typing.BufferMinutes) : 8));
        Item("What you type in games, chat apps and web browsers", cap.Typed, cap.Typed
            ? "What you type in chats and on web pages. In games Evralix only counts typing that looks like chatting, not game keys. Pages such as sign-in and checkout are skipped. Evralix is designed to skip password fields and card numbers."
            : "Typed-message monitoring is off. Evralix does not look at what you type, so it cannot tell when you start chatting in a game: chats in games are not monitored. Chat apps are only checked when your parent has switched on reading the chat on screen.");
        Item("Voice chat", cap.Voice, "Voice is turned into text on this computer. Evralix does not record, save or send the audio.");
        Item("Short-term screenshots", cap.Screenshots, mode == "guardian" ? Strings.TransShotsBody(cfg.Screenshots.BufferMinutes) : Strings.TransShotsBodyLocal(cfg.Screenshots.BufferMinutes));
        // Shows at most eight excluded process names and adds " ..." when there are more; with ten
        // names, the first eight are listed. Guardian mode and the other modes use different
        // sentences.
        var excluded = cfg.Policy.ExcludeProcesses;
        monitors.Controls.Add(Theme.Label(excluded.Length > 0
            ? (mode == "guardian" ? Strings.TransExcluded(string.Join(", ", excluded.Take(8)) + (excluded.Length > 8 ? " ..." : "")) : Strings.TransExcludedLocal(string.Join(", ", excluded.Take(8)) + (excluded.Length > 8 ? " ..." : "")))
            : "Skipped: password fields (by design), and any app your parent excludes.",
            Theme.Small, Theme.Muted, textW));
        _flow.Controls.Add(monitors);

        // The purposes Evralix is running right now.
        var purposes = new Theme.CardPanel("Why Evralix is on", "These are the things your parent has switched on for you.");
        // The purpose list is chosen by LivePurposeIds: the served notice when it has purposes,
        // otherwise the local settings.
        var livePurposes = LivePurposeIds(raw);
        // Stopped is nothing to say about monitoring; and when nothing is on, the list must not
        // contradict the cards above.
        if (_lastStopped || livePurposes.Count == 0)
        {
            purposes.Controls.Add(Theme.Label("Nothing is switched on right now.", Theme.Base, Theme.Muted, textW));
        }
        else
        {
            foreach (var id in livePurposes)
            {
                purposes.Controls.Add(Theme.Label("•  " + Strings.PurposeWords(id), Theme.Base, Theme.Text, textW));
            }
        }
        _flow.Controls.Add(purposes);

        // Discovery logging: it shares an app's name only, and the child can see what was shared.
        var dlog = _c.Services.GetService(typeof(IDiscoveryLog)) as IDiscoveryLog;
        bool discoveryActive = dlog?.Active == true;
        var disc = new Theme.CardPanel("Helping improve app support (anonymous)", default);
        disc.Controls.Add(Theme.Label(
            discoveryActive ? "Helping improve app support (anonymous): on"
                : "Helping improve app support (anonymous): off",
            Theme.Bold, discoveryActive ? Theme.Text : Theme.Muted, textW));
        disc.Controls.Add(Theme.Label(discoveryActive
            ? "Sometimes, when you type in an app Evralix does not know yet, it tells us the app's name so we can add support for it. It is designed to send only the app's name, not what you type or what is on your screen, and it is not linked to your name."
            : "Evralix is not sharing anything about the apps you use. Your parent can turn this on or off.",
            Theme.Small, Theme.Muted, textW));
        if (discoveryActive)
        {
            // The child can always see what left.
            var recent = dlog!.Recent.OrderByDescending(r => r.At).Take(8).ToList();
            disc.Controls.Add(Theme.Label(recent.Count == 0
                ? "Nothing has been shared yet."
                : "Last apps shared (name only):", Theme.Small, Theme.Text, textW));
            // Each shared app is shown with its time converted to local time in the short "g"
            // date-and-time format.
            foreach (var r in recent)
                disc.Controls.Add(Theme.Label($"•  {r.Process}  ({r.At.ToLocalTime():g})",
                    Theme.Small, Theme.Muted, textW));
        }
        _flow.Controls.Add(disc);

        // What leaves the PC.
        var leaves = new Theme.CardPanel(selfChose ? "What leaves this computer" : "What is sent to your parent");
        leaves.Controls.Add(Theme.Label(selfChose
            ? "Only chats you took part in are checked: from about 5 minutes before you typed to 5 minutes after. Names, emails, phone numbers and addresses are replaced on this computer before text is sent. Chats that look fine are discarded and not kept. If something worrying is found, the note about it is written for you and sent back to this computer. Evralix does not offer any setting that tells anyone else or sends screenshots."
            : "Only chats you took part in are checked: from about 5 minutes before you typed to 5 minutes after. Names, emails, phone numbers and addresses are replaced on this computer before text is sent. Chats that look fine are discarded and not kept; only chats with something worrying are kept and reach your parent.",
            Theme.Base, Theme.Text, textW));
        // The age-band line appears only when someone else set Evralix up, not when the child
        // chose it.
        if (!selfChose)
            leaves.Controls.Add(Theme.Label(Strings.AgeText(cfg.Child.AgeBand), Theme.Small, Theme.Muted, textW));
        _flow.Controls.Add(leaves);

        // What we have told them plainly about who sees what, from the cached notice.
        var notice = _c.Notice.Cached;

        // Shared PC: say plainly that other people use this computer too.
        if (SharedPc.IsShared(raw))
        {
            // The names come from the raw config, so they reflect the saved shared-PC setting.
            var shared = new Theme.CardPanel("This PC is shared");
            shared.Controls.Add(Theme.Label(Strings.SharedPcBody(SharedPc.JoinNames(SharedPc.Names(raw))),
                Theme.Base, Theme.Text, textW));
            _flow.Controls.Add(shared);
        }

        // Who can actually see your alerts right now.
        var who = new Theme.CardPanel("Who can see your alerts");
        // When the child may view alerts, an extra sentence says so in guardian mode.
        bool childView = ProtectionPolicy.ChildAlertsView(raw);
        if (mode == "guardian")
        {
            // The guardian's saved notice text takes precedence over the built-in wording whenever
            // it is not blank.
            if (!string.IsNullOrWhiteSpace(notice?.Text?.WhoSeesWhat))
                who.Controls.Add(Theme.Label(notice!.Text!.WhoSeesWhat + (childView ? " You can read these alerts here too." : ""), Theme.Base, Theme.Text, textW));
            else
                who.Controls.Add(Theme.Label(childView
                    ? "Your parent sees Evralix's alerts. You can read the same alerts here too."
                    : "Your parent (the person who set Evralix up) sees alerts. Evralix does not offer any setting that shows them to anyone else, and Evralix staff do not read your chats as part of running the service.",
                    Theme.Base, Theme.Text, textW));
        }
        else who.Controls.Add(Theme.Label(Strings.ModeText(mode), Theme.Base, Theme.Text, textW));
        // These two extra lines depend on the exact mode strings "device_only" and "self"; any
        // other non-guardian mode gets only the ModeText sentence.
        if (mode == "device_only")
            who.Controls.Add(Theme.Label("Your guardian chose the private option for you.", Theme.Small, Theme.Muted, textW));
        if (mode == "self")
            who.Controls.Add(Theme.Label("The account you signed up with can see that Evralix is running, the health of this computer and which permissions are on. It is not shown your alerts or your chats.", Theme.Small, Theme.Muted, textW));
        _flow.Controls.Add(who);

        // Who to talk to.
        if (mode != "self")
        {
            // The contact card is shown in every mode except "self"; a null notice passes a null
            // contact through to the string helper.
            var consult = new Theme.CardPanel("Talk to your parent");
            consult.Controls.Add(Theme.Label(Strings.NoticeTalkToParent(notice?.GuardianContact),
                Theme.Base, Theme.Text, textW));
            _flow.Controls.Add(consult);
        }

        // Status.
        var status = new Theme.CardPanel("Status", "Updates every few seconds.");
        // These keys are also the lookup keys used by Set in UpdateStatus. If one is renamed here
        // but not there, Set silently skips that row.
        foreach (var key in new[] { "Screen reading", "Typing", "Voice chat", "Connection to Evralix",
            "Parent controls", "Last screenshot", "Last chat line seen", "Waiting to be sent", "Recent chat pictures", "Updates", "Evralix version" })
        {
            var row = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, WrapContents = false, AutoSize = true, Margin = new Padding(0, 2, 0, 2) };
            var dot = new Label { Text = "●", AutoSize = true, Font = Theme.Base, ForeColor = Theme.Muted, Margin = new Padding(0, 0, Theme.Px(8), 0), Width = Theme.Px(26) };
            // Only the displayed label of "Parent controls" changes with the mode; its dictionary
            // key stays the same, so UpdateStatus does not depend on the mode.
            var label = new Label { Text = key == "Parent controls"
                    ? (mode == "self" ? "Your settings" : mode == "device_only" ? "Guardian controls" : key)
                    : key, AutoSize = false, Width = Theme.Px(250), Height = Theme.Px(32), Font = Theme.Bold, ForeColor = Theme.Text, TextAlign = ContentAlignment.MiddleLeft, UseMnemonic = false };
            var value = new Label { Text = "", AutoSize = false, Width = Theme.Px(380), Height = Theme.Px(32),
                Font = Theme.Base, ForeColor = Theme.Muted, TextAlign = ContentAlignment.MiddleLeft, UseMnemonic = false };
            row.Controls.AddRange(new Control[] { dot, label, value });
            status.Controls.Add(row);
            _rows[key] = (dot, value);
        }
        _flow.Controls.Add(status);

        // What the cloud has on record about this child (guardian mode only).
        var reportsCard = new Theme.CardPanel("What was reported about you", "The last 30 days. Only the basics are shown, not the chat itself.");
        if (mode == "guardian")
        {
            // Children in the "u10" age band get a plain sentence instead of the report list.
            if (cfg.Child.AgeBand != "u10")
            {
                _reports.TabStop = false;
                _reports.View = View.Details;
                _reports.FullRowSelect = true;
                _reports.HeaderStyle = ColumnHeaderStyle.Nonclickable;
                _reports.BorderStyle = BorderStyle.None;
                _reports.Font = Theme.Base;
                _reports.BackColor = Theme.CardBg;
                _reports.ForeColor = Theme.Text;
                _reports.Height = Theme.Px(190);
                _reports.Width = Theme.Px(660);
                _reports.Margin = new Padding(0, 6, 0, 6);
                _reports.Columns.Clear();
                _reports.Columns.Add("When", Theme.Px(150));
                _reports.Columns.Add("App", Theme.Px(120));
                _reports.Columns.Add("What", Theme.Px(230));
                _reports.Columns.Add("How serious", Theme.Px(150));
                reportsCard.Controls.Add(_reports);
                _reportsNote.Text = "Loading...";
                reportsCard.Controls.Add(_reportsNote);
            }
            else
            {
                reportsCard.Controls.Add(Theme.Label(
                    "Your parent can see chats that were flagged. You can ask them about it any time.", Theme.Base, Theme.Muted, textW));
            }
        }
        // In self and device-only modes the reports card is built but never placed on the page.
        if (mode == "guardian") _flow.Controls.Add(reportsCard);
        _flow.ResumeLayout();
        // Fills the freshly created rows at once instead of leaving them blank until the next
        // tick.
        UpdateStatus();
    }

    /// <summary>The purpose ids to show. Once the guardian has saved a notice, its live purposes are
    /// what the child sees; otherwise they come from the machine-local settings. The guardian-alert
    /// purpose is dropped when alerts stay on this computer.</summary>
    private List<string> LivePurposeIds(AgentConfig raw)
    {
        // A non-empty served purpose array is used, keeping only the live entries. A null or empty
        // array falls back to the live purposes in the local settings.
        var served = _c.Notice.Cached?.Purposes;
        var ids = served is { Length: > 0 }
            ? served.Where(p => p.Live).Select(p => p.Id).ToList()
            : ConsentPolicy.LivePurposes(raw).ToList();
        // When alerts stay on this computer, there is no guardian to notify, so that purpose is
        // removed from the list.
        if (ProtectionPolicy.AlertsAreLocal(raw)) ids.Remove("alert-notifications");
        return ids;
    }

    /// <summary>
    /// Unknown keys are ignored, so a call for a row that was not built does nothing.
    /// </summary>
    private void Set(string key, Color dot, string text)
    {
        if (!_rows.TryGetValue(key, out var row)) return;
        row.Dot.ForeColor = dot;
        row.Text.Text = text;
    }

    /// <summary>
    /// Formats the time since t relative to UTC now. For example, 45 seconds gives "45 seconds
    /// ago", 300 seconds gives "5 minutes ago" and 120 minutes gives "2 hours ago". Past 36 hours
    /// the local date and time are shown, and a future time reads "just now".
    /// </summary>
    private static string Ago(DateTimeOffset? t)
    {
        if (t is null) return "never";
        var d = DateTimeOffset.UtcNow - t.Value;
        return d.TotalSeconds < 5 ? "just now"
            : d.TotalSeconds < 90 ? $"{(int)d.TotalSeconds} seconds ago"
            : d.TotalMinutes < 90 ? $"{(int)d.TotalMinutes} minutes ago"
            : d.TotalHours < 36 ? $"{(int)d.TotalHours} hours ago"
            : t.Value.ToLocalTime().ToString("g");
    }

    /// <summary>
    /// A component that is switched off always shows the muted "Off" text, whatever its health
    /// state. Any state not listed shows "Not running".
    /// </summary>
    private static (Color Dot, string Text) Comp(ComponentState s, bool enabled, string onText)
    {
        if (!enabled) return (Theme.Muted, "Off (not turned on by your parent)");
        return s switch
        {
            ComponentState.Running => (Theme.Good, onText),
            ComponentState.Degraded => (Theme.Warn, "Working, but with problems"),
            ComponentState.PermissionDenied => (Theme.Bad, "Can't see the game screen right now"),
            ComponentState.Paused => (Theme.Warn, "Paused"),
            ComponentState.Error => (Theme.Bad, "Problem"),
            _ => (Theme.Muted, "Not running"),
        };
    }

    /// <summary>
    /// Runs on every timer tick and at the end of Build. If the stop flag, graduation phase or mode
    /// differs from what is on screen, it rebuilds the page and returns; otherwise it only rewrites
    /// the row values.
    /// </summary>
    private void UpdateStatus()
    {
        try
        {
            // A manual Stop (or pause by a parent) while this page is open must show up even with no
            // tray popup to close and reopen it - so compare against the state shown and rebuild when
            // it changes.
            if (_c.Authority.Stopped != _lastStopped || _c.Protection.Phase != _lastPhase
                || _c.Mode != _lastMode) { Build(); return; }
            // Reached only when the page layout still matches the state, so _lastStopped equals
            // the live stop flag from here on.
            var h = _c.Health.Snapshot();
            var cfg = Cfg;
            var cap = cfg.Policy.Capture;
            bool stopped = _lastStopped;
            bool paused = _c.Pause.IsPaused && !stopped;   // a manual Stop owns the message when both are true

            var (ocrDot, ocrText) = Comp(h.Capture, cap.Ocr, "Working");
            var (typedDot, typedText) = Comp(h.Input, cap.Typed, "Working");
            var (voiceDot, voiceText) = Comp(h.Audio, cap.Voice, "Working (no audio is saved)");

            // Stop and pause override whatever health the components report, so a component that
            // is still running cannot appear to be watching.
            if (stopped)
            {
                (ocrDot, ocrText) = (Theme.Warn, "Stopped by your parent");
                (typedDot, typedText) = (Theme.Warn, "Stopped by your parent");
                (voiceDot, voiceText) = (Theme.Warn, "Stopped by your parent");
            }
            else if (paused)
            {
                // Screen reading always shows the pause; typing and voice only when they are on.
                (ocrDot, ocrText) = (Theme.Warn, "Paused by a parent");
                if (cap.Typed) (typedDot, typedText) = (Theme.Warn, "Paused by a parent");
                if (cap.Voice) (voiceDot, voiceText) = (Theme.Warn, "Paused by a parent");
            }

            Set("Screen reading", ocrDot, ocrText);
            Set("Typing", typedDot, typedText);
            Set("Voice chat", voiceDot, voiceText);

            // Checked in order: unpaired, then removed by the parent, then offline past the
            // longest heartbeat interval, then connected. Only the first match is shown.
            if (!_c.Identity.IsPaired)
                Set("Connection to Evralix", LanternIcon.StateColor(TrayState.Unpaired), "Not connected yet");
            else if (_c.Status.Unauthorized)
                Set("Connection to Evralix", Theme.Bad, "This computer was removed by your parent");
            else if (_c.Status.IsOffline(HeartbeatCadence.LongestSec(cfg)))
                Set("Connection to Evralix", Theme.Warn, "Offline (last contact " + Ago(_c.Status.LastSuccessAt) + ")");
            else
                Set("Connection to Evralix", Theme.Good, "Connected (" + Ago(_c.Status.LastSuccessAt) + ")");

            // A manual Stop outranks a pause: both clear watching, and "paused until ..." would be the
            // wrong message.
            Set("Parent controls",
                stopped || paused ? Theme.Warn : Theme.Good,
                stopped ? "Stopped by your parent"
                : _c.Pause.PausedUntil is { } until ? $"Paused until {until.ToLocalTime():t}"
                : "Monitoring is on");
            // The screenshot age is shown only when screenshots are on; otherwise the row just
            // says "Off".
            Set("Last screenshot", Theme.Muted, cap.Screenshots ? Ago(h.LastFrameAt) : "Off");
            // When no HealthMonitor service is registered, a null time is passed and the row reads
            // "never".
            Set("Last chat line seen", Theme.Muted, Ago(_c.Services.GetService(typeof(HealthMonitor)) is HealthMonitor hm ? hm.LastLineAt : null));
            var queued = _c.Queue.Count;
            // Any queued item turns the dot to the warning colour; for example, 3 queued items
            // read "3 chat window(s)".
            Set("Waiting to be sent", queued > 0 ? Theme.Warn : Theme.Good, queued == 0 ? "Nothing" : $"{queued} chat window(s)");

            // Updates - read-only here.
            var upd = _c.Services.GetService(typeof(IUpdateStatusSource)) as IUpdateStatusSource;
            // Falls back to UpdateStatus.None when no update source is registered, so the update
            // rows still show something.
            var us = upd != null ? upd.Current : Evralix.Core.UpdateStatus.None;
            // The rolling buffer is off while stopped or paused.
            bool rolling = ConsentPolicy.RollingBufferAllowed(cfg) && !stopped && !paused;
            Set("Recent chat pictures", rolling ? Theme.Good : Theme.Muted,
                rolling ? Strings.HistoryOn(cfg.Typing.BufferMinutes > 0 ? (int)Math.Ceiling(cfg.Typing.BufferMinutes) : 8) : "Not kept (off)");
            Set("Updates", Theme.Muted, Strings.UpdateState(us.State));
            // The version line combines the detected app version with the time of the last update
            // from the update status.
            Set("Evralix version", Theme.Muted, Strings.VersionLine(Evralix.CloudClient.CloudOptions.DetectVersion(), us.LastUpdateAt));
        }
        catch (Exception) { /* a status read that fails just leaves the last values up */ }
    }

    // ---- what the cloud has on record (guardian only) ----

    private static string Cat(string c) => c switch
    {
        "GRM" => "Grooming concern", "SEX" => "Sexual content", "STX" => "Pressure for images",
        "BUL" => "Bullying", "SHM" => "Self-harm", "VIO" => "Threats or violence", "DRG" => "Drugs",
        "PII" => "Personal information", "SCM" => "Scam", "HAT" => "Hate", "OFP" => "Asked to move chats elsewhere",
        "GFT" => "Gifts or game currency", "AGE" => "Questions about age or location", _ => "Other",
    };
    /// <summary>
    /// Levels 1 to 3 have their own names; every other value, including 0 and anything above 3,
    /// shows as "Emergency".
    /// </summary>
    private static string Sev(int s) => s switch { 1 => "For your info", 2 => "Worth a talk", 3 => "Urgent", _ => "Emergency" };

    /// <summary>
    /// Fetches the cloud's alert log and fills the list, newest first. Under-10s, unpaired
    /// computers and non-guardian modes get an empty note and no request is sent.
    /// </summary>
    private async Task LoadReportsAsync()
    {
        // Under-10s get no report list.
        if (_c.Config.Current.Child.AgeBand == "u10") { _reportsNote.Text = ""; return; }
        if (!_c.Identity.IsPaired || _c.Mode != "guardian")
        {
            _reportsNote.Text = "";
            return;
        }
        // The old rows are cleared before the request, so a failed load does not leave stale
        // entries beside the error message.
        _reports.Items.Clear();
        // Awaited from the UI thread, so the code after it runs there and can update the list
        // directly.
        var r = await _c.Api.GetAlertsLogAsync();
        if (!r.Ok || r.Value is null) { _reportsNote.Text = "Can't load this right now. Try again when Evralix is online."; return; }
        foreach (var a in r.Value.Items.OrderByDescending(x => x.CreatedAt))
        {
            // CreatedAt is read as Unix milliseconds and shown in local time.
            var when = DateTimeOffset.FromUnixTimeMilliseconds(a.CreatedAt).ToLocalTime();
            // Category codes are mapped through Cat and then de-duplicated, so ["BUL","BUL","SCM"]
            // shows "Bullying, Scam". Two different unknown codes both become "Other" and appear
            // once.
            _reports.Items.Add(new ListViewItem(when.ToString("g"))
            {
                SubItems = { a.App, string.Join(", ", a.Categories.Select(Cat).Distinct()), Sev(a.Severity) },
            });
        }
        // The count line uses the number of items returned; an empty result gets its own sentence
        // instead.
        _reportsNote.Text = r.Value.Items.Length == 0 ? "Nothing has been reported about you."
            : Strings.TransReportsCount(r.Value.Items.Length);
    }
}
