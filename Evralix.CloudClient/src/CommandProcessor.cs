using Evralix.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Evralix.CloudClient;

/// <summary>
/// Runs the commands received in the heartbeat response.
/// Unknown types are logged and ignored, and one command failing does not fail the others.
/// </summary>
public sealed class CommandProcessor
{
    private readonly IServiceProvider _sp;
    private readonly ILogger<CommandProcessor> _log;
    private readonly CloudOptions _o;

    public CommandProcessor(IServiceProvider sp, CloudOptions o, ILogger<CommandProcessor> log)
    {
        _sp = sp; _o = o; _log = log;
    }

    /// <summary>
    /// Commands run one at a time in the given order, each awaited before the next starts.
    /// </summary>
    public async Task ApplyAsync(IEnumerable<HeartbeatCommand> commands, CancellationToken ct)
    {
        foreach (var c in commands)
        {
            // Cancellation leaves the loop and skips the remaining commands; any other failure is
            // only logged, so later commands still run.
            try
            {
                // Type is matched exactly and case-sensitively, so a name with different casing
                // falls through to the default branch.
                switch (c.Type)
                {
                    case "refresh_apps":
                        // Send the app set right away instead of waiting for the next submission.
                        await _sp.GetRequiredService<AppsSnapshotSync>().SyncOnceAsync(true, ct);
                        break;
                    case "refresh_profiles":
                        // Synchronize the profiles right away.
                        await _sp.GetRequiredService<ProfileSync>().SyncAsync(true, ct);
                        break;
                    case "protection_mode_changed":
                        // Guardian changes travel by heartbeat, immediately (CloudSpec §9.3).
                        var prot = _sp.GetService<ProtectionService>();
                        // Without a registered ProtectionService, the mode change falls back to a
                        // plain config refresh.
                        if (prot is not null) await prot.OnModeChangedCommandAsync(c, ct);
                        else await _sp.GetRequiredService<ConfigSync>().RefreshAsync(ct);
                        _log.LogInformation("Command protection_mode_changed applied");
                        break;
                    case "profiles_changed":
                    case "device_profiles_changed":
                        // The choice changed (CloudSpec §9.2/§9.3): immediate re-evaluation.
                        await _sp.GetRequiredService<ConfigSync>().RefreshAsync(ct);
                        // Evaluation runs after the refresh so it sees the new config; it is
                        // skipped when no ProtectionService is registered.
                        _sp.GetService<ProtectionService>()?.Evaluate();
                        break;
                    case "graduation_notice":
                    case "graduated":
                        // Refresh the config, then re-evaluate the mode (CloudSpec §10.3).
                        await _sp.GetRequiredService<ConfigSync>().RefreshAsync(ct);
                        _sp.GetService<ProtectionService>()?.Evaluate();
                        break;
                    case "pause_until":
                        // A time in the future pauses; a missing or past time resumes. The parental pause is recorded as "parent".
                        if (c.Until is long until)
                        {
                            // Until is in Unix epoch milliseconds, so 60000 is one minute past
                            // 1970-01-01 UTC.
                            var at = DateTimeOffset.FromUnixTimeMilliseconds(until);
                            // A time equal to the current clock counts as past and resumes.
                            // Without an IPauseControl, both branches do nothing.
                            if (at > _o.Clock()) _sp.GetService<IPauseControl>()?.PauseUntil(at, "parent");
                            else _sp.GetService<IPauseControl>()?.Resume("parent");
                        }
                        else _sp.GetService<IPauseControl>()?.Resume("parent");
                        _log.LogInformation("Command pause_until applied");
                        break;
                    case "resume":
                        _sp.GetService<IPauseControl>()?.Resume("parent");
                        _log.LogInformation("Command resume applied");
                        break;
                    case "stop":
                        // Withdraws the guardian authority, like a revocation in the config state (CloudSpec §9.3).
                        _sp.GetService<CloudStatus>()?.SetAuthorityRevoked(true);
                        _log.LogWarning("Command stop applied (guardian authority withdrawn)");
                        break;
                    case "refresh_config":
                        await _sp.GetRequiredService<ConfigSync>().RefreshAsync(ct);
                        break;
                    default:
                        _log.LogWarning("Ignoring unknown command {Type}", c.Type);
                        break;
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { _log.LogWarning(ex, "Command {Type} failed", c.Type); }
        }
    }
}
