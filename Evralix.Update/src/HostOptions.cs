/*
 * Holds the updater host's settings: paths, API base, pipe name, tick interval, engine options and
 * injected services, which start null and must be set by the caller. FromEnvironment starts from
 * defaults and applies each environment override only when its value is usable.
 */
namespace Evralix.Update;

/// <summary>Settings for the updater host, with environment-variable overrides.</summary>
public sealed class HostOptions
{
    public string InstallRoot { get; set; } = "";
    public string DataDir { get; set; } = "";
    public Uri ApiBase { get; set; } = new Uri("https://service.example");
    public string PipeName { get; set; } = "EvralixUpdater";
    public string UpdaterVersion { get; set; } = "0.0.0";
    public TimeSpan TickInterval { get; set; } = TimeSpan.FromSeconds(5);
    public EngineOptions Engine { get; set; } = new();

    // Injection points, set by the caller.
    public IProcessController Processes { get; set; } = null!;
    public IUpdateTransport Transport { get; set; } = null!;
    public ISessionProbe Sessions { get; set; } = null!;
    public IEventReporter Reporter { get; set; } = null!;
    public bool Console { get; set; }
    public RootConfig Roots { get; set; } = null!;
    public KeyringPayload? Bootstrap { get; set; }

    public static HostOptions FromEnvironment(string defaultInstallRoot, string updaterVersion)
    {
        var o = new HostOptions
        {
            InstallRoot = Env("EVRALIX_INSTALL_ROOT") ?? defaultInstallRoot,
            DataDir = Env("EVRALIX_UPDATE_DATA") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Evralix", "Update"),
            UpdaterVersion = updaterVersion,
        };
        // The override applies only when it is non-empty and parses as an absolute URI; a relative
        // value such as "api/v1" leaves the default base in place.
        if (Env("EVRALIX_API_BASE") is { Length: > 0 } api && Uri.TryCreate(api, UriKind.Absolute, out var u)) o.ApiBase = u;
        if (Env("EVRALIX_UPDATER_PIPE") is { Length: > 0 } pipe) o.PipeName = pipe;
        o.Engine.RunningUpdaterVersion = updaterVersion;
        // A missing, unparsable, zero or negative value keeps the five-second default, so "0"
        // cannot make the tick spin.
        if (double.TryParse(Env("EVRALIX_UPDATE_TICK_SECONDS"), out var tick) && tick > 0) o.TickInterval = TimeSpan.FromSeconds(tick);
        return o;
    }

    /// <summary>
    /// Every environment read in this class goes through this one helper.
    /// </summary>
    internal static string? Env(string n) => TestHooks.Env(n);
}
