/*
 * Lists the rdp connections fetched through ConnectionsClient in the List control and sends add,
 * replace and archive writes the same way. After a write, the list reloads only when Ui.RunAsync
 * reports true. While the page is loaded, a five-second timer compares the ConnectionsVersion
 * published by StatusReporter with _version and reloads when they differ. _version is shared by
 * the Loaded handler, which seeds it before the first load, and by the timer, which advances it.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Melvavan.Connecteur;
using Microsoft.Win32;

namespace Melvavan.Gestion;

/// <summary>Page Connexions : les connexions rdp synchronisées avec le serveur.</summary>
public partial class ConnectionsTab : UserControl
{
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(5) };
    /// <summary>
    /// Last connections version seen; it is null until Loaded reads one, and stays null while no
    /// version is published.
    /// </summary>
    private long? _version;

    public ConnectionsTab()
    {
        InitializeComponent();
        // The service publishes the server's connections version: a change made elsewhere reloads the list.
        _timer.Tick += async (_, _) =>
        {
            // A null published version never triggers a reload; e.g. seen 7, published 8 sets
            // _version to 8 and reloads, then later ticks that still see 8 do nothing.
            if (StatusReporter.Load()?.ConnectionsVersion is { } version && version != _version)
            {
                _version = version;
                await RefreshAsync();
            }
        };
        Loaded += async (_, _) =>
        {
            // Seeding before the first load keeps the first tick from reloading a list that was
            // just fetched.
            _version = StatusReporter.Load()?.ConnectionsVersion;
            _timer.Start();
            await RefreshAsync();
        };
        // Stopping on Unload keeps the timer from polling while the page is not shown; Loaded
        // starts it again.
        Unloaded += (_, _) => _timer.Stop();
    }

    private Task<bool> RefreshAsync() => Ui.RunAsync(this, async () =>
        List.ItemsSource = await ConnectionsClient.RunAsync(sync => sync.ListAsync()));

    private async void OnRefresh(object sender, RoutedEventArgs e) => await RefreshAsync();

    private async void OnAdd(object sender, RoutedEventArgs e)
    {
        // The connection name is the file name without its extension, e.g. "C:\rdp\Compta.rdp"
        // gives "Compta".
        if (Pick() is { } file)
            await WriteAsync(sync => sync.AddAsync(Path.GetFileNameWithoutExtension(file), File.ReadAllText(file)));
    }

    private async void OnReplace(object sender, RoutedEventArgs e)
    {
        // Replace keeps the selected connection's id and name; only the rdp text comes from the
        // picked file.
        if (List.SelectedItem is RdpConnection selected && Pick() is { } file)
            await WriteAsync(sync => sync.ReplaceAsync(selected.Id, selected.Name, File.ReadAllText(file)));
    }

    private async void OnArchive(object sender, RoutedEventArgs e)
    {
        if (List.SelectedItem is RdpConnection selected && Ui.Confirm(this, $"Archiver la connexion « {selected.Name} » ?"))
            await WriteAsync(sync => sync.ArchiveAsync(selected.Id));
    }

    private async Task WriteAsync(Func<ConnectionSync, Task> write)
    {
        if (await Ui.RunAsync(this, () => ConnectionsClient.RunAsync(write)))
            await RefreshAsync();
    }

    private static string? Pick()
    {
        var dialog = new OpenFileDialog { Filter = "Connexion Bureau à distance (*.rdp)|*.rdp" };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }
}
