using System.Security.Claims;
using System.Security.Principal;

namespace Melvavan.Gestion;

/// <summary>Droits de l'utilisateur de la session.</summary>
internal static class AdminSessions
{
    /// <summary>
    /// Membre de BUILTIN\Administrateurs, élevé ou non : sans élévation, le groupe figure dans le
    /// jeton en refus seul.
    /// </summary>
    public static bool CurrentIsAdministrator()
    {
        using var identity = WindowsIdentity.GetCurrent();
        var administrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null).Value;
        return identity.Claims.Any(claim => claim.Value == administrators
            && (claim.Type == ClaimTypes.GroupSid || claim.Type == ClaimTypes.DenyOnlySid));
    }
}
