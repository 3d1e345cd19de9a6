using System;
using System.Threading;
using System.Threading.Tasks;

namespace Evralix.App;

/// <summary>Sleep and time as injectable seams: the backoff/TTL behavior is fast-tested and never clock-real.</summary>
public sealed class FirstRunOptions
{
    /// <summary>
    /// Delay should honour the token so cancellation ends a wait; the default Task.Delay throws
    /// TaskCanceledException when cancelled.
    /// </summary>
    public Func<TimeSpan, CancellationToken, Task> Delay { get; set; } = (t, ct) => Task.Delay(t, ct);
    public Func<DateTimeOffset> Clock { get; set; } = () => DateTimeOffset.UtcNow;
    public TimeSpan Backoff { get; set; } = TimeSpan.FromSeconds(10);
    public TimeSpan MaxBackoff { get; set; } = TimeSpan.FromMinutes(5);
    public int MaxRestartsAfterExpiry { get; set; } = 3;
    public int MaxPollFailures { get; set; } = 8;
}
