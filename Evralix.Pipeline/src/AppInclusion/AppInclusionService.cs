/*
 * Holds the agent's active app-inclusion snapshot and answers, for a process and window title,
 * which inclusion mode applies. A signed envelope can arrive in three ways: through Update, from
 * the protected cache file at construction, or from a test fixture. Activate verifies the
 * envelope, parses it, rejects older versions, drops entries that need a newer agent, swaps the
 * volatile _active reference, clears the decision cache, optionally persists, and raises Changed.
 * Decide reads _active once without locking, checks a short-lived cache under _gate, and otherwise
 * evaluates every entry, keeping the highest-ranked match. While the test fixture is in use, the
 * disk cache is never read or written and Update refuses.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Evralix.Core;
using Evralix.Storage;
using Microsoft.Extensions.Logging;

// Agent side of the app-inclusion snapshot: this service verifies, parses, activates (volatile swap),
// caches protected, and answers the per-app decision.
namespace Evralix.Pipeline.AppInclusion;

public sealed class AppInclusionService : IAppInclusion, IAppSnapshotSink
{
    readonly ISnapshotVerifier _verifier;
    readonly IProcessMetadata? _meta;
    readonly ILogger<AppInclusionService>? _log;
    readonly Func<DateTimeOffset> _clock;
    readonly Func<Version> _agentVersion;
    readonly string? _cachePath;
    readonly bool _fixture;

    /// <summary>
    /// Each activation replaces the whole Active record with one reference write, so a reader that
    /// copies it into a local works on one consistent snapshot without taking _gate.
    /// </summary>
    volatile Active? _active;                                  // volatile swap — readers never lock
    readonly object _gate = new();
    /// <summary>
    /// Guarded by _gate. A stamp older than DecisionTtl forces re-evaluation, and the map is
    /// emptied on every activation and whenever it holds more than 1024 entries.
    /// </summary>
    readonly Dictionary<string, (InclusionDecision D, DateTimeOffset Stamp)> _cache = new();
    /// <summary>
    /// Callback mapping (process, title) to a site domain; only the cached Decide calls it, and its
    /// exceptions are swallowed.
    /// </summary>
    Func<string, string, string>? _site;
    string? _etag;

    public const int MaxTitleChars = 500;
    public static readonly TimeSpan DecisionTtl = TimeSpan.FromSeconds(10);

    public AppInclusionService(string dataDirectory, ISnapshotVerifier verifier,
        IProcessMetadata? meta = null, ILogger<AppInclusionService>? log = null,
        Func<DateTimeOffset>? clock = null, Func<Version>? agentVersion = null, Func<string, string?>? env = null)
    {
        _verifier = verifier; _meta = meta; _log = log;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        _agentVersion = agentVersion ?? DefaultAgentVersion;
        env ??= TestHooks.Env;
        // A null dataDirectory leaves _cachePath null, which turns both Persist and LoadCache into
        // no-ops.
        _cachePath = dataDirectory is null ? null : System.IO.Path.Combine(dataDirectory, "apps-snapshot.dat");

        // Test-mode fixture: EVRALIX_TEST_MODE + EVRALIX_APPS_SNAPSHOT = a .json file containing a signed
        // envelope. Never affects production.
        if (env("EVRALIX_TEST_MODE") == "1" && env("EVRALIX_APPS_SNAPSHOT") is { Length: > 0 } f && System.IO.File.Exists(f))
        {
            // Set before reading the file, so even an unreadable or rejected fixture blocks Update
            // and skips the disk cache.
            _fixture = true;
            try
            {
                var res = Activate(System.IO.File.ReadAllText(f), etag: null, persist: false);
                _log?.LogWarning("TEST MODE: app-inclusion snapshot loaded from fixture file ({Result})",
                    res.Accepted ? "accepted" : "rejected: " + res.Reason);
            }
            catch (Exception ex) { _log?.LogWarning(ex, "TEST MODE: app-inclusion fixture unreadable; using built-in profiles"); }
            return;
        }

        // Runs last so that Activate sees every field assigned above.
        LoadCache();
    }

    public event Action? Changed;

    /// <summary>
    /// 0 means no snapshot has been activated.
    /// </summary>
    public long Version => _active?.Version ?? 0;
    public string? KeyId => _active?.KeyId;
    public string? ETag => _etag;
    public bool UsingFixture => _fixture;
    public int EntryCount => _active?.Parsed.Entries.Length ?? 0;
    public int SkippedEntries => _active?.Parsed.SkippedEntries ?? 0;

    static Version DefaultAgentVersion() => System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0, 0, 0);

    public void SetSiteLookup(Func<string, string, string>? lookup) => _site = lookup;

    // IAppSnapshotSink — the control-channel handler hands us the signed envelope.
    public AppSnapshotResult Update(string envelopeJson, string? etag)
    {
        // Reports the current version so the caller can see what stays active.
        if (_fixture) return new AppSnapshotResult(false, "fixture_active", Version);
        return Activate(envelopeJson, etag, persist: true);
    }

    AppSnapshotResult Activate(string envelope, string? etag, bool persist)
    {
        // The verifier supplies the canonical payload that is parsed below; a rejection leaves
        // _active, _etag and the cache untouched.
        if (!_verifier.Verify(envelope, out var canonical, out var why))
        {
            _log?.LogWarning("App snapshot rejected: signature check failed ({Reason}); keeping the previous snapshot / built-in profiles", why);
            return new AppSnapshotResult(false, why ?? "bad_signature", Version);
        }
        if (!AppSnapshotParser.TryParse(canonical!, out var parsed, out var perr))
        {
            _log?.LogWarning("App snapshot rejected: {Error}", perr);
            return new AppSnapshotResult(false, "invalid: " + perr, Version);
        }
        // monotonic — a stale signed snapshot (replay) is ignored, not offered.
        var cur = _active;
        // Only strictly older versions are refused: with version 7 active, an incoming 7 is
        // re-activated and a 6 returns "older_version".
        if (cur is not null && parsed.Payload.Version < cur.Version)
            return new AppSnapshotResult(false, "older_version", cur.Version);

        // Fold in the compatibility filter: entries whose min_agent_version this agent doesn't meet are
        // skipped.
        var agent = _agentVersion();
        var kept = parsed.Entries.Where(e => e.MinAgent is null || e.MinAgent <= agent).ToArray();
        // SkippedEntries keeps the parser's count, so entries dropped by this filter lower
        // EntryCount but are not counted there.
        var compatible = new AppSnapshotParser.Parsed(parsed.Payload, kept, parsed.SkippedEntries);

        // For the diagnostic "current (verified v…, kid …)" — recovered from the envelope itself.
        string kid = "";
        // keyId is read only for diagnostics; a missing field or a parse failure leaves it empty
        // and does not block activation.
        try { using var ed = JsonDocument.Parse(envelope); if (ed.RootElement.TryGetProperty("keyId", out var k)) kid = k.GetString() ?? ""; }
        catch { }
        _active = new Active(compatible, parsed.Payload.Version, kid);
        _etag = etag;
        // Cleared after the swap, so cached decisions made against the previous snapshot are
        // discarded.
        lock (_gate) _cache.Clear();
        // The raw envelope is stored rather than the parsed form, so LoadCache verifies it again
        // on the next start.
        if (persist) Persist(envelope, etag);
        _log?.LogInformation("App snapshot v{Version} active: {Entries} entries ({Skipped} skipped)",
            parsed.Payload.Version, kept.Length, parsed.SkippedEntries);
        // Handler exceptions are swallowed so a successful activation still reports success.
        try { Changed?.Invoke(); } catch { }
        return new AppSnapshotResult(true, null, parsed.Payload.Version);
    }

    // Envelope + ETag as ONE protected blob.
    void Persist(string envelope, string? etag)
    {
        if (_cachePath is null) return;
        try
        {
            // The {envelope, etag} shape written here is exactly what LoadCache reads back.
            var json = JsonSerializer.Serialize(new { envelope, etag });
            SecretProtector.WriteProtected(_cachePath, Encoding.UTF8.GetBytes(json));
        }
        catch (Exception ex) { _log?.LogWarning(ex, "Could not cache the app snapshot"); }
    }

    void LoadCache()
    {
        if (_cachePath is null) return;
        try
        {
            var raw = SecretProtector.ReadProtected(_cachePath);
            if (raw is null) return;
            using var doc = JsonDocument.Parse(Encoding.UTF8.GetString(raw));
            // A missing envelope property throws and is logged by the catch below.
            string env = doc.RootElement.GetProperty("envelope").GetString() ?? "";
            string? etag = doc.RootElement.TryGetProperty("etag", out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;
            // The result is ignored; a cached snapshot that fails verification simply leaves no
            // snapshot active.
            Activate(env, etag, persist: false);
        }
        catch (Exception ex) { _log?.LogWarning(ex, "Cached app snapshot unreadable; using built-in profiles"); }
    }

    // IAppInclusion — the per-app decision against the CURRENT active snapshot, cached briefly. Never throws.
    public InclusionDecision Decide(string process, string title)
    {
        var act = _active;
        // With nothing to match, the cache and site lookup are skipped entirely.
        if (act is null || act.Parsed.Entries.Length == 0) return InclusionDecision.None;
        process ??= "";
        title ??= "";
        var key = CompiledEntry.NormProcess(process).ToLowerInvariant() + "\u0001" + title;
        var now = _clock();
        lock (_gate)
            if (_cache.TryGetValue(key, out var c) && now - c.Stamp < DecisionTtl) return c.D;
        string? site = null;
        try { site = _site?.Invoke(process, title); } catch { }
        // Lazy, so process metadata is fetched only when an entry that declares paths or
        // publishers is checked; evaluation runs outside the lock.
        var d = Evaluate(act, process, title, site, new Lazy<ProcessFacts?>(() =>
        {
            try { return _meta?.ForProcess(process); } catch { return null; }
        }));
        lock (_gate)
        {
            if (_cache.Count > 1024) _cache.Clear();
            _cache[key] = (d, now);
        }
        return d;
    }

    /// <summary>Decide with already-known facts (tests / callers that have paths). Not cached.</summary>
    public InclusionDecision Decide(string process, string title, string? site, string? path, string? publisher)
    {
        // Without path and publisher, the facts are null, so any entry declaring path globs or
        // publishers cannot match.
        var act = _active;
        if (act is null || act.Parsed.Entries.Length == 0) return InclusionDecision.None;
        return Evaluate(act, process ?? "", title ?? "", site, new Lazy<ProcessFacts?>(() =>
            path is null && publisher is null ? null : new ProcessFacts(path, publisher, null)));
    }

    /// <summary>
    /// Checks every entry and keeps the best match according to Better. Title regexes see at most
    /// the first MaxTitleChars characters.
    /// </summary>
    static InclusionDecision Evaluate(Active act, string process, string title, string? site, Lazy<ProcessFacts?> facts)
    {
        var norm = CompiledEntry.NormProcess(process).ToLowerInvariant();
        var t = title.Length > MaxTitleChars ? title[..MaxTitleChars] : title;
        var hostKind = HostKinds.Of(process);
        CompiledEntry? best = null;
        foreach (var e in act.Parsed.Entries)
            if (Matches(e, norm, t, site, hostKind, facts))
                if (best is null || Better(e, best)) best = e;
        // A profile name is returned only for Profile mode.
        return best is null ? InclusionDecision.None : new InclusionDecision(best.Mode,
            best.Entry.Id, best.Mode == InclusionMode.Profile ? best.Entry.Profile : null, best.Entry.Kind);
    }

    // Spec conflict ranking: ignore > profile > generic > candidate-watch; ties → lowest id.
    static int Rank(InclusionMode m) => m switch
    {
        InclusionMode.Ignore => 4,
        InclusionMode.Profile => 3,
        InclusionMode.Generic => 2,
        InclusionMode.CandidateWatch => 1,
        _ => 0
    };
    /// <summary>
    /// A higher rank wins outright; at equal rank the ordinal-smaller id wins, so Profile entries
    /// "b" and "a" resolve to "a".
    /// </summary>
    static bool Better(CompiledEntry a, CompiledEntry b) => Rank(a.Mode) != Rank(b.Mode) ? Rank(a.Mode) > Rank(b.Mode)
        : string.CompareOrdinal(a.Entry.Id, b.Entry.Id) < 0;

    /// <summary>All four dimensions AND; declared-but-unavailable (no path/publisher facts) is a
    /// mismatch — never a guess.</summary>
    internal static bool Matches(CompiledEntry e, string proc, string title, string? site, string hostKind, Lazy<ProcessFacts?> facts)
    {
        // Identity: a declared process name, or a declared website the current domain matches (or is a
        // subdomain of). Titles may QUALIFY either but never on their own.
        var procHit = e.Processes.Count > 0 && e.Processes.Contains(proc);   // exact, not substring
        // Site "docs.example.com" matches domain "example.com" through the ".example.com" suffix,
        // while "notexample.com" does not.
        if (!procHit && e.Sites.Length != 0 && !string.IsNullOrEmpty(site))
        {
            var h = site.ToLowerInvariant();
            procHit = e.Sites.Any(d => h == d || h.EndsWith("." + d, StringComparison.Ordinal));
        }
        // An entry with only title rules is identified when HostKinds.Of(process) equals the
        // entry's Kind.
        if (!procHit && e.Processes.Count == 0 && e.Sites.Length == 0 && e.Titles.Length != 0)
            procHit = hostKind is not null && hostKind == e.Entry.Kind;
        if (!procHit) return false;

        if (e.Paths.Length != 0)
        {
            var p = facts.Value?.Path;              // path RESOLVED for the process being evaluated
            if (p is null) return false;
            var tok = Glob.Tokenise(p);
            bool any = false;
            // Patterns are ORed. A pattern that times out counts as no match, and the remaining
            // patterns are still tried.
            foreach (var r in e.Paths) { try { if (r.IsMatch(tok)) { any = true; break; } } catch (RegexMatchTimeoutException) { } }
            if (!any) return false;
        }
        if (e.Publishers.Count > 0)
        {
            var pub = facts.Value?.Publisher;       // no publisher → mismatch
            // The publisher is trimmed, and the set's comparer makes the check case-insensitive.
            if (string.IsNullOrWhiteSpace(pub) || !e.Publishers.Contains(pub.Trim())) return false;
        }
        if (e.Titles.Length != 0)
        {
            bool any = false;
            // ORed like the path patterns, and matched against the truncated title.
            foreach (var r in e.Titles) { try { if (r.IsMatch(title)) { any = true; break; } } catch (RegexMatchTimeoutException) { } }
            if (!any) return false;
        }
        return true;
    }

    /// <summary>
    /// An immutable bundle swapped as a unit; KeyId is "" when the envelope carried none.
    /// </summary>
    private sealed record Active(AppSnapshotParser.Parsed Parsed, long Version, string KeyId);
}
