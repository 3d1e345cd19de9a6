using Evralix.CloudClient;
using Evralix.Core;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;

namespace Evralix.App;

/// <summary>The child's native WinRT toast. One notification, tag "alert", group
/// "evralix-for-you" — a later alert REPLACES the shown one rather than stacking.</summary>
public sealed class WindowsToastService : IToastSink
{
    /// <summary>
    /// Both the process registration and CreateToastNotifier use this id, so they refer to one
    /// identity.
    /// </summary>
    public const string AppUserModelId = "Evralix.Agent";
    private const string Group = "evralix-for-you";

    [System.Runtime.InteropServices.DllImport("shell32.dll", SetLastError = true)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string appId);

    /// <summary>Identify this process as <see cref="AppUserModelId"/>. Call it BEFORE any window or
    /// notifier is created. Failures are ignored.</summary>
    public static void RegisterProcessIdentity()
    {
        // The returned HRESULT is ignored; the catch covers a missing export.
        try { SetCurrentProcessExplicitAppUserModelID(AppUserModelId); }
        catch { /* the process still runs */ }
    }

    private readonly Action<string>? _activated;
    private readonly ILogger? _log;

    public WindowsToastService(Action<string>? activated = null, ILogger? log = null)
    {
        _activated = activated;
        _log = log;
    }

    /// <summary>Shows the toast. True = Windows owns delivery (sound/focus per its settings);
    /// false = toasts disabled for this identity, or the WinRT call failed, and the
    /// caller must fall back to the tray balloon.</summary>
    public bool Show(string title, string body, string? alertId, bool silent)
    {
        try
        {
            var notifier = ToastNotificationManager.CreateToastNotifier(AppUserModelId);
            // Anything other than Enabled (for example, turned off by the user or by policy) sends
            // the caller to the balloon.
            if (notifier.Setting != NotificationSetting.Enabled)
            {
                _log?.LogDebug("Toasts are not enabled for Evralix ({Setting}); the tray balloon is used",
                    notifier.Setting);
                return false;
            }
            var doc = new XmlDocument();
            // Malformed XML throws here and is caught below, which also yields the balloon
            // fallback.
            doc.LoadXml(Xml(title, body, alertId, silent));
            // The fixed tag and group make a later alert replace the shown toast.
            var toast = new ToastNotification(doc) { Tag = "alert", Group = Group };
            if (_activated is not null)
                toast.Activated += (_, _) =>
                {
                    // A throwing callback is swallowed so it cannot escape into the WinRT event.
                    try { _activated(alertId!); }
                    catch { }
                };
            notifier.Show(toast);
            return true;
        }
        catch (Exception ex)
        {
            _log?.LogDebug("Toast unavailable ({Type}); the tray balloon is used", ex.GetType().Name);
            return false;
        }
    }

    /// <summary>The exact displayed toast XML (pure). Plain title and body, the alert id as
    /// the launch argument, and optionally silent audio.</summary>
    public static string Xml(string title, string body, string? alertId, bool silent)
        => "<toast" + (string.IsNullOrEmpty(alertId) ? "" : " launch=\"alert=" + System.Security.SecurityElement.Escape(alertId) + "\"")
           + "><visual><binding template=\"ToastGeneric\"><text>"
           + System.Security.SecurityElement.Escape(title) + "</text><text>"
           + System.Security.SecurityElement.Escape(body) + "</text></binding></visual>"
           + (silent ? "<audio silent=\"true\"/>" : "") + "</toast>";
}

/// <summary>What the child is shown for arriving alerts: when the child's alert view is on,
/// the presentation plan decides whether to show a native toast (with the tray balloon as
/// fallback) and whether to open the alert window. Reminders are shown silently.</summary>
public sealed class ChildAlertAnnouncer
{
    private readonly Evralix.Storage.DeviceAlertStore _store;
    private readonly Func<AgentConfig> _cfg;
    private readonly IToastSink _toast;
    private readonly Action<string, string, string?> _balloon;   // fallback channel
    private readonly Action<string?> _open;                       // open the alert window (id|null)

    public ChildAlertAnnouncer(Evralix.Storage.DeviceAlertStore store, Func<AgentConfig> cfg, IToastSink toast,
        Action<string, string, string?> balloon, Action<string?> openWindow)
    { _store = store; _cfg = cfg; _toast = toast; _balloon = balloon; _open = openWindow; }
    /// <summary>New alerts: plans their presentation, then shows the toast and/or opens the
    /// window as the plan says.</summary>
    public void Arrived(IReadOnlyList<StoredAlert> list)
    {
        var cfg = _cfg();
        // With the view off, neither toast, balloon nor window is shown.
        if (!ProtectionPolicy.ChildAlertsView(cfg)) return;       // the child's alert view is off
        // Only ReadOnly alerts reach the planner. A null plan means nothing is presented.
        var plan = AlertPresenter.Plan(list.Where(a => a.Alert.ReadOnly), _store, cfg, null);
        if (plan is null) return;
        // New alerts are never silent; only reminders pass silent.
        if (plan.ShowToast) Notify(plan.ToastTitle!, plan.ToastBody!, plan.AlertId, false);
        if (plan.OpenWindow) _open(plan.AlertId);
    }

    /// <summary>The reminder for an unread alert, shown silently.</summary>
    public void Reminder(AlertNudge n) => Notify(n.Title, n.Body, n.AlertId, silent: true);

    /// <summary>The native toast when Windows delivers it, else the tray balloon.</summary>
    private void Notify(string title, string body, string? alertId, bool silent)
    {
        // The balloon gets the same title, body and alert id, so its click can open the same
        // alert.
        if (!_toast.Show(title, body, alertId, silent))             // toast unavailable/disabled
            _balloon(title, body, alertId);
    }
}
