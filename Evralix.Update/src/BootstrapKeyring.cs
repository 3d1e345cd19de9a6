using System.Security.Cryptography;
using System.Text.Json;

namespace Evralix.Update;

/// <summary>
/// The embedded bootstrap key file (resource <c>update-keyring.json</c>). Accepted shapes: an object
/// with a <c>keyring</c> member, one with an <c>envelope</c> member verified against the roots, or a
/// signed envelope itself (<c>{"payload": …, "signatures": [...]}</c>) verified against the roots.
/// </summary>
public static class BootstrapKeyring
{
    /// <summary>
    /// The effective bootstrap keyring: the embedded one, or — in test mode — an override from the
    /// environment (a path or raw JSON) when it parses.
    /// </summary>
    /// <param name="env">Environment reader (default: <see cref="TestHooks.Env"/>) — test seam.</param>
    public static KeyringPayload Load(RootConfig roots, Func<string, string?>? env = null)
    {
        env ??= TestHooks.Env;
        var embedded = KeyringPayload.Empty;
        try
        {
            using var stream = typeof(BootstrapKeyring).Assembly
                .GetManifestResourceStream("Evralix.Update.update-keyring.json");
            if (stream != null)
            {
                using var reader = new StreamReader(stream);
                // A null result, from an unknown shape or failed verification, keeps the empty
                // keyring.
                embedded = Parse(reader.ReadToEnd(), roots) ?? embedded;
            }
        }
        catch (Exception) { /* treated as an empty embedded keyring */ }

        // Test mode only; the variable may hold raw JSON instead of a path.
        if (env("EVRALIX_TEST_MODE") == "1")
        {
            // A parsed override replaces the embedded keyring entirely, without merging.
            var path = env("EVRALIX_UPDATE_KEYRING");
            if (!string.IsNullOrEmpty(path))
            {
                try
                {
                    // Text starting with a brace after leading whitespace is inline JSON; anything
                    // else is read as a path.
                    var text = path.TrimStart().StartsWith('{') ? path : File.ReadAllText(path);
                    embedded = Parse(text, roots) ?? embedded;
                }
                catch (Exception) { /* unreadable override: keep the embedded trust */ }
            }
        }
        return embedded;
    }

    /// <summary>Parses a keyring payload out of any of the accepted shapes; null when invalid.</summary>
    public static KeyringPayload? Parse(string json, RootConfig roots)
    {
        // Malformed JSON throws JsonException; Load catches it and keeps the previous keyring.
        using var doc = JsonDocument.Parse(json, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip });
        var root = doc.RootElement;
        // Checks run in this order, so a keyring member wins over envelope or payload; it gets no
        // root signature check, only Sanitize.
        if (root.TryGetProperty("keyring", out var kr) && kr.ValueKind == JsonValueKind.Object)
            return Sanitize(Envelopes.ParseKeyring(kr.GetRawText()));
        if (root.TryGetProperty("envelope", out var env) && env.ValueKind == JsonValueKind.Object)
        {
            var v = Envelopes.VerifyKeyring(env.GetRawText(), roots);
            return v.Ok ? Sanitize(Envelopes.ParseKeyring(v.PayloadJson)) : null;
        }
        // Only the presence of payload is checked; the whole document is then verified as the
        // envelope.
        if (root.TryGetProperty("payload", out _))
        {
            var v = Envelopes.VerifyKeyring(json, roots);
            return v.Ok ? Sanitize(Envelopes.ParseKeyring(v.PayloadJson)) : null;
        }
        // No keyring/envelope/payload member: not an accepted shape.
        return null;
    }

    /// <summary>
    /// Drops keyring entries whose <c>keyid</c> isn't the derived
    /// <c>upd-</c> + hex8(SHA-256(spki)) (<see cref="KeyIds"/>), so an entry
    /// with a forged keyid can never register.
    /// </summary>
    public static KeyringPayload Sanitize(KeyringPayload k) =>
        k with { Keys = k.Keys.Where(x => KeyIds.IsDerived(x.KeyId, x.Spki)).ToList() };
}
