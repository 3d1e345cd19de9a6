using System.Drawing;
using System.Runtime.CompilerServices;
using Evralix.Capture.Grab;
using Evralix.Capture.Virtual;
using Evralix.Core;
using Xunit;

namespace Evralix.Tests.Capture;

public class VirtualDesktopTests
{
    static string Fixture([CallerFilePath] string src = "") => Path.Combine(Path.GetDirectoryName(src)!, "vdesk");

    static (byte B, byte G, byte R) At(byte[] px, int w, int x, int y) => (px[(y * w + x) * 4], px[(y * w + x) * 4 + 1], px[(y * w + x) * 4 + 2]);

    [Fact]
    public void VirtualDesktop_loads_windows_timeline_and_frames_and_the_host_composes_them()
    {
        var d = new VirtualDesktop(Fixture());
        Assert.Equal(new DateTimeOffset(2025, 5, 1, 18, 0, 0, TimeSpan.Zero), d.OriginWall);
        Assert.Equal(new[] { "Game.exe", "Chatter.exe", "helper.exe" }, d.RunningProcesses);

        var s0 = d.At(0);
        Assert.Equal(new[] { "chat", "game" }, s0.Windows.Select(w => w.Id));
        Assert.Equal("chat", s0.Foreground);
        Assert.Equal(new Rectangle(100, 80, 640, 400), s0.Window("chat")!.Rect);
        Assert.True(s0.Window("game")!.Fullscreen);
        var s5 = d.At(5000);
        Assert.Equal(new[] { "game", "chat" }, s5.Windows.Select(w => w.Id));
        Assert.Equal(("game", "Game - Server"), (s5.Foreground, s5.Window("game")!.Title));
        Assert.Null(d.At(9000).Window("chat"));

        Assert.Equal(0, d.FrameTimeAt("chat", 4999));
        Assert.Equal(5000, d.FrameTimeAt("chat", 6000));
        var f = d.ScaledFrameAt("chat", 100, 64, 40)!;
        Assert.Equal((64, 40, 64 * 40 * 4), (f.Width, f.Height, f.Pixels.Length));
        Assert.Equal(((byte)200, (byte)60, (byte)40), At(f.Pixels, 64, 30, 20));

        using var host = new VirtualDesktopHost(Fixture(), new VirtualClock(d.OriginWall, 0), autoPollTracker: false);
        Assert.Equal("Chatter.exe", host.Tracker.Current!.ProcessName);
        Assert.Equal("Chat Co", host.ProcessMetadata.ForProcess("chatter")!.Publisher);
        var geo = host.GeometryOf(host.HwndOf("chat"))!.Value;
        using var screen = host.CreateBackend(GrabBackend.Dxgi, null, geo)!;
        var g = screen.Grab(new Rectangle(0, 0, 1280, 720), 0, 100)!;
        Assert.Equal(((byte)200, (byte)60, (byte)40), At(g.Pixels, 1280, 300, 300));   // the chat window on top
        Assert.Equal(((byte)40, (byte)40, (byte)200), At(g.Pixels, 1280, 900, 600));   // the game around it
        host.Clock.Advance(TimeSpan.FromSeconds(5));
        Assert.Equal(((byte)40, (byte)40, (byte)200), At(screen.Grab(new Rectangle(0, 0, 1280, 720), 0, 100)!.Pixels, 1280, 300, 300));
    }
}
