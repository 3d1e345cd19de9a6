using System.Drawing;
using Evralix.Capture.Bubbles;
using Evralix.Capture.Desktop;
using Evralix.Capture.Detect;
using Evralix.Capture.Extract;
using Evralix.Capture.Grab;
using Evralix.Capture.Ocr;
using Evralix.Capture.Profiles;
using Evralix.Capture.Rolling;
using Evralix.Capture.Screen;
using Evralix.Capture.Virtual;
using Evralix.Capture.Web;
using Evralix.Core;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Evralix.Capture;

/// <summary>
/// The screen capture loop. Each tick it reads the windows, the monitors and the foreground window, and gates the
/// foreground window (pause, consent, own process, settings, inclusion and profile, visibility, typing, engagement),
/// reporting why it does not read. A window it reads is grabbed through the backends; the frames are judged and
/// what cannot be seen is reported with its cause. The chat region is found, the rate follows the scrolling, the
/// region's frames go to the rolling buffer and are read into transcript lines.
/// </summary>
public sealed class DesktopCaptureService : BackgroundService
{
    /// <summary>Window surfaces first (they see through covering windows), then the monitor, the screen last.</summary>
    private static readonly GrabBackend[] Order =
        { GrabBackend.Wgc, GrabBackend.PrintWindow, GrabBackend.WgcMonitor, GrabBackend.Dxgi, GrabBackend.Gdi };
    private static readonly TimeSpan Idle = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan ReadingFresh = TimeSpan.FromSeconds(90);

    public Func<DateTimeOffset> Clock { get; set; } = () => DateTimeOffset.UtcNow;
    public double ClockSpeed { get; set; } = 1;
    public Func<double>? ClockSpeedFn { get; set; }
    public bool ClockManual { get; set; }
    public IWindowSource Windows { get; set; } = new Win32WindowSource();
    public IMonitorSource MonitorSource { get; set; } = new Win32MonitorSource();
    public Func<nint, WindowGeometry?> Geometry { get; set; } = ForegroundTracker.GetGeometry;
    public Func<GrabBackend, WindowInfo?, WindowGeometry, IFrameGrabber?> BackendFactory { get; set; } = Win32Backend;
    public IWindowFactsSource FactsSource { get; set; } = new Win32WindowFactsSource();

    private readonly ILogger _log;
    private readonly ILogger<AutoOcrEngine>? _ocrLog;
    private readonly ProfileStore _profiles;
    private readonly ScreenAvailabilityTracker _screen;
    private readonly FrameBuffer? _buffer;
    private readonly CaptureOptions _options;
    private readonly Func<AgentConfig>? _config;
    private readonly IForegroundTracker? _foreground;
    private readonly IPauseState? _pause;
    private readonly IEngagementState? _engagement;
    private readonly ITypingSessionSource? _typing;
    private readonly IHealthMonitor? _health;
    private readonly ITranscriptSink? _sink;
    private readonly Dictionary<nint, Target> _targets = new();
    private readonly Dictionary<string, DateTimeOffset> _reading = new(StringComparer.OrdinalIgnoreCase);
    private readonly BrowserSiteResolver _sites;
    private Dictionary<nint, WindowInfo> _seen = new(), _gone = new();
    private int _profilesChanged;
    private LayoutWatcher? _layout;
    private AutoOcrEngine? _ocr;
    private RoiCache? _roi;
    private string? _lastNote;
    private double _black;
    private ComponentState? _state;
    private int _seq;

    public DesktopCaptureService(ILogger<DesktopCaptureService> log, ProfileStore profiles, ScreenAvailabilityTracker screen,
        FrameBuffer? buffer = null, CaptureOptions? options = null, Func<AgentConfig>? config = null,
        IForegroundTracker? foreground = null, IPauseState? pause = null, IEngagementState? engagement = null,
        ITypingSessionSource? typing = null, IHealthMonitor? health = null, ITranscriptSink? sink = null,
        VirtualDesktopHost? host = null, ILogger<AutoOcrEngine>? ocrLog = null, RoiCache? roi = null, BrowserSiteResolver? sites = null)
    {
        _log = log; _profiles = profiles; _screen = screen; _buffer = buffer; _options = options ?? new CaptureOptions();
        _config = config; _foreground = foreground; _pause = pause; _engagement = engagement; _typing = typing;
        _health = health; _sink = sink; _ocrLog = ocrLog; _roi = roi; _sites = sites ?? new BrowserSiteResolver();
        profiles.Changed += () => Interlocked.Exchange(ref _profilesChanged, 1);
        host?.Configure(this);
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        await Task.Yield();
        SetCapture(ComponentState.Starting, null);
        while (!ct.IsCancellationRequested)
        {
            var next = Idle;
            try { next = await TickAsync(ct).ConfigureAwait(false); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Capture pass failed");
                SetCapture(ComponentState.Error, null);
            }
            // Delays are in the clock's time: a faster virtual clock waits less; a manual one waits in real time.
            var speed = ClockSpeedFn?.Invoke() ?? ClockSpeed;
            try { await Task.Delay(ClockManual || speed <= 0 ? next : TimeSpan.FromTicks((long)(next.Ticks / speed)), ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
        foreach (var t in _targets.Values) t.Dispose();
        _targets.Clear();
        _roi?.Flush();
        _ocr?.Dispose();
        _ocr = null;
        _layout = null;
    }

    /// <summary>One pass at <see cref="Clock"/>'s time; returns the wait before the next.</summary>
    public async Task<TimeSpan> TickAsync(CancellationToken ct)
    {
        var now = Clock();
        (_typing as VdrTypingSessionSource)?.Poll();
        var cfg = _config is null ? null : ConsentPolicy.Effective(_config());
        _layout ??= new LayoutWatcher(MonitorSource);
        // Monitor sessions belong to the old layout; targets hold what the old profiles chose.
        if (_layout.Refresh() | Interlocked.Exchange(ref _profilesChanged, 0) == 1) Drop(_ => true);
        var windows = Windows.Enumerate();
        Drop(h => windows.All(w => w.Hwnd != h));
        Lifecycle(windows, now);
        var fg = _foreground?.Current;
        var win = fg is null ? null : windows.FirstOrDefault(w => w.Hwnd == fg.Hwnd);
        var site = fg != null && BrowserSiteResolver.IsBrowser(fg.ProcessName) ? _sites.Resolve(fg.Hwnd, fg.ProcessName, fg.WindowTitle) : null;
        var profile = fg is null ? null : site is null ? _profiles.Match(fg.ProcessName, fg.WindowTitle) : _profiles.Match(fg.ProcessName, fg.WindowTitle, site);
        _health?.SetActive(fg?.ProcessName, profile?.Profile.App, profile?.Info.Kind);
        var reason = Gate(cfg, fg, win, profile);
        if (reason != null)
        {
            Skip(fg, reason, reason == NotReading.Paused ? ComponentState.Paused
                : reason == "capture-disabled" ? ComponentState.Unknown : ComponentState.Running);
            return Idle;
        }
        return await ReadAsync(cfg!, fg!, win!, profile, windows, now, ct).ConfigureAwait(false);
    }

    /// <summary>Why the foreground window is not read, or null when it is.</summary>
    private string? Gate(AgentConfig? cfg, ForegroundInfo? fg, WindowInfo? win, CompiledProfile? profile)
    {
        if (_pause?.IsPaused == true) return NotReading.Paused;
        if (cfg is null || !cfg.Policy.Capture.Ocr) return "capture-disabled";
        if (fg is null) return "no-foreground";
        if (fg.Pid == Environment.ProcessId) return "own-process";
        var proc = CompiledProfile.Norm(fg.ProcessName);
        if (cfg.Policy.ExcludeProcesses.Any(p => string.Equals(CompiledProfile.Norm(p), proc, StringComparison.OrdinalIgnoreCase)))
            return "excluded-by-settings";
        switch (_profiles.Inclusion?.Decide(fg.ProcessName, fg.WindowTitle).Mode)
        {
            case InclusionMode.Exclude: return "excluded-by-inclusion";
            case InclusionMode.CandidateWatch: return "unknown-process";
        }
        if (profile?.Info.Kind == AppKind.Other) return "known-non-chat";
        if (win is null || win.Minimized || win.Cloaked) return "window-not-visible";
        // Read only where the child takes part: the window typed in now, else one used within the engagement horizon.
        var typing = _typing?.Active;
        if (typing is { Count: > 0 } && !typing.Any(s => string.Equals(CompiledProfile.Norm(s.Process), proc, StringComparison.OrdinalIgnoreCase)))
            return "not-the-typing-window";
        if (_engagement != null && !_engagement.IsEngaged(fg.ProcessName)) return "not-engaged";
        return null;
    }

    private async Task<TimeSpan> ReadAsync(AgentConfig cfg, ForegroundInfo fg, WindowInfo win, CompiledProfile? profile,
        IReadOnlyList<WindowInfo> windows, DateTimeOffset now, CancellationToken ct)
    {
        if (Geometry(win.Hwnd) is not { } geo) { Skip(fg, "window-not-visible", ComponentState.Running); return Idle; }
        if (!_targets.TryGetValue(win.Hwnd, out var t))
            _targets[win.Hwnd] = t = new Target(new BurstController(profile?.Profile.Capture.Fps ?? 2));
        _seen[win.Hwnd] = win;
        var client = new Rectangle(geo.ClientLeft, geo.ClientTop, geo.ClientWidth, geo.ClientHeight);
        var vis = Occlusion.Compute(win, windows, client, _layout!.Layout);
        var facts = FactsSource.Read(win);
        var mode = facts is null ? PresentationMode.Unknown : PresentationDetector.Detect(facts).Mode;
        var affinity = facts?.Affinity ?? FactsSource.Affinity(win.Hwnd);

        // A window that asks not to be captured (display affinity) is not grabbed at all.
        GrabbedRegion? frame = null;
        FrameVerdict? verdict = null;
        var used = GrabBackend.Wgc;
        var tick = new List<BackendOutcome>();
        if (affinity == 0)
            foreach (var b in Order)
            {
                if (!t.Grabbers.TryGetValue(b, out var g)) t.Grabbers[b] = g = BackendFactory(b, win, geo);
                if (g is null) { tick.Add(new BackendOutcome(b, 0, 0, 0, 0, CreateFailed: true)); continue; }
                var r = g.Grab(client, win.Hwnd, 250);
                var v = r is null ? null : FrameClassifier.Classify(r.Pixels, r.Width, r.Height);
                tick.Add(new BackendOutcome(b, 1, r is null ? 0 : 1, v?.Kind == FrameKind.Black ? 1 : 0, r is null ? 1 : 0, Lost: g.Lost));
                if (g.Lost) { g.Dispose(); t.Grabbers.Remove(b); }
                if (v is { Failed: false }) { frame = r; verdict = v; used = b; break; }
            }
        t.Recent.Enqueue(tick);
        while (t.Recent.Count > 8) t.Recent.Dequeue();
        var outcomes = t.Recent.SelectMany(x => x).GroupBy(o => o.Backend).Select(gr => gr.Aggregate((a, o) => a with
        {
            Attempts = a.Attempts + o.Attempts, Frames = a.Frames + o.Frames, BlackFrames = a.BlackFrames + o.BlackFrames,
            Failures = a.Failures + o.Failures, CreateFailed = a.CreateFailed || o.CreateFailed, Lost = a.Lost || o.Lost,
        })).ToList();
        var monitorReal = outcomes.Any(o => o.Backend is not (GrabBackend.Wgc or GrabBackend.PrintWindow) && o.Frames > o.BlackFrames);
        var cause = CauseClassifier.Classify(new CauseInputs(mode, affinity, win.Minimized, win.Cloaked, vis.Fraction, outcomes,
            frame is null ? AntiCheatCatalog.Find(FactsSource.RunningProcessNames()) : null, false, monitorReal, facts?.DisplayModeChanged ?? false));
        _screen.Report(fg.ProcessName, cause, mode, t.Grabbers.Values.Where(g => g != null).Select(g => g!.Name).ToList(), now, fact: affinity != 0);

        var hash = frame is null ? 0 : FrameStats.Hash(frame.Pixels, frame.Width, frame.Height);
        if (frame != null) t.Health.AddFrame(verdict!, hash, now);
        else if (affinity == 0) t.Health.AddNoFrame();   // a window not grabbed is missing no frames
        _black = t.Health.BlackRatio;
        var hk = t.Health.Evaluate(now, true);
        SetCapture(hk is HealthKind.Black or HealthKind.Garbage or HealthKind.NoFrames ? ComponentState.Degraded : ComponentState.Running,
            frame is null ? null : now);
        if (frame is null)
        {
            if (!CannotSeeAdvice.IsProblem(cause.Cause)) { Skip(fg, "window-not-visible", ComponentState.Running); return Idle; }
            _health?.SetReading(NotReading.CannotSee);
            Note(fg, $"cannot see ({CannotSeeAdvice.Code(cause.Cause)}: {string.Join("; ", cause.Evidence)})");
            return Idle;
        }
        _health?.SetReading(null);
        var app = profile?.Profile.App ?? fg.ProcessName;
        _reading[app] = now;
        _health?.SetReadingApps(_reading.Where(kv => now - kv.Value <= ReadingFresh).Select(kv => kv.Key).ToList());
        Note(fg, "reading with " + (t.Grabbers.TryGetValue(used, out var ug) ? ug?.Name : used.ToString()));
        if (hash == t.Hash) return t.Burst.Period;   // nothing new on screen
        t.Hash = hash;

        // The chat region: the profile's, else the promoted (or remembered) one, else the pane, else the whole window.
        int w = frame.Width, h = frame.Height;
        var key = RoiCache.Key(fg.ProcessName, w, h, geo.Dpi);
        var hint = profile?.Profile.Roi.FirstOrDefault();
        var wasPromoted = t.Detector.State == DetectionState.Promoted;
        Rectangle rect;
        if (hint != null) rect = MonitorLayout.RoiToPhysical(new Rectangle(0, 0, w, h), hint.X, hint.Y, hint.W, hint.H, geo.Dpi);
        else
        {
            if (t.Detector.ObservedSnapshots == 0 && !wasPromoted && (_roi ??= new RoiCache()).Get(key) is { } e)
                t.Detector.Promote(RoiCache.ToRegion(e), now);
            rect = t.Detector is { State: DetectionState.Promoted, Region: { } r }
                ? new Rectangle((int)(r.X * w), (int)(r.Y * h), (int)Math.Ceiling(r.W * w), (int)Math.Ceiling(r.H * h))
                : PaneLayout.Find(frame.Pixels, w, h) is { BottomFound: true } p ? p.Region : new Rectangle(0, 0, w, h);
        }
        rect.Intersect(new Rectangle(0, 0, w, h));
        if (rect.Width < 16 || rect.Height < 16) rect = new Rectangle(0, 0, w, h);
        var crop = rect.Size == new Size(w, h) ? frame.Pixels : ImagePreprocessor.Crop(frame.Pixels, w, h, rect.X, rect.Y, rect.Width, rect.Height);
        var sig = ScrollEstimator.Signature(crop, rect.Width, rect.Height);
        var est = t.Sig is null ? null : ScrollEstimator.Estimate(t.Sig, sig);
        var overlapLost = t.Sig is { } prev && prev.H == sig.H && est is null;
        t.Sig = sig;

        IReadOnlyList<OcrLine> lines = Array.Empty<OcrLine>();
        IReadOnlyList<BubbleLine>? bubbles = null;
        try
        {
            _ocr ??= new AutoOcrEngine(_options, _ocrLog);
            if (profile?.Profile.LineStyle.Bubbles == true)
                bubbles = await (t.Bubbles ??= new BubblePipeline(_ocr)).ProcessFrameAsync(crop, rect.Width, rect.Height, now, ct).ConfigureAwait(false);
            else
                lines = await ReadLinesAsync(t, profile, crop, rect.Width, rect.Height, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _health?.RecordOcrError();
            _log.LogWarning("OCR failed on {Process}: {Error}", fg.ProcessName, ex.Message);
            return t.Burst.Period;
        }
        _health?.NoteScan(now);
        var frameLines = lines.Select(l => l with { X = l.X + rect.X, Y = l.Y + rect.Y }).ToList();
        if (hint == null && bubbles == null)
        {
            t.Detector.Observe(frameLines, w, h, now);
            if (!wasPromoted && t.Detector is { State: DetectionState.Promoted, Region: { } found }) (_roi ??= new RoiCache()).Set(key, found);
        }
        // From a screen backend, a line under a covering window belongs to that window.
        if (used is not (GrabBackend.Wgc or GrabBackend.PrintWindow))
            frameLines.RemoveAll(l => Occlusion.TouchesOccluded(new Rectangle(frame.Screen.X + l.X, frame.Screen.Y + l.Y, l.W, l.H), vis.OccludedRects));

        var proc = CompiledProfile.Norm(fg.ProcessName).ToLowerInvariant();
        var conv = profile?.ConversationTitle?.Match(fg.WindowTitle) is { Success: true } m ? m.Result(profile.Profile.Conversation!.Key!) : fg.WindowTitle;
        var convKey = (profile?.Profile.Id ?? proc) + ":" + conv;
        var scope = new ChatScope($"ocr:{proc}#{(long)win.Hwnd:x}", fg.ProcessName, fg.WindowTitle, profile?.Profile.Id ?? "",
            t.Burst.BaseFps, t.Burst.MaxFps);
        BufferedFrame? stored = null;
        if (_buffer != null && cfg.Policy.Capture.Screenshots)
        {
            stored = _buffer.Offer(scope, crop, rect.Width, rect.Height, now, convKey, t.Detector.RegionVersion, est?.Shift ?? 0);
            _buffer.PurgeOlderThan(now - TimeSpan.FromMinutes(cfg.Screenshots.BufferMinutes > 0 ? cfg.Screenshots.BufferMinutes : 8));
        }

        var reads = bubbles?.Select(b => ((string?)b.Speaker, b.Text, b.Confidence, true, (DateTimeOffset?)null))
                    ?? Extract(t, profile, frameLines, hint != null || t.Detector.State == DetectionState.Promoted, now);
        var names = cfg.Child.Aliases.Append(cfg.Child.Name ?? "");
        var n = 0;
        foreach (var (speaker, text, conf, positional, at) in reads)
        {
            if (text.Length == 0 || !t.IsNew(speaker + "\n" + TextSim.Canon(text))) continue;
            var child = speaker != null && names.Any(a => string.Equals(a, speaker, StringComparison.OrdinalIgnoreCase));
            _sink?.Publish(new TranscriptLine(Guid.NewGuid().ToString("N"), at ?? now, scope.Key, convKey, fg.ProcessName, fg.WindowTitle,
                speaker, text, child, "ocr", conf, stored?.Id, Interlocked.Increment(ref _seq), positional));
            _log.LogDebug("Read {Process} [{Conversation}] {Speaker}: {Text}", fg.ProcessName, convKey, speaker ?? "-", text);
            n++;
        }
        if (n > 0)
        {
            _health?.NoteLine(now);
            t.Detector.NotifyLine(now);
            _log.LogInformation("Read {Count} new line(s) from {Process}", n, fg.ProcessName);
        }

        var lineH = frameLines.Count > 0 ? frameLines.Average(l => l.H) : 16;
        var dt = t.LastRead == default ? 0 : (now - t.LastRead).TotalSeconds;
        t.LastRead = now;
        t.Burst.Update(now, (int)Math.Round(Math.Abs(est?.Shift ?? 0) / Math.Max(8, lineH * 1.5)), dt, frameLines.Count, overlapLost);
        return t.Burst.Period;
    }

    /// <summary>
    /// The region read with the profile's options, then the passes: low-confidence lines re-read
    /// (<see cref="SecondPass"/>), rows that did not parse as a speaker line re-read for the name (<see cref="NameRescue"/>),
    /// gaps of two to four line pitches re-read (<see cref="HoleFiller"/>); for a profile that reads normalized pixels, the
    /// plain reading is merged in (<see cref="DualPass"/>).
    /// </summary>
    private async Task<IReadOnlyList<OcrLine>> ReadLinesAsync(Target t, CompiledProfile? profile, byte[] crop, int w, int h, CancellationToken ct)
    {
        var o = profile?.Profile.Ocr ?? new OcrOptions();
        var style = t.Detector.Region?.Style ?? SpeakerStyle.Auto;
        var lines = await OcrPipeline.RunAsync(_ocr!, crop, w, h, o, ct).ConfigureAwait(false);
        if (o.Normalize)
        {
            var plain = new OcrOptions { Scale = o.Scale, Engine = o.Engine, Resample = o.Resample, Contrast = o.Contrast, Binarize = o.Binarize, Invert = o.Invert, PixelSnap = o.PixelSnap };
            lines = DualPass.Merge(await OcrPipeline.RunAsync(_ocr!, crop, w, h, plain, ct).ConfigureAwait(false), lines, profile, style);
        }
        lines = (await SecondPass.RefineAsync(_ocr!, crop, w, h, lines, o, ct).ConfigureAwait(false)).Lines;
        if (profile != null)
            lines = (await NameRescue.RunAsync(_ocr!, crop, w, h, lines, profile, style, o, s => !t.IsNew("rescue\n" + s), ct).ConfigureAwait(false)).lines;
        return (await HoleFiller.FillAsync(_ocr!, crop, w, h, lines, 0, ct).ConfigureAwait(false)).Lines;
    }

    /// <summary>
    /// Speaker lines, lines under a header, and inside a known chat region every line; chrome and noise dropped. A name
    /// without speaker marks that the window's speakers have not shown is text once speakers are established. Lines
    /// below a date chip carry the time it names.
    /// </summary>
    private static IEnumerable<(string? Speaker, string Text, float Confidence, bool Positional, DateTimeOffset? At)> Extract(
        Target t, CompiledProfile? profile, IReadOnlyList<OcrLine> lines, bool inRegion, DateTimeOffset now)
    {
        var style = t.Detector.Region?.Style ?? SpeakerStyle.Auto;
        string? header = null;
        DateTimeOffset? at = null;
        foreach (var l in lines)
        {
            var s = l.Text.Trim();
            if (profile != null)
            {
                if (profile.Ignore.Any(r => r.IsMatch(s))) continue;
                foreach (var r in profile.Strip) s = r.Replace(s, "").Trim();
            }
            if (s.Length == 0 || WebNoise.IsNoise(s) || SpeakerParser.Timestamp.IsMatch(s)) continue;
            if (WebNoise.IsDateChip(s))
            {
                at = WebNoise.ParseAnchor(s, now) ?? at;
                continue;
            }
            if (SpeakerParser.IsHeader(profile?.Header ?? (style == SpeakerStyle.Header ? SpeakerParser.HeaderLine : null), s, out var head))
            {
                header = head;
                continue;
            }
            if (SpeakerParser.TryParse(profile, style, s, out var name, out var text)
                && (SpeakerParser.HasSpeakerMarks(name) || t.Speakers.Support(name) > 0 || t.Speakers.Established(2) == 0))
            {
                t.Speakers.Observe(name);
                yield return (t.Speakers.Best(name), ShortWordRepair.Repair(text), l.Confidence, false, at);
            }
            else if ((header != null || inRegion) && !WebNoise.IsStatus(s) && !WebNoise.IsReplyLabel(s) && !WebNoise.IsReplyPreview(s)
                     && !WebNoise.IsPopup(s) && !WebNoise.IsBubbleTime(s) && !WebNoise.IsCounter(s))
                yield return (header, ShortWordRepair.Repair(s), l.Confidence, false, at);
        }
    }

    private void Skip(ForegroundInfo? fg, string reason, ComponentState state)
    {
        SetCapture(state, null);
        _health?.SetReading(NotReading.FromCaptureReason(reason));
        Note(fg, "not reading (" + reason + ")");
    }

    private void SetCapture(ComponentState state, DateTimeOffset? frameAt)
    {
        _health?.SetCapture(state, _black, frameAt);
        if (state != _state) _log.LogInformation("Capture {State}", _state = state);
    }

    /// <summary>Logs what the loop does with a window when that changes.</summary>
    private void Note(ForegroundInfo? fg, string what)
    {
        var note = fg?.ProcessName + ": " + what;
        if (note == _lastNote) return;
        _lastNote = note;
        _log.LogInformation("Capture {Process}: {What}", fg?.ProcessName ?? "-", what);
    }

    /// <summary>
    /// Drops what the loop keeps about windows read before that changed since the last pass: a closed app's "cannot see";
    /// the chat region and frame health of a window resized, restored, made fullscreen or moved to another monitor or DPI;
    /// the remembered regions and "cannot see" of an app relaunched under new windows.
    /// </summary>
    private void Lifecycle(IReadOnlyList<WindowInfo> windows, DateTimeOffset now)
    {
        var cur = windows.ToDictionary(w => w.Hwnd);
        foreach (var prev in _seen.Values)
        {
            var change = WindowLifecycle.Diff(prev, cur.TryGetValue(prev.Hwnd, out var w) ? w : null!);
            if (change == LifecycleChange.Destroyed)
            {
                _gone[prev.Hwnd] = prev;
                if (windows.All(x => !string.Equals(x.ProcessName, prev.ProcessName, StringComparison.OrdinalIgnoreCase)))
                    _screen.Forget(prev.ProcessName, now);
            }
            else if (WindowLifecycle.InvalidatesLayout(change) && _targets.TryGetValue(prev.Hwnd, out var t))
            {
                t.Detector.Reset();
                t.Health.Reset();
            }
        }
        _seen = _seen.Keys.Where(cur.ContainsKey).ToDictionary(h => h, h => cur[h]);
        foreach (var app in _gone.Values.GroupBy(g => g.ProcessName, StringComparer.OrdinalIgnoreCase).ToList())
            if (WindowLifecycle.IsRelaunch(app.Select(g => g.Hwnd).ToList(), windows, app.Key))
                foreach (var g in app)
                {
                    _roi?.Remove(RoiCache.Key(g.ProcessName, g.Client.Width, g.Client.Height, g.Dpi));
                    _screen.Forget(g.ProcessName, now);
                    _gone.Remove(g.Hwnd);
                }
    }

    private void Drop(Func<nint, bool> which)
    {
        foreach (var h in _targets.Keys.Where(which).ToList())
        {
            _targets[h].Dispose();
            _targets.Remove(h);
        }
    }

    /// <summary>The Windows capture sessions; WGC stays off while the owner setting for its visible border is off.</summary>
    private static IFrameGrabber? Win32Backend(GrabBackend b, WindowInfo? wi, WindowGeometry geo) => b switch
    {
        GrabBackend.Wgc => wi is null ? null : WgcGrabber.TryCreate(wi.Hwnd, false, out _),
        GrabBackend.PrintWindow => wi is null ? null : new PrintWindowGrabber(),
        GrabBackend.WgcMonitor => WgcGrabber.TryCreateForMonitor(geo.Monitor,
            new Rectangle(geo.MonitorLeft, geo.MonitorTop, geo.MonitorWidth, geo.MonitorHeight), false, out _),
        GrabBackend.Dxgi => DxgiGrabber.TryCreate(geo.Monitor, out _),
        _ => new GdiScreenGrabber(),
    };

    /// <summary>What the loop keeps about one window.</summary>
    private sealed class Target(BurstController burst) : IDisposable
    {
        public readonly BurstController Burst = burst;
        public readonly Dictionary<GrabBackend, IFrameGrabber?> Grabbers = new();
        public readonly Queue<List<BackendOutcome>> Recent = new();
        public readonly FrameHealth Health = new();
        public readonly ChatRegionDetector Detector = new();
        public readonly SpeakerRegistry Speakers = new();
        public BubblePipeline? Bubbles;
        public RowSignature? Sig;
        public ulong Hash;
        public DateTimeOffset LastRead;
        private readonly HashSet<string> _seen = new();
        private readonly Queue<string> _order = new();

        /// <summary>True the first time a line is seen in this window (the last 2000 are remembered).</summary>
        public bool IsNew(string key)
        {
            if (!_seen.Add(key)) return false;
            _order.Enqueue(key);
            if (_order.Count > 2000) _seen.Remove(_order.Dequeue());
            return true;
        }

        public void Dispose()
        {
            foreach (var g in Grabbers.Values) g?.Dispose();
        }
    }
}
