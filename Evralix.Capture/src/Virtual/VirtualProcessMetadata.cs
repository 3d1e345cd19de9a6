/*
 * Serves process facts from the recording's window definitions, ignoring the window handle. It
 * uses the first definition whose normalized process name matches and that has a path, publisher
 * or product.
 */
using Evralix.Capture.Profiles;
using Evralix.Core;

namespace Evralix.Capture.Virtual;

/// <summary>process metadata served from the recording manifest, not Win32</summary>
public sealed class VirtualProcessMetadata(VirtualDesktop d) : IProcessMetadata
{
    public ProcessFacts? ForProcess(string processName)
    {
        var n = CompiledProfile.Norm(processName ?? "");
        var w = d.Defs.FirstOrDefault(x => string.Equals(CompiledProfile.Norm(x.Process), n, StringComparison.OrdinalIgnoreCase) && (x.Path != null || x.Publisher != null || x.Product != null));
        return w == null ? null : new ProcessFacts(w.Path, w.Publisher, w.Product);
    }
    public ProcessFacts? ForWindow(nint hwnd, string processName) => ForProcess(processName);
}
