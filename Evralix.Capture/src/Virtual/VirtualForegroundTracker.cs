/*
 * Reports the foreground window of a simulated desktop: each poll reads the desktop frame at the
 * host clock's elapsed time and feeds it to a debouncer. Changed is raised only when the debouncer
 * emits a state, so brief flickers between polls are not reported.
 */
using System.Threading;
using Evralix.Capture.Desktop;
using Evralix.Core;

namespace Evralix.Capture.Virtual;

public sealed class VirtualForegroundTracker : IForegroundTracker, IDisposable
{
    private readonly VirtualDesktopHost _host;
    private Timer? _timer;
    private ForegroundInfo? _last;
    private readonly ForegroundDebouncer _deb = new();
    public VirtualForegroundTracker(VirtualDesktopHost host, bool autoPoll = true)
    {
        _host = host;
        // Polls every 50 ms after a 50 ms start delay; exceptions are swallowed so one failing
        // poll does not break later timer ticks.
        if (autoPoll) _timer = new Timer(_ => { try { Poll(); } catch { } }, null, 50, 50);
    }
    public event Action<ForegroundInfo>? Changed;
    public ForegroundInfo? Current => _host.ForegroundAt(_host.Desktop.At(_host.Clock.ElapsedMs));

    /// <summary>Drive one debounce observation; raise Changed when the debouncer emits a state.</summary>
    public void Poll()
    {
        var cur = Current;
        if (cur is null) return;
        var emitted = _deb.Observe(cur, _host.Clock.Now);
        _last = cur;
        if (emitted is not null) { try { Changed?.Invoke(emitted); } catch { } }
    }
    public void Dispose()
    {
        _timer?.Dispose();
        _timer = null;
    }
}
