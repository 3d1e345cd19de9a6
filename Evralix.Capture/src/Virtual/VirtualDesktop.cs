using System.Drawing;
using System.Text.Json;
using Evralix.Capture.Ocr;
using SkiaSharp;

namespace Evralix.Capture.Virtual;

/// <summary>
/// A recorded desktop, loaded from its folder: <c>desktop.json</c> holds the origin, the monitors, the window
/// definitions and a timeline of window states; <c>frames/&lt;windowId&gt;/&lt;tMs&gt;.png</c> are what each window
/// showed from that moment on.
/// <code>
/// { "originWall": "2025-05-01T18:00:00Z", "runningProcesses": ["extra.exe"],
///   "monitors": [{"id":1,"x":0,"y":0,"w":1920,"h":1080,"dpi":96,"primary":true}],
///   "windows": [{"id":"chat","process":"Chat.exe","pid":4100,"title":"general","kind":"chat"}],
///   "timeline": [{"tMs":0,"window":"chat","rect":[100,80,640,400],"state":"normal","monitor":1},
///                {"tMs":0,"foreground":"chat"}, {"tMs":5000,"monitors":[...]}, {"tMs":9000,"destroy":"chat"}] }
/// </code>
/// A window event may also set title, url, z, topmost, presentation, affinity and windowClass; what it leaves
/// out keeps its value. A window exists from its first event until it is destroyed.
/// </summary>
public sealed class VirtualDesktop
{
    private sealed class Doc
    {
        public DateTimeOffset OriginWall { get; set; }
        public List<string>? RunningProcesses { get; set; }
        public List<VMonitor> Monitors { get; set; } = new();
        public List<VWindowDef> Windows { get; set; } = new();
        public List<Ev> Timeline { get; set; } = new();
    }

    private sealed class Ev
    {
        public long TMs { get; set; }
        public string? Window { get; set; }
        public string? Foreground { get; set; }
        public string? Destroy { get; set; }
        public List<VMonitor>? Monitors { get; set; }
        public int[]? Rect { get; set; }
        public string? State { get; set; }
        public int? Monitor { get; set; }
        public int? Z { get; set; }
        public bool? Topmost { get; set; }
        public string? Title { get; set; }
        public string? Url { get; set; }
        public string? Presentation { get; set; }
        public uint? Affinity { get; set; }
        public string? WindowClass { get; set; }
    }

    private sealed class Live
    {
        public VWindowDef Def = null!;
        public Rectangle Rect;
        public string State = "normal", Title = "", Presentation = "", WindowClass = "";
        public string? Url;
        public int Monitor, Z;
        public uint Affinity;
        public bool Topmost;
    }

    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true, IncludeFields = true };

    private readonly List<VMonitor> _monitors;
    private readonly List<Ev> _events;
    private readonly Dictionary<string, int> _index = new();
    private readonly Dictionary<string, List<(long T, string File)>> _frames = new();
    private readonly Dictionary<string, (string File, int W, int H, VFrame Frame)> _scaled = new();
    private readonly object _gate = new();
    private VSnapshot? _last;

    public string Dir { get; }
    public DateTimeOffset OriginWall { get; }
    public IReadOnlyList<VWindowDef> Defs { get; }
    public IReadOnlyList<string> RunningProcesses { get; }

    public VirtualDesktop(string dir)
    {
        Dir = dir;
        var doc = JsonSerializer.Deserialize<Doc>(File.ReadAllText(Path.Combine(dir, "desktop.json")), Json)
                  ?? throw new InvalidDataException("desktop.json is empty");
        OriginWall = doc.OriginWall;
        _monitors = doc.Monitors;
        Defs = doc.Windows;
        RunningProcesses = Defs.Select(d => d.Process).Concat(doc.RunningProcesses ?? new())
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        for (var i = Defs.Count - 1; i >= 0; i--) _index[Defs[i].Id] = i;
        _events = doc.Timeline.OrderBy(e => e.TMs).ToList();
        var frames = Path.Combine(dir, "frames");
        if (Directory.Exists(frames))
            foreach (var d in Directory.GetDirectories(frames))
                _frames[Path.GetFileName(d)] = Directory.GetFiles(d, "*.png")
                    .Select(f => (Ok: long.TryParse(Path.GetFileNameWithoutExtension(f), out var t), T: t, File: f))
                    .Where(x => x.Ok).Select(x => (x.T, x.File)).OrderBy(x => x.T).ToList();
    }

    /// <summary>The desktop at <paramref name="ms"/> since the origin: monitors, windows top-most first, foreground.</summary>
    public VSnapshot At(long ms)
    {
        lock (_gate) if (_last?.TMs == ms) return _last;
        var monitors = _monitors;
        var live = new Dictionary<string, Live>();
        string? fg = null;
        foreach (var e in _events)
        {
            if (e.TMs > ms) break;
            if (e.Monitors != null) monitors = e.Monitors;
            if (e.Foreground != null) fg = e.Foreground;
            if (e.Destroy != null) live.Remove(e.Destroy);
            if (e.Window == null) continue;
            if (!live.TryGetValue(e.Window, out var w))
            {
                if (!_index.TryGetValue(e.Window, out var i)) continue;
                live[e.Window] = w = new Live
                {
                    Def = Defs[i], Title = Defs[i].Title, Url = Defs[i].Url, Topmost = Defs[i].Topmost, Z = i,
                    Monitor = monitors.FirstOrDefault()?.Id ?? 1,
                };
            }
            if (e.Rect is { Length: 4 } r) w.Rect = new Rectangle(r[0], r[1], r[2], r[3]);
            w.State = e.State ?? w.State;
            w.Monitor = e.Monitor ?? w.Monitor;
            w.Z = e.Z ?? w.Z;
            w.Topmost = e.Topmost ?? w.Topmost;
            w.Title = e.Title ?? w.Title;
            w.Url = e.Url ?? w.Url;
            w.Presentation = e.Presentation ?? w.Presentation;
            w.Affinity = e.Affinity ?? w.Affinity;
            w.WindowClass = e.WindowClass ?? w.WindowClass;
        }
        var windows = live.Values.OrderByDescending(w => w.Topmost).ThenBy(w => w.Z)
            .Select((w, i) => new VWindow(w.Def.Id, w.Def.Process, w.Def.Pid, w.Title, w.Url, w.Def.Kind, w.Topmost,
                w.Def.ToolWindow, w.Rect, w.State, w.Monitor, i, w.Presentation, w.Affinity, w.WindowClass))
            .ToList();
        var snap = new VSnapshot(ms, monitors, windows, fg!);
        lock (_gate) _last = snap;
        return snap;
    }

    private (long T, string File)? FrameEntry(string id, long ms)
    {
        if (!_frames.TryGetValue(id, out var list)) return null;
        (long, string)? hit = null;
        foreach (var f in list) { if (f.T > ms) break; hit = f; }
        return hit;
    }

    /// <summary>When the frame a window shows at <paramref name="ms"/> was recorded; null before its first.</summary>
    public long? FrameTimeAt(string id, long ms) => FrameEntry(id, ms)?.T;

    /// <summary>The window's frame at <paramref name="ms"/> as BGRA, scaled to exactly w×h.</summary>
    public VFrame? ScaledFrameAt(string id, long ms, int w, int h)
    {
        if (w < 1 || h < 1 || FrameEntry(id, ms) is not { } e) return null;
        lock (_gate)
            if (_scaled.TryGetValue(id, out var c) && c.File == e.File && c.W == w && c.H == h) return c.Frame;
        using var codec = SKCodec.Create(e.File);
        if (codec == null) return null;
        using var bmp = SKBitmap.Decode(codec, new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Bgra8888, SKAlphaType.Premul));
        if (bmp == null) return null;
        var px = bmp.Width == w && bmp.Height == h ? bmp.Bytes
            : ImagePreprocessor.Resize(bmp.Bytes, bmp.Width, bmp.Height, w, h, ImagePreprocessor.ResampleKind.Linear);
        var frame = new VFrame(px, w, h, e.T);
        lock (_gate) _scaled[id] = (e.File, w, h, frame);
        return frame;
    }
}
