/*
 * Lets the user pick the theme and the start page, saving each change at once to UserPreferences
 * and applying the theme to the running application. The start-page list puts an empty key,
 * meaning the last page seen, ahead of the pages from ConfigurationWindow.Pages.
 */
using System.Windows;
using System.Windows.Controls;

namespace Melvavan.Gestion;

/// <summary>Page Paramètres : thème, appliqué tout de suite, et page d'ouverture.</summary>
public partial class SettingsTab : UserControl
{
    public SettingsTab()
    {
        InitializeComponent();
        // The keys are the theme values that UserPreferences.ThemeMode maps; the values are the
        // labels shown.
        Theme.ItemsSource = new Dictionary<string, string> { ["systeme"] = "Système", ["clair"] = "Clair", ["sombre"] = "Sombre" };
        StartPage.ItemsSource = new Dictionary<string, string> { [string.Empty] = "Dernière page vue" }
            .Concat(ConfigurationWindow.Pages().Select(page => KeyValuePair.Create(page.Tag, page.Title)));

        var preferences = UserPreferences.Load();
        Theme.SelectedValue = preferences.Theme;
        StartPage.SelectedValue = preferences.StartPage;
        // Attached after the initial selection, so opening the page saves nothing.
        Theme.SelectionChanged += OnChanged;
        StartPage.SelectionChanged += OnChanged;
    }

    private void OnChanged(object sender, SelectionChangedEventArgs e)
    {
        // The preferences are reloaded before the change, so fields this page does not edit, such
        // as LastPage, keep their stored values.
        var preferences = UserPreferences.Load() with
        {
            Theme = (string)Theme.SelectedValue,
            StartPage = (string)StartPage.SelectedValue,
        };
        preferences.Save();
        // Applying ThemeMode at once changes the whole application without a restart.
        Application.Current.ThemeMode = preferences.ThemeMode;
    }
}
