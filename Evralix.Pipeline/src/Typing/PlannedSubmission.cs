using Evralix.Core;

namespace Evralix.Pipeline.Typing;

/// <summary>
/// A segment fully planned but not yet serialised: the typed lines plus the
/// segment-level metadata.
/// </summary>
public sealed record PlannedSubmission(
    string WindowId,
    string SegmentId,
    int Seq,
    string Process,
    long From,
    long To,
    string Trigger,
    PlannedLine[] Lines,
    AnalyzeTruncation Truncated,
    bool Cross = false);
