using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Evralix.Capture;
using Evralix.Capture.Ocr;
using SkiaSharp;
using Xunit;

namespace Evralix.Tests.Capture;

public class OcrTests
{
    internal static readonly string[] Chat = { "Alice: hello there, ready?", "Bob: yes 123 go now" };

    /// <summary>Dark text on a light chat panel, one line every 40 px, as top-down BGRA.</summary>
    internal static byte[] Render(string[] lines, out int w, out int h)
    {
        w = 520; h = 30 + 40 * lines.Length;
        using var bmp = new SKBitmap(new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Premul));
        using var canvas = new SKCanvas(bmp);
        using var font = new SKFont(SKTypeface.Default, 16);
        using var paint = new SKPaint { Color = SKColors.Black, IsAntialias = true };
        canvas.Clear(new SKColor(245, 245, 240));
        for (var i = 0; i < lines.Length; i++)
            canvas.DrawText(lines[i], 12, 30 + 40 * i, font, paint);
        return bmp.Bytes;
    }

    // The PP-OCRv5 files laid out beside the build under models/ppocr; they are not the pinned ones.
    private static CaptureOptions Options(string policy) => new()
    {
        PpOcr = new PpOcrOptionsConfig { VerifyHashes = false, PolicyEngines = new[] { policy } },
    };

    [Fact]
    public async Task Auto_policy_reads_a_rendered_chat_exactly()
    {
        var px = Render(Chat, out var w, out var h);
        using var ocr = new AutoOcrEngine(Options("ppocr-v5-en-rec"));
        Assert.True(ocr.PolicyReady, ocr.PolicyUnavailableReason);

        var lines = await OcrPipeline.RunAsync(ocr, px, w, h, new OcrOptions(), CancellationToken.None);
        Assert.Equal(Chat, lines.Select(l => l.Text));
        Assert.True(lines[0].Y < lines[1].Y && lines[1].Y > 40);
        Assert.Equal(0, ocr.Safety.Triggers);

        // A profile naming the full set runs the detector first, then the recogniser.
        var det = await OcrPipeline.RunAsync(ocr, px, w, h, new OcrOptions { Engine = "ppocr-v5-en" }, CancellationToken.None);
        Assert.Equal(Chat, det.Select(l => l.Text));
    }

    [Fact]
    public void Models_that_fail_verification_are_refused()
    {
        var reg = new PpOcrRegistry(new PpOcrOptionsConfig());
        Assert.Null(reg.Get("ppocr-v5-en-rec"));
        Assert.StartsWith("model integrity check failed: ppocrv5-en-mobile-rec/inference.onnx: size", reg.LastError("ppocr-v5-en-rec"));

        var root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "evx-ocr-" + Guid.NewGuid())).FullName;
        var file = Path.Combine(root, "mystery", "inference.onnx");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllBytes(file, new byte[] { 1, 2, 3 });
        Assert.Equal("mystery/inference.onnx: not a known model file", PpOcrCatalog.Verify(root, file));
        Directory.Delete(root, true);
    }

    [Fact]
    public void RowSegmenter_finds_one_band_per_line()
    {
        var lines = new[] { "Alice: first line here", "Bob: second one", "Carol: the third line" };
        var px = Render(lines, out var w, out var h);
        var rows = RowSegmenter.Find(px, w, h);
        Assert.Equal(3, rows.Count);
        for (var i = 0; i < 3; i++)
        {
            var cy = rows[i].Y + rows[i].Height / 2;
            Assert.InRange(cy, 15 + 40 * i, 15 + 40 * i + 20);
        }
    }

    [Fact]
    public void Preprocessor_scales_and_binarises()
    {
        var px = Render(new[] { "Dana: ok" }, out var w, out var h);
        var (img, scale) = ImagePreprocessor.Process(px, w, h, new OcrOptions { Scale = 2, Binarize = true });
        Assert.Equal(2.0, scale);
        Assert.Equal((w * 2, h * 2), (img.Width, img.Height));
        var values = Enumerable.Range(0, img.Width * img.Height).Select(i => img.Pixels[i * 4]).ToList();
        Assert.All(values, v => Assert.True(v == 0 || v == 255));
        Assert.True(values.Count(v => v == 255) > values.Count * 0.8); // the light panel stays white, the text black
        Assert.Equal(255, img.Pixels[0]);

        var (inv, _) = ImagePreprocessor.Process(px, w, h, new OcrOptions { Scale = 1, Binarize = true, Invert = true });
        Assert.Equal(0, inv.Pixels[0]);
    }

    [Fact]
    public async Task Downloader_refuses_a_hash_mismatch()
    {
        var body = new byte[] { 10, 20, 30, 40 };
        var port = Cloud.CloudEnv.FreePort();
        using var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        _ = Task.Run(async () =>
        {
            while (http.IsListening)
            {
                var ctx = await http.GetContextAsync();
                await ctx.Response.OutputStream.WriteAsync(body, 0, body.Length);
                ctx.Response.Close();
            }
        });
        var dir = Path.Combine(Path.GetTempPath(), "evx-dl-" + Guid.NewGuid());
        var url = $"http://127.0.0.1:{port}/m.onnx";
        string Sha(byte[] b) { using var s = SHA256.Create(); return BitConverter.ToString(s.ComputeHash(b)).Replace("-", ""); }

        var bad = new OcrModelFile("m.onnx", url, Sha(new byte[] { 1 }), body.Length);
        await Assert.ThrowsAsync<InvalidDataException>(() => OcrModelDownloader.EnsureAsync(bad, dir, CancellationToken.None));
        Assert.Empty(Directory.GetFiles(dir));

        var good = new OcrModelFile("m.onnx", url, Sha(body), body.Length);
        var path = await OcrModelDownloader.EnsureAsync(good, dir, CancellationToken.None);
        Assert.Equal(body, File.ReadAllBytes(path));
        Directory.Delete(dir, true);
    }
}
