using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Evralix.Core;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace Evralix.App;

// AutostartManager + ExitMarker. Enable and Disable swallow exceptions and
// log them, so they are safe to call unconditionally.
public sealed class AutostartManager
{
    public const string RunValue = "Evralix";

    // Per-user Run key. It is read at logon with the user's own token, so
    // the child comes up at medium integrity.
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    // Base name of the scheduled task, and the whole name when the user
    // name leaves nothing usable.
    public const string LegacyTaskName = "Evralix Agent";

    // The built task name. Per-user so two accounts behave independently.
    public static string TaskNameFor(string userName)
    {
        var raw = userName ?? "";
        var sb = new StringBuilder();
        foreach (var ch in raw)
            sb.Append(char.IsLetterOrDigit(ch) || ch == '-' || ch == '.' || ch == '_' ? ch : '_');
        var safe = sb.ToString().Trim(new[] { '_', '.' });
        return safe.Length == 0 ? LegacyTaskName : LegacyTaskName + " (" + (safe.Length > 64 ? safe[..64] : safe) + ")";
    }

    public static string TaskName => TaskNameFor(Environment.UserName);

    private readonly ILogger<AutostartManager> _log;
    public AutostartManager(ILogger<AutostartManager> log) => _log = log;

    // Both start-on-sign-in mechanisms use --autostart.
    private static string Exe => InstallPaths.LauncherOrSelf;

    // True when the Run key currently holds a Evralix value. Read-only;
    // no side effects.
    public bool IsRunKeyEnabled()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey);
        return key?.GetValue(RunValue) is string;
    }

    // Test hook: when EVRALIX_NO_AUTOSTART is set, Enable and Disable do
    // nothing.
    private static bool Disabled => TestHooks.Env("EVRALIX_NO_AUTOSTART") == "1";

    public void Enable()
    {
        if (Disabled) return;
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey)!;
            key.SetValue(RunValue, $"\"{Exe}\" --autostart");
        }
        catch (Exception ex) { _log.LogWarning(ex, "Could not set Run key"); }

        try { CreateTask(); }
        catch (Exception ex) { _log.LogWarning(ex, "Could not create scheduled task"); }
    }

    public void Disable()
    {
        if (Disabled) return;
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey, true);
            key?.DeleteValue(RunValue, false);
        }
        catch (Exception ex) { _log.LogWarning(ex, "Could not remove Run key"); }
        try { RunSchtasks($"/Delete /TN \"{TaskName}\" /F"); }
        catch (Exception ex) { _log.LogWarning(ex, "Could not delete scheduled task"); }
    }

    // True when the scheduled task exists.
    public bool TaskExists() => RunSchtasks($"/Query /TN \"{TaskName}\"") == 0;

    private void CreateTask()
    {
        var user = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
        var xml = $$"""
        <?xml version="1.0" encoding="UTF-16"?>
        <Task version="1.4" xmlns="http://schemas.microsoft.com/windows/2004/02/mit/task">
          <RegistrationInfo><Description>Starts the visible Evralix child-safety agent when you sign in, and restarts it if it stops unexpectedly.</Description><Author>Evralix</Author></RegistrationInfo>
          <Triggers><LogonTrigger><Enabled>true</Enabled><UserId>{{System.Security.SecurityElement.Escape(user)}}</UserId></LogonTrigger></Triggers>
          <Principals><Principal id="Author"><UserId>{{System.Security.SecurityElement.Escape(user)}}</UserId><LogonType>InteractiveToken</LogonType><RunLevel>LeastPrivilege</RunLevel></Principal></Principals>
          <Settings>
            <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>
            <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>
            <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>
            <AllowHardTerminate>true</AllowHardTerminate>
            <StartWhenAvailable>true</StartWhenAvailable>
            <ExecutionTimeLimit>PT0S</ExecutionTimeLimit>
            <RestartOnFailure><Interval>PT1M</Interval><Count>99</Count></RestartOnFailure>
            <Hidden>false</Hidden>
          </Settings>
          <Actions Context="Author"><Exec><Command>{{System.Security.SecurityElement.Escape(Exe)}}</Command><Arguments>--autostart</Arguments></Exec></Actions>
        </Task>
        """;
        var file = System.IO.Path.Combine(System.IO.Path.GetTempPath(),
            $"evralix-task-{Guid.NewGuid().ToString("N")}.xml");
        System.IO.File.WriteAllText(file, xml, Encoding.Unicode);
        try
        {
            var code = RunSchtasks($"/Create /TN \"{TaskName}\" /XML \"{file}\" /F");
            if (code != 0) _log.LogWarning("schtasks /Create returned {Code}", code);
        }
        finally { try { System.IO.File.Delete(file); } catch { } }
    }

    private static int RunSchtasks(string args)
    {
        var psi = new ProcessStartInfo(System.IO.Path.Combine(Environment.SystemDirectory, "schtasks.exe"), args)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
        };
        using var p = Process.Start(psi)!;
        p.StandardOutput.ReadToEnd(); p.StandardError.ReadToEnd();
        if (!p.WaitForExit(15000)) { try { p.Kill(); } catch { } return -1; }
        return p.ExitCode;
    }
}

// ExitMarker: the child's deliberate-exit note, written to a per-user
// file. The writer's pid is embedded, so Read ignores markers left by
// other instances.
public static class ExitMarker
{
    private static string PathFor(string? dir)
        => System.IO.Path.Combine(dir ?? EvralixPaths.DataDir, "exit-marker.json");

    private sealed record Wire(string Kind, long At, int Pid);

    public static void Write(string kind, string? dir = null, DateTimeOffset? now = null)
    {
        try
        {
            var path = PathFor(dir);
            var tmp = path + ".tmp";
            var json = JsonSerializer.Serialize(new Wire(kind, (now ?? DateTimeOffset.UtcNow).ToUnixTimeMilliseconds(), Environment.ProcessId));
            File.WriteAllText(tmp, json);
            File.Move(tmp, path, overwrite: true);   // same-volume atomic
        }
        catch (Exception) { /* provenance is best-effort; absence reads as "unknown" */ }
    }

    // The deliberate kind for this pid, or null if there is no valid
    // marker. Pid is embedded so a crash cannot leave a marker that
    // poisons a later, unrelated child (pids can recycle).
    public static string? Read(int pid, string? dir = null)
    {
        try
        {
            var path = PathFor(dir);
            if (!File.Exists(path)) return null;
            var w = JsonSerializer.Deserialize<Wire>(File.ReadAllText(path));
            return w != null && w.Pid == pid ? w.Kind : null;
        }
        catch (Exception) { return null; }
    }

    public static bool Exists(string? dir = null) => File.Exists(PathFor(dir));

    public static void Delete(string? dir = null)
    {
        try { File.Delete(PathFor(dir)); } catch (Exception) { }
    }
}
