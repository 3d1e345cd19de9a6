using System.Text.Json;
using System.Text.RegularExpressions;

namespace Evralix.Update;

/// <summary>
/// Parses and validates the two documents a customer's agent will obey:
/// the release manifest and the advisory. Strict, as the design demands:
/// unknown fields are refused, every path is checked common to this module
/// and the apply script, and the structure cannot describe anything that
/// would escape the staging root or target another product or architecture.
/// </summary>
public static class ManifestReader
{
    private static readonly Regex Hex64 = new("^[0-9a-f]{64}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex Id = new("^[A-Za-z0-9][A-Za-z0-9._-]{0,63}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex PkgPath = new(
        "^[A-Za-z0-9][A-Za-z0-9._-]{0,63}(/[A-Za-z0-9][A-Za-z0-9._-]{0,63}){0,6}\\.zip$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // ---------------------------------------------------------------- exclusive object reader
    /// <summary>
    /// Reads one JSON object and tracks which names it consumed; a leftover
    /// name is "unknown" and refused at the end. Prevents an attacker
    /// smuggling a directive the code never reads but a later version of
    /// this module would trust.
    /// </summary>
    private sealed class Obj
    {
        private readonly JsonElement _e;
        private readonly string _where;
        private readonly HashSet<string> _used = [];

        public Obj(JsonElement e, string where)
        {
            if (e.ValueKind != JsonValueKind.Object) throw Bad($"{where} must be an object");
            _e = e; _where = where;
        }

        public static ManifestException Bad(string m) => new("manifest_invalid", m);

        public JsonElement Req(string name)
        {
            _used.Add(name);
            return _e.TryGetProperty(name, out var v) ? v : throw Bad($"{_where}.{name} is missing");
        }

        public bool Has(string name, out JsonElement v)
        {
            _used.Add(name);
            return _e.TryGetProperty(name, out v) && v.ValueKind != JsonValueKind.Null;
        }

        public string Str(string name, Regex? re = null)
        {
            var v = Req(name);
            if (v.ValueKind != JsonValueKind.String) throw Bad($"{_where}.{name} must be a string");
            var s = v.GetString()!;
            if (re is not null && (!re.IsMatch(s) || re.Match(s).Value.Length != s.Length))
                throw Bad($"{_where}.{name} is invalid");
            return s;
        }

        public string? OptStr(string name, Regex? re = null) => Has(name, out _) ? Str(name, re) : null;

        public long Int(string name, long min, long max)
        {
            var v = Req(name);
            if (v.ValueKind != JsonValueKind.Number || !v.TryGetInt64(out var n) || n < min || n > max)
                throw Bad($"{_where}.{name} must be an integer in range");
            return n;
        }

        public double Num(string name, double min, double max)
        {
            var v = Req(name);
            if (v.ValueKind != JsonValueKind.Number || !v.TryGetDouble(out var d) || d < min || d > max || double.IsNaN(d))
                throw Bad($"{_where}.{name} out of range");
            return d;
        }

        public bool Bool(string name)
        {
            var v = Req(name);
            if (v.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) throw Bad($"{_where}.{name} must be boolean");
            return v.GetBoolean();
        }

        public SemVer Ver(string name) =>
            SemVer.TryParse(Str(name), out var v) ? v : throw Bad($"{_where}.{name} must be major.minor.patch");

        public SemVer? OptVer(string name) => Has(name, out _) ? Ver(name) : null;

        public IReadOnlyList<SemVer> Vers(string name, int max)
        {
            var v = Req(name);
            if (v.ValueKind != JsonValueKind.Array || v.GetArrayLength() > max)
                throw Bad($"{_where}.{name} must be a short list");
            var list = new List<SemVer>();
            foreach (var e in v.EnumerateArray())
                if (e.ValueKind != JsonValueKind.String || !SemVer.TryParse(e.GetString(), out var s))
                    throw Bad($"{_where}.{name} has an invalid version");
                else list.Add(s);
            return list;
        }

        public JsonElement Arr(string name)
        {
            var v = Req(name);
            return v.ValueKind == JsonValueKind.Array ? v : throw Bad($"{_where}.{name} must be a list");
        }

        public void NoUnknown()
        {
            foreach (var p in _e.EnumerateObject())
                if (!_used.Contains(p.Name)) throw Bad($"{_where}: unknown field {p.Name}");
        }
    }

    // ---------------------------------------------------------------- shared sub-shapes
    private static PackageRef Package(JsonElement e, string where)
    {
        var o = new Obj(e, where);
        string path = o.Str("path", PkgPath);
        if (path.Contains("..")) throw Obj.Bad(where + ".path invalid");
        string sha = o.Str("sha256", Hex64);
        long size = o.Int("size", 1, 629145600L);
        long installSize = o.Int("installSize", 1, 2147483648L);
        // A bomb is a package whose unpacked form dwarfs what it says about itself.
        if (installSize > size * 200) throw Obj.Bad(where + ".installSize implies a zip bomb");
        o.NoUnknown();
        return new PackageRef(path, sha, size, installSize);
    }

    private static IReadOnlyList<FileEntry> Files(JsonElement arr, PackageRef pkg, string where)
    {
        int n = arr.GetArrayLength();
        if (n == 0 || n > 5000) throw Obj.Bad($"{where}: file count out of range");
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var list = new List<FileEntry>(n);
        long sum = 0;
        foreach (var e in arr.EnumerateArray())
        {
            var o = new Obj(e, where);
            string path = o.Str("path");
            string? bad = PathRules.Problem(path);
            if (bad is not null) throw Obj.Bad($"{where}: {bad}");
            if (!seen.Add(path)) throw Obj.Bad($"{where}: duplicate path");
            string sha = o.Str("sha256", Hex64);
            long size = o.Int("size", 0, 1073741824L);
            o.NoUnknown();
            sum += size;
            list.Add(new FileEntry(path, sha, size));
        }
        // The apply script refuses an archive whose declared and actual size
        // disagree; if the manifest did not add up, it would be refused later
        // and far more expensively. Check here, where it is cheap.
        if (sum != pkg.InstallSize) throw Obj.Bad($"{where}: sizes do not add up to package.installSize");
        return list;
    }

    private static Component ReadComponent(JsonElement e)
    {
        var o = new Obj(e, "updater");
        var version = o.Ver("version");
        var pkg = Package(o.Req("package"), "updater.package");
        var files = Files(o.Arr("files"), pkg, "updater.files");
        double ceiling = o.Has("rolloutCeilingPercent", out var c) ? o.Num("rolloutCeilingPercent", 0, 100) : 100;
        o.NoUnknown();
        return new Component(version, pkg, files, ceiling);
    }

    // ---------------------------------------------------------------- manifest
    public static Manifest Parse(string json)
    {
        JsonDocument doc;
        try { doc = JsonDocument.Parse(json); } catch (JsonException) { throw new ManifestException("manifest_invalid", "not JSON"); }
        using (doc)
        {
            var o = new Obj(doc.RootElement, "manifest");
            if (o.Int("schema", 1, 1) != 1) throw Obj.Bad("schema");
            string kind = o.Str("kind");
            if (kind is not ("release" or "rollback")) throw Obj.Bad("kind must be release or rollback");
            var manifestKind = kind == "rollback" ? ManifestKind.Rollback : ManifestKind.Release;

            if (o.Str("product") != "evralix-agent") throw Obj.Bad("product mismatch");
            string releaseId = o.Str("releaseId", Id);
            var version = o.Ver("version");
            string channel = o.Str("channel");
            if (channel is not ("stable" or "beta" or "canary")) throw Obj.Bad("channel invalid");
            // Windows only, both architectures. A build targeting nothing
            // else is refused rather than interpreted.
            if (o.Str("platform") != "windows") throw Obj.Bad("platform must be windows");
            string arch = o.Str("arch");
            if (arch is not ("x64" or "arm64")) throw Obj.Bad("arch invalid");
            long sequence = o.Int("sequence", 1, 9007199254740991L);
            long generatedAt = o.Int("generatedAt", 1, 9007199254740991L);
            long notBefore = o.Int("notBefore", 1, 9007199254740991L);
            long expires = o.Int("expires", 1, 9007199254740991L);
            if (expires <= notBefore) throw Obj.Bad("expires must be after notBefore");
            var minSupported = o.OptVer("minSupportedVersion");
            bool urgent = o.Bool("urgent");
            double ceiling = o.Num("rolloutCeilingPercent", 0, 100);

            var req = new Obj(o.Req("requires"), "requires");
            var minVersion = req.OptVer("minVersion");
            long? minOsBuild = req.Has("minOsBuild", out _) ? req.Int("minOsBuild", 0, int.MaxValue) : null;
            var minUpdater = req.OptVer("minUpdaterVersion");
            req.NoUnknown();
            var requires = new Requires(minVersion, minOsBuild, minUpdater);

            var pkg = Package(o.Req("package"), "package");
            var files = Files(o.Arr("files"), pkg, "files");
            Component? updater = o.Has("updater", out var u) ? ReadComponent(u) : null;

            var supersedes = o.Vers("supersedes", 20);
            var revokedVersions = o.Vers("revokedVersions", 50);
            var minGood = o.OptVer("minGoodVersion");
            string? noteId = o.OptStr("noteId", Id);
            o.NoUnknown();

            if (manifestKind == ManifestKind.Rollback)
            {
                if (supersedes.Count == 0) throw Obj.Bad("a rollback must supersede at least one version");
                if (supersedes.Any(s => s <= version)) throw Obj.Bad("a rollback may only supersede NEWER versions than its target");
            }
            else if (supersedes.Count > 0) throw Obj.Bad("only a rollback may supersede versions");

            // Naming your own version as revoked would strand the agent
            // waiting to retreat from what it is running.
            if (revokedVersions.Contains(version)) throw Obj.Bad("a release cannot revoke itself");
            if (minGood is { } mg && version < mg) throw Obj.Bad("version is below its own minGoodVersion");

            return new Manifest(manifestKind, releaseId, version, channel, arch, sequence, generatedAt, notBefore, expires,
                minSupported, urgent, ceiling, requires, pkg, files, updater, supersedes, revokedVersions, minGood, noteId);
        }
    }

    /// <summary>
    /// The kind of a document untrusted, read only *to choose a verifier*.
    /// Strings the agent is not required to trust: an advisory read here is
    /// only ever checked against keys that verify an advisory, and a release
    /// only against keys that verify a release. The worst a misleading value
    /// costs is the verification it was supposed to get anyway.
    /// </summary>
    public static string KindOf(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.TryGetProperty("kind", out var k) && k.ValueKind == JsonValueKind.String ? k.GetString() ?? "" : "";
        }
        catch (JsonException) { return ""; }
    }

    /// <summary>Parses an advisory, for reading what an installed agent already trusts.</summary>
    public static Advisory ParseAdvisory(string json)
    {
        JsonDocument doc;
        try { doc = JsonDocument.Parse(json); } catch (JsonException) { throw new ManifestException("advisory_invalid", "not JSON"); }
        using (doc)
        {
            var o = new Obj(doc.RootElement, "advisory");
            if (o.Int("schema", 1, 1) != 1) throw Obj.Bad("schema");
            if (o.Str("kind") != "advisory") throw Obj.Bad("kind");
            if (o.Str("product") != "evralix-agent") throw Obj.Bad("product mismatch");
            string advisoryId = o.Str("advisoryId", Id);
            long generatedAt = o.Int("generatedAt", 1, 9007199254740991L);
            var revoked = o.Vers("revokedVersions", 50);
            var minGood = o.OptVer("minGoodVersion");
            string? noteId = o.OptStr("noteId", Id);
            o.NoUnknown();
            // An advisory that revokes nothing is not an advisory.
            if (revoked.Count == 0 && minGood is null) throw Obj.Bad("an advisory must revoke something");
            return new Advisory(advisoryId, generatedAt, revoked, minGood, noteId);
        }
    }
}
