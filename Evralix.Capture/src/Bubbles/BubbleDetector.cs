/*
 * Finds speech-balloon candidates in a frame of 4 bytes per pixel by working on a downscaled
 * luminance grid. Find builds that grid, walks a lattice of seed points and flood-fills each
 * unvisited seed into a component of similar luminance. It drops components that are too large or
 * too sparse and passes the rest to Evaluate. Evaluate profiles a component row by row to find a
 * body and an optional tail, then requires outside corners, contrasting holes and enough text-like
 * rows, and may return two stacked candidates. The grid and the visited, inComp, stack and comp
 * buffers are shared by every seed of one call, and Dedupe then drops boxes mostly covered by
 * larger ones.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Evralix.Capture.Bubbles;

/*
 * Detects dark speech bubbles in a BGRA game frame. Luminance is averaged over
 * Downscale×Downscale blocks, grown from seeds by a tolerance flood fill, and each
 * component is checked for body shape, corner rim, interior holes and text rows.
 * Components holding two stacked lines are split; overlapping candidates are deduped.
 */
public static class BubbleDetector
{
    /// <summary>
    /// The buffer is indexed as (y*w+x)*4 with no row padding. Boxes are returned in source pixels
    /// by multiplying grid coordinates back by the factor, so their edges are always multiples of
    /// it.
    /// </summary>
    public static List<BubbleCandidate> Find(byte[] bgra, int w, int h, BubbleOptions? options = null)
    {
        options ??= new();
        // A Downscale below 1 is clamped to 1. The integer division drops leftover source columns
        // and rows: with n=2, a frame 1919 pixels wide gives 959 columns and its last column is
        // never read.
        var n = Math.Max(1, options.Downscale);
        var width = w / n;
        var height = h / n;

        // Frames under 40x30 grid cells (80x60 source pixels at the default factor) return an
        // empty list.
        if (width < 40 || height < 30)
            return [];

        var lum = new short[width * height];

        for (var yy = 0; yy < height; yy++)
        {
            for (var xx = 0; xx < width; xx++)
            {
                var sum = 0;
                for (var dy = 0; dy < n; dy++)
                {
                    var srcRow = ((yy * n + dy) * w + xx * n) * 4;
                    for (var dx = 0; dx < n; dx++)
                    {
                        var i = srcRow + dx * 4;
                        // Bytes are in B,G,R,A order, so i+2 is red. The weights 77+151+28 sum to
                        // 256, so the shift keeps each luma value in 0..255.
                        sum += (bgra[i + 2] * 77 + bgra[i + 1] * 151 + bgra[i + 0] * 28) >> 8;
                    }
                }

                // Block mean: with n=2, luma values 100, 104, 96 and 100 give 400/4 = 100.
                lum[yy * width + xx] = (short)(sum / (n * n));
            }
        }

        // visited is never reset within a call, so each cell joins at most one flood. A seed
        // already taken by an earlier component is skipped.
        var visited = new bool[width * height];
        // Reused per Evaluate + reset there; so no per-component alloc/clear.
        var inComp = new bool[width * height];
        var stack = new Stack<int>(4096);
        var comp = new List<int>(4096);
        var candidates = new List<BubbleCandidate>();

        // Integer division converts the size limits to grid cells. MinBodyH goes on to Evaluate,
        // while MaxBodyH is only used below with a 12-cell allowance.
        var minBodyW = options.MinBodyW / n;
        var maxBodyW = options.MaxBodyW / n;
        var minBodyH = options.MinBodyH / n;
        var maxBodyH = options.MaxBodyH / n;

        // Seeds start half a step in: a step of 4 puts them at 2, 6, 10… on both axes. A balloon
        // whose interior holds no lattice point is never flooded.
        for (var yy = options.SeedStep / 2; yy < height; yy += options.SeedStep)
        {
            for (var xx = options.SeedStep / 2; xx < width; xx += options.SeedStep)
            {
                var rootIndex = yy * width + xx;
                if (visited[rootIndex])
                    continue;

                // Each neighbour must be close both to the cell it is reached from (StepTolerance)
                // and to this seed (SeedTolerance). A gradient of small steps therefore still
                // stops once it drifts 42 levels from the seed at the defaults.
                var seedLum = (int)lum[rootIndex];
                comp.Clear();
                stack.Clear();
                stack.Push(rootIndex);
                visited[rootIndex] = true;
                var minX = xx;
                var maxX = xx;
                var minY = yy;
                var maxY = yy;
                var truncated = false;

                while (stack.Count > 0)
                {
                    var index = stack.Pop();
                    comp.Add(index);
                    var x = index % width;
                    var y = index / width;
                    if (x < minX)
                        minX = x;
                    if (x > maxX)
                        maxX = x;
                    if (y < minY)
                        minY = y;
                    if (y > maxY)
                        maxY = y;
                    // An oversized component is dropped without evaluation. Its cells, including
                    // cells pushed but never popped, stay visited, so later seeds inside it are
                    // skipped too.
                    if (comp.Count > options.MaxComponentPixels)
                    {
                        truncated = true;
                        break;
                    }

                    var pl = lum[index];
                    // Marking a cell visited when it is pushed, not when it is popped, keeps it
                    // from being pushed twice. Only the four edge neighbours are tried.
                    void Try(int ni)
                    {
                        if (visited[ni])
                            return;
                        var v = (int)lum[ni];
                        if (Math.Abs(v - pl) > options.StepTolerance ||
                            Math.Abs(v - seedLum) > options.SeedTolerance)
                            return;
                        visited[ni] = true;
                        stack.Push(ni);
                    }
                    if (x > 0)
                        Try(index - 1);
                    if (x < width - 1)
                        Try(index + 1);
                    if (y > 0)
                        Try(index - width);
                    if (y < height - 1)
                        Try(index + width);
                }

                if (truncated)
                    continue;

                var bw = maxX - minX + 1;
                var bh = maxY - minY + 1;
                // The 6-row floor and the 12-cell allowance over maxBodyH leave room for a tail
                // under the body. At the defaults, heights up to 200/2+12 = 112 cells pass.
                if (bw < minBodyW || bh < 6 || bw > maxBodyW || bh > maxBodyH + 12)
                    continue;
                // A 100x30-cell box needs at least 1200 component cells.
                if (comp.Count < bw * bh * 0.4)
                    continue; // shape/solidity test

                var found = Evaluate(comp, width, height, lum, inComp,
                    minX, minY, maxX, maxY, n, minBodyH);
                if (found is not null)
                    candidates.AddRange(found);
            }
        }

        return Dedupe(candidates);
    }

    // Evaluate — body shape, rim, interior and text-row tests
    private static List<BubbleCandidate>? Evaluate(
        List<int> comp, int sw, int sh, short[] lum, bool[] inComp,
        int minx, int miny, int maxx, int maxy, int f, int minH)
    {
        // Row arrays below are indexed from miny over the component's full bounding-box height.
        var height = maxy - miny + 1;
        // inComp gives constant-time membership tests for the rim, hole and text-row checks. The
        // finally block clears exactly these cells, so the shared buffer is all false again for
        // the next component.
        foreach (var index in comp)
            inComp[index] = true;
        try
        {

            // Rows without cells keep the MaxValue/-1 sentinels.
            int[] leftOf = new int[height], rightOf = new int[height];
            for (var i = 0; i < height; i++)
            {
                leftOf[i] = int.MaxValue;
                rightOf[i] = -1;
            }

            var rowLen = new int[height];
            foreach (var index in comp)
            {
                var rel = index / sw - miny;
                var x = index % sw;
                rowLen[rel]++;
                if (x < leftOf[rel])
                    leftOf[rel] = x;
                if (x > rightOf[rel])
                    rightOf[rel] = x;
            }
            // The widest row must hold at least 14 cells, which is 28 source pixels at factor 2.
            var peak = rowLen.Max();
            if (peak < 14) // too small to be a real panel
                return null;

            // body rows: the rows at least half as wide as the widest row
            int bodyBottom = height - 1;
            // The body ends at the lowest row at least half the peak width, and narrower rows
            // beneath it are treated as tail. With 30 rows and bodyBottom 26, tail is 3.
            while (bodyBottom > 0 && rowLen[bodyBottom] < 0.5 * peak)
                bodyBottom--;
            var tail = height - 1 - bodyBottom;
            int top = 0;
            // Narrow top rows are trimmed the same way, so a rounded top is not counted as body.
            while (top < height - 1 && rowLen[top] < 0.5 * peak)
                top++;
            if (bodyBottom - top + 1 < minH) // body shorter than a real line
                return null;
            // This height limit is fixed at 220 source pixels regardless of MaxBodyH.
            if ((bodyBottom - top + 1) * f > 220)
                return null; // taller than max 2-line bubble + border
            // Zero or one narrow row below simply means no tail, 2 to 16 rows are tested as a
            // tail, and more than 16 reject the component.
            var hasTail = tail >= 2 && tail <= 16;
            if (hasTail)
            {
                // A band below the body that is too wide is not a tail.
                var bandMax = 0;
                for (var k = bodyBottom + 1; k < height; k++)
                    bandMax = Math.Max(bandMax, rowLen[k]);
                // An over-wide band keeps the component but drops the tail. The component must
                // then pass the corner test alone.
                if (bandMax > 0.35 * peak || bandMax > 40)
                    hasTail = false;
            }
            else if (tail > 16)
            {
                return null;
            }

            // The body's columns come from the whole component bounding box, including columns
            // reached only by tail or trimmed top rows.
            int bodyLeft = minx, bodyRight = maxx;
            int bodyTop = miny + top, bodyBottomY = miny + bodyBottom;

            // rim corners — a corner counts when the pixels next to it along both edges lie outside the component
            var r = 1;
            var borders = 0;
            if (!inComp[bodyTop * sw + Math.Min(sw - 1, bodyLeft + r)]
                && !inComp[Math.Min(sh - 1, bodyTop + r) * sw + bodyLeft])
                borders++;
            if (!inComp[bodyTop * sw + Math.Max(0, bodyRight - r)]
                && !inComp[Math.Min(sh - 1, bodyTop + r) * sw + bodyRight])
                borders++;
            if (!inComp[bodyBottomY * sw + Math.Min(sw - 1, bodyLeft + r)]
                && !inComp[Math.Max(0, bodyBottomY - r) * sw + bodyLeft])
                borders++;
            if (!inComp[bodyBottomY * sw + Math.Max(0, bodyRight - r)]
                && !inComp[Math.Max(0, bodyBottomY - r) * sw + bodyRight])
                borders++;
            if (!hasTail && borders < 2)
                return null;

            // fill counts every cell between each body row's extreme columns. Holes are those
            // cells outside the component. A hole is contrasting when it is at least 45 levels
            // from the mean luminance of the whole component, tail included.
            int fill = 0, holes = 0, contrasting = 0, cnt = 0;
            long sumLum = 0;
            foreach (var index in comp)
            {
                sumLum += lum[index];
                cnt++;
            }
            var meanLum = (int)(sumLum / Math.Max(1, cnt));
            for (var ry = top; ry <= bodyBottom; ry++)
            {
                var cy = miny + ry;
                for (var cx = leftOf[ry]; cx <= rightOf[ry]; cx++)
                {
                    fill++;
                    if (inComp[cy * sw + cx])
                        continue;
                    holes++;
                    if (Math.Abs(lum[cy * sw + cx] - meanLum) >= 45)
                        contrasting++;
                }
            }
            if (fill == 0)
                return null;
            var holeFraction = (double)holes / fill;
            // With fill 2000, between 70 and 1100 holes are accepted.
            if (holeFraction < 0.035 || holeFraction > 0.55)
                return null;
            if (contrasting < 0.6 * holes)
                return null; // holes must mostly contrast with the panel

            // text rows — interior rows holding at least two non-panel pixels
            var textRows = 0;
            // Only the inner rows are scanned, skipping each row's end columns, and counting stops
            // at two gaps.
            for (var ry = top + 1; ry < bodyBottom; ry++)
            {
                var cy = miny + ry;
                var gaps = 0;
                for (var cx = leftOf[ry] + 1; cx < rightOf[ry]; cx++)
                    if (!inComp[cy * sw + cx] && ++gaps >= 2)
                        break;
                if (gaps >= 2)
                    textRows++;
            }
            // A 40-row body needs at least 10 text rows, and any body needs at least 3.
            if (textRows < Math.Max(3, (bodyBottom - top + 1) / 4))
                return null;

            // tail box below the body
            Rectangle? tailBox = null;
            if (hasTail)
            {
                var tl = int.MaxValue;
                var tr = -1;
                for (var i = bodyBottom + 1; i < height; i++)
                {
                    if (leftOf[i] < tl)
                        tl = leftOf[i];
                    if (rightOf[i] > tr)
                        tr = rightOf[i];
                }
                // The tail box spans only the tail rows' own horizontal extent, scaled back to
                // source pixels.
                tailBox = new Rectangle(tl * f, (miny + bodyBottom + 1) * f, (tr - tl + 1) * f, tail * f);
            }

            // Two stacked lines in one component: a row-to-row width step of ≥5 px,
            // followed by stable rows, splits the body into two boxes.
            var split = -1;
            // The split search keeps a 4-row margin from both body edges. It takes the first row
            // after which either edge jumps by 5 or more cells.
            for (var i = top + 4; i < bodyBottom - 4 && split < 0; i++)
            {
                if (Math.Max(Math.Abs(leftOf[i + 1] - leftOf[i]), Math.Abs(rightOf[i + 1] - rightOf[i])) < 5)
                    continue;
                // block stable for next 2-3 rows
                var stable = true;
                // Rows i+2 and i+3 must stay within 2 cells of row i+1's edges.
                for (var k = 2; k <= 3 && i + k <= bodyBottom; k++)
                    if (Math.Abs(leftOf[i + k] - leftOf[i + 1]) > 2 || Math.Abs(rightOf[i + k] - rightOf[i + 1]) > 2)
                        stable = false;
                if (!stable)
                    continue;
                // Both halves need at least minH-2 rows, so a split never leaves a sliver.
                if (i - top < minH - 2 || bodyBottom - i < minH - 2)
                    continue;
                split = i;
            }

            var res = new List<BubbleCandidate>();
            if (split < 0) // no split
            {
                // DarkBody is mean luminance below 110 on the 0..255 scale, and InkRatio is the
                // hole fraction.
                res.Add(new BubbleCandidate(
                    new Rectangle(bodyLeft * f, bodyTop * f, (bodyRight - bodyLeft + 1) * f, (bodyBottomY - bodyTop + 1) * f),
                    tailBox,
                    meanLum < 110,
                    holeFraction,
                    borders));
            }
            else // split into two lines
            {
                // Each half gets its own column span, so split boxes can be narrower than the
                // unsplit body.
                var (topL, topR) = RowSpan(top, split, ref leftOf, ref rightOf);
                var (btmL, btmR) = RowSpan(split + 1, bodyBottom, ref leftOf, ref rightOf);
                // The upper half gets no tail and a fixed corner count of 2. The lower half keeps
                // the tail and the measured count, and both halves share the darkness and hole
                // fraction.
                res.Add(new BubbleCandidate(
                    new Rectangle(topL * f, (miny + top) * f, (topR - topL + 1) * f, (split - top + 1) * f),
                    null, meanLum < 110, holeFraction, 2));
                res.Add(new BubbleCandidate(
                    new Rectangle(btmL * f, (miny + split + 1) * f, (btmR - btmL + 1) * f, (bodyBottom - split) * f),
                    tailBox,
                    meanLum < 110, holeFraction, borders));
            }
            return res;
        }
        finally
        {
            foreach (var i in comp)
                inComp[i] = false;
        }
    }

    /// <summary>
    /// Candidates go in order of decreasing area, and each is dropped when more than 60% of its own
    /// Box lies inside any kept box. A 100x40 box overlapping a kept box by 2500 pixels is dropped
    /// because 2500 &gt; 2400. Tails are ignored, and survivors are sorted top to bottom, then left
    /// to right.
    /// </summary>
    private static List<BubbleCandidate> Dedupe(List<BubbleCandidate> l)
    {
        var kept = new List<BubbleCandidate>();
        foreach (var c in l.OrderByDescending(x => x.Box.Width * x.Box.Height))
        {
            if (kept.Any(r =>
            {
                var inter = Rectangle.Intersect(r.Box, c.Box);
                return !inter.IsEmpty && inter.Width * inter.Height > 0.6 * c.Box.Width * c.Box.Height;
            }))
            {
                continue;
            }
            kept.Add(c);
        }
        return kept.OrderBy(c => c.Box.Y).ThenBy(c => c.Box.X).ToList();
    }

    /// <summary>
    /// Returns the smallest left and largest right edges over rows ra..rb inclusive, or (MaxValue,
    /// -1) for an empty range.
    /// </summary>
    private static (int L, int R) RowSpan(int ra, int rb, ref int[] left, ref int[] right)
    {
        int a = int.MaxValue, b = -1;
        for (var i = ra; i <= rb; i++)
        {
            if (left[i] < a)
                a = left[i];
            if (right[i] > b)
                b = right[i];
        }
        return (a, b);
    }
}
