using System.Buffers;

namespace Evralix.Audio
{
    /// <summary>Energy VAD options (frame = 20 ms at 16 kHz).</summary>
    public sealed class VadOptions
    {
        public double OnDb { get; init; } = 9;           // rise above floor to turn on
        /// <summary>
        /// Threshold while active. Keep it at or below OnDb so the gate has hysteresis.
        /// </summary>
        public double OffDb { get; init; } = 6;          // hysteresis - lower threshold to stay on / stay off
        /// <summary>
        /// Lower bound on both thresholds, so no frame at or below it counts as speech.
        /// </summary>
        public double AbsMinDb { get; init; } = -56;     // absolute gate (no floor rise above this)
        public int AttackFrames { get; init; } = 3;      // consecutive frames above On (60 ms)
        public int HangoverFrames { get; init; } = 15;   // holdover after decay (300 ms)
        public double MinModulationDb { get; init; } = .6;   // |dE| mean while ON → "talking" vs. steady noise
    }
}
