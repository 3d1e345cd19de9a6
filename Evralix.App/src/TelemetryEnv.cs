using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using Evralix.App.Web;
using Evralix.CloudClient;
using Evralix.Core;
using Microsoft.Win32;

namespace Evralix.App;

/// <summary>The machine facts sent with telemetry (no names, no paths). A fact that can't be read here is left out.</summary>
public static class TelemetryEnv
{
    public static IReadOnlyDictionary<string, object?> Collect(bool onBattery)
    {
        const string Nt = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        var e = new Dictionary<string, object?>
        {
            ["arch"] = RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant(),
            ["agentVersion"] = CloudOptions.DetectVersion(),
            ["osBuild"] = Environment.OSVersion.Version.Build.ToString(CultureInfo.InvariantCulture),
            ["osName"] = RuntimeInformation.OSDescription,
            ["osUbr"] = Try(() => Registry.LocalMachine.OpenSubKey(Nt)?.GetValue("UBR")),
            ["osEdition"] = Try(() => Registry.LocalMachine.OpenSubKey(Nt)?.GetValue("EditionID") as string),
            ["osDisplay"] = Try(() => Registry.LocalMachine.OpenSubKey(Nt)?.GetValue("DisplayVersion") as string),
            ["locale"] = CultureInfo.CurrentUICulture.Name,
            ["tzOffsetMin"] = (long)TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).TotalMinutes,
            ["dotnet"] = RuntimeInformation.FrameworkDescription,
            ["webview2"] = Try(() => WebUi.Check() is { Ok: true } w ? w.Version : null),
            ["cpu"] = Try(() => Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0")?.GetValue("ProcessorNameString") as string),
            ["cores"] = (long)Environment.ProcessorCount,
            ["screenW"] = Try(() => (long)Screen.PrimaryScreen.Bounds.Width),
            ["screenH"] = Try(() => (long)Screen.PrimaryScreen.Bounds.Height),
            ["dpi"] = Try(() => { using var g = Graphics.FromHwnd(IntPtr.Zero); return (long)g.DpiX; }),
            ["displays"] = Try(() => (long)Screen.AllScreens.Length),
            ["serviceInstalled"] = Try(() => Evralix.Update.Windows.PipeServerCheck.InstallRootOf(AppContext.BaseDirectory) is not null),
            ["elevated"] = Try(() => new System.Security.Principal.WindowsPrincipal(System.Security.Principal.WindowsIdentity.GetCurrent())
                .IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator)),
            ["onBattery"] = onBattery,
            ["uptimeSec"] = (long)((uint)Environment.TickCount / 1000),
            ["procMemMb"] = Try(() => { using var p = Process.GetCurrentProcess(); return p.WorkingSet64 >> 20; }),
            ["diskFreeMb"] = Try(() => new DriveInfo(Path.GetPathRoot(EvralixPaths.DataDir)!).AvailableFreeSpace >> 20),
        };
        var mem = new MemoryStatus { Length = (uint)Marshal.SizeOf<MemoryStatus>() };
        if (Try(() => GlobalMemoryStatusEx(ref mem)) is true)
        {
            e["ramMb"] = (long)(mem.TotalPhys >> 20);
            e["ramFreeMb"] = (long)(mem.AvailPhys >> 20);
        }
        return e;
    }

    private static object? Try<T>(Func<T> read)
    {
        try { return read(); } catch (Exception) { return null; }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatus
    {
        public uint Length, MemoryLoad;
        public ulong TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatus buffer);
}
