using System.Text;
using System.Text.Json;
using Evralix.Core;
using Evralix.Storage;

namespace Evralix.CloudClient;

/// <summary>
/// What removing the agent requires, and why.
/// </summary>
public sealed record ExitDecision(ExitRequirement Requirement, string Reason)
{
    /// <summary>Whether a guardian PIN or the person's own PIN must be entered.</summary>
    public bool NeedsPin => Requirement is ExitRequirement.GuardianPin or ExitRequirement.SelfPin;

    /// <summary>Whether a plain confirmation is enough.</summary>
    public bool Free => Requirement == ExitRequirement.Confirm;
}

/// <summary>
/// Snapshot of the protection-relevant settings the cloud last confirmed for this device.
/// </summary>
public sealed record ConfirmedRule
{
    public string DeviceId { get; init; } = "";
    /// <summary>
    /// Missing fields deserialize to guardian mode with a PIN required.
    /// </summary>
    public string Mode { get; init; } = "guardian";
    public bool PinRequired { get; init; } = true;
    public bool PinSet { get; init; }
    public string PinFp { get; init; } = "";
    public bool Graduated { get; init; }
    public bool AnyMinor { get; init; }
    public long At { get; init; }
}

/// <summary>
/// Decides what removing the agent requires. Unless the cloud confirmed the current settings
/// just now, the local settings must equal the last confirmed rule; a missing rule or one
/// that differs blocks removal, except that a guardian PIN already set still allows removal
/// with that PIN.
/// </summary>
public static class UninstallPolicy
{
    /// <summary>
    /// First 16 hex characters, lowercased, of SHA-256 over salt, "|" and hash. A new salt or hash
    /// changes it, so Matches notices a replaced PIN without the rule holding the hash.
    /// </summary>
    public static string PinFingerprint(AgentConfig c) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                Encoding.UTF8.GetBytes(c.ParentPinSalt + "|" + c.ParentPinHash)))[..16].ToLowerInvariant();

    /// <summary>
    /// At is the confirmation time in Unix milliseconds; Decide does not read it.
    /// </summary>
    public static ConfirmedRule RuleOf(AgentConfig raw, string deviceId, long nowMs) => new()
    {
        DeviceId = deviceId,
        Mode = ProtectionPolicy.Mode(raw),
        PinRequired = raw.Uninstall.PinRequired,
        PinSet = ParentPin.IsSet(raw),
        PinFp = PinFingerprint(raw),
        Graduated = ProtectionPolicy.IsGraduated(raw),
        AnyMinor = SharedPc.IsShared(raw) && SharedPc.AnyMinor(raw),
        At = nowMs,
    };

    /// <summary>True when every protection-relevant field still equals the confirmed rule.</summary>
    private static bool Matches(AgentConfig raw, ConfirmedRule c) =>
        c.Mode == ProtectionPolicy.Mode(raw) &&
        c.PinRequired == raw.Uninstall.PinRequired &&
        c.PinSet == ParentPin.IsSet(raw) &&
        c.PinFp == PinFingerprint(raw) &&
        c.Graduated == ProtectionPolicy.IsGraduated(raw) &&
        c.AnyMinor == (SharedPc.IsShared(raw) && SharedPc.AnyMinor(raw));

    public static ExitDecision Decide(AgentConfig raw, ConfirmedRule? confirmed, string deviceId, bool paired, bool liveConfirmed)
    {
        // An unpaired PC has no cloud rule to enforce, so a plain confirmation is enough.
        if (!paired)
            return new ExitDecision(ExitRequirement.Confirm, "this PC is not connected");

        string mode = ProtectionPolicy.Mode(raw);
        bool setPin = ParentPin.IsSet(raw);

        if (!liveConfirmed)
        {
            // A rule saved for another device id counts as no rule.
            if (confirmed is null || confirmed.DeviceId != deviceId)
            {
                // No rule confirmed yet. A guardian PIN that is already set still gates
                // removal; anything else waits until the cloud has confirmed the settings.
                if (mode != "self" && setPin && !ProtectionPolicy.IsGraduated(raw))
                    return new ExitDecision(ExitRequirement.GuardianPin, "no server confirmation yet; guardian PIN");
                return new ExitDecision(ExitRequirement.Blocked, "settings not confirmed by the cloud yet");
            }
            // Any local change to a protection field since the last confirmation blocks removal
            // until the cloud confirms again.
            if (!Matches(raw, confirmed))
                return new ExitDecision(ExitRequirement.Blocked, "local settings differ from the last cloud confirmation");
        }

        // Graduation is checked before mode, so a graduated device needs only confirmation even in
        // guardian mode.
        if (ProtectionPolicy.IsGraduated(raw))
            return new ExitDecision(ExitRequirement.Confirm, "graduated: the guardian's authority ended");

        // Every mode other than self, including device_only, needs the guardian PIN.
        if (mode != "self")
        {
            string why = mode == "device_only" ? "private mode of a teen: guardian PIN" : "guardian PIN";
            return new ExitDecision(ExitRequirement.GuardianPin, why);
        }
        if (setPin)
            return new ExitDecision(ExitRequirement.SelfPin, "self mode with a PIN the person set");
        // The cloud demands a PIN but no hash is stored: never confirmed without it.
        if (raw.Uninstall.PinRequired)
            return new ExitDecision(ExitRequirement.SelfPin, "the cloud requires a PIN but none is stored");
        return new ExitDecision(ExitRequirement.Confirm, "self mode, no PIN");
    }
}
