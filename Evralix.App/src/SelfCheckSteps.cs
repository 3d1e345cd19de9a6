using Evralix.Capture;
using Evralix.CloudClient;
using Evralix.Update;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Evralix.App;

public sealed record SelfCheckState(SelfCheckStep Step, StepStatus Status, string? Hint = null, string? Code = null);

public sealed record StepResult(bool Ok, string? Hint = null, string? Code = null)
{
    public static readonly StepResult Pass = new(true);

    public static StepResult Fail(string hint, string? code = null) => new(false, hint, code);
}

/// <summary>
/// The self-check, end to end: the screen and typing are being read, a test reaches the cloud, the cloud answers, and the
/// test alert it raises arrives on this PC.
/// </summary>
public static class SelfCheckSteps
{
    public static IReadOnlyList<SelfCheckDef> For(AgentController c, string testId) =>
    [
        new(SelfCheckStep.ReadingScreen, TimeSpan.FromSeconds(20),
            ct => Until(() => c.Health.Snapshot() is { Capture: Evralix.Core.ComponentState.Running }, ct),
            "Evralix can't read the screen right now. Check that it is running and not paused.", "SC-SCREEN"),
        new(SelfCheckStep.ReadingTyping, TimeSpan.FromSeconds(10),
            ct => Until(() => c.Health.Snapshot() is { Input: Evralix.Core.ComponentState.Running }, ct),
            "Evralix can't read typing right now.", "SC-TYPING"),
        new(SelfCheckStep.Sending, TimeSpan.FromSeconds(20), async ct =>
            (await c.Api.PostEventResultAsync("self_test", testId, ct)).Ok
                ? StepResult.Pass : StepResult.Fail("Evralix couldn't reach its service. Check the internet connection.", "SC-SEND"),
            "Evralix couldn't reach its service. Check the internet connection.", "SC-SEND"),
        new(SelfCheckStep.Checking, TimeSpan.FromSeconds(30), async ct =>
            await c.Services.GetRequiredService<HeartbeatLoop>().BeatAsync(BeatReason.Event, ct)
                ? StepResult.Pass : StepResult.Fail("Evralix sent the test but didn't hear back in time.", "SC-CHECK"),
            "Evralix sent the test but didn't hear back in time.", "SC-CHECK"),
        new(SelfCheckStep.AlertDelivered, TimeSpan.FromSeconds(45), async ct =>
        {
            while (true)
            {
                await c.AlertSync.SyncAsync(ct);
                if (c.Alerts.List().Any(a => a.Alert.Ref == testId || a.Alert.Id == testId)) return StepResult.Pass;
                await Task.Delay(3000, ct);
            }
        }, "The test alert didn't arrive on this PC in time.", "SC-ALERT"),
    ];

    private static async Task<StepResult> Until(Func<bool> ok, CancellationToken ct)
    {
        while (!ok()) await Task.Delay(500, ct);
        return StepResult.Pass;
    }
}
