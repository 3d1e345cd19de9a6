namespace Evralix.Pipeline.Typing;

/// <summary>Tunables for <see cref="TypingClassifier"/>.</summary>
public sealed class TypingClassifierOptions
{
    /// <summary>
    /// FamiliarShare, RegularCv, MaxSingleKeyShare and Threshold are ratios, and each default lies
    /// between 0 and 1.
    /// </summary>
    public double FamiliarShare { get; init; } = 0.01;
    /// <summary>
    /// The defaults set a median span from 55 up to 520.
    /// </summary>
    public double MinMedianMs { get; init; } = 55;
    public double MaxMedianMs { get; init; } = 520;
    public double MacroP10Ms { get; init; } = 28;
    public double MacroMedianMs { get; init; } = 75;
    public double RegularCv { get; init; } = 0.10;
    public double MaxSingleKeyShare { get; init; } = 0.5;
    public double Threshold { get; init; } = 0.62;
    public int MinPrintable { get; init; } = 2;

    /// <summary>How long an open key stays an “open-chat” cue for a later typed press.</summary>
    public double OpenCueWindowMs { get; init; } = 2000;

    /// <summary>The least idle pause between the open key and the first typed key that still
    /// reads as the natural opening human move.</summary>
    public double MinOpenPauseMs { get; init; } = 220;
}
