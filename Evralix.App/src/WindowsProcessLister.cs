/*
 * Lists running processes for exit-time snapshots by walking a Toolhelp32 process snapshot with
 * the First/Next calls, pairing each entry's exe name, pid and parent pid with a start time read
 * through System.Diagnostics.Process. Entries whose start time can't be read are dropped, so the
 * list holds only processes with a known start time.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Evralix.Core;

namespace Evralix.App;

/// <summary>Real exit-time process lister backed by Toolhelp32 with parent pid and start time.</summary>
public sealed class WindowsProcessLister : IProcessLister
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PROCESSENTRY32W
    {
        public uint dwSize, cntUsage, th32ProcessID;
        public nint th32DefaultHeapID;
        public uint th32ModuleID, cntThreads, th32ParentProcessID;
        public int pcPriClassBase;
        public uint dwFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szExeFile;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint CreateToolhelp32Snapshot(uint flags, uint pid);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Process32FirstW(nint snap, ref PROCESSENTRY32W e);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Process32NextW(nint snap, ref PROCESSENTRY32W e);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint h);

    public IReadOnlyList<ProcInfo> List()
    {
        var list = new List<ProcInfo>();
        // Flag 2 asks for a process snapshot; the pid argument is ignored for that kind.
        var snap = CreateToolhelp32Snapshot(2u, 0);
        // Zero or -1 means the snapshot failed, and an empty list is returned instead of throwing.
        if (snap == 0 || snap == (nint)(-1)) return list;
        try
        {
            // Process32FirstW needs dwSize set to the marshalled struct size, or the walk fails.
            var entry = new PROCESSENTRY32W { dwSize = (uint)Marshal.SizeOf<PROCESSENTRY32W>() };
            for (bool more = Process32FirstW(snap, ref entry); more; more = Process32NextW(snap, ref entry))
            {
                // Start times are best effort; short-lived/exited processes stay unknown.
                DateTimeOffset startUtc = DateTimeOffset.MinValue;
                try { using var p = System.Diagnostics.Process.GetProcessById((int)entry.th32ProcessID); startUtc = new DateTimeOffset(p.StartTime.ToUniversalTime(), TimeSpan.Zero); } catch (Exception) { }
                // MinValue marks a process that exited or was denied, and it is skipped.
                if (startUtc != DateTimeOffset.MinValue)
                    list.Add(new ProcInfo(entry.szExeFile, (int)entry.th32ProcessID, (int)entry.th32ParentProcessID, startUtc));
            }
        }
        finally { CloseHandle(snap); }
        return list;
    }
}
