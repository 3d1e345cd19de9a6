/*
 * Measures how much of a region of interest stays visible once windows above a target window are
 * removed. Occluder frames are clipped to the region, and the area of their union is found with a
 * sweep-line. The monitor-aware overload reuses the occluder rectangles from the plain overload
 * and counts only the parts that lie on a monitor. Callers can test a text line box against the
 * returned occluded rectangles.
 */
using System.Drawing;

namespace Evralix.Capture.Desktop;

public sealed record Visibility(double Fraction, IReadOnlyList<WindowInfo> Occluders, IReadOnlyList<Rectangle> OccludedRects)
{
    /// <summary>
    /// A fraction of at least 0.999 still counts as fully visible, e.g. 999 of 1000 pixels.
    /// </summary>
    public bool FullyVisible => Fraction >= 0.999;
}

public static class Occlusion
{
    /// <summary>Windows with strictly smaller Z than <paramref name="target"/> (nearer the top in the enumerated list).</summary>
    public static IEnumerable<WindowInfo> Above(WindowInfo target, IEnumerable<WindowInfo> all)
        => all.Where(w => w.Hwnd != target.Hwnd && w.Z < target.Z);

    /// <summary>Visible fraction of <paramref name="roi"/> (intersected with target's frame) after removing occluders.</summary>
    public static Visibility Compute(WindowInfo target, IReadOnlyList<WindowInfo> all, Rectangle roi)
    {
        if (roi.Width <= 0 || roi.Height <= 0)
            return new Visibility(0, Array.Empty<WindowInfo>(), Array.Empty<Rectangle>());
        // An empty target frame means the whole ROI stands for the target.
        var tRect = target.Frame.IsEmpty ? roi : Rectangle.Intersect(roi, target.Frame);
        var occRects = new List<Rectangle>();
        var occ = new List<WindowInfo>();
        foreach (var w in Above(target, all))
        {
            if (!w.Occludes) continue;
            // Occluders are clipped to the ROI here; UnionArea later clips them again to the
            // target rectangle.
            var i = Rectangle.Intersect(w.Frame, roi);
            if (!i.IsEmpty) { occ.Add(w); occRects.Add(i); }
        }
        long roiArea = (long)roi.Width * roi.Height;
        long tArea = tRect.IsEmpty ? 0 : (long)tRect.Width * tRect.Height;
        long taRaw = Math.Max(0L, tArea - UnionArea(occRects, tRect));
        // The denominator is the full ROI, so ROI parts outside the target frame count as hidden.
        // For example, a 100x100 ROI with a frame covering its left half and no occluders gives
        // 0.5.
        double fr = Math.Clamp((double)taRaw / roiArea, 0, 1);
        return new Visibility(fr, occ, occRects);
    }

    /// <summary>Monitor-sum overload: sums per-monitor clipped areas so only parts of the ROI lying on a monitor count as visible.</summary>
    public static Visibility Compute(WindowInfo target, IReadOnlyList<WindowInfo> all, Rectangle roi, MonitorLayout layout)
    {
        var vis = Compute(target, all, roi);
        if (layout.Monitors.Count == 0 || roi.Width <= 0 || roi.Height <= 0) return vis;
        var tRect = target.Frame.IsEmpty ? roi : Rectangle.Intersect(roi, target.Frame);
        long ta = 0;
        foreach (var m in layout.Monitors)
        {
            // Each monitor's share of the target rectangle is measured separately, so target area
            // off every monitor adds nothing.
            var mi = Rectangle.Intersect(tRect, m.Bounds);
            if (mi.IsEmpty) continue;
            long occ = UnionArea(vis.OccludedRects, mi);
            ta += (long)mi.Width * mi.Height - occ;
        }
        double fr = (double)ta / ((double)roi.Width * roi.Height);
        return vis with { Fraction = Math.Clamp(fr, 0, 1) };
    }

    /// <summary>Exact Klee union-of-rectangles area (sweep-line), clipped to <paramref name="clip"/>.</summary>
    public static long UnionArea(IEnumerable<Rectangle> rects, Rectangle clip)
    {
        var rs = rects.Select(r => Rectangle.Intersect(r, clip)).Where(r => !r.IsEmpty).ToList();
        if (rs.Count == 0) return 0;
        // The sorted distinct left and right edges split the plane into vertical slabs, and each
        // slab's covered height is constant.
        var xs = rs.SelectMany(r => new[] { r.Left, r.Right }).Distinct().OrderBy(v => v).ToList();
        long area = 0;
        for (int i = 0; i + 1 < xs.Count; i++)
        {
            int x0 = xs[i], x1 = xs[i + 1];
            var spans = rs.Where(r => r.Left < x1 && r.Right > x0)
                          .Select(r => (s: r.Top, e: r.Bottom)).OrderBy(s => s.s).ToList();
            // int.MinValue marks that no y interval is open yet.
            long cov = 0; int cs = int.MinValue, ce = int.MinValue;
            foreach (var (s, e) in spans)
            {
                if (cs == int.MinValue) { cs = s; ce = e; continue; }
                // A new interval starts only when there is a real gap; touching intervals (s ==
                // ce) merge. For example, spans (0,10), (5,20), (30,40) cover 20 + 10 = 30.
                if (s > ce) { cov += ce - cs; cs = s; ce = e; }
                else ce = Math.Max(ce, e);
            }
            if (cs != int.MinValue) cov += ce - cs;
            area += cov * (x1 - x0);
        }
        return area;
    }

    /// <summary>Line-box ∩ OccludedRects ⇒ occluded glyph (terminal "occlusion" reason).</summary>
    public static bool TouchesOccluded(Rectangle lineBoxVirtual, IReadOnlyList<Rectangle> occludedRects)
        => occludedRects.Any(r => r.IntersectsWith(lineBoxVirtual));
}
