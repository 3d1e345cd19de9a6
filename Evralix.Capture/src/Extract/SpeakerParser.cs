using System.Text.RegularExpressions;
using Evralix.Capture.Profiles;

namespace Evralix.Capture.Extract;

public static class SpeakerParser
{
    const RegexOptions O = RegexOptions.CultureInvariant;
    static readonly TimeSpan T = TimeSpan.FromMilliseconds(100);

    public static readonly Regex Angle = new(@"^(?:\[?\d{1,2}[:.]\d{2}(?::\d{2})?\]?\s*(?:[AaPp][Mm])?\s*)?<(?<name>[^<>\s]{1,24})>\s*(?<text>\S.*)$", O, T);
    // Angle forms as OCR mangles them: ‹name» text, «name> text, ‹name› text, (name) text.
    public static readonly Regex AngleNoisy = new(@"^(?:\[?\d{1,2}[:.]\d{2}(?::\d{2})?\]?\s*(?:[AaPp][Mm])?\s*)?[<(«‹][@+%~&]?(?<name>[A-Za-z0-9_]{1,16})[>)»›]\s*(?<text>\S.*)$", O, T);
    public static readonly Regex Bracket = new(@"^\[(?<name>[^\]\[]{1,24})\]\s?:\s*(?<text>\S.*)$", O, T);
    // Tagged style: [TAG] Name: text
    public static readonly Regex TaggedColon = new(@"^(?:[\[(][A-Za-z][A-Za-z \-]{0,18}[\])]\s+)(?<name>[\p{L}\p{N}_.\-]{2,24}(?: [\p{L}\p{N}_.\-]{1,16})?)\s?:\s*(?<text>\S.*)$", O, T);
    public static readonly Regex Colon = new(@"^(?:\[?\d{1,2}[:.]\d{2}(?::\d{2})?\]?\s*(?:[AaPp][Mm])?\s*)?(?<name>[\p{L}\p{N}_.\-]{2,24}(?: [\p{L}\p{N}_.\-]{1,16})?)\s?:\s+(?<text>\S.*)$", O, T);
    // Angle form whose closing mark OCR lost: "<name some text"
    static readonly Regex AngleLoose = new(@"^[<(\u00AB\u2039](?<name>[A-Za-z0-9_]{2,17})[^\sA-Za-z0-9_]?\s+(?<text>\S.*)$", O, T);
    static readonly Regex Loose = new(@"^[\[<(]?(?<name>[^:]{2,34}?)[\]>)]?\s?:\s+(?<text>\S.*)$", O, T);
    public static readonly Regex HeaderLine = new(@"^(?<name>[\p{L}\p{N}_.\- ]{2,32}?)\s+(?:[-—–]\s*)?(?:(?:Today|Yesterday)\s+at\s+)?\d{1,2}:\d{2}(?:\s*[AaPp][Mm])?$", O, T);
    // Timestamp rows the platform draws under a message: "Today at 20:32", "Yesterday at 8:05 PM",
    // "12/27/25, 4:44 PM", "10/09/25 at 2:05 AM". OCR commonly fuses the
    // "at": "Today at20:32" / "Yesterday at8:16".
    public static readonly Regex HeaderStampOnly = new(@"^(?:(?:Today|Yesterday|[IlT1]o[dc]ay|Yesterd[a-z]y)\s*a[tl]\s*(?:\d{1,2}[:;.][\dIlZOo]{2}(?:\s*[AaPp][A-Za-z]?)?|[AaPp][Mm])|\d{1,2}[/.]\d{1,2}[/.]\d{2,4}(?:,?\s+(?:at\s+)?\d{1,2}:\d{2}(?:\s*[AaPp][A-Za-z]?)?)?)$", O, T);
    public static readonly Regex Timestamp = new(@"^\d{1,2}[:.]\d{2}(?::\d{2})?\s*(?:[AaPp]\.?[Mm]\.?)?$", O, T);
    static readonly Regex BotBadge = new(@"\s+(?:APP|BOT)$", O, T);

    /// <summary>
    /// Tries to read “Name: message” from one line.
    /// </summary>
    public static bool TryParse(
        CompiledProfile? profile,
        SpeakerStyle style,
        string line,
        out string name,
        out string text)
    {
        name = text = "";
        line = line.Trim();
        if (line.Length < 3)
            return false;
        try
        {
            if (profile?.Speaker != null && style == SpeakerStyle.Auto)
                return Accept(profile.Speaker.Match(line), out name, out text);

            switch (style)
            {
                case SpeakerStyle.Angle: return Accept(Angle.Match(line), out name, out text) || Accept(AngleNoisy.Match(line), out name, out text);
                case SpeakerStyle.Bracket: return Accept(Bracket.Match(line), out name, out text);
                case SpeakerStyle.Colon: return Accept(TaggedColon.Match(line), out name, out text) || Accept(Colon.Match(line), out name, out text);
                case SpeakerStyle.Header: return false;
                default:
                    return Accept(Angle.Match(line), out name, out text)
                        || Accept(Bracket.Match(line), out name, out text)
                        || Accept(TaggedColon.Match(line), out name, out text)
                        || Accept(Colon.Match(line), out name, out text);
            }
        }
        catch (RegexMatchTimeoutException)
        {
            return false;
        }
    }

    /// <summary>Which speaker style a line shows, or null. Angle is tried first, then bracket,
    /// colon and finally the header form.</summary>
    public static SpeakerStyle? DetectStyle(string line)
    {
        line = line.Trim();
        try
        {
            if (Accept(Angle.Match(line), out _, out _)) return SpeakerStyle.Angle;
            if (Accept(Bracket.Match(line), out _, out _)) return SpeakerStyle.Bracket;
            if (Accept(TaggedColon.Match(line), out _, out _) || Accept(Colon.Match(line), out _, out _))
                return SpeakerStyle.Colon;
            if (HeaderLine.IsMatch(line)) return SpeakerStyle.Header;
        }
        catch (RegexMatchTimeoutException) { }
        return null;
    }

    static bool Accept(Match m, out string name, out string text)
    {
        name = text = "";
        if (!m.Success)
            return false;
        name = m.Groups["name"].Value.Trim().Trim('[', ']', '<', '>');
        text = m.Groups["text"].Value.Trim();
        if (name.Length == 0 || text.Length == 0)
            return false;
        if (!name.Any(char.IsLetter))
            return false;
        if (text.StartsWith("//"))
        {
            if (name.Equals("http", StringComparison.OrdinalIgnoreCase)
                || name.Equals("https", StringComparison.OrdinalIgnoreCase))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Loose parse for chat OCR where the ':' is missing, e.g. "<name some text".
    /// Only used to spot speaker *changes* that strict parsing dropped.
    /// </summary>
    public static bool LooksLikeSpeakerLine(string? line, out string name, out string text)
    {
        name = text = "";
        try
        {
            var m = Loose.Match(line!.Trim());
            if (!m.Success)
                m = AngleLoose.Match(line.Trim());
            if (!m.Success) return false;
            name = m.Groups["name"].Value.Trim();
            text = m.Groups["text"].Value.Trim();
            if (name.Length < 2 || text.Length < 1) return false;
            if (!name.Any(char.IsLetter)) return false;
            if (name.Count(c => c == ' ') > 2) return false;
            if (text.StartsWith("//")) return false;
            return true;
        }
        catch (RegexMatchTimeoutException) { return false; }
    }

    /// <summary>Caps / digits / (name) marks — names that look deliberate vs random words.</summary>
    public static bool HasSpeakerMarks(string name)
    {
        if (name.Length == 0) return false;
        if (char.IsUpper(name[0]) && name.Length > 1 && !name.Contains(' '))
            return true;
        for (var i = 1; i < name.Length; i++)
        {
            var c = name[i];
            if (char.IsUpper(c) || char.IsDigit(c) ||
                c is '(' or ')' or '[' or ']' or '_')
                return true;
        }
        return false;
    }

    public static bool IsHeader(CompiledProfile profile, string line, out string name)
        => IsHeader(profile.Header, line, out name);

    /// <summary>Reads the speaker name from a header line using the given pattern.</summary>
    public static bool IsHeader(Regex? header, string line, out string name)
    {
        name = "";
        if (header == null) return false;
        try
        {
            var m = header.Match(line.Trim());
            if (!m.Success) return false;
            name = m.Groups["name"].Value.Trim().TrimEnd('-', '—', '–', ' ');
            // A trailing APP/BOT badge is chrome, not part of the name.
            name = BotBadge.Replace(name, "").TrimEnd();
            return name.Length >= 2 && name.Any(char.IsLetter);
        }
        catch (RegexMatchTimeoutException) { return false; }
    }
}
