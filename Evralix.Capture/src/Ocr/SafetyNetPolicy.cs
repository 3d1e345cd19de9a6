using Evralix.Core;

namespace Evralix.Capture.Ocr;

/// <summary>
/// The default-policy safety net. A PP-OCR row read that lost its ink — e.g. <c>"⿺灬"</c> — gets the
/// Windows.Media.Ocr whole-screen lines that fall into its band; a picture without one usable row uses the
/// whole-screen result.
/// </summary>
public static class SafetyNetPolicy
{
    /// <summary>A pre-margin row wider than this multiple of its own height could have hidden a second line (no gap merged).</summary>
    public const double MinFailWidthRatio = 1.5;

    /// <summary><paramref name="r"/> lost its ink when markup crumbs leave it almost no letters or digits.</summary>
    public static bool IsFailure(RowRead r)
    {
        var letters = 0;
        foreach (var ch in r.Text)
            if (char.IsLetterOrDigit(ch)) letters++;
        // No letter or digit at all: a usable answer only on a wide ink block that a gap-fused
        // second line could have hidden inside (width >= 1.5 x height).
        if (letters == 0) return r.Rect.Width >= MinFailWidthRatio * r.Rect.Height;
        // Some letters: only a long row that lost the ink behind most of its characters fails.
        return r.Text.Length >= 4 && letters < r.Text.Length * 0.25;
    }

    /// <summary>Indices of <paramref name="reads"/> that fail <see cref="IsFailure"/>.</summary>
    public static List<int> FailedRows(IReadOnlyList<RowRead> reads)
    {
        var failed = new List<int>();
        for (var k = 0; k < reads.Count; k++)
            if (IsFailure(reads[k])) failed.Add(k);
        return failed;
    }

    /// <summary>
    /// Whole-screen lines (net engine) that fill a failed row's band and sit in no cleanly-read row's band.
    /// </summary>
    public static List<OcrLine> Recovered(IReadOnlyList<RowRead> reads, IReadOnlyList<int> failed, IReadOnlyList<OcrLine> net)
    {
        var recovered = new List<OcrLine>();
        foreach (var line in net)
        {
            var cy = line.Y + line.H / 2.0;
            var inFailed = false;
            foreach (var k in failed)
            {
                var rr = reads[k].Rect;
                if (cy >= rr.Y - 0.25 * rr.Height && cy <= rr.Bottom + 0.25 * rr.Height) { inFailed = true; break; }
            }
            if (!inFailed) continue;
            var owned = false;
            for (var k = 0; k < reads.Count; k++)
            {
                if (failed.Contains(k) || reads[k].IsBlank) continue;
                var rr = reads[k].Rect;
                if (cy >= rr.Y && cy <= rr.Bottom) { owned = true; break; }
            }
            if (!owned) recovered.Add(line);
        }
        return recovered;
    }
}
