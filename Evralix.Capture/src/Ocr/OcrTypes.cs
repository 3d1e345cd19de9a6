using System.Drawing;
using Evralix.Core;

namespace Evralix.Capture.Ocr;

/// <summary>A text recogniser over top-down BGRA pixels.</summary>
public interface IOcrEngine
{
    string Name { get; }
    Task<IReadOnlyList<OcrLine>> RecognizeAsync(ReadOnlyMemory<byte> bgra, int width, int height, CancellationToken ct);
}

/// <summary>An engine that applies the profile's OCR options itself.</summary>
public interface IProfileAwareOcr
{
    Task<IReadOnlyList<OcrLine>> RecognizeAsync(byte[] bgra, int w, int h, OcrOptions opts, CancellationToken ct);
}

/// <summary>An engine that runs an OCR policy.</summary>
public interface IOcrPolicyInfo
{
}

/// <summary>Row segmentation plus per-row reads that keep their confidences.</summary>
public interface IPpRowReader
{
    List<Rectangle> SegmentRows(byte[] bgra, int w, int h);
    RowRead[] ReadDetailed(byte[] bgra, int w, int h, IReadOnlyList<Rectangle> rows, bool? pixelSnap, CancellationToken ct);
}

/// <summary>Per-profile OCR settings (the profile's "ocr" section).</summary>
public sealed class OcrOptions
{
    public double Scale { get; set; } = 2.0;
    public string Engine { get; set; } = "auto";
    public string? Resample { get; set; } = "cubic";
    public bool Normalize { get; set; }
    public double Contrast { get; set; } = 1.0;
    public bool Binarize { get; set; }
    public bool Invert { get; set; }
    /// <summary>null = the engine's own setting.</summary>
    public bool? PixelSnap { get; set; }
}

/// <summary>RecOnly reads segmented rows; DetRec (also Full) runs the detector first.</summary>
public enum PpOcrMode { RecOnly, DetRec, Full = DetRec }

/// <summary>Injected recogniser faults; null means none.</summary>
public sealed class PpOcrFault
{
    public static readonly PpOcrFault Throw = new("Throw"), Slow = new("Slow"),
        EmptyAll = new("EmptyAll"), EmptyEveryFifthRow = new("EmptyEveryFifthRow");
    private readonly string _name;
    private PpOcrFault(string name) => _name = name;
    public override string ToString() => _name;
}

/// <summary>Joins line fragments that share one baseline.</summary>
public static class OcrLayout
{
    public static IReadOnlyList<OcrLine> MergeSameBaseline(IReadOnlyList<OcrLine> lines)
    {
        var outList = new List<OcrLine>(lines.Count);
        foreach (var l in lines.OrderBy(l => l.X))
        {
            var k = outList.FindIndex(m =>
                Math.Min(m.Y + m.H, l.Y + l.H) - Math.Max(m.Y, l.Y) >= 0.5 * Math.Min(m.H, l.H)
                && l.X >= m.X && l.X - (m.X + m.W) <= 2 * Math.Max(m.H, l.H));
            if (k < 0) { outList.Add(l); continue; }
            var m = outList[k];
            int x0 = Math.Min(m.X, l.X), y0 = Math.Min(m.Y, l.Y);
            var conf = (m.Confidence * m.Text.Length + l.Confidence * l.Text.Length) / Math.Max(1, m.Text.Length + l.Text.Length);
            outList[k] = new OcrLine(m.Text + " " + l.Text, conf, x0, y0,
                Math.Max(m.X + m.W, l.X + l.W) - x0, Math.Max(m.Y + m.H, l.Y + l.H) - y0);
        }
        return outList.OrderBy(l => l.Y).ThenBy(l => l.X).ToList();
    }
}

/// <summary>Quality measures of a read.</summary>
public static class OcrQuality
{
    public static float MeanConfidence(IReadOnlyList<OcrLine> lines)
        => lines.Count == 0 ? 0f : lines.Average(l => l.Confidence);

    /// <summary>0..1: the share of characters that ordinary chat text is made of.</summary>
    public static float Plausibility(string text)
    {
        var t = text.Trim();
        if (t.Length == 0) return 0f;
        var good = t.Count(c => char.IsLetterOrDigit(c) || c == ' ' || ".,!?'\":;-()@#&/_*+=%$<>[]~".IndexOf(c) >= 0);
        return (float)good / t.Length;
    }
}

/// <summary>0..1: the share of tokens that look like words (0.60 is the usual bar).</summary>
public static class WordScore
{
    public static double Score(string text)
    {
        var tokens = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(t => t.Trim('.', ',', '!', '?', ':', ';', '"', '\'', '(', ')')).Where(t => t.Length > 0).ToList();
        if (tokens.Count == 0) return 0;
        return (double)tokens.Count(LooksLikeWord) / tokens.Count;
    }

    private static bool LooksLikeWord(string t)
    {
        if (t.All(char.IsDigit)) return true;
        if (!t.All(c => char.IsLetter(c) || c == '\'' || c == '-')) return false;
        if (t.Length == 1) return "aAI".IndexOf(t[0]) >= 0;
        // One leading capital or one case throughout, and a vowel.
        var letters = t.Where(char.IsLetter).ToList();
        if (!(letters.Skip(1).All(char.IsLower) || letters.All(char.IsUpper))) return false;
        return t.Any(c => "aeiouyAEIOUY".IndexOf(c) >= 0 || c > 127);
    }
}
