namespace Evralix.Core;

/// <summary>The local data folders, created on first use.</summary>
public static class EvralixPaths
{
    public static string DataDir
    {
        get
        {
            // EVRALIX_DATA_DIR, when set, replaces the default folder under local app data.
            var dir = TestHooks.Env("EVRALIX_DATA_DIR")
                ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evralix");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    public static string FramesDir => Sub("frames");
    public static string LogsDir => Sub("logs");
    public static string ModelsDir => Sub("models");

    /// <summary>
    /// Reading any subfolder path also creates the data folder, on every access.
    /// </summary>
    private static string Sub(string name)
    {
        var dir = Path.Combine(DataDir, name);
        Directory.CreateDirectory(dir);
        return dir;
    }
}
