using System.Diagnostics;
using Evralix.App;
using Evralix.Capture.Rolling;
using Evralix.CloudClient;
using Evralix.Core;
using Evralix.Pipeline;
using Evralix.Storage;
using Evralix.Tests.Cloud;
using Xunit;

namespace Evralix.Tests.App;

/// <summary>The alerts kept on a PC of its own (device_only) across pulls and restarts, and the self-test run.</summary>
public sealed class AlertTests
{
    private static readonly DateTimeOffset Origin = new(2025, 5, 1, 18, 0, 0, TimeSpan.Zero);

    private static string Add(CloudEnv e, string title, object? window = null) =>
        (string)e.Admin("admin/alert", new { alert = window ?? new { headline = title, severity = 3 } })["id"]!;

    [Fact]
    public async Task Deleted_and_wiped_alerts_stay_gone_after_later_pulls_and_a_restart()
    {
        using var e = new CloudEnv();
        await e.PairAsync("device_only");
        var store = new DeviceAlertStore(e.Dir, () => e.Now);
        var sync = new AlertSync(e.Api, store);
        var (a1, a2) = (Add(e, "One"), Add(e, "Two"));
        Assert.Equal(2, await sync.SyncAsync());

        store.Delete(a1);
        Add(e, "Three");
        Assert.Equal(1, await sync.SyncAsync());
        Assert.DoesNotContain(store.List(), a => a.Alert.Id == a1);
        store.Dismiss(a2);
        store.DeleteAll();
        Add(e, "Four");
        var again = new AlertSync(e.Api, new DeviceAlertStore(e.Dir, () => e.Now));   // a restart
        Assert.Equal(1, await again.SyncAsync());
        Assert.Equal("Four", Assert.Single(new DeviceAlertStore(e.Dir, () => e.Now).List()).Alert.Title);
    }

    [Fact]
    public async Task A_new_alert_of_its_own_keeps_the_frames_and_lines_of_its_window_until_deleted_or_aged_out()
    {
        using var e = new CloudEnv();
        e.Config(new
        {
            consent = new { purposes = new[] { ConsentPolicy.MonitoringCore, ConsentPolicy.ScreenshotEvidence }.ToDictionary(p => p, _ => true) },
            policy = new { capture = new { ocr = true, screenshots = true } },
        });
        await e.PairAsync("device_only");
        var now = Origin;
        var buffer = new FrameBuffer(Path.Combine(e.Dir, "frames"));
        var scope = new ChatScope("ocr:chatter#1", "Chatter.exe", "general", "");
        for (int i = 0; i < 3; i++)
            buffer.Offer(scope, Enumerable.Repeat((byte)(40 * i), 64 * 32 * 4).ToArray(), 64, 32, Origin.AddSeconds(i * 10), "c", 0, 0);
        var planner = new AnalysisPlanner(() => e.Cfg.Current, new UploadQueue(e.Dir), new LocalState(Path.Combine(e.Dir, "state.json")), clock: () => now);
        planner.Publish(new TranscriptLine("l1", Origin.AddSeconds(5), "ocr:chatter#1", "general", "Chatter.exe", "general", "Mia", "anyone up?",
            false, "ocr", 1f, null, 1));
        now += TimeSpan.FromSeconds(30);
        planner.Tick();
        var store = new DeviceAlertStore(e.Dir, () => e.Now);
        var sync = new AlertSync(e.Api, store, e.Cfg, buffer, planner);
        var id = Add(e, "", new { headline = "Asked to meet", windowStartedAt = Origin.ToUnixTimeMilliseconds(), windowEndedAt = Origin.AddSeconds(15).ToUnixTimeMilliseconds() });
        Add(e, "", new { headline = "For the child", audience = "child", windowStartedAt = 1, windowEndedAt = Origin.AddSeconds(15).ToUnixTimeMilliseconds() });

        Assert.Equal(2, await sync.SyncAsync());
        var a = store.Get(id)!;
        Assert.Equal((2, 1), (a.Screenshots, a.TextLines));
        var ev = store.LoadEvidence(id)!;
        Assert.Equal(new[] { Origin, Origin.AddSeconds(10) }.Select(t => t.ToUnixTimeMilliseconds()), ev.Frames.Select(f => f.Ts));
        Assert.Equal(("P1", "anyone up?"), (ev.TextLines[0].Who, ev.TextLines[0].Text));
        Assert.Equal(0, store.List().Single(s => s.Alert.Id != id).Screenshots);   // the child's alert keeps nothing
        store.Delete(id);
        Assert.Null(store.LoadEvidence(id));
        var aged = store.List().Single().Alert.Id;
        store.KeepEvidence(aged, ev);
        Assert.NotNull(store.LoadEvidence(aged));
        _ = new DeviceAlertStore(e.Dir, () => e.Now + DeviceAlertStore.Keep + TimeSpan.FromDays(1));   // loaded once it is past 30 days
        Assert.Null(store.LoadEvidence(aged));
    }

    [Fact]
    public void Reminders_given_before_a_restart_are_not_given_again()
    {
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "evralix-nudge-" + Guid.NewGuid().ToString("N"))).FullName;
        var now = DateTimeOffset.UtcNow;
        var cfg = new AgentConfig { Protection = new() { Mode = "self" } };
        AlertNudger Start() => new(new DeviceAlertStore(dir, () => now), () => cfg, () => now, () => true);
        new DeviceAlertStore(dir, () => now).Upsert(new DeviceAlert { Id = "a1", Title = "Check this" });

        now = now.AddHours(1);
        Assert.NotNull(Start().Tick());
        Assert.Null(Start().Tick());                       // the next one is due 4 hours after this one
        Assert.NotNull(Start().SignedIn());
        Assert.NotNull(Start().SignedIn());
        now = now.AddDays(2);
        Assert.Null(Start().Tick());                       // three given: none after a restart
        Assert.True(new DeviceAlertStore(dir).Get("a1")!.NudgedSignIn);
        Directory.Delete(dir, true);
    }

    [Fact]
    public void Self_test_right_after_pairing_writes_its_file_and_exits_though_the_notice_is_due()
    {
        using var e = new CloudEnv();
        var code = (string)e.Admin("admin/code", new { })["code"]!;
        var exe = Path.Combine(Path.GetDirectoryName(typeof(AgentHost).Assembly.Location)!, "Evralix.exe");
        var outFile = Path.Combine(e.Dir, "self-test.json");
        int Run(string cmd, int seconds)
        {
            var psi = new ProcessStartInfo("timeout", $"{seconds} {cmd}") { UseShellExecute = false };
            foreach (var (k, v) in new[] { ("EVRALIX_DATA_DIR", e.Dir), ("EVRALIX_API_BASE", e.Server.BaseUrl), ("HOME", e.Dir) })
                psi.EnvironmentVariables[k] = v;
            using var p = Process.Start(psi)!;
            p.WaitForExit();
            return p.ExitCode;
        }
        Assert.Equal(0, Run($"mono \"{exe}\" --headless --pair {code} --run-seconds 2", 120));
        Assert.Equal(0, Run($"xvfb-run -a mono \"{exe}\" --self-test \"{outFile}\"", 120));   // 124 when it hangs
        Assert.Contains("\"steps\"", File.ReadAllText(outFile));
    }
}
