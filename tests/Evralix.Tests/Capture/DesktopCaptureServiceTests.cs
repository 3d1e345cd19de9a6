using System.Runtime.CompilerServices;
using Evralix.Capture;
using Evralix.Capture.Detect;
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
/// 8 s), a notes window in front from 11 s, and from 14 s a window with display affinity, typed in at 14.3 s.</summary>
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
    private readonly VirtualDesktopHost _host = new(Fixture(), new VirtualClock(new DateTimeOffset(2025, 5, 1, 18, 0, 0, TimeSpan.Zero), 0), autoPollTracker: false);
    private readonly HealthMonitor _health = new(startSampling: false);
    private readonly ScreenAvailabilityTracker _screen = new();
    private readonly Sink _sink = new();
    private readonly Pause _pause = new();
    private readonly FrameBuffer _buffer;
    private readonly DesktopCaptureService _svc;
    private AgentConfig _cfg = new()
    {
        Consent = new() { Purposes = new() { [ConsentPolicy.MonitoringCore] = true, [ConsentPolicy.TypedInput] = true } },
        Policy = new() { Capture = new() { Ocr = true, Typed = true } },
        Child = new() { Aliases = new[] { "Leo" } },
    };

    public DesktopCaptureServiceTests()
    {
        _health.Clock = () => _host.Clock.Now;
        _buffer = new FrameBuffer(Path.Combine(_dir, "frames"));
        var options = new CaptureOptions { PpOcr = new PpOcrOptionsConfig { VerifyHashes = false, PolicyEngines = new[] { "ppocr-v5-en-rec" } } };
        _svc = new DesktopCaptureService(NullLogger<DesktopCaptureService>.Instance, new ProfileStore(), _screen, _buffer, options,
            () => _cfg, _host.Tracker, _pause, _host.Engagement, new VdrTypingSessionSource(_host), _health, _sink,
            roi: new RoiCache(Path.Combine(_dir, "roi.json")));
        _host.ConfigureForHarness(_svc);
    }

    static string Fixture([CallerFilePath] string src = "") => Path.Combine(Path.GetDirectoryName(src)!, "vdesk-chat");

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

    public void Dispose()
    {
        _host.Dispose();
        try { Directory.Delete(_dir, true); } catch { }
    }
}
