namespace Evralix.App;

/// <summary>A curated "Where to get help" entry.</summary>
public sealed record AlertResourceVm(string Title, string Text, string Url, string Kind);
