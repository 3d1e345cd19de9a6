using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Evralix.StandIn;
using Evralix.Update;
using Evralix.Update.Windows;
using Xunit;

namespace Evralix.Tests.Update;

/// <summary>
/// The updater program (Evralix.Updater.exe) and the launcher stub (Root/Evralix.exe), run as processes against the
/// stand-in update service, with version 1.0.0 of an agent installed under a root of their own.
/// </summary>
public sealed class UpdaterEndToEndTests : IDisposable
{
    private static readonly Lazy<string> AgentExe = new(BuildAgent);
    private readonly string _dir = Fx.TempDir();
    private readonly string _pipe = "evx-e2e-" + Guid.NewGuid().ToString("N").Substring(0, 8);
    private readonly InstallLayout _l;
    private readonly StandInServer _server;
    private readonly List<Process> _started = new();

    public UpdaterEndToEndTests()
    {
        _server = new StandInServer(Cloud.CloudEnv.FreePort()).Start();
        _l = new InstallLayout(Path.Combine(_dir, "root"), Path.Combine(_dir, "data"));
        CopyDir(Bin("Launcher"), _l.Root);
        CopyDir(Path.GetDirectoryName(AgentExe.Value)!, _l.VersionDir("1.0.0"));
        File.WriteAllText(Path.Combine(_l.VersionDir("1.0.0"), ".evralix-verified"), "{}");
        new VersionPointer("1.0.0", null, Fx.Now).Write(_l.CurrentPointer);
        _l.EnsureDataDirs();
        new StateStore(_l.StateFile).Save(new UpdateState { NextCheckAtMs = 1 }); // a check is due (the first one waits 30 s - 3 min)
    }

    [Fact]
    public void Updater_installs_the_published_release_switches_and_reports_its_lost_agent()
    {
        new DpapiSecretStore(Path.Combine(_l.Data, "credential.dat"), true).Save(new DeviceCredential("dev-e2e", "token-e2e-0123456789abcdef"));
        Publish(new { folder = Release("1.0.1"), version = "1.0.1" });
        Run(Path.Combine(Bin("Updater"), "Evralix.Updater.exe"), "--service-child --parent " + Process.GetCurrentProcess().Id);

        Until(() => VersionPointer.Read(_l.CurrentPointer)?.Version == "1.0.1");
        Assert.Equal("1.0.1", File.ReadAllText(Path.Combine(_l.VersionDir("1.0.1"), "version.txt")));
        Assert.True(_l.HasMarker(_l.VersionDir("1.0.1")));

        // The updater started 1.0.1 through the launcher; it vanishes with its launcher, unreported: an agent_exit event.
        var agents = new WtsProcessController(_l.VersionsDir);
        Until(() => agents.ListAgents().Any(a => a.Version == "1.0.1"));
        Thread.Sleep(1000);
        KillInstalled();
        Until(() => Events().Count > 0);
        Assert.Equal("terminated", (string?)Events()[0]!["class"]);
        Assert.Equal("token-e2e-0123456789abcdef", (string?)Events()[0]!["token"]);
    }

    [Fact]
    public void Updater_refuses_a_tampered_package_and_switches_nothing()
    {
        var file = (string)Publish(new { folder = Release("1.0.1"), version = "1.0.1" })["file"]!;
        var zip = File.ReadAllBytes(file);
        zip[zip.Length / 2] ^= 0xFF;
        File.WriteAllBytes(file, zip);
        Run(Path.Combine(Bin("Updater"), "Evralix.Updater.exe"), "--service-child --parent " + Process.GetCurrentProcess().Id);

        Until(() => new StateStore(_l.StateFile).Load().LastError?.Code == "package_hash_mismatch");
        Assert.Equal("1.0.0", VersionPointer.Read(_l.CurrentPointer)!.Version);
        Assert.False(Directory.Exists(_l.VersionDir("1.0.1")));
    }

    [Fact]
    public void Supervisor_runs_the_updater_child_and_respawns_it_into_the_new_updater_on_exit_77()
    {
        CopyDir(Bin("Updater"), _l.UpdaterDir("1.0.0"));
        File.WriteAllText(Path.Combine(_l.UpdaterDir("1.0.0"), ".evralix-verified"), "{}");
        Publish(new { folder = Release("1.0.0"), version = "1.0.0", updaterFolder = Bin("Updater"), updaterVersion = "1.0.1" });
        var supervisor = Run(_l.UpdaterExe("1.0.0"), "");

        Until(() => Log().Contains("starting updater 1.0.1"));
        Assert.Contains("updater asked for a restart (self-update)", Log());
        Assert.Equal("1.0.1", VersionPointer.Read(_l.UpdaterPointerFile)!.Version);
        Assert.True(File.Exists(_l.UpdaterExe("1.0.1")));
        supervisor.Kill();
        supervisor.WaitForExit();
        Until(() => !Pids(_l.UpdaterExe("1.0.1")).Any()); // the child goes with its parent
    }

    [Fact]
    public void Launcher_starts_the_current_version_with_its_arguments_and_reports_the_exit()
    {
        var exits = new BlockingCollection<AgentEvent>();
        using var link = new PipeLink(_pipe, _l.VersionsDir, new SystemClock(), NullLog.Instance, null, Native.ImagePath);
        link.Event += e => { if (e.Kind == AgentEventKind.LaunchExit) exits.Add(e); };
        link.Start();
        var said = Path.Combine(_dir, "args.txt");

        var launcher = Run(_l.LauncherExe, $"\"{said}\" --autostart");
        Assert.True(launcher.WaitForExit(20_000));
        Assert.Equal(2, launcher.ExitCode);
        Assert.Equal(said + " --autostart", File.ReadAllText(said));
        Assert.True(exits.TryTake(out var exit, 10_000));
        Assert.Equal(("1.0.0", "exit:2"), (exit.Snapshot.Version, exit.Snapshot.ByeReason));
    }

    [Fact]
    public void A_session_whose_agent_is_still_coming_up_gets_no_second_launcher()
    {
        var agents = new WtsProcessController(_l.VersionsDir);
        Assert.Equal((1, 0), (agents.StartAgents(_l.LauncherExe), agents.StartAgents(_l.LauncherExe)));
        Until(() => agents.ListAgents().Count > 0);
        Thread.Sleep(1000);
        Assert.Single(agents.ListAgents());
    }

    /// <summary>The agent these tests install: with arguments it writes them to the file named first and exits with
    /// their count; without, it runs for a minute.</summary>
    private static string BuildAgent()
    {
        var dir = Fx.TempDir();
        var r = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(
            new System.CodeDom.Compiler.CompilerParameters { GenerateExecutable = true, OutputAssembly = Path.Combine(dir, "Evralix.exe") },
            "class Agent { static int Main(string[] a) { if (a.Length == 0) System.Threading.Thread.Sleep(60000);"
            + " else System.IO.File.WriteAllText(a[0], string.Join(\" \", a)); return a.Length; } }");
        Assert.Empty(r.Errors);
        return r.PathToAssembly;
    }

    private string Release(string version)
    {
        var dir = Path.Combine(_dir, "release-" + version);
        CopyDir(Path.GetDirectoryName(AgentExe.Value)!, dir);
        File.WriteAllText(Path.Combine(dir, "version.txt"), version);
        return dir;
    }

    private Process Run(string exe, string args)
    {
        var psi = new ProcessStartInfo(exe, args) { UseShellExecute = false };
        foreach (var (k, v) in new[]
                 {
                     ("EVRALIX_TEST_MODE", "1"), ("EVRALIX_API_BASE", _server.BaseUrl), ("EVRALIX_INSTALL_ROOT", _l.Root),
                     ("EVRALIX_UPDATE_DATA", _l.Data), ("EVRALIX_UPDATER_PIPE", _pipe), ("EVRALIX_UPDATE_TICK_SECONDS", "0.2"),
                     ("EVRALIX_UPDATE_ROOTS", Admin("admin/update/roots").ToJsonString()),
                 })
            psi.EnvironmentVariables[k] = v;
        var p = Process.Start(psi)!;
        _started.Add(p);
        return p;
    }

    private JsonNode Admin(string path, object? body = null)
    {
        using var web = new WebClient { Encoding = Encoding.UTF8 };
        return JsonNode.Parse(body is null ? web.DownloadString(_server.BaseUrl + path)
            : web.UploadString(_server.BaseUrl + path, JsonSerializer.Serialize(body)))!;
    }

    private JsonNode Publish(object release) => Admin("admin/update/publish", release);
    private JsonArray Events() => (JsonArray)Admin("admin/update/events")["events"]!;
    private string Log() => string.Concat(Directory.GetFiles(_l.LogsDir).Select(File.ReadAllText));

    private static IEnumerable<int> Pids(string image) =>
        Process.GetProcesses().Select(p => p.Id).Where(id => Native.ImagePath(id) == image).ToList();

    /// <summary>Ends the launchers and agents of this root (by pid), launchers first so that none reports the exit.</summary>
    private void KillInstalled()
    {
        foreach (var pid in Pids(_l.LauncherExe).Concat(new WtsProcessController(_l.VersionsDir).ListAgents().Select(a => a.Pid)).ToList())
            new WtsProcessController(_l.VersionsDir).Kill(pid);
    }

    private static void Until(Func<bool> done, int seconds = 25)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!done() && DateTime.UtcNow < end) Thread.Sleep(100);
        Assert.True(done());
    }

    private static string Bin(string project, [CallerFilePath] string here = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here)!, "..", "..", "..", "Evralix.Update", project, "bin",
#if DEBUG
            "Debug"));
#else
            "Release"));
#endif

    private static void CopyDir(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (var f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)), true);
    }

    public void Dispose()
    {
        foreach (var p in _started.Where(p => !p.HasExited)) { p.Kill(); p.WaitForExit(); }
        KillInstalled();
        foreach (var pid in Pids(_l.UpdaterExe("1.0.1"))) new WtsProcessController(_l.VersionsDir).Kill(pid);
        _server.Dispose();
        try { Directory.Delete(_dir, true); } catch (Exception) { }
    }
}
