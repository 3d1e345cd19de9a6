using System.Security.Cryptography;

namespace Evralix.Update;

/// <summary>Key ids derived from a key's SPKI: <c>upd-</c> + hex of the first 8 bytes of its SHA-256.</summary>
public static class KeyIds
{
    /// <summary>
    /// Eight hash bytes give 16 lowercase hex digits, so ids are 20 characters long.
    /// </summary>
    public static string Derive(byte[] spki) =>
        "upd-" + Convert.ToHexString(SHA256.HashData(spki), 0, 8).ToLowerInvariant();

    public static bool IsDerived(string keyId, byte[] spki) =>
        string.Equals(keyId, Derive(spki), StringComparison.Ordinal);
}
