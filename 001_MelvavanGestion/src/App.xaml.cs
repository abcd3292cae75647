/*
 * Picks one of three startup modes from the command-line arguments. It can restart the connector
 * service and exit, open the settings window (relaunching elevated first if needed), or show the
 * tray icon, which runs only for an administrator and only once per session. OnExit releases the
 * tray icon and the single-instance mutex created by the tray path.
 */
using System.Threading;
using System.Windows;
using Melvavan.Connecteur;

namespace Melvavan.Gestion;

/// <summary>Point d'entrée.</summary>
public partial class App : Application
{
    private TrayIcon? _tray;
    private Mutex? _singleInstance;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // This flag is checked before "--configuration", so if both are given, only the service
        // restart runs.
        if (e.Args.Contains("--redemarrer-service"))
        {
            RestartServiceAndExit();
            return;
        }

        if (e.Args.Contains("--configuration"))
        {
            OpenConfiguration(e.Args);
            return;
        }

        // The mutex is kept in a field until exit; while it lives, a second launch in the same
        // session sees createdNew false and shuts down.
        _singleInstance = new Mutex(initiallyOwned: true, @"Local\MelvavanGestion.Icone", out bool createdNew);
        // The mutex is created before the administrator check, so a non-administrator launch still
        // holds it until it exits.
        if (!AdminSessions.CurrentIsAdministrator() || !createdNew)
        {
            Shutdown();
            return;
        }

        _tray = new TrayIcon();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _tray?.Dispose();
        _singleInstance?.Dispose();
        base.OnExit(e);
    }

    private void OpenConfiguration(string[] args)
    {
        int i = Array.IndexOf(args, "--onglet");
        // For args ["--configuration", "--onglet", "journal"], i is 1 and tab is "journal". If
        // "--onglet" is the last argument, tab stays null.
        string? tab = i >= 0 && i + 1 < args.Length ? args[i + 1] : null;

        if (!Elevation.IsElevated)
        {
            // The elevated copy receives the same tab argument, while this unelevated process
            // shuts down without showing a window.
            Elevation.Run("--configuration" + (tab is null ? string.Empty : " --onglet " + tab));
            Shutdown();
            return;
        }

        // Closing the settings window then ends the application.
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        ThemeMode = UserPreferences.Load().ThemeMode;
        var window = new ConfigurationWindow(tab);
        MainWindow = window;
        window.Show();
    }

    private void RestartServiceAndExit()
    {
        try
        {
            ConnectorService.Restart();
        }
        catch (Exception caught) when (caught is InvalidOperationException or System.ServiceProcess.TimeoutException)
        {
            // Only these two exception types become a warning dialog; any other exception from
            // Restart escapes this method.
            MessageBox.Show(
                "Le service n'a pas pu être redémarré : " + caught.Message,
                "Télébureau — gestion du serveur", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        Shutdown();
    }
}
