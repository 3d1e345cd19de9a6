using System.Runtime.InteropServices;
using Evralix.Capture.Native;

namespace Evralix.Capture;

/// <summary>A window's frame and client rectangles, its monitor, DPI and state.</summary>
public readonly record struct WindowGeometry(
    int Left, int Top, int Width, int Height,
    int ClientLeft, int ClientTop, int ClientWidth, int ClientHeight,
    int MonitorLeft, int MonitorTop, int MonitorWidth, int MonitorHeight,
    int Dpi, bool IsFullscreen, bool IsMinimized, bool IsCloaked, nint Monitor);

/// <summary>Win32 reads of top-level windows.</summary>
public static class ForegroundTracker
{
    /// <summary>The window's geometry now; null when the window is gone.</summary>
    public static WindowGeometry? GetGeometry(nint hwnd)
    {
        if (!NativeMethods.GetWindowRect(hwnd, out var r)) return null;
        var min = NativeMethods.IsIconic(hwnd);
        NativeMethods.GetClientRect(hwnd, out var c);
        var tl = new NativeMethods.POINT();
        NativeMethods.ClientToScreen(hwnd, ref tl);
        var mon = NativeMethods.MonitorFromWindow(hwnd, NativeMethods.MONITOR_DEFAULTTONEAREST);
        var mi = new NativeMethods.MONITORINFO { cbSize = Marshal.SizeOf<NativeMethods.MONITORINFO>() };
        NativeMethods.GetMonitorInfoW(mon, ref mi);
        var m = mi.rcMonitor;
        var dpi = (int)NativeMethods.GetDpiForWindow(hwnd);
        var cloaked = NativeMethods.DwmGetWindowAttribute(hwnd, NativeMethods.DWMWA_CLOAKED, out int ck, sizeof(int)) == 0 && ck != 0;
        var full = !min && r.Left <= m.Left && r.Top <= m.Top && r.Right >= m.Right && r.Bottom >= m.Bottom;
        return new WindowGeometry(r.Left, r.Top, r.Width, r.Height, tl.X, tl.Y, c.Width, c.Height,
            m.Left, m.Top, m.Width, m.Height, dpi == 0 ? 96 : dpi, full, min, cloaked, mon);
    }
}
