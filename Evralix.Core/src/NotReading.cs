/*
 * Turns a capture pipeline's skip reason into one of eight display codes, then renders a code as a
 * sentence or short label. FromCaptureReason produces the code, Text and Short consume it, and
 * IsKnown tells whether a stored code is one of the eight. Null or unknown codes render as "no
 * reason recorded".
 */
namespace Evralix.Core;

/// <summary>
/// Why nothing is being read from the current window, as a stable code with
/// a full sentence and a short label for display.
/// </summary>
public static class NotReading
{
    /// <summary>
    /// These strings are the stable codes that Text, Short and IsKnown match on, so changing one
    /// changes every lookup.
    /// </summary>
    public const string Paused = "paused";
    public const string CaptureOff = "capture_off";
    public const string Waiting = "waiting";
    public const string TypingNotChat = "typing_not_chat";
    public const string NotChat = "not_chat";
    public const string Excluded = "excluded";
    public const string Hidden = "hidden";
    public const string CannotSee = "cannot_see";

    public static bool IsKnown(string? code) => code switch
    {
        Paused or Hidden or CaptureOff or Waiting or TypingNotChat or NotChat or Excluded or CannotSee => true,
        _ => false,
    };

    /// <summary>
    /// For Paused, the sentence is the code string itself.
    /// </summary>
    public static string Text(string? code) => code switch
    {
        Paused => Paused,
        CaptureOff => "screen reading is switched off",
        Waiting => "no chat typing seen in it yet",
        TypingNotChat => "typing here does not look like chat messages",
        NotChat => "this window does not look like a chat",
        Excluded => "this app is not read by the settings",
        Hidden => "its window is not visible",
        CannotSee => "its screen cannot be read",
        _ => "no reason recorded",
    };

    public static string Short(string? code) => code switch
    {
        Paused => Paused,
        CaptureOff => "screen reading is off",
        Waiting => "no chat typing seen yet",
        TypingNotChat => "typing did not look like chat",
        NotChat => "not a chat window",
        Excluded => "left out by the settings",
        Hidden => "window not visible",
        CannotSee => "screen cannot be read",
        _ => "no reason recorded",
    };

    /// <summary>Maps a capture pipeline's skip reason onto one of the codes
    /// above; null when the reason is not worth showing.</summary>
    public static string? FromCaptureReason(string? reason)
    {
        // Null or empty gives no code to show, and so do "no-foreground" and "own-process".
        if (string.IsNullOrEmpty(reason)) return null;
        if (reason == "no-foreground") return null;
        if (reason == Paused) return Paused;
        if (reason == "capture-disabled") return CaptureOff;
        if (reason is "not-engaged" or "not-the-typing-window") return Waiting;
        if (reason == "known-non-chat") return NotChat;
        if (reason == "window-not-visible") return Hidden;
        if (reason == "own-process") return null;
        // These substring tests run only after every exact match. So a reason such as
        // "never-read", or one containing "excluded", maps to Excluded.
        if (reason.Contains(Excluded) || reason.Contains("never") || reason.Contains("credential") || reason == "unknown-process")
            return Excluded;
        // Any other unrecognised reason is treated as still waiting for chat typing.
        return Waiting;
    }
}
