/*
 * Immutable records that carry facts about a process, a sent sighting with its timestamp, and app
 * sightings grouped into a batch as an array.
 */
namespace Evralix.Core;

public sealed record ProcessFacts(string? Path, string? Publisher, string? ProductName);
public sealed record SentSighting(string Process, DateTimeOffset At);

public sealed record AppSighting(
    string Process,
    string? Publisher,
    string? ProductName,
    string? PathTemplate,
    string? TitleTemplate,
    string TypingBucket,
    double ChatLikeScore,
    string ForegroundBucket,
    string SeenDay);

public sealed record AppSightingBatch(AppSighting[] Sightings);
