using System.Collections.Concurrent;
using System.Security.Cryptography;
using Evralix.Core;

namespace Evralix.Capture.Ocr;

/// <summary>
/// Engine model set: detector and recogniser directories under the
/// model root, per-set detection thresholds and the recogniser's
/// charset. RecOnlyId marks a set that only runs recognition.
/// </summary>
public sealed record PpOcrModelSet(
    string Id, string Title, string DetDir, string RecDir,
    float DetThresh, float BoxThresh, float UnclipRatio, string Charset,
    bool RecOnlyId = false);

/// <summary>
/// Known model sets, their file layout and the pinned hashes the
/// model files are verified against.
/// </summary>
public static class PpOcrCatalog
{
    /// <summary>
    /// Find takes the first case-insensitive id match, so ids must stay unique ignoring case.
    /// Detector directories may be shared, as ppocr-v5 and ppocr-v5-en share one.
    /// </summary>
    public static readonly IReadOnlyList<PpOcrModelSet> Sets =
    [
        new PpOcrModelSet("ppocr-v5", "PP-OCRv5 mobile (multilingual)",
            "ppocrv5-mobile-det", "ppocrv5-mobile-rec",
            0.30f, 0.60f, 1.5f, "full"),
        new PpOcrModelSet("ppocr-v5-en", "PP-OCRv5 mobile detector + English recogniser",
            "ppocrv5-mobile-det", "ppocrv5-en-mobile-rec",
            0.30f, 0.60f, 1.5f, "full"),
        new PpOcrModelSet("ppocr-v6-tiny", "PP-OCRv6 tiny",
            "ppocrv6-tiny-det", "ppocrv6-tiny-rec",
            0.20f, 0.40f, 1.4f, "full"),
        new PpOcrModelSet("ppocr-v6-small", "PP-OCRv6 small",
            "ppocrv6-small-det", "ppocrv6-small-rec",
            0.20f, 0.45f, 1.4f, "full"),
        new PpOcrModelSet("ppocr-v4", "PP-OCRv4 mobile (the RapidOCR models as shipped)",
            "ppocrv4-det", "ppocrv4-rec",
            0.30f, 0.50f, 1.6f, "full"),
        // Recognition-only set with a Latin head: no detector directory.
        new PpOcrModelSet("ppocr-v6-tiny-rec-evralix", "PP-OCRv6 tiny recogniser fine-tuned for game / web chat text, Latin head (Evralix)",
            null, "ppocrv6-tiny-rec-evralix",
            0.20f, 0.40f, 1.4f, "latin", RecOnlyId: true),
    ];

    /// <summary>Default policy engine ids.</summary>
    public static readonly string[] DefaultPolicyEngines =
        { "ppocr-v6-tiny-rec-evralix", "ppocr-v6-tiny-rec" };

    /// <summary>
    /// Default engine id: the PP-OCRv6 tiny recogniser, recognition only.
    /// </summary>
    public const string DefaultEngineId = "ppocr-v6-tiny-rec";

    /// <summary>Evralix-recognition-head set id.</summary>
    public const string RalmenixEngineId = "ppocr-v6-tiny-rec-evralix";

    /// <summary>True for recognition-only ids: a set flagged RecOnlyId,
    /// or any id ending in "-rec".
    /// </summary>
    public static bool IsRecOnlyId(string id) =>
        (Find(id)?.RecOnlyId ?? false) || id.EndsWith("-rec", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only ids listed in Sets are found. A derived id such as "ppocr-v6-tiny-rec" returns null
    /// here, and the registry strips the suffix itself.
    /// </summary>
    public static PpOcrModelSet? Find(string id) =>
        Sets.FirstOrDefault(s => s.Id.Equals(id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Model root: EVRALIX_OCR_MODELS wins, else models/ppocr next to
    /// the binaries if present, else models/ppocr under the data dir.
    /// </summary>
    public static string DefaultRoot()
    {
        // A blank or whitespace-only value counts as unset.
        var env = TestHooks.Env("EVRALIX_OCR_MODELS");
        if (!string.IsNullOrWhiteSpace(env)) return env;

        // The portable layout (models/ next to the binaries) takes
        // priority over the data dir.
        var portable = Path.Combine(AppContext.BaseDirectory, "models", "ppocr");
        // Only the directory is checked, not its files. An existing but empty portable dir still
        // wins, and the data dir is then never consulted.
        if (Directory.Exists(portable)) return portable;

        // This is returned even when it does not exist; Resolve then reports the files as missing.
        return Path.Combine(EvralixPaths.ModelsDir, "ppocr");
    }

    /// <summary>
    /// Resolved file triple (det, rec, dictYml) for a set. Each model
    /// is looked up as inference.onnx first, then under its PP-OCRv4
    /// file name. det is null when not needed, dictYml when absent.
    /// </summary>
    public static (string det, string rec, string dictYml)? Resolve(
        PpOcrModelSet set, string root, bool needDet = true)
    {
        // The first existing name wins, so inference.onnx shadows the PP-OCRv4 name in the same
        // directory. Null when neither exists.
        string? Pick(string dir, string[] names)
        {
            foreach (var n in names)
            {
                var p = Path.Combine(root, dir, n);
                if (File.Exists(p)) return p;
            }
            return null;
        }
        // The recogniser is always required; without it the whole set fails to resolve.
        var rec = Pick(set.RecDir, new[] { "inference.onnx", "ch_PP-OCRv4_rec_infer.onnx" });
        if (rec == null) return null;
        string? det = null;
        // The detector is skipped when not needed or when the set has no detector directory.
        if (needDet && set.DetDir != null)
        {
            det = Pick(set.DetDir, new[] { "inference.onnx", "ch_PP-OCRv4_det_infer.onnx" });
            if (det == null) return null;
        }
        // The dictionary is looked up only in the rec directory and is optional.
        var yml = Pick(set.RecDir, new[] { "inference.yml" });
        // The null-forgiving operators only quiet the compiler; det and dictYml can still be null
        // here.
        return (det!, rec, yml!);
    }

    // ------------------------------------------------------------------
    // model integrity
    // ------------------------------------------------------------------

    /// <summary>
    /// Known model files with their SHA-256 and size.
    /// Key = path relative to the model root, forward slashes.
    /// </summary>
#pragma warning disable CS1591
    public static readonly IReadOnlyDictionary<string, (string Sha256, long Size)> Files =
        new Dictionary<string, (string, long)>(StringComparer.OrdinalIgnoreCase)
        {
            // Keys must equal what Verify derives: the path relative to the root with forward
            // slashes (matched ignoring case). A file present on disk but absent here fails as
            // unknown.
            ["ppocrv5-mobile-det/inference.onnx"] = ("a431985659dc921974177a95adcfbb90fd9e51989a5e04d70d0b75f597b6e61d", 4826518),
            ["ppocrv5-mobile-det/inference.yml"] = ("98069072e1b6b37d727fd9d9f11725faa46d6ea0de012f2ed26caea011c37699", 903),
            ["ppocrv5-mobile-rec/inference.onnx"] = ("da72dc72ca4dc220df0dfde68c1dedc31c58d3e76a25871122e5056227d50092", 16534782),
            ["ppocrv5-mobile-rec/inference.yml"] = ("5dfeb2777f6d0db8177d8128a8acfcf6e6276dc4ac73ea3bf0dc06d6a5e85d8e", 148345),
            ["ppocrv5-en-mobile-rec/inference.onnx"] = ("b5f833dfc5d0eb71da397b4efa06ebeee9b431b690a47d6af40d77d8eabc557f", 7848423),
            ["ppocrv5-en-mobile-rec/inference.yml"] = ("27e91d0582f40168aa218303c76e184bc78fa7a5d105aad0cfbad8458b441067", 3964),
            ["ppocrv6-tiny-det/inference.onnx"] = ("193bab7a04fca699a6c82e6abb5b81bdb28177f0abd4062552b04908dafb19f8", 1780590),
            ["ppocrv6-tiny-det/inference.yml"] = ("3ac018be6f97499a08faa3bbdeb33640968d9307f6736d152902747a9f259593", 883),
            ["ppocrv6-tiny-rec/inference.onnx"] = ("9ef676d6ed3c88256a2d92c640c44f25b0c40947e111b14b8be8f594091563e6", 4462639),
            ["ppocrv6-tiny-rec/inference.yml"] = ("66170210bad538e83fff3c4a3867e547d6bf20b50d64b20347c4b913f3034ea1", 55571),
            ["ppocrv6-tiny-rec-evralix/inference.onnx"] = ("0f72a3463f9acbcf8f8d15d8882cd87819fb34638d9edc4249622f14abdaff4a", 2343027),
            ["ppocrv6-tiny-rec-evralix/inference.yml"] = ("ff9f6f3807477772fd92fa9c1bc3453e458b8220f672ae88a3206815545a63a9", 3678),
            ["ppocrv6-small-det/inference.onnx"] = ("d73e0058b7a8086bbd57f3d10b8bcd4ff95363f67e06e2762b5e814fe9c9410e", 9880512),
            ["ppocrv6-small-det/inference.yml"] = ("193f435274bf9f0b5f71a929bbfbcf148282df7e633b34e7c373e8f44741b516", 885),
            ["ppocrv6-small-rec/inference.onnx"] = ("5435fd747c9e0efe15a96d0b378d5bd157e9492ed8fd80edf08f30d02fa24634", 21159378),
            ["ppocrv6-small-rec/inference.yml"] = ("ab078671bb49f06228eadccd34f1bb501e157f7a047095ffb943ba81512c77d1", 150579),
            ["ppocrv4-det/ch_PP-OCRv4_det_infer.onnx"] = ("d2a7720d45a54257208b1e13e36a8479894cb74155a5efe29462512d42f49da9", 4745517),
            ["ppocrv4-rec/ch_PP-OCRv4_rec_infer.onnx"] = ("48fc40f24f6d2a207a2b1091d3437eb3cc3eb6b676dc3ef9c37384005483683b", 10857958),
        };
#pragma warning restore CS1591

    /// <summary>
    /// Keyed by path|size|mtime ticks. Failures are cached as well as successes, and entries are
    /// never removed.
    /// </summary>
    static readonly ConcurrentDictionary<string, string?> s_verified = new();

    /// <summary>
    /// null = OK, string = why. Results are cached per
    /// (path, size, mtime), so a file is hashed only once until it
    /// changes.
    /// </summary>
    public static string? Verify(string root, string path)
    {
        // Backslashes are normalised so Windows paths match the table keys. A path outside root
        // yields a "../" form that matches no key.
        var rel = Path.GetRelativePath(root, path).Replace('\\', '/');
        // Size and mtime in the key make a replaced file produce a new key and be re-hashed. A
        // missing file gets its own "missing" key, so it is rechecked once it appears.
        var key = path + "|" + (File.Exists(path)
            ? new FileInfo(path).Length + "|"
                + File.GetLastWriteTimeUtc(path).Ticks
            : "missing");
        // GetOrAdd may run the factory more than once under concurrent calls for the same key;
        // only one result is stored.
        return s_verified.GetOrAdd(key, _ =>
        {
            // The file can vanish between building the key and running the factory.
            if (!File.Exists(path)) return rel + ": file missing";
            if (!Files.TryGetValue(rel, out var expected))
                return rel + ": not a known model file";
            // The size check runs first, so a wrong-sized file is rejected without reading it all.
            if (new FileInfo(path).Length != expected.Size)
                return $"{rel}: size {new FileInfo(path).Length} != {expected.Size}";
            using var fs = File.OpenRead(path);
            // ToHexString yields upper-case hex while the table is lower-case, hence the
            // case-insensitive compare.
            var got = Convert.ToHexString(SHA256.HashData(fs));
            return got.Equals(expected.Sha256, StringComparison.OrdinalIgnoreCase)
                ? null
                : rel + ": SHA-256 mismatch";
        });
    }

    /// <summary>
    /// First failing file of a set's det (when needed), rec, yml, with
    /// the reason from Verify; null when all pass.
    /// </summary>
    public static string? VerifySet(PpOcrModelSet set, string root, bool needDet)
    {
        // File choice mirrors Resolve's preference. If neither name exists, the PP-OCRv4 name is
        // added and Verify reports it missing.
        var paths = new List<string>();
        if (needDet && set.DetDir != null)
        {
            var detOnnx = File.Exists(Path.Combine(root, set.DetDir, "inference.onnx"))
                ? "inference.onnx" : "ch_PP-OCRv4_det_infer.onnx";
            paths.Add(Path.Combine(root, set.DetDir, detOnnx));
        }
        var recOnnx = File.Exists(Path.Combine(root, set.RecDir, "inference.onnx"))
            ? "inference.onnx" : "ch_PP-OCRv4_rec_infer.onnx";
        paths.Add(Path.Combine(root, set.RecDir, recOnnx));
        // The yml is checked only when present, matching Resolve. If present, it must be listed in
        // Files or the set fails.
        if (File.Exists(Path.Combine(root, set.RecDir, "inference.yml")))
            paths.Add(Path.Combine(root, set.RecDir, "inference.yml"));
        // Order is det, rec, yml. The first failure stops the loop, so later files are not hashed.
        foreach (var p in paths)
        {
            var why = Verify(root, p);
            if (why != null) return why;
        }
        return null;
    }
}
