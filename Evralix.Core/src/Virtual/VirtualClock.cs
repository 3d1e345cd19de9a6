using System.Diagnostics;
using System.Globalization;

namespace Evralix.Core;

/// <summary>
/// The one timeline of the virtual desktop and its recorded audio: wall time <see cref="Origin"/> plus the real
/// time elapsed since construction, scaled by <see cref="Speed"/>. A speed of 0 makes a manual clock that moves
/// only when the harness calls <see cref="Advance"/>.
/// </summary>
public sealed class VirtualClock : IClock
{
    private readonly Stopwatch _sw = Stopwatch.StartNew();
    private long _manualMs;

    public VirtualClock(DateTimeOffset origin, double speed) { Origin = origin; Speed = speed; }

    public DateTimeOffset Origin { get; }
    public double Speed { get; }
    public bool Manual => Speed <= 0;
    public long ElapsedMs => Manual ? Interlocked.Read(ref _manualMs) : (long)(_sw.Elapsed.TotalMilliseconds * Speed);
    public DateTimeOffset Now => At(ElapsedMs);
    public DateTimeOffset UtcNow => Now;

    /// <summary>The wall time of a moment given in milliseconds since the origin.</summary>
    public DateTimeOffset At(double ms) => Origin + TimeSpan.FromMilliseconds(ms);

    public void Advance(TimeSpan by) => Interlocked.Add(ref _manualMs, (long)by.TotalMilliseconds);

    /// <summary>Waits for a span of virtual time (a manual clock waits the span in real time).</summary>
    public Task Delay(TimeSpan span, CancellationToken ct) =>
        Task.Delay(Manual ? span : TimeSpan.FromTicks((long)(span.Ticks / Speed)), ct);

    /// <summary>EVRALIX_VIRTUAL_SPEED (test hooks), default 1 (real time).</summary>
    public static double SpeedFromEnvironment() =>
        double.TryParse(TestHooks.Env("EVRALIX_VIRTUAL_SPEED"), NumberStyles.Float, CultureInfo.InvariantCulture, out var s) && s >= 0 ? s : 1;
}
