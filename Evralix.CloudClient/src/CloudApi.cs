using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Evralix.Core;

namespace Evralix.CloudClient;

/// <summary>
/// The HTTP client of the cloud API. Device calls (api/agent/...) carry the device token as a Bearer
/// credential; public calls (api/public/...) carry none. Every outcome comes back as an <see cref="ApiResult{T}"/>:
/// status 0 for a network failure, the error envelope <c>{"error","message","details"}</c> for a refusal.
/// Pairing, install redeem and an approved sign-in store the identity and apply the config they bring.
/// </summary>
public sealed class CloudApi
{
    private readonly HttpClient _http;
    private readonly CloudOptions _o;
    private readonly DeviceIdentity _id;
    private readonly ConfigProvider? _cfg;

    public CloudApi(CloudOptions o, DeviceIdentity id, CloudStatus status, ConfigProvider? cfg = null)
    {
        _o = o; _id = id; Status = status; _cfg = cfg;
        _http = new HttpClient { BaseAddress = new Uri(o.BaseUrl.TrimEnd('/') + "/"), Timeout = o.Timeout };
    }

    public CloudStatus Status { get; }

    // ---- pairing -----------------------------------------------------------------------------

    public async Task<ApiResult<PairResponse>> PairAsync(string code, string? deviceName = null, CancellationToken ct = default, string? noticeSha256 = null)
        => Paired(await SendAsync<PairResponse>(HttpMethod.Post, "api/public/pair",
            new { code = code.Replace("-", ""), name = deviceName ?? Environment.MachineName, noticeSha256 }, false, null, ct));

    public Task<ApiResult<InstallPeek>> InstallPeekAsync(TicketRef ticket, CancellationToken ct = default)
        => SendAsync<InstallPeek>(HttpMethod.Post, "api/public/install/peek", Ticket(ticket, null), false, null, ct);

    public async Task<ApiResult<PairResponse>> RedeemAsync(TicketRef ticket, string? noticeSha256, CancellationToken ct = default)
        => Paired(await SendAsync<PairResponse>(HttpMethod.Post, "api/public/install/redeem", Ticket(ticket, noticeSha256), false, null, ct));

    public Task<ApiResult<DeviceAuthStart>> DeviceAuthStartAsync(CancellationToken ct = default)
        => SendAsync<DeviceAuthStart>(HttpMethod.Post, "api/public/device-auth/start", new { name = Environment.MachineName }, false, null, ct);

    public async Task<ApiResult<DeviceAuthPoll>> DeviceAuthPollAsync(string deviceCode, string? noticeSha256, CancellationToken ct = default)
    {
        var r = await SendAsync<DeviceAuthPoll>(HttpMethod.Post, "api/public/device-auth/poll", new { deviceCode, noticeSha256 }, false, null, ct);
        if (r is { Ok: true, Value: { Status: "approved", DeviceId.Length: > 0, DeviceToken.Length: > 0 } p }) Save(p.DeviceId!, p.DeviceToken!, p.Config);
        return r;
    }

    /// <summary>Drops this PC's link (before linking it again).</summary>
    public void ForgetPairing() => _id.ClearPairing();

    private ApiResult<PairResponse> Paired(ApiResult<PairResponse> r)
    {
        if (r is { Ok: true, Value: { } v }) Save(v.DeviceId, v.DeviceToken, v.Config);
        return r;
    }

    private void Save(string deviceId, string token, AgentConfig? cfg)
    {
        _id.SetPairing(deviceId, token);
        if (cfg is not null) _cfg?.Apply(cfg);
    }

    private static Dictionary<string, string?> Ticket(TicketRef t, string? noticeSha256) =>
        new() { [t.BodyKey] = t.Value, ["noticeSha256"] = noticeSha256 };

    // ---- notices, events, config ----------------------------------------------------------------

    public Task<ApiResult<SelfNotice>> GetSelfNoticeAsync(CancellationToken ct = default)
        => SendAsync<SelfNotice>(HttpMethod.Get, "api/public/notice/self", null, false, null, ct);

    public Task<ApiResult<ChildNotice>> GetNoticeAsync(CancellationToken ct = default) => Get<ChildNotice>("api/agent/notice", null, ct);

    public Task<ApiResult<JsonElement>> PostEventResultAsync(string type, string detail, CancellationToken ct = default, long? ts = null)
        => Post("api/agent/event-results", new { type, detail, ts = ts ?? _o.Clock().ToUnixTimeMilliseconds() }, ct);

    /// <summary>The config, or 304 when <paramref name="etag"/> still matches.</summary>
    public Task<ApiResult<AgentConfig>> GetConfigAsync(string? etag, CancellationToken ct = default) => Get<AgentConfig>("api/agent/config", etag, ct);

    public Task<ApiResult<AgentConfig>> GetConfigUnconditionalAsync(CancellationToken ct = default) => GetConfigAsync(null, ct);

    /// <summary>The profile document as sent (<c>{version, profiles}</c>).</summary>
    public Task<ApiResult<string>> GetProfilesAsync(string? etag, CancellationToken ct = default) => Get<string>("api/agent/profiles", etag, ct);

    /// <summary>The signed app-inclusion envelope as sent.</summary>
    public Task<ApiResult<string>> GetAppsSnapshotAsync(string? etag, CancellationToken ct = default) => Get<string>("api/agent/apps", etag, ct);

    public Task<ApiResult<ClaimCodeResponse>> RequestClaimCodeAsync(CancellationToken ct = default)
        => SendAsync<ClaimCodeResponse>(HttpMethod.Post, "api/agent/graduation/claim-code", new { }, true, null, ct);

    // ---- heartbeat, alerts, evidence ------------------------------------------------------------------

    public Task<ApiResult<HeartbeatResponse>> HeartbeatAsync(object body, CancellationToken ct = default)
        => SendAsync<HeartbeatResponse>(HttpMethod.Post, "api/agent/heartbeat", body, true, null, ct);

    public Task<ApiResult<DeviceAlertsResponse>> GetAlertsAsync(CancellationToken ct = default) => Get<DeviceAlertsResponse>("api/agent/alerts", null, ct);

    public Task<ApiResult<AlertsLog>> GetAlertsLogAsync(CancellationToken ct = default) => Get<AlertsLog>("api/agent/alerts/log", null, ct);

    public Task<ApiResult<EvidenceRequestsResponse>> GetEvidenceRequestsAsync(CancellationToken ct = default)
        => Get<EvidenceRequestsResponse>("api/agent/evidence-requests", null, ct);

    public Task<ApiResult<JsonElement>> PostEvidenceAsync(string requestId, object body, CancellationToken ct = default)
        => Post("api/agent/evidence/" + Uri.EscapeDataString(requestId), body, ct);

    // ---- uploads ------------------------------------------------------------------------------------

    public Task<ApiResult<JsonElement>> PostSightingsAsync(string payloadJson, CancellationToken ct = default) => Post("api/agent/sightings", payloadJson, ct);

    public Task<ApiResult<JsonElement>> PostAnalyzeAsync(string payloadJson, CancellationToken ct = default) => Post("api/agent/analyze", payloadJson, ct);

    public Task<ApiResult<JsonElement>> PostTelemetryAsync(string body, CancellationToken ct = default) => Post("api/agent/telemetry", body, ct);

    public async Task<bool> PostInstallReportAsync(string body, CancellationToken ct = default)
        => (await SendAsync<JsonElement>(HttpMethod.Post, "api/public/install-report", body, false, null, ct)).Ok;

    /// <summary>The guardian PIN checked by the cloud, for <see cref="ParentPinGate"/>.</summary>
    public async Task<PinCheck?> CheckPinAsync(string pin, CancellationToken ct)
    {
        var r = await Post("api/agent/pin/verify", new { pin }, ct).ConfigureAwait(false);
        return r.Ok ? new PinCheck(PinCheckOutcome.Ok)
            : r.ErrorCode == "pin_wrong" ? new PinCheck(PinCheckOutcome.Wrong)
            : r.Status == 429 ? new PinCheck(PinCheckOutcome.Locked, r.RetryAfter)
            : new PinCheck(PinCheckOutcome.Unavailable);
    }

    // ---- transport --------------------------------------------------------------------------------

    private Task<ApiResult<T>> Get<T>(string path, string? etag, CancellationToken ct) => SendAsync<T>(HttpMethod.Get, path, null, true, etag, ct);

    private Task<ApiResult<JsonElement>> Post(string path, object body, CancellationToken ct) => SendAsync<JsonElement>(HttpMethod.Post, path, body, true, null, ct);

    /// <summary>A string body is sent verbatim as JSON; any other body is serialized.</summary>
    private async Task<ApiResult<T>> SendAsync<T>(HttpMethod method, string path, object? body, bool device, string? etag, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(method, path);
        if (body is not null)
            req.Content = new StringContent(body as string ?? JsonSerializer.Serialize(body, EvralixJson.Options), Encoding.UTF8, "application/json");
        if (device && _id.Token is { Length: > 0 } token) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (etag is not null) req.Headers.TryAddWithoutValidation("If-None-Match", etag);

        HttpResponseMessage res;
        try { res = await _http.SendAsync(req, ct).ConfigureAwait(false); }
        catch (Exception ex) when (!ct.IsCancellationRequested && ex is HttpRequestException or IOException or OperationCanceledException)
        { return new ApiResult<T>(0, default, null, null, ex.Message); }

        using (res)
        {
            int status = (int)res.StatusCode;
            string text = res.Content is null ? "" : await res.Content.ReadAsStringAsync().ConfigureAwait(false);
            TimeSpan? retry = res.Headers.RetryAfter is { } ra ? ra.Delta ?? ra.Date - _o.Clock() : null;
            string? tag = res.Headers.ETag?.ToString();
            if (status is >= 200 and < 300 or 304) Status.NoteSuccess();
            else if (status == 401 && device) Status.NoteUnauthorized();

            if (status is >= 200 and < 300)
            {
                if (typeof(T) == typeof(string)) return new ApiResult<T>(status, (T)(object)text, retry, null, null, tag);
                try { return new ApiResult<T>(status, text.Length == 0 ? default : JsonSerializer.Deserialize<T>(text, EvralixJson.Options), retry, null, null, tag); }
                catch (JsonException ex) { return new ApiResult<T>(status, default, retry, "bad_response", ex.Message, tag); }
            }

            string? code = null, message = null;
            JsonElement? details = null;
            try
            {
                using var doc = JsonDocument.Parse(text);
                var root = doc.RootElement;
                if (root.ValueKind == JsonValueKind.Object)
                {
                    code = Str(root, "error");
                    message = Str(root, "message") ?? Str(root, "error_description");
                    if (root.TryGetProperty("details", out var d)) details = d.Clone();
                }
            }
            catch (JsonException) { }
            if (status == 401 && device && code == "device_revoked") Status.SetAuthorityRevoked(true);
            return new ApiResult<T>(status, default, retry, code, message, tag) { ErrorDetails = details };
        }
    }

    private static string? Str(JsonElement o, string name) =>
        o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
