using Evralix.Core;
using NAudio.Wave;

namespace Evralix.Audio;

/// <summary>A recorded session (parsed audio.json).</summary>
public sealed record VirtualAudioSession(long TMs, long EndMs, string Process, string Kind, string Wav);

/// <summary>A recorded mic activity span.</summary>
public sealed record VirtualMicSpan(string Process, long TMs, long EndMs);

/// <summary>Loads a recording folder's `audio.json` + its WAVs.</summary>
public sealed class VirtualAudioRecording
{
    public string Dir { get; init; } = "";
    public List<VirtualAudioSession> Sessions { get; } = new();
    public List<VirtualMicSpan> MicSessions { get; } = new();

    public static VirtualAudioRecording Load(string dir)
    {
        var r = new VirtualAudioRecording { Dir = dir };
        var p = Path.Combine(dir, "audio.json");
        if (!File.Exists(p)) return r;
        using var d = System.Text.Json.JsonDocument.Parse(File.ReadAllText(p));
        var root = d.RootElement;
        if (root.TryGetProperty("sessions", out var ss))
            foreach (var s in ss.EnumerateArray())
            {
                r.Sessions.Add(new VirtualAudioSession(
                    s.GetProperty("tMs").GetInt64(), s.GetProperty("endMs").GetInt64(),
                    s.GetProperty("process").GetString() ?? "",
                    s.TryGetProperty("kind", out var k) ? k.GetString() ?? "loopback" : "loopback",
                    s.GetProperty("wav").GetString() ?? ""));
            }
        if (root.TryGetProperty("micSessions", out var ms))
            foreach (var m in ms.EnumerateArray())
                r.MicSessions.Add(new VirtualMicSpan(m.GetProperty("process").GetString() ?? "",
                    m.GetProperty("tMs").GetInt64(), m.GetProperty("endMs").GetInt64()));
        return r;
    }
}

/// <summary>
/// IAudioCaptureSource over recorded WAV segments: WHEN a segment is live (virtual clock) it
/// streams exactly the samples that existed in the original recording up to that moment,
/// in 50ms blocks paced by the virtual clock, each stamped with its original time.
/// </summary>
internal sealed class WavReplaySource : IAudioCaptureSource
{
    internal sealed record Seg(long TMs, long EndMs, float[] Samples, int Rate, int Channels);

    private readonly string _desc;
    private readonly IReadOnlyList<Seg> _segs;
    private readonly VirtualClock _clock;
    private CancellationTokenSource? _cts;
    private Task? _task;

    public string Description => _desc;
    public event PcmBlockHandler? Block;
    public event Action<Exception?>? Stopped;

    public WavReplaySource(string desc, IReadOnlyList<Seg> segs, VirtualClock clock)
    { _desc = desc; _segs = segs; _clock = clock; }

    public static Seg Load(string dir, VirtualAudioSession s)
    {
        using var wav = new NAudio.Wave.WaveFileReader(Path.Combine(dir, s.Wav));
        var sp = wav.ToSampleProvider();
        var all = new List<float>();
        var buf = new float[16384];
        int n;
        while ((n = sp.Read(buf, 0, buf.Length)) > 0) all.AddRange(buf.AsSpan(0, n).ToArray());
        return new Seg(s.TMs, s.EndMs, all.ToArray(), wav.WaveFormat.SampleRate, wav.WaveFormat.Channels);
    }

    public void Start()
    {
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        _task = Task.Run(async () =>
        {
            var delivered = new long[_segs.Count];
            { var el0 = _clock.ElapsedMs; for (var i = 0; i < _segs.Count; i++) delivered[i] = Math.Max(0, (long)((el0 - _segs[i].TMs) * _segs[i].Rate / 1000.0)); }
            try
            {
                while (!ct.IsCancellationRequested)
                {
                    var el = _clock.ElapsedMs;
                    for (var i = 0; i < _segs.Count; i++)
                    {
                        var s = _segs[i];
                        if (el < s.TMs) continue; // not started yet
                        var frames = s.Samples.Length / s.Channels;
                        var hi = Math.Min(Math.Min(el, s.EndMs), s.TMs + frames * 1000.0 / s.Rate);
                        long total = Math.Min(frames, (long)((hi - s.TMs) * s.Rate / 1000.0));
                        var blockFrames = s.Rate / 20; // 50ms
                        while (delivered[i] < total && !ct.IsCancellationRequested)
                        {
                            var f = Math.Min(blockFrames, total - delivered[i]);
                            var endFrame = delivered[i] + f;
                            var end = _clock.At(s.TMs + endFrame * 1000.0 / s.Rate);
                            Block?.Invoke(s.Samples.AsSpan((int)(delivered[i] * s.Channels), (int)(f * s.Channels)),
                                s.Rate, s.Channels, end);
                            delivered[i] = endFrame;
                        }
                    }
                    await _clock.Delay(TimeSpan.FromMilliseconds(20), ct).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) { /* clean stop */ }
            catch (Exception ex) { Stopped?.Invoke(ex); return; }
            Stopped?.Invoke(null);
        });
    }

    public void Dispose()
    {
        _cts?.Cancel();
        try { _task?.Wait(2000); } catch { }
        foreach (var s in _segs) Array.Clear(s.Samples, 0, s.Samples.Length); // hold raw audio only while running
    }
}

/// <summary>
/// Recorded `audio.json` as live VOICE sources: each recorded process gets a synthetic pid;
/// loopback sessions replay per pid, mic sessions replay as the microphone, and micSessions
/// mark which process used the mic at T. Wire over the voice options: Configure(options).
/// </summary>
public sealed class VirtualAudioSource
{
    private readonly VirtualAudioRecording _rec;
    private readonly VirtualClock _clock;
    private readonly IAppClassifier _classifier;
    private readonly IForegroundTracker? _tracker;
    private readonly Dictionary<string, int> _pids = new();   // normalized name → pid
    private readonly Dictionary<int, string> _names = new();  // pid → normalized name

    public VirtualAudioSource(VirtualAudioRecording rec, VirtualClock clock, IAppClassifier classifier,
        IForegroundTracker? tracker)
    {
        _rec = rec; _clock = clock; _classifier = classifier; _tracker = tracker;
        var n = 100000;
        foreach (var name in rec.Sessions.Select(s => Norm(s.Process)).Concat(rec.MicSessions.Select(m => Norm(m.Process)))
                     .Distinct().OrderBy(x => x, StringComparer.Ordinal))
        { _pids[name] = n; _names[n] = name; n += 10; }
    }

    public static string Norm(string p)
    {
        p = (p ?? "").Trim();
        return p.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? p[..^4] : p;
    }

    public IReadOnlyList<VoiceTarget> Targets()
    {
        var now = _clock.ElapsedMs;
        var fg = _tracker?.Current;
        var list = new List<VoiceTarget>();
        foreach (var (name, pid) in _pids)
        {
            var loop = _rec.Sessions.Any(s => s.Kind == "loopback" && Norm(s.Process) == name && now >= s.TMs && now < s.EndMs);
            var mic = _rec.MicSessions.Any(m => Norm(m.Process) == name && now >= m.TMs && now < m.EndMs);
            if (!loop && !mic) continue;
            var title = fg is not null && Norm(fg.ProcessName).Equals(name, StringComparison.OrdinalIgnoreCase)
                ? fg.WindowTitle : "";
            AppInfo info;
            try { info = _classifier.Classify(name, title); } catch { info = AppInfo.Unknown; }
            if (!info.VoiceCapable) continue;
            list.Add(new VoiceTarget(pid, name, info, title, IsUserMic: mic, IsLoopback: loop));
        }
        return list;
    }

    public IAudioCaptureSource CreateLoopback(int pid)
    {
        var name = _names.TryGetValue(pid, out var n) ? n : "";
        var segs = _rec.Sessions.Where(s => s.Kind == "loopback" && Norm(s.Process) == name)
            .Select(s => WavReplaySource.Load(_rec.Dir, s)).ToList();
        return new WavReplaySource("virtual loopback (" + name + ")", segs, _clock);
    }

    public IAudioCaptureSource CreateMic()
    {
        var segs = _rec.Sessions.Where(s => s.Kind == "mic")
            .Select(s => WavReplaySource.Load(_rec.Dir, s)).ToList();
        return new WavReplaySource("virtual microphone", segs, _clock);
    }

    /// <summary>Convenience: wire the hosted VoiceService options for virtual replay.</summary>
    public void Configure(VoiceOptions o)
    {
        o.Clock = _clock;
        o.TargetProvider = Targets;
        o.RootPidResolver = name => _pids.TryGetValue(Norm(name), out var p) ? p : null;
        o.LoopbackFactory = CreateLoopback;
        o.MicFactory = CreateMic;
        o.MicDeviceExists = () => true;
        o.EnableMic = true;
        o.MaxQueuedSegments = Math.Max(o.MaxQueuedSegments, 256);
    }
}
