using System.Security.Cryptography;

namespace Evralix.Update;

/// <summary>Result of checking a component directory against its manifest.</summary>
public sealed record IntegrityReport(IReadOnlyList<string> Missing, IReadOnlyList<string> Corrupt, bool MarkerMissing)
{
    public bool Ok => Missing.Count == 0 && Corrupt.Count == 0 && !MarkerMissing;

    /// <summary>Files needing (re)download or repair.</summary>
    public IEnumerable<string> Bad => Missing.Concat(Corrupt);
}

public static class Integrity
{
    /// <summary>SHA-256 of a file, lower-case hex.</summary>
    public static string Sha256File(string path)
    {
        // Read, write and delete sharing lets hashing run while another process still holds the
        // file open.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 81920, FileOptions.SequentialScan);
        return Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
    }

    /// <summary>
    /// Verify files under <paramref name="dir"/> against expected entries.
    /// Always checks existence and size (cheap); <paramref name="deep"/> also re-hashes every file.
    /// </summary>
    public static IntegrityReport Check(string dir, IReadOnlyList<FileEntry> files, bool deep)
    {
        var missing = new List<string>();
        var corrupt = new List<string>();
        // A missing marker fails Ok even when every file matches.
        var markerMissing = !File.Exists(Path.Combine(dir, ".evralix-verified"));

        foreach (var f in files)
        {
            // Manifest paths use '/'; reports keep that form, not the local path.
            var p = Path.Combine(dir, f.Path.Replace('/', Path.DirectorySeparatorChar));
            try
            {
                var info = new FileInfo(p);
                if (!info.Exists) { missing.Add(f.Path); continue; }
                // A wrong length counts as corrupt without hashing, so deep hashing only runs on
                // correctly sized files.
                if (info.Length != f.Size) { corrupt.Add(f.Path); continue; }
                if (deep && Sha256File(p) != f.Sha256) corrupt.Add(f.Path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { corrupt.Add(f.Path); }
        }
        return new IntegrityReport(missing, corrupt, markerMissing);
    }
}
