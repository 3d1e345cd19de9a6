namespace Evralix.Pipeline.Typing;

/// <summary>A burst’s verdict. <paramref name="Score"/> is the
/// classifier’s human-likeness score.</summary>
public sealed record BurstVerdict(bool IsChat, double Score, string Reason);
