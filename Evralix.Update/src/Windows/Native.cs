using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Evralix.Update.Windows;

/// <summary>Process facts the pipe checks need: the pid at the other end of a pipe, and the image of a pid.</summary>
public static class Native
{
    internal static bool IsWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;

    /// <summary>The pid of the client connected to a server pipe; 0 when unknown.</summary>
    public static int TryGetPipeClientPid(NamedPipeServerStream pipe) => PeerPid(pipe, client: true);

    /// <summary>The pid of the process serving a pipe; 0 when unknown.</summary>
    internal static int ServerPid(PipeStream pipe) => PeerPid(pipe, client: false);

    static int PeerPid(PipeStream pipe, bool client)
    {
        try
        {
            uint pid;
            if (IsWindows)
                return (client ? GetNamedPipeClientProcessId(pipe.SafePipeHandle, out pid)
                    : GetNamedPipeServerProcessId(pipe.SafePipeHandle, out pid)) ? (int)pid : 0;
            // Off Windows a pipe is a Unix socket: SO_PEERCRED gives {pid, uid, gid} of the peer.
            var cred = new int[3];
            var len = 12;
            return getsockopt((int)pipe.SafePipeHandle.DangerousGetHandle(), 1, 17, cred, ref len) == 0 ? cred[0] : 0;
        }
        catch (Exception e) when (e is ObjectDisposedException or InvalidOperationException or DllNotFoundException or EntryPointNotFoundException)
        { return 0; }
    }

    /// <summary>The full path of the executable a process runs; null when it cannot be read.</summary>
    public static string? ImagePath(int pid)
    {
        if (pid <= 0) return null;
        try
        {
            if (!IsWindows) return MonoImage(pid);
            var h = OpenProcess(0x1000 /* PROCESS_QUERY_LIMITED_INFORMATION */, false, pid);
            if (h == IntPtr.Zero) return null;
            try
            {
                var sb = new StringBuilder(1024);
                var n = sb.Capacity;
                return QueryFullProcessImageName(h, 0, sb, ref n) ? sb.ToString() : null;
            }
            finally { CloseHandle(h); }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or DllNotFoundException or EntryPointNotFoundException)
        { return null; }
    }

    /// <summary>Under Mono the process image is the runtime; the program is the first .exe on its command line.</summary>
    static string? MonoImage(int pid)
    {
        var args = File.ReadAllText($"/proc/{pid}/cmdline").Split('\0');
        if (!Path.GetFileName(args[0]).StartsWith("mono", StringComparison.Ordinal)) return null;
        var exe = args.Skip(1).FirstOrDefault(a => a.EndsWith(".exe", StringComparison.OrdinalIgnoreCase));
        if (exe is null || Path.IsPathRooted(exe)) return exe;
        var buf = new byte[4096];
        var n = readlink($"/proc/{pid}/cwd", buf, buf.Length);
        return n > 0 ? Path.Combine(Encoding.UTF8.GetString(buf, 0, n), exe) : null;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint clientProcessId);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint serverProcessId);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern IntPtr OpenProcess(int access, bool inherit, int pid);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "QueryFullProcessImageNameW")]
    static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder exeName, ref int size);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool CloseHandle(IntPtr handle);

    [DllImport("libc", SetLastError = true)]
    static extern int getsockopt(int fd, int level, int name, int[] value, ref int length);

    [DllImport("libc", SetLastError = true)]
    static extern int readlink(string path, byte[] buf, int size);
}
