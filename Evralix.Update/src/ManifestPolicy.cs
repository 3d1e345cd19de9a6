namespace Evralix.Update;

/// <summary>SPEC §16.1.3: rollout ceilings are within-channel only.</summary>
public static class ManifestPolicy
{
    public static Decision Evaluate(Manifest m, PolicyContext c)
    {
        if (m.Arch != c.Arch) return Decision.Skip("arch_mismatch");

        if (!Rollout.AcceptedChannels.TryGetValue(c.Channel, out var accepted) ||
            !accepted.Contains(m.Channel))
            return Decision.Skip("channel_mismatch");

        if (c.EffectiveNowMs > m.Expires) return Decision.Skip("expired");
        if (c.EffectiveNowMs + c.ClockSkewToleranceMs < m.NotBefore) return Decision.Skip("not_yet_valid");

        // The replay term of effectiveSeq (SPEC §16.1.1): a machine never steps backwards.
        if (m.Kind == ManifestKind.Release && m.Sequence < c.HighestSequence) return Decision.Skip("replayed_sequence");
        if (m.Kind == ManifestKind.Rollback && m.Sequence <= c.HighestSequence) return Decision.Skip("replayed_sequence");

        var installed = c.InstalledAgent ?? SemVer.Zero;
        bool agentApply;
        if (m.Kind == ManifestKind.Rollback)
        {
            // Rollback frame: the installed agent must be in supersedes, otherwise only the updater half
            // may apply; then revocation + blacklist guards → rollback (SPEC §16.1.4).
            if (c.InstalledAgent is not { } installedNow || !m.Supersedes.Contains(installedNow)) return AgentNotNeeded(m, c);
            if (IsRevoked(m.Version, c)) return Decision.Skip("version_revoked");
            if (c.IsBlacklisted(m.Version)) return Decision.Skip("blacklisted");
            agentApply = true;
        }
        else
        {
            agentApply = m.Version > installed;
            if (agentApply)
            {
                // Revocation skips below the actual applying update (SPEC §16.1.3); an updater-only
                // change does not revoke a version already running.
                if (IsRevoked(m.Version, c)) return Decision.Skip("version_revoked");
                if (c.IsBlacklisted(m.Version)) return Decision.Skip("blacklisted");
            }
        }

        // The updater applies only inside both its own ceiling and the manifest's ceiling.
        var updaterApply = false;
        if (m.Updater is { } u && u.Version > c.InstalledUpdater)
        {
            var rb = Rollout.Bucket(c.BucketKey, m.ReleaseId + ":updater");
            if (Rollout.Inside(rb, u.RolloutCeilingPercent) && Rollout.Inside(rb, m.RolloutCeilingPercent))
                updaterApply = true;
        }

        if (!agentApply && !updaterApply) return Decision.Skip("up_to_date");

        // Ceiling only bites the agent component — so an updater-only manifest is NOT skipped just
        // because its agent component is beyond this machine's ceiling; the updater component
        // applies now (SPEC §16.1.3 rollout-ceiling row).
        if (agentApply)
        {
            if (!Rollout.Inside(Rollout.Bucket(c.BucketKey, m.ReleaseId), m.RolloutCeilingPercent))
            {
                if (!updaterApply) return Decision.Skip("rollout_ceiling");
                return new Decision(DecisionKind.Apply, "updater_only_ceiling", NeedAgent: false, NeedUpdater: true);
            }
            if (m.Requires.MinVersion is { } mv && installed < mv) return Decision.Skip("requires_min_version");
            if (m.Requires.MinOsBuild is { } mb && c.OsBuild < mb) return Decision.Skip("requires_os_build");
            if (m.Requires.MinUpdaterVersion is { } mu && c.InstalledUpdater < mu && !updaterApply) return Decision.Skip("requires_updater");
        }

        return new Decision(DecisionKind.Apply,
            agentApply ? (m.Kind == ManifestKind.Rollback ? "rollback" : "update") : "updater_only",
            agentApply, updaterApply);
    }

    /// <summary>Rollback frame whose supersede list does not name the installed agent: the bundled
    /// updater still applies when it is newer than the installed one.</summary>
    static Decision AgentNotNeeded(Manifest m, PolicyContext c) =>
        m.Updater is { } u && u.Version > c.InstalledUpdater
            ? new Decision(DecisionKind.Apply, "updater_only", NeedAgent: false, NeedUpdater: true)
            : Decision.Skip("rollback_not_applicable");

    /// <summary>Local backstop: the manifest lists are authoritative, this protects against a stale
    /// machine that has not seen the latest manifest (SPEC §16.1.3).</summary>
    public static bool IsRevoked(SemVer v, PolicyContext c) =>
        c.RevokedVersions.Contains(v) || (c.MinGoodVersion is { } min && v < min);
}
