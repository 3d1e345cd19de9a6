/*
 * Rewrites free chat text so personal details become bracketed tokens, and reports whether
 * personal data or links were found. Redact folds the text with Normalize and joins spaced-out
 * email runs. It then swaps known identities for their mapped values and applies a fixed chain of
 * static regexes: emails, links, platform handles, disclosed names, schools and places, addresses,
 * then number shapes. Order matters, because each pattern sees the tokens written by earlier ones.
 * Every regex shares one match timeout, and a timeout anywhere replaces the whole output.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Evralix.Pipeline;

public sealed class Redactor
{
    /// <summary>
    /// Match timeout for every regex here, including cached identity regexes; exceeding it raises
    /// RegexMatchTimeoutException, which Redact catches.
    /// </summary>
    private static readonly TimeSpan T = TimeSpan.FromMilliseconds(250);
    private const RegexOptions I = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
    private const string Tlds = "com|net|org|edu|gov|gg|io|tv|me|co|us|uk|de|es|fr|ru|ca|au|nl|it|br|mx|in|xyz|ly|app|gl|link|info|biz|site|online|live|fun|club|shop|store|cc|to|ws|tk|ml|ga|cf|gq|top|dev|page|world|chat|social|ninja|party|zone|vip|pw|sh|im|fm|be|se|no|pl|ch|at";

    /// <summary>
    /// Compiled is always added to the given options, so callers pass only case and culture flags;
    /// StateZip passes CultureInvariant alone and is therefore case-sensitive.
    /// </summary>
    private static Regex Rx(string p, RegexOptions o = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
        => new(p, o | RegexOptions.Compiled, T);

    // 1) folding
    public static string Normalize(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        // NFKC folds compatibility forms such as fullwidth letters into plain ones, so the
        // ASCII-oriented patterns still match them.
        var n = s.Normalize(System.Text.NormalizationForm.FormKC);
        var sb = new System.Text.StringBuilder(n.Length);
        var lastSpace = false;
        foreach (var ch in n)
        {
            // Format characters are removed outright rather than turned into spaces, so a word
            // split by invisible characters joins back together.
            if (char.GetUnicodeCategory(ch) == UnicodeCategory.Format || ch == '\u200B' || ch == '\uFEFF') continue;
            // Runs of whitespace or control characters become one space, and none is added at the
            // start; with the TrimEnd below, "\ta\n\n b " becomes "a b".
            if (char.IsWhiteSpace(ch) || char.IsControl(ch)) { if (!lastSpace && sb.Length > 0) sb.Append(' '); lastSpace = true; continue; }
            sb.Append(ch); lastSpace = false;
        }
        return sb.ToString().TrimEnd();
    }

    public static string NormalizeHandle(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "";
        var s = Normalize(raw).ToLowerInvariant();
        // Repeatedly strips leading bracketed tags of 1 to 16 characters when more text follows:
        // "[mod] (vip) ghost" becomes "ghost", but "[mod]" alone is kept.
        s = Regex.Replace(s, @"^(?:[\[\(<{][^\]\)>}]{1,16}[\]\)>}]\s*)+(?=\S)", "");
        // Trims decoration at both ends, so "@Ghost_" yields "ghost".
        return s.Trim(' ', ':', '<', '>', '[', ']', '(', ')', '@', '*', '~', '|', '-', '_');
    }

    public RedactionResult Redact(string text, IReadOnlyDictionary<string, string> handles, IReadOnlyCollection<string> childNames)
    {
        // Whitespace-only input gives empty text with both flags false.
        if (string.IsNullOrWhiteSpace(text)) return new RedactionResult("", false, false);
        bool pii = false, link = false;
        string s = Normalize(text);

        // A timeout in any step returns "[UNREADABLE]" with the personal-data flag set and the
        // link flag as it stood.
        try
        {
            s = SpacedRun.Replace(s, m =>
            {
                var joined = m.Value.Replace(" ", "");
                return joined.Contains('@') ? joined : m.Value; // collapse spaced-out runs that hide an email
            });
            // Runs before the generic patterns, so known people become CHILD or their mapped
            // value, which the handle steps then recognise as pseudonyms; it does not set the
            // personal-data flag.
            s = ReplaceKnown(s, handles, childNames);                // known identities first

            MatchEvaluator EmailToken = _ => { pii = true; return "[EMAIL]"; };
            s = EmailStd.Replace(s, EmailToken);
            s = EmailBracket.Replace(s, EmailToken);
            s = EmailWordsProvider.Replace(s, EmailToken);
            s = EmailWords.Replace(s, EmailToken);
            // Remaining "(dot)" spellings become ".", so "site(dot)com" reaches the link patterns
            // as "site.com".
            s = DotBracket.Replace(s, ".");

            s = UrlRegex.Replace(s, m => { link = true; return LinkToken(m.Value); });
            // Its lookbehind skips text after "[LINK ", so hosts already tokenised are not matched
            // again.
            s = BareDomainRegex.Replace(s, m => { link = true; return LinkToken(m.Value); });

            // Group 1 is the platform, group 2 an optional " username"-type word with its space,
            // group 3 the handle: "snap username is cool99" becomes "snap username: [HANDLE]".
            s = PlatformHandle.Replace(s, m => IsPseudonym(m.Groups[3].Value)
                ? m.Value
                : Flag(ref pii, m.Groups[1].Value + (m.Groups[2].Success ? m.Groups[2].Value : "") + ": [HANDLE]"));
            s = DiscordTag.Replace(s, _ => { pii = true; return "[HANDLE]"; });
            s = AtHandle.Replace(s, m =>
            {
                // The '@' is dropped before the pseudonym check, so "@P3" and "@CHILD" survive.
                return IsPseudonym(m.Value[1..]) ? m.Value : Flag(ref pii, "[HANDLE]");
            });

            // The last argument caps the replaced words at 2 for names, 4 for schools and 3 for
            // places.
            s = NamePhrase.Replace(s, m => Disclose(m, "[NAME]", 2, ref pii));
            s = SchoolPhrase.Replace(s, m => Disclose(m, "[SCHOOL]", 4, ref pii));
            s = PlacePhrase.Replace(s, m => Disclose(m, "[PLACE]", 3, ref pii));

            MatchEvaluator AddrToken = _ => { pii = true; return "[ADDRESS]"; };
            s = AddrUs.Replace(s, AddrToken);
            s = AddrEs.Replace(s, AddrToken);
            s = AddrDe.Replace(s, AddrToken);
            // Case-sensitive: two capitals and a five-digit zip, as in "TX 75001".
            s = StateZip.Replace(s, AddrToken);

            // Runs before DigitRun so "123-45-6789" becomes [NUMBER] rather than [PHONE].
            s = Ssn.Replace(s, _ => { pii = true; return "[NUMBER]"; });
            s = SpelledDigits.Replace(s, _ => { pii = true; return "[PHONE]"; });
            s = DigitRun.Replace(s, m =>
            {
                var v = m.Value.Trim();
                var digits = v.Count(char.IsDigit);
                // Runs with fewer than 7 digits, and yyyy-mm-dd dates, are kept; "(555) 123-4567"
                // has 10 digits and becomes [PHONE], while 13 or more digits give [NUMBER].
                if (digits < 7 || IsoDate.IsMatch(v)) return m.Value;
                pii = true;
                return digits >= 13 ? "[NUMBER]" : "[PHONE]";
            });
            // Only 24+ character alphanumeric runs that hold both a letter and a digit.
            s = LongId.Replace(s, _ => { pii = true; return "[ID]"; });
        }
        catch (RegexMatchTimeoutException) { return new RedactionResult("[UNREADABLE]", true, link); }

        return new RedactionResult(s, pii, link);
    }

    /// <summary>
    /// Sets the flag and returns the token in one expression, so a ternary branch can do both.
    /// </summary>
    private static string Flag(ref bool pii, string token) { pii = true; return token; }

    /// <summary>
    /// Exact and case-sensitive: "CHILD", "V1", or P followed by digits such as "P12".
    /// </summary>
    private static bool IsPseudonym(string s) => s == "CHILD" || s == "V1" || Regex.IsMatch(s, @"^P\d+$");

    private static string LinkToken(string url)
    {
        var u = url;
        var tail = new System.Text.StringBuilder();
        // Trailing punctuation is moved out and re-appended, so sentence punctuation survives the
        // token.
        while (u.Length > 0 && ".,;:!?)]}'\"".Contains(u[^1])) { tail.Insert(0, u[^1]); u = u[..^1]; }
        var rest = u;
        var sch = rest.IndexOf("://", StringComparison.Ordinal);
        if (sch >= 0) rest = rest[(sch + 3)..];
        rest = rest.Split(new[] { '/', '?', '#' })[0];
        var at = rest.LastIndexOf('@');
        if (at >= 0) rest = rest[(at + 1)..];
        rest = rest.Split(':')[0].ToLowerInvariant();
        if (rest.StartsWith("www.")) rest = rest[4..];
        return $"[LINK {rest}]{tail}";
    }

    private static string Disclose(Match m, string token, int maxWords, ref bool pii)
    {
        var words = m.Groups["rest"].Value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0 || BadFirst.Contains(words[0].Trim('.', ',', '!', '?'))) return m.Value;
        int i = 0;
        // Counts words to replace: it stops before a Stop word after the first word, or takes a
        // later word ending in a comma and then stops. "my name is Anna and I" yields "my name is
        // [NAME] and I".
        for (; i < words.Length && i < maxWords; i++)
        {
            var clean = words[i].Trim('.', ',', '!', '?', ';');
            if (i > 0 && Stop.Contains(clean)) break;
            if (i > 0 && words[i].EndsWith(',')) { i++; break; }
        }
        if (i == 0) i = 1;
        var rest = string.Join(' ', words.Skip(i));
        // Keeps the trigger phrase and its trailing space unchanged.
        var stripped = m.Value[..(m.Groups["rest"].Index - m.Index)];
        pii = true;
        return stripped + token + (rest.Length > 0 ? " " + rest : "");
    }

    // longest known identity, case-insensitive. one combined pass, cached per identity set.
    // word chars are \p{L}\p{N} and the underscore; an optional leading @ is matched explicitly
    private static readonly Dictionary<string, Regex> KnownCache = new();
    private static string ReplaceKnown(string s, IReadOnlyDictionary<string, string> handles, IReadOnlyCollection<string> childNames)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Child names are normalized and mapped to "CHILD"; entries shorter than 3 characters are
        // ignored.
        if (childNames is not null) foreach (var name in childNames) { var h = NormalizeHandle(name); if (h.Length >= 3) map[h] = "CHILD"; }
        // Handle keys are taken as given and, under case-insensitive keys, override a child entry
        // with the same text.
        if (handles is not null) foreach (var (k, v) in handles) { if (k.Length >= 3) map[k] = v; }
        if (map.Count == 0) return s;
        // Longest keys first, so the alternation prefers "anna lee" over "anna"; the ordinal
        // tie-break makes the order, and so the cache key, stable.
        var keys = map.Keys.OrderByDescending(k => k.Length).ThenBy(k => k, StringComparer.Ordinal).ToArray();
        var sig = string.Join('\x01', keys);
        Regex rx;
        lock (KnownCache)
        {
            if (!KnownCache.TryGetValue(sig, out rx!))
            {
                // Once the cache holds more than 64 regexes it is emptied wholesale before the new
                // one is added.
                if (KnownCache.Count > 64) KnownCache.Clear();
                // Escaped spaces become \s+, so a multi-word name still matches across varied
                // spacing.
                var alternation = string.Join("|", keys.Select(k => Regex.Escape(k).Replace("\\ ", "\\s+")));
                rx = new Regex(@"(?<![\p{L}\p{N}_])@?(?:" + alternation + @")(?![\p{L}\p{N}_])",
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled, T);
                KnownCache[sig] = rx;
            }
        }
        // The match is normalized before lookup; if the result is not a key, the text is left as
        // it was.
        return rx.Replace(s, m => map.TryGetValue(NormalizeHandle(m.Value), out var sub) ? sub : m.Value);
    }

    // emails
    private static readonly Regex EmailStd = Rx(@"(?<![\w.+-])[\w.+-]{1,64}@[\w-]+(?:\.[\w-]+)+");
    private static readonly Regex EmailBracket = Rx(@"(?<![\w.+-])[\w.+-]{1,64}\s?[\(\[\{]\s*at\s*[\)\]\}]\s?[\w-]+(?:\s?(?:\.|[\(\[\{]\s*dot\s*[\)\]\}]|\s+dot\s+)\s?[\w-]+)+");
    private static readonly Regex EmailWords = Rx(@"(?<![\w.+-])[\w.+-]{2,64}\s+at\s+[\w-]{2,63}(?:\s+dot\s+[\w-]{2,63})*\s+dot\s+(?:com|net|org|edu|gov|gg|io|tv|me|co|us|uk|de|es|fr|ru|ca|au|nl|it|br|mx|in|xyz|ly|app|gl|link|info|biz|site|online|live|fun|club|shop|store|cc|to|ws|tk|ml|ga|cf|gq|top|dev|page|world|chat|social|ninja|party|zone|vip|pw|sh|im|fm|be|se|no|pl|ch|at)\b");
    private static readonly Regex EmailWordsProvider = Rx(@"(?<![\w.+-])[\w.+-]{2,64}\s+at\s+(?:gmail|yahoo|hotmail|outlook|icloud|aol|proton(?:mail)?|live|msn|mail|gmx|web)\s*(?:\.|\s+dot\s+)\s*(?:com|net|org|edu|gov|gg|io|tv|me|co|us|uk|de|es|fr|ru|ca|au|nl|it|br|mx|in|xyz|ly|app|gl|link|info|biz|site|online|live|fun|club|shop|store|cc|to|ws|tk|ml|ga|cf|gq|top|dev|page|world|chat|social|ninja|party|zone|vip|pw|sh|im|fm|be|se|no|pl|ch|at)\b");

    // single characters separated by single spaces
    private static readonly Regex SpacedRun = Rx(@"(?<![\w])(?:[\w.@] ){5,}[\w.@](?![\w])");

    internal static readonly Regex UrlRegex = Rx(@"\b(?:https?|hxxps?|ftp)://[^\s<>""'`]+|\bwww\.[^\s<>""'`]+");
    /// <summary>
    /// Preceding word characters, '@', '.' or '-' block a match, so email remainders and subdomain
    /// tails are not treated as separate domains.
    /// </summary>
    internal static readonly Regex BareDomainRegex = Rx(@"(?<![\w@.-]|\[LINK )(?:[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?\.)+(?:com|net|org|edu|gov|gg|io|tv|me|co|us|uk|de|es|fr|ru|ca|au|nl|it|br|mx|in|xyz|ly|app|gl|link|info|biz|site|online|live|fun|club|shop|store|cc|to|ws|tk|ml|ga|cf|gq|top|dev|page|world|chat|social|ninja|party|zone|vip|pw|sh|im|fm|be|se|no|pl|ch|at)(?![\w-])(?:[/:?#][^\s<>""'`]*)?");

    private static readonly Regex DotBracket = Rx(@"\s*[\(\[\{]\s*dot\s*[\)\]\}]\s*");

    /// <summary>
    /// '@' must not follow a word character or another '@', which keeps email local parts from
    /// being read as handles.
    /// </summary>
    private static readonly Regex AtHandle = Rx(@"(?<![\w@])@[A-Za-z0-9_.]{2,30}");
    private static readonly Regex DiscordTag = Rx(@"\b[A-Za-z0-9_.]{2,32}#\d{4}\b");

    private static readonly Regex PlatformHandle = Rx(@"\b(snap(?:chat)?|insta(?:gram)?|ig|discord|kik|telegram|tiktok|tik tok|whatsapp|skype|twitter|steam|xbox|psn|roblox|fortnite|epic|minecraft|line|signal|sc)\b(\s+(?:username|user name|user|name|handle|id|account|acc)\b)?\s*(?:is|=|:|-|are)\s*@?([A-Za-z0-9_.#-]{3,32})\b");

    /// <summary>
    /// The rest group takes one to three words; Disclose decides how many are replaced.
    /// </summary>
    private static readonly Regex NamePhrase = Rx(@"\b(my\s+(?:real\s+|full\s+|first\s+|last\s+)?name\s+is|my\s+name'?s|i'?m\s+called|im\s+called|me\s+llamo|mi\s+nombre\s+es|ich\s+hei(?:ß|ss)e|mein\s+name\s+ist|my\s+(?:real\s+)?name\s*[:=-])\s+(?<rest>[\p{L}][\p{L}'.-]*(?:\s+[\p{L}0-9'.-]+){0,2})");
    private static readonly Regex SchoolPhrase = Rx(@"\b(i\s+(?:go|attend|goto|went|study)\s+(?:to|at)|my\s+school\s+is(?:\s+called)?|my\s+school'?s\s+called|i'?m\s+a\s+student\s+at|in\s+\w+\s+grade\s+at|voy\s+a\s+la\s+escuela|ich\s+gehe\s+(?:zur|in\s+die))\s+(?<rest>[\p{L}0-9][\p{L}0-9'.-]*(?:\s+[\p{L}0-9'.-]+){0,4})");
    private static readonly Regex PlacePhrase = Rx(@"\b(i\s+live\s+(?:in|at|near|on|by)|i'?m\s+from|im\s+from|i\s+am\s+from|we\s+live\s+in|vivo\s+en|ich\s+wohne\s+in)\s+(?<rest>[\p{L}0-9][\p{L}0-9'.-]*(?:\s+[\p{L}0-9'.-]+){0,3})");
    /// <summary>
    /// Words that end a disclosed name, school or place when they appear after its first word.
    /// </summary>
    private static readonly HashSet<string> Stop = new(StringComparer.OrdinalIgnoreCase) { "and","but","so","with","because","cuz","bc","lol","lmao","haha","i","im","i'm","it","you","u","my","the","a","an","is","in","near","wbu","hbu","what","how","why","when","where","who","which","that","this","too","also","though","tho","rn","now","today","if","or","for","to","at","by","from","y","und","aber","mit","oder","pero","con","que","as","btw","ok","okay","yeah","yes","no","hi","hello","hey","then","there","here","we","he","she","they","our","have","has","had","was","are","am","do","does","did","can","will","just","very","really","pretty","kinda","sorta","like","go","going","play","playing","love","hate","want" };
    /// <summary>
    /// Words that, as the first word after a trigger phrase, cancel the redaction.
    /// </summary>
    private static readonly HashSet<string> BadFirst = new(StringComparer.OrdinalIgnoreCase) { "school","the","a","an","my","class","work","bed","sleep","home","lunch","college","uni","university","sch","i","we","you","u","it","this","that","some","your","his","her","their","our","one","two","three","not","no","here","there","about","least","all" };

    private static readonly Regex AddrUs = Rx(@"\b\d{1,5}\s+(?:[NSEW]\.?\s+)?(?:[A-Za-z0-9'.-]+\s+){1,3}(?:street|st|avenue|ave|road|rd|drive|dr|lane|ln|boulevard|blvd|court|ct|way|place|pl|terrace|ter|circle|cir|highway|hwy|trail|trl|parkway|pkwy|close|crescent|cres)\b\.?(?:\s*(?:apt|unit|#|suite|ste)\s*\w+)?");
    private static readonly Regex AddrEs = Rx(@"\b(?:calle|avenida|av\.?|paseo|carretera|camino|plaza|c/)\s*[\p{L}0-9'. -]{2,30}?,?\s*(?:n[º°o]?\.?\s*)?\d{1,5}\b");
    private static readonly Regex AddrDe = Rx(@"\b[\p{L}-]+(?:stra(?:ß|ss)e|str\.|weg|allee|platz|gasse|ring|damm)\s*\d{1,4}\s?[a-z]?\b");
    private static readonly Regex StateZip = Rx(@"\b[A-Z]{2}\s+\d{5}(?:-\d{4})?\b", RegexOptions.CultureInvariant);

    private static readonly Regex Ssn = Rx(@"\b\d{3}-\d{2}-\d{4}\b");
    /// <summary>
    /// Starts and ends on a digit, allowing spaces, brackets, dots and dashes between, with an
    /// optional leading '+'.
    /// </summary>
    private static readonly Regex DigitRun = Rx(@"(?<![\w])\+?\(?\d[\d\s().\-]{4,}\d(?![\w])");
    private static readonly Regex IsoDate = Rx(@"^\d{4}-\d{2}-\d{2}$");
    /// <summary>
    /// Seven or more number words in a row, in English, Spanish or German, such as "five five five
    /// one two three four".
    /// </summary>
    private static readonly Regex SpelledDigits = Rx(@"(?:\b(?:zero|oh|one|two|three|four|five|six|seven|eight|nine|cero|uno|dos|tres|cuatro|cinco|seis|siete|ocho|nueve|null|eins|zwei|drei|vier|f[uü]nf|sechs|sieben|acht|neun)\b[\s,.-]*){7,}");
    private static readonly Regex LongId = Rx(@"\b(?=[A-Za-z0-9]*\d)(?=[A-Za-z0-9]*[A-Za-z])[A-Za-z0-9]{24,}\b");
}
