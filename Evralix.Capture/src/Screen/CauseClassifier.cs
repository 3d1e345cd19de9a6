/*
 * Decides, from measurements gathered elsewhere, the single most likely reason a capture produced
 * no real pixels, returning a cause, a confidence and evidence strings. BackendOutcome holds each
 * backend's frame counts and failure flags, and CauseInputs bundles these with window and display
 * state. Classify runs an ordered chain of checks in which the first match returns, and
 * AnyRealPixels is its shared test for success.
 */
using Evralix.Capture.Grab;
using Evralix.Core;

namespace Evralix.Capture.Screen;

/// <summary>
/// The code treats Frames minus BlackFrames as the count of frames with real pixels.
/// </summary>
public sealed record BackendOutcome(
    GrabBackend Backend, int Attempts, int Frames, int BlackFrames, int Failures, string? LastError = null,
    bool CreateFailed = false, bool AccessDenied = false, bool NotSupported = false,
    bool Lost = false, bool DeviceError = false);

public sealed record CauseInputs(
    PresentationMode Mode,
    uint Affinity,
    bool Minimized,
    bool Cloaked,
    double RoiVisible,
    IReadOnlyList<BackendOutcome> Outcomes,
    string? AntiCheat,
    bool MultiGpu,
    bool MonitorHasRealPixels,
    bool DisplayModeChanged = false);

public sealed record CauseVerdict(ScreenCause Cause, double Confidence, string[] Evidence);

/// <summary>
/// The known reasons real pixels were not obtained - as evidence, never speculation, with a single
/// most likely reason. Pure: every input is measured, nothing here observes the machine.
/// </summary>
public static class CauseClassifier
{
    /// <summary>
    /// A backend succeeds once at least three non-black frames arrived: 10 frames with 8 black
    /// gives 2, which is not enough. An empty list gives false.
    /// </summary>
    public static bool AnyRealPixels(IReadOnlyList<BackendOutcome> o) =>
        o.Any(x => x.Frames - x.BlackFrames >= 3);

    public static CauseVerdict Classify(CauseInputs i)
    {
        // Branch order sets priority, so an app's display affinity outranks even frames that did
        // carry real pixels.
        var ev = new List<string>();

        // Set by the application via SetWindowDisplayAffinity(WDA_EXCLUDEFROMCAPTURE) - an API the
        // OS explicitly offers apps. We respect it and report it, never try to bypass it. This
        // outranks the permission / anti-cheat causes since the cause here is the app itself.
        if (i.Affinity != 0 && !i.Minimized && !i.Cloaked)
        {
            ev.Add($"display affinity 0x{i.Affinity:X} is set by the app: it asks not to be captured (respected, never bypassed)");
            if (i.MonitorHasRealPixels) ev.Add("the monitor itself is readable");

            return new CauseVerdict(ScreenCause.DisplayAffinity, i.MonitorHasRealPixels ? 0.97 : 0.95, ev.ToArray());
        }

        // Real pixels here stop every failure check below, including the minimised and cloaked
        // ones.
        if (AnyRealPixels(i.Outcomes))
            return new CauseVerdict(ScreenCause.Ok, 1.0, new[] { "real pixels received" });

        if (i.Minimized)
            return new CauseVerdict(ScreenCause.Occluded, 0.97, new[] { "window is minimised" });

        if (i.Cloaked)
            return new CauseVerdict(ScreenCause.Occluded, 0.9, new[] { "window is cloaked (another desktop / hidden by the shell)" });

        // Up to 10% non-black frames still counts as black: 20 frames with 18 black qualifies, 17
        // does not. A backend with zero frames counts too. Both flags are false when there are no
        // outcomes.
        var blackEverywhere = i.Outcomes.Count > 0 && i.Outcomes.All(x => x.Frames == 0 || x.BlackFrames >= x.Frames * 0.9);
        var failedEverywhere = i.Outcomes.Count > 0 && i.Outcomes.All(x => x.Frames == 0);
        var deviceError = i.Outcomes.Any(x => x.DeviceError);
        var accessDenied = i.Outcomes.Any(x => x.AccessDenied);
        // One backend that did create is tolerated: with 4 outcomes, 3 failures suffice. Math.Max
        // keeps the threshold at 1, so an empty list is never create-denied.
        var createDenied = i.Outcomes.Count(x => x.CreateFailed || x.NotSupported) >= Math.Max(1, i.Outcomes.Count - 1);

        // Exclusive fullscreen: the compositor steps aside, the overlay is skipped, and on most
        // stacks the frame is simply handed to a path a capture session cannot see.
        bool exclusive = i.Mode == PresentationMode.FullscreenExclusive;
        // With no outcomes, exclusive mode alone is enough, because blackEverywhere is false for
        // an empty list.
        if (exclusive && (blackEverywhere || i.Outcomes.Count == 0))
        {
            ev.Add("presentation mode is exclusive fullscreen");
            if (i.DisplayModeChanged) ev.Add("the display mode changed");
            if (blackEverywhere) ev.Add("every backend returns black or nothing");

            return new CauseVerdict(ScreenCause.ExclusiveFullscreen, i.DisplayModeChanged ? 0.95 : 0.85, ev.ToArray());
        }

        if (i.Mode == PresentationMode.FullscreenFlip && blackEverywhere)
        {
            return new CauseVerdict(ScreenCause.HdrOrProtected, 0.7,
                new[] { "presentation reports protected output and the picture is black" });
        }

        bool deniedComposed = accessDenied && !deviceError;
        // Access denial points to a protected surface only in composed or windowed-flip modes, and
        // only when no device error was reported.
        if (deniedComposed) deniedComposed = i.Mode is PresentationMode.WindowedFlip or PresentationMode.Composed;
        if (deniedComposed && blackEverywhere && i.AntiCheat is null)
        {
            ev.Add("desktop duplication was denied access (protected / secure surface)");

            return new CauseVerdict(ScreenCause.HdrOrProtected, 0.6, ev.ToArray());
        }

        // A single backend flag is enough, so this check comes after the protected-surface case
        // but before the adapter and anti-cheat cases.
        if (deviceError)
        {
            ev.Add("device removed / reset / access lost reported repeatedly");

            return new CauseVerdict(ScreenCause.DeviceRemoved, 0.75, ev.ToArray());
        }

        // Excluding accessDenied keeps permission failures from being read as an adapter problem.
        if (i.MultiGpu && createDenied && !accessDenied)
        {
            ev.Add("more than one graphics adapter");
            ev.Add("capture could not be created for the output / window on any adapter");

            return new CauseVerdict(ScreenCause.Adapter, 0.65, ev.ToArray());
        }

        if (i.AntiCheat is not null && blackEverywhere)
        {
            ev.Add($"anti-cheat service running ({i.AntiCheat})");
            ev.Add("every OS capture path returns black or nothing");
            if (i.MonitorHasRealPixels) ev.Add("the rest of the monitor is readable");

            return new CauseVerdict(ScreenCause.AntiCheatOrDrm, i.MonitorHasRealPixels ? 0.7 : 0.55, ev.ToArray());
        }

        // This is reached when exclusive mode holds but the outcomes were neither empty nor all
        // black, so confidence falls from 0.85 to 0.6.
        if (i.Mode == PresentationMode.FullscreenExclusive)
            return new CauseVerdict(ScreenCause.ExclusiveFullscreen, 0.6, new[] { "presentation mode looks exclusive" });

        // Occlusion is inferred only when less than half the region is visible and a Dxgi or
        // WgcMonitor backend was among those tried.
        if (i.RoiVisible < 0.5 && i.Outcomes.Any(x => x.Backend is GrabBackend.Dxgi or GrabBackend.WgcMonitor))
            return new CauseVerdict(ScreenCause.Occluded, 0.6, new[] { "window mostly covered" });

        // When neither flag holds, the Unknown verdict carries an empty evidence array.
        if (blackEverywhere || failedEverywhere) ev.Add("no backend produced real pixels");

        return new CauseVerdict(ScreenCause.Unknown, 0.3, ev.ToArray());
    }
}
