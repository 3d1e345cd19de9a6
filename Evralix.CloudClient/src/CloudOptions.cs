using System.Reflection;
using Evralix.Core;

namespace Evralix.CloudClient;

/// <summary>Where the cloud is and how the client behaves. EVRALIX_API_BASE (test hooks) replaces the base URL.</summary>
public sealed class CloudOptions
{
    public string BaseUrl { get; set; } = TestHooks.Env("EVRALIX_API_BASE") is { Length: > 0 } b ? b : "https://service.example";
    /// <summary>Whether a live answer from the cloud may decide (exit checks, install tickets).</summary>
    public bool TrustLiveCheck { get; set; } = true;
    public string DataDirectory { get; set; } = EvralixPaths.DataDir;
    public Func<DateTimeOffset> Clock { get; set; } = () => DateTimeOffset.UtcNow;
    public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>The agent's version: the entry assembly's informational version, else its assembly version.</summary>
    public static string DetectVersion()
    {
        var a = Assembly.GetEntryAssembly() ?? typeof(CloudOptions).Assembly;
        var v = a.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        return string.IsNullOrEmpty(v) ? a.GetName().Version?.ToString(3) ?? "0.0.0" : v!.Split('+')[0];
    }
}

/// <summary>What the client last learned from the cloud: contact times, a refused credential, a withdrawn authority.</summary>
public sealed class CloudStatus
{
    private readonly Func<DateTimeOffset> _clock;
    private readonly DateTimeOffset _started;
    private bool _revoked;

    public CloudStatus(CloudOptions? o = null) { _clock = o?.Clock ?? (() => DateTimeOffset.UtcNow); _started = _clock(); }

    public bool Unauthorized { get; private set; }
    public bool AuthorityRevoked => _revoked;
    public DateTimeOffset? LastSuccessAt { get; private set; }
    public DateTimeOffset? LastHeartbeatAt { get; private set; }
    public event Action? AuthorityChanged;

    public void SetAuthorityRevoked(bool revoked)
    {
        if (_revoked == revoked) return;
        _revoked = revoked;
        AuthorityChanged?.Invoke();
    }

    public void NoteSuccess() { LastSuccessAt = _clock(); Unauthorized = false; }
    public void NoteUnauthorized() => Unauthorized = true;
    public void NoteHeartbeat() => LastHeartbeatAt = _clock();

    /// <summary>No contact for twice the longest heartbeat interval (counted from start when there was none).</summary>
    public bool IsOffline(int longestSec) =>
        _clock() - (LastSuccessAt ?? _started) > TimeSpan.FromSeconds(2 * Math.Max(1, longestSec) + 30);
}
