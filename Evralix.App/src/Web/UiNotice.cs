namespace Evralix.App.Web;
public sealed record UiNotice(bool Adult, bool Accept, string Greeting, string What, string Who,
    string OkText, string NotNowText, string Explain, string FullText);

public sealed record UiFullNotice(bool Adult, string Title, string Subtitle, string[] Paragraphs,
    string[] LooksFor, string[] DoesNot, string WhoSees, string[] On, string[] Off, string Talk);

// What the WebView is asked to show: the home page or a single alert.
public sealed record UiIntent(string Kind, string? AlertId)
{
    /// <summary>
    /// One shared instance; since records compare by value, any new UiIntent("home", null) equals
    /// Home.
    /// </summary>
    public static readonly UiIntent Home = new("home", null);
    /// <summary>
    /// The id is passed through unchecked, so a null or empty id still yields an "alert" intent.
    /// </summary>
    public static UiIntent Alert(string id) => new("alert", id);
}

// The Today block. Line is the day sentence; Chats/Scans/Segments are the breakdown.
public sealed record UiToday(int Chats, int Scans, int Segments, string Line);

public sealed record UiAlertsBlock(bool Visible, bool ReadOnly, int OpenCount, int Unread,
    string EmptyText, UiAlertItem[] Items);
