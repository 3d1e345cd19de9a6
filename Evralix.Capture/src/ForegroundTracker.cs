using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using Evralix.Capture.Native;
using Evralix.Core;

namespace Evralix.Capture;

/// <summary>A window's frame and client rectangles, its monitor, DPI and state.</summary>
public readonly record struct WindowGeometry(
    int Left, int Top, int Width, int Height,
    int ClientLeft, int ClientTop, int ClientWidth, int ClientHeight,
    int MonitorLeft, int MonitorTop, int MonitorWidth, int MonitorHeight,
    uint Dpi, bool IsFullscreen, bool IsMinimized, bool IsCloaked, nint Monitor);

/// <summary>
/// Lets a foreground window through only once it has stayed in front for <see cref="Settle"/>, so an alt-tab
/// across windows is not reported as a string of changes.
/// </summary>
public sealed class ForegroundDebouncer
{
    public TimeSpan Settle { get; set; } = TimeSpan.FromMilliseconds(300);
    private ForegroundInfo? _pending, _emitted;
    private DateTimeOffset _since;

    /// <summary>Feeds the window in front now; returns it (stamped with the moment it came in front) when it
    /// has settled and differs from the last one returned, else null.</summary>
    public ForegroundInfo? Observe(ForegroundInfo current, DateTimeOffset now)
    {
        if (_pending is null || !Same(_pending, current)) { _pending = current; _since = now; }
        if (now - _since < Settle || (_emitted is not null && Same(_emitted, _pending))) return null;
        return _emitted = _pending with { Since = _since };
    }

    private static bool Same(ForegroundInfo a, ForegroundInfo b) =>
        a.Hwnd == b.Hwnd && a.Pid == b.Pid && a.WindowTitle == b.WindowTitle;
}

/// <summary>
/// The foreground window on Windows: a WinEvent hook (EVENT_SYSTEM_FOREGROUND) on a thread of its own that
/// pumps its messages, plus the Win32 reads of top-level windows. Writes the foreground trail
/// (DataDir/foreground-trail.json) that the watchdog reads after an exit.
/// </summary>
public sealed class ForegroundTracker : IForegroundTracker, IDisposable
{
    private readonly ForegroundDebouncer _deb = new();
    private readonly List<(string N, long F, long T)> _trail = new();
    private readonly Thread _thread;
    private volatile bool _stop;
    private long _trailWritten;
    private ForegroundInfo? _current;

    public event Action<ForegroundInfo>? Changed;
    public ForegroundInfo? Current => _current;

    public ForegroundTracker()
    {
        _thread = new Thread(Run) { IsBackground = true, Name = "foreground-hook" };
        _thread.Start();
    }

    private void Run()
    {
        NativeMethods.WinEventProc proc = (_, _, hwnd, _, _, _, _) => Observe(hwnd);
        nint hook;
        try { hook = NativeMethods.SetWinEventHook(NativeMethods.EVENT_SYSTEM_FOREGROUND, NativeMethods.EVENT_SYSTEM_FOREGROUND, 0, proc, 0, 0, NativeMethods.WINEVENT_OUTOFCONTEXT); }
        catch (Exception) { return; } // not Windows: no foreground to follow
        try
        {
            while (!_stop)
            {
                while (NativeMethods.PeekMessageW(out var msg, 0, 0, 0, NativeMethods.PM_REMOVE))
                {
                    NativeMethods.TranslateMessage(ref msg);
                    NativeMethods.DispatchMessageW(ref msg);
                }
                Observe(NativeMethods.GetForegroundWindow()); // lets a pending window settle
                Thread.Sleep(100);
            }
        }
        finally { NativeMethods.UnhookWinEvent(hook); GC.KeepAlive(proc); }
    }

    private void Observe(nint hwnd)
    {
        var now = DateTimeOffset.UtcNow;
        try
        {
            var cur = Describe(hwnd);
            var emitted = cur is null ? null : _deb.Observe(cur, now);
            if (emitted is not null)
            {
                _current = emitted;
                Trail(emitted.ProcessName, now, true);
                try { Changed?.Invoke(emitted); } catch { }
            }
            else if (_current is not null) Trail(_current.ProcessName, now, false);
        }
        catch { }
    }

    /// <summary>Closes the last trail entry at now and, on a change, opens one; written at most every 5 s
    /// unless the foreground changed.</summary>
    private void Trail(string name, DateTimeOffset now, bool changed)
    {
        var ms = now.ToUnixTimeMilliseconds();
        if (_trail.Count > 0) _trail[^1] = (_trail[^1].N, _trail[^1].F, ms);
        if (changed) _trail.Add((name, ms, ms));
        _trail.RemoveAll(e => ms - e.T > 10 * 60_000);
        if (!changed && ms - _trailWritten < 5000) return;
        _trailWritten = ms;
        try
        {
            var path = Path.Combine(EvralixPaths.DataDir, "foreground-trail.json");
            File.WriteAllText(path, JsonSerializer.Serialize(_trail.Select(e => new { n = e.N, f = e.F, t = e.T })));
        }
        catch { }
    }

    public void Dispose() => _stop = true;

    /// <summary>The process file name ("name.exe") of a pid; empty when it can't be read.</summary>
    public static string ProcessNameOf(uint pid)
    {
        try { using var p = Process.GetProcessById((int)pid); return p.ProcessName + ".exe"; }
        catch { return ""; }
    }

    /// <summary>The window's process, title and rectangle. A window of ApplicationFrameHost.exe (the frame of a
    /// store app) names the app's own process, found among its child windows.</summary>
    public static ForegroundInfo? Describe(nint hwnd)
    {
        if (hwnd == 0 || !NativeMethods.GetWindowRect(hwnd, out var r)) return null;
        NativeMethods.GetWindowThreadProcessId(hwnd, out var pid);
        var proc = ProcessNameOf(pid);
        if (string.Equals(proc, "ApplicationFrameHost.exe", StringComparison.OrdinalIgnoreCase))
        {
            var host = pid;
            NativeMethods.EnumChildWindows(hwnd, (c, _) =>
            {
                NativeMethods.GetWindowThreadProcessId(c, out var cp);
                if (cp == host) return true;
                pid = cp;
                return false;
            }, 0);
            proc = ProcessNameOf(pid);
        }
        var geo = GetGeometry(hwnd);
        return new ForegroundInfo(hwnd, (int)pid, proc, NativeMethods.GetWindowTitle(hwnd), r.Left, r.Top, r.Width, r.Height,
            geo?.IsFullscreen ?? false, DateTimeOffset.UtcNow);
    }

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
        var dpi = NativeMethods.GetDpiForWindow(hwnd);
        var cloaked = NativeMethods.DwmGetWindowAttribute(hwnd, NativeMethods.DWMWA_CLOAKED, out int ck, sizeof(int)) == 0 && ck != 0;
        var full = !min && r.Left <= m.Left && r.Top <= m.Top && r.Right >= m.Right && r.Bottom >= m.Bottom;
        return new WindowGeometry(r.Left, r.Top, r.Width, r.Height, tl.X, tl.Y, c.Width, c.Height,
            m.Left, m.Top, m.Width, m.Height, dpi == 0 ? 96 : dpi, full, min, cloaked, mon);
    }
}
