using Evralix.Core;

namespace Evralix.CloudClient;

public sealed class HeartbeatSchedule
{
    public static readonly TimeSpan EventFloor = TimeSpan.FromSeconds(2), UserActiveMin = TimeSpan.FromSeconds(30), RetryAfterFailure = TimeSpan.FromSeconds(30);

    private DateTimeOffset? _lastAttempt;
    private bool _lastOk = true;
    private bool? _lastActive;
    private bool _eventPending;

    public void Event() => _eventPending = true;
    public bool EventPending => _eventPending;
    public DateTimeOffset? LastAttempt => _lastAttempt;
    public void Begin() => _eventPending = false;
    public void Sent(DateTimeOffset now, bool? userActive, bool ok) { _lastAttempt = now; _lastOk = ok; _lastActive = userActive; }

    public static TimeSpan Interval(AgentConfig cfg, bool? userActive) =>
        TimeSpan.FromSeconds(userActive == false ? HeartbeatCadence.IdleSec(cfg) : HeartbeatCadence.ActiveSec(cfg));

    public (BeatReason Reason, TimeSpan Wait) Decide(DateTimeOffset now, bool? userActive, AgentConfig cfg, TimeSpan maxWait)
    {
        if (_lastAttempt is not { } last) return (BeatReason.Start, TimeSpan.Zero);
        var elapsed = now - last;
        if (elapsed < TimeSpan.Zero) elapsed = TimeSpan.Zero;
        var interval = Interval(cfg, userActive);
        if (!_lastOk && interval > RetryAfterFailure) interval = RetryAfterFailure;
        var wait = interval - elapsed;
        var reason = elapsed >= interval ? (_lastOk ? BeatReason.Scheduled : BeatReason.Retry) : BeatReason.None;
        if (reason == BeatReason.None && _eventPending)
        {
            var floor = EventFloor - elapsed;
            if (floor <= TimeSpan.Zero) reason = BeatReason.Event; else wait = Min(wait, floor);
        }
        if (reason == BeatReason.None && _lastActive == false && userActive == true)
        {
            var actFloor = UserActiveMin - elapsed;
            if (actFloor <= TimeSpan.Zero) reason = BeatReason.UserActive; else wait = Min(wait, actFloor);
        }
        if (reason != BeatReason.None) return (reason, TimeSpan.Zero);
        return (BeatReason.None, Min(wait > TimeSpan.Zero ? wait : TimeSpan.FromMilliseconds(50), maxWait));
    }

    private static TimeSpan Min(TimeSpan a, TimeSpan b) => a < b ? a : b;
}
