/*
 * Turns raw BGRA frames into chat lines with speakers. BubbleDetector supplies candidates, which
 * are paired with persistent Track objects by nearest centre distance. Crops of the candidates
 * that need a read are OCR'd while the frame stays under a 250 ms budget. A track is emitted as a
 * BubbleLine once it passes the seen-count, plausibility, anchoring and text-agreement checks. Its
 * speaker comes from a nearby name-plate track or from votes over OCR reads of strips beside the
 * bubble, normalized through SpeakerRegistry. Tracks, registry and the emission log persist across
 * calls, so frames must be fed in time order through one instance.
 */
using System.Diagnostics;
using System.Drawing;
using System.Text.RegularExpressions;
using Evralix.Capture.Ocr;
using CoreOcrLine = Evralix.Core.OcrLine;
using Evralix.Capture.Extract;
using Evralix.Capture.Profiles;
using Evralix.Core;

namespace Evralix.Capture.Bubbles;

/// <summary>
/// Chat-bubble reading pipeline. It detects bubble candidates on a frame, tracks them across
/// frames and reads bounded crops within a per-frame time budget. Each bubble line is emitted
/// once. The speaker comes from a nearby name plate or from agreeing reads of name-shaped text
/// around the bubble.
/// </summary>
public sealed class BubblePipeline
{
    private readonly IOcrEngine _ocr;
    private readonly BubbleOptions _bo;
    private readonly BubbleTrackerOptions _to;
    /// <summary>
    /// Timestamp of the first frame since construction or Reset; default means unset. Trace times
    /// and the Baseline window for static tracks are measured from it.
    /// </summary>
    private DateTimeOffset _started;

    /// <summary>
    /// Last* values describe only the latest frame; the other counters are running totals that
    /// Reset does not clear.
    /// </summary>
    public int LastCandidates { get; private set; }
    public int LastTailCandidates { get; private set; }
    public double LastMs { get; private set; }
    public double LastDetectMs { get; private set; }
    public long Frames { get; private set; }
    public long OcrCrops { get; private set; }
    public long Emitted { get; private set; }
    public long Repeats { get; private set; }

    /// <summary>Exponential moving average of frames that contain at least one tailed
    /// candidate.</summary>
    public double TailLikeness { get; private set; }

    /// <summary>
    /// Optional sink for per-candidate and per-emission diagnostic strings; null turns tracing off.
    /// </summary>
    public Action<string>? Trace { get; set; }

    /// <summary>
    /// Live tracks; a track is dropped at the end of a frame once it has gone unmatched for longer
    /// than Expire.
    /// </summary>
    private readonly List<Track> _tracks = new();
    private readonly SpeakerRegistry _names = new();
    /// <summary>
    /// Rolling record of the last 40 emissions with canonical key, emit time and box centre,
    /// consulted by IsRepeat to drop echoes.
    /// </summary>
    private readonly List<(string Key, DateTimeOffset At, Point Center, Track Track)> _log = new();

    public BubblePipeline(IOcrEngine ocr, BubbleOptions? bo = null, BubbleTrackerOptions? to = null)
    {
        _ocr = ocr;
        _bo = bo ?? new BubbleOptions();
        _to = to ?? new BubbleTrackerOptions();
    }

    /// <summary>
    /// Clears tracks, the start time and the tail average, but keeps the speaker registry, the
    /// emission log and the counters.
    /// </summary>
    public void Reset()
    {
        _tracks.Clear();
        _started = default;
        TailLikeness = 0;
    }

    /// <summary>
    /// Blocks the calling thread until every OCR call for the frame has finished.
    /// </summary>
    public IReadOnlyList<BubbleLine> ProcessFrame(byte[] bgra, int w, int h, DateTimeOffset now, CancellationToken ct = default)
        => ProcessFrameAsync(bgra, w, h, now, ct).GetAwaiter().GetResult();

    /// <summary>
    /// Returns only the lines emitted during this frame, which is often an empty list. Cancellation
    /// is checked before each candidate and throws OperationCanceledException.
    /// </summary>
    public async Task<IReadOnlyList<BubbleLine>> ProcessFrameAsync(byte[] bgra, int w, int h, DateTimeOffset now, CancellationToken ct = default)
    {
        var sw = Stopwatch.StartNew();
        if (_started == default) _started = now;
        Frames++;
        var cands = BubbleDetector.Find(bgra, w, h, _bo);
        LastDetectMs = sw.Elapsed.TotalMilliseconds;
        LastCandidates = cands.Count;
        // Feeds the tail average below: starting from 0, three frames with a tail give 0.2, 0.36
        // and 0.488.
        LastTailCandidates = cands.Count(c => c.HasTail);
        // EMA over ~5 frames.
        TailLikeness = 0.8 * TailLikeness + 0.2 * (LastTailCandidates > 0 ? 1 : 0);
        var res = new List<BubbleLine>();

        var matchedTracks = new HashSet<Track>();
        // Measured on the stopwatch started before detection, so detection time counts against it.
        // Once it is exceeded, matched candidates keep their stored text, unmatched ones are
        // dropped and no name reads happen.
        var budgetMs = 250;

        // 1) Track matching: every candidate/track pair within reach, assigned nearest-first,
        //    at most one track per candidate and one candidate per track.
        var assigned = new Dictionary<BubbleCandidate, (Track t, double d)>();
        // Sorting all pairs globally stops a candidate from taking a track that another candidate
        // sits closer to. For example, if A is 10 px and B is 5 px from track T, B gets T and A
        // must use another track or start a new one.
        var pairs = new List<(BubbleCandidate c, Track t, double d)>();
        foreach (var c in cands)
            foreach (var t in _tracks)
                if (TrackDistance(c.Full, t, now, out var d))
                    pairs.Add((c, t, d));
        // The assigned check keeps one track per candidate; used.Add keeps one candidate per
        // track.
        var used = new HashSet<Track>();
        foreach (var (c, t, d) in pairs.OrderBy(x => x.d))
            if (!assigned.ContainsKey(c) && used.Add(t)) assigned[c] = (t, d);

        foreach (var c in cands)
        {
            ct.ThrowIfCancellationRequested();
            var b = c.Full;
            Track? t = null;
            double d = 0;
            if (assigned.TryGetValue(c, out var hit)) { t = hit.t; d = hit.d; }
            Trace?.Invoke($"t={(now - _started).TotalSeconds:0.0} cand {b} tail={c.HasTail} dark={c.DarkBody} -> track {(t == null ? "none" : t.Text + " seen=" + t.Seen + " box=" + t.Box)}");

            // 2) Need a read? New, unemitted, resized, moved or stale tracks are read;
            //    emitted ones are re-read every ReReadEvery.
            bool needRead = t == null || !t.Emitted || (now - t.LastRead) >= _to.ReReadEvery
                            || SizeChanged(t, c) || d > 45 || (now - t.Last).TotalSeconds > 0.8;
            // A small tailless box that does not sit on top of a tailed bubble chain may be a name plate.
            bool stacked = !c.HasTail && IsStackedAbove(c, cands);
            // Plate geometry means tailless, not stacked, at most 40 px tall and 260 px wide.
            bool geomPlate = !c.HasTail && !stacked && c.Box.Height <= 40 && c.Box.Width <= 260;
            if (t != null)
            {
                // GeomPlate follows the current frame, while StackedFrames only grows, so Stacked
                // never turns off again once set.
                t.GeomPlate = geomPlate;
                if (stacked) t.StackedFrames++;
            }
            // Without a fresh read, the track's stored text and confidence stand in for this
            // frame.
            var text = t?.Text ?? "";
            var conf = t?.Conf ?? 0f;
            var freshRead = false;
            if (needRead && sw.Elapsed.TotalMilliseconds < budgetMs)
            {
                var (txt, cf) = await ReadAsync(bgra, w, h, c, ct).ConfigureAwait(false);
                OcrCrops++;
                freshRead = true;
                // An empty read keeps the previous text; for an unmatched candidate it creates no
                // track at all.
                if (txt.Length > 0)
                {
                    text = txt;
                    conf = cf;
                }
                else if (t == null)
                    continue;
                // LastRead moves even after an empty read, so the ReReadEvery interval restarts
                // either way.
                if (t != null) t.LastRead = now;
            }
            else if (t == null)
                continue;
            var key = TextSim.Canon(text);
            // Identity guard: an emitted track whose fresh read is neither similar to nor a
            // prefix of its text (either way) is a different bubble on the same spot.
            if (t != null && t.Emitted && freshRead && key.Length > 0 && TextSim.CanonSimilarity(key, t.Key) < 0.55
                && !key.StartsWith(t.Key, StringComparison.Ordinal) && !t.Key.StartsWith(key, StringComparison.Ordinal))
            {
                // The displaced track keeps its old Last time and ages out through Expire; a fresh
                // track for this candidate is created below.
                matchedTracks.Add(t);
                t = null;
            }
            if (t == null)
            {
                // A new track starts with Seen = 1, so it cannot be emitted before a second
                // matching frame.
                t = new Track { First = now, Last = now, LastRead = now, Box = b, HasTail = c.HasTail, Dark = c.DarkBody, Text = text, Key = key, Conf = conf, Seen = 1, GeomPlate = geomPlate, StackedFrames = stacked ? 1 : 0 };
                // Tailless boxes already present during the Baseline window after the first frame
                // are marked Static and are never emitted.
                if (!c.HasTail && (now - _started) <= _to.Baseline) t.Static = true;
                _tracks.Add(t);
                matchedTracks.Add(t);
            }
            else
            {
                matchedTracks.Add(t);
                t.Seen++;
                t.Last = now;
                t.Box = b;
                t.HasTail |= c.HasTail;
                // Text is replaced only before emission, and only when confidence beats the stored
                // one by more than 0.02, the new key extends the old one (for example "hello" →
                // "hellowor", even at lower confidence), or nothing was stored. Conf keeps the
                // higher value.
                if (needRead && key.Length > 0 && (conf > t.Conf + 0.02f || (key.Length > t.Key.Length && key.StartsWith(t.Key, StringComparison.Ordinal)) || t.Key.Length == 0) && !t.Emitted)
                {
                    t.Text = text; t.Key = key; t.Conf = Math.Max(conf, t.Conf);
                }
            }

            // 3) Emit once the track has been seen twice, reads plausibly, is anchored (tail,
            //    stack or window edge) and its text agrees with the latest read.
            if (!t.Emitted && !t.Static && t.Seen >= 2 && t.Key.Length >= 2 && !IsNamePlate(t) && Plausible(t) && (t.HasTail || t.Stacked || t.Box.X <= 1 || t.Box.Y <= 1 || t.Box.Right >= w - 1) && (t.HasTail || t.Key.Length >= _to.MinTextLenTailless) && TextSim.CanonSimilarity(key, t.Key) >= 0.75 || (!t.Emitted && !t.Static && t.Seen >= 2 && t.Key.Length >= 2 && !IsNamePlate(t) && Plausible(t) && (t.HasTail || t.Stacked || t.Box.X <= 1 || t.Box.Y <= 1 || t.Box.Right >= w - 1) && (t.HasTail || t.Key.Length >= _to.MinTextLenTailless) && (key.StartsWith(t.Key, StringComparison.Ordinal) || t.Key.StartsWith(key, StringComparison.Ordinal))))
            {
                // Speaker: a settled name plate near the bubble, else up to 5 reads of
                // name-shaped text around it.
                var plate = FindPlate(t, now);
                // The plate's text is mapped through the registry so spelling variants resolve to
                // one name.
                if (plate != null) t.Speaker = _names.Best(plate.Text.Trim());
                else if (t.NameReads.Count < 5 && sw.Elapsed.TotalMilliseconds < budgetMs)
                {
                    // At most one name read per frame and five per track, and only within the
                    // frame budget.
                    var nr = await ReadNameplateAsync(bgra, w, h, c, ct).ConfigureAwait(false);
                    if (nr != null) { nr = CleanName(nr); t.NameReads.Add(nr); _names.Observe(nr); }
                }
                if (plate == null) t.Speaker = AgreedName(t);
                Trace?.Invoke($"emit '{t.Text}' box={t.Box} plate={(plate != null ? plate.Text + " box=" + plate.Box : "none")} speaker={t.Speaker} reads={string.Join("/", t.NameReads)}");
                // Without a speaker, emission waits until the track has been seen five times;
                // after that the line goes out with a null speaker.
                if (t.Speaker == null && t.Seen < 5) continue;
                // Set before the repeat check, so a track judged an echo is never offered again.
                t.Emitted = true;
                // Clipped boxes get their confidence scaled down: 0.9 becomes 0.54.
                var clipped = t.Box.X <= 1 || t.Box.Y <= 1 || t.Box.Right >= w - 1;
                if (IsRepeat(t, now))
                {
                    Repeats++;
                    continue;
                }
                _log.Add((t.Key, now, new Point(t.Box.X + t.Box.Width / 2, t.Box.Y + t.Box.Height / 2), t));
                if (_log.Count > 40) _log.RemoveAt(0);
                res.Add(new BubbleLine(t.Speaker, t.Text, clipped ? t.Conf * 0.6f : t.Conf,
                    t.First, t.Box));
                Emitted++;
            }
            t = null;
        }

        // 4) Feed settled name plates into the speaker registry.
        foreach (var t in _tracks)
            if (IsNamePlate(t) && t.Seen >= 2)
                _names.Observe(t.Text.Trim());

        _tracks.RemoveAll(t => (now - t.Last) > _to.Expire);
        LastMs = sw.Elapsed.TotalMilliseconds;
        return res;
    }

    /// <summary>A short name-shaped line that does not match the text of any tracked bubble.</summary>
    private bool PlateLike(string text)
    {
        // NameToken requires 3–24 ASCII letters, digits, '_', '.' or '-', and at least two letters
        // must be present.
        if (!NameToken.IsMatch(text) || text.Count(char.IsLetter) < 2) return false;
        // Lines without digits, underscores or capitals need registry support to count as a name.
        if (!text.Any(char.IsDigit) && !text.Contains('_') && !text.Any(char.IsUpper) && _names.Support(text) < 2) return false;
        var k = TextSim.Canon(text);
        // Rejects text that looks like bubble content: similarity ≥ 0.8 to a track key, or being
        // contained in a key of five or more characters.
        foreach (var t in _tracks) if (t.Key.Length > 0 && (TextSim.CanonSimilarity(k, t.Key) >= 0.8 || (t.Key.Length >= 5 && t.Key.Contains(k)))) return false;
        return true;
    }

    /// <summary>
    /// Per-bubble state carried across frames. Key is the canonical form of Text, Seen counts
    /// matched frames and NameReads collects cleaned name OCR results.
    /// </summary>
    private sealed class Track
    {
        public Rectangle Box;
        public bool HasTail;
        public bool Dark;
        public float Conf;
        public DateTimeOffset First, Last, LastRead;
        public int Seen;
        public bool Emitted, Static;
        public string Text = "", Key = "";
        public List<string> NameReads = new();
        public string? Speaker;
        public bool GeomPlate;
        public int StackedFrames;
        public bool Stacked => StackedFrames >= 2;
    }

    /// <summary>
    /// Only keys of eight or more characters are checked. A logged line counts if it was emitted
    /// within the last 12 s and its track was last seen at most 1.5 s before this track first
    /// appeared. The text must also match (similarity ≥ 0.7, or a prefix when both keys have at
    /// least 10 characters), and the centres must lie within 120 + 200·gap px; a 2 s gap allows 520
    /// px.
    /// </summary>
    private bool IsRepeat(Track t, DateTimeOffset now)
    {
        // Echo: the same sentence emitted again within 12 s near the same spot.
        if (t.Key.Length < 8) return false;
        foreach (var (k, at, p, line) in _log)
        {
            var gap = (now - at).TotalSeconds; if (gap < 0 || gap > 12) continue;
            if ((t.First - line.Last).TotalSeconds > 1.5) continue;
            if ((TextSim.CanonSimilarity(k, t.Key) >= 0.7 || ((Math.Min(k.Length, t.Key.Length) >= 10 && (k.StartsWith(t.Key, StringComparison.Ordinal) || t.Key.StartsWith(k, StringComparison.Ordinal))))) && Math.Sqrt((double)(p.X - t.Box.X - t.Box.Width / 2) * (p.X - t.Box.X - t.Box.Width / 2) + (double)(p.Y - t.Box.Y - t.Box.Height / 2) * (p.Y - t.Box.Y - t.Box.Height / 2)) <= 120 + 200 * gap)
                return true;
        }
        return false;
    }

    private static bool IsNamePlate(Track t)
        => t.GeomPlate && !t.HasTail && !t.Stacked && PlateText.IsMatch(t.Text.Trim()) && t.Text.Count(char.IsLetter) >= 2;

    private static bool IsPlateGeom(BubbleCandidate c, List<BubbleCandidate> all)
    {
        if (c.HasTail || c.Box.Height > 40 || c.Box.Width > 260) return false;
        foreach (var o in all)
        {
            if (ReferenceEquals(o, c)) continue;
            var overlapX = o.Box.Left < c.Box.Right && o.Box.Right > c.Box.Left;
            var gap = o.Box.Top - c.Box.Bottom;
            if (overlapX && gap >= -4 && gap <= 16) return false;
        }
        return true;
    }

    /// <summary>
    /// True when another candidate overlaps horizontally, has its top between 4 px above and 16 px
    /// below this box's bottom, is taller than 18 px, and either has a tail or heads a chain that
    /// ends in one.
    /// </summary>
    private static bool IsStackedAbove(BubbleCandidate c, List<BubbleCandidate> all)
    {
        foreach (var o in all)
        {
            if (ReferenceEquals(o, c)) continue;
            var overlapX = o.Box.Left < c.Box.Right && o.Box.Right > c.Box.Left;
            var gap = o.Box.Top - c.Box.Bottom;
            if (overlapX && gap >= -4 && gap <= 16 && o.Box.Height > 18 && (o.HasTail || ChainEndsInTail(o, all, 5)))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Follows the same below-and-overlapping rule downward; depth bounds the recursion to five
    /// further steps.
    /// </summary>
    private static bool ChainEndsInTail(BubbleCandidate c, List<BubbleCandidate> all, int depth)
    {
        if (c.HasTail) return true;
        if (depth <= 0) return false;
        foreach (var o in all)
        {
            if (ReferenceEquals(o, c)) continue;
            var overlapX = o.Box.Left < c.Box.Right && o.Box.Right > c.Box.Left;
            var gap = o.Box.Top - c.Box.Bottom;
            if (overlapX && gap >= -4 && gap <= 16 && o.Box.Height > 18 && ChainEndsInTail(o, all, depth - 1))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Considers settled plates seen within 1.5 s whose top lies between 6 px above and 260 px
    /// below the bubble's bottom. Each must be horizontally within max(half width, 50) + 30 px of
    /// the bubble centre, which is 130 px for a 200 px bubble. The lowest dy + dx wins.
    /// </summary>
    private Track? FindPlate(Track b, DateTimeOffset now)
    {
        Track? best = null;
        var bestScore = double.MaxValue;
        var cx = b.Box.X + b.Box.Width / 2.0;
        foreach (var p in _tracks)
        {
            if (!IsNamePlate(p) || p.Seen < 2) continue;
            if ((now - p.Last).TotalSeconds > 1.5) continue;
            var px = p.Box.X + p.Box.Width / 2.0;
            var dy = p.Box.Top - b.Box.Bottom;
            if (dy < -6 || dy > 260) continue;
            var dx = Math.Abs(px - cx);
            if (dx > Math.Max(b.Box.Width / 2.0, 50) + 30) continue;
            var score = dy + dx;
            if (score < bestScore)
            {
                bestScore = score;
                best = p;
            }
        }
        return best;
    }

    /// <summary>
    /// Drops one-character words other than digits. If several words remain and exactly one matches
    /// NameToken, only that one is returned: "ab x123 !" gives "x123".
    /// </summary>
    private static string CleanName(string raw)
    {
        var parts = raw.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(x => x.Length > 1 || char.IsDigit(x[0]))
            .ToList();
        if (parts.Count > 1)
        {
            var tokens = parts.Where(x => NameToken.IsMatch(x)).OrderByDescending(x => x.Length).ToList();
            if (tokens.Count == 1) return tokens[0];
        }
        return string.Join(" ", parts);
    }

    /// <summary>
    /// Reads are grouped by their registry spelling, and a group needs at least two votes.
    /// Otherwise the first read alone is accepted only with registry support of four or more and a
    /// NameToken shape. Ties go to the group whose first read came earliest.
    /// </summary>
    private string? AgreedName(Track t)
    {
        var names = t.NameReads.Select(CleanName).Where(n => n.Length >= 2).ToList();
        if (names.Count == 0) return null;
        var top = names.GroupBy(n => _names.Best(n), StringComparer.Ordinal)
            .OrderByDescending(g => g.Count())
            .First();
        if (top.Count() >= 2) return top.Key;
        if (_names.Support(names[0]) >= 4 && NameToken.IsMatch(names[0])) return _names.Best(names[0]);
        return null;
    }

    /// <summary>
    /// More than 6 px of change in either dimension counts as a resize.
    /// </summary>
    private static bool SizeChanged(Track t, BubbleCandidate c)
        => Math.Abs(t.Box.Width - c.Full.Width) > 6 || Math.Abs(t.Box.Height - c.Full.Height) > 6;

    private static bool Plausible(Track t)
        => t.Text.Count(char.IsLetter) >= 2 && OcrQuality.Plausibility(t.Text) >= 0.5f;

    /// <summary>
    /// Reach grows with time since the track was last seen: SlackPx plus MaxSpeedPxPerSec per
    /// second. Size ratios must stay within 0.65–1.5 in width and 0.6–1.6 in height unless the box
    /// touches the left or top edge. For example, 100 px against a tracked 80 px gives 1.25, which
    /// passes.
    /// </summary>
    private bool TrackDistance(Rectangle box, Track t, DateTimeOffset now, out double d)
    {
        var age = Math.Max(0, (now - t.Last).TotalSeconds);
        var reach = _to.SlackPx + _to.MaxSpeedPxPerSec * age;
        var cx = box.X + box.Width / 2.0;
        var cy = box.Y + box.Height / 2.0;
        var tx = t.Box.X + t.Box.Width / 2.0;
        var ty = t.Box.Y + t.Box.Height / 2.0;
        d = Math.Sqrt((cx - tx) * (cx - tx) + (cy - ty) * (cy - ty));
        if (d > reach) return false;
        var rw = (double)box.Width / Math.Max(1, t.Box.Width);
        var rh = (double)box.Height / Math.Max(1, t.Box.Height);
        return box.X <= 1 || box.Y <= 1 || (rw >= 0.65 && rw <= 1.5 && rh >= 0.6 && rh <= 1.6);
    }

    private Track? FindTrack(Rectangle box, DateTimeOffset now, HashSet<Track> taken, out double distance)
    {
        Track? best = null;
        var bestDist = double.MaxValue;
        distance = 0;
        var cx = box.X + box.Width / 2.0;
        var cy = box.Y + box.Height / 2.0;
        foreach (var t in _tracks)
        {
            if (taken.Contains(t)) continue;
            var age = Math.Max(0, (now - t.Last).TotalSeconds);
            var reach = _to.SlackPx + _to.MaxSpeedPxPerSec * age;
            var tx = t.Box.X + t.Box.Width / 2.0;
            var ty = t.Box.Y + t.Box.Height / 2.0;
            var dist = Math.Sqrt((cx - tx) * (cx - tx) + (cy - ty) * (cy - ty));
            if (dist > reach) continue;
            var rw = (double)box.Width / Math.Max(1, t.Box.Width);
            var rh = (double)box.Height / Math.Max(1, t.Box.Height);
            if (!(box.X <= 1 || box.Y <= 1 || (rw >= 0.65 && rw <= 1.5 && rh >= 0.6 && rh <= 1.6))) continue;
            if (dist < bestDist)
            {
                bestDist = dist;
                best = t;
            }
        }
        distance = best == null ? 0 : bestDist;
        return best;
    }

    private async Task<(string Text, float Conf)> ReadAsync(byte[] bgra, int w, int h, BubbleCandidate c, CancellationToken ct)
    {
        // The crop pads the box by 3 px and is clipped to the frame; anything under 12×8 px is
        // skipped.
        var r = Rectangle.Intersect(Rectangle.Inflate(c.Box, 3, 3), new Rectangle(0, 0, w, h));
        if (r.Width < 12 || r.Height < 8) return ("", 0f);
        var crop = ImagePreprocessor.Crop(bgra, w, h, r.X, r.Y, r.Width, r.Height);
        // Short crops are upscaled more (3× below 70 px tall, otherwise 2×).
        var scale = r.Height >= 70 ? 2.0 : 3.0;
        var lines = await OcrPipeline.RunAsync(_ocr, crop, r.Width, r.Height, new OcrOptions { Scale = scale, Engine = "auto" }, ct).ConfigureAwait(false);
        if (lines.Count == 0) return ("", 0f);
        // Lines are joined in reading order, top then left, with whitespace collapsed; confidence
        // is the mean over those lines.
        List<CoreOcrLine> ordered = lines.OrderBy(l => l.Y).ThenBy(l => l.X).ToList();
        var text = Regex.Replace(string.Join(" ", ordered.Select(l => l.Text.Trim())), @"\s+", " ").Trim();
        return (text, OcrQuality.MeanConfidence(ordered));
    }

    /// <summary>
    /// Tries the strip below the bubble first, then the one above. The lower strip starts 2 px
    /// above the bubble's bottom and is 150 px tall for tailless bubbles, or at least 56 px for
    /// tailed ones. The upper strip is at least 18 px or 45% of the box height.
    /// </summary>
    private async Task<string?> ReadNameplateAsync(byte[] bgra, int w, int h, BubbleCandidate c, CancellationToken ct)
    {
        var full = c.Full;
        var pad = 10;
        var aboveH = Math.Max(18, (int)(c.Box.Height * 0.45));
        var belowH = c.HasTail ? Math.Max(56, aboveH + 30) : 150;
        var below = new Rectangle(full.X - pad, full.Bottom - 2, full.Width + 2 * pad, belowH);
        var above = new Rectangle(c.Box.X - pad, c.Box.Y - aboveH - 1, c.Box.Width + 2 * pad, aboveH);
        foreach (var strip in new[] { below, above })
        {
            var r = Rectangle.Intersect(strip, new Rectangle(0, 0, w, h));
            if (r.Width < 30 || r.Height < 10) continue;
            var crop = ImagePreprocessor.Crop(bgra, w, h, r.X, r.Y, r.Width, r.Height);
            var lines = await OcrPipeline.RunAsync(_ocr, crop, r.Width, r.Height, new OcrOptions { Scale = 3.0, Engine = "winrt" }, ct).ConfigureAwait(false);
            double bubbleBottom = full.Bottom;
            // A hit must be plate-like, read with confidence ≥ 0.8, and centred within 60% of the
            // box width plus 40 px; the line closest vertically to the bubble bottom wins.
            var hit = lines
                .Where(l => PlateLike(l.Text.Trim()) && l.Confidence >= 0.8f)
                .Where(l => Math.Abs(r.X + l.X + l.W / 2.0 - (c.Box.X + c.Box.Width / 2.0)) <= c.Box.Width * 0.6 + 40)
                .OrderBy(l => Math.Abs(r.Y + l.Y - bubbleBottom))
                .FirstOrDefault();
            // A hit from the upper strip counts only when that strip produced at most two lines.
            if (hit != null && (lines.Count <= 2 || strip == below))
                return hit.Text.Trim();
        }
        return null;
    }

    private static readonly Regex NameToken = new(@"^[A-Za-z0-9_.\-]{3,24}$", RegexOptions.Compiled);
    private static readonly Regex PlateText = new(@"^[A-Za-z0-9_.\-]{2,24}( [A-Za-z0-9_.\-]{2,24})?$", RegexOptions.Compiled);
    private static readonly Regex NameShape = new(@"^[\p{L}\p{N}_.\- ]{2,24}$", RegexOptions.Compiled);
}
