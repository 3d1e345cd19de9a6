using System.Text.RegularExpressions;
using Evralix.Core;

namespace Evralix.Capture.Profiles;

/// <summary>
/// 描述档预编译。整个流水线都会问“这个进程是什么应用、该怎么抠台词”，把正则编一次比每帧重编快得
/// 多。<see cref="Compile"/> 对空模式返回 null。
/// </summary>
public sealed class CompiledProfile
{
    internal const RegexOptions Opts = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

    /// <summary>
    /// 给不可信正则的匹配设上限，坏模式不会无限回溯。
    /// </summary>
    internal static readonly TimeSpan RegexTimeout = TimeSpan.FromMilliseconds(250);

    public AppProfile Profile { get; }
    public HashSet<string> Processes { get; }
    public Regex? Title { get; }
    public Regex? Site { get; }
    public Regex? Speaker { get; }
    /// <summary>名字行正则（<c>headerRegex</c>，或按 <c>headerStyle</c> 给出的默认形状）。</summary>
    public Regex? Header { get; }
    public Regex[] Ignore { get; }
    public Regex[] Strip { get; }
    public Regex? ConversationTitle { get; }
    public AppInfo Info { get; }

    public CompiledProfile(AppProfile p)
    {
        Profile = p;
        Processes = new HashSet<string>(p.Match.Process.Select(Norm), StringComparer.OrdinalIgnoreCase);
        Title = Compile(p.Match.TitleRegex);
        Site = Compile(p.Match.SiteRegex);
        Speaker = Compile(TolerateColonMisreads(p.LineStyle.SpeakerRegex), RegexOptions.CultureInvariant);
        var hs = p.LineStyle.HeaderStyle;
        Header = Compile(p.LineStyle.HeaderRegex ?? DefaultHeaderRegex(hs));
        Ignore = p.LineStyle.IgnoreRegex.Select(r => Compile(r)!).ToArray();
        Strip = p.LineStyle.StripRegex.Select(r => Compile(r)!).ToArray();
        ConversationTitle = Compile(p.Conversation?.TitleRegex);
        Info = new AppInfo(p.Id, p.App, p.KindEnum, p.Voice);
    }

    internal static string? TolerateColonMisreads(string? rx) =>
        rx == null ? null : Regex.Replace(rx, @"(?<!\\)(?<!\?)(?<!\[\^?)(?<!\[):(?=\\s)", "[:;]");

    public static string Norm(string process)
    {
        var n = process.Trim();
        return n.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? n[..^4] : n;
    }

    private static Regex? Compile(string? pattern, RegexOptions extra = RegexOptions.None)
    {
        if (string.IsNullOrEmpty(pattern)) return null;
        // 带匹配超时，坏模式不会挂死 CPU。
        return new Regex(pattern, Opts | extra, RegexTimeout);
    }

    /// <summary>
    /// 没写整行 <c>headerRegex</c> 时用的名字行正则，按 <c>headerStyle</c> 给出“名字 时间戳”形状；
    /// 样式为 <c>null</c> 或未知时返回 <c>null</c>（不给名字行）。
    /// </summary>
    internal static string? DefaultHeaderRegex(string? style) => style?.ToLowerInvariant() switch
    {
        "discord" => @"^(?<name>.{2,40}?)\s*[-—–]?\s*(?:(?:Today|Yesterday|[IlT1]o[dc]ay|Yesterd[a-z]y)\s*a[tl]\s*(?:\d{1,2}[:;.][\dIlZOo]{2}(?:\s*[AaPp][A-Za-z]?)?|[AaPp][Mm])|\d{1,2}[/.]\d{1,2}[/.]\d{2,4}(?:,?\s+(?:at\s+)?\d{1,2}:\d{2}(?:\s*[AaPp][A-Za-z]?)?)?)\s*$|^(?<name>[\p{L}\p{N}_.\-]{2,32})\s+\d{1,2}:\d{2}\s*[AaPp][Mm]\s*$",
        "slack" => @"^(?<name>.{2,40}?)\s+\d{1,2}:\d{2}(?:\s*[AP]M)?\s*$",
        "teams" => @"^(?<name>.{2,40}?)\s+\d{1,2}[:.]\d{2}(?:\s*[AP]M)?\s*$",
        "header" => @"^(?<name>.{2,40}?)\s+\d{1,2}:\d{2}(?:\s*[AP]M)?\s*$",
        _ => null,
    };
}
