using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Evralix.Core;

/// <summary>
/// Folds the processes around a child's exit into a sanitized, capped snapshot for support.
/// Sanitize is the only place a process name is formed.
/// </summary>
public static class ProcessSnapshotBuilder
{
    public static readonly string[] DefaultTools =
    {
        "taskmgr", "procexp", "procexp64", "processhacker",
        "systeminformer", "taskkill", "pskill", "powershell",
        "pwsh", "cmd", "wmic", "wt", "windowsterminal",
    };
    public const int MaxNames = 60, MaxNameLength = 40;

    /// <summary>Reduces a process name to a bare lowercase image name; null means "drop this name".</summary>
    public static string? Sanitize(string? name)
    {
        // Blank or whitespace-only input yields null. For example, "C:\Tools\ProcExp64.EXE"
        // becomes "procexp64".
        if (string.IsNullOrWhiteSpace(name)) return null;
        string s = name.Trim();
        int slash = Math.Max(s.LastIndexOf('\\'), s.LastIndexOf('/'));
        if (slash >= 0) s = s[(slash + 1)..];
        s = s.ToLowerInvariant();
        // Runs after lowercasing, so ".EXE" is stripped as well.
        if (s.EndsWith(".exe", StringComparison.Ordinal)) s = s[..^4];
        var sb = new StringBuilder(s.Length);
        foreach (char ch in s)
        {
            if (ch is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '_' or ' ' or '-' or '.') sb.Append(ch);
        }
        string t = sb.ToString().Trim(' ', '.', '_', '-');
        // Trims again after the cut so a separator left at the cut is removed. The result can
        // therefore be shorter than MaxNameLength.
        if (t.Length > MaxNameLength) t = t[..MaxNameLength].Trim(' ', '.', '_', '-');
        return t.Length == 0 ? null : t;
    }

    public static ProcessSnapshot Build(
        DateTimeOffset endedAt,
        IReadOnlyList<ProcInfo> processes,
        IReadOnlyList<(string Process, DateTimeOffset From, DateTimeOffset To)> foregroundTrail,
        IReadOnlyCollection<string>? tools = null)
    {
        HashSet<string> used = new(StringComparer.Ordinal);
        // The MaxNames budget is shared by foreground frames, recent names and parent names, and
        // frames use it first. A name already taken still returns true, so it can repeat without
        // using more budget.
        bool Take(string? n)
        {
            if (n is null) return false;
            if (used.Contains(n)) return true;
            if (used.Count >= MaxNames) return false;
            used.Add(n);
            return true;
        }
        // Tool names pass through Sanitize so they match process names in the same form.
        HashSet<string> toolSet = new((tools ?? DefaultTools).Select(t => Sanitize(t) ?? "").Where(t => t.Length > 0),
            StringComparer.Ordinal);

        // foreground: windows that ended at most two minutes before the exit
        var frames = new List<SnapForeground>();
        foreach (var (process, from, to) in foregroundTrail.OrderBy(x => x.From))
        {
            string? n = Sanitize(process);
            if (n is null || endedAt - to > TimeSpan.FromMinutes(2)) continue;
            // Dwell counts from window start to the exit, not the window's length. With From 300s
            // and To 30s before the exit, dwell is 120 after the cap and since is 30.
            var dwell = (int)Math.Max(0, (endedAt - from).TotalSeconds);
            var since = (int)Math.Max(0, (endedAt - to).TotalSeconds);
            if (dwell > 120) dwell = 120;
            if (Take(n)) frames.Add(new SnapForeground(n, dwell, since));
            if (frames.Count >= 24) break;
        }

        // processes started within ten minutes before the exit (or just after it)
        var byPid = processes.GroupBy(p => p.Pid).ToDictionary(g => g.Key, g => g.First()); // pid reuse: keep first (table order)
        // Allows 5 seconds after the exit for processes stamped just after it.
        bool StartedEarly(ProcInfo p) => p.StartedAt <= endedAt + TimeSpan.FromSeconds(5)
                                         && endedAt - p.StartedAt <= TimeSpan.FromMinutes(10);
        string? Parent(ProcInfo p)
        {
            // A parent that started after its child is treated as a reused pid and ignored.
            if (p.ParentPid == 0 || !byPid.TryGetValue(p.ParentPid, out var par) || par.StartedAt > p.StartedAt) return null;
            return Sanitize(par.Name);
        }
        bool Flagged(string? n) => n is not null && toolSet.Contains(n);

        List<ProcInfo> ordered = processes.Where(StartedEarly).OrderByDescending(p => p.StartedAt).ToList();
        // tools first (+ their parents and children), then the most recent
        var picked = new List<ProcInfo>();
        foreach (ProcInfo p in ordered)
        {
            if (toolSet.Contains(Sanitize(p.Name) ?? "")) picked.Add(p);
        }
        var pickedPids = new HashSet<int>(picked.Select(p => p.Pid));
        // Each pass adds the parents and children of what is already picked, so relatives up to
        // three levels away are reached.
        for (int hop = 0; hop < 3; hop++)
        {
            foreach (ProcInfo p in ordered)
            {
                if (pickedPids.Contains(p.Pid)) continue;
                if (pickedPids.Contains(p.ParentPid) || picked.Any(c => c.ParentPid == p.Pid)) { pickedPids.Add(p.Pid); picked.Add(p); }
            }
        }
        foreach (ProcInfo p in ordered) { if (!pickedPids.Contains(p.Pid)) picked.Add(p); }

        var recent = new List<SnapRecent>();
        foreach (ProcInfo p in picked)
        {
            string? n = Sanitize(p.Name);
            if (n is null || !Take(n)) continue;
            string? pname = Parent(p);
            if (pname is not null) Take(pname);
            // The parent is kept only if it got into the name budget.
            recent.Add(new SnapRecent(n, p.StartedAt.ToUnixTimeMilliseconds(), pname is not null && used.Contains(pname) ? pname : null));
            if (recent.Count >= 40) break;
        }

        // Scans all processes, not just those inside the ten-minute window.
        List<string> toolsPresent = processes
            .Select(p => Sanitize(p.Name)).Where(Flagged).Distinct().Cast<string>()
            .OrderBy(x => x, StringComparer.Ordinal).ToList();
        return new ProcessSnapshot(frames, recent, toolsPresent);
    }
}
