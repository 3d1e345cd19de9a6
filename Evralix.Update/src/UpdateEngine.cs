/*
 * Keeps an agent and its updater installed and running through a state machine that is persisted
 * to disk. Each pass drains agent events and the process list into per-version crash and health
 * records, restarts agents in signed-in sessions, and rolls back or enters degraded mode on crash
 * loops, health timeouts or revocations. It also checks and repairs installed directories and
 * moves a staged release through download, extract, switch and start. Network checks verify signed
 * keyrings, advisories and releases against the current keyring and turn an accepted release into
 * the pending update. Init must run once before any other step, and the single semaphore keeps a
 * tick and a manual check from overlapping.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Evralix.Update;

/// <summary>
/// The updater core.
///
/// <para>
/// The engine owns update.json, the pointers and the installs. Every phase is
/// committed to disk before it can be interrupted, so a crash or a reboot resumes
/// from the recorded phase.
/// </para>
///
/// <see cref="TickAsync"/> runs on the updater's main loop (at most one in flight);
/// agent events arrive from the link's own threads and only touch a thread-safe queue.
/// </summary>
public sealed partial class UpdateEngine
{
    private readonly EngineOptions _o;
    private readonly InstallLayout _l;
    private readonly RootConfig _roots;
    private readonly IClock _clock;
    private readonly IUpdateTransport _tx;
    private readonly IProcessController _procs;
    private readonly IAgentLink _link;
    private readonly IPlatform _plat;
    private readonly IUpdateLog _log;
    private readonly IFaults _faults;
    /// <summary>
    /// The source of randomness for every jitter and for the spread of the first check. Injecting a
    /// seeded instance makes schedules repeatable.
    /// </summary>
    private readonly Random _rng;
    private readonly ISecretStore? _secrets;
    private readonly StateStore _store;
    private readonly Downloader _dl;
    private bool _inited;
    private KeyringPayload? _stored;                     // last accepted signed keyring
    /// <summary>
    /// Set by Init and by a crash loop outside probation. It makes the next integrity pass run at
    /// once and deep, whatever the timers say, and that pass clears it.
    /// </summary>
    private bool _forceIntegrity;
    /// <summary>
    /// While not null, this overrides StateName. HandleBrokenVersionAsync sets it to "repairing"
    /// and resets it in a finally block, so it never outlives that call.
    /// </summary>
    private string? _transientState;
    private readonly ISessionProbe _sessions;
    private readonly IEventReporter _reporter;
    private readonly KeyringPayload? _bootstrapOverride;
    /// <summary>
    /// KillStrays leaves other-version processes alone for 10 s after this time. That gives a
    /// just-switched agent time to replace the old one before anything is ended.
    /// </summary>
    private long _lastSwitchMs;
    /// <summary>
    /// The time of the last accepted manual request, or of its settlement. PublishStatus shows the
    /// manual result only for ManualResultShown after it.
    /// </summary>
    private long _manualCheckAtMs;
    /// <summary>
    /// Set when a CheckNow event passes the rate limit. TickAsync then publishes "checking" before
    /// the network check and calls FinishManualCheck after it.
    /// </summary>
    private bool _manualRun;
    /// <summary>
    /// Holds "checking", "update", "up_to_date" or "failed:&lt;reason&gt;", as set by Observe and
    /// FinishManualCheck.
    /// </summary>
    private string? _manualCheck;

    private readonly SemaphoreSlim _gate = new(1, 1);   // engine step vs manual check
    /// <summary>
    /// Filled only by the handler that Init attaches to the link, which may run on other threads.
    /// Observe is the only reader, and it runs under the gate.
    /// </summary>
    private readonly ConcurrentQueue<AgentEvent> _events = new();
    /// <summary>
    /// Maps each pid to the process seen in an earlier list. A pid that drops out of a later list
    /// is treated as an exit and judged as crash or not.
    /// </summary>
    private readonly Dictionary<int, AgentProcess> _known = [];
    /// <summary>
    /// Pids whose disappearance must not count as a crash. Observe empties the whole set once it
    /// exceeds 500 entries, so entries that are never consumed cannot grow without bound.
    /// </summary>
    private readonly HashSet<int> _expectedExit = [];
    private readonly HashSet<int> _graceful = [];        // bye after hello: an exit, not a crash
    /// <summary>
    /// Replaced by the loaded state in Init. Until then it is a fresh object, which is why every
    /// public entry point runs Init first.
    /// </summary>
    private UpdateState _s = new();
    private KeyringPayload _bootstrap = KeyringPayload.Empty;

    // Per session: the last exit of an agent of the installed version.
    private readonly Dictionary<int, LostAgent> _lost = [];
    /// <summary>
    /// The latest Supervise flag reported by a connected agent in each session. A session with no
    /// entry is treated as supervised.
    /// </summary>
    private readonly Dictionary<int, bool> _superviseBySession = [];
    // Sessions in which an agent of the installed version has at some point been seen.
    private readonly Dictionary<int, long> _sawAgent = [];
    // Recent sign-offs per session.
    private readonly Dictionary<int, long> _graceBySession = [];
    // Sessions where a quit with an authorised reason has been seen; no restart there.
    private readonly HashSet<int> _quitBySession = [];
    // Earliest time to start into each session; the restart itself is paced.
    private readonly Dictionary<int, long> _nextStart = [];
    /// <summary>
    /// The start attempts per session, trimmed to the last 10 minutes. Their count decides how long
    /// SuperviseSessions waits before the next attempt.
    /// </summary>
    private readonly Dictionary<int, List<long>> _startHistory = [];
    // One report per agent exit that was seen.
    private readonly HashSet<string> _reportedExits = [];
    // Processes this updater itself ended; their exit is not a crash. Entries expire after 120 s.
    private readonly Dictionary<int, long> _killed = [];
    /// <summary>
    /// Launcher-reported crashes per version inside the crash-loop window. OnLaunchExitReport uses
    /// them to cap how many such reports count for a version that was once healthy.
    /// </summary>
    private readonly List<(string Version, long AtMs)> _reportedCrashes = [];
    /// <summary>
    /// Starts at long.MinValue / 2, so the first request passes the rate limit and Now minus this
    /// value cannot overflow.
    /// </summary>
    private long _manualAtMs = long.MinValue / 2;

    /// <summary>
    /// The minimum spacing between two accepted CheckNow requests. A request that comes sooner is
    /// ignored and answered only by the next published status.
    /// </summary>
    public static readonly TimeSpan ManualCheckInterval = TimeSpan.FromMinutes(2);
    /// <summary>
    /// How long a manual check result stays in the published status after the last manual activity.
    /// </summary>
    public static readonly TimeSpan ManualResultShown = TimeSpan.FromMinutes(10);

    /// <summary>
    /// True once a staged updater has become the current pointer. The host process
    /// must exit with <see cref="ExitCodes.RestartForUpdate"/>.
    /// </summary>
    public bool RestartRequested { get; private set; }

    /// <summary>The next scheduled wait, for the service's poll loop.</summary>
    public TimeSpan LastScheduledDelay { get; private set; }

    /// <summary>Current, or desired, state. Read-only outside the engine.</summary>
    public UpdateState State => _s;

    /// <summary>
    /// The constructor only stores dependencies and builds the state store and downloader; it
    /// touches no disk and no link until Init. Missing optional dependencies get do-nothing
    /// defaults, and a missing secret store stays null, which later disables starting agents.
    /// </summary>
    public UpdateEngine(EngineOptions options, InstallLayout layout, RootConfig roots,
        IClock clock, IUpdateTransport transport, IProcessController processes,
        IAgentLink link, IPlatform platform, IUpdateLog? log = null, IFaults? faults = null,
        Random? rng = null, ISecretStore? secrets = null, KeyringPayload? bootstrapKeyring = null,
        ISessionProbe? sessions = null, IEventReporter? reporter = null)
    {
        _o = options; _l = layout; _roots = roots;
        _clock = clock; _tx = transport; _procs = processes; _link = link; _plat = platform;
        _log = log ?? NullLog.Instance; _faults = faults ?? NoFaults.Instance;
        _rng = rng ?? new Random();
        _secrets = secrets;
        _store = new StateStore(layout.StateFile, _faults, _log);
        _dl = new Downloader(transport, layout, clock, _log, _faults) { Delay = options.Delay };
        _bootstrapOverride = bootstrapKeyring;
        _sessions = sessions ?? NoSessions.Instance;
        _reporter = reporter ?? NullEventReporter.Instance;
    }

    /// <summary>
    /// Wall-clock time in Unix milliseconds, used for every timestamp kept in the state. Signature
    /// and expiry checks use EffectiveNow instead.
    /// </summary>
    private long Now => _clock.UtcNow.ToUnixTimeMilliseconds();

    // ------------------------------------------------------------------
    // Engine step
    // ------------------------------------------------------------------

    /// <summary>One pass: observe -> supervise -> health -> revocations -> integrity -> pending -> check.</summary>
    public async Task TickAsync(CancellationToken ct = default)
    {
        // Shared with CheckNowAsync, so a tick waits for a running manual check. Cancellation
        // while waiting throws before anything is touched.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (!_inited) { Init(); _inited = true; }
            // The schedule is clamped before observing and checking, so a jump in the clock is
            // corrected within the same pass.
            ClampSchedule();
            // Observe runs unguarded and first, so supervision and health see this pass's exits
            // and health reports. An exception from it skips the rest of the pass, but the gate is
            // still released.
            Observe();
            await GuardAsync("supervise", () => { SuperviseSessions(); return Task.CompletedTask; });
            // Health comes before pending work, so a rollback can drop a pending update to the bad
            // version before AdvancePendingAsync would apply it.
            await GuardAsync("health", () => EvaluateHealthAsync(ct));
            await GuardAsync("revocations", () => EnforceRevocationsAsync(ct));
            await GuardAsync("integrity", () => MaintainIntegrityAsync(ct));
            await GuardAsync("pending", () => AdvancePendingAsync(ct));
            // Publishing before the network check lets agents show "checking" while the request is
            // in flight.
            if (_manualRun) PublishStatus();
            // No new release is fetched once an updater switch asked for a restart; the host is
            // expected to exit instead.
            if (!RestartRequested && Now >= _s.NextCheckAtMs)
                await GuardAsync("check", () => CheckAsync(ct));
            if (_manualRun) FinishManualCheck();
            // The state is saved once at the end of every pass, even when guarded steps failed, so
            // their LastError and schedule changes persist.
            Save();
            PublishStatus();
        }
        finally { _gate.Release(); }
    }

    /// <summary>Check for an update only, now.</summary>
    public async Task CheckNowAsync(CancellationToken ct = default)
    {
        // Runs only Init and the network check. Observation, health and pending work are left for
        // the next tick, and the manual-check flags are not touched.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (!_inited) { Init(); _inited = true; }
            await GuardAsync("check", () => CheckAsync(ct));
            Save();
            PublishStatus();
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// A failed step is logged and the loop continues; an interrupted one resumes on
    /// the next tick because every phase is committed before it is abandoned.
    /// </summary>
    private async Task GuardAsync(string step, Func<Task> body)
    {
        // Cancellation and simulated crashes pass through to the caller. An UpdateException
        // becomes LastError with its own code and no version, and any other exception becomes
        // "internal_error". In every case the following steps of the tick still run.
        try { await body().ConfigureAwait(false); }
        catch (OperationCanceledException) { throw; }
        catch (SimulatedCrash) { throw; }
        catch (UpdateException ex)
        {
            SetError(ex.Code);
            _log.Warn(step + ": " + ex.Code);
        }
        catch (Exception ex)
        {
            SetError("internal_error");
            _log.Error(step + " failed", ex);
        }
    }

    /// <summary>
    /// A clock that moved backwards must not maroon the next checks. Anything further
    /// ahead than the longest reachable delay plus jitter is pulled in once.
    /// </summary>
    private void ClampSchedule()
    {
        // The furthest any delay can reach is 2.5 times the largest of the normal interval, the
        // network backoff cap and the degraded cap. For example, caps of 6 h, 1 h and 2 h give 15
        // h. A next check set 20 h ahead is then moved to somewhere in the next 60 s.
        var maxReachable = (long)(Math.Max(_o.NormalInterval.TotalMilliseconds,
            Math.Max(_o.NetworkBackoffCap.TotalMilliseconds, _o.DegradedCap.TotalMilliseconds)) * 2.5);
        if (_s.NextCheckAtMs > Now + maxReachable)
        {
            _s.NextCheckAtMs = Now + (long)(_rng.NextDouble() * 60000);
            _log.Info("check schedule was too far ahead (clock changed); pulled in");
        }
        var p = _s.Pending;
        // A pending retry that lies too far ahead is made due now instead of being spread out.
        if (p is not null && p.NextAttemptAtMs > Now + maxReachable) p.NextAttemptAtMs = Now;
    }

    /// <summary>
    /// Only I/O and access failures are caught and logged. The state stays in memory, and the next
    /// Save writes it again.
    /// </summary>
    private void Save()
    {
        try { _store.Save(_s); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log.Error("state save failed", ex);
        }
    }

    /// <summary>
    /// Each call replaces the previous error, so LastError always holds the most recent one, with
    /// its time.
    /// </summary>
    private void SetError(string code, string? version = null)
        => _s.LastError = new LastErrorInfo { Code = code, Version = version, AtMs = Now };

    // ------------------------------------------------------------------
    // Init and repair
    // ------------------------------------------------------------------

    private void Init()
    {
        // The order matters. Directories and state come first, then the built-in keyring, because
        // LoadStoredKeyring compares against its sequence. Only then is the event handler
        // attached, and the install reconciled, scheduled and resumed.
        _l.EnsureDataDirs();
        _s = _store.Load();
        // The built-in keyring comes from the root config unless one was supplied.
        _bootstrap = _bootstrapOverride ?? BootstrapKeyring.Load(_roots);
        LoadStoredKeyring();
        // The handler only enqueues, so link threads never touch engine state.
        _link.Event += e => _events.Enqueue(e);

        // An invalid or "0.0.0" running version means the version is unknown, and the stored
        // InstalledUpdater is kept.
        if (SemVer.IsValid(_o.RunningUpdaterVersion) && _o.RunningUpdaterVersion != "0.0.0")
            _s.InstalledUpdater = _o.RunningUpdaterVersion;

        // Partial directories left by an interrupted extraction are discarded.
        foreach (var dir in new[] { _l.VersionsDir, _l.UpdaterRoot })
            if (Directory.Exists(dir))
                foreach (var pd in Directory.GetDirectories(dir, "*.partial"))
                    PackageInstaller.SafeDeleteDirectory(pd);

        // Runs after leftover .partial directories are removed, so those are never mistaken for
        // installed builds.
        ReconcileInstall();

        // The first check is scheduled only when none was ever scheduled. In degraded mode it
        // comes within 15 s; otherwise it falls uniformly between FirstCheckMin and FirstCheckMax.
        // For example, 1 and 5 minutes with a draw of 0.5 give 3 minutes.
        if (_s.NextCheckAtMs == 0)
            _s.NextCheckAtMs = Now + (_s.Mode == Mode.Degraded
                ? (long)(_rng.NextDouble() * 15000)
                : (long)(_o.FirstCheckMin.TotalMilliseconds + _rng.NextDouble()
                    * (_o.FirstCheckMax - _o.FirstCheckMin).TotalMilliseconds));

        // An apply interrupted mid-switch is resumed from the committed pointer.
        var p = _s.Pending;
        // Only the two phases around the pointer switch are resumed here. Download, Extract and
        // Ready simply continue in AdvancePendingAsync on later ticks.
        if (p is { Phase: Phase.Switching or Phase.Starting }) ResumeApply(p);
        // Every start begins with a deep integrity check on the first tick.
        _forceIntegrity = true;
        Save();
    }

    /// <summary>The stored keyring is only used while it still verifies and is not older than the built-in one.</summary>
    private void LoadStoredKeyring()
    {
        // The stored envelope is checked against the roots again on every start. A failure, or a
        // sequence below the built-in one, drops it from the state.
        _stored = null;
        if (_s.KeyringEnvelope is null) return;
        var v = Envelopes.VerifyKeyring(_s.KeyringEnvelope, _roots);
        if (v.Ok)
        {
            var kr = BootstrapKeyring.Sanitize(Envelopes.ParseKeyring(v.PayloadJson!));
            // A stored keyring with the same sequence as the built-in one is kept, but the Keyring
            // property still prefers the built-in one on a tie.
            if (kr.Sequence >= _bootstrap.Sequence) { _stored = kr; _s.KeyringSequence = kr.Sequence; return; }
        }
        _log.Warn("stored keyring no longer verifies; using the built-in keyring");
        _s.KeyringEnvelope = null;
        _s.KeyringSequence = 0;
    }

    /// <summary>
    /// The stored keyring wins only with a strictly higher sequence. For example, stored 5 against
    /// built-in 5 uses the built-in keyring; stored 6 uses the stored one.
    /// </summary>
    private KeyringPayload Keyring => _stored is { } s && s.Sequence > _bootstrap.Sequence ? s : _bootstrap;
    /// <summary>
    /// Key ids revoked by any accepted keyring. They build up in the state and are passed to every
    /// envelope verification.
    /// </summary>
    private IReadOnlyCollection<string> RevokedKeys => _s.RevokedKeyIds;

    /// <summary>
    /// Completeness here means the directory exists and has its marker. File hashes are not
    /// checked; MaintainIntegrityAsync does that.
    /// </summary>
    private bool DirOk(string v) => Directory.Exists(_l.VersionDir(v)) && _l.HasMarker(_l.VersionDir(v));

    /// <summary>
    /// Highest-versioned installed build that can still be started: its directory
    /// is complete (marker present) and it is not blacklisted or revoked.
    /// </summary>
    private string? ChooseRecoveryTarget(string? exclude)
    {
        // Candidates are version directories with a marker that are neither excluded, blacklisted
        // nor revoked. The caller passes the failing version as the exclusion, so it is never
        // chosen again.
        List<SemVer> cands = _l.VersionDirs(_l.VersionsDir)
            .Where(v => v.ToString() != exclude && _l.HasMarker(_l.VersionDir(v.ToString()))
                && !_s.IsBlacklisted(v.ToString()) && !VersionRevoked(v.ToString())).ToList();
        // Prefer one that has already proven healthy; without one, the newest build.
        SemVer? proven = cands.Where(Proven).OrderByDescending(v => v).Cast<SemVer?>().FirstOrDefault();
        // A build that satisfies Proven beats any newer one that does not. Without any such build,
        // the highest version is used, and null comes back when nothing qualifies.
        if (proven is { } pv) return pv.ToString();
        SemVer? newest = cands.OrderByDescending(v => v).Cast<SemVer?>().FirstOrDefault();
        return newest?.ToString();
    }

    /// <summary>
    /// A version that does not parse is never revoked. A valid one is revoked when it is listed or
    /// lies below MinGoodVersion; for example, with a minimum of 2.3.0, version 2.2.9 is revoked
    /// and 2.3.0 is not.
    /// </summary>
    private bool VersionRevoked(string v) =>
        SemVer.TryParse(v, out var s)
        && (_s.RevokedVersions.Contains(v)
            || (SemVer.TryParse(_s.MinGoodVersion, out var min) && s < min));

    // ------------------------------------------------------------------
    // Observations of the current agent
    // ------------------------------------------------------------------

    /// <summary>Drain link events and the process list into engine facts.</summary>
    private void Observe()
    {
        // Every queued event is handled in arrival order on each pass, so events from several link
        // threads are applied in one place.
        while (_events.TryDequeue(out var e))
        {
            switch (e.Kind)
            {
                case AgentEventKind.Hello:
                case AgentEventKind.Status:
                    // Any hello or status from the probation version starts its health deadline,
                    // if nothing started it yet. This holds even when the snapshot reports
                    // unhealthy, which the next lines ignore for health.
                    if (_s.Probation is { } pr && pr.Version == e.Snapshot.Version)
                        pr.FirstProcessMs ??= Now;
                    if (!e.Snapshot.Healthy) continue;
                    if (!SemVer.IsValid(e.Snapshot.Version)) continue;
                    MarkHealthy(e.Snapshot.Version);
                    break;
                case AgentEventKind.CheckNow:
                    // A second request within two minutes changes nothing. For example, requests
                    // at t and at t + 90 s: the second only leaves the current status, which the
                    // tick publishes anyway.
                    if (Now - _manualAtMs < (long)ManualCheckInterval.TotalMilliseconds)
                    {
                        _log.Info("manual update check: rate limited, answered with the current state");
                        continue;
                    }
                    _manualAtMs = Now;
                    _manualRun = true;
                    _manualCheck = "checking";
                    _manualCheckAtMs = Now;
                    // Pulls the scheduled check to now, so this same tick's check condition holds.
                    if (_s.NextCheckAtMs > Now) _s.NextCheckAtMs = Now;
                    _log.Info("manual update check requested");
                    break;
                case AgentEventKind.Bye:
                    // The pid is marked graceful, so its later disappearance is not a crash. The
                    // session is found only if the pid was already in _known from an earlier
                    // process list.
                    _graceful.Add(e.Snapshot.Pid);
                    var byeSession = _known.Values.FirstOrDefault(p => p.Pid == e.Snapshot.Pid)?.SessionId;
                    if (byeSession is int bs)
                    {
                        _graceBySession[bs] = Now;
                        // An authorised reason blocks restarts in that session until an agent of
                        // the installed version is seen there again; any other bye gives only the
                        // 90 s grace.
                        if (IsAuthorisedQuit(e.Snapshot.ByeReason)) _quitBySession.Add(bs);
                    }
                    break;
                case AgentEventKind.Disconnected:
                    break;      // connection loss alone never proves a crash
                case AgentEventKind.LaunchExit:
                    // Exits reported by the launcher. A pid this updater ended within the last 120
                    // s, a missing reason or "exit:0" counts as graceful; any other reason goes to
                    // OnLaunchExitReport.
                    var exitVersion = e.Snapshot.Version;
                    if (_s.Probation is { } pe && pe.Version == exitVersion)
                        pe.FirstProcessMs ??= Now;
                    // An exit this updater caused itself is not a crash.
                    if (!_killed.ContainsKey(e.Snapshot.Pid) && e.Snapshot.ByeReason is { } why and not "exit:0")
                        OnLaunchExitReport(exitVersion, e.Snapshot.Pid, why);
                    else
                        _graceful.Add(e.Snapshot.Pid);
                    // Always added, so the same pid vanishing from the process list later is not
                    // counted as a second crash.
                    _expectedExit.Add(e.Snapshot.Pid);
                    break;
            }
        }

        IReadOnlyList<AgentProcess> running;
        // If the list cannot be read, the rest of Observe is skipped for this pass. No exits are
        // detected and no strays are ended until a list succeeds.
        try { running = _procs.ListAgents(); }
        catch (Exception ex) when (ex is not SimulatedCrash)
        {
            _log.Warn("process list failed");
            return;
        }

        var current = running.Select(p => p.Pid).ToHashSet();
        // A pid not seen before is recorded and may start the probation health deadline.
        foreach (var p in running.Where(p => !_known.ContainsKey(p.Pid)))
        {
            _known[p.Pid] = p;
            OnProcessStarted(p);
        }
        // ToList copies the keys, because entries are removed from _known inside the loop.
        foreach (var pid in _known.Keys.Where(p => !current.Contains(p)).ToList())
        {
            var p = _known[pid];
            _known.Remove(pid);
            // The non-short-circuit | makes both sets drop the pid, even when the first already
            // held it.
            bool graceful = _graceful.Remove(pid) | _expectedExit.Remove(pid);
            int? exitCode = null;
            // The exit code is best effort; when it cannot be read it stays null, and a
            // non-graceful exit is then recorded as plain "exit".
            try { exitCode = _procs.ExitCodeOf(pid); } catch (Exception ex) when (ex is not SimulatedCrash) { }
            // Only exits of the installed version are remembered, one per session, each
            // overwriting the last. The record id combines pid and start time, so each process
            // exit is reported at most once. A graceful exit gets no tamper class and so is never
            // reported.
            if (p.Version == _s.InstalledAgent)
                _lost[p.SessionId] = new LostAgent($"exit-{p.Pid}-{p.StartedAt.ToUnixTimeMilliseconds()}", Now,
                    graceful ? null : AgentExitCodes.ClassFromCode(exitCode), exitCode);
            if (!graceful)
            {
                // Codes that AgentExitCodes classes as terminations from outside are logged but do
                // not add to the crash count.
                if (exitCode is { } kc && AgentExitCodes.IsTermination(kc))
                    _log.Warn($"agent {p.Version} was ended from outside (code 0x{kc:X}); not counted as a crash");
                else
                    RecordCrash(p.Version, exitCode is { } c ? $"exit:0x{c:X}" : "exit");
            }
        }
        // Uses this pass's process list, so strays are judged against the same snapshot as the
        // exits.
        KillStrays(running);
        if (_expectedExit.Count > 500) _expectedExit.Clear();
        if (_graceful.Count > 500) _graceful.Clear();

        // Liveness from snapshots even when the process list is momentarily wrong
        // (e.g. elevated agent vs non-elevated updater).
        foreach (var s in _link.Connected)
        {
            if (s.Healthy && SemVer.IsValid(s.Version)) MarkHealthy(s.Version);
            var session = running.FirstOrDefault(p => p.Pid == s.Pid)?.SessionId;
            // The supervise flag is mapped to a session only when the snapshot's pid is in this
            // pass's process list.
            if (session is int sess) _superviseBySession[sess] = s.Supervise;
        }
    }

    /// <summary>Only an explicitly authorised quit reason counts.</summary>
    internal static bool IsAuthorisedQuit(string? reason) =>
        reason == "parent_quit" || reason == "authorized_quit";

    // ------------------------------------------------------------------
    // Agent presence per session
    //
    // A signed-in session that should be running the agent of the installed version
    // and is not gets it started again, paced by the recent start history. Sessions
    // whose agent signed off are left alone for a grace period, or for good after an
    // authorised quit. Without the service secret nothing is started.
    // ------------------------------------------------------------------
    private void SuperviseSessions()
    {
        var current = _s.InstalledAgent;
        // Nothing is supervised until an agent version is installed.
        if (current is null) return;

        IReadOnlyList<AgentProcess> running;
        try { running = _procs.ListAgents(); }
        catch (Exception ex) when (ex is not SimulatedCrash) { return; }

        // Only agents of the installed version count as present. A session running another version
        // is handled as having none, and KillStrays ends that process.
        var sessionsWithAgent = running.Where(i => i.Version == current).Select(i => i.SessionId).ToHashSet();

        IReadOnlyList<InteractiveSession> signedIn;
        try { signedIn = _sessions.SignedInSessions(); }
        catch (Exception) { return; }

        // The secret is loaded on every pass. Without it nothing is started and nothing is
        // reported, because supervising also requires it.
        bool haveSecret = _secrets?.Load() is not null;

        foreach (var session in signedIn)
        {
            var id = session.SessionId;
            // Seeing the agent again resets all bookkeeping for the session, including an
            // authorised quit, so a later exit is judged from scratch.
            if (sessionsWithAgent.Contains(id))
            {
                _sawAgent[id] = Now;
                _lost.Remove(id);
                _nextStart.Remove(id);
                _startHistory.Remove(id);
                _quitBySession.Remove(id);
                continue;
            }
            // A session that is not yet ready is skipped, but its bookkeeping is kept for a later
            // pass.
            if (session.Readiness != SessionReadiness.Ready) continue;

            // Sessions after an authorised quit, or within 90 s of a bye, are left alone. For
            // example, a bye at t blocks restarts at t + 60 s and allows them after t + 90 s.
            // Dropping _lost means that exit is never reported.
            if (_quitBySession.Contains(id) || (_graceBySession.TryGetValue(id, out var graceAt) && Now - graceAt <= 90_000))
            {
                _lost.Remove(id);
                continue;
            }

            var sawBefore = _sawAgent.ContainsKey(id);
            // A session no agent ever reported a flag for defaults to supervised.
            var supervising = haveSecret && _superviseBySession.GetValueOrDefault(id, true);

            // A report needs an agent seen in this session before, supervision, and a non-graceful
            // exit with a tamper class. HashSet.Add returning false stops a second report for the
            // same exit on later passes.
            if (sawBefore && supervising && _lost.TryGetValue(id, out var lost)
                && lost.TamperClass is { } exitClass && _reportedExits.Add(lost.RecordId))
            {
                var recentStarts = _startHistory.TryGetValue(id, out var past) ? past.Count(t => t >= Now - 600_000) : 0;
                // Clamped at zero, so a clock that moved back gives 0 rather than a negative
                // duration.
                var goneSeconds = (int)Math.Max(0, (Now - lost.AtMs) / 1000);
                _reporter.Report(new ServiceExitEvent(lost.RecordId, exitClass, lost.AtMs, null, goneSeconds, recentStarts));
                _log.Warn($"service: agent {current} is gone from session {id} ({exitClass}); reported {lost.RecordId}");
            }

            // Each due attempt is counted in the history whether or not the start succeeded or
            // threw.
            if (haveSecret && Now >= _nextStart.GetValueOrDefault(id, 0))
            {
                bool started = false;
                try { started = _procs.StartAgentInSession(id, _l.LauncherExe); }
                catch (Exception ex) when (ex is not SimulatedCrash) { }
                if (!_startHistory.TryGetValue(id, out var runs)) runs = _startHistory[id] = [];
                runs.Add(Now);
                runs.RemoveAll(t => t < Now - 600_000);
                var count = runs.Count;
                // The count covers attempts in the last 10 minutes, including this one. One to
                // four attempts wait 3 s, five or six wait 30 s, and seven or more wait 2 minutes
                // before the next.
                long delay = count >= 7 ? 120_000 : count >= 5 ? 30_000 : 3_000;
                _nextStart[id] = Now + delay;
                if (started)
                    _log.Info($"service: relaunched the agent into session {id} (attempt {count})");
            }
        }

        var signedInIds = signedIn.Select(s => s.SessionId).ToHashSet();

        // Bookkeeping is dropped for sessions that were seen with an agent but are no longer
        // signed in. Sessions never seen with an agent keep their entries.
        foreach (var stale in _sawAgent.Keys.Where(k => !signedInIds.Contains(k)).ToList())
        {
            _sawAgent.Remove(stale);
            _lost.Remove(stale);
            _nextStart.Remove(stale);
            _startHistory.Remove(stale);
            _superviseBySession.Remove(stale);
            _quitBySession.Remove(stale);
        }
    }

    /// <summary>The last exit of an agent of the installed version in one session.</summary>
    private sealed record LostAgent(string RecordId, long AtMs, string? TamperClass, int? ExitCode);

    /// <summary>Remember that this process's exit was caused by the updater itself.</summary>
    private void MarkKilled(int pid)
    {
        // Old entries are removed only when this runs, so a pid can stay in _killed longer than
        // 120 s until the next call.
        _killed[pid] = Now;
        _expectedExit.Add(pid);
        foreach (var old in _killed.Where(x => Now - x.Value > 120_000).Select(x => x.Key).ToList()) _killed.Remove(old);
    }

    /// <summary>
    /// Agent processes of any other version than the installed one are ended and the
    /// agent is started again, except during a switch or shortly after one.
    /// </summary>
    private void KillStrays(IReadOnlyList<AgentProcess> running)
    {
        var cur = _s.InstalledAgent;
        // Nothing is ended while no version is installed, during a switch, or within 10 s after
        // one.
        if (cur is null || _s.Pending is { Phase: Phase.Switching } || Now - _lastSwitchMs < 10_000) return;
        var strays = running.Where(p => p.Version != cur).ToList();
        if (strays.Count == 0) return;
        foreach (var p in strays)
        {
            // Each stray is marked before being ended, so its exit is counted neither as a crash
            // nor as a launcher crash report.
            MarkKilled(p.Pid);
            _procs.Kill(p.Pid);
            _log.Warn($"stopped a stray process of {p.Version} (current is {cur})");
        }
        // One start call covers all sessions. If it throws, that counts as a crash of the
        // installed version and can feed a crash loop.
        try { _procs.StartAgents(_l.LauncherExe); }
        catch (Exception ex) when (ex is not SimulatedCrash) { RecordCrash(cur, "start_failed"); }
    }

    /// <summary>The first process of the version on probation starts its health deadline.</summary>
    private void OnProcessStarted(AgentProcess p)
    {
        // Only the first process of the probation version sets the start of the deadline; a hello
        // or launcher report may already have set it.
        var pr = _s.Probation;
        if (pr is not null && pr.Version == p.Version
            && pr.FirstProcessMs is null)
        {
            pr.FirstProcessMs = Now;
            _log.Info("first agent process of " + p.Version + " seen (health deadline starts)");
        }
    }

    /// <summary>
    /// An exit reported by the launcher. A termination from outside is not a crash; a
    /// report about another version than the installed one is ignored; for a version
    /// that has been healthy, reports alone cannot make up a crash loop.
    /// </summary>
    private void OnLaunchExitReport(string version, int pid, string why)
    {
        long window;
        // A reason "exit:<code>" whose code parses and is classed as an outside termination marks
        // the pid graceful and stops here.
        if (why.StartsWith("exit:", StringComparison.Ordinal)
            && int.TryParse(why.AsSpan(5), out var code) && AgentExitCodes.IsTermination(code))
        {
            _graceful.Add(pid);
            _log.Info("launcher: agent " + version + " was ended from outside on launch; not counted as a crash");
            return;
        }
        // A report about another version is ignored only while a version is installed; with none
        // installed, every report counts.
        if (_s.InstalledAgent is { } cur && cur != version)
        {
            _log.Warn("launcher report about a version that is not installed; ignored");
            return;
        }
        // For a version that was ever healthy, at most CrashLoopCount − 1 reports count per
        // window. For example, with a count of 3, two reports are recorded and later ones are
        // dropped, so only real process exits can complete a loop.
        if (_s.Rec(version).HealthyAtMs is not null)
        {
            window = (long)_o.CrashLoopWindow.TotalMilliseconds;
            // The list keeps only this version's reports inside the window; reports of other
            // versions are removed as well.
            _reportedCrashes.RemoveAll(t => t.Version != version || t.AtMs < Now - window);
            if (_reportedCrashes.Count >= Math.Max(0, _o.CrashLoopCount - 1))
            {
                _log.Warn("launcher report for " + version + " not counted: reports alone cannot make a healthy version crash loop");
                return;
            }
            _reportedCrashes.Add((version, Now));
        }
        RecordCrash(version, "launch_" + why);
    }

    private void RecordCrash(string version, string why)
    {
        // Invalid version strings are ignored. The crash history keeps one hour, which must cover
        // CrashLoopWindow for the loop count to be right.
        if (!SemVer.IsValid(version)) return;
        var r = _s.Rec(version);
        r.CrashesMs.Add(Now);
        r.CrashesMs.RemoveAll(t => t < Now - 3_600_000);
        _log.Warn($"agent {version} stopped unexpectedly ({why}); {r.CrashesMs.Count(t => t >= Now - (long)_o.CrashLoopWindow.TotalMilliseconds)} in the last {(int)_o.CrashLoopWindow.TotalMinutes} min");
    }

    /// <summary>
    /// HealthyAtMs is set only the first time, while LastHealthyMs moves with every report.
    /// </summary>
    private void MarkHealthy(string version)
    {
        var r = _s.Rec(version);
        r.HealthyAtMs ??= Now;
        r.LastHealthyMs = Now;
        // LastKnownGood only rises, and only to versions that are not blacklisted. For example,
        // with 2.1.0 recorded, a healthy 2.0.5 leaves it unchanged, while 2.2.0 replaces it.
        if (!r.Blacklisted && SemVer.TryParse(version, out var v)
            && (!SemVer.TryParse(_s.LastKnownGood, out var best) || v > best))
            _s.LastKnownGood = version;
        if (_s.Probation is { } probation && probation.Version == version)
            probation.HealthyMs ??= Now;
    }

    // ------------------------------------------------------------------
    // Health, rollback, degraded
    // ------------------------------------------------------------------

    private async Task EvaluateHealthAsync(CancellationToken ct)
    {
        // Nothing is evaluated while no version is installed.
        var cur = _s.InstalledAgent;
        if (cur is null) return;

        var rec = _s.Rec(cur);
        long window = (long)_o.CrashLoopWindow.TotalMilliseconds;
        // A loop means at least CrashLoopCount crashes inside the window, for example three
        // crashes within ten minutes.
        var loop = rec.CrashesMs.Count(t => t >= Now - window) >= _o.CrashLoopCount;

        var pr = _s.Probation;
        // On probation, a crash loop or a missed health deadline rolls back. The deadline runs
        // from the first process, not from the switch.
        if (pr is not null && pr.Version == cur)
        {
            if (loop)
            { await RollbackAsync(cur, "crash_loop", ct); return; }
            if (pr.HealthyMs is null && pr.FirstProcessMs is { } started
                && Now - started > (long)_o.HealthDeadline.TotalMilliseconds)
            { await RollbackAsync(cur, "health_timeout", ct); return; }

            // Graduate once the version has been healthy for ProvenAfter without a crash since.
            if (pr.HealthyMs is { } healthy && Now - healthy >= (long)_o.ProvenAfter.TotalMilliseconds
                && !rec.CrashesMs.Any(t => t >= healthy))
                Prove(cur);
            // A version on probation never goes through the degraded logic below.
            return;
        }
        else if (pr is not null) _s.Probation = null;   // it was replaced mid-probation

        // The loop is handled in place: DegradedAbove keeps its value, and the deep integrity
        // check runs on this same tick.
        if (loop)
        {
            if (_s.Mode != Mode.Degraded)
                _log.Warn(cur + " is crash looping and is not on probation: degraded mode, deep integrity check");
            EnterDegraded("crash_loop", _s.DegradedAbove);
            _forceIntegrity = true;
            return;
        }

        // Without a crash loop, the engine may leave degraded mode.
        TryExitDegraded(cur, rec);
    }

    /// <summary>
    /// The pointer is rewritten as proven, with itself as last known good, only if it still names
    /// this version.
    /// </summary>
    private void Prove(string cur)
    {
        var r = _s.Rec(cur);
        r.ProvenAtMs = Now;
        _s.Probation = null;
        _s.LastKnownGood = cur;
        var ptr = VersionPointer.Read(_l.CurrentPointer);
        if (ptr is not null && ptr.Version == cur)
            new VersionPointer(cur, ptr.Previous, ptr.SwitchedAtMs, cur, true).Write(_l.CurrentPointer, _faults);
        // A stored error that names a version is cleared only when that version is not
        // blacklisted.
        if (_s.LastError is { Version: { } errorVersion } && !_s.IsBlacklisted(errorVersion)) _s.LastError = null;
        _log.Info($"agent {cur} is proven healthy");
        // Pruning runs after LastKnownGood moves to this version, so the keep set reflects the new
        // state.
        PruneOldVersions();
        TryExitDegraded(cur, r);
    }

    /// <summary>
    /// Leaving degraded mode needs a healthy report, no crash in the window, no pending repair, and
    /// no forced agent update in progress.
    /// </summary>
    private void TryExitDegraded(string cur, VersionRecord rec)
    {
        if (_s.Mode != Mode.Degraded) return;
        var crashedRecently = rec.CrashesMs.Any(t => t >= Now - (long)_o.CrashLoopWindow.TotalMilliseconds);
        // Never leave it in the middle of a repair or a forced update.
        var p = _s.Pending;
        if (rec.HealthyAtMs is null || crashedRecently || _s.PendingRepairReason is not null
            || p is { NeedAgent: true, Origin: "forced" }) return;
        // After a rollback the device stays degraded until a version strictly above the bad one is
        // installed. For example, with DegradedAbove 2.4.0, running 2.4.0 stays degraded and 2.4.1
        // leaves. Otherwise a healthy report after entering degraded mode is enough.
        if (_s.DegradedAbove is { } above)
        {
            if (!SemVer.TryParse(cur, out var curV) || !SemVer.TryParse(above, out var aboveV)
                || !(curV > aboveV)) return;
        }
        else if (!(rec.LastHealthyMs > _s.DegradedSinceMs)) return;
        _log.Info($"leaving degraded mode ({_s.DegradedReason}); {cur} is healthy");
        _s.Mode = Mode.Normal;
        _s.DegradedReason = null;
        _s.DegradedAbove = null;
        _s.ConsecutiveFailedPolls = 0;
        _s.PendingRepairReason = null;
        // The next check comes within half to all of the normal interval, but never later than
        // already planned.
        _s.NextCheckAtMs = Math.Min(_s.NextCheckAtMs,
            Now + (long)(_o.NormalInterval.TotalMilliseconds * (0.5 + _rng.NextDouble() * 0.5)));
    }

    /// <summary>
    /// Only the first entry sets the start time, resets the poll count and pulls the next check
    /// within 15 s. Later calls just update the reason and, when given, DegradedAbove.
    /// </summary>
    private void EnterDegraded(string reason, string? above)
    {
        if (_s.Mode != Mode.Degraded)
        {
            _log.Warn("entering DEGRADED mode: " + reason);
            _s.Mode = Mode.Degraded;
            _s.DegradedSinceMs = Now;
            _s.ConsecutiveFailedPolls = 0;
            _s.NextCheckAtMs = Now + (long)(_rng.NextDouble() * 15000);
        }
        _s.DegradedReason = reason;
        if (above is not null) _s.DegradedAbove = above;
    }

    /// <summary>
    /// An already blacklisted version keeps its first reason and time.
    /// </summary>
    private void Blacklist(string version, string reason)
    {
        var r = _s.Rec(version);
        if (r.Blacklisted) return;
        r.BlacklistReason = reason;
        r.BlacklistedAtMs = Now;
        _log.Warn("version " + version + " blacklisted on this device: " + reason);
    }

    /// <summary>
    /// Roll back from a bad <paramref name="bad"/>: to the last known good or the
    /// previous version, otherwise to any intact installed build, otherwise to a
    /// build restored from the local package cache.
    /// </summary>
    private async Task RollbackAsync(string bad, string reason, CancellationToken ct)
    {
        Blacklist(bad, reason);
        // The last known good version is tried first, then the pointer's previous version. Each
        // must be complete, not the bad one, and neither blacklisted nor revoked.
        var candidates = new[] { _s.LastKnownGood, VersionPointer.Read(_l.CurrentPointer)?.Previous }.Where(v => v is not null).Cast<string>();
        string? target = candidates.FirstOrDefault(v =>
            v != bad && DirOk(v) && !_s.IsBlacklisted(v) && !VersionRevoked(v));
        target ??= ChooseRecoveryTarget(bad);
        // The cache is tried last, because it re-extracts a package.
        target ??= await RestoreFromCacheAsync(bad, ct);

        // Error and degraded mode are saved before the switch starts, so a crash during the switch
        // still comes back degraded with the bad version blacklisted.
        SetError(reason, bad);
        EnterDegraded(reason, bad);
        _s.DegradedAbove = bad;
        Save();

        // Without a target, the bad version stays installed, and probation is cleared so it is not
        // rolled back again on every tick.
        if (target is null)
        {
            _log.Error("no rollback target for " + bad);
            _s.Probation = null;
            EnterDegraded(reason, bad);
            return;
        }
        _log.Warn($"rolling back {bad} -> {target} ({reason})");
        await SwitchToAsync(target, bad, ct);
        // Probation is started only for a target that has never reported healthy.
        _s.Probation = _s.Rec(target).HealthyAtMs is null ? new ProbationInfo { Version = target, StartedAtMs = Now } : null;

        // A pending update to the bad version is dropped.
        var p = _s.Pending;
        // A pending update to the bad version is dropped; an updater-only pending update is kept.
        if (p is { NeedAgent: true } && p.TargetVersion == bad) _s.Pending = null;
        EnterDegraded(reason, bad);
        _s.DegradedAbove = bad;
    }

    // ------------------------------------------------------------------
    // Network checks
    // ------------------------------------------------------------------

    private double Jitter(double j) => 1 + (_rng.NextDouble() * 2 - 1) * j;

    /// <summary>
    /// Degraded polls grow as base × factor^polls, with the exponent capped at 20, and the count
    /// rises on every degraded call, successful or not. For example, 30 s × 2³ gives 240 s before
    /// the cap and jitter.
    /// </summary>
    private TimeSpan NextDelay(bool networkFailure, TimeSpan? retryAfter)
    {
        TimeSpan delay;
        if (_s.Mode == Mode.Degraded)
        {
            var raw = _o.DegradedBase.TotalSeconds * Math.Pow(_o.DegradedFactor, Math.Min(_s.ConsecutiveFailedPolls, 20));
            delay = TimeSpan.FromSeconds(Math.Min(_o.DegradedCap.TotalSeconds, raw) * Jitter(_o.DegradedJitter));
            _s.ConsecutiveFailedPolls++;
        }
        else if (networkFailure)
        {
            // Network failures double from the base: 60 s with a third failure gives 60 × 2² = 240
            // s, capped, then ±20 %.
            var raw = _o.NetworkBackoffBase.TotalSeconds * Math.Pow(2, Math.Min(_s.ConsecutiveNetworkFailures - 1, 10));
            delay = TimeSpan.FromSeconds(Math.Min(_o.NetworkBackoffCap.TotalSeconds, raw) * Jitter(0.2));
        }
        else delay = TimeSpan.FromSeconds(_o.NormalInterval.TotalSeconds * Jitter(_o.NormalJitter));

        // Retry-After can only lengthen the delay, never shorten it.
        if (retryAfter is { } ra && ra > delay) delay = ra;
        LastScheduledDelay = delay;
        return delay;
    }

    /// <summary>
    /// The state by its fixed names: 'repairing', 'downloading', 'staged', 'applying',
    /// 'probation', 'rolled_back', 'degraded' and 'idle'.
    /// </summary>
    public string StateName
    {
        get
        {
            // The precedence is: transient repair, then the pending phase (Switching and Starting
            // both read "applying"), then probation, then degraded ("rolled_back" when
            // DegradedAbove is set), then idle.
            if (_transientState is not null) return _transientState;
            if (_s.Pending is { } p)
                return p.Phase switch
                {
                    Phase.Download => "downloading",
                    Phase.Extract or Phase.Ready => "staged",
                    _ => "applying",
                };
            if (_s.Probation is not null) return "probation";
            if (_s.Mode == Mode.Degraded) return _s.DegradedAbove is null ? "degraded" : "rolled_back";
            return "idle";
        }
    }

    /// <summary>Publish the externally visible state to the agent.</summary>
    private void PublishStatus()
    {
        // The manual result is shown only within ten minutes of the last manual activity;
        // otherwise both the result and its time are sent as null.
        var result = _manualCheck is not null && Now - _manualCheckAtMs <= (long)ManualResultShown.TotalMilliseconds ? _manualCheck : null;
        // Publishing errors are swallowed, so a broken link never fails a tick.
        try
        {
            _link.PublishStatus(new UpdateStatusInfo(
                _s.InstalledUpdater, StateName, _s.LastError?.Code,
                _s.LastUpdateAtMs, _s.InstalledAgent, result,
                result is null ? null : _manualCheckAtMs));
        }
        catch (Exception ex) when (ex is not SimulatedCrash) { }
    }

    /// <summary>Result of the last explicit check requested by the user.</summary>
    public string? ManualCheckResult => _manualCheck;

    /// <summary>
    /// Settle an explicit check into a result and, when one was found, mark it to be
    /// applied now. A check that found nothing answers 'up to date'; one that failed says why.
    /// </summary>
    private void FinishManualCheck()
    {
        _manualRun = false;
        _manualCheckAtMs = Now;
        var pending = _s.Pending;
        // A pending update found by the check is marked Manual. That lifts download throttling in
        // Budget and lets GateAllows apply it after UrgentGrace.
        if (pending is not null)
        {
            if (!pending.Manual) { pending.Manual = true; _log.Info("manual update check: release " + (pending.TargetVersion ?? pending.UpdaterTarget) + " will be applied now"); }
            _manualCheck = "update";
            return;
        }
        var result = _s.LastResult ?? "";
        // The check counts as failed on a network, HTTP, bad-response or no-keyring result, or
        // when no check ran after the request. Any other result, including policy codes, "pending"
        // and "not_modified", reads as up to date.
        bool failed = result == "network_error" || result.StartsWith("http_", StringComparison.Ordinal)
            || result is "bad_response" or "no_keyring"
            || _s.LastCheckAtMs < _manualAtMs;
        // The reason is cut to 32 characters, and an empty result reads "not_checked".
        _manualCheck = failed
            ? "failed:" + (result.Length == 0 ? "not_checked" : result.Length > 32 ? result.Substring(0, 32) : result)
            : "up_to_date";
        _log.Info("manual update check: " + _manualCheck);
    }

    // ------------------------------------------------------------------
    // Release acceptance
    // ------------------------------------------------------------------

    private static string Hex(byte[] b) => Convert.ToHexString(b).ToLowerInvariant();

    /// <summary>
    /// Hashes the UTF-8 bytes and returns lowercase hex; the advisory fingerprint uses its first 12
    /// characters.
    /// </summary>
    internal static string Sha256Hex(string s) =>
        Hex(SHA256.HashData(Encoding.UTF8.GetBytes(s)));

    /// <summary>Short, stable fingerprint of the set of known advisory ids.</summary>
    private static string AdvisoryFingerprint(IEnumerable<string> ids) =>
        Sha256Hex(string.Join(",", ids.OrderBy(x => x, StringComparer.Ordinal))).Substring(0, 12);

    private async Task CheckAsync(CancellationToken ct)
    {
        // The request carries the installed versions, keyring sequence and advisory fingerprint.
        // The ETag is left out while a repair is pending, so the server cannot answer 304 and the
        // release needed for the repair comes again.
        var req = new CheckRequest(
            _s.InstalledAgent, _s.InstalledUpdater, _o.Arch, Keyring.Sequence,
            _s.AdvisoryIds.Count == 0 ? null : AdvisoryFingerprint(_s.AdvisoryIds),
            _s.InstallId, StateName, _s.LastError?.Code, _s.LastError?.Version,
            _s.HighestSequence != 0 ? _s.HighestSequence : null, _s.Channel,
            _s.PendingRepairReason is null ? _s.ETag : null);   // a version awaiting repair needs the release again
        CheckResponse resp;
        // Any exception except cancellation becomes a synthetic response with status 0.
        try { resp = await _tx.CheckAsync(req, _secrets?.Load(), ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) when (ex is not SimulatedCrash)
        {
            resp = new CheckResponse(0, null, null, null, null, "network_error", false);
            _log.Warn("update check failed (" + ex.GetType().Name + ")");
        }
        _s.LastCheckAtMs = Now;

        // Status 0, 5xx, 408 and 429 count as network failures and back off exponentially, using
        // Retry-After when it is longer.
        if (resp.Status == 0 || resp.Status >= 500 || resp.Status is 408 or 429)
        {
            _s.ConsecutiveNetworkFailures++;
            _s.LastResult = resp.Status == 0 ? "network_error" : "http_" + resp.Status;
            _s.NextCheckAtMs = Now + (long)NextDelay(true, resp.RetryAfter).TotalMilliseconds;
            return;
        }
        // Any other answer resets the network failure count.
        _s.ConsecutiveNetworkFailures = 0;
        if (resp.Status is 204 or 304)
        {
            _s.LastResult = "up_to_date";
            if (resp.Status == 304) _s.LastResult = "not_modified";
            _s.NextCheckAtMs = Now + (long)NextDelay(false, null).TotalMilliseconds;
            return;
        }
        // A non-200 status that is not handled above, or an empty 200 body, is recorded but not
        // counted as a network failure.
        if (resp.Status != 200 || string.IsNullOrEmpty(resp.Body))
        {
            _s.LastResult = "http_" + resp.Status;
            _s.NextCheckAtMs = Now + (long)NextDelay(true, resp.RetryAfter).TotalMilliseconds;
            return;
        }
        var headerMs = resp.ServerDate?.ToUnixTimeMilliseconds();

        await ProcessResponseAsync(resp.Body!, headerMs, resp.ETag, ct).ConfigureAwait(false);

        // The next check is scheduled after processing, so a release accepted in degraded mode
        // counts from a poll count that was just reset.
        _s.NextCheckAtMs = Now + (long)NextDelay(false, resp.RetryAfter).TotalMilliseconds;
    }

    private async Task ProcessResponseAsync(string body, long? headerServerMs, string? etag, CancellationToken ct)
    {
        JsonDocument doc;
        // Malformed JSON sets both the result and LastError; valid JSON that is not an object sets
        // only the result.
        try { doc = JsonDocument.Parse(body); }
        catch (JsonException) { _s.LastResult = "bad_response"; SetError("bad_response"); return; }
        using (doc)
        {
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) { _s.LastResult = "bad_response"; return; }

            // The later of the header time and the body's serverTime is used for the expiry checks
            // of this response.
            long? serverMs = headerServerMs;
            if (root.TryGetProperty("serverTime", out var st)
                && st.ValueKind == JsonValueKind.Number && st.TryGetInt64(out var bst))
                serverMs = Math.Max(serverMs ?? 0, bst);

            // Only the three known channel names are accepted; anything else keeps the current
            // channel.
            if (root.TryGetProperty("channel", out var chEl) && chEl.ValueKind == JsonValueKind.String
                && chEl.GetString() is "stable" or "beta" or "canary")
                _s.Channel = chEl.GetString()!;

            // The keyring is handled before advisories and the release, so they are verified
            // against keys accepted in the same response.
            if (root.TryGetProperty("keyring", out var ke) && ke.ValueKind == JsonValueKind.Object)
                AcceptKeyring(ke.GetRawText(), serverMs);

            if (root.TryGetProperty("advisories", out var adv) && adv.ValueKind == JsonValueKind.Array)
                foreach (var a in adv.EnumerateArray().Take(20))
                    if (a.ValueKind == JsonValueKind.Object) AcceptAdvisory(a.GetRawText(), serverMs);

            if (root.TryGetProperty("release", out var rel) && rel.ValueKind == JsonValueKind.Object)
            {
                await ConsiderReleaseAsync(rel.GetRawText(), serverMs, ct).ConfigureAwait(false);
                // The ETag is stored whether or not the release was accepted, so an unchanged
                // response can come back as 304.
                _s.ETag = etag;
                return;
            }
            _s.LastResult = "up_to_date";
            _s.ETag = etag;
        }
    }

    /// <summary>
    /// The time used for every signature and expiry check. EffectiveClock combines the wall clock
    /// with the signed time floor and the server time.
    /// </summary>
    private long EffectiveNow(long? serverMs = null) =>
        EffectiveClock.NowMs(_clock.UtcNow, _s.SignedTimeFloorMs, serverMs);

    private void AcceptKeyring(string envelopeJson, long? serverMs)
    {
        var v = Envelopes.VerifyKeyring(envelopeJson, _roots);
        if (!v.Ok) { _log.Warn("keyring rejected: " + v.Code); SetError("keyring_" + v.Code); return; }
        var kr = BootstrapKeyring.Sanitize(Envelopes.ParseKeyring(v.PayloadJson!));
        // Only an older sequence is refused. An equal one still merges its revocations and raises
        // the time floor.
        if (kr.Sequence < Keyring.Sequence) { _log.Warn("keyring replay ignored"); return; }
        if (kr.Expires is { } exp && exp < EffectiveNow(serverMs))
        { _log.Warn("keyring expired"); SetError("keyring_expired"); return; }
        // Revoked key ids only build up; nothing shown here removes one.
        foreach (var id in kr.Revoked)
            if (!_s.RevokedKeyIds.Contains(id)) _s.RevokedKeyIds.Add(id);
        // The issue time of an accepted keyring becomes part of the signed time floor used by
        // EffectiveNow.
        _s.SignedTimeFloorMs = Math.Max(_s.SignedTimeFloorMs, kr.IssuedAt);
        // The envelope is stored only when it raises the sequence or none is stored yet.
        if (kr.Sequence > _s.KeyringSequence || _s.KeyringEnvelope is null)
        {
            _s.KeyringEnvelope = envelopeJson;
            _s.KeyringSequence = kr.Sequence;
            _stored = kr;
        }
        _log.Info($"keyring sequence {kr.Sequence} accepted; {kr.Keys.Count} key(s), {kr.Revoked.Count} revoked");
    }

    private void AcceptAdvisory(string envelopeJson, long? serverMs)
    {
        // Advisories are verified like releases, against the current keyring and revoked keys at
        // the effective time.
        var v = Envelopes.VerifyRelease(envelopeJson, Keyring, RevokedKeys, EffectiveNow(serverMs));
        if (!v.Ok) { _log.Warn("advisory rejected: " + v.Code); SetError("advisory_" + v.Code); return; }
        Advisory adv;
        try { adv = ManifestReader.ParseAdvisory(v.PayloadJson!); }
        catch (ManifestException ex) { SetError("advisory_invalid"); _log.Warn(ex.Message); return; }
        if (!_s.AdvisoryIds.Contains(adv.AdvisoryId)) _s.AdvisoryIds.Add(adv.AdvisoryId);
        ApplyRevocations(adv.RevokedVersions, adv.MinGoodVersion);
        _s.SignedTimeFloorMs = Math.Max(_s.SignedTimeFloorMs, adv.GeneratedAt);
        _log.Info("advisory " + adv.AdvisoryId + " applied");
    }

    private void ApplyRevocations(IEnumerable<SemVer> revoked, SemVer? minGood)
    {
        foreach (var v in revoked)
            if (!_s.RevokedVersions.Contains(v.ToString())) _s.RevokedVersions.Add(v.ToString());
        // MinGoodVersion only rises. For example, with 2.3.0 set, an advisory naming 2.1.0 leaves
        // it unchanged.
        if (minGood is { } mg && (!SemVer.TryParse(_s.MinGoodVersion, out var cur) || mg > cur))
            _s.MinGoodVersion = mg.ToString();
    }

    private Manifest? VerifyAndParse(string envelopeJson, long? serverMs, out string code)
    {
        code = "ok";
        var now = EffectiveNow(serverMs);
        var v = Envelopes.VerifyRelease(envelopeJson, Keyring, RevokedKeys, now);
        if (!v.Ok) { code = v.Code; return null; }
        // An advisory sent in the release slot is applied and reported with code "advisory"
        // instead of a manifest.
        if (ManifestReader.KindOf(v.PayloadJson!) == "advisory")
        { AcceptAdvisory(envelopeJson, serverMs); code = "advisory"; return null; }
        try { return ManifestReader.Parse(v.PayloadJson!); }
        catch (ManifestException ex) { code = ex.Code; _log.Warn(ex.Message); return null; }
    }

    private async Task ConsiderReleaseAsync(string envelopeJson, long? serverMs, CancellationToken ct)
    {
        // Without keys or with an expired keyring, nothing can be verified, and the release is
        // refused before any signature check.
        if (Keyring.Keys.Count == 0) { _s.LastResult = "no_keyring"; SetError("no_keyring"); return; }
        if (Keyring.Expires is { } exp && exp < EffectiveNow(serverMs))
        { _s.LastResult = "keyring_expired"; SetError("keyring_expired"); return; }

        var m = VerifyAndParse(envelopeJson, serverMs, out var code);
        // The "advisory" outcome is not an error, so it does not overwrite LastError.
        if (m is null) { _s.LastResult = code; if (code != "advisory") SetError(code); return; }

        // The time floor and revocations apply even if the policy later rejects the release. A
        // rollback manifest also revokes the versions it supersedes.
        _s.SignedTimeFloorMs = Math.Max(_s.SignedTimeFloorMs, m.GeneratedAt);
        ApplyRevocations(m.RevokedVersions
            .Concat(m.Kind == ManifestKind.Rollback ? m.Supersedes : Array.Empty<SemVer>()),
            m.MinGoodVersion);

        var existing = _s.Pending;
        // The same release already pending is left untouched, including its phase and attempts.
        if (existing is not null && existing.ReleaseId == m.ReleaseId)
        { _s.LastResult = "pending"; return; }

        // If the supervisor lists the release's updater version as bad, the release is judged
        // without its updater part.
        var badUpdaters = Supervisor.ReadBadUpdaterVersions(_l);
        var m2 = m.Updater is { } uu && badUpdaters.Contains(uu.Version.ToString())
            ? m with { Updater = null } : m;

        var ctx = new PolicyContext(
            _s.Channel, _o.Arch,
            SemVer.TryParse(_s.InstalledAgent, out var curA) ? curA : null,
            SemVer.TryParse(_s.InstalledUpdater, out var curU) ? curU : SemVer.Zero,
            EffectiveNow(serverMs),
            _s.HighestSequence,
            _s.RevokedVersions.Select(SemVer.Parse).ToList(),
            SemVer.TryParse(_s.MinGoodVersion, out var min) ? min : null,
            v => _s.IsBlacklisted(v.ToString()),
            _s.InstallId, _plat.OsBuild, 600_000);

        // The policy decision code becomes the check result, whether or not the release is
        // applied.
        var d = ManifestPolicy.Evaluate(m2, ctx);
        _s.LastResult = d.Code;
        if (!d.Apply)
        { _log.Info($"release {m.Version} ({m.ReleaseId}) not applied: {d.Code}"); return; }

        // A staged release that has not started an apply yet may be superseded;
        // one already switching waits for its own apply.
        if (existing is { Phase: >= Phase.Switching })
        { _log.Info("an apply is in progress; the new release waits"); return; }

        // A new pending update replaces any staged one that has not reached Switching.
        _log.Info($"release {m.Version} ({m.ReleaseId}, sequence {m.Sequence}) accepted: {d.Code}");
        _s.HighestSequence = Math.Max(_s.HighestSequence, m.Sequence);
        // TargetVersion is set only when the agent must change, and UpdaterTarget only when the
        // updater must. Origin is "forced" in degraded mode or when nothing is installed, which
        // bypasses the idle gate and download throttling.
        _s.Pending = new PendingUpdate
        {
            Phase = Phase.Download,
            ReleaseId = m.ReleaseId,
            Envelope = envelopeJson,
            Kind = m.Kind == ManifestKind.Rollback ? "rollback" : "release",
            NeedAgent = d.NeedAgent,
            NeedUpdater = d.NeedUpdater,
            TargetVersion = d.NeedAgent ? m.Version.ToString() : null,
            UpdaterTarget = d.NeedUpdater ? m2.Updater!.Version.ToString() : null,
            FromVersion = _s.InstalledAgent,
            Sequence = m.Sequence,
            Urgent = m.Urgent,
            CreatedAtMs = Now,
            ExpiresMs = m.Expires,
            Origin = _s.Mode == Mode.Degraded || _s.InstalledAgent is null ? "forced" : "offered",
        };
        _s.ConsecutiveFailedPolls = 0;   // a first usable release ends degraded polling
        await Task.CompletedTask;
    }

    private async Task EnforceRevocationsAsync(CancellationToken ct)
    {
        // A pending release whose target is revoked is dropped.
        var p = _s.Pending;
        // A staged agent update to a revoked version is dropped, and the next check is made due
        // now.
        if (p is { TargetVersion: { } tv } && VersionRevoked(tv) && p.NeedAgent)
            DropPending("revoked_target", recheckNow: true);

        var cur = _s.InstalledAgent;
        // The rest runs only when the installed version itself is revoked.
        if (cur is null || !VersionRevoked(cur)) return;
        _log.Warn("installed version " + cur + " was revoked by the owner");
        Blacklist(cur, "revoked");
        // Unlike a rollback, the last known good and previous versions are not tried first;
        // recovery goes straight to the highest eligible installed build, then to the cache.
        var target = ChooseRecoveryTarget(cur);
        target ??= await RestoreFromCacheAsync(cur, ct);
        SetError("version_revoked", cur);
        EnterDegraded(target is null ? "revoked_no_target" : "revoked", cur);
        _s.DegradedAbove = cur;
        // Saved before switching, so an interruption still comes back blacklisted and degraded.
        Save();
        // Without a target, the revoked version keeps running, and a check is made due now to
        // fetch a usable release.
        if (target is null)
        {
            EnterDegraded("revoked_no_target", cur);
            _s.DegradedAbove = cur;
            _s.NextCheckAtMs = Math.Min(_s.NextCheckAtMs, Now);
            return;
        }
        await SwitchToAsync(target, cur, ct).ConfigureAwait(false);
        // Probation is started only for a target that has never been healthy.
        _s.Probation = _s.Rec(target).HealthyAtMs is null
            ? new ProbationInfo { Version = target, StartedAtMs = Now } : null;
        EnterDegraded("revoked", cur);
        _s.DegradedAbove = cur;
        // An immediate check follows the switch so a newer release can replace the fallback.
        _s.NextCheckAtMs = Math.Min(_s.NextCheckAtMs, Now);
    }

    // ------------------------------------------------------------------
    // Integrity and recovery
    // ------------------------------------------------------------------

    private async Task MaintainIntegrityAsync(CancellationToken ct)
    {
        var now = Now;
        // A missing executable or pointer is checked immediately.
        var missing = _s.InstalledAgent is { } ia
            && (!File.Exists(_l.AgentExe(ia)) || !File.Exists(_l.CurrentPointer));
        // Quick checks are paced by IntegrityQuick unless forced, or unless the agent executable
        // or the current pointer is missing.
        if (!_forceIntegrity && !missing
            && now - _s.LastIntegrityQuickMs < (long)_o.IntegrityQuick.TotalMilliseconds)
            return;
        // A deep check runs when forced, when none ever ran, or after IntegrityFull; otherwise the
        // check is quick. The flag is passed to Integrity.Check.
        var deep = _forceIntegrity || _s.LastIntegrityFullMs == 0
            || now - _s.LastIntegrityFullMs >= (long)_o.IntegrityFull.TotalMilliseconds;
        _forceIntegrity = false;
        _s.LastIntegrityQuickMs = now;
        if (deep) _s.LastIntegrityFullMs = now;

        var ptr = VersionPointer.Read(_l.CurrentPointer);
        // An unreadable pointer, or one naming an incomplete directory, triggers a reconcile
        // before versions are checked.
        if (ptr is null || !DirOk(ptr.Version) || !File.Exists(_l.CurrentPointer)) ReconcileInstall();

        var cur = _s.InstalledAgent;
        // With nothing installed, only reinstalling from the cache is tried.
        if (cur is null) { await TryReinstallFromAnywhereAsync(ct); return; }

        // Check the current directory, and the last known good one.
        var toCheck = new List<string> { cur };
        // The last known good build is checked too, so a rollback target stays usable. A broken
        // one is included unless blacklisted, so it gets repaired.
        if (_s.LastKnownGood is { } lkg && lkg != cur && DirOk(lkg)) toCheck.Add(lkg);
        else if (_s.LastKnownGood is { } lkgBroken && lkgBroken != cur
                 && !DirOk(lkgBroken) && !_s.IsBlacklisted(lkgBroken))
            toCheck.Add(lkgBroken);

        var anyBroken = false;
        foreach (var v in toCheck)
        {
            var man = LoadInstalledManifest("agent", v);
            var dir = _l.VersionDir(v);
            // Without a verifiable manifest, only a missing or unmarked directory is handled;
            // otherwise the version is skipped, since there is nothing to check against.
            if (man is null)
            {
                if (!Directory.Exists(dir) || !_l.HasMarker(dir))
                    await HandleBrokenVersionAsync(v, null, null, ct);
                continue;
            }
            // A missing directory is reported as every listed file bad with the marker missing,
            // which makes TryRepairAsync extract it in full.
            var rep = Directory.Exists(dir)
                ? Integrity.Check(dir, man.Value.Manifest.Files, deep)
                : new IntegrityReport(man.Value.Manifest.Files.Select(f => f.Path).ToList(), Array.Empty<string>(), true);
            if (!rep.Ok)
            {
                anyBroken = true;
                await HandleBrokenVersionAsync(v, man.Value.Manifest, rep, ct);
            }
        }
        // A pending repair of a version outside this pass's list is cleared once everything
        // checked is intact.
        if (!anyBroken && _s.PendingRepairReason is not null && !toCheck.Contains(_s.PendingRepairReason))
            _s.PendingRepairReason = null;
    }

    /// <summary>
    /// Repairs a damaged version. When that fails the engine goes degraded and, for the
    /// current version, switches to another intact build.
    /// </summary>
    private async Task HandleBrokenVersionAsync(string v, Manifest? m, IntegrityReport? rep, CancellationToken ct)
    {
        // The description counts the bad files and notes a missing marker; with no report, the
        // whole directory is named.
        var kind = rep is null ? "directory"
            : $"{rep.Bad.Count()} file(s){(rep.MarkerMissing ? ", marker" : "")}";
        _log.Warn($"integrity: {v} is damaged ({kind})");
        SetError("integrity_damaged", v);
        bool isCurrent = v == _s.InstalledAgent;
        m ??= LoadInstalledManifest("agent", v)?.Manifest;
        // StateName reads "repairing" only while the repair attempt runs.
        _transientState = "repairing";
        try
        {
            if (m is not null && await TryRepairAsync(v, m, rep, ct).ConfigureAwait(false))
            {
                _log.Info("integrity: " + v + " repaired");
                if (_s.LastError?.Code == "integrity_damaged") _s.LastError = null;
                if (_s.PendingRepairReason == v) _s.PendingRepairReason = null;
                return;
            }
        }
        finally { _transientState = null; }
        // On failure the engine goes degraded without DegradedAbove, records the version for
        // repair, and drops the ETag from the next check.
        EnterDegraded("repair_pending", null);
        _s.PendingRepairReason = v;
        // Only the current version is switched away from; a broken last known good is simply left
        // for repair.
        if (isCurrent && ChooseRecoveryTarget(v) is { } other)
        {
            _log.Warn($"switching to {other} while {v} cannot be repaired");
            await SwitchToAsync(other, v, ct).ConfigureAwait(false);
            _s.Probation = _s.Rec(other).HealthyAtMs is null
                ? new ProbationInfo { Version = other, StartedAtMs = Now } : null;
        }
        // A check is made due now, so a release carrying the needed package can arrive.
        _s.NextCheckAtMs = Math.Min(_s.NextCheckAtMs, Now);
    }

    /// <summary>
    /// Make a damaged version whole again from its verified package (downloaded again
    /// when the cached one is missing or wrong). Only the bad files are rewritten unless
    /// the whole directory has to be extracted again; a locked file of the running
    /// version makes the agents quit first.
    /// </summary>
    private async Task<bool> TryRepairAsync(string v, Manifest m, IntegrityReport? rep, CancellationToken ct)
    {
        var dir = _l.VersionDir(v);
        var zip = _l.CachedPackage(m.Package.Sha256);
        // A cached package is trusted only if both size and SHA-256 match the manifest. Otherwise
        // it is downloaded again with no throttling.
        if (!File.Exists(zip) || new FileInfo(zip).Length != m.Package.Size
            || Integrity.Sha256File(zip) != m.Package.Sha256)
        {
            try
            {
                var o = await _dl.DownloadAsync(m.Package, () => DownloadBudget.Unlimited, ct).ConfigureAwait(false);
                if (o.Status != DownloadStatus.Completed) return false;
            }
            catch (UpdateException ex) { _log.Warn("repair download failed: " + ex.Code); return false; }
        }
        // The whole directory is extracted when there is no report or no directory, or when the
        // marker and every file are bad. Otherwise only the bad files are rewritten.
        bool fullNeeded = rep is null || (rep.MarkerMissing && rep.Bad.Count() >= m.Files.Count)
            || !Directory.Exists(dir);
        bool wasCurrent = v == _s.InstalledAgent;
        try
        {
            if (fullNeeded)
            {
                // Agents of the current version are stopped before their directory is replaced.
                if (wasCurrent) await QuitAgentsAsync(ct).ConfigureAwait(false);
                // Extraction goes to a .partial sibling and is moved into place, so an
                // interruption leaves only a directory that Init deletes.
                string partial = dir + ".partial";
                PackageInstaller.Extract(zip, m.Package, m.Files, partial,
                    J.O(("version", v), ("repaired", true)), _plat, _faults, ct);
                if (Directory.Exists(dir)) PackageInstaller.SafeDeleteDirectory(dir);
                Directory.Move(partial, dir);
            }
            else
            {
                // Paths are compared without case, matching how RepairFiles looks up entries.
                var badPaths = new HashSet<string>(rep!.Bad, StringComparer.OrdinalIgnoreCase);
                // A locked file in the current version's directory makes all agents quit, then the
                // files are rewritten once more; a second failure ends the repair.
                try { RepairFiles(zip, m, dir, badPaths); }
                catch (UpdateException ex) when (ex.Code == "file_locked" && wasCurrent)
                {
                    await QuitAgentsAsync(ct).ConfigureAwait(false);
                    RepairFiles(zip, m, dir, badPaths);
                }
                // The marker is rewritten when it was missing, so DirOk accepts the directory
                // again.
                if (rep.MarkerMissing)
                    File.WriteAllText(Path.Combine(dir, ".evralix-verified"),
                        J.O(("version", v), ("repaired", true)));
            }
        }
        catch (UpdateException ex) { _log.Warn("repair failed: " + ex.Code); return false; }
        // Success always needs a full deep check afterwards; a partial repair that left other
        // damage returns false.
        if (!Integrity.Check(dir, m.Files, true).Ok) return false;
        // Agents are restarted only if none are running, which is the case after they were made to
        // quit.
        if (wasCurrent && _procs.ListAgents().Count == 0)
        {
            try { _procs.StartAgents(_l.LauncherExe); }
            catch (Exception ex) when (ex is not SimulatedCrash) { _log.Warn("could not start the agent after repair"); }
        }
        return true;
    }

    /// <summary>
    /// Rewrite only the reported bad payload files from their verified package. Each
    /// file is written and hash-checked beside its target, then moved into place.
    /// </summary>
    private void RepairFiles(string zipPath, Manifest m, string dir, HashSet<string> badPaths)
    {
        // The package's entries are matched against the manifest. The manifest supplies size and
        // hash, and the report decides which entries are written.
        using var fs = new FileStream(zipPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var zip = new ZipArchive(fs, ZipArchiveMode.Read);
        var byPath = m.Files.ToDictionary(f => f.Path, StringComparer.OrdinalIgnoreCase);
        string inside = Path.GetFullPath(dir) + Path.DirectorySeparatorChar;
        foreach (var entry in zip.Entries)
        {
            // Directories and entries that are not reported bad or not listed in the manifest are
            // skipped.
            if (entry.FullName.EndsWith('/') || !badPaths.Contains(entry.FullName)
                || !byPath.TryGetValue(entry.FullName, out var spec)) continue;
            var target = Path.GetFullPath(Path.Combine(dir, entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
            // An entry whose path resolves outside the version directory stops the whole repair.
            if (!target.StartsWith(inside, StringComparison.OrdinalIgnoreCase))
                throw new UpdateException("zip_bad_path", null, false, null);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // The temporary file sits beside its target, so the final move stays in one directory.
            var tmp = target + ".repair";
            try
            {
                using (var src = entry.Open())
                using (var dst = new FileStream(tmp, FileMode.Create, FileAccess.Write,
                    FileShare.None, 80 * 1024, FileOptions.WriteThrough))
                using (var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
                {
                    var buf = new byte[80 * 1024];
                    long n = 0;
                    int r;
                    while ((r = src.Read(buf, 0, buf.Length)) > 0)
                    {
                        n += r;
                        // The size is enforced while streaming. For example, a 1000-byte spec
                        // stops the copy as soon as more than 1000 bytes are read.
                        if (n > spec.Size) throw new UpdateException("zip_size_mismatch", null, false, null);
                        hasher.AppendData(buf, 0, r);
                        dst.Write(buf, 0, r);
                    }
                    // Data is flushed to disk before the hash decides whether the file may replace
                    // the target.
                    dst.Flush(true);
                    // The hash is compared as lowercase hex, the same form the manifest uses.
                    if (n != spec.Size || Convert.ToHexString(hasher.GetHashAndReset()).ToLowerInvariant() != spec.Sha256)
                        throw new UpdateException("file_hash_mismatch", null, false, null);
                }
                _faults.At("repair.before-replace:" + entry.FullName);
                // The replacement overwrites the damaged file in one move.
                File.Move(tmp, target, overwrite: true);
            }
            catch (UpdateException)
            {
                // The temporary file is removed on any failure; errors while deleting it are
                // ignored.
                try { File.Delete(tmp); } catch { }
                throw;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                try { File.Delete(tmp); } catch { }
                // I/O and access errors become classified UpdateExceptions, such as the
                // "file_locked" that TryRepairAsync retries.
                throw PackageInstaller.Classify(ex);
            }
        }
    }

    private async Task TryReinstallFromAnywhereAsync(CancellationToken ct)
    {
        // Nothing installed: restore a previously verified package if there is one.
        var fallback = await RestoreFromCacheAsync(null, ct);
        if (fallback is not null)
        {
            await SwitchToAsync(fallback, null, ct);
            // A version restored from the cache is always put on probation, even if it was healthy
            // before.
            _s.Probation = new ProbationInfo { Version = fallback, StartedAtMs = Now };
            EnterDegraded("reinstalled_from_cache", null);
            return;
        }
        EnterDegraded("no_install", null);
        _s.NextCheckAtMs = Math.Min(_s.NextCheckAtMs, Now);
    }

    /// <summary>
    /// Re-extract a cached package of an installed version that still has its verified
    /// manifest and an intact package. Returns the version on success.
    /// </summary>
    private async Task<string?> RestoreFromCacheAsync(string? exclude, CancellationToken ct)
    {
        await Task.CompletedTask;
        // Candidates come from stored agent manifests, each verified again before use.
        if (!Directory.Exists(_l.InstalledDir)) return null;
        var candidates = new List<(SemVer V, Manifest M)>();
        foreach (var f in Directory.GetFiles(_l.InstalledDir, "agent-*.json"))
        {
            // The version is the file name after "agent-", so "agent-2.4.1.json" gives 2.4.1.
            string v = Path.GetFileNameWithoutExtension(f)[("agent-".Length)..];
            // Invalid, excluded, blacklisted and revoked versions are skipped.
            if (!SemVer.TryParse(v, out var sv) || v == exclude
                || _s.IsBlacklisted(v) || VersionRevoked(v)) continue;
            var man = LoadInstalledManifest("agent", v);
            if (man is null) continue;
            var pkg = man.Value.Manifest.Package;
            string zip = _l.CachedPackage(pkg.Sha256);
            // Only versions with a cached package whose size and hash still match are kept as
            // candidates.
            if (!File.Exists(zip) || new FileInfo(zip).Length != pkg.Size
                || Integrity.Sha256File(zip) != pkg.Sha256) continue;
            candidates.Add((sv, man.Value.Manifest));
        }
        // Ordered by PreferredForRestore, then newest first. A failed extraction moves on to the
        // next candidate, and null means none worked.
        foreach (var (v, man) in candidates.OrderByDescending(PreferredForRestore).ThenByDescending(c => c.V))
        {
            string dir = _l.VersionDir(v.ToString());
            try
            {
                string partial = dir + ".partial";
                PackageInstaller.Extract(_l.CachedPackage(man.Package.Sha256), man.Package, man.Files,
                    partial,
                    J.O(("version", v.ToString()), ("restored", true)), _plat, _faults, ct);
                if (Directory.Exists(dir)) PackageInstaller.SafeDeleteDirectory(dir);
                Directory.Move(partial, dir);
                _log.Warn($"restored {v} from the local package cache");
                return v.ToString();
            }
            catch (UpdateException ex) { _log.Warn("restore from cache failed: " + ex.Code); }
        }
        return null;
    }

    /// <summary>Remove version directories, cached packages and manifests that are no longer kept.</summary>
    private void PruneOldVersions()
    {
        // Kept are the installed version, the last known good one and the first directory that
        // KeptBeside selects. Null entries add an empty name, which is skipped when packages are
        // collected.
        var keep = new HashSet<string> { _s.InstalledAgent ?? "", _s.LastKnownGood ?? "" };
        if (SemVer.TryParse(_s.InstalledAgent, out var curV))
        {
            SemVer? extra = _l.VersionDirs(_l.VersionsDir).Where(v => KeptBeside(v, curV)).Cast<SemVer?>().FirstOrDefault();
            if (extra is { } ev) keep.Add(ev.ToString());
        }
        try
        {
            foreach (var v in _l.VersionDirs(_l.VersionsDir))
            {
                var name = v.ToString();
                // A removal is logged only when SafeDeleteDirectory reports success.
                if (!keep.Contains(name) && PackageInstaller.SafeDeleteDirectory(_l.VersionDir(name)))
                    _log.Info("old version " + name + " removed");
            }
            // Only the packages the kept versions were extracted from stay cached.
            var keptPackages = new HashSet<string>();
            // The packages of kept agent versions stay cached, found through their verified
            // manifests.
            foreach (var v in keep.Where(k => k.Length > 0))
            {
                var mManifest = LoadInstalledManifest("agent", v);
                if (mManifest is { } mm) keptPackages.Add(mm.Manifest.Package.Sha256);
            }
            // The package of the installed updater is kept as well.
            foreach (var rec in _s.UpdaterVersions.Values)
                if (rec.PackageSha256 is not null && rec.Version == _s.InstalledUpdater)
                    keptPackages.Add(rec.PackageSha256);
            if (Directory.Exists(_l.CacheDir))
                foreach (var z in Directory.GetFiles(_l.CacheDir, "*.zip"))
                    if (!keptPackages.Contains(Path.GetFileNameWithoutExtension(z)))
                    {
                        try { File.Delete(z); }
                        catch (IOException) { /* in use; the next cleanup retries */ }
                    }
            if (Directory.Exists(_l.InstalledDir))
                foreach (var f in Directory.GetFiles(_l.InstalledDir, "agent-*.json"))
                {
                    string v = Path.GetFileNameWithoutExtension(f)[("agent-".Length)..];
                    // Manifests of versions that are not kept are removed together with their .bak
                    // copies.
                    if (!keep.Contains(v)) { try { File.Delete(f); File.Delete(f + ".bak"); } catch (IOException) { } }
                }
            // Updater directories named by the updater pointer (current, previous and last known
            // good) or the installed updater version are kept.
            var up = VersionPointer.Read(_l.UpdaterPointerFile);
            var keepU = new HashSet<string>
            {
                up?.Version ?? "", up?.Previous ?? "", up?.LastKnownGood ?? "", _s.InstalledUpdater ?? "",
            };
            foreach (var v in _l.VersionDirs(_l.UpdaterRoot))
                if (!keepU.Contains(v.ToString())) PackageInstaller.SafeDeleteDirectory(_l.UpdaterDir(v.ToString()));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A locked file abandons the rest of the cleanup; the next successful proof runs it
            // again.
            _log.Warn("cleanup incomplete (a file is locked); it will be retried");
        }
    }

    /// <summary>
    /// Yields the agent first, then the updater, and only the parts the pending update still needs;
    /// the updater part also needs one in the manifest.
    /// </summary>
    private IEnumerable<(string Name, SemVer Version, PackageRef Pkg,
        IReadOnlyList<FileEntry> Files, string Dir)> Components(PendingUpdate p, Manifest m)
    {
        if (p.NeedAgent) yield return ("agent", m.Version, m.Package, m.Files, _l.VersionDir(m.Version.ToString()));
        if (p.NeedUpdater && m.Updater is { } u)
            yield return ("updater", u.Version, u.Package, u.Files, _l.UpdaterDir(u.Version.ToString()));
    }

    private void DropPending(string why, bool recheckNow)
    {
        _log.Warn("dropping pending update: " + why);
        // The error carries the target version, read before the pending update is cleared.
        SetError(why, _s.Pending?.TargetVersion);
        _s.Pending = null;
        if (recheckNow) _s.NextCheckAtMs = Math.Min(_s.NextCheckAtMs, Now);
    }

    /// <summary>Advance the staged update by one step (may be resumed later).</summary>
    private async Task AdvancePendingAsync(CancellationToken ct)
    {
        var p = _s.Pending;
        if (p is null || RestartRequested) return;
        // Switching and Starting are finished through ResumeApply, the same path used after a
        // restart.
        if (p.Phase is Phase.Switching or Phase.Starting) { ResumeApply(p); return; }

        // A pending update in backoff waits without verification.
        if (Now < p.NextAttemptAtMs) return;

        // The envelope is verified again on every attempt with the current keyring and
        // revocations, but without a server time.
        var m = VerifyAndParse(p.Envelope, null, out var code);
        if (m is null) { DropPending("staged_" + code, recheckNow: true); return; }
        // A release that expired while staged is dropped, and a new check is made due now.
        if (EffectiveNow() > m.Expires) { DropPending("expired_while_staged", recheckNow: true); return; }
        if (p.NeedAgent && (VersionRevoked(m.Version.ToString())
                || _s.IsBlacklisted(m.Version.ToString())))
        { DropPending("revoked_while_staged", recheckNow: true); return; }
        // A normal release not newer than the installed agent is dropped without an error; a
        // rollback is allowed to go lower.
        if (p is { NeedAgent: true, Kind: "release" }
            && _s.InstalledAgent is { } inst && SemVer.TryParse(inst, out var instV)
            && m.Version <= instV) { _s.Pending = null; return; }

        try
        {
            // Each phase is saved before the next starts, so a crash resumes at the last completed
            // phase.
            if (p.Phase == Phase.Download)
            {
                if (!await DownloadAllAsync(p, m, ct)) return;
                p.Phase = Phase.Extract;
                Save();
            }
            if (p.Phase == Phase.Extract)
            {
                ExtractAll(p, m, ct);
                p.Phase = Phase.Ready;
                p.ReadyAtMs = Now;
                Save();
            }
            if (p.Phase == Phase.Ready)
                await ApplyReadyAsync(p, m, ct).ConfigureAwait(false);
        }
        catch (UpdateException ex) when (ex.Code is not null)
        {
            // Every coded failure counts as an attempt and sets LastError with the target version.
            p.Attempts++;
            p.LastError = ex.Code;
            SetError(ex.Code, p.TargetVersion ?? p.UpdaterTarget);
            var backoff = _s.Mode == Mode.Degraded ? _o.DegradedRetryBackoff : _o.RetryBackoff;
            // A non-transient error or reaching MaxAttempts abandons the update; the next check
            // then comes within one normal interval.
            if (!ex.Transient || p.Attempts >= _o.MaxAttempts)
            {
                _log.Warn($"update {p.ReleaseId} abandoned after {p.Attempts} attempt(s): {ex.Code}");
                _s.Pending = null;
                _s.NextCheckAtMs = Math.Min(_s.NextCheckAtMs, Now + (long)_o.NormalInterval.TotalMilliseconds);
                return;
            }
            // Attempts index the backoff table, with later attempts reusing the last entry. For
            // example, a fifth attempt with three entries uses the third, then ±20 % jitter.
            var delay = backoff[Math.Min(p.Attempts - 1, backoff.Length - 1)];
            p.NextAttemptAtMs = Now + (long)(delay.TotalMilliseconds * Jitter(0.2));
            _log.Warn($"update {p.ReleaseId}: {ex.Code}; retry in {delay.TotalSeconds:0} s (attempt {p.Attempts})");
        }
    }

    private DownloadBudget Budget()
    {
        // Degraded mode or an urgent, manual or forced update downloads without limits.
        var forced = _s.Mode == Mode.Degraded || _s.Pending is { Urgent: true }
            || _s.Pending is { Manual: true } || _s.Pending is { Origin: "forced" };
        // Only snapshots younger than SnapshotFresh count toward busy or full-screen.
        var agents = _link.Connected.Where(s => _clock.UtcNow - s.At <= _o.SnapshotFresh).ToList();
        if (!forced)
        {
            // Otherwise a full-screen agent or a metered connection pauses the download, and a
            // busy agent lowers the rate to BusyBytesPerSecond.
            if (agents.Any(s => s.Fullscreen)) return new DownloadBudget(BudgetKind.Pause, 0, "fullscreen");
            if (_plat.IsMetered) return new DownloadBudget(BudgetKind.Pause, 0, "metered");
        }
        if (forced) return DownloadBudget.Unlimited;
        return new DownloadBudget(BudgetKind.Go,
            agents.Any(s => s.Busy) ? _o.BusyBytesPerSecond : _o.NormalBytesPerSecond, null);
    }

    private async Task<bool> DownloadAllAsync(PendingUpdate p, Manifest m, CancellationToken ct)
    {
        _l.EnsureDataDirs();
        // Each needed component downloads in turn, and the disk must hold its package plus 64 MiB.
        // For example, a 100 MiB package needs 164 MiB free, or a transient "disk_full" is thrown.
        foreach (var (name, ver, pkg, files, dir) in Components(p, m))
        {
            // A component whose directory is already complete needs no download.
            if (Directory.Exists(dir) && _l.HasMarker(dir)) continue;
            // Room for the package plus 64 MiB.
            if (_plat.FreeDiskBytes(_l.Data) < pkg.Size + 64L * 1024 * 1024)
                throw new UpdateException("disk_full", null, true, null);
            // Budget is passed as a method rather than a computed value, so the downloader can ask
            // for it again.
            var outcome = await _dl.DownloadAsync(pkg, Budget, ct).ConfigureAwait(false);
            // A paused or incomplete download keeps the Download phase and retries after
            // PausedRetry without counting an attempt.
            if (outcome.Status == DownloadStatus.Paused)
            {
                p.NextAttemptAtMs = Now + (long)_o.PausedRetry.TotalMilliseconds;
                _transientState = null;
                _log.Info("download paused (full-screen game or metered connection)");
                return false;
            }
            if (outcome.Status == DownloadStatus.Incomplete)
            {
                p.NextAttemptAtMs = Now + (long)_o.PausedRetry.TotalMilliseconds;
                _log.Info("download incomplete; will resume");
                return false;
            }
            _faults.At("download.complete:" + name);
        }
        return true;
    }

    private void ExtractAll(PendingUpdate p, Manifest m, CancellationToken ct)
    {
        foreach (var (name, ver, pkg, files, dir) in Components(p, m).ToList())
        {
            if (Directory.Exists(dir) && _l.HasMarker(dir)) continue;
            string zip = _l.CachedPackage(pkg.Sha256);
            // A missing package is transient, so the retry backoff applies rather than
            // abandonment.
            if (!File.Exists(zip)) throw new UpdateException("package_missing", null, true, null);
            string partial = dir + ".partial";
            // The marker records the version, release, sequence and component.
            string markerJson = J.O(("version", ver.ToString()), ("releaseId", m.ReleaseId),
                ("sequence", m.Sequence), ("component", name));
            PackageInstaller.Extract(zip, pkg, files, partial,
                markerJson, _plat, _faults, ct);
            _faults.At("extract.before-rename:" + name);
            // An existing directory without a marker is replaced; one with a marker was skipped
            // above.
            if (Directory.Exists(dir)) PackageInstaller.SafeDeleteDirectory(dir);
            Directory.Move(partial, dir);
            _faults.At("extract.after-rename:" + name);
            // The manifest is stored after the move, so later verification, repair and restore can
            // find it.
            SaveInstalledManifest(name, ver.ToString(), p.Envelope, m);
            // Agent versions use the per-version record, and updater versions get their own
            // record, created on first use.
            var rec = name == "agent" ? _s.Rec(ver.ToString())
                : _s.UpdaterVersions.TryGetValue(ver.ToString(), out var u) ? u
                : (_s.UpdaterVersions[ver.ToString()] = new VersionRecord { Version = ver.ToString() });
            rec.InstalledAtMs = Now;
            rec.Sequence = m.Sequence;
            rec.ReleaseId = m.ReleaseId;
            rec.PackageSha256 = pkg.Sha256;
            _log.Info($"{name} {ver} extracted and verified");
        }
    }

    /// <summary>Persist the exact manifest of an installed directory, verified at load.</summary>
    private void SaveInstalledManifest(string component, string version, string envelope, Manifest m)
    {
        // The envelope is stored as a JSON node rather than a string, so it comes back as raw JSON
        // for verification.
        AtomicFile.Write(_l.InstalledManifest(component, version), J.O(
            ("component", component), ("version", version),
            ("releaseId", m.ReleaseId), ("sequence", m.Sequence),
            ("envelope", System.Text.Json.Nodes.JsonNode.Parse(envelope)!)),
            _faults);
    }

    /// <summary>
    /// Re-verify an installed version's stored manifest. Returns null when it is
    /// missing or its signature no longer verifies.
    /// </summary>
    private (Manifest Manifest, string Envelope)? LoadInstalledManifest(string component, string version)
    {
        try
        {
            // The backup is used when the primary file has no envelope property or is not valid
            // JSON.
            string? text = AtomicFile.ReadWithBackup(_l.InstalledManifest(component, version),
                t =>
                {
                    try
                    {
                        using var d = JsonDocument.Parse(t);
                        return d.RootElement.TryGetProperty("envelope", out _);
                    }
                    catch (JsonException) { return false; }
                });
            if (text is null) return null;
            using var doc = JsonDocument.Parse(text);
            string env = doc.RootElement.GetProperty("envelope").GetRawText();
            // Verification uses at least the latest key NotBefore, so an install is not rejected
            // only because the device clock lags behind a key's start.
            var v = Envelopes.VerifyRelease(env, Keyring, RevokedKeys,
                Math.Max(Now, Keyring.Keys.Count > 0 ? Keyring.Keys.Max(k => k.NotBefore) : 0));
            if (!v.Ok)
            {
                _log.Warn($"installed manifest of {component} {version} no longer verifies: {v.Code}");
                return null;
            }
            return (ManifestReader.Parse(v.PayloadJson!), env);
        }
        catch (Exception ex) when (ex is JsonException or
            ManifestException or IOException or KeyNotFoundException)
        {
            // Any read, parse, manifest or missing-property error means no manifest, just like a
            // failed signature.
            return null;
        }
    }

    private bool GateAllows(PendingUpdate p)
    {
        // Forced updates and degraded mode apply without waiting for an idle moment.
        if (p.Origin == "forced" || _s.Mode == Mode.Degraded) return true;
        IReadOnlyList<AgentProcess> running;
        try { running = _procs.ListAgents(); }
        catch (Exception ex) when (ex is not SimulatedCrash) { running = []; }
        // With no agent running, nothing can be interrupted, so the update applies at once.
        if (running.Count == 0) return true;
        var agents = _link.Connected.Where(s => _clock.UtcNow - s.At <= _o.SnapshotFresh).ToList();
        var anyBusy = agents.Any(s => s.Busy);
        // The grace time runs from the moment the update became Ready.
        var grace = Now - (p.ReadyAtMs ?? Now);
        // Urgent and manual updates apply after UrgentGrace even when an agent is busy; others
        // wait while any agent is busy, up to MaxBusyDeferral.
        if (p.Urgent || p.Manual)
            if (grace >= _o.UrgentGrace.TotalMilliseconds) return true;
        if (!anyBusy) return true;
        if (grace >= _o.MaxBusyDeferral.TotalMilliseconds) return true;
        return false;
    }

    private async Task ApplyReadyAsync(PendingUpdate p, Manifest m, CancellationToken ct)
    {
        if (p.NeedAgent)
        {
            if (!GateAllows(p)) { _log.Info("update staged; waiting for an idle moment"); return; }
            var target = m.Version.ToString();
            // A target directory that lost its marker sends the update back to Extract to be
            // staged again.
            if (!DirOk(target)) { p.Phase = Phase.Extract; return; }   // will re-stage

            // Switching is saved before the pointer changes, so ResumeApply can tell from the
            // pointer whether the switch happened.
            p.Phase = Phase.Switching;
            p.FromVersion = _s.InstalledAgent;
            Save();
            string? prev = _s.InstalledAgent;
            await SwitchToAsync(target, prev, ct).ConfigureAwait(false);
            // The new version always starts on probation, even if it was healthy before.
            _s.Probation = new ProbationInfo { Version = target, StartedAtMs = Now };
            p.NeedAgent = false;
            // The agent part is done, and Starting is saved before any further step.
            p.Phase = Phase.Starting;
            Save();
            _faults.At("apply.after-start");
            // A rollback blacklists every version it supersedes and keeps the device degraded
            // above the highest of them, unless a bound is already set.
            if (p.Kind == "rollback")
            {
                // A downgrade permanently excludes the versions it replaces.
                foreach (var sv in m.Supersedes)
                    Blacklist(sv.ToString(), "rolled_back_by_owner");
                _s.DegradedAbove ??= m.Supersedes.Max().ToString();
            }
        }
        // The updater pointer is switched last, after the agent. It requests a restart, which
        // stops further checks and pending work in this process.
        if (p.NeedUpdater && m.Updater is { } u)
        {
            ApplyUpdaterPointer(u.Version.ToString());
            p.NeedUpdater = false;
        }
        // Once nothing remains, the pending update is cleared and the update time recorded.
        if (!p.NeedAgent && !p.NeedUpdater)
        {
            _s.Pending = null;
            _s.LastUpdateAtMs = Now;
        }
        Save();
    }

    /// <summary>
    /// Continue a staged release after a crash or reboot, from whatever phase
    /// the committed pointer says.
    /// </summary>
    private void ResumeApply(PendingUpdate p)
    {
        // Reads the committed pointer, which decides whether a Switching apply is finished or
        // redone.
        var ptr = VersionPointer.Read(_l.CurrentPointer);
        string? target = p.TargetVersion;
        if (p.Phase == Phase.Switching)
        {
            // A pointer already naming the target means the switch was done. The install is
            // recorded, agents are started, and probation begins.
            if (ptr is not null && ptr.Version == target)
            {
                _log.Info("resuming after a crash: pointer already switched");
                _s.InstalledAgent = target;
                try { _procs.StartAgents(_l.LauncherExe); }
                catch (Exception ex) when (ex is not SimulatedCrash)
                {
                    if (target is not null) RecordCrash(target, "start_failed");
                }
            }
            else
            {
                // Otherwise the update goes back to Ready with no backoff, so the next tick
                // applies it again.
                _log.Info("resuming after a crash: pointer not switched yet; apply will be redone");
                p.Phase = Phase.Ready;
                p.ReadyAtMs ??= Now;
                p.NextAttemptAtMs = 0;
                return;
            }
            if (target is not null) _s.Probation = new ProbationInfo { Version = target, StartedAtMs = Now };
            p.NeedAgent = false;
            p.Phase = Phase.Starting;
        }
        // Starting either finishes the update, keeping any earlier update time, or goes back to
        // Ready for a remaining updater part.
        if (p.Phase == Phase.Starting)
        {
            if (!p.NeedAgent && !p.NeedUpdater)
            { _s.Pending = null; _s.LastUpdateAtMs ??= Now; }
            else p.Phase = Phase.Ready;
        }
    }

    private void ApplyUpdaterPointer(string newVersion)
    {
        var ptr = VersionPointer.Read(_l.UpdaterPointerFile);
        // The previous version comes from the pointer, or else from a valid, non-zero installed
        // updater version.
        var prev = ptr?.Version ?? (SemVer.IsValid(_s.InstalledUpdater) && _s.InstalledUpdater != "0.0.0"
                   ? _s.InstalledUpdater : null);
        _faults.At("updater.before-pointer");
        // The new pointer is not proven yet. Its last known good is the old version if that was
        // proven, otherwise the old last known good, otherwise the previous version.
        new VersionPointer(newVersion, prev, Now, ptr is { Proven: true } ? ptr.Version : ptr?.LastKnownGood ?? prev, false)
            .Write(_l.UpdaterPointerFile, _faults);
        _faults.At("updater.after-pointer");
        _s.InstalledUpdater = newVersion;
        // The host has to exit with RestartForUpdate for the new updater to run.
        RestartRequested = true;
        _log.Info($"updater {newVersion} staged; the service restarts into it (previous {prev ?? "none"} stays as last-known-good)");
    }

    /// <summary>Ask every agent to close, then end whatever is left before files change.</summary>
    private async Task QuitAgentsAsync(CancellationToken ct)
    {
        IReadOnlyList<AgentProcess> running;
        try { running = _procs.ListAgents(); }
        catch (Exception ex) when (ex is not SimulatedCrash) { running = []; }
        // Every running agent is marked as ended by the updater before it is asked to quit, so
        // none of their exits count as crashes.
        foreach (var p in running) MarkKilled(p.Pid);
        if (_link.Connected.Count > 0)
        {
            // A graceful quit is requested only while some agent is connected. Errors are logged,
            // but cancellation still propagates.
            try { await _link.RequestQuitAsync("update", _o.QuitTimeout, ct).ConfigureAwait(false); }
            catch (Exception ex) when (ex is not SimulatedCrash and not OperationCanceledException)
            { _log.Warn("graceful quit request failed"); }
        }
        // Up to four rounds end what is left, with 250 ms between rounds; the method can return
        // with agents still running.
        for (int i = 0; i < 4; i++)
        {
            var left = _procs.ListAgents();
            if (left.Count == 0) break;
            foreach (var p in left)
            {
                MarkKilled(p.Pid);
                _procs.Kill(p.Pid);
            }
            await _o.Delay(TimeSpan.FromMilliseconds(250), ct).ConfigureAwait(false);
        }
    }

    /// <summary>Process exit codes of the updater host.</summary>
    public static class ExitCodes
    {
        public const int Stopped = 0;
        /// <summary>
        /// The host exits with this code so the service restarts into the updater that the pointer
        /// names.
        /// </summary>
        public const int RestartForUpdate = 77;
    }
}
