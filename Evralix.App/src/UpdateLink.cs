using Evralix.CloudClient;
using Evralix.Core;
using Evralix.Update;
using Evralix.Update.Windows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using TestHooks = Evralix.Core.TestHooks;

namespace Evralix.App;

/// <summary>
/// The agent's end of the self-update subprocess contract: an <see cref="AgentClient"/> on the
/// updater pipe, the busy facts the agent tracks turned into the report's busy answer, and the
/// credential handoff — the device id and device token are passed to the updater whenever the
/// connection opens or the pairing changes.
/// </summary>
public sealed class UpdateLink : IUpdateStatusSource, IDisposable
{
    /// <summary>How long a manual check waits for an answer before it counts as failed.</summary>
    public static readonly TimeSpan CheckAnswerTimeout = TimeSpan.FromSeconds(45);

    private readonly IServiceProvider _sp;
    private readonly ILogger<UpdateLink> _log;
    private AgentClient? _client;
    private int _quitFired;
    private string? _localCheck;
    private readonly DateTimeOffset _started = DateTimeOffset.UtcNow;
    private DateTimeOffset _askedAt = DateTimeOffset.MinValue;

    public UpdateLink(IServiceProvider sp, ILogger<UpdateLink> log)
    {
        _sp = sp;
        _log = log;
    }

    /// <summary>Fires once, when the updater asks this agent to stop.</summary>
    public event Action<string>? QuitRequested;

    /// <summary>What the updater reported, merged with any manual check in progress. <c>None</c> until anything is known.</summary>
    public UpdateStatus Current
    {
        get
        {
            var s = _client?.LastStatus;
            var check = CheckProgress(s);
            if (s != null)
                return new(s.State, s.LastError,
                    s.LastUpdateAtMs is { } ms ? DateTimeOffset.FromUnixTimeMilliseconds(ms) : null,
                    s.UpdaterVersion, check);
            return check == null ? UpdateStatus.None : UpdateStatus.None with { Check = check };
        }
    }

    /// <summary>Raised after every manual check request, whatever its outcome.</summary>
    public event Action? CheckRequested;
    public async Task<bool> CheckNowAsync()
    {
        var now = DateTimeOffset.UtcNow;
        if (now - _askedAt < UpdateEngine.ManualCheckInterval && _localCheck != null) return false;
        _askedAt = now;
        try
        {
            if (_client == null)
            {
                _localCheck = "failed:" + (Disabled || PipeServerCheck.InstallRootOf(AppContext.BaseDirectory) == null
                    ? "not_installed" : "no_updater");
                return false;
            }
            _localCheck = "checking";
            var asked = await _client.RequestCheckNowAsync().ConfigureAwait(false);
            if (!asked) _localCheck = "failed:not_connected";
            _log.LogInformation("Check for updates: {Result}", asked ? "asked the updater" : _localCheck);
            return asked;
        }
        catch (Exception ex)
        {
            _localCheck = "failed:" + ex.GetType().Name.ToLowerInvariant();
            return false;
        }
        finally
        {
            try { CheckRequested?.Invoke(); } catch (Exception) { }
        }
    }

    /// <summary>
    /// The answer this process keeps until the updater's own status says otherwise: a check that has
    /// not been answered for <see cref="CheckAnswerTimeout"/> gets the same visible answer a failed one
    /// gets, and an answer that arrives later overrides a timeout automatically.
    /// </summary>
    private string? CheckProgress(UpdateStatusInfo? s)
    {
        if (_localCheck == null) return s?.Check;
        var now = DateTimeOffset.UtcNow;
        if (now - _askedAt > TimeSpan.FromMinutes(10)) { _localCheck = null; return s?.Check; }
        if (_localCheck.StartsWith("failed:", StringComparison.Ordinal)) return _localCheck;
        var sent = s?.Check;
        if (sent != null)
        {
            var at = s!.CheckedAtMs;
            if (sent == "checking" || (at is not null && at >= _askedAt.ToUnixTimeMilliseconds() - 5000)) return sent;
        }
        return now - _askedAt > CheckAnswerTimeout ? "failed:no_answer" : "checking";
    }

    /// <summary>
    /// E2E: <c>EVRALIX_NO_UPDATER=1</c> keeps the link off entirely — no pipe, no provisioning, no
    /// quit wait — so a test of the agent proper is not entangled with the updater service.
    /// </summary>
    public static bool Disabled => TestHooks.Env("EVRALIX_NO_UPDATER") == "1";

    public void Start()
    {
        if (Disabled || _client != null) return;

        // No install root means no updater to talk to; the agent proper is untouched either way.
        var root = PipeServerCheck.InstallRootOf(AppContext.BaseDirectory);
        if (root == null)
        {
            _log.LogInformation("Not an installed copy: the update link is off");
            return;
        }

        var pipe = TestHooks.Env("EVRALIX_UPDATER_PIPE") ?? "EvralixUpdater";

        // Security events from the update core are reported through telemetry.
        SecurityEvents.Sink ??= (code, detail) => Telemetry.Warn("update_link", code, detail);

        _client = new AgentClient(
            pipe,
            BuildReport,
            fs => PipeServerCheck.Verify(fs, root),
            new LogAdapter(_log));
        _client.QuitRequested += reason =>
        {
            if (Interlocked.Exchange(ref _quitFired, 1) == 1) return;
            _log.LogInformation("The updater asked this agent to stop ({Reason})", reason);
            QuitRequested?.Invoke(reason);
        };

        // Provisioned whenever the connection (re)opens and whenever the device's pairing credential
        // changes.
        _client.Connected += Provision;
        var identity = _sp.GetService<DeviceIdentity>();
        if (identity != null) identity.Changed += Provision;

        _client.Start();
    }

    private void Provision()
    {
        try
        {
            var identity = _sp.GetService<DeviceIdentity>();
            if (identity == null || !identity.IsPaired) return;
            var token = identity.Token;
            if (token != null && _client != null) _ = _client.ProvisionAsync(identity.DeviceId, token);
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Could not hand the device credential to the updater");
        }
    }

    private AgentReport BuildReport()
    {
        string? busy = null;
        try { busy = BusyReason(); } catch (Exception) { }

        // Healthy once past the startup grace period, with a cached config when paired and
        // capture not faulted.
        var paired = false;
        var identityOk = true;
        try
        {
            paired = _sp.GetService<DeviceIdentity>()?.IsPaired ?? false;
            identityOk = !paired || (_sp.GetService<ConfigProvider>()?.HasCachedConfig ?? false);
        }
        catch (Exception) { }
        var capture = _sp.GetService<IHealthMonitor>()?.Snapshot().Capture ?? ComponentState.Unknown;
        var healthy = DateTimeOffset.UtcNow - _started > TimeSpan.FromSeconds(15)
                      && identityOk && capture != ComponentState.Faulted;

        // Reinstall the protection only for paired devices in guardian mode that have not graduated
        // and are not paused.
        var reinstall = false;
        try
        {
            var cfg = _sp.GetService<ConfigProvider>()?.Current;
            var paused = _sp.GetService<IPauseState>()?.IsPaused ?? false;
            reinstall = paired && cfg != null && ProtectionPolicy.Mode(cfg) == "guardian"
                        && cfg.Protection.Graduation?.State != "graduated" && !paused;
        }
        catch (Exception) { }

        return new AgentReport(
            CloudOptions.DetectVersion(),
            healthy,
            busy != null,
            busy,
            ForegroundFullscreen.IsActive(),
            identityOk,
            capture != ComponentState.Faulted,
            reinstall);
    }

    // ---------------------------------------------------------- busy facts

    private string? BusyReason()
    {
        // Registered busy sources answer first; the first one with a reason wins.
        foreach (var source in _sp.GetServices<IUpdateBusySource>())
        {
            var reason = source.BusyReason();
            if (reason != null) return reason;
        }

        var typing = _sp.GetService<ITypingSessionSource>();
        if (typing != null && typing.Active.Count > 0) return "typing_session";

        var engagement = _sp.GetService<IEngagementState>();
        if (engagement != null && engagement.AnyEngaged) return "engaged";

        var evidence = _sp.GetService<EvidenceWorker>();
        if (evidence is { PendingCount: > 0 }) return "evidence_request";

        return null;
    }

    // ------------------------------------------------------------- shutdown

    /// <summary>
    /// Sends the goodbye to the updater and gives the pipe a moment to flush.
    /// </summary>
    public async Task SayByeAsync(string reason)
    {
        var client = _client;
        if (client == null) return;
        try { await client.SendByeAsync(reason).ConfigureAwait(false); await Task.Delay(150).ConfigureAwait(false); } catch (Exception) { }
    }

    public void Dispose() => _client?.Dispose();

    private sealed class LogAdapter : IUpdateLog
    {
        private readonly ILogger _l;
        public LogAdapter(ILogger l) => _l = l;
        public void Info(string message) => _l.LogInformation("UpdateLink: {Message}", message);
        public void Warn(string message) => _l.LogWarning("UpdateLink: {Message}", message);
        public void Error(string message, Exception? ex = null) => _l.LogWarning(ex, "UpdateLink: {Message}", message);
    }
}

/// <summary>The foreground window covers its own monitor.</summary>
internal static class ForegroundFullscreen
{
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern IntPtr GetForegroundWindow();

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool GetWindowRect(IntPtr h, out RECT r);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern IntPtr MonitorFromWindow(IntPtr h, uint flags);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool GetMonitorInfo(IntPtr m, ref MONITORINFO mi);

    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int GetClassName(IntPtr h, System.Text.StringBuilder sb, int max);

    public static bool IsActive()
    {
        try
        {
            var fg = GetForegroundWindow();
            if (fg == IntPtr.Zero || !GetWindowRect(fg, out var r)) return false;

            var sb = new System.Text.StringBuilder(64);
            GetClassName(fg, sb, sb.Capacity);
            var cls = sb.ToString();
            if (cls is "Progman" or "WorkerW" or "Shell_TrayWnd") return false;

            var mi = new MONITORINFO { cbSize = System.Runtime.InteropServices.Marshal.SizeOf<MONITORINFO>() };
            if (!GetMonitorInfo(MonitorFromWindow(fg, 2 /* nearest */), ref mi)) return false;
            return r.Left <= mi.Monitor.Left && r.Top <= mi.Monitor.Top
                   && r.Right >= mi.Monitor.Right && r.Bottom >= mi.Monitor.Bottom;
        }
        catch (Exception) { return false; }
    }

    private struct MONITORINFO
    {
        public int cbSize;
        public RECT Monitor;
        public RECT Work;
        public int Flags;
    }

    private struct RECT
    {
        public int Left, Top, Right, Bottom;
    }
}

/// <summary>
/// Per-user names of the agent's named kernel objects.
/// </summary>
public static class InstanceNames
{
    private static string Suffix => TestHooks.Env("EVRALIX_INSTANCE_ID") ?? Environment.UserName;

    public static string Agent => "Local\\Evralix.Agent." + Suffix;
    public static string Watchdog => "Local\\Evralix.Watchdog." + Suffix;
    public static string ShowEvent => "Local\\Evralix.Agent.Show." + Suffix;
}

/// <summary>
/// Consent to EXIT: a signed, short-lived authorisation file that stands in for the parent PIN when
/// a stop is already authorised by another route. The file is signed with the device secret and
/// expires after <see cref="MaxAge"/>, so only a caller holding the device's secret can produce one.
/// </summary>
public static class QuitToken
{
    public static readonly TimeSpan MaxAge = TimeSpan.FromMinutes(10);

    private static string PathFor(string? dir) => Path.Combine(dir ?? EvralixPaths.DataDir, "quit.token");

    public static void Write(byte[] secret, string? dir = null, DateTimeOffset? now = null)
    {
        var ts = (now ?? DateTimeOffset.UtcNow).ToUnixTimeSeconds();
        var nonce = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(8));
        File.WriteAllText(PathFor(dir), $"{ts}|{nonce}|{Sign(secret, ts, nonce)}");
    }

    public static bool IsValid(byte[] secret, string? dir = null, DateTimeOffset? now = null)
    {
        try
        {
            var path = PathFor(dir);
            if (!File.Exists(path)) return false;
            var parts = File.ReadAllText(path).Trim().Split('|');
            if (parts.Length != 3 || !long.TryParse(parts[0], out var ts)) return false;
            var age = (now ?? DateTimeOffset.UtcNow) - DateTimeOffset.FromUnixTimeSeconds(ts);
            if (age < TimeSpan.FromSeconds(-30) || age > MaxAge) return false; // not from the future, not stale
            return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                System.Text.Encoding.ASCII.GetBytes(parts[2]),
                System.Text.Encoding.ASCII.GetBytes(Sign(secret, ts, parts[1])));
        }
        catch (IOException) { return false; }
    }

    public static void Delete(string? dir = null)
    {
        try { File.Delete(PathFor(dir)); } catch { }
    }

    private static string Sign(byte[] secret, long ts, string nonce)
    {
        using var h = new System.Security.Cryptography.HMACSHA256(secret);
        var sig = h.ComputeHash(System.Text.Encoding.UTF8.GetBytes($"quit|{ts}|{nonce}"));
        return Convert.ToHexString(sig);
    }
}
