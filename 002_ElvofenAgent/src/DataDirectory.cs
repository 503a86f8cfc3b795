/*
 * Creates the agent's data directory and, when running elevated on Windows, replaces its ACL so
 * that SYSTEM and the Administrators group get full control, with the rules inherited by every
 * file and subfolder created inside it.
 */
using System.Security.AccessControl;
using System.Security.Principal;

namespace Elvofen.Agent;

internal static class DataDirectory
{
    public static void Prepare(string path)
    {
        var info = Directory.CreateDirectory(path);

        // Non-elevated runs rely on the parent's default ACL; outside Windows the folder's
        // permissions are left as they are.
        if (!OperatingSystem.IsWindows() || !IsElevated())
        {
            return;
        }

        var acl = new DirectorySecurity();
        // Protecting the ACL without preserving inheritance drops entries inherited from the
        // parent, so only the two rules added below apply.
        acl.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);

        var everyone = new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid };
        foreach (var sid in everyone)
        {
            acl.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(sid, null),
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));
        }

        info.SetAccessControl(acl);
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static bool IsElevated()
    {
        using var identity = WindowsIdentity.GetCurrent();
        // A process running as SYSTEM counts as elevated as well as members of the Administrators
        // role.
        return identity.IsSystem
               || new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }
}
