using System.Drawing;
using System.Runtime.InteropServices;
using Evralix.Capture.Native;

namespace Evralix.Capture.Grab;

/// <summary>
/// BitBlt (SRCCOPY) from the screen DC. Sees only what is actually on screen, but keeps capture
/// working when no window-surface path does.
/// </summary>
public sealed class GdiScreenGrabber : IFrameGrabber
{
    public string Name => "gdi-screen";
    public bool Lost => false;
    public long Sequence { get; private set; }

    public GrabbedRegion? Grab(Rectangle screenRect, nint hwnd, int timeoutMs)
    {
        if (screenRect.Width < 8 || screenRect.Height < 8) return null;
        int w = screenRect.Width, h = screenRect.Height;
        nint scr = NativeMethods.GetDC(0);
        if (scr == 0) return null;
        nint dc = NativeMethods.CreateCompatibleDC(scr);
        nint bmp = NativeMethods.CreateCompatibleBitmap(scr, w, h);
        nint prev = NativeMethods.SelectObject(dc, bmp);
        try
        {
            if (!NativeMethods.BitBlt(dc, 0, 0, w, h, scr, screenRect.X, screenRect.Y,
                0x00CC0020))
                return null;
            var img = new NativeMethods.BITMAPINFO
            {
                bmiHeader = new NativeMethods.BITMAPINFOHEADER
                {
                    biSize = Marshal.SizeOf<NativeMethods.BITMAPINFOHEADER>(),
                    biWidth = w, biHeight = -h, biPlanes = 1, biBitCount = 32,
                },
            };
            var bgra = new byte[w * h * 4];
            if (NativeMethods.GetDIBits(dc, bmp, 0, (uint)h, bgra, ref img, 0) == 0) return null;
            for (int i = 3; i < bgra.Length; i += 4) bgra[i] = 255;
            Sequence++;
            return new GrabbedRegion(bgra, w, h, screenRect);
        }
        finally
        {
            NativeMethods.SelectObject(dc, prev);
            NativeMethods.DeleteObject(bmp);
            NativeMethods.DeleteDC(dc);
            NativeMethods.ReleaseDC(0, scr);
        }
    }

    public long DirtyArea(Rectangle screenRect, ref long cursor) { cursor = Sequence; return -1; }
    public void Dispose() { }
}
