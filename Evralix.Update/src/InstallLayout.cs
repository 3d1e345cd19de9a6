namespace Evralix.Update;

/// <summary>
/// Install root and data directory layout: where versions, the updater,
/// pointer files, caches, downloads, installed manifests and logs live.
/// </summary>
public sealed class InstallLayout
{
    public string Root { get; }
    public string Data { get; }

    public InstallLayout(string root, string data)
    {
        // Relative inputs are resolved against the current directory once, here.
        Root = Path.GetFullPath(root);
        Data = Path.GetFullPath(data);
    }

    public string VersionsDir => Path.Combine(Root, "versions");
    public string VersionDir(string v) => Path.Combine(VersionsDir, v);
    /// <summary>
    /// Same file name as LauncherExe; only the directory tells the two apart.
    /// </summary>
    public string AgentExe(string v) => Path.Combine(VersionDir(v), "Evralix.exe");

    public string CurrentPointer => Path.Combine(Root, "current.json");

    public string UpdaterRoot => Path.Combine(Root, "updater");
    public string UpdaterDir(string v) => Path.Combine(UpdaterRoot, v);
    public string UpdaterExe(string v) => Path.Combine(UpdaterDir(v), "Evralix.Updater.exe");

    /// <summary>Small pointer file beside the updater dir.</summary>
    public string UpdaterPointerFile => Path.Combine(Root, "updater.json");

    public string LauncherExe => Path.Combine(Root, "Evralix.exe");

    // updater data
    public string StateFile => Path.Combine(Data, "state.json");

    public string CacheDir => Path.Combine(Data, "cache");         // verified packages, by sha
    public string DownloadsDir => Path.Combine(Data, "downloads"); // resumable parts
    public string InstalledDir => Path.Combine(Data, "installed"); // owned-file manifests

    public string LogsDir => Path.Combine(Data, "logs");

    /// <summary>
    /// The installed manifest (file→sha256+size) recorded when a
    /// package was applied, keyed by component and version.
    /// </summary>
    public string InstalledManifest(string component, string v) =>
        Path.Combine(InstalledDir, component + "-" + v + ".json");

    /// <summary>
    /// Cache and partial download share the sha key, e.g. "&lt;sha&gt;.zip" and
    /// "&lt;sha&gt;.zip.part".
    /// </summary>
    public string CachedPackage(string sha256) => Path.Combine(CacheDir, sha256 + ".zip");
    public string DownloadPart(string sha256) => Path.Combine(DownloadsDir, sha256 + ".zip.part");

    public void EnsureDataDirs()
    {
        // CreateDirectory does nothing for a directory that already exists, so this can run on
        // every start.
        foreach (var d in new[] { Data, CacheDir, DownloadsDir, InstalledDir, LogsDir })
            Directory.CreateDirectory(d);
    }

    /// <summary>Versions present on disk (a directory scan, not the
    /// pointer), only semver-named subdirectories, newest first.</summary>
    public IReadOnlyList<SemVer> VersionDirs(string rootDir)
    {
        if (!Directory.Exists(rootDir)) return Array.Empty<SemVer>();
        // Names that are not semver (e.g. "tmp") are dropped before Parse, so Parse never sees one
        // it would reject.
        return Directory.GetDirectories(rootDir)
            .Select(d => Path.GetFileName(d)!)
            .Where(n => SemVer.TryParse(n, out _))
            .Select(SemVer.Parse)
            .OrderByDescending(v => v)
            .ToList();
    }

    /// <summary>Has the agent's startup proof for this version
    /// been seen (marker file in the version dir)?</summary>
    public bool HasMarker(string versionDir) =>
        File.Exists(Path.Combine(versionDir, ".evralix-verified"));
}
