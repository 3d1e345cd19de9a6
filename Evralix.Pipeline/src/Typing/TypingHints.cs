/*
 * Builds the set of Windows virtual-key codes that count as chat-opening presses, either a fixed
 * default set or one parsed from key names. Each name is trimmed and lowercased, named control and
 * punctuation keys map through a switch, and a single letter or digit maps to its uppercase
 * character code. Empty or unrecognized names are skipped, so the result can be an empty set.
 */
namespace Evralix.Pipeline.Typing;

/// <summary>The classifier’s notion of “chat is open” keystroke presses, as
/// Windows virtual keys.</summary>
public sealed record TypingHints(ISet<uint> OpenVks)
{
    public const uint VkEnter = 0x0D;
    public const uint VkEscape = 0x1B;
    public const uint VkSlash = 0xBF;
    public const uint VkT = 0x54;
    public const uint VkY = 0x59;
    public const uint VkSpace = 0x20;
    public const uint VkBack = 0x08;

    /// <summary>The convention defaults: the <c>Enter</c>/<c>slash</c> forms plus the
    /// default chat keys <c>t</c> and <c>y</c>.</summary>
    public static readonly TypingHints Default = new(new HashSet<uint> { VkEnter, VkSlash, VkT, VkY });

    /// <summary>Maps names to virtual keys; an unrecognized name is skipped.</summary>
    public static TypingHints From(IEnumerable<string>? names)
    {
        // A null list returns the shared Default instance, while an empty list returns an empty
        // set.
        if (names is null)
        {
            return Default;
        }

        var openVks = new HashSet<uint>();
        foreach (var raw in names)
        {
            // A null entry becomes empty and is skipped by the length check below.
            var name = (raw ?? "").Trim();
            if (name.Length is 0)
            {
                continue;
            }

            // Each matched case continues to the next name, so it never reaches the
            // single-character fallback.
            switch (name.ToLowerInvariant())
            {
                case "enter" or "return":
                    openVks.Add(VkEnter);
                    continue;
                case "tab":
                    openVks.Add(0x09);
                    continue;
                case "space":
                    openVks.Add(VkSpace);
                    continue;
                case "escape" or "esc":
                    openVks.Add(VkEscape);
                    continue;
                case "slash" or "/":
                    openVks.Add(VkSlash);
                    continue;
                case "backslash" or "\\":
                    openVks.Add(0xDC);
                    continue;
                case ".":
                    openVks.Add(0xBE);
                    continue;
                case ",":
                    openVks.Add(0xBC);
                    continue;
                case "`" or "~":
                    openVks.Add(0xC0);
                    continue;
                case "\"" or "'":
                    openVks.Add(0xDE);
                    continue;
            }

            // For example, "t" becomes 'T', which is 0x54, the same as VkT, because letter and
            // digit virtual keys equal their uppercase ASCII codes; a longer unknown name such as
            // "f1" is dropped.
            if (name.Length is 1 && char.IsLetterOrDigit(name[0]))
            {
                openVks.Add(char.ToUpperInvariant(name[0]));
            }
        }

        return new TypingHints(openVks);
    }
}
