using Evralix.Core;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace Evralix.Capture.Ocr;

/// <summary>
/// Lightweight RapidOCR pipeline on ONNX Runtime:
/// det (text detection → boxes) → rec (CTC → text).
/// Models are PP-OCR builds in ONNX format.
/// Inference is serialized per engine — both sessions are shared.
/// </summary>
public sealed class RapidOcrEngine : IOcrEngine, IDisposable
{
    public string Name => "rapid";

    /// <summary>Detection-preprocessing resize cap (longest edge). Raising this
    /// re-trades speed for accuracy on small text.</summary>
    public int MaxSide { get; set; } = 960;

    /// <summary>Detection probability threshold (binarize map). Higher =
    /// cleaner, fewer low-contrast UI hairlines.</summary>
    public float DetThresh { get; set; } = 0.3f;

    /// <summary>Minimum mean probability for a detected box to be kept.</summary>
    public float BoxThresh { get; set; } = 0.5f;

    /// <summary>Unclip/dilation ratio for box growth before rec.</summary>
    public float UnclipRatio { get; set; } = 1.6f; // unclip ratio

    private readonly object _lock = new();
    private readonly InferenceSession _det;
    private readonly InferenceSession _rec;
    private readonly string[] _chars;
    private readonly string _detIn, _recIn;

    private RapidOcrEngine(string detPath, string recPath, string? dictPath, int threads)
    {
        var so = new SessionOptions
        {
            GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
            IntraOpNumThreads = threads,
            InterOpNumThreads = 1,
        };
        _det = new InferenceSession(detPath, so);
        _rec = new InferenceSession(recPath, so);
        _detIn = _det.InputMetadata.Keys.First();
        _recIn = _rec.InputMetadata.Keys.First();
        _chars = LoadCharset(_rec, dictPath);
    }

    /// <summary>
    /// Prefer the charset embedded in the recognition model's metadata
    /// ("character", newline-separated), so it matches the output classes
    /// exactly with no extra files. Fall back to an external dictionary.
    /// </summary>
    private static string[] LoadCharset(InferenceSession rec, string? dictPath)
    {
        string[] lines;
        if (rec.ModelMetadata.CustomMetadataMap.TryGetValue("character", out var embedded)
            && !string.IsNullOrEmpty(embedded))
            lines = embedded.Split('\n');
        else if (dictPath != null && File.Exists(dictPath))
            lines = File.ReadAllLines(dictPath);
        else
            throw new InvalidOperationException("recognition model has no embedded character list and no dictionary was provided");

        var list = new List<string> { "" }; // index 0 = CTC blank
        foreach (var l in lines) list.Add(l.TrimEnd('\r'));
        if (list.Count > 1 && list[^1] == "") list.RemoveAt(list.Count - 1);
        list.Add(" "); // PP-OCR appends a space class at the end
        return list.ToArray();
    }

    public static async Task<RapidOcrEngine?> TryCreateAsync(CancellationToken ct,
        ILogger? log = null, int threads = 2)
    {
        try
        {
            string dir = RapidOcrModels.Dir;
            string det = await OcrModelDownloader.EnsureAsync(RapidOcrModels.Det, dir, ct, log).ConfigureAwait(false);
            string rec = await OcrModelDownloader.EnsureAsync(RapidOcrModels.Rec, dir, ct, log).ConfigureAwait(false);
            return new RapidOcrEngine(det, rec, dictPath: null, threads);
        }
        catch (Exception ex)
        {
            (log ?? NullLogger.Instance).LogWarning(ex, "RapidOCR unavailable");
            return null;
        }
    }

    public Task<IReadOnlyList<OcrLine>> RecognizeAsync(ReadOnlyMemory<byte> bgra, int width, int height,
        CancellationToken ct)
        => Task.Run<IReadOnlyList<OcrLine>>(() => Recognize(bgra.Span, width, height, ct), ct);

    private IReadOnlyList<OcrLine> Recognize(ReadOnlySpan<byte> bgra, int w, int h, CancellationToken ct)
    {
        if (w < 8 || h < 8) return Array.Empty<OcrLine>();
        lock (_lock)
        {
            var boxes = Detect(bgra, w, h);
            var lines = new List<OcrLine>(boxes.Count);
            foreach (var b in boxes)
            {
                ct.ThrowIfCancellationRequested();
                var (text, conf) = Recognize(bgra, w, h, b);
                if (text.Length == 0) continue;
                lines.Add(new OcrLine(text, conf, b.X, b.Y, b.W, b.H));
            }
            // det returns one box per contour; a wide value splits into
            // fragments on the same baseline. Re-join them before anything reads
            // the lines.
            return OcrLayout.MergeSameBaseline(lines);
        }
    }

    private readonly record struct Box(int X, int Y, int W, int H);

    private List<Box> Detect(ReadOnlySpan<byte> bgra, int w, int h)
    {
        // Resize so the longest edge ≤ MaxSide, both dims multiples of 32.
        double scale = Math.Min(1.0, (double)MaxSide / Math.Max(w, h));
        if (Math.Min(w, h) * scale < 32) scale = 32.0 / Math.Min(w, h);
        int dw = Math.Max(32, (int)Math.Round(w * scale / 32.0) * 32);
        int dh = Math.Max(32, (int)Math.Round(h * scale / 32.0) * 32);

        var t = new DenseTensor<float>([1, 3, dh, dw]);
        var mean = new[] { 0.485f, 0.456f, 0.406f };
        var std = new[] { 0.229f, 0.224f, 0.225f };
        var buf = t.Buffer.Span;
        int plane = dh * dw;
        // nearest-neighbor resize + normalize (channel order kept as in the source)
        for (int y = 0; y < dh; y++)
        {
            int sy = Math.Min(h - 1, (int)(y * (double)h / dh));
            for (int x = 0; x < dw; x++)
            {
                int sx = Math.Min(w - 1, (int)(x * (double)w / dw));
                int s = (sy * w + sx) * 4;
                int d = y * dw + x;
                buf[d] = (bgra[s + 0] / 255f - mean[0]) / std[0];
                buf[plane + d] = (bgra[s + 1] / 255f - mean[1]) / std[1];
                buf[2 * plane + d] = (bgra[s + 2] / 255f - mean[2]) / std[2];
            }
        }

        using var output = _det.Run([NamedOnnxValue.CreateFromTensor(_detIn, t)]);
        var prob = output.First().AsTensor<float>().ToArray(); // 1x1xdhxdw, 0..1

        var mask = new bool[plane];
        for (int i = 0; i < plane; i++) mask[i] = prob[i] > DetThresh;

        // 4-connected components → bounding boxes, scored by mean prob.
        var visited = new bool[plane];
        var boxes = new List<Box>();
        var stack = new Stack<int>();
        double sx_ = (double)w / dw, sy_ = (double)h / dh;
        for (int start = 0; start < plane; start++)
        {
            if (!mask[start] || visited[start]) continue;
            int minX = int.MaxValue, minY = int.MaxValue, maxX = 0, maxY = 0, count = 0;
            double sum = 0;
            stack.Push(start); visited[start] = true;
            while (stack.Count > 0)
            {
                int i = stack.Pop();
                int px = i % dw, py = i / dw;
                count++; sum += prob[i];
                if (px < minX) minX = px;
                if (px > maxX) maxX = px;
                if (py < minY) minY = py;
                if (py > maxY) maxY = py;
                // neighbors
                if (px > 0 && mask[i - 1] && !visited[i - 1]) { visited[i - 1] = true; stack.Push(i - 1); }
                if (px < dw - 1 && mask[i + 1] && !visited[i + 1]) { visited[i + 1] = true; stack.Push(i + 1); }
                if (py > 0 && mask[i - dw] && !visited[i - dw]) { visited[i - dw] = true; stack.Push(i - dw); }
                if (py < dh - 1 && mask[i + dw] && !visited[i + dw]) { visited[i + dw] = true; stack.Push(i + dw); }
            }
            if (count < 12 || sum / count < BoxThresh) continue;
            int bw = maxX - minX + 1, bh = maxY - minY + 1;
            if (bw < 3 || bh < 3) continue;
            // Unclip: dilate the component's bbox (DBNet-style) so whole glyphs
            // fit the crop.
            double d = (double)bw * bh * UnclipRatio / (2.0 * (bw + bh));
            double ux = minX - d, uy = minY - d, vx = maxX + 1 + d, vy = maxY + 1 + d;
            // back to original pixel coords
            int x0 = (int)Math.Max(0, Math.Floor(ux * sx_));
            int y0 = (int)Math.Max(0, Math.Floor(uy * sy_));
            int x1 = (int)Math.Min(w, Math.Ceiling(vx * sx_));
            int y1 = (int)Math.Min(h, Math.Ceiling(vy * sy_));
            if (x1 - x0 < 4 || y1 - y0 < 4) continue;
            boxes.Add(new Box(x0, y0, x1 - x0, y1 - y0));
        }

        return boxes;
    }

    private (string Text, float Conf) Recognize(ReadOnlySpan<byte> bgra, int w, int h, Box b)
    {
        const int th = 48;
        int tw = Math.Clamp((int)Math.Ceiling(th * (b.W / (double)b.H)), 16, 1600);
        var t = new DenseTensor<float>([1, 3, th, tw]);
        var buf = t.Buffer.Span;
        int plane = th * tw;
        // Resize the crop to th x tw (nearest neighbor), normalize with mean/std 0.5.
        for (int y = 0; y < th; y++)
        {
            int sy = Math.Min(h - 1, b.Y + (int)(y * b.H / (double)th));
            for (int x = 0; x < tw; x++)
            {
                int d = y * tw + x;
                int sx = Math.Min(w - 1, b.X + (int)(x * (double)b.W / tw));
                int s = (sy * w + sx) * 4;
                buf[d] = (bgra[s + 0] / 255f - 0.5f) / 0.5f;
                buf[plane + d] = (bgra[s + 1] / 255f - 0.5f) / 0.5f;
                buf[2 * plane + d] = (bgra[s + 2] / 255f - 0.5f) / 0.5f;
            }
        }

        using var output = _rec.Run([NamedOnnxValue.CreateFromTensor(_recIn, t)]);
        var o = output.First().AsTensor<float>();
        var dims = o.Dimensions; // 1 x T x C
        int T = dims[1], C = dims[2];
        var probs = o.ToArray();

        var sb = new System.Text.StringBuilder();
        double confSum = 0; int confN = 0;
        int last = 0;
        for (int t2 = 0; t2 < T; t2++)
        {
            int best = 0; float bestV = float.MinValue;
            int baseIdx = t2 * C;
            for (int c = 0; c < C; c++)
            {
                float v = probs[baseIdx + c];
                if (v > bestV) { bestV = v; best = c; }
            }
            if (best != 0 && best != last && best < _chars.Length)
            {
                sb.Append(_chars[best]);
                confSum += bestV; confN++;
            }
            last = best;
        }
        return (sb.ToString().Trim(), confN == 0 ? 0 : (float)(confSum / confN));
    }

    public void Dispose()
    {
        _det.Dispose();
        _rec.Dispose();
    }
}
