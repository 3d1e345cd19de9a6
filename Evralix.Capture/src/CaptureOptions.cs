using Evralix.Capture.Ocr;

namespace Evralix.Capture;

/// <summary>Capture service options: the OCR engine choice and its models.</summary>
public sealed class CaptureOptions
{
    public PpOcrOptionsConfig PpOcr { get; set; } = new();
    /// <summary>Engine used where a profile says "auto".</summary>
    public string? ForceOcrEngine { get; set; }
    /// <summary>The pre-policy auto engine (WinRT, escalating to Rapid).</summary>
    public bool LegacyAutoPolicy { get; set; }
    public bool EnableRapidOcr { get; set; }
    public int RapidThreads { get; set; } = 2;
}
