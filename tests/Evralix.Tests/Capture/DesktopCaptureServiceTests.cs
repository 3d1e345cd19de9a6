using System.Runtime.CompilerServices;
using Evralix.Capture;
using Evralix.Capture.Detect;
using Evralix.Capture.Extract;
using Evralix.Capture.Ocr;
using Evralix.Capture.Profiles;
using Evralix.Capture.Rolling;
using Evralix.Capture.Screen;
using Evralix.Capture.Virtual;
using Evralix.Core;
using Evralix.Pipeline;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Evralix.Tests.Capture;

/// <summary>The capture loop on the vdesk-chat recording: a chat window typed in (its frames gain lines at 0, 4 and
/// 8 s), a notes window in front from 11 s, and from 14 s a window with display affinity, typed in at 14.3 s. On vdesk-web:
/// a browser on https://www.chatsite.example typed in from 20 s (a date chip, a reply label and "typing" among the lines;
/// more lines at 24 s and 90 s), a window with display affinity in front from 30 s, typed in and closed at 34 s.</summary>
public sealed class DesktopCaptureServiceTests : IDisposable
{
    private sealed class Sink : ITranscriptSink
    {
        public readonly List<TranscriptLine> Lines = new();
        public void Publish(TranscriptLine line) { lock (Lines) Lines.Add(line); }
    }

    private sealed class Pause : IPauseState
    {
        public bool IsPaused { get; set; }
        public DateTimeOffset? PausedUntil => null;
    }

    private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "evx-dcs-" + Guid.NewGuid())).FullName;
    /// <summary>A profile for the chat site, matched by host: speaker lines, the whole window its chat region.</summary>
    private const string ChatSite = """
        {"profiles":[{"id":"chatsite","app":"Chatsite","kind":"chat","match":{"siteRegex":"chatsite\\.example"},
        "lineStyle":{"speakerRegex":"^(?<name>[\\p{L}\\p{N}_.\\-]{2,24}):\\s+(?<text>\\S.*)$"},"roi":[{"name":"chat","x":0,"y":0,"w":1,"h":1}]}]}
        """;

    private VirtualDesktopHost _host = Host("vdesk-chat");
    private readonly ProfileStore _profiles = new();
    private readonly HealthMonitor _health = new(startSampling: false);
    private readonly ScreenAvailabilityTracker _screen = new();
    private readonly Sink _sink = new();
    private readonly Pause _pause = new();
    private readonly FrameBuffer _buffer;
    private DesktopCaptureService _svc;
    private AgentConfig _cfg = new()
    {
        Consent = new() { Purposes = new() { [ConsentPolicy.MonitoringCore] = true, [ConsentPolicy.TypedInput] = true, [ConsentPolicy.ScreenshotEvidence] = true } },
        Policy = new() { Capture = new() { Ocr = true, Typed = true, Screenshots = true } },
        Child = new() { Aliases = new[] { "Leo" } },
    };

    public DesktopCaptureServiceTests()
    {
        _health.Clock = () => _host.Clock.Now;
        _buffer = new FrameBuffer(Path.Combine(_dir, "frames"));
        _svc = Service();
    }

    static VirtualDesktopHost Host(string fixture, [CallerFilePath] string src = "") =>
        new(Path.Combine(Path.GetDirectoryName(src)!, fixture), new VirtualClock(new DateTimeOffset(2025, 5, 1, 18, 0, 0, TimeSpan.Zero), 0), autoPollTracker: false);

    private DesktopCaptureService Service()
    {
        var options = new CaptureOptions { PpOcr = new PpOcrOptionsConfig { VerifyHashes = false, PolicyEngines = new[] { "ppocr-v5-en-rec" } } };
        var svc = new DesktopCaptureService(NullLogger<DesktopCaptureService>.Instance, _profiles, _screen, _buffer, options,
            () => _cfg, _host.Tracker, _pause, _host.Engagement, new VdrTypingSessionSource(_host), _health, _sink,
            roi: new RoiCache(Path.Combine(_dir, "roi.json")), sites: _host.SiteResolver);
        _host.ConfigureForHarness(svc);
        return svc;
    }

    /// <summary>The loop on the vdesk-web recording, with the chat site's profile unless told otherwise.</summary>
    private void Web(bool profile = true)
    {
        _host.Dispose();
        _host = Host("vdesk-web");
        _svc = Service();
        if (profile) Assert.True(_profiles.Update(1, ChatSite), _profiles.LastError);
    }

    private async Task RunUntil(long ms)
    {
        while (_host.Clock.ElapsedMs < ms)
        {
            _host.Clock.Advance(TimeSpan.FromMilliseconds(500));
            await _svc.TickAsync(CancellationToken.None);
        }
    }

    [Fact]
    public async Task Reads_the_chat_windows_frames_into_transcript_lines_and_keeps_them_in_the_buffer()
    {
        await RunUntil(2500);
        Assert.Equal(new[] { "anyone up for a round?", "sure, give me five minutes" }, _sink.Lines.Select(l => l.Text));
        await RunUntil(9000);

        Assert.Equal(new[] { "Mia", "Leo", "Mia", "Leo" }, _sink.Lines.Select(l => l.Speaker));
        Assert.Equal(new[] { "anyone up for a round?", "sure, give me five minutes", "ok see you in the lobby", "joining now" },
            _sink.Lines.Select(l => l.Text));
        Assert.Equal(new[] { false, true, false, true }, _sink.Lines.Select(l => l.Child));
        Assert.All(_sink.Lines, l => Assert.Equal(("ocr:chatter#10000", "chatter:general", "ocr", "Chatter.exe"), (l.ScopeKey, l.ConversationKey, l.Src, l.Process)));
        Assert.Equal(Enumerable.Range(1, 4), _sink.Lines.Select(l => l.Seq));
        Assert.Equal(3, _buffer.Count);   // one frame per change of the picture
        Assert.All(_sink.Lines, l => Assert.NotNull(l.FrameId));
        Assert.Equal(1, new RoiCache(Path.Combine(_dir, "roi.json")).Count);   // the chat region found, remembered for the window size

        var h = _health.Snapshot();
        Assert.Equal((ComponentState.Running, 0.0, "Chatter.exe", null), (h.Capture, h.BlackFrameRatio, h.ActiveProcess, h.NotReadingReason));
        Assert.Equal(new[] { "Chatter.exe" }, h.ReadingApps);
        Assert.Equal(_host.Clock.At(8000), h.LastScanAt);   // the picture has not changed since
        Assert.Equal(_host.Clock.At(8000), _health.LastLineAt);

        _buffer.PurgeOlderThan(_host.Clock.Now);
        Assert.Equal(0, _buffer.Count);
    }

    [Fact]
    public async Task Skips_the_window_not_typed_in_and_reports_the_affinity_window_as_unreadable()
    {
        _host.Clock.Advance(TimeSpan.FromMilliseconds(11000));
        await RunUntil(13000);
        var h = _health.Snapshot();
        Assert.Equal(("Notes.exe", NotReading.Waiting, ComponentState.Running), (h.ActiveProcess, h.NotReadingReason, h.Capture));

        await RunUntil(17000);
        h = _health.Snapshot();
        Assert.Equal(("Vault.exe", NotReading.CannotSee, ComponentState.Running), (h.ActiveProcess, h.NotReadingReason, h.Capture));
        var seen = _screen.For("Vault.exe")!;
        Assert.Equal(ScreenCause.WdaExcluded, seen.Cause);
        Assert.Contains("display affinity 0x11", seen.Evidence[0]);
        Assert.Empty(_sink.Lines);
        Assert.Empty(_host.GrabCounts);   // the window asking not to be captured is never grabbed
    }

    [Fact]
    public async Task Pause_and_consent_stop_reading()
    {
        _pause.IsPaused = true;
        await RunUntil(1000);
        Assert.Equal((ComponentState.Paused, NotReading.Paused), (_health.Snapshot().Capture, _health.Snapshot().NotReadingReason));
        _pause.IsPaused = false;
        _cfg = _cfg with { Consent = _cfg.Consent with { Authority = "revoked" } };
        await RunUntil(2000);
        Assert.Equal(NotReading.CaptureOff, _health.Snapshot().NotReadingReason);
        Assert.Empty(_sink.Lines);
        Assert.Empty(_host.GrabCounts);
    }

    [Fact]
    public async Task Reads_a_browser_in_front_under_the_profile_its_sites_host_matches()
    {
        Web();
        await RunUntil(22000);
        Assert.Equal("chatsite.example", _host.SiteResolver.Peek("chrome.exe", "general - Chatsite"));   // what profiles and inclusion look up
        Assert.NotEmpty(_sink.Lines);
        Assert.All(_sink.Lines, l => Assert.Equal(("chatsite:general - Chatsite", "ocr:chrome#10000"), (l.ConversationKey, l.ScopeKey)));
    }

    [Fact]
    public async Task Leaves_chat_chrome_out_and_dates_lines_from_the_chip_above_them()
    {
        Web();
        await RunUntil(25000);
        // Left out: the reply label, "typing" and the chip; "ps" is no speaker once Mia and Leo are known.
        Assert.Equal(new (string?, string)[] { ("Mia", "who is on tonight?"), ("Leo", "me, after dinner"), ("Mia", "cool"), (null, "ps: bring snacks") },
            _sink.Lines.Select(l => (l.Speaker, l.Text)));
        Assert.All(_sink.Lines, l => Assert.Equal(WebNoise.ParseAnchor("Today 5:58 PM", _host.Clock.Now), l.Time));
    }

    [Fact]
    public async Task Drops_window_state_when_profiles_change_and_forgets_a_closed_apps_cannot_see()
    {
        Web(profile: false);
        await RunUntil(22000);
        var before = _sink.Lines.Count;
        Assert.All(_sink.Lines, l => Assert.StartsWith("chrome:", l.ConversationKey));
        Assert.True(_profiles.Update(1, ChatSite));
        await RunUntil(23000);
        Assert.Contains(_sink.Lines.Skip(before), l => l.ConversationKey.StartsWith("chatsite:"));   // the same picture read again

        await RunUntil(33500);
        Assert.Equal(ScreenCause.WdaExcluded, _screen.For("Vault.exe")?.Cause);
        await RunUntil(35000);
        Assert.Null(_screen.For("Vault.exe"));
        Assert.Empty(_screen.Unavailable);
    }

    [Fact]
    public async Task Keeps_frames_only_under_the_screenshots_setting_and_for_its_minutes()
    {
        Web();
        var on = _cfg;
        _cfg = on with { Policy = on.Policy with { Capture = on.Policy.Capture with { Screenshots = false } } };
        await RunUntil(22000);
        Assert.NotEmpty(_sink.Lines);
        Assert.Equal(0, _buffer.Count);

        _cfg = on with { Screenshots = new ScreenshotsConfig { BufferMinutes = 1 } };
        await RunUntil(25000);
        Assert.Equal(1, _buffer.Count);
        _host.Clock.Advance(TimeSpan.FromSeconds(65));
        await _svc.TickAsync(CancellationToken.None);
        Assert.Equal(1, _buffer.Count);   // the frame of 24 s purged a minute later, the one of 90 s kept
    }

    public void Dispose()
    {
        _host.Dispose();
        try { Directory.Delete(_dir, true); } catch { }
    }
}
