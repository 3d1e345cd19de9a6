using System.Net;

namespace Evralix.Update;

/// <summary>
/// <c>agent_exit</c> telemetry, the updater-owned share. The agent owns
/// graceful/crash and Windows exit codes; THIS reporter owns what only the updater saw
/// (see §10.3): supervisor-classified exits, downtime (exit to restart), and the
/// instability counter. Fire-and-forget, persisted across every FAILURE class
/// (offline, 401, 5xx, 429), so this never spins and never blocks a swap.
/// </summary>
public sealed class QueuedEventReporter : IEventReporter, IDisposable
{
    readonly Uri _base;
    readonly Func<DeviceCredential?> _creds;
    readonly string _path;
    readonly IUpdateLog _log;
    readonly HttpClient _http;
    readonly object _gate = new();
    readonly List<ServiceExitEvent> _queue = new();
    readonly HashSet<string> _ids = new();
    /// <summary>
    /// The maximum count is 1, so a burst of reports wakes the loop once, not once per event.
    /// </summary>
    readonly SemaphoreSlim _signal = new(0, 1);
    readonly CancellationTokenSource _cts = new();
    Task? _loop;

    const int MaxQueue = 200; // events are tiny; bound the worst case regardless

    public QueuedEventReporter(Uri apiBase, Func<DeviceCredential?> creds, string queuePath,
        IUpdateLog? log = null, HttpMessageHandler? handler = null)
    {
        _base = new Uri(apiBase.ToString().TrimEnd('/') + "/");
        _creds = creds;
        _path = queuePath;
        _log = log ?? NullLog.Instance;
        _http = handler == null ? new HttpClient() : new HttpClient(handler, false);
        _http.Timeout = TimeSpan.FromSeconds(20);
        _http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "EvralixUpdater (events)");
        Load();
    }

    public void Start()
    {
        if (_loop != null) return;
        _loop = Task.Run(() => RunAsync(_cts.Token));
    }

    /// <summary>Unreported: persisted events, oldest first, for the live-status file.</summary>
    public IReadOnlyList<ServiceExitEvent> Pending { get { lock (_gate) return _queue.ToList(); } }

    public void Report(ServiceExitEvent e)
    {
        lock (_gate)
        {
            // Ids loaded from disk are in the set too, so a re-reported event is never queued
            // twice.
            if (!_ids.Add(e.RecordId)) return; // one increment enters the rolling counter, ever
            _queue.Add(e);
            // Past 200 the oldest event is dropped and its id freed, so that id would be accepted
            // again later.
            if (_queue.Count > MaxQueue)
            {
                var drop = _queue[0]; _queue.RemoveAt(0);
                _ids.Remove(drop.RecordId);
            }
            Save();
        }
        // Two callers can both see a count of 0, so the second Release may still overflow. That is
        // swallowed.
        try { if (_signal.CurrentCount == 0) _signal.Release(); } catch (SemaphoreFullException) { }
    }

    async Task RunAsync(CancellationToken ct)
    {
        // Flush on each new event, and on a slow timer for anything that could not be
        // delivered earlier (offline, credentials not arrived yet).
        while (!ct.IsCancellationRequested)
        {
            // The timeout lets queued events be retried every 5 minutes even if nothing new is
            // reported.
            try { await _signal.WaitAsync(TimeSpan.FromMinutes(5), ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
            await FlushAsync(ct).ConfigureAwait(false);
        }
    }

    /// <summary>One delivery pass over the queue. Public for tests; normally loop-driven.</summary>
    public async Task<int> FlushAsync(CancellationToken ct)
    {
        var cred = _creds();
        if (cred == null) return 0; // nothing to authenticate with yet
        List<ServiceExitEvent> snapshot;
        // Posting works on a copy outside the lock, so Report never waits on the network.
        lock (_gate) snapshot = _queue.ToList();
        var ok = 0;
        foreach (var e in snapshot)
        {
            if (ct.IsCancellationRequested) break;
            bool delivered;
            try { delivered = await PostAsync(e, cred.Token, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            catch (Exception) { delivered = false; } // transport: offline/401/5xx/429 → stay queued
            // Events after a failed one are not tried in this pass.
            if (!delivered) break; // keep order; the timer retries later
            // Removal is by id, not by index, because Report may have evicted or added entries
            // during the post.
            lock (_gate) { _queue.RemoveAll(x => x.RecordId == e.RecordId); Save(); }
            ok++;
        }
        return ok;
    }

    async Task<bool> PostAsync(ServiceExitEvent e, string token, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, new Uri(_base, "api/agent/events"));
        req.Content = new StringContent(Body(e), System.Text.Encoding.UTF8, "application/json");
        req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        using var res = await _http.SendAsync(req, ct).ConfigureAwait(false);
        var s = (int)res.StatusCode;
        if (s is >= 200 and < 300) return true;
        if (s == 400)
        {
            // A permanent schema mismatch we built; there's nothing to fix at runtime.
            _log.Warn("events: " + e.RecordId + " rejected (400); dropping");
            // Counting it as delivered removes it. Otherwise the stop-on-failure rule would block
            // every later event forever.
            return true;
        }
        return false; // 401 re-auth pending · 429 · 5xx: keep queued
    }

    /// <summary>The upload body, exposed for the wire-shape test.</summary>
    internal static string Body(ServiceExitEvent e) =>
        J.O(("type", "agent_exit"),
            ("recordId", e.RecordId),
            ("class", e.Class),
            ("endedAt", e.EndedAtMs),
            ("restartedAt", e.RestartedAtMs),
            ("downtimeSec", e.DowntimeSec),
            ("restartCount10m", e.RestartCount10m),
            ("supervisor", true));

    // --- persistence: a small JSON array, atomic rewrite on change --------------

    void Save()
    {
        try
        {
            var sb = new System.Text.StringBuilder("[");
            // Events are saved in their upload shape, so Load reads the same field names.
            for (var i = 0; i < _queue.Count; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(Body(_queue[i]));
            }
            sb.Append(']');
            AtomicFile.Write(_path, sb.ToString());
        }
        catch (Exception) { /* best effort: a missed event is acceptable, throwing is not */ }
    }

    void Load()
    {
        try
        {
            if (!File.Exists(_path)) return;
            using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(_path));
            if (doc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Array) return;
            foreach (var e in doc.RootElement.EnumerateArray())
            {
                var id = e.TryGetProperty("recordId", out var a) ? a.GetString() : null;
                var cls = e.TryGetProperty("class", out var b) ? b.GetString() : null;
                // Entries without an id or class, and repeated ids, are skipped.
                if (id == null || cls == null || !_ids.Add(id)) continue;
                // Missing or non-integer numbers load as 0. restartedAt stays null unless it is a
                // JSON number.
                var ended = e.TryGetProperty("endedAt", out var c) && c.TryGetInt64(out var ce) ? ce : 0;
                long? restarted = e.TryGetProperty("restartedAt", out var d) && d.ValueKind == System.Text.Json.JsonValueKind.Number ? d.GetInt64() : null;
                var dt = e.TryGetProperty("downtimeSec", out var f) && f.TryGetInt32(out var fi) ? fi : 0;
                var rc = e.TryGetProperty("restartCount10m", out var g) && g.TryGetInt32(out var gi) ? gi : 0;
                _queue.Add(new ServiceExitEvent(id, cls, ended, restarted, dt, rc));
            }
        }
        catch (Exception) { /* corrupt queue = start empty */ }
    }

    public void Dispose()
    {
        // Cancelling ends the loop's wait. In-flight posts see the token and stop.
        _cts.Cancel();
        try { _http.Dispose(); } catch { }
    }
}
