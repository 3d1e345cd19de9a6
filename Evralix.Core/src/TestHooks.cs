namespace Evralix.Core;

public static class TestHooks
{
#if EVRALIX_TEST_HOOKS
    public const bool Enabled = true;

    /// <summary>The Debug build reads the process environment (tests and runs on the stand-ins).</summary>
    public static string? Env(string name) => Environment.GetEnvironmentVariable(name);
#else
    public const bool Enabled = false;

    /// <summary>
    /// Always returns null, whatever the name is.
    /// </summary>
    public static string? Env(string name) => null;
#endif
}
