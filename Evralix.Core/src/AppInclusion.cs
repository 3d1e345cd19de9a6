/*
 * Immutable records that describe whether an app is included, and the outcome of a snapshot with
 * its acceptance flag, reason and version.
 */
namespace Evralix.Core;

public sealed record InclusionDecision(
    InclusionMode Mode,
    string? EntryId = null,
    string? ProfileId = null,
    string? Kind = null)
{
    /// <summary>
    /// Shared no-match value: Unknown mode with every identifier left null.
    /// </summary>
    public static readonly InclusionDecision None = new(InclusionMode.Unknown);

    public bool Matched => Mode != InclusionMode.Unknown;
}

public sealed record AppSnapshotResult(
    bool Accepted,
    string Reason,
    long Version);
