namespace Evralix.Update;

/// <summary>Test seams: on in the Debug build (environment lookups), off in Release (every lookup yields null).</summary>
public static class TestHooks
{
#if EVRALIX_TEST_HOOKS
    public const bool Enabled = true;

    public static string? Env(string name) => Environment.GetEnvironmentVariable(name);
#else
    public const bool Enabled = false;

    public static string? Env(string name) => null;
#endif
}
