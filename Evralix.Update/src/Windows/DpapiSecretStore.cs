using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Evralix.Update.Windows;

/// <summary>The device credential, kept DPAPI-protected in one file.</summary>
public sealed class DpapiSecretStore : ISecretStore
{
    readonly string _path;
    readonly DataProtectionScope _scope;

    public DpapiSecretStore(string path, bool machineScope)
    {
        _path = path;
        _scope = machineScope ? DataProtectionScope.LocalMachine : DataProtectionScope.CurrentUser;
    }

    public DeviceCredential? Load()
    {
        try
        {
            if (!File.Exists(_path)) return null;
            var json = Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(File.ReadAllText(_path)), null, _scope));
            using var doc = JsonDocument.Parse(json);
            var r = doc.RootElement;
            return new DeviceCredential(r.GetProperty("deviceId").GetString()!, r.GetProperty("token").GetString()!);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or CryptographicException or FormatException
            or JsonException or KeyNotFoundException or InvalidOperationException) { return null; }
    }

    public void Save(DeviceCredential credential)
    {
        var plain = Encoding.UTF8.GetBytes(J.O(("deviceId", credential.DeviceId), ("token", credential.Token)));
        AtomicFile.Write(_path, Convert.ToBase64String(ProtectedData.Protect(plain, null, _scope)));
    }
}
