using System.Drawing;

namespace Evralix.Capture.Screen;

/// <summary>One output of an adapter: its monitor handle, device name, desktop rectangle, rotation and state.</summary>
public sealed record DxgiOutputInfo(
    nint Monitor, string DeviceName, Rectangle DesktopRect, int Rotation, bool AttachedToDesktop,
    bool HdrActive = false);            // advanced color state at enumeration time

public sealed record DxgiAdapterInfo(
    int Index,                          // enumeration order (IDXGIFactory1::EnumAdapters1 index)
    long Luid,
    string Name,                         // AdapterDesc1.Description
    uint VendorId,
    bool Software,                        // DXGI_ADAPTER_FLAG_SOFTWARE — WARP
    bool Remote,                           // DXGI_ADAPTER_FLAG_REMOTE — an RDP / virtual-display adapter
    IReadOnlyList<DxgiOutputInfo> Outputs)
{
    /// <summary>A real hardware adapter we should ever pick for a capture target.</summary>
    public bool Real => !Software && !Remote && VendorId != 0x1414 /* Microsoft Basic Render Driver */;
}

/// <summary>A (adapter, output) choice with its provenance and the runners-up worth offering a "force GPU" override.</summary>
public sealed record OutputChoice(DxgiAdapterInfo Adapter, DxgiOutputInfo Output, string Why, double Confidence,
    IReadOnlyList<(DxgiAdapterInfo Adapter, DxgiOutputInfo Output)> Alternates);

/// <summary>
/// Which adapter and which output a window actually lives on. Everything here is a pure function
/// over an enumerated topology so the matcher never needs real monitors to test.
/// </summary>
public static class AdapterOutputMatcher
{
    /// <summary>
    /// Pick the window's output by MONITOR HANDLE, then by geometry: an output whose monitor handle
    /// matches ranks first; otherwise attached outputs overlapping the window rank by the share of
    /// the window they cover. Ties prefer attached outputs, real GPUs, then enumeration order.
    /// </summary>
    public static OutputChoice? Choose(IReadOnlyList<DxgiAdapterInfo> topology, nint monitor, Rectangle windowRect)
    {
        var cands = new List<(DxgiAdapterInfo A, DxgiOutputInfo O, string Why, int Rank)>();
        foreach (var ad in topology)
            foreach (var o in ad.Outputs)
            {
                // A handle match ranks 0 whatever its overlap or attachment, and continue keeps
                // that output from being added a second time by geometry. A zero handle never
                // matches.
                if (monitor != 0 && o.Monitor == monitor) { cands.Add((ad, o, "monitor handle matches", 0)); continue; }
                var inter = Rectangle.Intersect(o.DesktopRect, windowRect);
                // Overlap ranks run 1..10 by covered share with integer division: full cover gives
                // 1 and half cover gives 10-4 = 6. Long math avoids overflow, and Max(1, …) guards
                // an empty window.
                if (!inter.IsEmpty && o.AttachedToDesktop)
                    cands.Add((ad, o, $"largest overlap with the window ({inter.Width * inter.Height} px)",
                               10 - (int)Math.Min(9, (long)inter.Width * inter.Height * 9 / Math.Max(1, (long)windowRect.Width * windowRect.Height))));
            }
        // Null when no handle matched and no attached output overlaps the window.
        if (cands.Count == 0) return null;
        // Alternates keep this same order.
        var ordered = cands.OrderBy(c => c.Rank)
            .ThenBy(c => c.O.AttachedToDesktop ? 0 : 1)                       // a present output beats a disabled-mode entry
            .ThenBy(c => c.A.Real ? 0 : 1)                                    // a real GPU beats WARP / RDP
            .ThenBy(c => c.A.Index).ToList();
        var top = ordered[0];
        // 0.95 only for a handle match on an attached output of a real adapter; otherwise 0.7 for
        // a real adapter and 0.4 for software or remote.
        var conf = top.Rank == 0 && top.O.AttachedToDesktop && top.A.Real ? 0.95 : (top.A.Real ? 0.7 : 0.4);
        return new OutputChoice(top.A, top.O, top.Why + (top.A.Real ? "" : "; only a software / remote adapter"), conf,
            ordered.Skip(1).Select(c => (c.A, c.O)).ToList());
    }

    /// <summary>Multi-GPU = two or more *real* adapters.</summary>
    public static bool IsMultiGpu(IReadOnlyList<DxgiAdapterInfo> topology) => topology.Count(a => a.Real) > 1;
}
