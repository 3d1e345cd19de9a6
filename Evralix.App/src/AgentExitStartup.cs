using System;
using System.Linq;
using Evralix.Core;

namespace Evralix.App;

public static class AgentExitStartup
{
    public static ExitRecord? CloseBooks(IAgentSource src, ExitRecordStore store, string dataDir, DateTimeOffset now,
        Func<System.Collections.Generic.IReadOnlyList<Evralix.Core.ProcInfo>>? processes = null)
    {
        var prev = src.Instance();
        if (prev == null) return null; // no record
        if (src.IsAlive(prev)) return null; // recovery belongs to the live monitor owner, not to a disk scan
        // durable backstop: an earlier close that died after writing books but before deleting the marker
        // leaves the marker while the record is already gone. A replay must never append a second record for
        // the same instance — clean up the stale marker.
        if (store.All().Any(r => r.Id == prev.RecordId)) { ExitMarker.Delete(dataDir); return null; }

        var machine = src.Machine();
        string? reason = ExitMarker.Read(prev.Pid, dataDir);
        long up = now.ToUnixTimeMilliseconds();
        var facts = new ExitFacts(now, src.ExitCode(prev), now - DateTimeOffset.FromUnixTimeMilliseconds(prev.StartedAt),
            reason, Math.Abs(machine.BootAt - prev.BootAt) > 120000,
            machine.Session != prev.SessionId);
        var classCode = ExitClassifier.Classify(facts);
        ProcessSnapshot? snapshot = null;
        if (ExitClasses.IsTamperConcern(classCode) && processes != null)
        {
            try
            {
                snapshot = ProcessSnapshotBuilder.Build(now, processes(), Array.Empty<(string Name, DateTimeOffset FirstSeenUtc, DateTimeOffset LastSeenUtc)>());
            }
            catch (Exception)
            {
            }
        }

        var record = new ExitRecord(prev.RecordId, ExitClasses.Code(classCode), facts.ExitCode, up, up, default, default, default, snapshot);
        store.Upsert(record);
        ExitMarker.Delete(dataDir);
        return record;
    }
}
