/*
 * Validates a JSON message from the page's script and turns it into a ClientMessage, or returns
 * null with a short reason. The input must be at most 16 KiB of UTF-8 and parse as a shallow JSON
 * object with no duplicate names. It must also carry version 1, a string type and, optionally, a
 * short string rid. The type then decides which extra property is required and how it is checked.
 * Ok makes a final pass that rejects any property outside that type's allowed set.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Evralix.App.Web;

/// <summary>
/// A message from the page's script, once <see cref="BridgeParser"/> has validated it.
/// </summary>
public sealed record ClientMessage(
    string Type,
    string? Rid = null,
    string? Id = null,
    string? Code = null,
    string? Url = null);

public static class BridgeParser
{
    public const int Version = 1;
    /// <summary>
    /// Measured in UTF-8 bytes rather than characters, so 16,384 ASCII characters pass but fewer
    /// multi-byte characters do.
    /// </summary>
    public const int MaxBytes = 16 * 1024;

    /// <summary>
    /// Ids are 1 to 64 characters of letters, digits, dot, underscore or hyphen.
    /// </summary>
    private static readonly Regex IdRx = new("^[A-Za-z0-9._-]{1,64}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex CodeRx = new("^[A-Za-z0-9-]{1,12}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly HashSet<string> NoArgs = new(StringComparer.Ordinal)
    {
        "ready", "getFullNotice", "noticeOk", "noticeNotNow",
        "connectBrowser", "connectContinue", "connectNotRight", "connectRetry",
        "connectOpenPage", "connectCopyCode", "resume", "readNote", "seeNext",
        "connect", "close", "runTest", "checkUpdates", "deleteAllAlerts",
    };
    private static readonly HashSet<string> WithId = new(StringComparer.Ordinal)
    {
        "getAlert", "markSeen", "dismissAlert", "deleteAlert", "copySummary",
    };
    public static ClientMessage? TryParse(string json, out string reason)
    {
        reason = "";
        if (string.IsNullOrEmpty(json)) { reason = "empty"; return null; }
        if (System.Text.Encoding.UTF8.GetByteCount(json) > MaxBytes) { reason = "too large"; return null; }

        try
        {
            // Depth over 4, trailing commas and comments all throw JsonException, which the outer
            // catch reports as "not json".
            using var doc = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 4, AllowTrailingCommas = false, CommentHandling = JsonCommentHandling.Disallow });
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) { reason = "not an object"; return null; }

            // JsonDocument keeps repeated names, so this dictionary is what catches them; for
            // example {"v":1,"v":1} fails with "duplicate property".
            var props = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
            foreach (var p in root.EnumerateObject())
                if (!props.TryAdd(p.Name, p.Value)) { reason = "duplicate property"; return null; }

            if (!props.TryGetValue("v", out var ver) || ver.ValueKind != JsonValueKind.Number || !ver.TryGetInt32(out var v) || v != Version)
            { reason = "bad version"; return null; }
            if (!props.TryGetValue("type", out var tp) || tp.ValueKind != JsonValueKind.String) { reason = "no type"; return null; }
            var type = tp.GetString()!;

            string? rid = null;
            if (props.TryGetValue("rid", out var r))
            {
                // A rid longer than 40 characters, or a non-string such as a number or null, is
                // rejected instead of ignored.
                if (r.ValueKind != JsonValueKind.String || (r.GetString() is var rs && (rs == null || rs.Length > 40)))
                { reason = "bad rid"; return null; }
                rid = r.GetString();
            }

            // Starts as the properties every type may carry; each branch adds its own argument
            // before calling Ok.
            var allowed = new HashSet<string>(StringComparer.Ordinal) { "v", "type", "rid" };

            // These types take no argument, so {"v":1,"type":"ready","id":"x"} fails in Ok with
            // "unknown property".
            if (NoArgs.Contains(type))
                return Ok(props, allowed, ref reason, new ClientMessage(type, rid));

            if (WithId.Contains(type))
            {
                allowed.Add("id");
                if (!props.TryGetValue("id", out var i) || i.ValueKind != JsonValueKind.String || i.GetString() is not { } id || !IdRx.IsMatch(id))
                { reason = "bad id"; return null; }
                return Ok(props, allowed, ref reason, new ClientMessage(type, rid, Id: id));
            }

            switch (type)
            {
                case "connectCode":
                    allowed.Add("code");
                    if (!props.TryGetValue("code", out var c) || c.ValueKind != JsonValueKind.String || c.GetString() is not { } code || !CodeRx.IsMatch(code))
                    { reason = "bad code"; return null; }
                    return Ok(props, allowed, ref reason, new ClientMessage(type, rid, Code: code));

                case "openLink":
                    allowed.Add("url");
                    // Capped at 300 characters and limited to absolute https URLs that have a
                    // host.
                    if (!props.TryGetValue("url", out var u) || u.ValueKind != JsonValueKind.String || u.GetString() is not { } url || url.Length > 300 || !IsHttps(url))
                    { reason = "bad url"; return null; }
                    return Ok(props, allowed, ref reason, new ClientMessage(type, rid, Url: url));

                default:
                    reason = "unknown type"; return null;
            }
        }
        catch (JsonException) { reason = "not json"; return null; }
    }

    /// <summary>
    /// Called only after the type's argument has been validated, so a bad argument reports its own
    /// reason before any extra property is noticed.
    /// </summary>
    private static ClientMessage? Ok(Dictionary<string, JsonElement> props, HashSet<string> allowed, ref string reason, ClientMessage m)
    {
        foreach (var k in props.Keys)
            if (!allowed.Contains(k)) { reason = "unknown property"; return null; }
        return m;
    }

    public static bool IsHttps(string url)
    {
        if (!url.StartsWith("https://", StringComparison.Ordinal)) return false;
        return Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps && u.Host.Length > 0;
    }
}
