using System.Security.Cryptography;
using System.Text.Json;

namespace Evralix.Update
{
    /// <summary>
    /// A manifest rejection: every rejection carries a code alongside its detail.
    /// </summary>
    public sealed class ManifestException : Exception
    {
        public string Code { get; }
        public ManifestException(string code, string detail) : base(code + ": " + detail) { Code = code; }
    }

    /// <summary>
    /// A release manifest. Fields that may be absent are null rather than
    /// defaulted, so an absent constraint and a neutral one stay distinguishable.
    /// </summary>
    public sealed record Manifest(
        ManifestKind Kind,
        string ReleaseId,
        SemVer Version,
        string Channel,
        string Arch,
        long Sequence,
        long GeneratedAt,
        long NotBefore,
        long Expires,
        SemVer? MinSupportedVersion,
        bool Urgent,
        double RolloutCeilingPercent,
        Requires Requires,
        PackageRef Package,
        IReadOnlyList<FileEntry> Files,
        Component Updater,
        IReadOnlyList<SemVer> Supersedes,
        IReadOnlyList<SemVer> RevokedVersions,
        SemVer? MinGoodVersion,
        string? NoteId);

    /// <summary>
    /// An advisory manifest: no package, no files, no updater, no releaseId.
    /// It carries only revoked versions, a minimum good version and a note.
    /// </summary>
    public sealed record Advisory(
        string AdvisoryId,
        long GeneratedAt,
        IReadOnlyList<SemVer> RevokedVersions,
        SemVer? MinGoodVersion,
        string? NoteId);

    /// <summary>
    /// The rules a path must satisfy to be named inside an install.
    /// </summary>
    public static class PathRules
    {
        /// <summary>
        /// The first character must be a letter, digit or underscore, so a segment never starts
        /// with a dot, space or dash. The whole segment is 1 to 99 ASCII characters.
        /// </summary>
        static readonly System.Text.RegularExpressions.Regex Segment = new(
            "^[A-Za-z0-9_][A-Za-z0-9._+()@=~ -]{0,98}$",
            System.Text.RegularExpressions.RegexOptions.Compiled
                | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

        /// <summary>
        /// This also rejects device names with an extension, such as "nul.txt" or "COM1.log", in
        /// any case.
        /// </summary>
        static readonly System.Text.RegularExpressions.Regex Reserved = new(
            @"^(con|prn|aux|nul|com[1-9]|lpt[1-9])(\..*)?$",
            System.Text.RegularExpressions.RegexOptions.Compiled
                | System.Text.RegularExpressions.RegexOptions.CultureInvariant
                | System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        public const string VerifiedMarker = ".evralix-verified";

        /// <summary>
        /// Returns null when the path is safe to name inside an install, otherwise
        /// the reason it is not. The verified marker is a reserved segment name.
        /// </summary>
        public static string? Problem(string p)
        {
            // A null path is rejected the same way as an empty one.
            if (string.IsNullOrEmpty(p)) return "empty path";
            if (p.Length > 200) return "path too long";
            if (p.IndexOf('\\') >= 0 || p.IndexOf(':') >= 0 || p.StartsWith('/') || p.IndexOf('\0') >= 0)
                return "path must be relative with forward slashes and no colon";
            foreach (var c in p.Split('/'))
            {
                // Split leaves empty segments for "a//b" or a trailing slash, so those are caught
                // here.
                if (c == "" || c == "." || c == "..") return "path has an empty, . or .. segment";
                // With no Multiline option, $ also matches before a final newline, so "name\n"
                // passes IsMatch. The length check rejects it because the match stops short of the
                // input.
                if (!Segment.IsMatch(c) || c.Length != Segment.Match(c).Value.Length)
                    return "path segment has a forbidden character";
                // Windows trims trailing dots and spaces, which would let two different names
                // reach one file.
                if (c.EndsWith('.') || c.EndsWith(' ')) return "path segment ends with a dot or space";
                if (Reserved.IsMatch(c)) return "reserved device name";
                if (c.Equals(VerifiedMarker, StringComparison.OrdinalIgnoreCase))
                    return "reserved name";
            }
            return null;
        }
    }
}
