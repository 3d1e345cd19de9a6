using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using Evralix.Core;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace Evralix.Audio;

/// <summary>
/// Options for the voice subsystem. <see cref="Runtime"/> picks which Whisper runtime the transcriber uses;
/// the default derives from the environment via <see cref="WhisperOptions.RuntimeFromEnvironment"/>.
/// </summary>
public sealed class VoiceOptions
{
    public WhisperModelSpec Model { get; set; } =
        WhisperModelSpec.ById(Environment.GetEnvironmentVariable("EVRALIX_WHISPER_MODEL")) ?? WhisperModelSpec.BaseEn;

    public WhisperRuntimePreference Runtime { get; set; } = WhisperOptions.RuntimeFromEnvironment();

    public TimeSpan ScanInterval { get; set; } = TimeSpan.FromSeconds(2);
    public TimeSpan ModelRetryInterval { get; set; } = TimeSpan.FromMinutes(15);
    public int MaxQueuedSegments { get; set; } = 4; // shed load rather than grow an unbounded backlog
    public bool EnableMic { get; set; } = true;
    public SegmenterOptions Segmenter { get; set; } = new();

    /// <summary>
    /// How long a voice session stays alive after the last segment that addressed it.
    /// </summary>
    public TimeSpan SessionHangover { get; set; } = TimeSpan.FromSeconds(25);

    /// <summary>
    /// Enumerates the audio sessions to probe.
    /// </summary>
    public Func<IReadOnlyList<AudioSessionInfo>>? SessionProvider { get; set; }
    /// <summary>Enumerates the audio sessions probed before capture.</summary>
    public Func<IReadOnlyList<AudioSessionInfo>>? CaptureSessionProvider { get; set; }
    public Func<IAudioCaptureSource>? MicFactory { get; set; }
    public Func<bool>? MicDeviceExists { get; set; }
    public Func<int, IAudioCaptureSource>? LoopbackFactory { get; set; }

    /// <summary>
    /// Injectable clock for time-dependent decisions. <c>null</c> (the default) uses the wall clock.
    /// </summary>
    public IClock? Clock { get; set; }

    /// <summary>Snapshot of the live voice target set.</summary>
    public Func<IReadOnlyList<VoiceTarget>>? TargetProvider { get; set; }

    public Func<string, int?>? RootPidResolver { get; set; }
}

public sealed class VoiceStats
{
    public long Segments, Transcribed, DroppedByFilter, DroppedQueue, DroppedDuplicate, DroppedGate, Published;
    public double AudioSecondsTranscribed, SttSeconds;
    public double RealTimeFactor => AudioSecondsTranscribed > 0 ? SttSeconds / AudioSecondsTranscribed : 0;
}

/// <summary>
/// The voice subsystem: every scan it starts a loopback capture per voice-capable app and the microphone while
/// one of them uses it, cuts speech segments, transcribes them one by one off a bounded queue, filters, drops mic
/// echo of played-back voices, gates played-back voices by voice session, and publishes each line. Capture runs
/// only while consent allows voice and monitoring is not paused; no audio is kept.
/// </summary>
public sealed class VoiceService : BackgroundService
{
    private sealed class Live(IAudioCaptureSource source, VoicePipeline pipe, VoiceTarget target, bool mic)
    {
        public readonly IAudioCaptureSource Source = source;
        public readonly bool Mic = mic;
        public readonly VoicePipeline Pipe = pipe;
        public VoiceTarget Target = target;
        public volatile bool Dead;
    }

    private sealed record Heard(string Text, bool Mic, DateTimeOffset At);

    private const int MicKey = -1;
    private static readonly Regex NonSpeech = new(@"^\s*([\[\(\*].*[\]\)\*]|[\p{P}\s]*)\s*$");

    private readonly VoiceOptions _o;
    private readonly IRichSpeechToText _stt;
    private readonly IVoiceSessionHints _gate;
    private readonly ILogger<VoiceService> _log;
    private readonly Func<AgentConfig>? _config;
    private readonly IPauseState? _pause;
    private readonly IHealthMonitor? _health;
    private readonly IChildActivity? _child;
    private readonly ITranscriptSink? _sink;
    private readonly IAppClassifier? _classifier;
    private readonly Dictionary<int, Live> _live = new();
    private readonly Channel<(Live From, SpeechSegment Seg)> _queue;
    private readonly List<Heard> _heard = new();
    private volatile bool _ready;
    private int _seq;

    public VoiceStats Stats { get; } = new();

    public VoiceService(VoiceOptions options, IRichSpeechToText stt, IVoiceSessionHints gate, ILogger<VoiceService> log,
        Func<AgentConfig>? config = null, IPauseState? pause = null, IHealthMonitor? health = null, IChildActivity? child = null,
        ITranscriptSink? sink = null, IAppClassifier? classifier = null)
    {
        _o = options; _stt = stt; _gate = gate; _log = log; _config = config; _pause = pause; _health = health;
        _child = child; _sink = sink; _classifier = classifier;
        _queue = Channel.CreateBounded<(Live, SpeechSegment)>(new BoundedChannelOptions(Math.Max(1, options.MaxQueuedSegments)));
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        var consumer = Task.Run(() => ConsumeAsync(ct));
        var nextModelTry = DateTime.MinValue;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var paused = _pause?.IsPaused == true;
                var allowed = !paused && _config != null && ConsentPolicy.Effective(_config()).Policy.Capture.Voice;
                if (allowed && !_ready && DateTime.UtcNow >= nextModelTry)
                {
                    _ready = await _stt.LoadAsync(ct).ConfigureAwait(false);
                    if (!_ready) nextModelTry = DateTime.UtcNow + _o.ModelRetryInterval;
                }
                try { Scan(allowed); }
                catch (Exception ex) { _log.LogWarning("Voice scan failed: {Error}", ex.Message); }
                _health?.SetAudio(paused ? ComponentState.Paused : !allowed ? ComponentState.Unknown
                    : _ready ? ComponentState.Running : ComponentState.Degraded, _stt.ModelId);
                await Task.Delay(_o.ScanInterval, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            Scan(false);
            _queue.Writer.TryComplete();
            try { await consumer.ConfigureAwait(false); } catch (OperationCanceledException) { }
            while (_queue.Reader.TryRead(out var left)) left.Seg.Dispose();
        }
    }

    /// <summary>Brings the running captures in line with the voice targets of this moment.</summary>
    private void Scan(bool allowed)
    {
        var targets = !allowed ? [] : _o.TargetProvider?.Invoke() ?? Targets();
        var wanted = new Dictionary<int, VoiceTarget>();
        foreach (var t in targets.Where(t => t.IsLoopback))
            wanted[_o.RootPidResolver?.Invoke(t.Process) ?? t.Pid] = t;
        var micUser = targets.FirstOrDefault(t => t.IsUserMic);
        if (micUser != null && _o.EnableMic && (_o.MicDeviceExists ?? MicExists)()) wanted[MicKey] = micUser;
        foreach (var t in targets.Where(t => t.IsUserMic)) _gate.Note(t.Process);

        foreach (var (key, live) in _live.ToList())
            if (live.Dead || !wanted.ContainsKey(key)) { Stop(live); _live.Remove(key); }
        foreach (var (key, t) in wanted)
        {
            if (_live.TryGetValue(key, out var running)) { running.Target = t; continue; }
            var src = key == MicKey ? (_o.MicFactory ?? (() => new WasapiMicSource()))()
                : (_o.LoopbackFactory ?? (pid => new ProcessLoopbackCapture(pid, _log)))(key);
            var live = new Live(src, new VoicePipeline(_o.Segmenter), t, key == MicKey);
            live.Pipe.OnSegment = s => Enqueue(live, s);
            src.Block += live.Pipe.Feed;
            src.Stopped += ex => { live.Dead = true; if (ex != null) _log.LogWarning("{Source} stopped: {Error}", src.Description, ex.Message); };
            _live[key] = live;
            try { src.Start(); }
            catch (Exception ex) { live.Dead = true; _log.LogWarning("{Source} failed to start: {Error}", src.Description, ex.Message); }
        }
    }

    private static void Stop(Live live)
    {
        live.Source.Dispose();
        live.Pipe.Flush();
        live.Pipe.Dispose();
    }

    private void Enqueue(Live from, SpeechSegment seg)
    {
        Interlocked.Increment(ref Stats.Segments);
        if (from.Mic)
        {
            _gate.Note(from.Target.Process);
            _child?.ChildSpeech(from.Target.Process, seg.Start);
        }
        if (!_queue.Writer.TryWrite((from, seg))) { Interlocked.Increment(ref Stats.DroppedQueue); seg.Dispose(); }
    }

    private async Task ConsumeAsync(CancellationToken ct)
    {
        while (await _queue.Reader.WaitToReadAsync(ct).ConfigureAwait(false))
            while (_queue.Reader.TryRead(out var item))
                using (item.Seg)
                {
                    if (!_ready) continue;
                    try { await TranscribeAsync(item.From, item.Seg, ct).ConfigureAwait(false); }
                    catch (Exception ex) when (!ct.IsCancellationRequested) { _log.LogWarning("Transcription failed: {Error}", ex.Message); }
                }
    }

    private async Task TranscribeAsync(Live from, SpeechSegment seg, CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        var pieces = await _stt.TranscribeRichAsync(seg.Pcm, ct).ConfigureAwait(false);
        Stats.SttSeconds += sw.Elapsed.TotalSeconds;
        Stats.AudioSecondsTranscribed += seg.Duration;
        Interlocked.Increment(ref Stats.Transcribed);
        var mic = from.Mic;
        foreach (var p in pieces)
        {
            var at = seg.Start + p.Start;
            if (NonSpeech.IsMatch(p.Text) || p.NoSpeechProbability > .6f) { Interlocked.Increment(ref Stats.DroppedByFilter); continue; }
            if (IsEcho(p.Text, mic, at)) { Interlocked.Increment(ref Stats.DroppedDuplicate); continue; }
            if (!mic && !_gate.IsLive(from.Target.Process)) { Interlocked.Increment(ref Stats.DroppedGate); continue; }
            var t = from.Target;
            _sink?.Publish(new TranscriptLine(Guid.NewGuid().ToString("N"), at, "voice:" + t.Process, t.Process, t.Process,
                t.WindowTitle, mic ? "CHILD" : "V1", p.Text, mic, "voice", p.Probability, null, Interlocked.Increment(ref _seq)));
            Interlocked.Increment(ref Stats.Published);
        }
    }

    /// <summary>True when the other side (mic vs. loopback) said the same words within a few seconds: the mic
    /// picking up the speakers, or the app playing the child's voice back.</summary>
    private bool IsEcho(string text, bool mic, DateTimeOffset at)
    {
        var norm = Regex.Replace(text.ToLowerInvariant(), @"[^\p{L}\p{N}]+", " ").Trim();
        _heard.RemoveAll(h => (at - h.At).Duration() > TimeSpan.FromSeconds(30));
        var echo = _heard.Any(h => h.Mic != mic && (at - h.At).Duration() <= TimeSpan.FromSeconds(5)
            && (h.Text.Contains(norm) || norm.Contains(h.Text)));
        _heard.Add(new Heard(norm, mic, at));
        return echo;
    }

    /// <summary>Voice-capable apps with an active render (loopback) or capture (mic) session.</summary>
    private IReadOnlyList<VoiceTarget> Targets()
    {
        var render = (_o.SessionProvider ?? (() => Sessions(DataFlow.Render)))();
        var capture = (_o.CaptureSessionProvider ?? (() => Sessions(DataFlow.Capture)))();
        var list = new List<VoiceTarget>();
        foreach (var pid in render.Concat(capture).Where(s => s.Active && !s.SystemSounds && s.Pid > 0).Select(s => s.Pid).Distinct())
        {
            string name, title;
            try { using var p = Process.GetProcessById(pid); name = p.ProcessName; title = p.MainWindowTitle; }
            catch { continue; }
            var app = _classifier?.Classify(name, title) ?? AppInfo.Unknown;
            if (!app.VoiceCapable) continue;
            list.Add(new VoiceTarget(pid, name, app, title, IsUserMic: capture.Any(s => s.Pid == pid && s.Active),
                IsLoopback: render.Any(s => s.Pid == pid && s.Active)));
        }
        return list;
    }

    private static IReadOnlyList<AudioSessionInfo> Sessions(DataFlow flow)
    {
        var list = new List<AudioSessionInfo>();
        using var en = new MMDeviceEnumerator();
        foreach (var d in en.EnumerateAudioEndPoints(flow, DeviceState.Active))
        {
            var ss = d.AudioSessionManager.Sessions;
            for (var i = 0; i < ss.Count; i++)
                list.Add(new AudioSessionInfo((int)ss[i].GetProcessID, ss[i].State == NAudio.CoreAudioApi.Interfaces.AudioSessionState.AudioSessionStateActive,
                    ss[i].IsSystemSoundsSession, ss[i].AudioMeterInformation.MasterPeakValue, d.FriendlyName));
        }
        return list;
    }

    private static bool MicExists()
    {
        using var en = new MMDeviceEnumerator();
        return en.HasDefaultAudioEndpoint(DataFlow.Capture, Role.Communications);
    }
}

/// <summary>The default microphone through WASAPI shared mode (its mix format is 32-bit float).</summary>
internal sealed class WasapiMicSource : IAudioCaptureSource
{
    private readonly WasapiCapture _cap = new();

    public string Description => "microphone";
    public event PcmBlockHandler? Block;
    public event Action<Exception?>? Stopped;

    public WasapiMicSource()
    {
        _cap.DataAvailable += (_, e) => Block?.Invoke(MemoryMarshal.Cast<byte, float>(e.Buffer.AsSpan(0, e.BytesRecorded)),
            _cap.WaveFormat.SampleRate, _cap.WaveFormat.Channels, DateTimeOffset.UtcNow);
        _cap.RecordingStopped += (_, e) => Stopped?.Invoke(e.Exception);
    }

    public void Start() => _cap.StartRecording();
    public void Dispose() => _cap.Dispose();
}
