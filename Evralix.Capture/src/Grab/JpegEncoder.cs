/*
 * Encodes a BGRA frame as JPEG with SkiaSharp, downscaling it to a width limit and, when a byte
 * cap is given, lowering quality in steps until the output fits. The caller's array is pinned and
 * wrapped as a bitmap for the duration of the encode. Encode is EncodeCapped with no cap.
 */
using System.Runtime.InteropServices;
using SkiaSharp;

namespace Evralix.Capture.Grab;

/// <summary>BGRA capture → scaled → JPEG bytes, encoded with SkiaSharp.</summary>
public static class JpegEncoder
{
    /// <summary>Scale (if requested) and JPEG-encode one BGRA capture.</summary>
    public static byte[] Encode(byte[] bgra, int width, int height, int maxWidth, int quality,
        out int outW, out int outH)
        => EncodeCapped(bgra, width, height, maxWidth, quality, 0, out outW, out outH, out _);

    /// <summary>Encode; when maxBytes is positive, step the quality down by 10 (not below
    /// 45) until the JPEG fits.</summary>
    public static byte[] EncodeCapped(byte[] bgra, int width, int height, int maxWidth, int quality,
        int maxBytes, out int outW, out int outH, out int usedQuality)
    {
        // The width limit is held to 64..4096 and quality to 5..95; scale never exceeds 1, so
        // small images are not enlarged. E.g. 1920x1080 with maxWidth 1280 gives scale 0.667 and
        // 1280x720.
        maxWidth = Math.Clamp(maxWidth, 64, 4096);
        quality = Math.Clamp(quality, 5, 95);
        double scale = Math.Min(1.0, (double)maxWidth / width);
        outW = Math.Max(1, (int)Math.Round(width * scale));
        outH = Math.Max(1, (int)Math.Round(height * scale));

        var info = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Opaque);
        // Pinned so the native bitmap can read the array in place; freed in the finally after
        // encoding.
        var h = GCHandle.Alloc(bgra, GCHandleType.Pinned);
        try
        {
            using var src = new SKBitmap();
            src.InstallPixels(info, h.AddrOfPinnedObject(), width * 4);
            SKBitmap toEncode = src;
            SKBitmap? scaled = null;
            if (outW != width || outH != height)
            {
                scaled = new SKBitmap(new SKImageInfo(outW, outH, SKColorType.Bgra8888, SKAlphaType.Opaque));
                src.ScalePixels(scaled, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
                toEncode = scaled;
            }
            using (scaled)
            using (var image = SKImage.FromBitmap(toEncode))
            {
                // E.g. quality 80 that stays too large tries 70, 60, 50, then 45, and returns the
                // 45 output whatever its size.
                var q = quality;
                while (true)
                {
                    using var data = image.Encode(SKEncodedImageFormat.Jpeg, q);
                    if (maxBytes <= 0 || data.Size <= maxBytes || q <= 45)
                    {
                        usedQuality = q;
                        return data.ToArray();
                    }
                    q = Math.Max(45, q - 10);
                }
            }
        }
        finally { h.Free(); }
    }
}
