using System.Diagnostics;
using Microsoft.Win32;
using Evralix.Capture;
using Evralix.Core;

namespace Evralix.App;

// AgentExitMonitor: classifies an agent's exit, writes its exit record and
// decides whether to restart.
public sealed class AgentExitMonitor
{
    public sealed record Outcome(ExitRecord Record, ExitClass Class, TimeSpan RestartDelay, bool Restart);

    private readonly IAgentSource _src;
    private readonly IProcessLister _lister;
    private readonly ExitRecordStore _store;
    private readonly RestartPolicy _policy;
    private readonly Func<DateTimeOffset> _now;
    private readonly string? _dir;
    private readonly Func<IReadOnlyList<(string Tool, DateTimeOffset From, DateTimeOffset To)>> _trail;
    private readonly IReadOnlyCollection<string>? _tools;

    // Dedupe is keyed per instance via its stable RecordId.
    private string? _lastRecordId;

    public AgentExitMonitor(IAgentSource src, IProcessLister lister,
        ExitRecordStore store, string? dataDir,
        Func<DateTimeOffset>? now = null,
        Func<IReadOnlyList<(string, DateTimeOffset, DateTimeOffset)>>? foregroundTrail = null,
        RestartPolicy? policy = null, IReadOnlyCollection<string>? tools = null)
    {
        _src = src; _lister = lister; _store = store; _dir = dataDir;
        _now = now ?? (() => DateTimeOffset.UtcNow);
        _policy = policy ?? new RestartPolicy();
        _trail = foregroundTrail ?? (() => Array.Empty<(string, DateTimeOffset, DateTimeOffset)>());
        _tools = tools;
    }

    // Bind the handle of the current instance; never throws.
    public void Watch()
    {
        try
        {
            var i = _src.Instance();
            if (i is not null) _src.IsAlive(i);
        }
        catch (Exception) { }
    }

    // Called when the tracked child is gone. Returns null when there is
    // in fact no current dead instance. 'restartAllowed' is the caller's
    // policy verdict (false if app-wide restarts are disabled).
    public Outcome? OnAgentGone(bool restartAllowed)
    {
        var i = _src.Instance();
        if (i is null || _src.IsAlive(i)) return null;
        if (i.RecordId == _lastRecordId) return null;   // instance already recorded

        var now = _now();
        var (boot, session) = _src.Machine();
        var marker = ExitMarker.Read(i.Pid, _dir);
        var code = _src.ExitCode(i);
        var bootDelta = Math.Abs(boot - i.BootAt) > 120_000;         // 120 s suspect_window_s
        var sessDelta = session != i.SessionId;
        var cls = ExitClassifier.Classify(new ExitFacts(now, code,
            now - DateTimeOffset.FromUnixTimeMilliseconds(i.StartedAt),
            marker, bootDelta, sessDelta));

        _lastRecordId = i.RecordId;

        var restart = restartAllowed && cls != ExitClass.Clean && cls != ExitClass.AuthorizedQuit && cls != ExitClass.UpdateRestart;
        var delay = restart ? _policy.Next(now) : TimeSpan.Zero;
        // CountIn10m is read after Next has counted this restart.
        ProcessSnapshot? diag = null;
        if (cls.IsTamperConcern() || cls == ExitClass.DiskFull)
            try { diag = ProcessSnapshotBuilder.Build(now, _lister.List(), _trail(), _tools); }
            catch (Exception) { /* topology-only when capture cannot run */ }
        var rec = new ExitRecord(i.RecordId, cls.Code(), code, now.ToUnixTimeMilliseconds(), null, 0,
            restart ? _policy.CountIn10m(now) : 0, true, diag);
        _store.Upsert(rec);
        ExitMarker.Delete(_dir);
        return new Outcome(rec, cls, delay, restart);
    }

    // Second phase: the child the caller chose to restart is now up.
    public void OnRestarted(ExitRecord rec)
    {
        var now = _now();
        // Downtime runs from the recorded exit until now.
        rec = rec with
        {
            RestartedAt = now.ToUnixTimeMilliseconds(),
            DowntimeSec = (int)Math.Max(0, (now - DateTimeOffset.FromUnixTimeMilliseconds(rec.EndedAt)).TotalSeconds)
        };
        _store.Upsert(rec);
    }
}

// Production source: the instance file plus a held process handle, no
// admin needed. Re-opens the handle when the instance's pid changes.
public sealed class WindowsAgentSource : IAgentSource
{
    private readonly string? _dir;
    private Process? _held;
    private int _heldPid;
    private int? _lastExit;

    public WindowsAgentSource(string? dir = null) { _dir = dir; }

    public AgentInstance? Instance() => AgentInstanceFile.Read(_dir);

    private void Hold(AgentInstance i)
    {
        if (_held is not null && _heldPid == i.Pid) return;
        try { _held?.Dispose(); } catch (Exception) { }
        _held = null; _lastExit = null; _heldPid = i.Pid;
        try
        {
            var p = Process.GetProcessById(i.Pid);
            // Recycled-pid guard: the start time must match the recorded
            // one, within 2 s.
            if (Math.Abs(new DateTimeOffset(p.StartTime.ToUniversalTime(), TimeSpan.Zero).ToUnixTimeMilliseconds() - i.StartedAt) < 2000) _held = p;
            else p.Dispose();
        }
        catch (Exception) { }
    }

    public bool IsAlive(AgentInstance i)
    {
        Hold(i);
        if (_held is null) return false;
        try
        {
            if (_held.HasExited) { try { _lastExit = _held.ExitCode; } catch (Exception) { } return false; }
            return true;
        }
        catch (Exception) { return false; }
    }

    public int? ExitCode(AgentInstance i) => _heldPid == i.Pid ? _lastExit : null;

    // BootAt from the same coarse source as the instance; session from
    // the current process.
    public (long BootAt, int Session) Machine()
    {
        var sid = 0;
        try { using var pr = Process.GetCurrentProcess(); sid = pr.SessionId; }
        catch (Exception) { }
        return (AgentInstanceFile.BootAtNow(), sid);
    }
}
