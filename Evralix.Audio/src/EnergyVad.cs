using System;

namespace Evralix.Audio
{
    /// <summary>Adaptive energy VAD: a high-pass filter removes DC and low-frequency hum; frame log-power is
    /// compared against an adaptive floor (quick descent on silence, slow ascent while sound is present).</summary>
    public sealed class EnergyVad
    {
        public const int FrameSamples = 320;     // 20 ms @ 16 kHz
        public const double FrameSeconds = .02;
        private readonly VadOptions _o;

        private double _floor = -62;             // dB (log-power of the 20 ms frame)
        private double _hpPrevX, _hpPrevY;       // DC blocker state (x[n]-x[n-1] + a*y[n-1])
        private double _prevE = -100, _dEma = 3; // |ΔE| EMA

        private bool _active;
        private int _pending, _hang, _activeFrames;

        public bool Active => _active;
        public bool LastRaw { get; private set; }    // this frame above threshold before attack/hangover confirmation
        public double EnergyDb { get; private set; }
        public double NoiseFloorDb => _floor;
        public int AttackFrames => _o.AttackFrames;

        public EnergyVad(VadOptions o = null) { _o = o ?? new VadOptions(); }

        /// <summary>
        /// Must match the field initializers so a reset instance behaves like a new one.
        /// </summary>
        public void Reset() { _floor = -62; _active = false; _pending = _hang = _activeFrames = 0; _dEma = 3; _prevE = -100; _hpPrevX = _hpPrevY = 0; }

        /// <summary>320 samples → true if still/become "speech" (after attack/hangover rules).</summary>
        public bool ProcessFrame(ReadOnlySpan<float> frame)
        {
            double acc = 0; double hx = _hpPrevX, hy = _hpPrevY;
            // Pole 0.955 puts the DC-blocker corner near 115 Hz at 16 kHz. Filter state carries
            // across frames, so frame boundaries add no step.
            for (int i = 0; i < frame.Length; i++) { double x = frame[i]; double y = 0.955 * (hy + x - hx); hx = x; hy = y; acc += y * y; }
            _hpPrevX = hx; _hpPrevY = hy;
            // Mean power in dB. Max(1, ...) guards an empty frame, and 1e-10 bottoms an all-zero
            // frame at -100 dB.
            double e = 10 * Math.Log10(acc / Math.Max(1, frame.Length) + 1e-10);
            EnergyDb = e;

            // Modulation: EMA of |ΔE| (clamped at 12 dB) - steady noise stays low, speech keeps it up.
            double d = Math.Abs(e - _prevE); _prevE = e;
            // The time constant is about 33 frames (0.66 s). Clamping at 12 dB stops one onset
            // jump from dominating the average.
            _dEma = .97 * _dEma + .03 * Math.Min(d, 12);

            // Floor: quick descent so first pause counts right, slow ascent during steady loud noise (so we don’t hold the gate open all session).
            if (e < _floor) _floor += .2 * (e - _floor);
            else if (!_active) _floor += FrameSeconds * (e - _floor);
            else _floor += 0.0015 * (e - _floor);

            // Long active run with little modulation (steady carrier): raise the floor faster so the gate can close.
            if (_active && _activeFrames > 75 && _dEma < _o.MinModulationDb) _floor += .08 * (e - _floor);

            // With the defaults and a floor of -62 dB, the gate turns on above -53 dB and stays on
            // above -56 dB. AbsMinDb is a lower bound on both thresholds.
            double thr = Math.Max((_active ? _o.OffDb : _o.OnDb) + _floor, _o.AbsMinDb);
            bool raw = e > thr; LastRaw = raw;

            if (_active)
            {
                // Any raw frame refills the hangover, so the gate closes only after HangoverFrames
                // raw-free frames in a row.
                if (raw) _hang = _o.HangoverFrames; else if (--_hang <= 0) { _active = false; _pending = 0; _activeFrames = 0; }
                if (_active) _activeFrames++;    // length of the current active run
            }
            else if (raw) { if (++_pending >= _o.AttackFrames) { _active = true; _hang = _o.HangoverFrames; _activeFrames = _pending; } }
            else _pending = 0;                   // attack: drop short overshoot
            return _active;
        }
    }
}
