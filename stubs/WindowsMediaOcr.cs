// Stand-in for the WinRT members WinRtOcrEngine calls (Windows.Media.Ocr, Windows.Graphics.Imaging, buffers; no net48 package): a PC with no OCR language installed, where TryCreateFromUserProfileLanguages() returns null.
namespace Windows.Storage.Streams
{
    public interface IBuffer { }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        public static global::Windows.Storage.Streams.IBuffer AsBuffer(this byte[] source) => throw new PlatformNotSupportedException();
    }
}

namespace Windows.Globalization
{
    public sealed class Language
    {
        private Language() { }
        public string LanguageTag => "";
    }
}

namespace Windows.Graphics.Imaging
{
    public enum BitmapPixelFormat { Bgra8 = 87 }

    public sealed class SoftwareBitmap : IDisposable
    {
        private SoftwareBitmap() { }
        public static SoftwareBitmap CreateCopyFromBuffer(Windows.Storage.Streams.IBuffer source, BitmapPixelFormat format, int width, int height)
            => throw new PlatformNotSupportedException();
        public void Dispose() { }
    }
}

namespace Windows.Media.Ocr
{
    public sealed class OcrEngine
    {
        private OcrEngine() { }
        public static OcrEngine? TryCreateFromUserProfileLanguages() => null;
        public Windows.Globalization.Language RecognizerLanguage => throw new PlatformNotSupportedException();
        public Windows.Foundation.IAsyncOperation<OcrResult> RecognizeAsync(Windows.Graphics.Imaging.SoftwareBitmap bitmap) => throw new PlatformNotSupportedException();
    }

    public sealed class OcrResult
    {
        private OcrResult() { }
        public IReadOnlyList<OcrLine> Lines => Array.Empty<OcrLine>();
    }

    public sealed class OcrLine
    {
        private OcrLine() { }
        public string Text => "";
        public IReadOnlyList<OcrWord> Words => Array.Empty<OcrWord>();
    }

    public sealed class OcrWord
    {
        private OcrWord() { }
        public Windows.Foundation.Rect BoundingRect => default;
    }
}
