using System.Drawing;
using System.Text.RegularExpressions;
using Evralix.Capture.Profiles;
using Evralix.Core;

namespace Evralix.Capture.Ocr;

/// <summary>
/// A gap between recognized lines that spans two to four line pitches is taken as evidence of
/// lines the pass skipped; that region is re-read and new lines falling inside it are added.
/// Existing lines are always kept: a hole is only ever *filled*, never proven empty.
/// </summary>
public static class HoleFiller
{
    public static List<(Rectangle Strip, int NTotal)> FindHoles(IReadOnlyList<OcrLine> lines, int roiW, int roiH, double pitchHint = 0)
    {
        var holes = new List<(Rectangle, int)>();
        var ls = lines.Where(l => l.H >= 6 && !string.IsNullOrWhiteSpace(l.Text)).OrderBy(l => l.Y).ToList();
        if (ls.Count < 3) return holes;
        var gaps = new List<double>();
        for (int i = 1; i < ls.Count; i++)
        {
            double gap = ls[i].Y - ls[i - 1].Y;
            if (gap > 0.5 * ls[i].H) gaps.Add(gap);
        }
        if (gaps.Count < 2) return holes;
        double pitch = pitchHint > 0 ? pitchHint : gaps.Min();
        if (pitch < 8) return holes;
        for (int i = 1; i < ls.Count; i++)
        {
            double gap = ls[i].Y - ls[i - 1].Y;
            int n = (int)Math.Round(gap / pitch);
            if (n is < 2 or > 4 || Math.Abs(gap - n * pitch) > 0.12 * pitch * n + 0.2 * pitch) continue;
            int top = Math.Max(0, ls[i - 1].Y + ls[i - 1].H + 1), bot = Math.Min(roiH, ls[i].Y - 1);
            if (bot - top >= 6) holes.Add((new Rectangle(0, top, roiW, bot - top), n - 1));
        }
        return holes;
    }

    public static async Task<(IReadOnlyList<OcrLine> Lines, int Added)> FillAsync(
        IOcrEngine engine, byte[] roiBgra, int w, int h, IReadOnlyList<OcrLine> lines,
        double pitchHint, CancellationToken ct, double scale = 3.0)
    {
        var holes = FindHoles(lines, w, h, pitchHint);
        if (holes.Count == 0) return (lines, 0);
        var fresh = await OcrPipeline.RunAsync(engine, roiBgra, w, h,
            new OcrOptions { Scale = scale, Engine = "winrt" }, ct).ConfigureAwait(false);
        var outList = new List<OcrLine>(lines);
        int added = 0;
        foreach (var l in fresh)
        {
            double cy = l.Y + l.H / 2.0;
            foreach (var (r, _) in holes)
            {
                if (cy <= r.Y || cy >= r.Bottom) continue;
                if (outList.Any(m => Math.Abs(m.Y - l.Y) < 0.6 * l.H && Math.Abs(m.X - l.X) < 40)) break;
                outList.Add(l); added++;
                break;
            }
        }
        return (added > 0 ? outList : lines, added);
    }
}
