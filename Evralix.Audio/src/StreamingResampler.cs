using System;
using System.Runtime.CompilerServices;

namespace Evralix.Audio
{
    /// <summary>Band-limited sinc resampler with stateful carry-over across blocks. No COM - works from any thread. Sinc filter with Blackman window.</summary>
    public sealed class StreamingResampler : IDisposable
    {
        private const int TableRes = 256;
        private readonly int _inRate, _outRate;
        /// <summary>Input rate this resampler was built for. When this differs from the live format, rebuild.</summary>
        public int InputRate => _inRate;

        /// <summary>Output rate the resampler emits.</summary>
        public int OutputRate => _outRate;

        private readonly double _ratio;     // inRate/outRate (>1 downsample)
        private readonly double _half;      // half-lobes of the sinc
        private readonly int _halfInt;
        private readonly float[] _table;    // tabulated kernel(dt) for dt in [0,half]
        private float[] _buf = new float[8192]; private int _len; private long _startIdx;
        private float[] _out = new float[4096];
        private double _pos;                // absolute fractional read pos

        public StreamingResampler(int inRate, int outRate = 16000)
        {
            _inRate = inRate; _outRate = outRate;
            _ratio = (double)inRate / outRate;
            if (inRate == outRate) { _table = Array.Empty<float>(); return; }
            // Cutoff is in cycles per input sample, 8% below the lower rate's Nyquist. For 48 kHz
            // to 16 kHz, cut ≈ 0.153, _half ≈ 32.6, _halfInt = 33, and the table has 8350 entries.
            double cut = .5 * Math.Min(1, (double)outRate / inRate) * .92;
            _half = 5 / cut;          // 5 sinc lobes (more stopband rejection)
            _halfInt = (int)Math.Ceiling(_half);
            // Two spare entries keep _table[i0 + 1] in range when d is just below _half.
            int n = (int)Math.Ceiling(_half * TableRes) + 2; _table = new float[n];
            // At d = 0 the sinc term takes its limit, 2*cut. The Blackman window reaches zero at d
            // = _half.
            for (int i = 0; i < n; i++) { double d = i / (double)TableRes; double s = d < 1e-9 ? 2 * cut : Math.Sin(2 * Math.PI * cut * d) / (Math.PI * d); double w = Math.Min(1, d / _half);
                                          _table[i] = (float)(s * (.42 + .5 * Math.Cos(Math.PI * w) + .08 * Math.Cos(2 * Math.PI * w))); }
            Reset();
        }

        /// <summary>
        /// Primes _halfInt zero samples before absolute index 0, so the first outputs have left
        /// context. _buf[k] always holds sample _startIdx + k.
        /// </summary>
        public void Reset() { Array.Clear(_buf, 0, _buf.Length); _len = _halfInt; _startIdx = -_halfInt; _pos = 0; }

        /// <summary>Resample interleaved -> mono, emit zero
        /// or one block. Pushes only when there&#39;s enough data (never mid-buffer).</summary>
        public void Process(ReadOnlySpan<float> interleaved, int channels, SpanSink sink)
        {
            // channels must be positive. A trailing partial frame is ignored.
            int f = interleaved.Length / channels;
            if (f == 0) return;

            // Equal rates skip filtering and buffering, so the block is only downmixed and Reset
            // is never called.
            if (_inRate == _outRate)
            {
                EnsureOut(f);
                DownmixInto(interleaved, channels, _out, 0, f);
                sink(_out.AsSpan(0, f)); return;
            }

            if (_len + f > _buf.Length) Array.Resize(ref _buf, Math.Max(_buf.Length * 2, _len + f));
            DownmixInto(interleaved, channels, _buf, _len, f); _len += f;
            long end = _startIdx + _len;
            int outN = 0;
            int maxOut = (int)((end - _pos) / _ratio) + 2; EnsureOut(maxOut);
            // Outputs are emitted only once every tap right of _pos is buffered, so results don't
            // depend on how the input is split into blocks.
            while (_pos + _half < end - 1)
            {
                long center = (long)Math.Floor(_pos);
                double acc = 0, wsum = 0; for (long t = center - _halfInt + 1; t <= center + _halfInt; t++)
                {
                    double d = Math.Abs(t - _pos); if (d >= _half) continue;
                    double x = d * TableRes; int i0 = (int)x; float frac = (float)(x - i0);
                    double w = _table[i0] + (_table[i0 + 1] - _table[i0]) * frac;
                    acc += w * _buf[(int)(t - _startIdx)]; wsum += w;
                }
                // Dividing by the weight sum keeps unity DC gain despite table interpolation.
                _out[outN++] = (float)(wsum > 1e-9 ? acc / wsum : 0); _pos += _ratio;
            }
            // The span aliases _out and is overwritten by the next Process call, so sink must copy
            // whatever it keeps.
            if (outN > 0) sink(_out.AsSpan(0, outN));

            // Drop samples no future output will need (keeps margin for the filter).
            int drop = (int)(Math.Floor(_pos) - _halfInt - 1 - _startIdx);
            // Keeps samples from floor(_pos) - _halfInt - 1 on, two more than the next kernel
            // reads.
            if (drop > 0) { Array.Copy(_buf, drop, _buf, 0, _len - drop); Array.Clear(_buf, _len - drop, drop); _len -= drop; _startIdx += drop; }
        }

        private void EnsureOut(int n) { if (_out.Length < n) _out = new float[Math.Max(n, _out.Length * 2)]; }

        private static void DownmixInto(ReadOnlySpan<float> src, int ch, float[] dst, int dstOff, int frames)
        {
            if (ch == 1) { src.Slice(0, frames).CopyTo(dst.AsSpan(dstOff)); return; }
            float inv = 1f / ch; for (int q = 0; q < frames; q++) { float sum = 0; for (int c = 0; c < ch; c++) sum += src[q * ch + c]; dst[dstOff + q] = sum * inv; }
        }
        public void Dispose()
        { Array.Clear(_buf, 0, _buf.Length); Array.Clear(_out, 0, _out.Length); }
    }
}
