using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Evralix.Update;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace Evralix.Tests.Update;

/// <summary>Keys, signed manifests and packages for the update tests.</summary>
internal static class Fx
{
    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    public static AsymmetricCipherKeyPair NewKey()
    {
        var g = new ECKeyPairGenerator();
        g.Init(new ECKeyGenerationParameters(SecObjectIdentifiers.SecP256r1, new SecureRandom()));
        return g.GenerateKeyPair();
    }

    public static byte[] Spki(AsymmetricCipherKeyPair k) => Convert.FromBase64String(Envelopes.SpkiBase64(k));
    public static string Id(AsymmetricCipherKeyPair k) => KeyIds.Derive(Spki(k));

    public static KeyringPayload Ring(IEnumerable<AsymmetricCipherKeyPair> keys, params string[] revoked) =>
        new(1, 0, null, keys.Select(k => new KeyringKey(Id(k), Spki(k), 0, null)).ToList(), revoked);

    public static string Sha(byte[] b) => Convert.ToHexString(SHA256.HashData(b)).ToLowerInvariant();

    public static (string Path, byte[] Bytes)[] Files(params string[] paths) =>
        paths.Select(p => (p, Encoding.UTF8.GetBytes("content of " + p))).ToArray();

    public static byte[] Zip((string Path, byte[] Bytes)[] files)
    {
        var dir = TempDir();
        foreach (var (p, b) in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, p))!);
            File.WriteAllBytes(Path.Combine(dir, p), b);
        }
        var zip = dir + ".zip";
        ZipFile.CreateFromDirectory(dir, zip);
        return File.ReadAllBytes(zip);
    }

    public static PackageRef Package(byte[] zip, (string Path, byte[] Bytes)[] files, string version = "1.1.0") =>
        new("agent/evralix-" + version + ".zip", Sha(zip), zip.Length, files.Sum(f => (long)f.Bytes.Length));

    public static List<FileEntry> Entries((string Path, byte[] Bytes)[] files) =>
        files.Select(f => new FileEntry(f.Path, Sha(f.Bytes), f.Bytes.Length)).ToList();

    /// <summary>A release manifest payload for <paramref name="version"/>; <paramref name="edit"/> changes fields.</summary>
    public static string Manifest(string version, byte[] zip, (string Path, byte[] Bytes)[] files, Action<JsonObject>? edit = null)
    {
        var pkg = Package(zip, files, version);
        var o = J.Obj(("schema", 1), ("kind", "release"), ("product", "evralix-agent"), ("releaseId", "r-" + version),
            ("version", version), ("channel", "stable"), ("platform", "windows"), ("arch", "x64"), ("sequence", 5),
            ("generatedAt", Now - 60_000), ("notBefore", Now - 60_000), ("expires", Now + 86_400_000), ("urgent", false),
            ("rolloutCeilingPercent", 100), ("requires", J.Obj()),
            ("package", J.Obj(("path", pkg.Path), ("sha256", pkg.Sha256), ("size", pkg.Size), ("installSize", pkg.InstallSize))),
            ("files", Entries(files).Select(f => J.Obj(("path", f.Path), ("sha256", f.Sha256), ("size", f.Size))).ToList()),
            ("supersedes", new string[0]), ("revokedVersions", new string[0]));
        edit?.Invoke(o);
        return o.ToJsonString();
    }

    public static string TempDir()
    {
        var d = Path.Combine(Path.GetTempPath(), "evx-upd-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }
}
