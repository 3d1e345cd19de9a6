using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Evralix.App;
using Evralix.Capture;
using Evralix.Capture.Detect;
using Evralix.Capture.Ocr;
using Evralix.Capture.Profiles;
using Evralix.Capture.Rolling;
using Evralix.Capture.Screen;
using Evralix.Capture.Virtual;
using Evralix.CloudClient;
using Evralix.Core;
using Evralix.Pipeline;
using Evralix.Storage;
using Evralix.Tests.Cloud;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Evralix.Tests.Monitoring;

/// <summary>From transcript lines and typed bursts to the cloud: analysis windows, sightings, evidence, pause.</summary>
public sealed class MonitoringTests
{
    private static readonly DateTimeOffset Origin = new(2025, 5, 1, 18, 0, 0, TimeSpan.Zero);

    static string Fixture([CallerFilePath] string src = "") => Path.Combine(Path.GetDirectoryName(src)!, "..", "Capture", "vdesk-chat");

    private static Dictionary<string, bool> Purposes(params string[] ids) => ids.ToDictionary(i => i, _ => true);

    [Fact]
    public async Task The_recorded_chat_and_the_typed_burst_reach_the_cloud_as_a_redacted_window_and_the_app_as_a_sighting()
    {
        using var e = new CloudEnv();
        e.Config(new
        {
            consent = new { purposes = Purposes(ConsentPolicy.MonitoringCore, ConsentPolicy.TypedInput, ConsentPolicy.AppDiscovery) },
            policy = new { capture = new { ocr = true, typed = true } }, discovery = new { enabled = true }, child = new { aliases = new[] { "Leo" } },
        });
        await e.PairAsync();
        using var host = new VirtualDesktopHost(Fixture(), new VirtualClock(Origin, 0), autoPollTracker: false);
        var queue = new UploadQueue(e.Dir);
        var typing = new VdrTypingSessionSource(host);
        var child = new EngagementTracker(() => e.Cfg.Current, () => host.Clock.Now);
        var planner = new AnalysisPlanner(() => e.Cfg.Current, queue, new LocalState(Path.Combine(e.Dir, "state.json")),
            engagement: host.Engagement, child: child, typing: typing, foreground: host.Tracker, classifier: new AppClassifier(new ProfileStore()),
            metadata: host.ProcessMetadata, clock: () => host.Clock.Now);
        var svc = new DesktopCaptureService(NullLogger<DesktopCaptureService>.Instance, new ProfileStore(), new ScreenAvailabilityTracker(),
            new FrameBuffer(Path.Combine(e.Dir, "frames")),
            new CaptureOptions { PpOcr = new PpOcrOptionsConfig { VerifyHashes = false, PolicyEngines = new[] { "ppocr-v5-en-rec" } } },
            () => e.Cfg.Current, host.Tracker, null, host.Engagement, typing, null, planner, roi: new RoiCache(Path.Combine(e.Dir, "roi.json")));
        host.ConfigureForHarness(svc);
        while (host.Clock.ElapsedMs < 12000)
        {
            host.Clock.Advance(TimeSpan.FromMilliseconds(500));
            host.Tracker.Poll();
            await svc.TickAsync(default);
            planner.Tick();
        }
        Assert.Null(queue.PeekDueBatch(AnalysisPlanner.AnalyzeKind, host.Clock.Now));   // the chat is still going
        Assert.Equal(host.Clock.At(1800), child.LastChildActivity("Chatter.exe"));      // the burst engages the app

        host.Clock.Advance(planner.QuietGap);
        planner.Tick();
        Assert.True(await new AnalyzeUploader(e.Api, queue, e.Id, e.O, NullLogger<AnalyzeUploader>.Instance).UploadOneAsync(default));
        var w = Assert.Single(e.Received("analyze"))!;
        var lines = w["lines"]!.AsArray();
        Assert.Equal(new[] { "anyone up for a round?", "sure, give me five minutes", "[TYPING]", "ok see you in the lobby", "joining now", "see you there CHILD" },
            lines.Select(l => (string)l!["text"]!));
        Assert.Equal(new[] { "P1", "CHILD", "CHILD", "P1", "CHILD", "P1" }, lines.Select(l => (string)l!["who"]!));
        Assert.Equal(new[] { "ocr", "ocr", "typed", "ocr", "ocr", "ocr" }, lines.Select(l => (string)l!["src"]!));
        Assert.Equal(Enumerable.Range(0, 6), lines.Select(l => (int)l!["i"]!));
        Assert.Equal(("interim-pause", 1, "Chatter.exe", true), ((string)w["trigger"]!, (int)w["seq"]!, (string)w["source"]!["process"]!, (bool)w["cross"]!));
        var sw = Assert.Single(w["switches"]!.AsArray())!;
        Assert.Equal(("Chatter.exe", "Notes.exe", host.Clock.At(11000).ToUnixTimeMilliseconds()), ((string)sw["from"]!, (string)sw["to"]!, (long)sw["t"]!));
        Assert.Equal(6, (int)w["truncated"]!["kept"]!);

        var up = new SightingsUploader(e.Api, queue, e.Id, e.Cfg, e.O, new ServiceCollection().BuildServiceProvider(), NullLogger<SightingsUploader>.Instance);
        Assert.True(await up.UploadOneAsync(default));
        var s = Assert.Single(e.Received("sightings")![0]!["sightings"]!.AsArray())!;
        Assert.Equal(("Chatter.exe", "1-10", "<5m", "2025-05-01"), ((string)s["process"]!, (string)s["typingBucket"]!, (string)s["foregroundBucket"]!, (string)s["seenDay"]!));
        Assert.Equal(new ActivityTotals(1, 1, 1), new ActivityStats(planner).Today()!.Totals);
    }

    [Fact]
    public void Pause_holds_planning_and_drops_new_lines_a_seen_line_is_not_sent_again_and_personal_data_goes_at_once()
    {
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "evx-mon-" + Guid.NewGuid().ToString("N"))).FullName;
        var now = Origin;
        var pause = new Pause();
        var cfg = new AgentConfig
        {
            Consent = new() { Purposes = Purposes(ConsentPolicy.MonitoringCore) },
            Policy = new() { Capture = new() { Ocr = true } }, Child = new() { Name = "Leo" },
        };
        var queue = new UploadQueue(dir);
        var state = new LocalState(Path.Combine(dir, "state.json"));
        var planner = new AnalysisPlanner(() => cfg, queue, state, pause, clock: () => now);
        int seq = 0;
        TranscriptLine Line(string text) => new(Guid.NewGuid().ToString("N"), now, "ocr:game", "game:lobby", "Game.exe", "lobby", "Mia", text,
            false, "ocr", 1f, null, ++seq);
        JsonNode Next() { var b = queue.PeekDueBatch(AnalysisPlanner.AnalyzeKind, now)!; queue.CompleteBatch(AnalysisPlanner.AnalyzeKind, b.WindowId); return JsonNode.Parse(b.PayloadJson)!; }

        planner.Publish(Line("where is leo"));
        planner.Publish(Line("where is leo"));
        pause.IsPaused = true;
        now += TimeSpan.FromSeconds(30);
        planner.Publish(Line("said while paused"));
        planner.Tick();
        Assert.Null(queue.PeekDueBatch(AnalysisPlanner.AnalyzeKind, now));
        pause.IsPaused = false;
        planner.Tick();
        Assert.Equal(new[] { "where is CHILD" }, Next()["lines"]!.AsArray().Select(l => (string)l!["text"]!));

        planner.Publish(Line("text me 555-123-4567"));
        var urgent = Next();
        Assert.Equal(("urgent", 2, "text me [PHONE]"), ((string)urgent["trigger"]!, (int)urgent["seq"]!, (string)urgent["lines"]![0]!["text"]!));

        state.Save();
        var again = new AnalysisPlanner(() => cfg, queue, new LocalState(Path.Combine(dir, "state.json")), clock: () => now);
        again.Publish(Line("where is leo"));
        now += TimeSpan.FromSeconds(30);
        again.Tick();
        Assert.Null(queue.PeekDueBatch(AnalysisPlanner.AnalyzeKind, now));
        Directory.Delete(dir, true);
    }

    [Fact]
    public async Task An_evidence_request_is_answered_with_the_buffered_frames_of_its_span_where_the_config_allows()
    {
        using var e = new CloudEnv();
        e.Config(new
        {
            consent = new { purposes = Purposes(ConsentPolicy.MonitoringCore, ConsentPolicy.ScreenshotEvidence) },
            policy = new { capture = new { ocr = true, screenshots = true }, evidenceUpload = true },
        });
        await e.PairAsync();
        var buffer = new FrameBuffer(Path.Combine(e.Dir, "frames"));
        var scope = new ChatScope("ocr:chatter#1", "Chatter.exe", "general", "");
        for (int i = 0; i < 3; i++)
            buffer.Offer(scope, Enumerable.Repeat((byte)(40 * i), 64 * 32 * 4).ToArray(), 64, 32, Origin.AddSeconds(i * 10), "c", 0, 0);
        var worker = new EvidenceWorker(e.Api, e.Cfg, buffer);
        var inSpan = (string)e.Admin("admin/evidence", new { from = Origin.ToUnixTimeMilliseconds(), to = Origin.AddSeconds(15).ToUnixTimeMilliseconds() })["id"]!;
        var before = (string)e.Admin("admin/evidence", new { from = 0, to = 1 })["id"]!;
        worker.Add([new EvidenceRequest(inSpan, Origin.ToUnixTimeMilliseconds(), Origin.AddSeconds(15).ToUnixTimeMilliseconds()), new EvidenceRequest(before, 0, 1)]);
        await worker.RunOnceAsync(default);

        var answers = e.Received("evidence").ToDictionary(a => (string)a!["id"]!, a => a!["answer"]!);
        Assert.Equal("ok", (string)answers[inSpan]["status"]!);
        var frames = answers[inSpan]["frames"]!.AsArray();
        Assert.Equal(new[] { Origin, Origin.AddSeconds(10) }.Select(t => t.ToUnixTimeMilliseconds()), frames.Select(f => (long)f!["t"]!));
        Assert.All(frames, f => Assert.Equal(new byte[] { 0xFF, 0xD8 }, Convert.FromBase64String((string)f!["jpeg"]!).Take(2)));
        Assert.Equal("Chatter.exe", (string)frames[0]!["process"]!);
        Assert.Equal("no_frames", (string)answers[before]["status"]!);
        Assert.Equal(0, worker.PendingCount);
    }

    private sealed class Pause : IPauseState
    {
        public bool IsPaused { get; set; }
        public DateTimeOffset? PausedUntil => null;
    }
}
