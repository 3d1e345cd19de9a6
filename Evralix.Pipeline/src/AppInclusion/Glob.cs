using System.Text.RegularExpressions;

namespace Evralix.Pipeline.AppInclusion;

/// <summary>Path globs of the app snapshot, matched against paths tokenised to known-folder placeholders.</summary>
public static class Glob
{
    // Matched longest folder first, so %LOCALAPPDATA% wins over %USERPROFILE% and %PROGRAMFILES(X86)% over %PROGRAMFILES%.
    static readonly string[] Folders = ["LOCALAPPDATA", "APPDATA", "ProgramFiles(x86)", "ProgramFiles", "ProgramData", "TEMP", "USERPROFILE"];

    /// <summary>A glob over a tokenised path: <c>**</c> spans folders, <c>*</c> and <c>?</c> stay within one; case-insensitive, whole path.</summary>
    public static Regex ToRegex(string glob)
    {
        var g = glob.Trim().Replace('/', '\\');
        var sb = new System.Text.StringBuilder("^");
        for (int i = 0; i < g.Length; i++)
        {
            if (g[i] == '*' && i + 1 < g.Length && g[i + 1] == '*') { sb.Append(".*"); i++; }
            else if (g[i] == '*') sb.Append(@"[^\\]*");
            else if (g[i] == '?') sb.Append(@"[^\\]");
            else sb.Append(Regex.Escape(g[i].ToString()));
        }
        return new Regex(sb.Append('$').ToString(), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, CompiledEntry.Timeout);
    }

    /// <summary>The path with backslashes and its known-folder prefix replaced by a placeholder such as <c>%LOCALAPPDATA%</c>.</summary>
    public static string Tokenise(string path, Func<string, string?>? env = null)
    {
        var p = path.Trim().Replace('/', '\\');
        var roots = Folders
            .Select(f => (Token: "%" + f.ToUpperInvariant() + "%", Dir: (env?.Invoke(f) ?? Environment.GetEnvironmentVariable(f))?.Replace('/', '\\').TrimEnd('\\')))
            .Where(r => !string.IsNullOrEmpty(r.Dir))
            .OrderByDescending(r => r.Dir!.Length);
        foreach (var (token, dir) in roots)
            if (p.StartsWith(dir + @"\", StringComparison.OrdinalIgnoreCase))
                return token + p[dir!.Length..];
        return p;
    }
}
