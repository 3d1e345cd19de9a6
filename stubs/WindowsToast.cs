// Stand-in for the WinRT members WindowsToastService (Evralix.App) calls (Windows.UI.Notifications, Windows.Data.Xml.Dom; no net48 package): a PC without toast notifications, where creating a notifier fails with REGDB_E_CLASSNOTREG.
namespace Windows.Data.Xml.Dom
{
    public sealed class XmlDocument
    {
        public void LoadXml(string xml) => throw new PlatformNotSupportedException();
    }
}

namespace Windows.UI.Notifications
{
    public enum NotificationSetting { Enabled, DisabledForApplication, DisabledForUser, DisabledByGroupPolicy, DisabledByManifest }

    public static class ToastNotificationManager
    {
        public static ToastNotifier CreateToastNotifier(string applicationId)
            => throw new System.Runtime.InteropServices.COMException("toast notifications are not available on this system", unchecked((int)0x80040154));
    }

    public sealed class ToastNotifier
    {
        private ToastNotifier() { }
        public NotificationSetting Setting => NotificationSetting.DisabledForApplication;
        public void Show(ToastNotification notification) => throw new PlatformNotSupportedException();
    }

    public sealed class ToastNotification
    {
        public ToastNotification(Windows.Data.Xml.Dom.XmlDocument content) { }
        public string Tag { get; set; } = "";
        public string Group { get; set; } = "";
        public event Windows.Foundation.TypedEventHandler<ToastNotification, object>? Activated;
    }
}
