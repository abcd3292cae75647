using System.Windows;
using System.Windows.Input;

namespace Melvavan.Gestion;

/// <summary>Petites tournures partagées entre les onglets.</summary>
internal static class Ui
{
    /// <summary>
    /// Counts running operations per window; an entry exists only while its count is above zero.
    /// </summary>
    private static readonly Dictionary<Window, int> Busy = [];

    /// <summary>
    /// Exécute une opération bloquante (appel HTTP) sans figer l'interface, le curseur d'attente
    /// prévenant que quelque chose se passe. Les états imbriqués d'une même fenêtre se comptent,
    /// pour que le curseur ne revienne à la normale que lorsque toutes les opérations sont finies.
    /// Renvoie <c>false</c> après avoir montré un message d'erreur utilisable.
    /// </summary>
    public static async Task<bool> RunAsync(FrameworkElement owner, Func<Task> work)
    {
        Window? window = Window.GetWindow(owner);
        // Disabling the owner keeps the same control from starting a second operation until this
        // one ends.
        owner.IsEnabled = false;
        if (window is not null)
        {
            // Nested calls on one window increment the count; for example two overlapping calls
            // give 2, and the cursor is only reset when the count is back to 0.
            Busy[window] = Busy.GetValueOrDefault(window) + 1;
            window.Cursor = Cursors.Wait;
        }

        try
        {
            await work();
            return true;
        }
        catch (Exception caught) when (caught is not OutOfMemoryException)
        {
            MessageBox.Show(window, caught.Message, "Télébureau — gestion du serveur",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        finally
        {
            owner.IsEnabled = true;
            // A null window skips the count entirely, matching the increment above.
            if (window is not null && --Busy[window] == 0)
            {
                Busy.Remove(window);
                window.Cursor = null;
            }
        }
    }

    /// <summary>Confirme une action irréversible ou envoyée à tout le parc.</summary>
    public static bool Confirm(FrameworkElement owner, string question) =>
        MessageBox.Show(Window.GetWindow(owner), question, "Télébureau — gestion du serveur",
                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

    /// <summary>Montre un message d'information propre à la fenêtre d'un onglet.</summary>
    public static void Inform(FrameworkElement owner, string message) =>
        MessageBox.Show(Window.GetWindow(owner), message, "Télébureau — gestion du serveur",
            MessageBoxButton.OK, MessageBoxImage.Information);

    /// <summary>Scinde un champ multiligne en lignes saisissables, vides ignorées.</summary>
    public static IReadOnlyList<string> Lines(string text) =>
        [.. text.Split('\n').Select(line => line.Trim()).Where(line => line.Length > 0)];
}
