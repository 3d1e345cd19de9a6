/*
 * Ensures a model file with the expected SHA-256 exists in a directory, reusing a matching file or
 * streaming a fresh download. The download goes to a ".part" file that is hashed before it
 * replaces the final path, so a failed check leaves the final path untouched.
 */
using System.Net.Http;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;

namespace Evralix.Capture.Ocr;

/// <summary>
/// Downloads an OCR model file on demand into the local data dir and
/// verifies its SHA-256.
/// </summary>
public static class OcrModelDownloader
{
    public static async Task<string> EnsureAsync(OcrModelFile m, string dir,
        CancellationToken ct, Microsoft.Extensions.Logging.ILogger? log = null)
    {
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, m.FileName);
        // A file whose hash does not match falls through and is downloaded again.
        if (File.Exists(path) && Verify(path, m.Sha256)) return path;

        var part = path + ".part";
        log?.LogInformation("Downloading OCR model {File} ({Size} MB)", m.FileName, m.Size / 1_000_000);
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("Evralix-Agent/0.1");
        // ResponseHeadersRead lets the body stream to disk instead of being buffered in memory
        // first.
        using (var resp = await http.GetAsync(m.Url, HttpCompletionOption.ResponseHeadersRead, ct)
            .ConfigureAwait(false))
        {
            resp.EnsureSuccessStatusCode();
            using var src = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            using var dst = File.Create(part);
            await src.CopyToAsync(dst, ct).ConfigureAwait(false);
        }
        if (!Verify(part, m.Sha256))
        {
            try { File.Delete(part); } catch { /* ignore */ }
            throw new InvalidDataException("SHA-256 mismatch for " + m.FileName);
        }
        File.Move(part, path, overwrite: true);
        return path;
    }

    public static bool Verify(string path, string sha256)
    {
        using var fs = File.OpenRead(path);
        // ToHexString yields uppercase hex, so the case-insensitive comparison accepts an expected
        // hash in either case.
        return Convert.ToHexString(SHA256.HashData(fs))
            .Equals(sha256, StringComparison.OrdinalIgnoreCase);
    }
}
