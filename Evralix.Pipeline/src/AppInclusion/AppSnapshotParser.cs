using System.Text.Json;

namespace Evralix.Pipeline.AppInclusion;

/// <summary>Parses the verified payload of an app snapshot and compiles its entries.</summary>
public static class AppSnapshotParser
{
    public sealed record Parsed(PayloadDto Payload, CompiledEntry[] Entries, int SkippedEntries);

    /// <summary>False with an error for a payload that is not a schema-1 snapshot; an entry that doesn't compile is skipped and counted.</summary>
    public static bool TryParse(string json, out Parsed p, out string? error)
    {
        p = null!; error = null;
        PayloadDto? dto;
        try { dto = JsonSerializer.Deserialize<PayloadDto>(json); }
        catch (JsonException e) { error = "malformed_payload: " + e.Message; return false; }
        if (dto is null) { error = "malformed_payload"; return false; }
        if (dto.Schema != 1) { error = "unsupported_schema " + dto.Schema; return false; }
        var entries = new List<CompiledEntry>();
        int skipped = 0;
        foreach (var a in dto.Apps)
        {
            try { if (a is null || a.Id.Length == 0) skipped++; else entries.Add(new CompiledEntry(a)); }
            catch (Exception) { skipped++; }
        }
        p = new Parsed(dto, entries.ToArray(), skipped);
        return true;
    }
}
