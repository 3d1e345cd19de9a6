using System.Drawing;
using Evralix.Capture.Desktop;
using Evralix.Capture.Grab;
using Evralix.Capture.Screen;
using Evralix.Core;
using Xunit;

namespace Evralix.Tests.Capture;

public class ScreenTests
{
    static byte[] Fill(int w, int h, byte v)
    {
        var px = new byte[w * h * 4];
        for (var i = 0; i < px.Length; i += 4) { px[i] = px[i + 1] = px[i + 2] = v; px[i + 3] = 255; }
        return px;
    }

    [Fact]
    public void FrameClassifier_tells_black_and_blank_from_a_normal_frame()
    {
        Assert.Equal(FrameKind.Black, FrameClassifier.Classify(Fill(320, 200, 3), 320, 200).Kind);
        Assert.Equal(FrameKind.Blank, FrameClassifier.Classify(Fill(320, 200, 128), 320, 200).Kind);
        var px = OcrTests.Render(OcrTests.Chat, out var w, out var h);
        var v = FrameClassifier.Classify(px, w, h);
        Assert.Equal(FrameKind.Normal, v.Kind);
        Assert.False(v.Failed);
    }

    static CauseInputs In(PresentationMode mode = PresentationMode.Windowed, uint affinity = 0, bool minimized = false,
        string? antiCheat = null, params BackendOutcome[] o) =>
        new(mode, affinity, minimized, false, 1, o, antiCheat, false, false);

    static readonly BackendOutcome Black = new(GrabBackend.Wgc, 5, 5, 5, 0);

    [Fact]
    public void CauseClassifier_names_the_reason_pixels_were_not_had()
    {
        Assert.Equal(ScreenCause.DisplayAffinity, CauseClassifier.Classify(In(affinity: 0x11, o: Black)).Cause);
        Assert.Equal(ScreenCause.Ok, CauseClassifier.Classify(In(o: new BackendOutcome(GrabBackend.Wgc, 5, 5, 1, 0))).Cause);
        Assert.Equal(ScreenCause.Occluded, CauseClassifier.Classify(In(minimized: true, o: Black)).Cause);
        Assert.Equal(ScreenCause.ExclusiveFullscreen, CauseClassifier.Classify(In(PresentationMode.ExclusiveFullscreen, o: Black)).Cause);
        Assert.Equal(ScreenCause.AntiCheatOrDrm, CauseClassifier.Classify(In(antiCheat: "AC", o: Black)).Cause);
        Assert.Equal(ScreenCause.DeviceRemoved,
            CauseClassifier.Classify(In(o: new BackendOutcome(GrabBackend.Dxgi, 5, 0, 0, 5, DeviceError: true))).Cause);
        Assert.Equal(ScreenCause.Unknown, CauseClassifier.Classify(In(o: Black)).Cause);
        // the detector's spellings reach the classifier's flip and composed branches
        Assert.Equal(ScreenCause.HdrOrProtected, CauseClassifier.Classify(In(PresentationMode.IndependentFlip, o: Black)).Cause);
        Assert.Equal(ScreenCause.HdrOrProtected, CauseClassifier.Classify(In(o: Black with { AccessDenied = true })).Cause);
    }

    [Fact]
    public void ScreenAvailabilityTracker_confirms_after_a_while_and_clears_after_readable_frames()
    {
        var tr = new ScreenAvailabilityTracker();
        var changes = 0;
        tr.Changed += () => changes++;
        var t = new DateTimeOffset(2025, 5, 1, 18, 0, 0, TimeSpan.Zero);
        var ex = new CauseVerdict(ScreenCause.ExclusiveFullscreen, 0.9, new[] { "exclusive" });
        var ok = new CauseVerdict(ScreenCause.Ok, 1, new[] { "real pixels" });
        string[] b = { "wgc" };

        tr.Report("Game.exe", ex, PresentationMode.ExclusiveFullscreen, b, t);
        tr.Report("game", ex, PresentationMode.ExclusiveFullscreen, b, t.AddSeconds(9));
        Assert.Null(tr.For("game"));
        tr.Report("game", ex, PresentationMode.ExclusiveFullscreen, b, t.AddSeconds(10));
        Assert.Equal(ScreenCause.ExclusiveFullscreen, tr.For("GAME.EXE")!.Cause);
        Assert.Equal(t, tr.For("game")!.Since);
        Assert.Equal(1, changes);

        tr.Report("game", ok, PresentationMode.Windowed, b, t.AddSeconds(20));
        tr.Report("game", ok, PresentationMode.Windowed, b, t.AddSeconds(24));
        Assert.NotNull(tr.For("game"));
        tr.Report("game", ok, PresentationMode.Windowed, b, t.AddSeconds(25));
        Assert.Null(tr.For("game"));
        Assert.Empty(tr.Unavailable);
        Assert.Equal(2, changes);
        Assert.True(tr.WasUnavailable("game", t.AddSeconds(15), t.AddSeconds(16)));
        Assert.False(tr.WasUnavailable("game", t.AddSeconds(21), t.AddSeconds(30)));

        tr.Report("other", ex with { Cause = ScreenCause.DisplayAffinity }, PresentationMode.Windowed, b, t, fact: true);
        tr.Report("other", ex with { Cause = ScreenCause.DisplayAffinity }, PresentationMode.Windowed, b, t.AddSeconds(2), fact: true);
        Assert.Equal(ScreenCause.DisplayAffinity, tr.During("other", t, t.AddSeconds(3))!.Cause);
    }

    static WindowInfo Win(int z, Rectangle r, bool minimized = false, int alpha = 255) =>
        new((IntPtr)(100 + z), 1, "p.exe", "t", "c", r, r, z, minimized, false, false, false, false, alpha < 255, false, alpha, IntPtr.Zero, 96, false);

    [Fact]
    public void Occlusion_counts_the_union_of_windows_above_only()
    {
        var target = Win(2, new Rectangle(0, 0, 100, 100));
        var all = new[]
        {
            Win(0, new Rectangle(50, 0, 100, 100)), Win(1, new Rectangle(60, 0, 100, 50)),
            Win(3, new Rectangle(0, 0, 50, 100)),                                             // below the target
            Win(1, new Rectangle(0, 0, 20, 20), minimized: true), Win(1, new Rectangle(0, 80, 20, 20), alpha: 5),
            target,
        };
        var v = Occlusion.Compute(target, all, new Rectangle(0, 0, 100, 100));
        Assert.Equal(0.5, v.Fraction, 6);
        Assert.Equal(2, v.Occluders.Count);
        Assert.False(v.FullyVisible);

        var layout = new MonitorLayout(new[] { new MonitorInfoEx(1, new Rectangle(0, 0, 25, 1000), 96, true) });
        Assert.Equal(0.25, Occlusion.Compute(target, all, new Rectangle(0, 0, 100, 100), layout).Fraction, 6);
    }
}
