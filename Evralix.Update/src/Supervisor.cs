using System.Text.Json;
using System.Text.Json.Nodes;

namespace Evralix.Update;

/// <summary>
/// The crash-loop supervisor's blacklist of updater versions, stored as
/// <c>{"versions":[...],"lastReason":"…","at":ms}</c>. A missing or unreadable file reads as empty.
/// </summary>
public static class Supervisor
{
    private static string BadFile(InstallLayout l) => Path.Combine(l.Data, "updater-bad.json");

    /// <summary>Updater versions the supervisor has marked bad; a missing/corrupt file is empty.</summary>
    public static ISet<string> ReadBadUpdaterVersions(InstallLayout l)
    {
        var set = new HashSet<string>(StringComparer.Ordinal);
        var text = AtomicFile.ReadWithBackup(BadFile(l), t =>
        {
            try
            {
                using var doc = JsonDocument.Parse(t);
                return doc.RootElement.ValueKind == JsonValueKind.Object
                    && doc.RootElement.TryGetProperty("versions", out var versions)
                    && versions.ValueKind == JsonValueKind.Array;
            }
            catch (JsonException) { return false; }
        });
        if (text == null) return set;
        using var d = JsonDocument.Parse(text);
        if (d.RootElement.TryGetProperty("versions", out var arr))
            foreach (var v in arr.EnumerateArray())
                if (v.ValueKind == JsonValueKind.String && SemVer.IsValid(v.GetString()!))
                    set.Add(v.GetString()!);
        return set;
    }

    /// <summary>Records a crash-looping updater version to the blacklist (atomic write).</summary>
    public static void MarkBadUpdater(InstallLayout l, string version, string reason)
    {
        var set = ReadBadUpdaterVersions(l).ToHashSet(StringComparer.Ordinal);
        if (!set.Add(version)) return; // already recorded
        Directory.CreateDirectory(l.Data);
        AtomicFile.Write(BadFile(l), J.O(
            ("versions", set.OrderBy(x => x).ToArray()),
            ("lastReason", reason),
            ("at", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())));
    }
}
