using System.Drawing;
using Evralix.Capture.Desktop;
using Evralix.Capture.Screen;

namespace Evralix.Capture.Virtual;

/// <summary>
/// WindowFacts and process list synthesized from the recording. The mapping is derived from the window's
/// presentation mode: fullscreen, exclusive, flip and borderless windows get WS_POPUP, all others
/// WS_CAPTION | WS_THICKFRAME; exclusive reports QUNS_RUNNING_D3D_FULL_SCREEN, flip QUNS_BUSY and everything
/// else QUNS_ACCEPTS_NOTIFICATIONS.
/// </summary>
public sealed class VirtualWindowFactsSource(VirtualDesktopHost host) : IWindowFactsSource
{
    public WindowFacts? Read(WindowInfo window)
    {
        var snap = host.Desktop.At(host.Clock.ElapsedMs);
        var id = host.IdOf(window.Hwnd);
        var w = id == null ? null : snap.Window(id);
        if (w == null) return null;
        var mon = snap.MonitorOf(w);

        var mode = w.Presentation;
        var exclusive = w.Fullscreen || mode is "exclusive" or "flip" or "borderless";
        var styles = exclusive ? WindowFacts.WS_POPUP : WindowFacts.WS_CAPTION | WindowFacts.WS_THICKFRAME;
        var quns = mode == "exclusive" ? UserNotificationState.RunningD3DFullScreen : mode == "flip" ? UserNotificationState.Busy : UserNotificationState.AcceptsNotifications;
        var rect = w.Minimized ? Rectangle.Empty : w.Rect;
        var maxRect = (mode == "exclusive" || mode == "flip") && !rect.IsEmpty ? rect : (mon?.Bounds ?? Rectangle.Empty);
        return new WindowFacts(w.Process, window.ClassName, styles, w.Topmost ? WindowFacts.WS_EX_TOPMOST : 0L,
            rect, rect, maxRect, w.Minimized, false, w.Affinity, quns, mode == "exclusive", w.Topmost);
    }

    public IReadOnlyList<string> RunningProcessNames() => host.Desktop.RunningProcesses;

    public uint Affinity(nint hwnd)
    {
        var id = host.IdOf(hwnd);
        return id == null ? 0u : (host.Desktop.At(host.Clock.ElapsedMs).Window(id)?.Affinity ?? 0u);
    }
}
