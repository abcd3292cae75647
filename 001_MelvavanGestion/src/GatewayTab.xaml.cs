/*
 * On load, reads the gateway state on a worker thread, writes it as summary text, and binds the
 * current connections to the grid. The probe button tests the TLS certificate of the host typed in
 * Host, which starts out filled with this machine's DNS name.
 */
using System.Net;
using System.Windows;
using System.Windows.Controls;

namespace Melvavan.Gestion;

/// <summary>Page Passerelle RD : configuration, connexions en cours et test du certificat.</summary>
public partial class GatewayTab : UserControl
{
    public GatewayTab()
    {
        InitializeComponent();
        // Dns.GetHostEntry with an empty string resolves the local host.
        Host.Text = Dns.GetHostEntry(string.Empty).HostName;
        Loaded += async (_, _) => await Ui.RunAsync(this, async () =>
        {
            var state = await Task.Run(Gateway.Read);
            Summary.Text = $"Service TSGateway : {state.Service}\nCertificat lié : {state.Thumbprint}\n" +
                $"Certificats de l'ordinateur : {string.Join(" ; ", state.Certificates.Select(c => $"{c.Subject} (expire le {c.NotAfter:d})"))}\n" +
                $"Autorisations de connexion : {Policies(state.Caps)}\nAutorisations de ressource : {Policies(state.Raps)}";
            Connections.ItemsSource = state.Connections;
        });
    }

    /// <summary>
    /// Disabled policies are marked after their name; an empty list shows "aucune"; e.g. one
    /// disabled policy "P" with groups G1, G2 shows "P (désactivée) : G1, G2".
    /// </summary>
    private static string Policies(IReadOnlyList<GatewayPolicy> policies) => policies.Count == 0 ? "aucune"
        : string.Join(" ; ", policies.Select(p => $"{p.Name}{(p.Enabled ? string.Empty : " (désactivée)")} : {string.Join(", ", p.UserGroups)}"));

    private async void OnProbe(object sender, RoutedEventArgs e)
    {
        // The text box is read here, on the UI thread, because the worker thread cannot read it.
        var host = Host.Text.Trim();
        await Ui.RunAsync(ProbeButton, async () =>
        {
            var probe = await Task.Run(() => Gateway.Probe(host));
            // For an unreachable host, Problems holds the error message instead of certificate
            // problems.
            ProbeResult.Text = !probe.Reachable ? "Injoignable : " + probe.Problems
                : $"Joignable : {probe.Subject}, expire le {probe.NotAfter:d}." +
                  (probe.Problems.Length == 0 ? string.Empty : "\nProblèmes : " + probe.Problems);
        });
    }
}
