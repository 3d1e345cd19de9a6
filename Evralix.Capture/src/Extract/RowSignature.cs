/*
 * Builds a per-row signature of a BGRA frame and estimates the vertical scroll between two such
 * signatures. Signature turns each row into luma, sums the horizontal gradient above a noise floor
 * into bins scaled to 0..255, and stores each row's bin total as its energy. Estimate first scores
 * every shift using row energies alone, keeps at most 18 well-spread low-error shifts (always
 * including zero), and rescores them bin by bin with Full. It then prefers the shift nearest zero
 * among near-ties and applies fixed margins to decide confidence. Both signatures must share
 * height and bin count.
 */
namespace Evralix.Capture.Extract;

/// <summary>Firma de una captura del chat: por cada fila, el gradiente horizontal
/// acumulado en `Bins` tramos (V) y la energia total de la fila (Energy). Sirve para
/// estimar cuanto se ha desplazado el contenido entre dos capturas.</summary>
public sealed class RowSignature
{
    public int H { get; }
    public int Bins { get; }
    public byte[] V { get; }
    public int[] Energy { get; }

    public RowSignature(int h, int bins, byte[] v, int[] energy)
    {
        H = h;
        Bins = bins;
        V = v;
        Energy = energy;
    }
}

public static class ScrollEstimator
{
    /// <summary>Desplazamiento estimado entre dos firmas, su puntuacion, la puntuacion sin
    /// desplazamiento, las filas comparadas y si la estimacion es fiable.</summary>
    public readonly record struct Result(int Shift, double Score, double ScoreStatic, int Rows, bool Confident);

    public static RowSignature Signature(byte[] bgra, int w, int h, int bins = 128)
    {
        // The bin count stays between 8 and half the width, but is never below 8; for example,
        // w=100 turns the default 128 into 50.
        bins = Math.Clamp(bins, 8, Math.Max(8, w / 2));
        var v = new byte[h * bins];
        var energy = new int[h];
        var tmp = new int[w];
        for (int r = 0; r < h; r++)
        {
            int o = r * w * 4;
            for (int c = 0; c < w; c++)
            {
                int i = o + c * 4;
                // The weights sum to 256, so the shift gives a weighted luma average in 0..255.
                tmp[c] = (bgra[i + 2] * 77 + bgra[i + 1] * 151 + bgra[i] * 28) >> 8;
            }
            int sum = 0;
            for (int b = 0; b < bins; b++)
            {
                // Capping c1 at w-1 keeps tmp[c+1] in bounds, so the last bin covers one fewer
                // difference.
                int c0 = b * w / bins, c1 = Math.Min(w - 1, (b + 1) * w / bins);
                int grad = 0;
                for (int c = c0; c < c1; c++)
                {
                    // Steps of up to 10 luma levels count as noise and add nothing.
                    int d = Math.Abs(tmp[c + 1] - tmp[c]) - 10;
                    if (d > 0) grad += d;
                }
                // The divisor is 15 per column, so an average excess of 15 per column saturates at
                // 255; for example, with 2 columns the divisor is 30 and grad=15 gives 127.
                int bin = Math.Min(255, grad * 255 / Math.Max(1, 60 * (c1 - c0) / 4));
                v[r * bins + b] = (byte)bin;
                sum += bin;
            }
            energy[r] = sum;
        }
        return new RowSignature(h, bins, v, energy);
    }

    public static Result? Estimate(RowSignature prev, RowSignature cur, int maxShift = 0, int minRows = 5)
    {
        // Returns null for mismatched signatures or for fewer than 24 rows.
        if (prev.H != cur.H || prev.Bins != cur.Bins || prev.H < 24) return null;
        int H = cur.H;
        if (maxShift <= 0) maxShift = (int)(H * 0.85);
        // primero solo por energia de fila (rapido) para acotar los candidatos
        var e1 = new double[2 * maxShift + 1];
        for (int s = -maxShift; s <= maxShift; s++)
        {
            long num = 0, den = 0; int n = 0;
            // Shift s pairs current row r with previous row r+s, and these bounds keep r+s inside
            // 0..H-1.
            int rs = s < 0 ? -s : 0, re = s > 0 ? H - s : H;
            for (int r = rs; r < re; r++)
            {
                int ps = r + s;
                int ce = cur.Energy[r], pe = prev.Energy[ps];
                // Rows that are nearly blank in both frames carry no information, so they are
                // skipped.
                if (ce + pe < 40) continue;
                n++;
                int best = int.MaxValue; int bestEne = 0;
                // Allows one row of jitter by taking the closest neighbouring energy.
                for (int dr = -1; dr <= 1; dr++)
                {
                    int pr = ps + dr; if (pr < 0 || pr >= H) continue;
                    int pe2 = prev.Energy[pr];
                    int d = Math.Abs(ce - pe2);
                    if (d < best) { best = d; bestEne = ce + pe2; }
                }
                num += best; den += bestEne;
            }
            // A ratio |a-b|/(a+b) never exceeds 1, so 2.0 marks a shift with too few usable rows.
            e1[s + maxShift] = n < minRows || den == 0 ? 2.0 : (double)num / den;
        }
        // candidatas de menor error, sin repetir la vecindad de una ya elegida
        var candidates = new List<int> { 0 };
        foreach (var s in Enumerable.Range(-maxShift, 2 * maxShift + 1).OrderBy(x => e1[x + maxShift]).ToList())
        {
            if (candidates.Count >= 18) break;
            if (e1[s + maxShift] >= 2.0) break;
            // Skips shifts within 2 of one already chosen, so the candidates do not cluster.
            if (candidates.All(c => Math.Abs(c - s) > 2)) candidates.Add(s);
        }
        // refina con match por bins sobre los candidatos
        var scores = new Dictionary<int, (double score, int rows)>();
        foreach (var s in candidates)
        {
            scores[s] = Full(prev, cur, s, 40, minRows);
        }
        double bestScore = double.MaxValue; int bestS = 0;
        foreach (var (s, (score, _)) in scores)
            if (score < bestScore) { bestScore = score; bestS = s; }
        if (bestScore >= 2.0) return null;
        // The shift 0 was seeded as a candidate, so this key always exists.
        double static0 = scores[0].score;
        int decided = bestS;
        // tolerancia: se prefiere el desplazamiento mas cercano a cero
        foreach (var (s, (score, _)) in scores.OrderBy(k => Math.Abs(k.Key)))
        {
            // The shift nearest zero within 0.015 of the best wins; for example, 0.110 at s=0
            // beats 0.100 at s=12.
            if (score <= bestScore + 0.015) { decided = s; break; }
        }
        double decidedScore = scores[decided].score;
        double second = double.MaxValue;
        foreach (var (s, (score, rows)) in scores)
        {
            // The runner-up only counts shifts more than 4 away from the decided one.
            if (Math.Abs(s - decided) > 4 && score < second) second = score;
        }
        bool confident = decidedScore < 0.30
            && scores[decided].rows >= minRows
            && second - decidedScore >= 0.05
            && (decided == 0 || static0 - decidedScore >= 0.02);
        return new Result(decided, decidedScore, static0, scores[decided].rows, confident);
    }

    /// <summary>
    /// Works like the energy pass, but compares the full bin vectors with an L1 difference
    /// normalised by their summed values.
    /// </summary>
    private static (double score, int rows) Full(RowSignature prev, RowSignature cur, int s, int rowThr, int minRows)
    {
        int H = cur.H, Bins = cur.Bins;
        long num = 0, den = 0; int n = 0;
        int rs = s < 0 ? -s : 0, re = s > 0 ? H - s : H;
        for (int r = rs; r < re; r++)
        {
            int ps = r + s;
            if (cur.Energy[r] + prev.Energy[ps] < rowThr) continue;
            n++;
            int ro = r * Bins;
            int bestDiff = int.MaxValue; int bestE = 0;
            for (int dr = -1; dr <= 1; dr++)
            {
                int prr = ps + dr;
                if (prr < 0 || prr >= H) continue;
                int pa = prr * Bins;
                int d = 0, e = 0;
                for (int b = 0; b < Bins; b++)
                {
                    int a = cur.V[ro + b], p = prev.V[pa + b];
                    d += Math.Abs(a - p);
                    e += a + p;
                }
                if (d < bestDiff) { bestDiff = d; bestE = e; }
            }
            num += bestDiff;
            den += bestE;
        }
        return n < minRows || den == 0 ? (2.0, n) : ((double)num / den, n);
    }
}
