using Evralix.Audio;
using Evralix.Core;
using Evralix.Pipeline;
using Microsoft.Extensions.Logging.Abstractions;
using NAudio.Wave;
using Xunit;

namespace Evralix.Tests.Audio;

/// <summary>Tests that set process environment variables run alone, after the parallel ones.</summary>
[CollectionDefinition(nameof(EnvironmentCollection), DisableParallelization = true)]
public class EnvironmentCollection { }

[Collection(nameof(EnvironmentCollection))]
public class VoiceServiceTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "evralix-audio-" + Guid.NewGuid().ToString("N"));
    private readonly string? _dataDir = Environment.GetEnvironmentVariable("EVRALIX_DATA_DIR");
    private readonly string? _apiBase = Environment.GetEnvironmentVariable("EVRALIX_API_BASE");

    private sealed class Classifier : IAppClassifier
    {
        public AppInfo Classify(string processName, string windowTitle) =>
            new(processName, processName, AppKind.Voice, processName != "Editor");
    }

    /// <summary>Stands in for Whisper: the loudness of a segment says which recorded line it is.</summary>
    private sealed class Stt : IRichSpeechToText
    {
        public string ModelId => "fake";
        public Task<bool> LoadAsync(CancellationToken ct) => Task.FromResult(true);
        public Task<string> TranscribeAsync(ReadOnlyMemory<float> pcm16k, CancellationToken ct) => throw new NotSupportedException();
        public Task<IReadOnlyList<SpeechPiece>> TranscribeRichAsync(ReadOnlyMemory<float> pcm, CancellationToken ct)
        {
            var peak = pcm.ToArray().Max(Math.Abs);
            string[] texts = peak > .3 ? ["see you at the base", "[Music]"] : peak > .15 ? ["See you at the base!"]
                : peak > .07 ? ["ok I am coming"] : ["welcome to the arena"];
            return Task.FromResult<IReadOnlyList<SpeechPiece>>(
                texts.Select(t => new SpeechPiece(TimeSpan.Zero, TimeSpan.FromSeconds(1), t, .9f, .01f)).ToList());
        }
    }

    private sealed class Sink : ITranscriptSink
    {
        public readonly List<TranscriptLine> Lines = new();
        public void Publish(TranscriptLine line) { lock (Lines) Lines.Add(line); }
    }

    private static AgentConfig Config(bool voice) => new()
    {
        Consent = new ConsentConfig { Purposes = new() { [ConsentPolicy.MonitoringCore] = true, [ConsentPolicy.Voice] = voice } },
        Policy = new PolicyConfig { Capture = new CaptureToggles { Voice = true } },
    };

    private void Wav(string name, float[] mono16k)
    {
        var at48 = mono16k.SelectMany(v => new[] { v, v, v }).ToArray();
        using var w = new WaveFileWriter(Path.Combine(_dir, name), WaveFormat.CreateIeeeFloatWaveFormat(48000, 1));
        w.WriteSamples(at48, 0, at48.Length);
    }

    /// <summary>A friend talks in VoiceApp (loopback) while the child uses its mic: the child first echoes the friend's
    /// words, then answers; Arena plays a voice without any mic use; Editor is no voice app.</summary>
    private VirtualAudioRecording Fixture()
    {
        Directory.CreateDirectory(_dir);
        Wav("friend.wav", Sig.Cat(Sig.Noise(.3), Sig.Speech(1, .4f), Sig.Noise(.5)));
        Wav("mic.wav", Sig.Cat(Sig.Noise(.3), Sig.Speech(1, .2f), Sig.Noise(1), Sig.Speech(1, .1f), Sig.Noise(.5)));
        Wav("arena.wav", Sig.Cat(Sig.Noise(.3), Sig.Speech(1, .05f), Sig.Noise(.5)));
        File.WriteAllText(Path.Combine(_dir, "audio.json"), """
            {"sessions":[
              {"tMs":0,"endMs":1800,"process":"VoiceApp.exe","kind":"loopback","wav":"friend.wav"},
              {"tMs":1000,"endMs":4800,"process":"VoiceApp.exe","kind":"mic","wav":"mic.wav"},
              {"tMs":0,"endMs":1800,"process":"Arena.exe","kind":"loopback","wav":"arena.wav"},
              {"tMs":0,"endMs":1800,"process":"Editor.exe","kind":"loopback","wav":"arena.wav"}],
             "micSessions":[{"process":"VoiceApp.exe","tMs":0,"endMs":5000}]}
            """);
        return VirtualAudioRecording.Load(_dir);
    }

    private static async Task Until(Func<bool> done, double secs)
    {
        for (var t = DateTime.UtcNow; !done() && DateTime.UtcNow - t < TimeSpan.FromSeconds(secs);) await Task.Delay(50);
    }

    [Fact]
    public async Task Replay_streams_a_recorded_session_on_the_virtual_clock()
    {
        var clock = new VirtualClock(DateTimeOffset.UtcNow, 0);   // manual: moves only when advanced
        var src = new VirtualAudioSource(Fixture(), clock, new Classifier(), null);
        var targets = src.Targets();
        Assert.Equal(["Arena", "VoiceApp"], targets.Select(t => t.Process).OrderBy(p => p));
        var voice = targets.Single(t => t.Process == "VoiceApp");
        Assert.True(voice.IsLoopback && voice.IsUserMic);

        long frames = 0; var last = default(DateTimeOffset); var stopped = false;
        using (var cap = src.CreateLoopback(voice.Pid))
        {
            cap.Block += (pcm, rate, ch, end) => { Assert.Equal((48000, 1), (rate, ch)); frames += pcm.Length; last = end; };
            cap.Stopped += _ => stopped = true;
            cap.Start();
            await Task.Delay(100);
            Assert.Equal(0, frames);
            clock.Advance(TimeSpan.FromSeconds(2));
            await Until(() => frames >= 86400, 5);
        }
        Assert.Equal(86400, frames);   // 1.8 s of 48 kHz
        Assert.Equal(clock.At(1800), last);
        Assert.True(stopped);
    }

    [Fact]
    public async Task Service_publishes_filtered_gated_lines_without_mic_echo()
    {
        var o = new VoiceOptions { ScanInterval = TimeSpan.FromMilliseconds(50) };
        new VirtualAudioSource(Fixture(), new VirtualClock(DateTimeOffset.UtcNow, 3), new Classifier(), null).Configure(o);
        var sink = new Sink();
        var child = new EngagementTracker(() => Config(true));
        using var health = new HealthMonitor(startSampling: false);
        var svc = new VoiceService(o, new Stt(), new VoiceSessionGate(o.SessionHangover, () => o.Clock!.UtcNow),
            NullLogger<VoiceService>.Instance, () => Config(true), health: health, child: child, sink: sink);
        await svc.StartAsync(default);
        await Until(() => svc.Stats.Transcribed >= 4, 15);
        await svc.StopAsync(default);

        var s = svc.Stats;
        Assert.Equal((4, 4, 1, 1, 1, 2), (s.Segments, s.Transcribed, s.DroppedByFilter, s.DroppedDuplicate, s.DroppedGate, s.Published));
        Assert.Equal([("V1", false, "see you at the base"), ("CHILD", true, "ok I am coming")],
            sink.Lines.OrderBy(l => l.Time).Select(l => (l.Speaker, l.Child, l.Text)));
        Assert.All(sink.Lines, l => Assert.Equal(("VoiceApp", "voice"), (l.Process, l.Src)));
        Assert.True(child.IsEngaged("VoiceApp"));
        Assert.Equal(ComponentState.Running, health.Snapshot().Audio);
    }

    [Fact]
    public async Task Without_a_model_segments_are_cut_and_audio_reports_degraded_with_the_model_id()
    {
        Environment.SetEnvironmentVariable("EVRALIX_DATA_DIR", Path.Combine(_dir, "data"));
        Environment.SetEnvironmentVariable("EVRALIX_API_BASE", "http://127.0.0.1:9");   // nothing listens: no model to fetch
        var o = new VoiceOptions { ScanInterval = TimeSpan.FromMilliseconds(50) };
        new VirtualAudioSource(Fixture(), new VirtualClock(DateTimeOffset.UtcNow, 3), new Classifier(), null).Configure(o);
        using var health = new HealthMonitor(startSampling: false);
        var stt = new WhisperSpeechToText(new WhisperModelManager(), new WhisperOptions { Model = o.Model },
            NullLogger<WhisperSpeechToText>.Instance);
        var svc = new VoiceService(o, stt, new VoiceSessionGate(o.SessionHangover), NullLogger<VoiceService>.Instance,
            () => Config(true), health: health);
        await svc.StartAsync(default);
        await Until(() => svc.Stats.Segments >= 4, 15);
        await svc.StopAsync(default);

        Assert.Equal((4L, 0L, 0L), (svc.Stats.Segments, svc.Stats.Transcribed, svc.Stats.Published));
        Assert.Equal((ComponentState.Degraded, "base.en"), (health.Snapshot().Audio, health.Snapshot().AudioModel));
        Assert.False(File.Exists(Path.Combine(WhisperModelManager.Dir, "ggml-base.en.bin")));
    }

    [Fact]
    public async Task Without_voice_consent_nothing_is_captured()
    {
        var o = new VoiceOptions { ScanInterval = TimeSpan.FromMilliseconds(50) };
        new VirtualAudioSource(Fixture(), new VirtualClock(DateTimeOffset.UtcNow, 3), new Classifier(), null).Configure(o);
        var started = 0;
        var loop = o.LoopbackFactory!;
        o.LoopbackFactory = pid => { started++; return loop(pid); };
        var svc = new VoiceService(o, new Stt(), new VoiceSessionGate(o.SessionHangover), NullLogger<VoiceService>.Instance,
            () => Config(false));
        await svc.StartAsync(default);
        await Task.Delay(500);
        await svc.StopAsync(default);
        Assert.Equal((0, 0L), (started, svc.Stats.Segments));
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("EVRALIX_DATA_DIR", _dataDir);
        Environment.SetEnvironmentVariable("EVRALIX_API_BASE", _apiBase);
        try { Directory.Delete(_dir, true); } catch { }
    }
}
