using System;
using System.Linq;

namespace Evralix.Core
{
    /// <summary>
    /// One line of a chat transcript reconstructed from captured frames, with its speaker, source and confidence.
    /// </summary>
    public sealed record TranscriptLine(
        string Id,
        DateTimeOffset Time,
        string ScopeKey,
        string ConversationKey,
        string Process,
        string WindowTitle,
        string? Speaker,
        string Text,
        bool Child,
        string Src,
        float Confidence,
        long? FrameId,
        int Seq,
        bool Positional = false);

    /// <summary>What happened while one machine-scan of frames was replayed.</summary>
    public sealed record ReconstructResult(
        int FramesReplayed,
        int FramesSkippedUnchanged,
        int LinesEmitted,
        int LinesDuplicate,
        long LastFrameId,
        TimeSpan Elapsed,
        bool CaughtUp,
        int Scopes);
}
