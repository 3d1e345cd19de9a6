using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using Evralix.CloudClient;
using Evralix.Core;
using Evralix.Storage;

namespace Evralix.App;

/// <summary>
/// The pending device-pair grant, persisted DPAPI-protected, so restarting the agent mid-flow
/// resumes polling instead of opening a second browser challenge.
/// </summary>
public sealed class PendingPair
{
    public string DeviceCode { get; set; } = "";
    public string UserCode { get; set; } = "";
    public string VerificationUrl { get; set; } = "";
    public string VerificationUrlComplete { get; set; } = "";
    /// <summary>
    /// This stays 5 when the stored JSON has no interval.
    /// </summary>
    public int IntervalSec { get; set; } = 5;
    /// <summary>unix ms after which the grant is expired (expires_in relative to the mint time)</summary>
    public long ExpiresAtMs { get; set; }
}

public sealed class PendingPairStore
{
    private readonly string _path;
    /// <summary>
    /// There is one fixed file per data directory, so only one pending pair is kept at a time.
    /// </summary>
    public PendingPairStore(string dataDirectory) => _path = Path.Combine(dataDirectory, "pending-pair.dat");
    public string FilePath => _path;

    /// <summary>null when no pending pair, or the record is unreadable (fail-safe: start a fresh pair).</summary>
    public PendingPair? Load()
    {
        var raw = SecretProtector.ReadProtected(_path);
        if (raw == null) return null;
        try
        {
            var pair = JsonSerializer.Deserialize<PendingPair>(raw);
            // A null record or one with an empty device code counts as no pending pair, so the
            // caller starts a fresh pair.
            return pair is { DeviceCode.Length: > 0 } ? pair : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>Best-effort: losing a pending pair only costs one fresh challenge.</summary>
    public void Save(PendingPair p)
    {
        // Only IO, crypto and access failures are swallowed; any other exception still reaches the
        // caller.
        try { SecretProtector.WriteProtected(_path, JsonSerializer.SerializeToUtf8Bytes(p)); }
        catch (Exception diagnosticEx) when (diagnosticEx is IOException or CryptographicException or UnauthorizedAccessException) { }
    }

    /// <summary>Removes the pending grant (device token won, or the site told us to stop).</summary>
    public void Clear()
    {
        try { File.Delete(_path); } catch (Exception) { /* best-effort cleanup */ }
    }
}
