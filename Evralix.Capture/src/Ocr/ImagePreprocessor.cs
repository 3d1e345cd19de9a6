using System.Runtime.InteropServices;

using Evralix.Capture.Profiles;

namespace Evralix.Capture.Ocr;

/// <summary>
/// OCR preprocessing pipeline. Scale → optional local normalization →
/// contrast → Otsu global binarization. Invert is applied after
/// thresholding.
/// </summary>
public static class ImagePreprocessor
{
    /// <summary>
    /// Local normalization gain applied to the colour distance from the
    /// local background.
    /// </summary>
    public static double NormGain = 1.5;

    /// <summary>
    /// Resample strategy.
    /// Nearest: nearest neighbour, no smoothing.
    /// Linear: bilinear.
    /// Cubic (default): Mitchell cubic.
    /// Area is forced for down-scaling.
    /// </summary>
    public enum ResampleKind { Nearest, Linear, Cubic, Area }

    public static (BgraImage image, double scale) Process(
        byte[] bgra, int w, int h, OcrOptions opts)
    {
        // Clamp output dims to 4096 px per side.
        double effectiveScale = opts.Scale;
        if (w * effectiveScale > 4096 || h * effectiveScale > 4096)
            effectiveScale = Math.Min(4096.0 / w, 4096.0 / h);
        // Also bound the total pixel count to about 9 megapixels.
        const double maxPixels = 9_000_000.0;
        if ((double)w * h * effectiveScale * effectiveScale > maxPixels)
            effectiveScale = Math.Max(0.5, Math.Sqrt(maxPixels / ((double)w * h)));
        byte[] src = bgra;
        int cw = w, ch = h;
        if (Math.Abs(effectiveScale - 1.0) > 0.01)
        {
            cw = Math.Max(8, (int)Math.Round(w * effectiveScale));
            ch = Math.Max(8, (int)Math.Round(h * effectiveScale));
            var kind = effectiveScale < 1
                ? ResampleKind.Area
                : opts.Resample?.ToLowerInvariant() switch
                {
                    "nearest" => ResampleKind.Nearest,
                    "linear"  => ResampleKind.Linear,
                    _          => ResampleKind.Cubic,
                };
            src = Resize(bgra, w, h, cw, ch, kind);
        }
        else
        {
            src = (byte[])bgra.Clone();
        }

        if (opts.Normalize)
            src = LocalNormalize(src, cw, ch,
                radius: Math.Max(8, (int)Math.Round(10 * effectiveScale)),
                gain: NormGain);

        // Contrast before Otsu: stretching the local signal helps Otsu pick
        // the global threshold when the source has low edge contrast.
        if (opts.Contrast is > 1.01 or < 0.99)
            Contrast(src, opts.Contrast);

        if (opts.Binarize)
            Binarize(src, cw, ch, invert: opts.Invert);
        else if (opts.Invert)
            Invert(src);

        return (new BgraImage(src, cw, ch), effectiveScale);
    }

    public static byte[] Resize(byte[] bgra, int w, int h, int nw, int nh,
        ResampleKind kind)
    {
        // Copy the BGRA buffer into an SKBitmap, scale it with the chosen
        // sampling options and copy the result out.
        var info = new SkiaSharp.SKImageInfo(w, h,
            SkiaSharp.SKColorType.Bgra8888, SkiaSharp.SKAlphaType.Premul);
        using var src = new SkiaSharp.SKBitmap(info);

        Marshal.Copy(bgra, 0, src.GetPixels(),
            Math.Min(bgra.Length, w * h * 4));

        var dstInfo = new SkiaSharp.SKImageInfo(nw, nh,
            SkiaSharp.SKColorType.Bgra8888, SkiaSharp.SKAlphaType.Premul);
        using var dst = new SkiaSharp.SKBitmap(dstInfo);

        var opts = kind switch
        {
            ResampleKind.Nearest => new SkiaSharp.SKSamplingOptions(
                SkiaSharp.SKFilterMode.Nearest,
                SkiaSharp.SKMipmapMode.None),
            ResampleKind.Linear  => new SkiaSharp.SKSamplingOptions(
                SkiaSharp.SKFilterMode.Linear,
                SkiaSharp.SKMipmapMode.None),
            ResampleKind.Cubic   => new SkiaSharp.SKSamplingOptions(
                SkiaSharp.SKCubicResampler.Mitchell),
            _                     => new SkiaSharp.SKSamplingOptions(
                SkiaSharp.SKFilterMode.Linear,
                SkiaSharp.SKMipmapMode.Linear)
        };
        src.ScalePixels(dst, opts);
        byte[] result = new byte[nw * nh * 4];
        Marshal.Copy(dst.GetPixels(), result, 0, result.Length);
        return result;
    }

    /// <summary>
    /// Two-pass local background removal. Per pixel, the colour distance from
    /// a weighted box mean of its neighbourhood is mapped to a grey level:
    /// dark where the pixel stands out, white where it matches the background.
    /// The second pass down-weights pixels that stood out in the first.
    /// </summary>
    public static byte[] LocalNormalize(byte[] bgra, int w, int h,
        int radius = 14, double gain = 5.0)
    {
        int n = w * h;
        var distance = new float[n];
        var sB = new float[n];
        var sG = new float[n];
        var sR = new float[n];
        // weights start at 1: every pixel counts as a background sample
        var weights = new float[n];
        for (int i = 0; i < n; i++) weights[i] = 1f;

        for (int pass = 0; pass < 2; pass++)
        {
            BoxMeans(bgra, weights, w, h, radius, sB, sG, sR);
            for (int t = 0; t < n; t++)
            {
                float db = bgra[t * 4] - sB[t], dg = bgra[t * 4 + 1] - sG[t], dr = bgra[t * 4 + 2] - sR[t];
                float d = (float)Math.Sqrt(db * db + dg * dg + dr * dr);
                distance[t] = d;
                weights[t] = d > 28f ? 0.02f : 1f; // hard pixels → diluted background sample
            }
        }

        byte[] outBuf = new byte[bgra.Length];
        for (int t = 0; t < n; t++)
        { 
            byte v = (byte)Math.Clamp(255 - (int)(Math.Max(0f, distance[t] - 6f) * gain), 0, 255);
            outBuf[t * 4] = outBuf[t * 4 + 1] = outBuf[t * 4 + 2] = v;
            outBuf[t * 4 + 3] = 255;
        }
        return outBuf;
    }

    /// <summary>Box-mean via 2D running sums (offset by one row/col so window logic is trivial).
    /// Weighted so the caller can drop outliers from later passes.</summary>
    private static void BoxMeans(byte[] px, float[] wt, int w, int h, int r,
        float[] outB, float[] outG, float[] outR)
    {
        int sw1 = w + 1;
        var sum = new double[sw1 * (h + 1)];
        var sumB = new double[sum.Length];
        var sumG = new double[sum.Length];
        var sumR = new double[sum.Length];
        for (int y = 0; y < h; y++)
        {
            double rowSum = 0, rB = 0, rG = 0, rR = 0;
            for (int x = 0; x < w; x++)
            {
                int idx = y * w + x;
                double cw = wt[idx];
                rowSum += cw; rB += cw * px[idx * 4]; rG += cw * px[idx * 4 + 1]; rR += cw * px[idx * 4 + 2];
                int p = (y + 1) * sw1 + x + 1, q = y * sw1 + x + 1;
                sum[p] = sum[q] + rowSum;
                sumB[p] = sumB[q] + rB; sumG[p] = sumG[q] + rG; sumR[p] = sumR[q] + rR;
            }
        }
        for (int y = 0; y < h; y++)
        {
            int y0 = Math.Max(0, y - r), y1 = Math.Min(h, y + r + 1);
            for (int x = 0; x < w; x++)
            {
                int x0 = Math.Max(0, x - r), x1 = Math.Min(w, x + r + 1);
                int a = y0 * sw1 + x0, b = y0 * sw1 + x1, c = y1 * sw1 + x0, d = y1 * sw1 + x1;
                double ar = sum[d] - sum[b] - sum[c] + sum[a];
                int i = y * w + x;
                if (ar < 1e-6) { outB[i] = px[i * 4]; outG[i] = px[i * 4 + 1]; outR[i] = px[i * 4 + 2]; continue; }
                outB[i] = (float)((sumB[d] - sumB[b] - sumB[c] + sumB[a]) / ar);
                outG[i] = (float)((sumG[d] - sumG[b] - sumG[c] + sumG[a]) / ar);
                outR[i] = (float)((sumR[d] - sumR[b] - sumR[c] + sumR[a]) / ar);
            }
        }
    }

    public static void Invert(byte[] px)
    {
        for (int i = 0; i < px.Length; i += 4)
        {
            px[i] = (byte)(255 - px[i]);
            px[i + 1] = (byte)(255 - px[i + 1]);
            px[i + 2] = (byte)(255 - px[i + 2]);
        }
    }

    public static void Contrast(byte[] px, double k)
    {
        var lut = new byte[256];
        for (int i = 0; i < 256; i++)
            lut[i] = (byte)Math.Clamp((int)Math.Round((i - 128) * k + 128), 0, 255);
        for (int i = 0; i < px.Length; i += 4)
        {
            px[i] = lut[px[i]]; px[i + 1] = lut[px[i + 1]]; px[i + 2] = lut[px[i + 2]];
        }
    }

    public static void Binarize(byte[] px, int w, int h, bool invert)
    {
        // Otsu
        var hist = new int[256];
        int n = w * h;
        for (int i = 0; i < px.Length; i += 4) hist[Luma(px[i], px[i + 1], px[i + 2])]++;
        long sum = 0;
        for (int i = 0; i < 256; i++) sum += (long)i * hist[i];
        long sumB = 0; int wB = 0; double best = -1; int thr = 127;
        for (int t = 0; t < 256; t++)
        {
            wB += hist[t];
            if (wB == 0) continue;
            int wF = n - wB;
            if (wF == 0) break;
            sumB += (long)t * hist[t];
            double mB = (double)sumB / wB, mF = (double)(sum - sumB) / wF;
            double v = (double)wB * wF * (mB - mF) * (mB - mF);
            if (v > best) { best = v; thr = t; }
        }
        // Decide whether the dark class is the majority (background); the
        // background ends up white.
        int darkCount = 0;
        for (int i = 0; i <= thr; i++) darkCount += hist[i];
        bool darkIsBackground = darkCount > n / 2;

        for (int i = 0; i < px.Length; i += 4)
        {
            int l = Luma(px[i], px[i + 1], px[i + 2]);
            bool isDark = l <= thr;
            bool white = darkIsBackground ? isDark : !isDark;
            if (invert) white = !white;
            byte v = white ? (byte)255 : (byte)0;
            px[i] = px[i + 1] = px[i + 2] = v;
            px[i + 3] = 255;
        }
    }

    public static int Luma(byte b, byte g, byte r)
        => (r * 77 + g * 151 + b * 28) >> 8;

    /// <summary>
    /// Crop a sub-region out of a BGRA frame.
    /// </summary>
    public static byte[] Crop(byte[] src, int sw, int sh, int x, int y, int w, int h)
    {
        x = Math.Clamp(x, 0, sw);
        y = Math.Clamp(y, 0, sh);
        w = Math.Clamp(w, 0, sw - x);
        h = Math.Clamp(h, 0, sh - y);
        var dst = new byte[w * h * 4];
        for (int r = 0; r < h; r++)
            Buffer.BlockCopy(src, ((y + r) * sw + x) * 4, dst, r * w * 4, w * 4);
        return dst;
    }
}
