/*
 * Exposes a simulated desktop as window and monitor sources; every call reads the desktop frame at
 * the host clock's elapsed milliseconds, so results follow the simulated moment rather than real
 * hardware.
 */
using Evralix.Capture.Desktop;

namespace Evralix.Capture.Virtual;

public sealed class VirtualWindowSource : IWindowSource
{
    private readonly VirtualDesktopHost _host;
    public VirtualWindowSource(VirtualDesktopHost host) { _host = host; }
    /// <summary>Live enumeration off the deterministic tick — exercised every poll, like the real path.</summary>
    public IReadOnlyList<WindowInfo> Enumerate() => _host.WindowInfos(_host.Desktop.At(_host.Clock.ElapsedMs));
}

public sealed class VirtualMonitorSource : IMonitorSource
{
    private readonly VirtualDesktopHost _host;
    public VirtualMonitorSource(VirtualDesktopHost host) { _host = host; }
    public MonitorLayout Current()
    {
        var f = _host.Desktop.At(_host.Clock.ElapsedMs);
        // Each simulated monitor's Id is cast to a handle and carried with its bounds, DPI and
        // primary flag.
        return new(f.Monitors.Select(m => new MonitorInfoEx((nint)m.Id, m.Bounds, m.Dpi, m.Primary)));
    }
}
