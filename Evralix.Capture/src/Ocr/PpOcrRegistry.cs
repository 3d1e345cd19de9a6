using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace Evralix.Capture.Ocr;

/// <summary>
/// Construction options shared by every engine the registry creates.
/// Segmenter tuning is passed as an action.
/// </summary>
public sealed class PpOcrOptionsConfig
{
    /// <summary>Custom models root (null = the catalog's DefaultRoot()).</summary>
    public string? ModelsRoot { get; set; }
    /// <summary>ORT intra-op threads.</summary>
    public int Threads { get; set; } = 1;
    /// <summary>Batch size passed to each engine.</summary>
    public int BatchSize { get; set; } = 1;
    /// <summary>AsciiOnly value for sets whose Charset is "latin".</summary>
    public bool RestrictLatinHeadToAscii { get; set; }
    /// <summary>AsciiOnly value for every other set.</summary>
    public bool AsciiOnly { get; set; } = true;
    /// <summary>Row-cache size.</summary>
    public int RowCacheSize { get; set; } = 256;
    /// <summary>Policy engine ids.</summary>
    public string[] PolicyEngines { get; set; } = PpOcrCatalog.DefaultPolicyEngines;
    /// <summary>Engine id used for escalation.</summary>
    public string EscalationEngine { get; set; } = "ppocr-v6-small";
    /// <summary>Passed to each engine's PixelSnap setting.</summary>
    public bool PixelSnap { get; set; } = true;
    /// <summary>ORT CPU memory arena.</summary>
    public bool UseMemArena { get; set; } = true;
    /// <summary>SHA-256 the model files ONCE (cached) before handing
    /// them to ONNX Runtime. Mismatch fails the engine fast instead of
    /// operating on silently-swapped weights.</summary>
    public bool VerifyHashes { get; set; } = true;
    /// <summary>Per-call time limit in milliseconds.</summary>
    public int MaxCallMs { get; set; } = 2500;
    /// <summary>Consecutive faults before bypass.</summary>
    public int StrikeLimit { get; set; } = 3;
    /// <summary>Bypass cool-down per engine.</summary>
    public int BypassSeconds { get; set; } = 60;
    /// <summary>Segmenter knobs.</summary>
    public Action<RowSegmenter.Options>? ConfigureSegmenter { get; set; }
    /// <summary>Fault injector, propagated into each engine's settings.</summary>
    public PpOcrFault? InjectFault { get; set; }
}

/// <summary>
/// Lazy per-id engine creation: each engine is loaded once and shared
/// by every caller. An id whose model files are missing, fail the
/// integrity check or fail to load yields null, with the reason kept
/// for LastError. Ids ending "-rec" run recognition only.
/// </summary>
public sealed class PpOcrRegistry : IDisposable
{
    readonly PpOcrOptionsConfig _cfg;
    readonly ILogger _log;
    /// <summary>
    /// Lazy with its default thread-safe mode runs Create at most once per id, even when GetOrAdd
    /// races. A null result is cached too, so a failed id is never retried for this registry's
    /// lifetime.
    /// </summary>
    readonly ConcurrentDictionary<string, Lazy<PpOcrEngine?>> _engines =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by the requested id, not the set id, so "x" and "x-rec" keep separate errors.
    /// </summary>
    readonly ConcurrentDictionary<string, string> _errors =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Null args = defaults.</summary>
    public PpOcrRegistry(PpOcrOptionsConfig? cfg = null, ILogger? log = null)
    {
        // The config object is held by reference; changes made to it later affect engines created
        // afterwards.
        _cfg = cfg ?? new PpOcrOptionsConfig();
        _log = log ?? Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;
    }

    /// <summary>
    /// Engine ids this registry owns: prefix match on "ppocr-".
    /// </summary>
    public static bool IsPpOcrId(string? id) =>
        id != null && id.StartsWith("ppocr-", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Every ocr id the registry will serve: "&lt;set&gt;" (runs the
    /// set's own det) and "&lt;set&gt;-rec" (recognition-only). Sets
    /// that are recognition-only are listed under their own id alone.
    /// </summary>
    public static IEnumerable<string> KnownIds() =>
        PpOcrCatalog.Sets.SelectMany(s => s.RecOnlyId
            ? new[] { s.Id }
            : new[] { s.Id, s.Id + "-rec" });

    /// <summary>The models root the engines resolve files against.</summary>
    public string ModelsRoot => _cfg.ModelsRoot ?? PpOcrCatalog.DefaultRoot();

    /// <summary>
    /// The load failure for an id, or null.
    /// </summary>
    public string? LastError(string id) =>
        _errors.TryGetValue(id, out var e) ? e : null;

    /// <summary>Engine instance for an id, or null when it could not be loaded.</summary>
    public PpOcrEngine? Get(string id) =>
        _engines.GetOrAdd(id, i => new Lazy<PpOcrEngine?>(() => Create(i))).Value;

    PpOcrEngine? Create(string id)
    {
        // Recognition-only is decided from the requested id, so "ppocr-v5-rec" skips detection
        // while "ppocr-v5" runs it.
        var rec = PpOcrCatalog.IsRecOnlyId(id);
        // A "-rec" suffix maps onto the base set: the recognition half
        // is identical; only the detector is not run.
        var set = PpOcrCatalog.Find(id)
            ?? PpOcrCatalog.Find(id.EndsWith("-rec", StringComparison.OrdinalIgnoreCase)
                ? id[..^4]
                : id);
        // Both the full id and the id minus its 4-character "-rec" were tried. Example:
        // "ppocr-v6-tiny-rec" resolves to set "ppocr-v6-tiny".
        if (set == null) { _errors[id] = "unknown engine id"; _log.LogWarning("Unknown OCR engine {Id}", id); return null; }
        var root = ModelsRoot;
        // needDet is false for recognition-only ids, so a missing detector does not block them.
        var resolved = PpOcrCatalog.Resolve(set, root, needDet: !rec);
        if (resolved == null)
        {
            _errors[id] = $"model files for {set.Id} not found under {root}";
            _log.LogWarning("OCR engine {Id}: {Err}", id, _errors[id]);
            return null;
        }
        // Runs after Resolve, so a missing-file error takes precedence over an integrity error.
        if (_cfg.VerifyHashes)
        {
            var bad = PpOcrCatalog.VerifySet(set, root, needDet: !rec);
            if (bad != null)
            {
                _errors[id] = "model integrity check failed: " + bad;
                _log.LogWarning("OCR engine {Id}: {Err}", id, _errors[id]);
                return null;
            }
        }
        try
        {
            var settings = new PpOcrSettings
            {
                Name = id,
                DetPath = rec ? null : resolved.Value.det,
                RecPath = resolved.Value.rec,
                DictYmlPath = resolved.Value.dictYml,
                Mode = rec ? PpOcrMode.RecOnly : PpOcrMode.Full,
                Threads = _cfg.Threads,
                BatchSize = _cfg.BatchSize,
                // Thresholds come from the set; "latin" sets take
                // RestrictLatinHeadToAscii as their AsciiOnly.
                DetThresh = set.DetThresh,
                BoxThresh = set.BoxThresh,
                UnclipRatio = set.UnclipRatio,
                AsciiOnly = set.Charset.Equals("latin", StringComparison.OrdinalIgnoreCase)
                    ? _cfg.RestrictLatinHeadToAscii
                    : _cfg.AsciiOnly,
                RowCacheSize = _cfg.RowCacheSize,
                PixelSnap = _cfg.PixelSnap,
                Fault = _cfg.InjectFault,
                UseMemArena = _cfg.UseMemArena,
            };
            // This runs once per engine creation and mutates only that engine's segmenter options.
            // Exceptions it throws land in the catch below.
            _cfg.ConfigureSegmenter?.Invoke(settings.Segmenter);
            return new PpOcrEngine(settings);
        }
        catch (Exception ex)
        {
            // A load failure disables this engine only, never the process.
            _errors[id] = "load failed: " + ex.Message;
            _log.LogWarning(ex, "OCR engine {Id} unavailable", id);
            return null;
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Only created values are touched, so disposing never triggers a model load; null engines
        // are skipped.
        foreach (var l in _engines.Values)
            if (l.IsValueCreated) l.Value?.Dispose();
    }
}
