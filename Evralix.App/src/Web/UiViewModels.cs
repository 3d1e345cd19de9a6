namespace Evralix.App.Web;

/// <summary>One resource the front end shows.</summary>
public sealed record UiResource(string Title, string Text, string Url, string Kind);

/// <summary>One alert the front end draws as a card.</summary>
public sealed record UiAlertItem(
    string Id, string Headline, string Summary, int Severity, string SeverityLabel,
    long CreatedAt, string Where, bool IsNew, bool IsDismissed, string Tag, string Review);

/// <summary>One line of recent speech the front end shows.</summary>
public sealed record UiLine(string Id, string Speaker, bool IsYou, bool IsContext, long T, string Text);

/// <summary>One screen frame the front end shows.</summary>
public sealed record UiFrame(int N, long Ts, string Process, int Width, int Height, int Bytes);
