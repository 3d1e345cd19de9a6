using Evralix.App.UI;

using Evralix.CloudClient;
using Evralix.Core;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

using System.Threading.Channels;

namespace Evralix.App;

internal static class Program
{
    /// <summary>Agent mode: one instance per user session, tray UI, monitoring host. Watchdog mode:
    /// <c>--watchdog</c> runs the headless sentinel that launches the agent. Uninstall and stop-for-update flags run the
    /// uninstall flow. Unhandled exceptions are logged and reported as telemetry with the exception type only.</summary>
    [STAThread]
    private static int Main(string[] args)
    {
        var parsed = AppArgs.Parse(args);
        // Telemetry hub wired FIRST so even pre-host crashes report. Failures swallow: observability must
        // never prevent the app from starting.
        try
        {
            // The queue file lives in the data directory. If creating the hub throws, the app runs
            // with no telemetry sink.
            Telemetry.Use(new TelemetryHub(Path.Combine(EvralixPaths.DataDir, "telemetry-queue.json")));
        }
        catch (Exception)
        {
            // No sink available; continue.
        }
        // This runs before WinForms setup and before the single-instance mutex, so it works even
        // while an agent is running.
        if (parsed.GenIconPath is { } iconPath)
        {
            // Build hook: write the tray icon as an .ico file and exit.
            LanternIcon.WriteIco(iconPath);
            return 0;
        }
        ApplicationConfiguration.Initialize();
        // With CatchException, UI-thread exceptions go to Application.ThreadException instead of
        // ending the process.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);

        // The uninstall, stop-for-update and watchdog modes return before the agent mutex is
        // taken, so they can run next to a live agent.
        if (parsed.VerifyUninstall || parsed.Uninstall || parsed.UninstallCleanup || parsed.StopForUpdate)
        {
            return UninstallFlow.Run(parsed);
        }

        if (parsed.Watchdog)
        {
            return RunWatchdog();
        }

        // The mutex is held until Main returns. first is false when another process already owns
        // it.
        using var mutex = new Mutex(initiallyOwned: true, InstanceNames.Agent, out var first);
        if (!first)
        {
            // Second launch: bring the running agent forward, unless this launch is the autostart or a headless run.
            if (parsed is { Autostart: false, Headless: false })
            {
                try
                {
                    // Only a tray instance creates this event. Against a headless first instance,
                    // OpenExisting throws and the catch returns quietly.
                    using var show = EventWaitHandle.OpenExisting(InstanceNames.ShowEvent);
                    show.Set();
                }
                catch
                {
                    // Can't reach the first instance; it'll show on its own.
                }
            }
            return 0;
        }

        using var host = AgentHost.Build(args, out _);
        var log = host.Services.GetRequiredService<ILoggerFactory>().CreateLogger("Evralix");
        InstallCrashHandlers(log, parsed.Headless);
        var controller = new AgentController(host, parsed.Headless);
        // The update link starts before the headless branch, so both modes get self-updates.
        host.Services.GetRequiredService<UpdateLink>().Start();
        if (parsed.Headless)
        {
            return HeadlessRunner.Run(controller, parsed, log);
        }

        // AutoReset: each Set from a second launch releases one waiter, then the event resets
        // itself.
        using var showEvent = new EventWaitHandle(initialState: false, EventResetMode.AutoReset, InstanceNames.ShowEvent);
        Application.Run(new TrayApplication(controller, parsed, log, showEvent));
        log.LogInformation("Evralix exited");
        return 0;
    }

    private static int RunWatchdog()
    {
        // The watchdog builds its host with no command-line arguments.
        using var host = AgentHost.Build([], out _);
        var log = host.Services.GetRequiredService<ILoggerFactory>().CreateLogger("Watchdog");
        var secret = host.Services.GetRequiredService<DeviceIdentity>().DeviceSecret;
        return WatchdogMode.Run(log, secret, CancellationToken.None);
    }

    /// <summary>Crash exit-marker: a terminating crash records an exit reason the next launch reports; every unhandled exception
    /// is logged and reported as telemetry.</summary>
    private static void InstallCrashHandlers(ILogger log, bool headless = false)
    {
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            // The marker is written first, before logging or telemetry that could fail while the
            // process is dying.
            if (e.IsTerminating)
            {
                // CLR death leaves no exit code: this marker is all the next launch gets (avoids "crashed, cause unknown").
                ExitMarker.Write("crash");
            }
            log.LogCritical(e.ExceptionObject as Exception, "CRASH (terminating={Terminating})", e.IsTerminating);
            try
            {
                Telemetry.Report("app", e.IsTerminating ? "unhandled_fatal" : "unhandled", e.ExceptionObject as Exception);
                Telemetry.Hub.Save(); // The process is dying: force the counter record onto the queue now.
            }
            catch
            {
                // Telemetry must never re-crash a dying process.
            }
        };
        if (!headless)
        {
            // Visible app: an exit with no marker yet is recorded as closed by the user; a marker written earlier (for example
            // by a crash) is kept. Headless runs are unattended — no user intent to record.
            AppDomain.CurrentDomain.ProcessExit += (_, _) =>
            {
                try
                {
                    // A marker that already exists, for example one left by a crash, is never
                    // overwritten with closed_by_user.
                    if (!ExitMarker.Exists())
                    {
                        ExitMarker.Write("closed_by_user");
                    }
                }
                catch
                {
                    // The exit marker is last-breath bookkeeping; a write failure must not delay shutdown.
                }
            };
        }
        Application.ThreadException += (_, e) =>
        {
            log.LogError(e.Exception, "UI thread exception");
            try
            {
                Telemetry.Report("ui", "thread_exception", e.Exception);
            }
            catch
            {
            }
        };
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            log.LogError(e.Exception, "Unobserved task exception");
            try
            {
                Telemetry.Report("app", "unobserved_task", e.Exception);
            }
            catch
            {
            }
            // Marks the exception as observed, so the runtime does not escalate it.
            e.SetObserved();
        };
    }
}
