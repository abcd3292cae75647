/*
 * Shows the AD scope last received from the server, through ScopeStore, and lets the local scope
 * from LocalScope be edited, one entry per line in four text boxes. The boxes and the save button
 * are enabled only when the snapshot allows a local scope; with no snapshot they stay disabled.
 * Saving builds an AdScope from the boxes with Ui.Lines and writes it on a worker thread.
 */
using System.Windows;
using System.Windows.Controls;
using Melvavan.Connecteur;

namespace Melvavan.Gestion;

/// <summary>Page Portée AD : la portée reçue du serveur et, s'il la permet, la portée locale.</summary>
public partial class ScopeTab : UserControl
{
    public ScopeTab()
    {
        InitializeComponent();
        Loaded += (_, _) => Refresh();
    }

    private void Refresh()
    {
        var snapshot = ScopeStore.Load(ScopeStore.DefaultPath);
        // An empty list is shown as "toutes", "tous" or "aucune", since AdScope.Outside skips a
        // check whose list is empty.
        Summary.Text = snapshot is null ? "Aucune portée reçue du serveur : tous les comptes sont refusés."
            : $"Portée {snapshot.Version} reçue le {snapshot.ReceivedAt.ToLocalTime():g}\n" +
              $"Unités : {List(snapshot.Scope.Units, "toutes")}\nGroupes : {List(snapshot.Scope.Groups, "tous")}\n" +
              $"Domaines : {List(snapshot.Scope.Domains, "tous")}\nExclusions : {List(snapshot.Scope.Exclusions, "aucune")}";

        // Comparing with true also turns a missing snapshot into false.
        Local.IsEnabled = Save.IsEnabled = snapshot?.LocalAllowed == true;
        LocalNote.Text = Local.IsEnabled
            ? "Portée locale : un compte doit être dans la portée du serveur et dans celle-ci."
            : "Le serveur ne permet pas de portée locale sur ce connecteur.";
        // When no local scope is loaded, an empty AdScope leaves all four boxes empty.
        var local = LocalScope.Load(LocalScope.DefaultPath)?.Scope ?? new AdScope();
        Units.Text = string.Join("\n", local.Units);
        Groups.Text = string.Join("\n", local.Groups);
        Domains.Text = string.Join("\n", local.Domains);
        Exclusions.Text = string.Join("\n", local.Exclusions);
    }

    /// <summary>
    /// List: e.g. ["A", "B"] gives "A ; B", and an empty list gives the none text.
    /// </summary>
    private static string List(IReadOnlyList<string> values, string none) => values.Count == 0 ? none : string.Join(" ; ", values);

    private async void OnSave(object sender, RoutedEventArgs e)
    {
        var scope = new AdScope
        {
            Units = Ui.Lines(Units.Text),
            Groups = Ui.Lines(Groups.Text),
            Domains = Ui.Lines(Domains.Text),
            Exclusions = Ui.Lines(Exclusions.Text),
        };
        if (await Ui.RunAsync(Save, () => Task.Run(() => new LocalScope { Scope = scope }.Save(LocalScope.DefaultPath))))
            Ui.Inform(this, "Portée locale enregistrée : le connecteur la relit à chaque demande.");
    }
}
