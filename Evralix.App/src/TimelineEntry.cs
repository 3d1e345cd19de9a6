namespace Evralix.App;

/// <summary>One timeline row, as handed to the web UI.</summary>
public sealed record TimelineEntry(
    TimelineKind Kind,
    string Text = "",
    string Speaker = "",
    bool IsYou = false,
    bool IsContext = false,
    bool Flagged = false,
    string Tag = "",
    string Time = "",
    int Hidden = 0);
