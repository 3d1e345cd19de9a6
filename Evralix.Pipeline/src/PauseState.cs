using Evralix.Core;

namespace Evralix.Pipeline;

/// <summary>
/// In-memory pause switch. It is deliberately not persisted, so a restart always
/// resumes normal monitoring. A new pause replaces the current deadline. A single
/// deadline-driven timer raises Changed on the expiry edge. It fires once per
/// armed deadline.
/// </summary>
public sealed class PauseState : IPauseControl, IPauseState, IDisposable
{
    private static readonly TimeSpan MaxTimer = TimeSpan.FromDays(20);   // longest single timer wait; longer pauses re-arm at the cap
    private readonly Func<DateTimeOffset> _clock;
    private DateTimeOffset? _until;
    private System.Threading.Timer? _timer;
    private readonly object _gate = new();

    public string Source { get; private set; } = "";

    public PauseState(Func<DateTimeOffset>? clock = null) { _clock = clock ?? (() => DateTimeOffset.UtcNow); }
    public event Action? Changed;

    public bool IsPaused { get { lock (_gate) return _until is { } u && u > _clock(); } }
    public DateTimeOffset? PausedUntil { get { lock (_gate) return _until is { } u && u > _clock() ? u : null; } }

    public void PauseUntil(DateTimeOffset until, string source)
    {
        lock (_gate)
        {
            _until = until;
            Source = source;
            _timer?.Dispose();
            Arm(until);
        }
        Changed?.Invoke();
    }

    public void Resume(string source)
    {
        lock (_gate)
        {
            _until = null;
            Source = source;
            _timer?.Dispose();
            _timer = null;
        }
        Changed?.Invoke();
    }

    private void Arm(System.DateTimeOffset until)
    {
        var due = until - _clock();
        if (due <= TimeSpan.Zero) return;
        var next = due + TimeSpan.FromMilliseconds(50);   // just past the deadline, so PausedUntil is already expired when the event lands
        _timer = new System.Threading.Timer(_ => Expire(until), null, next > MaxTimer ? MaxTimer : next, System.Threading.Timeout.InfiniteTimeSpan);
    }

    private void Expire(System.DateTimeOffset scheduled)
    {
        lock (_gate)
        {
            if (_until != scheduled) return;        // stale timer from a superseded deadline
            if (scheduled > _clock()) { _timer?.Dispose(); Arm(scheduled); return; }   // deadline lies beyond the timer cap; re-arm for the remainder
            _until = null;
            Source = "timer";
        }
        Changed?.Invoke();
    }

    public void Dispose() { lock (_gate) { _timer?.Dispose(); _timer = null; } }
}
