using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Evralix.Core;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Evralix.App.Web;

/// <summary>One UI window hosting the web UI in WebView2.</summary>
public sealed class WebUiWindow : Form
{
    /// <summary>Evidence frames are served as `/{viewId}/{frameno}.jpg` and nothing else —
    /// ids are opaque tokens, frame numbers one or two digits.</summary>
    private static readonly Regex EvidencePath = new(
        @"^/([A-Za-z0-9._-]{1,64})/(\d{1,2})\.jpg$", RegexOptions.CultureInvariant | RegexOptions.Compiled);

    private readonly UiSession _session;

    private readonly string _folder;

    private int _browserPid;

    private bool _failed;

    private bool _closed;

    private readonly Label _loading;

    private readonly WebView2 _wv = new() { Dock = DockStyle.Fill, DefaultBackgroundColor = System.Drawing.Color.FromArgb(11, 21, 48) };

    private readonly System.Windows.Forms.Timer _tick = new() { Interval = 2000 };

    /// <summary>
    /// Fifteen seconds from navigation for the page's "ready" message, after which the window fails
    /// over.
    /// </summary>
    private readonly System.Windows.Forms.Timer _readyTimeout = new() { Interval = 15000 };

    private string _lastSig = "";

    public WebUiWindow(UiSession session, string title, string folder,
        System.Drawing.Size? clientSize = null)
    {
        _session = session;
        _folder = folder;
        App.UI.Theme.ApplyForm(this, title, clientSize ?? new System.Drawing.Size(900, 760));
        MinimumSize = new System.Drawing.Size(App.UI.Theme.Px(560), App.UI.Theme.Px(460));
        App.UI.Theme.KeepOnScreen(this);
        // The form, the WebView2 control and the loading label share one dark colour, so nothing
        // flashes white before the page paints.
        BackColor = System.Drawing.Color.FromArgb(11, 21, 48);
        _wv.DefaultBackgroundColor = BackColor;
        Controls.Add(_wv);
        // A user never sees blank white: this stays up until the UI says it is ready.
        _loading = new Label
        {
            Text = "Opening Evralix...", Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
            ForeColor = System.Drawing.Color.FromArgb(200, 211, 234), BackColor = BackColor,
            Font = App.UI.Theme.Base,
        };
        Controls.Add(_loading);
        _loading.BringToFront();
        Ready += () => { try { Controls.Remove(_loading); _loading.Dispose(); } catch (Exception) { } };
        AccessibleName = title;
        _session.Post += OnPost;
        _tick.Tick += (_, _) => RefreshIfChanged();
        _readyTimeout.Tick += (_, _) =>
        {
            _readyTimeout.Stop();
            if (!IsReady) Fail("the page did not start");
        };
        // Paired with WebUi.Closed in OnFormClosed; the count gates profile cleanup.
        WebUi.Opened();
    }

    public UiSession Session => _session;

    public bool IsReady { get; private set; }

    public string? FailureReason { get; private set; }

    /// <summary>Failure before (or instead of) becoming ready: the caller re-opens classic.</summary>
    public event Action<string>? Failed;

    public event Action? Ready;

    public CoreWebView2? Core => _wv.CoreWebView2;

    public WebView2 View => _wv;

    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);
        await InitAsync();
    }

    private async Task InitAsync()
    {
        try
        {
            // The previous run's content cache is reclaimable. A second window opening
            // beside this one is a session, not a previous run.
            if (WebUi.OpenWindows <= 1) WebUi.CleanupStale();
            // Recreated after any cleanup, because the environment below uses it as its profile
            // folder.
            Directory.CreateDirectory(WebUi.UserDataFolder);

            var options = new CoreWebView2EnvironmentOptions();
            // Only ever from an explicit env var, for debugging a live build (bound to 127.0.0.1).
            var debugPort = TestHooks.Env("EVRALIX_WEBVIEW_DEBUG_PORT");
            // An unparsable value or a port outside 1025–65535 leaves remote debugging off.
            if (debugPort is not null && int.TryParse(debugPort, out var port) && port is > 1024 and < 65536)
                options.AdditionalBrowserArguments = $"--remote-debugging-port={port} --remote-debugging-address=127.0.0.1";

            var env = await CoreWebView2Environment.CreateAsync(userDataFolder: WebUi.UserDataFolder, options: options);
            var profileOptions = env.CreateCoreWebView2ControllerOptions();
            // Private mode keeps session data in memory, which is what lets the profile folder be
            // deleted between runs.
            profileOptions.IsInPrivateModeEnabled = true;
            await _wv.EnsureCoreWebView2Async(env, profileOptions);
            var core = _wv.CoreWebView2!;
            // Kept here because the control is disposed before cleanup runs, and CleanupAfterExit
            // waits on this pid.
            _browserPid = (int)core.BrowserProcessId;

            var s = core.Settings;
            s.AreDevToolsEnabled = false;
            s.AreDefaultContextMenusEnabled = false;
            s.AreBrowserAcceleratorKeysEnabled = false;
            s.IsStatusBarEnabled = false;
            s.IsZoomControlEnabled = false;
            s.IsPasswordAutosaveEnabled = false;
            s.IsGeneralAutofillEnabled = false;
            s.IsSwipeNavigationEnabled = false;
            // No host objects are exposed, so the JSON web-message bridge is the only channel
            // between page and app.
            s.AreHostObjectsAllowed = false;
            s.IsWebMessageEnabled = true;
            s.AreDefaultScriptDialogsEnabled = false;
            s.IsBuiltInErrorPageEnabled = false;
            s.IsPinchZoomEnabled = false;
            if (_session.Theme == "dark")
                core.Profile.PreferredColorScheme = CoreWebView2PreferredColorScheme.Dark;
            else if (_session.Theme == "light")
                core.Profile.PreferredColorScheme = CoreWebView2PreferredColorScheme.Light;

            // A real https origin, loaded from disk: no listener, no URL bar, so a user
            // going offline changes nothing.
            core.SetVirtualHostNameToFolderMapping(
                "app.evralix.example", _folder, CoreWebView2HostResourceAccessKind.Deny);

            // Motion evidence: one opaque /{viewId}/{frame}.jpg URL per retained frame,
            // answered straight from the session's images — no loopback server,
            // no file writes.
            core.AddWebResourceRequestedFilter("https://" + WebUi.EvidenceHost + "/*",
                CoreWebView2WebResourceContext.Image);
            core.WebResourceRequested += OnResourceRequested;

            // Only the app origin is navigable; anything else is cancelled.
            core.NavigationStarting += (_, a) =>
            {
                // The trailing slash is part of the prefix, so a host that merely starts with the
                // app's name does not match.
                if (!a.Uri.StartsWith("https://app.evralix.example/", StringComparison.Ordinal))
                    a.Cancel = true;
            };
            core.FrameNavigationStarting += (_, a) =>
            {
                if (!a.Uri.StartsWith("https://app.evralix.example/", StringComparison.Ordinal))
                    a.Cancel = true;
            };
            // Marked handled without a target, so no popup window opens.
            core.NewWindowRequested += (_, a) => a.Handled = true;
            core.DownloadStarting += (_, a) => { a.Cancel = true; a.Handled = true; };
            core.PermissionRequested += (_, a) =>
            {
                a.State = CoreWebView2PermissionState.Deny;
                a.Handled = true;
            };
            core.WebMessageReceived += OnMessage;
            // Only these four kinds fail the window; other kinds are ignored. Fail is queued
            // through BeginInvoke rather than run inside the event.
            core.ProcessFailed += (_, a) =>
            {
                // A web process dying under the bridge: say so once, offer classic.
                if (a.ProcessFailedKind is CoreWebView2ProcessFailedKind.BrowserProcessExited
                    or CoreWebView2ProcessFailedKind.RenderProcessExited
                    or CoreWebView2ProcessFailedKind.RenderProcessUnresponsive
                    or CoreWebView2ProcessFailedKind.GpuProcessExited)
                    BeginInvoke(() => Fail("web process " + a.ProcessFailedKind.ToString()));
            };

            // The timeout starts before navigating, so a page that never loads still fails.
            _readyTimeout.Start();
            _tick.Start();
            core.Navigate("https://" + WebUi.Host + "/index.html");
        }
        catch (Exception ex)
        {
            Fail("start failed (" + ex.GetType().Name + ")");
        }
    }

    private void Fail(string reason)
    {
        // Fail runs at most once per window and does nothing after closing, so MarkBroken and
        // Failed fire at most once.
        if (_failed || _closed) return;
        _failed = true;
        FailureReason = reason;
        // Process-wide: from now on Check answers "failed earlier" and later launches go to the
        // classic window.
        WebUi.MarkBroken(reason);
        Failed?.Invoke(reason);
    }

    private void OnMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Only the app origin's page may speak.
        var origin = Uri.TryCreate(e.Source, UriKind.Absolute, out var source)
            ? source.GetLeftPart(UriPartial.Authority) : "";
        // GetLeftPart keeps only scheme, host and any non-default port. An unparsable source
        // yields "" and is dropped.
        if (!string.Equals(origin, "https://" + WebUi.Host, StringComparison.Ordinal))
        {
            _session.Log("Dropped a message from a foreign origin");
            return;
        }
        string json;
        try { json = e.WebMessageAsJson; } catch (Exception) { return; }
        // The page's ready message ends the start-up wait.
        if (!IsReady)
        {
            // Ready is detected here, but the message still goes on to the session below.
            var msg = BridgeParser.TryParse(json, out _);
            if (msg?.Type == "ready") { IsReady = true; _readyTimeout.Stop(); Ready?.Invoke(); }
        }
        // Fire-and-forget. HandleSafe swallows exceptions, so no faulted task goes unobserved.
        _ = HandleSafe(json);
    }

    private async Task HandleSafe(string json)
    {
        try { await _session.HandleAsync(json); }
        catch (Exception) { }
    }

    private void OnPost(string json)
    {
        if (_closed || IsDisposed) return;
        // Posts can arrive from any thread, so WebView2 is driven only from the form's thread.
        // _closed is rechecked there because the window may close meanwhile. BeginInvoke throws
        // once the handle is gone.
        if (InvokeRequired)
        {
            try { BeginInvoke(() =>
            {
                try { if (!_closed && _wv.CoreWebView2 is { } core) core.PostWebMessageAsJson(json); }
                catch (Exception) { }
            }); }
            catch (InvalidOperationException) { }
            return;
        }
        try { if (!_closed && _wv.CoreWebView2 is { } core) core.PostWebMessageAsJson(json); }
        catch (Exception) { }
    }

    /// <summary>Answers a motion-evidence frame request from the session's image.
    /// An id or frame the session does not know gets a 404.</summary>
    private void OnResourceRequested(object? sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        try
        {
            var core = _wv.CoreWebView2!;
            // Requests for any other host return with no response set.
            if (!Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out var uri) ||
                !string.Equals(uri.Host, WebUi.EvidenceHost, StringComparison.Ordinal)) return;
            var match = EvidencePath.Match(uri.AbsolutePath);
            // Example: "/cam-1/07.jpg" gives id "cam-1" and index 7. The two-digit cap keeps the
            // parse in range, and a non-matching path leaves bytes null.
            byte[]? bytes = match.Success && int.TryParse(match.Groups[2].Value, out var index)
                ? _session.Frame(match.Groups[1].Value, index) : null;
            // no-store keeps frames out of the browser cache. Any id or frame the session returns
            // no bytes for becomes a 404.
            e.Response = bytes is null
                ? core.Environment.CreateWebResourceResponse(null, 404, "Not Found",
                    "Cache-Control: no-store\r\nX-Content-Type-Options: nosniff")
                : core.Environment.CreateWebResourceResponse(new MemoryStream(bytes, false), 200, "OK",
                    "Content-Type: image/jpeg\r\nCache-Control: no-store\r\nX-Content-Type-Options: nosniff");
        }
        catch (Exception) { }
    }

    /// <summary>Refreshes the UI when the home snapshot changed; the signature keeps a quiet
    /// timer from pushing identical payloads.</summary>
    private void RefreshIfChanged()
    {
        try
        {
            var sig = _session.Snapshots.Home.Signature();
            // _lastSig starts empty, so the first tick refreshes unless the signature itself is
            // empty.
            if (sig == _lastSig) return;
            _lastSig = sig;
            _session.Refresh();
        }
        catch (Exception) { }
    }

    /// <summary>Test hook: runs a script in the live page and returns its JSON result.</summary>
    public Task<string> ExecuteScriptForTestsAsync(string js) => _wv.CoreWebView2!.ExecuteScriptAsync(js);

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        base.OnFormClosing(e);
        // A FormClosing handler may cancel the close; teardown happens only for a close that goes
        // ahead.
        if (e.Cancel) return;
        _closed = true;
        _tick.Stop();
        _readyTimeout.Stop();
        _session.Post -= OnPost;
    }

    // The browser pid is captured before the control is disposed; the profile cleanup
    // runs off the UI thread, and only when this really was the last window.
    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        base.OnFormClosed(e);
        var pid = _browserPid;
        try { _tick.Dispose(); _readyTimeout.Dispose(); } catch (Exception) { }
        // The window owns its session and disposes it.
        _session.Dispose();
        try { _wv.Dispose(); } catch (Exception) { }
        // Closed returns the remaining count, so only the last window schedules profile cleanup.
        if (WebUi.Closed() > 0) return;
        _ = Task.Run(() => CleanupAfterExit(pid));
    }

    private static void CleanupAfterExit(int pid)
    {
        try
        {
            if (pid > 0)
            {
                // Waits up to 6 s for the browser to exit; ArgumentException means it is already
                // gone.
                try { using var process = Process.GetProcessById(pid); process.WaitForExit(6000); }
                catch (ArgumentException) { }
            }
            // The folder locks while processes release their handles; a new window arriving
            // in the meantime owns it again and this pass stops.
            for (var i = 0; i < 60 && WebUi.OpenWindows == 0; i++)
            {
                // Up to 60 tries 500 ms apart, about 30 s. The loop ends on the first delete that
                // succeeds or finds no folder.
                try { if (Directory.Exists(WebUi.UserDataFolder)) Directory.Delete(WebUi.UserDataFolder, recursive: true); break; }
                catch (Exception) { Thread.Sleep(500); }
            }
        }
        catch (Exception) { }
    }
}
