/*
 * Shows, as one text block, whether the connector is enrolled (from ConnectorState at its default
 * path) and the last status published by the service (from StatusReporter). Enrolling sends the
 * trimmed code and address to Enrolment.EnrolAsync and then restarts the connector service on a
 * worker thread. The code box is cleared only when Ui.RunAsync reports true, and the summary is
 * rebuilt either way.
 */
using System.Windows;
using System.Windows.Controls;
using Melvavan.Connecteur;

namespace Melvavan.Gestion;

/// <summary>Page Connecteur : état publié par le service et enrôlement.</summary>
public partial class ConnectorTab : UserControl
{
    public ConnectorTab()
    {
        InitializeComponent();
        Address.Text = Enrolment.DefaultAddress;
        Loaded += (_, _) => Refresh();
    }

    private void Refresh()
    {
        var state = ConnectorState.Load(ConnectorState.DefaultPath);
        var status = StatusReporter.Load();
        // A missing status message adds nothing after the state; each request count is shown as
        // its key followed by its value, joined by commas.
        Summary.Text = (state is null ? "Connecteur non enrôlé."
                : $"Enrôlé auprès de {state.BaseAddress} (connecteur {state.Connector}, annuaire « {state.DirectoryServer} »).")
            + "\n\n" + (status is null ? "Le service n'a publié aucun état."
                : $"État : {status.State}{(status.Message is null ? string.Empty : " – " + status.Message)}\n" +
                  $"Connecteur : {status.Connector}\nServeur : {status.Server}\n" +
                  $"Dernier contact : {status.LastContact?.ToLocalTime():g}\n" +
                  $"Demandes : {string.Join(", ", status.Counts.Select(count => $"{count.Key} {count.Value}"))}");
    }

    private void OnRefresh(object sender, RoutedEventArgs e) => Refresh();

    private async void OnEnrol(object sender, RoutedEventArgs e)
    {
        // The boxes are read on the UI thread before the async work starts.
        var (code, address) = (Code.Text.Trim(), Address.Text.Trim());
        if (await Ui.RunAsync(Enrol, async () =>
            {
                await Enrolment.EnrolAsync(code, address);
                // The restart runs only after EnrolAsync has completed, because the lambda awaits
                // both in order; Task.Run keeps the blocking restart off the UI thread.
                await Task.Run(ConnectorService.Restart);
            }))
        {
            Code.Clear();
            Ui.Inform(this, "Connecteur enrôlé ; le service a redémarré.");
        }
        Refresh();
    }
}
