/*
 * Immutable records exchanged with the cloud service for self-tests, install labels, device
 * authorization and the child notice; JsonIgnore keeps computed properties out of JSON.
 */
using System.Text.Json.Serialization;
using Evralix.Core;

namespace Evralix.CloudClient;

public sealed record SelfTestStatus(
    string State,
    IReadOnlyList<string> Channels)
{
    /// <summary>
    /// True only when State equals "delivered" exactly, by case-sensitive comparison.
    /// </summary>
    [JsonIgnore]
    public bool Delivered => State == "delivered";
}

public sealed record InstallLabel(
    string AccountMasked = "",
    string Profile = "",
    string Mode = "guardian",
    string? NoticeSha256 = null,
    string[]? Profiles = null)
{
    /// <summary>
    /// A null, empty or single-entry Profiles array counts as not shared.
    /// </summary>
    [JsonIgnore]
    public bool Shared => Profiles is { Length: > 1 };

    /// <summary>
    /// The null-forgiving operator holds because Shared is true only when Profiles is non-null.
    /// </summary>
    [JsonIgnore]
    public string Names => Shared
        ? SharedPc.JoinNames(Profiles!)
        : Profile;
}

public sealed record InstallPeek(bool Valid, InstallLabel? Label = null);

public sealed record DeviceAuthStart(
    string DeviceCode,
    string UserCode,
    string VerificationUrl,
    string VerificationUrlComplete,
    int Interval = 5,
    int ExpiresIn = 600);

public sealed record DeviceAuthPoll(
    string Status,
    string? DeviceId = null,
    string? DeviceToken = null,
    AgentConfig? Config = null,
    int? Interval = null,
    string? NoticeSha256 = null);

// The child-version notice.
public sealed record ChildNotice(
    string Version,
    string Sha256,
    string AgeBand,
    NoticeText Text,
    NoticePurpose[]? Purposes,
    bool TeenAckRequired,
    string? GuardianContact = null);
