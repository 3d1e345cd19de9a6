namespace Evralix.Capture.Web;

/// <summary>
/// The site a browser window shows, read from its address bar. <see cref="Resolve"/> reads it for a window and
/// remembers the host under the window's process and title; <see cref="Peek"/> answers from what was read, for
/// as long as it is fresh.
/// </summary>
public sealed class BrowserSiteResolver
{
    private static readonly HashSet<string> Browsers = new(StringComparer.OrdinalIgnoreCase)
        { "chrome", "msedge", "firefox", "brave", "opera", "vivaldi", "iexplore" };

    private readonly Dictionary<(string, string), (string Host, DateTimeOffset At)> _seen = new();
    private readonly object _gate = new();

    public Func<DateTimeOffset>? Clock { get; set; }
    /// <summary>The URL in a browser window's address bar, or null.</summary>
    public Func<nint, string?>? ReadAddressBar { get; set; }
    public TimeSpan Fresh { get; set; } = TimeSpan.FromSeconds(30);

    public static bool IsBrowser(string process) =>
        Browsers.Contains(Path.GetFileNameWithoutExtension(process ?? ""));

    private DateTimeOffset Now => Clock?.Invoke() ?? DateTimeOffset.UtcNow;

    /// <summary>Reads the window's address bar; returns the host (no "www.") or null.</summary>
    public string? Resolve(nint hwnd, string process, string title)
    {
        string? url = null;
        try { url = ReadAddressBar?.Invoke(hwnd); } catch { }
        if (string.IsNullOrWhiteSpace(url)) return null;
        if (!url!.Contains("://")) url = "https://" + url;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || u.Host.Length == 0) return null;
        var host = u.Host.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? u.Host[4..] : u.Host;
        lock (_gate) _seen[(Norm(process), title ?? "")] = (host, Now);
        return host;
    }

    /// <summary>The host last read for this process and title, if it was read within <see cref="Fresh"/>.</summary>
    public string? Peek(string process, string title)
    {
        lock (_gate)
            return _seen.TryGetValue((Norm(process), title ?? ""), out var s) && Now - s.At <= Fresh ? s.Host : null;
    }

    private static string Norm(string p) => Path.GetFileNameWithoutExtension(p ?? "").ToLowerInvariant();
}
