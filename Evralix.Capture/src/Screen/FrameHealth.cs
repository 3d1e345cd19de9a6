namespace Evralix.Capture.Screen;

/// What a captured frame looks like. Histogram, not image content keyed — no pixel is
/// ever classified by VALUE meaning anything.
public sealed record FrameVerdict(
    FrameKind Kind, double Mean, double Std, int P999,
    double Entropy, double Structure, int BrightBlocks, double NeighbourDiff)
{
    /// Nothing at all reached our side of the gfx channel. A REAL frame never is this.
    public bool NoInformation => Kind is FrameKind.Black or FrameKind.Blank;

    /// The classes that mean "the game is not being captured as a game".
    public bool Failed => Kind is FrameKind.Black or FrameKind.Garbage;
}

/// The pure half of "why is my game black". Keeping it free of the capture path means a
/// black frame, a dark dungeon, a load screen and a frozen game can each be fed to the
/// rule directly.
public static class FrameClassifier
{
    /// Contrast grid used for the structure and bright-block measures.
    public const int BlockCols = 32;
    public const int BlockRows = 18;

    public static FrameVerdict Classify(byte[] bgra, int w, int h)
    {
        if (w <= 0 || h <= 0 || bgra.Length < w * h * 4)
            return new FrameVerdict(FrameKind.Black, 0, 0, 0, 0, 0, 0, 0);

        // Sample, never scan every pixel — this runs on live frames.
        var step = Math.Max(1, (int)Math.Sqrt((double)w * h / 90_000));
        var hist = new int[256];
        var cellMax = new byte[BlockRows * BlockCols];
        var cellMin = new byte[BlockRows * BlockCols];
        for (int i = 0; i < cellMin.Length; i++) cellMin[i] = 255;
        double sum = 0, sum2 = 0; long n = 0, diffPairs = 0, diffN = 0;
        for (int y = 0; y < h; y += step)
        {
            int rowBase = y * w * 4;
            int by = Math.Min(BlockRows - 1, y * BlockRows / h);
            int prev = -1;
            for (int x = 0; x < w; x += step)
            {
                int i = rowBase + x * 4;
                int b = bgra[i], g = bgra[i + 1], r = bgra[i + 2];
                int lum = (r * 77 + g * 151 + b * 28) >> 8;
                hist[lum]++;
                sum += lum; sum2 += (double)lum * lum; n++;
                int cell = by * BlockCols + Math.Min(BlockCols - 1, x * BlockCols / w);
                if (lum > cellMax[cell]) cellMax[cell] = (byte)lum;
                if (lum < cellMin[cell]) cellMin[cell] = (byte)lum;
                if (prev >= 0) { diffPairs += Math.Abs(lum - prev); diffN++; }
                prev = lum;
            }
        }

        double mean = sum / n;
        double std = Math.Sqrt(Math.Max(0, sum2 / n - mean * mean));
        int p999 = Percentile(hist, n, 0.999);

        // Shannon entropy of luminance, 0‥8.
        double entropy = 0;
        for (int i = 0; i < 256; i++)
        {
            if (hist[i] == 0) continue;
            double p = (double)hist[i] / n;
            entropy -= p * Math.Log(p, 2);
        }

        // Structure fraction: how many blocks hold real contrast at all.
        int nonUniform = 0; int bright = 0;
        for (int i = 0; i < cellMax.Length; i++)
        {
            if (cellMax[i] - cellMin[i] >= 24) nonUniform++;
            if (cellMax[i] > 40) bright++;
        }
        double structure = (double)nonUniform / cellMax.Length;
        double neighbour = diffN == 0 ? 0 : (double)diffPairs / diffN;
        int dominant = Dominant(hist, n);

        FrameKind kind;
        if (Enumerable.Max(cellMax) <= 14 && std < 2.5) kind = FrameKind.Black;
        else if (entropy >= 7.4 && neighbour >= 45 && structure >= 0.6) kind = FrameKind.Garbage;
        // A ring-limited capture of a 4K / HDR desktop grades to a near-white,
        // low-deviation, highlight-clipped surface. It must be tested BEFORE Blank or a
        // real desktop is filed as a broken device.
        else if (mean >= 238 && std >= 2.5 && std <= 22 && p999 >= 250) kind = FrameKind.ColourSuspect;
        // Almost no intra-frame deviation.
        else if (std < 2.5) kind = FrameKind.Blank;
        // A loading screen: one dominant level and almost no structured blocks.
        else if (dominant >= 90 && structure < 0.06) kind = FrameKind.LoadingLike;
        // Mean alone is not enough: dim-but-REAL content (a dark dungeon / cave) also has low mean.
        // A genuinely black frame ends up BLACK at the tail (P999 low), with almost no
        // structured blocks and hardly any bright ones.
        else if (mean < 45 && p999 < 75 && structure < 0.02 && bright < 3) kind = FrameKind.Black;
        else if (mean < 55 || (dominant >= 70 && mean < 90)) kind = FrameKind.DarkScene;
        else kind = FrameKind.Normal;

        return new FrameVerdict(kind, Math.Round(mean, 2), Math.Round(std, 2), p999,
            Math.Round(entropy, 2), Math.Round(structure, 3), bright, Math.Round(neighbour, 2));
    }

    private static int Percentile(int[] hist, long n, double q)
    {
        long target = (long)Math.Ceiling(n * q), acc = 0;
        for (int i = 0; i < 256; i++) { acc += hist[i]; if (acc >= target) return i; }
        return 255;
    }

    private static int Dominant(int[] hist, long n)
    {
        long best = 0;
        for (int i = 0; i < 256; i++)
        {
            long c = 0;
            for (int j = Math.Max(0, i - 3); j <= Math.Min(255, i + 3); j++) c += hist[j];
            if (c > best) best = c;
        }
        return (int)(best * 100 / Math.Max(1, n));
    }
}

/// Rolling frame record for one admitted stream, with the derived health verdict.
public sealed class FrameHealth
{
    public const int Window = 24;

    private readonly Queue<(DateTimeOffset at, FrameKind kind)> _q = new();

    public TimeSpan FrozenAfter { get; set; } = TimeSpan.FromSeconds(8);
    public int MinFrames { get; set; } = 5;
    public int NoFrameStreak { get; private set; }
    public int Total { get; private set; }
    public FrameVerdict? Last { get; private set; }
    public int Count => _q.Count;

    public int Of(FrameKind k) => _q.Count(x => x.kind == k);
    public double BlackRatio => _q.Count == 0 ? 0 : (double)_q.Count(x => x.kind == FrameKind.Black) / _q.Count;

    public void AddNoFrame() => NoFrameStreak++;

    public void AddFrame(FrameVerdict v, ulong hash, DateTimeOffset now)
    {
        Total++;
        NoFrameStreak = 0;
        Last = v;
        _q.Enqueue((now, v.Kind));
        while (_q.Count > Window) _q.Dequeue();
        if (_haveHash && hash == _lastHash) _sameCount++;
        else { _sameCount = 0; _sameSince = now; }
        _lastHash = hash; _haveHash = true;
    }

    public HealthKind Evaluate(DateTimeOffset now, bool childActive)
    {
        if (_q.Count == 0) return NoFrameStreak >= 5 ? HealthKind.NoFrames : HealthKind.Unknown;

        int n = _q.Count;
        if (n < MinFrames)
        {
            // Too few samples to Black/Garbage-classify — a single dark frame must never
            // paint a device red. Two or more informative frames already count as healthy.
            if (Of(FrameKind.Normal) + Of(FrameKind.DarkScene) + Of(FrameKind.LoadingLike) >= 2) return HealthKind.Healthy;
            return NoFrameStreak >= 5 ? HealthKind.NoFrames : HealthKind.Unknown;
        }

        // These cannot be read as capture faults:
        //   • a dark dungeon, a painted cave  → DarkScene
        //   • a long load screen              → LoadingLike
        //   • a single still frame            → Frozen
        if (Of(FrameKind.Black) * 100 / n >= 90) return HealthKind.Black;
        if (Of(FrameKind.Garbage) * 100 / n >= 80) return HealthKind.Garbage;
        if (childActive && _sameCount >= 6 && now - _sameSince >= FrozenAfter && Last != null && Last.Kind != FrameKind.Black)
            return HealthKind.Frozen;
        if (n >= 3 && Of(FrameKind.Black) < n * 0.9
            && (Of(FrameKind.DarkScene) + Of(FrameKind.LoadingLike) + Of(FrameKind.Blank) + Of(FrameKind.Black)) * 100 / n >= 80)
            return HealthKind.DarkOrLoading;
        return HealthKind.Healthy;
    }

    public void Reset()
    {
        _q.Clear(); _haveHash = false; _sameCount = 0; NoFrameStreak = 0; Total = 0; Last = null;
    }

    private ulong _lastHash; private bool _haveHash; private DateTimeOffset _sameSince; private int _sameCount;
}
