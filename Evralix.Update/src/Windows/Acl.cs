using System.Security.AccessControl;
using System.Security.Principal;

namespace Evralix.Update.Windows;

/// <summary>Ownership and ACLs of the updater's data folders.</summary>
public static class Acl
{
    static readonly SecurityIdentifier LocalSystem = new(WellKnownSidType.LocalSystemSid, null);
    static readonly SecurityIdentifier Admins = new(WellKnownSidType.BuiltinAdministratorsSid, null);

    /// <summary>True when running as LocalSystem or as an elevated administrator.</summary>
    public static bool IsPrivileged()
    {
        if (!Native.IsWindows) return false;
        using var me = WindowsIdentity.GetCurrent();
        return me.IsSystem || new WindowsPrincipal(me).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>Owner Administrators; full control for SYSTEM and Administrators only, nothing inherited from above.</summary>
    public static void SecureProgramData(string programDataDir, string dataDir, IUpdateLog? log)
    {
        foreach (var dir in new[] { programDataDir, dataDir })
        {
            Directory.CreateDirectory(dir);
            var ds = new DirectorySecurity();
            ds.SetOwner(Admins);
            ds.SetAccessRuleProtection(true, false);
            foreach (var sid in new[] { LocalSystem, Admins })
                ds.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
            new DirectoryInfo(dir).SetAccessControl(ds);
        }
        log?.Info("data folders secured");
    }

    /// <summary>True when the file is owned by SYSTEM or Administrators.</summary>
    public static bool OwnerIsTrusted(string path)
    {
        try
        {
            var owner = File.GetAccessControl(path).GetOwner(typeof(SecurityIdentifier));
            return owner == LocalSystem || owner == Admins;
        }
        catch (SystemException) { return false; }
    }
}
