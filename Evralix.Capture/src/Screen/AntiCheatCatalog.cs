using System.IO;

namespace Evralix.Capture.Screen;

/// <summary>
/// Recognises running anti-cheat by process name — the ANTI-CHEAT analogue of <see cref="EngineHints"/>.
/// </summary>
public static class AntiCheatCatalog
{
    /// <summary>
    /// Returns the label of the first running process that is a known anti-cheat, or null when none is.
    /// Process names are compared lower-case and without extension.
    /// </summary>
    public static string? Find(IEnumerable<string> runningProcesses)
    {
        // The outer loop is over processes, so the label comes from the first matching process in
        // the caller's order, not from catalogue order.
        foreach (var p in runningProcesses)
        {
            // This strips folder and extension, so "C:\x\BEService.exe" gives "beservice"; a null
            // entry is treated as empty.
            var name = Path.GetFileNameWithoutExtension(p ?? "").ToLowerInvariant();
            foreach (var (proc, label) in Known)
                if (name == proc) return label;
        }
        return null;
    }

    /// <summary>Process name (lower-case, without ".exe") → anti-cheat label.</summary>
    public static readonly (string proc, string label)[] Known =
    [
        ("easyanticheat", "Easy Anti-Cheat"),
        ("easyanticheat_eos", "Easy Anti-Cheat"),
        ("beservice", "BattlEye"),
        ("beclient", "BattlEye"),
        ("vgc", "Riot Vanguard"),
        ("vgtray", "Riot Vanguard"),
        ("faceitclient", "FACEIT"),
        ("faceit", "FACEIT"),
        ("esea", "ESEA"),
        ("xigncode3", "XIGNCODE3"),
        ("nprotect", "nProtect GameGuard"),
        ("gameguard", "nProtect GameGuard"),
        ("equ8", "EQU8"),
        ("punkbuster", "PunkBuster"),
        ("pnkbstra", "PunkBuster"),
        ("denuvo", "Denuvo Anti-Cheat"),
        ("atlas", "Ricochet / Atlas"),
    ];
}
