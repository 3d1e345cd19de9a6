namespace Evralix.Core;

public enum ActivityState { Active, Idle, Locked, SwitchedAway, ScreenOff, Asleep, OtherUserConsole }

public enum ComponentState { Unknown, Starting, Running, Degraded, PermissionDenied, Paused, Error, Faulted }

public enum AppKind { Game, Chat, Social, Browser, Voice, Other }

/// <summary>Why the screen can't be read. Capture's classifier names some causes differently;
/// those names stand as aliases of the same values.</summary>
public enum ScreenCause
{
    None, Unknown, WdaExcluded, ExclusiveFullscreen, ProtectedContent, AntiCheatBlock, AdapterMismatch, DriverError,
    MinimizedOrOccluded,
    Ok = None, DisplayAffinity = WdaExcluded, HdrOrProtected = ProtectedContent, AntiCheatOrDrm = AntiCheatBlock,
    Adapter = AdapterMismatch, DeviceRemoved = DriverError, Occluded = MinimizedOrOccluded,
}

public enum PresentationMode
{
    Unknown, Windowed, FullscreenWindowed, ExclusiveFullscreen, IndependentFlip, WindowedFlip, AntiCheatOpaque,
    FullscreenExclusive = ExclusiveFullscreen, FullscreenFlip = IndependentFlip, Composed = Windowed,
}

/// <summary>How an app is treated. The profile store's names are aliases: Include reads through a profile,
/// Exclude ignores the app, Exempt leaves it to the generic pipeline.</summary>
public enum InclusionMode
{
    Unknown, Profile, Generic, Ignore, CandidateWatch,
    Include = Profile, Exclude = Ignore, Exempt = Generic,
}

public enum ExitClass
{
    Unknown, Clean, GracefulQuit, AuthorizedQuit, UpdateRestart, UpdateHandoff, SystemShutdown, Logoff, SleepResume,
    Crash, Terminated, DiskFull,
}

/// <summary>The markers the agent writes before it ends (ExitMarker.Write).</summary>
public static class LifecycleMarkers
{
    public const string AuthorizedQuit = "authorized_quit";
    public const string UpdateRestart = "update_restart";
    public const string SystemShutdown = "system_shutdown";
    public const string Logoff = "logoff";
    public const string SleepResume = "sleep_resume";
    public const string Crash = "crash";
    public const string ClosedByUser = "closed_by_user";
}

/// <summary>ExitClass as the snake_case code stored in exit records.</summary>
public static class ExitClasses
{
    public static string Code(this ExitClass c)
    {
        var s = c.ToString();
        var b = new System.Text.StringBuilder();
        for (var i = 0; i < s.Length; i++)
        {
            if (i > 0 && char.IsUpper(s[i])) b.Append('_');
            b.Append(char.ToLowerInvariant(s[i]));
        }
        return b.ToString();
    }

    public static ExitClass Parse(string? code) =>
        Enum.TryParse<ExitClass>((code ?? "").Replace("_", ""), true, out var c) ? c : ExitClass.Unknown;

    /// <summary>An end from outside (a kill) that may have been meant to stop monitoring.</summary>
    public static bool IsTamperConcern(this ExitClass c) => c == ExitClass.Terminated;
}
