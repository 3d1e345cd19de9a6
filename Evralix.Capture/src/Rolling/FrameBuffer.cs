using Evralix.Capture.Grab;
using Evralix.Core;
using Evralix.Storage;

namespace Evralix.Capture.Rolling;

/// <summary>
/// The rolling frame buffer: each scope's chat-region frames as JPEG, encrypted for the user under
/// <see cref="EvralixPaths.FramesDir"/>, kept until purged. A frame that repeats its scope's last one is not kept.
/// </summary>
public sealed class FrameBuffer : IFrameStore
{
    private readonly string _dir;
    private readonly object _gate = new();
    private readonly List<BufferedFrame> _frames = new();
    private readonly Dictionary<string, ulong> _last = new();
    private readonly Dictionary<string, string> _process = new();
    private long _id;

    public BufferStats Stats { get; } = new();

    public FrameBuffer(string? dir = null)
    {
        _dir = dir ?? EvralixPaths.FramesDir;
        Directory.CreateDirectory(_dir);
        // Frames of an earlier run have no index any more.
        foreach (var f in Directory.GetFiles(_dir, "*.jpg")) try { File.Delete(f); } catch { }
    }

    public int Count { get { lock (_gate) return _frames.Count; } }

    /// <summary>Keeps a frame of the scope; null when it repeats the scope's last frame.</summary>
    public BufferedFrame? Offer(ChatScope scope, byte[] bgra, int w, int h, DateTimeOffset now, string conv, int epoch, int moved)
    {
        var hash = FrameStats.Hash(bgra, w, h);
        lock (_gate)
        {
            Stats.Offered++;
            if (_last.TryGetValue(scope.Key, out var prev) && prev == hash) { Stats.DroppedStatic++; return null; }
            _last[scope.Key] = hash;
            _process[scope.Key] = scope.Process;
            var jpg = JpegEncoder.Encode(bgra, w, h, w, 80, out _, out _);
            var f = new BufferedFrame(++_id, scope.Key, now, w, h, hash, jpg.Length, conv, epoch, moved);
            SecretProtector.WriteProtected(PathOf(f.Id), jpg);
            _frames.Add(f);
            Stats.Stored++;
            Stats.Bytes += jpg.Length;
            Stats.Frames = _frames.Count;
            Stats.Scopes = _last.Count;
            Stats.PeakFrames = Math.Max(Stats.PeakFrames, Stats.Frames);
            Stats.PeakBytes = Math.Max(Stats.PeakBytes, Stats.Bytes);
            return f;
        }
    }

    public void PurgeOlderThan(DateTimeOffset cutoff)
    {
        lock (_gate)
        {
            foreach (var f in _frames.Where(f => f.Time < cutoff).ToList())
            {
                try { File.Delete(PathOf(f.Id)); } catch { }
                _frames.Remove(f);
                Stats.Purged++;
                Stats.Bytes -= f.Bytes;
            }
            Stats.Frames = _frames.Count;
        }
    }

    public IReadOnlyList<FrameInfo> Frames(DateTimeOffset from, DateTimeOffset to)
    {
        lock (_gate)
            return _frames.Where(f => f.Time >= from && f.Time <= to)
                .Select(f => new FrameInfo(f.Id, f.Time, f.Width, f.Height, _process[f.ScopeKey], f.Bytes)).ToList();
    }

    public byte[]? Read(long id) => SecretProtector.ReadProtected(PathOf(id));

    private string PathOf(long id) => Path.Combine(_dir, id + ".jpg");
}
