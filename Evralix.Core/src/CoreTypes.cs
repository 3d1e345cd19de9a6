using System.Text.RegularExpressions;

namespace Evralix.Core;

public interface IUserActivitySource
{
    ActivityState Current(DateTimeOffset now);
}

public interface IClock
{
    DateTimeOffset UtcNow { get; }
}

/// <summary>One chat line kept with local evidence (an <see cref="AnalyzeLine"/> without its index).</summary>
public sealed record EvidenceTextLine(long T, string Who, string Src, string Text, bool? Child);

public sealed record TelemetryInner(string Type, string Message);

/// <summary>One deduplicated telemetry signature in the queue: how often and when it happened, and
/// the scrubbed context of its first occurrence.</summary>
public sealed record TelemetryEvent(
    string Sig, string Kind, string Component, string? Code, int Count, long FirstAt, long LastAt,
    string? ExType, string? Where, string? Detail, string? Message, string? Stack,
    IReadOnlyList<TelemetryInner>? Inner, IReadOnlyList<string>? Breadcrumbs, string? Hr,
    IReadOnlyDictionary<string, double>? Extra);

/// <summary>Takes personal data out of telemetry text before it is queued: e-mail addresses, the
/// user's name in profile paths, long digit runs; then caps the length.</summary>
public sealed class Scrubber
{
    public static Scrubber Default { get; } = new();

    private static readonly Regex Email = new(@"[\w.+-]+@[\w-]+(\.[\w-]+)+", RegexOptions.Compiled);
    private static readonly Regex Profile = new(@"(?i)(\\Users\\|/home/|/Users/)[^\\/\s]+", RegexOptions.Compiled);
    private static readonly Regex Digits = new(@"\d{6,}", RegexOptions.Compiled);

    public string Text(string s, int max)
    {
        s = Email.Replace(s, "[email]");
        s = Profile.Replace(s, "$1[user]");
        s = Digits.Replace(s, "[number]");
        return s.Length <= max ? s : s[..max];
    }

    public static string PathToName(string path)
    {
        var i = path.LastIndexOfAny(['\\', '/']);
        return i < 0 ? path : path[(i + 1)..];
    }
}
