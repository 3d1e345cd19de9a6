using System.Text.Json;
using Evralix.Core;
using Evralix.Storage;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Evralix.CloudClient;

/// <summary>
/// Tracks the protection mode and the chosen people on the device. A mode change made by the guardian leaves an
/// acknowledgement-gated notice (a <see cref="ModeNotice"/>), so the child notices it (CloudSpec §9.3).
/// Persists the state protected, so the notices not yet acknowledged are not lost across restarts.
/// </summary>
public sealed class ProtectionService : BackgroundService
{
    private readonly ConfigProvider _cfg;
    private readonly DeviceIdentity _id;
    private readonly CloudStatus _status;
    private readonly LocalDataWiper _wiper;
    private readonly UninstallRuleStore _rules;
    private readonly CloudOptions _o;
    private readonly ILogger<ProtectionService> _log;
    private readonly ConfigSync? _sync;
    private readonly EvidenceWorker? _evidence;
    private readonly string _path;
    private bool _wasPaired;

    /// <summary>The grace period from the graduation's claim window expiry to the withdrawal.</summary>
    public static readonly TimeSpan ExpiryGrace = TimeSpan.FromDays(1);

    private readonly object _gate = new();
    private State _s = new();

    public ProtectionService(ConfigProvider cfg, DeviceIdentity id, CloudStatus status, LocalDataWiper wiper,
        UninstallRuleStore rules, CloudOptions o, ILogger<ProtectionService> log, ConfigSync? sync = null,
        EvidenceWorker? evidence = null)
    {
        _cfg = cfg; _id = id; _status = status; _wiper = wiper; _rules = rules; _o = o; _log = log; _sync = sync; _evidence = evidence;
        _path = Path.Combine(o.DataDirectory, "protection.dat");
        Load();
        _wasPaired = id.IsPaired;
        _cfg.Confirmed += OnConfirmed;

        // The settings changed (heartbeat, dashboard, initial config): re-evaluate the mode and the chosen people.
        _cfg.Changed += _ =>
        {
            try { Evaluate(); }
            catch (Exception ex) { _log.LogWarning("Protection evaluation failed ({Type})", ex.GetType().Name); }
        };
        // If the guardian authority is revoked, the revocation is handled in the background (CloudSpec §9.3).
        _status.AuthorityChanged += () =>
        {
            if (_status.AuthorityRevoked)
                _ = Task.Run(() => OnAuthorityRevokedAsync(CancellationToken.None));
        };
        // Pairing changes can also be external (e.g. local data wipe): when the device is unpaired, the local
        // data cannot remain.
        _id.Changed += () =>
        {
            var paired = _id.IsPaired;
            if (_wasPaired && !paired) OnUnpaired();
            _wasPaired = paired;
        };
    }

    public event Action? Changed;

    private void Load()
    {
        var data = SecretProtector.ReadProtected(_path);
        if (data is null) return;
        try { _s = JsonSerializer.Deserialize<State>(data, EvralixJson.Options) ?? new State(); }
        catch (JsonException) { _s = new State(); }
    }

    private void Save()
    {
        try { SecretProtector.WriteProtected(_path, JsonSerializer.SerializeToUtf8Bytes(_s, EvralixJson.Options)); }
        catch (Exception ex) when (ex is IOException or System.Security.Cryptography.CryptographicException or UnauthorizedAccessException)
        { _log.LogWarning("Could not persist the protection state ({Type})", ex.GetType().Name); }
    }

    public string Mode => ProtectionPolicy.Mode(_cfg.Raw);

    public IReadOnlyList<ModeNotice> PendingNotices { get { lock (_gate) return [.. _s.Pending]; } }

    public IReadOnlyList<MembersNotice> PendingMemberNotices { get { lock (_gate) return [.. _s.PendingMembers]; } }

    /// <summary>The acknowledgement of a change in the people chosen on the PC.</summary>
    public void AcknowledgeMembers(string key)
    {
        lock (_gate)
        {
            _s.PendingMembers.RemoveAll(p => p.Key == key);
            if (!_s.AckedMembers.Contains(key)) _s.AckedMembers.Add(key);
            while (_s.AckedMembers.Count > 30) _s.AckedMembers.RemoveAt(0);
            Save();
        }
        Changed?.Invoke();
    }

    /// <summary>The graduation phase of the device, shown to the user.</summary>
    public GraduationPhase Phase {
        get {
            var cfg = _cfg.Raw;
            if (ProtectionPolicy.IsGraduated(cfg)) return IsExpired(cfg) ? GraduationPhase.Expired : GraduationPhase.Graduated;
            return ProtectionPolicy.IsGraduationUpcoming(cfg) ? GraduationPhase.Upcoming : GraduationPhase.None;
        }
    }

    /// <summary>The graduation's claim window plus the grace period has passed.</summary>
    private bool IsExpired(AgentConfig c) => c.Protection.Graduation?.ClaimUntil is long until
        && _o.Clock() > DateTimeOffset.FromUnixTimeMilliseconds(until) + ExpiryGrace;

    /// <summary>The advance graduation notice (not acknowledged yet, for the current transition) is due.</summary>
    public bool GraduationNoticeDue {
        get {
            var grad = _cfg.Raw.Protection.Graduation;
            lock (_gate) return ProtectionPolicy.IsGraduationUpcoming(_cfg.Raw) && grad is not null
                && _s.GraduationNoticeAckedFor != grad.Date;
        }
    }

    /// <summary>The one-time goodbye is due: the mode is over, not shown yet, for the current transition.</summary>
    public bool GraduatedScreenDue {
        get {
            var grad = _cfg.Raw.Protection.Graduation;
            lock (_gate) return Phase == GraduationPhase.Graduated && grad is not null
                && _s.GraduatedShownFor != grad.Date;
        }
    }

    public void AcknowledgeGraduationNotice()
    {
        var grad = _cfg.Raw.Protection.Graduation;
        if (grad is null) return;
        lock (_gate)
        {
            _s.GraduationNoticeAckedFor = grad.Date;
            Save();
        }
        Changed?.Invoke();
    }

    public void MarkGraduatedScreenShown()
    {
        var grad = _cfg.Raw.Protection.Graduation;
        if (grad is null) return;
        lock (_gate)
        {
            _s.GraduatedShownFor = grad.Date;
            Save();
        }
    }

    private static string ChangeIdOf(AgentConfig c, string from, string to) =>
        string.IsNullOrEmpty(c.Protection.ChangeId) ? $"mode:{from}>{to}:{c.Protection.Since}" : c.Protection.ChangeId!;

    /// <summary>Add a notice if it is not known yet (idempotent) — the caller holds the <see cref="_gate"/>.</summary>
    private bool AddNoticeLocked(ModeNotice n)
    {
        if (string.IsNullOrEmpty(n.ChangeId) || _s.Acked.Contains(n.ChangeId)
            || _s.Pending.Any(p => p.ChangeId == n.ChangeId)) return false;
        _s.Pending.Add(n);
        return true;
    }

    /// <summary>
    /// The authority sent a mode change (CloudSpec §9.3), immediately via the heartbeat channel: the notice is kept,
    /// the config is re-fetched, then the same evaluation runs as after the config sync.
    /// </summary>
    public async Task OnModeChangedCommandAsync(HeartbeatCommand c, CancellationToken ct)
    {
        var to = ProtectionModes.Normalize(c.To);
        var from = ProtectionModes.Normalize(c.From);
        bool added;
        lock (_gate)
        {
            // A duplicate (poll and event delivery of the same change at the same time) maps onto the same ID,
            // so they are deduplicated.
            added = AddNoticeLocked(new ModeNotice(c.ChangeId ?? $"cmd:{from}>{to}:{c.At}", from, to,
                c.At ?? _o.Clock().ToUnixTimeMilliseconds(), c.By ?? "guardian"));
            if (added) Save();
        }
        if (added) Changed?.Invoke();
        if (_sync is not null) await _sync.RefreshAsync(ct);
        Evaluate();
    }

    public void AcknowledgeNotice(string changeId)
    {
        lock (_gate)
        {
            _s.Pending.RemoveAll(p => p.ChangeId == changeId);
            if (!_s.Acked.Contains(changeId)) _s.Acked.Add(changeId);
            while (_s.Acked.Count > 30) _s.Acked.RemoveAt(0);
            Save();
        }
        Changed?.Invoke();
    }

    /// <summary>Check for a mode change: a change made by the guardian leaves a notice to acknowledge.</summary>
    public void Evaluate()
    {
        if (!_id.IsPaired) return;
        var cfg = _cfg.Raw;
        var mode = ProtectionPolicy.Mode(cfg);
        string? from = null;
        bool added = false, modeChanged = false;
        lock (_gate)
        {
            if (_s.LastMode is null) { _s.LastMode = mode; _s.LastChangeId = cfg.Protection.ChangeId; Save(); }
            else if (_s.LastMode != mode)
            {
                from = _s.LastMode;
                // Only a change made by the guardian gets an acknowledgement-gated notice.
                if (string.Equals(cfg.Protection.ChangedBy, "guardian", StringComparison.OrdinalIgnoreCase))
                    added = AddNoticeLocked(new ModeNotice(ChangeIdOf(cfg, from, mode), from, mode,
                        cfg.Protection.Since, "guardian"));
                _s.LastMode = mode; _s.LastChangeId = cfg.Protection.ChangeId; Save();
                modeChanged = true;
            }
        }
        if (modeChanged)
        {
            _log.LogInformation("Protection mode changed: {From} -> {To}", from, mode);
            if (mode == "guardian") _wiper.WipeAlerts();
            else _evidence?.Clear();
        }
        bool membersChanged = EvaluateMembership(cfg);
        if (modeChanged | added | membersChanged) Changed?.Invoke();
    }

    /// <summary>The set of chosen people changed on the PC: the device screen shows it until acknowledged. The first call sets the baseline.</summary>
    private bool EvaluateMembership(AgentConfig raw)
    {
        var key = SharedPc.MembershipKey(raw);
        lock (_gate)
        {
            if (_s.LastMembership is null) { _s.LastMembership = key; Save(); return false; }
            if (_s.LastMembership == key) return false;
            _s.LastMembership = key;
            if (!_s.PendingMembers.Any(p => p.Key == key))
                _s.PendingMembers.Add(new MembersNotice(key, [.. SharedPc.Names(raw)], _o.Clock().ToUnixTimeMilliseconds()));
            Save();
            return true;
        }
    }

    /// <summary>
    /// Refresh the config from the server, then, if the authority is still revoked: in graduated only notify,
    /// otherwise remove the local alerts. A network error does not stop the decision.
    /// </summary>
    public async Task OnAuthorityRevokedAsync(CancellationToken ct)
    {
        try { if (_sync is not null) await _sync.RefreshAsync(ct); }
        catch (OperationCanceledException) { throw; }
        catch (Exception) { /* the decision is made by _status.AuthorityRevoked */ }
        if (_status.AuthorityRevoked || ConsentPolicy.IsRevoked(_cfg.Raw))
        {
            if (ProtectionPolicy.IsGraduated(_cfg.Raw)) { Changed?.Invoke(); return; }
            _log.LogInformation("Guardian authority revoked: local alerts removed");
            _wiper.WipeAlerts();
        }
    }

    /// <summary>
    /// The device has been unpaired: the local data, the protection state and the uninstall rule are removed.
    /// </summary>
    public void OnUnpaired()
    {
        _log.LogInformation("Device unpaired: local alerts, kept evidence and protection state removed");
        _wiper.WipeAll();
        lock (_gate) { _s = new State(); try { File.Delete(_path); } catch (Exception) { } }
        _rules.Clear();
        Changed?.Invoke();
    }

    /// <summary>
    /// The graduation's claim window ended without being used (CloudSpec §9.4):
    /// clear the pairing and reset the config.
    /// Idempotent: called by the start and by the background cycle.
    /// </summary>
    public bool CheckGraduationExpiry()
    {
        var cfg = _cfg.Raw;
        if (!_id.IsPaired || !ProtectionPolicy.IsGraduated(cfg) || !IsExpired(cfg)) return false;
        _log.LogInformation("The claim window of the graduation is over: stopping and wiping local data");
        _id.ClearPairing();
        _cfg.Reset();
        return true;
    }

    public override Task StartAsync(CancellationToken ct)
    {
        // Start recovery: the stored state may carry a revoked consent; outside graduated the local alerts must not
        // survive the restart. Then the mode is evaluated and the expiry checked once, without waiting for the first cycle.
        if (_id.IsPaired && ConsentPolicy.IsRevoked(_cfg.Raw) && !ProtectionPolicy.IsGraduated(_cfg.Raw))
            _wiper.WipeAlerts();
        try { Evaluate(); } catch (Exception) { /* the config change and the background cycle evaluate again */ }
        CheckGraduationExpiry();
        return base.StartAsync(ct);
    }

    private void OnConfirmed(AgentConfig c)
    {
        // A confirmed config refreshes the stored uninstall rule while paired (CloudSpec §9.5).
        if (_id.IsPaired) _rules.Save(UninstallPolicy.RuleOf(c, _id.DeviceId, _o.Clock().ToUnixTimeMilliseconds()));
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // Check the graduation expiry once a minute.
        try
        {
            while (await Task.Delay(TimeSpan.FromMinutes(1), ct).ContinueWith(t => !t.IsCanceled))
                try { CheckGraduationExpiry(); }
                catch (Exception ex) { _log.LogWarning("Expiry check failed ({Type})", ex.GetType().Name); }
        }
        catch (OperationCanceledException) { }
    }

    private sealed class State
    {
        public string? LastMode { get; set; }
        public string LastChangeId { get; set; } = "";
        public List<ModeNotice> Pending { get; set; } = [];
        public List<string> Acked { get; set; } = [];
        public List<MembersNotice> PendingMembers { get; set; } = [];
        public List<string> AckedMembers { get; set; } = [];
        public long GraduationNoticeAckedFor { get; set; }
        public long GraduatedShownFor { get; set; }
        public string? LastMembership { get; set; }
    }
}
