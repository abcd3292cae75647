/*
 * Shows this host's Remote Desktop settings from RemoteDesktop.Read and its open sessions from
 * RdsSessions, both fetched on worker threads, and acts on the selected sessions. _sessions keeps
 * the last list loaded, so a message can go to every listed session when nothing is selected.
 * Disconnect and log off run the chosen RdsSessions action for each selected session. The page
 * reloads only when Ui.RunAsync reports true.
 */
using System.Windows;
using System.Windows.Controls;

namespace Melvavan.Gestion;

/// <summary>Page Bureau à distance : réglages de l'hôte et sessions ouvertes.</summary>
public partial class RemoteDesktopTab : UserControl
{
    // Empty: the WTS calls then act on this host.
    private const string ThisHost = "";

    /// <summary>
    /// Last sessions listed; empty until the first refresh completes.
    /// </summary>
    private IReadOnlyList<RdsSession> _sessions = [];

    public RemoteDesktopTab()
    {
        InitializeComponent();
        Loaded += async (_, _) => await RefreshAsync();
    }

    /// <summary>
    /// Each read builds a new list from the grid selection, so a caller that keeps a copy acts on
    /// what was selected at that moment.
    /// </summary>
    private IReadOnlyList<RdsSession> Selected => [.. Sessions.SelectedItems.Cast<RdsSession>()];

    private Task<bool> RefreshAsync() => Ui.RunAsync(this, async () =>
    {
        var state = await Task.Run(RemoteDesktop.Read);
        Summary.Text = string.Join("\n",
            Line("Connexions à distance autorisées", state.Enabled, Yes),
            Line("Authentification au niveau du réseau exigée", state.Nla, Yes),
            Line("Une seule session par utilisateur", state.SingleSession, Yes),
            Line("Limite d'inactivité", state.IdleLimit, Minutes),
            Line("Limite de session déconnectée", state.DisconnectedLimit, Minutes),
            Line("Durée maximale de session", state.SessionLimit, Minutes),
            $"Port RDP : {state.Port}",
            $"Certificat RDP : {state.CertificateThumbprint ?? "auto-signé"}");
        // One assignment keeps _sessions and the grid's source the same list.
        Sessions.ItemsSource = _sessions = await Task.Run(() => RdsSessions.List(ThisHost));
    });

    /// <summary>
    /// Shows the effective value and adds "(stratégie)" when a policy sets it; e.g. an IdleLimit of
    /// 15 set by policy gives "Limite d'inactivité : 15 min (stratégie)".
    /// </summary>
    private static string Line<T>(string label, PolicyValue<T> value, Func<T, string> text) where T : struct =>
        $"{label} : {text(value.Effective)}{(value.ByPolicy ? " (stratégie)" : string.Empty)}";

    private static string Yes(bool value) => value ? "oui" : "non";

    /// <summary>
    /// Zero is shown as no limit.
    /// </summary>
    private static string Minutes(int value) => value == 0 ? "aucune" : $"{value} min";

    private async void OnRefresh(object sender, RoutedEventArgs e) => await RefreshAsync();

    private async void OnMessage(object sender, RoutedEventArgs e)
    {
        var targets = Selected;
        if (targets.Count == 0)
        {
            // With no selection and no listed sessions, nothing is sent; otherwise every listed
            // session becomes a target, after confirmation.
            if (_sessions.Count == 0 || !Ui.Confirm(this, $"Aucune session choisie : envoyer le message aux {_sessions.Count} sessions ?"))
                return;
            targets = _sessions;
        }

        // The dialog lists the target users; the text sent is read from window.Message only when
        // the dialog closes with true.
        var window = new MessageWindow([.. targets.Select(session => session.User)]) { Owner = Window.GetWindow(this) };
        if (window.ShowDialog() == true)
            await Ui.RunAsync(this, () => Task.Run(() =>
            {
                foreach (var session in targets)
                    RdsSessions.Send(ThisHost, session.Id, "Message de l'administrateur", window.Message);
            }));
    }

    /// <summary>
    /// Disconnect asks for no confirmation, unlike log off, which ends the sessions.
    /// </summary>
    private async void OnDisconnect(object sender, RoutedEventArgs e) => await ForSelectedAsync(RdsSessions.Disconnect);

    private async void OnLogOff(object sender, RoutedEventArgs e)
    {
        if (Selected.Count > 0 && Ui.Confirm(this, $"Fermer {Selected.Count} session(s) ? Le travail non enregistré sera perdu."))
            await ForSelectedAsync(RdsSessions.LogOff);
    }

    private async Task ForSelectedAsync(Action<string, int> action)
    {
        // The selection is captured on the UI thread before the worker runs, because the grid
        // cannot be read from that thread.
        var targets = Selected;
        if (await Ui.RunAsync(this, () => Task.Run(() => { foreach (var session in targets) action(ThisHost, session.Id); })))
            await RefreshAsync();
    }
}
