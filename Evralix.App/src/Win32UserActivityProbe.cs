using System.Runtime.InteropServices;

namespace Evralix.App;

/// <summary>
/// The Win32 calls behind <see cref="IUserActivityProbe"/>.
/// </summary>
public sealed class Win32UserActivityProbe : IUserActivityProbe
{
    [StructLayout(LayoutKind.Sequential)]
    private struct LASTINPUTINFO
    {
        public uint cbSize;
        public uint dwTime;
    }

    [DllImport("user32.dll")]
    private static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint OpenInputDesktop(uint dwFlags, bool fInherit, uint dwDesiredAccess);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool CloseDesktop(nint hDesktop);

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool GetUserObjectInformationW(nint hObj, int nIndex,
        System.Text.StringBuilder pvInfo, int nLength, out int lpnLengthNeeded);

    [DllImport("kernel32.dll")]
    private static extern uint WTSGetActiveConsoleSessionId();

    private const uint DESKTOP_SWITCHDESKTOP = 0x0100;
    private const int UOI_NAME = 2;

    public uint LastInputStamp()
    {
        var lii = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
        // Returns 0 when the call fails, which is indistinguishable from a stamp of 0.
        return GetLastInputInfo(ref lii) ? lii.dwTime : 0;
    }

    public TimeSpan? IdleFor()
    {
        var lii = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
        if (!GetLastInputInfo(ref lii)) return null;
        // dwTime and Environment.TickCount are both ms since boot; the subtraction is in unsigned
        // 32-bit on purpose — both counters wrap every ~49.7 days, at the same instants.
        return TimeSpan.FromMilliseconds(unchecked((uint)(Environment.TickCount - (int)lii.dwTime)));
    }

    public bool InputDesktopReachable()
    {
        // Only DESKTOP_SWITCHDESKTOP is requested, which is enough to open the handle and read its
        // name.
        var h = OpenInputDesktop(0, false, DESKTOP_SWITCHDESKTOP);
        if (h == 0) return false;   // locked, or somebody else's desktop
        try
        {
            var sb = new System.Text.StringBuilder(64);
            // nLength is in bytes for the W call, so 64 chars make 128 bytes. A longer name makes
            // the call fail, which reads as unreachable.
            return GetUserObjectInformationW(h, UOI_NAME, sb, sb.Capacity * 2, out _)
                && sb.ToString().Equals("Default", StringComparison.OrdinalIgnoreCase);
        }
        finally { CloseDesktop(h); }
    }

    /// <summary>Another session is attached to the console (none is while the console switches).</summary>
    public bool OtherSessionOnConsole()
    {
        var console = WTSGetActiveConsoleSessionId();
        return console != 0xFFFFFFFF && console != (uint)System.Diagnostics.Process.GetCurrentProcess().SessionId;
    }
}
