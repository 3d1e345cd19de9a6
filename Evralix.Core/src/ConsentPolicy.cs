using System;
using System.Collections.Generic;
using System.Linq;

namespace Evralix.Core;

/// <summary>The authoritative consent -> capture mapping (this
/// is the single evaluator the agent and the companion share so the UI, the config, and what the agent
/// actually captures cannot drift - a gate only the UI enforces is forbidden).</summary>
public static class ConsentPolicy
{
    /// <summary>The purpose-id source of truth. The companion's lifecycle/quality checks and this
    /// evaluator both read consent through these constants (spec C "no consent-schema drift"), and the
    /// purpose-to-capture mapping below is pinned by ConsentPolicyTests so the two cannot diverge.</summary>
    public const string MonitoringCore = "monitoring-core";
    /// <summary>
    /// These strings are the keys looked up in Consent.Purposes, so renaming one makes every
    /// existing grant stop matching and silently denies that purpose.
    /// </summary>
    public const string TypedInput = "typed-input-capture";
    public const string Voice = "voice-transcription";
    public const string ScreenshotEvidence = "screenshot-evidence";
    public const string ThirdPartyAi = "third-party-ai-processing";
    public const string AlertNotifications = "alert-notifications";
    public const string AppDiscovery = "app-discovery";

    /// <summary>A revoked grant is a STOP signal, not just absent fields (revocation quarantines
    /// and stops collecting). The companion AND the agent both honor it because both read the same
    /// signed config (spec C), and evralix-ctl mirrors it into agent-state.json as the agent's own
    /// view - so the agent never collects between the revocation and the companion's quarantine, and
    /// a missing companion still means no collection.</summary>
    public static bool IsRevoked(AgentConfig c) =>
        string.Equals(c.Consent.Authority, "revoked", StringComparison.OrdinalIgnoreCase);

    /// <summary>The config with the consent-gated capture toggles clamped by consent and pause state.
    /// A missing purpose is refused (false) - a config that omits a purpose denies it. The master pause
    /// zeroes every collection toggle while keeping session/heartbeat, so a paused agent still reports
    /// "I'm here and not collecting". Applying this at the single config load site (LoadAndApply) means
    /// every downstream consumer - CaptureLoops, CommandListener, the typed watcher - reads an already-
    /// consent-scrubbed config, so no later forgot-to-check path can capture a refused or paused thing.
    /// The STOP set the companion writes into agent-state.json (spec C), applied per-source on TOP of
    /// the base gates (Stop Everything = every source). Revocation collects nothing; "disabledSources"
    /// names sources by their capture path (ocr/typed/voice/screenshots) plus appDiscovery as "discovery".
    /// Sets the capture toggles false and returns a config the capture loops cannot act on.
    /// </summary>
    public static AgentConfig Effective(AgentConfig c, bool stopped = false,
        IReadOnlyCollection<string>? disabledSources = null)
    {
        // A purpose that is absent from the grant and one that is present but false both count as
        // not live.
        bool Live(string id) => c.Consent.Purposes.TryGetValue(id, out var live) && live;
        // A null stop set means no source is stopped.
        bool Off(string src) => disabledSources?.Contains(src) == true;
        // Profile aliases flow into matching inside the loops; the union here is the defensive mirror
        // so a config that somehow skips ApplyProfileGates still matches under every alias the parent
        // set lists for the child's devices.
        if (c.Profiles.Length > 0)
            c = c with { Child = c.Child with { Aliases = SharedPc.AliasUnion(c) } };
        var t = c.Policy.Capture;
        // The stopped flag is treated exactly like revocation, so it zeroes every capture and also
        // turns discovery off.
        bool revoked = stopped || IsRevoked(c); // a revoked grant stops even a stale config
        // Every capture below requires monitoring-core. Withdrawing it turns off OCR, typed, voice
        // and screenshots even when their own purposes are still true.
        bool active = !revoked && Live(MonitoringCore);
        // Discovery needs an AFFIRMATIVE STOP, not a missing flag: agent-state.json carries no stop
        // state until the companion first writes one, so ordinary collection would otherwise report
        // discovery off forever just because nothing has stopped yet. Discovery stops only for
        // revocation or a "discovery" source in the stop set - never for "the companion has not yet
        // relayed a choice".
        bool discoveryStopped = c.Discovery.Enabled && (revoked || Off("discovery"));
        // OCR needs only monitoring-core. With purposes {monitoring-core: true,
        // voice-transcription: true} and all toggles on, OCR and Voice stay on while Typed,
        // BrowserTyping, TamperTyping and Screenshots go off. BrowserTitleExcludes passes through
        // ungated.
        var gated = new CaptureToggles
        {
            // Purpose->capture mapping: a purpose inactive here means the matching capture collects
            // nothing - screenshots only for consented task snapshots, typed ONLY with typed-input,
            // voice with voice-transcription. A revoked grant zeroes everything
            Ocr = t.Ocr && active && !Off("ocr"),
            Typed = t.Typed && active && Live(TypedInput) && !Off("typed"),
            Voice = t.Voice && active && Live(Voice) && !Off("voice"),
            Screenshots = t.Screenshots && active && Live(ScreenshotEvidence) && !Off("screenshots"),
            // In-browser typing shares the typed-input purpose (spec D): zeroed under the pause,
            // inactive when the purpose is absent, and under the typed STOP source.
            BrowserTyping = t.BrowserTyping && active && Live(TypedInput) && !Off("typed"),
            BrowserTitleExcludes = t.BrowserTitleExcludes,
            TamperTyping = t.TamperTyping && active && Live(TypedInput) && !Off("typed"),
        };
        // When gating and discovery change nothing, the config is returned with only the alias
        // union applied.
        if (gated == t && !discoveryStopped) return c;
        return c with { Policy = c.Policy with { Capture = gated }, Discovery = discoveryStopped ? c.Discovery with { Enabled = false } : c.Discovery };
    }

    /// <summary>The rolling derived-context buffer may hold screen/typed context ONLY when
    /// monitoring.core is LIVE - not merely revoked. An enrolled grant withdrawn for the declared
    /// reason "changed-my-mind" short-circuits EVERY category default to absent, so this check demands
    /// liveness rather than a no-revocation check.</summary>
    public static bool RollingBufferAllowed(AgentConfig effective) =>
        !IsRevoked(effective) && effective.Policy.Capture.Ocr && effective.Policy.Capture.Typed;

    /// <summary>The ids a grant actually takes on (authority active) - these are what every
    /// cross-device effect decrypts under (BookAuthorizationPolicy: the decrypted purposes are the
    /// ONLY basis for book decisions).</summary>
    public static IReadOnlyList<string> LivePurposes(AgentConfig c) =>
        [.. c.Consent.Purposes.Where(p => p.Value && !IsRevoked(c)).Select(p => p.Key).OrderBy(x => x, StringComparer.Ordinal)];
}
