/*
 * Keeps a notification-area icon whose tooltip shows the connector state published by
 * StatusReporter, refreshed at creation and every ten seconds. The menu and double-click start new
 * processes of this program: a plain one with --configuration, or an elevated one through
 * Elevation.Run to restart the service. Dispose stops the timer before disposing the icon, so no
 * tick touches a disposed icon.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using Melvavan.Connecteur;
using Forms = System.Windows.Forms;

namespace Melvavan.Gestion;

/// <summary>Icône de notification : état du connecteur et menu d'administration.</summary>
internal sealed class TrayIcon : IDisposable
{
    // NotifyIcon.Text takes at most 127 characters.
    private const int TextLimit = 127;

    /// <summary>
    /// Visible is set at creation, so the icon shows as soon as the instance exists.
    /// </summary>
    private readonly Forms.NotifyIcon _icon = new() { Icon = System.Drawing.SystemIcons.Application, Visible = true };
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(10) };

    public TrayIcon()
    {
        var menu = new Forms.ContextMenuStrip();
        menu.Items.Add("Paramètres…", null, (_, _) => OpenConfiguration());
        // A refused elevation prompt does nothing, because Elevation.Run ignores the cancellation.
        menu.Items.Add("Redémarrer le service", null, (_, _) => Elevation.Run("--redemarrer-service"));
        menu.Items.Add("Quitter", null, (_, _) => Application.Current.Shutdown());
        _icon.ContextMenuStrip = menu;
        _icon.DoubleClick += (_, _) => OpenConfiguration();
        _timer.Tick += (_, _) => Refresh();
        Refresh();
        _timer.Start();
    }

    public void Dispose()
    {
        _timer.Stop();
        _icon.Dispose();
    }

    private static void OpenConfiguration() =>
        Process.Start(new ProcessStartInfo(Environment.ProcessPath!, "--configuration") { UseShellExecute = true });

    private void Refresh()
    {
        var status = StatusReporter.Load();
        var text = status is null ? "Télébureau : état du connecteur inconnu"
            : $"Télébureau : {status.State}" + (status.Message is null ? string.Empty : " – " + status.Message);
        // Longer texts are cut rather than rejected; e.g. a 140-character text keeps its first 127
        // characters.
        _icon.Text = text.Length > TextLimit ? text[..TextLimit] : text;
    }
}
