using Evralix.Capture.Ocr;
using Evralix.Core;

namespace Evralix.Capture.Profiles;

/// <summary>One app profile as the profile JSON holds it; ProfileParser fills missing sections.</summary>
public sealed class AppProfile
{
    public string Id { get; set; } = "";
    public string App { get; set; } = "";
    public string Kind { get; set; } = "other";
    public AppKind KindEnum => Enum.TryParse<AppKind>(Kind, true, out var k) ? k : AppKind.Other;
    public bool Voice { get; set; }
    public int Priority { get; set; }
    public MatchSpec Match { get; set; } = null!;
    public LineStyle LineStyle { get; set; } = new();
    public List<RoiHint> Roi { get; set; } = new();
    public OcrOptions Ocr { get; set; } = new();
    public CaptureHints Capture { get; set; } = new();
    public ConversationSpec? Conversation { get; set; }
}

public sealed class MatchSpec
{
    public string[] Process { get; set; } = Array.Empty<string>();
    public string? TitleRegex { get; set; }
    public string? SiteRegex { get; set; }
}

public sealed class LineStyle
{
    public string? SpeakerRegex { get; set; }
    public string? HeaderRegex { get; set; }
    public string? HeaderStyle { get; set; }
    public string[] IgnoreRegex { get; set; } = Array.Empty<string>();
    public string[] StripRegex { get; set; } = Array.Empty<string>();
    public bool Bubbles { get; set; }
}

/// <summary>A chat region as fractions of the window.</summary>
public sealed class RoiHint
{
    public string Name { get; set; } = "";
    public double X { get; set; }
    public double Y { get; set; }
    public double W { get; set; }
    public double H { get; set; }
}

public sealed class CaptureHints
{
    public double Fps { get; set; } = 2;
}

public sealed class ConversationSpec
{
    public string? TitleRegex { get; set; }
    public string? Key { get; set; }
}
