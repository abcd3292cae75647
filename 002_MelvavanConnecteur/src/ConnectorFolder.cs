using System.Security.AccessControl;
using System.Security.Principal;

namespace Melvavan.Connecteur;

/// <summary>Dossier de données du connecteur (état, clés, portée, compte rendu, journal).</summary>
public static class ConnectorFolder
{
    /// <summary>ProgramData\Melvavan\Connecteur.</summary>
    public static string Location { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Melvavan", "Connecteur");

    /// <summary>Crée le dossier ; sous Windows, seuls SYSTEM et les Administrateurs y accèdent.</summary>
    public static void Create(string directory)
    {
        var folder = Directory.CreateDirectory(directory);
        if (!OperatingSystem.IsWindows())
            return;

        var security = new DirectorySecurity();
        // Inherited rules would let ordinary users read the keys.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        foreach (var sid in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null),
                FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow));
        folder.SetAccessControl(security);
    }
}
