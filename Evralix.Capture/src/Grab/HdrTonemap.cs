namespace Evralix.Capture.Grab;

/// <summary>
/// Tone-map scene-referred FP16 (linear, values > 1) desktop frames to SDR BGRA8.
/// Auto-exposure from a sampled luminance estimate (~90th percentile anchored to SDR
/// white), then a Reinhard-style knee and sRGB encode. Cheap at capture time; the
/// 4096-entry sRGB LUT keeps per-pixel cost to 3 table reads.
/// </summary>
public static class HdrTonemap
{
    // IEEE half at byte offset o as float (net48 has no System.Half).
    private static unsafe float H(ReadOnlySpan<byte> s, int o)
    {
        int h = s[o] | s[o + 1] << 8, e = h >> 10 & 31, m = h & 1023;
        if (e == 0) return ((h & 0x8000) != 0 ? -m : m) / 16777216f;
        int bits = (h & 0x8000) << 16 | (e == 31 ? 255 : e + 112) << 23 | m << 13;
        return *(float*)&bits;
    }

    // Floor/ceiling of the auto-exposure window (linear, FP16 scene-referred;
    // 1.0 = SDR white).
    public const double MinWhite = 1.0;
    public const double MaxWhite = 8.0;

    /// <summary>Floor/ceiling in nits for the display-referred path (10-bit PQ codes).</summary>
    public const double MinWhiteNits = 80.0;
    public const double MaxWhiteNits = 400.0;

    /// <summary>Estimate the scene's nominal-white level (max-channel linear value) from
    /// a strided sample of the frame: the 90th percentile, clamped to [1, 8].</summary>
    public static float EstimateWhite(ReadOnlySpan<byte> fp16, int width, int height, int rowPitchBytes)
    {
        var vals = new List<float>(2048);
        var strideX = Math.Max(1, width / 64);
        var strideY = Math.Max(1, height / 32);
        for (var y = 0; y < height; y += strideY)
            for (var x = 0; x < width; x += strideX)
            {
                var o = y * rowPitchBytes + x * 8;
                if (o + 8 > fp16.Length) continue;
                var r = H(fp16, o);
                var g = H(fp16, o + 2);
                var b = H(fp16, o + 4);
                var m = Math.Max(r, Math.Max(g, b));
                if (!float.IsNaN(m) && !float.IsInfinity(m)) vals.Add(m);
            }
        if (vals.Count == 0) return 1f;
        vals.Sort();
        // Very dark frames fall back to the 99.5th percentile.
        var p90 = vals[Math.Min(vals.Count - 1, (int)(vals.Count * 0.90))];
        var p995 = vals[Math.Min(vals.Count - 1, (int)(vals.Count * 0.995))];
        return (float)Math.Clamp(p90 > 0.15f ? p90 : p995, MinWhite, MaxWhite);
    }

    public static byte[] ToBgra8(ReadOnlySpan<byte> fp16, int width, int height, int rowPitchBytes,
        float white)
    {
        var dst = new byte[width * height * 4];
        var invWhite = 1f / Math.Max(0.01f, white);
        var lut = Lut;
        for (var y = 0; y < height; y++)
        {
            var src = y * rowPitchBytes;
            var d = y * width * 4;
            for (var x = 0; x < width; x++)
            {
                var r = H(fp16, src) * invWhite;
                var g = H(fp16, src + 2) * invWhite;
                var b = H(fp16, src + 4) * invWhite;
                // BGRA channel order for our pipeline.
                dst[d + 0] = lut[Idx(b)];
                dst[d + 1] = lut[Idx(g)];
                dst[d + 2] = lut[Idx(r)];
                dst[d + 3] = 255;
                src += 8;
                d += 4;
            }
        }
        return dst;
    }

    /// <summary>SMPTE EOTF: PQ-encoded [0,1] → absolute luminance in nits.
    /// Constants from SMPTE ST 2084.</summary>
    public static double PqToNits(double e)
    {
        const double m1 = 2610.0 / 16384.0, m2 = 2523.0 / 4096.0 * 128.0;
        const double c1 = 3424.0 / 4096.0, c2 = 2413.0 / 4096.0 * 32.0, c3 = 2392.0 / 4096.0 * 32.0;
        if (e <= 0.0) return 0.0;
        var p = Math.Pow(Math.Min(1.0, e), 1.0 / m2);
        var num = Math.Max(p - c1, 0.0);
        var den = c2 - c3 * p;
        return den <= 0.0 ? 10000.0 : 10000.0 * Math.Pow(num / den, 1.0 / m1);
    }

    /// <summary>Content peak estimate in NITS (10-bit PQ codes): the 90th percentile of
    /// per-pixel max-channel nits (stride-sampled), clamped to [MinWhiteNits, MaxWhiteNits].
    /// Falls back to 203 (SDR reference white).</summary>
    public static float EstimateWhiteNits(ReadOnlySpan<byte> r10g10b10a2, int width, int height, int rowPitchBytes)
    {
        var vals = new List<float>(2048);
        var strideX = Math.Max(1, width / 64);
        var strideY = Math.Max(1, height / 32);
        for (var y = 0; y < height; y += strideY)
            for (var x = 0; x < width; x += strideX)
            {
                var o = y * rowPitchBytes + x * 4;
                if (o + 4 > r10g10b10a2.Length) continue;
                var px = BitConverter.ToUInt32(r10g10b10a2.Slice(o, 4));
                double r = (px & 1023) / 1023.0, g = ((px >> 10) & 1023) / 1023.0, b = ((px >> 20) & 1023) / 1023.0;
                vals.Add((float)PqToNits(Math.Max(r, Math.Max(g, b))));
            }
        if (vals.Count == 0) return 203f;
        vals.Sort();
        var p90 = vals[Math.Min(vals.Count - 1, (int)(vals.Count * 0.90))];
        var p995 = vals[Math.Min(vals.Count - 1, (int)(vals.Count * 0.995))];
        return (float)Math.Clamp(p90 > 30 ? p90 : p995, MinWhiteNits, MaxWhiteNits);
    }

    /// <summary>10-bit PQ desktop → 8-bit SDR BGRA: PQ codes to nits, divided by
    /// whiteNits, Rec.2020 → Rec.709, then the sRGB LUT.</summary>
    public static byte[] Pq10ToBgra8(ReadOnlySpan<byte> r10g10b10a2, int width, int height, int rowPitchBytes,
        float whiteNits)
    {
        var dst = new byte[width * height * 4];
        var pq = PqLut;                      // 1024-entry code → nits
        var invWhite = 1.0 / Math.Max(1.0, whiteNits);
        var lut = Lut;
        for (var y = 0; y < height; y++)
        {
            var src = y * rowPitchBytes;
            var d = y * width * 4;
            for (var x = 0; x < width; x++)
            {
                var px = BitConverter.ToUInt32(r10g10b10a2.Slice(src, 4));
                // Rec.2020 → Rec.709 primaries.
                var R = pq[px & 0x3FF] * invWhite;
                var G = pq[(px >> 10) & 0x3FF] * invWhite;
                var B = pq[(px >> 20) & 0x3FF] * invWhite;
                var r709 =  1.6605 * R - 0.5876 * G - 0.0728 * B;
                var g709 = -0.1246 * R + 1.1329 * G - 0.0083 * B;
                var b709 = -0.0182 * R - 0.1006 * G + 1.1187 * B;
                dst[d + 0] = lut[Idx((float)b709)];
                dst[d + 1] = lut[Idx((float)g709)];
                dst[d + 2] = lut[Idx((float)r709)];
                dst[d + 3] = 255;
                src += 4; d += 4;
            }
        }
        return dst;
    }

    private static double[] BuildPq()
    {
        var t = new double[1024];
        for (var i = 0; i < t.Length; i++) t[i] = PqToNits(i / 1023.0);
        return t;
    }
    private static readonly double[] PqLut = BuildPq();

    /// <summary>10-bit non-linear RGB (R10G10B10A2) → 8-bit SDR, top 8 bits.</summary>
    public static byte[] Rgb10ToBgra8(ReadOnlySpan<byte> r10g10b10a2, int width, int height, int rowPitchBytes)
    {
        var dst = new byte[width * height * 4];
        for (var y = 0; y < height; y++)
        {
            var src = y * rowPitchBytes;
            var d = y * width * 4;
            for (var x = 0; x < width; x++)
            {
                var px = BitConverter.ToUInt32(r10g10b10a2.Slice(src, 4));
                dst[d + 0] = (byte)(((px >> 20) & 0x3FF) >> 2); // B
                dst[d + 1] = (byte)(((px >> 10) & 0x3FF) >> 2); // G
                dst[d + 2] = (byte)((px & 0x3FF) >> 2);         // R
                dst[d + 3] = 255;
                src += 4; d += 4;
            }
        }
        return dst;
    }

    private static int Idx(float v)
    {
        if (float.IsNaN(v) || v <= 0f) return 0;
        if (v >= 1f) return 4095;
        return (int)(v * 4095f + 0.5f);
    }

    /// <summary>sRGB OETF over a 4096-entry linear LUT (input normalized 0..1, clamped).</summary>
    private static byte[] BuildLut()
    {
        var t = new byte[4096];
        for (var i = 0; i < t.Length; i++)
        {
            var c = i / 4095.0;
            var s = c <= 0.0031308 ? 12.92 * c : 1.055 * Math.Pow(c, 1.0 / 2.4) - 0.055;
            t[i] = (byte)Math.Clamp((int)Math.Round(s * 255.0), 0, 255);
        }
        return t;
    }

    private static readonly byte[] Lut = BuildLut();
}
