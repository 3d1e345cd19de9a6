using System.Collections.Concurrent;
using System.Drawing;
using Evralix.Capture.Desktop;
using Evralix.Capture.Grab;
using Evralix.Capture.Web;
using Evralix.Core;
using Microsoft.Extensions.Logging;
using VdrClock = Evralix.Core.VirtualClock;

namespace Evralix.Capture.Virtual;

/// <summary>
/// The Windows screen as data. Installed only when test mode is on, EVRALIX_VIRTUAL_DESKTOP names a recording
/// and the app runs headless. The scenario runner and the capture service both read from this one instance, so
/// the log, the events and the capture backends all describe the same moment.
/// </summary>
public sealed partial class VirtualDesktopHost : IDisposable
{
    private VirtualProcessMetadata? _meta;
    public VirtualProcessMetadata ProcessMetadata => _meta ??= new(Desktop);

    public static VirtualDesktopHost? Current { get; private set; }
    public VirtualDesktop Desktop { get; }
    public VdrClock Clock { get; }
    public VirtualForegroundTracker Tracker { get; }
    public VirtualWindowSource Windows { get; }
    public VirtualMonitorSource Monitors { get; }
    public BrowserSiteResolver SiteResolver { get; }
    public VirtualEngagement Engagement { get; }

    public IReadOnlyDictionary<string, int> GrabCounts => _grabs;
    internal void Count(string backend) => _grabs.AddOrUpdate(backend, 1, (_, n) => n + 1);
    private readonly ConcurrentDictionary<string, int> _grabs = new();

    public VirtualDesktopHost(string dir, VdrClock? clock = null, bool autoPollTracker = true)
    {
        Desktop = new(dir);
        Clock = clock ?? new(Desktop.OriginWall, VdrClock.SpeedFromEnvironment());
        _ids = Desktop.Defs.Select(d => d.Id).ToList();
        Tracker = new(this, autoPollTracker);
        Windows = new(this);
        Monitors = new(this);
        SiteResolver =
            new BrowserSiteResolver { Clock = () => Clock.Now, ReadAddressBar = hwnd => UrlOf(hwnd) };
        Engagement = new(this);
    }

    /// <summary>installs the host when the environment and command line ask for it; returns the installed host or null</summary>
    public static VirtualDesktopHost? TryActivate(IEnumerable<string>? args = null, Microsoft.Extensions.Logging.ILogger? log = null, Func<string, string?>? env = null)
    {
        env ??= Core.TestHooks.Env;
        var a = (args ?? Environment.GetCommandLineArgs()).ToArray();
        if (env("EVRALIX_TEST_MODE") != "1") return null;
        var dir = env("EVRALIX_VIRTUAL_DESKTOP");
        if (string.IsNullOrWhiteSpace(dir)) return null;
        if (!a.Contains("--headless", StringComparer.OrdinalIgnoreCase)) return null;
        var host = new VirtualDesktopHost(dir);
        Current = host;
        var msg = $"VIRTUAL DESKTOP TEST MODE ACTIVE: replaying '{dir}' at speed {host.Clock.Speed}x. The physical screen, foreground window, keyboard and audio devices are NOT used. This must never happen in production.";
        if (log != null) log.LogWarning("{Message}", msg); else Console.Error.WriteLine("WARNING: " + msg);
        return host;
    }

    // ----------------------------------------------------------------- id ↔ hwnd (hwnds are synthetic nonzero tokens)

    private readonly List<string> _ids;
    public nint HwndOf(string id) { var i = _ids.IndexOf(id); return i < 0 ? 0 : (nint)(0x10000 + i); }
    public string? IdOf(nint hwnd) { var i = (int)hwnd - 0x10000; return i < 0 || i >= _ids.Count ? null : _ids[i]; }

    /// <summary>the URL a browser window's address bar holds right now; null once the URL stops being resolvable</summary>
    public string? UrlOf(nint hwnd)
    {
        var id = IdOf(hwnd);
        return id == null ? null : Desktop.At(Clock.ElapsedMs).Window(id)?.Url;
    }

    public IReadOnlyList<WindowInfo> WindowInfos(VSnapshot snap)
    {
        var list = new List<WindowInfo>(snap.Windows.Count);
        var z = 0;
        foreach (var w in snap.Windows)
        {
            var mon = snap.MonitorOf(w);
            var browser = w.Kind == "browser" || BrowserSiteResolver.IsBrowser(w.Process);
            var rect = w.Minimized ? Rectangle.Empty : w.Rect;
            list.Add(new WindowInfo(HwndOf(w.Id), w.Pid, w.Process, w.Title, browser ? "Chrome_WidgetWin_1" : (w.WindowClass.Length > 0 ? w.WindowClass : "VdrWindow"),
                rect, rect, z++, w.Minimized, false, w.Tool, false, w.Topmost,
                false, false, 255, (nint)(mon?.Id ?? 1), mon?.Dpi ?? 96,
                w.Fullscreen || (mon != null && !w.Minimized && w.Rect.Contains(mon.Bounds))));
        }
        return list;
    }

    /// <summary>the foreground window of a snapshot, or null when there is none</summary>
    public ForegroundInfo? ForegroundAt(VSnapshot snap)
    {
        if (snap.Foreground == null) return null;
        var w = snap.Window(snap.Foreground);
        if (w == null) return null;
        var mon = snap.MonitorOf(w);
        var full = w.Fullscreen || (mon != null && !w.Minimized && w.Rect.Contains(mon.Bounds));
        return new(HwndOf(w.Id), w.Pid, w.Process, w.Title, w.Rect.X, w.Rect.Y, w.Rect.Width, w.Rect.Height, full, Clock.Now);
    }

    /// <summary>window rectangle, monitor bounds and DPI for one hwnd at the current instant</summary>
    public WindowGeometry? GeometryOf(nint hwnd)
    {
        var snap = Desktop.At(Clock.ElapsedMs);
        var id = IdOf(hwnd);
        var w = id == null ? null : snap.Window(id);
        if (w == null) return null;
        var mon = snap.MonitorOf(w);
        var mb = mon?.Bounds ?? w.Rect;
        var rect = w.Minimized ? Rectangle.Empty : w.Rect;
        return new(rect.X, rect.Y, rect.Width, rect.Height, rect.X, rect.Y, rect.Width, rect.Height,
            mb.X, mb.Y, mb.Width, mb.Height, mon?.Dpi ?? 96, w.Fullscreen || (mon != null && !w.Minimized && w.Rect.Contains(mon.Bounds)), w.Minimized, false, mon?.Id ?? 1);
    }

    /// <summary>
    /// a capture session per backend. WGC gets a window session; PrintWindow also asks the window itself;
    /// WGC-Monitor the monitor; Gdi / DXGI the screen.
    /// </summary>
    public IFrameGrabber? CreateBackend(GrabBackend b, WindowInfo? wi, WindowGeometry geo)
    {
        var id = wi != null ? IdOf(wi.Hwnd) : null;
        return b switch
        {
            GrabBackend.Wgc when id != null => new VirtualWindowGrabber(this, id, "wgc"),
            GrabBackend.PrintWindow when id != null => new VirtualWindowGrabber(this, id, "printwindow"),
            GrabBackend.Wgc or GrabBackend.PrintWindow => null,
            GrabBackend.WgcMonitor => new VirtualMonitorGrabber(this, (int)geo.Monitor, "wgc-monitor"),
            GrabBackend.Gdi => new VirtualMonitorGrabber(this, (int)geo.Monitor, "gdi-screen"),
            _ => new VirtualMonitorGrabber(this, (int)geo.Monitor, "dxgi-dd"),
        };
    }

    /// <summary>ProfileStore's browser-host lookups, answered from the timeline</summary>
    public void ConfigureProfiles(Evralix.Capture.Profiles.ProfileStore profiles) => profiles.HostLookup = (process, title) => SiteResolver.Peek(process, title);

    public void Dispose()
    {
        Tracker.Dispose();
        if (ReferenceEquals(Current, this)) Current = null;
    }
}
