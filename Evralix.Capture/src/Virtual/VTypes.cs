/*
 * Immutable records for a timed snapshot of monitors and windows, and a raw pixel frame.
 */
using System.Collections.Generic;
using System.Linq;

namespace Evralix.Capture.Virtual;

public sealed record VSnapshot(
    long TMs,
    IReadOnlyList<VMonitor> Monitors,
    IReadOnlyList<VWindow> Windows,
    string Foreground)
{
    /// <summary>
    /// Returns null if no window has this id; with duplicate ids, the first in list order wins.
    /// </summary>
    public VWindow? Window(string id) => Windows.FirstOrDefault(w => w.Id == id);
    /// <summary>
    /// Falls back to the first monitor when none matches, so this is null only when Monitors is
    /// empty.
    /// </summary>
    public VMonitor? MonitorOf(VWindow w) => Monitors.FirstOrDefault(m => m.Id == w.Monitor) ?? Monitors.FirstOrDefault();
}

public sealed record VFrame(byte[] Pixels, int Width, int Height, long TMs);
