using Microsoft.Extensions.Logging;

namespace Evralix.Pipeline;

/// <summary>
/// Learned aliases and recently seen hashes, persisted as JSON with writes batched a few seconds
/// apart.
/// </summary>
public sealed class LocalState : IDisposable
{
    private const int MaxSeen = 20000;
    private readonly object _gate = new();
    private readonly string? _path;
    private readonly ILogger? _log;
    private System.Threading.Timer? _saveTimer;
    private Model _m = new();
    /// <summary>
    /// Mirrors Model.Seen for fast lookup. The list keeps insertion order for eviction.
    /// </summary>
    private HashSet<string> _seen = new();

    public LocalState(string path, ILogger? log = null)
    {
        _path = path; _log = log;
        if (path is not null && File.Exists(path))
        {
            try
            {
                // A null result or an unreadable file leaves empty state; a read failure is only
                // logged.
                _m = System.Text.Json.JsonSerializer.Deserialize<Model>(File.ReadAllText(path)) ?? new Model();
                _seen = new HashSet<string>(_m.Seen);
            }
            catch (Exception ex) { _log?.LogWarning(ex, "Could not read pipeline state; starting fresh"); }
        }
    }

    public IReadOnlyCollection<string> LearnedAliases(string app)
    {
        // Returns a copy, so later learning does not change what the caller holds.
        lock (_gate) return _m.Aliases.TryGetValue(app.ToLowerInvariant(), out var a) ? a.ToArray() : Array.Empty<string>();
    }

    /// <summary>Records a teaching-mode label (normalized term); no-op if already known.</summary>
    public bool LearnAlias(string app, string aliasNorm)
    {
        if (string.IsNullOrWhiteSpace(aliasNorm)) return false;
        lock (_gate)
        {
            var key = app.ToLowerInvariant();
            if (!_m.Aliases.TryGetValue(key, out var list)) _m.Aliases[key] = list = new List<string>();
            if (list.Contains(aliasNorm)) return false;
            list.Add(aliasNorm);
            // At most 20 aliases per app; the 21st addition drops the oldest.
            if (list.Count > 20) list.RemoveAt(0);
        }
        ScheduleSave();
        _log?.LogInformation("Learned a new child alias for app {App}", app);
        return true;
    }

    public bool MarkSeen(string hash)
    {
        bool added;
        lock (_gate)
        {
            added = _seen.Add(hash);
            if (added)
            {
                _m.Seen.Add(hash);
                if (_m.Seen.Count > MaxSeen)
                {
                    // Drops the oldest entries, for example one at 20001. The set is rebuilt so
                    // evicted hashes can be marked again.
                    _m.Seen.RemoveRange(0, _m.Seen.Count - MaxSeen);
                    _seen = new HashSet<string>(_m.Seen);
                }
            }
        }
        if (added) ScheduleSave();
        return added;
    }

    private void ScheduleSave()
    {
        if (_path is null) return;
        lock (_gate)
        {
            // One-shot timer. While a save is pending, further changes share it instead of
            // starting another.
            _saveTimer ??= new System.Threading.Timer(_ => Save(),
                null, TimeSpan.FromSeconds(3), System.Threading.Timeout.InfiniteTimeSpan);
        }
    }

    public void Save()
    {
        if (_path is null) return;
        try
        {
            string json;
            lock (_gate)
            {
                // An explicit save cancels the pending one; the next change schedules afresh.
                _saveTimer?.Dispose();
                _saveTimer = null;
                json = System.Text.Json.JsonSerializer.Serialize(_m);
            }
            // The state is written to a temporary file and moved over the old one, so an
            // interrupted write leaves the previous file in place.
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, json);
            File.Move(tmp, _path, overwrite: true);
        }
        catch (Exception ex) { _log?.LogWarning(ex, "Could not persist pipeline state"); }
    }

    public void Dispose() => Save();

    private sealed class Model
    {
        public Dictionary<string, List<string>> Aliases { get; set; } = new();
        public List<string> Seen { get; set; } = new();
    }
}
