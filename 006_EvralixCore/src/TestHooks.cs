namespace Evralix.Core;

public static class TestHooks
{
    public const bool Enabled = false;

    /// <summary>
    /// Always returns null, whatever the name is.
    /// </summary>
    public static string? Env(string name) => null;
}
