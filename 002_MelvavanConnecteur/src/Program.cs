/*
 * Chooses between two runs from the arguments: "enroler" with a code enrols the connector against
 * the given address or the default one, prints the outcome and exits with 0, or with 1 when the
 * server refuses or cannot be reached; any other arguments start a host that runs ConnectorWorker
 * as a Windows service with one shared StatusReporter and a log file in the connector's folder.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Melvavan.Connecteur;

/// <summary>Démarrage : « enroler &lt;code&gt; [adresse] », sinon le service Windows.</summary>
public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        if (args is ["enroler", var code, ..])
        {
            var address = args.Length > 2 ? args[2] : Enrolment.DefaultAddress;
            try
            {
                var state = await Enrolment.EnrolAsync(code, address);
                Console.WriteLine($"Connecteur {state.Connector} enrôlé auprès de {ConnectorRoutes.Resolve(address)}.");
                return 0;
            }
            catch (ConnectorApiException refused)
            {
                Console.Error.WriteLine($"Enrôlement refusé : {refused.Message}");
            }
            catch (HttpRequestException unreachable)
            {
                Console.Error.WriteLine($"Serveur injoignable ({unreachable.Message}).");
            }
            return 1;
        }

        var builder = Host.CreateApplicationBuilder(args);
        // The service name is ConnectorService.Name, the name that ConnectorService.Restart stops
        // and starts.
        builder.Services.AddWindowsService(options => options.ServiceName = ConnectorService.Name);
        builder.Services.AddSingleton<StatusReporter>();
        builder.Services.AddHostedService<ConnectorWorker>();
        builder.Logging.AddProvider(new FileLoggerProvider(FileLoggerProvider.DefaultPath));
        await builder.Build().RunAsync();
        return 0;
    }
}
