namespace Evralix.Update;

public sealed partial class UpdateEngine
{
    /// <summary>
    /// Make <paramref name="target"/> the current agent: agents quit, the pointer is committed, then the
    /// agents are started again through the launcher.
    /// </summary>
    private async Task SwitchToAsync(string target, string? from, CancellationToken ct)
    {
        await QuitAgentsAsync(ct).ConfigureAwait(false);
        _faults.At("switch.before-pointer");
        new VersionPointer(target, from, Now, _s.LastKnownGood).Write(_l.CurrentPointer, _faults);
        _faults.At("switch.after-pointer");
        _s.InstalledAgent = target;
        _lastSwitchMs = Now;
        Save();
        _log.Info($"switched to {target}" + (from is null ? "" : $" (from {from})"));
        try { _procs.StartAgents(_l.LauncherExe); }
        catch (Exception ex) when (ex is not SimulatedCrash) { RecordCrash(target, "start_failed"); }
    }

    /// <summary>
    /// Agree with the disk: an intact version named by <c>current.json</c> is adopted (its record keeps
    /// sequence 0, it came through no signed frame here); a missing, torn or broken pointer is rewritten
    /// to the installed version, or else to the best intact build. A missing <c>current.json</c> is not read
    /// from its backup (the pointer before the last switch).
    /// </summary>
    private void ReconcileInstall()
    {
        var ptr = File.Exists(_l.CurrentPointer) ? VersionPointer.Read(_l.CurrentPointer) : null;
        if (ptr is not null && DirOk(ptr.Version))
        {
            if (_s.InstalledAgent != ptr.Version)
            {
                _log.Info($"adopting {ptr.Version} from the pointer (state said {_s.InstalledAgent ?? "none"})");
                _s.Rec(ptr.Version);
                _s.InstalledAgent = ptr.Version;
            }
            return;
        }
        var ia = _s.InstalledAgent;
        // A lost folder of the installed version is repaired from its manifest by the integrity check.
        var target = ia is not null && (DirOk(ia) || LoadInstalledManifest("agent", ia) is not null)
            && !_s.IsBlacklisted(ia) && !VersionRevoked(ia) ? ia : ChooseRecoveryTarget(null);
        if (target is null || target == ptr?.Version) return;
        _log.Warn($"pointer {(ptr is null ? "missing or unreadable" : "names a broken version " + ptr.Version)}; repointed to {target}");
        new VersionPointer(target, ptr?.Version != target ? ptr?.Version : ptr?.Previous, Now, _s.LastKnownGood)
            .Write(_l.CurrentPointer, _faults);
        _s.Rec(target);
        _s.InstalledAgent = target;
    }

    private bool Proven(SemVer v) => _s.Versions.TryGetValue(v.ToString(), out var r) && r.ProvenAtMs is not null;

    /// <summary>Restore order: the last known good first, then proven builds.</summary>
    private int PreferredForRestore((SemVer V, Manifest M) c) =>
        c.V.ToString() == _s.LastKnownGood ? 2 : Proven(c.V) ? 1 : 0;

    /// <summary>The one older build kept beside the current one while pruning: intact and still allowed.</summary>
    private bool KeptBeside(SemVer v, SemVer cur) =>
        v < cur && DirOk(v.ToString()) && !_s.IsBlacklisted(v.ToString()) && !VersionRevoked(v.ToString());
}
