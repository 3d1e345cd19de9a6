/*
 * Turns Windows session-change and power-broadcast messages into calls on a
 * WindowsUserActivitySource. The constructor creates a hidden message-only window and registers it
 * for session notifications and console display-state notifications. WndProc decodes each message
 * into a SessionEvent, a PowerEvent or a display on/off flag and passes it to the source. Dispose
 * unregisters both notifications and then destroys the handle.
 */
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Evralix.Core;

namespace Evralix.App;

/// <summary>
/// The message pump that turns session and power notifications into the tracker's input.
/// A message-only <see cref="NativeWindow"/> rather than a Control: it must exist in a process with
/// no UI, and it must not show up in anything. Created on the thread that will own the pump.
/// </summary>
public sealed class ActivityWindow : NativeWindow, IDisposable
{
    private static readonly nint HWND_MESSAGE = -3;

    private const int WM_WTSSESSION_CHANGE = 0x02B1;
    private const int WM_POWERBROADCAST = 0x0218;

    private const int WTS_CONSOLE_CONNECT = 0x1;
    private const int WTS_CONSOLE_DISCONNECT = 0x2;
    private const int WTS_REMOTE_CONNECT = 0x3;
    private const int WTS_REMOTE_DISCONNECT = 0x4;
    private const int WTS_SESSION_LOGON = 0x5;
    private const int WTS_SESSION_LOGOFF = 0x6;
    private const int WTS_SESSION_LOCK = 0x7;
    private const int WTS_SESSION_UNLOCK = 0x8;

    private const int PBT_APMSUSPEND = 0x4;
    private const int PBT_APMRESUMESUSPEND = 0x7;
    private const int PBT_APMRESUMEAUTOMATIC = 0x12;
    private const int PBT_POWERSETTINGCHANGE = 0x8013;

    // GUID_CONSOLE_DISPLAY_STATE {6FE69556-704A-47A0-8F24-C28D936FDA47}
    private static Guid GuidConsoleDisplayState = new("6fe69556-704a-47a0-8f24-c28d936fda47");

    /// <summary>
    /// Sequential layout mirrors the native record that a power-setting-change message points to;
    /// only its first data byte is mapped, which is all the display-state check reads.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct POWERBROADCAST_SETTING
    {
        public Guid PowerSetting;
        public uint DataLength;
        public byte Data;
    }

    private readonly WindowsUserActivitySource _source;
    /// <summary>
    /// Stays 0 when power-setting registration fails or throws, which tells Dispose there is
    /// nothing to unregister.
    /// </summary>
    private nint _powerHandle;

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSRegisterSessionNotification(nint hWnd, int dwFlags);

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSUnRegisterSessionNotification(nint hWnd);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint RegisterPowerSettingNotification(nint hRecipient, ref Guid powerSettingGuid, int flags);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterPowerSettingNotification(nint handle);

    public ActivityWindow(WindowsUserActivitySource source)
    {
        _source = source;
        // The handle belongs to the constructing thread, so notifications are only delivered while
        // that thread pumps messages.
        CreateHandle(new CreateParams { Caption = "EvralixActivity", Parent = HWND_MESSAGE });
        // Flag 0 asks for notifications about this session only; a failure is swallowed, and the
        // window then simply never receives session changes.
        try { WTSRegisterSessionNotification(Handle, 0); } catch (Exception) { }
        // Flag 0 means the recipient is a window handle, so display-state changes arrive as
        // power-broadcast messages to this window.
        try { _powerHandle = RegisterPowerSettingNotification(Handle, ref GuidConsoleDisplayState, 0); } catch (Exception) { }
    }

    protected override void WndProc(ref Message m)
    {
        try
        {
            if (m.Msg == WM_WTSSESSION_CHANGE)
            {
                // WParam carries the session change code; codes not listed below fall through the
                // switch and are ignored.
                var st = (int)m.WParam;
                switch (st)
                {
                    case WTS_SESSION_LOCK: _source.OnSession(SessionEvent.Lock); break;
                    case WTS_SESSION_UNLOCK: _source.OnSession(SessionEvent.Unlock); break;
                    case WTS_CONSOLE_CONNECT: _source.OnSession(SessionEvent.ConsoleConnect); break;
                    case WTS_CONSOLE_DISCONNECT: _source.OnSession(SessionEvent.ConsoleDisconnect); break;
                    case WTS_REMOTE_CONNECT: _source.OnSession(SessionEvent.RemoteConnect); break;
                    case WTS_REMOTE_DISCONNECT: _source.OnSession(SessionEvent.RemoteDisconnect); break;
                    case WTS_SESSION_LOGON: _source.OnSession(SessionEvent.Logon); break;
                    case WTS_SESSION_LOGOFF: _source.OnSession(SessionEvent.Logoff); break;
                }
            }
            else if (m.Msg == WM_POWERBROADCAST)
            {
                switch ((int)m.WParam)
                {
                    case PBT_APMSUSPEND:
                        _source.OnPower(PowerEvent.Suspend);
                        break;
                    case PBT_APMRESUMESUSPEND:
                    // Both resume codes map to one Resume call; a repeated Resume is harmless
                    // because the source only captures a stamp when none is held yet.
                    case PBT_APMRESUMEAUTOMATIC:
                        _source.OnPower(PowerEvent.Resume);
                        break;
                    case PBT_POWERSETTINGCHANGE:
                        // A zero LParam has no setting record to read, so the message is skipped
                        // rather than dereferenced.
                        if (m.LParam != IntPtr.Zero)
                        {
                            var ps = Marshal.PtrToStructure<POWERBROADCAST_SETTING>(m.LParam);
                            if (ps.PowerSetting == GuidConsoleDisplayState)
                            {
                                // Any nonzero first data byte counts as display on; only zero
                                // reports it off.
                                _source.OnDisplay(ps.Data != 0);
                            }
                        }
                        break;
                }
            }
        }
        catch (Exception) { }
        // Runs after the try/catch, so an exception inside the tracker never prevents default
        // message processing.
        base.WndProc(ref m);
    }

    public void Dispose()
    {
        try
        {
            // After DestroyHandle, Handle reads as zero, so a second Dispose does nothing.
            if (Handle != IntPtr.Zero)
            {
                WTSUnRegisterSessionNotification(Handle);
                if (_powerHandle != 0) UnregisterPowerSettingNotification(_powerHandle);
                DestroyHandle();
            }
        }
        catch (Exception) { }
    }
}
