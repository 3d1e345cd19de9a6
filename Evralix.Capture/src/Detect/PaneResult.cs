using System.Drawing;

namespace Evralix.Capture.Detect;

/// <summary>The conversation pane found in a window image, with which of its edges were found.</summary>
public sealed record PaneResult(Rectangle Region, bool WidthFound, bool TopFound, bool BottomFound,
    IReadOnlyList<int> Splits, Rectangle Header, bool Textured);

/// <summary>How far the detector has got with a window's chat region.</summary>
public enum DetectionState { Probing, Candidate, Promoted }
