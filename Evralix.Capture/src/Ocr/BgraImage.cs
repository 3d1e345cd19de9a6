using Evralix.Core;

namespace Evralix.Capture.Ocr;

public sealed class BgraImage
{
    public BgraImage(byte[] pixels, int width, int height)
    {
        Pixels = pixels;
        Width = width;
        Height = height;
    }

    public byte[] Pixels { get; }
    public int Width { get; }
    public int Height { get; }
}
