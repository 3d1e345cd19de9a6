using System.Security.Cryptography;
using System.Text.Json;
using Evralix.Core;
using Evralix.Storage;

namespace Evralix.CloudClient;

/// <summary>
/// This PC's identity toward the cloud, kept DPAPI-protected in <c>identity.dat</c>: the device id and token
/// given at pairing, and a local device secret that exists from the first start, paired or not.
/// </summary>
public sealed class DeviceIdentity
{
    private sealed record Stored(string DeviceId, string? Token, byte[] Secret);

    private readonly string _path;
    private readonly object _gate = new();
    private Stored _s;

    public DeviceIdentity(CloudOptions o)
    {
        _path = Path.Combine(o.DataDirectory, "identity.dat");
        var raw = SecretProtector.ReadProtected(_path);
        try { _s = raw is null ? null! : JsonSerializer.Deserialize<Stored>(raw, EvralixJson.Options)!; } catch (JsonException) { }
        if (_s is not { Secret.Length: 32 })
        {
            var secret = new byte[32];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(secret);
            _s = new Stored("", null, secret);
            Save();
        }
    }

    public event Action? Changed;
    public bool IsPaired { get { lock (_gate) return _s.DeviceId.Length > 0 && !string.IsNullOrEmpty(_s.Token); } }
    public string DeviceId { get { lock (_gate) return _s.DeviceId; } }
    public string? Token { get { lock (_gate) return _s.Token; } }
    public byte[] DeviceSecret { get { lock (_gate) return _s.Secret; } }

    public void SetPairing(string deviceId, string token) => Update(_s with { DeviceId = deviceId, Token = token });

    public void ClearPairing() { if (IsPaired) Update(_s with { DeviceId = "", Token = null }); }

    private void Update(Stored s)
    {
        lock (_gate) { _s = s; Save(); }
        Changed?.Invoke();
    }

    private void Save()
    {
        try { SecretProtector.WriteProtected(_path, JsonSerializer.SerializeToUtf8Bytes(_s, EvralixJson.Options)); }
        catch (Exception ex) when (ex is IOException or CryptographicException or UnauthorizedAccessException) { }
    }
}
