namespace Evralix.Core;

/// <summary>The device's configuration as the cloud sends it (pairing reply, config fetch), read and
/// cached with <see cref="EvralixJson.Options"/>. Missing sections take these defaults; a missing
/// purpose is refused by <see cref="ConsentPolicy.Effective"/>.</summary>
public sealed record AgentConfig
{
    public ConsentConfig Consent { get; init; } = new();
    public PolicyConfig Policy { get; init; } = new();
    public ChildConfig Child { get; init; } = new();
    public ChildProfile[] Profiles { get; init; } = [];
    public DiscoveryConfig Discovery { get; init; } = new();
    public WindowsConfig Windows { get; init; } = new();
    public TypingConfig Typing { get; init; } = new();
    public ScreenshotsConfig Screenshots { get; init; } = new();
    public HeartbeatConfig Heartbeat { get; init; } = new();
    public ProtectionConfig Protection { get; init; } = new();
    public UninstallConfig Uninstall { get; init; } = new();
    public HelpResource[]? HelpResources { get; init; }
    public string? ParentPinHash { get; init; }
    public string? ParentPinSalt { get; init; }
    public int ParentPinIterations { get; init; }
}

public sealed record ConsentConfig
{
    public string Authority { get; init; } = "active";
    public Dictionary<string, bool> Purposes { get; init; } = new();
    public bool TeenAckRequired { get; init; }
    public string NoticeVersion { get; init; } = "";
}

public sealed record PolicyConfig
{
    public CaptureToggles Capture { get; init; } = new();
    public ChildAlertsConfig ChildAlerts { get; init; } = new();
    public bool EvidenceUpload { get; init; }
    public bool Diagnostics { get; init; }
    public string[] ExcludeProcesses { get; init; } = [];
}

public sealed record CaptureToggles
{
    public bool Ocr { get; init; }
    public bool Typed { get; init; }
    public bool Voice { get; init; }
    public bool Screenshots { get; init; }
    public bool BrowserTyping { get; init; }
    public bool TamperTyping { get; init; }
    public string[]? BrowserTitleExcludes { get; init; }
}

public sealed record ChildAlertsConfig
{
    public bool View { get; init; }
    public bool Toast { get; init; }
}

public sealed record ChildConfig
{
    public string? Name { get; init; }
    public string AgeBand { get; init; } = "";
    public string[] Aliases { get; init; } = [];
}

/// <summary>One child covered by a shared PC's config.</summary>
public sealed record ChildProfile
{
    public string Name { get; init; } = "";
    public string AgeBand { get; init; } = "";
    public string Mode { get; init; } = "guardian";
    public string[] Aliases { get; init; } = [];
}

public sealed record DiscoveryConfig
{
    public bool Enabled { get; init; }
}

public sealed record WindowsConfig
{
    public int EngagementMinutes { get; init; } = 5;
}

public sealed record TypingConfig
{
    public double BufferMinutes { get; init; } = 8;
}

public sealed record ScreenshotsConfig
{
    public int BufferMinutes { get; init; } = 8;
}

public sealed record HeartbeatConfig
{
    public int ActiveSec { get; init; } = 60;
    public int IdleSec { get; init; } = 300;
}

public static class HeartbeatCadence
{
    public static int ActiveSec(AgentConfig c) => c.Heartbeat.ActiveSec > 0 ? c.Heartbeat.ActiveSec : 60;
    public static int IdleSec(AgentConfig c) => c.Heartbeat.IdleSec > 0 ? c.Heartbeat.IdleSec : 300;
    public static int LongestSec(AgentConfig c) => Math.Max(ActiveSec(c), IdleSec(c));
}

/// <summary>A PC shared by several children: one config lists each of them in Profiles.</summary>
public static class SharedPc
{
    public static bool IsShared(AgentConfig c) => c.Profiles.Length > 1;

    public static bool AnyMinor(AgentConfig c) =>
        c.Profiles.Any(p => !string.Equals(p.AgeBand, "adult", StringComparison.OrdinalIgnoreCase));

    public static IEnumerable<string> Names(AgentConfig c) =>
        c.Profiles.Select(p => p.Name).Where(n => n.Length > 0);

    public static string MembershipKey(AgentConfig c) =>
        string.Join("|", Names(c).OrderBy(n => n, StringComparer.Ordinal));

    public static string[] AliasUnion(AgentConfig c) =>
        c.Child.Aliases.Concat(c.Profiles.SelectMany(p => p.Aliases.Append(p.Name)))
            .Where(a => a.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

    public static string JoinNames(IEnumerable<string> names)
    {
        var n = names.ToList();
        return n.Count <= 1 ? string.Concat(n) : string.Join(", ", n.Take(n.Count - 1)) + " and " + n[^1];
    }
}
