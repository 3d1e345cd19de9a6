namespace Evralix.App;

/// <summary>
/// Where this install lives, independently of whichever build of Evralix is running right now.
/// </summary>
public static class InstallPaths
{
    /// <summary>
    /// What to start when doing something visible at the OS level — opening a window, re-joining the
    /// agent — while it is already running: the launcher stub at the install root when this is a
    /// versioned build, otherwise this executable. A launcher named in the environment wins when it exists.
    /// </summary>
    public static string LauncherOrSelf
    {
        get
        {
            var configured = Evralix.Core.TestHooks.Env("EVRALIX_LAUNCHER");
            if (!string.IsNullOrEmpty(configured) && File.Exists(configured)) return configured;
            // ProcessPath can be null; assume the usual exe name in the base directory.
            var self = Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "Evralix.exe");
            var launcher = Path.Combine(RootOf(self), "Evralix.exe");
            // Compares full paths ignoring case, so a stub that is this same file counts as self.
            var isDistinctStub = !string.Equals(Path.GetFullPath(launcher), Path.GetFullPath(self),
                StringComparison.OrdinalIgnoreCase);
            return isDistinctStub && File.Exists(launcher) && IsVersioned(self)
                ? launcher : self;
        }
    }

    /// <summary>
    /// True when the exe's grandparent folder is named "versions", e.g.
    /// C:\App\versions\1.2\Evralix.exe; case is ignored.
    /// </summary>
    public static bool IsVersioned(string exePath)
    {
        var dir = Path.GetDirectoryName(Path.GetDirectoryName(exePath));
        var v = Path.DirectorySeparatorChar;
        return dir != null && dir.EndsWith(v + "versions", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The install root: two folders up from a versioned build, otherwise the folder exe is in.</summary>
    public static string RootOf(string exePath)
    {
        var d = Path.GetDirectoryName(exePath) ?? "";
        // For C:\App\versions\1.2 this goes up two folders to C:\App, keeping the exe's folder if
        // no parent exists.
        return IsVersioned(exePath) ? Path.GetDirectoryName(Path.GetDirectoryName(d)) ?? d : d;
    }
}
