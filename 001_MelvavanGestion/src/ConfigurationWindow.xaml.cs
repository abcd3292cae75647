/*
 * Shows the settings window as a navigation list of pages with their content on the right. Each
 * page builds its view only when first shown and keeps it afterwards. The constructor chooses the
 * starting page from an explicit tab or the saved preference. Each later selection swaps the
 * content and saves that page's tag as LastPage.
 */
using System.Windows;
using System.Windows.Controls;
using Melvavan.Connecteur;

namespace Melvavan.Gestion;

/// <summary>
/// Onglet de la fenêtre Paramètres : le nom sort de la vue (libellé de nav) pour que la liste reste
/// vérifiable, et la vue est créée au premier affichage seulement.
/// </summary>
internal sealed class NavigationPage(string tag, string title, string glyph, Func<UserControl> create)
{
    private UserControl? _view;

    public string Tag { get; } = tag;

    public string Title { get; } = title;

    public string Glyph { get; } = glyph;

    /// <summary>
    /// The factory runs on first access only, and later reads return the same cached view.
    /// </summary>
    public UserControl View => _view ??= create();
}

/// <summary>
/// Fenêtre Paramètres : barre de navigation à gauche, contenu à droite.
/// </summary>
public partial class ConfigurationWindow : Window
{
    /// <summary>
    /// Each call builds new NavigationPage objects, so two windows never share cached views.
    /// </summary>
    internal static IReadOnlyList<NavigationPage> Pages() =>
    [
        new("connecteur", "Connecteur", "\uE968", () => new ConnectorTab()),
        new("portee", "Portée AD", "\uE716", () => new ScopeTab()),
        new("rds", "Bureau à distance", "\uE7F4", () => new RemoteDesktopTab()),
        new("passerelle", "Passerelle RD", "\uE774", () => new GatewayTab()),
        new("connexions", "Connexions", "\uE8A5", () => new ConnectionsTab()),
        new("journal", "Journal", "\uE81C", () => new JournalTab()),
        new("parametres", "Paramètres", "\uE713", () => new SettingsTab()),
    ];

    public ConfigurationWindow(string? tab)
    {
        InitializeComponent();
        Footer.Text = $"{Environment.MachineName} · connecteur {UpdateNotifier.Installed}\n" +
            $"{Environment.UserDomainName}\\{Environment.UserName} (administrateur)";

        IReadOnlyList<NavigationPage> pages = Pages();
        string first = tab ?? UserPreferences.Load().FirstPage;
        // "rdp" is accepted as an alias. For example, tab "RDP" becomes "connexions", and an
        // unknown tag falls back to pages[0].
        first = string.Equals(first, "rdp", StringComparison.OrdinalIgnoreCase) ? "connexions" : first;
        Navigation.ItemsSource = pages;
        Navigation.SelectedItem = pages.FirstOrDefault(page =>
            string.Equals(page.Tag, first, StringComparison.OrdinalIgnoreCase)) ?? pages[0];
    }

    private void OnNavigate(object sender, SelectionChangedEventArgs e)
    {
        if (Navigation.SelectedItem is NavigationPage page)
        {
            PageTitle.Text = page.Title;
            // The first access to View creates the tab's control, so a tab that is never selected
            // is never built.
            Page.Content = page.View;
            (UserPreferences.Load() with { LastPage = page.Tag }).Save();
        }
    }
}
