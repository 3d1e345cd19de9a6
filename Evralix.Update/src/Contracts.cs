namespace Evralix.Update;

// Interfaces and enums the update core names, written from their callers.

public interface IUpdateLog
{
    void Info(string message);
    void Warn(string message);
    void Error(string message, Exception? ex = null);
}

/// <summary>Fault-injection points; production is <see cref="NoFaults"/>.</summary>
public interface IFaults
{
    void At(string point);
}

public interface IClock
{
    DateTimeOffset UtcNow { get; }
}

public interface IPlatform
{
    long FreeDiskBytes(string path);
    bool IsMetered { get; }
    int OsBuild { get; }
}

/// <summary>Opens a release package at a byte offset (a ranged request when offset &gt; 0).</summary>
public interface IPackageSource
{
    Task<PackageStream> OpenAsync(string path, long offset, CancellationToken ct);
}

public interface IUpdateTransport : IPackageSource
{
    Task<CheckResponse> CheckAsync(CheckRequest request, DeviceCredential? credential, CancellationToken ct);
}

public interface IEventReporter
{
    void Report(ServiceExitEvent e);
}

/// <summary>The updater's end of the agent link.</summary>
public interface IAgentLink : IDisposable
{
    event Action<AgentEvent>? Event;
    IReadOnlyList<AgentSnapshot> Connected { get; }
    void PublishStatus(UpdateStatusInfo status);
    Task<bool> RequestQuitAsync(string reason, TimeSpan timeout, CancellationToken ct);
}

public interface IChildRunner
{
    Task<int> RunAsync(string exePath, string arguments, CancellationToken ct);
}

public interface ISecretStore
{
    DeviceCredential? Load();
    void Save(DeviceCredential credential);
}

public interface ISessionProbe
{
    IReadOnlyList<InteractiveSession> SignedInSessions();
}

public enum SessionReadiness { Ready, NotReady }

public enum ManifestKind { Release, Rollback }

public enum Mode { Normal, Degraded }

/// <summary>Pending-update phases, in the order they are passed.</summary>
public enum Phase { Download, Extract, Ready, Switching, Starting }

public enum VerifyFailure
{
    None, MalformedEnvelope, UnsupportedSchema, UnsupportedAlg, UnknownKeyId, RevokedKey, MalformedSignature,
    BadSignature, PayloadNotUtf8, PayloadNotJson, KeyringThreshold, KeyNotValidNow, NoRoots, NoKeyring,
    KeyringExpired, BadKeyId,
    NoValidSignature = BadSignature, BelowThreshold = KeyringThreshold,
}

public enum DownloadStatus { Completed, Paused, Incomplete }

public enum BudgetKind { Go, Pause }

/// <summary>The link raises Connected/LastSeen; the engine reads them as Hello/Status.</summary>
public enum AgentEventKind
{
    Connected, Hello = Connected, LastSeen, Status = LastSeen, Disconnected, Bye, LaunchExit, CheckNow,
}
