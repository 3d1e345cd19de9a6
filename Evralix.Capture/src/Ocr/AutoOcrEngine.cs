using System.Diagnostics;
using Evralix.Capture.Ocr;
using Evralix.Capture.Profiles;
using Evralix.Core;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Evralix.Capture.Ocr;

/// <summary>
/// "Auto" policy.
///   Default: the PP-OCR row reader with the Windows.Media.Ocr safety net for failed rows.
///   Legacy auto:
///   1. Windows.Media.Ocr on the BGRA bytes in-process.
///   2. If its output looks wrong (empty / low confidence / long lines with starved output), escalate ONCE per picture to
///   3. RapidOCR (rate-limited). Result = whichever scored better (escalation accepted only if superior).
/// Rapid is loaded in the background; until ready (or if absent) legacy auto == winrt.
/// </summary>
public sealed class AutoOcrEngine : IProfileAwareOcr, IOcrEngine, IOcrPolicyInfo, IDisposable
{
    private readonly WinRtOcrEngine _winrt;
    private RapidOcrEngine? _rapid;
    private readonly PpOcrRegistry _pp;
    private bool _policyUnavailableLogged;
    private readonly ILogger _log;
    private readonly CaptureOptions _opts;
    private Task? _rapidInit;
    private long _lastEscalationTicks;
    public long EscalationCount { get; private set; }
    public long WinRtCalls { get; private set; }
    private int _backoff = 1; // min escalation interval multiplier — grows after a fruitless escalation, resets after a useful one
    /// <summary>Minimum spacing between consecutive rapid escalations (picture changes) — bounds paid cost under rapid captures.</summary>
    public TimeSpan MinEscalationInterval { get; set; } = TimeSpan.FromMilliseconds(1500);
    public string Name => "auto";
    public bool WinRtAvailable => _winrt.IsAvailable;
    public bool RapidAvailable => _rapid is not null;
    public string WinRtLanguage => _winrt.LanguageTag;
    // Safety net: the default policy must never lose a capture when the PP-OCR model is missing
    // or broken (an unsupported row reader, for example).
    private string? _policyId;
    internal IPpRowReader? ReaderOverride { get; set; }

    /// <summary>True when this capture goes through the PP-OCR recogniser (per picture or at service default).</summary>
    public bool ReadsWithRecogniser(OcrOptions opts)
    {
        var e = (opts.Engine ?? "auto").ToLowerInvariant();
        if (e == "auto" && !string.IsNullOrEmpty(_opts.ForceOcrEngine))
            e = _opts.ForceOcrEngine!.ToLowerInvariant();
        if (e == "auto") return !_opts.LegacyAutoPolicy && PolicyReady;
        return PpOcrRegistry.IsPpOcrId(e);
    }

    public bool PolicyReady => ReaderOverride is not null || _pp.Get(PolicyEngineId) is not null;
    public string? PolicyUnavailableReason => ReaderOverride is not null ? null : _pp.Get(PolicyEngineId) is null ? _pp.LastError(PolicyEngineId) : null;
    public string PolicyEngineId => _policyId ??= _opts.PpOcr.PolicyEngines.FirstOrDefault(id => _pp.Get(id) is not null)
        ?? _opts.PpOcr.PolicyEngines.FirstOrDefault() ?? "ppocr-v6-tiny-rec";

    private async Task<IReadOnlyList<OcrLine>> SafeRead(string engineId, byte[] bgra, int w, int h, OcrOptions opts, CancellationToken ct)
    {
        Safety.Calls++;
        var reader = ReaderOverride ?? _pp.Get(engineId);
        if (reader is not null && Safety.Calls == 1)
            _log.LogInformation("OCR policy: PP-OCR recognition-only engine {Engine} (models {Root}); Windows.Media.Ocr only after a total failure", engineId, _pp.ModelsRoot);
        if (reader is null)
        {
            Safety.ModelUnavailable++;
            Safety.LastReason = "model unavailable: " + (_pp.LastError(engineId) ?? "unknown");
            return await NetWhole(bgra, w, h, opts, ct).ConfigureAwait(false);
        }
        // Escape hatch: a repeatedly pathological engine/hardware combination returns to the proven engine.
        if (Stopwatch.GetTimestamp() < Interlocked.Read(ref _bypassUntilTicks))
        {
            Safety.BypassCalls++;
            return await NetWhole(bgra, w, h, opts, ct).ConfigureAwait(false);
        }

        var sw = Stopwatch.StartNew();
        List<System.Drawing.Rectangle> rows = default!;
        RowRead[] reads = default!;
        try
        {
            rows = reader.SegmentRows(bgra, w, h);
            reads = reader.ReadDetailed(bgra, w, h, rows, opts.PixelSnap, ct);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            Safety.Exceptions++;
            Safety.LastReason = "exception: " + ex.Message;
            _log.LogWarning(ex, "PP-OCR recogniser failed, using Windows.Media.Ocr for this picture");
            return await NetWhole(bgra, w, h, opts, ct).ConfigureAwait(false);
        }

        if (sw.ElapsedMilliseconds > _opts.PpOcr.MaxCallMs)
        {
            Safety.Timeouts++;
            if (++_strikes >= _opts.PpOcr.StrikeLimit)
            {
                Interlocked.Exchange(ref _bypassUntilTicks, Stopwatch.GetTimestamp()
                    + (long)(_opts.PpOcr.BypassSeconds * Stopwatch.Frequency));
                _strikes = 0;
                Safety.LastReason = $"timeouts: {_opts.PpOcr.StrikeLimit} calls above {_opts.PpOcr.MaxCallMs} ms, Windows.Media.Ocr for {_opts.PpOcr.BypassSeconds} s";
                _log.LogWarning("{Reason}", Safety.LastReason);
            }
        }
        else _strikes = 0;

        var good = new List<OcrLine>(reads.Length);
        foreach (var r in reads)
            if (!r.IsBlank)
                good.Add(new OcrLine(r.Text, r.Mean, r.Rect.X, r.Rect.Y, r.Rect.Width, r.Rect.Height));
        var failed = SafetyNetPolicy.FailedRows(reads);
        var lost = rows.Count == 0 && AutoOcrEngine.TextLike(bgra, w, h)
                   && AutoOcrEngine.EstimateTextLines(bgra, w, h) >= 1;
        if (failed.Count == 0 && !lost)
            return OcrLayout.MergeSameBaseline(good); // healthy PP-OCR read

        Safety.Triggers++;
        if (lost)
        {
            Safety.NoRowsWithInk++;
            Safety.LastReason = "no row found in a text-like picture";
            return await NetWhole(bgra, w, h, opts, ct).ConfigureAwait(false);
        }
        Safety.RowsFailed += failed.Count;
        Safety.LastReason = $"{failed.Count} row(s) without readable text";
        var net = await NetWhole(bgra, w, h, opts, ct).ConfigureAwait(false);
        var recovered = SafetyNetPolicy.Recovered(reads, failed, net);
        Safety.RowsRecovered += recovered.Count;
        good.AddRange(recovered);
        return OcrLayout.MergeSameBaseline(good);
    }

    private async Task<IReadOnlyList<OcrLine>> NetWhole(byte[] bgra, int w, int h, OcrOptions opts, CancellationToken ct)
    {
        if (!_winrt.IsAvailable) return Array.Empty<OcrLine>();
        WinRtCalls++;
        return await OcrPipeline.RunPlainAsync(_winrt, bgra, w, h, opts, ct).ConfigureAwait(false);
    }

    /// <summary>Per-version counters of the default engine — (rows read, cache hits, snapped rows) — ring-trigger evidence.</summary>
    public (long Rows, long Hits, long Snapped)? PolicyEngineCounters =>
        _pp.Get(PolicyEngineId) is { } e ? (e.RowsRead, e.CacheHits, e.SnappedRows) : null;
    /// <summary>Safety-net counters: ring-trigger evidence and the failure ledger.</summary>
    public SafetyNetStats Safety { get; } = new();
    // Timeout strikes and the bypass window of the escape hatch.
    private int _strikes;
    private long _bypassUntilTicks;

    public AutoOcrEngine(CaptureOptions? options = null, ILogger<AutoOcrEngine>? log = null)
    {
        _opts = options ?? new CaptureOptions();
        _log = log ?? NullLogger<AutoOcrEngine>.Instance;
        _pp = new PpOcrRegistry(_opts.PpOcr, _log);
        _winrt = new WinRtOcrEngine();
        if (!_winrt.IsAvailable) _log.LogWarning("WinRT OCR unavailable: {Err}", _winrt.InitError);
        if (_opts.EnableRapidOcr) _rapidInit = Task.Run(InitRapidAsync);
    }

    private async Task InitRapidAsync()
    {
        _rapid = await RapidOcrEngine.TryCreateAsync(CancellationToken.None, _log, _opts.RapidThreads).ConfigureAwait(false);
        if (_rapid is not null) _log.LogInformation("RapidOCR ready");
    }

    /// <summary>Injection for tests or external orchestration.</summary>
    public void AttachRapid(RapidOcrEngine engine) => _rapid = engine;
    public Task WaitForRapidInit() => _rapidInit ?? Task.CompletedTask;

    public Task<IReadOnlyList<OcrLine>> RecognizeAsync(ReadOnlyMemory<byte> bgra, int width, int height, CancellationToken ct) =>
        RecognizeAsync(bgra.ToArray(), width, height, new OcrOptions(), ct);

    public async Task<IReadOnlyList<OcrLine>> RecognizeAsync(byte[] bgra, int w, int h, OcrOptions opts, CancellationToken ct)
    {
        // Per-call engine override: "winrt" | "rapid" | "auto" | PP-OCR ids.
        var choice = opts.Engine?.ToLowerInvariant() ?? "auto";
        if (choice == "auto" && !string.IsNullOrEmpty(_opts.ForceOcrEngine))
            choice = _opts.ForceOcrEngine!.ToLowerInvariant();
        var legacy = choice == "auto-legacy" || _opts.LegacyAutoPolicy; // A/B: the pre-policy default (framework WinRT engine)
        if (choice == "auto-legacy") choice = "auto";
        if (choice == "auto" && !legacy)
        {
            if (PolicyReady) return await SafeRead(PolicyEngineId, bgra, w, h, opts, ct).ConfigureAwait(false);
            if (!_policyUnavailableLogged)
            {
                _policyUnavailableLogged = true;
                Safety.ModelUnavailable++;
                Safety.LastReason = "model unavailable: " + (PolicyUnavailableReason ?? "unknown");
                _log.LogWarning("Default OCR policy unavailable ({Reason}): using the legacy auto engine (Windows.Media.Ocr)", Safety.LastReason);
            }
        }
        if (choice.EndsWith("-safe", StringComparison.Ordinal) && PpOcrRegistry.IsPpOcrId(choice))
            return await SafeRead(choice[..^5], bgra, w, h, opts, ct).ConfigureAwait(false);
        // Explicit PP-OCR row reader engine id (e.g. "ppocr-v6-tiny-rec"): recognition-only rows on OUR tiny CTC model
        // (a profile with OCR Engine set to PP-OCRvX runs the row READER by default, not the whole-picture det+rec).
        if (PpOcrRegistry.IsPpOcrId(choice) && _pp.Get(choice) is { } pp)
            return await RunPp(pp, bgra, w, h, opts, ct).ConfigureAwait(false);
        if (choice == "auto-pp")
            return await AutoPp(bgra, w, h, opts, ct).ConfigureAwait(false);
        var rapid = _rapid;
        if (choice == "rapid" && rapid is not null) return await RunRapid(rapid, bgra, w, h, opts, ct).ConfigureAwait(false);

        IReadOnlyList<OcrLine> lines = Array.Empty<OcrLine>();
        if (_winrt.IsAvailable)
        {
            WinRtCalls++;
            lines = await OcrPipeline.RunPlainAsync(_winrt, bgra, w, h, opts, ct).ConfigureAwait(false);
        }
        else if (rapid is not null) return await RunRapid(rapid, bgra, w, h, opts, ct).ConfigureAwait(false);

        // Manual "winrt" pick never escalates.
        if (choice != "auto" || rapid is null) return lines;

        var textLines = EstimateTextLines(bgra, w, h);
        var needRapid =
            lines.Count == 0 ? textLines >= 1 || TextLike(bgra, w, h)
            : OcrQuality.MeanConfidence(lines) < 0.62f ||
              (textLines >= 3 && lines.Count < textLines * 0.5); // winrt returned much less than the estimated lines -> likely missed a block
        if (!needRapid) return lines;

        // Rate-limit: collapse consecutive pictures into one escalation per interval.
        var t0 = Stopwatch.GetTimestamp();
        var need = TimeSpan.FromTicks(MinEscalationInterval.Ticks * _backoff);
        if (Stopwatch.GetElapsedTime(Interlocked.Read(ref _lastEscalationTicks), t0) < need) return lines;
        Interlocked.Exchange(ref _lastEscalationTicks, t0);
        EscalationCount++;
        var escalated = await RunRapid(rapid, bgra, w, h, opts, ct).ConfigureAwait(false);
        var better = Better(lines, escalated);
        // Useful escalation → resume immediately next picture; pointless one → wait more for the next chance.
        _backoff = better ? 1 : Math.Min(_backoff * 2, 20);
        return better ? escalated : lines;
    }

    private async Task<IReadOnlyList<OcrLine>> AutoPp(byte[] bgra, int w, int h, OcrOptions opts, CancellationToken ct)
    {
        var esc = _pp.Get(_opts.PpOcr.EscalationEngine);
        IReadOnlyList<OcrLine> lines = Array.Empty<OcrLine>();
        if (_winrt.IsAvailable)
        {
            WinRtCalls++;
            lines = await OcrPipeline.RunPlainAsync(_winrt, bgra, w, h, opts, ct).ConfigureAwait(false);
        }
        else if (esc is not null) return await RunPp(esc, bgra, w, h, opts, ct).ConfigureAwait(false);
        if (esc is null) return lines;

        var textLines = EstimateTextLines(bgra, w, h);
        var wordScore = lines.Count > 0 ? WordScore.Score(string.Join(' ', lines.Select(l => l.Text))) : 1.0;
        var needMl = lines.Count == 0 ? textLines >= 1 || TextLike(bgra, w, h)
            : OcrQuality.MeanConfidence(lines) < 0.62f || (textLines >= 3 && lines.Count < textLines * 0.5) || wordScore < 0.60;
        if (!needMl) return lines;

        var t0 = Stopwatch.GetTimestamp();
        var need = TimeSpan.FromTicks(MinEscalationInterval.Ticks * _backoff);
        if (Stopwatch.GetElapsedTime(Interlocked.Read(ref _lastEscalationTicks), t0) < need) return lines;
        Interlocked.Exchange(ref _lastEscalationTicks, t0);
        EscalationCount++;
        var escalated = await RunPp(esc, bgra, w, h, opts, ct).ConfigureAwait(false);
        var better = Better(lines, escalated);
        _backoff = better ? 1 : Math.Min(_backoff * 2, 20);
        return better ? escalated : lines;
    }

    private async Task<IReadOnlyList<OcrLine>> RunPp(PpOcrEngine pp, byte[] bgra, int w, int h, OcrOptions opts, CancellationToken ct)
    {
        // Row READER: the row is already recognised-resolution — no pre-upscale. Whole-picture det+rec keeps its own upscale.
        var scale = pp.Settings.Mode == PpOcrMode.RecOnly ? 1.0 : Math.Max(1.0, Math.Min(opts.Scale, 2));
        if (Math.Abs(scale - 1.0) < 0.01)
            return await Task.Run(() => pp.Recognize(bgra, w, h, opts.PixelSnap, ct), ct).ConfigureAwait(false);
        var (img, sc) = ImagePreprocessor.Process(bgra, w, h, new OcrOptions { Scale = scale, Resample = opts.Resample });
        return OcrPipeline.Unscale(await Task.Run(() => pp.Recognize(img.Pixels, img.Width, img.Height, opts.PixelSnap, ct), ct).ConfigureAwait(false), sc);
    }

    private static Task<IReadOnlyList<OcrLine>> RunRapid(RapidOcrEngine rapid, byte[] bgra, int w, int h, OcrOptions opts, CancellationToken ct)
    {
        // Keep rapid at most at 2x to bound its cost.
        var ropts = new OcrOptions { Scale = Math.Max(1.0, Math.Min(opts.Scale, 2)), Resample = opts.Resample };
        return OcrPipeline.RunPlainAsync(rapid, bgra, w, h, ropts, ct);
    }

    private static bool Better(IReadOnlyList<OcrLine> winrt, IReadOnlyList<OcrLine> rapid)
    {
        var wc = winrt.Sum(l => l.Text.Length);
        var rc = rapid.Sum(l => l.Text.Length);
        if (rc == 0) return false;
        if (wc == 0) return true;
        return rc >= wc * 0.8 && OcrQuality.MeanConfidence(rapid) >= 0.70f;
    }

    /// <summary>Cheap estimate of how many text lines the picture has, by counting distinct horizontal bands of luminance activity.</summary>
    internal static int EstimateTextLines(byte[] bgra, int w, int h)
    {
        if (w < 32 || h < 16) return 0;
        var lines = 0; var bandRows = 0; var gap = 0; var inBand = false;
        const int sampleStep = 2;
        for (var y = 0; y < h; y++)
        {
            var row = y * w * 4;
            var active = 0;
            var sampled = 0;
            for (var x = sampleStep; x < w; x += sampleStep)
            {
                var i = row + x * 4; var px = x - sampleStep; var j = row + px * 4;
                var l1 = (bgra[i + 2] * 77 + bgra[i + 1] * 151 + bgra[i] * 28) >> 8;
                var l0 = (bgra[j + 2] * 77 + bgra[j + 1] * 151 + bgra[j] * 28) >> 8;
                if (Math.Abs(l1 - l0) > 60) active++;
                sampled++;
            }
            if (sampled > 0 && active >= sampled * 0.02)
            {
                bandRows++; gap = 0; inBand = true;
            }
            else if (inBand)
            {
                if (++gap > 2)
                {
                    if (bandRows >= 5 && bandRows <= 60) lines++;
                    bandRows = 0; gap = 0; inBand = false;
                }
            }
        }
        if (inBand && bandRows >= 5 && bandRows <= 60) lines++;
        return lines;
    }

    internal static bool TextLike(byte[] bgra, int w, int h)
    {
        if (w < 16 || h < 8) return false;
        // coarse: at least 3% of sampled pixels have big luminance differ with horizontal neighbor
        long active = 0, total = 0;
        var step = Math.Max(1, Math.Min(w, h) / 120);
        for (var y = 0; y < h; y += step)
        for (var x = step; x < w; x += step)
        {
            var i = (y * w + x) * 4; var j = (y * w + (x - step)) * 4;
            var l1 = (bgra[i + 2] * 77 + bgra[i + 1] * 151 + bgra[i] * 28) >> 8;
            var l0 = (bgra[j + 2] * 77 + bgra[j + 1] * 151 + bgra[j] * 28) >> 8;
            if (Math.Abs(l1 - l0) > 60) active++;
            total++;
        }
        return total > 0 && (double)active / total >= 0.03;
    }

    /// <summary>Dispose the owned inference engines.</summary>
    public void Dispose()
    {
        if (Safety.Calls > 0) _log.LogInformation("OCR policy summary: {Stats}", Safety);
        _rapid?.Dispose();
        _pp.Dispose();
    }
}
