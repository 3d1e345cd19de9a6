/*
 * Replays a recording's key log as engagement state. At construction, key-down, text and commit
 * events are loaded with their process, and Pump consumes them as the host clock reaches them.
 * Each process's last activity time is recorded, and Engaged is raised when a process becomes
 * active after more than Horizon of silence. Every query pumps first, so its answer reflects the
 * current clock.
 */
using Evralix.Core;

namespace Evralix.Capture.Virtual;

/// <summary>keyboard engagement for the virtual desktop, replayed from the recording's key log</summary>
public sealed class VirtualEngagement : IEngagementState
{
    private readonly VirtualDesktopHost _host;
    public TimeSpan Horizon { get; set; } = TimeSpan.FromMinutes(5);
    public VirtualEngagement(VirtualDesktopHost host)
    {
        _host = host;
        var path = Path.Combine(host.Desktop.Dir, "keys.jsonl");
        if (!File.Exists(path)) return;
        foreach (var ln in File.ReadLines(path))
        {
            if (string.IsNullOrWhiteSpace(ln)) continue;
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(ln);
                var e = doc.RootElement;
                var ty = e.TryGetProperty("type", out var t) ? t.GetString() : null;
                if (ty is not ("key" or "text" or "commit")) continue;
                // A key event with no "down" property still counts; only an explicit false is
                // skipped.
                if (ty == "key" && e.TryGetProperty("down", out var d) && d.ValueKind == System.Text.Json.JsonValueKind.False) continue; // only key-down counts
                // A missing or non-integer tMs falls back to 0, which makes the event due at once.
                long ms = e.TryGetProperty("tMs", out var ts) && ts.TryGetInt64(out var v) ? v : 0;
                var wid = e.TryGetProperty("windowId", out var w) ? w.GetString() : null;
                var def = host.Desktop.Defs.FirstOrDefault(x => x.Id == wid);
                // Events whose windowId matches no definition are dropped. Names are reduced to a
                // lowercase file name without extension, so "Foo.EXE" and "foo" match.
                if (def != null) _events.Add((ms, Path.GetFileNameWithoutExtension(def.Process).ToLowerInvariant()));
            }
            catch { }
        }
        _events = _events.OrderBy(x => x.Ms).ToList();
    }
    /// <summary>
    /// The field initializer runs before the constructor body, so the list exists when the
    /// constructor adds to it.
    /// </summary>
    private List<(long Ms, string Process)> _events = [];
    private readonly Dictionary<string, DateTimeOffset> _last = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _gate = new();
    private int _next;

    public event Action<string>? Engaged;

    /// <summary>queue a synthetic key event for a process; it is replayed once the clock reaches it</summary>
    public void Inject(long tMs, string process)
    {
        lock (_gate) { _events.Add((tMs, Path.GetFileNameWithoutExtension(process).ToLowerInvariant())); _events = _events.OrderBy(x => x.Ms).ToList(); }
    }

    private void Pump()
    {
        List<string>? engage = null;
        lock (_gate)
        {
            var ms = _host.Clock.ElapsedMs;
            while (_next < _events.Count && _events[_next].Ms <= ms)
            {
                var (em, proc) = _events[_next++];
                var at = _host.Clock.Origin + TimeSpan.FromMilliseconds(em);
                // With a 5-minute Horizon, keys at 0 s and 200 s give one Engaged event. A key at
                // 600 s comes 400 s after the previous one, so it raises Engaged again.
                var wasActive = _last.TryGetValue(proc, out var prev) && at - prev <= Horizon;
                _last[proc] = at;
                if (!wasActive) (engage ??= []).Add(proc);
            }
        }
        // Handlers run outside the lock, and each handler's exception is swallowed so the
        // remaining processes are still reported.
        if (engage != null) foreach (var p in engage) { try { Engaged?.Invoke(p); } catch { } }
    }
    private static string Norm(string? p) => Path.GetFileNameWithoutExtension(p ?? "").ToLowerInvariant();

    public bool IsEngaged(string process)
    {
        Pump();
        lock (_gate) return _last.TryGetValue(Norm(process), out var t) && _host.Clock.Now - t <= Horizon;
    }
    public DateTimeOffset? LastChildActivity(string process)
    {
        Pump();
        lock (_gate) return _last.TryGetValue(Norm(process), out var t) ? t : null;
    }
    public bool AnyEngaged
    {
        get { Pump(); lock (_gate) { var now = _host.Clock.Now; return _last.Values.Any(t => now - t <= Horizon); } }
    }
}
