using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Evralix.Core;
using Evralix.Pipeline.Typing;

namespace Evralix.Pipeline;

/// <summary>
/// Status board read by GET /health and the Settings dashboard. It holds status
/// only; no OCR content is kept here. CPU and memory are sampled on a timer, off
/// the snapshot path, so a dashboard poll does no sampling work of its own.
/// </summary>
public sealed class HealthMonitor : IHealthMonitor, IDisposable
{
    public static readonly TimeSpan TypingNoteTtl = TimeSpan.FromMinutes(5);
    private readonly IServiceProvider? _sp;
    private readonly Timer? _timer;
    private IFrameStore? _frames;      // resolved lazily; stays null without a service provider
    private readonly object _gate = new();
    private ComponentState _capture = ComponentState.Starting;
    private double _blackRatio;
    private DateTimeOffset? _lastFrameAt;
    private int _ocrErrors;
    private ComponentState _audio = ComponentState.Starting;
    private string? _audioModel;
    private ComponentState _input = ComponentState.Starting;
    private string? _activeProcess;
    private string? _activeApp;
    private AppKind? _activeKind;
    private double _cpu;
    private double _mem;
    private DateTime _lastSample = DateTime.UtcNow;
    private TimeSpan _lastCpu;
    private string? _lastActiveProcess;   // the foreground app gets set and cleared often; keep the last real one for the read-state message
    private IReadOnlyList<string> _readingApps = Array.Empty<string>();
    private DateTimeOffset _readingAppsAt;   // when the list was last pushed; stale lists are not shown
    private DateTimeOffset? _lastScanAt;   // last OCR scan attempt, at any outcome
    private string? _reading;              // why the agent isn't reading, or null when it is
    private TypingNote? _typing;           // the latest key that went into an app; can replace the "waiting" reason

    /// <summary>Clock for freshness checks; injectable so tests can control time.</summary>
    public Func<DateTimeOffset> Clock { get; set; } = () => DateTimeOffset.UtcNow;

    public HealthMonitor(IServiceProvider? sp = null, bool startSampling = true)
    {
        _sp = sp;
        SampleNow();   // so the first snapshot isn't zeros
        if (startSampling)
            _timer = new Timer(_ => SampleNow(), null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
    }

    public DateTimeOffset? LastLineAt { get; private set; }
    public void NoteLine(DateTimeOffset at) => LastLineAt = at;

    public void SetCapture(ComponentState state, double blackFrameRatio, DateTimeOffset? lastFrameAt)
    {
        lock (_gate) { _capture = state; _blackRatio = blackFrameRatio; _lastFrameAt = lastFrameAt ?? _lastFrameAt; }
    }

    public void SetAudio(ComponentState state, string? model)
    {
        lock (_gate) { _audio = state; _audioModel = model ?? _audioModel; }
    }

    public void SetInput(ComponentState state)
    {
        lock (_gate) { _input = state; }
    }

    public void RecordOcrError()
    {
        lock (_gate) { _ocrErrors++; }
    }

    public void SetActive(string? process, string? app, AppKind? kind)
    {
        lock (_gate) { _activeProcess = process; _activeApp = app; _activeKind = kind; if (process != null) _lastActiveProcess = process; }
    }

    public void SetPendingWindows(int n)
    {
        lock (_gate) { _pending = n; }
    }

    /// <summary>Records each OCR scan pass, at every outcome, including a scan that reads nothing. Only a later stamp replaces the stored one.</summary>
    public void NoteScan(DateTimeOffset at)
    {
        lock (_gate) if (_lastScanAt is null || at > _lastScanAt) _lastScanAt = at;   // scans can report out of order; never step backwards
    }

    int _pending;

    /// <summary>Why the agent is not reading right now; null while it reads.</summary>
    public void SetReading(string? notReadingReason)
    {
        lock (_gate) _reading = notReadingReason;
    }

    /// <summary>The apps currently being read, for display only.</summary>
    public void SetReadingApps(IReadOnlyList<string> apps)
    {
        lock (_gate) { _readingApps = apps.Count == 0 ? Array.Empty<string>() : apps.ToArray(); _readingAppsAt = Clock(); }
    }

    /// <summary>A key went into the app. <c>chat</c> says whether it went into the chat box; <c>reason</c> is not used here.</summary>
    public void NoteTyping(string process, bool chat, string reason, DateTimeOffset at)
    {
        lock (_gate) _typing = new TypingNote(KeyBaseline.Norm(process), chat, at);
    }

    // Updates are rare and reads come from a dashboard poll, so one lock around a
    // plain-field snapshot is the simple safe pattern.
    public HealthSnapshot Snapshot()
    {
        int frames = 0;
        try { _frames ??= _sp?.GetService<IFrameStore>(); frames = _frames?.Count ?? 0; } catch { }
        lock (_gate)
        {
            var reading = _reading;
            var process = _activeProcess ?? _lastActiveProcess;
            if (reading == "waiting")
            {
                // A key recently went into this app outside its chat box while the
                // agent waits, so report that as the reason instead. Both sides use
                // the same KeyBaseline.Norm spelling.
                var k = _typing;
                if (k is not null && !k.Chat && process is not null
                    && k.Process == KeyBaseline.Norm(process) && Clock() - k.At <= TypingNoteTtl)
                    reading = "typing_not_chat";
            }
            return new HealthSnapshot(_capture, _blackRatio, _lastFrameAt, _ocrErrors, _audio, _audioModel, _input,
                _activeProcess, _activeApp, _activeKind, Math.Round(_cpu, 1), Math.Round(_mem, 0), frames, _pending,
                _lastScanAt, reading, Clock() - _readingAppsAt <= TimeSpan.FromSeconds(90) ? _readingApps : Array.Empty<string>());   // an old list is no longer being fed, so don't show it
        }
    }

    /// <summary>Per-interval CPU share and the working set in MB. It runs on the sampling timer, never per request.</summary>
    private void SampleNow()
    {
        try
        {
            using var p = Process.GetCurrentProcess();
            var now = DateTime.UtcNow;
            var cpu = p.TotalProcessorTime;
            var wallMs = (now - _lastSample).TotalMilliseconds;
            var pct = wallMs > 0 ? ((cpu - _lastCpu).TotalMilliseconds / wallMs / Environment.ProcessorCount) * 100.0 : 0;
            lock (_gate) { _cpu = Math.Clamp(pct, 0, 100); _mem = p.WorkingSet64 / 1024.0 / 1024.0; }
            _lastCpu = cpu; _lastSample = now;
        }
        catch { }
    }

    public void Dispose() => _timer?.Dispose();
    private sealed record TypingNote(string Process, bool Chat, DateTimeOffset At);
}
