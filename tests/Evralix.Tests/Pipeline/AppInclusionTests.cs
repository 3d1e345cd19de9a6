using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Evralix.Core;
using Evralix.Pipeline.AppInclusion;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Xunit;

namespace Evralix.Tests.Pipeline;

public class AppInclusionTests
{
    private static readonly AsymmetricCipherKeyPair Key = NewKey();
    private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "evx-apps-" + Guid.NewGuid().ToString("N"))).FullName;

    private static AsymmetricCipherKeyPair NewKey()
    {
        var g = new ECKeyPairGenerator();
        g.Init(new ECKeyGenerationParameters(X9ObjectIdentifiers.Prime256v1, new SecureRandom()));
        return g.GenerateKeyPair();
    }

    private static string KeyringJson(AsymmetricCipherKeyPair k) => JsonSerializer.Serialize(new
    {
        keys = new[] { new { keyId = "test-1", spki = Convert.ToBase64String(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(k.Public).GetDerEncoded()) } },
    });

    private List<(string KeyId, byte[] Spki)> Keys(bool testMode = true) => AppKeyring.Load(_dir, n => n switch
    {
        "EVRALIX_TEST_MODE" => testMode ? "1" : null,
        "EVRALIX_APPS_PUBKEYS" => KeyringJson(Key),
        _ => null,
    });

    private static string Payload(long version) => $$$"""
        {"schema":1,"version":{{{version}}},"apps":[
          {"id":"b-chat","kind":"chat","mode":"generic","rules":{"process_names":["ChatApp.exe"]}},
          {"id":"a-chat","kind":"chat","mode":"profile","profile":"chat-p","rules":{"process_names":["chatapp"]}},
          {"id":"z-ignore","mode":"ignore","rules":{"process_names":["chatapp"],"title_regexes":["^Settings"]}},
          {"id":"web","kind":"browser","mode":"candidate-watch","rules":{"title_regexes":["Forum"]}},
          {"id":"game","mode":"generic","rules":{"process_names":["game"],"path_globs":["%PROGRAMFILES%\\Games\\**\\game.exe"]}},
          {"id":"bad","mode":"weird","rules":{"process_names":["x"]}},
          {"id":"later","mode":"generic","min_agent_version":"99.0","rules":{"process_names":["later"]}}
        ]}
        """;

    private AppInclusionService Service(ISnapshotVerifier v) =>
        new(_dir, v, agentVersion: () => new Version(1, 0), env: _ => null);

    [Fact]
    public void Accepted_snapshot_decides_in_rank_order_and_survives_restart()
    {
        var svc = Service(new AppsEnvelopeVerifier(Keys()));
        var r = svc.Update(AppsEnvelopeVerifier.Sign(Key.Private, "test-1", Payload(3)), "etag-3");
        Assert.True(r.Accepted);
        Assert.Equal(3, r.Version);
        Assert.Equal(5, svc.EntryCount);
        Assert.Equal(1, svc.SkippedEntries);
        Assert.Equal("test-1", svc.KeyId);

        Assert.Equal(new InclusionDecision(InclusionMode.Profile, "a-chat", "chat-p", "chat"), svc.Decide("ChatApp.exe", "Lobby"));
        Assert.Equal(InclusionMode.Ignore, svc.Decide("chatapp", "Settings - audio").Mode);
        Assert.Equal("web", svc.Decide("firefox.exe", "My Forum - thread").EntryId);
        Assert.Equal(InclusionDecision.None, svc.Decide("notepad.exe", "My Forum"));
        Assert.Equal(InclusionDecision.None, svc.Decide("later", ""));
        Assert.Equal("game", svc.Decide("game", "", null, @"%PROGRAMFILES%\Games\Studio\bin\game.exe", null).EntryId);
        Assert.Equal(InclusionDecision.None, svc.Decide("game", "", null, @"%APPDATA%\Games\game.exe", null));

        Assert.DoesNotContain("envelope", File.ReadAllText(Path.Combine(_dir, "apps-snapshot.dat")));   // kept protected
        var again = Service(new AppsEnvelopeVerifier(Keys()));
        Assert.Equal(3, again.Version);
        Assert.Equal("etag-3", again.ETag);
        Assert.Equal("a-chat", again.Decide("chatapp", "Lobby").EntryId);

        var old = again.Update(AppsEnvelopeVerifier.Sign(Key.Private, "test-1", Payload(2)), null);
        Assert.Equal((false, "older_version", 3L), (old.Accepted, old.Reason, old.Version));
    }

    [Fact]
    public void Bad_signature_and_foreign_key_are_refused()
    {
        var v = new AppsEnvelopeVerifier(Keys());
        var env = AppsEnvelopeVerifier.Sign(Key.Private, "test-1", Payload(3));
        using var doc = JsonDocument.Parse(env);
        var tampered = env.Replace(doc.RootElement.GetProperty("payload").GetString()!,
            Convert.ToBase64String(Encoding.UTF8.GetBytes(Payload(4))));
        Assert.False(v.Verify(tampered, out var json, out var why));
        Assert.Null(json);
        Assert.Equal("bad_signature", why);

        Assert.False(v.Verify(AppsEnvelopeVerifier.Sign(NewKey().Private, "test-1", Payload(3)), out _, out why));
        Assert.Equal("bad_signature", why);
        Assert.False(v.Verify(AppsEnvelopeVerifier.Sign(Key.Private, "other", Payload(3)), out _, out why));
        Assert.Equal("unknown_key_id", why);
        var textSchema = JsonNode.Parse(AppsEnvelopeVerifier.Sign(Key.Private, "test-1", Payload(3)))!;
        textSchema["schema"] = "1";
        Assert.False(v.Verify(textSchema.ToJsonString(), out _, out why));
        Assert.Equal("unsupported_schema", why);

        var svc = Service(v);
        var r = svc.Update(tampered, null);
        Assert.Equal((false, "bad_signature", 0L), (r.Accepted, r.Reason, r.Version));
        Assert.Equal(InclusionDecision.None, svc.Decide("chatapp", "Lobby"));
    }

    [Fact]
    public void No_keys_fails_closed()
    {
        var keys = Keys(testMode: false);   // the test keyring only counts in test mode
        Assert.Empty(keys);
        var svc = Service(new AppsEnvelopeVerifier(keys));
        var r = svc.Update(AppsEnvelopeVerifier.Sign(Key.Private, "test-1", Payload(3)), null);
        Assert.Equal((false, "no_keys"), (r.Accepted, r.Reason));
        Assert.Equal(InclusionDecision.None, svc.Decide("chatapp", "Lobby"));
    }
}
