using Evralix.Capture.Profiles;
using Evralix.Core;

namespace Evralix.Capture.Ocr;

/// <summary>
/// Second-pass OCR for low-confidence lines, to recover misreadings
/// (missing prefix, garbled initial).
/// </summary>
public static class SecondPass
{
    public const float Threshold = 0.6f;
    public const int MaxLinesPerSnapshot = 4;

    /// <summary>
    /// Re-OCRs up to <see cref="MaxLinesPerSnapshot"/> lines whose confidence is below
    /// <see cref="Threshold"/>. WinRT reads the line at scale max(3, base scale + 1); when the engine
    /// offers Rapid, that engine also reads it at 2×. Substitutes the best candidate only when it
    /// clears the original by more than 0.1.
    /// </summary>
    /// <param name="skip">Optional predicate: lines where it returns true are passed through without a second pass.</param>
    public static async Task<(IReadOnlyList<OcrLine> Lines, int Refined)> RefineAsync(
        IOcrEngine engine, byte[] roiBgra, int w, int h, IReadOnlyList<OcrLine> lines,
        OcrOptions baseOpts, CancellationToken ct, Func<OcrLine, bool>? skip = null)
    {
        // Indexes are kept so each refined line replaces its original position. Lines under 3
        // chars are never retried.
        var cands = lines.Select((l, i) => (l, i)).Where(x => x.Item1.Confidence < Threshold && x.Item1.Text.Length >= 3 && (skip == null || !skip(x.Item1))).Take(MaxLinesPerSnapshot).ToList();
        if (cands.Count == 0) return (lines, 0);
        var res = lines.ToList();
        var refined = 0;
        var rapid = engine is AutoOcrEngine a && a.RapidAvailable;
        foreach (var (l, i) in cands)
        {
            ct.ThrowIfCancellationRequested();
            const int padX = 8;
            var padY = Math.Max(3, l.H / 3);
            var x0 = Math.Max(0, l.X - padX); var y0 = Math.Max(0, l.Y - padY);
            var x1 = Math.Min(w, l.X + l.W + padX); var y1 = Math.Min(h, l.Y + l.H + padY);
            // Crops smaller than 12×8 after clamping to the ROI are skipped.
            if (x1 - x0 < 12 || y1 - y0 < 8) continue;
            var crop = ImagePreprocessor.Crop(roiBgra, w, h, x0, y0, x1 - x0, y1 - y0);
            // WinRT pass at ≥3×: the crop is tightly fitted and small, so upscaling helps.
            // `Engine = "winrt"` forces WinRT even when the outer path resolved to another engine.
            var candidates = new List<(string text, float q)>();
            // For example, base scale 1 gives 3 and base scale 4 gives 5.
            var rb = await OcrPipeline.RunAsync(engine, crop, x1 - x0, y1 - y0,
                new OcrOptions { Scale = Math.Max(3, baseOpts.Scale + 1), Engine = "winrt" }, ct).ConfigureAwait(false);
            if (rb.Count > 0) candidates.Add((string.Join(" ", rb.OrderBy(q => q.X).Select(q => q.Text)), OcrQuality.MeanConfidence(rb)));
            if (rapid)
            {
                var rr = await OcrPipeline.RunAsync(engine, crop, x1 - x0, y1 - y0,
                    new OcrOptions { Scale = 2, Engine = "rapid" }, ct).ConfigureAwait(false);
                if (rr.Count > 0) candidates.Add((string.Join(" ", rr.OrderBy(q => q.X).Select(q => q.Text)), OcrQuality.MeanConfidence(rr)));
            }
            if (candidates.Count == 0) continue;
            // when both engines agree, the picked quality is raised to at least 0.92
            var pick = candidates.OrderByDescending(c => c.q).First();
            var agreedQ = pick.q;
            // candidates[0] is the WinRT read and candidates[1] the Rapid read, in insertion
            // order.
            if (candidates.Count >= 2 && Evralix.Capture.Extract.TextSim.Similarity(candidates[0].text, candidates[1].text) >= 0.85)
                agreedQ = Math.Max(agreedQ, 0.92f);
            // Text is replaced only when the best candidate beats the original by more than 0.1
            // and keeps at least 70% of its length. For example, against 0.5 and 10 chars, a
            // candidate at 0.65 with 7 or more chars is substituted. The agreement boost does not
            // count toward this test.
            if (pick.q > l.Confidence + 0.1f && pick.text.Length >= 0.7 * l.Text.Length)
            { res[i] = l with { Text = pick.text, Confidence = agreedQ }; refined++; }
            else if (agreedQ > l.Confidence) res[i] = l with { Confidence = agreedQ };
        }
        return (res, refined);
    }
}
