using Evralix.CloudClient;

namespace Evralix.App;

/// <summary>The pairing UI's error kinds, mapped from <see cref="ApiResult.Status"/> / <see cref="ApiResult.ErrorCode"/>. Safety note: every
/// denial uses a fixed message, never the raw body — the body is operator-visible text (cloud error_description can carry an arbitrary
/// reason).</summary>
public sealed record PairingResult(PairingError Error, bool UsedSelfNotice = false)
{
    public bool Ok => Error == PairingError.None;

    public string? Message => Error switch
    {
        PairingError.None => null,
        PairingError.BadCode => "That code didn't work. Check it and try again, or ask your parent for a new one (codes last 15 minutes).",
        PairingError.Region => "Evralix isn't available where this computer is right now.",
        PairingError.RateLimited => "Too many tries. Please wait a minute and try again.",
        PairingError.Offline => "Couldn't reach Evralix. Check your internet connection and try again.",
        PairingError.NoticeUnavailable => "Couldn't load the notice you need to read first. Check your internet connection and try again.",
        PairingError.NoticeDeclined => "Evralix was not set up, because the notice was not accepted. You can try again any time.",
        PairingError.NoticeChanged => "The notice was updated while you were reading it. Please try again.",
        _ => "Something went wrong on our side. Please try again in a moment.",
    };
}

public sealed class PairingFlow
{
    private readonly Func<string, string?, CancellationToken, Task<ApiResult<PairResponse>>> _pair;
    private readonly CloudApi _api;
    private readonly NoticeService _notice;

    /// <summary>
    /// The lambda reorders the arguments to match controller.PairAsync(code, ct, sha).
    /// </summary>
    public PairingFlow(AgentController controller) : this(
        (code, sha, ct) => controller.PairAsync(code, ct, sha), controller.Api, controller.Notice)
    {
    }

    /// <summary>Test seam: a scripted pair hook plus the cloud's notice endpoint, with no Windows services behind it.</summary>
    public PairingFlow(Func<string, string?, CancellationToken, Task<ApiResult<PairResponse>>> pair, CloudApi api, NoticeService notice)
    {
        _pair = pair;
        _api = api;
        _notice = notice;
    }

    /// <summary>Pairs with the code. If the cloud asks for the self-notice to be acknowledged first (or reports it changed), the
    /// person pairing themselves (UsedSelfNotice) must read and accept it first. <paramref name="askToAccept"/>
    /// is the dialog — true only on an explicit acceptance; then one retry goes back. A notice that changes mid-flow re-shows the new
    /// text; the loop is capped, and any other denial on the retry is mapped like a first-attempt failure.</summary>
    public async Task<PairingResult> PairAsync(string code, Func<SelfNotice, Task<bool>> askToAccept, CancellationToken ct = default)
    {
        // The first attempt sends no notice hash, which means no acknowledgement is offered.
        var first = await _pair(code, null, ct);
        if (first.Ok)
        {
            return new PairingResult(PairingError.None);
        }
        // Only these two exact status and code pairs lead to the notice dialog. For example, a 400
        // with any other code goes straight to Map and becomes BadCode.
        if ((first.Status != 400 || first.ErrorCode != "notice_ack_required") &&
            (first.Status != 409 || first.ErrorCode != "notice_changed"))
        {
            return Map(first.Status, first.ErrorCode);
        }
        // At most two notice rounds. If the notice changes on both retries, the loop ends with
        // NoticeChanged.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            var got = await _api.GetSelfNoticeAsync(ct);
            // A missing or empty Sha256 counts as unavailable, because the retry sends that hash
            // as the proof of acceptance.
            if (!got.Ok || got.Value is not { Sha256.Length: > 0 } current)
            {
                return new PairingResult(PairingError.NoticeUnavailable, UsedSelfNotice: true);
            }
            if (!await askToAccept(current))
            {
                return new PairingResult(PairingError.NoticeDeclined, UsedSelfNotice: true);
            }
            var retried = await _pair(code, current.Sha256, ct);
            if (retried.Ok)
            {
                // Acceptance is stored locally only after the cloud has taken the retry, so a
                // decline or a failed retry leaves no record.
                _notice.RecordAcceptedAtPairing(current.Sha256, current.Version);
                return new PairingResult(PairingError.None, UsedSelfNotice: true);
            }
            if (retried.Status == 409 && retried.ErrorCode == "notice_changed")
            {
                continue;
            }
            // A different stop (bad code, rate limit, signing fault): the child-facing result, flagged as the self-path. A notice_required
            // here would mean the cloud's self branch is misclassifying — surfacing it as a BadCode is the safe read.
            return Map(retried.Status, retried.ErrorCode) with { UsedSelfNotice = true };
        }
        return new PairingResult(PairingError.NoticeChanged, UsedSelfNotice: true);
    }

    /// <summary>
    /// Any 400 maps to BadCode whatever its code, and a 403 without region_unavailable falls
    /// through to Other.
    /// </summary>
    public static PairingResult Map(int status, string? code) => new(status switch
    {
        400 or 404 or 410 => PairingError.BadCode,
        403 when code == "region_unavailable" => PairingError.Region,
        429 => PairingError.RateLimited,
        0 => PairingError.Offline, // transport failure
        _ => PairingError.Other,
    });
}
