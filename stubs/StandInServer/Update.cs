// Stand-in for the update service that the updater's HttpTransport and QueuedEventReporter (Evralix.Update) call: the update check
// (api/agent/update with the device's Bearer token, api/public/update without), package downloads with Range, and the
// agent_exit events. It signs with its own P-256 root and release keys (BouncyCastle, kept in its folder), serves the
// keyring signed by the root, and admin calls publish a release built from a folder and read back the posted events.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace Evralix.StandIn;

public sealed class Update
{
    private static readonly string[] Channels = { "stable", "beta", "canary" };
    private readonly string _dir;
    private readonly bool _kept;
    private readonly AsymmetricCipherKeyPair _root, _signer;
    private readonly JsonObject _keyring;
    private readonly List<JsonObject> _releases = new();
    private readonly JsonArray _events = new();
    private long _sequence;

    /// <summary>Keys, the trust files and packages live in EVRALIX_STANDIN_UPDATE_DIR (keys reused from there); without
    /// it the keys are new and in memory, and packages go to a new temp folder.</summary>
    public Update(StandInServer server)
    {
        var kept = Environment.GetEnvironmentVariable("EVRALIX_STANDIN_UPDATE_DIR");
        _kept = kept is { Length: > 0 };
        _dir = Path.GetFullPath(_kept ? kept! : Path.Combine(Path.GetTempPath(), "evralix-standin-update-" + Guid.NewGuid().ToString("N")));
        if (_kept) Directory.CreateDirectory(_dir);
        _root = Key("root");
        _signer = Key("release");
        var ring = new JsonObject
        {
            ["schema"] = 1, ["sequence"] = 1, ["issuedAt"] = Now,
            ["keys"] = new JsonArray(new JsonObject { ["keyId"] = KeyId(_signer), ["spki"] = Spki(_signer), ["notBefore"] = 0 }),
            ["revoked"] = new JsonArray(),
        }.ToJsonString();
        _keyring = new JsonObject
        {
            ["schema"] = 1, ["alg"] = "ES256-P1363", ["payload"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(ring)),
            ["signatures"] = new JsonArray(new JsonObject { ["keyId"] = KeyId(_root), ["signature"] = Sign(_root, "evralix-update-keyring-v1\n", ring) }),
        };
        // The files the updater's test seams read: EVRALIX_UPDATE_ROOTS and EVRALIX_UPDATE_KEYRING.
        if (!_kept) return;
        File.WriteAllText(Path.Combine(_dir, "update-roots.json"), Roots().ToJsonString());
        File.WriteAllText(Path.Combine(_dir, "update-keyring.json"), new JsonObject { ["envelope"] = _keyring.DeepClone() }.ToJsonString());
    }

    private static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    public bool Handle(Call c)
    {
        lock (this)
        {
            if (c.Is("GET", "api/agent/update") || c.Is("GET", "api/public/update")) Check(c, c.Path.StartsWith("api/agent/"));
            else if (c.Method == "GET" && c.Path.StartsWith("download/")) Download(c, c.Path.Substring(9));
            else if (c.Is("POST", "api/agent/events"))
            {
                if (c.Bearer is null) c.Error(401, "unauthorized");
                else if (c.Body is not JsonObject e || (string?)e["type"] != "agent_exit" || e["recordId"] is null) c.Error(400, "bad_event");
                else { e["token"] = c.Bearer; _events.Add(e.DeepClone()); c.Reply(200, new JsonObject { ["ok"] = true }); }
            }
            else if (c.Is("GET", "admin/update/roots")) c.Reply(200, Roots());
            else if (c.Is("GET", "admin/update/events")) c.Reply(200, new JsonObject { ["events"] = _events.DeepClone() });
            else if (c.Is("POST", "admin/update/publish")) Publish(c, c.Body as JsonObject ?? new JsonObject());
            else return false;
            return true;
        }
    }

    /// <summary>The newest release of the asked arch and channel when it is newer than what the device runs (agent or
    /// updater), with the keyring when the device's is older; 204 when there is nothing, 304 for the same answer again.</summary>
    private void Check(Call c, bool device)
    {
        if (device && c.Bearer is null) { c.Error(401, "unauthorized"); return; }
        var channel = c.Query("ch") ?? "stable";
        var release = _releases.Where(r => (string?)r["arch"] == (c.Query("arch") ?? "x64")
                && Array.IndexOf(Channels, (string?)r["channel"]) <= Array.IndexOf(Channels, channel))
            .OrderByDescending(r => (long)r["sequence"]!).FirstOrDefault();
        if (release is not null && !(Newer((string?)release["version"], c.Query("v"))
                || Newer((string?)release["updater"], c.Query("uv")))) release = null;
        var keyring = !int.TryParse(c.Query("kr"), out var kr) || kr < 1;
        if (release is null && !keyring) { c.Reply(204); return; }
        var etag = "\"" + (release?["sequence"] ?? 0) + "-" + kr + "\"";
        if (c.Header("If-None-Match") == etag) { c.Reply(304, null, etag); return; }
        var body = new JsonObject { ["serverTime"] = Now, ["channel"] = channel };
        if (keyring) body["keyring"] = _keyring.DeepClone();
        if (release is not null) body["release"] = release["envelope"]!.DeepClone();
        c.Reply(200, body, etag);
    }

    private static bool Newer(string? offered, string? have) =>
        Version.TryParse(offered, out var o) && (!Version.TryParse(have, out var h) || o > h);

    /// <summary>A package, whole (200) or from the asked offset on (206 with Content-Range, 416 past the end).</summary>
    private void Download(Call c, string path)
    {
        var file = Path.GetFullPath(Path.Combine(_dir, "download", path));
        if (!file.StartsWith(Path.Combine(_dir, "download") + Path.DirectorySeparatorChar) || !File.Exists(file)) { c.Error(404, "not_found"); return; }
        var data = File.ReadAllBytes(file);
        var range = c.Header("Range");
        if (range is null || !range.StartsWith("bytes=") || !long.TryParse(range.Substring(6).Split('-')[0], out var from))
        { c.Send(200, data, "application/zip"); return; }
        if (from >= data.Length)
        { c.Response.AddHeader("Content-Range", "bytes */" + data.Length); c.Send(416, [], "application/zip"); return; }
        c.Response.AddHeader("Content-Range", $"bytes {from}-{data.Length - 1}/{data.Length}");
        c.Send(206, data.Skip((int)from).ToArray(), "application/zip");
    }

    /// <summary>POST admin/update/publish {folder, version, channel?, arch?, updaterFolder?, updaterVersion?}: zips the folder(s),
    /// writes the manifest with the next sequence, signs it with the release key and serves it from now on.</summary>
    private void Publish(Call c, JsonObject b)
    {
        var version = (string)b["version"]!;
        // Sequences only grow, also across restarts of the stand-in.
        var seq = _sequence = Math.Max(_sequence + 1, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        var m = new JsonObject
        {
            ["schema"] = 1, ["kind"] = "release", ["product"] = "evralix-agent", ["releaseId"] = $"r-{version}-{seq}",
            ["version"] = version, ["channel"] = (string?)b["channel"] ?? "stable", ["platform"] = "windows",
            ["arch"] = (string?)b["arch"] ?? "x64", ["sequence"] = seq, ["generatedAt"] = Now, ["notBefore"] = Now,
            ["expires"] = Now + 30L * 86_400_000, ["urgent"] = false, ["rolloutCeilingPercent"] = 100, ["requires"] = new JsonObject(),
        };
        var reply = new JsonObject { ["releaseId"] = $"r-{version}-{seq}", ["sequence"] = seq };
        (m["package"], m["files"]) = Pack((string)b["folder"]!, $"agent/evralix-{version}-{seq}.zip", reply, "file");
        if ((string?)b["updaterFolder"] is { } uf)
        {
            var uv = (string)b["updaterVersion"]!;
            var u = new JsonObject { ["version"] = uv };
            (u["package"], u["files"]) = Pack(uf, $"updater/evralix-updater-{uv}-{seq}.zip", reply, "updaterFile");
            m["updater"] = u;
        }
        m["supersedes"] = new JsonArray();
        m["revokedVersions"] = new JsonArray();
        var payload = m.ToJsonString();
        _releases.Add(new JsonObject
        {
            ["arch"] = m["arch"]!.DeepClone(), ["channel"] = m["channel"]!.DeepClone(), ["sequence"] = seq, ["version"] = version,
            ["updater"] = m["updater"]?["version"]?.DeepClone(),
            ["envelope"] = new JsonObject
            {
                ["schema"] = 1, ["keyId"] = KeyId(_signer), ["alg"] = "ES256-P1363",
                ["payload"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(payload)), ["signature"] = Sign(_signer, "evralix-update-v1\n", payload),
            },
        });
        c.Reply(200, reply);
    }

    /// <summary>Zips every file of <paramref name="folder"/> to download/<paramref name="path"/>: the package reference and the file list.</summary>
    private (JsonNode, JsonNode) Pack(string folder, string path, JsonObject reply, string name)
    {
        folder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar);
        var file = Path.Combine(_dir, "download", path);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        var files = new JsonArray();
        long total = 0;
        using (var zip = ZipFile.Open(file, ZipArchiveMode.Create))
            foreach (var f in Directory.GetFiles(folder, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                var bytes = File.ReadAllBytes(f);
                var rel = f.Substring(folder.Length + 1).Replace(Path.DirectorySeparatorChar, '/');
                using (var s = zip.CreateEntry(rel).Open()) s.Write(bytes, 0, bytes.Length);
                files.Add(new JsonObject { ["path"] = rel, ["sha256"] = Sha(bytes), ["size"] = bytes.Length });
                total += bytes.Length;
            }
        reply[name] = file;
        var zipBytes = File.ReadAllBytes(file);
        return (new JsonObject { ["path"] = path, ["sha256"] = Sha(zipBytes), ["size"] = zipBytes.Length, ["installSize"] = total }, files);
    }

    /// <summary>The trust roots in the shape the updater reads (RootConfig): threshold 1, this stand-in's root key.</summary>
    private JsonObject Roots() => new()
    {
        ["threshold"] = 1,
        ["roots"] = new JsonArray(new JsonObject { ["keyId"] = KeyId(_root), ["spki"] = Spki(_root) }),
    };

    /// <summary>A P-256 key pair: from &lt;dir&gt;/&lt;name&gt;.key (PKCS#8, base64) when the folder is kept and has it, else a
    /// new one (saved there when the folder is kept).</summary>
    private AsymmetricCipherKeyPair Key(string name)
    {
        var file = Path.Combine(_dir, name + ".key");
        if (_kept && File.Exists(file))
        {
            var priv = (ECPrivateKeyParameters)PrivateKeyFactory.CreateKey(Convert.FromBase64String(File.ReadAllText(file)));
            return new AsymmetricCipherKeyPair(new ECPublicKeyParameters(priv.Parameters.G.Multiply(priv.D).Normalize(), priv.Parameters), priv);
        }
        var g = new ECKeyPairGenerator();
        g.Init(new ECKeyGenerationParameters(SecObjectIdentifiers.SecP256r1, new SecureRandom()));
        var k = g.GenerateKeyPair();
        if (_kept) File.WriteAllText(file, Convert.ToBase64String(PrivateKeyInfoFactory.CreatePrivateKeyInfo(k.Private).GetDerEncoded()));
        return k;
    }

    private static string Spki(AsymmetricCipherKeyPair k) =>
        Convert.ToBase64String(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(k.Public).GetDerEncoded());

    private static string KeyId(AsymmetricCipherKeyPair k) =>
        "upd-" + Sha(Convert.FromBase64String(Spki(k))).Substring(0, 16);

    /// <summary>ECDSA P-256 over SHA-256 of domain + payload, r||s (64 bytes), base64.</summary>
    private static string Sign(AsymmetricCipherKeyPair k, string domain, string payload)
    {
        var s = SignerUtilities.GetSigner("SHA-256withPLAIN-ECDSA");
        s.Init(true, k.Private);
        var m = Encoding.UTF8.GetBytes(domain + payload);
        s.BlockUpdate(m, 0, m.Length);
        return Convert.ToBase64String(s.GenerateSignature());
    }

    private static string Sha(byte[] data)
    {
        using var sha = SHA256.Create();
        return string.Concat(sha.ComputeHash(data).Select(x => x.ToString("x2")));
    }
}
