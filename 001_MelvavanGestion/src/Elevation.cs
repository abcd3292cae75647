using System.ComponentModel;
using System.Diagnostics;
using System.Security.Principal;

namespace Melvavan.Gestion;

/// <summary>Élévation (contrôle de compte d'utilisateur) de ce programme.</summary>
internal static class Elevation
{
    // ERROR_CANCELLED: the user refused the prompt.
    private const int Cancelled = 1223;

    public static bool IsElevated
    {
        get
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }

    /// <summary>Relance ce programme élevé avec ces arguments ; un refus de l'invite ne fait rien.</summary>
    public static void Run(string arguments)
    {
        try
        {
            Process.Start(new ProcessStartInfo(Environment.ProcessPath!, arguments) { UseShellExecute = true, Verb = "runas" });
        }
        catch (Win32Exception refused) when (refused.NativeErrorCode == Cancelled)
        {
        }
    }
}
