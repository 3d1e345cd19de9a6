using Evralix.Capture.Virtual;
using Evralix.CloudClient;
using Evralix.Core;
using Evralix.Pipeline;
using Evralix.Pipeline.AppInclusion;
using Evralix.Storage;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Evralix.App;

/// <summary>
/// The agent's Generic Host: the cloud client, local stores, pipeline state, the optional capture and audio modules and the
/// hosted services. Nothing runs until <see cref="AgentController.StartMonitoringAsync"/> starts the host.
/// </summary>
public static class AgentHost
{
    /// <param name="args">The command line; with <c>--headless</c>, test mode and a recording, the virtual desktop stands in
    /// for the screen.</param>
    /// <param name="modules">What <see cref="OptionalModules"/> found, one line per module.</param>
    public static IHost Build(string[] args, out List<string> modules)
    {
        var dataDir = EvralixPaths.DataDir;
        Directory.CreateDirectory(dataDir);
        var found = new List<string>();
        var headless = args.Contains("--headless", StringComparer.OrdinalIgnoreCase);
        var host = new HostBuilder()
            // EVRALIX_Section__Key variables set options (e.g. the "Capture" section the capture module binds).
            .ConfigureAppConfiguration(c => c.AddEnvironmentVariables("EVRALIX_"))
            .ConfigureLogging(l =>
            {
                l.SetMinimumLevel(string.Equals(Environment.GetEnvironmentVariable("EVRALIX_LOG"), "debug", StringComparison.OrdinalIgnoreCase)
                    ? LogLevel.Debug : LogLevel.Information);
                l.AddProvider(new FileLoggerProvider());
                if (headless) l.AddSimpleConsole(c => c.SingleLine = true);
            })
            .ConfigureServices(s =>
            {
                var o = new CloudOptions();
                s.AddSingleton(o);
                s.AddSingleton(new CloudStatus(o));
                s.AddSingleton(new DeviceIdentity(o));
                s.AddSingleton(new ConfigProvider(o));
                s.AddSingleton<IConfigProvider>(sp => sp.GetRequiredService<ConfigProvider>());
                s.AddSingleton<Func<AgentConfig>>(sp => () => sp.GetRequiredService<ConfigProvider>().Current);
                s.AddSingleton(sp => new CloudApi(o, sp.GetRequiredService<DeviceIdentity>(), sp.GetRequiredService<CloudStatus>(),
                    sp.GetRequiredService<ConfigProvider>()));
                s.AddSingleton<ConfigSync>();
                s.AddSingleton<ProfileSync>();
                s.AddSingleton<AppsSnapshotSync>();
                s.AddSingleton<CommandProcessor>();
                s.AddSingleton<AlertSync>();
                s.AddSingleton<EvidenceWorker>();
                s.AddSingleton<EventReporter>();
                s.AddSingleton<NoticeService>();
                s.AddSingleton<GraduationClaim>();
                s.AddSingleton<ExitAuthorizer>();
                s.AddSingleton(new UninstallRuleStore(dataDir));
                s.AddSingleton(sp => new ParentPinGate(sp.GetRequiredService<IConfigProvider>(), sp.GetRequiredService<CloudApi>().CheckPinAsync));
                s.AddSingleton(new DeviceAlertStore(dataDir));
                s.AddSingleton(sp => new LocalDataWiper(sp.GetRequiredService<DeviceAlertStore>(), dataDir));
                s.AddSingleton(new UploadQueue(dataDir));
                s.AddSingleton<IUploadQueue>(sp => sp.GetRequiredService<UploadQueue>());
                s.AddSingleton<IBatchUploadQueue>(sp => sp.GetRequiredService<UploadQueue>());
                s.AddSingleton<IDiscoveryLog, DiscoveryLog>();
                s.AddSingleton(new ExitRecordStore(dataDir));
                s.AddSingleton<PauseState>();
                s.AddSingleton<IPauseState>(sp => sp.GetRequiredService<PauseState>());
                s.AddSingleton<IPauseControl>(sp => sp.GetRequiredService<PauseState>());
                s.AddSingleton(sp => new HealthMonitor(sp));
                s.AddSingleton<IHealthMonitor>(sp => sp.GetRequiredService<HealthMonitor>());
                s.AddSingleton<EngagementTracker>();
                s.AddSingleton<IChildActivity>(sp => sp.GetRequiredService<EngagementTracker>());
                s.AddSingleton<WindowsUserActivitySource>();
                s.AddSingleton<IUserActivitySource>(sp => new CachingUserActivitySource(sp.GetRequiredService<WindowsUserActivitySource>()));
                s.AddSingleton<UpdateLink>();
                s.AddSingleton<IUpdateStatusSource>(sp => sp.GetRequiredService<UpdateLink>());
                s.AddSingleton<AutostartManager>();
                s.AddSingleton(sp =>
                {
                    var inclusion = new AppInclusionService(dataDir, new AppsEnvelopeVerifier(AppKeyring.Load()),
                        sp.GetService<IProcessMetadata>(), sp.GetService<ILogger<AppInclusionService>>());
                    inclusion.SetSiteLookup(sp.GetService<Func<string, string, string?>>());   // the capture module's browser sites
                    return inclusion;
                });
                s.AddSingleton<IAppInclusion>(sp => sp.GetRequiredService<AppInclusionService>());
                s.AddSingleton<IAppSnapshotSink>(sp => sp.GetRequiredService<AppInclusionService>());

                Hosted<ProtectionService>(s);
                Hosted<AuthorityCoordinator>(s);
                Hosted<HeartbeatLoop>(s);
                s.AddHostedService<SightingsUploader>();
                s.AddHostedService<AnalyzeUploader>();
                s.AddHostedService<TelemetryService>();
                s.AddHostedService<SessionGate>();
                s.AddEvralixMonitoring().AddSingleton<IActivityStats, ActivityStats>();

                // The recording these arguments ask for, before the capture module that stands it in for the screen.
                _ = VirtualDesktopHost.Current ?? VirtualDesktopHost.TryActivate(args);
                // Capture before audio: capture registers the virtual desktop's clock that audio replays on.
                found.AddRange(OptionalModules.Register(s));
                s.TryAddSingleton<IEngagementState>(sp => sp.GetRequiredService<EngagementTracker>());
            })
            .Build();
        modules = found;
        return host;
    }

    /// <summary>One instance, resolvable by its type and run by the host.</summary>
    private static void Hosted<T>(IServiceCollection s) where T : class, IHostedService
    {
        s.AddSingleton<T>();
        s.AddHostedService(sp => sp.GetRequiredService<T>());
    }
}
