using System.Diagnostics;
using Evralix.App.UI;
using Evralix.CloudClient;
using Evralix.Core;
using Evralix.Pipeline.Typing;
using Evralix.Storage;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Evralix.App;

/// <summary>
/// Removing Evralix: authorise the act against the uninstall rule, stop the other running copies,
/// drop the autostart, sanitise the data folder, and hand the installed copy's own uninstaller the
/// rest when invoked with <c>--uninstall</c>.
/// </summary>
public static class UninstallFlow
{
    public static int Run(AppArgs a)
    {
        using var host = AgentHost.Build(args: [], out _);
        var sp = host.Services;
        var log = sp.GetRequiredService<ILoggerFactory>().CreateLogger("Uninstall");
        var gate = sp.GetRequiredService<ParentPinGate>();
        var reporter = sp.GetRequiredService<EventReporter>();

        if (a.VerifyUninstall || a.Uninstall || a.StopForUpdate)
        {
            var decision = sp.GetRequiredService<ExitAuthorizer>().DecideAsync(
                true, TimeSpan.FromSeconds(6)).GetAwaiter().GetResult();
            log.LogInformation("Uninstall rule: {Requirement}", decision.Requirement);
            var authorised = Authorize(decision, a.Headless, gate.IsPinSet,
                d => ExitPrompt.Present(d, gate, a.StopForUpdate ? ExitKind.Quit : ExitKind.Uninstall,
                    a.StopForUpdate ? "stop Evralix for an update" : "uninstall Evralix",
                    ProtectionPolicy.IsGraduated(sp.GetRequiredService<ConfigProvider>().Raw)));
            if (!authorised)
            {
                log.LogWarning("Uninstall not authorised");
                return 1;
            }
            log.LogInformation("Uninstall authorised");
            if (a.VerifyUninstall) return 0; // did its job: proved it, and stop
        }

        // The updater's stop request, once the rule above allowed it: record the authorisation and stop
        // the other instances, without removing anything or changing the autostart registration.
        if (a.StopForUpdate)
        {
            QuitToken.Write(sp.GetRequiredService<DeviceIdentity>().DeviceSecret);
            StopOtherInstances(log);
            return 0;
        }

        try { reporter.SendNowAsync("uninstall", "Evralix is being uninstalled", TimeSpan.FromSeconds(6)).GetAwaiter().GetResult(); } catch { }
        QuitToken.Write(sp.GetRequiredService<DeviceIdentity>().DeviceSecret);
        StopOtherInstances(log);

        try { sp.GetRequiredService<AutostartManager>().Disable(); }
        catch (Exception e) { log.LogWarning(e, "Autostart removal failed"); }

        TypingStores.DeleteAll(EvralixPaths.DataDir);
        DeviceAlertStore.WipeFiles(EvralixPaths.DataDir);
        try
        {
            File.Delete(Path.Combine(EvralixPaths.DataDir, "protection.dat"));
            File.Delete(Path.Combine(EvralixPaths.DataDir, "uninstall-rule.dat"));
        }
        catch (Exception)
        {
        }

        if (a.Purge) PurgeData(log);

        if (a.Uninstall)
        {
            var installed = Path.Combine(AppContext.BaseDirectory, "unins000.exe");
            if (File.Exists(installed))
            {
                var p = new ProcessStartInfo(installed, "/SILENT")
                {
                    UseShellExecute = true
                };
                Process.Start(p)?.Dispose();
            }
        }

        return 0;
    }

    /// <summary>
    /// The written uninstall rule, decided. In headless mode only the rules that need no interaction
    /// may pass, and only while no parent PIN is set; the interactive authorisation is supplied by the
    /// caller so the decision stays testable without a display.
    /// </summary>
    public static bool Authorize(ExitDecision d, bool headless, bool pinIsSet,
        Func<ExitDecision, bool> interactive)
    {
        if (!headless) return interactive(d);
        return d.Requirement switch
        {
            ExitRequirement.Free => true,
            ExitRequirement.ParentPin => !pinIsSet,
            _ => false,
        };
    }

    /// <summary>
    /// Every other running copy of this executable from the same install root: asked to close its
    /// main window first, killed if it does not exit in time.
    /// </summary>
    private static void StopOtherInstances(ILogger log)
    {
        var selfPid = Environment.ProcessId;
        var name = Path.GetFileNameWithoutExtension(Environment.ProcessPath ?? "Evralix");
        foreach (var p in Process.GetProcessesByName(name))
        {
            if (p.Id == selfPid) continue;
            try
            {
                if (!SameInstallDir(p)) continue;
            }
            catch
            {
                continue;
            }

            try
            {
                if (!p.CloseMainWindow() || !p.WaitForExit(1500))
                    p.Kill(entireProcessTree: false);
                p.WaitForExit(3000);
                log.LogInformation("Stopped Evralix process {Pid}", p.Id);
            }
            catch (Exception e) { log.LogWarning(e, "Could not stop process {Pid}", p.Id); }
            finally { p.Dispose(); }
        }
    }

    private static bool SameInstallDir(Process p)
    {
        var other = p.MainModule?.FileName;
        // The entry assembly, not the process image: under Mono every managed program's image is the runtime itself.
        var self = System.Reflection.Assembly.GetEntryAssembly()?.Location;
        return other != null && self != null
               && string.Equals(InstallPaths.RootOf(other), InstallPaths.RootOf(self), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Removes the captured frames and every file directly in the data folder.
    /// </summary>
    private static void PurgeData(ILogger log)
    {
        try
        {
            foreach (var dir in new[] { EvralixPaths.FramesDir })
                if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);

            // Everything else sitting directly in the data folder goes.
            foreach (var f in Directory.GetFiles(EvralixPaths.DataDir))
                try { File.Delete(f); } catch { }

            log.LogInformation("Local data removed");
        }
        catch (Exception e) { log.LogWarning(e, "Data purge incomplete"); }
    }
}
