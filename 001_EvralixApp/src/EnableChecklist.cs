using Evralix.Capture;
using Evralix.CloudClient;
using Evralix.Update;

using Microsoft.Extensions.Logging;

namespace Evralix.App;

public sealed record SelfCheckState(SelfCheckStep Step, StepStatus Status, string? Hint = null, string? Code = null);

public sealed record StepResult(bool Ok, string? Hint = null, string? Code = null)
{
    public static readonly StepResult Pass = new(true);

    public static StepResult Fail(string hint, string? code = null) => new(false, hint, code);
}
