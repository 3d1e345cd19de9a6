/*
 * Collects diagnostic reports and breadcrumbs in memory, dedupes reports by a hashed signature,
 * and can persist the queue as JSON. Report cleans and scrubs its inputs. A repeat of a known
 * signature only raises Count and LastAt. When the signature cap or byte budget is hit, the least
 * recently seen event is evicted. A sender calls Snapshot, sends, then Acknowledges the same list,
 * and calls Save to persist; the constructor reloads a saved queue.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Evralix.Core;

public sealed class TelemetryHub
{
    /// <summary>
    /// Byte budget for the serialized event set; Trim evicts events until the JSON fits under it.
    /// </summary>
    public const int MaxQueueBytes = 262144;
    public const int MaxMessage = 500;
    public const int MaxStack = 4096;
    public const int MaxDetail = 160;
    public const int MaxBreadcrumbs = 20;
    public const int MaxBreadcrumbChars = 200;
    public const int MaxSigs = 200;
    public const int MaxInner = 3;

    /// <summary>
    /// Guards _events, _crumbs and the Reported and Dropped counters; _counts is separate and
    /// concurrent.
    /// </summary>
    private readonly object _gate = new();
    private readonly Dictionary<string, TelemetryEvent> _events = new(StringComparer.Ordinal);
    private readonly Queue<string> _crumbs = new();
    private readonly Func<DateTimeOffset> _clock;
    private readonly Scrubber _scrub;
    private readonly string? _path;
    /// <summary>
    /// Volatile so a change from another thread is seen without the lock; it gates breadcrumbs and
    /// events but not the totals in _counts.
    /// </summary>
    public volatile bool Enabled = true;
    public long Reported { get; private set; }
    public long Dropped { get; private set; }

    public TelemetryHub(string? queuePath = null, Func<DateTimeOffset>? clock = null, Scrubber? scrubber = null)
    {
        _path = queuePath;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        _scrub = scrubber ?? Scrubber.Default;
        Load();
    }

    // Best-effort diagnostic context: categories and short invariant info. Raw exception detail
    // belongs in a report, not every operational breadcrumb.
    public void Breadcrumb(string component, string level, string message)
    {
        if (!Enabled) return;
        try
        {
            // Component and level are filtered to at most 24 and 8 characters, then the whole line
            // is scrubbed and capped at 200.
            var line = _scrub.Text($"{Clean(component, 24)} {Clean(level, 8)} {message}", MaxBreadcrumbChars);
            if (line.Length == 0) return;
            lock (_gate)
            {
                // Keeps only the newest 20 lines, dropping the oldest first.
                _crumbs.Enqueue(line);
                while (_crumbs.Count > MaxBreadcrumbs) _crumbs.Dequeue();
            }
        }
        catch (Exception) { }
    }

    // Every report counts, even deduplicated ones: a diagnostics report needs to know a failure
    // happened 10,000 times, not just that it once happened.
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, int> _counts
        = new(StringComparer.Ordinal);
    /// <summary>
    /// The key is the raw component and code joined by '|', as in Report, so callers must pass the
    /// same uncleaned strings.
    /// </summary>
    public int Count(string component, string code)
        => _counts.TryGetValue(component + "|" + code, out var n) ? n : 0;

    public void Report(string kind, string component, string code,
        Exception? ex = null, string? detail = null, IReadOnlyDictionary<string, double>? extra = null)
    {
        // Counted before the Enabled check, so totals keep growing while reporting is off.
        _counts.AddOrUpdate(component + "|" + code, 1, (_, n) => n + 1);
        if (!Enabled) return;
        try
        {
            var comp = Clean(component, 32);
            var c = code is null ? null : Clean(code, 48);
            var exType = ex?.GetType().FullName is { } n ? Clean(n, 80) : null;
            var frames = ex is null ? [] : Frames(ex);
            // Built from cleaned values, so reports differing only in filtered-out characters
            // share one event.
            var sig = Signature(comp, exType, c, frames);
            var now = _clock().ToUnixTimeMilliseconds();
            lock (_gate)
            {
                Reported++;
                // A health report replaces the previous one with the same signature.
                if (kind == "health") _events.Remove(sig);
                // A repeat keeps the first report's message, stack, detail and extra.
                if (_events.TryGetValue(sig, out var existing))
                { _events[sig] = existing with { Count = existing.Count + 1, LastAt = now }; return; }
                if (_events.Count >= MaxSigs)
                {
                    // At 200 signatures the event with the smallest LastAt is evicted to make
                    // room.
                    var oldest = _events.OrderBy(kv => kv.Value.LastAt).First().Key;
                    _events.Remove(oldest);
                    Dropped++;
                }
                var message = ex is null ? null : _scrub.Text(ex.Message, MaxMessage);
                var stack = ex is null ? null : _scrub.Text(string.Join("\n", frames.Select(StackLine)), MaxStack);
                List<TelemetryInner>? inner = null;
                // Records at most three inner exceptions, outermost first.
                for (var e = ex?.InnerException; e is not null && (inner?.Count ?? 0) < MaxInner; e = e.InnerException)
                    (inner ??= []).Add(new(Clean(e.GetType().FullName ?? "", 80), _scrub.Text(e.Message, 200)));
                // Cast to uint so negative values print as eight hex digits, e.g. -1 becomes
                // 0xFFFFFFFF.
                var hr = ex is not null && ex.HResult != 0 ? "0x" + ((uint)ex.HResult).ToString("X8") : null;
                var frame = frames.Count > 0 ? Clean(FrameMethod(frames[0]), 120) : null;
                // Breadcrumbs are attached only if some exist and the report has an exception or
                // is of kind "error".
                _events[sig] = new TelemetryEvent(sig, kind, comp, c, 1, now, now, exType, frame,
                    detail is null ? null : _scrub.Text(detail, MaxDetail), message,
                    stack, inner, _crumbs.Count == 0 || (ex is null && kind != "error") ? null : _crumbs.ToArray(), hr, extra);
                Trim();
            }
        }
        catch (Exception) { }
    }

    private static string Clean(string s, int max)
    {
        var b = new StringBuilder();
        foreach (var ch in s)
        {
            // Keeps ASCII letters, digits and a few punctuation marks, e.g. "Net/Http!" becomes
            // "Net/Http"; the trimmed result can be empty.
            if (char.IsAsciiLetterOrDigit(ch) || ch is '.' or '_' or '-' or '+' or ' ' or '/' or ':' or '>' or '`' or '[' or ']' or '<')
                b.Append(ch);
            if (b.Length >= max) break;
        }
        return b.ToString().Trim();
    }

    private static List<string> Frames(Exception ex)
    {
        var lines = new List<string>();
        try
        {
            // Each frame is "Type.Method", plus file name and line when symbols provide them; at
            // most 40 are kept, and a failure returns those gathered so far.
            foreach (var f in new StackTrace(ex, true).GetFrames())
            {
                var m = f.GetMethod();
                var name = $"{m?.DeclaringType?.FullName ?? "?"}.{m?.Name ?? "?"}";
                var file = f.GetFileName();
                var line = f.GetFileLineNumber();
                lines.Add(file is null ? name : $"{name} in {Scrubber.PathToName(file)}:line {line}");
                if (lines.Count >= 40) break;
            }
        }
        catch (Exception) { }
        return lines;
    }

    private string StackLine(string frame) => "at " + frame;
    private static string FrameMethod(string frame)
    {
        // Cuts at the first " in ", leaving "Type.Method"; a frame without file info is returned
        // whole.
        var i = frame.IndexOf(" in ", StringComparison.Ordinal);
        return i > 0 ? frame[..i] : frame;
    }

    // Component + exception type + code + the first two Evralix frames.
    public static string Signature(string component, string? exType, string? code, IReadOnlyList<string> frames)
    {
        // Only Evralix frames count, with file and line stripped, so moving code within a method
        // keeps the same signature.
        var key = string.Join("|", component, exType ?? "", code ?? "",
            string.Join(">", frames.Select(FrameMethod).Where(f => f.StartsWith("Evralix", StringComparison.Ordinal)).Take(2)));
        // The first 12 hex digits of the SHA-256 hash, lowercased, form a 48-bit id.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)))[..12].ToLowerInvariant();
    }

    public int Pending { get { lock (_gate) return _events.Count; } }

    public IReadOnlyList<TelemetryEvent> Snapshot()
    {
        lock (_gate) return _events.Values.OrderBy(e => e.FirstAt).ToList();
    }

    // A report is removed only by its acknowledgement. The counts snapshotted are subtracted, so
    // anything that happened while the update ran still gets sent.
    public void Acknowledge(IReadOnlyList<TelemetryEvent> sent)
    {
        lock (_gate)
        {
            foreach (var s in sent)
            {
                // Events evicted or cleared since the snapshot are skipped.
                if (!_events.TryGetValue(s.Sig, out var cur)) continue;
                // Example: snapshot Count 3, current Count 5 leaves the event with Count 2 and
                // FirstAt set to LastAt; an equal count removes it.
                if (cur.Count > s.Count) _events[s.Sig] = cur with { Count = cur.Count - s.Count, FirstAt = cur.LastAt };
                else _events.Remove(s.Sig);
            }
        }
    }

    public void Clear()
    {
        lock (_gate) { _events.Clear(); _crumbs.Clear(); }
        if (_path is not null) try { File.Delete(_path); } catch (Exception) { }
    }

    private void Trim()
    {
        // Each pass re-serializes all events and removes the one with the smallest LastAt; the
        // guard stops after 50 removals, so the budget can still be exceeded.
        for (var guard = 0; guard++ < 50 && JsonSerializer.SerializeToUtf8Bytes(_events.Values).Length > MaxQueueBytes && _events.Count > 0;)
        {
            _events.Remove(_events.OrderBy(kv => kv.Value.LastAt).First().Key);
            Dropped++;
        }
    }

    public void Save()
    {
        if (_path is null) return;
        try
        {
            byte[] json;
            lock (_gate)
                json = JsonSerializer.SerializeToUtf8Bytes(_events.Values.ToList());
            var tmp = _path + ".tmp";
            File.WriteAllBytes(tmp, json);
            // Writing to a .tmp file and moving it over the target keeps the previous file whole
            // if writing fails.
            File.Move(tmp, _path, true);
        }
        catch (Exception) { }
    }

    private void Load()
    {
        try
        {
            if (_path is null || !File.Exists(_path)) return;
            var loaded = JsonSerializer.Deserialize<List<TelemetryEvent>>(File.ReadAllBytes(_path));
            if (loaded is null) return;
            // Takes only the first 200 saved events; a repeated Sig keeps the later entry.
            foreach (var e in loaded.Take(MaxSigs)) _events[e.Sig] = e;
        }
        catch (Exception) { }
    }
}

/// <summary>
/// Forwards to the current hub with fixed kinds: "error", "warning", "update", and "health" under
/// component "agent", code "daily".
/// </summary>
public static class Telemetry
{
    public static TelemetryHub Hub { get; private set; } = new TelemetryHub();

    /// <summary>
    /// Later calls go to the new hub; counts and events in the old one are not carried over.
    /// </summary>
    public static void Use(TelemetryHub hub) => Hub = hub;

    public static void Report(string component, string code, Exception? ex = null, string? detail = null)
        => Hub.Report("error", component, code, ex, detail);

    public static void Warn(string component, string code, string? detail = null)
        => Hub.Report("warning", component, code, null, detail);

    public static void Update(string component, string code, string? detail = null)
        => Hub.Report("update", component, code, null, detail);

    public static void Breadcrumb(string component, string level, string message)
        => Hub.Breadcrumb(component, level, message);

    public static void Health(IReadOnlyDictionary<string, double> numbers)
        => Hub.Report("health", "agent", "daily", null, null, numbers);
}
