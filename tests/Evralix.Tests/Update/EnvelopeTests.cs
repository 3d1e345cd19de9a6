using System.Text;
using System.Text.Json.Nodes;
using Evralix.Update;
using Xunit;

namespace Evralix.Tests.Update;

public class EnvelopeTests
{
    static readonly Org.BouncyCastle.Crypto.AsymmetricCipherKeyPair Signer = Fx.NewKey(), Other = Fx.NewKey();
    const string Payload = "{\"kind\":\"release\",\"n\":1}";

    [Theory]
    [InlineData("valid", "ok")]
    [InlineData("bad_signature", "bad_signature")]
    [InlineData("unknown_key", "unknown_key_id")]
    [InlineData("revoked_key", "revoked_key")]
    public void Release_envelope_verifies_only_against_a_live_keyring_key(string variant, string code)
    {
        var env = Envelopes.SignRelease(variant == "unknown_key" ? Other : Signer,
            Fx.Id(variant == "unknown_key" ? Other : Signer), Payload);
        if (variant == "bad_signature")
        {
            var o = JsonNode.Parse(env)!.AsObject();
            o["payload"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(Payload.Replace("1", "2")));
            env = o.ToJsonString();
        }
        var ring = Fx.Ring([Signer], variant == "revoked_key" ? [Fx.Id(Signer)] : []);

        var v = Envelopes.VerifyRelease(env, ring, Array.Empty<string>(), Fx.Now);

        Assert.Equal(code, v.Code);
        Assert.Equal(code == "ok", v.Ok);
        if (v.Ok) Assert.Equal(Payload, v.PayloadJson);
    }

    [Theory]
    [InlineData(2, "ok")]
    [InlineData(1, "keyring_threshold")]
    [InlineData(0, "bad_signature")]
    public void Keyring_needs_the_threshold_of_distinct_roots(int rootsSigning, string code)
    {
        var roots = new[] { Fx.NewKey(), Fx.NewKey() };
        var cfg = new RootConfig(2, roots.Select(r => new RootKey(Fx.Id(r), Fx.Spki(r))).ToList());
        var key = Fx.Spki(Signer);
        var payload = J.O(("schema", 1), ("sequence", 3), ("issuedAt", 1L), ("revoked", new string[0]),
            ("keys", new[] { J.Obj(("keyId", Fx.Id(Signer)), ("spki", Convert.ToBase64String(key)), ("notBefore", 0)) }));
        // The same root twice, or a key that is no root, never adds up to the threshold.
        var signers = roots.Take(rootsSigning).Select(r => (Fx.Id(r), r))
            .Concat(rootsSigning == 1 ? [(Fx.Id(roots[0]), roots[0])] : rootsSigning == 0 ? [(Fx.Id(Other), Other)] : []);

        var v = Envelopes.VerifyKeyring(Envelopes.SignKeyring(signers, payload), cfg);

        Assert.Equal(code, v.Code);
        Assert.Equal(code == "ok", v.Ok);
        if (v.Ok) Assert.Equal(Fx.Id(Signer), Envelopes.ParseKeyring(v.PayloadJson!).Keys.Single().KeyId);
    }

    [Fact]
    public void Envelope_whose_schema_is_text_is_refused_as_unsupported()
    {
        static string TextSchema(string env) { var o = JsonNode.Parse(env)!; o["schema"] = "1"; return o.ToJsonString(); }
        var release = TextSchema(Envelopes.SignRelease(Signer, Fx.Id(Signer), Payload));
        Assert.Equal("unsupported_schema", Envelopes.VerifyRelease(release, Fx.Ring([Signer]), Array.Empty<string>(), Fx.Now).Code);
        var keyring = TextSchema(Envelopes.SignKeyring([(Fx.Id(Signer), Signer)], "{}"));
        Assert.Equal("unsupported_schema", Envelopes.VerifyKeyring(keyring, new RootConfig(1, [new RootKey(Fx.Id(Signer), Fx.Spki(Signer))])).Code);
    }
}
