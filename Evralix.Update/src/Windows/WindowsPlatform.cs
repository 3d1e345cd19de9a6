using System.Runtime.InteropServices;

namespace Evralix.Update.Windows;

/// <summary>Free disk space, the connection's cost and the OS build.</summary>
public sealed class WindowsPlatform : IPlatform
{
    public long FreeDiskBytes(string path) => new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))!).AvailableFreeSpace;

    /// <summary>The Network List Manager says the connection has a fixed or variable cost.</summary>
    public bool IsMetered
    {
        get
        {
            if (!Native.IsWindows) return false;
            try
            {
                var nlm = (INetworkCostManager)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("DCB00C01-570F-4A9B-8D69-199FDBA5723B"))!)!;
                nlm.GetCost(out var cost, IntPtr.Zero);
                return (cost & 0x6) != 0;   // NLM_CONNECTION_COST_FIXED | NLM_CONNECTION_COST_VARIABLE
            }
            catch (COMException) { return false; }
        }
    }

    public int OsBuild
    {
        get
        {
            var v = new OSVERSIONINFO { dwOSVersionInfoSize = Marshal.SizeOf<OSVERSIONINFO>() };
            try { return RtlGetVersion(ref v) == 0 ? v.dwBuildNumber : 0; }
            catch (DllNotFoundException) { return 0; }
        }
    }

    [ComImport, Guid("DCB00008-570F-4A9B-8D69-199FDBA5723B"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface INetworkCostManager
    {
        void GetCost(out uint cost, IntPtr destination);
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct OSVERSIONINFO
    {
        public int dwOSVersionInfoSize, dwMajorVersion, dwMinorVersion, dwBuildNumber, dwPlatformId;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szCSDVersion;
    }

    [DllImport("ntdll.dll")]
    static extern int RtlGetVersion(ref OSVERSIONINFO info);
}
