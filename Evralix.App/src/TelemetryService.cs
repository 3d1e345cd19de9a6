/*
 * Runs in the background, sending the agent's own telemetry to the cloud through the shared
 * Telemetry.Hub. After a 60-second delay it loops every 15 minutes: first the one-shot install
 * funnel reports, then one batch upload, then a save of the hub to disk. FlushAsync clears the hub
 * when diagnostics are off. Before taking its snapshot it adds update-status changes, plus health
 * gauges once a day, to the hub. A refused batch is halved until a single record can be dropped,
 * and transport or server failures set a back-off deadline. StopAsync makes one last flush,
 * limited to four seconds, that ignores the back-off.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Evralix.CloudClient;
using Evralix.Core;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Evralix.App;

/// <summary>The agent's self-reporting. Off when the device is unpaired or diagnostics are
/// disabled. Pending events are uploaded in batches, with back-off after failures and
/// per-record rejection handling.</summary>
public sealed class TelemetryService : BackgroundService
{
    /// <summary>
    /// Time between rounds in ExecuteAsync; the first round starts only after a separate fixed
    /// 60-second delay.
    /// </summary>
    public static readonly TimeSpan Interval = TimeSpan.FromMinutes(15);
    private const int MaxBatch = 50;               // batches are at most 50
    private readonly CloudApi _api;
    private readonly DeviceIdentity _id;
    private readonly ConfigProvider _cfg;
    private readonly IHealthMonitor _health;
    private readonly ILogger<TelemetryService> _log;
    /// <summary>
    /// Consecutive failed uploads, capped at 6, used to size the back-off; only a successful upload
    /// resets it, and 400/413 refusals leave it unchanged.
    /// </summary>
    private int _failures;
    private readonly IUpdateStatusSource? _updates;
    /// <summary>
    /// _lastUpdState is overwritten on every round whether or not it was reported, so a state of
    /// concern is reported again only after it changes away and comes back.
    /// </summary>
    private string? _lastUpdError, _lastUpdState;      // the last update failure recorded (dedupe)

    /// <summary>
    /// Counts successful batch uploads, not events.
    /// </summary>
    public int Sent { get; private set; }
    /// <summary>
    /// Current cap on events per upload, halved after a 400/413 refusal of a multi-record batch and
    /// restored to MaxBatch after a success or a dropped record.
    /// </summary>
    private int _batchSize = MaxBatch;
    /// <summary>
    /// FlushAsync does nothing before this deadline; StopAsync clears it for the final flush.
    /// </summary>
    private DateTimeOffset _notBefore = DateTimeOffset.MinValue;
    /// <summary>
    /// Starts at MinValue, so health is recorded on the first flush that passes the diagnostics and
    /// pairing checks.
    /// </summary>
    private DateTimeOffset _nextHealth = DateTimeOffset.MinValue;

    /// <summary>
    /// updates may be null, in which case NoteUpdate never records anything.
    /// </summary>
    public TelemetryService(CloudApi api, DeviceIdentity id, ConfigProvider cfg, IHealthMonitor health, ILogger<TelemetryService> log, IUpdateStatusSource? updates = null)
    {
        _api = api;
        _id = id;
        _cfg = cfg;
        _health = health;
        _log = log;
        _updates = updates;
    }

    // ---- event → upload record ------------------------------------------------

    /// <summary>Builds the upload body from the events in hand.</summary>
    public static string Body(IReadOnlyList<TelemetryEvent> events, IReadOnlyDictionary<string, object?> env)
    {
        // Any non-null value becomes its invariant-culture string; a missing key or a null value
        // gives null, which Compact then removes.
        string? S(string k) => env.TryGetValue(k, out var v) && v is not null
            ? Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) : null;
        // Parses through the string form, so a value like "3.5" or "n/a" gives null and the field
        // is left out of the body.
        long? I(string k) => env.TryGetValue(k, out var v) && v is not null
            && long.TryParse(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture),
                System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var l) ? l : null;
        // Only actual bool values count; a string "true" gives null.
        bool? B(string k) => env.TryGetValue(k, out var v) && v is bool b ? b : null;
        // Falls back to the runtime OS architecture, lowercased, e.g. X64 becomes "x64"; the same
        // value is repeated in every event's os block.
        var arch = (S("arch") ?? RuntimeInformation.OSArchitecture.ToString()).ToLowerInvariant();
        var version = S("agentVersion") ?? CloudOptions.DetectVersion();
        var osBuild = S("osBuild");

        // Compact is applied to env, os, cpu, each GPU and each event, but not to the top level or
        // the per-event os block, whose build defaults to "". At most the first 4 GPUs are sent. A
        // displays entry appears only when both screenW and screenH parse, with dpi defaulting to
        // 96.
        var body = new Dictionary<string, object?>
        {
            ["batchId"] = BatchId(events),
            ["env"] = Compact(new Dictionary<string, object?>
            {
                ["agentVersion"] = version,
                ["locale"] = S("locale"),
                ["tzOffsetMin"] = I("tzOffsetMin"),
                ["dotnet"] = S("dotnet"),
                ["webview2"] = S("webview2"),
                ["os"] = Compact(new Dictionary<string, object?>
                {
                    ["name"] = S("osName"),
                    ["build"] = osBuild,
                    ["ubr"] = I("osUbr"),
                    ["edition"] = S("osEdition"),
                    ["display"] = S("osDisplay"),
                    ["arch"] = arch,
                }),
                ["cpu"] = Compact(new Dictionary<string, object?>
                {
                    ["model"] = S("cpu"),
                    ["logical"] = I("cores"),
                }),
                ["gpu"] = env.TryGetValue("gpus", out var gpus) && gpus is IEnumerable<string> g
                    ? g.Take(4).Select(x =>
                    {
                        // "name driver" is sent as two fields.
                        var sep = x.LastIndexOf(' ');
                        // The driver is the last space-separated token when it has only digits and
                        // dots and at least one digit, e.g. "Adapter X 31.0.15" gives name
                        // "Adapter X", driver "31.0.15", while "Adapter 4090X" stays whole; sep >
                        // 0 ignores a leading space.
                        var hasDrv = sep > 0 && x[(sep + 1)..].Any(char.IsDigit) && x[(sep + 1)..].All(ch => char.IsDigit(ch) || ch == '.');
                        return Compact(new Dictionary<string, object?>
                        {
                            ["name"] = hasDrv ? x[..sep] : x,
                            ["driver"] = hasDrv ? x[(sep + 1)..] : null,
                        });
                    }).ToArray()
                    : null,
                ["displays"] = I("screenW") is { } w && I("screenH") is { } h
                    ? new[] { new Dictionary<string, object?> { ["w"] = w, ["h"] = h, ["dpi"] = I("dpi") ?? 96L } }
                    : null,
                ["displayCount"] = I("displays"),
                ["serviceInstalled"] = B("serviceInstalled"),
                ["elevated"] = B("elevated"),
                ["onBattery"] = B("onBattery"),
                ["uptimeSec"] = I("uptimeSec"),
                ["ramMb"] = I("ramMb"),
                ["ramFreeMb"] = I("ramFreeMb"),
                ["procMemMb"] = I("procMemMb"),
                ["diskFreeMb"] = I("diskFreeMb"),
            }),
            ["events"] = events.Select(e => Compact(new Dictionary<string, object?>
            {
                ["sig"] = e.Sig,
                ["kind"] = e.Kind,
                ["component"] = e.Component,
                ["code"] = e.Code,
                ["count"] = e.Count,
                ["firstAt"] = e.FirstAt,
                ["lastAt"] = e.LastAt,
                ["exType"] = e.ExType,
                ["where"] = e.Where,
                ["detail"] = e.Detail,
                ["message"] = e.Message,
                ["stack"] = e.Stack,
                ["inner"] = e.Inner is { Count: > 0 } inner
                    ? inner.Select(i => new Dictionary<string, object?> { ["exType"] = i.Type, ["message"] = i.Message }).ToArray()
                    : null,
                ["breadcrumbs"] = e.Breadcrumbs is { Count: > 0 } bc ? bc : null,
                ["hresult"] = e.Hr,
                ["extra"] = e.Extra is { Count: > 0 } extra ? extra : null,
                ["version"] = version,
                ["os"] = new Dictionary<string, object?> { ["build"] = osBuild ?? "", ["arch"] = arch },
            })).ToArray(),
        };
        // Values typed as object are serialized by their runtime type, so the nested dictionaries
        // and arrays come out as JSON objects and arrays.
        return JsonSerializer.Serialize(body);
    }

    /// <summary>Removes the null-valued keys from a JSON object (the wire has no nulls).</summary>
    private static Dictionary<string, object?> Compact(Dictionary<string, object?> d)
        => d.Where(kv => kv.Value is not null).ToDictionary(kv => kv.Key, kv => kv.Value)!;

    /// <summary>SHA-256("sig|count|lastAt\n…") — the same set of events → the same
    /// batchId → server dedupe.</summary>
    public static string BatchId(IReadOnlyList<TelemetryEvent> events)
    {
        // Order matters: the same events in another order, or with a changed count or lastAt,
        // produce a different id.
        var sig = string.Join("\n", events.Select(e => $"{e.Sig}|{e.Count}|{e.LastAt}"));
        // The first 32 hex characters (128 bits) of the hash, lowercased, after the "tb" prefix,
        // give a 34-character id.
        return "tb" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sig)))[..32].ToLowerInvariant();
    }

    // ---- one-shot reports ------------------------------------------------------

    /// <summary>The installation funnel. Reports the steps `firstrun` and `paired` once each
    /// (remembered in a marker file in the data folder; a failed report is retried on the
    /// next round). The step `paired` waits until the agent is paired with the cloud and
    /// is sent only with diagnostics on.</summary>
    public async Task ReportFunnelAsync(string? installDir, CancellationToken ct)
    {
        // Every failure except cancellation is swallowed, so a funnel problem never keeps the
        // round from flushing.
        try
        {
            installDir ??= InstallPaths.RootOf(InstallPaths.LauncherOrSelf);
            var idFile = Path.Combine(installDir, "install-id.txt");
            // With no id file, or an id outside 16–64 characters after trimming, nothing is
            // reported in this round or any later round until a valid file appears.
            if (!File.Exists(idFile)) return;
            var installId = File.ReadAllText(idFile).Trim();
            if (installId.Length is < 16 or > 64) return;

            // Holds a JSON array of the step names the server has already accepted.
            var marker = Path.Combine(EvralixPaths.DataDir, "install-funnel.json");
            var done = new HashSet<string>();
            // A missing, unreadable or corrupt marker counts as empty, so both steps may be sent
            // again.
            try { if (File.Exists(marker)) foreach (var s in JsonSerializer.Deserialize<string[]>(File.ReadAllText(marker)) ?? []) done.Add(s); }
            catch { }

            foreach (var step in new[] { "firstrun", "paired" })
            {
                if (done.Contains(step)) continue;
                // firstrun has neither the pairing check nor the diagnostics check and goes out as
                // soon as an install id exists; paired needs both pairing and diagnostics.
                if (step == "paired" && !_id.IsPaired) continue;
                if (!_cfg.Current.Policy.Diagnostics && step == "paired") continue;

                var env = TelemetryEnv.Collect(onBattery: false);
                // Only string values are used; any other type is passed on as null.
                string? OS(string k) => env.TryGetValue(k, out var v) ? v as string : null;
                var body = InstallReportBody(installId, step, null, CloudOptions.DetectVersion(), OS("osBuild"), OS("webview2"));
                // The marker is rewritten only after the server accepts the step, so a failed post
                // is retried on the next 15-minute round.
                if (await _api.PostInstallReportAsync(body, ct).ConfigureAwait(false))
                {
                    done.Add(step);
                    File.WriteAllText(marker, JsonSerializer.Serialize(done.ToArray()));
                }
            }
        }
        catch (OperationCanceledException) { throw; }
        catch { }
    }

    /// <summary>The install funnel report: installId, step, code (empty→"ok"),
    /// installerVersion, os { build, arch }, webview2 { present, bootstrapped }.</summary>
    public static string InstallReportBody(string installId, string step, string? code,
        string installerVersion, string? osBuild, string? webview2Version = null)
        => JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["installId"] = installId, ["step"] = step,
            ["code"] = string.IsNullOrEmpty(code) ? "ok" : code,
            ["installerVersion"] = installerVersion,
            ["os"] = new { build = osBuild ?? "", arch = RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant() },
            ["webview2"] = new { present = !string.IsNullOrEmpty(webview2Version), bootstrapped = false },
        });

    // ---- flush -----------------------------------------------------------------

    /// <summary>Sends the accumulated events. True when something was sent.</summary>
    public async Task<bool> FlushAsync(CancellationToken ct)
    {
        var hub = Telemetry.Hub;
        // With diagnostics off the hub is disabled and its pending events discarded, so nothing
        // collected before is sent once diagnostics are turned back on.
        if (!_cfg.Current.Policy.Diagnostics)
        {
            if (hub.Enabled || hub.Pending > 0) { hub.Enabled = false; hub.Clear(); }
            return false;
        }

        // Collection is switched on whenever diagnostics are on, even while the device is unpaired
        // or backing off, so those events wait in the hub.
        hub.Enabled = true;
        // Returning here also skips the update and health notes, so neither is recorded during
        // back-off.
        if (!_id.IsPaired || DateTimeOffset.UtcNow < _notBefore) return false;

        var now = DateTimeOffset.UtcNow;
        // Update statuses arrive through IUpdateStatusSource, not a report — record them here.
        NoteUpdate();
        // health: once per 24h.
        if (now >= _nextHealth)
        {
            // The deadline moves before the report runs, so a failing health snapshot is not
            // retried until 24 hours later.
            _nextHealth = now.AddHours(24);
            ReportHealth();
        }

        // The snapshot already includes any events just added by NoteUpdate and ReportHealth.
        var pending = hub.Snapshot();
        if (pending.Count == 0) return false;

        // e.g. a refused batch of 50 sets the cap to 25, so the next round sends only the first 25
        // pending events.
        var batch = pending.Take(_batchSize).ToList();  // narrowed halves after a size refusal
        var env = TelemetryEnv.Collect(onBattery: false);
        // One POST per call; the remaining events wait for the next round.
        var r = await _api.PostTelemetryAsync(Body(batch, env), ct).ConfigureAwait(false);
        if (r.Ok)
        {
            // Only the events that were sent are removed, then the hub is saved so they are not
            // sent again after a restart.
            hub.Acknowledge(batch);
            hub.Save();
            _failures = 0;
            Sent++;
            _batchSize = MaxBatch;      // back to full batches from the next send
            return true;
        }

        // A refusal changes neither _failures nor _notBefore, so the smaller batch goes out on the
        // next round. Halving runs 50, 25, 12, 6, 3, 1.
        if (r.Status is 400 or 413)
        {
            // A refused batch → halve it;
            // a single record refused → drop it, note `telemetry_upload/event_refused_{code}`.
            var field = AnalyzeUploader.FieldPath(r.ErrorMessage);
            if (batch.Count > 1)
            {
                _batchSize = Math.Max(1, batch.Count / 2);
                _log?.LogInformation("Telemetry batch of {N} refused ({Status} {Code} {Path}); retrying in halves",
                    batch.Count, r.Status, r.ErrorCode, field);
            }
            else
            {
                // A single refused record would block the queue forever, so it is acknowledged as
                // if it had been sent.
                hub.Acknowledge(batch);                 // drop the poison record
                hub.Save();
                _log?.LogWarning("Telemetry event {Component}/{Code} refused ({Status} {Err} {Path}); dropped",
                    batch[0].Component, batch[0].Code, r.Status, r.ErrorCode, field);
                // Otherwise a refused telemetry_upload event would create another one on every
                // round.
                if (batch[0].Component != "telemetry_upload")   // never observe its own upload
                    Telemetry.Warn("telemetry_upload", "event_refused_" + (r.ErrorCode ?? r.Status.ToString()), field);
                _batchSize = MaxBatch;
            }
            return false;
        }

        // Transport / 5xx / timeout → back off.
        _failures = Math.Min(_failures + 1, 6);
        // With no Retry-After, failures 1, 2 and 3 wait 10, 20 and 40 minutes, and 4 or more wait
        // 60; `now` was taken before the upload, so the wait counts from the attempt.
        _notBefore = now + (r.RetryAfter ?? TimeSpan.FromMinutes(Math.Min(60, 5 * Math.Pow(2, _failures))));
        return false;
    }

    /// <summary>Records an update failure (the last error) or a state of concern
    /// (`rolled_back` / `degraded` / `repairing` / `error`) seen in IUpdateStatusSource
    /// into the hub, deduped on the error (or the state).</summary>
    private void NoteUpdate()
    {
        // Exceptions are swallowed so update bookkeeping can never abort a flush.
        try
        {
            var u = _updates?.Current;
            if (u is null) return;
            // An empty error does not clear _lastUpdError, so the same error returning later is
            // not reported again.
            if (!string.IsNullOrEmpty(u.LastError) && u.LastError != _lastUpdError)
            {
                _lastUpdError = u.LastError;
                Telemetry.Update("updater", "error", u.LastError);
            }
            // `is` binds tighter than &&: the state must be one of the four and differ from the
            // last state seen.
            if (u.State is "rolled_back" or "degraded" or "repairing" or "error" && u.State != _lastUpdState)
                Telemetry.Update("updater", u.State);
            _lastUpdState = u.State;
        }
        catch { /* never */ }
    }

    /// <summary>
    /// Collects the monitor's gauges and submission rates into one set of named values and passes
    /// them to Telemetry.Health.
    /// </summary>
    private void ReportHealth()
    {
        try
        {
            var h = _health.Snapshot();
            // TickCount is cast to uint so uptime stays positive after it wraps past int.MaxValue
            // (about 24.9 days); enum states are sent as their numeric values.
            var gauges = new Dictionary<string, double>
            {
                ["uptimeSec"] = (uint)Environment.TickCount / 1000.0,
                ["memMb"] = h.MemMb,
                ["cpuPct"] = h.CpuPct,
                ["captureState"] = (double)h.Capture,
                ["ocrErrors"] = h.OcrErrors,
                ["bufferFrames"] = h.BufferFrames,
                ["pendingWindows"] = h.PendingWindows,
                ["inputState"] = (double)h.Input,
            };
            // Submission rate: last hour / peak / per kind (24h).
            var (last, max, day, byKind) = SubmissionRate.Snapshot(DateTimeOffset.UtcNow);
            gauges["submissionsLastHour"] = last;
            gauges["submissionsMaxPerHour"] = max;
            gauges["submissions24h"] = day;
            // ALL kinds are reported — including the absent ones as 0, so a per-kind trend stays comparable.
            foreach (var kind in new[] { "interim-pause", "max-segment", "segment-end", "session-closed", "urgent" })
                gauges[$"submissions24h_{kind.Replace("-", "_")}"] = byKind.GetValueOrDefault(kind);
            // Only runs if every gauge was gathered; any exception drops the whole day's report.
            Telemetry.Health(gauges);
        }
        catch { /* health is best-effort */ }
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        try
        {
            // Cancellation during this delay or the loop's delay ends up in the outer catch and
            // ends the service quietly.
            await Task.Delay(TimeSpan.FromSeconds(60), ct).ConfigureAwait(false);   // let startup settle
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // Funnel reports come before the flush in each round.
                    await ReportFunnelAsync(null, ct).ConfigureAwait(false);   // one-shot install reports
                    await FlushAsync(ct).ConfigureAwait(false);
                    // Saved every round, even when nothing was sent, so events added since the
                    // last save survive a crash.
                    Telemetry.Hub.Save();                                       // keep remaining events on disk
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception e) { _log.LogDebug("Telemetry flush failed ({Type})", e.GetType().Name); }

                // The wait is the same after success, refusal or failure; back-off is enforced
                // inside FlushAsync.
                await Task.Delay(Interval, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>Best-effort final flush on shutdown (the hub already lives on disk).</summary>
    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        // The base class stops the loop first and waits for ExecuteAsync or the shutdown token, so
        // the final flush does not run alongside a round.
        await base.StopAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Bounded to four seconds, or less if the host's shutdown token fires first.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(TimeSpan.FromSeconds(4));
            // Only the back-off is cleared; the diagnostics and pairing checks still apply.
            _notBefore = DateTimeOffset.MinValue;       // the last events still go out
            await FlushAsync(cts.Token).ConfigureAwait(false);
            // Saved even if the flush failed or timed out, so unsent events stay on disk.
            Telemetry.Hub.Save();
        }
        catch { }
    }
}
