using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Evralix.Update.Windows;

/// <summary>
/// The agents of one install, as the service sees them: processes whose image is
/// <c>versions/&lt;v&gt;/Evralix.exe</c>; new ones are started through the launcher in a user's session.
/// </summary>
public sealed class WtsProcessController : IProcessController
{
    readonly string _versionsDir;
    readonly WtsSessionProbe _sessions = new();
    // When a launcher was last started into each session, until an agent started since then shows there.
    readonly Dictionary<int, DateTime> _startedAt = new();
    // On Windows a handle to each listed agent, for its exit code once it is gone.
    readonly Dictionary<int, IntPtr> _handles = new();

    public WtsProcessController(string versionsDir) => _versionsDir = versionsDir;

    public IReadOnlyList<AgentProcess> ListAgents()
    {
        var list = new List<AgentProcess>();
        foreach (var p in Process.GetProcesses())
            using (p)
            {
                try
                {
                    var image = Native.ImagePath(p.Id);
                    if (PipeCallers.AgentVersion(image, _versionsDir) is { } v)
                    {
                        list.Add(new AgentProcess(p.Id, v, image!, new DateTimeOffset(p.StartTime), p.SessionId));
                        if (_startedAt.TryGetValue(p.SessionId, out var at) && p.StartTime.ToUniversalTime() >= at) _startedAt.Remove(p.SessionId);
                        if (Native.IsWindows && !_handles.ContainsKey(p.Id)
                            && Native.OpenProcess(0x1000 | 0x100000 /* QUERY_LIMITED_INFORMATION | SYNCHRONIZE */, false, p.Id) is var h && h != IntPtr.Zero)
                            _handles[p.Id] = h;
                    }
                }
                catch (Exception e) when (e is InvalidOperationException or Win32Exception or NotSupportedException) { } // gone meanwhile
            }
        return list;
    }

    public bool Kill(int pid)
    {
        try
        {
            using var p = Process.GetProcessById(pid);
            p.Kill();
            return true;
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException or Win32Exception) { return false; }
    }

    /// <summary>Starts the launcher in every ready session that runs no agent.</summary>
    public int StartAgents(string launcherExe)
    {
        var busy = ListAgents().Select(a => a.SessionId).ToHashSet();
        return _sessions.SignedInSessions().Count(s => s.Readiness == SessionReadiness.Ready && !busy.Contains(s.SessionId)
            && StartAgentInSession(s.SessionId, launcherExe));
    }

    /// <summary>The exit code of a listed agent that is gone; null while it runs, or off Windows.</summary>
    public int? ExitCodeOf(int pid)
    {
        if (!_handles.TryGetValue(pid, out var h) || !GetExitCodeProcess(h, out var code) || code == 259 /* STILL_ACTIVE */) return null;
        _handles.Remove(pid);
        Native.CloseHandle(h);
        return code;
    }

    /// <summary>Starts the launcher as the user signed in to the session (the service holds SE_TCB).</summary>
    public bool StartAgentInSession(int sessionId, string launcherExe)
    {
        // One agent per session: a launcher started there in the last 10 s whose agent does not show yet is still bringing it up.
        if (_startedAt.TryGetValue(sessionId, out var at) && DateTime.UtcNow - at < TimeSpan.FromSeconds(10)) return false;
        _startedAt[sessionId] = DateTime.UtcNow;
        if (!Native.IsWindows)
        {
            using var p = Process.Start(HiddenStart.Info(launcherExe));
            return p is not null;
        }
        if (!WTSQueryUserToken(sessionId, out var token)) return false;
        var env = IntPtr.Zero;
        try
        {
            CreateEnvironmentBlock(out env, token, false);
            var si = new STARTUPINFO { cb = Marshal.SizeOf<STARTUPINFO>(), lpDesktop = @"winsta0\default" };
            const int CREATE_UNICODE_ENVIRONMENT = 0x400, CREATE_NO_WINDOW = 0x08000000;
            if (!CreateProcessAsUser(token, launcherExe, null, IntPtr.Zero, IntPtr.Zero, false,
                    CREATE_UNICODE_ENVIRONMENT | CREATE_NO_WINDOW, env, Path.GetDirectoryName(launcherExe), ref si, out var pi))
                return false;
            Native.CloseHandle(pi.hThread);
            Native.CloseHandle(pi.hProcess);
            return true;
        }
        finally
        {
            if (env != IntPtr.Zero) DestroyEnvironmentBlock(env);
            Native.CloseHandle(token);
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct STARTUPINFO
    {
        public int cb;
        public string? lpReserved, lpDesktop, lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct PROCESS_INFORMATION
    {
        public IntPtr hProcess, hThread;
        public int dwProcessId, dwThreadId;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GetExitCodeProcess(IntPtr process, out int exitCode);

    [DllImport("wtsapi32.dll", SetLastError = true)]
    static extern bool WTSQueryUserToken(int sessionId, out IntPtr token);

    [DllImport("userenv.dll", SetLastError = true)]
    static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);

    [DllImport("userenv.dll", SetLastError = true)]
    static extern bool DestroyEnvironmentBlock(IntPtr environment);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CreateProcessAsUserW")]
    static extern bool CreateProcessAsUser(IntPtr token, string application, string? commandLine, IntPtr processAttributes,
        IntPtr threadAttributes, bool inheritHandles, int creationFlags, IntPtr environment, string? currentDirectory,
        ref STARTUPINFO startupInfo, out PROCESS_INFORMATION processInformation);
}
