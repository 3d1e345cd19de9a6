using System.Drawing;
using System.Runtime.InteropServices;
using Evralix.Capture.Native;

namespace Evralix.Capture.Desktop;

/// <summary>Per-monitor info in real device pixels (per-monitor DPI awareness assumed).</summary>
public sealed record MonitorInfoEx(nint Handle, Rectangle Bounds, uint Dpi, bool Primary)
{
    public double Scale => Dpi / 96.0;
    public bool Portrait => Bounds.Height > Bounds.Width;
}

/// <summary>Snapshot of the display layout; rebuild when <see cref="Signature"/> changes.</summary>
public sealed class MonitorLayout
{
    public IReadOnlyList<MonitorInfoEx> Monitors { get; }
    public Rectangle VirtualScreen { get; }
    public string Signature { get; }

    public MonitorLayout(IEnumerable<MonitorInfoEx> monitors)
    {
        // Sorting makes the signature independent of enumeration order, and the closest-center
        // fallback picks the leftmost, then topmost, monitor on ties.
        Monitors = monitors.OrderBy(m => m.Bounds.X).ThenBy(m => m.Bounds.Y).ToList();
        VirtualScreen = Monitors.Count == 0
            ? Rectangle.Empty
            : Monitors.Select(m => m.Bounds).Aggregate(Rectangle.Union);
        // Any change to a handle, bounds, DPI or the primary flag alters this string, which
        // LayoutWatcher compares.
        Signature = string.Join(";", Monitors.Select(m =>
            $"{m.Handle}:{m.Bounds.X},{m.Bounds.Y},{m.Bounds.Width},{m.Bounds.Height}@{m.Dpi}{(m.Primary ? "P" : "")}"));
    }

    /// <summary>Monitor with the largest overlap with <paramref name="r"/> (window / text-box semantics); center fallback.</summary>
    public MonitorInfoEx? MonitorOf(Rectangle r)
    {
        if (Monitors.Count == 0) return null;
        MonitorInfoEx? best = null;
        // Starting at -1 lets a zero-overlap monitor become best, but only a positive overlap is
        // returned below.
        long bestOv = -1;
        foreach (var m in Monitors)
        {
            var ov = Rectangle.Intersect(m.Bounds, r);
            long a = ov.IsEmpty ? 0 : (long)ov.Width * ov.Height;
            if (a > bestOv) { bestOv = a; best = m; }
        }
        if (bestOv > 0) return best;
        // No overlap with any monitor (detached/parked state): closest center.
        var cx = r.X + r.Width / 2.0; var cy = r.Y + r.Height / 2.0;
        // Squared distance is enough for ordering, and OrderBy is stable, so equal distances keep
        // the sorted order.
        return Monitors.OrderBy(m => Math.Pow(m.Bounds.X + m.Bounds.Width / 2.0 - cx, 2)
                                  + Math.Pow(m.Bounds.Y + m.Bounds.Height / 2.0 - cy, 2)).First();
    }

    public IReadOnlyList<MonitorInfoEx> MonitorsTouching(Rectangle r) =>
        Monitors.Where(m => m.Bounds.IntersectsWith(r)).ToList();

    public bool Spans(Rectangle r) => MonitorsTouching(r).Count > 1;

    /// <summary>Virtual-screen rect clipped to that monitor, expressed in monitor-local coordinates (for CropAndScale source rect).</summary>
    public Rectangle ToMonitorLocal(MonitorInfoEx m, Rectangle virtualRect)
    {
        var clip = Rectangle.Intersect(m.Bounds, virtualRect);
        // Offset changes the local copy only; with no intersection the result has zero size.
        clip.Offset(-m.Bounds.X, -m.Bounds.Y);
        return clip;
    }

    /// <summary>ROI (client fractions) → ABSOLUTE physical pixels (DPI-aware process required). Caller converts to monitor-local.</summary>
    public static Rectangle RoiToPhysical(Rectangle client, double x, double y, double w, double h, uint dpi = 96)
    {
        // Minimum size of 16px at 96 DPI, scaled with the monitor DPI.
        int minW = (int)Math.Round(16.0 * dpi / 96.0);
        int px = client.X + (int)Math.Round(x * client.Width);
        int py = client.Y + (int)Math.Round(y * client.Height);
        // The minimum applies to both sides: at 144 DPI it is 24, so w=0.001 on a 1000px client
        // gives 24px. The final clip can still cut it smaller near a client edge.
        int pw = Math.Max(minW, (int)Math.Round(w * client.Width));
        int ph = Math.Max(minW, (int)Math.Round(h * client.Height));
        return Rectangle.Intersect(new Rectangle(px, py, pw, ph), client);
    }
}

/// <summary>Monitor enumeration via Win32. All rects are PHYSICAL device pixels (requires <see cref="DpiAwareness.EnsurePerMonitorV2"/>).</summary>
public sealed class Win32MonitorSource : IMonitorSource
{
    public MonitorLayout Current()
    {
        var list = new List<MonitorInfoEx>();
        NativeMethods.EnumDisplayMonitors(0, 0, (nint h, nint hdc, ref NativeMethods.RECT r, nint d) =>
        {
            var mi = new NativeMethods.MONITORINFO { cbSize = Marshal.SizeOf<NativeMethods.MONITORINFO>() };
            NativeMethods.GetMonitorInfoW(h, ref mi);
            uint dpi = 96;
            try
            {
                // Only a success result with nonzero DPI replaces the 96 default, and exceptions
                // are swallowed so every monitor is still listed.
                if (NativeMethods.GetDpiForMonitor(h, NativeMethods.MDT_EFFECTIVE_DPI, out uint dx, out _) == 0 && dx > 0) dpi = dx;
            }
            catch { }
            var rc = mi.rcMonitor;
            list.Add(new MonitorInfoEx(h, new Rectangle(rc.Left, rc.Top, rc.Width, rc.Height), dpi,
                (mi.dwFlags & NativeMethods.MONITORINFOF_PRIMARY) != 0));
            return true;
        }, 0);
        return new MonitorLayout(list);
    }
}

/// <summary>Keeps the current display layout and reports monitor geometry / DPI changes on <see cref="Refresh"/>.</summary>
public sealed class LayoutWatcher
{
    private readonly IMonitorSource _src;
    public MonitorLayout Layout { get; private set; }
    private string _last = "";
    public LayoutWatcher(IMonitorSource src) { _src = src; Layout = src.Current(); _last = Layout.Signature; }
    /// <summary>Returns true when the layout signature (monitor geometry or DPI) changed.</summary>
    public bool Refresh()
    {
        var l = _src.Current();
        bool changed = l.Signature != _last;
        // The stored signature is replaced on every call, so a change is reported by one call
        // only.
        Layout = l; _last = l.Signature;
        return changed;
    }
}
