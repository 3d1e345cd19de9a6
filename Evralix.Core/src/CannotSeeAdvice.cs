/*
 * Turns a cause of an unreadable screen into text: a lowercase code that Parse can read back, a
 * sentence for the parent, a shorter one for the child and a remedy key. Each method is a separate
 * switch on the same cause. A cause without its own arm falls to the default arm, which gives
 * "none" for the code and an empty string for the wording and the remedy key. IsProblem marks None
 * and MinimizedOrOccluded as no problem, and neither of those gets a remedy key.
 */
namespace Evralix.Core
{
    /// <summary>
    /// Wording for each cause of an unreadable screen.
    /// The parent string speaks of the child; the child string is neutral and names the app.
    /// </summary>
    public static class CannotSeeAdvice
    {
        /// <summary>
        /// None and any other value without its own arm yield "none", and Parse reads that back as
        /// None. For every listed cause, Parse(Code(c)) returns c, for example ExclusiveFullscreen
        /// becomes "exclusive_fullscreen" and then ExclusiveFullscreen again. Keeping that round
        /// trip means changing a string here and in Parse together.
        /// </summary>
        public static string Code(ScreenCause c) => c switch
        {
            ScreenCause.WdaExcluded => "wda_excluded",
            ScreenCause.ExclusiveFullscreen => "exclusive_fullscreen",
            ScreenCause.ProtectedContent => "protected_content",
            ScreenCause.AntiCheatBlock => "anti_cheat_block",
            ScreenCause.AdapterMismatch => "adapter_mismatch",
            ScreenCause.DriverError => "driver_error",
            ScreenCause.MinimizedOrOccluded => "minimized_occluded",
            ScreenCause.Unknown => "unknown",
            _ => "none",
        };

        /// <summary>
        /// Matching is exact and case-sensitive. Null, an empty string, "none" and variants such as
        /// "Unknown" with a capital letter all fall to None. IsProblem then treats the result as no
        /// problem rather than as Unknown.
        /// </summary>
        public static ScreenCause Parse(string? code) => code switch
        {
            "wda_excluded" => ScreenCause.WdaExcluded,
            "exclusive_fullscreen" => ScreenCause.ExclusiveFullscreen,
            "protected_content" => ScreenCause.ProtectedContent,
            "anti_cheat_block" => ScreenCause.AntiCheatBlock,
            "adapter_mismatch" => ScreenCause.AdapterMismatch,
            "driver_error" => ScreenCause.DriverError,
            "minimized_occluded" => ScreenCause.MinimizedOrOccluded,
            "unknown" => ScreenCause.Unknown,
            _ => ScreenCause.None,
        };

        /// <summary>
        /// Returns an empty string for None and any unlisted value. DriverError's text does not use
        /// appName. MinimizedOrOccluded gets a sentence here even though ForChild and RemedyKey
        /// give it nothing.
        /// </summary>
        public static string ForParent(ScreenCause c, string appName) => c switch
        {
            ScreenCause.ExclusiveFullscreen =>
                $"{appName} is running in exclusive fullscreen. Windows does not let any app see that picture. In the game's video settings, change the window mode to \"Borderless\" or \"Windowed fullscreen\"; Evralix then sees the chat again. Until then Evralix still checks what your child types in chats.",
            ScreenCause.WdaExcluded =>
                $"{appName} asked Windows not to let other apps capture its window. Evralix respects that and does not try to get around it. Evralix still checks what your child types in chats.",
            ScreenCause.ProtectedContent =>
                $"{appName} is showing protected (copy-protected) content, which Windows hides from screen capture. This is normal for videos and some launchers and usually passes when the content ends.",
            ScreenCause.AntiCheatBlock =>
                $"{appName}'s anti-cheat blocks screen capture. Evralix does not try to get around anti-cheat. Switching the game to \"Borderless\" or \"Windowed fullscreen\" sometimes helps. Evralix still checks what your child types in chats.",
            ScreenCause.AdapterMismatch =>
                $"This PC has more than one graphics card and {appName} is drawn on a different one than the screen is connected to, so Evralix could not read it. Evralix keeps trying other ways and still checks what your child types in chats. If it persists, set the game to run on the same graphics card as the display or switch it to \"Borderless\" or \"Windowed\".",
            ScreenCause.DriverError =>
                "The graphics driver reported errors while Evralix tried to read the screen. Updating the graphics driver or restarting the PC usually fixes it.",
            ScreenCause.MinimizedOrOccluded =>
                $"{appName} is minimised or covered by another window. Nothing is wrong.",
            ScreenCause.Unknown =>
                $"Evralix could not read the screen of {appName} and does not know why yet. It keeps trying and still checks what your child types in chats.",
            _ => "",
        };

        /// <summary>
        /// None and MinimizedOrOccluded return an empty string. AdapterMismatch, DriverError and
        /// Unknown share one sentence that gives no technical reason. For example,
        /// ForChild(DriverError, "Game") gives "Evralix can't see Game right now. It can still see
        /// what you type."
        /// </summary>
        public static string ForChild(ScreenCause c, string appName) => c switch
        {
            ScreenCause.ExclusiveFullscreen => $"Evralix can't see {appName} right now (it is in exclusive fullscreen). It can still see what you type.",
            ScreenCause.WdaExcluded => $"{appName} does not allow screen capture, so Evralix can't see it. It can still see what you type.",
            ScreenCause.ProtectedContent => $"{appName} is showing protected content, so Evralix can't see it right now. It can still see what you type.",
            ScreenCause.AntiCheatBlock => $"{appName}'s anti-cheat blocks screen capture, so Evralix can't see it. It can still see what you type.",
            ScreenCause.AdapterMismatch or ScreenCause.DriverError or ScreenCause.Unknown => $"Evralix can't see {appName} right now. It can still see what you type.",
            _ => "",
        };

        /// <summary>
        /// The key is empty for None, MinimizedOrOccluded and any unlisted value. So among the
        /// listed causes, a non-empty key occurs exactly where IsProblem returns true.
        /// </summary>
        public static string RemedyKey(ScreenCause c) => c switch
        {
            ScreenCause.ExclusiveFullscreen => "switch_to_borderless",
            ScreenCause.WdaExcluded => "none_respected",
            ScreenCause.ProtectedContent => "wait_for_content_to_end",
            ScreenCause.AntiCheatBlock => "try_borderless_no_bypass",
            ScreenCause.AdapterMismatch => "same_gpu_or_borderless",
            ScreenCause.DriverError => "update_graphics_driver",
            ScreenCause.Unknown => "keep_trying",
            _ => "",
        };

        /// <summary>
        /// `None` and `MinimizedOrOccluded` are not problems; every other cause is, an unknown cause included.
        /// </summary>
        public static bool IsProblem(ScreenCause c) => c is not (ScreenCause.None or ScreenCause.MinimizedOrOccluded);
    }
}
