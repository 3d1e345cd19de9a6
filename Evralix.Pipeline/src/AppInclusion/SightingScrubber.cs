using System.Globalization;
using System.Text.RegularExpressions;
using Evralix.Core;

namespace Evralix.Pipeline.AppInclusion;

/// <summary>
/// Strips identifying tokens from sighted window titles before storage.
///
/// A window title is free-form user text (a document name, a name, an email), so anything
/// the scrubber cannot show is safe comes out as null, and the caller must then drop the title
/// (never the sighting).
/// </summary>
public static class SightingScrubber
{
    const RegexOptions O = RegexOptions.Compiled | RegexOptions.CultureInvariant;
    /// <summary>
    /// Every pattern gives up after 100 ms on one match. In TitleTemplate and Label the timeout
    /// turns into null.
    /// </summary>
    static readonly TimeSpan T = TimeSpan.FromMilliseconds(100);

    // A URL anywhere in the title, introduced by a scheme or "www.".
    static readonly Regex Url = new(@"(?i)\b(?:https?://|www\.)\S+", O, T);
    // Scheme markers and query strings anywhere in the title.
    static readonly Regex Scheme = new(@"(?i)(://|\bwww\.|\b(mailto|javascript|file|data|tel):|[?&]\w+=)", O, T);
    static readonly Regex Email = new(@"[\w.+-]+@[\w-]+(?:\.[\w-]+)+", O, T);
    static readonly Regex Mention = new(@"[@#]\S+", O, T); // @handle / #channel
    static readonly Regex LongToken = new(@"[A-Za-z0-9_\-]{16,}", O, T); // ids, tokens, CLSIDs
    static readonly Regex Digits = new(@"\d+", O, T);
    // A number together with whatever separates its parts — "11.2.5.24", "1/234".
    // Versions, build numbers and counters are the changing part of a window title;
    // removing them is what keeps two builds of one program from being two different titles.
    static readonly Regex VersionOrNumber = new(@"\d+(?:[.,:/]\d+)*", O, T);
    /// <summary>
    /// Case-insensitive, so ".NET" or "Node.js" in a title also counts as a file extension.
    /// </summary>
    static readonly Regex FileExt = new(@"(?i)\.[a-z][a-z0-9]{1,4}\b", O, T); // report.docx
    static readonly Regex NameToken = new(@"\b\p{Lu}\p{Ll}{2,}\b", O, T); // capitalised words
    /// <summary>
    /// A bare hyphen is not a separator, so "Jean-Luc Picard" stays one segment for PersonSegment.
    /// </summary>
    static readonly Regex Separator = new(@"\s+[-|–—]\s+|\s*\|\s*", O, T); // " - " and "|" only, never a bare hyphen
    /// <summary>
    /// Matches a whole segment of two or three capitalised words. That covers product names like
    /// "Visual Studio Code" as well as "John Smith".
    /// </summary>
    static readonly Regex PersonSegment = new(@"^\p{Lu}[\p{L}'.\-]+(?:\s+\p{Lu}[\p{L}'.\-]+){1,2}$", O, T);

    // Public patterns for private-browsing and credential-related windows.
    public static readonly Regex PrivateWindow = new(
        @"(?i)\b(incognito|inprivate|private\s+(browsing|window)|privat(es)?\s+fenster|navegaci[oó]n\s+privada|navigation\s+priv[ée]e)\b", O, T);
    public static readonly Regex SensitiveWindow = new(
        @"(?i)(password|passwort|contrase[nñ]a|mot\s+de\s+passe|sign[\s-]?in|log[\s-]?in|credential|banking|\bbank\b|wallet|vault|keepass|bitwarden|1password|lastpass|paypal|credit\s+card)", O, T);

    public const int MaxTitle = 60;
    public const int MaxNameLikeTokens = 3;

    /// <summary>
    /// Convert one window title into a storable template, or return null if the title cannot be
    /// shown to be free of identifying content.
    ///
    /// A template is the title with long id-like tokens and version and number values removed,
    /// so two builds of one program share one title.
    ///
    /// Fail-closed throughout: anything unexpected (including regex timeout) returns null and the
    /// caller drops the title.
    /// </summary>
    public static string? TitleTemplate(string? title)
    {
        if (string.IsNullOrWhiteSpace(title)) return null;
        try
        {
            // A format character (zero-width space, joiner, directional marker) around one letter
            // bypasses every word and identity rule below without changing how the title reads.
            // Refuse outright rather than strip.
            if (new string(title.Where(c => !char.IsControl(c) && char.GetUnicodeCategory(c) != UnicodeCategory.Format).ToArray()) != title) return null;

            // Whitespace is collapsed first so the half-length check below compares against the
            // normalised title.
            var t = Regex.Replace(title.Trim(), @"\s+", " ");
            if (Scheme.IsMatch(t)) return null;
            if (Email.IsMatch(t) || Mention.IsMatch(t) || Url.IsMatch(t)) return null;
            if (FileExt.IsMatch(t)) return null;

            // Long tokens go before numbers. "abc123def456ghi789" is removed whole here; with its
            // digits removed first, the leftover "abcdefghi" would be too short to match and would
            // stay.
            var s = LongToken.Replace(t, "");   // ids, hashes, tokens — remove, don't keep
            s = VersionOrNumber.Replace(s, "");
            s = Regex.Replace(s, @"[\(\[\{]\s*[\)\]\}]", ""); // "()" "[]" left behind once their content went
            // Trimming dashes, bars and colons drops a separator left dangling by a removed value,
            // so "Build - 42" becomes "Build".
            s = Regex.Replace(s, @"\s+", " ").Trim(' ', '-', '|', '–', '—', ':', ',');

            if (s.Length < 3) return null;
            // A title that is mostly removed is a title we cannot vouch for.
            if (s.Length < t.Length * 0.5) return null;
            // Too many name-like words reads as a person/document, not an app.
            if (NameToken.Matches(s).Count > MaxNameLikeTokens) return null;
            // A segment of two or three capitalised words reads as a person's name
            // ("Viewer - John Smith").
            foreach (var seg in Separator.Split(s))
            {
                var x = seg.Trim();
                if (x.Length > 0 && PersonSegment.IsMatch(x)) return null;
            }
            // Truncation comes after every check, so the checks see the full text. TrimEnd drops a
            // space left at the cut.
            return s.Length > MaxTitle ? s[..MaxTitle].TrimEnd() : s;
        }
        catch (RegexMatchTimeoutException) { return null; }
    }

    // ── Executable paths ────────────
    //
    // A path is replaced with a template and the event survives. The template removes the
    // segments that identify a user or a one-off, never the ones that identify a program.

    static readonly string[] AllowedRoots =
        ["%LOCALAPPDATA%", "%APPDATA%", "%PROGRAMFILES%", "%PROGRAMFILES(X86)%", "%PROGRAMDATA%"];
    static readonly Regex PersonalFolder = new(@"(?i)^(temp|tmp|downloads?|desktop|documents?|onedrive.*|dropbox|google drive|icloud.*|pictures|music|videos)$", O, T);

    static readonly Regex Corporate = new(
        @"(?i)\b(inc|corp|corporation|llc|ltd|limited|gmbh|co|ab|ag|bv|oy|studios?|games?|software|technolog(y|ies)|entertainment|interactive|labs?|systems|microsoft|google|valve|epic|riot|mojang|roblox|discord)\b", O, T);

    /// <summary>
    /// One executable path into a template, or null.
    ///
    /// The path is first tokenised against known folders; only paths under a well-known install
    /// root are kept. The user's and the machine's own names are then replaced by placeholders.
    /// </summary>
    public static string? PathTemplate(string? path, Func<string, string?>? env = null, string? userName = null, string? machineName = null)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        env ??= TestHooks.Env;
        userName ??= Environment.UserName;
        machineName ??= Environment.MachineName;

        var tok = Glob.Tokenise(path, env);
        // The trailing backslash requires the root to be a whole segment, so "%APPDATA%x\app.exe"
        // matches no root.
        var root = AllowedRoots.FirstOrDefault(r => tok.StartsWith(r + @"\", StringComparison.OrdinalIgnoreCase));
        if (root is null) return null;  // user profile, %TEMP%, XDG dirs, arbitrary locations

        // Skips the root and its backslash. Empty entries from doubled backslashes are dropped.
        var parts = tok[(root.Length + 1)..].Split('\\', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0 || parts.Any(p => p is ".." or ".")) return null;

        // Last segment is the executable. Containing folders are bounded: four keeps
        // "Riot Games\League of Legends\Game" and stops well short of anything personal.
        var folders = parts.Take(parts.Length - 1);
        // One personal folder anywhere refuses the whole path, not just that segment.
        if (folders.Any(f => PersonalFolder.IsMatch(f))) return null; // defensive — roots exclude these

        // Every kept segment is templated, not just the filename.
        var templated = folders.Take(4).Select(Template).Append(Template(parts[^1])).ToList();
        // At most four folders plus the executable are kept. Deeper folders are dropped, not
        // refused.
        var result = root + @"\" + string.Join('\\', templated);

        // The user's own name and the machine's own name, wherever they appear, become
        // stable placeholders. A name shorter than three characters occurs inside too many
        // other words to be replaced safely.
        foreach (var value in new[] { userName, machineName })
            if (!string.IsNullOrWhiteSpace(value) && value.Length >= 3)
                result = Regex.Replace(result, Regex.Escape(value), value == userName ? "user" : "host",
                    RegexOptions.IgnoreCase, T);

        // A long result is refused rather than cut, since a cut path would name a different
        // location.
        return result.Length <= 280 ? result : null;
    }

    // One path segment -> template:
    //   - a run of 8+ hex digits is treated as an identifier and zeroed
    //   - characters outside a safe set are replaced
    static string Template(string seg) =>
        SafeSegment(Regex.Replace(seg, @"(?i)[0-9a-f]{8,}", "00000000", RegexOptions.None, T));

    /// <summary>
    /// "\w" admits letters of any script. Everything else, such as "%" or "!", becomes "_".
    /// </summary>
    static string SafeSegment(string s) => Regex.Replace(s, @"[^\w.\- ()+&']", "_", RegexOptions.None, T);

    /// <summary>
    /// A short, human-readable description of a whole process, such as a product or company
    /// name. Null when nothing identifying can be said safely.
    /// </summary>
    public static string? Label(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        try
        {
            var t = Regex.Replace(s.Trim(), @"\s+", " ");
            // Refused rather than truncated, unlike TitleTemplate.
            if (t.Length > MaxTitle) return null;
            if (Email.IsMatch(t) || Mention.IsMatch(t) || Url.IsMatch(t) ||
                FileExt.IsMatch(t) || LongToken.IsMatch(t)) return null;
            // Counts runs of digits: "Office 2019 v16" has two and passes, and a third run is
            // refused.
            if (Digits.Matches(t).Count > 2) return null;

            // A person-named label without a corporate word carries an identity.
            if (PersonSegment.IsMatch(t) && !Corporate.IsMatch(t)) return null;
            if (NameToken.Matches(t).Count > 4) return null;
            return t;
        }
        catch (RegexMatchTimeoutException) { return null; }
    }

    /// <summary>
    /// Key-press count mapped to a range, never an exact number. This keeps keyboard activity
    /// from becoming a behavioural fingerprint.
    /// </summary>
    public static string TypingBucket(int chars) => chars switch
    {
        <= 10 => "1-10",
        <= 50 => "11-50",
        _ => "51+",
    };

    /// <summary>Foreground-continuity window mapped to a category, not a duration.</summary>
    public static string ForegroundBucket(TimeSpan span) =>
        span < TimeSpan.FromMinutes(5) ? "<5m" : span <= TimeSpan.FromMinutes(30) ? "5-30m" : "30m+";
}
