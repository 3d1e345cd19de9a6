using System.Drawing;

namespace Evralix.Capture.Virtual;

/// <summary>
/// One virtual monitor: a logical display area with id/origin/size/dpi.
/// </summary>
public sealed record VMonitor(int Id, int X, int Y, int W, int H, uint Dpi, bool Primary) {
    /// <summary>
    /// W and H are sizes, not edges: X=1920, W=1280 gives Right=3200.
    /// </summary>
    public Rectangle Bounds => new(X, Y, W, H);
}

/// <summary>One window in the virtual desktop fixture.</summary>
public sealed record VWindow(
    string Id, string Process, int Pid, string Title, string? Url, string Kind,
    bool Topmost, bool Tool, Rectangle Rect, string State /* normal|minimized|fullscreen */,
    int Monitor, int Z,
    string Presentation = "",      // "" for an ordinary window, "exclusive" or "protected" for non-capturable presentation windows
    uint Affinity = 0u,            // window display affinity (0 = none)
    string WindowClass = "") {
    /// <summary>
    /// Any nonzero affinity makes the window blind even when Presentation is empty. The
    /// Presentation match is exact and case-sensitive.
    /// </summary>
    public bool CaptureBlind => Affinity != 0u || Presentation is "exclusive" or "protected";
    /// <summary>
    /// State is compared case-sensitively, so any unlisted value reads as neither minimized nor
    /// fullscreen.
    /// </summary>
    public bool Minimized => State == "minimized";
    public bool Fullscreen => State == "fullscreen";
}

/// <summary>Declarative window definition of the virtual desktop fixture.</summary>
public sealed class VWindowDef {
    public int Pid;
    public string? Url;
    public bool Topmost;
    public bool ToolWindow;
    /// <summary>Optional executable path.</summary>
    public string? Path;
    public string? Publisher;
    public string? Product;
    public string Id = "";
    public string Process = "";
    public string Title = "";
    public string Kind = "other";
}
