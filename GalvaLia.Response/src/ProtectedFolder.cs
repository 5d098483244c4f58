using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;

namespace GalvaLia.Response;

/// <summary>
/// Leaves a folder to SYSTEM and Administrators: inheritance from the parent is cut and those two
/// get full control, inherited by everything below; no other account is granted anything.
/// </summary>
[SupportedOSPlatform("windows")]
public static class ProtectedFolder
{
    public static (bool Applied, string Detail) Apply(string folder)
    {
        try
        {
            var security = new DirectorySecurity();
            security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
            foreach (var sid in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
                security.AddAccessRule(new FileSystemAccessRule(
                    new SecurityIdentifier(sid, null),
                    FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None,
                    AccessControlType.Allow));
            new DirectoryInfo(folder).SetAccessControl(security);
            return (true, "only SYSTEM and Administrators have access; nothing is inherited from the parent folder");
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException
                                       or PlatformNotSupportedException or InvalidOperationException)
        {
            return (false, "its access rules could not be set (" + ex.Message + "), so any account that can reach the folder can read it");
        }
    }
}
