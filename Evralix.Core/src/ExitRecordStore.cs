using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Evralix.Core;

/// <summary>
/// A finished child's exit record. The store keeps it until it has been sent to support
/// and handed to the restarted child.
/// </summary>
public sealed record ExitRecord(
    string Id,
    [property: JsonPropertyName("class")] string Class,
    int? ExitCode,
    long EndedAt,
    long? RestartedAt,
    int DowntimeSec,
    int RestartCount10m,
    bool Supervisor,
    ProcessSnapshot? Processes = null,
    [property: JsonPropertyName("sentAt"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    long? SentAt = null,
    [property: JsonPropertyName("childToldAt"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    long? ChildToldAt = null)
{
    public ExitClass ClassValue => ExitClasses.Parse(Class);
}

public sealed class ExitRecordStore
{
    public const int MaxRecords = 20;
    static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    readonly string _path;
    readonly object _gate = new();

    public ExitRecordStore(string dataDir) { _path = Path.Combine(dataDir, "exit-records.json"); }

    public IReadOnlyList<ExitRecord> All() { lock (_gate) { return Read(); } }

    /// <summary>
    /// A missing or unreadable file reads as empty, so the next Write replaces it.
    /// </summary>
    List<ExitRecord> Read()
    {
        try
        {
            return File.Exists(_path)
                ? JsonSerializer.Deserialize<List<ExitRecord>>(File.ReadAllText(_path), Json) ?? new()
                : new();
        }
        catch (Exception) { return new(); }
    }

    void Write(List<ExitRecord> l)
    {
        try
        {
            string tmp = _path + ".tmp";
            // Writes a temp file and then moves it, so an interrupted write leaves the previous
            // file whole. Only the 20 latest records by EndedAt are kept, sent or not.
            File.WriteAllText(tmp, JsonSerializer.Serialize(l.OrderBy(r => r.EndedAt).TakeLast(MaxRecords).ToList(), Json));
            File.Move(tmp, _path, overwrite: true);
        }
        catch (Exception) { /* best-effort */ }
    }

    public void Upsert(ExitRecord r)
    {
        // Replaces the whole stored record, so SentAt and ChildToldAt are kept only if r carries
        // them.
        lock (_gate) { var l = Read(); l.RemoveAll(x => x.Id == r.Id); l.Add(r); Write(l); }
    }

    /// <summary>Records not yet handed to support (survives core restarts).</summary>
    public IReadOnlyList<ExitRecord> Unsent() { lock (_gate) { return Read().Where(r => r.SentAt is null).ToList(); } }

    public void MarkSent(string id, long at)
    {
        // An id no longer present, for example one trimmed by the cap, leaves the file untouched.
        lock (_gate) { var l = Read(); int i = l.FindIndex(x => x.Id == id); if (i >= 0) { l[i] = l[i] with { SentAt = at }; Write(l); } }
    }

    public void MarkTold(string id, long at)
    {
        lock (_gate) { var l = Read(); int i = l.FindIndex(x => x.Id == id); if (i >= 0) { l[i] = l[i] with { ChildToldAt = at }; Write(l); } }
    }
}
