using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Evralix.Update.Windows;

/// <summary>Signed-in Windows sessions: active ones are ready for an agent, disconnected ones are not.</summary>
public sealed class WtsSessionProbe : ISessionProbe
{
    const int WTSActive = 0, WTSDisconnected = 4, WTSUserName = 5;

    public IReadOnlyList<InteractiveSession> SignedInSessions()
    {
        // Off Windows there is the one desktop session, numbered 0 as Process.SessionId reports it.
        if (!Native.IsWindows) return [new InteractiveSession(0, SessionReadiness.Ready)];
        if (!WTSEnumerateSessions(IntPtr.Zero, 0, 1, out var buf, out var count)) throw new Win32Exception();
        try
        {
            var list = new List<InteractiveSession>();
            var size = Marshal.SizeOf<WTS_SESSION_INFO>();
            for (var i = 0; i < count; i++)
            {
                var s = Marshal.PtrToStructure<WTS_SESSION_INFO>(buf + i * size);
                if (s.State is not (WTSActive or WTSDisconnected) || string.IsNullOrEmpty(UserOf(s.SessionId))) continue;
                list.Add(new InteractiveSession(s.SessionId, s.State == WTSActive ? SessionReadiness.Ready : SessionReadiness.NotReady));
            }
            return list;
        }
        finally { WTSFreeMemory(buf); }
    }

    static string? UserOf(int session)
    {
        if (!WTSQuerySessionInformation(IntPtr.Zero, session, WTSUserName, out var p, out _)) return null;
        try { return Marshal.PtrToStringUni(p); }
        finally { WTSFreeMemory(p); }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct WTS_SESSION_INFO
    {
        public int SessionId;
        public string WinStationName;
        public int State;
    }

    [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "WTSEnumerateSessionsW")]
    static extern bool WTSEnumerateSessions(IntPtr server, int reserved, int version, out IntPtr sessions, out int count);

    [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "WTSQuerySessionInformationW")]
    static extern bool WTSQuerySessionInformation(IntPtr server, int session, int infoClass, out IntPtr buffer, out int bytes);

    [DllImport("wtsapi32.dll")]
    static extern void WTSFreeMemory(IntPtr memory);
}
