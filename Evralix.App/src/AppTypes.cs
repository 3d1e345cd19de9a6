using Evralix.Core;
using Evralix.Storage;

namespace Evralix.App;

// The app's small contracts, enums and records, as their callers use them.

/// <summary>Where the agent instance and its process live, for the exit books.</summary>
public interface IAgentSource
{
    AgentInstance? Instance();
    bool IsAlive(AgentInstance i);
    int? ExitCode(AgentInstance i);
    (long BootAt, int Session) Machine();
}

public interface IProcessLister
{
    IReadOnlyList<ProcInfo> List();
}

/// <summary>The Win32 reads behind <see cref="WindowsUserActivitySource"/>.</summary>
public interface IUserActivityProbe
{
    uint LastInputStamp();
    TimeSpan? IdleFor();
    bool InputDesktopReachable();
    bool OtherSessionOnConsole();
}

public enum SessionEvent { Lock, Unlock, ConsoleConnect, ConsoleDisconnect, RemoteConnect, RemoteDisconnect, Logon, Logoff }

public enum PowerEvent { Suspend, Resume }

public interface IBrowserLauncher
{
    bool Open(string url);
}

public interface IToastSink
{
    bool Show(string title, string body, string? alertId, bool silent);
}

/// <summary>Something the updater should wait for; null when not busy.</summary>
public interface IUpdateBusySource
{
    string? BusyReason();
}

/// <summary>The on-PC activity counts for Home's Today line.</summary>
public interface IActivityStats
{
    ActivityDay? Today();
}

public sealed record ActivityTotals(long ChatsDetected, long TextScans, long SegmentsReviewed);

public sealed record ActivityDay(string Date, ActivityTotals Totals);

public enum HomeKind { On, Paused, Unpaired, Unauthorized, Offline, Blind, Stopped, AwaitingNote, Graduated, Removed = Unauthorized }

public enum HomeAction { None, Connect, Resume, ReadNote, SeeNext }

public enum HomeTone { Good, Warn, Bad, Neutral }

public sealed record AlertLineVm(string Speaker, string Text, bool IsYou, bool IsContext, string Time, long T);

public enum TimelineKind { Line, ShowEarlier, HideEarlier, Gap, ConcernStart }

public enum FirstRunStage { Checking, Connect, Redeeming, Working, ConfirmTicket, SignIn, Paired, Offline, Failed }

public enum PairingError { None, BadCode, Region, RateLimited, Offline, NoticeUnavailable, NoticeDeclined, NoticeChanged, Other }

public enum SelfCheckStep { ReadingScreen, ReadingTyping, Sending, Checking, AlertDelivered }

public enum StepStatus { Pending, Running, Passed, Failed }

/// <summary>A quiet reminder of an alert the child has not opened yet.</summary>
public sealed record AlertNudge(string Title, string Body, string? AlertId);

/// <summary>
/// Reminds the child of an unread alert: while they are at the PC, at most <see cref="StoredAlert.MaxNudges"/> times per alert,
/// each further apart, and once when they come back to the PC. The counts stay with the stored alert across restarts.
/// </summary>
public sealed class AlertNudger(DeviceAlertStore store, Func<AgentConfig> cfg, Func<DateTimeOffset> now, Func<bool> userActive)
{
    public static readonly TimeSpan[] After = [TimeSpan.FromHours(1), TimeSpan.FromHours(4), TimeSpan.FromHours(24)];

    public AlertNudge? Tick()
    {
        if (!userActive()) return null;
        var t = now();
        var due = Unread().FirstOrDefault(a => t - DateTimeOffset.FromUnixTimeSeconds(a.Nudges > 0 ? a.LastNudgeAt : a.ReceivedAt) >= After[a.Nudges]);
        return due is null ? null : Nudge(due, t, false);
    }

    /// <summary>The child is back at the PC: one reminder of the newest unread alert.</summary>
    public AlertNudge? SignedIn() => Unread().FirstOrDefault() is { } a ? Nudge(a, now(), true) : null;

    IEnumerable<StoredAlert> Unread() => ProtectionPolicy.AlertsVisible(cfg())
        ? store.List().Where(a => a.State == "new" && a.Nudges < StoredAlert.MaxNudges)
        : [];

    AlertNudge Nudge(StoredAlert a, DateTimeOffset t, bool signIn)
    {
        store.MarkNudged(a.Alert.Id, t, signIn);
        return new AlertNudge("You have an alert you haven't read", "Open Evralix to read it. It is shown only to you.", a.Alert.Id);
    }
}
