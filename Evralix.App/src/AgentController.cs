using System.Text.Json;
using Evralix.App.UI;
using Evralix.CloudClient;
using Evralix.Core;
using Evralix.Pipeline;
using Evralix.Storage;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Evralix.App;

/// <summary>
/// The running agent as the windows, the tray and the headless runner see it: its services, its state, and the start and stop
/// of monitoring. Construction closes the books on the previous run and records this one.
/// </summary>
public sealed class AgentController
{
    private readonly IHost _host;
    private readonly ILogger _log;
    private bool _started;

    public AgentController(IHost host, bool headless)
    {
        _host = host;
        Services = host.Services;
        _log = Services.GetRequiredService<ILoggerFactory>().CreateLogger("Agent");
        Config = Get<ConfigProvider>();
        Identity = Get<DeviceIdentity>();
        Status = Get<CloudStatus>();
        Api = Get<CloudApi>();
        Notice = Get<NoticeService>();
        Protection = Get<ProtectionService>();
        Authority = Get<AuthorityCoordinator>();
        Claim = Get<GraduationClaim>();
        Gate = Get<ParentPinGate>();
        Exit = Get<ExitAuthorizer>();
        Pause = Get<PauseState>();
        Health = Get<IHealthMonitor>();
        Alerts = Get<DeviceAlertStore>();
        AlertSync = Get<AlertSync>();
        Queue = Get<IUploadQueue>();

        // The previous run's exit is classified from its instance file before this run overwrites it.
        var dataDir = EvralixPaths.DataDir;
        try
        {
            if (AgentExitStartup.CloseBooks(new WindowsAgentSource(dataDir), Get<ExitRecordStore>(), dataDir, DateTimeOffset.UtcNow,
                    () => new WindowsProcessLister().List()) is { } closed)
                _log.LogInformation("Previous run ended: {Class}", closed.Class);
        }
        catch (Exception ex) { _log.LogWarning(ex, "Could not record the previous run's exit"); }
        AgentInstanceFile.Write(AgentInstanceFile.Current());
        // A quit token left by an update or an authorised stop must not make a fresh watchdog quit.
        QuitToken.Delete();
        if (!headless)
        {
            Get<AutostartManager>().Enable();
            WatchdogMode.EnsureWatchdogStarted(_log);
        }

        Pause.Changed += Raise;
        Authority.Changed += Raise;
        Protection.Changed += Raise;
        Notice.Changed += Raise;
        Identity.Changed += Raise;
        Get<UpdateLink>().QuitRequested += r => UpdateQuitRequested?.Invoke(r);
    }

    public IServiceProvider Services { get; }
    public ConfigProvider Config { get; }
    public DeviceIdentity Identity { get; }
    public CloudStatus Status { get; }
    public CloudApi Api { get; }
    public NoticeService Notice { get; }
    public ProtectionService Protection { get; }
    public AuthorityCoordinator Authority { get; }
    public GraduationClaim Claim { get; }
    public ParentPinGate Gate { get; }
    public ExitAuthorizer Exit { get; }
    public PauseState Pause { get; }
    public IHealthMonitor Health { get; }
    public DeviceAlertStore Alerts { get; }
    public AlertSync AlertSync { get; }
    public IUploadQueue Queue { get; }
    public string Mode => ProtectionPolicy.Mode(Config.Raw);
    public bool IsMonitoring { get; private set; }

    /// <summary>Pause, authority, protection, notice or pairing changed.</summary>
    public event Action? StateChanged;

    /// <summary>The updater asks this agent to stop (the reason it gave).</summary>
    public event Action<string>? UpdateQuitRequested;

    private T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    private void Raise() => StateChanged?.Invoke();

    public TrayState ComputeState()
    {
        if (!Identity.IsPaired || Status.Unauthorized) return TrayState.Unpaired;
        if (ProtectionPolicy.IsGraduated(Config.Raw) || Protection.Phase == GraduationPhase.Graduated) return TrayState.Graduated;
        if (Authority.Stopped) return TrayState.Stopped;
        if (Pause.IsPaused) return TrayState.Paused;
        if (Notice.AwaitingAck) return TrayState.AwaitingAck;
        if (IsMonitoring && Health.Snapshot().NotReadingReason == NotReading.CannotSee) return TrayState.Blind;
        if (Status.IsOffline(HeartbeatCadence.LongestSec(Config.Current))) return TrayState.Offline;
        return TrayState.Active;
    }

    public Task<ApiResult<PairResponse>> PairAsync(string code, CancellationToken ct, string? noticeSha) =>
        Api.PairAsync(code, null, ct, noticeSha);

    public FirstRunViewModel NewFirstRun(TicketRef? ticket) =>
        new(Api, Identity, Notice, new PendingPairStore(Get<CloudOptions>().DataDirectory), new ShellBrowserLauncher(),
            Get<CloudOptions>(), ticket);

    /// <summary>Starts the hosted services (heartbeat, uploads, capture, voice, ...) once, and sends the exit records not yet sent.</summary>
    public async Task StartMonitoringAsync()
    {
        if (IsMonitoring) return;
        // The foreground tracker runs from its creation and keeps the trail the watchdog reads after an exit.
        _ = Services.GetService<IForegroundTracker>();
        if (!_started)
        {
            _started = true;
            await _host.StartAsync().ConfigureAwait(false);
        }
        IsMonitoring = true;
        _log.LogInformation("Monitoring started");
        _ = SendExitRecordsAsync();
        Raise();
    }

    /// <summary>Stops the hosted services. <paramref name="report"/>: an authorised quit, which leaves the quit token for the
    /// watchdog, says goodbye to the updater with its marker and tells the cloud; a <paramref name="quitReason"/> of "update"
    /// says goodbye to the updater first.</summary>
    public async Task StopMonitoringAsync(bool report, string? quitReason)
    {
        if (quitReason == "update") await Get<UpdateLink>().SayByeAsync("update").ConfigureAwait(false);
        if (report)
        {
            try { QuitToken.Write(Identity.DeviceSecret); } catch (Exception) { }
            await Get<UpdateLink>().SayByeAsync(LifecycleMarkers.AuthorizedQuit).ConfigureAwait(false);
            try { await Get<EventReporter>().SendNowAsync("agent_quit", "Evralix was quit with permission", TimeSpan.FromSeconds(5)).ConfigureAwait(false); }
            catch (Exception ex) { _log.LogDebug("Quit report failed ({Type})", ex.GetType().Name); }
        }
        if (_started)
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            try { await _host.StopAsync(cts.Token).ConfigureAwait(false); }
            catch (Exception ex) { _log.LogWarning(ex, "Stopping the services failed"); }
        }
        if (!IsMonitoring) return;
        IsMonitoring = false;
        _log.LogInformation("Monitoring stopped");
        Raise();
    }

    public void PauseAuthorized(TimeSpan d)
    {
        Pause.PauseUntil(DateTimeOffset.UtcNow + d, "user");
        Get<HeartbeatLoop>().Nudge();
    }

    public void ResumeAuthorized()
    {
        Pause.Resume("user");
        Get<HeartbeatLoop>().Nudge();
    }

    /// <summary>Each exit record the watchdog or the start-up wrote goes to the cloud once.</summary>
    private async Task SendExitRecordsAsync()
    {
        if (!Identity.IsPaired) return;
        var store = Get<ExitRecordStore>();
        foreach (var r in store.Unsent())
        {
            try
            {
                if ((await Api.PostEventResultAsync("agent_exit", JsonSerializer.Serialize(r, EvralixJson.Options), default, r.EndedAt).ConfigureAwait(false)).Ok)
                    store.MarkSent(r.Id, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            }
            catch (Exception ex) { _log.LogDebug("Exit record not sent ({Type})", ex.GetType().Name); }
        }
    }
}
