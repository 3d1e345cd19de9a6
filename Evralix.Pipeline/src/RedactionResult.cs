namespace Evralix.Pipeline;

/// <summary>A redacted line; <paramref name="Pii"/> and <paramref name="Link"/> say whether personal data or links were taken out.</summary>
public sealed record RedactionResult(string Text, bool Pii, bool Link);
