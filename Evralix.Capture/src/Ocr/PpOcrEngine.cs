/*
 * Runs text recognition on BGRA frames with ONNX Runtime. It finds the text row rectangles first,
 * either with a detection model (DetRec mode) or with the row segmenter. The recognition model
 * then reads those rows in batches grouped by width, and a greedy decode against a character
 * dictionary turns its output into text. A bounded cache keyed either on exact pixel hashes or on
 * ink signatures lets a repeated row skip inference, and one lock guards that cache across
 * callers. Public counters collect call counts and Stopwatch ticks. Dispose releases both
 * sessions.
 */
using System.Buffers;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using Evralix.Core;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace Evralix.Capture.Ocr;

public sealed class PpOcrEngine : IOcrEngine, IPpRowReader, IDisposable
{
    /// <summary>
    /// Settings are read on every call, so PixelSnap, RowCacheSize, BatchSize and the fault modes
    /// act per call.
    /// </summary>
    private readonly PpOcrSettings _s;
    /// <summary>
    /// Set only in DetRec mode and null otherwise; Detect dereferences it without a check, so it
    /// must only run in that mode.
    /// </summary>
    private readonly InferenceSession? _det;
    private readonly InferenceSession _rec;
    /// <summary>
    /// The name of the first input of each model; every Run feeds a single tensor to this name.
    /// </summary>
    private readonly string? _detIn;
    private readonly string _recIn;
    private readonly PpOcrDictionary _dict;
    /// <summary>
    /// Class indices the decoder may pick, built only when AsciiOnly is set; null means every class
    /// competes.
    /// </summary>
    private readonly int[]? _allowed;

    // counters
    public long DetCalls, RecCalls, RowsRead, CacheHits, SnappedRows;
    public long DetTicks, RecTicks;

    public string Name => _s.Name;
    public PpOcrSettings Settings => _s;
    public bool HasDetector => _det != null;
    /// <summary>
    /// Counts dictionary entries, and that count can differ from the model's output width C, which
    /// is why the decoder checks best &lt; chars.Length.
    /// </summary>
    public int ClassCount => _dict.Chars.Length;

    public PpOcrEngine(PpOcrSettings s)
    {
        _s = s;
        var opts = MakeOptions(s);
        if (s.Mode == PpOcrMode.DetRec)
        {
            if (string.IsNullOrEmpty(s.DetPath)) throw new ArgumentException("DetRec mode needs a detection model");
            _det = new InferenceSession(s.DetPath, opts);
            _detIn = _det.InputMetadata.Keys.First();
        }
        _rec = new InferenceSession(s.RecPath, opts);
        _recIn = _rec.InputMetadata.Keys.First();
        // The recognition output is expected as [batch, steps, classes]; a positive third
        // dimension tells the dictionary how many classes the model has, and a dynamic (-1)
        // dimension leaves the probe at -1.
        var outDims = _rec.OutputMetadata.Values.First().Dimensions;
        int probeClasses = -1;
        if (outDims.Length == 3 && outDims[2] > 0) probeClasses = outDims[2];
        string[] lines;
        // An existing inference.yml takes priority; otherwise the character list embedded in the
        // model metadata is used. With neither, construction fails.
        if (!string.IsNullOrEmpty(s.DictYmlPath) && File.Exists(s.DictYmlPath))
            lines = PpOcrDictionary.ParseYml(File.ReadAllText(s.DictYmlPath));
        else if (_rec.ModelMetadata.CustomMetadataMap is { } md && md.TryGetValue("character", out var ch) && !string.IsNullOrEmpty(ch))
        {
            // The embedded list is one character per line, and stripping '\r' handles CRLF text; a
            // trailing newline yields a final empty entry, which the next line drops so it doesn't
            // become a class.
            var l = ch.Split('\n').Select(x => x.TrimEnd('\r')).ToList();
            if (l.Count > 0 && l[^1] == "") l.RemoveAt(l.Count - 1);
            lines = l.ToArray();
        }
        else throw new InvalidOperationException("recognition model has no embedded character list and no inference.yml was given");
        // FromLines gets the probed class count, so it can line the dictionary up with the model's
        // output width.
        _dict = PpOcrDictionary.FromLines(lines, probeClasses);
        if (s.AsciiOnly)
        {
            // Index 0 always stays allowed because the decoder treats it as the blank. Without it,
            // every step would be forced onto some printable character.
            var list = new List<int> { 0 };
            for (int c = 1; c < _dict.Chars.Length; c++)
            {
                var ch = _dict.Chars[c];
                // Only single-character entries from space (32) to '~' (126) qualify, so
                // multi-character and non-ASCII entries are never emitted.
                if (ch.Length == 1 && ch[0] >= 32 && ch[0] <= '~') list.Add(c);
            }
            _allowed = list.ToArray();
        }
    }

    /// <summary>
    /// Both sessions share these options. OptLevel 0, 1 and 2 select disabled, basic and extended
    /// optimisation, and any other value selects all. Thread counts below 1 are raised to 1.
    /// </summary>
    private static SessionOptions MakeOptions(PpOcrSettings s)
    {
        var o = new SessionOptions
        {
            GraphOptimizationLevel = s.OptLevel switch
            {
                0 => GraphOptimizationLevel.ORT_DISABLE_ALL,
                1 => GraphOptimizationLevel.ORT_ENABLE_BASIC,
                2 => GraphOptimizationLevel.ORT_ENABLE_EXTENDED,
                _ => GraphOptimizationLevel.ORT_ENABLE_ALL,
            },
            IntraOpNumThreads = Math.Max(1, s.Threads),
            InterOpNumThreads = Math.Max(1, s.InterOpThreads),
            ExecutionMode = ExecutionMode.ORT_SEQUENTIAL,
            EnableMemoryPattern = false,
            EnableCpuMemArena = s.UseMemArena,
            LogSeverityLevel = OrtLoggingLevel.ORT_LOGGING_LEVEL_ERROR,
        };
        // With spinning off, idle ORT worker threads wait instead of busy-polling between runs.
        if (!s.AllowSpinning)
        {
            o.AddSessionConfigEntry("session.intra_op.allow_spinning", "0");
            o.AddSessionConfigEntry("session.inter_op.allow_spinning", "0");
        }
        // Extra session config entries are added after the spinning entries, in enumeration order.
        if (s.SessionConfig != null) foreach (var kv in s.SessionConfig) o.AddSessionConfigEntry(kv.Key, kv.Value);
        return o;
    }

    // ---------------- IOcrEngine ----------------

    public Task<IReadOnlyList<OcrLine>> RecognizeAsync(ReadOnlyMemory<byte> bgra, int width, int height, CancellationToken ct)
    {
        // reuse the backing array when it is exactly this buffer, otherwise copy
        var arr = MemoryMarshal.TryGetArray(bgra, out var seg) && seg.Array != null && seg.Offset == 0 && seg.Count == seg.Array.Length
            ? seg.Array
            : bgra.ToArray();
        // The array chosen above is reused only when the memory spans a whole array from offset 0,
        // and in that case the caller's buffer is read on the pool thread while the task runs. If
        // the token is already cancelled, Task.Run returns a cancelled task without calling
        // Recognize.
        return Task.Run<IReadOnlyList<OcrLine>>(() => Recognize(arr, width, height, ct), ct);
    }

    public IReadOnlyList<OcrLine> Recognize(byte[] bgra, int w, int h, CancellationToken ct = default)
        => Recognize(bgra, w, h, null, ct);

    /// <param name="pixelSnap">null = use Settings.PixelSnap; detect and undo an integer recapture
    /// scale before resizing (fixes the blur the fractional fit resize causes on a 1.66x/1.25x screen).</param>
    public IReadOnlyList<OcrLine> Recognize(byte[] bgra, int w, int h, bool? pixelSnap, CancellationToken ct = default)
    {
        // Frames under 8 pixels on either side return no lines and run neither model.
        if (w < 8 || h < 8) return Array.Empty<OcrLine>();
        List<Rectangle> rows;
        // Only detection time is counted here; the segmenter path adds nothing to the counters.
        if (_s.Mode == PpOcrMode.DetRec)
        {
            var t = System.Diagnostics.Stopwatch.GetTimestamp();
            rows = Detect(bgra, w, h);
            DetTicks += System.Diagnostics.Stopwatch.GetTimestamp() - t;
            DetCalls++;
        }
        else
        {
            rows = SegmentRows(bgra, w, h);
        }
        // Unlike a direct ReadRows call, the full pipeline merges lines that share a baseline.
        return ReadRows(bgra, w, h, rows, ct, merge: true, pixelSnap: pixelSnap);
    }

    /// <summary>The same row segmenter Recognize uses, exposed so the harness can time the two halves.</summary>
    public List<Rectangle> SegmentRows(byte[] bgra, int w, int h)
        => RowSegmenter.Find(bgra, w, h, _s.Segmenter);

    /// <summary>Read a list of pixel rects — from SegmentRows, from DetBoxes mapped absolute, or any
    /// other source (e.g. Evralix.LayoutData band rects). The caller owns <paramref name="bgra"/>.</summary>
    public IReadOnlyList<OcrLine> ReadRows(byte[] bgra, int w, int h, IReadOnlyList<Rectangle> rows,
                                           CancellationToken ct = default, bool merge = false, bool? pixelSnap = null)
    {
        // ReadDetailed keeps one entry per rect, including blank ones; this method then drops the
        // blanks, so its output can be shorter than rows.
        var reads = ReadDetailed(bgra, w, h, rows, pixelSnap, ct);
        var lines = new List<OcrLine>(reads.Length);
        foreach (var rd in reads)
        {
            if (rd.IsBlank) continue;
            lines.Add(new OcrLine(rd.Text, rd.Mean, rd.Rect.X, rd.Rect.Y, rd.Rect.Width, rd.Rect.Height));
        }
        // Merging happens after blank rows are dropped, so only rows with text can be joined.
        return merge ? OcrLayout.MergeSameBaseline(lines) : lines;
    }

    /// <summary>Row reads that keep the raw per-row confidences (Mean/Min/Low20), in input order,
    /// one entry per rect — including rows that produced no text (zero-sized or blank), so an
    /// index into <paramref name="rows"/> always lines up. Exposed for the harness's adaptive
    /// row-confidence work.</summary>
    public RowRead[] ReadDetailed(byte[] bgra, int w, int h, IReadOnlyList<Rectangle> rows,
                                  bool? pixelSnap, CancellationToken ct)
    {
        // The fault modes are test hooks: Throw fails before any work and Slow delays every call,
        // including calls with no rows.
        if (_s.Fault == PpOcrFault.Throw) throw new InvalidOperationException("injected recogniser failure");
        if (_s.Fault == PpOcrFault.Slow) Thread.Sleep(_s.FaultSlowMs);

        // Every slot is filled before anything else happens: an empty list returns an empty array,
        // and each rect gets a blank placeholder below.
        var reads = new RowRead[rows.Count];
        if (rows.Count == 0) return reads;

        // row cache
        // The cache keys on raw pixels, but the decode runs on a snapped-and-downscaled copy —
        // two rows with equal pixels can snap differently. Partition the key space by the
        // effective mode so flipping Settings.PixelSnap between calls can't serve a wrong read.
        bool snap = pixelSnap ?? _s.PixelSnap;
        // need collects the indices that missed the cache. keys and inks are indexed by row, so
        // results can be written back after the batches are reordered.
        var need = new List<int>();
        var keys = new ulong[rows.Count];
        var inks = new InkSig?[rows.Count];
        for (int i = 0; i < rows.Count; i++)
        {
            // The rect is clamped to the frame before hashing or reading, and the clamped rect is
            // what the result reports.
            var r = Clamp(rows[i], w, h);
            reads[i] = new RowRead(r, "", 0f, 0f, 0f);
            // Rects under 4 pixels on either side, including those clamped to nothing, keep the
            // blank placeholder and are never cached.
            if (r.Width < 4 || r.Height < 4) continue;
            if (_s.RowCacheSize > 0)
            {
                // Only one cache is used per call: the ink path fills inks[i], and the exact path
                // fills keys[i]. The write-back below picks the cache by whether inks[i] is null.
                if (_s.InkHash)
                {
                    inks[i] = ComputeInk(bgra, w, r);
                    // The snap mode is set on the signature before the lookup, so InkMatch refuses
                    // entries made in the other mode.
                    inks[i]!.Snap = snap;
                    if (TryInk(inks[i]!, out var hit))
                    {
                        // A hit keeps the cached text and confidences but swaps in this call's
                        // rect, so the position always comes from the current frame.
                        reads[i] = hit with { Rect = r };
                        CacheHits++;
                        continue;
                    }
                }
                else
                {
                    // XORing a fixed constant into the key when snapping keeps snapped and raw
                    // reads apart in the same dictionary.
                    keys[i] = HashRegion(bgra, w, r) ^ (snap ? 0x9E3779B97F4A7C15UL : 0UL);
                    lock (_cacheLock)
                        if (_cache.TryGetValue(keys[i], out var cached)) { reads[i] = cached with { Rect = r }; CacheHits++; continue; }
                }
            }
            // Rows reach this line only when they missed the cache or caching is off (RowCacheSize
            // <= 0).
            need.Add(i);
        }
        if (need.Count == 0) return reads;

        // sort by target width so batches are length-homogeneous
        var order = need.OrderBy(i => TargetWidth(reads[i].Rect)).ToList();
        // A BatchSize of 0 or less still gives batches of one row.
        int bsz = Math.Max(1, _s.BatchSize);
        for (int start = 0; start < order.Count; start += bsz)
        {
            // Cancellation is checked between batches only, so a running batch finishes before the
            // exception.
            ct.ThrowIfCancellationRequested();
            var chunk = order.Skip(start).Take(bsz).ToList();
            var rects = chunk.Select(i => reads[i].Rect).ToList();
            var t = System.Diagnostics.Stopwatch.GetTimestamp();
            // The batch is read in sorted order; chunk[k] maps output k back to its original row
            // index.
            var outs = ReadBatch(bgra, w, h, rects, snap);
            RecTicks += System.Diagnostics.Stopwatch.GetTimestamp() - t;
            RecCalls++;
            for (int k = 0; k < chunk.Count; k++)
            {
                // Decode stamped the rect it was given, and this line puts back the clamped rect
                // recorded for the row.
                reads[chunk[k]] = outs[k] with { Rect = reads[chunk[k]].Rect };
                RowsRead++;
                if (_s.RowCacheSize > 0)
                {
                    // New reads go into whichever cache this call looked up. The injected
                    // empty-result faults below change only the returned array, never the cached
                    // entries.
                    var ink = inks[chunk[k]];
                    if (ink != null) PutInk(ink, outs[k]);
                    else CachePut(keys[chunk[k]], outs[k]);
                }
            }
        }

        // fault injection after reads
        if (_s.Fault == PpOcrFault.EmptyAll)
            for (int i = 0; i < reads.Length; i++) reads[i] = reads[i] with { Text = "", Mean = 0, Min = 0, Low20 = 0 };
        else if (_s.Fault == PpOcrFault.EmptyEveryFifthRow)
            for (int i = 4; i < reads.Length; i += 5) reads[i] = reads[i] with { Text = "", Mean = 0, Min = 0, Low20 = 0 };
        // For EmptyEveryFifthRow the blanked indices are 4, 9, 14 and so on, counted in input
        // order.
        return reads;
    }

    // ---------------- row cache ----------------

    private readonly Dictionary<ulong, RowRead> _cache = new();
    /// <summary>
    /// Holds exact-cache keys in insertion order for eviction; a hit doesn't move its key, so the
    /// oldest insert goes first rather than the least recently used.
    /// </summary>
    private readonly Queue<ulong> _cacheOrder = new();

    // Perceptual ink signature. A translucent UI over a scrolling world reprints a row with
    // small alpha wobble, so exact-byte keys miss; the rendered glyph ink barely moves. The
    // background level is taken from the row's border pixels. Compare: same box and snap mode,
    // close ink counts, and per band both the full ink and the weak-ink cores must agree.
    // Hits return the CACHED TEXT under the caller's rect.
    private readonly Dictionary<(int, int), List<InkSig>> _ink = new();
    /// <summary>
    /// The ink cache evicts by insertion order too, and it is bounded by RowCacheSize separately
    /// from the exact cache.
    /// </summary>
    private readonly Queue<InkSig> _inkOrder = new();

    // One lock guards the cache dictionaries; callers recognise from their own threads.
    private readonly object _cacheLock = new();

    /// <summary>
    /// Sizes and bitmaps describe the ink bounding box inside the row after trimming, not the row
    /// rect, so equal ink framed by different rects can still match.
    /// </summary>
    internal sealed class InkSig
    {
        public int W, H, Count;
        public bool Snap;                 // snapped and raw sigs must never match, or the cache
                                          // turns PixelSnap on/off per call by almost-equal sigs
        public RowRead Read;
        /// <summary>
        /// Both bitmaps are packed column by column (x outer, y inner) into 64-bit words, one bit
        /// per pixel of the trimmed box.
        /// </summary>
        public ulong[] Bits = Array.Empty<ulong>();   // full-threshold ink
        public ulong[] Weak = Array.Empty<ulong>();   // weak-threshold core
    }

    /// <summary>
    /// stride4 is the frame width in pixels, and each pixel is 4 bytes. minContrast sets the lowest
    /// full-ink threshold.
    /// </summary>
    internal static InkSig ComputeInk(byte[] bgra, int stride4, Rectangle r, int minContrast = 48)
    {
        int rw = r.Width, rh = r.Height;
        var g = new byte[rw * rh];
        var hist = new int[256];
        int border = 0;
        for (int y = 0; y < rh; y++)
            for (int x = 0; x < rw; x++)
            {
                int i = ((r.Y + y) * stride4 + r.X + x) * 4;
                // The integer weights 77, 151 and 28 add up to 256, so shifting right by 8 gives a
                // weighted grey level from 0 to 255 using the R, G and B bytes at offsets 2, 1 and
                // 0.
                byte gv = (byte)((bgra[i + 2] * 77 + bgra[i + 1] * 151 + bgra[i] * 28) >> 8);
                g[y * rw + x] = gv;
                // Only the outer ring of the row goes into the border histogram. For a 10x4 row
                // that ring is 10+10+2+2 = 24 pixels.
                if (y == 0 || y == rh - 1 || x == 0 || x == rw - 1) { hist[gv]++; border++; }
            }
        int bg = 0, half = 0;
        // bg is the median border grey, the first level where the running count reaches half the
        // border pixels; for 24 border pixels that is the first level reaching 12.
        for (int v = 0; v < 256; v++) { half += hist[v]; if (half * 2 >= border) { bg = v; break; } }
        var dh = new int[256];
        for (int i = 0; i < g.Length; i++) dh[Math.Min(255, Math.Abs(g[i] - bg))]++;
        // contrast is the largest distance from bg that at least 6% of the row's pixels reach.
        // This makes the thresholds follow the row's own ink strength.
        int want = (int)(g.Length * 0.06), acc = 0, contrast = 0;
        for (int v = 255; v >= 0; v--) { acc += dh[v]; if (acc >= want) { contrast = v; break; } }
        // For example, contrast 200 gives thr 100 and weakThr 50, while contrast 60 gives thr 48
        // and weakThr 28 because the floors apply.
        int thr = Math.Max(minContrast, contrast / 2);   // full ink threshold
        int weakThr = Math.Max(28, contrast / 4);        // weak core threshold
        var colRun = new int[rw]; var rowRun = new int[rh];
        for (int y = 0; y < rh; y++)
            for (int x = 0; x < rw; x++)
                if (Math.Abs(g[y * rw + x] - bg) > weakThr) { colRun[x]++; rowRun[y]++; }
        // Edge columns and rows with fewer than 2 weak-ink pixels are trimmed away. The loop
        // conditions keep at least one column and one row, even when no ink is found.
        int x0 = 0, x1 = rw - 1, y0 = 0, y1 = rh - 1;
        while (x0 < x1 && colRun[x0] < 2) x0++;
        while (x1 > x0 && colRun[x1] < 2) x1--;
        while (y0 < y1 && rowRun[y0] < 2) y0++;
        while (y1 > y0 && rowRun[y1] < 2) y1--;
        int bw = x1 - x0 + 1, bh = y1 - y0 + 1;
        // The word count rounds up; for a 30x10 box that is 300 bits and therefore 5 words.
        int n = (bw * bh + 63) / 64;
        var bits = new ulong[n];
        var weak = new ulong[n];
        int cnt = 0, bi = 0;
        // bi runs through the box in the same order for every signature, so equal W and H give the
        // same bit layout and the words can be XORed directly.
        for (int x = x0; x <= x1; x++)
            for (int y = y0; y <= y1; y++, bi++)
            {
                int d = Math.Abs(g[y * rw + x] - bg);
                if (d > thr) { bits[bi >> 6] |= 1UL << (bi & 63); cnt++; }
                if (d > weakThr) weak[bi >> 6] |= 1UL << (bi & 63);
            }
        return new InkSig { W = bw, H = bh, Count = cnt, Bits = bits, Weak = weak };
    }

    // Bit count of a word (net48 has no BitOperations.PopCount).
    private static int Pop(ulong v)
    {
        // Counts set bits in parallel: first per 2-bit pair, then per nibble, then per byte. The
        // final multiply adds every byte count into the top byte, which the shift by 56 extracts.
        v -= v >> 1 & 0x5555555555555555UL;
        v = (v & 0x3333333333333333UL) + (v >> 2 & 0x3333333333333333UL);
        return (int)(((v + (v >> 4)) & 0x0F0F0F0F0F0F0F0FUL) * 0x0101010101010101UL >> 56);
    }

    internal static bool InkMatch(InkSig a, InkSig b)
    {
        // A size or snap-mode mismatch rejects at once, which also ensures both bitmaps have the
        // same length.
        if (a.W != b.W || a.H != b.H || a.Snap != b.Snap) return false;
        // full-threshold ink counts within 1.2% of the larger one.
        int slack = (int)(0.012 * Math.Max(a.Count, b.Count));
        // The slack is 1.2% of the larger count with a floor of 2; for counts 500 and 505 the
        // slack is 6 and the difference is 5, so the comparison continues.
        if (slack < 2) slack = 2;
        if (Math.Abs(a.Count - b.Count) > slack) return false;
        int n = a.Bits.Length;
        // The words are split into at most 8 contiguous bands with integer bounds. When there are
        // 5 words, each band holds one word, so a local change fails its own band even if the
        // totals look close.
        int segs = Math.Min(8, n);
        int total = 0;
        // per band: the symmetric difference is at most 4% of the band's union ink.
        for (int s = 0; s < segs; s++)
        {
            int lo = s * n / segs, hi = (s + 1) * n / segs;
            int sym = 0, uni = 0;
            for (int i = lo; i < hi; i++) { sym += Pop(a.Bits[i] ^ b.Bits[i]); uni += Pop(a.Bits[i] | b.Bits[i]); }
            // A band fails when its differing pixels exceed the larger of 2 and 4% of its combined
            // ink.
            if (sym > Math.Max(2, (int)(0.04 * uni))) return false;
            total += sym;
            // The running total of full-ink differences is also held to the count slack, so small
            // differences spread over many bands add up to a rejection.
            if (total > slack) return false;
            // weak-ink core: at most 12% of the band's union core
            var ssym = 0; var suni = 0;
            for (int i = lo; i < hi; i++) { ssym += Pop(a.Weak[i] ^ b.Weak[i]); suni += Pop(a.Weak[i] | b.Weak[i]); }
            // The weak-ink comparison is looser (the larger of 3 and 12%), because pixels near the
            // threshold wobble most.
            if (ssym > Math.Max(3, (int)(0.12 * suni)))
                return false;
        }
        return true;
    }

    private bool TryInk(InkSig s, out RowRead read)
    {
        lock (_cacheLock)
        {
            // Only signatures with the same box size are scanned, and the first match in insertion
            // order wins.
            if (_ink.TryGetValue((s.W, s.H), out var list))
                foreach (var e in list)
                    if (InkMatch(e, s)) { read = e.Read; return true; }
        }
        read = default;
        return false;
    }

    private void PutInk(InkSig s, RowRead read)
    {
        // The read is kept on the signature itself, so a later match returns its text and
        // confidences.
        s.Read = read;
        lock (_cacheLock)
        {
            if (!_ink.TryGetValue((s.W, s.H), out var list)) _ink[(s.W, s.H)] = list = new List<InkSig>();
            list.Add(s); _inkOrder.Enqueue(s);
            // The oldest signatures are removed until the count fits RowCacheSize, and a size
            // bucket that becomes empty is dropped from the dictionary.
            while (_inkOrder.Count > _s.RowCacheSize)
            { var old = _inkOrder.Dequeue(); if (_ink.TryGetValue((old.W, old.H), out var l)) { l.Remove(old); if (l.Count == 0) _ink.Remove((old.W, old.H)); } }
        }
    }

    private void CachePut(ulong key, RowRead v)
    {
        lock (_cacheLock)
        {
            // An existing key keeps its first value and isn't enqueued again, so each key appears
            // at most once in the eviction queue.
            if (!_cache.TryAdd(key, v)) return;
            _cacheOrder.Enqueue(key);
            while (_cacheOrder.Count > _s.RowCacheSize) _cache.Remove(_cacheOrder.Dequeue());
        }
    }

    /// <summary>
    /// Intersects the rect with the frame. For example, (-5,10,20,8) in a 100-wide frame becomes
    /// (0,10,15,8), and a rect entirely outside becomes zero-sized.
    /// </summary>
    private static Rectangle Clamp(Rectangle r, int w, int h)
    {
        int x0 = Math.Max(0, r.X), y0 = Math.Max(0, r.Y);
        int x1 = Math.Min(w, r.Right), y1 = Math.Min(h, r.Bottom);
        return new Rectangle(x0, y0, Math.Max(0, x1 - x0), Math.Max(0, y1 - y0));
    }

    internal static ulong HashRegion(byte[] bgra, int stride4, Rectangle r)
    {
        // The seed mixes in the rect's width and height, so equal bytes arranged in a different
        // shape hash differently.
        ulong h = 1469598103934665603UL ^ ((ulong)r.Width << 32 | (uint)r.Height);
        for (int y = r.Y; y < r.Bottom; y++)
        {
            // Each row is hashed from its own slice of the frame, so pixels outside the rect never
            // affect the key.
            var span = new ReadOnlySpan<byte>(bgra, (y * stride4 + r.X) * 4, r.Width * 4);
            // bulk over 8-byte lanes
            var longs = MemoryMarshal.Cast<byte, ulong>(span);
            foreach (var lane in longs) { h ^= lane; h *= 1099511628211UL; h ^= h >> 29; }
            // Rows whose byte length isn't a multiple of 8 (odd widths) finish their last 4 bytes
            // one at a time.
            for (int i = longs.Length * 8; i < span.Length; i++) { h ^= span[i]; h *= 1099511628211UL; }
        }
        return h;
    }

    // ---------------- resize + pack ----------------

    private int TargetWidth(Rectangle r)
    {
        // The width keeps the row's aspect ratio at RecHeight, counting the replicated padding. A
        // 300x20 row with RecHeight 48 and scale 1 gives 720; with PadReplicate 0.25 (5 pixels
        // each side) the height is 30 and the width is 480.
        int W = (int)Math.Ceiling(_s.RecHeight * _s.WidthScale * (r.Width / (double)Math.Max(1, r.Height + 2 * PadExtra(r))));
        return Math.Clamp(W, 16, _s.RecMaxWidth);
    }

    /// <summary>
    /// The padding is given in source pixels, taken as a rounded fraction of the row height.
    /// </summary>
    private int PadExtra(Rectangle r) => _s.PadReplicate > 0 ? (int)Math.Round(_s.PadReplicate * r.Height) : 0;

    /// <summary>
    /// Builds one B×3×H×Wmax tensor from the rects, runs the recognition model once, and decodes
    /// each row's slice of the output.
    /// </summary>
    private RowRead[] ReadBatch(byte[] bgra, int w, int h, List<Rectangle> rects, bool snap)
    {
        int B = rects.Count;
        int H = _s.RecHeight;
        var srcs = new (byte[] Bgra, int Wid, Rectangle Rect)[B];
        for (int i = 0; i < B; i++)
        {
            srcs[i] = (bgra, w, rects[i]);
            if (!snap) continue;
            // When snapping, a row recaptured at an integer scale k > 1 is replaced by its
            // downscaled copy, whose rect starts at the copy's origin.
            int k = PixelSnap.DetectScale(bgra, w, rects[i], out int ox, out int oy);
            if (k > 1)
            {
                var (pixels, dw, dh) = PixelSnap.Downscale(bgra, w, rects[i], k, ox, oy);
                // Later steps size and sample from the copy, while the result still reports the
                // original rect.
                srcs[i] = (pixels, dw, new Rectangle(0, 0, dw, dh));
                SnappedRows++;
            }
        }
        // Target widths are computed again from the possibly snapped rects, so they can differ
        // from the widths used for sorting.
        var w_i = srcs.Select(s => TargetWidth(s.Rect)).ToArray();
        int Wmax = w_i.Max();
        int[] buckets = _s.Buckets;
        if (buckets != null && buckets.Length > 0)
        {
            // The batch width rounds up to the smallest bucket that fits. When none fits,
            // FirstOrDefault returns 0 and the batch keeps its own width.
            int b = buckets.OrderBy(v => v).FirstOrDefault(v => v >= Wmax);
            Wmax = b > 0 ? b : Wmax;   // wider than the largest bucket: keep the batch's own width
        }

        // The count is computed in long arithmetic before the cast; ArrayPool may return a larger
        // array, and only this prefix is used.
        long need = (long)B * 3 * H * Wmax;
        var rented = ArrayPool<float>.Shared.Rent((int)need);
        try
        {
            // Clearing is needed because pooled arrays keep old data. Columns past each row's
            // width stay 0, which is the normalised value for mid-grey.
            Array.Clear(rented, 0, (int)need);
            for (int i = 0; i < B; i++)
                FillRow(rented, i, B, H, Wmax, w_i[i], srcs[i].Bgra, srcs[i].Wid, srcs[i].Rect, _s.NearestResample, PadExtra(srcs[i].Rect));

            // The tensor wraps the rented array directly. The using declarations end with the try
            // block, so the tensor and outputs are disposed before finally returns the array to
            // the pool.
            using var tensor = OrtValue.CreateTensorValueFromMemory(rented, new long[] { B, 3, H, Wmax });
            using var ro = new RunOptions();
            using var outs = _rec.Run(ro, new[] { _recIn }, new[] { tensor }, new[] { _rec.OutputNames[0] });
            var t0 = outs[0].GetTensorTypeAndShape().Shape;
            // The output is read as [B, T, C], and row i's logits take T*C contiguous floats.
            int T = (int)t0[1], C = (int)t0[2];
            var logits = outs[0].GetTensorDataAsSpan<float>();

            var results = new RowRead[B];
            for (int i = 0; i < B; i++)
            {
                // valid output steps for this row (ceil rounding in conv strides, plus slack)
                int Tv = Math.Min(T, (int)Math.Ceiling(T * (w_i[i] / (double)Wmax)) + 1);
                // Only the steps covering the row's real width are decoded, plus one. With T=80,
                // Wmax=640 and a row width of 320, that is ceil(40)+1 = 41 steps.
                results[i] = Decode(logits.Slice(i * T * C, T * C), Tv, C, rects[i]);
            }
            return results;
        }
        finally { ArrayPool<float>.Shared.Return(rented); }
    }

    /// <summary>
    /// A greedy decode picks the top class at each step. Class 0 is blank, and a class equal to the
    /// previous step's class is a repeat, so neither is emitted. A blank between two equal classes
    /// lets the character appear twice.
    /// </summary>
    private RowRead Decode(ReadOnlySpan<float> logits, int T, int C, Rectangle rect)
    {
        var chars = _dict.Chars;
        var sb = new StringBuilder(T);
        double sum = 0; int n = 0; int prev = 0;
        var confs = new List<float>(32);

        for (int t = 0; t < T; t++)
        {
            var row = logits.Slice(t * C, C);
            // Ties go to the lower class index, because only a strictly higher score replaces the
            // current best.
            int best = 0; float bv = float.MinValue;
            if (_allowed == null)
            {
                for (int c = 0; c < C; c++) if (row[c] > bv) { bv = row[c]; best = c; }
            }
            else
            {
                // Allowed indices at or beyond C are skipped. If none score above MinValue, best
                // stays 0 and the step counts as blank.
                foreach (var c in _allowed) if (c < C && row[c] > bv) { bv = row[c]; best = c; }
            }
            // Classes the model outputs beyond the dictionary's length are never emitted, but they
            // still update prev.
            if (best != 0 && best != prev && best < chars.Length)
            {
                sb.Append(chars[best]);
                sum += bv; n++;
                confs.Add(bv);
            }
            prev = best;
        }
        // Trimming removes edge spaces from the text, but their scores still count toward the
        // confidences.
        string text = sb.ToString().Trim();
        // A row with no emitted characters reports zero for all three confidences.
        if (n == 0) return new RowRead(rect, text, 0f, 0f, 0f);
        confs.Sort();
        // Low20 averages the lowest 20% of the character scores, rounded up and at least one. With
        // 7 characters, ceil(1.4) = 2, so the two lowest are averaged; Min is the single lowest
        // score.
        int low = Math.Max(1, (int)Math.Ceiling(0.2 * confs.Count));
        return new RowRead(rect, text, (float)(sum / n), confs[0], confs.Take(low).Average());
    }

    // Pixel-exact source tap table {firstSrcIdx, weights} for one axis, cached.
    private static readonly Dictionary<(int src, int dst, bool nearest), (int first, float[] w)[]> s_taps = new();

    /// <summary>
    /// Resamples rect r into batch slot b with separate horizontal and vertical passes. It writes
    /// planes in the source byte order (B, G, R) and leaves columns from Wrow up to Wmax untouched.
    /// </summary>
    private static void FillRow(float[] dst, int b, int B, int H, int Wmax, int Wrow, byte[] bgra, int w, Rectangle r, bool nearest, int e)
    {
        // precompute per-axis source taps; the vertical taps are computed over the +/-e PADDED
        // height and clamped at sample time, which replicates the border rows outward exactly
        // like padding the buffer.
        var xTaps = Taps(r.Width, Wrow, nearest);
        var yTaps = Taps(r.Height + 2 * e, H, nearest);

        // horizontal pass into a small scratch: r.Height x Wrow x 3 floats, then vertical into batch slice
        var hbuf = ArrayPool<float>.Shared.Rent(r.Height * Wrow * 3);
        // hbuf holds the horizontal pass as interleaved triples, with r.Height rows of Wrow; the
        // pooled array may be longer than needed.
        try
        {
            for (int yy = 0; yy < r.Height; yy++)
            {
                // srow is the byte offset of the row's first pixel, and w is the source stride in
                // pixels.
                int srow = ((r.Y + yy) * w + r.X) * 4;
                for (int x = 0; x < Wrow; x++)
                {
                    var (first, wts) = xTaps[x];
                    float bb = 0, gg = 0, rr = 0;
                    for (int k = 0; k < wts.Length; k++)
                    {
                        int p = srow + (first + k) * 4;
                        float a = wts[k];
                        bb += bgra[p] * a; gg += bgra[p + 1] * a; rr += bgra[p + 2] * a;
                    }
                    int o = (yy * Wrow + x) * 3;
                    hbuf[o] = bb; hbuf[o + 1] = gg; hbuf[o + 2] = rr;
                }
            }
            // Each channel plane is H×Wmax floats, and slot b starts at b*3 planes.
            int plane = H * Wmax;
            long baseIdx = (long)b * 3 * plane;
            for (int y = 0; y < H; y++)
            {
                // The vertical taps index the padded height, and shifting back by e and clamping
                // makes padded rows copy the first or last real row. With e=5 and height 20,
                // padded row 0 reads source row 0.
                var (first, wts) = yTaps[y];
                for (int x = 0; x < Wrow; x++)
                {
                    float bb = 0, gg = 0, rr = 0;
                    for (int k = 0; k < wts.Length; k++)
                    {
                        // +/-e replication: out-of-row padded rows clamp to the first/last real row
                        int src = Math.Clamp(first + k - e, 0, r.Height - 1) * Wrow + x;
                        int p = src * 3;
                        float a = wts[k];
                        bb += hbuf[p] * a; gg += hbuf[p + 1] * a; rr += hbuf[p + 2] * a;
                    }
                    long idx = baseIdx + (long)y * Wmax + x;
                    // Dividing by 127.5 and subtracting 1 maps byte values 0..255 onto -1..1.
                    dst[idx] = bb / 127.5f - 1f;
                    dst[idx + plane] = gg / 127.5f - 1f;
                    dst[idx + 2 * plane] = rr / 127.5f - 1f;
                }
            }
        }
        finally { ArrayPool<float>.Shared.Return(hbuf); }
    }

    /// <summary>The exact NCHW float tensor (one row; dst pre-zeroed) the engine would feed to Run, plus Wrow.</summary>
    public static (float[] Dst, int Wrow, bool Snapped) DebugPrepare(byte[] bgra, int w, int h, int H = 48, bool snap = true)
    {
        // DebugPrepare doesn't use the instance settings: it always uses linear taps, no padding,
        // no width scale or buckets, and a fixed width range of 16..2400.
        var src = bgra; int sw = w; var rect = new Rectangle(0, 0, w, h); bool snapped = false;
        if (snap)
        {
            int k = PixelSnap.DetectScale(bgra, w, rect, out int ox, out int oy);
            if (k > 1) { var (d, dw, dh) = PixelSnap.Downscale(bgra, w, rect, k, ox, oy); src = d; sw = dw; rect = new Rectangle(0, 0, dw, dh); snapped = true; }
        }
        int Wrow = Math.Clamp((int)Math.Ceiling(H * (rect.Width / (double)Math.Max(1, rect.Height))), 16, 2400);
        var dst = new float[3 * H * Wrow];
        // Here the row is the whole tensor, so Wmax equals Wrow and nothing is padded on the
        // right.
        FillRow(dst, 0, 1, H, Wrow, Wrow, src, sw, rect, false, 0);   // e=0: no vertical padding
        return (dst, Wrow, snapped);
    }

    // taps cached per (src,dst,filter) pair.
    private static (int first, float[] w)[] Taps(int src, int dst, bool nearest)
    {
        // Tap tables are static and shared by every engine, and the lock covers both lookup and
        // build. Callers get the cached array itself, so they must not modify it.
        var key = (src, dst, nearest);
        lock (s_taps)
        {
            if (s_taps.TryGetValue(key, out var cached)) return cached;
            // scale above 1 means downscaling. support widens the triangle filter to span every
            // source pixel an output pixel covers; when upscaling it stays at 1, which gives
            // linear interpolation.
            double scale = (double)src / dst;
            double support = Math.Max(1.0, scale);
            var t = new (int, float[])[dst];
            for (int i = 0; i < dst; i++)
            {
                // This maps pixel centres. For src=100 and dst=50, output 0 centres on source 0.5.
                double center = (i + 0.5) * scale - 0.5;
                // Nearest sampling applies only when upscaling; downscaling always uses the
                // triangle filter, even with nearest set.
                if (nearest && scale < 1.0)
                {
                    int s = Math.Clamp((int)Math.Floor((i + 0.5) * scale), 0, src - 1);
                    t[i] = (s, new float[] { 1f });
                }
                else
                {
                    // For example, center 0.5 with support 2 gives first = ceil(-1.5) clamped to 0
                    // and last = floor(2.5) = 2.
                    int first = Math.Max(0, (int)Math.Ceiling(center - support));
                    int last = Math.Min(src - 1, (int)Math.Floor(center + support));
                    // If clamping leaves an empty range, a single tap at the rounded centre is
                    // used instead.
                    if (last < first) { first = last = Math.Clamp((int)Math.Round(center), 0, src - 1); }
                    var wts = new float[last - first + 1];
                    double sum = 0;
                    for (int s = first; s <= last; s++)
                    {
                        // The weights fall off linearly with distance: 0.75, 0.75 and 0.25 in that
                        // example. After normalising they become about 0.43, 0.43 and 0.14.
                        double wv = Math.Max(0.0, 1.0 - Math.Abs(s - center) / support);
                        wts[s - first] = (float)wv; sum += wv;
                    }
                    // A zero weight sum would divide by zero, so the first tap falls back to full
                    // weight.
                    if (sum <= 0) { wts[0] = 1f; sum = 1; }
                    for (int k = 0; k < wts.Length; k++) wts[k] = (float)(wts[k] / sum);
                    t[i] = (first, wts);
                }
            }
            // Past 512 entries the whole table is dropped rather than evicted one entry at a time.
            if (s_taps.Count > 512) s_taps.Clear();
            s_taps[key] = t;
            return t;
        }
    }

    // ---------------- detection ----------------

    public List<Rectangle> DetectBoxes(byte[] bgra, int w, int h)
        => Detect(bgra, w, h);

    private List<Rectangle> Detect(byte[] bgra, int w, int h)
    {
        // The ratio caps the longest side at DetMaxSide and never enlarges, except to bring the
        // short side up to 64 pixels.
        double ratio = Math.Min(1.0, _s.DetMaxSide / (double)Math.Max(w, h));
        // never below ~64 on short side
        if (Math.Min(w, h) * ratio < 64) ratio = 64.0 / Math.Min(w, h);
        // Both sides round to multiples of 32, with a floor of 32. For 1920x1080 with DetMaxSide
        // 960, the ratio is 0.5 and the size 960x544, because 540/32 = 16.875 rounds to 17.
        int rw = Math.Max(32, (int)(Math.Round(w * ratio / 32.0) * 32));
        int rh = Math.Max(32, (int)(Math.Round(h * ratio / 32.0) * 32));

        var mean = new[] { 0.485f, 0.456f, 0.406f };
        var std = new[] { 0.229f, 0.224f, 0.225f };
        int plane = rh * rw;
        var rented = ArrayPool<float>.Shared.Rent(3 * plane);
        try
        {
            // Nearest-neighbour sampling: each target pixel takes the source pixel at the floor of
            // its scaled position, clamped to the last row or column.
            for (int y = 0; y < rh; y++)
            {
                int sy = Math.Min(h - 1, (int)(y * (double)h / rh));
                for (int x = 0; x < rw; x++)
                {
                    int sx = Math.Min(w - 1, (int)(x * (double)w / rw));
                    int p = (sy * w + sx) * 4;
                    int i = y * rw + x;
                    // Each channel is scaled to 0..1, then normalised with its own fixed mean and
                    // deviation. Plane 0 receives the first byte of each pixel.
                    rented[i] = (bgra[p] / 255f - mean[0]) / std[0];
                    rented[plane + i] = (bgra[p + 1] / 255f - mean[1]) / std[1];
                    rented[2 * plane + i] = (bgra[p + 2] / 255f - mean[2]) / std[2];
                }
            }
            using var tensor = OrtValue.CreateTensorValueFromMemory(rented, new long[] { 1, 3, rh, rw });
            using var ro = new RunOptions();
            using var outs = _det!.Run(ro, new[] { _detIn! }, new[] { tensor }, new[] { _det.OutputNames[0] });
            var map = outs[0].GetTensorDataAsSpan<float>();
            // The first output is read as an rh×rw score map, the same size as the input, which
            // Boxes turns into frame coordinates.
            return Boxes(map, rw, rh, w, h);
        }
        finally { ArrayPool<float>.Shared.Return(rented); }
    }

    // DB-style post-processing: threshold -> 4-connectivity components -> filter -> unclip -> back to image space.
    private List<Rectangle> Boxes(ReadOnlySpan<float> map, int rw, int rh, int w, int h)
    {
        // Labels connected regions of map pixels above DetThresh, keeps the regions that pass the
        // size and score tests, grows their boxes, scales them back to the frame and sorts them by
        // vertical centre, then by X.
        int n = rw * rh;
        var seen = new bool[n];
        var boxes = new List<Rectangle>();
        var stack = new Stack<int>();
        // These factors map map pixels back to frame pixels, for example 1920/960 = 2.
        double sx = w / (double)rw, sy = h / (double)rh;

        // Every pixel above the threshold starts at most one region, because the flood fill marks
        // each pixel it reaches as seen.
        for (int start = 0; start < n; start++)
        {
            if (map[start] <= _s.DetThresh || seen[start]) continue;
            int minx = int.MaxValue, miny = int.MaxValue, maxx = 0, maxy = 0;
            int count = 0; double score = 0;
            // Pixels are marked when pushed rather than when popped, so each enters the stack
            // once. The explicit stack avoids recursion depth on large regions.
            stack.Push(start); seen[start] = true;
            while (stack.Count > 0)
            {
                int idx = stack.Pop();
                int x = idx % rw, y = idx / rw;
                count++; score += map[idx];
                if (x < minx) minx = x; if (x > maxx) maxx = x;
                if (y < miny) miny = y; if (y > maxy) maxy = y;
                if (x > 0 && map[idx - 1] > _s.DetThresh && !seen[idx - 1]) { seen[idx - 1] = true; stack.Push(idx - 1); }
                if (x < rw - 1 && map[idx + 1] > _s.DetThresh && !seen[idx + 1]) { seen[idx + 1] = true; stack.Push(idx + 1); }
                if (y > 0 && map[idx - rw] > _s.DetThresh && !seen[idx - rw]) { seen[idx - rw] = true; stack.Push(idx - rw); }
                if (y < rh - 1 && map[idx + rw] > _s.DetThresh && !seen[idx + rw]) { seen[idx + rw] = true; stack.Push(idx + rw); }
            }
            // Regions under 12 pixels, or with a mean score below BoxThresh, are dropped.
            if (count < 12 || score / count < _s.BoxThresh) continue;
            int bw = maxx - minx + 1, bh = maxy - miny + 1;
            if (bw < 3 || bh < 3) continue;
            // The margin is area × UnclipRatio divided by the bounding-box perimeter. For a 40x8
            // region with ratio 1.5 that is 320×1.5/96 = 5 map pixels on each side.
            double expand = (double)bw * bh * _s.UnclipRatio / (2.0 * (bw + bh));
            double ax0 = minx - expand, ay0 = miny - expand, ax1 = maxx + 1 + expand, ay1 = maxy + 1 + expand;
            // The expanded box is scaled outward with floor and ceiling, then clipped to the
            // frame. Boxes under 4 pixels after clipping are dropped.
            int L = (int)Math.Max(0, Math.Floor(ax0 * sx));
            int T = (int)Math.Max(0, Math.Floor(ay0 * sy));
            int R = (int)Math.Min(w, Math.Ceiling(ax1 * sx));
            int B = (int)Math.Min(h, Math.Ceiling(ay1 * sy));
            if (R - L < 4 || B - T < 4) continue;
            boxes.Add(new Rectangle(L, T, R - L, B - T));
        }
        // reading order
        return boxes.OrderBy(b => b.Y + b.Height / 2).ThenBy(b => b.X).ToList();
    }

    /// <summary>
    /// The detector session exists only in DetRec mode, so it is disposed only when present.
    /// </summary>
    public void Dispose()
    {
        _det?.Dispose();
        _rec.Dispose();
    }
}
