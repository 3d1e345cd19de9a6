namespace Evralix.Update;

/// <summary>
/// A null server time counts as 0, so it never lowers the result.
/// </summary>
public static class EffectiveClock
{
    /// <summary>max(device, signed floor, optional server time) — a rolled-back clock stalls progress, it never expires policy (§9.1).</summary>
    public static long NowMs(DateTimeOffset device, long signedFloorMs, long? serverTimeMs) =>
        Math.Max(device.ToUnixTimeMilliseconds(), Math.Max(signedFloorMs, serverTimeMs ?? 0));
}
