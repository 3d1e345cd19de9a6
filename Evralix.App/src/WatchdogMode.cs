using System.Diagnostics;
using Evralix.Core;
using Evralix.Update;
using Microsoft.Extensions.Logging;

namespace Evralix.App;

// The separate watchdog. The agent's proof of life is just its mutex; this second process watches it.
public static class WatchdogMode
{
    /// <summary>Is the agent holding its mutex? For the UI to decide whether to start it.</summary>
    public static bool IsAgentRunning()
    {
        // Release the handle at once. An open handle keeps the named mutex alive, so holding it
        // would make the agent look alive after it exits.
        if (!Mutex.TryOpenExisting(InstanceNames.Agent, out var m)) return false;
        m.Dispose();
        return true;
    }

    public static bool IsWatchdogRunning()
    {
        if (!Mutex.TryOpenExisting(InstanceNames.Watchdog, out var m)) return false;
        m.Dispose();
        return true;
    }

    /// <summary>Start the watchdog as a hidden separate process so it outlives this one.</summary>
    public static void EnsureWatchdogStarted(ILogger log)
    {
        try
        {
            // Only one watchdog may run, so skip launching when its mutex already exists.
            if (IsWatchdogRunning()) return;
            var psi = new ProcessStartInfo(InstallPaths.LauncherOrSelf, "--watchdog") { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden };
            // Disposing the Process object only frees this side's handle; the child keeps running.
            Process.Start(psi)?.Dispose();
            log?.LogInformation("Watchdog started");
        }
        catch (Exception ex)
        {
            log?.LogWarning(ex, "Could not start watchdog");
        }
    }

    /// <summary>
    /// Run as the watchdog: while no quit token is present, if the agent's mutex is gone, relaunch it.
    /// Headless — no tray. Returns when cancelled, when a quit token appears, or at once if another
    /// watchdog already holds the mutex.
    /// </summary>
    public static int Run(ILogger log, byte[] deviceSecret, CancellationToken ct, TimeSpan? poll = null)
    {
        // Owned from creation and held until Run returns; this mutex is the watchdog's proof of
        // life for IsWatchdogRunning.
        using var mutex = new Mutex(true, InstanceNames.Watchdog, out var createdNew);
        if (!createdNew) return 0;  // another watchdog is already watching

        // With no poll given, the agent is checked every 5 s.
        var poll0 = poll ?? TimeSpan.FromSeconds(5);

        var dataDir = EvralixPaths.DataDir;
        var exitMonitor = new AgentExitMonitor(
            new WindowsAgentSource(), new WindowsProcessLister(),
            new ExitRecordStore(dataDir), dataDir,
            foregroundTrail: ForegroundTrail);

        log.LogInformation("Watchdog running");
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // A valid quit token ends the watchdog.
                if (QuitToken.IsValid(deviceSecret))
                {
                    log.LogInformation("Quit token present; watchdog exiting");
                    return 0;
                }

                // Called on every pass, even while the agent is running, so the monitor keeps
                // tracking it between exits.
                exitMonitor.Watch();

                if (!IsAgentRunning())
                {
                    // Re-check after a beat: an update or an intentional close tears the mutex down too.
                    ct.WaitHandle.WaitOne(TimeSpan.FromSeconds(3));
                    if (!IsAgentRunning())
                    {
                        var restartAllowed = !QuitToken.IsValid(deviceSecret);
                        var outcome = exitMonitor.OnAgentGone(restartAllowed);

                        if (outcome is { Restart: true } restarting)
                        {
                            // The exit monitor asks for a restart, possibly after a delay.
                            var wait = restarting.RestartDelay - TimeSpan.FromSeconds(3);
                            if (wait > TimeSpan.Zero)
                            {
                                log.LogWarning("Agent keeps stopping ({Class}); restarting in {Sec} s", ExitClasses.Code(restarting.Class), (int)restarting.RestartDelay.TotalSeconds);
                                ct.WaitHandle.WaitOne(wait);
                            }

                            // Checked again after the wait: the agent may have come back on its
                            // own, or a quit token may have appeared meanwhile.
                            if (!IsAgentRunning() && !QuitToken.IsValid(deviceSecret))
                            {
                                log.LogWarning("Agent is not running ({Class}); restarting it", ExitClasses.Code(restarting.Class));
                                var psi = new ProcessStartInfo(InstallPaths.LauncherOrSelf, "--autostart") { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden };
                                Process.Start(psi)?.Dispose();
                                // Only the monitor-directed path reports the restart back with its
                                // record.
                                exitMonitor.OnRestarted(restarting.Record);
                            }
                        }
                        else if (outcome is null && restartAllowed)
                        {
                            log.LogWarning("Agent is not running; restarting it");
                            var psi = new ProcessStartInfo(InstallPaths.LauncherOrSelf, "--autostart") { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden };
                            Process.Start(psi)?.Dispose();
                        }
                    }
                }
            }
            catch (Exception ex) { log.LogWarning(ex, "Watchdog loop error"); }
            // Waiting on the cancellation handle instead of sleeping lets cancellation cut the
            // poll short.
            ct.WaitHandle.WaitOne(poll0);
        }
        return 0;
    }

    /// <summary>
    /// The recent foreground trail for the exit monitor — read out of the agent's own trail file, since
    /// the watchdog cannot use the foreground hook (a WinEvent hook belongs to the process that sets it).
    /// Empty when the file is missing or unreadable.
    /// </summary>
    private static IReadOnlyList<(string AppName, DateTimeOffset From, DateTimeOffset To)> ForegroundTrail()
    {
        try
        {
            var path = Path.Combine(EvralixPaths.DataDir, "foreground-trail.json");
            if (!File.Exists(path)) return Array.Empty<(string, DateTimeOffset, DateTimeOffset)>();
            // Each element needs "n", "f" and "t", with f and t in Unix milliseconds. One
            // malformed element makes the whole trail come back empty through the catch.
            using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(path));
            var list = new List<(string AppName, DateTimeOffset From, DateTimeOffset To)>();
            foreach (var el in doc.RootElement.EnumerateArray())
            {
                list.Add((
                    el.GetProperty("n").GetString() ?? "",
                    DateTimeOffset.FromUnixTimeMilliseconds(el.GetProperty("f").GetInt64()),
                    DateTimeOffset.FromUnixTimeMilliseconds(el.GetProperty("t").GetInt64())));
            }
            return list;
        }
        catch (Exception) { return Array.Empty<(string, DateTimeOffset, DateTimeOffset)>(); }
    }
}
