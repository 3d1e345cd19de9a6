namespace Evralix.Core;

/// <summary>The protection modes; anything unknown falls back to guardian.</summary>
public static class ProtectionModes
{
    public const string Guardian = "guardian";
    public const string DeviceOnly = "device_only";
    public const string Self = "self";

    /// <summary>
    /// Case-sensitive match, so null or differently cased names become guardian.
    /// </summary>
    public static string Normalize(string? mode) => mode switch
    {
        DeviceOnly => DeviceOnly,
        Self => Self,
        _ => Guardian,
    };
}
