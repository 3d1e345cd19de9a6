namespace Evralix.Core;

/// <summary>Graduation settings: its state, its date and the optional notice
/// and claim deadlines.</summary>
public sealed record GraduationConfig
{
    public string State { get; init; } = "";
    public long Date { get; init; }
    /// <summary>
    /// Null means that deadline is not set.
    /// </summary>
    public long? NoticeAt { get; init; }
    public long? ClaimUntil { get; init; }
}
