/*
 * Decides how a previous run ended and how long to wait before restarting it. Classify trusts an
 * explicit lifecycle marker first, then a changed boot or session, then the raw exit code.
 * RestartPolicy keeps a sliding ten-minute window of restart requests and lengthens the delay as
 * they pile up.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Evralix.Core;

public sealed record ExitFacts(
    DateTimeOffset EndedAt,
    int? ExitCode,
    TimeSpan Uptime,
    string? Marker,
    bool BootChanged,
    bool SessionChanged);

public static class ExitClassifier
{
    // 0x40010004 (DBG_TERMINATE_PROCESS), 0xC000013A (STATUS_CONTROL_C_EXIT): kill signatures.
    private static readonly HashSet<uint> KillCodes =
        new() { 1U, 0xFFFF_FFFFU, 0x4001_0004U, 0xC000_013AU };

    public static ExitClass Classify(ExitFacts f)
    {
        // A recognised marker wins over every other fact; a null or unrecognised marker falls
        // through to the checks below.
        switch (f.Marker)
        {
            case LifecycleMarkers.AuthorizedQuit: return ExitClass.AuthorizedQuit;
            case LifecycleMarkers.UpdateRestart: return ExitClass.UpdateRestart;
            case LifecycleMarkers.SystemShutdown: return ExitClass.SystemShutdown;
            case LifecycleMarkers.Logoff: return ExitClass.Logoff;
            case LifecycleMarkers.SleepResume: return ExitClass.SleepResume;
            case LifecycleMarkers.Crash: return ExitClass.Crash;
            case LifecycleMarkers.ClosedByUser: return ExitClass.Terminated;
        }

        if (f.BootChanged) return ExitClass.SystemShutdown;
        if (f.SessionChanged) return ExitClass.Logoff;

        if (f.ExitCode is { } raw)
        {
            // Reinterprets the signed code as unsigned, so -1 becomes 0xFFFFFFFF and matches
            // KillCodes.
            uint code = unchecked((uint)raw);
            if (KillCodes.Contains(code)) return ExitClass.Terminated;
            if (code == 0) return ExitClass.Unknown;
            // Any code whose top 16 bits are 0xC000 counts as a crash, for example 0xC0000005;
            // 0xC000013A never gets here because KillCodes is checked first.
            if ((code & 0xFFFF_0000U) == 0xC000_0000U || code == 0xE0434352U || code == 0xE06D7363U || code == 0x8000_0003U)
                return ExitClass.Crash;
            return ExitClass.Terminated;
        }

        return ExitClass.Unknown;
    }
}

public sealed class RestartPolicy
{
    public static readonly TimeSpan Window = TimeSpan.FromMinutes(10);
    public static readonly TimeSpan Normal = TimeSpan.FromSeconds(3);
    public static readonly TimeSpan Backoff1 = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan Backoff2 = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Times of calls to Next, oldest first; pruning only looks at the head, so callers must not
    /// pass a now earlier than the previous one.
    /// </summary>
    private readonly Queue<DateTimeOffset> _kills = new();

    /// <summary>
    /// The current call is counted: with four earlier calls inside ten minutes, this fifth call
    /// returns Backoff1, and a seventh returns Backoff2.
    /// </summary>
    public TimeSpan Next(DateTimeOffset now)
    {
        while (_kills.Count > 0 && now - _kills.Peek() > Window) _kills.Dequeue();
        _kills.Enqueue(now);
        int n = _kills.Count;
        if (n >= 7) return Backoff2;
        if (n >= 5) return Backoff1;
        return Normal;
    }

    /// <summary>
    /// Prunes expired entries like Next but records no new one.
    /// </summary>
    public int CountIn10m(DateTimeOffset now)
    {
        while (_kills.Count > 0 && now - _kills.Peek() > Window) _kills.Dequeue();
        return _kills.Count;
    }
}
