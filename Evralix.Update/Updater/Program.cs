// The updater program, <root>/updater/<version>/Evralix.Updater.exe. Without arguments it is the service level: the
// supervisor that runs the pinned updater as its child (a Windows service there, a console program here). With
// --service-child --parent <pid> it is that child: the updater host, until it asks for a restart (77) or the parent is gone.
using System.Diagnostics;
using Evralix.Update;

namespace Evralix.Updater;

public static class Program
{
    public static int Main(string[] args)
    {
        var o = HostOptions.FromEnvironment(Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..")),
            UpdaterHost.DetectVersion());
        var stop = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
        if (args.FirstOrDefault() == "--service-child")
        {
            var at = Array.IndexOf(args, "--parent");
            if (at > 0 && at + 1 < args.Length && int.TryParse(args[at + 1], out var parent)) _ = StopWhenGoneAsync(parent, stop);
            return UpdaterHost.RunAsync(o, stop.Token).GetAwaiter().GetResult();
        }
        var layout = new InstallLayout(o.InstallRoot, o.DataDir);
        var log = new FileUpdateLog(layout.LogsDir);
        return new UpdaterSupervisor(layout, new ProcessChildRunner(), new SystemClock(), log, async ct =>
        {
            // The embedded repair engine: one pass of the host in this process.
            using var pass = CancellationTokenSource.CreateLinkedTokenSource(ct);
            pass.CancelAfter(o.TickInterval);
            await UpdaterHost.RunAsync(o, pass.Token, log);
        }).RunAsync(stop.Token).GetAwaiter().GetResult();
    }

    // Polled: Mono's WaitForExit does not wait for a process that is not its own child.
    static async Task StopWhenGoneAsync(int pid, CancellationTokenSource stop)
    {
        try
        {
            using var p = Process.GetProcessById(pid);
            while (!p.HasExited) await Task.Delay(1000);
        }
        catch (ArgumentException) { }
        stop.Cancel();
    }
}
