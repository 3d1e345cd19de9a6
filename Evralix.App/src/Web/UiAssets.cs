/*
 * Locates the folder the front end is served from and checks it against a JSON manifest of
 * relative paths, sizes and SHA-256 hashes. Folder picks the directory, and Verify takes that
 * directory and returns null only when every listed file matches, no unlisted file exists and
 * index.html is present. Otherwise Verify returns a short reason string, and an exception thrown
 * during the check becomes such a reason too.
 */
namespace Evralix.App.Web;

using System.Security.Cryptography;
using System.Text.Json;
using Evralix.Core;

/// <summary>Finds the UI folder and checks it isn't corrupted — the UI's files plus a fingerprint list.</summary>
public static class UiAssets
{
    /// <summary>The list of files and their fingerprints stored alongside the UI.</summary>
    public const string ManifestName = "ui-manifest.json";

    /// <summary>The UI folder — from the test switch, else next to the executable, else the app folder.</summary>
    public static string Folder()
    {
        // A non-blank override wins and is returned as given, without checking that it exists.
        var hook = TestHooks.Env("EVRALIX_UI_DIR");
        if (!string.IsNullOrWhiteSpace(hook)) return hook;

        // Uses the base directory when the process path yields no directory.
        var next = Path.Combine(Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory, "ui");
        return Directory.Exists(next) ? next : Path.Combine(AppContext.BaseDirectory, "ui");
    }

    /// <summary>Null when the folder matches its recorded fingerprints, otherwise why not.</summary>
    public static string? Verify(string folder)
    {
        try
        {
            var manifest = Path.Combine(folder, ManifestName);
            if (!File.Exists(manifest)) return "no ui manifest";
            using var doc = JsonDocument.Parse(File.ReadAllBytes(manifest));
            if (!doc.RootElement.TryGetProperty("files", out var files) || files.ValueKind != JsonValueKind.Array)
                return "bad ui manifest";
            // The manifest is pre-listed so the scan for unlisted files does not flag it.
            var wanted = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ManifestName };
            foreach (var entry in files.EnumerateArray())
            {
                var path = entry.GetProperty("path").GetString() ?? "";
                // Entries are rejected before they are combined with the folder, so "../x" or
                // "C:\x" fails here.
                if (path.Length == 0 || path.Contains("..") || Path.IsPathRooted(path)) return "bad path in ui manifest";
                var full = Path.GetFullPath(Path.Combine(folder, path));
                if (!full.StartsWith(Path.GetFullPath(folder), StringComparison.OrdinalIgnoreCase)) return "path outside the ui folder";
                var file = new FileInfo(full);
                if (!file.Exists) return "missing " + path;
                // The size is compared first, so a file whose length differs is never hashed.
                if (file.Length != entry.GetProperty("size").GetInt64()) return "changed " + path;
                var want = entry.GetProperty("sha256").GetString() ?? "";
                // Lowercase hex compared ordinally means the manifest must store lowercase hashes.
                var have = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(full))).ToLowerInvariant();
                if (!string.Equals(want, have, StringComparison.Ordinal)) return "changed " + path;
                // Separators are normalised so entries match the GetRelativePath output used by
                // the scan below.
                wanted.Add(path.Replace('/', Path.DirectorySeparatorChar));
            }
            foreach (var file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
                if (!wanted.Contains(Path.GetRelativePath(folder, file))) return "unexpected file " + Path.GetRelativePath(folder, file);
            // Reached only when nothing is unlisted, so index.html must also appear in the
            // manifest.
            return File.Exists(Path.Combine(folder, "index.html")) ? null : "no index.html";
        }
        catch (Exception e)
        {
            // Only the type name is kept, for example "ui check failed (JsonException)" for
            // malformed JSON.
            return "ui check failed (" + e.GetType().Name + ")";
        }
    }
}
