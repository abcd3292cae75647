using System.IO;
using System.Windows;
using System.Windows.Controls;
using Melvavan.Connecteur;

namespace Melvavan.Gestion;

/// <summary>Page Journal : la fin du journal fichier du connecteur.</summary>
public partial class JournalTab : UserControl
{
    // The log is never cut, so only its last bytes are shown.
    private const int Tail = 64 * 1024;

    public JournalTab()
    {
        InitializeComponent();
        Loaded += async (_, _) => await RefreshAsync();
    }

    private async void OnRefresh(object sender, RoutedEventArgs e) => await RefreshAsync();

    private Task<bool> RefreshAsync() => Ui.RunAsync(this, async () =>
    {
        if (!File.Exists(FileLoggerProvider.DefaultPath))
        {
            Log.Text = "Le connecteur n'a encore rien écrit dans son journal.";
            return;
        }

        // The service keeps appending while the file is read.
        await using var stream = new FileStream(FileLoggerProvider.DefaultPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        stream.Seek(Math.Max(0, stream.Length - Tail), SeekOrigin.Begin);
        using var reader = new StreamReader(stream);
        Log.Text = await reader.ReadToEndAsync();
        Log.ScrollToEnd();
    });
}
