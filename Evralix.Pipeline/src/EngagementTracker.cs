using System.Collections.Concurrent;
using Evralix.Core;

namespace Evralix.Pipeline;

/// <summary>
/// Turns any sign of life from a child app into an explicit "this app is active
/// now" signal. The signal holds for the configured EngagementMinutes, clamped
/// to 1-60.
///
/// There are two kinds of sign:
///   - INPUT, carried by <c>Note</c>: ignored for <see cref="QuietAfterEnd"/>
///     after the app's recorded <see cref="End"/>.
///   - PROOF (<see cref="IChildActivity"/>): the child's own typing or speech.
///     It always engages the app and lifts any quiet period.
///
/// Thread-safety: all access goes through concurrent maps. The Engaged event is
/// invoked outside any lock, synchronously, after the activity stamp is stored.
/// </summary>
public sealed class EngagementTracker : IEngagementState, IChildActivity
{
    /// <summary>
    /// Latest activity stamp per normalized app name; a stored stamp is only ever replaced by a
    /// later one.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTimeOffset> _last = new();

    /// <summary>Per app, the moment until which plain <see cref="Note"/> signals are ignored after an <see cref="End"/>.</summary>
    private readonly ConcurrentDictionary<string, DateTimeOffset> _quietUntil = new();

    /// <summary>How long plain activity signals are ignored after an app's recorded end.</summary>
    public static readonly TimeSpan QuietAfterEnd = TimeSpan.FromSeconds(20);

    private readonly Func<AgentConfig> _config;
    private readonly Func<DateTimeOffset> _clock;

    /// <summary>Raised on the thread that observed the signal, never under a lock, the moment an app becomes engaged. It fires after the app's activity stamp is stored.</summary>
    public event Action<string>? Engaged;

    public EngagementTracker(Func<AgentConfig> config, Func<DateTimeOffset>? clock = null)
    {
        _config = config;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>Normalized form of a process name: the file-name part without its extension, lower-cased.</summary>
    public static string Norm(string process) =>
        Path.GetFileNameWithoutExtension(process ?? "").ToLowerInvariant();

    /// <summary>
    /// Re-read from config on every call, so changes apply at once; for example, 0 becomes 1 minute
    /// and 90 becomes 60.
    /// </summary>
    private TimeSpan Horizon => TimeSpan.FromMinutes(Math.Clamp(_config().Windows.EngagementMinutes, 1, 60));

    /// <summary>
    /// Any activity signal from the app. The signal is ignored while the app is
    /// still quiet after a recorded <see cref="End"/>.
    /// </summary>
    public void Note(string process, DateTimeOffset time)
    {
        // Quiet is judged by the clock, not by the signal's own stamp. An app with no quiet entry
        // is never quiet.
        if (_quietUntil.TryGetValue(Norm(process), out var quietUntil) && _clock() < quietUntil) return;
        NoteExplicit(process, time);
    }

    /// <summary>
    /// The app provably closed. Forgets its activity and ignores plain
    /// <see cref="Note"/> signals for <see cref="QuietAfterEnd"/>. Explicit child
    /// proof can still reopen it.
    /// </summary>
    public void End(string process)
    {
        var p = Norm(process);
        // A null or blank name normalizes to empty and is neither forgotten nor silenced.
        if (p.Length == 0) return;
        _last.TryRemove(p, out _);
        // Counted from now, so a repeated End extends the quiet period.
        _quietUntil[p] = _clock() + QuietAfterEnd;
    }

    private void NoteExplicit(string process, DateTimeOffset time)
    {
        var p = Norm(process);
        if (p.Length == 0) return;
        // Proof lifts the quiet period. This also clears an expired entry left behind by Note.
        _quietUntil.TryRemove(p, out _);
        // Read before storing, so Engaged fires only when an unseen or lapsed app becomes active,
        // not on every signal.
        var wasEngaged = _last.TryGetValue(p, out var prev) && _clock() - prev <= Horizon;
        // Out-of-order signals keep the later stamp, so activity never moves backwards.
        _last.AddOrUpdate(p, time, (_, old) => time > old ? time : old);
        // Subscriber exceptions are swallowed so a failing handler cannot break the signal path.
        if (!wasEngaged) { try { Engaged?.Invoke(p); } catch { } }
    }

    /// <summary>
    /// The child's own speech, stamped at its origin. This is explicit proof: the
    /// app is engaged and any quiet period is lifted. The stored stamp never moves
    /// backwards.
    /// </summary>
    public void ChildSpeech(string process, DateTimeOffset time)
    {
        NoteExplicit(process, time);
    }

    /// <summary>
    /// Keystrokes verified to belong to the child app, stamped when they landed.
    /// This is explicit proof: the app is engaged and any quiet period is lifted.
    /// </summary>
    public void ChildTyping(string process, string windowTitle, DateTimeOffset time)
    {
        NoteExplicit(process, time);
    }

    /// <summary>True if the app showed any activity within the configured window.</summary>
    public bool IsEngaged(string process) =>
        _last.TryGetValue(Norm(process), out var t) && _clock() - t <= Horizon;

    /// <summary>Latest activity stamp for the app, or null if never engaged.</summary>
    public DateTimeOffset? LastChildActivity(string process) =>
        _last.TryGetValue(Norm(process), out var t) ? t : null;

    /// <summary>True if ANY app is currently engaged.</summary>
    public bool AnyEngaged
    {
        get
        {
            // The clock and horizon are read once so every app is compared against the same
            // instant and setting.
            var now = _clock();
            var h = Horizon;
            return _last.Values.Any(t => now - t <= h);
        }
    }
}
