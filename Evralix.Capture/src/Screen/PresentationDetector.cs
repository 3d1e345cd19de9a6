using System.Drawing;
using Evralix.Core;

namespace Evralix.Capture.Screen;

/// <summary>
/// The facts about one foreground window, as a plain value — so the decision logic is pure and testable and the
/// actual window query can live in the host.
/// <list type="bullet">
/// <item><b>Process</b> — the process file name.</item>
/// <item><b>ClassName</b> — the window class; <c>UnityWndClass</c>, <c>UnrealWindow</c>, <c>SDL_app</c>,
/// <c>GLFW30</c>, <c>Valve001</c>, <c>Chrome_WidgetWin_1</c> are all strong engine signals.</item>
/// <item><b>Style</b> / <b>ExStyle</b> — the window styles; the caption and size-frame tests live here.</item>
/// <item><b>Frame</b> — outer window rectangle (screen coordinates); <b>Client</b> — inner client rectangle.</item>
/// <item><b>Monitor</b> — the rectangle of the monitor the window is mostly on.</item>
/// <item><b>Minimized</b> / <b>Cloaked</b> — a minimised or DWM-cloaked window cannot be judged.</item>
/// <item><b>Affinity</b> — <c>GetWindowDisplayAffinity</c>: <c>WDA_NONE</c> (0), <c>WDA_MONITOR</c> (1),
/// <c>WDA_EXCLUDEFROMCAPTURE</c> (0x11). Any nonzero value means the window refuses capture.</item>
/// <item><b>Shell</b> — <c>SHQueryUserNotificationState</c>. <see cref="UserNotificationState.RunningD3DFullScreen"/>
/// is the shell's own word for a Direct3D-exclusive-fullscreen app, and <see cref="UserNotificationState.Busy"/> covers
/// flip-model and fullscreen-optimised apps.</item>
/// <item><b>DisplayModeChanged</b> — the window's monitor's display mode differs from the desktop mode: a cheap
/// signal for exclusive fullscreen with a mode switch.</item>
/// <item><b>TopMost</b> — <c>WS_EX_TOPMOST</c>.</item>
/// </list>
/// </summary>
public sealed record WindowFacts(
    string Process,
    string ClassName,
    long Style,
    long ExStyle,
    Rectangle Frame,
    Rectangle Client,
    Rectangle Monitor,
    bool Minimized,
    bool Cloaked,
    uint Affinity,
    UserNotificationState? Shell,
    bool DisplayModeChanged,
    bool TopMost = false)
{
    public const long WS_CAPTION = 0x00C00000;
    public const long WS_THICKFRAME = 0x00040000;
    public const long WS_POPUP = 0x80000000;
    public const long WS_EX_TOPMOST = 0x00000008;
    public const uint WDA_NONE = 0x0;
    public const uint WDA_MONITOR = 0x1;
    public const uint WDA_EXCLUDEFROMCAPTURE = 0x11;

    /// <summary>
    /// WS_CAPTION spans two style bits and both must be set, so either bit alone does not count as
    /// a caption.
    /// </summary>
    public bool HasCaption => (Style & WS_CAPTION) == WS_CAPTION;
    public bool HasSizeFrame => (Style & WS_THICKFRAME) != 0;
    /// <summary>
    /// The frame may overhang the monitor. An empty monitor rectangle gives false rather than a
    /// match on zero size.
    /// </summary>
    public bool CoversMonitor => !Monitor.IsEmpty && Frame.Left <= Monitor.Left && Frame.Top <= Monitor.Top
                                                  && Frame.Right >= Monitor.Right && Frame.Bottom >= Monitor.Bottom;
    /// <summary>
    /// This compares size only, not position, so a client the size of the monitor counts even when
    /// offset.
    /// </summary>
    public bool ClientFillsMonitor => !Monitor.IsEmpty && Client.Width >= Monitor.Width && Client.Height >= Monitor.Height;
}

/// <summary>
/// The decision, with a confidence and a readable reason.
/// </summary>
public sealed record PresentationVerdict(PresentationMode Mode, double Confidence, string Why);

/// <summary>
/// Classifies a foreground window. PURE: it takes facts, it does not query the system, so the contested branches
/// are testable without a machine and the native queries can be swapped for another OS's without touching this.
/// </summary>
public static class PresentationDetector
{
    /// <summary>
    /// Order is priority: capture refusal, then unjudgeable states, then fullscreen geometry, then
    /// frame styles. The first match returns.
    /// </summary>
    public static PresentationVerdict Detect(WindowFacts f)
    {
        // A window that refuses capture, or cannot be seen, is decided before anything else.
        if (f.Affinity != WindowFacts.WDA_NONE)
            return new(PresentationMode.AntiCheatOpaque, 0.98, $"display affinity 0x{f.Affinity:X}");
        // Checked before any geometry, so a minimised or cloaked window is never classed by its
        // rectangles.
        if (f.Minimized || f.Cloaked)
            return new(PresentationMode.Unknown, 0.5, f.Minimized ? "minimised" : "cloaked");

        // A captioned window that covers the monitor, such as a maximised one, skips this block
        // and ends up Windowed.
        if ((f.CoversMonitor || f.ClientFillsMonitor) && !f.HasCaption)
        {
            // The shell's D3D report is the strongest signal; a display mode change as well raises
            // confidence from 0.9 to 0.97.
            if (f.Shell == UserNotificationState.RunningD3DFullScreen)
                return new(PresentationMode.ExclusiveFullscreen, f.DisplayModeChanged ? 0.97 : 0.9,
                    "shell reports a Direct3D fullscreen (exclusive) app" + (f.DisplayModeChanged ? " and the display mode changed" : ""));
            if (f.DisplayModeChanged)
                return new(PresentationMode.ExclusiveFullscreen, 0.85, "window fills the monitor and the display mode changed");
            // Busy is tested only after the mode-change check, so a mode change together with Busy
            // still reads as exclusive.
            if (f.Shell == UserNotificationState.Busy)
                return new(PresentationMode.IndependentFlip, 0.75,
                    "window fills the monitor, shell reports a fullscreen app (flip model / fullscreen optimisations)");
            return new(PresentationMode.FullscreenWindowed, 0.8, "window fills the monitor without caption");
        }
        if (f.HasCaption || f.HasSizeFrame)
            return new(PresentationMode.Windowed, 0.9, "window has a caption / frame");
        // Reached only with no caption and no size frame on a window that fills no monitor.
        return new(PresentationMode.FullscreenWindowed, 0.6, "no caption, smaller than the monitor");
    }
}
