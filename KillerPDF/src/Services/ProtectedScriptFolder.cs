using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace KillerPDF.Services;

internal static class ProtectedScriptFolder
{
    internal static string Create()
    {
        string destination = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            "Temp",
            "KillerPDF-" + Guid.NewGuid().ToString("N"));
        var security = new DirectorySecurity();
        security.SetAccessRuleProtection(true, false);
        var administrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        security.SetOwner(administrators);
        foreach (WellKnownSidType system in new[]
        {
            WellKnownSidType.BuiltinAdministratorsSid,
            WellKnownSidType.LocalSystemSid
        })
        {
            security.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(system, null),
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));
        }

        if (Directory.Exists(destination))
        {
            throw new IOException("The uninstall script folder already exists.");
        }

        DirectoryInfo directory = security.CreateDirectory(destination);
        SecurityIdentifier owner = (SecurityIdentifier)directory.GetAccessControl()
            .GetOwner(typeof(SecurityIdentifier))!;
        if (!administrators.Equals(owner))
        {
            throw new UnauthorizedAccessException("The uninstall script folder is not owned by Administrators.");
        }
        return destination;
    }
}
