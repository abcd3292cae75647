using System.Runtime.Versioning;
using System.ServiceProcess;

namespace Melvavan.Connecteur;

/// <summary>Le service Windows du connecteur.</summary>
[SupportedOSPlatform("windows")]
public static class ConnectorService
{
    public const string Name = "MelvavanConnecteur";

    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Arrête puis démarre le service. Lève <see cref="InvalidOperationException"/> (service absent ou refusé)
    /// ou <see cref="System.ServiceProcess.TimeoutException"/>.
    /// </summary>
    public static void Restart()
    {
        using var service = new ServiceController(Name);
        if (service.Status != ServiceControllerStatus.Stopped)
        {
            service.Stop();
            service.WaitForStatus(ServiceControllerStatus.Stopped, Wait);
        }
        service.Start();
        service.WaitForStatus(ServiceControllerStatus.Running, Wait);
    }
}
