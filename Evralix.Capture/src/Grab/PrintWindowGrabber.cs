using System.Drawing;
using System.Runtime.InteropServices;
using Evralix.Capture.Native;
using Evralix.Capture.Ocr;

namespace Evralix.Capture.Grab;

/// <summary>
/// PrintWindow(PW_RENDERFULLCONTENT) - the window's composed content rendered into a memory DC,
/// so the window does not have to be visible on screen.
/// </summary>
public sealed class PrintWindowGrabber : IFrameGrabber
{
    public string Name => "printwindow";
    public bool Lost { get; private set; }
    public long Sequence { get; private set; }

    public GrabbedRegion? Grab(Rectangle screenRect, nint hwnd, int timeoutMs)
    {
        var geom = ForegroundTracker.GetGeometry(hwnd);
        if (geom is null || geom.Value.IsMinimized) return null;
        if (!NativeMethods.GetWindowRect(hwnd, out var rect)) return null;
        int w = rect.Width, h = rect.Height;
        if (w < 8 || h < 8) return null;

        nint dc = NativeMethods.GetDC(0);
        nint mdc = NativeMethods.CreateCompatibleDC(dc);
        nint bmp = NativeMethods.CreateCompatibleBitmap(dc, w, h);
        var prev = NativeMethods.SelectObject(mdc, bmp);
        try
        {
            // PW_RENDERFULLCONTENT = 2: required for windows that compose their own content,
            // otherwise they print black or truncated.
            if (!NativeMethods.PrintWindow(hwnd, mdc, 2)) return null;

            var img = new NativeMethods.BITMAPINFO
            {
                bmiHeader = new NativeMethods.BITMAPINFOHEADER
                {
                    biSize = Marshal.SizeOf<NativeMethods.BITMAPINFOHEADER>(),
                    biWidth = w, biHeight = -h, biPlanes = 1, biBitCount = 32,
                },
            };
            var bgra = new byte[w * h * 4];
            if (NativeMethods.GetDIBits(mdc, bmp, 0, (uint)h, bgra, ref img, 0) == 0) return null;

            // Screen rectangle into window-relative coordinates.
            var window = new Rectangle(screenRect.X - rect.Left, screenRect.Y - rect.Top, screenRect.Width, screenRect.Height);
            var r = Rectangle.Intersect(window, new Rectangle(0, 0, w, h));
            if (r.Width < 1 || r.Height < 1) return null;

            var cropped = ImagePreprocessor.Crop(bgra, w, h, r.X, r.Y, r.Width, r.Height);
            // PrintWindow leaves alpha meaningless - force opaque.
            for (int i = 3; i < cropped.Length; i += 4) cropped[i] = 255;
            Sequence++;
            return new GrabbedRegion(cropped, r.Width, r.Height,
                new Rectangle(r.X + rect.Left, r.Y + rect.Top, r.Width, r.Height));
        }
        finally
        {
            NativeMethods.SelectObject(mdc, prev);
            NativeMethods.DeleteObject(bmp);
            NativeMethods.DeleteDC(mdc);
            NativeMethods.ReleaseDC(0, dc);
        }
    }

    public long DirtyArea(Rectangle screenRect, ref long cursor)
    {
        cursor = Sequence;
        return -1;
    }

    public void Dispose() { }
}
