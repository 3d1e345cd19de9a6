namespace Evralix.Core;

public readonly record struct ActivityFacts(
    bool Locked, bool SwitchedAway, bool InputDesktopUnavailable, bool DisplayOff,
    bool AwaitingInputAfterResume, TimeSpan? IdleFor);

// Ordering matters: earlier facts take precedence. Reordering changes behaviour.
public static class UserActivityPolicy
{
    public static readonly TimeSpan ActiveWithin = TimeSpan.FromMinutes(5);
    public static readonly TimeSpan CacheFor = TimeSpan.FromSeconds(15);

    public static ActivityState Decide(ActivityFacts f)
    {
        // Order matters here. Waiting for input after resume outranks a lock, so a machine that
        // wakes up locked reports Asleep.
        if (f.AwaitingInputAfterResume) return ActivityState.Asleep;
        if (f.Locked || f.InputDesktopUnavailable) return ActivityState.Locked;
        if (f.SwitchedAway) return ActivityState.SwitchedAway;
        if (f.DisplayOff) return ActivityState.ScreenOff;
        // An unknown idle time counts as Idle, not Active.
        if (f.IdleFor is not { } idle) return ActivityState.Idle;
        // The boundary is inclusive, so exactly 5 minutes idle is still Active.
        return idle <= ActiveWithin ? ActivityState.Active : ActivityState.Idle;
    }
}

// Coalesces reads of the inner source: a state read is reused until the TTL (15 s by default) runs out.
public sealed class CachingUserActivitySource : IUserActivitySource
{
    private readonly IUserActivitySource _inner;
    private readonly TimeSpan _ttl;
    private readonly object _gate = new();
    private ActivityState _state;
    private DateTimeOffset _at = DateTimeOffset.MinValue;
    public int Reads { get; private set; }

    public CachingUserActivitySource(IUserActivitySource inner, TimeSpan? ttl = null)
    {
        _inner = inner;
        _ttl = ttl ?? UserActivityPolicy.CacheFor;
    }

    public ActivityState Current(DateTimeOffset now)
    {
        lock (_gate)
        {
            // MinValue means never read. A clock that moves backwards forces a fresh read. A read
            // at t is reused until just before t+15 s.
            if (_at != DateTimeOffset.MinValue && now >= _at && now - _at < _ttl) return _state;
            _state = _inner.Current(now);
            _at = now;
            // Counts only the reads that reach the inner source, not the calls served from the
            // cache.
            Reads++;
            return _state;
        }
    }
}

// Injectable activity state for tests: Active, Idle, Locked, ScreenOff, Asleep.
public sealed class ScriptedUserActivitySource : IUserActivitySource
{
    private readonly Func<DateTimeOffset, ActivityState> _script;
    public ScriptedUserActivitySource(Func<DateTimeOffset, ActivityState>? script = null)
        => _script = script ?? (_ => State);
    public ActivityState State { get; set; }
    public int Calls { get; private set; }
    public ActivityState Current(DateTimeOffset now)
    {
        Calls++;
        return _script(now);
    }
}

// Virtual-user mode: the signal is received input rather than OS idle. Active while the last
// signal is recent enough; Idle otherwise, never Locked, never Asleep.
public sealed class VirtualUserActivitySource : IUserActivitySource
{
    private readonly Func<DateTimeOffset?> _lastSignal;
    public VirtualUserActivitySource(Func<DateTimeOffset?> lastSignalAt) => _lastSignal = lastSignalAt;
    public ActivityState Current(DateTimeOffset now)
        => _lastSignal() is { } at && now - at <= UserActivityPolicy.ActiveWithin
            ? ActivityState.Active : ActivityState.Idle;
}
