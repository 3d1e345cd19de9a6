using System.Security.Cryptography;

namespace Evralix.Storage;

/// <summary>State files encrypted for the current Windows user (DPAPI).</summary>
public static class SecretProtector
{
    /// <summary>The decrypted contents, or null when the file is missing or can't be read or decrypted.</summary>
    public static byte[]? ReadProtected(string path)
    {
        try
        {
            return File.Exists(path) ? ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser) : null;
        }
        catch (Exception) { return null; }
    }

    public static void WriteProtected(string path, byte[] data) =>
        File.WriteAllBytes(path, ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser));
}
