namespace Evralix.Pipeline.AppInclusion;

/// <summary>What kind of host a process is for title-only snapshot entries.</summary>
public static class HostKinds
{
    static readonly HashSet<string> Browsers = new(StringComparer.OrdinalIgnoreCase)
        { "chrome", "msedge", "firefox", "brave", "opera", "vivaldi", "iexplore" };

    /// <summary>"browser" for a web browser, else null.</summary>
    public static string? Of(string process) =>
        Browsers.Contains(CompiledEntry.NormProcess(Path.GetFileName(process ?? ""))) ? "browser" : null;
}
