using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Evralix.App;
using Evralix.App.UI;
using Evralix.App.Web;
using Evralix.Capture.Virtual;
using Evralix.CloudClient;
using Evralix.Core;
using Evralix.StandIn;
using Evralix.Storage;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Evralix.Tests.App;

/// <summary>The agent as a whole: its host and controller over a fresh data folder and the stand-in cloud (these set
/// EVRALIX_DATA_DIR and EVRALIX_API_BASE, so they run alone).</summary>
[Collection("EnvironmentCollection")]
public sealed class AppTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "evralix-app-" + Guid.NewGuid().ToString("N"));
    private readonly string? _dataDir = Environment.GetEnvironmentVariable("EVRALIX_DATA_DIR");
    private readonly string? _apiBase = Environment.GetEnvironmentVariable("EVRALIX_API_BASE");
    private readonly StandInServer _server;

    public AppTests()
    {
        _server = new StandInServer(Cloud.CloudEnv.FreePort()).Start();
        Directory.CreateDirectory(_dir);
        Environment.SetEnvironmentVariable("EVRALIX_DATA_DIR", _dir);
        Environment.SetEnvironmentVariable("EVRALIX_API_BASE", _server.BaseUrl);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("EVRALIX_DATA_DIR", _dataDir);
        Environment.SetEnvironmentVariable("EVRALIX_API_BASE", _apiBase);
        _server.Dispose();
        try { Directory.Delete(_dir, true); } catch (Exception) { }
    }

    private JsonNode Admin(string path, object body)
    {
        using var web = new WebClient { Encoding = Encoding.UTF8 };
        return JsonNode.Parse(web.UploadString(_server.BaseUrl + path, JsonSerializer.Serialize(body)))!;
    }

    private int Headless(params string[] args) => Run(_dir, _server.BaseUrl, args);

    /// <summary>Evralix.exe as a user starts it (under Mono here), with a test's data folder and cloud.</summary>
    internal static int Run(string dir, string apiBase, params string[] args)
    {
        var exe = Path.Combine(Path.GetDirectoryName(typeof(AgentHost).Assembly.Location)!, "Evralix.exe");
        var psi = new ProcessStartInfo(Type.GetType("Mono.Runtime") is null ? exe : "mono",
            (Type.GetType("Mono.Runtime") is null ? "" : "\"" + exe + "\" ") + string.Join(" ", args)) { UseShellExecute = false };
        psi.EnvironmentVariables["EVRALIX_DATA_DIR"] = dir;
        psi.EnvironmentVariables["EVRALIX_API_BASE"] = apiBase;
        using var p = Process.Start(psi)!;
        Assert.True(p.WaitForExit(120_000));
        return p.ExitCode;
    }

    [Fact]
    public void GenIcon_writes_an_ico_with_four_frames()
    {
        var path = Path.Combine(_dir, "x.ico");
        LanternIcon.WriteIco(path);
        var b = File.ReadAllBytes(path);
        Assert.Equal(new byte[] { 0, 0, 1, 0, 4, 0 }, b.Take(6).ToArray());
        Assert.Equal(new byte[] { 16, 32, 48, 0 }, Enumerable.Range(0, 4).Select(i => b[6 + 16 * i]).ToArray());
        var last = BitConverter.ToInt32(b, 6 + 48 + 12);
        Assert.Equal(0x89, b[last]);                                   // the 256 px frame is PNG
        Assert.Equal(40, BitConverter.ToInt32(b, BitConverter.ToInt32(b, 6 + 12)));   // the others are DIBs
    }

    [Fact]
    public void Headless_run_pairs_with_a_code_and_says_why_it_cannot()
    {
        Assert.Equal(3, Headless("--headless", "--run-seconds", "1"));
        Assert.Equal(4, Headless("--headless", "--pair", "NOSUCH12", "--run-seconds", "1"));
        var code = (string)Admin("admin/code", new { mode = "guardian" })["code"]!;
        Assert.Equal(0, Headless("--headless", "--pair", code, "--run-seconds", "1"));
        Assert.Equal(0, Headless("--headless", "--run-seconds", "1"));   // paired now: no code needed
        Admin("admin/config", new { config = new { parentPinHash = "pbkdf2$1000$ab", parentPinSalt = "00" } });
        Assert.Equal(1, Headless("--headless", "--stop-for-update"));       // a guardian PIN is set: no stop without it
        Assert.False(File.Exists(Path.Combine(_dir, "quit.token")));
    }

    [Fact]
    public void Controller_closes_the_books_of_the_last_run_and_starts_this_one()
    {
        var last = AgentInstanceFile.Current() with { Pid = 999_999 };
        AgentInstanceFile.Write(last, _dir);
        File.WriteAllText(Path.Combine(_dir, "quit.token"), "stale");
        using var host = AgentHost.Build(["--headless"], out var modules);
        var c = new AgentController(host, true);

        Assert.Contains("Evralix.Capture: active", modules);
        Assert.Equal("unknown", Assert.Single(new ExitRecordStore(_dir).All(), r => r.Id == last.RecordId).Class);
        Assert.Equal(Environment.ProcessId, AgentInstanceFile.Read(_dir)!.Pid);
        Assert.False(File.Exists(Path.Combine(_dir, "quit.token")));
        Assert.Equal(TrayState.Unpaired, c.ComputeState());
        Assert.Equal("checkUpdates", new HomeViewModel(c).StatusRows().Single(r => r.Id == "version").Action);
        // No web UI here: the native windows are used.
        Assert.False(new WebShell(c, NullLogger.Instance, _ => new UiCallbacks()).ShowMain(UiIntent.Home, _ => { }));
        c.StopMonitoringAsync(true, null).GetAwaiter().GetResult();          // an authorised quit: the watchdog stands down
        Assert.True(QuitToken.IsValid(c.Identity.DeviceSecret, _dir));
    }

    [Fact]
    public void Install_ticket_is_confirmed_then_redeemed()
    {
        var ticket = (string)Admin("admin/ticket", new { kind = "ticket", mode = "guardian", profile = "Sam" })["code"]!;
        var o = new CloudOptions { BaseUrl = _server.BaseUrl, DataDirectory = _dir };
        var id = new DeviceIdentity(o);
        var cfg = new ConfigProvider(o);
        var api = new CloudApi(o, id, new CloudStatus(o), cfg);
        var vm = new FirstRunViewModel(api, id, new NoticeService(api, cfg, o), new PendingPairStore(_dir), new ShellBrowserLauncher(), o,
            new TicketRef(TicketKind.Token, ticket, TicketSource.FileName));

        vm.StartAsync().GetAwaiter().GetResult();
        Assert.Equal(FirstRunStage.ConfirmTicket, vm.Stage);
        // Its Continue is live.
        NeedDisplay();
        using (var form = new FirstRunForm(vm, (_, _) => Task.FromResult(false)))
            Assert.True(((System.Windows.Forms.Button)typeof(FirstRunForm).GetField("_primary", BindingFlags.NonPublic | BindingFlags.Instance)!
                .GetValue(form)).Enabled);
        vm.ContinueAsync().GetAwaiter().GetResult();
        Assert.Equal(FirstRunStage.Paired, vm.Stage);
        Assert.True(id.IsPaired);
        Assert.Equal(1, vm.RedeemAttempts);
    }

    /// <summary>Windows need an X display under Mono: a private Xvfb, ending 10 s after this process, if none.</summary>
    private static void NeedDisplay()
    {
        if (Environment.GetEnvironmentVariable("DISPLAY") is not { Length: > 0 })
            Environment.SetEnvironmentVariable("DISPLAY", ":" + Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -nolisten tcp -terminate 10")
                { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })!.StandardOutput.ReadLine());
        System.Windows.Forms.WindowsFormsSynchronizationContext.AutoInstall = false;   // no message loop here to run awaits on
    }

    [Fact]
    public void Quit_asks_for_the_pin_of_whoever_the_rule_names_and_is_held_when_a_required_pin_is_missing()
    {
        NeedDisplay();
        (bool, string?) Quit(ExitRequirement r, bool pinSet)
        {
            var cfg = new ConfigProvider(new CloudOptions { DataDirectory = _dir });
            cfg.Apply(pinSet ? new AgentConfig { ParentPinHash = "h", ParentPinSalt = "s" } : new AgentConfig());
            string? shown = null;
            using var close = new System.Windows.Forms.Timer { Interval = 300 };   // what opens is read, then cancelled
            close.Tick += (_, _) =>
            {
                if (System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>().LastOrDefault() is not { } f) return;
                shown = f.Text;
                f.Close();
            };
            close.Start();
            return (ExitPrompt.Present(new ExitDecision(r, "test"), new ParentPinGate(cfg), ExitKind.Quit, "quit Evralix", false), shown);
        }
        Assert.Equal((false, "Parent PIN"), Quit(ExitRequirement.GuardianPin, true));
        Assert.True(Quit(ExitRequirement.GuardianPin, false).Item1);          // no parent PIN yet: anyone may
        Assert.Equal((false, "Your PIN"), Quit(ExitRequirement.SelfPin, true));
        Assert.False(Quit(ExitRequirement.SelfPin, false).Item1);            // the cloud requires one that isn't here: held
    }

    [Fact]
    public async Task Self_check_passes_every_step_and_the_user_is_active_on_the_recorded_desktop()
    {
        static string Fixture([CallerFilePath] string src = "") => Path.Combine(Path.GetDirectoryName(src)!, "..", "Capture", "vdesk-chat");
        var env = new Dictionary<string, string?> { ["EVRALIX_TEST_MODE"] = "1", ["EVRALIX_VIRTUAL_DESKTOP"] = Fixture(),
            ["EVRALIX_Capture__PpOcr__VerifyHashes"] = "false", ["EVRALIX_Capture__PpOcr__PolicyEngines__0"] = "ppocr-v5-en-rec" };
        var was = env.Keys.ToDictionary(k => k, Environment.GetEnvironmentVariable);
        foreach (var kv in env) Environment.SetEnvironmentVariable(kv.Key, kv.Value);
        try
        {
            using var host = AgentHost.Build(["--headless"], out _);
            var c = new AgentController(host, true);
            Assert.True((await c.PairAsync((string)Admin("admin/code", new { mode = "guardian" })["code"]!, default, null)).Ok);
            await c.StartMonitoringAsync();
            var runner = new SelfCheckRunner();
            var passed = await runner.RunAsync(SelfCheckSteps.For(c, SelfCheckId.New()));
            Assert.True(passed, string.Join(", ", runner.Current.Select(s => s.Step + " " + s.Status + " " + s.Code)));
            // The recording's keys (the first at 0.5 s) are the input the heartbeat's cadence follows.
            var activity = host.Services.GetRequiredService<IUserActivitySource>();
            Assert.True(SpinWait.SpinUntil(() => activity.Current(DateTimeOffset.UtcNow) == ActivityState.Active, 5000));
            await c.StopMonitoringAsync(false, null);
        }
        finally
        {
            foreach (var kv in was) Environment.SetEnvironmentVariable(kv.Key, kv.Value);
            VirtualDesktopHost.Current?.Dispose();
        }
    }
}

/// <summary>The pieces the agent decides with, on their own.</summary>
public sealed class AppPartsTests
{
    private sealed class Source(AgentInstance i, int? code) : IAgentSource
    {
        public AgentInstance? Instance() => i;
        public bool IsAlive(AgentInstance _) => false;
        public int? ExitCode(AgentInstance _) => code;
        public (long BootAt, int Session) Machine() => (i.BootAt, i.SessionId);
    }

    private sealed class NoProcesses : IProcessLister
    {
        public IReadOnlyList<ProcInfo> List() => [];
    }

    private sealed class Probe : IUserActivityProbe
    {
        public uint Stamp = 5;
        public bool Throw, Other;
        public uint LastInputStamp() => Stamp;
        public TimeSpan? IdleFor() => TimeSpan.FromMinutes(1);
        public bool InputDesktopReachable() => Throw ? throw new DllNotFoundException() : true;
        public bool OtherSessionOnConsole() => Other;
    }

    [Fact]
    public void Watchdog_restarts_after_a_kill_but_not_after_an_authorised_quit()
    {
        var dir = Path.Combine(Path.GetTempPath(), "evralix-exit-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var now = DateTimeOffset.UtcNow;
        Func<DateTimeOffset> clock = () => now;
        AgentExitMonitor.Outcome? Gone(AgentInstance i, int? code) =>
            new AgentExitMonitor(new Source(i, code), new NoProcesses(), new ExitRecordStore(dir), dir, clock).OnAgentGone(true);

        ExitMarker.Write("authorized_quit", dir);
        var quit = Gone(new AgentInstance(Environment.ProcessId, now.AddMinutes(-30).ToUnixTimeMilliseconds(), 0, 0), 0)!;
        Assert.Equal(ExitClass.AuthorizedQuit, quit.Class);
        Assert.False(quit.Restart);
        var killed = Gone(new AgentInstance(Environment.ProcessId, now.AddMinutes(-20).ToUnixTimeMilliseconds(), 0, 0), 1)!;
        Assert.Equal(ExitClass.Terminated, killed.Class);
        Assert.True(killed.Restart);
    }

    [Fact]
    public void Activity_follows_lock_sleep_and_input()
    {
        var probe = new Probe();
        var s = new WindowsUserActivitySource(probe);
        var now = DateTimeOffset.UtcNow;
        Assert.Equal(ActivityState.Active, s.Current(now));
        s.OnSession(SessionEvent.Lock);
        Assert.Equal(ActivityState.Locked, s.Current(now));
        s.OnSession(SessionEvent.Unlock);
        s.OnPower(PowerEvent.Suspend);
        s.OnPower(PowerEvent.Resume);
        Assert.Equal(ActivityState.Asleep, s.Current(now));   // no input since waking
        probe.Stamp = 6;
        Assert.Equal(ActivityState.Active, s.Current(now));
        probe.Throw = true;
        Assert.Equal(ActivityState.Idle, s.Current(now));     // nothing to ask: idle time unknown
    }

    [Fact]
    public void Session_gate_pauses_while_another_user_has_the_console_and_resumes_when_it_is_back()
    {
        var s = new WindowsUserActivitySource(new Probe { Other = true });
        var pause = new Evralix.Pipeline.PauseState();
        var gate = new SessionGate(s, pause);
        s.OnSession(SessionEvent.Lock);                 // switching user locks this session, then gives the console away
        s.OnSession(SessionEvent.ConsoleDisconnect);
        Assert.Equal(ActivityState.OtherUserConsole, gate.Tick());
        Assert.True(pause.IsPaused);
        s.OnSession(SessionEvent.ConsoleConnect);
        Assert.Equal(ActivityState.Locked, gate.Tick());
        Assert.False(pause.IsPaused);
    }

    [Fact]
    public void Unread_alert_is_recalled_later_and_at_sign_in_three_times_at_most()
    {
        var now = DateTimeOffset.UtcNow;
        var store = new DeviceAlertStore(Path.Combine(Path.GetTempPath(), "evralix-nudge-" + Guid.NewGuid().ToString("N")), () => now);
        store.Upsert(new DeviceAlert { Id = "a1", Title = "Check this", CreatedAt = now.ToUnixTimeMilliseconds() });
        var cfg = new AgentConfig { Protection = new() { Mode = "self" } };
        var active = true;
        var n = new AlertNudger(store, () => cfg, () => now, () => active);

        Assert.Null(n.Tick());                                 // not an hour yet
        now = now.AddHours(1);
        active = false;
        Assert.Null(n.Tick());                                 // nobody at the PC
        active = true;
        Assert.Equal("a1", n.Tick()!.AlertId);
        Assert.Equal("a1", n.SignedIn()!.AlertId);
        Assert.NotNull(n.SignedIn());
        Assert.Null(n.SignedIn());                             // three reminders, then quiet
        Assert.Single(new AlertsViewModel(store, () => cfg).Items());   // no help resources configured: still listed
    }

    [Fact]
    public void Headless_uninstall_passes_only_rules_that_need_nobody()
    {
        bool Decide(ExitRequirement r, bool pinSet) =>
            UninstallFlow.Authorize(new ExitDecision(r, "test"), true, pinSet, _ => throw new InvalidOperationException());
        Assert.True(Decide(ExitRequirement.Confirm, true));
        Assert.True(Decide(ExitRequirement.GuardianPin, false));
        Assert.False(Decide(ExitRequirement.GuardianPin, true));
        Assert.False(Decide(ExitRequirement.Blocked, false));
    }
}

/// <summary>The agent's cloud calls from the app's side: the uninstall report and the exit records.</summary>
public sealed class AppCloudTests
{
    /// <summary>A UI thread blocked on a task: what is posted to it never runs.</summary>
    private sealed class BlockedUiThread : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? state) { }
    }

    [Fact]
    public void Uninstall_report_completes_while_the_ui_thread_waits_for_it()
    {
        using var e = new Cloud.CloudEnv();
        e.PairAsync().GetAwaiter().GetResult();
        var ui = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(new BlockedUiThread());
        try { Assert.True(new EventReporter(e.Api, e.Id).SendNowAsync("uninstall", "Evralix is being uninstalled", TimeSpan.FromSeconds(6)).Wait(10_000)); }
        finally { SynchronizationContext.SetSynchronizationContext(ui); }
        Assert.Equal("uninstall", (string)Assert.Single(e.Received("events"))!["type"]!);
    }

    [Fact]
    public void Exit_record_of_the_last_run_is_uploaded_in_camel_case()
    {
        using var e = new Cloud.CloudEnv();
        AgentInstanceFile.Write(AgentInstanceFile.Current() with { Pid = 999_999 }, e.Dir);
        var code = (string)e.Admin("admin/code", new { mode = "guardian" })["code"]!;
        Assert.Equal(0, AppTests.Run(e.Dir, e.Server.BaseUrl, "--headless", "--pair", code, "--run-seconds", "2"));
        var exit = Assert.Single(e.Received("events"), x => (string)x!["type"]! == "agent_exit")!;
        var record = JsonNode.Parse((string)exit["detail"]!)!.AsObject();
        Assert.Equal("unknown", (string)record["class"]!);
        Assert.True(record.ContainsKey("id") && record.ContainsKey("endedAt") && !record.ContainsKey("Id"));
    }
}
