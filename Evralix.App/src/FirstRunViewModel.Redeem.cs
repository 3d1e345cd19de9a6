using Evralix.CloudClient;

namespace Evralix.App;

/// <summary>The install-ticket half: redeeming the ticket the download carried, after the person confirmed its label.</summary>
public sealed partial class FirstRunViewModel
{
    private const int MaxRedeemAttempts = 3;

    private async Task RedeemAsync(CancellationToken ct)
    {
        Set(FirstRunStage.Working, "Set up Evralix", "Linking this PC...");
        if (_relink) ForgetOldLinkIfAny();
        RedeemAttempts++;
        _lastRedeemAt = _opt.Clock();
        var r = await _api.RedeemAsync(_ticket!, _accepted?.Sha, ct);
        if (r.Ok)
        {
            if (_accepted is { } a)
            {
                _notice.RecordAcceptedAtPairing(a.Sha, a.Version);
                _usedNoticeSha = a.Sha;
            }
            _redeemRetryOk = false;
            _pending.Clear();
            _ticket = null;
            Set(FirstRunStage.Paired, Strings.FirstRunDoneTitle, Strings.FirstRunDoneBody, null, primary: Strings.FirstRunClose);
            return;
        }
        // An adult's own ticket: the self-notice is read and accepted first, then the same ticket is redeemed again.
        if ((r.Status == 400 && r.ErrorCode == "notice_ack_required" || r.Status == 409 && r.ErrorCode == "notice_changed")
            && RedeemAttempts < MaxRedeemAttempts)
        {
            if (await AskLoginNoticeAsync(ct))
            {
                _accepted = _loginNotice;
                _loginNotice = null;
                await RedeemAsync(ct);
            }
            return;
        }
        if (r.Status is 400 or 404 or 410)
        {
            _ticket = null;
            _label = null;
            ShowConnect("This download link was already used or has expired, so please sign in to link this PC.");
            return;
        }
        // Not answered: the same PC may try the same ticket again for a while.
        _redeemRetryOk = true;
        GoOffline(r);
    }
}
