using System.Text;

namespace Evralix.Update;

/// <summary>
/// Crash-safe file writes for the update channel: write to a sibling temp file, flush with
/// write-through, then replace the destination and keep the previous generation as
/// <c>&lt;path&gt;.bak</c> whenever an original was present (<c>File.Replace</c>); a new file is
/// moved into place. UTF-8, no BOM.
/// </summary>
public static class AtomicFile
{
    /// <summary>
    /// Writes <paramref name="content"/> to <paramref name="path"/> atomically.
    /// <paramref name="faults"/> is an optional chaos hook (<see cref="IFaults"/>).
    /// </summary>
    public static void Write(string path, string content, IFaults? faults = null)
    {
        var dir = Path.GetDirectoryName(path)!;
        Directory.CreateDirectory(dir);
        var tmp = path + ".tmp";
        using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
        {
            var utf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
            var bytes = utf8.GetBytes(content);
            fs.Write(bytes, 0, bytes.Length);
            // Forcing the bytes to disk before the swap means the destination never names a file
            // whose contents are only cached.
            fs.Flush(flushToDisk: true);
        }
        // A fault here leaves the old destination intact beside a complete .tmp.
        faults?.At("atomic.before-replace:" + Path.GetFileName(path));
        // File.Replace needs an existing destination, so a first write moves the temp file instead
        // and no .bak is made.
        if (File.Exists(path))
        {
            // File.Replace swaps atomically and keeps the previous generation at <path>.bak.
            File.Replace(tmp, path, path + ".bak", ignoreMetadataErrors: true);
        }
        else
        {
            File.Move(tmp, path);
        }
        faults?.At("atomic.after-replace:" + Path.GetFileName(path));
    }

    /// <summary>
    /// Reads <paramref name="path"/> (and then <c>&lt;path&gt;.bak</c>) returning the first candidate
    /// for which <paramref name="isValid"/> succeeds; null when neither is readable. I/O and access
    /// errors on a candidate are skipped.
    /// </summary>
    public static string? ReadWithBackup(string path, Func<string, bool> isValid)
    {
        // The .bak is tried only when the primary is missing, unreadable or rejected by isValid.
        foreach (var candidate in new[] { path, path + ".bak" })
        {
            try
            {
                if (!File.Exists(candidate)) continue;
                var text = File.ReadAllText(candidate, Encoding.UTF8);
                if (isValid(text)) return text;
            }
            catch (IOException) { /* another writer is mid-replace, or it has vanished */ }
            catch (UnauthorizedAccessException) { }
        }
        // Also null when both files exist but fail validation.
        return null;
    }
}
