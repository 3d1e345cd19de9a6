using System.Text.Json;
using System.Text.Json.Serialization;

namespace Evralix.Core;

/// <summary>
/// Loss-tolerant reading shared by BOTH directions of the file-queue contract (spec C "Loss-tolerant
/// contract"): unknown fields in a command or status are IGNORED by default (PropertyNameCaseInsensitive
/// only relaxes casing, never rejects extras), and every optional field is nullable with a safe empty
/// default at the consumption site. This is the reflection-based options set every state file uses.
/// </summary>
public static class EvralixJson
{
    // No IgnoreUnknownProperties line is needed or wanted: ignoring unknown fields is
    // System.Text.Json's decode DEFAULT - UnmappedMemberHandling is not set anywhere here, so a shared
    // state that grew new fields still decodes (the contract's forward-compat guarantee).
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNameCaseInsensitive = true,
    };
}
