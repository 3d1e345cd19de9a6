using System.Text.Json.Serialization;

namespace Evralix.Core;

/// <summary>
/// Initializers act as defaults: System.Text.Json leaves them in place for absent fields, so a
/// config lacking them reads as guardian mode, changed by "enrollment", with no graduation date.
/// </summary>
public sealed record ProtectionConfig
{
    /// Protection mode (spec §10, STRATEGY §3.2). "guardian" keeps every
    /// control with the adult; "self" stops decisions for the protected device.
    public string Mode { get; init; } = "guardian";
    public long Since { get; init; }
    public string ChangedBy { get; init; } = "enrollment";
    public string ChangeId { get; init; } = "";
    public string Audience { get; init; } = "guardian";
    /// Planned end-of-protection date (spec §10.7). Null = open-ended.
    /// Drives the 30-day notice and honest graduation copy.
    public GraduationConfig? Graduation { get; init; }
}

/// <summary>
/// PinRequired keeps its true initializer when the JSON omits it, so only an explicit false skips
/// the PIN.
/// </summary>
public sealed record UninstallConfig
{
    /// A working uninstall always exists (spec §10.9) and
    /// always asks for the Evralix PIN. A locked-down version of the program
    /// is refused outright — protection must never outlive informed consent.
    public bool PinRequired { get; init; } = true;
}

/// An authorized support route (spec §18.7). Never exploit-derived; the
/// id is the operation name, so handing the child a map is safe by design.
public sealed record HelpResource
{
    public string Id { get; init; } = "";
    public string Title { get; init; } = "";
    public string Text { get; init; } = "";
    public string Url { get; init; } = "";
    /// "helpline" | "support" | "school" — display and ordering hint only.
    public string Kind { get; init; } = "support";
}
