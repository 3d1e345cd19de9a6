using Evralix.Capture.Grab;
using SkiaSharp;
using Xunit;

namespace Evralix.Tests.Capture;

public class GrabTests
{
    [Fact]
    public void FrameStats_hash_ignores_alpha_and_black_is_told_from_text()
    {
        var px = OcrTests.Render(OcrTests.Chat, out var w, out var h);
        var hash = FrameStats.Hash(px, w, h);
        var alpha = (byte[])px.Clone();
        for (var i = 3; i < alpha.Length; i += 4) alpha[i] = 7;
        Assert.Equal(hash, FrameStats.Hash(alpha, w, h));
        var moved = (byte[])px.Clone();
        moved[moved.Length - 4] ^= 0x40;
        Assert.NotEqual(hash, FrameStats.Hash(moved, w, h));

        Assert.False(new GrabbedRegion(px, w, h, default).IsBlack());
        var black = new byte[w * h * 4];
        for (var i = 3; i < black.Length; i += 4) black[i] = 255;
        Assert.True(new GrabbedRegion(black, w, h, default).IsBlack());
    }

    [Fact]
    public void JpegEncoder_scales_and_steps_quality_down_to_fit()
    {
        var px = OcrTests.Render(OcrTests.Chat, out var w, out var h);
        var jpeg = JpegEncoder.Encode(px, w, h, 260, 80, out var ow, out var oh);
        Assert.Equal((260, (int)Math.Round(h * 260.0 / w)), (ow, oh));
        using (var back = SKBitmap.Decode(jpeg))
            Assert.Equal((ow, oh), (back.Width, back.Height));

        JpegEncoder.EncodeCapped(px, w, h, 4096, 95, 1, out _, out _, out var q);
        Assert.Equal(45, q);
        var fit = JpegEncoder.EncodeCapped(px, w, h, 4096, 95, jpeg.Length * 3, out _, out _, out var q2);
        Assert.True(fit.Length <= jpeg.Length * 3 && q2 >= 45);
    }

    [Fact]
    public void Gpu_grabbers_without_the_facility_return_null()
    {
        Assert.Null(DxgiGrabber.TryCreate(0, out var dxgiError));
        Assert.StartsWith("enumeration failed", dxgiError);

        Assert.Null(WgcGrabber.TryCreate(1, allowVisibleBorder: false, out var off));
        Assert.Equal(WgcGrabber.DisabledReason, off);
        Assert.Null(WgcGrabber.TryCreateForMonitor(1, new System.Drawing.Rectangle(0, 0, 800, 600), true, out var wgcError));
        Assert.Equal("WGC not supported", wgcError);
    }
}
