namespace Evralix.Core;

/// <summary>
/// The mode's two effects on the agent's behavior (spec §10). Every
/// enforcement, upload and UI visibility decision asks one of these.
/// A not-yet-updated agent has no protection field: "" normalizes to
/// guardian, which changes nothing (spec §10.3).
/// </summary>
public static class ProtectionPolicy
{
    /// The EFFECTIVE mode — equals the configured one except under the shared
    /// PC carve-out (spec §17.7): a shared PC with a minor has no single
    /// self-protecting subject, so self stands down. Every enforcement and UI
    /// decision asks effective mode, never Protection.Mode directly.
    public static string Mode(AgentConfig c)
    {
        // Normalizing first means legacy or blank values from older agents are compared in their
        // normalized form, not as stored.
        var m = ProtectionModes.Normalize(c.Protection.Mode);
        // Only a normalized "self" can be rewritten; every other mode passes through unchanged.
        // Example: self with two profiles, one of them a minor, gives "device_only", while self
        // with a single profile stays "self" even if that profile is a minor. AnyMinor is never
        // called for a single profile.
        return m == "self" && c.Profiles.Length > 1 && SharedPc.AnyMinor(c) ? "device_only" : m;
    }

    /// Guardian keeps alert truth with the adult; the other modes own the
    /// local UI (spec §10.5, §15.3). The union guarantee is upstream: the
    /// service records a standing alert EVERY mode can acknowledge.
    public static bool AlertsAreLocal(AgentConfig c) => Mode(c) != "guardian";

    /// alert_visibility (spec §15.6): view/toast only in guardian, when the
    /// policy allows. Graduation turns the feed off (spec §10.7 step 3).
    public static bool ChildAlertsView(AgentConfig c) =>
        Mode(c) == "guardian" && c.Policy.ChildAlerts.View && !IsGraduated(c);

    /// <summary>
    /// A toast requires the view, so any non-guardian mode, a disabled view or graduation
    /// suppresses toasts even when Toast is true.
    /// </summary>
    public static bool ChildAlertsToast(AgentConfig c) =>
        ChildAlertsView(c) && c.Policy.ChildAlerts.Toast;

    /// The feed carries THIS device's stream items: local-truth modes
    /// (spec §15.3) in full — this adult set the terms — and guardian
    /// joins in read-only child view when the child's policy asks
    /// (spec §10.6). Active alerts stay in every mode either way.
    public static bool AlertsVisible(AgentConfig c) =>
        AlertsAreLocal(c) || ChildAlertsView(c);

    /// The guardian child view never lets the minor change alert state
    /// (spec §10.6); dismiss also reaches the session mirror.
    public static bool AlertsReadOnly(AgentConfig c) => Mode(c) == "guardian";

    /// Guardian-mode only (spec §10.4): the policy has its own opt-in
    /// (off by default) and the device has no local real-time owner — a
    /// self/device_only device keeps its captures private regardless.
    public static bool EvidenceUploadAllowed(AgentConfig c) =>
        Mode(c) == "guardian" && c.Policy.EvidenceUpload &&
        !c.Profiles.Any(p => ProtectionModes.Normalize(p.Mode) != "guardian"
                             && p.Mode.Length > 0);

    /// Graduation is an honest on-record state, not a claim to have raised
    /// the child (spec §10.7). Open protection: no date, mechanical
    /// standing (the summary updates weekly) and low-friction opt-out.
    public static bool IsGraduated(AgentConfig c) =>
        string.Equals(c.Protection.Graduation?.State, "graduated",
            StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Upcoming and graduated are separate states, and a null Graduation makes both false. Matching
    /// ignores case, so "Upcoming" and "UPCOMING" also count.
    /// </summary>
    public static bool IsGraduationUpcoming(AgentConfig c) =>
        string.Equals(c.Protection.Graduation?.State, "upcoming",
            StringComparison.OrdinalIgnoreCase);
}

/// One line of the lifecycle-only device feed, the ONLY thing this device
/// shows itself (spec §15.1): alerts the adult set terms about, in a
/// guardian home with the policy on. Text is a fixed label from the
/// closed gesture vocabulary (LifeCoach.LitLabel) — never raw content —
/// and Who is the device's OWN display name ("this device") so the mirror
/// needs no per-device configuration. WhoOriginal/ChildOriginal map a
/// switched-away line back to ITS original assignee while the device is
/// in shared_pc mode (spec §17.7): the surface unstamps OUR writes, and
/// applies the channel-override rule itself — no second switch read to
/// race, and third-party messages never touch the mirror at all.
public sealed record DeviceAlertLine
{
    public string Id { get; init; } = "";
    /// Epoch ms, dismissal or confirmation — the mirror's cleanup key.
    public long T { get; init; }
    public string Who { get; init; } = "";
    /// Capture surface; "" = trigger-driven (sudden exit) or link health.
    public string Src { get; init; } = "";
    /// True while the instance still needs the responsible adult.
    public bool Child { get; init; }
    public string Text { get; init; } = "";
    /// AddressedChild at record time (spec §15.12). Null = public (lines
    /// from a pre-flag service stay visible exactly as before).
    public bool? Ctx { get; init; }
    /// <summary>
    /// Both original fields stay null on lines that were never switched away; each line carries its
    /// own pair.
    /// </summary>
    public string? WhoOriginal { get; init; }
    public bool? ChildOriginal { get; init; }
}
