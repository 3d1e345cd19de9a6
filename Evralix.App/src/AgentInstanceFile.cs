using System.Diagnostics;
using System.Text.Json;
using Evralix.Core;

namespace Evralix.App;

// One running instance of the agent. Persisted so another process can
// identify it. Identity is pid PLUS start time: pids recycle.
public sealed record AgentInstance(int Pid, long StartedAt, long BootAt, int SessionId)
{
    public string RecordId => $"exit-{Pid}-{StartedAt}";
}

// Reads and writes the current instance to a per-user file.
public static class AgentInstanceFile
{
    private static string PathFor(string? dir)
        => System.IO.Path.Combine(dir ?? EvralixPaths.DataDir, "agent-instance.json");

    // Coarse boot time: now minus the milliseconds since boot (Environment.TickCount, read unsigned: right for 49 days), truncated to
    // whole minutes so small clock jitter does not split one boot.
    public static long BootAtNow(DateTimeOffset? now = null)
        => (((now ?? DateTimeOffset.UtcNow).ToUnixTimeMilliseconds() - (uint)Environment.TickCount) / 60_000) * 60_000;

    public static AgentInstance Current(DateTimeOffset? now = null)
    {
        // StartedAt is the process start time, the value
        // WindowsAgentSource.Hold compares against; now is the fallback.
        var startedAt = (now ?? DateTimeOffset.UtcNow).ToUnixTimeMilliseconds();
        try
        {
            using var pr = Process.GetCurrentProcess();
            startedAt = new DateTimeOffset(pr.StartTime.ToUniversalTime(),
                                           TimeSpan.Zero).ToUnixTimeMilliseconds();
        }
        catch (Exception) { /* keep the now-based fallback */ }

        var sid = 0;
        try { using var pr = Process.GetCurrentProcess(); sid = pr.SessionId; }
        catch (Exception) { }

        return new AgentInstance(Environment.ProcessId, startedAt, BootAtNow(now), sid);
    }

    public static void Write(AgentInstance i, string? dir = null)
    {
        try
        {
            var path = PathFor(dir);
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(i));
            File.Move(tmp, path, overwrite: true);   // same-volume atomic
        }
        catch (Exception) { }
    }

    public static AgentInstance? Read(string? dir = null)
    {
        try
        {
            var path = PathFor(dir);
            return File.Exists(path) ? JsonSerializer.Deserialize<AgentInstance>(File.ReadAllText(path)) : null;
        }
        catch (Exception) { return null; }
    }
}
