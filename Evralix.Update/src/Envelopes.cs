using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace Evralix.Update;

/// <summary>
/// Signed-envelope verification — docs/UPDATE-SPEC.md §3.2. Two independent paths: a
/// release envelope verifies against the signed keyring + revocation list; a keyring
/// envelope verifies against the baked-in roots. Nothing here trusts transport, a URL,
/// a manifest claim, or a keyId label.
/// </summary>
public static class Envelopes
{
    /// <summary>Domain separation: a release signature can never validate as a keyring.</summary>
    public const string ReleaseDomain = "evralix-update-v1\n";
    public const string KeyringDomain = "evralix-update-keyring-v1\n";
    public const string Alg = "ES256-P1363";

    static byte[] Message(string domain, byte[] payload)
    {
        var d = Encoding.UTF8.GetBytes(domain);
        var m = new byte[d.Length + payload.Length];
        d.CopyTo(m, 0); payload.CopyTo(m, d.Length);
        return m;
    }

    /// <summary>Verify a signature over the exact bytes; any parse error is simply false.</summary>
    static bool VerifyOne(byte[] spki, string domain, byte[] payload, byte[] sig)
    {
        try
        {
            var signer = SignerUtilities.GetSigner(SignerAlg);
            signer.Init(false, PublicKeyFactory.CreateKey(spki));
            var m = Message(domain, payload);
            signer.BlockUpdate(m, 0, m.Length);
            return signer.VerifySignature(sig);
        }
        catch (Exception) { return false; }
    }

    // ECDSA over SHA-256 with the r||s (IEEE P1363) signature form.
    const string SignerAlg = "SHA-256withPLAIN-ECDSA";

    static byte[] SignData(AsymmetricCipherKeyPair key, byte[] m)
    {
        var s = SignerUtilities.GetSigner(SignerAlg);
        s.Init(true, key.Private);
        s.BlockUpdate(m, 0, m.Length);
        return s.GenerateSignature();
    }

    static string? Str(JsonElement r, string name) =>
        r.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Keyring path. A keyring rotates the signing keys, so it cannot be checked against
    /// a keyring (which may list a key whose private half was stolen). It is checked
    /// against the 2-of-3 roots baked into this binary, with distinct-root counting
    /// per §8.2 / §8.3, and each entry's keyId must derive from its own SPKI (§3.1).
    /// </summary>
    public static Verified VerifyKeyring(string envelopeJson, RootConfig roots)
    {
        if (roots.Roots.Count == 0) return Verified.Fail(VerifyFailure.NoRoots);
        byte[] payload;
        var sigs = new List<(string Id, byte[] Sig)>();
        try
        {
            using var doc = JsonDocument.Parse(envelopeJson);
            var e = doc.RootElement;
            if (e.ValueKind != JsonValueKind.Object) return Verified.Fail(VerifyFailure.MalformedEnvelope);
            if (!e.TryGetProperty("schema", out var s) || s.ValueKind != JsonValueKind.Number || !s.TryGetInt32(out var sch) || sch != 1)
                return Verified.Fail(VerifyFailure.UnsupportedSchema);
            if (Str(e, "alg") != Alg) return Verified.Fail(VerifyFailure.UnsupportedAlg);
            var p = Str(e, "payload");
            if (p is null || !e.TryGetProperty("signatures", out var sigsEl) || sigsEl.ValueKind != JsonValueKind.Array)
                return Verified.Fail(VerifyFailure.MalformedEnvelope);
            payload = Convert.FromBase64String(p);
            foreach (var sEl in sigsEl.EnumerateArray())
            {
                var id = sEl.ValueKind == JsonValueKind.Object ? Str(sEl, "keyId") : null;
                var sgB64 = sEl.ValueKind == JsonValueKind.Object ? Str(sEl, "signature") : null;
                if (id is null || sgB64 is null) continue; // entries that don't parse are ignored
                try
                {
                    var sg = Convert.FromBase64String(sgB64);
                    if (sg.Length != 64) continue; // an ECDSA-P256 P1363 signature is always 64 bytes
                    sigs.Add((id, sg));
                }
                catch (FormatException) { }
            }
        }
        catch (Exception ex) when (ex is JsonException or FormatException)
        {
            return Verified.Fail(VerifyFailure.MalformedEnvelope);
        }

        var validRoots = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (id, sg) in sigs)
        {
            if (roots.Roots.FirstOrDefault(x => x.KeyId == id) is not { } root) continue;
            if (validRoots.Contains(id)) continue; // a root signing twice is not 2 roots
            if (VerifyOne(root.Spki, KeyringDomain, payload, sg)) validRoots.Add(id);
        }
        var need = Math.Max(1, roots.Threshold);
        if (validRoots.Count < need)
            return Verified.Fail(validRoots.Count == 0 ? VerifyFailure.NoValidSignature : VerifyFailure.BelowThreshold);

        var d = Decode(payload, string.Join("+", validRoots.OrderBy(x => x, StringComparer.Ordinal)));
        if (!d.Ok) return d;
        try
        {
            if (ParseKeyring(d.PayloadJson!).Keys.Any(k => !KeyIds.IsDerived(k.KeyId, k.Spki)))
                return Verified.Fail(VerifyFailure.BadKeyId);
        }
        catch (Exception ex) when (ex is JsonException or FormatException or KeyNotFoundException or InvalidOperationException)
        {
            return Verified.Fail(VerifyFailure.PayloadNotJson);
        }
        return d;
    }

    /// <summary>Payload RE-PARSED after signature verification, never trusted pre-sig (§3.2).</summary>
    public static KeyringPayload ParseKeyring(string payloadJson)
    {
        using var doc = JsonDocument.Parse(payloadJson);
        var r = doc.RootElement;
        if (!r.TryGetProperty("schema", out var s) || s.GetInt32() != 1) throw new FormatException("keyring schema");
        var seq = r.GetProperty("sequence").GetInt32();
        var issued = r.GetProperty("issuedAt").GetInt64();
        long? expires = r.TryGetProperty("expires", out var ex) && ex.ValueKind == JsonValueKind.Number ? ex.GetInt64() : null;
        var keys = new List<KeyringKey>();
        foreach (var k in r.GetProperty("keys").EnumerateArray())
        {
            var id = k.GetProperty("keyId").GetString() ?? throw new FormatException("keyId");
            var spki = Convert.FromBase64String(k.GetProperty("spki").GetString() ?? "");
            var nb = k.GetProperty("notBefore").GetInt64();
            long? na = k.TryGetProperty("notAfter", out var n) && n.ValueKind == JsonValueKind.Number ? n.GetInt64() : null;
            keys.Add(new KeyringKey(id, spki, nb, na));
        }
        var revoked = r.GetProperty("revoked").EnumerateArray().Select(x => x.GetString() ?? "").Where(x => x.Length > 0).ToList();
        return new KeyringPayload(seq, issued, expires, keys, revoked);
    }

    /// <summary>
    /// Release path. The signing key must currently sit in the *signed* keyring, be
    /// inside its validity window, not be revoked by it, satisfy the keyId-derivation
    /// rule, and not appear on the verifier's other revocation channel. A keyring whose
    /// key is absent or revoked fails closed, no matter what sequence number it carries.
    /// </summary>
    public static Verified VerifyRelease(string envelopeJson, KeyringPayload keyring,
        IReadOnlyCollection<string> revokedKeyIds, long nowMs)
    {
        string? keyId;
        int schema;
        string? alg, payload, signature;
        try
        {
            using var doc = JsonDocument.Parse(envelopeJson);
            var r = doc.RootElement;
            if (r.ValueKind != JsonValueKind.Object) return Verified.Fail(VerifyFailure.MalformedEnvelope);
            schema = r.TryGetProperty("schema", out var s) && s.ValueKind == JsonValueKind.Number && s.TryGetInt32(out var v) ? v : 0;
            keyId = Str(r, "keyId"); alg = Str(r, "alg"); payload = Str(r, "payload"); signature = Str(r, "signature");
        }
        catch (JsonException) { return Verified.Fail(VerifyFailure.MalformedEnvelope); }

        if (schema != 1) return Verified.Fail(VerifyFailure.UnsupportedSchema);
        if (alg != Alg) return Verified.Fail(VerifyFailure.UnsupportedAlg);
        if (string.IsNullOrEmpty(keyId) || payload is null || signature is null)
            return Verified.Fail(VerifyFailure.MalformedEnvelope);

        // Revocation is fail-closed: either list overrides the signing key.
        if (revokedKeyIds.Contains(keyId) || keyring.Revoked.Contains(keyId))
            return Verified.Fail(VerifyFailure.RevokedKey);

        if (keyring.Keys.FirstOrDefault(k => k.KeyId == keyId) is not { } key)
            return Verified.Fail(VerifyFailure.UnknownKeyId);
        if (!KeyIds.IsDerived(key.KeyId, key.Spki)) return Verified.Fail(VerifyFailure.BadKeyId);
        if (nowMs < key.NotBefore || (key.NotAfter is { } na && nowMs > na))
            return Verified.Fail(VerifyFailure.KeyNotValidNow);

        byte[] bytes, sig;
        try
        {
            bytes = Convert.FromBase64String(payload);
            sig = Convert.FromBase64String(signature);
        }
        catch (FormatException) { return Verified.Fail(VerifyFailure.MalformedEnvelope); }
        if (sig.Length != 64) return Verified.Fail(VerifyFailure.MalformedSignature);
        if (!VerifyOne(key.Spki, ReleaseDomain, bytes, sig)) return Verified.Fail(VerifyFailure.BadSignature);
        return Decode(bytes, keyId);
    }

    static Verified Decode(byte[] payload, string keyId)
    {
        string json;
        try { json = new UTF8Encoding(false, true).GetString(payload); }
        catch (DecoderFallbackException) { return Verified.Fail(VerifyFailure.PayloadNotUtf8); }
        try { using var _ = JsonDocument.Parse(json); }
        catch (JsonException) { return Verified.Fail(VerifyFailure.PayloadNotJson); }
        return new Verified(true, VerifyFailure.None, payload, json, keyId);
    }

    // ---- a signer, for the publish tool and tests --------------------------------

    /// <summary>Build a signed release envelope around a payload signed by `key`.</summary>
    public static string SignRelease(AsymmetricCipherKeyPair key, string keyId, string payloadJson)
    {
        var payload = Encoding.UTF8.GetBytes(payloadJson);
        var sig = SignData(key, Message(ReleaseDomain, payload));
        return J.O(
            ("schema", 1),
            ("keyId", keyId),
            ("alg", Alg),
            ("payload", Convert.ToBase64String(payload)),
            ("signature", Convert.ToBase64String(sig)));
    }

    /// <summary>Build a keyring envelope co-signed by `roots` (keyId → key).</summary>
    public static string SignKeyring(IEnumerable<(string Id, AsymmetricCipherKeyPair Key)> roots, string payloadJson)
    {
        var payload = Encoding.UTF8.GetBytes(payloadJson);
        var msg = Message(KeyringDomain, payload);
        var sigs = roots.Select(r => J.Obj(
            ("keyId", r.Id),
            ("signature", Convert.ToBase64String(SignData(r.Key, msg))))).ToArray();
        return J.O(
            ("schema", 1),
            ("alg", Alg),
            ("payload", Convert.ToBase64String(payload)),
            ("signatures", sigs));
    }

    /// <summary>SPKI ("public key") DER for an ECDSA key, base64, as json-canon keys it.</summary>
    public static string SpkiBase64(AsymmetricCipherKeyPair key) =>
        Convert.ToBase64String(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(key.Public).GetDerEncoded());
}
