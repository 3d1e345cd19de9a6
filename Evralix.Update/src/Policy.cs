/*
 * Defines a policy outcome, made of a kind, a reason code and two need flags that default to
 * false, alongside the device state record that policy reads.
 */
namespace Evralix.Update;

public enum DecisionKind { Skip, Apply, Hold, Rollback }

public sealed record Decision(DecisionKind Kind, string Code, bool NeedAgent = false, bool NeedUpdater = false)
{
    /// <summary>
    /// A skip never sets either need flag.
    /// </summary>
    public static Decision Skip(string code) => new(DecisionKind.Skip, code);
    public bool Apply => Kind == DecisionKind.Apply;
}

/// <summary>All the device-side state policy needs, bundled so Decide stays pure and table-testable.</summary>
public sealed record PolicyContext(
    string Channel,
    string Arch,
    SemVer? InstalledAgent,
    SemVer InstalledUpdater,
    long EffectiveNowMs,
    long HighestSequence,
    IReadOnlyCollection<SemVer> RevokedVersions,
    SemVer? MinGoodVersion,
    Func<SemVer, bool> IsBlacklisted,
    string BucketKey,
    long OsBuild,
    long ClockSkewToleranceMs = 600_000);
