namespace Evralix.Capture.Ocr;

using System.Drawing;

/// <summary>
/// Horizontal-band segmentation for list-like screens where every row shares one background.
/// Each text row carries a stable run of vertical edges. Rows are found from the row-edge
/// profile and padded above and below. Bands that are oversized are split at sparse interior
/// minima, so two adjacent rows can never be read as one. The unit for that split is the row
/// pitch, or the median band height when no pitch is found.
/// </summary>
public static class RowSegmenter
{
    /// <summary>
    /// For a candidate icon bbox, the fraction of the pixels in its outer ring of width <paramref name="r"/> that are
    /// already marked: a real icon is drawn on a near-uniform panel, so its ring is
    /// panel (~0); a marooned glyph sits in the middle of a table, so its ring is mostly other text
    /// marks. Low &rArr; mask it; high &rArr; leave it.
    /// </summary>
    private static double RingEdgeShare(bool[] d, int w, int h, int x0, int y0, int x1, int y1, int r)
    {
        int tot = 0, marked = 0;
        for (var y = Math.Max(0, y0 - r); y <= Math.Min(h - 1, y1 + r); y++)
        for (var x = Math.Max(0, x0 - r); x <= Math.Min(w - 1, x1 + r); x++)
        {
            if (x >= x0 && x <= x1 && y >= y0 && y <= y1) continue;
            tot++;
            if (d[y * w + x]) marked++;
        }
        return tot == 0 ? 1.0 : (double)marked / tot;
    }

    /// <summary>
    /// Mask small icons (status/unread dots, crowns) that sit inside or just left of a row.
    /// WinRT will otherwise emit the icon as words like "8 1 2 2 f ‚". That glyph noise also
    /// distorts the row edge-density profile and can change which lines we return. A 4-connected
    /// component is only removed when all of these hold:
    /// - it is compact and at least 24px tall;
    /// - it is clearly taller than typical glyphs;
    /// - it is dense enough;
    /// - it contains fewer than three other components;
    /// - it has a mostly unmarked ring around it.
    /// </summary>
    internal static void NeutraliseIcons(byte[] luma, int w, int h, int thr)
    {
        // presence mask from horizontal and vertical luma edges, dilated by one pixel
        var present = new bool[w * h];
        for (var y = 0; y < h; y++)
        for (var x = 0; x < w; x++)
            if ((x + 1 < w && Math.Abs(luma[y * w + x + 1] - luma[y * w + x]) > thr)
             || (y + 1 < h && Math.Abs(luma[(y + 1) * w + x] - luma[y * w + x]) > thr))
            {
                for (var yy = Math.Max(0, y - 1); yy <= Math.Min(h - 1, y + 1); yy++)
                    for (var xx = Math.Max(0, x - 1); xx <= Math.Min(w - 1, x + 1); xx++) present[yy * w + xx] = true;
            }

        // connected components of the presence mask with their bbox and pixel count
        var seen = new bool[w * h];
        var comps = new List<(int X0, int Y0, int X1, int Y1, int Count)>();
        var stack = new Stack<int>();
        for (var s = 0; s < present.Length; s++)
        {
            if (!present[s] || seen[s]) continue;
            var minX = int.MaxValue; var minY = int.MaxValue; var maxX = 0; var maxY = 0; var cnt = 0;
            stack.Push(s); seen[s] = true;
            while (stack.Count > 0)
            {
                var i = stack.Pop();
                var x = i % w; var y = i / w;
                cnt++;
                if (x < minX) minX = x; if (x > maxX) maxX = x;
                if (y < minY) minY = y; if (y > maxY) maxY = y;
                if (x > 0 && present[i - 1] && !seen[i - 1]) { seen[i - 1] = true; stack.Push(i - 1); }
                if (x < w - 1 && present[i + 1] && !seen[i + 1]) { seen[i + 1] = true; stack.Push(i + 1); }
                if (y > 0 && present[i - w] && !seen[i - w]) { seen[i - w] = true; stack.Push(i - w); }
                if (y < h - 1 && present[i + w] && !seen[i + w]) { seen[i + w] = true; stack.Push(i + w); }
            }
            if (cnt >= 24) comps.Add((minX, minY, maxX, maxY, cnt));
        }
        if (comps.Count < 4) return;
        var heights = comps.Select(c => c.Y1 - c.Y0 + 1).OrderBy(v => v).ToList();
        var typical = heights[(int)(heights.Count * 0.6)]; // dominant glyph height
        foreach (var icon in comps)
        {
            var ih = icon.Y1 - icon.Y0 + 1;
            var iw = icon.X1 - icon.X0 + 1;
            if (ih < 24 || ih < 1.8 * typical || iw > 3 * ih || iw < 0.35 * ih
                || icon.Count < 0.10 * iw * ih) continue;
            var inside = 0;
            foreach (var other in comps)
            {
                if (other == icon) continue;
                if (other.X0 >= icon.X0 && other.X1 <= icon.X1 && other.Y0 >= icon.Y0 && other.Y1 <= icon.Y1) inside++;
            }
            if (inside >= 3) continue;
            // a real icon is drawn ON the panel ⇒ an outer ring of mostly unmarked pixels;
            // a glyph inside a table text body has other text glyphs all around it
            if (RingEdgeShare(present, w, h, icon.X0, icon.Y0, icon.X1, icon.Y1, 3) > 0.04) continue;
            // fill the icon bbox with the panel luma just beside it
            for (var y = icon.Y0; y <= icon.Y1; y++)
            {
                var fl = icon.X0 > 0 ? luma[y * w + icon.X0 - 1] : icon.X1 + 1 < w ? luma[y * w + icon.X1 + 1] : (byte)0;
                for (var x = icon.X0; x <= icon.X1; x++) luma[y * w + x] = fl;
            }
        }
    }

    public static List<Rectangle> Find(byte[] bgra, int w, int h, Options? o = null)
    {
        o ??= new();
        var bands = new List<Rectangle>();
        if (w < 16 || h < o.MinHeight) return bands;

        // luma
        var l = new byte[w * h];
        for (var i = 0; i < l.Length; i++)
        {
            var k = i * 4;
            l[i] = (byte)((bgra[k + 2] * 77 + bgra[k + 1] * 151 + bgra[k] * 28) >> 8);
        }
        // native pixel scale (≥2 ⇒ the screen was upscaled); small frames count as unscaled
        var s = h >= 24 && w >= 48 ? PixelSnap.DetectScale(bgra, w, new Rectangle(0, 0, w, h), out _, out _) : 1;
        if (o.RemoveIcons && s < 2) NeutraliseIcons(l, w, h, o.EdgeThreshold);

        var rowEdge = new double[h];
        // per-row count of vertical edges to the row below — used to extend band boundaries
        var edgesBelow = new int[h];
        var thr = o.EdgeThreshold;
        for (var y = 0; y < h; y++)
        {
            var row = y * w;
            var cnt = 0;
            if (y + 1 < h)
            {
                var below = 0;
                for (var x = 0; x < w; x++)
                {
                    var d = l[row + w + x] - l[row + x];
                    if (d > thr || d < -thr) below++;
                }
                edgesBelow[y] = below;
            }
            for (var x = 1; x < w; x++)
            {
                var d = l[row + x] - l[row + x - 1];
                if (d > thr || d < -thr) cnt++;
            }
            rowEdge[y] = cnt / (double)w;
        }

        var sm = new double[h];
        for (var y = 0; y < h; y++)
            sm[y] = (rowEdge[Math.Max(0, y - 1)] + 2 * rowEdge[y] + rowEdge[Math.Min(h - 1, y + 1)]) / 4.0;
        var sorted = (double[])sm.Clone(); Array.Sort(sorted);
        var baseline = sorted[sorted.Length / 4]; // quiet gaps
        var cut = Math.Max(o.MinRowEdgeFraction, 2.5 * baseline);

        // break runs on the row-edge profile: a run ends after more than mergeGap quiet rows
        // (at least the pixel scale on upscaled screens)
        var rawBands = new List<(int Y0, int Y1)>();
        var inSig = false; int sigY0 = 0, clean = 0;
        var mergeGap = Math.Max(o.MaxMergeGap, s >= 2 ? s : 0);
        for (var y = 0; y < h; y++)
        {
            if (rowEdge[y] >= cut)
            {
                if (!inSig) { inSig = true; sigY0 = y; }
                clean = 0;
            }
            else if (inSig && ++clean > mergeGap)
            {
                rawBands.Add((sigY0, y - clean));
                inSig = false; clean = 0;
            }
        }
        if (inSig) rawBands.Add((sigY0, h - 1 - clean));
        rawBands.RemoveAll(b => b.Y1 - b.Y0 + 1 < o.MinHeight);
        if (rawBands.Count == 0) return bands;

        var medH = rawBands.Select(b => b.Y1 - b.Y0 + 1).OrderBy(v => v).ElementAt(rawBands.Count / 2);

        // estimate the ROW PITCH (row→row spacing) from the smoothed edge profile's
        // autocorrelation; split any merged band back into its real rows at sparse interior
        // minima, recursively while it is still ~2+ pitches tall. Pitch, not glyph height,
        // is the right unit: a band is ONE text line only when it is ~1 pitch tall.
        var pitch = EstimatePitch(sm);
        var typical = pitch > 0 ? pitch : Math.Max(10, medH);
        var outBands = new List<(int Y0, int Y1)>();
        foreach (var bnd in rawBands)
            SplitBand(sm, bnd.Y0, bnd.Y1, typical, outBands, 0);

        var minEdges = Math.Max(3, (int)(0.01 * w));
        int lastBandEnd = -1;
        for (var bnd = 0; bnd < outBands.Count; bnd++)
        {
            var (raw0, raw1) = outBands[bnd];
            if (raw1 - raw0 + 1 < o.MinHeight) continue;
            var nbY0 = bnd + 1 < outBands.Count ? outBands[bnd + 1].Y0 : h;
            // extend a weak band boundary into the quiet gap ONLY while the band still
            // carries text edges — never back over the previous band's rows
            var y0 = raw0;
            for (var up = 0; up < 3 && y0 - 2 >= 0 && y0 - 1 > lastBandEnd && edgesBelow[y0 - 2] >= minEdges; up++, y0--) { }
            var y1 = raw1;
            for (var dn = 0; dn < 3 && y1 + 2 < h && edgesBelow[y1 + 1] >= minEdges; dn++, y1++) { }
            // underscore row: a dim `_` under a line sits just past the band's weak boundary.
            // Claim it when more edges follow within three rows — but never up to the next band.
            for (var u = 1; s < 2 && u <= 3 && y1 + u + 1 < h; u++)
            {
                if (edgesBelow[y1 + u] < minEdges) continue;
                var step = -1;
                for (var v = u + 1; v <= u + 3 && y1 + v + 1 < h; v++)
                    if (edgesBelow[y1 + v] >= minEdges) { step = v; break; }
                if (step <= 0 || y1 + step >= nbY0 - 1) break; // no follow-up or it reaches the next band: stop for this band
                y1 += step; break; // claim the underscore row, nothing more
            }
            lastBandEnd = y1;
            var padYFrac = s >= 2 ? Math.Max(o.PadYFraction, o.PixelPadYFraction) : o.PadYFraction;
            var padY = Math.Max(o.PadY, (int)Math.Round(padYFrac * (y1 - y0 + 1)));
            var ry0 = Math.Max(0, y0 - padY);
            var ry1 = Math.Min(h - 1, y1 + padY);
            var count = new int[w];
            for (var y = y0; y <= y1; y++)
            {
                var row = y * w;
                for (var x = 1; x < w; x++)
                {
                    var d = l[row + x] - l[row + x - 1];
                    if (d > thr || d < -thr) count[x]++;
                }
            }
            var maxGap = Math.Max(8, (int)(2.0 * (y1 - y0 + 1)));
            var clusters = new List<(int X0, int X1, long Sum)>();
            int cs = -1, ce = -1; long csum = 0;
            for (var x = 1; x < w; x++)
            {
                if (count[x] > 0)
                {
                    if (cs >= 0 && x - ce > maxGap)
                    {
                        clusters.Add((cs, ce, csum));
                        cs = -1; csum = 0;
                    }
                    if (cs < 0) cs = x;
                    ce = x;
                    csum += count[x];
                }
            }
            if (cs >= 0) clusters.Add((cs, ce, csum));
            if (clusters.Count == 0) continue;
            var maxMass = clusters.Max(c => c.Sum);
            var bandH = y1 - y0 + 1;
            var clusters2 = clusters
                .Where(c => c.Sum >= o.ClusterMinShare * maxMass
                            || (c.X1 - c.X0 + 1 >= 2.0 * bandH && c.Sum >= 0.04 * maxMass
                                && c.Sum >= 0.05 * (c.X1 - c.X0 + 1) * bandH)) // wide centred status badge
                .ToList();
            var lineBands = new List<Rectangle>();
            // merge clusters separated by a gap no wider than WideGapFactor band heights
            var wideGap = Math.Max(24, (int)(o.WideGapFactor * bandH));
            var merged = new List<(int S, int E)>();
            foreach (var c in clusters2.OrderBy(c => c.X0))
            {
                if (merged.Count > 0 && c.X0 - merged[^1].E <= wideGap)
                    merged[^1] = (merged[^1].S, Math.Max(merged[^1].E, c.X1));
                else merged.Add((c.X0, c.X1));
            }
            // keep the groups that are wide or clear of the frame edges; when none is,
            // keep them all. Without SplitWideGaps the groups collapse to their outer span.
            if (o.SplitWideGaps && merged.Count > 1)
            {
                var wide = merged.Where(g => g.E - g.S + 1 >= 2.0 * bandH || (g.S > 2 && g.E < w - 3)).ToList();
                if (wide.Count > 0) merged = wide;
            }
            else if (merged.Count > 1) { merged = [(merged[0].S, merged[^1].E)]; }
            // the first group is the body segment; every further group wide enough is its own band
            var segments = new List<Rectangle>();
            for (var k = 1; k < merged.Count; k++)
            {
                var left = Math.Max(0, merged[k].S - o.PadX);
                var right = Math.Min(w - 1, merged[k].E + o.PadX);
                if (merged[k].E - merged[k].S + 1 >= o.MinWidth)
                    lineBands.Add(new Rectangle(left, ry0, right - left + 1, ry1 - ry0 + 1));
            }
            var fx0 = merged[0].S;
            var fx1 = merged[0].E;
            if (fx1 - fx0 + 1 < o.MinWidth)
            {
                bands.AddRange(lineBands);
                continue;
            }

            // trailing-label probe: when the last sub-run of the body segment is shorter than
            // the runs before it, reaches the band bottom and is set apart by a wide gap, it is a
            // label. Split it off as its own band so the body segment reads cleanly.
            (int X0, int X1, int RMin, int RMax)? trailing = null;
            var lastCol = fx1;
            if (o.SplitTrailingLabel)
            {
                // trailing-section probe: sub-runs separated by more than minRun empty columns,
                // each with its vertical edge extent
                var minRun = Math.Max(4, (int)(0.35 * bandH));
                var trailRuns = new List<(int X0, int X1, int RMin, int RMax)>();
                int tx0 = -1, tx1 = -1, trMin = int.MaxValue, trMax = -1;
                for (var x = fx0; x <= fx1; x++)
                {
                    if (count[x] <= 0) continue;
                    if (tx0 >= 0 && x - tx1 > minRun) { trailRuns.Add((tx0, tx1, trMin, trMax)); tx0 = -1; trMin = int.MaxValue; trMax = -1; }
                    if (tx0 < 0) tx0 = x;
                    tx1 = x;
                    for (var y = y0; y <= y1; y++)
                    {
                        var dx = l[y * w + x] - l[y * w + x - 1];
                        if (dx > thr || dx < -thr) { if (y < trMin) trMin = y; if (y > trMax) trMax = y; }
                    }
                }
                if (tx0 >= 0) trailRuns.Add((tx0, tx1, trMin, trMax));
                if (trailRuns.Count >= 2)
                {
                    var lastRun = trailRuns[^1];
                    var maxBodyH = trailRuns.Take(trailRuns.Count - 1).Max(c => c.RMax - c.RMin + 1);
                    var trailH = lastRun.RMax - lastRun.RMin + 1;
                    var gap = lastRun.X0 - trailRuns[^2].X1;
                    var lowest = lastRun.RMax >= y1 - 1 - (int)(0.15 * bandH);
                    if (trailH <= 0.9 * maxBodyH && lowest && gap >= Math.Max(8, (int)(0.75 * bandH)) && lastRun.X1 - lastRun.X0 + 1 >= 3)
                    {
                        trailing = (lastRun.X0, lastRun.X1, lastRun.RMin, lastRun.RMax);
                        // constrain the first/body segment's right boundary to exclude the trailing label
                        lastCol = trailRuns[^2].X1;
                    }
                }
            }
            var left0 = Math.Max(0, fx0 - o.PadX);
            var right0 = Math.Min(w - 1, lastCol + o.PadX);
            segments.Add(new Rectangle(left0, ry0, right0 - left0 + 1, ry1 - ry0 + 1));
            if (trailing is { } t)
            {
                var ty0 = Math.Max(0, t.RMin - o.PadY);
                var ty1 = Math.Min(h - 1, t.RMax + o.PadY);
                var tx0b = Math.Max(0, t.X0 - o.PadX);
                var tx1b = Math.Min(w - 1, t.X1 + o.PadX);
                if (ty1 - ty0 + 1 >= o.MinHeight) segments.Add(new Rectangle(tx0b, ty0, tx1b - tx0b + 1, ty1 - ty0 + 1));
            }
            bands.AddRange(segments);
            bands.AddRange(lineBands);
        }
        return bands;
    }

    /// <summary>Row→row pitch from the edge profile's autocorrelation (vertical period).</summary>
    internal static int EstimatePitch(double[] p)
    {
        var n = p.Length;
        if (n < 24) return 0;
        var mean = p.Average();
        var energy = 0.0;
        var d = new double[n];
        for (var i = 0; i < n; i++) { d[i] = p[i] - mean; energy += d[i] * d[i]; }
        if (energy <= 1e-9) return 0;
        var maxLag = Math.Min(n / 2, 90);
        var ac = new double[maxLag + 1];
        var best = 0.0;
        for (var lag = 5; lag <= maxLag; lag++)
        {
            var s = 0.0;
            for (var i = 0; i + lag < n; i++) s += d[i] * d[i + lag];
            ac[lag] = (s / energy) * n / (n - lag);
            if (ac[lag] > best) best = ac[lag];
        }
        if (best < 0.3) return 0;
        // first local maximum holding ≥85% of the best
        for (var lag = 6; lag < maxLag; lag++)
            if (ac[lag] >= 0.85 * best && ac[lag] >= ac[lag - 1] && ac[lag] >= ac[lag + 1]) return lag;
        return 0;
    }

    /// <summary>
    /// Recursively split a band that is ~2+ row pitches tall at its sparsest interior
    /// minimum, so a merged band can only yield single-row lines (or smaller pieces).
    /// `sm` is the box-smoothed row-edge profile, so the gaps between stacked text rows
    /// are visible as real dips.
    /// </summary>
    static void SplitBand(double[] sm, int a, int b, int typical, List<(int Y0, int Y1)> outp, int depth)
    {
        var len = b - a + 1;
        if (depth > 3 || len < 1.75 * typical) { outp.Add((a, b)); return; }
        var s = a + (int)(0.3 * len) ; var e = b - (int)(0.3 * len);
        var split = -1; var best = double.MaxValue;
        var mean = 0.0;
        for (var y = a; y <= b; y++) mean += sm[y];
        mean /= len;
        for (var y = s; y <= e; y++)
            if (sm[y] < best) { best = sm[y]; split = y; }
        if (split < 0 || best > 0.8 * mean) { outp.Add((a, b)); return; }
        SplitBand(sm, a, split - 1, typical, outp, depth + 1);
        SplitBand(sm, split + 1, b, typical, outp, depth + 1);
    }

    public sealed class Options
    {
        /// <summary>Vertical padding above/below the band as a fraction of band height.</summary>
        public double PadYFraction { get; set; }
        /// <summary>Luma difference above which neighbouring pixels count as an edge.</summary>
        public int EdgeThreshold { get; set; } = 36;
        /// <summary>A row is "in a text line" when this fraction of its pixels carry edges.</summary>
        public double MinRowEdgeFraction { get; set; } = 0.012;
        /// <summary>Ignore edge runs shorter than this many rows.</summary>
        public int MinHeight { get; set; } = 6;
        /// <summary>Gap tolerance when merging stacked rows in a single band: ≤1 breaks inter-line dim gaps.</summary>
        public int MaxMergeGap { get; set; } = 1;
        /// <summary>Minimum vertical padding added above/below the band.</summary>
        public int PadY { get; set; } = 2;
        /// <summary>Horizontal padding around each segment's content.</summary>
        public int PadX { get; set; } = 4;
        /// <summary>
        /// Vertical padding fraction used instead of <see cref="PadYFraction"/> when it is larger and
        /// the screen is upscaled (scale ≥ 2).
        /// </summary>
        public double PixelPadYFraction { get; set; } = 0.5;
        /// <summary>Fraction of the largest cluster's edge mass a horizontal cluster must reach to be kept. Raise on 4K for noisy desktop captures (e.g. 0.15+).</summary>
        public double ClusterMinShare { get; set; } = 0.12;
        /// <summary>Minimum width for a segment to be emitted as a line region; narrower garbage is suppressed.</summary>
        public int MinWidth { get; set; } = 6;
        /// <summary>Split a short trailing sub-run at the end of the body segment into a separate
        /// band and exclude it from the body segment's right boundary. Set false for dense column text
        /// (menus, IDE panels) where the same split fragments words.</summary>
        public bool SplitTrailingLabel { get; set; } = true;
        /// <summary>Keep widely separated groups in a row as separate segments; false takes the
        /// outer span of all groups unconditionally. Set false for tables with intentionally
        /// wide inter-column gaps.</summary>
        public bool SplitWideGaps { get; set; } = true;
        /// <summary>Cluster merge tolerance = WideGapFactor × band height (at least 24px).</summary>
        public double WideGapFactor { get; set; } = 3.0;
        /// <summary>Mask small icons to the panel luma before the row search (unscaled screens only),
        /// so they can't distort row density and WinRT never emits "8 1 2 2 f ‚"-style glyph noise.
        /// Set false to keep every glyph in the pipeline.</summary>
        public bool RemoveIcons { get; set; } = true;
    }
}
