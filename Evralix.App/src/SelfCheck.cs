/*
 * Runs an ordered list of self-check steps, each under its own timeout, and publishes a snapshot
 * of every step's state after each status change. Separately, a background service pauses capture
 * while another console user is active and lifts only a pause it created itself. SelfCheckRunner
 * edits a working list and copies it into Current before raising Progress, so a snapshot already
 * handed out does not change afterwards. SessionGate polls every five seconds and keeps its own
 * pause deadline in _myUntil to tell its pause from anyone else's.
 */
using Evralix.Core;
using Evralix.Pipeline;
using Microsoft.Extensions.Logging;

namespace Evralix.App;

/// <summary>
/// Run gets a token that fires after Timeout. TimeoutHint and TimeoutCode describe that case, and
/// TimeoutCode also fills in when a failed step gives no code.
/// </summary>
public sealed record SelfCheckDef(SelfCheckStep Step, TimeSpan Timeout, Func<CancellationToken, Task<StepResult>> Run, string? TimeoutHint, string? TimeoutCode);

/// Runs the steps in order and announces progress on every change of a step. A blown timeout fails that step with the step's own hint and code.
public sealed class SelfCheckRunner(Func<DateTimeOffset>? clock = null) {
    readonly Func<DateTimeOffset> _clock = clock ?? (() => DateTimeOffset.UtcNow);
    public IReadOnlyList<SelfCheckState> Current { get; private set; } = [];
    public event Action<IReadOnlyList<SelfCheckState>>? Progress;

    /// Runs the steps in order and stops at the first failure. Returns true when every step passed.
    public async Task<bool> RunAsync(IReadOnlyList<SelfCheckDef> steps, CancellationToken ct = default) {
        // All steps start Pending, so the first emission already lists every step.
        var states = steps.Select(s => new SelfCheckState(s.Step, StepStatus.Pending)).ToList();
        Current = states.ToList();
        Emit(states);
        for (var i = 0; i < steps.Count; i++) {
            var def = steps[i];
            states[i] = states[i] with { Status = StepStatus.Running };
            Emit(states);
            StepResult result;
            try {
                // The linked source fires on either caller cancellation or this step's timeout,
                // and it is disposed after each step.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeout.CancelAfter(def.Timeout);
                // A cancellation counts as a timeout only while the caller's token is still live.
                // Caller cancellation skips the filter and reaches the outer catch.
                try {
                    result = await def.Run(timeout.Token).ConfigureAwait(false);
                } catch (OperationCanceledException) when (!ct.IsCancellationRequested) {
                    result = StepResult.Fail(def.TimeoutHint, def.TimeoutCode);
                }
            } catch (OperationCanceledException) {
                // Caller cancellation ends the whole run at this step with a fixed hint and code.
                states[i] = states[i] with { Status = StepStatus.Failed, Hint = "The test was cancelled.", Code = "SC-CANCEL" };
                Emit(states);
                return false;
            } catch (Exception ex) {
                // Any other exception becomes an ordinary failure that reports only the exception
                // type name.
                result = StepResult.Fail($"Something went wrong ({ex.GetType().Name}).", "SC-ERR");
            }
            if (result.Ok) {
                states[i] = states[i] with { Status = StepStatus.Passed };
                Emit(states);
            } else {
                // A missing result code falls back to the step's TimeoutCode, which may itself be
                // null.
                states[i] = states[i] with {
                    Status = StepStatus.Failed,
                    Hint = result.Hint,
                    Code = result.Code ?? def.TimeoutCode,
                };
                Emit(states);
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Copying first keeps later edits to the working list out of the snapshot already handed out.
    /// </summary>
    void Emit(List<SelfCheckState> states) {
        Current = states.ToList();
        Progress?.Invoke(Current);
    }
}

/// Millisecond clock plus a random suffix, so rapid self-check runs do not collide.
public static class SelfCheckId {
    /// <summary>
    /// Uses hex Unix milliseconds plus the first eight hex characters of a GUID in "N" format,
    /// which has no hyphens.
    /// </summary>
    public static string New() => "test-" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString("x") + "-" + Guid.NewGuid().ToString("N")[..8];
}

/// Watches the console session while capture runs. Another Windows user on the console pauses capture; when this session is back, only the pause this gate created is lifted.
public sealed class SessionGate(IUserActivitySource src, IPauseControl pause, Microsoft.Extensions.Logging.ILogger<SessionGate>? log = null, Func<DateTimeOffset>? clock = null) : Microsoft.Extensions.Hosting.BackgroundService {
    public const string Source = "session";
    readonly IUserActivitySource _src = src;
    readonly IPauseControl _pause = pause;
    readonly Func<DateTimeOffset> _clock = clock ?? (() => DateTimeOffset.UtcNow);
    readonly Microsoft.Extensions.Logging.ILogger? _log = log;

    /// <summary>
    /// Holds a value only while this gate believes its own pause is in place.
    /// </summary>
    DateTimeOffset? _myUntil;

    public ActivityState Tick() {
        var now = _clock();
        var state = _src.Current(now);
        // Pauses only when nothing else already has, and the ten-year deadline works as
        // open-ended.
        if (state == ActivityState.OtherUserConsole && _myUntil is null && !_pause.IsPaused) {
            _myUntil = now.AddYears(10);
            _pause.PauseUntil(_myUntil.Value, Source);
            _log?.LogInformation("Another Windows user is on the console: capture paused for this session");
        } else if (state != ActivityState.OtherUserConsole && _myUntil is { } my) {
            _myUntil = null;
            // Resumes only if the deadline is still ours and, for a PauseState, its source is
            // still "session". _myUntil is cleared either way.
            if (_pause.PausedUntil == my && (_pause is not PauseState ps || ps.Source == Source)) {
                _pause.Resume(Source);
                _log?.LogInformation("This session is back on the console: capture resumed");
            }
        }
        return state;
    }

    protected override async Task ExecuteAsync(CancellationToken ct) {
        try {
            while (true) {
                // The first check runs after one delay, and cancellation during the wait ends the
                // loop.
                await Task.Delay(TimeSpan.FromSeconds(5), ct);
                // Tick failures are logged at debug level and swallowed, so polling goes on.
                try { Tick(); } catch (Exception ex) { _log?.LogDebug("Session check failed ({Type})", ex.GetType().Name); }
            }
        } catch (OperationCanceledException) { }
    }
}
