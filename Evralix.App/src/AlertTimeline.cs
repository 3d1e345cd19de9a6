using System.Collections.Generic;
using System.Linq;

namespace Evralix.App;

/// <summary>
/// What the alert's conversation shows, built from the evidence the device
/// kept (SPEC §10.1.1). An alert about a 30-message stretch must not
/// read as if the disclosure were one message: the stretch is laid down whole,
/// in order, with the flagged part said as such and the lines the rule read
/// but did not flag shown quietly as context.
/// </summary>
public static class AlertTimeline
{
    /// <summary>Stretches longer than this are folded down to the lines near the concern.</summary>
    public const int FoldAbove = 14;

    /// <summary>Context lines kept before the first flagged line once a long stretch is folded.</summary>
    public const int ContextKept = 3;

    /// <summary>
    /// A pause at least this long between two lines is shown as a gap.
    /// </summary>
    public static readonly long GapMs = 120000;

    /// <summary>One entry per line the conversation shows.</summary>
    public static IReadOnlyList<TimelineEntry> Build(AlertVm a, bool expanded)
    {
        var lines = a.Lines.OrderBy(l => l.T).ToList();
        var entries = new List<TimelineEntry>();
        if (lines.Count == 0) return entries;

        // The lines the rule read but did not flag are context; the concern
        // starts at the first flagged line.
        var firstFlagged = lines.FindIndex(l => !l.IsContext);
        var earlierHidden = 0;
        if (!expanded && lines.Count > FoldAbove && firstFlagged > ContextKept)
            earlierHidden = firstFlagged - ContextKept;
        if (earlierHidden > 0)
            entries.Add(new TimelineEntry(TimelineKind.ShowEarlier,
                "", "", false, false, false, "", "", earlierHidden));
        else if (expanded && lines.Count > FoldAbove && firstFlagged > ContextKept)
            entries.Add(new TimelineEntry(TimelineKind.HideEarlier,
                "", "", false, false, false, "", "", 0));

        long? previousAt = null;
        for (var i = earlierHidden; i < lines.Count; i++)
        {
            var l = lines[i];
            if (i == firstFlagged)
                entries.Add(new TimelineEntry(TimelineKind.ConcernStart,
                    "", "", false, false, false, "", "", 0));
            if (previousAt is { } at && l.T > 0 && l.T - at >= GapMs)
                entries.Add(new TimelineEntry(TimelineKind.Gap,
                    Strings.AlertGapLater((int)((l.T - at) / 60000)), "", false, false, false, "", "", 0));
            var flagged = !l.IsContext;
            entries.Add(new TimelineEntry(TimelineKind.Line, l.Text, l.Speaker,
                l.IsYou, l.IsContext, flagged && !l.IsYou, flagged && !l.IsYou ? a.Tag : "", l.Time, 0));
            if (l.T > 0) previousAt = l.T;
        }
        return entries;
    }
}
