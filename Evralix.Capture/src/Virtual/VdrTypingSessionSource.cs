using System.Text.Json;
using Evralix.Core;

namespace Evralix.Capture.Virtual;

/// <summary>
/// Derives the <see cref="ITypingSessionSource"/> from a VIRTUAL desktop's
/// <c>keys.jsonl</c>, paced by the virtual clock. Per process → one session; events within
/// <see cref="BurstGap"/> coalesce into one burst; a session with no keystrokes for
/// <see cref="PadAfter"/> closes, anchored at its last keystroke.
/// </summary>
public sealed class VdrTypingSessionSource : ITypingSessionSource {
    public event Action<TypingSessionInfo>? Opened;
    public event Action<TypingSessionInfo>? Closed;
    public event Action<TypingBurstInfo>? ChatTyping;

    public IReadOnlyList<TypingSessionInfo> Active { get { lock (_gate) return [.. _open.Values.Select(v => v.Info)]; } }

    /// <summary>Virtual-clock time of the first keystroke in the stream (null when there is
    /// none).</summary>
    public long? FirstKeyMs => _events.Count == 0 ? null : _events.Min(e => e.TMs);

    private readonly VirtualDesktopHost _host;
    private readonly List<(long TMs, string Proc, string Kind, string Title)> _events = [];
    private int _next;
    private readonly Dictionary<string, (TypingSessionInfo Info, DateTimeOffset Last, DateTimeOffset Chat, int Keys)> _open = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _gate = new();
    private int _ids;

    /// <summary>Virtual dead-time after a session's last keystroke before it closes.</summary>
    public TimeSpan PadAfter { get; set; } = TimeSpan.FromMinutes(5);

    public TimeSpan BurstGap { get; set; } = TimeSpan.FromSeconds(4);

    public VdrTypingSessionSource(VirtualDesktopHost host) {
        _host = host;
        // Collect every keystroke event (key-ups are skipped); map windowId → process via the
        // desktop's window defs so the source speaks process names.
        var keysPath = Path.Combine(host.Desktop.Dir, "keys.jsonl");
        if (File.Exists(keysPath)) foreach (var line in File.ReadLines(keysPath)) {
            if (string.IsNullOrWhiteSpace(line)) continue;
            try {
                using var doc = JsonDocument.Parse(line);
                var root = doc.RootElement;
                var type = root.TryGetProperty("type", out var tp) ? tp.GetString() : null;
                if (type != "key" && type != "text" && type != "commit") continue;
                if (type == "key" && root.TryGetProperty("down", out var dn) && dn.ValueKind == JsonValueKind.False)
                    continue;
                var tMs = root.TryGetProperty("tMs", out var t) && t.TryGetInt64(out var v) ? v : 0L;
                var wid = root.TryGetProperty("windowId", out var w) ? w.GetString() : null;
                var def = host.Desktop.Defs.FirstOrDefault(x => x.Id == wid);
                if (def is not null) _events.Add((tMs, Path.GetFileNameWithoutExtension(def.Process).ToLowerInvariant(), "", def.Title ?? ""));
            } catch { /* skip malformed line */ }
        }
        _events.Sort((a, b) => a.TMs.CompareTo(b.TMs));
    }

    /// <summary>
    /// Inject a keystroke from an external source that the bundle's <c>keys.jsonl</c> doesn't
    /// record. Queued and folded in on <see cref="Poll"/> (no events fire here).
    /// </summary>
    public void Inject(long tMs, string process, string title = "") {
        lock (_gate) { _events.Add((tMs, Path.GetFileNameWithoutExtension(process).ToLowerInvariant(), "", title)); _events.Sort((a, b) => a.TMs.CompareTo(b.TMs)); }
    }

    /// <summary>
    /// Replay the keystroke events that are due on the virtual clock, folding them into
    /// coalesced sessions, then close the ones whose dead-time reached PadAfter.
    /// Closes anchor at the last keystroke.
    /// </summary>
    public void Poll() {
        List<TypingSessionInfo>? opened = null, closed = null;
        List<TypingBurstInfo>? bursts = null;
        lock (_gate) {
            var elapsed = _host.Clock.ElapsedMs;
            var origin = _host.Clock.Origin;
            while (_next < _events.Count && _events[_next].TMs <= elapsed) {
                var (tMs, proc, kind, title) = _events[_next++];
                var t = origin.AddMilliseconds(tMs);
                if (_open.TryGetValue(proc, out var existing)) {
                    // Same-process events coalesce into one session; a quiet gap longer than
                    // BurstGap ends the current burst and starts a new one.
                    var brk = t - existing.Last > BurstGap;
                    if (brk) {
                        bursts ??= [];
                        bursts.Add(new TypingBurstInfo(existing.Info.SessionId, proc, kind, existing.Chat, existing.Last, existing.Keys));
                    }
                    _open[proc] = (existing.Info, t, brk ? t : existing.Chat, brk ? 1 : existing.Keys + 1);
                } else {
                    var info = new TypingSessionInfo(
                        $"vdr-{Interlocked.Increment(ref _ids)}",
                        proc, kind, title,
                        t, t, null, null);
                    _open[proc] = (info, t, t, 1);
                    (opened ??= []).Add(info);
                }
            }
            var now = _host.Clock.Now;
            foreach (var kv in _open.ToList()) {
                if (now - kv.Value.Last >= PadAfter) {
                    _open.Remove(kv.Key);
                    var at = kv.Value.Last;                                             // anchor: last keystroke
                    (bursts ??= []).Add(new TypingBurstInfo(kv.Value.Info.SessionId, kv.Key, kv.Value.Info.ProfileId, kv.Value.Chat, at, kv.Value.Keys));
                    (closed ??= []).Add(kv.Value.Info with {
                        At = at + PadAfter, Reason = TypingCloseReason.IdleWithoutSubmit,
                        LastChatTypingAt = at,
                    });
                }
            }
        }
        if (opened is not null) foreach (var s in opened) { try { Opened?.Invoke(s); } catch { } }
        if (bursts is not null) foreach (var b in bursts) { try { ChatTyping?.Invoke(b); } catch { } }  // before closed
        if (closed is not null) foreach (var s in closed) { try { Closed?.Invoke(s); } catch { } }
    }
}
