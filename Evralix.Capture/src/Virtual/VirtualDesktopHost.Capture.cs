namespace Evralix.Capture.Virtual;

// The members of VirtualDesktopHost that need DesktopCaptureService (pending until the capture service is written).
public sealed partial class VirtualDesktopHost
{
    /// <summary>points the capture service's clock, window and monitor sources and backends at the virtual desktop</summary>
    internal void Configure(DesktopCaptureService svc)
    {
        svc.Clock = () => Clock.Now;
        svc.ClockSpeed = Clock.Speed;
        svc.ClockSpeedFn = () => Clock.Speed;
        svc.ClockManual = Clock.Manual;
        svc.Windows = Windows;
        svc.MonitorSource = Monitors;
        svc.Geometry = GeometryOf;
        svc.BackendFactory = CreateBackend;
        svc.FactsSource = new VirtualWindowFactsSource(this);
    }

    /// <summary>the harness owns the clock; the service just stamps capture timestamps from it</summary>
    public void ConfigureForHarness(DesktopCaptureService svc) => Configure(svc);
}
