/*
 * Immutable records describing process state: foreground spans, recently started processes with
 * their parent name, a tool list, and one process's id, parent id and start time.
 */
using System;
using System.Collections.Generic;

namespace Evralix.Core;

public sealed record SnapForeground(string Name, int FromSec, int ToSec);
public sealed record SnapRecent(string Name, long StartedAt, string Parent);
public sealed record ProcessSnapshot(
    IReadOnlyList<SnapForeground> Foreground,
    IReadOnlyList<SnapRecent> Recent,
    IReadOnlyList<string> Tools);

public sealed record ProcInfo(string Name, int Pid, int ParentPid, DateTimeOffset StartedAt);
