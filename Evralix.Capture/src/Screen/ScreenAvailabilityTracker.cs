using Evralix.Core;

namespace Evralix.Capture.Screen;

public sealed class ScreenAvailabilityTracker : IScreenAvailability
{
    public TimeSpan ConfirmAfter { get; set; } = TimeSpan.FromSeconds(10);
    public TimeSpan ClearAfter { get; set; } = TimeSpan.FromSeconds(5);
    public TimeSpan ConfirmAfterFact { get; set; } = TimeSpan.FromSeconds(2);
    public TimeSpan Keep { get; set; } = TimeSpan.FromMinutes(40);

    public event Action? Changed;

    /// <summary>
    /// A null name becomes the empty key, and "Game.EXE" and "game" map to the same state.
    /// </summary>
    private static string Norm(string p)
    {
        p ??= "";
        if (p.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            p = p[..^4];
        return p.ToLowerInvariant();
    }

    private readonly Dictionary<string, State> _s = new(StringComparer.OrdinalIgnoreCase);

    private readonly object _gate = new();

    public IReadOnlyList<ScreenAvailabilityInfo> Unavailable
    {
        get
        {
            lock (_gate)
            {
                // The list is built under the lock, so callers can enumerate it after the lock is
                // released.
                return _s.Values
                    .Where(x => x.Published is not null)
                    .Select(x => x.Published!)
                    .ToList();
            }
        }
    }

    public ScreenAvailabilityInfo? For(string process)
    {
        lock (_gate) return _s.TryGetValue(Norm(process), out var s) ? s.Published : null;
    }

    public bool WasUnavailable(string process, DateTimeOffset from, DateTimeOffset to)
    {
        lock (_gate)
        {
            if (!_s.TryGetValue(Norm(process), out var s)) return false;
            // Both ends are inclusive, and an open entry (Until null) counts as lasting forever.
            foreach (var (since, until, _) in s.History)
                if (since <= to && (until ?? DateTimeOffset.MaxValue) >= from) return true;
            return false;
        }
    }

    public ScreenAvailabilityInfo? During(string process, DateTimeOffset from, DateTimeOffset to)
    {
        lock (_gate)
        {
            if (!_s.TryGetValue(Norm(process), out var s)) return null;
            ScreenAvailabilityInfo? best = null;
            // The last overlapping entry wins, which is the most recently added one.
            foreach (var (since, until, info) in s.History)
                if (since <= to && (until ?? DateTimeOffset.MaxValue) >= from) best = info;
            return best;
        }
    } 

    private sealed class State
    {
        public ScreenCause Pending;
        public DateTimeOffset PendingSince;
        public CauseVerdict? PendingVerdict;
        public PresentationMode Mode;
        public ScreenAvailabilityInfo? Published;
        public DateTimeOffset ReadableSince;
        public bool ReadableNow;
        public string[] Backends = Array.Empty<string>();

        public readonly List<(DateTimeOffset Since, DateTimeOffset? Until, ScreenAvailabilityInfo Info)> History = new();
    }

    public void Report(string process, CauseVerdict v, PresentationMode mode, IReadOnlyList<string> backends,
                       DateTimeOffset now, bool fact = false)
    {
        bool changed = false;
        lock (_gate)
        {
            var key = Norm(process);
            if (!_s.TryGetValue(key, out var s)) _s[key] = s = new State();

            if (!CannotSeeAdvice.IsProblem(v.Cause))
            {
                // ReadableSince is set only when a readable run starts, so ClearAfter counts from
                // the first readable report, and any problem report restarts it.
                if (!s.ReadableNow) { s.ReadableNow = true; s.ReadableSince = now; }
                s.Pending = ScreenCause.None;
                s.PendingVerdict = null;

                if (s.Published is not null && now - s.ReadableSince >= ClearAfter)
                {
                    // The entry closes when readability began, not when the clear was confirmed.
                    Close(s, s.ReadableSince);
                    s.Published = null;
                    changed = true;
                }
            }
            else
            {
                s.ReadableNow = false;
                // PendingSince resets only when the cause changes. With ConfirmAfter at 10s, a
                // cause first seen at t=0 publishes at t>=10s with Since t=0.
                if (s.Pending != v.Cause) { s.Pending = v.Cause; s.PendingSince = now; }
                s.PendingVerdict = v;
                s.Mode = mode;
                s.Backends = backends.ToArray();

                var confirmAfter = fact ? ConfirmAfterFact : ConfirmAfter;
                if (now - s.PendingSince >= confirmAfter || (s.Published is not null && s.Published.Cause == v.Cause))
                {
                    var info = new ScreenAvailabilityInfo(
                        process, v.Cause, v.Confidence,
                        s.Published?.Cause == v.Cause ? s.Published.Since : s.PendingSince,
                        mode, v.Evidence, s.Backends);

                    // Small confidence moves stay silent: a change from 0.80 to 0.84 raises no
                    // event but still replaces Published.
                    if (s.Published is null || s.Published.Cause != v.Cause ||
                        Math.Abs(s.Published.Confidence - v.Confidence) > .05)
                        changed = true;

                    if (s.Published is null || s.Published.Cause != v.Cause)
                    {
                        // The old entry ends where the new one starts, so consecutive causes leave
                        // no gap in History.
                        if (s.Published is not null) Close(s, s.PendingSince);
                        s.History.Add((info.Since, null, info));
                    }
                    s.Published = info;
                }
            }
            Trim(s, now);
        }
        if (changed)
        {
            // Raised outside the lock so handlers never run while holding _gate. A throwing
            // subscriber cannot break Report.
            try { Changed?.Invoke(); } catch { }
        }
    }

    public void Forget(string process, DateTimeOffset now)
    {
        bool changed = false;
        lock (_gate)
        {
            if (_s.TryGetValue(Norm(process), out var s) && s.Published is not null)
            {
                Close(s, now);
                s.Published = null;
                changed = true;
            }
        }
        if (changed)
        {
            try { Changed?.Invoke(); } catch { }
        }
    }

    /// <summary>
    /// Only the newest open entry is closed, because Report opens at most one at a time.
    /// </summary>
    private static void Close(State st, DateTimeOffset at)
    {
        for (int i = st.History.Count - 1; i >= 0; i--)
        {
            var h = st.History[i];
            if (h.Until is null) { st.History[i] = (h.Since, at, h.Info); return; }
        }
    }

    private void Trim(State st, DateTimeOffset now)
    {
        // Open entries are never trimmed. Trimming happens only in Report, not in Forget.
        st.History.RemoveAll(h => h.Until is { } u && now - u > Keep);
    }
}
