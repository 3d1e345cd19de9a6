using Evralix.Core;

namespace Evralix.Capture.Ocr;

/// <summary>A single model file with its integrity hash.</summary>
public sealed record OcrModelFile(string FileName, string Url, string Sha256, long Size);

/// <summary>
/// The hash-pinned PP-OCRv4 models (detector and recogniser, generic
/// Chinese/English model, RapidOCR redistribution). URLs point at the
/// upstream Hugging Face files.
/// </summary>
public static class RapidOcrModels
{
    /// <summary>Model directory under the EvralixPaths models dir.</summary>
    public static string Dir => Path.Combine(EvralixPaths.ModelsDir, "rapidocr-ppocrv4");

    /// <summary>The PP-OCRv4 text detector.</summary>
    public static readonly OcrModelFile Det = new(
        "ch_PP-OCRv4_det_infer.onnx",
        "https://huggingface.co/SWHL/RapidOCR/resolve/main/PP-OCRv4/ch_PP-OCRv4_det_infer.onnx",
        "d2a7720d45a54257208b1e13e36a8479894cb74155a5efe29462512d42f49da9", 4_745_517);

    /// <summary>The PP-OCRv4 text recogniser.</summary>
    public static readonly OcrModelFile Rec = new(
        "ch_PP-OCRv4_rec_infer.onnx",
        "https://huggingface.co/SWHL/RapidOCR/resolve/main/PP-OCRv4/ch_PP-OCRv4_rec_infer.onnx",
        "48fc40f24f6d2a207a2b1091d3437eb3cc3eb6b676dc3ef9c37384005483683b", 10_857_958);
}
