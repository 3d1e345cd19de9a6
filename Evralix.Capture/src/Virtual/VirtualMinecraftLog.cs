using System.Text.Json;

namespace Evralix.Capture.Virtual;

/// <summary>
/// The Minecraft log as data. Replayed from log.jsonl with its original timestamps, so the tailer sees each
/// line at the moment it was written.
/// </summary>
public sealed class VirtualMinecraftLog
{
    private readonly List<(long Ms, string Process, string Line)> _events = new();
    private int _next;

    public VirtualMinecraftLog(string recordingDir)
    {
        var path = Path.Combine(recordingDir, "log.jsonl");
        // A recording without log.jsonl yields an empty log, and Any is false.
        if (!File.Exists(path)) return;
        foreach (var ln in File.ReadLines(path))
        {
            if (string.IsNullOrWhiteSpace(ln)) continue;
            // A line that fails to parse or lacks tMs or line is dropped.
            try
            {
                using var doc = JsonDocument.Parse(ln);
                var e = doc.RootElement;
                // A missing or null process falls back to javaw.exe.
                _events.Add((e.GetProperty("tMs").GetInt64(),
                             e.TryGetProperty("process", out var p) ? p.GetString() ?? "javaw.exe" : "javaw.exe",
                             e.GetProperty("line").GetString() ?? ""));
            }
            catch { }
        }
        // Sorting by time lets Pump walk a single forward cursor.
        _events.Sort((a, b) => a.Ms.CompareTo(b.Ms));
    }

    /// <summary>feeds every line due by nowMs to the tailer; returns how many were ingested</summary>
    public int Pump(long nowMs, DateTimeOffset origin, MinecraftLogTailer tailer)
    {
        var n = 0;
        // _next only advances, so each line is fed at most once, and a clock that moves back feeds
        // nothing again.
        while (_next < _events.Count && _events[_next].Ms <= nowMs)
        {
            var (ms, process, line) = _events[_next++];
            // Recorded time is rebased onto the origin: tMs 1500 becomes origin + 1.5 s. A line
            // the tailer rejects is still consumed but not counted.
            try { tailer.Ingest(line, process, origin + TimeSpan.FromMilliseconds(ms)); n++; }
            catch { }
        }
        return n;
    }

    public int Count => _events.Count;
    public bool Any => _events.Count > 0;
}
