namespace Evralix.Capture.Extract;

/// <summary>
/// Raises the capture rate while text scrolls so several captures land in each scroll step, holds
/// the raised rate for <see cref="Hold"/>, then eases back towards <see cref="BaseFps"/>.
/// </summary>
public sealed class BurstController
{
    private double _fps;
    private DateTimeOffset _holdUntil;
    private DateTimeOffset _lastUpdate;

    public double CurrentFps => _fps <= 0 ? BaseFps : _fps;
    public double BaseFps { get; set; } = 2;
    public double MaxFps { get; set; } = 8;
    public double TargetScrollFraction { get; set; } = 0.4;
    public TimeSpan Hold { get; set; } = TimeSpan.FromSeconds(3);

    public BurstController(double baseFps = 2)
    {
        BaseFps = baseFps;
        _fps = baseFps;
    }

    public void Reset()
    {
        _fps = BaseFps;
        _holdUntil = default;
        _lastUpdate = default;
    }

    public double Update(DateTimeOffset now, int scrolledLines, double dt, int visibleLines, bool overlapLost, double dirtyRatio = -1)
    {
        double lines = Math.Max(3, visibleLines);
        double needed = (dt > 0 ? scrolledLines / dt : 0) / (TargetScrollFraction * lines);
        double target = Math.Max(BaseFps, needed);
        // Any scrolling lifts the rate to at least 4 fps.
        if (scrolledLines > 0)
            target = Math.Max(target, Math.Min(MaxFps, 4));
        if (overlapLost)
            target = MaxFps;
        target = Math.Min(MaxFps, target);

        if (target >= _fps)
        {
            _fps = target;
            _holdUntil = now + Hold;
        }
        else if (now >= _holdUntil)
        {
            _fps = Math.Max(target, _fps * 0.7);
        }
        if (_fps < BaseFps)
            _fps = BaseFps;
        _lastUpdate = now;
        return _fps;
    }

    public TimeSpan Period => TimeSpan.FromSeconds(1 / CurrentFps);
}
