/*
 * Runs the first-run linking of this PC to an account as a stage machine that a UI reads through
 * its properties and the Changed event. There are three paths. An install ticket is peeked and
 * then confirmed, an 8-character code is paired through PairingFlow, or a browser
 * device-authorization sign-in is started and then polled by RunSignInAsync until approved. Each
 * public action first checks Stage and returns early when called in the wrong stage. Network
 * failures go through GoOffline, which sets the earliest retry time and doubles the backoff.
 * RetryAsync resumes from whatever state is left: a pending login, a ticket, or browser mode.
 */
using System.Threading;
using Evralix.CloudClient;

namespace Evralix.App;

/// <summary>
/// 初回接続画面の制御。
/// </summary>
public sealed partial class FirstRunViewModel
{
    /// <summary>
    /// RetryAsync repeats the redeem only if the last redeem happened less than this long ago.
    /// </summary>
    public static readonly TimeSpan SameMachineRetryWindow = TimeSpan.FromMinutes(4);

    private readonly CloudApi _api;
    private readonly DeviceIdentity _id;
    private readonly NoticeService _notice;
    private readonly PendingPairStore _pending;
    private readonly IBrowserLauncher _browser;
    private readonly CloudOptions _o;
    private readonly FirstRunOptions _opt;
    /// <summary>
    /// Null means there is no ticket path. Every rejection path and NotRightAsync clear it, so
    /// later retries fall back to sign-in or code entry.
    /// </summary>
    private TicketRef? _ticket;
    private InstallLabel? _label;
    /// <summary>
    /// Current offline wait. It starts at the configured Backoff, doubles in GoOffline up to
    /// MaxBackoff, and resets after a successful device-authorization start.
    /// </summary>
    private TimeSpan _backoff;
    /// <summary>
    /// Counts sign-in restarts after expiry. Once it exceeds MaxRestartsAfterExpiry, the flow stops
    /// in Failed.
    /// </summary>
    private int _expiredRestarts;
    private PendingPair? _login;
    /// <summary>
    /// Hash of the self notice accepted during pairing. Non-null makes UsedSelfNotice true.
    /// </summary>
    private string? _usedNoticeSha;
    private (string Sha, string Version)? _accepted;
    /// <summary>
    /// Hash and version of the notice accepted during browser sign-in. Each poll sends the hash,
    /// and it is recorded with NoticeService on approval.
    /// </summary>
    private (string Sha, string Version)? _loginNotice;
    private bool _redeemRetryOk;
    private DateTimeOffset _lastRedeemAt;
    private bool _browserMode;
    private bool _relink;
    // サーバーを呼んでよい最短の時刻。
    private DateTimeOffset _nextRetry = DateTimeOffset.MinValue;

    /// <summary>自己通知に同意を求める問い。</summary>
    public Func<SelfNotice, Task<bool>> AskToAccept { get; set; } =
        _ => Task.FromResult(false);

    /// <summary>
    /// Only stores the dependencies; nothing happens until StartAsync is called. A null options
    /// argument falls back to default FirstRunOptions.
    /// </summary>
    public FirstRunViewModel(CloudApi api, DeviceIdentity id, NoticeService notice,
        PendingPairStore pending, IBrowserLauncher browser, CloudOptions o, TicketRef? ticket,
        FirstRunOptions? options = null)
    {
        _api = api;
        _id = id;
        _notice = notice;
        _pending = pending;
        _browser = browser;
        _o = o;
        _ticket = ticket;
        _opt = options ?? new FirstRunOptions();
        _backoff = _opt.Backoff;
    }

    /// <summary>表示内容の変化。</summary>
    public event Action? Changed;

    public FirstRunStage Stage { get; private set; }
    public string Title { get; private set; } = "Set up Evralix";
    public string Body { get; private set; } = "";
    public string? Note { get; private set; }
    public string? UserCode { get; private set; }
    public string? VerificationUrl { get; private set; }

    /// <summary>確認画面のためのラベル。</summary>
    public string? Profile => _label?.Profile;
    public string? Names => _label?.Names;
    public bool SharedTicket => _label?.Shared == true;
    public string? AccountMasked => _label?.AccountMasked;
    public string? Mode => _label?.Mode;
    public bool HasTicket => _ticket != null;
    public bool PrimaryVisible { get; private set; }
    public string PrimaryText { get; private set; } = "";
    public bool SecondaryVisible { get; private set; }
    public string SecondaryText { get; private set; } = "";
    public bool Paired => Stage == FirstRunStage.Paired;
    public bool UsedSelfNotice => _usedNoticeSha != null;
    public DateTimeOffset NextRetryAt => _nextRetry;
    public int RedeemAttempts { get; private set; }

    /// <summary>
    /// Every call replaces all display fields and raises Changed once. A null button text hides
    /// that button and empties its text. UserCode and VerificationUrl are left as they are.
    /// </summary>
    private void Set(FirstRunStage stage, string title, string body,
        string? note = null, string? primary = null, string? secondary = null)
    {
        Stage = stage;
        Title = title;
        Body = body;
        Note = note;
        PrimaryVisible = primary != null;
        PrimaryText = primary ?? "";
        SecondaryVisible = secondary != null;
        SecondaryText = secondary ?? "";
        Changed?.Invoke();
    }

    /// <summary>
    /// Decides the first screen: already linked, resume a saved sign-in, check a ticket, or show
    /// code entry.
    /// </summary>
    public async Task StartAsync(CancellationToken ct = default)
    {
        // 既に紐付け済み — 確認を挟みません。
        if (_id.IsPaired && !_api.Status.Unauthorized && (_ticket == null || !_o.TrustLiveCheck))
        {
            Set(FirstRunStage.Paired, "Evralix is on",
                "The lantern icon stays in the taskbar while Evralix is running. " +
                "Recommended: right-click it and choose Run a test to check that everything works " +
                "(about a minute). You can skip this and close this window.",
                null, primary: "Close");
            return;
        }
        // Records whether a link existed before setup continues.
        _relink = _id.IsPaired;
        Set(FirstRunStage.Checking, "Set up Evralix", "Getting things ready...");
        var saved = _pending.Load();
        // A saved sign-in still inside its expiry is shown again without asking the server for a
        // new code. ShowSignIn only updates the display; polling is done by RunSignInAsync.
        if (saved != null && saved.ExpiresAtMs > _opt.Clock().ToUnixTimeMilliseconds())
        {
            _login = saved; ShowSignIn(null); return;
        }
        if (saved != null) _pending.Clear();   // 期限切れは残さない
        // The ticket is used only when TrustLiveCheck is set. Otherwise it is discarded, so the
        // confirm screen never appears.
        if (_ticket != null && _o.TrustLiveCheck) { await PeekAsync(ct); return; }
        _ticket = null;
        ShowConnect(null);
    }

    /// <summary>
    /// Drops an existing pairing before a new link is attempted, so the old and new links never
    /// exist together.
    /// </summary>
    private void ForgetOldLinkIfAny()
    {
        if (_id.IsPaired) _api.ForgetPairing();
    }

    /// <summary>
    /// Also clears the pending login and browser mode, so a later RetryAsync lands back on code
    /// entry.
    /// </summary>
    private void ShowConnect(string? note)
    {
        _login = null;
        _browserMode = false;
        Set(FirstRunStage.Connect,
            "Connect to your parent's account",
            "Ask your parent to open Evralix on the website, choose your profile and press " +
            "\"Add a device\". They will see an 8-character code. Type it here.\n\n" +
            "(An adult setting Evralix up for themselves uses the code from their own Evralix account.)",
            note, primary: "Connect", secondary: "Sign in with a web browser instead");
    }

    public Task UseBrowserLoginAsync(CancellationToken ct = default)
    {
        // Allowed only from screens that offer a way out to browser sign-in. From any other stage
        // the call does nothing.
        if (Stage is not (FirstRunStage.ConfirmTicket or FirstRunStage.Connect
            or FirstRunStage.Offline or FirstRunStage.Failed))
            return Task.CompletedTask;
        ForgetOldLinkIfAny();
        return StartSignInAsync(null, true, ct);
    }

    public async Task ConnectWithCodeAsync(string code, CancellationToken ct = default)
    {
        if (Stage != FirstRunStage.Connect) return;
        Set(FirstRunStage.Redeeming, "Set up Evralix", "Linking this PC...");
        ForgetOldLinkIfAny();
        // The delegate gives PairingFlow the pairing call with the notice hash as its last
        // argument. PairingFlow decides whether a notice must be accepted first.
        var flow = new PairingFlow((c, sha, t) => _api.PairAsync(c, null, t, sha), _api, _notice);
        // Notices go to AskToAccept. Its default answers false, so without a handler every notice
        // is declined.
        var r = await flow.PairAsync(code, async n => await AskToAccept(n), ct);
        if (r.Ok)
        {
            // Stores the hash of the notice NoticeService showed, which backs UsedSelfNotice.
            if (r.UsedSelfNotice) _usedNoticeSha = _notice.ShownSha256;
            _pending.Clear();
            _ticket = null;
            Set(FirstRunStage.Paired, "Evralix is on",
                "The lantern icon stays in the taskbar while Evralix is running. " +
                "Recommended: right-click it and choose Run a test to check that everything works " +
                "(about a minute). You can skip this and close this window.",
                null, primary: "Close");
        }
        else
        {
            ShowConnect(r.Message);
        }
    }

    /// <summary>
    /// Checks the ticket with the server and sorts the result into three outcomes: confirm,
    /// definite rejection, or offline.
    /// </summary>
    private async Task PeekAsync(CancellationToken ct)
    {
        Set(FirstRunStage.Checking, "Set up Evralix", "Getting things ready...");
        var peek = await _api.InstallPeekAsync(_ticket!, ct);
        // Succeeds only when the call is Ok, the ticket is valid, and a label came back. The label
        // feeds the confirm screen and the Profile/Names/AccountMasked properties.
        if (peek is { Ok: true, Value.Valid: true, Value.Label: { } label })
        {
            _label = label;
            ShowConfirm();
            return;
        }
        // These count as a definite rejection: a failed call with status 400, 404 or 410, the
        // error code untrusted_host, or an Ok answer marking the ticket invalid. Anything else,
        // such as a 5xx or a 429, keeps the ticket and goes offline, so RetryAsync can peek again.
        if (!peek.Ok && peek.Status is 400 or 404 or 410 || peek.ErrorCode == "untrusted_host"
            || peek is { Ok: true, Value.Valid: false })
        {
            _ticket = null;
            // An already linked PC with a rejected ticket just shows the linked screen instead of
            // asking to sign in.
            if (_id.IsPaired && !_api.Status.Unauthorized)
            {
                Set(FirstRunStage.Paired, "Evralix is on",
                    "The lantern icon stays in the taskbar while Evralix is running. " +
                    "Recommended: right-click it and choose Run a test to check that everything works " +
                    "(about a minute). You can skip this and close this window.", null, primary: "Close");
                return;
            }
            ShowConnect("This download link was already used or has expired, so please sign in to link this PC.");
            return;
        }
        GoOffline(peek);
    }

    private void ShowConfirm()
    {
        // A shared ticket names several profiles and a single one names its profile. Both texts
        // assume the matching label field is non-null.
        if (_label!.Shared)
            Set(FirstRunStage.ConfirmTicket,
                Strings.FirstRunSharedTitle(_label.Names!),
                Strings.FirstRunSharedBody(_label.Names!, _label.AccountMasked),
                primary: "Continue", secondary: "This is not right");
        else
            Set(FirstRunStage.ConfirmTicket,
                Strings.FirstRunTicketTitle(_label.Profile!),
                Strings.FirstRunTicketBody(_label.Profile!, _label.AccountMasked),
                primary: "Continue", secondary: "This is not right");
    }

    public async Task ContinueAsync(CancellationToken ct = default)
    {
        // Redeeming needs the confirm screen and both the ticket and its label. Any other state
        // makes this a no-op.
        if (Stage != FirstRunStage.ConfirmTicket || _ticket == null || _label == null) return;
        await RedeemAsync(ct);
    }

    /// <summary>
    /// Discards the ticket and label, so neither RetryAsync nor StartAsync's ticket path can use
    /// them again.
    /// </summary>
    public async Task NotRightAsync(CancellationToken ct = default)
    {
        _ticket = null; _label = null;
        ShowConnect(null);
        await Task.CompletedTask;
    }

    private void GoOffline<T>(ApiResult<T> r, string? note = null)
    {
        // A 429 uses the server's Retry-After, or 30 s if none was given; anything else uses the
        // current backoff. The backoff is always the floor.
        var wait = r.Status == 429 ? r.RetryAfter ?? TimeSpan.FromSeconds(30) : _backoff;
        if (wait < _backoff) wait = _backoff;
        // With a 10 s backoff and a 3 s Retry-After, the wait is 10 s. After that the backoff
        // becomes 20 s, capped at MaxBackoff.
        _nextRetry = _opt.Clock() + wait;
        _backoff = TimeSpan.FromTicks(Math.Min(_opt.MaxBackoff.Ticks, _backoff.Ticks * 2));
        Set(FirstRunStage.Offline, "Couldn't reach Evralix",
            r.Status == 429
                ? "Evralix is busy right now. Please try again in a moment."
                : "Evralix is installed. Linking this PC will continue when you are online: press \"Try again\", or just start Evralix again later.",
            note, primary: "Try again");
    }

    /// <summary>
    /// Resumes from the most specific state that is left, in this order: wait window, pending
    /// login, recent redeem, ticket peek, browser sign-in, and finally code entry.
    /// </summary>
    public async Task RetryAsync(CancellationToken ct = default)
    {
        if (Stage is not (FirstRunStage.Offline or FirstRunStage.Failed)) return;
        var now = _opt.Clock();
        // The wait window applies only to Offline; a retry from Failed goes ahead at once. This
        // sets Note directly, so the stage and buttons stay. For example, 2.1 s remaining shows 3
        // seconds.
        if (Stage == FirstRunStage.Offline && now < _nextRetry)
        {
            // 指示を尊重し、ネット越しの問いをしません(自動と手動で同じ窓)。
            Note = Strings.FirstRunWaitSeconds((int)Math.Ceiling((_nextRetry - now).TotalSeconds));
            Changed?.Invoke();
            return;
        }
        // A login that is still pending only brings back the sign-in screen. No new code is
        // requested.
        if (_login != null) { ShowSignIn(null); return; }   // 認可は生きていれば継続できます
        // Repeats the redeem only while the flag allows it and the last attempt is newer than
        // SameMachineRetryWindow.
        if (_ticket != null && _label != null && _redeemRetryOk && now - _lastRedeemAt < SameMachineRetryWindow)
        {
            await RedeemAsync(ct);
            return;
        }
        // Once the window has passed, the flag is cleared, so later retries take the peek or
        // sign-in paths instead.
        _redeemRetryOk = false;
        if (_ticket != null && _o.TrustLiveCheck) { await PeekAsync(ct); return; }
        if (_browserMode) { await StartSignInAsync(null, true, ct); return; }
        ShowConnect(null);
    }

    /// <summary>
    /// The URL must be absolute and meet one of two tests: HTTPS on a host in OfficialHosts
    /// (ordinal match), or the same scheme, host and port as the configured BaseUrl. The second
    /// test also allows plain HTTP when BaseUrl uses it.
    /// </summary>
    private bool UrlAllowed(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return false;
        bool official = u.Scheme == Uri.UriSchemeHttps
            && InstallTicketLocator.OfficialHosts.Contains(u.Host, StringComparer.Ordinal);
        bool sameAsBase = Uri.TryCreate(_o.BaseUrl, UriKind.Absolute, out var b)
            && b.Scheme == u.Scheme && b.Host == u.Host && b.Port == u.Port;
        return official || sameAsBase;
    }

    /// <summary>
    /// Requests a device code. On success it builds, saves and shows a PendingPair; on failure it
    /// goes offline with the given note.
    /// </summary>
    private async Task StartSignInAsync(string? note, bool openBrowser, CancellationToken ct)
    {
        Set(FirstRunStage.Checking, "Set up Evralix", "Getting things ready...");
        // Set before the request, so a failed start followed by RetryAsync comes back here through
        // the browser-mode branch.
        _browserMode = true;
        var r = await _api.DeviceAuthStartAsync(ct);
        var start = r.Value;
        // Both the device code and the user code must be non-empty. A partial answer is treated as
        // a failure.
        if (r.Ok && start is { DeviceCode.Length: > 0, UserCode.Length: > 0 })
        {
            _login = new PendingPair
            {
                DeviceCode = start.DeviceCode!,
                UserCode = start.UserCode!,
                VerificationUrl = start.VerificationUrl,
                VerificationUrlComplete = start.VerificationUrlComplete,
                ExpiresAtMs = _opt.Clock().AddSeconds(Math.Max(30, start.ExpiresIn)).ToUnixTimeMilliseconds(),
                IntervalSec = Math.Max(1, start.Interval),
            };
            // Saving lets StartAsync resume this sign-in after a restart, as long as it has not
            // expired.
            _pending.Save(_login);
            _backoff = _opt.Backoff;
            ShowSignIn(note);
            if (openBrowser) OpenBrowser();
        }
        else
        {
            _login = null;   // 半端な入力を残しません
            GoOffline(r, note);
        }
    }

    /// <summary>
    /// Needs _login to be set. It prefers the complete verification URL, which may carry the code,
    /// over the plain one.
    /// </summary>
    private void ShowSignIn(string? note)
    {
        UserCode = _login!.UserCode;
        VerificationUrl = string.IsNullOrEmpty(_login.VerificationUrlComplete)
            ? _login.VerificationUrl : _login.VerificationUrlComplete;
        Set(FirstRunStage.SignIn,
            "Sign in to link this PC",
            "A page opened in your browser. Sign in to your Evralix account there and, " +
            "if it asks, enter this code. You do not need to type anything into this window.",
            note, primary: "Copy code", secondary: "Open the page again");
    }

    /// <summary>認可 URL を開く(間に合わないなら、あとから押し直せます)。</summary>
    public bool OpenBrowser()
    {
        var url = VerificationUrl;
        // Short-circuits: the launcher is called only for a non-empty URL that UrlAllowed accepts.
        // Otherwise it returns false.
        return !string.IsNullOrEmpty(url) && UrlAllowed(url!) && _browser.Open(url!);
    }

    /// <summary>クリップボードへ写すコード(写すのは外殻です)。</summary>
    public string? CopyCode() => UserCode;

    /// <summary>
    /// 認可を待つ。認可サーバーの指示には従います。
    /// </summary>
    public async Task RunSignInAsync(CancellationToken ct = default)
    {
        // Counts consecutive transport failures. Any parsed server answer resets it to zero.
        int failures = 0;
        while (Stage == FirstRunStage.SignIn && _login != null && !ct.IsCancellationRequested)
        {
            // Every iteration, including those after a continue, first waits the current interval.
            await _opt.Delay(TimeSpan.FromSeconds(Math.Max(1, _login.IntervalSec)), ct);
            // Checked again after the wait, because the stage or login can change while the delay
            // runs.
            if (Stage != FirstRunStage.SignIn || _login == null) return;
            // Local expiry is checked before polling, so an expired code is never sent.
            if (_opt.Clock().ToUnixTimeMilliseconds() >= _login.ExpiresAtMs)
            {
                if (await RestartAfterExpiryAsync(ct)) continue;
                return;
            }
            var r = await _api.DeviceAuthPollAsync(_login.DeviceCode, _loginNotice?.Sha, ct);
            if (r is { Ok: true, Value: { } poll })
            {
                failures = 0;
                switch (poll.Status)
                {
                    case "approved":
                        // An approval counts only if the identity already reports paired.
                        // Otherwise the flow ends in Failed.
                        if (!_id.IsPaired) { Fail("Evralix is installed. Linking this PC will continue when you are online: press \"Try again\", or just start Evralix again later."); return; }
                        // A notice acceptance is recorded only if one happened during this
                        // sign-in.
                        if (_loginNotice is { } aln)
                        {
                            _notice.RecordAcceptedAtPairing(aln.Sha, aln.Version);
                            _usedNoticeSha = aln.Sha;
                        }
                        _pending.Clear();
                        _login = null;
                        Set(FirstRunStage.Paired, "Evralix is on",
                            "The lantern icon stays in the taskbar while Evralix is running. " +
                            "Recommended: right-click it and choose Run a test to check that everything works " +
                            "(about a minute). You can skip this and close this window.",
                            null, primary: "Close");
                        return;
                    case "denied": Denied(); return;
                    case "expired":
                        if (await RestartAfterExpiryAsync(ct)) continue;
                        return;
                    // Takes the server's interval when it is larger than the current one, and
                    // otherwise adds 5 s. With IntervalSec 5, an answer of 8 gives 8, and no
                    // interval gives 10.
                    case "slow_down": _login.IntervalSec = poll.Interval is int d && d > _login.IntervalSec
                        ? d : _login.IntervalSec + 5; continue;
                    case "notice_required":
                        // まず通知を読んでもらい、承認してから登録へ進みます。
                        if (await AskLoginNoticeAsync(ct)) continue;
                        return;
                    default:
                        // 将来の状態は間隔の指示だけに従います。
                        if (poll.Interval is int di && di > _login.IntervalSec) _login.IntervalSec = di;
                        continue;
                }
            }
            // 応答が取れないとき — OAuth のエラー名に従います。
            switch (r.ErrorCode)
            {
                // These error codes come from a failed call and follow OAuth device-flow names.
                // None of them counts toward the failure limit.
                case "slow_down": _login.IntervalSec += 5; continue;
                case "access_denied": Denied(); return;
                case "expired_token":
                    if (await RestartAfterExpiryAsync(ct)) continue;
                    return;
                case "authorization_pending": continue;
            }
            // A 429 raises the interval by 5 s and also waits Retry-After, on top of the wait at
            // the top of the loop.
            if (r.Status == 429) { _login.IntervalSec += 5; if (r.RetryAfter is { } ra) await _opt.Delay(ra, ct); continue; }
            if (r.Status is 404 or 410)
            {
                // トークンはもう無効 — 最初から取り直します。
                if (!await RestartAfterExpiryAsync(ct)) return;
                continue;
            }
            // 通信の誤り等 — 間隔を増やし、上限でオフラインにします。
            if (++failures >= _opt.MaxPollFailures) { GoOffline(r); return; }
            await _opt.Delay(TimeSpan.FromSeconds(Math.Min(60, _login.IntervalSec * Math.Pow(2, failures))), ct);
        }
    }

    /// <summary>
    /// サーバーが通知の確認を求めたとき。
    /// </summary>
    private async Task<bool> AskLoginNoticeAsync(CancellationToken ct)
    {
        // Fetches the notice the server asked to be accepted before the sign-in may continue.
        var n = await _api.GetSelfNoticeAsync(ct);
        // A notice without a SHA-256 cannot be answered, so it is treated like a failed fetch.
        if (!n.Ok || n.Value is not { Sha256.Length: > 0 })
        {
            GoOffline(n, "Couldn't load the notice you need to read first. Check your internet connection and try again.");
            return false;
        }
        if (!await AskToAccept(n.Value))
        {
            Set(FirstRunStage.Failed, "Set up Evralix",
                "Evralix was not set up, because the notice was not accepted. You can try again any time.",
                primary: "Try again");
            return false;
        }
        // Stored so the next poll sends this hash and approval can record the acceptance.
        _loginNotice = (n.Value.Sha256, n.Value.Version);
        return true;
    }

    /// <summary>
    /// Discards the stored sign-in and requests a new code without opening the browser. The user
    /// can reopen it with the secondary button.
    /// </summary>
    private async Task<bool> RestartAfterExpiryAsync(CancellationToken ct)
    {
        _pending.Clear();
        // The counter spans the whole view model's life, so restarts from both expiry paths add
        // up.
        if (++_expiredRestarts > _opt.MaxRestartsAfterExpiry)
        {
            Fail("Evralix is installed. Linking this PC will continue when you are online: press \"Try again\", or just start Evralix again later.");
            return false;
        }
        await StartSignInAsync("The code ran out of time. A new one is ready.", openBrowser: false, ct);
        // StartSignInAsync ends in SignIn on success or Offline on failure. Only the first lets
        // the polling loop continue.
        return Stage is FirstRunStage.SignIn;
    }

    /// <summary>
    /// Unlike Fail, this also forgets the accepted notice, so a new sign-in must accept it again.
    /// </summary>
    private void Denied()
    {
        _pending.Clear();
        _login = null;
        _loginNotice = null;
        Set(FirstRunStage.Failed, "Sign-in was cancelled",
            "The sign-in was cancelled in the browser, so this PC was not linked. You can try again.",
            primary: "Try again");
    }

    private void Fail(string body)
    {
        _pending.Clear();
        _login = null;
        Set(FirstRunStage.Failed, "Couldn't reach Evralix", body, primary: "Try again");
    }
}

/// <summary>状態表示の 1 行。</summary>
public sealed record StatusRow(string Id, string Label, string Value,
    string Tone, long? At = null, string? Action = null, string? ActionText = null);
