using Evralix.CloudClient;
using Evralix.Core;

using Microsoft.Extensions.Logging;

namespace Evralix.App;

/// <summary>Runs the agent without a UI, for servers and test hosts.</summary>
internal static class HeadlessRunner
{
    /// <summary>Test-mode (<c>EVRALIX_TEST_MODE=1</c> on a virtual desktop) shortcut: a headless run has no screen to show the
    /// notice on, so this writes the receipt the overlay would write (and, when the cloud asks, the teen's acknowledgement too),
    /// honestly logged as the simulated view, and only in test runs.</summary>
    private static void ActOutNoticeForTests(AgentController c, Microsoft.Extensions.Logging.ILogger log)
    {
        // Any failure in this pass is logged and swallowed, so the monitoring loop keeps running
        // and tries again on the next pass.
        try
        {
            // A null notice means there is nothing to act out on this pass.
            var notice = c.Notice.RefreshAsync().GetAwaiter().GetResult();
            if (notice is null)
            {
                return;
            }
            if (c.Notice.NeedsShowing(notice))
            {
                c.Notice.RecordShownAsync(notice).GetAwaiter().GetResult();
                log.LogInformation("[test-mode] notice {Version} receipt recorded (simulated child view)", notice.Version);
            }
            // Checked separately from the receipt, so an acknowledgement the cloud asks for later
            // is still recorded after the receipt was written on an earlier pass.
            if (c.Notice.NeedsTeenAck(notice))
            {
                c.Notice.RecordTeenAckAsync(notice).GetAwaiter().GetResult();
                log.LogInformation("[test-mode] teen acknowledgement recorded (simulated)");
            }
        }
        catch (Exception ex)
        {
            // Best-effort and honestly logged; the runner itself proceeds.
            log.LogWarning(ex, "[test-mode] notice step failed ({Type})", ex.GetType().Name);
        }
    }

    /// <summary>Runs the full agent (pair, monitor) without a UI. A <c>--run-seconds</c> budget, Ctrl+C or a quit requested by the
    /// self-update stops the monitoring loop. Distinct exits: 0 OK (clean shutdown), 3 not configured, 4 pairing failed,
    /// 5 unexpected exception, 6 notice not accepted.</summary>
    public static int Run(AgentController c, AppArgs app, ILogger log)
    {
        try
        {
            if (!c.Identity.IsPaired)
            {
                if (app.PairCode is null)
                {
                    log.LogError("Not paired and no pairing code given (use --pair CODE or EVRALIX_PAIR_CODE)");
                    return 3;
                }
                // Only a test-mode virtual desktop accepts the notice on the person's behalf; any other headless run declines it.
                var virtualDesktop = TestHooks.Env("EVRALIX_TEST_MODE") == "1" &&
                                     TestHooks.Env("EVRALIX_VIRTUAL_DESKTOP") is { Length: > 0 };
                // The dialog callback ignores the notice text: it accepts only on a test-mode
                // virtual desktop. Anywhere else a self-notice code comes back as NoticeDeclined,
                // which gives exit 6.
                var result = new PairingFlow(c).PairAsync(app.PairCode, _ =>
                    Task.FromResult(virtualDesktop)).GetAwaiter().GetResult(); // virtual-desktop CI host = no screen to Accept on
                if (!result.Ok)
                {
                    // A declined notice means the code is for an adult protecting themselves, which a headless run cannot accept.
                    if (result.Error == PairingError.NoticeDeclined)
                    {
                        log.LogError("This pairing code is for an adult protecting themselves: the person must read and accept the notice on screen (a headless run cannot)");
                        return 6;
                    }
                    log.LogError("Pairing failed ({Error})", result.Error);
                    return 4;
                }
            }

            using var stop = new CancellationTokenSource();
            // Setting e.Cancel keeps the process alive after Ctrl+C, so the loop ends normally and
            // StopMonitoringAsync still runs.
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
            if (app.RunSeconds is { } seconds)
            {
                // For example, --run-seconds 30 cancels the token after 30 s. The Delay below
                // wakes at once instead of finishing its 10 s wait.
                stop.CancelAfter(TimeSpan.FromSeconds(seconds));
            }

            // The agent's self-update asks to quit; a headless run treats it as its own stop signal and records the update
            // as the exit reason.
            var quitForUpdate = false;
            // The flag is set before Cancel, so it is already true when the loop exits and the
            // quit reason is chosen.
            c.UpdateQuitRequested += _ => { quitForUpdate = true; stop.Cancel(); };

            c.StartMonitoringAsync().GetAwaiter().GetResult();
            // Test mode on a virtual desktop has no screen for the notice: simulate the child's view on each pass — the receipt
            // once per version and, when the cloud asks, the teen's acknowledgement.
            var testMode = TestHooks.Env("EVRALIX_TEST_MODE") == "1" && TestHooks.Env("EVRALIX_VIRTUAL_DESKTOP") is { Length: > 0 };
            try
            {
                while (!stop.IsCancellationRequested)
                {
                    if (testMode)
                    {
                        ActOutNoticeForTests(c, log);
                    }
                    // Cancelling the token makes this throw OperationCanceledException, which ends
                    // the loop through the catch below.
                    Task.Delay(TimeSpan.FromSeconds(10), stop.Token).GetAwaiter().GetResult();
                }
            }
            catch (OperationCanceledException)
            {
                // Stop requested.
            }

            // The quit reason is "update" only when the self-update asked to stop. A Ctrl+C or an
            // expired budget passes null.
            c.StopMonitoringAsync(report: false, quitReason: quitForUpdate ? "update" : null).GetAwaiter().GetResult();
            return 0;
        }
        catch (Exception ex)
        {
            // This also catches failures from pairing, start and stop, so any of them gives exit
            // 5.
            log.LogCritical(ex, "Headless run failed");
            return 5;
        }
    }
}
