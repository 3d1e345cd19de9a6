namespace Evralix.Update;

/// <summary>Test seams; disabled in this build, so every environment lookup yields null.</summary>
public static class TestHooks
{
    public const bool Enabled = false;

    public static string? Env(string name) => null;
}
