/*
 * Checks a zip update package against a signed file list, then extracts it into a fresh directory.
 * Extract first runs ValidateStructure, checks free disk space and recreates the destination. It
 * then streams each entry through WriteVerified, which enforces the size and SHA-256 of each file,
 * and writes a marker file last. On failure the partial destination is deleted, and foreign
 * exceptions go through Classify to become UpdateException codes with a transient flag.
 * SafeDeleteDirectory retries removal without throwing, and SafeDeletePath extends it to single
 * files.
 */
using System.IO.Compression;
using System.Security.Cryptography;

namespace Evralix.Update;

public static class PackageInstaller
{
    private const int ERROR_DISK_FULL = unchecked((int)0x80070070);
    private const int ERROR_HANDLE_DISK_FULL = unchecked((int)0x80070027);
    private const int ERROR_SHARING = unchecked((int)0x80070020);
    private const int ERROR_LOCK = unchecked((int)0x80070021);

    public static void ValidateStructure(string zipPath, PackageRef pkg, IReadOnlyList<FileEntry> files)
    {
        using var fs = new FileStream(zipPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        ZipArchive za;
        // The constructor parses the central directory, so a malformed archive fails here and is
        // reported as non-transient zip_corrupt; leaveOpen is set because the outer using owns the
        // stream.
        try { za = new ZipArchive(fs, ZipArchiveMode.Read, leaveOpen: true); }
        catch (InvalidDataException ex) { throw new UpdateException("zip_corrupt", null, false, ex); }
        using (za)
        {
            var expected = files.ToDictionary(f => f.Path, StringComparer.OrdinalIgnoreCase);
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            long totalSize = 0, totalCompressed = 0;
            foreach (var e in za.Entries)
            {
                var full = e.FullName;
                // Directory entries only need a valid path; they are not required to appear in the
                // file list.
                if (full.EndsWith('/') && e.Length == 0)  // directory entry, no payload
                {
                    if (PathRules.Problem(full.TrimEnd('/')) is not null) throw new UpdateException("zip_bad_path");
                    continue;
                }
                if (PathRules.Problem(full) is not null) throw new UpdateException("zip_bad_path");
                // The set ignores case, so two entries differing only in case are rejected as
                // duplicates.
                if (!seen.Add(full)) throw new UpdateException("zip_duplicate_entry");
                if (!expected.TryGetValue(full, out var fe)) throw new UpdateException("zip_extra_file");
                // The lookup ignores case, so an entry that differs from the list only by case
                // gets here and is reported as a case mismatch rather than as an extra file.
                if (!string.Equals(full, fe.Path, StringComparison.Ordinal)) throw new UpdateException("zip_case_mismatch");
                // The high 16 bits hold a Unix mode, where file-type bits 0xA000 mark a symlink;
                // bit 0x400 in the low bits is the Windows reparse-point attribute.
                var attrs = (e.ExternalAttributes >> 16) & 0xF000;
                if (attrs == 0xA000 || (e.ExternalAttributes & 0x400) != 0) throw new UpdateException("zip_symlink");
                if (e.Length != fe.Size) throw new UpdateException("zip_size_mismatch");
                totalSize += e.Length; totalCompressed += e.CompressedLength;
            }
            foreach (var f in files)
                if (!seen.Contains(f.Path)) throw new UpdateException("zip_missing_file");
            if (totalSize != pkg.InstallSize) throw new UpdateException("zip_size_mismatch");
            // Integer ratio of uncompressed to compressed bytes, for example 300 MB from 1 MB
            // gives 300, which is over 200 and rejected.
            if (totalCompressed > 0 && totalSize / Math.Max(1, totalCompressed) > 200) throw new UpdateException("zip_bomb");
        }
    }

    public static void Extract(string zipPath, PackageRef pkg, IReadOnlyList<FileEntry> files,
        string destDir, string markerJson, IPlatform platform, IFaults faults, CancellationToken ct)
    {
        ValidateStructure(zipPath, pkg, files);
        var parent = Path.GetDirectoryName(destDir)!;
        Directory.CreateDirectory(parent);
        // For example, a 500 MB install needs a 50 MB plus 64 MB reserve, so 614 MB must be free.
        var reserve = pkg.InstallSize / 10 + 64L * 1024 * 1024;
        if (platform.FreeDiskBytes(parent) < pkg.InstallSize + reserve)
            throw new UpdateException("disk_full", "not enough free space", transient: true);
        if (Directory.Exists(destDir)) SafeDeleteDirectory(destDir);
        Directory.CreateDirectory(destDir);
        var destRoot = Path.GetFullPath(destDir) + Path.DirectorySeparatorChar;
        try
        {
            using var fs = new FileStream(zipPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var za = new ZipArchive(fs, ZipArchiveMode.Read);
            var byPath = files.ToDictionary(f => f.Path, StringComparer.OrdinalIgnoreCase);
            foreach (var e in za.Entries)
            {
                ct.ThrowIfCancellationRequested();
                if (e.FullName.EndsWith('/')) continue;
                // ValidateStructure has already matched every file entry to the list, so this
                // lookup cannot miss.
                var f = byPath[e.FullName];
                var full = Path.GetFullPath(Path.Combine(destDir, e.FullName.Replace('/', Path.DirectorySeparatorChar)));
                // The trailing separator on destRoot stops a sibling such as dest2 from passing
                // the prefix test.
                if (!full.StartsWith(destRoot, StringComparison.OrdinalIgnoreCase))
                    throw new UpdateException("zip_bad_path");
                Directory.CreateDirectory(Path.GetDirectoryName(full)!);
                faults.At("extract.file:" + e.FullName);
                WriteVerified(e, f, full);
            }
            faults.At("extract.before-marker");
            // Written only after every file passed its size and hash checks, so the marker's
            // presence implies a complete extraction.
            File.WriteAllText(Path.Combine(destDir, ".evralix-verified"), markerJson);
        }
        catch (Exception ex) when (ex is not UpdateException and not SimulatedCrash and not OperationCanceledException)
        {
            SafeDeleteDirectory(destDir);
            // Cancellation and SimulatedCrash match neither filter, so they propagate and leave
            // the partial directory in place.
            throw Classify(ex);
        }
        catch (UpdateException) { SafeDeleteDirectory(destDir); throw; }
    }

    /// <summary>Stream entry bytes, hash them, refuse to go past the entry's own declared size, and
    /// create atomically (fails if the target exists, so a junction planted in the meantime cannot be written through).</summary>
    private static void WriteVerified(ZipArchiveEntry e, FileEntry f, string target)
    {
        using var src = e.Open();
        using var dst = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920,
            FileOptions.WriteThrough);
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buf = new byte[81920]; long total = 0; int r;
        while ((r = src.Read(buf, 0, buf.Length)) > 0)
        {
            total += r;
            // Checked before hashing or writing, so the oversized chunk never reaches the target
            // file.
            if (total > f.Size) throw new UpdateException("zip_size_mismatch", "entry larger than its signed size");
            sha.AppendData(buf, 0, r);
            dst.Write(buf, 0, r);
        }
        dst.Flush(flushToDisk: true);
        if (total != f.Size) throw new UpdateException("zip_size_mismatch");
        // The manifest hash must be lowercase hex for this comparison to succeed.
        if (Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant() != f.Sha256)
            throw new UpdateException("file_hash_mismatch");
    }

    /// <summary>Map an arbitrary I/O exception onto the drop/pause taxonomy by HRESULT.</summary>
    public static UpdateException Classify(Exception ex)
    {
        var hr = ex.HResult;
        // HRESULTs are checked before exception types because disk-full and lock errors arrive as
        // IOException and would otherwise fall into io_error.
        if (hr == ERROR_HANDLE_DISK_FULL || hr == ERROR_DISK_FULL)
            return new UpdateException("disk_full", null, true, ex);
        if (hr == ERROR_SHARING || hr == ERROR_LOCK)
            return new UpdateException("file_locked", null, true, ex);
        if (ex is UnauthorizedAccessException) return new UpdateException("access_denied", null, true, ex);
        if (ex is IOException) return new UpdateException("io_error", null, true, ex);
        if (ex is InvalidDataException) return new UpdateException("zip_corrupt", null, false, ex);
        return new UpdateException("extract_failed", null, false, ex);
    }

    /// <summary>Delete a directory tree the caller may be unable to fully clear (read-only bits, an
    /// antivirus scanner still holding a handle for a second or two). Never throws; true if it is gone.</summary>
    public static bool SafeDeleteDirectory(string dir, int attempts = 4)
    {
        for (int i = 0; i < attempts; i++)
        {
            try
            {
                if (!Directory.Exists(dir)) return true;
                foreach (var f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
                {
                    // Read-only files would make the recursive delete fail, so their attributes
                    // are cleared first.
                    try { File.SetAttributes(f, FileAttributes.Normal); } catch { /* best effort */ }
                }
                Directory.Delete(dir, recursive: true);
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The waits grow linearly, 50, 100 and 150 ms with the default four attempts, and
                // there is no wait after the last attempt.
                if (i < attempts - 1) Thread.Sleep(50 * (i + 1));
            }
        }
        // Reports the final state rather than whether a delete call succeeded.
        return !Directory.Exists(dir);
    }

    /// <summary>Best-effort removal of a single file, or a directory, without ever letting a delete
    /// failure bubble up: terminal paths must always be able to continue.</summary>
    public static void SafeDeletePath(string path)
    {
        try
        {
            if (Directory.Exists(path)) SafeDeleteDirectory(path);
            else if (File.Exists(path))
            {
                try { File.SetAttributes(path, FileAttributes.Normal); } catch { }
                try { File.Delete(path); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
