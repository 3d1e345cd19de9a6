using System;

namespace Evralix.Capture.Bubbles;

/// <summary>Tunables for the bubble tracker.</summary>
public sealed class BubbleTrackerOptions
{
    /// <summary>Age after which a box that is not detected again expires.</summary>
    public TimeSpan Expire { get; init; } = TimeSpan.FromSeconds(2);

    /// <summary>Baseline interval.</summary>
    public TimeSpan Baseline { get; init; } = TimeSpan.FromSeconds(1.5);

    /// <summary>Displacement search cap (px/sec).</summary>
    public double MaxSpeedPxPerSec { get; init; } = 220;

    /// <summary>Search/match tolerance (px).</summary>
    public double SlackPx { get; init; } = 50;

    /// <summary>How often a bubble is re-read.</summary>
    public TimeSpan ReReadEvery { get; init; } = TimeSpan.FromSeconds(1);

    /// <summary>Minimum text length for a bubble without a tail.</summary>
    public int MinTextLenTailless { get; init; } = 6;
}
