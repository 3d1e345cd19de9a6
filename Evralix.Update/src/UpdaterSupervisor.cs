using System.Text.Json;

namespace Evralix.Update;

/// <summary>One interactive Windows session and its readiness.</summary>
public sealed record InteractiveSession(int SessionId, SessionReadiness Readiness);

/// <summary>The session inventory; the default implementation knows nobody is signed in.</summary>
public sealed class NoSessions : ISessionProbe
{
    public static readonly NoSessions Instance = new();
    public IReadOnlyList<InteractiveSession> SignedInSessions() => Array.Empty<InteractiveSession>();
}

/// <summary>The <c>service-exit</c> event the supervisor reports about a crashed service child.</summary>
public sealed record ServiceExitEvent(
    string RecordId,
    string Class,
    long EndedAtMs,
    long? RestartedAtMs,
    int DowntimeSec,
    int RestartCount10m);

/// <summary>Discards events (fallback when no reporter is configured).</summary>
public sealed class NullEventReporter : IEventReporter
{
    public static readonly NullEventReporter Instance = new();
    public void Report(ServiceExitEvent e) { }
}

/// <summary>Tunables for <see cref="UpdaterSupervisor"/>.</summary>
public sealed class SupervisorOptions
{
    /// <summary>How long a child must run before counting as stable (backoff resets; crash history clears).</summary>
    public TimeSpan StableAfter { get; set; } = TimeSpan.FromMinutes(10);
    /// <summary>Crash-loop threshold within <see cref="CrashWindow"/>.</summary>
    public int CrashLoopCount { get; set; } = 3;
    public TimeSpan CrashWindow { get; set; } = TimeSpan.FromMinutes(5);
    /// <summary>Restart backoff: base, doubled per consecutive crash, capped.</summary>
    public TimeSpan BackoffBase { get; set; } = TimeSpan.FromSeconds(5);
    public TimeSpan BackoffCap { get; set; } = TimeSpan.FromMinutes(1);
    /// <summary>Repair-only poll used when nothing can run (no updater binary): keeps recovery alive.</summary>
    public TimeSpan FallbackPoll { get; set; } = TimeSpan.FromMinutes(1);
    /// <summary>Delay primitive — injectable so tests run in no time at all.</summary>
    public Func<TimeSpan, CancellationToken, Task> Delay { get; set; } = (t, ct) => Task.Delay(t, ct);
}

/// <summary>
/// Supervises the pinned updater binary: spawns it as a child, restarts it with bounded backoff,
/// blacklists a crash-looping version and repoints away from it, and runs the embedded repair
/// engine as the fallback when no updater can be spawned. A child self-update (exit 77) is
/// respawned immediately without counting as a crash.
/// </summary>
public sealed class UpdaterSupervisor
{
    private readonly InstallLayout _l;
    private readonly IChildRunner _runner;
    private readonly IClock _clock;
    private readonly IUpdateLog _log;
    private readonly Func<CancellationToken, Task> _fallback;
    private readonly SupervisorOptions _o;
    private readonly Dictionary<string, List<DateTimeOffset>> _crashes = new();

    /// <param name="embeddedFallback">
    /// Runs the embedded repair engine for one cycle; used when no updater binary is usable.
    /// </param>
    public UpdaterSupervisor(InstallLayout layout, IChildRunner runner, IClock clock, IUpdateLog log,
        Func<CancellationToken, Task> embeddedFallback, SupervisorOptions? options = null)
    {
        _l = layout;
        _runner = runner;
        _clock = clock;
        _log = log;
        _fallback = embeddedFallback;
        _o = options ?? new SupervisorOptions();
    }

    /// <summary>
    /// The best usable updater: the pointer's Version, then its lastKnownGood, then its previous,
    /// then other on-disk versions; skipping any bad-listed version and anything that
    /// fails a quick structural check. Returns null when no candidate exists.
    /// </summary>
    public (string Version, string Exe)? PickUpdater()
    {
        var bad = Supervisor.ReadBadUpdaterVersions(_l);
        var ptr = VersionPointer.Read(_l.UpdaterPointerFile);
        var candidates = new List<string>();
        if (ptr != null)
        {
            candidates.Add(ptr.Version);
            if (ptr.LastKnownGood != null) candidates.Add(ptr.LastKnownGood);
            if (ptr.Previous != null) candidates.Add(ptr.Previous);
        }
        candidates.AddRange(_l.VersionDirs(_l.UpdaterRoot).Select(v => v.ToString()));
        foreach (var v in candidates.Distinct())
        {
            if (bad.Contains(v)) continue;
            var dir = _l.UpdaterDir(v);
            if (Directory.Exists(dir) && _l.HasMarker(dir) && File.Exists(_l.UpdaterExe(v)))
                return (v, _l.UpdaterExe(v));
        }
        return null;
    }

    /// <summary>Supervises until cancelled or until a child asks us to quit cleanly (exit 0). Returns the exit code.</summary>
    public async Task<int> RunAsync(CancellationToken ct)
    {
        int streak = 0; // consecutive non-stable exits → restart backoff
        while (!ct.IsCancellationRequested)
        {
            var picked = PickUpdater();
            if (picked == null)
            {
                // Nothing can be spawned: the embedded repair engine is the last resort,
                // and recovery must stay alive even then, so poll it at a slow, bounded cadence.
                _log.Warn("no usable updater binary: running the embedded repair engine");
                try { await _fallback(ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
                catch (Exception ex) when (ex is not SimulatedCrash) { _log.Error("embedded repair engine failed", ex); }
                try { await _o.Delay(_o.FallbackPoll, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
                continue;
            }
            var (version, exe) = picked.Value;
            var started = _clock.UtcNow;
            _log.Info("starting updater " + version);
            var run = _runner.RunAsync(exe, "--service-child", ct);
            // Linked to ct and cancelled once the child exits, so the stable delay stops with it.
            using var stableCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            var stable = _o.Delay(_o.StableAfter, stableCts.Token);
            int code;
            try
            {
                if (await Task.WhenAny(run, stable).ConfigureAwait(false) == stable
                    && stable.Status == TaskStatus.RanToCompletion && !run.IsCompleted)
                {
                    MarkProven(version);
                    _crashes.Remove(version);
                    streak = 0;
                }
                code = await run.ConfigureAwait(false);
            }
            catch (OperationCanceledException) { break; } // the runner cancelled its child on shutdown
            finally { stableCts.Cancel(); }
            var lived = _clock.UtcNow - started;
            if (ct.IsCancellationRequested) break;
            if (code == UpdateEngine.ExitCodes.Stopped)
            {
                _log.Info("updater exited normally");
                return 0;
            }
            if (code == UpdateEngine.ExitCodes.RestartForUpdate)
            {
                // Self-update: relaunch the (now switched) pointer immediately — not a crash.
                _log.Info("updater asked for a restart (self-update)");
                streak = 0;
                continue;
            }
            // A genuine crash.
            if (!_crashes.TryGetValue(version, out var times)) _crashes[version] = times = new List<DateTimeOffset>();
            times.Add(_clock.UtcNow);
            times.RemoveAll(t => _clock.UtcNow - t > _o.CrashWindow);
            _log.Warn($"updater {version} exited with code {code} after {lived.TotalSeconds:0} s ({times.Count} recent)");
            if (times.Count >= _o.CrashLoopCount)
            {
                Supervisor.MarkBadUpdater(_l, version, "crash_loop");
                RepointAwayFrom(version);
                _crashes.Remove(version);
                _log.Error("updater " + version + " is crash looping: blacklisted, falling back to the last-known-good updater", null);
                streak = 0;
                continue;
            }
            streak++;
            try
            {
                var wait = TimeSpan.FromSeconds(Math.Min(_o.BackoffCap.TotalSeconds,
                    _o.BackoffBase.TotalSeconds * Math.Pow(2, streak - 1)));
                await _o.Delay(wait, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { break; }
        }
        return 0;
    }

    /// <summary>After a stable run the version is proven — <c>lastKnownGood</c> now points at it.</summary>
    private void MarkProven(string version)
    {
        var ptr = VersionPointer.Read(_l.UpdaterPointerFile);
        if (ptr != null && ptr.Version == version && !ptr.Proven)
        {
            var proven = new VersionPointer(ptr.Version, ptr.Previous, ptr.SwitchedAtMs, ptr.Version, Proven: true);
            proven.Write(_l.UpdaterPointerFile, null);
            _log.Info("updater " + version + " is proven (ran stably)");
        }
    }

    /// <summary>Repoints away from a blacklisted version, to the next-best candidate.</summary>
    private void RepointAwayFrom(string bad)
    {
        var picked = PickUpdater();
        if (picked == null) return; // nothing else: keep the pointer; the embedded engine covers us
        var cur = VersionPointer.Read(_l.UpdaterPointerFile);
        if (cur == null || cur.Version == bad)
        {
            var next = new VersionPointer(picked.Value.Version, bad,
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), picked.Value.Version, Proven: true);
            next.Write(_l.UpdaterPointerFile, null);
        }
    }
}
