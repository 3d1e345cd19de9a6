/*
 * Watches configuration and cloud status for a revoked guardian authority and acts on each change
 * of state. When revocation begins it marks capture stopped, pauses it ten years ahead, purges
 * stored frames, the upload queue and evidence, then raises Changed. When authority returns it
 * clears the stopped flag, lifts only a long pause and raises Changed. StartAsync subscribes to
 * both change sources and runs Evaluate once, so the state at startup is applied too.
 */
using Evralix.Core;
using Evralix.Storage;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Evralix.CloudClient;

public sealed class AuthorityCoordinator : IHostedService
{
    private readonly ConfigProvider _cfg;
    private readonly CloudStatus _status;
    private readonly IPauseControl _pause;
    private readonly IFrameStore _frames;
    private readonly IUploadQueue _queue;
    private readonly EvidenceWorker _evidence;
    private readonly CloudOptions _o;
    private readonly ILogger<AuthorityCoordinator> _log;
    /// <summary>
    /// True while the revocation response is in effect; read and flipped only under _gate, so each
    /// transition acts once even when both sources fire together.
    /// </summary>
    private bool _applied;
    private readonly object _gate = new();

    public AuthorityCoordinator(ConfigProvider cfg, CloudStatus status, IPauseControl pause, IFrameStore frames,
        IUploadQueue queue, EvidenceWorker evidence, CloudOptions o, ILogger<AuthorityCoordinator> log)
    {
        _cfg = cfg; _status = status; _pause = pause; _frames = frames; _queue = queue; _evidence = evidence; _o = o;
        _log = log;
    }

    public bool Stopped { get { lock (_gate) return _applied; } }
    public event Action? Changed;

    public Task StartAsync(CancellationToken ct)
    {
        _cfg.Changed += _ => Evaluate();
        _status.AuthorityChanged += Evaluate;
        Evaluate();
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken ct) => Task.CompletedTask;

    public void Evaluate()
    {
        try
        {
            // Revocation found in the raw config is recorded in the status before the decision is
            // taken under the lock.
            if (ConsentPolicy.IsRevoked(_cfg.Raw))
                _status.SetAuthorityRevoked(true);

            bool apply;
            bool resume;
            lock (_gate)
            {
                var revoked = _status.AuthorityRevoked || ConsentPolicy.IsRevoked(_cfg.Raw);
                // Only transitions act: revoked but not applied starts the purge, not revoked but
                // applied resumes, and repeat calls in the same state do nothing.
                apply = revoked && !_applied;
                resume = !revoked && _applied;
                if (apply) _applied = true; else if (resume) _applied = false;
            }

            if (apply)
            {
                _log.LogWarning("Guardian authority revoked: stopping capture and purging local data");
                _cfg.SetStopped(true);
                // The resume branch recognises this ten-year pause by its five-year threshold.
                _pause.PauseUntil(_o.Clock().AddYears(10), "authority");
                // MaxValue as the cutoff makes every stored frame older than it; frame and queue
                // failures are logged so the remaining steps still run.
                try { _frames.PurgeOlderThan(DateTimeOffset.MaxValue); }
                catch (Exception e) { _log.LogWarning(e, "Frame purge failed"); }
                try { _queue.Clear(); }
                catch (Exception e) { _log.LogWarning(e, "Queue purge failed"); }
                _evidence.Clear();
                Changed?.Invoke();
            }
            else if (resume)
            {
                _log.LogInformation("Guardian authority live again: resuming");
                _cfg.SetStopped(false);
                // Only a pause more than five years out is lifted, so a shorter pause set for
                // another reason stays.
                if (_pause.PausedUntil is { } until && until > _o.Clock().AddYears(5))
                    _pause.Resume("authority");
                Changed?.Invoke();
            }
        }
        catch (Exception e)
        {
            // Failures are logged and swallowed because Evaluate runs inside event handlers and at
            // startup.
            _log.LogError(e, "Authority evaluation failed ({Type})", e.GetType().Name);
        }
    }
}
