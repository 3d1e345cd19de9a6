using Evralix.Core;
using Evralix.Storage;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Evralix.CloudClient;

/// <summary>
/// The heartbeat: on the <see cref="HeartbeatSchedule"/> cadence it reports to the cloud, re-fetches the config (with the
/// capture profiles and the app snapshot) when its version moved, hands the commands to <see cref="CommandProcessor"/>, the
/// evidence requests to <see cref="EvidenceWorker"/>, pulls the alerts when some are pending and sends the notice receipts.
/// </summary>
public sealed class HeartbeatLoop : BackgroundService
{
    public static readonly TimeSpan MaxWait = TimeSpan.FromSeconds(5);

    private readonly CloudApi _api;
    private readonly DeviceIdentity _id;
    private readonly ConfigProvider _cfg;
    private readonly ConfigSync _sync;
    private readonly CommandProcessor _commands;
    private readonly CloudOptions _o;
    private readonly ILogger<HeartbeatLoop> _log;
    private readonly AlertSync? _alerts;
    private readonly EvidenceWorker? _evidence;
    private readonly IUserActivitySource? _activity;
    private readonly IPauseState? _pause;
    private readonly ProfileSync? _profiles;
    private readonly AppsSnapshotSync? _apps;
    private readonly NoticeService? _notice;
    private readonly HeartbeatSchedule _schedule = new();
    private readonly SemaphoreSlim _wake = new(0, int.MaxValue);
    private int _configVersion = -1;

    public HeartbeatLoop(CloudApi api, DeviceIdentity id, ConfigProvider cfg, ConfigSync sync, CommandProcessor commands,
        CloudOptions o, ILogger<HeartbeatLoop> log, AlertSync? alerts = null, EvidenceWorker? evidence = null,
        IUserActivitySource? activity = null, IPauseState? pause = null, ProfileSync? profiles = null, AppsSnapshotSync? apps = null,
        NoticeService? notice = null)
    {
        _api = api; _id = id; _cfg = cfg; _sync = sync; _commands = commands; _o = o; _log = log;
        _alerts = alerts; _evidence = evidence; _activity = activity; _pause = pause; _profiles = profiles; _apps = apps; _notice = notice;
    }

    /// <summary>Something happened that the cloud should hear of soon.</summary>
    public void Nudge() { _schedule.Event(); _wake.Release(); }

    public async Task<bool> BeatAsync(BeatReason reason, CancellationToken ct)
    {
        var r = await _api.HeartbeatAsync(new
        {
            reason = reason.ToString().ToLowerInvariant(), agentVersion = CloudOptions.DetectVersion(), configVersion = _configVersion,
            paused = _pause?.IsPaused ?? false, mode = ProtectionPolicy.Mode(_cfg.Raw),
        }, ct);
        if (r is not { Ok: true, Value: { } hb }) return false;
        _api.Status.NoteHeartbeat();
        if (hb.ConfigVersion != _configVersion)
        {
            // The version is taken only once the config was had; a failed fetch is tried again at the next beat.
            if (await _sync.RefreshAsync(ct)) _configVersion = hb.ConfigVersion;
            if (_profiles is not null) await _profiles.SyncAsync(false, ct);
            if (_apps is not null) await _apps.SyncOnceAsync(false, ct);
        }
        await _commands.ApplyAsync(hb.Commands ?? [], ct);
        if (_evidence is not null)
        {
            _evidence.Add(hb.EvidenceRequests ?? []);
            if (hb.PendingEvidence > (hb.EvidenceRequests?.Length ?? 0) && await _api.GetEvidenceRequestsAsync(ct) is { Ok: true, Value: { } more })
                _evidence.Add(more.Requests ?? []);
            await _evidence.RunOnceAsync(ct);
        }
        if (hb.PendingAlerts > 0 && _alerts is not null) await _alerts.SyncAsync(ct);
        if (_notice is not null) await _notice.FlushReceiptsAsync(ct);
        return true;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                if (!_id.IsPaired) { await _wake.WaitAsync(MaxWait, ct); continue; }
                bool? active = _activity is null ? null : _activity.Current(_o.Clock()) == ActivityState.Active;
                var (reason, wait) = _schedule.Decide(_o.Clock(), active, _cfg.Current, MaxWait);
                if (reason == BeatReason.None) { await _wake.WaitAsync(wait, ct); continue; }
                _schedule.Begin();
                bool ok = false;
                try { ok = await BeatAsync(reason, ct); }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { _log.LogWarning(ex, "Heartbeat failed ({Type})", ex.GetType().Name); }
                _schedule.Sent(_o.Clock(), active, ok);
            }
        }
        catch (OperationCanceledException) { }
    }
}

/// <summary>Pulls the device's alerts into the local store and announces the new ones.</summary>
public sealed class AlertSync
{
    private readonly CloudApi _api;
    private readonly DeviceAlertStore _store;

    public AlertSync(CloudApi api, DeviceAlertStore store) { _api = api; _store = store; }

    public event Action<IReadOnlyList<StoredAlert>>? AlertsArrived;

    /// <summary>Returns how many alerts were new.</summary>
    public async Task<int> SyncAsync(CancellationToken ct = default)
    {
        var r = await _api.GetAlertsAsync(ct);
        if (r is not { Ok: true, Value: { } res }) return 0;
        foreach (var gone in res.Retract ?? [])
            foreach (var a in _store.List().Where(a => a.Alert.Ref == gone || a.Alert.Id == gone))
                _store.Delete(a.Alert.Id);
        var arrived = new List<StoredAlert>();
        foreach (var a in (res.Alerts ?? []).Select(DeviceAlertNormalizer.Normalize).Where(a => a.Id.Length > 0))
            if (_store.Upsert(a) is { } added) arrived.Add(added);
        if (arrived.Count > 0) AlertsArrived?.Invoke(arrived);
        return arrived.Count;
    }
}

/// <summary>The cloud asks for the frames of a time span (unix ms).</summary>
public sealed record EvidenceRequest(string Id, long From, long To);

/// <summary>
/// Answers the cloud's evidence requests with the rolling buffer's frames of the span (<see cref="EvidencePlanner"/> picks
/// them). Frames leave the PC only where the config allows evidence upload; the answer tells the cloud when none can be sent.
/// </summary>
public sealed class EvidenceWorker
{
    public const int MaxFrames = 8, MaxFrameBytes = 1 << 20, BudgetBytes = 4 << 20;
    private readonly CloudApi _api;
    private readonly ConfigProvider _cfg;
    private readonly IFrameStore? _frames;
    private readonly List<EvidenceRequest> _pending = new();

    public EvidenceWorker(CloudApi api, ConfigProvider cfg, IFrameStore? frames = null) { _api = api; _cfg = cfg; _frames = frames; }

    public int PendingCount { get { lock (_pending) return _pending.Count; } }

    public void Add(IEnumerable<EvidenceRequest> requests)
    {
        lock (_pending) foreach (var r in requests) if (!_pending.Any(p => p.Id == r.Id)) _pending.Add(r);
    }

    public void Clear() { lock (_pending) _pending.Clear(); }

    public async Task RunOnceAsync(CancellationToken ct)
    {
        List<EvidenceRequest> todo;
        lock (_pending) todo = [.. _pending];
        foreach (var req in todo)
        {
            bool allowed = ProtectionPolicy.EvidenceUploadAllowed(_cfg.Raw) && _cfg.Current.Policy.Capture.Screenshots;
            var frames = !allowed || _frames is null ? [] : EvidencePlanner.Select(_frames.Frames(DateTimeOffset.FromUnixTimeMilliseconds(req.From),
                    DateTimeOffset.FromUnixTimeMilliseconds(req.To)), MaxFrames, MaxFrameBytes, BudgetBytes)
                .Select(f => (f, jpeg: _frames.Read(f.Id))).Where(x => x.jpeg is not null)
                .Select(x => new { id = x.f.Id, t = x.f.Time.ToUnixTimeMilliseconds(), width = x.f.Width, height = x.f.Height, process = x.f.Process, jpeg = Convert.ToBase64String(x.jpeg!) })
                .ToArray();
            var r = await _api.PostEvidenceAsync(req.Id, new { status = !allowed ? "not_permitted" : frames.Length == 0 ? "no_frames" : "ok", frames }, ct);
            if (!r.Ok && r.Status is not (400 or 404 or 410)) break;
            lock (_pending) _pending.Remove(req);
        }
    }
}
