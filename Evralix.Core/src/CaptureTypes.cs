namespace Evralix.Core;

/// <summary>One line of recognised text with its confidence and pixel box.</summary>
public sealed record OcrLine(string Text, float Confidence, int X, int Y, int W, int H);

/// <summary>What a process is, as the capture profiles classify it.</summary>
public sealed record AppInfo(string Id, string App, AppKind Kind, bool VoiceCapable)
{
    public static readonly AppInfo Unknown = new("", "", AppKind.Other, false);
}

/// <summary>Names the app behind a process and its window title.</summary>
public interface IAppClassifier
{
    AppInfo Classify(string processName, string windowTitle);
}

/// <summary>The foreground window: its process, title and rectangle, and since when it has been in front.</summary>
public sealed record ForegroundInfo(nint Hwnd, int Pid, string ProcessName, string WindowTitle,
    int X, int Y, int Width, int Height, bool Fullscreen, DateTimeOffset Since);

/// <summary>Follows the foreground window; <see cref="Changed"/> fires once a new one has settled.</summary>
public interface IForegroundTracker
{
    event Action<ForegroundInfo>? Changed;
    ForegroundInfo? Current { get; }
}

/// <summary>Which windows can't be seen now, and which couldn't be over a span of time.</summary>
public interface IScreenAvailability
{
    event Action? Changed;
    IReadOnlyList<ScreenAvailabilityInfo> Unavailable { get; }
    ScreenAvailabilityInfo? For(string process);
    bool WasUnavailable(string process, DateTimeOffset from, DateTimeOffset to);
    ScreenAvailabilityInfo? During(string process, DateTimeOffset from, DateTimeOffset to);
}
