// The launcher stub, <root>/Evralix.exe, which the updater and the agent start: it runs the version current.json names,
// versions/<version>/Evralix.exe, with the same arguments, waits for it and tells the updater how it exited.
using System.Diagnostics;
using Evralix.Update;

namespace Evralix.Launcher;

public static class Program
{
    public static int Main(string[] args)
    {
        var layout = new InstallLayout(AppContext.BaseDirectory, AppContext.BaseDirectory);
        if (VersionPointer.Read(layout.CurrentPointer) is not { } current) return 1;
        var started = DateTime.UtcNow;
        using var agent = Process.Start(HiddenStart.Info(layout.AgentExe(current.Version), args))!;
        agent.WaitForExit();
        LaunchReporter.ReportExit(TestHooks.Env("EVRALIX_UPDATER_PIPE") ?? "EvralixUpdater", current.Version, agent.Id,
            agent.ExitCode, (long)(DateTime.UtcNow - started).TotalMilliseconds);
        return agent.ExitCode;
    }
}
