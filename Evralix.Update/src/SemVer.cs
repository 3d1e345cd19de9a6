using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Evralix.Update;

/// <summary>Release version grammar — up to six digits per component, no leading zeros, no
/// prerelease tag (SPEC §16.1.1).</summary>
public readonly record struct SemVer(int Major, int Minor, int Patch) : IComparable<SemVer>
{
    /// <summary>
    /// Each component is capped at six digits, so 999999 is the largest value and int.Parse can
    /// never overflow. A leading zero fails, as in "01.2.3".
    /// </summary>
    static readonly Regex Re = new(@"^(0|[1-9]\d{0,5})\.(0|[1-9]\d{0,5})\.(0|[1-9]\d{0,5})$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static readonly SemVer Zero = new(0, 0, 0);

    public static bool TryParse([NotNullWhen(true)] string? s, out SemVer v)
    {
        // On every false return the out value is default, which equals Zero.
        v = default;
        if (s is null) return false;
        var m = Re.Match(s);
        // The full-length check rejects input that $ would still match, such as "1.2.3" followed
        // by a trailing newline.
        if (!m.Success || m.Value.Length != s.Length) return false;
        v = new SemVer(int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value), int.Parse(m.Groups[3].Value));
        return true;
    }

    public static SemVer Parse(string s) =>
        TryParse(s, out var v) ? v : throw new FormatException("not a valid version: " + s);

    public static bool IsValid(string? s) => TryParse(s, out _);

    /// <summary>
    /// Components are compared as numbers, not text, so 1.10.0 sorts above 1.9.0.
    /// </summary>
    public int CompareTo(SemVer o) => Major != o.Major ? Major.CompareTo(o.Major)
        : Minor != o.Minor ? Minor.CompareTo(o.Minor) : Patch.CompareTo(o.Patch);

    public static bool operator <(SemVer a, SemVer b) => a.CompareTo(b) < 0;
    public static bool operator >(SemVer a, SemVer b) => a.CompareTo(b) > 0;
    public static bool operator <=(SemVer a, SemVer b) => a.CompareTo(b) <= 0;
    public static bool operator >=(SemVer a, SemVer b) => a.CompareTo(b) >= 0;

    /// <summary>
    /// Output has no leading zeros and no tag, so it parses back to an equal value.
    /// </summary>
    public override string ToString() => $"{Major}.{Minor}.{Patch}";
}

public sealed class VersionRecord
{
    public string Version { get; set; } = "";
    public long InstalledAtMs { get; set; }
    public long? HealthyAtMs { get; set; }
    public long? LastHealthyMs { get; set; }
    public long? ProvenAtMs { get; set; }
    public string? BlacklistReason { get; set; }
    public long? BlacklistedAtMs { get; set; }

    /// <summary>0 when the state's version was adopted rather than installed through a signed frame
    /// (the setup argv, an older updater's record). The top of the accepted-sequence chain.</summary>
    public long Sequence { get; set; }

    public List<long> CrashesMs { get; set; } = [];

    public string? ReleaseId { get; set; }
    public string? PackageSha256 { get; set; }

    /// <summary>
    /// This is derived from BlacklistReason and is not serialized; setting a reason is what
    /// blacklists a version.
    /// </summary>
    [JsonIgnore] public bool Blacklisted => BlacklistReason is not null;
}

/// <summary>The pending update record (SPEC §16.1.11). The verified envelope is cached
/// verbatim so every re-entry re-verifies and re-applies the same checks.</summary>
public sealed class PendingUpdate
{
    public Phase Phase { get; set; }
    public string ReleaseId { get; set; } = "";
    public string Envelope { get; set; } = "";                // verified manifest envelope, as fetched
    public string Kind { get; set; } = "release";            // "release" | "rollback" (SPEC §16.1.4)
    public bool NeedAgent { get; set; }
    public bool NeedUpdater { get; set; }
    public string? TargetVersion { get; set; }               // the one being installed; null = updater-only
    public string? UpdaterTarget { get; set; }                // the updater half, when bundled
    public string? FromVersion { get; set; }
    public long Sequence { get; set; }
    public string Origin { get; set; } = "offered";           // offered | scheduled | timed_out | manual
    public bool Urgent { get; set; }
    public int Attempts { get; set; }
    public long NextAttemptAtMs { get; set; }
    public long CreatedAtMs { get; set; }
    public long? ReadyAtMs { get; set; }
    public long ExpiresMs { get; set; }
    public string? LastError { get; set; }
    public bool Manual { get; set; }
}

public sealed class ProbationInfo
{
    public string Version { get; set; } = "";
    public long StartedAtMs { get; set; }
    public long? FirstProcessMs { get; set; }
    public long? HealthyMs { get; set; }
}

public sealed class LastErrorInfo
{
    public string? Version { get; set; }
    public string Code { get; set; } = "";
    public long AtMs { get; set; }
}

/// <summary>updates/state.json — agent-owned; the launcher reads it read-only (SPEC §16.1.4/§16.1.11).</summary>
public sealed class UpdateState
{
    public int Schema { get; set; } = 1;
    public string InstallId { get; set; } = "";
    public long HighestSequence { get; set; }                 // the max across releases AND rollbacks
    public long SignedTimeFloorMs { get; set; }               // monotone floor for the signed clock
    public string? KeyringEnvelope { get; set; }              // verbatim, so restarts re-verify it
    public int KeyringSequence { get; set; }
    public string Channel { get; set; } = "stable";
    public List<string> RevokedKeyIds { get; set; } = [];
    public List<string> RevokedVersions { get; set; } = [];
    public string? MinGoodVersion { get; set; }
    public List<string> AdvisoryIds { get; set; } = [];
    public string? InstalledAgent { get; set; }
    /// <summary>
    /// This default parses to SemVer.Zero, so it sorts below any real version.
    /// </summary>
    public string InstalledUpdater { get; set; } = "0.0.0";
    public string? LastKnownGood { get; set; }
    public PendingUpdate? Pending { get; set; }
    public ProbationInfo? Probation { get; set; }
    public Dictionary<string, VersionRecord> Versions { get; set; } = new();
    /// <summary>Updater-half bookkeeping, keyed by updater version — separate from <see cref="Versions"/>
    /// so a rollback frame can move the updater without implying an agent rollback.</summary>
    public Dictionary<string, VersionRecord> UpdaterVersions { get; set; } = new();

    // degradation policy — SPEC §16.1.9/§16.1.10
    public Mode Mode { get; set; }
    public long DegradedSinceMs { get; set; }
    public string? DegradedReason { get; set; }
    public string? DegradedAbove { get; set; }
    public int ConsecutiveFailedPolls { get; set; }
    public int ConsecutiveNetworkFailures { get; set; }
    public long NextCheckAtMs { get; set; }
    public long LastCheckAtMs { get; set; }
    public string? LastResult { get; set; }
    public LastErrorInfo? LastError { get; set; }
    public long? LastUpdateAtMs { get; set; }

    /// <summary>Last ETag seen for the release metadata (SPEC §16.1.2).</summary>
    public string? ETag { get; set; }
    public long LastIntegrityFullMs { get; set; }
    public long LastIntegrityQuickMs { get; set; }
    public string? PendingRepairReason { get; set; }

    /// <summary>
    /// On a miss this inserts a new record into Versions, so a lookup through this method changes
    /// state; use IsBlacklisted for a read with no side effect.
    /// </summary>
    public VersionRecord Rec(string version) =>
        Versions.TryGetValue(version, out var r) ? r : Versions[version] = new VersionRecord { Version = version };

    /// <summary>
    /// An unknown version counts as not blacklisted, and no record is created for it.
    /// </summary>
    public bool IsBlacklisted(string version) => Versions.TryGetValue(version, out var r) && r.Blacklisted;
}

/// <summary>
/// Phase names are written in camelCase; the second argument also lets numeric values be read.
/// </summary>
sealed class PhaseJson() : JsonStringEnumConverter<Phase>(JsonNamingPolicy.CamelCase, true);

/// <summary>
/// Mode uses the same rules as Phase: camelCase names on write, numbers still accepted on read.
/// </summary>
sealed class ModeJson() : JsonStringEnumConverter<Mode>(JsonNamingPolicy.CamelCase, true);
