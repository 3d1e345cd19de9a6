using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Graphics.Imaging;
using Evralix.Core;

namespace Evralix.Capture.Ocr;

/// <summary>Windows.Media.Ocr in the user's profile languages. It reports no confidence, so each
/// line gets its text's plausibility.</summary>
public sealed class WinRtOcrEngine : IOcrEngine
{
    private readonly Windows.Media.Ocr.OcrEngine? _engine;

    public WinRtOcrEngine()
    {
        try
        {
            _engine = Windows.Media.Ocr.OcrEngine.TryCreateFromUserProfileLanguages();
            if (_engine is null) InitError = "no OCR language installed for the user's profile languages";
        }
        catch (Exception ex) { InitError = ex.Message; }
    }

    public string Name => "winrt";
    public bool IsAvailable => _engine is not null;
    public string LanguageTag => _engine?.RecognizerLanguage.LanguageTag ?? "";
    public string? InitError { get; }

    public async Task<IReadOnlyList<OcrLine>> RecognizeAsync(ReadOnlyMemory<byte> bgra, int width, int height, CancellationToken ct)
    {
        if (_engine is null) return Array.Empty<OcrLine>();
        using var bmp = SoftwareBitmap.CreateCopyFromBuffer(bgra.ToArray().AsBuffer(), BitmapPixelFormat.Bgra8, width, height);
        var result = await _engine.RecognizeAsync(bmp).AsTask(ct).ConfigureAwait(false);
        var lines = new List<OcrLine>(result.Lines.Count);
        foreach (var l in result.Lines)
        {
            if (l.Words.Count == 0) continue;
            double x0 = l.Words.Min(w => w.BoundingRect.X), y0 = l.Words.Min(w => w.BoundingRect.Y);
            double x1 = l.Words.Max(w => w.BoundingRect.X + w.BoundingRect.Width), y1 = l.Words.Max(w => w.BoundingRect.Y + w.BoundingRect.Height);
            lines.Add(new OcrLine(l.Text, OcrQuality.Plausibility(l.Text), (int)x0, (int)y0, (int)Math.Ceiling(x1 - x0), (int)Math.Ceiling(y1 - y0)));
        }
        return lines;
    }
}
