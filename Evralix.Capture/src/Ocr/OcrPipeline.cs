/*
 * Routes a BGRA region to recognition: engines implementing IProfileAwareOcr receive the raw
 * buffer and options as they are, while any other engine gets the image prepared by
 * ImagePreprocessor.Process and its line boxes divided back by the scale Process used. PixelSnap
 * is a separate helper: DetectScale decides whether a region is an integer nearest-neighbour
 * enlargement and finds its block phase, and those results are what Downscale needs to sample one
 * pixel per block.
 */
using Evralix.Capture.Profiles;
using Evralix.Core;

namespace Evralix.Capture.Ocr;

/// <summary>
/// Picks the profile-aware recognition path for engines that implement it;
/// plain preprocess + recognize otherwise.
/// </summary>
public static class OcrPipeline
{
    public static async Task<IReadOnlyList<OcrLine>> RunAsync(
        IOcrEngine engine, byte[] bgra, int w, int h, OcrOptions opts,
        CancellationToken ct)
    {
        return engine is IProfileAwareOcr aware
            ? await aware.RecognizeAsync(bgra, w, h, opts, ct).ConfigureAwait(false)
            : await RunPlainAsync(engine, bgra, w, h, opts, ct).ConfigureAwait(false);
    }

    public static async Task<IReadOnlyList<OcrLine>> RunPlainAsync(
        IOcrEngine engine, byte[] bgra, int w, int h, OcrOptions opts,
        CancellationToken ct)
    {
        // Process may lower the requested scale to respect its 4096 px and 9 megapixel limits, so
        // the returned scale, not opts.Scale, must drive Unscale.
        var (img, scale) = ImagePreprocessor.Process(bgra, w, h, opts);
        return Unscale(await engine.RecognizeAsync(img.Pixels, img.Width, img.Height, ct)
            .ConfigureAwait(false), scale);
    }

    /// <summary>Map line coordinates from the scaled image back to client space.</summary>
    public static IReadOnlyList<OcrLine> Unscale(IReadOnlyList<OcrLine> lines, double scale)
    {
        // Within 0.1% of 1 the input list itself is returned.
        if (Math.Abs(scale - 1.0) < 1e-3) return lines;
        var list = new List<OcrLine>(lines.Count);
        // With scale 2, X=101 gives 50.5, which Math.Round takes to 50; widths and heights never
        // drop below 1.
        foreach (var l in lines)
            list.Add(new OcrLine(l.Text, l.Confidence,
                (int)Math.Round(l.X / scale), (int)Math.Round(l.Y / scale),
                Math.Max(1, (int)Math.Round(l.W / scale)),
                Math.Max(1, (int)Math.Round(l.H / scale))));
        return list;
    }
}

/// <summary>
/// Detects integer nearest-neighbour upscaling (pixel art) in a region from the
/// run lengths and phases of bright pixels along both axes, and samples such a
/// region back down to its native resolution. Downscale returns (buf, W, H).
/// </summary>
public static class PixelSnap
{
    public static int DetectScale(byte[] bgra, int stride, System.Drawing.Rectangle r, out int phaseX, out int phaseY)
    {
        phaseY = phaseX = 0;
        // Regions under 24×12 are reported as unscaled.
        if (r.Width < 24 || r.Height < 12) return 1;
        var lum = new byte[r.Width * r.Height];
        var hist = new int[256];
        for (int y = 0; y < r.Height; y++)
            for (int x = 0; x < r.Width; x++)
            {
                int i = ((r.Y + y) * stride + r.X + x) * 4;
                // Same fixed-point luma weights as ImagePreprocessor.Luma.
                var l = (byte)((bgra[i + 2] * 77 + bgra[i + 1] * 151 + bgra[i] * 28) >> 8);
                lum[y * r.Width + x] = l; hist[l]++;
            }
        int total = lum.Length, c = 0, loLum = 0, hiLum = 255;
        // loLum and hiLum sit at the 3rd and 97th percentiles; if they are under 60 apart there is
        // too little contrast to find runs.
        for (int i = 0; i < 256; i++) { c += hist[i]; if (c >= total * 0.03) { loLum = i; break; } }
        c = 0; for (int i = 255; i >= 0; i--) { c += hist[i]; if (c >= total * 0.03) { hiLum = i; break; } }
        if (hiLum - loLum < 60) return 1;
        int t = (loLum + hiLum) / 2;
        var hr = new List<(int start, int len)>();
        for (int y = 0; y < r.Height; y++)
        {
            int run = 0, rs = 0;
            // The loop reaches x == Width so a run touching the right edge is closed.
            for (int x = 0; x <= r.Width; x++)
            {
                bool b = x < r.Width && lum[y * r.Width + x] > t;
                if (b) { if (run == 0) rs = x; run++; }
                else if (run > 0) { hr.Add((rs, run)); run = 0; }
            }
        }
        var vr = new List<(int start, int len)>();
        for (int x = 0; x < r.Width; x++)
        {
            int run = 0, rs = 0;
            for (int y = 0; y <= r.Height; y++)
            {
                bool b = y < r.Height && lum[y * r.Width + x] > t;
                if (b) { if (run == 0) rs = y; run++; }
                else if (run > 0) { vr.Add((rs, run)); run = 0; }
            }
        }
        // Fewer than 20 runs on either axis is too little evidence.
        if (hr.Count < 20 || vr.Count < 20) return 1;
        // Larger factors go first, because lengths that are multiples of 4 are also multiples of
        // 2.
        for (int k = 6; k >= 2; k--)
        {
            double fh = (double)hr.Count(t => t.len % k == 0) / hr.Count;
            double fv = (double)vr.Count(t => t.len % k == 0) / vr.Count;
            // At least 93% of run lengths on both axes must be multiples of k.
            if (fh < 0.93 || fv < 0.93) continue;
            int px = Mode(hr.Select(t => t.start % k), k);
            int py = Mode(vr.Select(t => t.start % k), k);
            double ah = (double)hr.Count(t => t.start % k == px) / hr.Count;
            double av = (double)vr.Count(t => t.start % k == py) / vr.Count;
            // At least 90% of runs must also start on the same phase modulo k.
            if (ah < 0.9 || av < 0.9) continue;
            phaseX = px; phaseY = py;
            return k;
        }
        return 1;
    }
    /// <summary>
    /// Returns the most frequent residue; ties go to the smaller one.
    /// </summary>
    private static int Mode(IEnumerable<int> v, int k)
    {
        var h = new int[k];
        foreach (int a in v) h[a]++;
        int best = 0;
        for (int i = 1; i < k; i++) if (h[i] > h[best]) best = i;
        return best;
    }
    public static (byte[] bgra, int w, int h) Downscale(byte[] bgra, int stride, System.Drawing.Rectangle r, int k, int phaseX, int phaseY)
    {
        // Only whole blocks after the phase count; width 100, phase 1, k=3 gives 33 columns.
        int nw = Math.Max(1, (r.Width - phaseX) / k), nh = Math.Max(1, (r.Height - phaseY) / k);
        var dst = new byte[nw * nh * 4];
        for (int y = 0; y < nh; y++)
            for (int x = 0; x < nw; x++)
            {
                // Each output pixel samples the centre of its block, offset k/2 (1 for k=3).
                int sx = r.X + phaseX + x * k + k / 2, sy = r.Y + phaseY + y * k + k / 2;
                int s = (sy * stride + sx) * 4, d = (y * nw + x) * 4;
                dst[d] = bgra[s]; dst[d + 1] = bgra[s + 1]; dst[d + 2] = bgra[s + 2]; dst[d + 3] = 255;
            }
        return (dst, nw, nh);
    }
}
