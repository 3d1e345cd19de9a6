using Evralix.Core;

namespace Evralix.CloudClient;

/// <summary>
/// Asks the cloud for the current configuration when the caller wants a live check and the
/// options allow it. A successful answer is applied and saved as the confirmed uninstall rule
/// for later offline runs; the decision itself is then made from the local state.
/// </summary>
public sealed class ExitAuthorizer
{
    private readonly ConfigProvider _cfg;
    private readonly DeviceIdentity _id;
    private readonly CloudApi _api;
    private readonly CloudOptions _o;
    private readonly UninstallRuleStore _rules;

    public ExitAuthorizer(ConfigProvider cfg, DeviceIdentity id, CloudApi api, CloudOptions o, UninstallRuleStore rules)
        => (_cfg, _id, _api, _o, _rules) = (cfg, id, api, o, rules);

    public async Task<ExitDecision> DecideAsync(bool tryLive, TimeSpan timeout, CancellationToken ct = default)
    {
        bool live = false;
        // A live check runs only when paired, requested and allowed by the options; otherwise the
        // decision rests on the saved rule.
        if (_id.IsPaired && tryLive && _o.TrustLiveCheck)
        {
            // The linked token keeps the caller's cancellation in effect, while the timeout
            // cancels only this request.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(timeout);
            try
            {
                // A timeout or network failure leaves live false and falls through to the offline
                // decision; cancellation by the caller propagates.
                ApiResult<AgentConfig> r = await _api.GetConfigUnconditionalAsync(cts.Token);
                if (r.Ok && r.Value is not null)
                {
                    _cfg.Apply(r.Value);
                    // The rule is saved only after a successful answer, so later offline runs
                    // compare local settings against this snapshot.
                    _rules.Save(UninstallPolicy.RuleOf(r.Value, _id.DeviceId, _o.Clock().ToUnixTimeMilliseconds()));
                    live = true;
                }
                else if (r.Status == 401 && r.ErrorCode == "device_revoked")
                {
                    // A PC removed in the portal may be uninstalled freely.
                    return new ExitDecision(ExitRequirement.Confirm, "this PC was removed in the portal");
                }
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { }
            catch (Exception ex) when (ex is HttpRequestException or IOException) { }
        }
        return UninstallPolicy.Decide(
            _cfg.Raw, _rules.Load(), _id.DeviceId, _id.IsPaired, live);
    }
}
