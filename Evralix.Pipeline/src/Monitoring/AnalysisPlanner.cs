using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Evralix.Core;
using Evralix.Pipeline.AppInclusion;
using Evralix.Pipeline.Typing;
using Evralix.Storage;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Evralix.Pipeline;

/// <summary>
/// The joining end of the monitoring loop. Transcript lines (screen, voice, game log) and the child's chat-typing bursts
/// become analysis windows, one per app while the child takes part in it: from lines kept up to the engagement horizon
/// before (context) to the end of the engagement or of the typing session. Each line is deduplicated
/// (<see cref="LocalState"/>), its speaker given a pseudonym and its text redacted (<see cref="Redactor"/>, with the child's
/// names and aliases); a window's lines are planned into <see cref="PlannedSubmission"/>s and queued for the analysis
/// uploader. Chat typing in an app nobody knows yet becomes an app sighting on the discovery queue. While paused nothing is
/// taken in or planned.
/// </summary>
public sealed class AnalysisPlanner : BackgroundService, ITranscriptSink, IReadLines
{
    public const string AnalyzeKind = "analyze", SightingsKind = "app-sightings";

    /// <summary>A window quiet this long sends what it holds ("interim-pause"); one no longer engaged ends ("segment-end").</summary>
    public TimeSpan QuietGap { get; set; } = TimeSpan.FromSeconds(10);
    /// <summary>A segment this long is sent at once ("max-segment").</summary>
    public int MaxLines { get; set; } = 50;
    /// <summary>Lines from before the engagement that a new window keeps; older ones count as dropped.</summary>
    public int MaxContext { get; set; } = 20;
    /// <summary>A bigger payload loses its oldest lines (<see cref="AnalyzeBatchTruncated"/>).</summary>
    public int MaxPayloadBytes { get; set; } = 64 * 1024;

    private readonly Func<AgentConfig> _config;
    private readonly UploadQueue _queue;
    private readonly LocalState _state;
    private readonly Func<DateTimeOffset> _clock;
    private readonly IPauseState? _pause;
    private readonly IEngagementState? _engagement;
    private readonly IChildActivity? _child;
    private readonly ITypingSessionSource? _typing;
    private readonly IForegroundTracker? _foreground;
    private readonly IAppClassifier? _classifier;
    private readonly IAppInclusion? _inclusion;
    private readonly IProcessMetadata? _metadata;
    private readonly IScreenAvailability? _screen;
    private readonly HealthMonitor? _health;
    private readonly ILogger<AnalysisPlanner>? _log;
    private readonly Func<string, string, string?>? _site;
    private readonly Redactor _redactor = new();
    private readonly object _gate = new();
    private readonly Dictionary<string, Window> _windows = new();
    private readonly List<TranscriptLine> _recent = new();
    private readonly List<EvidenceTextLine> _read = new();
    private readonly Dictionary<string, string> _titles = new();
    private readonly List<AppSighting> _sightings = new();
    private readonly HashSet<string> _sighted = new();
    private ForegroundInfo? _fg;
    private (string Day, long Chats, long Scans, long Segments) _today = ("", 0, 0, 0);

    public AnalysisPlanner(Func<AgentConfig> config, UploadQueue queue, LocalState state, IPauseState? pause = null,
        IEngagementState? engagement = null, IChildActivity? child = null, ITypingSessionSource? typing = null,
        IForegroundTracker? foreground = null, IAppClassifier? classifier = null, IAppInclusion? inclusion = null,
        IProcessMetadata? metadata = null, IScreenAvailability? screen = null, HealthMonitor? health = null,
        VirtualClock? virtualClock = null, ILogger<AnalysisPlanner>? log = null, Func<DateTimeOffset>? clock = null,
        Func<string, string, string?>? site = null)
    {
        _site = site;
        _config = config; _queue = queue; _state = state; _pause = pause; _engagement = engagement; _child = child;
        _typing = typing; _foreground = foreground; _classifier = classifier; _inclusion = inclusion; _metadata = metadata;
        _screen = screen; _health = health; _log = log;
        _clock = clock ?? (virtualClock is null ? () => DateTimeOffset.UtcNow : () => virtualClock.Now);
        if (typing != null)
        {
            typing.Opened += s => { lock (_gate) _titles[s.SessionId] = s.Title; };
            typing.ChatTyping += OnBurst;
            typing.Closed += OnClosed;
        }
        if (foreground == null) return;
        _fg = foreground.Current;
        foreground.Changed += OnForeground;
    }

    /// <summary>Today's windows opened (chats looked at), typing bursts scanned and segments sent.</summary>
    public (string Day, long Chats, long Scans, long Segments) Today()
    {
        lock (_gate) { Count(0, 0, 0); return _today; }
    }

    /// <summary>The lines planned from <paramref name="from"/> to <paramref name="to"/>; kept as long as the frames are.</summary>
    public IReadOnlyList<EvidenceTextLine> Lines(DateTimeOffset from, DateTimeOffset to)
    {
        lock (_gate) return _read.Where(l => l.T >= from.ToUnixTimeMilliseconds() && l.T <= to.ToUnixTimeMilliseconds()).ToList();
    }

    public void Publish(TranscriptLine line)
    {
        var cfg = ConsentPolicy.Effective(_config());
        if (_pause?.IsPaused == true || !(line.Src == "voice" ? cfg.Policy.Capture.Voice : cfg.Policy.Capture.Ocr)) return;
        lock (_gate)
        {
            if (_windows.TryGetValue(Key(line.Process), out var w) || Engaged(line.Process) && (w = Open(line.Process, line.WindowTitle, cfg)) != null)
                Add(w, line, cfg, false);
            else
            {
                _recent.Add(line);
                _recent.RemoveAll(l => line.Time - l.Time > Horizon(cfg));
            }
        }
    }

    /// <summary>One planning pass: quiet windows send what they hold, windows no longer engaged end, sightings are queued.</summary>
    public void Tick()
    {
        if (_pause?.IsPaused == true) return;
        var now = _clock();
        lock (_gate)
        {
            foreach (var w in _windows.Values.ToList())
            {
                if (now - w.LastAt < QuietGap) continue;
                if (Engaged(w.Process)) { Plan(w, "interim-pause"); continue; }
                Plan(w, "segment-end");
                _windows.Remove(Key(w.Process));
            }
            if (_sightings.Count == 0) return;
            _queue.Enqueue(SightingsKind, "s-" + Guid.NewGuid().ToString("N"), JsonSerializer.Serialize(new AppSightingBatch(_sightings.ToArray()), EvralixJson.Options));
            _log?.LogInformation("App sightings queued ({Count})", _sightings.Count);
            _sightings.Clear();
        }
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try { Tick(); }
            catch (Exception ex) { _log?.LogWarning(ex, "Planning pass failed"); }
            try { await Task.Delay(500, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { }
        }
        _state.Save();
    }

    private void OnBurst(TypingBurstInfo b)
    {
        if (_pause?.IsPaused == true) return;
        var cfg = ConsentPolicy.Effective(_config());
        lock (_gate)
        {
            var title = _titles.TryGetValue(b.SessionId, out var t) ? t : "";
            Sight(b, title, cfg);
            if (!cfg.Policy.Capture.Typed) return;
            _child?.ChildTyping(b.Process, title, b.To);
            _health?.NoteTyping(b.Process, true, "chat", b.To);
            Count(0, 1, 0);
            if (!_windows.TryGetValue(Key(b.Process), out var w)) w = Open(b.Process, title, cfg);
            // The burst carries when and where the child typed, not what: the line marks the child's turn.
            w.Pending.Add(new PlannedLine(b.From.ToUnixTimeMilliseconds(), "CHILD", "typed", "[TYPING]", ["typing"],
                $"{b.SessionId}@{b.From.ToUnixTimeMilliseconds()}", null, true, null));
            w.LastAt = _clock();
        }
    }

    private void OnClosed(TypingSessionInfo s)
    {
        lock (_gate)
        {
            _titles.Remove(s.SessionId);
            if (_pause?.IsPaused == true || !_windows.TryGetValue(Key(s.Process), out var w)) return;
            Plan(w, "session-closed");
            _windows.Remove(Key(s.Process));
        }
    }

    /// <summary>A change of the foreground app is noted in the windows of the app left and the app entered.</summary>
    private void OnForeground(ForegroundInfo fg)
    {
        lock (_gate)
        {
            if (_fg is { } prev && Key(prev.ProcessName) != Key(fg.ProcessName))
                foreach (var w in _windows.Values.Where(w => Key(w.Process) == Key(prev.ProcessName) || Key(w.Process) == Key(fg.ProcessName)))
                    w.Switches.Add(new AnalyzeSwitch(fg.Since.ToUnixTimeMilliseconds(), prev.ProcessName, fg.ProcessName, (int)(fg.Since - prev.Since).TotalSeconds));
            _fg = fg;
        }
    }

    private Window Open(string process, string title, AgentConfig cfg)
    {
        var w = _windows[Key(process)] = new Window("w-" + Guid.NewGuid().ToString("N"), process, title, _clock());
        var before = _recent.Where(l => Key(l.Process) == w.Key && w.LastAt - l.Time <= Horizon(cfg)).ToList();
        _recent.RemoveAll(l => Key(l.Process) == w.Key);
        w.Dropped = w.NewDropped = Math.Max(0, before.Count - MaxContext);
        foreach (var l in before.Skip(w.Dropped)) Add(w, l, cfg, true);
        Count(1, 0, 0);
        return w;
    }

    private void Add(Window w, TranscriptLine line, AgentConfig cfg, bool ctx)
    {
        if (!_state.MarkSeen(Hash(line))) return;
        var names = cfg.Child.Aliases.Append(cfg.Child.Name ?? "").Concat(_state.LearnedAliases(w.Key)).Where(n => n.Length > 0).ToList();
        var child = line.Child || names.Any(n => string.Equals(n, line.Speaker, StringComparison.OrdinalIgnoreCase));
        var who = child ? "CHILD" : line.Speaker is null ? "UNKNOWN" : line.Speaker == "V1" ? "V1" : Pseudonym(w, line.Speaker);
        var r = _redactor.Redact(line.Text, w.Handles, names);
        w.Pending.Add(new PlannedLine(line.Time.ToUnixTimeMilliseconds(), who, line.Src, r.Text, null, line.Id, ctx ? true : null,
            child ? true : null, null));
        if (ctx) return;
        w.LastAt = _clock();
        if (r.Pii) Plan(w, "urgent");
        else if (w.Pending.Count >= MaxLines) Plan(w, "max-segment");
    }

    private static string Pseudonym(Window w, string speaker)
    {
        var h = Redactor.NormalizeHandle(speaker);
        if (!w.Handles.TryGetValue(h, out var p)) w.Handles[h] = p = "P" + (w.Handles.Count + 1);
        return p;
    }

    private void Plan(Window w, string trigger)
    {
        if (w.Pending.Count == 0) return;
        var lines = w.Pending.OrderBy(l => l.T).ToArray();
        w.Pending.Clear();
        w.Seq++;
        var p = new PlannedSubmission(w.Id, w.Id + "-" + w.Seq, w.Seq, w.Process, lines[0].T, lines[^1].T, trigger, lines,
            new AnalyzeTruncation(w.Dropped, lines.Length, w.NewDropped), w.Switches.Count > 0);
        w.NewDropped = 0;
        var blind = _screen?.During(w.Process, DateTimeOffset.FromUnixTimeMilliseconds(p.From), DateTimeOffset.FromUnixTimeMilliseconds(p.To));
        var app = _classifier?.Classify(w.Process, w.Title) ?? AppInfo.Unknown;
        var source = new AnalyzeSource(w.Process, app.Id.Length > 0 ? app.App : w.Process, app.Kind.ToString().ToLowerInvariant(),
            SightingScrubber.TitleTemplate(w.Title), _site?.Invoke(w.Process, w.Title), blind is null ? null : true, blind is null ? null : CannotSeeAdvice.Code(blind.Cause));
        var switches = w.Switches.ToArray();
        w.Switches.Clear();
        string Json(int skip) => JsonSerializer.Serialize(new
        {
            windowId = p.WindowId, segmentId = p.SegmentId, seq = p.Seq, trigger = p.Trigger, from = p.From, to = p.To, cross = p.Cross,
            source, switches, truncated = p.Truncated,
            lines = p.Lines.Skip(skip).Select((l, i) => new AnalyzeLine(i, l.T, l.Who, l.Src, l.Text, l.Tags, l.Id, l.Ctx, l.Child, l.App)),
            batchTruncated = skip > 0 ? new AnalyzeBatchTruncated(skip) : null,
        }, EvralixJson.Options);
        int dropped = 0;
        var json = Json(0);
        while (Encoding.UTF8.GetByteCount(json) > MaxPayloadBytes && dropped < lines.Length - 1) json = Json(++dropped);
        _queue.Enqueue(AnalyzeKind, p.SegmentId, json);
        var keep = TimeSpan.FromMinutes(_config().Screenshots.BufferMinutes > 0 ? _config().Screenshots.BufferMinutes : 8);
        _read.RemoveAll(l => (_clock() - keep).ToUnixTimeMilliseconds() > l.T);
        _read.AddRange(lines.Select(l => new EvidenceTextLine(l.T, l.Who, l.Src, l.Text, l.Child)));
        SubmissionRate.Record(trigger, _clock());
        Count(0, 0, 1);
        _health?.SetPendingWindows(_queue.Count);
        _log?.LogInformation("Analysis segment {Segment} queued ({Trigger}, {Lines} lines)", p.SegmentId, trigger, lines.Length - dropped);
    }

    /// <summary>Chat typing in an app that no capture profile or inclusion entry knows: one sighting per app and day.</summary>
    private void Sight(TypingBurstInfo b, string title, AgentConfig cfg)
    {
        var process = _windows.TryGetValue(Key(b.Process), out var w) ? w.Process : b.Process;
        var day = _clock().ToLocalTime().ToString("yyyy-MM-dd");
        if (!cfg.Discovery.Enabled || _classifier?.Classify(process, title).Id.Length > 0
            || _inclusion?.Decide(process, title) is { Matched: true, Mode: not InclusionMode.CandidateWatch }
            || !_sighted.Add(day + "|" + Key(process))) return;
        var facts = _metadata?.ForProcess(process);
        var fg = _fg ?? _foreground?.Current;
        var span = fg != null && Key(fg.ProcessName) == Key(process) ? _clock() - fg.Since : TimeSpan.Zero;
        var hidden = SightingScrubber.PrivateWindow.IsMatch(title) || SightingScrubber.SensitiveWindow.IsMatch(title);
        _sightings.Add(new AppSighting(process, SightingScrubber.Label(facts?.Publisher), SightingScrubber.Label(facts?.ProductName),
            SightingScrubber.PathTemplate(facts?.Path), hidden ? null : SightingScrubber.TitleTemplate(title),
            SightingScrubber.TypingBucket(b.Keys), 1.0, SightingScrubber.ForegroundBucket(span), day));
    }

    private bool Engaged(string process) =>
        _engagement?.IsEngaged(process) != false || _typing?.Active.Any(s => Key(s.Process) == Key(process)) == true;

    private static TimeSpan Horizon(AgentConfig cfg) => TimeSpan.FromMinutes(Math.Clamp(cfg.Windows.EngagementMinutes, 1, 60));

    private static string Key(string process) => KeyBaseline.Norm(process);

    private static string Hash(TranscriptLine l)
    {
        using var sha = SHA256.Create();
        var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(Key(l.Process) + "\n" + l.ConversationKey + "\n" + l.Speaker + "\n" + Redactor.Normalize(l.Text)));
        return Convert.ToBase64String(bytes, 0, 16);
    }

    private void Count(int chats, int scans, int segments)
    {
        var day = _clock().ToLocalTime().ToString("yyyy-MM-dd");
        _today = _today.Day == day ? (day, _today.Chats + chats, _today.Scans + scans, _today.Segments + segments) : (day, chats, scans, segments);
    }

    private sealed class Window(string id, string process, string title, DateTimeOffset opened)
    {
        public readonly string Id = id, Process = process, Title = title, Key = KeyBaseline.Norm(process);
        public readonly List<PlannedLine> Pending = new();
        public readonly List<AnalyzeSwitch> Switches = new();
        public readonly Dictionary<string, string> Handles = new();
        public DateTimeOffset LastAt = opened;
        public int Seq, Dropped, NewDropped;
    }
}
