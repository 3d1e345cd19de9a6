/*
 * Holds the JSON shapes of the signed snapshot payload plus CompiledEntry, which turns one AppDto
 * into the lookup sets and compiled regexes that AppInclusionService.Matches reads. Normalization
 * here must agree with the service's lookups. Process names are lower-cased and have ".exe"
 * stripped, and site domains are lower-cased and have leading dots stripped. Building an entry
 * throws on an unknown mode or an invalid title pattern.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Evralix.Pipeline.AppInclusion;

// These DTOs deserialize the SIGNED canonical payload bytes. Absent properties keep the null/[] defaults
// below.
public sealed class AppRulesDto
{
    [JsonPropertyName("process_names")] public string[] ProcessNames { get; set; } = [];
    [JsonPropertyName("path_globs")] public string[] PathGlobs { get; set; } = [];
    [JsonPropertyName("publishers")] public string[] Publishers { get; set; } = [];
    [JsonPropertyName("title_regexes")] public string[] TitleRegexes { get; set; } = [];
    [JsonPropertyName("site_domains")] public string[] SiteDomains { get; set; } = [];
}

public sealed class AppDto
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("label")] public string Label { get; set; } = "";
    /// <summary>
    /// An absent kind becomes "other" and an absent mode becomes "generic".
    /// </summary>
    [JsonPropertyName("kind")] public string Kind { get; set; } = "other";
    [JsonPropertyName("mode")] public string Mode { get; set; } = "generic";
    [JsonPropertyName("profile")] public string? Profile { get; set; }
    [JsonPropertyName("rules")] public AppRulesDto Rules { get; set; } = new();
    [JsonPropertyName("min_agent_version")] public string? MinAgentVersion { get; set; }
    [JsonPropertyName("version")] public long Version { get; set; }
}

public sealed class PayloadDto
{
    [JsonPropertyName("schema")] public int Schema { get; set; }
    [JsonPropertyName("version")] public long Version { get; set; }
    [JsonPropertyName("generated_at")] public long GeneratedAt { get; set; }
    [JsonPropertyName("environment")] public string? Environment { get; set; }
    [JsonPropertyName("apps")] public List<AppDto> Apps { get; set; } = [];
}

/// <summary>The compiled form of an entry, built once per snapshot (not per tick).</summary>
public sealed class CompiledEntry
{
    public AppDto Entry { get; }
    public Core.InclusionMode Mode { get; }
    /// <summary>
    /// Uses an ordinal comparer, so callers must lower-case and normalize before lookup, as the
    /// service does.
    /// </summary>
    public HashSet<string> Processes { get; }          // normalized (.exe stripped), lower-cased
    public Regex[] Paths { get; }
    public HashSet<string> Publishers { get; }         // exact, case-insensitive
    public Regex[] Titles { get; }
    public string[] Sites { get; }                     // trimmed, leading dots stripped, lower-cased domains
    public Version? MinAgent { get; }

    public CompiledEntry(AppDto e)
    {
        Entry = e;
        Mode = ParseMode(e.Mode);
        Processes = new(e.Rules.ProcessNames.Select(p => NormProcess(p).ToLowerInvariant()), StringComparer.Ordinal);
        Paths = e.Rules.PathGlobs.Select(Glob.ToRegex).ToArray();
        // Trimmed and case-insensitive, so " ABC Ltd " matches "abc ltd".
        Publishers = new(e.Rules.Publishers.Select(p => p.Trim()), StringComparer.OrdinalIgnoreCase);
        Titles = e.Rules.TitleRegexes.Select(t => new Regex(t,
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, Timeout)).ToArray();
        // ".Example.com " becomes "example.com"; entries that end up empty are dropped, so no
        // domain is left empty.
        Sites = e.Rules.SiteDomains.Select(d => d.Trim().TrimStart('.').ToLowerInvariant()).Where(d => d.Length > 0).ToArray();
        // An absent or unparseable value leaves MinAgent null, which keeps the entry for every
        // agent version.
        if (e.MinAgentVersion is { Length: > 0 } mav && Version.TryParse(mav, out var v)) MinAgent = v;
    }

    /// <summary>Normalization for process_names: trim, then strip a trailing ".exe" (case-insensitive).</summary>
    public static string NormProcess(string p)
    {
        var s = (p ?? "").Trim();
        // Only one trailing ".exe" is removed: "Code.EXE " becomes "Code", and "a.exe.exe" becomes
        // "a.exe".
        return s.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? s[..^4] : s;
    }

    /// <summary>Exact parse; an unknown mode throws.</summary>
    public static Core.InclusionMode ParseMode(string m) => m switch
    {
        "profile" => Core.InclusionMode.Profile,
        "generic" => Core.InclusionMode.Generic,
        "ignore" => Core.InclusionMode.Ignore,
        "candidate-watch" => Core.InclusionMode.CandidateWatch,
        _ => throw new ArgumentException("unknown mode " + m),
    };

    /// <summary>
    /// Bounds each title-regex match; the service treats a timeout as no match.
    /// </summary>
    internal static readonly TimeSpan Timeout = TimeSpan.FromMilliseconds(100);
}
