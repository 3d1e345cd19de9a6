using System.Diagnostics;
using System.Runtime.InteropServices;
using Evralix.Capture.Desktop;
using Evralix.Capture.Native;

namespace Evralix.Capture.Screen;

/// <summary>Window facts read from Win32: styles, display affinity, the shell's notification state and whether
/// the window's monitor runs another mode than the one saved for the desktop.</summary>
public sealed class Win32WindowFactsSource : IWindowFactsSource
{
    public WindowFacts Read(WindowInfo window)
    {
        var h = window.Hwnd;
        var mi = new NativeMethods.MONITORINFOEX { cbSize = Marshal.SizeOf<NativeMethods.MONITORINFOEX>() };
        var monitor = System.Drawing.Rectangle.Empty;
        var modeChanged = false;
        if (NativeMethods.GetMonitorInfoW(window.Monitor, ref mi))
        {
            var m = mi.rcMonitor;
            monitor = new(m.Left, m.Top, m.Width, m.Height);
            var cur = new NativeMethods.DEVMODE { dmSize = (short)Marshal.SizeOf<NativeMethods.DEVMODE>() };
            var saved = cur;
            if (NativeMethods.EnumDisplaySettingsW(mi.szDevice, NativeMethods.ENUM_CURRENT_SETTINGS, ref cur)
                && NativeMethods.EnumDisplaySettingsW(mi.szDevice, NativeMethods.ENUM_REGISTRY_SETTINGS, ref saved))
                modeChanged = cur.dmPelsWidth != saved.dmPelsWidth || cur.dmPelsHeight != saved.dmPelsHeight
                              || cur.dmDisplayFrequency != saved.dmDisplayFrequency;
        }
        UserNotificationState? shell = NativeMethods.SHQueryUserNotificationState(out var q) == 0 ? (UserNotificationState)q : null;
        return new WindowFacts(window.ProcessName, window.ClassName,
            NativeMethods.GetWindowLongPtrW(h, NativeMethods.GWL_STYLE).ToInt64(),
            NativeMethods.GetWindowLongPtrW(h, NativeMethods.GWL_EXSTYLE).ToInt64(),
            window.Frame, window.Client, monitor, window.Minimized, window.Cloaked, Affinity(h), shell, modeChanged, window.TopMost);
    }

    public IReadOnlyList<string> RunningProcessNames() =>
        Process.GetProcesses().Select(p => { using (p) return p.ProcessName + ".exe"; }).ToList();

    public uint Affinity(nint hwnd) => NativeMethods.GetWindowDisplayAffinity(hwnd, out var a) ? a : 0;
}
