using System.IO.Pipes;

namespace Evralix.Update.Windows;

/// <summary>The agent's check of the updater pipe: its server end must be this install's updater.</summary>
public static class PipeServerCheck
{
    /// <summary>The install root when <paramref name="baseDir"/> is <c>&lt;root&gt;/versions/&lt;version&gt;/</c>; otherwise null.</summary>
    public static string? InstallRootOf(string baseDir)
    {
        var dir = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var versions = Path.GetDirectoryName(dir);
        if (versions is null || !SemVer.IsValid(Path.GetFileName(dir))
            || !string.Equals(Path.GetFileName(versions), "versions", StringComparison.OrdinalIgnoreCase)) return null;
        return Path.GetDirectoryName(versions);
    }

    /// <summary>Null when the process serving <paramref name="pipe"/> runs <c>&lt;root&gt;/updater/&lt;version&gt;/Evralix.Updater.exe</c>;
    /// otherwise the reason it is not trusted.</summary>
    public static string? Verify(PipeStream pipe, string root)
    {
        var pid = Native.ServerPid(pipe);
        if (pid == 0) return "server_pid_unknown";
        var image = Native.ImagePath(pid);
        if (image is null) return "server_image_unknown";
        var full = Path.GetFullPath(image);
        var version = Path.GetFileName(Path.GetDirectoryName(full));
        return SemVer.IsValid(version)
            && string.Equals(full, new InstallLayout(root, root).UpdaterExe(version), StringComparison.OrdinalIgnoreCase)
            ? null : "server_not_updater";
    }
}
