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

/// <summary>Pulls the device's alerts into the local store and announces the new ones; a new one of this PC's own keeps the
/// frames and lines of its window beside it where screenshots are allowed.</summary>
public sealed class AlertSync
{
    private readonly CloudApi _api;
    private readonly DeviceAlertStore _store;
    private readonly ConfigProvider? _cfg;
    private readonly IFrameStore? _frames;
    private readonly IReadLines? _lines;

    public AlertSync(CloudApi api, DeviceAlertStore store, ConfigProvider? cfg = null, IFrameStore? frames = null, IReadLines? lines = null)
    { _api = api; _store = store; _cfg = cfg; _frames = frames; _lines = lines; }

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
            if (_store.Upsert(a) is { } added) arrived.Add(Keep(added));
        if (arrived.Count > 0) AlertsArrived?.Invoke(arrived);
        return arrived.Count;
    }

    private StoredAlert Keep(StoredAlert s)
    {
        var a = s.Alert;
        if (a.ReadOnly || a.WindowStartedAt <= 0 || a.WindowEndedAt <= 0 || _cfg?.Current.Policy.Capture.Screenshots != true) return s;
        var (from, to) = (DateTimeOffset.FromUnixTimeMilliseconds(a.WindowStartedAt), DateTimeOffset.FromUnixTimeMilliseconds(a.WindowEndedAt));
        var frames = EvidenceWorker.Take(_frames, from, to)
            .Select(x => new LocalEvidenceFrame(x.Frame.Time.ToUnixTimeMilliseconds(), x.Frame.Width, x.Frame.Height, x.Frame.Process, x.Jpeg)).ToList();
        return _store.KeepEvidence(a.Id, new LocalEvidence(frames, "screen", _lines?.Lines(from, to) ?? [])) ?? s;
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

    /// <summary>The frames of a span that an answer takes (<see cref="EvidencePlanner"/>), with their JPEG bytes.</summary>
    public static IEnumerable<(FrameInfo Frame, byte[] Jpeg)> Take(IFrameStore? frames, DateTimeOffset from, DateTimeOffset to) =>
        frames is null ? [] : EvidencePlanner.Select(frames.Frames(from, to), MaxFrames, MaxFrameBytes, BudgetBytes)
            .Select(f => (f, jpeg: frames.Read(f.Id))).Where(x => x.jpeg is not null).Select(x => (x.f, x.jpeg!));

    public async Task RunOnceAsync(CancellationToken ct)
    {
        List<EvidenceRequest> todo;
        lock (_pending) todo = [.. _pending];
        foreach (var req in todo)
        {
            bool allowed = ProtectionPolicy.EvidenceUploadAllowed(_cfg.Raw) && _cfg.Current.Policy.Capture.Screenshots;
            var frames = !allowed ? [] : Take(_frames, DateTimeOffset.FromUnixTimeMilliseconds(req.From), DateTimeOffset.FromUnixTimeMilliseconds(req.To))
                .Select(x => new { id = x.Frame.Id, t = x.Frame.Time.ToUnixTimeMilliseconds(), width = x.Frame.Width, height = x.Frame.Height, process = x.Frame.Process, jpeg = Convert.ToBase64String(x.Jpeg) })
                .ToArray();
            var r = await _api.PostEvidenceAsync(req.Id, new { status = !allowed ? "not_permitted" : frames.Length == 0 ? "no_frames" : "ok", frames }, ct);
            if (!r.Ok && r.Status is not (400 or 404 or 410)) break;
            lock (_pending) _pending.Remove(req);
        }
    }
}
