using System.Windows.Forms;
using Evralix.Core;

namespace Evralix.App;

/// <summary>
/// Tracks what the user's session is doing from session, power and display notifications
/// delivered by <see cref="ActivityWindow"/>.
/// The Win32 reads are behind <see cref="IUserActivityProbe"/> so they can be replaced without
/// touching the real session.
/// </summary>
public sealed class WindowsUserActivitySource : Evralix.Core.IUserActivitySource
{
    private readonly IUserActivityProbe _probe;
    /// <summary>
    /// These three flags and _stampAtSleep are only touched under _gate, since messages and readers
    /// may be on different threads.
    /// </summary>
    private bool _locked;
    private bool _switchedAway;
    private bool _displayOff;

    /// <summary>The LastInputInfo stamp captured when the machine actually left — see <see cref="OnPower"/>.</summary>
    private uint? _stampAtSleep;

    private readonly object _gate = new();

    public WindowsUserActivitySource(IUserActivityProbe? probe = null)
    {
        // Without a probe, the real Win32 calls are used.
        _probe = probe ?? new Win32UserActivityProbe();
    }

    /// <summary>
    /// The session's state now, from the notifications seen so far and the probe's reads. A probe that cannot be read (no
    /// Win32 session) leaves the idle time unknown, which reads as Idle.
    /// </summary>
    public ActivityState Current(DateTimeOffset now)
    {
        bool reachable = true, otherOnConsole = false;
        TimeSpan? idle = null;
        uint stamp = 0;
        try { reachable = _probe.InputDesktopReachable(); idle = _probe.IdleFor(); stamp = _probe.LastInputStamp(); }
        catch (Exception) { }
        try { otherOnConsole = _probe.OtherSessionOnConsole(); }
        catch (Exception) { }
        lock (_gate)
        {
            // Input after a resume ends the wait for it.
            if (_stampAtSleep is { } s && stamp != s) _stampAtSleep = null;
            // This session has lost the console to another user's session.
            if (_switchedAway && otherOnConsole) return ActivityState.OtherUserConsole;
            return UserActivityPolicy.Decide(new ActivityFacts(_locked, _switchedAway, !reachable, _displayOff,
                _stampAtSleep is not null, idle));
        }
    }

    /// <summary>
    /// Raised when somebody arrives in the session. Fired after the session's state is updated, on
    /// whatever thread delivers messages — the subscriber must not block.
    /// </summary>
    public event Action? SignedIn;

    public void OnSession(SessionEvent e)
    {
        // The finally block means SignedIn still fires for arrival events even if the state update
        // throws.
        try { OnSessionCore(e); }
        finally
        {
            // Outside the lock, after the state is updated, and never allowed to throw back into the
            // message loop.
            if (e is SessionEvent.Unlock or SessionEvent.RemoteConnect or SessionEvent.Logon)
                try { SignedIn?.Invoke(); } catch (Exception) {}
        }
    }

    private void OnSessionCore(SessionEvent e)
    {
        lock (_gate)
        {
            switch (e)
            {
                case SessionEvent.Lock: _locked = true; break;
                case SessionEvent.Unlock: _locked = false; _switchedAway = false; break;
                case SessionEvent.ConsoleDisconnect: case SessionEvent.RemoteDisconnect:
                    _switchedAway = true; break;
                case SessionEvent.ConsoleConnect: case SessionEvent.RemoteConnect:
                    _switchedAway = false; break;
                case SessionEvent.Logoff:
                    _switchedAway = true; break;  // nobody is in this session unless a later event says so
                case SessionEvent.Logon:
                    _switchedAway = false;
                    _locked = false;
                    break;
            }
        }
    }

    public void OnPower(PowerEvent e)
    {
        lock (_gate)
        {
            // Suspend always overwrites the stamp; Resume only fills it when no suspend was seen.
            if (e == PowerEvent.Suspend)
            {
                // Read now, at the moment it actually happened. When Resume is delivered the input clock
                // may already have counted wake-up noise and this would capture that instead.
                _stampAtSleep = _probe.LastInputStamp();
            }
            else
            {
                // A resume with no captured suspend: read now rather than having nothing to compare against.
                _stampAtSleep ??= _probe.LastInputStamp();
            }
        }
    }

    public void OnDisplay(bool on)
    {
        lock (_gate)
        {
            // The display counts as on unless told otherwise, since the flag starts false.
            _displayOff = !on;
        }
    }
}
