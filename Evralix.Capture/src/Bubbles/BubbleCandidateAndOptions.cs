using System.Drawing;
using System.Drawing.Imaging;
using SkiaSharp;

namespace Evralix.Capture.Bubbles;

/// <summary>One detected speech balloon.</summary>
/// <remarks>
/// <para>The detector's unit of work is a <b>balloon</b>, never a text strip: it proposes a
/// filled interior, and only afterwards does anything OCR it.</para>
/// </remarks>
public sealed record BubbleCandidate(
    Rectangle Box,          // body, in source pixels
    Rectangle? Tail,        // wedge below it, if found
    bool DarkBody,          // true = dark balloon on a lighter background, false = light balloon
    double InkRatio,        // share of body pixels of the opposite shade — i.e. "is there writing in here?"
    int CornersRounded)     // 0..4, how many corners have been eaten away by the curve
{
    /// <summary>Whether a tail was found below the body.</summary>
    public bool HasTail => Tail is not null;

    /// <summary>The balloon including its tail — what should be cropped for OCR context.</summary>
    public Rectangle Full => Tail is { } t ? Rectangle.Union(Box, t) : Box;
}

/// <summary>Tunables, so a skin or a resolution that breaks the defaults is one constructor away.</summary>
public sealed class BubbleOptions
{
    /// <summary>Integer downscale before flood-filling.</summary>
    public int Downscale { get; init; } = 2;

    /// <summary>Seed lattice step in downscaled pixels.</summary>
    public int SeedStep { get; init; } = 4;

    /// <summary>Max per-channel difference for two neighbouring pixels to be the same fill.</summary>
    public int StepTolerance { get; init; } = 8;

    /// <summary>Max per-channel difference from the bubble's seed over its whole area, so a slow
    /// drift is still capped.</summary>
    public int SeedTolerance { get; init; } = 42;

    /// <summary>Narrowest acceptable body, in source pixels.</summary>
    public int MinBodyW { get; init; } = 28;

    /// <summary>Widest acceptable body, in source pixels.</summary>
    public int MaxBodyW { get; init; } = 560;

    /// <summary>Minimum body height, in source pixels.</summary>
    public int MinBodyH { get; init; } = 14;

    /// <summary>Max body height, in source pixels.</summary>
    public int MaxBodyH { get; init; } = 200;

    /// <summary>Largest component, in pixels, a flood may grow to.</summary>
    public int MaxComponentPixels { get; init; } = 60_000;
}
