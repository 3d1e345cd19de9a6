/*
 * Loads the trusted root keys and signature threshold from JSON, keeping only entries whose key id
 * matches their decoded SPKI bytes. The JSON comes first from an embedded resource; in test mode
 * an environment value can replace it, either as inline JSON or as a file path. It also defines
 * the keyring payload shape with an empty default, and a verification result that carries either a
 * payload or a failure kind mapped to a string code.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Evralix.Update;
public sealed record RootKey(string KeyId, byte[] Spki);

public sealed record RootConfig(int Threshold, IReadOnlyList<RootKey> Roots)
{
    // No trusted roots; used when none could be loaded.
    public static readonly RootConfig Empty = new(1, Array.Empty<RootKey>());

    public static RootConfig Parse(string json)
    {
        // JSON comments are skipped, so annotated root files still parse.
        using var doc = JsonDocument.Parse(json,
            new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip });
        var r = doc.RootElement;
        // A missing or non-integer threshold becomes 1, and any lower value is raised to 1; for
        // example, 0 or -2 both yield 1.
        int threshold = r.TryGetProperty("threshold", out var ti) && ti.TryGetInt32(out var tn)
            ? Math.Max(1, tn) : 1;
        var roots = new List<RootKey>();
        if (r.TryGetProperty("roots", out var ra) && ra.ValueKind == JsonValueKind.Array)
            foreach (var it in ra.EnumerateArray())
            {
                var kid = it.TryGetProperty("keyId", out var k) ? k.GetString() : null;
                var spki = it.TryGetProperty("spki", out var s) ? s.GetString() : null;
                // An entry with a missing, null or whitespace-only key id or SPKI is skipped, and
                // the parse goes on.
                if (string.IsNullOrWhiteSpace(kid) || string.IsNullOrWhiteSpace(spki)) continue;
                try
                {
                    // Bad base64 throws FormatException, which the catch below absorbs, so only
                    // this entry is dropped.
                    var bytes = Convert.FromBase64String(spki);
                    // An entry whose keyId is not derived from its SPKI is dropped.
                    if (KeyIds.IsDerived(kid!, bytes)) roots.Add(new RootKey(kid!, bytes));
                }
                catch (FormatException) { }
            }
        // If every entry is rejected, the result still has the parsed threshold but no roots.
        return new RootConfig(threshold, roots);
    }

    /// <summary>
    /// Load never throws: each failure, whether reading the resource or the override, leaves the
    /// previous config in place, starting from Empty.
    /// </summary>
    public static RootConfig Load(Func<string, string?>? env = null)
    {
        // Without an explicit reader, environment lookups go through TestHooks.Env.
        env ??= TestHooks.Env;
        var cfg = Empty;
        try
        {
            // Production roots come from the embedded resource only.
            using var s = typeof(RootConfig).Assembly.GetManifestResourceStream(
                "Evralix.Update.update-roots.json");
            // A missing resource stream leaves the config as Empty.
            if (s != null)
            {
                using var sr = new StreamReader(s);
                cfg = Parse(sr.ReadToEnd());
            }
        }
        catch (Exception) { }
        // Embedded resource first; test mode may override it.
        if (env("EVRALIX_TEST_MODE") == "1")
        {
            // Roots may be a file path or an inline JSON object value.
            var roots = env("EVRALIX_UPDATE_ROOTS");
            if (!string.IsNullOrEmpty(roots))
                try
                {
                    // If the first non-whitespace character is '{', the value is parsed as JSON;
                    // anything else is read as a file path. A failed read or parse keeps the
                    // resource config.
                    cfg = Parse((roots.TrimStart().StartsWith('{')) ? roots! : File.ReadAllText(roots!));
                }
                catch (Exception) { }
        }
        return cfg;
    }
}

public sealed record KeyringKey(string KeyId, byte[] Spki, long NotBefore, long? NotAfter);
public sealed record KeyringPayload(
    int Sequence, long IssuedAt, long? Expires,
    IReadOnlyList<KeyringKey> Keys,
    IReadOnlyList<string> Revoked)
{
    /// <summary>
    /// Sequence 0, issued at 0, with no expiry, keys or revocations.
    /// </summary>
    public static readonly KeyringPayload Empty =
        new(0, 0, null, Array.Empty<KeyringKey>(), Array.Empty<string>());
}

public readonly record struct Verified(
    bool Ok, VerifyFailure Failure,
    byte[]? PayloadBytes, string? PayloadJson, string? KeyId)
{
    /// <summary>
    /// A failed result carries only its failure kind; the payload bytes, payload JSON and key id
    /// are null.
    /// </summary>
    public static Verified Fail(VerifyFailure f) => new(false, f, null, null, null);
    /// <summary>
    /// Each listed failure maps to a snake_case code, and any value not listed falls through to
    /// "ok".
    /// </summary>
    public string Code => Failure switch
    {
        VerifyFailure.MalformedEnvelope => "malformed_envelope",
        VerifyFailure.UnsupportedSchema => "unsupported_schema",
        VerifyFailure.UnsupportedAlg => "unsupported_alg",
        VerifyFailure.UnknownKeyId => "unknown_key_id",
        VerifyFailure.RevokedKey => "revoked_key",
        VerifyFailure.MalformedSignature => "malformed_signature",
        VerifyFailure.BadSignature => "bad_signature",
        VerifyFailure.PayloadNotUtf8 => "payload_not_utf8",
        VerifyFailure.PayloadNotJson => "payload_not_json",
        VerifyFailure.KeyringThreshold => "keyring_threshold",
        VerifyFailure.KeyNotValidNow => "key_not_valid_now",
        VerifyFailure.NoRoots => "no_roots",
        VerifyFailure.NoKeyring => "no_keyring",
        VerifyFailure.KeyringExpired => "keyring_expired",
        VerifyFailure.BadKeyId => "bad_key_id",
        _ => "ok"
    };
}
