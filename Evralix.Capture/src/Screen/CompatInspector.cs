using System.Text.RegularExpressions;

namespace Evralix.Capture.Screen;

/// Known, honestly-reported window-mode conflicts. Every finding here is READ from a
/// setting that already exists on the device (a user-settings file or a registry value);
/// nothing is ever written.
public sealed record CompatFinding(
    string Id, string Title, string Window,
    string Detail, string Remedy, string Source);

/// Seam surface — file/registry reads, isolated from the probes that interpret them.
/// Engine code never sees a concrete path; tests fake the whole environment.
public interface ICompatEnvironment
{
    /// File contents if the file exists, else null. Never throws on a missing file.
    string? ReadFile(string path);

    /// A registry VALUE as a string. Never creates keys.
    string? RegistryValue(string key, string name);

    string ExpandedPath(string template);
}

/// The existing Windows settings the game itself honours — and where each one lives.
/// Evralix READS them to explain a conflict; it never writes a byte.
public sealed class WindowsCompatEnvironment : ICompatEnvironment
{
    public string? ReadFile(string path)
    {
        try { return File.Exists(path) ? File.ReadAllText(path) : null; }
        catch { return null; }
    }

    public string? RegistryValue(string key, string name)
    {
        try
        {
            using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(key);
            // Non-string registry values such as DWORDs come back as their ToString text.
            return k?.GetValue(name)?.ToString();
        }
        catch { return null; }
    }

    public string ExpandedPath(string template) => Environment.ExpandEnvironmentVariables(template);
}

/// Reads known safe settings:
///   • Fortnite   GameUserSettings.ini   FullscreenMode=0 (exclusive) / 1 (borderless) / 2 (windowed)
///   • Minecraft  options.txt            fullscreen=true|false
///   • Roblox     GlobalBasicSettings    FullscreenPreference / Fullscreen
///   • Windows    HKCU\Software\Microsoft\DirectX\UserGpuPreferences
///                (SwapEffectUpgradeEnable=1 ⇒ Windows 11 borderless optimisation ON)
///   • any exe    Layers\DISABLEDXMAXIMIZEDWINDOWEDMODE — per-exe fullscreen-optimisations flag
///
/// What these mean:
///   - Optimizations for windowed games ON ⇒ borderless.
///   - Disable fullscreen optimizations ON ⇒ true exclusive fullscreen.
///   - Game's own "exclusive fullscreen" / FullscreenMode=0 ⇒ exclusive fullscreen.
public sealed class CompatProbe
{
    private readonly ICompatEnvironment _env;
    public CompatProbe(ICompatEnvironment? env = null) => _env = env ?? new WindowsCompatEnvironment();

    public IReadOnlyList<CompatFinding> Probe(string process, string? exePath = null)
    {
        var found = new List<CompatFinding>();
        // Strips directory and extension and lowercases, so
        // "C:\Games\FortniteClient-Win64-Shipping.exe" becomes "fortniteclient-win64-shipping". A
        // null process becomes "", which matches no game, but the Windows-wide probe below still
        // runs.
        var proc = Path.GetFileNameWithoutExtension(process ?? "").ToLowerInvariant();

        if (proc.StartsWith("fortniteclient"))        AddNotNull(found, Fortnite());
        if (proc is "javaw" or "java" or "minecraft" or "minecraft.windows") AddNotNull(found, MinecraftJava());
        if (proc.StartsWith("robloxplayer"))          AddNotNull(found, Roblox());

        // Never returns null, so Probe always yields at least this one finding.
        AddNotNull(found, WindowedOptimizations());
        if (!string.IsNullOrEmpty(exePath)) AddNotNull(found, FullscreenOptimizationsDisabled(exePath));
        return found;
    }

    private static void AddNotNull(List<CompatFinding> l, CompatFinding? f) { if (f != null) l.Add(f); }

    public CompatFinding? Fortnite()
    {
        var path = _env.ExpandedPath(@"%LOCALAPPDATA%\FortniteGame\Saved\Config\WindowsClient\GameUserSettings.ini");
        var text = _env.ReadFile(path);
        if (text == null) return null;
        // Multiline makes ^ and $ match per line, and the trailing \s* absorbs the \r of CRLF
        // files. Only a single digit is captured, so multi-digit values fail to match and yield
        // null. The first matching line wins.
        var m = Regex.Match(text, @"^\s*FullscreenMode\s*=\s*(\d)\s*$", RegexOptions.Multiline);
        if (!m.Success) return null;
        // Digits 3–9 match the pattern but map to "unknown".
        var mode = m.Groups[1].Value switch { "0" => "exclusive", "1" => "borderless", "2" => "windowed", _ => "unknown" };
        return new CompatFinding(
            "fortnite_fullscreen_mode", "Fortnite window mode", mode,
            $"FullscreenMode={m.Groups[1].Value}",
            mode == "exclusive"
                ? "In Fortnite: Settings > Video > Window Mode: choose \"Windowed Fullscreen\"."
                : "",
            "GameUserSettings.ini (read only)");
    }

    public CompatFinding? MinecraftJava()
    {
        var text = _env.ReadFile(_env.ExpandedPath(@"%APPDATA%\.minecraft\options.txt"));
        if (text == null) return null;
        // IgnoreCase lets "TRUE" match, which is why the comparison below is also
        // case-insensitive. No spaces are allowed around the colon.
        var m = Regex.Match(text, @"^fullscreen:(true|false)\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase);
        if (!m.Success) return null;
        var full = m.Groups[1].Value.Equals("true", StringComparison.OrdinalIgnoreCase);
        return new CompatFinding(
            "minecraft_fullscreen", "Minecraft (Java) fullscreen",
            full ? "exclusive" : "windowed", $"fullscreen:{m.Groups[1].Value}",
            full ? "In Minecraft: Options > Video Settings > Fullscreen: Off (or press F11), then use a maximised window." : "",
            "options.txt (read only)");
    }

    public CompatFinding? Roblox()
    {
        var path = _env.ExpandedPath(@"%LOCALAPPDATA%\Roblox");
        string? text = null;
        // Tried in this order and the first file that exists wins, so an older-numbered file is
        // read only when every newer one is missing.
        foreach (var f in new[] { "GlobalBasicSettings_13.xml", "GlobalBasicSettings_12.xml", "GlobalBasicSettings_11.xml" })
        {
            text = _env.ReadFile(Path.Combine(path, f));
            if (text != null) break;
        }
        if (text == null) return null;
        // Accepts both the "Fullscreen" and "FullscreenPreference" entry names; only the first
        // occurrence in the file is used.
        var m = Regex.Match(text, "name=\"Fullscreen(?:Preference)?\"[^>]*>\\s*(true|false|0|1)\\s*<", RegexOptions.IgnoreCase);
        if (!m.Success) return null;
        var full = m.Groups[1].Value is "true" or "1" or "True";
        return new CompatFinding(
            "roblox_fullscreen", "Roblox fullscreen", full ? "borderless" : "windowed",
            $"fullscreen={full}", "",
            "GlobalBasicSettings (read only)");
    }

    public CompatFinding? WindowedOptimizations()
    {
        var v = _env.RegistryValue(@"Software\Microsoft\DirectX\UserGpuPreferences", "DirectXUserGlobalSettings");
        // Both flags can appear in one value. "on" decides the window label first, while "off"
        // alone decides whether a remedy is shown. A value containing neither flag reports
        // "unknown".
        bool on  = v?.Contains("SwapEffectUpgradeEnable=1", StringComparison.OrdinalIgnoreCase) == true;
        bool off = v?.Contains("SwapEffectUpgradeEnable=0", StringComparison.OrdinalIgnoreCase) == true;
        // An absent value is still reported rather than skipped, so the caller can show that the
        // Windows default applies.
        if (v == null)
            return new CompatFinding("windowed_optimizations", "Optimizations for windowed games",
                "unknown", "not set (Windows default)", "",
                @"HKCU DirectX UserGpuPreferences (read only)");
        return new CompatFinding("windowed_optimizations", "Optimizations for windowed games",
            on ? "borderless" : off ? "windowed" : "unknown", v,
            off ? "Settings > System > Display > Graphics > Default graphics settings: turn on \"Optimizations for windowed games\"."
                : "",
            @"HKCU DirectX UserGpuPreferences (read only)");
    }

    /// Per-exe compatibility flag that disables fullscreen optimizations.
    public CompatFinding? FullscreenOptimizationsDisabled(string exePath)
    {
        // Layers stores one value per program, named by its full exe path, so exePath must be that
        // same path to be found.
        var v = _env.RegistryValue(@"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers", exePath);
        if (v == null || !v.Contains("DISABLEDXMAXIMIZEDWINDOWEDMODE", StringComparison.OrdinalIgnoreCase))
            return null;
        return new CompatFinding(
            "fullscreen_optimizations_disabled", "Fullscreen optimizations disabled for this game",
            "exclusive", v,
            "Right-click the game's .exe > Properties > Compatibility: untick \"Disable fullscreen optimizations\".",
            @"HKCU AppCompatFlags Layers (read only)");
    }
}
