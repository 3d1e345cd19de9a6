using System;
using System.Buffers;
using System.Collections.Generic;
using static Evralix.Audio.EnergyVad;

namespace Evralix.Audio
{
    /// <summary>Segmenter options (in addition to VadOptions).</summary>
    public sealed class SegmenterOptions
    {
        public double MaxSeconds { get; init; } = 20;          // max segment length (split at the quietest pause beyond this)
        public double MinSpeechSeconds { get; init; } = .4;     // minimum net speech (don't feed the recognizer pauses/clicks)
        public int PreRollFrames { get; init; } = 15;           // 300 ms before the attack folded into the segment
        public int EndSilenceFrames { get; init; } = 10;        // 200 ms of trailing silence ends a segment (hangover already 300 ms)
        public double MinModulationStdDb { get; init; } = 2;    // logpower std of the segment (checked above 1 s); below this it's a
                                                                // (near-)steady tone or carrier and is rejected.
        public VadOptions Vad { get; init; } = new();
    }

    /// <summary>Speech segment (16 kHz mono PCM) held in a pooled buffer. Owned by the consumer after emission; Dispose returns
    /// the rental, after which Pcm is empty.</summary>
    public sealed class SpeechSegment : IDisposable
    {
        private float[] _data; private readonly int _len;
        public DateTimeOffset Start { get; }
        public double Duration => _len / 16000.0;    // total length including pauses (incl. pre-roll and hangover trail)
        public double SpeechSeconds { get; }         // net speech (frames above the VAD threshold)
        public System.ReadOnlyMemory<float> Pcm => _data == null ? System.ReadOnlyMemory<float>.Empty : _data.AsMemory(0, _len);
        internal SpeechSegment(DateTimeOffset start, ReadOnlySpan<float> pcm, double speechSeconds)
        {
            Start = start; SpeechSeconds = speechSeconds; _len = pcm.Length;
            _data = ArrayPool<float>.Shared.Rent(Math.Max(1, pcm.Length));
            pcm.CopyTo(_data.AsSpan());
        }
        public void Dispose()
        {
            var d = System.Threading.Interlocked.Exchange(ref _data, null); if (d == null) return;
            Array.Clear(d, 0, d.Length); ArrayPool<float>.Shared.Return(d);
        }
    }

    /// <summary>Frame-based speech segmenter with pre-roll, hangover, long split (at the quietest pause), and steady-tone rejection via
    /// modulation (continuous tones and carriers). Audio is fed in arbitrary blocks; complete
    /// 20 ms frames are processed and each finished segment is emitted via callback.</summary>
    public sealed class SpeechSegmenter : IDisposable
    {
        private readonly SegmenterOptions _o;
        private readonly EnergyVad _vad;
        private readonly int _maxFrames;

        // carry: partial samples from call to call (fewer than a full 20 ms frame)
        private float[] _carry = new float[FrameSamples * 2]; private int _carryLen;

        // pre-roll ring (reusable array for PreRollFrames)
        private readonly float[] _pre; private readonly float[] _preDb; private int _preCount, _preHead;

        // current segment under construction
        private float[] _data = new float[FrameSamples * 200];     // grows on demand
        private int _n;
        private readonly List<float> _dbs = new();          // per-frame logpower (for modulation and splitting)
        private int _speechFrames; private int _trailing;
        private DateTimeOffset _segStart;
        private bool _inSeg;
        public int SegmentsEmitted { get; private set; }
        public int RejectedShort { get; private set; }
        public int RejectedSteady { get; private set; }
        public EnergyVad Vad => _vad;
        public bool InSpeech => _inSeg;

        public SpeechSegmenter(SegmenterOptions o = null)
        {
            _o = o ?? new SegmenterOptions(); _vad = new EnergyVad(_o.Vad);
            _maxFrames = (int)(_o.MaxSeconds / EnergyVad.FrameSeconds);
            _pre = new float[_o.PreRollFrames * FrameSamples];
            _preDb = new float[_o.PreRollFrames];
        }

        /// <summary>Feed PCM16k; endTime is the capture-clock timestamp of the end of this block.</summary>
        public void Feed(ReadOnlySpan<float> pcm, DateTimeOffset endTime, Action<SpeechSegment> emit)
        {
            int total = _carryLen + pcm.Length;
            if (_carry.Length < total) Array.Resize(ref _carry, total + FrameSamples);
            pcm.CopyTo(_carry.AsSpan(_carryLen)); _carryLen = total;

            int frames = total / FrameSamples;
            for (int f = 0; f < frames; f++)
            {
                var fr = _carry.AsSpan(f * FrameSamples, FrameSamples);
                // frame start = block end minus the samples from this frame to the end of the block
                var frameStart = endTime - TimeSpan.FromSeconds((total - f * FrameSamples) / 16000.0);
                ProcessFrame(fr, frameStart, emit);
            }
            int used = frames * FrameSamples; _carryLen = total - used;
            Array.Copy(_carry, used, _carry, 0, _carryLen);
            Array.Clear(_carry, _carryLen, _carry.Length - _carryLen);
        }

        /// <summary>End of transmission: finish off the active segment.</summary>
        public void Flush(Action<SpeechSegment> emit)
        {
            if (_inSeg) Finish(emit, trimTrailing: true);
            Clean(clearPre: true);
        }

        private void ProcessFrame(ReadOnlySpan<float> fr, DateTimeOffset frameStart, Action<SpeechSegment> emit)
        {
            bool speech = _vad.ProcessFrame(fr); float db = (float)_vad.EnergyDb;

            if (!_inSeg)
            {
                if (!speech) { PushPre(fr, db); return; }
                // Arm the segment: pre-roll is prepended so nothing from the actual start is lost.
                _inSeg = true; _n = 0; _dbs.Clear(); _speechFrames = _vad.AttackFrames - 1; _trailing = 0;
                int pc = _preCount; for (int i = 0; i < pc; i++) { int idx = (_preHead - pc + i + _o.PreRollFrames * 2) % _o.PreRollFrames; Append(_pre.AsSpan(idx * FrameSamples, FrameSamples), _preDb[idx]); }
                _segStart = frameStart - TimeSpan.FromSeconds(pc * EnergyVad.FrameSeconds); _preCount = 0;
            }

            Append(fr, db); if (_vad.LastRaw) _speechFrames++;
            if (speech) _trailing = 0; else _trailing++;

            // Stop: enough silence after the speech - cut off hangover, so we don't feed the engine needless air.
            if (_trailing >= _o.EndSilenceFrames) { Finish(emit, trimTrailing: true); return; }

            // Too long: cut at the quietest spot (lowest power window) so the split doesn't land in the middle of a word.
            if (_dbs.Count >= _maxFrames) SplitAtQuietest(emit);
        }

        private void PushPre(ReadOnlySpan<float> fr, float db)
        {
            if (_o.PreRollFrames == 0) return;
            fr.CopyTo(_pre.AsSpan(_preHead * FrameSamples)); _preDb[_preHead] = db;
            _preHead = (_preHead + 1) % _o.PreRollFrames; if (_preCount < _o.PreRollFrames) _preCount++;
        }

        private void Append(ReadOnlySpan<float> fr, float db)
        {
            if (_n + fr.Length > _data.Length) Array.Resize(ref _data, _data.Length * 2);
            fr.CopyTo(_data.AsSpan(_n)); _n += fr.Length; _dbs.Add(db);
        }

        private void Finish(Action<SpeechSegment> emit, bool trimTrailing)
        {
            int frames = _dbs.Count;
            if (trimTrailing && _trailing > 5) frames -= _trailing - 5;         // keep a touch of the trail
            EmitRange(0, frames, emit);
            _inSeg = false; _trailing = 0;
            Clean(clearPre: false);                                            // pre-roll ring is kept
        }

        private void SplitAtQuietest(Action<SpeechSegment> emit)
        {
            int frames = _dbs.Count;
            // Lowest power (linear sum over 5 frames = 100 ms) within the last 150 frames (3 s), leaving at least 25 frames before the search
            const int win = 5; int best = Math.Min(150, frames - 25); int cut = frames - 1; double bestE = double.MaxValue;
            for (int t = frames - best; t <= frames - win; t++)
            {
                double e = 0; for (int k = 0; k < win; k++) e += Math.Pow(10, _dbs[t + k] / 10f);
                if (e < bestE) { bestE = e; cut = t + win / 2; }
            }
            EmitRange(0, cut, emit);
            int rem = frames - cut;
            var tailFr = _data.AsSpan(cut * FrameSamples, rem * FrameSamples).ToArray();
            var tailDb = _dbs.GetRange(cut, rem);
            Array.Clear(_data, 0, _n); _n = 0; _dbs.Clear();
            _segStart += TimeSpan.FromSeconds(cut * EnergyVad.FrameSeconds);     // exact - we discard what we emitted
            tailFr.CopyTo(_data, 0); _n = tailFr.Length; _dbs.AddRange(tailDb);
            Array.Clear(tailFr, 0, tailFr.Length);
            _speechFrames = Math.Max(1, rem / 2);
            _trailing = 0;
        }

        private void EmitRange(int fromFrame, int toFrame, Action<SpeechSegment> emit)
        {
            int n = Math.Max(0, toFrame - fromFrame);
            double speech = Math.Min(_speechFrames, n) * EnergyVad.FrameSeconds;
            if (speech < _o.MinSpeechSeconds) { RejectedShort++; return; }
            if (n * EnergyVad.FrameSeconds > 1)
            {
                double mean = 0; for (int i = fromFrame; i < toFrame; i++) mean += _dbs[i]; mean /= n;
                double v = 0; for (int i = fromFrame; i < toFrame; i++) v += (_dbs[i] - mean) * (_dbs[i] - mean);
                if (Math.Sqrt(v / n) < _o.MinModulationStdDb) { RejectedSteady++; return; }   // steady tone or carrier
            }
            var seg = new SpeechSegment(_segStart, _data.AsSpan(fromFrame * FrameSamples, n * FrameSamples), speech);
            SegmentsEmitted++; emit(seg);
        }

        private void Clean(bool clearPre = true)
        { Array.Clear(_data, 0, _n); _n = 0; _dbs.Clear(); _speechFrames = 0; if (clearPre) { Array.Clear(_pre, 0, _pre.Length); _preCount = 0; } }

        public void Dispose()
        {
            Array.Clear(_data, 0, _data.Length); Array.Clear(_pre, 0, _pre.Length); Array.Clear(_carry, 0, _carry.Length);
        }
    }
}
