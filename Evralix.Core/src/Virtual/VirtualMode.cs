namespace Evralix.Core;

/// <summary>
/// Whether the agent replays a recording instead of the real desktop and devices: test mode on
/// (EVRALIX_TEST_MODE=1), a recording folder in EVRALIX_VIRTUAL_DESKTOP, and a headless run.
/// </summary>
public static class VirtualMode
{
    public static bool IsActive() =>
        TestHooks.Env("EVRALIX_TEST_MODE") == "1" && !string.IsNullOrWhiteSpace(RecordingDir)
        && Environment.GetCommandLineArgs().Contains("--headless", StringComparer.OrdinalIgnoreCase);

    public static string RecordingDir => TestHooks.Env("EVRALIX_VIRTUAL_DESKTOP") ?? "";

    public static double Speed => VirtualClock.SpeedFromEnvironment();
}
