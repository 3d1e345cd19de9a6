using Evralix.Capture;
using Evralix.CloudClient;
using Evralix.Core;
using Evralix.Update;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Text.Json;
using TestHooks = Evralix.Core.TestHooks;

namespace Evralix.App.UI;

public sealed class TrayApplication : ApplicationContext
{
    // Brings a window to the foreground from the tray.
    [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr hWnd);

    readonly AgentController _c; readonly AppArgs _args; readonly ILogger _log;
    readonly NotifyIcon _tray;
    readonly ToolStripMenuItem _header, _open, _connect, _pause, _pause15, _pause60,
                                _resume, _quit, _runTest, _alertsItem, _checkUpdates;
    readonly System.Windows.Forms.Timer _timer = new() { Interval = 2000 };
    readonly Dictionary<TrayState, Icon> _icons = new();
    readonly Dictionary<TrayState, Icon> _badged = new();
    readonly Control _sync = new();
    SelfCheckWindow? _testWindow;
    readonly EventWaitHandle? _showEvent;

    readonly ActivityWindow? _activityWindow;
    readonly Evralix.App.Web.WebShell _web;
    readonly WindowsToastService _toasts;
    ChildAlertAnnouncer? _announcer;
    AlertNudger? _nudger;
    // The badge's presence, remembered beside what is shown, so an unread arriving
    // under an icon whose state is unchanged still updates the icon. See Refresh.
    bool _shownBadge;
    readonly System.Windows.Forms.Timer _nudgeTimer = new() { Interval = 60_000 };
    HomeForm? _home;
    TransparencyForm? _details;
    AlertsForm? _alertsForm;
    AlertsViewModel? _alertsVm;
    string _noticeVersionSeen = "";
    DateTime _lastNoticeCheck = DateTime.MinValue;
    TrayState? _shown;
    bool _quitting, _noticeBusy, _wasStopped, _modalBusy;
    GraduationPhase _lastPhase = GraduationPhase.NotEnded;
    FirstRunViewModel? _firstRun;
    string? _balloonKind;
    bool _connectOpen;
    long _lastTrayOpenMs;
    bool _manualCheckAsked;
    bool _restartAnnounced;

    DateTime _lastClosedCheck = DateTime.MinValue;

    public TrayApplication(AgentController controller, AppArgs args, ILogger log, EventWaitHandle? showEvent)
    {
        _c = controller; _args = args; _log = log; _showEvent = showEvent;
        _ = _sync.Handle; // create the message window on the UI thread

        WindowsToastService.RegisterProcessIdentity();
        _toasts = new WindowsToastService(id => { try { _sync.BeginInvoke(() => ShowAlerts(id)); } catch (InvalidOperationException) { } }, _log);

        try { _activityWindow = new ActivityWindow(_c.Services.GetRequiredService<WindowsUserActivitySource>()); }
        catch (Exception ex) { _log.LogDebug("Activity notifications unavailable ({Type})", ex.GetType().Name); }

        foreach (var s in Enum.GetValues<TrayState>()) _icons[s] = LanternIcon.TrayIcon(s, 32);

        _header = new ToolStripMenuItem("Evralix") { Enabled = false, Font = Theme.F("Segoe UI Semibold", 13f) };
        _open   = new ToolStripMenuItem("Open Evralix", null, (_, _) => AfterMenu(ShowHome)) { Font = Theme.F("Segoe UI Semibold", 13f) };
        _connect = new ToolStripMenuItem("Connect this computer...", null, async (_, _) => await ConnectFlowAsync());
        _pause15 = new ToolStripMenuItem("Pause for 15 minutes (parent PIN)", null, async (_, _) => await PauseAsync(TimeSpan.FromMinutes(15)));
        _pause60 = new ToolStripMenuItem("Pause for 1 hour (parent PIN)", null, async (_, _) => await PauseAsync(TimeSpan.FromHours(1)));
        _pause = new ToolStripMenuItem("Pause"); _pause.DropDownItems.AddRange(new ToolStripItem[] { _pause15, _pause60 });
        _resume = new ToolStripMenuItem("Resume monitoring now", null, (_, _) => Resume());
        _runTest = new ToolStripMenuItem("Run a test", null, (_, _) => AfterMenu(ShowSelfCheck));
        _alertsItem = new ToolStripMenuItem("Alerts", null, (_, _) => AfterMenu(() => ShowAlerts(null)));
        _checkUpdates = new ToolStripMenuItem("Check for updates", null, (_, _) => CheckForUpdatesAsync());
        _quit    = new ToolStripMenuItem("Quit Evralix... (parent PIN)", null, async (_, _) => await QuitAsync());
        var menu = new ContextMenuStrip { ShowImageMargin = false, Font = Theme.F("Segoe UI", 13f) };
        menu.Items.AddRange(new ToolStripItem[] {
            _header, new ToolStripSeparator(), _open, _alertsItem, _connect, _pause, _resume,
            _runTest, _checkUpdates, new ToolStripSeparator(), _quit });
        menu.Opening += (_, _) => RefreshMenu();

        _tray = new NotifyIcon { Icon = _icons[TrayState.Unpaired], Text = "Evralix", ContextMenuStrip = menu, Visible = true };
        _tray.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) ShowHomeFromTray(); };
        _tray.DoubleClick += (_, _) => ShowHomeFromTray();
        _tray.BalloonTipClicked += (_, _) => OnBalloonClicked();

        _timer.Tick += (_, _) => { Refresh(); if ((DateTime.UtcNow - _lastNoticeCheck) > TimeSpan.FromMinutes(10)) _ = CheckNoticeAsync(); CheckProtectionNoticesAsync(); };
        _timer.Start();

        _c.StateChanged += () => { try { _sync.BeginInvoke(OnStateChanged); } catch (InvalidOperationException) { } };
        _c.UpdateQuitRequested += _ => { try { _sync.BeginInvoke(async () => await QuitForUpdateAsync()); } catch (InvalidOperationException) { } };
        _c.Config.Changed += c => { try { _sync.BeginInvoke(() => OnConfigChanged(c)); } catch (InvalidOperationException) { } };

        _c.AlertSync.AlertsArrived += list => { try { _sync.BeginInvoke(() => PresentAlerts(list)); } catch (InvalidOperationException) { } };

        _alertsVm = new AlertsViewModel(_c.Alerts, () => _c.Config.Raw, null);
        _web = new Evralix.App.Web.WebShell(_c, _log, WebCallbacks);
        _announcer = new ChildAlertAnnouncer(_c.Alerts, () => _c.Config.Raw, _toasts,
            (t, b, id) => { _balloonKind = id is null ? "home" : "alert:" + id; _tray.ShowBalloonTip(8000, t, b, ToolTipIcon.Info); },
            id => { if (_args.ShowWindow is null) ShowAlerts(id); });
        var activity = _c.Services.GetService<WindowsUserActivitySource>();
        _nudger = new AlertNudger(_c.Alerts, () => _c.Config.Raw, () => DateTimeOffset.UtcNow, () => activity?.Current(DateTimeOffset.UtcNow) == ActivityState.Active);

        _nudgeTimer.Tick += (_, _) => { try { if (!_quitting) { var n = _nudger is null ? null : _nudger.Tick(); if (n != null) _announcer?.Reminder(n); } } catch (Exception ex) { _log.LogDebug("Reminder failed ({Type})", ex.GetType().Name); } };
        _nudgeTimer.Start();
        // A freshly unlocked screen is when an already arrived alert gets seen, not only
        // when one arrives.
        if (activity is not null) activity.SignedIn += () => { try { _sync.BeginInvoke(RemindAtSignIn); } catch (InvalidOperationException) { } };
        _c.Alerts.Changed += () => { try { _sync.BeginInvoke(Refresh); } catch (InvalidOperationException) { } };
        SystemEvents.SessionEnding += OnSessionEnding;

        if (_showEvent is not null)
            new Thread(() =>
            {
                while (!_quitting)
                    try { if (_showEvent.WaitOne(1000)) _sync.BeginInvoke(ShowHome); }
                    catch { break; }
            }) { IsBackground = true, Name = "show-signal" }.Start();

        Application.Idle += OnFirstIdle;
        Refresh();
    }

    // The first time the message pump is idle, which is the one moment there is
    // provably a pump to run the continuation on. Detaching here rather than in a
    // flag check keeps it to exactly one invocation, with no scheduling.
    void OnFirstIdle(object? s, EventArgs e)
    {
        Application.Idle -= OnFirstIdle;
        _ = StartupAsync();
    }

    async Task StartupAsync()
    {
        try
        {
            if ((_args.SelfTestOut ?? "").Length > 0)
            {
                if (_c.Identity.IsPaired && !_c.IsMonitoring) await _c.StartMonitoringAsync();
                await Task.Delay(3000);
                await RunSelfTestHeadlessAsync(_args.SelfTestOut!);
                await QuitAsync(force: true);
                return;
            }

            if (_args.ShowWindow is not null)
            {
                if ((_c.Identity.IsPaired && _args.ShowWindow is "transparency" or "details" or "home" or "alerts")) { await _c.StartMonitoringAsync(); await Task.Delay(2500); await _c.Notice.RefreshAsync(); }
                await ShowRequestedWindowAsync();
                return;
            }

            var installerRun = _args.FirstRun && !string.IsNullOrEmpty(_args.InstallerPath);
            if (!_c.Identity.IsPaired || _c.Status.Unauthorized || installerRun)
            {
                if (!_c.Identity.IsPaired && _args.PairCode is not null)
                {
                    var r = await new PairingFlow(_c).PairAsync(_args.PairCode, notice => AcceptSelfNotice(notice, null), default);
                    if (r.Ok && !r.UsedSelfNotice) await ShowNoticeAsync(false);
                }
                if (!_c.Identity.IsPaired || _c.Status.Unauthorized || installerRun) await ConnectFlowAsync();
                if (_c.Identity.IsPaired && !_c.IsMonitoring) await _c.StartMonitoringAsync();
                else if (!_c.Identity.IsPaired) AnnounceNotConnected();
            }
            else
            {
                await _c.StartMonitoringAsync();
                await CheckNoticeAsync();
                await CheckProtectionNoticesAsync();
                RemindAtSignIn();
            }

            if (_c.IsMonitoring && !_c.Authority.Stopped)
                _tray.ShowBalloonTip(5000, "Evralix is running",
                    "The lantern icon stays here while Evralix is running. Click it to see what Evralix monitors.",
                    ToolTipIcon.Info);
        }
        catch (Exception ex) { _log.LogError(ex, "Startup failed"); }
    }

    // Runs the self-test and writes the outcome to a file — what a clean-machine
    // check can read afterwards (EVRALIX_SELFTEST_OUT).
    async Task RunSelfTestHeadlessAsync(string outPath)
    {
        try
        {
            var win = new SelfCheckWindow(_c);
            win.Show(); win.Activate(); win.BringToFront();
            await Task.Delay(600);
            var final = await win.RunOnceAsync();
            var passed = final.All(s => s.Status == StepStatus.Passed);
            File.WriteAllText(outPath, JsonSerializer.Serialize(new {
                passed, test_id = win.TestId,
                steps = final.Select(s => new { step = s.Step.ToString(), status = s.Status.ToString(), hint = s.Hint, code = s.Code }).ToArray(),
            }, new JsonSerializerOptions { WriteIndented = true }));
            _log.LogInformation("Self-test (headless): {Result}", passed ? "PASSED" : "FAILED");
            try { win.Close(); } catch (Exception) { }
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Headless self-test failed");
            try { File.WriteAllText(outPath, JsonSerializer.Serialize(new { passed = false, error = ex.GetType().Name })); } catch (Exception) { }
        }
    }

    // Test hook (EVRALIX_SHOW_WINDOW): each window headless, for a visual check;
    // the screenshot is taken before it disappears.
    async Task ShowRequestedWindowAsync()
    {
        Form? f;
        switch (_args.ShowWindow)
        {
            case "transparency": case "details": f = _details = new TransparencyForm(_c); break;
            case "home": f = new HomeForm(_c, HomeCallbacks()); break;
            case "alerts": f = new AlertsForm(_alertsVm!, null); break;
            case "teenack": case "notice":
                var n = await _c.Notice.RefreshAsync() ?? new ChildNotice("none", "", _c.Config.Raw.Child.AgeBand, new NoticeText("", null, null, null, ""), null, _c.Config.Raw.Consent.TeenAckRequired, null);
                f = new NoticeForm(n, _args.ShowWindow == "teenack", null, null, false); break;
            case "pin": f = new PinDialog(_c.Gate, "quit Evralix", false); break;
            // The one-time end screen, so its design can be shown on a machine whose
            // record carries no ended date.
            case "graduated": f = new GraduationForm(_c); break;
            case "selftest": f = new SelfCheckWindow(_c); break;
            case "selftest-running": var w = new SelfCheckWindow(_c); w.Shown += (_, _) => w.PreviewStates(new[] {
                new SelfCheckState(SelfCheckStep.ReadingScreen, StepStatus.Passed, null, null),
                new SelfCheckState(SelfCheckStep.ReadingTyping, StepStatus.Passed, null, null),
                new SelfCheckState(SelfCheckStep.Sending, StepStatus.Running, null, null),
                new SelfCheckState(SelfCheckStep.Checking, StepStatus.Pending, null, null),
                new SelfCheckState(SelfCheckStep.AlertDelivered, StepStatus.Pending, null, null),
            }); f = w; break;
            case "selftest-failed": var w2 = new SelfCheckWindow(_c); w2.Shown += (_, _) => w2.PreviewStates(new[] {
                new SelfCheckState(SelfCheckStep.ReadingScreen, StepStatus.Passed, null, null),
                new SelfCheckState(SelfCheckStep.ReadingTyping, StepStatus.Passed, null, null),
                new SelfCheckState(SelfCheckStep.Sending, StepStatus.Passed, null, null),
                new SelfCheckState(SelfCheckStep.Checking, StepStatus.Failed, "Evralix sent the test but didn't hear back in time.", "SC-CHECK"),
                new SelfCheckState(SelfCheckStep.AlertDelivered, StepStatus.Pending, null, null),
            }); f = w2; break;
            case "modechange": f = new AckNoticeForm("Your alert mode changed", "Your alert mode changed",
                Strings.ModeChangedBody("device_only"), "This is not asking for your permission. It is here so you can see who gets alerts.", "I understand"); break;
            default: f = new PairingForm(_ => Task.FromResult<string?>("That code didn't work. Check it and try again, or ask your parent for a new one (codes last 15 minutes)."), null); break;
        }
        f.StartPosition = FormStartPosition.Manual; f.Location = new Point(-32000, -32000); f.ShowInTaskbar = false;
        f.Show();
        await Task.Delay(2500);
        var shot = TestHooks.Env("EVRALIX_SCREENSHOT");
        if (!string.IsNullOrEmpty(shot))
            using (var bmp = new Bitmap(f.Width, f.Height)) { f.DrawToBitmap(bmp, new Rectangle(0, 0, f.Width, f.Height)); bmp.Save(shot, ImageFormat.Png); }
        if (Environment.GetEnvironmentVariable("EVRALIX_SCREENSHOT_HOLD") is null)
            await QuitAsync(force: true);
    }

    async Task ShowNoticeAsync(bool reopen)
    {
        if (_noticeBusy) return;
        _noticeBusy = true;
        try
        {
            var n = await _c.Notice.RefreshAsync();
            if (n is null) { _lastNoticeCheck = DateTime.UtcNow; return; }

            var needAck = _c.Notice.NeedsTeenAck(n);
            var adult = string.Equals(n.AgeBand, "adult", StringComparison.OrdinalIgnoreCase);
            var view = Evralix.Core.ProtectionPolicy.ChildAlertsView(_c.Config.Raw);
            var title = adult ? "Before Evralix starts" : "About Evralix";
            var result = await _web.ShowDialogAsync(
                new Evralix.App.Web.UiIntent("notice", null), title, new Size(660, 560), null,
                new Evralix.App.Web.NoticeContext(n, needAck, adult, _c.Config.Raw.Child.Name, _c.Mode, view));
            // A page that could not load falls back to the native form.
            bool acknowledged;
            if (result.NeedsFallback)
            {
                using var f = new NoticeSummaryForm(n, _c.Config.Raw.Child.Name, _c.Mode, needAck, adult, view);
                f.ShowDialog();
                acknowledged = f.Acknowledged;
            }
            else acknowledged = result.Answered;

            if (_c.Notice.NeedsShowing(n)) await _c.Notice.RecordShownAsync(n);
            if (needAck && acknowledged) await _c.Notice.RecordTeenAckAsync(n);
            _noticeVersionSeen = _c.Config.Raw.Consent.NoticeVersion;
            _lastNoticeCheck = DateTime.UtcNow;
            OnStateChanged();
        }
        catch (Exception ex) { _log.LogError(ex, "Notice flow failed"); }
        finally { _noticeBusy = false; }
    }

    async Task CheckNoticeAsync()
    {
        _lastNoticeCheck = DateTime.UtcNow;
        if (_noticeBusy || _quitting || (_args.ShowWindow ?? _args.SelfTestOut) is not null || !_c.Identity.IsPaired || _c.Authority.Stopped) return;
        try
        {
            var n = await _c.Notice.RefreshAsync();
            if (n is null) return;
            _noticeVersionSeen = _c.Config.Raw.Consent.NoticeVersion;
            if (_c.Notice.NeedsShowing(n) || _c.Notice.NeedsTeenAck(n)) await ShowNoticeAsync(false);
        }
        catch (Exception ex) { _log.LogWarning(ex, "Notice check failed"); }
    }

    void OnConfigChanged(AgentConfig c)
    {
        var cfg = _c.Config.Raw;
        if (_c.IsMonitoring && cfg.Consent.NoticeVersion != _noticeVersionSeen) _ = CheckNoticeAsync();
        Refresh();
    }

    void OnStateChanged()
    {
        var ph = _c.Protection.Phase;
        if (ph != _lastPhase)
        {
            var was = _lastPhase; _lastPhase = ph;
            if (was == GraduationPhase.Reached && ph == GraduationPhase.NotEnded && !_c.Identity.IsPaired)
                _tray.ShowBalloonTip(8000, "Evralix has stopped",
                    "The 30 days are over. Evralix stopped and removed what it kept on this computer.",
                    ToolTipIcon.Info);
        }
        var stopped = _c.Authority.Stopped && ph != GraduationPhase.Reached;
        if (stopped != _wasStopped)
        {
            _wasStopped = stopped;
            if (stopped)
            {
                _tray.ShowBalloonTip(8000,
                    "Evralix is paused by your parent",
                    "Your parent has turned Evralix off for now, so it has stopped looking at this computer. The pictures and chats Evralix had kept here were deleted, and Evralix is not sending anything.\n\nIf your parent turns it on again, Evralix will start by itself and will tell you. You can ask your parent about it any time.".Split('\n')[0],
                    ToolTipIcon.Warning);
                if (_args.ShowWindow is null)
                    Task.Run(() => MessageBox.Show("Your parent has turned Evralix off for now, so it has stopped looking at this computer. The pictures and chats Evralix had kept here were deleted, and Evralix is not sending anything.\n\nIf your parent turns it on again, Evralix will start by itself and will tell you. You can ask your parent about it any time.", "Evralix is paused by your parent",
                        MessageBoxButtons.OK, MessageBoxIcon.Information));
            }
            else
            {
                _tray.ShowBalloonTip(6000, "Evralix is running", "Your parent turned Evralix back on. You can see what it does in the Evralix icon in the taskbar.", ToolTipIcon.Info);
            }
        }
        Refresh();
    }

    // Returns whether the person was shown the notice and agreed.
    async Task<bool> AcceptSelfNotice(SelfNotice n, IWin32Window? owner)
    {
        var asNotice = new ChildNotice(n.Version, n.Sha256, "adult", n.Text, null, true, null);
        // Web path first, unless there is a native owner to show the form over.
        if (owner is null && (await _web.ShowDialogAsync(new Evralix.App.Web.UiIntent("notice", null), "Before Evralix starts", new Size(660, 560), null,
            new Evralix.App.Web.NoticeContext(asNotice, true, true, null, "self", false))) is { NeedsFallback: false } r)
            return r.Answered;
        using var f = new NoticeSummaryForm(asNotice, null, "self", true, true, false);
        f.ShowDialog(owner);
        return f.Acknowledged;
    }

    void OnBalloonClicked()
    {
        var kind = _balloonKind; _balloonKind = null;
        if (kind == "connect" && !_c.Identity.IsPaired) { _ = ConnectFlowAsync(); return; }
        if (kind is not null && kind.StartsWith("alert:", StringComparison.Ordinal)) { var id = kind.Length > 6 ? kind[6..] : null; ShowAlerts(id); return; }
        ShowHome();
    }

    void AnnounceNotConnected()
    {
        _balloonKind = "connect";
        try { _tray.ShowBalloonTip(10000, "Evralix is not connected yet", "Click here to connect this PC. You will need the 8-character code from your parent.", ToolTipIcon.Warning); }
        catch (Exception) { }
    }

    async Task ConnectFlowAsync()
    {
        if (_connectOpen) { _web.FrontDialog(); return; }
        _connectOpen = true;
        try
        {
            _firstRun ??= _c.NewFirstRun(InstallTicketLocator.Locate(_args.InstallerPath, null));
            // Web first; the native form is the fallback.
            if ((await _web.ShowDialogAsync(new Evralix.App.Web.UiIntent("connect", null), "Set up Evralix", new Size(620, 620),
                    _firstRun, null)).NeedsFallback
                && !_c.Identity.IsPaired)
                using (var form = new FirstRunForm(_firstRun, (n, owner) => AcceptSelfNotice(n, owner))) form.ShowDialog();
            await AfterConnectAsync(_firstRun.UsedSelfNotice);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "First-run window failed ({Type}); opening the code window", ex.GetType().Name);
            _firstRun = null;
            _connectOpen = false;
            await PairingCodeFlowAsync();
        }
        finally { _connectOpen = false; }
    }

    async Task AfterConnectAsync(bool usedSelfNotice)
    {
        if (_c.Identity.IsPaired)
        {
            _firstRun = null;
            if (!usedSelfNotice) await ShowNoticeAsync(false);
            await _c.StartMonitoringAsync();
            _tray.ShowBalloonTip(4000, "Evralix is running", "Monitoring is now on. Click the lantern to see what Evralix monitors.", ToolTipIcon.Info);
        }
    }

    async Task PairingCodeFlowAsync()
    {
        var usedSelfNotice = false;
        PairingForm? pf = null;
        pf = new PairingForm(async code =>
        {
            var r = await new PairingFlow(_c).PairAsync(code, notice => AcceptSelfNotice(notice, pf));
            usedSelfNotice |= r.UsedSelfNotice;
            return r.Message;
        }, null);
        try
        {
            if (pf.ShowDialog() == DialogResult.OK && _c.Identity.IsPaired)
            {
                if (!usedSelfNotice) await ShowNoticeAsync(false);
                await _c.StartMonitoringAsync();
                _tray.ShowBalloonTip(4000, "Evralix is running", "Monitoring is now on. Click the lantern to see what Evralix monitors.", ToolTipIcon.Info);
            }
        }
        finally { pf.Dispose(); }
    }

    // TopMost briefly lifts the window above the foreground lock, which is what
    // keeps it from opening behind whatever else is on the desktop.
    static void Front(Form f)
    {
        f.Show();
        if (f.WindowState == FormWindowState.Minimized) f.WindowState = FormWindowState.Normal;
        f.TopMost = true; f.TopMost = false;
        f.Activate();
        try { SetForegroundWindow(f.Handle); } catch (Exception) { }
    }

    // A menu click must not touch the UI while the process is tearing down.
    void AfterMenu(Action a) { try { _sync.BeginInvoke(() => { if (!_quitting) a(); }); } catch (InvalidOperationException) { } }
    void ShowHomeFromTray()
    {
        var now = Environment.TickCount;
        if (now - _lastTrayOpenMs < 600) return;
        _lastTrayOpenMs = now;
        ShowHome();
    }
    void ShowHome()
    {
        if (_quitting) return;
        // The native form remains as the fallback when the web window cannot be shown.
        if (_web.ShowMain(Evralix.App.Web.UiIntent.Home, ShowClassic)) return;
        ShowHomeClassic();
    }
    // Reached when the web window cannot show the surface that was asked for: show it
    // natively rather than nothing.
    void ShowClassic(Evralix.App.Web.UiIntent intent)
    {
        if (_quitting) return;
        if (intent.Kind is "alerts" or "alert") ShowAlertsClassic(intent.AlertId);
        else ShowHomeClassic();
    }
    void ShowHomeClassic()
    {
        if (_home is null || _home.IsDisposed) { _home = new HomeForm(_c, HomeCallbacks()); _home.FormClosed += (_, _) => _home = null; }
        Front(_home);
    }

    async Task CheckForUpdatesAsync()
    {
        if (_quitting) return;
        var link = _c.Services.GetService<UpdateLink>();
        // Arms the restart announcement below. It has to be set before CheckNowAsync
        // returns, which it may already have done when there was nothing to wait for.
        _manualCheckAsked = true; _restartAnnounced = false;
        try { if (link is not null) await link.CheckNowAsync(); }
        catch (Exception ex) { _log.LogDebug("Check for updates failed ({Type})", ex.GetType().Name); }
        try { _sync.BeginInvoke(Refresh); } catch (InvalidOperationException) { }
    }

    // Says Evralix is restarting, once, after a manual check that finds an update
    // staged or being applied.
    void AnnounceUpdateRestart()
    {
        if (!_manualCheckAsked || _restartAnnounced) return;
        var link = _c.Services.GetService<UpdateLink>();
        var u = link?.Current;
        if (u is not null && u.Check == "update" && u.State is "staged" or "applying")
        {
            _restartAnnounced = true;
            _balloonKind = "home";
            _tray.ShowBalloonTip(8000, "Evralix is updating", "Evralix will restart in a moment to finish the update. It only takes a few seconds.", ToolTipIcon.Info);
            return;
        }
        if (u?.Check is "checking" or "update") { } else _manualCheckAsked = false;
    }

    void ShowSelfCheck()
    {
        if (_quitting) return;
        if (_testWindow is null || _testWindow.IsDisposed) { _testWindow = new SelfCheckWindow(_c); _testWindow.FormClosed += (_, _) => _testWindow = null; }
        Front(_testWindow);
    }

    void ShowDetails()
    {
        if (_details is null || _details.IsDisposed) { _details = new TransparencyForm(_c); _details.FormClosed += (_, _) => _details = null; }
        Front(_details);
    }

    void ShowAlerts(string? id)
    {
        if (_quitting || _alertsVm is null) return;
        if (!_alertsVm.Visible) { ShowHome(); return; }
        if (_web.ShowMain(id is null ? new Evralix.App.Web.UiIntent("alerts", null) : Evralix.App.Web.UiIntent.Alert(id), ShowClassic)) return;
        ShowAlertsClassic(id);
    }
    void ShowAlertsClassic(string? id)
    {
        if (_alertsVm is null) return;
        if (!_alertsVm.Visible) { ShowHomeClassic(); return; }
        // An open list is reused, with the requested alert selected.
        if (_alertsForm is null || _alertsForm.IsDisposed)
        {
            _alertsForm = new AlertsForm(_alertsVm, id);
            _alertsForm.FormClosed += (_, _) => _alertsForm = null;
        }
        else if (id is not null) _alertsForm.Select(id);
        Front(_alertsForm);
    }

    void ShowFullNotice()
    {
        var n = _c.Notice.Cached;
        if (n is null) { _ = ShowNoticeAsync(reopen: true); return; }
        using (var f = new NoticeForm(n, false, null, null, string.Equals(n.AgeBand, "adult", StringComparison.OrdinalIgnoreCase))) f.ShowDialog();
    }

    HomeActions HomeCallbacks() => new()
    {
        Connect = () => _ = ConnectFlowAsync(),
        Resume = Resume,
        ReadNote = () => _ = ShowNoticeAsync(true),
        SeeNext = ShowGraduation,
        RunTest = ShowSelfCheck,
        CheckUpdates = () => _ = CheckForUpdatesAsync(),
        OpenDetails = ShowDetails,
        OpenFullNotice = ShowFullNotice,
        Pause = d => _ = PauseAsync(d),
        Quit = () => _ = QuitAsync(),
        OpenAlerts = id => ShowAlerts(id),
    };

    // The callbacks the web shell asks for each window it opens.
    Evralix.App.Web.UiCallbacks WebCallbacks(Action close) => new()
    {
        Resume = Resume,
        SeeNext = ShowGraduation,
        RunTest = ShowSelfCheck,
        CheckUpdates = () => _ = CheckForUpdatesAsync(),
        Connect = () => _ = ConnectFlowAsync(),
        ReadNote = () => _ = ShowNoticeAsync(reopen: true),
        OpenLink = u => new ShellBrowserLauncher().Open(u),
        Confirm = q => MessageBox.Show(q, "Evralix", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes,
        CopyText = t => { try { Clipboard.SetText(t); } catch (Exception) { } },
        Close = close,
        Log = s => _log.LogDebug("{Line}", s),
    };

    async Task PauseAsync(TimeSpan d)
    {
        var label = d.TotalMinutes >= 60 ? "1 hour" : $"{(int)d.TotalMinutes} minutes";
        if (_modalBusy) return;
        _modalBusy = true;
        bool ok;
        try { ok = await ExitPrompt.AuthorizeAsync(_c, ExitKind.Pause, Strings.ActionPause(label), false, label, null); }
        finally { _modalBusy = false; }
        if (!ok) return;
        _c.PauseAuthorized(d);
        _tray.ShowBalloonTip(3000, "Evralix is paused", Strings.BalloonPausedBody(DateTime.Now + d), ToolTipIcon.Info);
    }

    void Resume() { _c.ResumeAuthorized(); }

    async Task QuitAsync(bool force = false)
    {
        if (_quitting) return;
        if (!force)
        {
            if (_modalBusy) return;
            _modalBusy = true;
            try { if (!await ExitPrompt.AuthorizeAsync(_c, ExitKind.Quit, "quit Evralix", true, null, null)) return; }
            finally { _modalBusy = false; }
        }
        _quitting = true;
        ExitMarker.Write("authorized_quit");
        _timer.Stop();
        _nudgeTimer.Stop();
        _tray.Visible = false;
        _web.CloseAll();
        await _c.StopMonitoringAsync(true, null);
        _activityWindow?.Dispose();
        _tray.Dispose();
        ExitThread();
    }

    // The web window is closed before this process exits for an update, so nothing is
    // left rendering while it is replaced.
    async Task QuitForUpdateAsync()
    {
        if (_quitting) return;
        _quitting = true;
        _timer.Stop();
        _nudgeTimer.Stop();
        _tray.Visible = false;
        _web.CloseAll();
        try { QuitToken.Write(_c.Identity.DeviceSecret); } catch (Exception) { }
        ExitMarker.Write("update_restart");
        await _c.StopMonitoringAsync(false, "update");
        _activityWindow?.Dispose();
        _tray.Dispose();
        ExitThread();
    }

    void OnSessionEnding(object? sender, SessionEndingEventArgs e)
    {
        // Sign-out / restart is not Quit.
        try { ExitMarker.Write(e.Reason == SessionEndReasons.Logoff ? "logoff" : "system_shutdown"); }
        catch { }
        try { _c.StopMonitoringAsync(false, null).Wait(TimeSpan.FromSeconds(5)); } catch { }
    }

    void PresentAlerts(IReadOnlyList<StoredAlert> list)
    {
        if (_quitting) return;
        if (_c.Mode == "guardian") { try { _announcer?.Arrived(list); } catch (Exception ex) { _log.LogWarning("Could not present an alert ({Type})", ex.GetType().Name); } return; }
        try
        {
            var p = AlertPresenter.Plan(list, _c.Alerts);
            if (p is null) return;
            _balloonKind = p.AlertId is null ? "home" : "alert:" + p.AlertId;
            _tray.ShowBalloonTip(8000, p.ToastTitle, p.ToastBody, ToolTipIcon.Info);
            if (p.OpenWindow && _args.ShowWindow is null) ShowAlerts(p.AlertId);
        }
        catch (Exception ex) { _log.LogWarning("Could not present an alert ({Type})", ex.GetType().Name); }
    }

    async Task CheckProtectionNoticesAsync()
    {
        // Only when connected.
        if (_modalBusy || _quitting || _noticeBusy || (_args.ShowWindow ?? _args.SelfTestOut) is not null || !_c.Identity.IsPaired) return;
        try
        {
            var changes = _c.Protection.PendingNotices;
            if (changes.Count > 0)
            {
                _modalBusy = true;
                try
                {
                    foreach (var ch in changes)
                    {
                        using var f = new AckNoticeForm("Your alert mode changed", "Your alert mode changed",
                            Strings.ModeChangedBody(ch.To), "This is not asking for your permission. It is here so you can see who gets alerts.", "I understand");
                        f.ShowDialog();
                        if (f.Acknowledged) _c.Protection.AcknowledgeNotice(ch.ChangeId);
                    }
                }
                finally { _modalBusy = false; }
                OnStateChanged();
                return;
            }

            var memberChanges = _c.Protection.PendingMemberNotices;
            if (memberChanges.Count > 0)
            {
                _modalBusy = true;
                try
                {
                    foreach (var mc in memberChanges)
                    {
                        using var f = new AckNoticeForm("Who Evralix covers on this PC changed", "Who Evralix covers on this PC changed",
                            Strings.MembersChangedBody(mc.Names),
                            "This is not asking for your permission. It is here so you can see who gets alerts.", "I understand");
                        f.ShowDialog();
                        if (f.Acknowledged) _c.Protection.AcknowledgeMembers(mc.Key);
                    }
                }
                finally { _modalBusy = false; }
                OnStateChanged();
                return;
            }

            if (_c.Protection.GraduationNoticeDue)
            {
                var g = _c.Config.Raw.Protection.Graduation;
                _modalBusy = true;
                try
                {
                    using var f = new AckNoticeForm("A change is coming when you turn 18", "A change is coming when you turn 18",
                        Strings.GraduationNoticeBody(DateTimeOffset.FromUnixTimeMilliseconds(g.Date).ToLocalTime().DateTime, 18), null, "OK, I understand");
                    f.ShowDialog();
                    if (f.Acknowledged) _c.Protection.AcknowledgeGraduationNotice();
                }
                finally { _modalBusy = false; }
                return;
            }

            if (_c.Protection.GraduatedScreenDue)
            {
                _c.Protection.MarkGraduatedScreenShown();
                ShowGraduation();
            }
        }
        catch (Exception ex) { _log.LogWarning("Notice check failed ({Type})", ex.GetType().Name); _modalBusy = false; }

        await Task.CompletedTask;
    }

    // See AlertNudger: reminds of an unread alert when the child is back at the machine.
    void RemindAtSignIn()
    {
        try { if (!_quitting) { var n = _nudger?.SignedIn(); if (n != null) _announcer?.Reminder(n); } }
        catch (Exception ex) { _log.LogDebug("Reminder failed ({Type})", ex.GetType().Name); }
    }

    void ShowGraduation()
    {
        // Reached on the timer as well as from the tray, and a modal form pumps its own
        // message loop — so without this guard two copies could stack.
        if (_modalBusy) return;
        _modalBusy = true;
        try { using var f = new GraduationForm(_c); f.ShowDialog(); }
        finally { _modalBusy = false; }
    }

    // The state is computed rather than read from Status.
    void RefreshMenu()
    {
        var state = _c.ComputeState();
        _header.Text = Strings.TrayHeader(LanternIcon.StateLabel(state));
        var paired = _c.Identity.IsPaired && state != TrayState.Unpaired;
        _connect.Visible = !paired;
        _runTest.Visible = paired;
        _pause.Visible = paired && state is not (TrayState.Paused or TrayState.Stopped or TrayState.Graduated);
        _resume.Visible = state == TrayState.Paused;
        var aloneMode = _c.Mode == "self" || state == TrayState.Graduated;
        _pause15.Text = aloneMode ? "Pause for 15 minutes" : "Pause for 15 minutes (guardian PIN)";
        _pause60.Text = aloneMode ? "Pause for 1 hour" : "Pause for 1 hour (guardian PIN)";
        _quit.Text = aloneMode ? "Quit Evralix..." : "Quit Evralix... (guardian PIN)";
        var childAlerts = paired && Evralix.Core.ProtectionPolicy.AlertsVisible(_c.Config.Raw);
        var unread = childAlerts ? _c.Alerts.UnreadCount : 0;
        _open.Text = unread > 0 ? Strings.MenuOpenNew(unread) : "Open Evralix";
        _alertsItem.Visible = childAlerts;

        var readOnly = Evralix.Core.ProtectionPolicy.AlertsReadOnly(_c.Config.Raw);
        _alertsItem.Text = readOnly
            ? unread > 0 ? Strings.MenuChildAlertsNew(unread) : "Alerts"
            : unread > 0 ? Strings.MenuAlertsNew(unread) : "Your alerts";
    }

    // Tells the child once when Evralix was closed other than through Quit and has
    // started again, then marks those exit records as told.
    void AnnounceClosedFromOutside()
    {
        if ((DateTime.UtcNow - _lastClosedCheck).TotalSeconds < 15) return;
        _lastClosedCheck = DateTime.UtcNow;
        try
        {
            if (_c.Services.GetService(typeof(ExitRecordStore)) is not ExitRecordStore store) return;
            var mark = store.All().Where(x => ExitClasses.IsTamperConcern(x.ClassValue) && x.ChildToldAt is null
                && DateTimeOffset.UtcNow - DateTimeOffset.FromUnixTimeMilliseconds(x.EndedAt) < TimeSpan.FromDays(1))
                .OrderByDescending(x => x.EndedAt).FirstOrDefault();
            if (mark is null) return;
            _balloonKind = "home";
            _tray.ShowBalloonTip(8000, "Evralix was closed and has started again",
                "Your parent is told when this happens. Evralix also keeps a picture of the screen and the names of the programs that were open just before.", ToolTipIcon.Info);
            foreach (var x in store.All().Where(x => ExitClasses.IsTamperConcern(x.ClassValue) && x.ChildToldAt is null))
                store.MarkTold(x.Id, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        }
        catch (Exception ex) { _log.LogDebug("Closed-from-outside notice failed ({Type})", ex.GetType().Name); }
    }

    void Refresh()
    {
        if (_quitting) return;
        AnnounceClosedFromOutside();
        AnnounceUpdateRestart();
        var state = _c.ComputeState();
        var unread = _c.Identity.IsPaired && Evralix.Core.ProtectionPolicy.ChildAlertsView(_c.Config.Raw) ? _c.Alerts.UnreadCount : 0;
        var badged = unread > 0;
        // Replaced; the previously cached one is shared with the other windows and
        // must not be disposed underneath them.
        // Keyed on both, or an icon cached for a state before any unread had ever
        // arrived is replaced by the badged one and never returned.
        if (state != _shown || _shownBadge != badged)
        {
            if (badged && !_badged.ContainsKey(state)) _badged[state] = LanternIcon.TrayIconWithBadge(state, 32);
            _tray.Icon = badged ? _badged[state] : _icons[state];
            _shown = state;
            _shownBadge = badged;
        }

        string tip = state switch
        {
            // NotifyIcon.Text is capped at 63 chars.
            TrayState.Paused    => Strings.TipPausedUntil(_c.Pause.PausedUntil?.ToLocalTime().DateTime),
            TrayState.Unpaired  => "Evralix - Not connected yet",
            TrayState.Blind     => "Evralix - Can't see the screen right now",
            TrayState.Offline   => "Evralix - Offline, will retry",
            TrayState.Stopped   => "Evralix - Paused by your parent",
            TrayState.AwaitingAck => "Evralix - Please read the notice",
            TrayState.Graduated => "Evralix - Stopped. You are now an adult: open Evralix to continue or not",
            _                   => unread > 0 ? Strings.TipUnreadForYou(unread) : "Evralix - Active",
        };

        if (unread > 0 && state is TrayState.Active or TrayState.Offline or TrayState.Blind)
            tip = Strings.TipUnreadForYou(unread);
        _tray.Text = tip.Length > 63 ? tip[..63] : tip;
    }
}
