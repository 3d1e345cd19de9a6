namespace Evralix.Capture.Desktop;

/// <summary>The live top-level windows, top-most first.</summary>
public interface IWindowSource
{
    IReadOnlyList<WindowInfo> Enumerate();
}

/// <summary>The display layout now.</summary>
public interface IMonitorSource
{
    MonitorLayout Current();
}

/// <summary>What changed about one window between two enumerations.</summary>
[Flags]
public enum LifecycleChange
{
    None = 0, Destroyed = 1, Restored = 2, Minimized = 4, Resized = 8, Moved = 16, DpiChanged = 32,
    FullscreenToggled = 64, MonitorChanged = 128, TitleChanged = 256,
}
