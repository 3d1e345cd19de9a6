using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using Evralix.CloudClient;
using Evralix.Core;

namespace Evralix.App.UI;

/// <summary>
/// Putting Evralix away: pausing it, quitting, or removing it.
///
/// These all go through here, so they can't be asked in different words or look one way on one screen and a different way
/// on another.
/// </summary>
public static class ExitPrompt
{
    /// <summary>What the child is told, in words that say what will actually happen.</summary>
    public static string ConfirmText(ExitKind kind, string? pauseLength, bool graduated) => kind switch
    {
        ExitKind.Pause => Strings.ConfirmPauseSelf(pauseLength ?? "a while"),
        ExitKind.Uninstall => graduated
            ? "Remove Evralix from this computer?\n\nYour parent's control has ended, so you can decide. The alerts and screenshots kept here will be deleted."
            : "Remove Evralix from this computer?\n\nEvralix will stop checking your chats, and the alerts and screenshots kept here will be deleted. You do not need anyone else's approval to do this.",
        _ => "Quit Evralix?\n\nWhile it is closed, Evralix is not checking your chats and it does not send anything.",
    };

    /// <summary>
    /// Asks what is required for this exit, waiting up to four seconds for a live answer, and then asks here accordingly.
    /// </summary>
    public static async Task<bool> AuthorizeAsync(
        AgentController c, ExitKind kind, string action, bool tryLive, string? pauseLength = null,
        IWin32Window? owner = null)
    {
        var d = await c.Exit.DecideAsync(tryLive, TimeSpan.FromSeconds(4), default);
        return Present(d, c.Gate, kind, action, ProtectionPolicy.IsGraduated(c.Config.Raw), pauseLength, owner);
    }

    /// <summary>What the child is shown for the requirement that was decided.</summary>
    public static bool Present(
        ExitDecision d, ParentPinGate gate, ExitKind kind, string action, bool graduated,
        string? pauseLength = null, IWin32Window? owner = null) => d.Requirement switch
    {
        ExitRequirement.Self => MessageBox.Show(
            owner, ConfirmText(kind, pauseLength, graduated), "Evralix",
            MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes,

        ExitRequirement.Parent when !gate.IsPinSet => Hold(owner),
        ExitRequirement.Parent => ConfirmWithParentPin(owner, gate, kind, action),

        ExitRequirement.Pin => PinPrompt.Authorize(gate, action, owner),

        // Nobody can be reached, and this kind of thing can't be done by the child on their own either.
        _ => Hold(owner),
    };

    /// <summary>
    /// The person at the keyboard confirms with the PIN they set for themselves.
    /// </summary>
    private static bool ConfirmWithParentPin(IWin32Window? owner, ParentPinGate gate, ExitKind kind, string action)
    {
        using var pin = new PinDialog(gate, action, true);
        return pin.ShowDialog(owner) == DialogResult.OK;
    }

    private static bool Hold(IWin32Window? owner)
    {
        MessageBox.Show(
            owner,
            "Evralix can't check its settings right now, so it can't be closed or removed from here.\n\nConnect to the internet and try again.",
            "Evralix", MessageBoxButtons.OK, MessageBoxIcon.Information);
        return false;
    }
}
