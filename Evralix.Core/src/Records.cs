namespace Evralix.Core;

public sealed record AnalyzeSource(string Process, string App, string Kind, string? TitleHint = null,
    string? Site = null, bool? ScreenUnavailable = null, string? ScreenCause = null);
/// <summary>
/// Optional members default to null, so EvralixJson.Options leaves them out when writing.
/// </summary>
public sealed record AnalyzeLine(int I, long T, string Who, string Src, string Text, string[]? Tags = null,
    string? Id = null, bool? Ctx = null, bool? Child = null, string? App = null);
public sealed record AnalyzeSwitch(long T, string From, string To, int GapSec);
public sealed record AnalyzeTruncation(int Dropped, int Kept, int NewDropped);
public sealed record AnalyzeBatchTruncated(int DroppedLines);
