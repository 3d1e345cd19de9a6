/*
 * Keeps the last ConfirmedRule as JSON in a file under the data directory, written and read
 * through SecretProtector. Load yields null when nothing is read or the JSON does not parse; Save
 * ignores IO, cryptographic and access errors, and Clear ignores any delete error.
 */
using System.Text.Json;
using Evralix.Core;
using Evralix.Storage;

namespace Evralix.CloudClient;

/// <summary>
/// Protected JSON snapshot of the last cloud-confirmed uninstall rule.
/// </summary>
public sealed class UninstallRuleStore
{
    private readonly string _path;

    public UninstallRuleStore(string dataDirectory)
        => _path = Path.Combine(dataDirectory, "uninstall-rule.dat");

    public string FilePath => _path;

    public ConfirmedRule? Load()
    {
        byte[]? raw = SecretProtector.ReadProtected(_path);
        if (raw is null) return null;
        try { return JsonSerializer.Deserialize<ConfirmedRule>(raw, EvralixJson.Options); }
        catch (JsonException) { return null; }
    }

    public void Save(ConfirmedRule r)
    {
        // A failed save is silent, so callers cannot tell whether the rule was stored.
        try { SecretProtector.WriteProtected(_path, JsonSerializer.SerializeToUtf8Bytes(r, EvralixJson.Options)); }
        catch (Exception ex) when (ex is IOException or System.Security.Cryptography.CryptographicException or UnauthorizedAccessException) { }
    }

    public void Clear()
    {
        try { File.Delete(_path); }
        catch (Exception) { }
    }
}
