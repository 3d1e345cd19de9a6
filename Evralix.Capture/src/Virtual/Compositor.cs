/*
 * Builds one screen image from the virtual desktop. It fills a buffer with the opaque background
 * colour, then copies each visible window's frame for the snapshot's instant into it. Each frame
 * is clipped to the requested region and, when a monitor is given, to that monitor. Capture-blind
 * windows are painted as opaque black.
 */
using System.Drawing;
using Evralix.Capture.Desktop;
using Evralix.Capture.Grab;

namespace Evralix.Capture.Virtual;

/// <summary>
/// DXGI/Screen/WGC-Monitor backends: paints the windows visible on a monitor at this instant, bottom-most
/// first, exactly as the desktop composites them.
/// </summary>
public static class Compositor
{
    public static readonly (byte R, byte G, byte B) Background = (32, 32, 32);

    public static GrabbedRegion? Compose(VirtualDesktop desk, VSnapshot snap, Rectangle region, VMonitor? monitor)
    {
        // Without a monitor, the clipping bounds are the union of every monitor in the snapshot.
        var whole = monitor?.Bounds ?? snap.Monitors.Select(m => m.Bounds).Aggregate(Rectangle.Union);
        var rect = Rectangle.Intersect(region, whole);
        if (rect.Width < 1 || rect.Height < 1) return null;
        var px = new byte[rect.Width * rect.Height * 4];
        for (var i = 0; i < px.Length; i += 4) { px[i] = Background.R; px[i + 1] = Background.G; px[i + 2] = Background.B; px[i + 3] = 255; }
        // Walking the window list in reverse means the entries listed first are copied last, so
        // they end up on top.
        foreach (var w in snap.Windows.AsEnumerable().Reverse())
        {
            if (w.Minimized || w.Tool) continue;
            var wr = Rectangle.Intersect(monitor != null ? Rectangle.Intersect(w.Rect, monitor.Bounds) : w.Rect, rect);
            if (wr.IsEmpty) continue;
            var frame = desk.ScaledFrameAt(w.Id, snap.TMs, w.Rect.Width, w.Rect.Height);
            if (frame == null) continue;
            if (w.CaptureBlind) frame = new(VirtualWindowGrabber.BlackBgra(frame.Width, frame.Height), frame.Width, frame.Height, frame.TMs);
            // Offsets are row-major at 4 bytes per pixel. For example, a window at (100,50) with
            // width 200, fully inside a 1920-wide rect at (0,0), copies its row y from source byte
            // y*800 to destination byte ((50+y)*1920+100)*4, 800 bytes per row.
            for (var y = 0; y < wr.Height; y++)
                Buffer.BlockCopy(frame.Pixels, ((wr.Y - w.Rect.Y + y) * frame.Width + (wr.X - w.Rect.X)) * 4,
                                 px, ((wr.Y - rect.Y + y) * rect.Width + (wr.X - rect.X)) * 4, wr.Width * 4);
        }
        return new(px, rect.Width, rect.Height, rect);
    }
}
