/*
 * Declares positional records with init-only properties that carry an alert's details, a status
 * banner and a connection step as plain values, with no logic of their own.
 */
namespace Evralix.App.Web;

/// <summary>
/// Record equality compares the Guidance, Resources, Lines and Frames arrays by reference, so two
/// details with equal array contents are still unequal.
/// </summary>
public sealed record UiAlertDetail(
    string Id,
    string Headline,
    int Severity,
    string SeverityLabel,
    long CreatedAt,
    string Where,
    bool IsNew,
    bool IsDismissed,
    bool Updated,
    string Summary,
    string Why,
    string[] Guidance,
    string Tag,
    UiResource[] Resources,
    UiLine[] Lines,
    UiFrame[] Frames,
    bool ReadOnly,
    string Review
);

public sealed record UiStatus(
    string Kind,
    string Title,
    string Detail,
    string Tone,
    string Action,
    string ActionText
);

public sealed record UiConnect(
    string Stage,
    string Title,
    string Body,
    string Note,
    string UserCode,
    string PrimaryText,
    string SecondaryText,
    bool CanTypeCode,
    bool Working
);
