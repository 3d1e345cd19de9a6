/*
 * Takes snapshots of visible top-level windows through Win32 and compares them. Enumerate walks
 * the windows EnumWindows reports and builds a WindowInfo for each, holding screen-space geometry,
 * extended styles, layered alpha, monitor, DPI and a fullscreen flag. WindowLifecycle works only
 * on these records: Diff turns two snapshots of one window into LifecycleChange flags,
 * InvalidatesLayout picks the geometry-related flags, and IsRelaunch spots a process whose
 * candidate windows all have unknown handles.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using Evralix.Capture.Native;
using Evralix.Core;

namespace Evralix.Capture.Desktop;

/// <summary>One top-level window, with everything the overlay and the chat anchor need.</summary>
public sealed record WindowInfo(
    IntPtr Hwnd,
    int Pid,
    string ProcessName,
    string Title,
    string ClassName,
    Rectangle Frame,
    Rectangle Client,
    int Z,          // 0 = topmost
    bool Minimized,
    bool Cloaked,
    bool Tool,
    bool Owned,
    bool TopMost,
    bool Layered,
    bool ClickThrough,
    int Alpha,      // 0..255, 255 when not layered
    IntPtr Monitor,
    uint Dpi,
    bool Fullscreen)
{
    /// <summary>
    /// Real "app window"s only. Tool windows, cloaked UWP stubs and slivers are noise for
    /// anything that wants to anchor to a window.
    /// </summary>
    public bool IsCandidate => !Tool && !Cloaked && Frame.Width >= 200 && Frame.Height >= 120;

    /// <summary>A click-through, translucent surface — the overlay/watermark signature.</summary>
    public bool IsOverlay => Layered && ClickThrough;

    /// <summary>Can this window plausibly hide a chat surface?</summary>
    public bool Occludes => !Minimized && !Cloaked && Alpha > 8 && Frame.Width > 0 && Frame.Height > 0;
}

/// <summary>Enumerates live windows, top-most first.</summary>
public sealed class Win32WindowSource : IWindowSource
{
    private readonly int _ownPid = Environment.ProcessId;

    /// <summary>
    /// The callback always returns true, so enumeration runs to the end. Windows that are
    /// invisible, that throw, or whose rectangle cannot be read are skipped. z only advances on
    /// added windows, so Z is a position within the returned list.
    /// </summary>
    public IReadOnlyList<WindowInfo> Enumerate()
    {
        var res = new List<WindowInfo>(64);
        var z = 0;
        NativeMethods.EnumWindows((h, _) =>
        {
            try
            {
                if (!NativeMethods.IsWindowVisible(h)) return true;
                NativeMethods.DwmGetWindowAttribute(h, NativeMethods.DWMWA_CLOAKED, out var cloaked, sizeof(int));
                var ex = NativeMethods.GetWindowLongPtrW(h, NativeMethods.GWL_EXSTYLE).ToInt64();
                var minimized = NativeMethods.IsIconic(h);
                // A window counts as a tool window only when it has the tool-window style without
                // the app-window style.
                var tool = (ex & NativeMethods.WS_EX_TOOLWINDOW) != 0 && (ex & NativeMethods.WS_EX_APPWINDOW) == 0;

                Rectangle frame;
                // A minimized window gets an empty frame and client and is never fullscreen.
                if (minimized) frame = Rectangle.Empty;
                else
                {
                    if (!NativeMethods.GetWindowRect(h, out var wr)) return true;
                    var f = wr;
                    // DWM extended frame bounds are preferred when the call returns 0 and reports
                    // a positive width. Otherwise GetWindowRect's rectangle is kept.
                    if (NativeMethods.DwmGetWindowAttribute(h, NativeMethods.DWMWA_EXTENDED_FRAME_BOUNDS, out var fr, 16) == 0 && fr.Width > 0)
                        f = fr;
                    frame = new Rectangle(f.Left, f.Top, f.Width, f.Height);
                }

                NativeMethods.GetWindowThreadProcessId(h, out var pid);
                var cls = NativeMethods.GetClassName(h);
                var title = NativeMethods.GetWindowTitle(h);
                var proc = ForegroundTracker.ProcessNameOf(pid);
                var actualPid = (int)pid;

                // For windows owned by the UWP frame host, a non-null result from Describe
                // replaces the host's process name and pid.
                if (string.Equals(proc, "ApplicationFrameHost.exe", StringComparison.OrdinalIgnoreCase))
                {
                    var child = ForegroundTracker.Describe(h);
                    if (child is not null)
                    {
                        proc = child.ProcessName;
                        actualPid = child.Pid;
                    }
                }

                var layered = (ex & NativeMethods.WS_EX_LAYERED) != 0;
                var clickThrough = (ex & NativeMethods.WS_EX_TRANSPARENT) != 0;
                var topMost = (ex & NativeMethods.WS_EX_TOPMOST) != 0;

                var alpha = 255;
                // Alpha is read only when flag bit 2 is set, and otherwise stays 255.
                if (layered && NativeMethods.GetLayeredWindowAttributes(h, out uint _, out var a, out var flags) && (flags & 2) != 0)
                    alpha = a;

                var client = Rectangle.Empty;
                if (!minimized && NativeMethods.GetClientRect(h, out var cr))
                {
                    var tl = new NativeMethods.POINT { X = 0, Y = 0 };
                    // GetClientRect gives only the size, so the client origin (0,0) is converted
                    // to screen coordinates for the position.
                    NativeMethods.ClientToScreen(h, ref tl);
                    client = new Rectangle(tl.X, tl.Y, cr.Width, cr.Height);
                }

                var mon = NativeMethods.MonitorFromWindow(h, NativeMethods.MONITOR_DEFAULTTONEAREST);
                var dpi = 96u;
                // Falls back to 96 when GetDpiForWindow throws or returns 0.
                try { dpi = NativeMethods.GetDpiForWindow(h); if (dpi == 0) dpi = 96; } catch { }

                var full = false;
                if (!minimized)
                {
                    var mi = new NativeMethods.MONITORINFO { cbSize = Marshal.SizeOf<NativeMethods.MONITORINFO>() };
                    // Fullscreen means the frame covers the entire monitor rectangle, for example
                    // a frame at 0,0 sized 1920x1080 on a monitor of the same bounds.
                    if (NativeMethods.GetMonitorInfoW(mon, ref mi))
                        full = frame.Left <= mi.rcMonitor.Left && frame.Top <= mi.rcMonitor.Top
                            && frame.Right >= mi.rcMonitor.Right && frame.Bottom >= mi.rcMonitor.Bottom;
                }

                res.Add(new WindowInfo(h, actualPid, proc, title, cls, frame, client, z++,
                    minimized, cloaked != 0,
                    tool,
                    Owned: NativeMethods.GetWindow(h, NativeMethods.GW_OWNER) != IntPtr.Zero,
                    topMost, layered, clickThrough, alpha, mon, dpi, full));
            }
            catch
            {
                // Access denied on a protected window, invalid handle, etc. Keep going.
            }
            return true;
        }, 0);

        return res;
    }
}

/// <summary>Pure diffing — no Win32, so it is testable on any OS.</summary>
public static class WindowLifecycle
{
    /// <summary>
    /// A null prev gives None and a null cur gives Destroyed. Geometry is compared only when
    /// neither snapshot is minimized. A client-size change reports Resized and suppresses Moved, so
    /// a window that both moves and resizes reports only Resized.
    /// </summary>
    public static LifecycleChange Diff(WindowInfo prev, WindowInfo cur)
    {
        if (prev is null) return LifecycleChange.None;
        if (cur is null) return LifecycleChange.Destroyed;

        var c = LifecycleChange.None;
        if (prev.Minimized && !cur.Minimized) c |= LifecycleChange.Restored;
        if (!prev.Minimized && cur.Minimized) c |= LifecycleChange.Minimized;

        if (!cur.Minimized && !prev.Minimized)
        {
            if (prev.Client.Size != cur.Client.Size) c |= LifecycleChange.Resized;
            else if (prev.Frame.Location != cur.Frame.Location) c |= LifecycleChange.Moved;
            if (prev.Dpi != cur.Dpi) c |= LifecycleChange.DpiChanged;
            if (prev.Fullscreen != cur.Fullscreen) c |= LifecycleChange.FullscreenToggled;
            if (prev.Monitor != cur.Monitor) c |= LifecycleChange.MonitorChanged;
        }

        if (prev.Title != cur.Title) c |= LifecycleChange.TitleChanged;
        return c;
    }

    /// <summary>
    /// Moved, Minimized and TitleChanged alone do not invalidate layout.
    /// </summary>
    public static bool InvalidatesLayout(LifecycleChange c)
        => (c & (LifecycleChange.Resized | LifecycleChange.MonitorChanged
              | LifecycleChange.DpiChanged | LifecycleChange.FullscreenToggled
              | LifecycleChange.Restored)) != 0;

    /// <summary>
    /// A client that crashed and was relaunched: the same process name comes back under a new
    /// pid/hWnd.
    /// </summary>
    public static bool IsRelaunch(IReadOnlyCollection<IntPtr> knownHandles, IReadOnlyList<WindowInfo> now, string process)
    {
        // True only when handles were known before, the process has at least one candidate window
        // now, and none of those windows has a known handle. Known {A} with current {B} gives
        // true; with current {A, B} it gives false.
        var fresh = now.Where(w => w.IsCandidate && string.Equals(w.ProcessName, process, StringComparison.OrdinalIgnoreCase)).ToList();
        return fresh.Count > 0 && fresh.All(w => !knownHandles.Contains(w.Hwnd)) && knownHandles.Count > 0;
    }
}
