using System.Text.Json.Nodes;
using Evralix.Update;
using Xunit;

namespace Evralix.Tests.Update;

public class ManifestTests
{
    static readonly (string Path, byte[] Bytes)[] Files = Fx.Files("Evralix.exe", "lib/Evralix.Core.dll");
    static readonly byte[] Zip = Fx.Zip(Files);

    [Fact]
    public void Reader_parses_a_valid_release()
    {
        var m = ManifestReader.Parse(Fx.Manifest("1.2.4", Zip, Files));

        Assert.Equal(ManifestKind.Release, m.Kind);
        Assert.Equal(new SemVer(1, 2, 4), m.Version);
        Assert.Equal("r-1.2.4", m.ReleaseId);
        Assert.Equal(Fx.Sha(Zip), m.Package.Sha256);
        Assert.Equal(new[] { "Evralix.exe", "lib/Evralix.Core.dll" }, m.Files.Select(f => f.Path));
        Assert.Null(m.Updater);
    }

    [Theory]
    [InlineData("unknown_field")]
    [InlineData("platform")]
    [InlineData("path_escape")]
    [InlineData("sizes")]
    [InlineData("self_revoke")]
    public void Reader_refuses_a_manifest_that_breaks_a_rule(string rule)
    {
        var json = Fx.Manifest("1.2.4", Zip, Files, o =>
        {
            switch (rule)
            {
                case "unknown_field": o["installScript"] = "run.cmd"; break;
                case "platform": o["platform"] = "linux"; break;
                case "path_escape": o["files"]![0]!["path"] = "../Evralix.exe"; break;
                case "sizes": o["package"]!["installSize"] = 99999; break;
                case "self_revoke": o["revokedVersions"] = new JsonArray("1.2.4"); break;
            }
        });

        var ex = Assert.Throws<ManifestException>(() => ManifestReader.Parse(json));
        Assert.Equal("manifest_invalid", ex.Code);
    }

    static PolicyContext Ctx(string installed = "1.2.3", long highest = 4, long now = 0, string[]? revoked = null) =>
        new("stable", "x64", SemVer.Parse(installed), SemVer.Parse("1.0.0"), now == 0 ? Fx.Now : now, highest,
            (revoked ?? []).Select(SemVer.Parse).ToList(), null, _ => false, "install-1", 19045);

    [Theory]
    [InlineData("newer", "update", true)]
    [InlineData("rollback", "rollback", true)]
    [InlineData("arch", "arch_mismatch", false)]
    [InlineData("expired", "expired", false)]
    [InlineData("replay", "replayed_sequence", false)]
    [InlineData("revoked", "version_revoked", false)]
    [InlineData("ceiling", "rollout_ceiling", false)]
    [InlineData("same", "up_to_date", false)]
    public void Policy_decides_update_rollback_or_why_it_skips(string c, string code, bool apply)
    {
        var m = ManifestReader.Parse(Fx.Manifest(c == "rollback" ? "1.2.2" : c == "same" ? "1.2.3" : "1.2.4", Zip, Files, o =>
        {
            if (c == "rollback") { o["kind"] = "rollback"; o["supersedes"] = new JsonArray("1.2.3"); }
            if (c == "arch") o["arch"] = "arm64";
            if (c == "ceiling") o["rolloutCeilingPercent"] = 0;
        }));
        var ctx = c switch
        {
            "expired" => Ctx(now: m.Expires + 1),
            "replay" => Ctx(highest: 6),
            "revoked" => Ctx(revoked: ["1.2.4"]),
            _ => Ctx(),
        };

        var d = ManifestPolicy.Evaluate(m, ctx);

        Assert.Equal(code, d.Code);
        Assert.Equal(apply, d.Apply);
        Assert.Equal(apply, d.NeedAgent);
    }

    [Fact]
    public void Rollout_bucket_is_the_big_endian_hash_prefix_mod_10000()
    {
        // sha256("install-1|r-1.2.4") starts c0ff1870; 0xc0ff1870 % 10000 = 3408.
        Assert.Equal(3408, Rollout.Bucket("install-1", "r-1.2.4"));
        Assert.True(Rollout.Inside(3408, 34.09));
        Assert.False(Rollout.Inside(3408, 34.08));
        Assert.True(Rollout.Inside(9999, 100));
        Assert.False(Rollout.Inside(0, 0));
    }
}
