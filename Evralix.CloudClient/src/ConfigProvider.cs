using System.Text.Json;
using Evralix.Core;
using Evralix.Storage;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Evralix.CloudClient;

public interface IConfigProvider
{
    AgentConfig Current { get; }
}

/// <summary>The local state of the child notice (implemented by <see cref="NoticeService"/>).</summary>
public interface IChildNoticeState { }

/// <summary>
/// The device's config: <see cref="Raw"/> as the cloud last sent it (cached protected in <c>config.dat</c> with its ETag),
/// and <see cref="Current"/>, the same clamped by consent, the local stop and the sources disabled since.
/// </summary>
public sealed class ConfigProvider : IConfigProvider
{
    private sealed record Cached(AgentConfig Config, string? ETag);

    private readonly string _path;
    private readonly object _gate = new();
    private readonly HashSet<string> _disabled = new();
    private AgentConfig _raw = new();
    private AgentConfig? _current;
    private string? _etag;
    private bool _stopped;

    public ConfigProvider(CloudOptions o)
    {
        _path = Path.Combine(o.DataDirectory, "config.dat");
        var raw = SecretProtector.ReadProtected(_path);
        try
        {
            if (raw is not null && JsonSerializer.Deserialize<Cached>(raw, EvralixJson.Options) is { Config: { } c } k)
            { _raw = c; _etag = k.ETag; HasCachedConfig = true; }
        }
        catch (JsonException) { }
    }

    /// <summary>Raised with <see cref="Current"/> after any change.</summary>
    public event Action<AgentConfig>? Changed;
    /// <summary>Raised with the raw config each time the cloud sends one.</summary>
    public event Action<AgentConfig>? Confirmed;

    public AgentConfig Raw { get { lock (_gate) return _raw; } }
    public AgentConfig Current { get { lock (_gate) return _current ??= ConsentPolicy.Effective(_raw, _stopped, _disabled.ToArray()); } }
    public bool HasCachedConfig { get; private set; }
    public string? ETag { get { lock (_gate) return _etag; } }

    /// <summary>A config from the cloud: cached, and the sources disabled before are live again.</summary>
    public void Apply(AgentConfig cfg, string? etag = null)
    {
        lock (_gate)
        {
            _raw = cfg; _etag = etag; _current = null; _disabled.Clear(); HasCachedConfig = true;
            try { SecretProtector.WriteProtected(_path, JsonSerializer.SerializeToUtf8Bytes(new Cached(cfg, etag), EvralixJson.Options)); }
            catch (Exception ex) when (ex is IOException or System.Security.Cryptography.CryptographicException or UnauthorizedAccessException) { }
        }
        Confirmed?.Invoke(cfg);
        Changed?.Invoke(Current);
    }

    public void SetStopped(bool stopped) => Update(() => { if (_stopped == stopped) return false; _stopped = stopped; return true; });

    public void DisableSource(string source) => Update(() => _disabled.Add(source));

    /// <summary>Back to the defaults, with the cache removed.</summary>
    public void Reset() => Update(() =>
    {
        _raw = new AgentConfig(); _etag = null; _disabled.Clear(); HasCachedConfig = false;
        try { File.Delete(_path); } catch (Exception) { }
        return true;
    });

    private void Update(Func<bool> change)
    {
        lock (_gate) { if (!change()) return; _current = null; }
        Changed?.Invoke(Current);
    }
}

/// <summary>Fetches the config when it may have changed; a 304 keeps the cached one.</summary>
public sealed class ConfigSync
{
    private readonly CloudApi _api;
    private readonly ConfigProvider _cfg;

    public ConfigSync(CloudApi api, ConfigProvider cfg) { _api = api; _cfg = cfg; }

    /// <summary>True when the config was had: a new one (200) or the cached one still current (304).</summary>
    public async Task<bool> RefreshAsync(CancellationToken ct)
    {
        var r = await _api.GetConfigAsync(_cfg.ETag, ct);
        if (r is { Ok: true, Value: { } c })
        {
            _cfg.Apply(c, r.ETag);
            // A config whose authority is active again lifts a revocation (by a 401 device_revoked or the stop command).
            if (c.Consent.Authority == "active") _api.Status.SetAuthorityRevoked(false);
        }
        return r.Ok || r.NotModified;
    }
}

/// <summary>Fetches the capture profiles and hands them to the local profile store.</summary>
public sealed class ProfileSync
{
    private readonly CloudApi _api;
    private readonly IServiceProvider _sp;
    private readonly ILogger<ProfileSync>? _log;
    private string? _etag;

    public ProfileSync(CloudApi api, IServiceProvider sp, ILogger<ProfileSync>? log = null) { _api = api; _sp = sp; _log = log; }

    public async Task SyncAsync(bool force, CancellationToken ct)
    {
        var r = await _api.GetProfilesAsync(force ? null : _etag, ct);
        if (!r.Ok || string.IsNullOrEmpty(r.Value)) return;
        int version = 0;
        try { using var doc = JsonDocument.Parse(r.Value!); if (doc.RootElement.TryGetProperty("version", out var v)) v.TryGetInt32(out version); }
        catch (JsonException) { return; }
        if (ProfileStoreBridge.TryPush(_sp, version, r.Value!, _log)) _etag = r.ETag;
    }
}

/// <summary>Fetches the signed app-inclusion snapshot and hands it to <see cref="IAppSnapshotSink"/>.</summary>
public sealed class AppsSnapshotSync
{
    private readonly CloudApi _api;
    private readonly IServiceProvider _sp;
    private readonly ILogger<AppsSnapshotSync>? _log;
    private string? _etag;

    public AppsSnapshotSync(CloudApi api, IServiceProvider sp, ILogger<AppsSnapshotSync>? log = null) { _api = api; _sp = sp; _log = log; }

    public async Task SyncOnceAsync(bool force, CancellationToken ct)
    {
        if (_sp.GetService<IAppSnapshotSink>() is not { } sink) return;
        var r = await _api.GetAppsSnapshotAsync(force ? null : _etag, ct);
        if (!r.Ok || string.IsNullOrEmpty(r.Value)) return;
        var res = sink.Update(r.Value!, r.ETag);
        if (res.Accepted) _etag = r.ETag;
        else _log?.LogWarning("App snapshot not taken: {Reason}", res.Reason);
    }
}
