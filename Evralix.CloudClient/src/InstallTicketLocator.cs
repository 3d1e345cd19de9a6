using System.Text.RegularExpressions;

namespace Evralix.CloudClient;


/// <summary>A bearer secret. <see cref="ToString"/> shows only the <see cref="Masked"/> form.</summary>
public sealed record TicketRef(TicketKind Kind, string Value, TicketSource Source)
{
    public override string ToString() => $"{Kind} ticket from {Source} ({Masked})";

    public string Masked => Value.Length > 4
        ? Value[..2] + new string('*', Math.Min(8, Value.Length - 4)) + Value[^2..]
        : "****";

    public string BodyKey => Kind == TicketKind.Code ? "code" : "ticket";
}

/// <summary>
/// Recovers the per-download install code or token: first from the downloaded file's name, then
/// from the NTFS Zone.Identifier stream written at download time.
/// </summary>
public static class InstallTicketLocator
{
    /// <summary>Accepted download hosts.</summary>
    public static readonly string[] OfficialHosts = { "downloads.example", "dev.downloads.example" };
    public const int MaxUrlLength = 2048;
    public const int MinTokenLength = 8;
    public const int MaxTokenLength = 128;
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ"; // Crockford base32

    private static readonly Regex FileNameRx = new(
        @"^Evralix-Setup-(?<code>[0-9A-Za-z]{10})(?<suffix>(?:\s*\(\d{1,3}\)|\s*-\s*\d{1,3}|\s+\d{1,3}|\s*-?\s*[Cc]opy(?:\s*\(\d{1,3}\))?)?)(?:\.exe)?(?:\.(?:download|crdownload|part|partial|opdownload|tmp))?$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex PathRx = new(
        @"^/d/(?<t>[A-Za-z0-9_-]{8,128})/Evralix-Setup\.exe/?$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex ReferrerPageRx = new(
        @"^/d/(?<t>[A-Za-z0-9_-]{8,128})/?$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Crockford-normalise to the canonical 10-char code, else null. Case-insensitive; I and L map
    /// to 1 and O to 0. U is excluded from the table and therefore rejected outright.
    /// </summary>
    public static string? NormalizeCode(string? raw)
    {
        if (raw is null || raw.Length != 10) return null;
        var sb = new System.Text.StringBuilder(10);
        foreach (char c0 in raw)
        {
            char c = char.ToUpperInvariant(c0);
            if (c is 'I' or 'L') c = '1';
            else if (c == 'O') c = '0';
            if (Alphabet.IndexOf(c) < 0) return null;
            sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>Extract a 10-character install code from "Evralix-Setup-XXXXXXXXXX[.exe][.crdownload]",
    /// optionally followed by "(n)", "- n" or " n" with at most three digits, or a "Copy"/"-copy [(n)]" suffix.
    /// Accepts a full path or a bare leaf name.</summary>
    public static TicketRef? FromFileName(string? pathOrName)
    {
        if (string.IsNullOrWhiteSpace(pathOrName) || pathOrName.Length > 1024) return null;
        string leaf = pathOrName.Trim();
        int slash = Math.Max(leaf.LastIndexOf('\\'), leaf.LastIndexOf('/'));
        if (slash >= 0) leaf = leaf[(slash + 1)..];
        leaf = leaf.Trim();

        var m = FileNameRx.Match(leaf);
        if (!m.Success) return null;
        var code = NormalizeCode(m.Groups["code"].Value);
        return code is null ? null : new TicketRef(TicketKind.Code, code, TicketSource.FileName);
    }

    /// <summary>
    /// Validate an install URL — HTTPS, exact host from the allowlist, default port, no userinfo,
    /// path exactly /d/&lt;token&gt;/Evralix-Setup.exe (optional single trailing slash), token
    /// 8–128 of [A-Za-z0-9_-] — and return the token. Null on anything else.
    /// </summary>
    public static string? TokenFromUrl(string? url, bool allowReferrerPage = false)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        url = url.Trim();
        if (url.Length > MaxUrlLength) return null;
        foreach (char c in url)
            if (c is < '!' or > '~') return null; // no whitespace, control or non-ASCII
        if (url.Contains("/../", StringComparison.Ordinal) || url.Contains("/./", StringComparison.Ordinal)
            || url.EndsWith("/..", StringComparison.Ordinal) || url.EndsWith("/.", StringComparison.Ordinal))
            return null;

        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return null;
        if (uri.Scheme != Uri.UriSchemeHttps) return null;                 // rejects http:, javascript:, file:, data:…
        if (!string.IsNullOrEmpty(uri.UserInfo)) return null;              // no credentials in the URL
        if (!uri.IsDefaultPort) return null;                               // no :port on the bare host
        var host = uri.Host;                                               // Host is already lowercase
        if (!OfficialHosts.Contains(host, StringComparer.Ordinal)) return null;
        var path = uri.AbsolutePath;                                       // leaves %XX undecoded
        if (path.Contains('%') || path.Contains("//", StringComparison.Ordinal) || path.Contains("..", StringComparison.Ordinal))
            return null;

        var m = PathRx.Match(path);
        if (!m.Success && allowReferrerPage) m = ReferrerPageRx.Match(path);
        return m.Success ? m.Groups["t"].Value : null;
    }

    /// <summary>Parse Zone.Identifier content as line-based "key = value" pairs,
    /// preferring HostUrl over ReferrerUrl.</summary>
    public static TicketRef? FromZoneIdentifier(string? content)
    {
        if (string.IsNullOrWhiteSpace(content) || content.Length > 65536) return null;
        string? hostUrl = null, referrerUrl = null;
        foreach (var rawLine in content.Split('\n'))
        {
            var line = rawLine.Trim().TrimStart('\uFEFF');
            int eq = line.IndexOf('=');
            if (eq <= 0) continue;
            var key = line[..eq].Trim();
            var value = line[(eq + 1)..].Trim();
            if (key.Equals("HostUrl", StringComparison.OrdinalIgnoreCase)) { hostUrl ??= value; }
            else if (key.Equals("ReferrerUrl", StringComparison.OrdinalIgnoreCase)) { referrerUrl ??= value; }
        }

        var token = TokenFromUrl(hostUrl);
        if (token is not null) return new TicketRef(TicketKind.Token, token, TicketSource.ZoneIdentifierHostUrl);
        token = TokenFromUrl(referrerUrl, allowReferrerPage: true);
        if (token is not null) return new TicketRef(TicketKind.Token, token, TicketSource.ZoneIdentifierReferrerUrl);
        return null;
    }

    /// <summary>File name first, then Zone.Identifier.</summary>
    public static TicketRef? Locate(string? installerPath, IZoneIdentifierReader? zone = null)
    {
        if (string.IsNullOrWhiteSpace(installerPath)) return null;
        var fromName = FromFileName(installerPath);
        if (fromName is not null) return fromName;
        return FromZoneIdentifier((zone ?? new ZoneIdentifierReader()).Read(installerPath));
    }
}

/// <summary>Reads the Zone.Identifier alternate data stream of a downloaded file.</summary>
public sealed class ZoneIdentifierReader : IZoneIdentifierReader
{
    public const int MaxBytes = 8192;

    public string? Read(string installerPath)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(installerPath)) return null;
            using var fs = new FileStream(installerPath + ":Zone.Identifier",
                FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            var buffer = new byte[MaxBytes]; // bounded; the stream is a few hundred bytes
            int n = 0, read;
            while (n < buffer.Length && (read = fs.Read(buffer, n, buffer.Length - n)) > 0) n += read;
            return System.Text.Encoding.UTF8.GetString(buffer, 0, n);
        }
        catch (Exception)
        {
            return null; // absent, stripped, locked or denied
        }
    }
}
