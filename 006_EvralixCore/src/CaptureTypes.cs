namespace Evralix.Core;

/// <summary>One line of recognised text with its confidence and pixel box.</summary>
public sealed record OcrLine(string Text, float Confidence, int X, int Y, int W, int H);

/// <summary>What a process is, as the capture profiles classify it.</summary>
public sealed record AppInfo(string Id, string App, AppKind Kind, bool VoiceCapable)
{
    public static readonly AppInfo Unknown = new("", "", AppKind.Other, false);
}
