/*
 * Emulates capture sessions over the virtual desktop. The window grabber crops one window's
 * current frame, and the monitor grabber composites a monitor. Their Sequence values feed
 * DirtyArea, which reports the whole requested rect as changed whenever the sequence moves.
 */
using System.Drawing;
using Evralix.Capture.Desktop;

namespace Evralix.Capture.Virtual;

/// <summary>
/// a WGC session on one window: returns that window's frame at the current instant. Capture-blind windows
/// are painted black. A destroyed window's session is Lost.
/// </summary>
public sealed class VirtualWindowGrabber(VirtualDesktopHost host, string windowId, string name) : Evralix.Capture.Grab.IFrameGrabber
{
    public string Name { get; } = name;
    public bool Lost { get; private set; }
    public long Sequence
    {
        get
        {
            var ms = host.Clock.ElapsedMs;
            var w = host.Desktop.At(ms).Window(windowId);
            // minimised/destroyed windows don't redraw
            return w == null || w.Minimized ? -1 : host.Desktop.FrameTimeAt(windowId, ms) ?? -1;
        }
    }

    public Evralix.Capture.Grab.GrabbedRegion? Grab(System.Drawing.Rectangle screenRect, nint hwnd, int timeoutMs)
    {
        // The call is counted before any early return, so failed grabs are counted too.
        host.Count(Name);
        var ms = host.Clock.ElapsedMs;
        var snap = host.Desktop.At(ms);
        var w = snap.Window(windowId);
        if (w == null) { Lost = true; return null; }
        if (w.Minimized) return null; // the session stays, but there is nothing to grab
        var f = host.Desktop.ScaledFrameAt(windowId, ms, w.Rect.Width, w.Rect.Height);
        if (f == null) return null;
        // The screen rect is moved into window-local coordinates and clipped to the frame. For
        // example, screen (150,80,100,100) on a window at (100,50) becomes (50,30,100,100); the
        // result is then shifted back to screen coordinates.
        var rect = System.Drawing.Rectangle.Intersect(new System.Drawing.Rectangle(screenRect.X - w.Rect.X, screenRect.Y - w.Rect.Y, screenRect.Width, screenRect.Height),
            new System.Drawing.Rectangle(0, 0, f.Width, f.Height));
        if (rect.Width < 1 || rect.Height < 1) return null;
        if (w.CaptureBlind)
            return new(BlackBgra(rect.Width, rect.Height), rect.Width, rect.Height, new System.Drawing.Rectangle(rect.X + w.Rect.X, rect.Y + w.Rect.Y, rect.Width, rect.Height));
        return new(Evralix.Capture.Ocr.ImagePreprocessor.Crop(f.Pixels, f.Width, f.Height, rect.X, rect.Y, rect.Width, rect.Height), rect.Width, rect.Height,
            new System.Drawing.Rectangle(rect.X + w.Rect.X, rect.Y + w.Rect.Y, rect.Width, rect.Height));
    }

    public static byte[] BlackBgra(int w, int h)
    {
        var p = new byte[w * h * 4];
        // All colour bytes stay zero, and only every fourth byte (alpha) is set to 255.
        for (var i = 3; i < p.Length; i += 4) p[i] = 255;
        return p;
    }

    public long DirtyArea(Rectangle screenRect, ref long cursor)
    {
        var s = Sequence;
        // A change counts the full rect, so 640x480 gives 307200; the long cast keeps large rects
        // from overflowing int.
        var d = s != cursor ? (long)screenRect.Width * screenRect.Height : 0;
        cursor = s;
        return d;
    }
    public void Dispose() { }
}

/// <summary>a DXGI/Screen/WGC-Monitor session: composites every window intersecting the monitor</summary>
public sealed class VirtualMonitorGrabber(VirtualDesktopHost host, int monitorId, string name = "dxgi-dd") : Evralix.Capture.Grab.IFrameGrabber
{
    public string Name { get; } = name;
    /// <summary>
    /// The session counts as lost as soon as the current snapshot has no monitor with this id.
    /// </summary>
    public bool Lost => host.Desktop.At(host.Clock.ElapsedMs).Monitors.All(m => m.Id != monitorId);
    private long _seq;
    private string _lastSig = "";
    /// <summary>
    /// sequence moves only when what is on the desktop moves, so a still image is not reported as a change
    /// on every poll
    /// </summary>
    public long Sequence
    {
        get
        {
            var ms = host.Clock.ElapsedMs;
            var snap = host.Desktop.At(ms);
            var sb = new System.Text.StringBuilder();
            // The signature holds this monitor's geometry plus every non-minimized window's id,
            // rect and frame time, including windows on other monitors.
            foreach (var m in snap.Monitors.Where(m => m.Id == monitorId)) sb.Append(m.X).Append(',').Append(m.Y).Append(',').Append(m.W).Append(',').Append(m.H).Append('|');
            foreach (var w in snap.Windows)
                if (!w.Minimized) sb.Append(w.Id).Append('@').Append(w.Rect.X).Append(',').Append(w.Rect.Y).Append(',').Append(w.Rect.Width).Append(',').Append(w.Rect.Height).Append(':').Append(host.Desktop.FrameTimeAt(w.Id, ms)).Append(';');
            var sig = sb.ToString();
            // The lock keeps concurrent readers from each incrementing _seq for the same change.
            lock (this) { if (sig != _lastSig) { _lastSig = sig; _seq++; } return _seq; }
        }
    }

    public Evralix.Capture.Grab.GrabbedRegion? Grab(Rectangle screenRect, nint hwnd, int timeoutMs)
    {
        host.Count(Name);
        var snap = host.Desktop.At(host.Clock.ElapsedMs);
        var mon = snap.Monitors.FirstOrDefault(m => m.Id == monitorId);
        // Once the monitor disappears, grabs return null.
        if (mon == null) return null;
        return Compositor.Compose(host.Desktop, snap, screenRect, mon);
    }

    public long DirtyArea(Rectangle screenRect, ref long cursor)
    {
        var s = Sequence;
        var d = s != cursor ? (long)screenRect.Width * screenRect.Height : 0;
        cursor = s;
        return d;
    }
    public void Dispose() { }
}
