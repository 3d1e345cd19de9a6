using System.IO;
using Evralix.Core;

namespace Evralix.Capture.Screen;

/// <summary>
/// Which game ENGINE is running, from the window's class or from the files laid down next to the executable.
/// </summary>
public static class EngineHints
{
    /// <summary>
    /// Maps a well-known window class to an engine label; an unknown class gives an empty string.
    /// </summary>
    public static string FromClass(string windowClass) => windowClass switch
    {
        "UnityWndClass" => "unity",
        "UnrealWindow" => "unreal",
        "SDL_app" => "sdl",
        "GLFW30" or "GLFW" => "glfw-opengl",
        "Valve001" => "source",
        "FNA_WINDOW" => "fna",
        "LWJGL" or "GLFW_WINDOW" => "java-opengl",
        "Qt5QWindowIcon" or "Qt6QWindowIcon" => "qt",
        "Chrome_WidgetWin_1" => "chromium",
        _ => "",
    };

    /// <summary>
    /// Takes the file NAMES (not contents) that sit next to the game's executable and the folder NAMES one level
    /// in. Recursion and locking are the host's problem, not this one's.
    /// </summary>
    public static string FromFiles(IEnumerable<string> fileNamesNextToExe, IEnumerable<string> folderNames)
    {
        // HashSet uses the default ordinal comparer, so names are lower-cased here to match the
        // lower-case literals below.
        var files = new HashSet<string>(fileNamesNextToExe.Select(x => x.ToLowerInvariant()));
        var folders = new HashSet<string>(folderNames.Select(x => x.ToLowerInvariant()));

        // Order sets priority: the first test that matches wins, and vulkan-1.dll only counts when
        // no engine test matched.
        if (files.Contains("unityplayer.dll") || files.Contains("gameassembly.dll")) return "unity";
        // An "engine" folder alone is not enough; it also needs a "binaries" folder or a
        // "*-win64-shipping.exe" file.
        if (folders.Contains("engine") && (folders.Contains("binaries") || files.Any(x => x.EndsWith("-win64-shipping.exe")))) return "unreal";
        // Any file that starts "lwjgl" and ends ".dll", e.g. "lwjgl64.dll".
        if (files.Any(x => x.StartsWith("lwjgl") && x.EndsWith(".dll"))) return "java-opengl";
        if (files.Contains("vulkan-1.dll")) return "vulkan";
        return "";
    }

    /// <summary>
    /// Verdict memoisation key. Process + class + mode, NOT the path: a path carries the user's name and directory.
    /// Long class names are trimmed — the key needs to separate games, not be the class.
    /// </summary>
    public static string Key(string process, string windowClass, PresentationMode mode) =>
        $"{Path.GetFileNameWithoutExtension(process).ToLowerInvariant()}|{(windowClass.Length > 40 ? windowClass[..40] : windowClass)}|{mode}";
}
