namespace Evralix.Update;

/// <summary>
/// `current.json`: which version the launcher should start. Written
/// atomically; a torn, garbled or tampered file is treated as absent.
/// </summary>
public sealed record VersionPointer(
    string Version,
    string? Previous,
    long SwitchedAtMs,
    string? LastKnownGood = null,
    bool Proven = false)
{
    /// <summary>
    /// First 16 hex digits of sha256 over the fields, joined by `|`.
    /// </summary>
    private static string Check(string v, string? p, long t, string? lkg, bool proven) =>
        Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes($"{v}|{p}|{t}|{lkg}|{proven}")))
            .ToLowerInvariant()[..16];

    /// <summary>
    /// "check" is computed from the same five fields that TryParse re-hashes; if a field is added
    /// here, it must also be added to Check.
    /// </summary>
    public string ToJson() => J.O(
        ("schema", 1),
        ("version", Version),
        ("previous", Previous),
        ("switchedAt", SwitchedAtMs),
        ("lastKnownGood", LastKnownGood),
        ("proven", Proven),
        ("check", Check(Version, Previous, SwitchedAtMs, LastKnownGood, Proven)));

    public static VersionPointer? TryParse(string json)
    {
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            var root = doc.RootElement;
            // Any schema other than 1 is rejected. A non-numeric schema throws
            // InvalidOperationException and is caught below.
            if (root.ValueKind != System.Text.Json.JsonValueKind.Object ||
                !root.TryGetProperty("schema", out var sc) || sc.GetInt32() != 1)
                return null;
            var v = root.GetProperty("version").GetString()!;
            string? p = root.TryGetProperty("previous", out var pp) && pp.ValueKind == System.Text.Json.JsonValueKind.String
                ? pp.GetString() : null;
            string? lkg = root.TryGetProperty("lastKnownGood", out var lp) && lp.ValueKind == System.Text.Json.JsonValueKind.String
                ? lp.GetString() : null;
            // Only a literal JSON true counts; a missing or any other value reads as false.
            bool proven = root.TryGetProperty("proven", out var pv) && pv.ValueKind == System.Text.Json.JsonValueKind.True;
            long t = root.GetProperty("switchedAt").GetInt64();
            var check = root.GetProperty("check").GetString()!;
            // Structural checks: a corrupted `current`/`previous` would
            // throw only later (SemVer.Parse at supervise start / during
            // recovery) or WALK an arbitrary path — treat same as torn.
            if (!SemVer.IsValid(v) || p is not null && !SemVer.IsValid(p)
                || lkg is not null && !SemVer.IsValid(lkg)) return null;
            // Recomputes the hash from the parsed values. Any edited field, or an edited check,
            // makes the result null. Example input: "1.2.0||5||False" for version 1.2.0, no
            // previous, t 5, no lkg, not proven.
            return check == Check(v, p, t, lkg, proven) ? new VersionPointer(v, p, t, lkg, proven) : null; // tamper-evident
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or KeyNotFoundException or InvalidOperationException or FormatException) { return null; }
    }

    public static VersionPointer? Read(string file)
    {
        // Only text that TryParse accepts is taken; it is parsed once more to produce the record.
        var t = AtomicFile.ReadWithBackup(file, t => TryParse(t) is not null);
        return t is null ? null : TryParse(t);
    }

    public void Write(string file, IFaults? faults = null) =>
        AtomicFile.Write(file, ToJson(), faults);
}
