using System.Text.Json;
using Evralix.Core;

namespace Evralix.Pipeline.AppInclusion;

/// <summary>
/// Loads the apps-channel keyring.
///
/// Keys come from the keyring embedded in the assembly, then from an `apps-keyring.json`
/// beside the executable (or in the given folder).
///
/// Under `EVRALIX_TEST_MODE=1` a keyring JSON (or a path to one) in `EVRALIX_APPS_PUBKEYS`
/// is added as well; without test mode it is ignored.
/// </summary>
public static class AppKeyring
{
    public static List<(string KeyId, byte[] Spki)> Load(string? baseDir = null, Func<string, string?>? env = null)
    {
        env ??= TestHooks.Env;
        var keys = new List<(string KeyId, byte[] Spki)>();

        try
        {
            using var s = typeof(AppKeyring).Assembly.GetManifestResourceStream("Evralix.Pipeline.apps-keyring.json");
            // A missing resource gives a null stream and adds nothing.
            if (s is not null) using (var r = new StreamReader(s)) Parse(r.ReadToEnd(), keys);
        }
        catch (Exception) { /* no embedded keyring: verification fails closed */ }

        // A keyring file beside the executable adds its keys to the set.
        try
        {
            var p = Path.Combine(baseDir ?? AppContext.BaseDirectory, "apps-keyring.json");
            // Keys accumulate across sources. A repeated keyId keeps every entry, and Verify tries
            // each.
            if (File.Exists(p)) Parse(File.ReadAllText(p), keys);
        }
        catch (Exception) { }

        if (env("EVRALIX_TEST_MODE") == "1")
        {
            var arg = env("EVRALIX_APPS_PUBKEYS");
            // A value starting with "{" is JSON, otherwise an existing file. Anything else is
            // parsed as JSON, fails and is ignored.
            if (arg is { Length: > 0 })
                try { Parse(arg.TrimStart().StartsWith('{') ? arg : File.Exists(arg) ? File.ReadAllText(arg) : arg, keys); }
                catch (Exception) { }
        }
        return keys;
    }

    static void Parse(string json, List<(string KeyId, byte[] Spki)> list)
    {
        using var doc = JsonDocument.Parse(json, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip });
        // A keyring without a "keys" property adds nothing.
        if (!doc.RootElement.TryGetProperty("keys", out var keys)) return;
        foreach (var k in keys.EnumerateArray())
        {
            var id = k.TryGetProperty("keyId", out var v) ? v.GetString() : null;
            var spki = k.TryGetProperty("spki", out var v2) ? v2.GetString() : null;
            if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(spki)) continue;
            // Entries with bad Base64 are skipped. The SPKI bytes are only checked when Verify
            // imports them.
            try { list.Add((id!, Convert.FromBase64String(spki!))); } catch (FormatException) { }
        }
    }
}
