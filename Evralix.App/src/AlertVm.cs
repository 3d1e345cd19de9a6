/*
 * Holds the display data for one alert card, derives a review label and an evidence flag, and
 * renders the card as plain text for copy or export. SummaryText always writes the headline and a
 * severity, time and place line, then adds the summary, reason, guidance and help sections only
 * when each has content.
 */
using System.Collections.Generic;
using System.Text;

namespace Evralix.App;

/// <summary>
/// One friendly alert card in an incident-grouped, plain-English shape.
/// </summary>
public sealed record AlertVm(
    string Id,
    string Headline,
    string Summary,
    string Why,
    IReadOnlyList<string> Guidance,
    IReadOnlyList<AlertLineVm> Lines,
    IReadOnlyList<AlertResourceVm> Resources,
    int Severity,
    string SeverityLabel,
    string When,
    string Where,
    bool IsNew,
    bool IsDismissed,
    bool Updated,
    int Screenshots,
    int TextLines,
    bool Sensitive,
    long CreatedAtMs = 0,
    string Tag = "",
    bool ReadOnly = false,
    // Review state of this incident: "" or null (new/unreviewed) or "reviewed".
    string? Review = null)
{
    /// <summary>
    /// Any Review value other than exactly "reviewed", including null, empty or different casing,
    /// shows as "New".
    /// </summary>
    public string ReviewLabel => Review == "reviewed" ? "Reviewed" : "New";

    /// <summary>True when there is evidence worth previewing.</summary>
    public bool CanShowScreenshots => Screenshots > 0 || TextLines > 0;

    /// <summary>Plain text for copy / export.</summary>
    public string SummaryText()
    {
        var sb = new StringBuilder();
        sb.AppendLine($"Evralix alert: {Headline}");
        sb.AppendLine($"{SeverityLabel} - {When} - {Where}");
        if (!string.IsNullOrWhiteSpace(Summary))
        {
            sb.AppendLine();
            sb.AppendLine("What happened: " + Summary.Trim());
        }
        // Why is skipped when it equals Summary after trimming, so the same sentence is not
        // printed twice.
        if (!string.IsNullOrWhiteSpace(Why) && Why.Trim() != Summary.Trim())
            sb.AppendLine("Why Evralix raised this: " + Why.Trim());
        if (Guidance.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("What you can do:");
            foreach (string g in Guidance)
                sb.AppendLine("- " + g);
        }
        if (Resources.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("Where to get help:");
            foreach (AlertResourceVm r in Resources)
                sb.AppendLine($"- {r.Title}: {r.Text}" + (string.IsNullOrWhiteSpace(r.Url) ? "" : $" ({r.Url})"));
        }
        // TrimEnd drops the trailing line break left by the last AppendLine.
        return sb.ToString().TrimEnd();
    }
}
