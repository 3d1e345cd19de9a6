using Evralix.CloudClient;
using Evralix.Core;

namespace Evralix.App;

/// <summary>What Home can show and do, for the current mode.</summary>
public sealed record HomeStatus(HomeKind Kind, string Title, string Detail, HomeAction Action, string? ActionText,
    HomeTone Tone);

/// <summary>
/// Turns the agent's real state, and the notice Cloud sent down, into what Home says.
/// </summary>
public sealed class HomeViewModel
{
    private readonly AgentController _c;
    public HomeViewModel(AgentController c) => _c = c;

    public string Mode    => _c.Mode;
    public bool Paired    => _c.Identity.IsPaired && !_c.Status.Unauthorized;
    public bool ShowAlerts => Paired && ProtectionPolicy.AlertsVisible(_c.Config.Raw);
    public bool ReadOnlyAlerts => ShowAlerts && ProtectionPolicy.AlertsReadOnly(_c.Config.Raw);

    public string ChildName => _c.Config.Raw.Child.Name ?? "";

    public HomeStatus Status()
    {
        var state = _c.ComputeState();
        var isGuardian = Mode == "guardian";

        return state switch
        {
            UI.TrayState.Unpaired => new HomeStatus(
                _c.Status.Unauthorized && _c.Identity.IsPaired ? HomeKind.Unauthorized : HomeKind.Unpaired,
                "Evralix is not connected yet",
                _c.Status.Unauthorized && _c.Identity.IsPaired
                    ? "This PC was removed from the account. Connect it again to turn Evralix back on."
                    : "Connect this PC so Evralix can start. You need the 8-character code from your parent (or from your own Evralix account).",
                HomeAction.Connect, "Connect this PC", HomeTone.Warn),

            UI.TrayState.Paused => new HomeStatus(
                HomeKind.Paused,
                "Evralix is paused",
                Strings.HomePausedDetail(_c.Pause.PausedUntil?.ToLocalTime().DateTime),
                HomeAction.Resume, "Turn Evralix back on", HomeTone.Warn),

            UI.TrayState.Stopped => new HomeStatus(
                HomeKind.Stopped,
                isGuardian ? "Paused by your parent" : "Paused by your guardian",
                "Evralix is not checking chats until it is turned back on.",
                HomeAction.None, null, HomeTone.Warn),

            UI.TrayState.AwaitingAck => new HomeStatus(
                HomeKind.AwaitingNote,
                "There is a short note to read",
                "It explains what Evralix does on this PC.",
                HomeAction.ReadNote, "Read it now", HomeTone.Warn),

            UI.TrayState.Graduated => new HomeStatus(
                HomeKind.Graduated,
                "Parent controls have ended",
                "You turned 18. See what happens next.",
                HomeAction.SeeNext, "See what's next", HomeTone.Neutral),

            UI.TrayState.Blind => new HomeStatus(
                HomeKind.Blind,
                "Evralix may not see some windows right now",
                "Full-screen games and some apps can be hard for Evralix to read. What you type is still checked.",
                HomeAction.None, null, HomeTone.Warn),

            UI.TrayState.Offline => new HomeStatus(
                HomeKind.Offline,
                "Evralix is on, but offline",
                "It keeps checking chats on this PC and will reconnect on its own.",
                HomeAction.None, null, HomeTone.Neutral),

            _ => new HomeStatus(
                HomeKind.On,
                "Evralix is on",
                "It is looking for risky messages in the games and apps you chat in.",
                HomeAction.None, null, HomeTone.Good),
        };
    }

    /// <summary>True when the Pause picker should be offered: Evralix is really protecting.</summary>
    public bool CanPause
    {
        get
        {
            var k = Status().Kind;
            return k is HomeKind.On or HomeKind.Offline or HomeKind.Blind;
        }
    }

    // ---------- who can see what ----------

    public string WhoSees()
    {
        var n = _c.Notice.Cached;
        if (Mode != "guardian") return Strings.ModeText(Mode);

        var view = ProtectionPolicy.ChildAlertsView(_c.Config.Raw);
        if (string.IsNullOrWhiteSpace(n?.Text?.WhoSeesWhat))
        {
            // Plain words, used when the notice has none of its own.
            return view
                ? "Your parent sees Evralix's alerts. You can read the same alerts here too."
                : "Your parent (the person who set Evralix up) sees alerts. Evralix does not offer any "
                + "setting that shows them to anyone else, and Evralix staff do not read your chats as "
                + "part of running the service.";
        }
        return view ? n!.Text!.WhoSeesWhat!.TrimEnd() + " You can read these alerts here too." : n!.Text!.WhoSeesWhat!;
    }

    public string? WhoSeesMore => Mode switch
    {
        "device_only" =>
            "Your guardian chose the private option for you. The account you signed up with can see that "
          + "Evralix is running, the health of this computer and which permissions are on. It is not "
          + "shown your alerts or your chats.",
        "self" =>
            "Alerts, and the screenshots you allowed Evralix to keep, are kept on this PC, encrypted, "
          + "for 30 days unless you delete them sooner. Evralix does not offer any setting that sends "
          + "them to anyone.",
        _ => null,
    };

    // ---------- what Evralix looks at: only what the notice offered AND the child allowed ----------

    public IReadOnlyList<string> LooksAt()
    {
        var cfg = _c.Config.Raw;
        var n = _c.Notice.Cached;

        List<string> live;
        if (n?.Purposes is { Length: > 0 } offered)
        {
            live = offered.Where(p => p.Live).Select(p => p.Id).ToList();
        }
        else
        {
            // No notice yet: the local rules are still the authority.
            live = ConsentPolicy.LivePurposes(cfg).ToList();
        }

        live.Remove("alert-notifications");
        if (_c.Authority.Stopped) live.Clear();

        var words = live.Select(Strings.PurposeWords).ToList();

        try
        {
            if (!_c.Authority.Stopped
                && _c.Config.Current.Policy is { Capture.BrowserTyping: true, Capture.Typed: true })
                words.Add("Evralix also looks at what you type in web browsers (not passwords, card "
                  + "numbers or pages such as sign-in and checkout).");
        }
        catch { }
        try
        {
            // Said with the detail a child scrutinises: what it is, how long it stays, who can see it.
            if (!_c.Authority.Stopped
                && _c.Config.Current.Policy is { Capture.TamperTyping: true, Capture.Typed: true })
                words.Add("Keeps the last few minutes of what you type, encrypted on this PC. It is "
                  + "shown to your parent only if Evralix is closed from outside Evralix.");
        }
        catch { }
        return words;
    }

    public string? HelpContact => Mode == "self"
        ? null
        : Strings.NoticeTalkToParent(_c.Notice.Cached?.GuardianContact);

    public IReadOnlyList<HelpResource> Resources => _c.Config.Raw.HelpResources ?? Array.Empty<HelpResource>();

    public string Version => CloudOptions.DetectVersion();

    // ---------- today ----------

    /// <summary>Today's counts from the on-PC activity stats, or null when there are none.</summary>
    public ActivityDay? Today()
        => _c.Services.GetService(typeof(IActivityStats)) is IActivityStats a ? a.Today() : null;

    /// <summary>
    /// "Today: N chats Evralix looked at, M scans of what you type, K passages sent for careful
    /// checking."
    /// </summary>
    public string? TodayLine()
    {
        var d = Today();
        return d == null ? null : Strings.HomeTodayLine(d.Totals.ChatsDetected, d.Totals.TextScans, d.Totals.SegmentsReviewed);
    }

    /// <summary>
    /// "Evralix is not reading right now: ...", or null while reading.
    /// </summary>
    public string? NotReadingLine()
    {
        try
        {
            if (!Paired) return null;
            var k = Status().Kind;
            if (k is not (HomeKind.On or HomeKind.Offline or HomeKind.Blind)) return null;

            var h = _c.Health.Snapshot();
            if (h.NotReadingReason is not ("cannot_see" or "capture_off")) return null;
            return Strings.HomeNotReading(NotReading.Text(h.NotReadingReason));
        }
        catch { return null; }
    }

    public DateTimeOffset? LastCheckIn =>
        _c.Status.LastHeartbeatAt is { } a && (_c.Status.LastSuccessAt is not { } b || a > b)
            ? a
            : _c.Status.LastSuccessAt;

    /// <summary>
    /// The update part of the version line, in plain words. Staying put without anything broken is
    /// said as "up to date"; a failed update says Evralix keeps running.
    /// </summary>
    private string UpdateWords()
    {
        var upd = _c.Services.GetService(typeof(Evralix.Core.IUpdateStatusSource)) is Evralix.Core.IUpdateStatusSource us
            ? us.Current : Evralix.Core.UpdateStatus.None;
        var checkWords = CheckWords(upd);
        if (checkWords != null) return checkWords;
        if (string.IsNullOrEmpty(upd.State))
            return UpdateLinkExpected() ? "cannot check for updates right now, Evralix keeps running" : "up to date";
        return upd.State switch
        {
            "downloading" => "update on its way",
            "staged" or "applying" => "update ready",
            "rolled_back" or "degraded" or "repairing" or "error" => "the last update did not work, Evralix keeps running",
            _ => "up to date",
        };
    }

    /// <summary>
    /// The words for the update check, or null when the check says nothing of its own and the
    /// update state should be described instead.
    /// </summary>
    public static string? CheckWords(Evralix.Core.UpdateStatus upd) => upd.Check switch
    {
        "checking" => "checking for updates...",
        { } f when f.StartsWith("failed:", StringComparison.Ordinal) => Strings.UpdCouldNotCheck(f["failed:".Length..]),
        "update" => upd.State switch { "downloading" => "downloading update...", "staged" or "applying" => "installing update, Evralix restarts in a moment", "probation" or "idle" => "up to date", _ => "downloading update..." },
        "up_to_date" when upd.State is "idle" or "probation" or "" => "up to date",
        _ => null,
    };

    /// <summary>True when the updater is expected to answer: the install root is found and the updater is not turned off.</summary>
    private static bool UpdateLinkExpected()
    {
        try
        {
            return Evralix.Update.Windows.PipeServerCheck.InstallRootOf(AppContext.BaseDirectory) is not null
                && Evralix.Core.TestHooks.Env("EVRALIX_NO_UPDATER") != "1";
        }
        catch { return false; }
    }

    public IReadOnlyList<StatusRow> StatusRows()
    {
        var rows = new List<StatusRow>();
        var cfg = _c.Config.Raw;
        var current = _c.Config.Current;
        var st = Status();
        bool isSelf = Mode == "self" || st.Kind == HomeKind.Graduated;

        if (!_c.Identity.IsPaired)
            rows.Add(new("connection", "Connection", "Not connected", "warn"));
        else if (_c.Status.Unauthorized)
            rows.Add(new("connection", "Connection", "This PC was removed from the account", "warn"));
        else if (_c.Status.IsOffline(Evralix.Core.HeartbeatCadence.LongestSec(current)))
            rows.Add(new("connection", "Connection", "Offline right now. Evralix keeps working and reconnects on its own.", "neutral"));
        else
            // Said which account this PC is connected to.
            rows.Add(new("connection", "Connection", Strings.StatusConnectedTo(
                isSelf ? "your account" : Mode == "device_only" ? "your guardian's account" : "your parent's account"), "good"));

        // Profile: only mentioned when Cloud set a display name.
        if (Paired && !string.IsNullOrWhiteSpace(ChildName))
            rows.Add(new("profile", "Protected profile", ChildName, "neutral"));

        var health = _c.Health.Snapshot();
        var observed = health.ReadingApps ?? Array.Empty<string>();
        if (observed.Count > 0 && Paired) rows.Add(new("reading", "Reading", Strings.StatusReadingIn(string.Join(", ", observed.Take(6))), "good"));
        else rows.Add(new("reading", "Reading", Strings.StatusNotReadingAny(Paired
            ? st.Kind is HomeKind.Paused or HomeKind.Stopped
                ? NotReading.Short("paused")
                : NotReading.IsKnown(health.NotReadingReason) ? NotReading.Short(health.NotReadingReason) : null
            : null), "neutral"));
        if (Paired) rows.Add(new("checkin", "Last check-in", LastCheckIn?.ToLocalTime().ToString("g") ?? "Not yet",
            "neutral", LastCheckIn?.ToUnixTimeMilliseconds()));

        var updWords = UpdateWords();
        rows.Add(new("version", "Version", Strings.StatusVersionLine(Version, updWords),
            updWords == "installing update, Evralix restarts in a moment" ? "warn" : "neutral",
            Action: updWords == "checking for updates..." ? null : "checkUpdates",
            ActionText: updWords == "checking for updates..." ? null : "Check for updates"));

        if (Paired)
        {
            var who = Mode == "guardian" && st.Kind != HomeKind.Graduated
                ? ProtectionPolicy.ChildAlertsView(cfg) ? "Your parent, and you (read-only)" : "Your parent"
                : "Only you, on this PC";
            rows.Add(new("who", "Who sees alerts", who, "neutral"));
        }
        // Said when the PC is a shared household one — not as a setting to configure (a child cannot
        // decide whose PC this is) but as the plain fact of which profiles share Evralix's permissions.
        if (Paired && SharedPc.IsShared(cfg))
            rows.Add(new("shared", "Shared PC", Strings.SharedPcBody(SharedPc.JoinNames(SharedPc.Names(cfg))), "neutral"));

        return rows;
    }

    /// <summary>
    /// What Home should be built for. A change means the buttons or what is on the screen changed,
    /// so Home is rebuilt; the check-in time only counts by the minute.
    /// </summary>
    public string Signature()
    {
        var st = Status();
        string rows = "";
        try { rows = string.Join("~", StatusRows().Select(r => r.Id + r.Value + (r.Id == "checkin" ? r.At.GetValueOrDefault() / 60_000 : 0))) + NotReadingLine(); } catch { }
        string first = ShowAlerts
            ? _c.Alerts.List().Where(a => a.State != "dismissed")
                .OrderByDescending(a => a.Alert.CreatedAt).Take(1).Select(a => a.Alert.Id + a.State + a.Alert.UpdatedAt)
                .FirstOrDefault() ?? ""
            : "";
        int active = ShowAlerts
            ? _c.Alerts.List().Count(a => a.State != "dismissed") : 0;
        return string.Join("|",
            st.Kind, st.Detail, Mode, first, active, ShowAlerts, ReadOnlyAlerts, _c.Alerts.UnreadCount,
            ChildName, _c.Config.Raw.HelpResources?.Length ?? 0, Paired, TodayLine(), rows);
    }
}
