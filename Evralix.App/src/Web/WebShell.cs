using System.Text.Json;
using Evralix.App.UI;
using Microsoft.Extensions.Logging;

namespace Evralix.App.Web;

/// <summary>Whether the embedded UI can run here (<see cref="WebUi.Check"/>), and why not.</summary>
public sealed record WebUiStatus(bool Ok, string Reason, string? Version, string Folder)
{
    public static WebUiStatus No(string reason, string folder) => new(false, reason, null, folder);
}

/// <summary>The whole page model the bridge sends.</summary>
public sealed record UiState(string Version, string Theme, UiIntent Intent, SortedDictionary<string, string> Labels, UiStatus Status,
    string Mode, string ChildName, UiToday? Today, string? NotReading, UiPanel Panel, UiAlertsBlock Alerts, UiInfo Info,
    UiConnect? Connect, UiNotice? Notice);

public sealed record UiPanel(UiRow[] Rows, string Note);

public sealed record UiRow(string Id, string Label, string Value, string Tone, long? At, string? Action, string? ActionText);

public sealed record UiInfo(string WhoSees, string? WhoSeesMore, string[] LooksAt, string? HelpContact, UiResource[] Resources);

/// <summary>How a web dialog ended: the page could not be shown (use the native form), or the person's answer.</summary>
public sealed record WebDialogResult(bool NeedsFallback, bool Answered);

/// <summary>What the page's buttons do outside the page.</summary>
public sealed class UiCallbacks
{
    public Action Resume { get; init; } = () => { };
    public Action SeeNext { get; init; } = () => { };
    public Action RunTest { get; init; } = () => { };
    public Action CheckUpdates { get; init; } = () => { };
    public Action Connect { get; init; } = () => { };
    public Action ReadNote { get; init; } = () => { };
    public Action Close { get; init; } = () => { };
    public Action<string> OpenLink { get; init; } = _ => { };
    public Action<string> CopyText { get; init; } = _ => { };
    public Action<string> Log { get; init; } = _ => { };
    public Func<string, bool> Confirm { get; init; } = _ => false;
}

/// <summary>One page's conversation with the host: validated messages in, snapshots out.</summary>
public sealed class UiSession : IDisposable
{
    private static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    private readonly AgentController _c;
    private readonly UiCallbacks _cb;
    private readonly FirstRunViewModel? _firstRun;
    private readonly NoticeContext? _notice;
    private readonly Dictionary<string, LocalEvidenceView> _views = new(StringComparer.Ordinal);

    private sealed record LocalEvidenceView(IReadOnlyList<byte[]> Frames);

    public UiSession(AgentController c, UiCallbacks cb, UiIntent intent, FirstRunViewModel? firstRun = null, NoticeContext? notice = null)
    {
        _c = c; _cb = cb; Intent = intent; _firstRun = firstRun; _notice = notice;
        Snapshots = new SnapshotBuilder(c);
        if (_firstRun != null) _firstRun.Changed += Refresh;
    }

    public event Action<string>? Post;

    /// <summary>A notice dialog's answer: true for OK/accept.</summary>
    public event Action<bool>? Answered;

    public UiIntent Intent { get; set; }
    public SnapshotBuilder Snapshots { get; }
    public string Theme => UI.Theme.Mode switch { ThemeMode.Dark => "dark", ThemeMode.Light => "light", _ => "system" };

    public void Log(string line) => _cb.Log(line);

    public void Refresh() => Send("state", Snapshots.State(Intent, _firstRun, _notice, Theme));

    public byte[]? Frame(string viewId, int index) =>
        _views.TryGetValue(viewId, out var v) && index >= 0 && index < v.Frames.Count ? v.Frames[index] : null;

    public async Task HandleAsync(string json)
    {
        var m = BridgeParser.TryParse(json, out var why);
        if (m is null) { Log("Dropped a message: " + why); return; }
        var alerts = Snapshots.Alerts;
        var fr = _firstRun;
        switch (m.Type)
        {
            case "getFullNotice":
                var n = _notice?.Notice ?? _c.Notice.Cached;
                if (n != null) Send("fullNotice", SnapshotBuilder.FullNotice(n, _notice?.Adult ?? false), m.Rid);
                return;
            case "noticeOk": Answered?.Invoke(true); return;
            case "noticeNotNow": Answered?.Invoke(false); return;
            case "connectBrowser" when fr != null:
                await fr.UseBrowserLoginAsync();
                if (fr.Stage == FirstRunStage.SignIn) _ = fr.RunSignInAsync();
                break;
            case "connectContinue" when fr != null: await fr.ContinueAsync(); break;
            case "connectNotRight" when fr != null: await fr.NotRightAsync(); break;
            case "connectRetry" when fr != null:
                await fr.RetryAsync();
                if (fr.Stage == FirstRunStage.SignIn) _ = fr.RunSignInAsync();
                break;
            case "connectOpenPage" when fr != null: fr.OpenBrowser(); break;
            case "connectCopyCode" when fr?.CopyCode() is { } code: _cb.CopyText(code); break;
            case "connectCode" when fr != null: await fr.ConnectWithCodeAsync(m.Code!); break;
            case "resume": _cb.Resume(); break;
            case "readNote": _cb.ReadNote(); break;
            case "seeNext": _cb.SeeNext(); break;
            case "connect": _cb.Connect(); break;
            case "close": _cb.Close(); return;
            case "runTest": _cb.RunTest(); break;
            case "checkUpdates": _cb.CheckUpdates(); break;
            case "openLink": _cb.OpenLink(m.Url!); return;
            case "deleteAllAlerts" when _cb.Confirm("Delete all alerts and the screenshots kept with them?"): alerts.DeleteAll(); break;
            case "getAlert":
                var ev = alerts.Screenshots(m.Id!);
                var viewId = Guid.NewGuid().ToString("N");
                _views[viewId] = new LocalEvidenceView(ev?.Frames.Select(f => f.Jpeg).ToList() ?? []);
                Send("alert", new { viewId, detail = Snapshots.Detail(m.Id!, ev) }, m.Rid);
                return;
            case "markSeen": alerts.MarkSeen(m.Id!); break;
            case "dismissAlert": alerts.Dismiss(m.Id!); break;
            case "deleteAlert" when _cb.Confirm("Delete this alert and its screenshots?"): alerts.Delete(m.Id!); break;
            case "copySummary" when alerts.Find(m.Id!) is { } a: _cb.CopyText(a.SummaryText()); return;
        }
        Refresh();
    }

    private void Send(string type, object? payload, string? rid = null) =>
        Post?.Invoke(JsonSerializer.Serialize(new { v = BridgeParser.Version, type, rid, payload }, Json));

    public void Dispose()
    {
        if (_firstRun != null) _firstRun.Changed -= Refresh;
        _views.Clear();
    }
}

/// <summary>
/// Opens the web UI where it can run; each call says whether it did, so the caller opens the native window otherwise.
/// </summary>
public sealed class WebShell
{
    private readonly AgentController _c;
    private readonly ILogger _log;
    private readonly Func<Action, UiCallbacks> _callbacks;
    private WebUiWindow? _main, _dialog;

    public WebShell(AgentController c, ILogger log, Func<Action, UiCallbacks> callbacks)
    {
        _c = c; _log = log; _callbacks = callbacks;
    }

    private WebUiStatus? Available()
    {
        try
        {
            var s = WebUi.Check();
            if (s.Ok) return s;
            _log.LogDebug("Web UI not available ({Reason}); the native windows are used", s.Reason);
        }
        catch (Exception ex) { _log.LogDebug("Web UI check failed ({Type}); the native windows are used", ex.GetType().Name); }
        return null;
    }

    /// <summary>The main window on <paramref name="intent"/>; false when the web UI can't run. A page that fails later
    /// hands the intent to <paramref name="fallback"/>.</summary>
    public bool ShowMain(UiIntent intent, Action<UiIntent> fallback)
    {
        if (_main is { IsDisposed: false } open)
        {
            open.Session.Intent = intent;
            open.Session.Refresh();
            Front(open);
            return true;
        }
        if (Available() is not { } s) return false;
        WebUiWindow? w = null;
        w = new WebUiWindow(new UiSession(_c, _callbacks(() => w?.Close()), intent), "Evralix", s.Folder);
        WindowPlacement.Apply(w);
        w.FormClosing += (_, _) => WindowPlacement.Save(w);
        w.FormClosed += (_, _) => _main = null;
        w.Failed += _ => { w.Close(); fallback(w.Session.Intent); };
        _main = w;
        w.Show();
        return true;
    }

    public async Task<WebDialogResult> ShowDialogAsync(UiIntent intent, string title, Size clientSize,
        FirstRunViewModel? firstRun, NoticeContext? notice)
    {
        if (Available() is not { } s) return new WebDialogResult(true, false);
        var done = new TaskCompletionSource<WebDialogResult>();
        WebUiWindow? w = null;
        var session = new UiSession(_c, _callbacks(() => w?.Close()), intent, firstRun, notice);
        w = new WebUiWindow(session, title, s.Folder, clientSize);
        session.Answered += a => { done.TrySetResult(new WebDialogResult(false, a)); w.BeginInvoke(new Action(w.Close)); };
        w.Failed += _ => { done.TrySetResult(new WebDialogResult(true, false)); w.Close(); };
        w.FormClosed += (_, _) => { _dialog = null; done.TrySetResult(new WebDialogResult(false, false)); };
        _dialog = w;
        w.Show();
        return await done.Task;
    }

    public void FrontDialog()
    {
        if (_dialog is { IsDisposed: false } d) Front(d);
    }

    public void CloseAll()
    {
        try { _dialog?.Close(); _main?.Close(); } catch (Exception) { }
    }

    private static void Front(Form f)
    {
        if (f.WindowState == FormWindowState.Minimized) f.WindowState = FormWindowState.Normal;
        f.Activate();
    }
}
