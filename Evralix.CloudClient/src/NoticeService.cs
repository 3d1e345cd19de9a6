using System.Text.Json;
using Evralix.Core;
using Microsoft.Extensions.Logging;

namespace Evralix.CloudClient;

/// <summary>Tracks the child notice locally: which version was shown and acknowledged, with receipts queued for upload.</summary>
public sealed class NoticeService : IChildNoticeState
{
    private sealed class Model
    {
        public string ShownSha256 { get; set; } = "";
        public string ShownVersion { get; set; } = "";
        public string AckSha256 { get; set; } = "";
        public List<Receipt> Unsent { get; set; } = [];
    }

    public sealed record Receipt(string Type, string Detail, long Ts);

    private readonly CloudApi _api; private readonly ConfigProvider _cfg; private readonly CloudOptions _o;
    private readonly ILogger<NoticeService>? _log;
    private readonly string _statePath, _noticePath;
    private readonly object _gate = new();
    private readonly SemaphoreSlim _flush = new(1, 1);
    private Model _m = new();
    private ChildNotice? _cached;

    public NoticeService(CloudApi api, ConfigProvider cfg, CloudOptions o, ILogger<NoticeService>? log = null)
    { _api = api; _cfg = cfg; _o = o; _log = log; _statePath = Path.Combine(o.DataDirectory, "notice-state.json"); _noticePath = Path.Combine(o.DataDirectory, "notice.json");
      try { if (File.Exists(_statePath)) _m = JsonSerializer.Deserialize<Model>(File.ReadAllText(_statePath)) ?? new(); } catch (Exception) { }
      try { if (File.Exists(_noticePath)) _cached = JsonSerializer.Deserialize<ChildNotice>(File.ReadAllText(_noticePath), EvralixJson.Options); } catch (Exception) { }
    }

    public event Action? Changed;
    public ChildNotice? Cached { get { lock (_gate) return _cached; } }
    public bool Shown { get { lock (_gate) return _m.ShownSha256.Length > 0; } }
    public string ShownSha256 { get { lock (_gate) return _m.ShownSha256; } }
    public int UnsentReceipts { get { lock (_gate) return _m.Unsent.Count; } }

    public async Task<ChildNotice?> RefreshAsync(CancellationToken ct = default)
    {
        var r = await _api.GetNoticeAsync(ct);
        if (r.Ok && r.Value is { Sha256.Length: > 0 } n) { lock (_gate) { _cached = n; try { File.WriteAllText(_noticePath, JsonSerializer.Serialize(n, EvralixJson.Options)); } catch (IOException) { } } Changed?.Invoke(); return n; }
        return Cached;
    }

    public bool NeedsShowing(ChildNotice n) { lock (_gate) return _m.ShownSha256 != n.Sha256; }
    public bool TeenAckRequired(ChildNotice n) => n.TeenAckRequired || _cfg.Raw.Consent.TeenAckRequired || (ProtectionPolicy.Mode(_cfg.Raw) == "self" && !ProtectionPolicy.IsGraduated(_cfg.Raw));
    public bool NeedsTeenAck(ChildNotice n) { lock (_gate) return TeenAckRequired(n) && _m.AckSha256 != n.Sha256; }
    /// <summary>Used at pairing, where the notice was already shown and accepted: marks the current
    /// notice as shown and acknowledged without queuing receipts, so later changes prompt again.</summary>
    public void RecordAcceptedAtPairing(string sha256, string version)
    {
        lock (_gate) { _m.ShownSha256 = sha256; _m.ShownVersion = version; _m.AckSha256 = sha256; Save(); }
        Changed?.Invoke();
    }
    public bool AwaitingAck { get { var n = Cached; return n is not null && NeedsTeenAck(n); } }

    public async Task RecordShownAsync(ChildNotice n, CancellationToken ct = default)
    {
        lock (_gate) { _m.ShownSha256 = n.Sha256; _m.ShownVersion = n.Version; Queue(new Receipt("child_notice_shown", n.Sha256, _o.Clock().ToUnixTimeMilliseconds())); }
        Changed?.Invoke(); await FlushReceiptsAsync(ct);
    }
    public async Task RecordTeenAckAsync(ChildNotice n, CancellationToken ct = default)
    {
        lock (_gate) { _m.AckSha256 = n.Sha256; Queue(new Receipt("teen_ack", n.Sha256, _o.Clock().ToUnixTimeMilliseconds())); }
        Changed?.Invoke(); await FlushReceiptsAsync(ct);
    }

    private void Queue(Receipt r) { _m.Unsent.Add(r); Save(); }

    /// <summary>One flush at a time (a shown notice and the heartbeat both flush), so no receipt is sent twice.</summary>
    public async Task FlushReceiptsAsync(CancellationToken ct = default)
    {
        await _flush.WaitAsync(ct);
        try { await FlushAsync(ct); }
        finally { _flush.Release(); }
    }

    private async Task FlushAsync(CancellationToken ct)
    {
        List<Receipt> snapshot;
        lock (_gate) snapshot = [.._m.Unsent];
        foreach (var r in snapshot)
        {
            bool done;
            try
            {
                var res = await _api.PostEventResultAsync(r.Type, r.Detail, ct, r.Ts);
                done = res.Ok;
                // Refusals a retry cannot fix (400, 413, 422) are logged and dropped so they don't block
                // later receipts; any other failure stops the flush for a later retry.
                if (!done && res.Status is 400 or 413 or 422) { _log?.LogWarning("Receipt {Type} refused ({Status} {Code}); dropped", r.Type, res.Status, res.ErrorCode); try { Telemetry.Warn("event_upload", "receipt_refused_" + (res.ErrorCode ?? res.Status.ToString()), AnalyzeUploader.FieldPath(res.ErrorMessage)); } catch (Exception) { } done = true; }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception) { done = false; }
            if (!done) break;
            lock (_gate) { _m.Unsent.Remove(r); Save(); }
        }
    }

    private void Save() { try { File.WriteAllText(_statePath, JsonSerializer.Serialize(_m)); } catch (IOException) { _log?.LogWarning("Could not persist notice state"); } }
}
