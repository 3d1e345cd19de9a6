using System.Text.Json;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;

namespace Evralix.Pipeline.AppInclusion;

/// <summary>
/// Verifies a signed envelope; on failure, the reason names the refusal category.
/// </summary>
public interface ISnapshotVerifier
{
    bool Verify(string envelopeJson, out string? payloadJson, out string? reason);
}

/// <summary>
/// Verifies a `evralix-apps-v1` envelope against the keys given to the constructor.
///
/// The signed data is `evralix-apps-v1\n` followed by the exact payload bytes.
/// </summary>
public sealed class AppsEnvelopeVerifier : ISnapshotVerifier
{
    /// <summary>
    /// ASCII only, so its character count equals its UTF-8 byte count. The message buffers below
    /// rely on that.
    /// </summary>
    public const string Domain = "evralix-apps-v1\n";

    readonly IReadOnlyList<(string KeyId, byte[] Spki)> _keys;

    /// <summary>
    /// The key sequence is copied into a list once, so later changes to it do not reach this
    /// verifier.
    /// </summary>
    public AppsEnvelopeVerifier(IEnumerable<(string KeyId, byte[] Spki)> keys) => _keys = keys.ToList();

    public int KeyCount => _keys.Count;

    public bool Verify(string envelopeJson, out string? payloadJson, out string? reason)
    {
        payloadJson = reason = null;
        if (_keys.Count == 0) { reason = "no_keys"; return false; }

        string? keyId, alg, payloadB64, sigB64;
        int schema;
        try
        {
            using var doc = JsonDocument.Parse(envelopeJson);
            var r = doc.RootElement;
            if (r.ValueKind != JsonValueKind.Object) { reason = "malformed_envelope"; return false; }
            // A missing or non-integer schema becomes 0 and is refused as unsupported below.
            schema = r.TryGetProperty("schema", out var s) && s.ValueKind == JsonValueKind.Number && s.TryGetInt32(out var i) ? i : 0;
            keyId = Str(r, "keyId"); alg = Str(r, "alg");
            payloadB64 = Str(r, "payload"); sigB64 = Str(r, "signature");
        }
        catch (JsonException) { reason = "malformed_envelope"; return false; }

        // These checks run in this order, so an envelope with several faults reports the first.
        if (schema != 1) { reason = "unsupported_schema"; return false; }
        if (alg != "ES256-P1363") { reason = "unsupported_alg"; return false; }
        if (string.IsNullOrEmpty(keyId)) { reason = "missing_key_id"; return false; }
        if (payloadB64 is null || sigB64 is null) { reason = "malformed_envelope"; return false; }

        byte[] payload, sig;
        try { payload = Convert.FromBase64String(payloadB64); sig = Convert.FromBase64String(sigB64); }
        catch (FormatException) { reason = "malformed_envelope"; return false; }
        // An ES256 signature in P1363 form is exactly 64 bytes. Equality, not a minimum.
        if (sig.Length != 64) { reason = "malformed_signature"; return false; }

        // Candidates under the declared keyId, tried in order — rotation keeps old keys listed
        // so snapshots issued before a rotation still verify after it.
        var candidates = _keys.Where(k => k.KeyId == keyId).ToList();
        if (candidates.Count == 0) { reason = "unknown_key_id"; return false; }

        // Same layout as Sign: the domain bytes, then the payload bytes exactly as decoded, never
        // re-serialised.
        var msg = new byte[Domain.Length + payload.Length];
        System.Text.Encoding.UTF8.GetBytes(Domain, msg);
        payload.CopyTo(msg, Domain.Length);

        foreach (var (_, spki) in candidates)
        {
            try
            {
                // The PLAIN-ECDSA signer hashes msg with SHA-256 and reads the signature in the
                // fixed-size r||s form.
                if (!Es256(false, PublicKeyFactory.CreateKey(spki), msg).VerifySignature(sig)) continue;
                // Reached only with a valid signature. Bytes that are not strict UTF-8 still
                // refuse the envelope, and no further key is tried.
                try { payloadJson = new System.Text.UTF8Encoding(false, throwOnInvalidBytes: true).GetString(payload); }
                catch (System.Text.DecoderFallbackException) { reason = "payload_not_utf8"; return false; }
                return true;
            }
            // A candidate whose key cannot be imported or used is skipped, like a verification
            // failure, so a later good key is still tried.
            catch (Exception) { continue; }
        }

        reason = "bad_signature";
        return false;
    }

    /// <summary>ECDSA P-256 with SHA-256 over msg, signature as r||s (P1363).</summary>
    static ISigner Es256(bool forSigning, ICipherParameters key, byte[] msg)
    {
        var s = SignerUtilities.GetSigner("SHA-256withPLAIN-ECDSA");
        s.Init(forSigning, key);
        s.BlockUpdate(msg, 0, msg.Length);
        return s;
    }

    static string? Str(JsonElement r, string name) =>
        r.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>Signs a payload into an envelope — the mirror of <see cref="Verify"/>.</summary>
    public static string Sign(AsymmetricKeyParameter key, string keyId, string payloadJson)
    {
        var payload = System.Text.Encoding.UTF8.GetBytes(payloadJson);
        var msg = new byte[Domain.Length + payload.Length];
        System.Text.Encoding.UTF8.GetBytes(Domain, msg);
        payload.CopyTo(msg, Domain.Length);
        var sig = Es256(true, key, msg).GenerateSignature();
        // Property names are serialised as declared, matching the lower-case names Verify reads.
        return JsonSerializer.Serialize(new
        {
            schema = 1, keyId, alg = "ES256-P1363",
            payload = Convert.ToBase64String(payload),
            signature = Convert.ToBase64String(sig),
        });
    }
}
