namespace Evralix.CloudClient;

/// <summary>
/// Reads the Zone.Identifier stream of a downloaded file as plain text, or null when the
/// stream does not exist.
/// </summary>
public interface IZoneIdentifierReader
{
    string? Read(string installerPath);
}

/// <summary>
/// Result of checking an entered PIN; Locked and Unavailable are reported apart from Wrong.
/// </summary>
public enum PinCheckOutcome
{
    /// <summary>The PIN matches.</summary>
    Ok,

    /// <summary>The PIN is wrong.</summary>
    Wrong,

    /// <summary>Too many attempts.</summary>
    Locked,

    /// <summary>No PIN to verify against.</summary>
    Unavailable
}
