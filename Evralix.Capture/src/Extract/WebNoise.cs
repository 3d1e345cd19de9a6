/*
 * Classifies single OCR lines from chat screenshots as interface chrome rather than message text.
 * Most Is* predicates trim the line and run one pattern through M, which reports a regex timeout
 * as no match. IsNoise ORs the narrower checks into one test, while the broad status, reply-label,
 * date-chip, bubble-time, counter and reply-preview checks stay separate. ParseAnchor turns a time
 * chip into a local timestamp relative to a supplied now.
 */
using System.Text.RegularExpressions;

namespace Evralix.Capture.Extract;

/// <summary>
/// Chrome patterns drawn by web and mobile chat clients: delivery status, reply labels,
/// attachment placeholders, request dialogs, system lines, reactions and time chips.
/// </summary>
public static class WebNoise
{
    /// <summary>
    /// IgnoreCase lets every pattern built with O match any capitalization. The 100 ms timeout
    /// bounds each match, and M turns a timeout into false.
    /// </summary>
    const RegexOptions O = RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant;
    static readonly TimeSpan T = TimeSpan.FromMilliseconds(100);
    static readonly Regex Status = new(@"^(?:seen|delivered|sent|read|sending|not delivered|failed to send|tap to retry|active (?:now|\d+\s*\w+ ago)|active today|online|last seen .{3,24}|typing|is typing|seen (?:by .{1,40}|just now|\d+\s*\w+ ago|at .{3,12})|edited|unsent|you unsent a message|.{1,30} unsent a message|vanish mode|turn off vanish mode|swipe up to turn (?:on|off) vanish mode|release to turn on vanish mode|vanish mode is on|new messages?|[✓✔✅•\s]{1,6}|✓+\s*✓*)\.{0,3}$", O, T);
    // Reply-reference line above a bubble; OCR often mangles "replied".
    static readonly Regex ReplyLabel = new(@"^(?:.{0,40}\bre[a-z0-9]{2,5}d\s+to\s+(?:you|yourself|\w+).{0,30}|you replied to .{1,40}|.{1,40} replied to you|replied to (?:you|yourself|.{1,40})|replying to .{1,40}|.{1,40} replied to (?:their|his|her) own (?:message|story)|you replied to (?:their|his|her) story|.{1,40} mentioned you in (?:a|their) story)$", O, T);
    // Narrower than Status: only lines that can never be message text.
    static readonly Regex StrongStatus = new(@"^(?:active (?:now|\d+\s*\w+ ago|today)|last seen .{3,24}|seen (?:by .{1,40}|just now|\d+\s*\w+ ago|at .{3,12})|you unsent a message|.{1,30} unsent a message|turn off vanish mode|swipe up to turn (?:on|off) vanish mode|release to turn on vanish mode|vanish mode is on|failed to send|tap to retry|not delivered|[✓✔✅•\s]{1,6})\.{0,3}$", O, T);
    // Attachment, reaction and call placeholders.
    static readonly Regex Placeholder = new(@"^(?:photo|sticker|gif|voice message|voice note|audio message|audio|video|video message|attachment|an attachment|image|reel|story|a reel|a story|a post|shared a (?:post|reel|story|video|photo)|sent an attachment|.{1,30} sent an attachment|.{1,30} (?:liked|reacted to) (?:a|your|their) message|liked a message|reacted .{1,6} to a message|call ended|missed call|missed video call|video chat ended|you missed a call|▶|▶\uFE0F|play|\d{1,2}:\d{2}\s*/\s*\d{1,2}:\d{2})$", O, T);
    // Message-request buttons and labels, block/restrict dialogs.
    static readonly Regex RequestUi = new(@"^(?:accept|decline|delete|block|report|ignore|restrict|view profile|message requests?|hidden requests?|requests?|primary|general|(?:do you want to let .{1,40} message you\??)|(?:.{1,40} wants to send you a message\.?)|they won'?t know you'?ve seen their message until you accept\.?|they (?:won'?t|will not) be able to see .{1,60}|you can'?t reply until .{1,60}|no one will be notified.{0,60})$", O, T);
    // Join, pin, call, group-change and similar system lines.
    static readonly Regex System = new(@"^(?:.{0,40}\b(?:joined the server|joined the party|just landed|just showed up|hopped into the server|is here\.?|pinned a message to this channel|started a call|started a thread|boosted the server|added .{1,32} to the group|left the group|changed the group name|changed the chat colou?r|set the nickname|welcome to the server)\b.{0,40}|.{1,40} joined (?:using|via) .{1,40}|you (?:are now|'re now) .{1,40})$", O, T);
    // Reaction rows: emoji followed by counts.
    static readonly Regex Reactions = new(@"^(?:[^\p{L}\p{N}\s]{1,3}\s*)?\d{1,3}(?:\s+(?:[^\p{L}\p{N}\s]{1,3}\s*)?\d{1,3})+$|^[^\p{L}\p{N}\s]{1,3}\s*\d{1,3}$", O, T);
    // Date/time chips: today / yesterday / weekday / month name / numeric date, with an optional time.
    static readonly Regex Chip = new(@"^(?:(?:today|yesterday|mon|tue|tues|wed|thu|thur|thurs|fri|sat|sun|monday|tuesday|wednesday|thursday|friday|saturday|sunday)[,.]?\s*(?:at\s*)?(?:[0-9OoIlUu]{1,2}[:.\-][0-9OoIlUu]{2}\s*)?(?:[ap]\.?[mv]?\.?)?\)?|today|yesterday|\d{1,2}:\d{2}\s*[ap]\.?m\.?|\d{1,2}:\d{2}|(?:jan|feb|mar|apr|may|jun|jul|aug|sep|sept|oct|nov|dec)[a-z]*\.?\s+\d{1,2}(?:,?\s*\d{4})?(?:,?\s*(?:at\s+)?\d{1,2}:\d{2}\s*[ap]\.?m?\.?)?|\d{1,2}\s+(?:jan|feb|mar|apr|may|jun|jul|aug|sep|oct|nov|dec)[a-z]*\.?(?:\s+\d{4})?(?:,?\s*\d{1,2}:\d{2}(?:\s*[ap]\.?m?\.?)?)?|\d{1,2}/\d{1,2}/\d{2,4}(?:,?\s*\d{1,2}:\d{2}\s*[ap]?m?)?)$", O, T);
    /// <summary>
    /// This pattern is case-sensitive. It takes either a bracketed time with optional AM/PM or a
    /// bare time that must carry AM/PM, then a speaker written as "name:" (one inner space allowed)
    /// or a single word with no colon (captured as name2). "[20:32] alex: hi" fills name, and "8:05
    /// PM alex hi" fills name2.
    /// </summary>
    public static readonly Regex InlineStamp = new(@"^(?:\[(?<time>\d{1,2}:\d{2}(?:\s*[AaPp][A-Za-z]?)?)\]|(?<time>\d{1,2}:\d{2}\s*[AaPp][A-Za-z]))\s+(?:(?<name>[\p{L}\p{N}_.\-]{2,32}(?: [\p{L}\p{N}_.\-]{1,16})?)\s?:\s+|(?<name2>[\p{L}\p{N}_.\-]{2,32})\s+)(?<text>\S.*)$", RegexOptions.CultureInvariant, T);
    // Reply previews: an optional symbol, then '@handle text', or 'Replying/Replied to ...'.
    public static readonly Regex ReplyPreview = new(@"^[^\p{L}\p{N}@]{0,3}\s*(?:replying to\s+)?@[\p{L}\p{N}_.\-]{2,32}(?:\s|$)|^(?:replying to|replied to)\s+\S", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant, T);
    // Intro card: '{name} {handle} Platform' or '{handle} Platform'.
    static readonly Regex IntroCard = new(@"^(?<a>[\p{L}\p{N}_. ]{2,40}?)\s+(?<h>[\p{L}\p{N}_.]{3,30})\s*[·•\-]?\s*(?:Instagram|Messenger|TikTok|Snapchat|Telegram|WhatsApp)\s*$|^[\p{L}\p{N}_.]{3,30}\s*[·•\-]?\s*(?:Instagram|TikTok|Snapchat)\s*$", O, T);
    /// <summary>
    /// Matches profile-header and vanish-mode prompt lines, plus follower and post counts.
    /// </summary>
    static readonly Regex VanishUi = new(@"^(?:your messages|send private (?:photos|messages).{0,50}|messages will disappear.{0,60}|send message|view pro\w{2,5}|follows you.{0,30}|\d+ (?:followers?|posts?).{0,40})$", O, T);
    /// <summary>
    /// Matches status rows such as "Chat · Opened", allowing up to two leading symbols and up to
    /// two stray I, l, O or 0 characters before the kind word.
    /// </summary>
    static readonly Regex SnapStatus = new(@"^[^\p{L}\p{N}]{0,2}\s*(?:[IlO0]\s*){0,2}(?:snap|chat|photo|video|audio)\s*[·•\-:]?\s*(?:received|opened|delivered|sent|replayed|screenshot|tap to view)$", O, T);
    static readonly Regex AtHandle = new(@"^[^\p{L}\p{N}@]{0,2}\s*[A-Za-z]{0,2}\s*@[\p{L}\p{N}_.]{3,30}$", O, T);
    // Member popup headers: 'MEMBERS MATCHING ...' and role labels such as 'ADMIN-2'.
    static readonly Regex PopupHead = new(@"^MEMBERS?\s+MATCHING\b.*$|^(?:ADMIN|MOD|MODERATOR|OWNER|BOT|APP)\s*[-+]?\d*$", RegexOptions.Compiled | RegexOptions.CultureInvariant, T);
    /// <summary>
    /// The separator may be lost: "509 PM" still matches as 5 and 09. An A or P is required, and up
    /// to three trailing letters or ticks are allowed.
    /// </summary>
    static readonly Regex BubbleTime = new(@"^\W{0,2}\d{1,2}\s?[:.•\-]?\s?\d{2}\s*[AaPp][Mm]?\W{0,2}\s*[A-Za-z✓✔✅]{0,3}$", O, T);
    /// <summary>
    /// Matches up to two symbols followed by one to three digits, such as "•5" or "12".
    /// </summary>
    static readonly Regex Counter = new(@"^[^\p{L}\p{N}\s]{0,2}\s*\d{1,3}$", O, T);
    /// <summary>
    /// Matches a bare delivery word with at most one trailing '.' or '!'.
    /// </summary>
    static readonly Regex DeliveryWord = new(@"^(?:sent|seen|delivered|sending|read)[.!]?$", O, T);

    /// <summary>
    /// Returns true for a popup header, or for exactly two words that are equal once underscores
    /// are removed and case is ignored but are not identical, such as "john_doe JohnDoe". The first
    /// word needs four or more characters. PopupHead itself is case-sensitive.
    /// </summary>
    public static bool IsPopup(string s) { var t = s.Trim(); return M(PopupHead, t)
        || (t.Split(' ', StringSplitOptions.RemoveEmptyEntries) is [var a, var b] && a.Length >= 4
            && string.Equals(a.Replace("_", ""), b.Replace("_", ""), StringComparison.OrdinalIgnoreCase) && a != b); }

    /// <summary>True for an intro-card line; with a handle, only when the handle looks like a
    /// username (underscore, dot or digit) or equals the display name without spaces.</summary>
    public static bool IsIntroCard(string s) { var t = s.Trim(); if (!M(IntroCard, t)) return false;
        var m = IntroCard.Match(t);
        if (!m.Groups["h"].Success) return true; // platform-only line
        var h = m.Groups["h"].Value; var a = m.Groups["a"].Value.Replace(" ", "");
        // For "Jane Doe janedoe Instagram", the lazy a group ends at "Jane Doe" and h is
        // "janedoe", which equals "JaneDoe" ignoring case, so the result is true. A plain-word
        // handle that differs from the name returns false.
        return (h.Contains('_') || h.Contains('.') || h.Any(char.IsDigit))
            || string.Equals(h, a, StringComparison.OrdinalIgnoreCase); }
    /// <summary>
    /// Trims before matching, so untrimmed OCR lines can be passed in.
    /// </summary>
    static bool M(Regex r, string s) { try { return r.IsMatch(s.Trim()); } catch (RegexMatchTimeoutException) { return false; } }

    public static bool IsStatus(string s) => M(Status, s);
    public static bool IsStrongStatus(string s) => M(StrongStatus, s);
    public static bool IsReplyLabel(string s) => M(ReplyLabel, s);
    public static bool IsPlaceholder(string s) => M(Placeholder, s);
    public static bool IsRequestUi(string s) => M(RequestUi, s);
    public static bool IsSystemMessage(string s) => M(System, s);
    public static bool IsReactionRow(string s) => M(Reactions, s);
    public static bool IsDateChip(string s) => M(Chip, s);
    public static bool IsBubbleTime(string s) => M(BubbleTime, s);
    /// <summary>
    /// Bare strings of two or three 0/1 digits, such as "10" or "101", are excluded even though
    /// Counter matches them.
    /// </summary>
    public static bool IsCounter(string s) => M(Counter, s) && !Regex.IsMatch(s.Trim(), @"^[01]{2,3}$");
    public static bool IsReplyPreview(string s) => M(ReplyPreview, s);

    /// <summary>
    /// The broad Status, ReplyLabel, Chip, BubbleTime, Counter, ReplyPreview and popup checks are
    /// not part of this test, so a bare "online" or "5:09 PM" is not noise here.
    /// </summary>
    public static bool IsNoise(string s) => M(DeliveryWord, s) || IsIntroCard(s) || M(VanishUi, s) || M(SnapStatus, s)
        || M(AtHandle, s) || IsStrongStatus(s) || IsPlaceholder(s) || IsRequestUi(s) || IsSystemMessage(s) || IsReactionRow(s);

    /// <summary>
    /// Resolve a web stamp chip ("Today 5:09 PM" / "Yesterday at 10:34 a.m.") into an
    /// absolute local DateTimeOffset anchored on "now".
    /// </summary>
    public static DateTimeOffset? ParseAnchor(string chip, DateTimeOffset now)
    {
        var t = chip.Trim();
        // The pattern is not anchored at the start, so any prefix is allowed but the time must end
        // the chip. The separator may be ':', '.', '-' or '•', and both "a.m." and "pm" fill ap.
        var m = Regex.Match(t, @"(?<d>today|yesterday)?[,.]?\s*(?:at\s*)?(?<h>\d{1,2})[:.\-•](?<m>\d{2})\s*(?<ap>[ap])?\.?m?\.?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, T);
        var local = now.ToLocalTime();
        // Without a today/yesterday word, any run of three letters rejects the chip, so "Mon 5:09
        // PM" gives null while "17:09" passes.
        if (m.Success && (m.Groups["d"].Success || !Regex.IsMatch(t, "[a-z]{3}", RegexOptions.IgnoreCase)))
        {
            var h = int.Parse(m.Groups["h"].Value, global::System.Globalization.CultureInfo.InvariantCulture);
            var min = int.Parse(m.Groups["m"].Value, global::System.Globalization.CultureInfo.InvariantCulture);
            if (m.Groups["ap"].Success)
            {
                var pm = m.Groups["ap"].Value.ToLowerInvariant() == "p";
                // Converts to 24-hour time: 12 AM becomes 0, 12 PM stays 12, and 5 PM becomes 17.
                if (h == 12) h = 0;
                if (pm) h += 12;
            }
            // Catches out-of-range values such as "25:00", "7:75" or "13 PM", which return null.
            if (h > 23 || min > 59) return null;
            var day = local.Date;
            if (m.Groups["d"].Success && m.Groups["d"].Value.Equals("yesterday", StringComparison.OrdinalIgnoreCase))
                day = day.AddDays(-1);
            var anchor = new DateTimeOffset(day.AddHours(h).AddMinutes(min), local.Offset);
            // An undated time more than five minutes ahead is taken as yesterday: at 00:10, a chip
            // reading "23:50" becomes the previous day's 23:50. A chip marked "Today" is never
            // rolled back.
            if (anchor > local.AddMinutes(5) && !m.Groups["d"].Success) anchor = anchor.AddDays(-1);
            return anchor;
        }
        return null;
    }
}
