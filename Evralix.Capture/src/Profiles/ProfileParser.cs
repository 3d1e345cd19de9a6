using System.Text.Json;
using System.Text.RegularExpressions;

using Evralix.Capture.Ocr;

namespace Evralix.Capture.Profiles;

/// <summary>
/// 用户档 JSON 的读取与校验。校验在这里一次做完，坏档不让它坏到流水线上去。
/// </summary>
public static class ProfileParser
{
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        AllowTrailingCommas = false,
        ReadCommentHandling = JsonCommentHandling.Skip,
        NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.Strict
    };

    private static readonly HashSet<string> Kinds = new(StringComparer.OrdinalIgnoreCase)
    { "game", "chat", "social", "browser", "voice", "other" };

    private static readonly HashSet<string> Engines = new(StringComparer.OrdinalIgnoreCase)
    { "auto", "auto-legacy", "auto-pp", "winrt", "rapid" };

    private static readonly HashSet<string> HeaderStyles = new(StringComparer.OrdinalIgnoreCase)
    { "discord", "slack", "teams", "header" };

    /// <summary>
    /// 档里的 <c>ocr.engine</c> 是否可识别：内置引擎名，或 PP-OCR 登记的引擎 id；
    /// 带 "-safe" 后缀的先剥去后缀，再按基础名判断。空值不认。
    /// </summary>
    internal static bool KnownEngine(string e)
    {
        if (string.IsNullOrEmpty(e)) return false;
        if (Engines.Contains(e)) return true;
        if (e.EndsWith("-safe", StringComparison.OrdinalIgnoreCase)) e = e[..^5];
        return PpOcrRegistry.KnownIds().Contains(e, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// 解析一份档 JSON。认两种形状：根对象 <c>{profiles:[…]}</c> 或根数组 <c>[…]</c>。
    /// 失败返回 false，<paramref name="error"/> 是给人看的原因。
    /// </summary>
    public static bool TryParse(string json, out ProfileSet? set, out string? error)
    {
        set = null;
        error = null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            var parsed = new ProfileSet();
            if (root.ValueKind == JsonValueKind.Array)
            {
                parsed.Profiles = JsonSerializer.Deserialize<List<AppProfile>>(root, Json) ?? new();
            }
            else if (root.ValueKind == JsonValueKind.Object)
            {
                if (!root.TryGetProperty("profiles", out var p) || p.ValueKind != JsonValueKind.Array)
                {
                    error = "root object must contain a 'profiles' array";
                    return false;
                }
                parsed = JsonSerializer.Deserialize<ProfileSet>(root, Json) ?? new ProfileSet();
            }
            else
            {
                error = "root must be an object or array";
                return false;
            }

            var why = Validate(parsed.Profiles);
            if (why != null) { error = why; return false; }
            set = parsed;
            return true;
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException or InvalidOperationException or NotSupportedException)
        {
            error = ex.Message;
            return false;
        }
    }

    private static string? Validate(List<AppProfile> profiles)
    {
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in profiles)
        {
            if (p == null) return "null profile entry";
            if (string.IsNullOrWhiteSpace(p.Id) || p.Id.Length > 64 || !Regex.IsMatch(p.Id, @"^[a-z0-9][a-z0-9._-]*$"))
                return $"invalid id '{p?.Id}'";
            if (!ids.Add(p.Id)) return $"duplicate id '{p.Id}'";
            var where = $"profile '{p.Id}': ";
            if (string.IsNullOrWhiteSpace(p.App)) return where + "app is required";
            if (!Kinds.Contains(p.Kind)) return where + $"unknown kind '{p.Kind}'";

            if (p.Match == null) return where + "match is required";
            p.Match.Process ??= Array.Empty<string>();
            if (p.Match.Process.Any(string.IsNullOrWhiteSpace))
                return where + "empty process name";
            if (p.Match.Process.Length == 0 && p.Match.TitleRegex == null && p.Match.SiteRegex == null)
                return where + "match needs process, titleRegex or siteRegex";

            foreach (var (label, rx) in new[]
            {
                ("match.titleRegex", p.Match.TitleRegex), ("match.siteRegex", p.Match.SiteRegex),
                ("lineStyle.speakerRegex", p.LineStyle?.SpeakerRegex),
                ("lineStyle.headerRegex", p.LineStyle?.HeaderRegex)
            })
            {
                if (rx == null) continue;
                try { _ = new Regex(rx, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, CompiledProfile.RegexTimeout); }
                catch (ArgumentException ex) { return where + $"{label}: {ex.Message}"; }
            }

            p.LineStyle ??= new LineStyle();
            p.LineStyle.IgnoreRegex ??= Array.Empty<string>();
            p.LineStyle.StripRegex ??= Array.Empty<string>();
            foreach (var r in p.LineStyle.IgnoreRegex.Concat(p.LineStyle.StripRegex))
            {
                try { _ = new Regex(r, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, CompiledProfile.RegexTimeout); }
                catch (ArgumentException ex) { return where + $"line regex '{r}': {ex.Message}"; }
            }
            if (p.LineStyle.SpeakerRegex != null)
            {
                var rx = new Regex(p.LineStyle.SpeakerRegex);
                var names = rx.GetGroupNames();
                if (!names.Contains("name") || !names.Contains("text"))
                    return where + "speakerRegex must define named groups 'name' and 'text'";
            }
            if (p.LineStyle.HeaderStyle != null && !HeaderStyles.Contains(p.LineStyle.HeaderStyle))
                return where + $"unknown headerStyle '{p.LineStyle.HeaderStyle}'";
            if (p.LineStyle.HeaderRegex != null
                && !new Regex(p.LineStyle.HeaderRegex).GetGroupNames().Contains("name"))
                return where + "headerRegex needs named group 'name'";

            if (p.LineStyle.HeaderStyle == null && p.LineStyle.SpeakerRegex == null && !p.LineStyle.Bubbles
                && p.Kind is not ("browser" or "other"))
                return where + "lineStyle needs speakerRegex, headerStyle or bubbles";

            p.Roi ??= new List<RoiHint>();
            foreach (var r in p.Roi)
            {
                if (r.X < 0 || r.Y < 0 || r.W <= 0 || r.H <= 0 || r.X + r.W > 1.0001 || r.Y + r.H > 1.0001)
                    return where + $"roi '{r.Name}' outside 0..1";
                if (r.W < 0.05 || r.H < 0.03) return where + $"roi '{r.Name}' too small";
            }

            p.Ocr ??= new OcrOptions();
            if (p.Ocr.Scale is < 0.25 or > 6) return where + "ocr.scale must be 0.25..6";
            if (p.Ocr.Contrast is < 0.25 or > 6) return where + "ocr.contrast must be 0.25..6";
            if (!KnownEngine(p.Ocr.Engine)) return where + $"unknown ocr.engine '{p.Ocr.Engine}'";
            if (p.Ocr.Resample is not ("cubic" or "nearest" or "linear")) return where + $"unknown ocr.resample '{p.Ocr.Resample}'";

            p.Capture ??= new CaptureHints();
            if (p.Capture.Fps is < 0.05 or > 10) return where + "capture.fps must be 0.05..10";

            if (p.Conversation != null)
            {
                try { _ = new Regex(p.Conversation.TitleRegex ?? "", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, CompiledProfile.RegexTimeout); }
                catch (ArgumentException ex) { return where + "conversation.titleRegex: " + ex.Message; }
                if (string.IsNullOrEmpty(p.Conversation.Key)) return where + "conversation.key required";
            }
        }
        return null;
    }
}
