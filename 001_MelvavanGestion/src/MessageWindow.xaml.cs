using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Melvavan.Gestion
{
    /// <summary>
    /// Petite fenêtre de saisie du message envoyé à un poste distant.
    /// </summary>
    public partial class MessageWindow : Window
    {
        /// <summary>
        /// Crée la fenêtre. <paramref name="users"/> reprend les utilisateurs
        /// ciblés.
        /// </summary>
        public MessageWindow(IReadOnlyList<string> users)
        {
            InitializeComponent();
            Recipients.Text = users.Count == 1
                ? "À " + users[0] + "."
                : $"À {users.Count} sessions : {string.Join(", ", users)}.";
            // Focus is given once the window is loaded, so typing can start at once.
            Loaded += (_, _) => Text.Focus();
        }

        /// <summary>Message saisi (texte sans blancs de début ni de fin).</summary>
        public string Message => Text.Text.Trim();

        private void OnTextChanged(object sender, TextChangedEventArgs e)
        {
            // Send starts disabled in the XAML and is enabled only while the trimmed text is
            // non-empty, so a message of spaces or line breaks alone can never be sent.
            Send.IsEnabled = Message.Length > 0;
        }

        private void OnSend(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes the window and makes ShowDialog return true.
            DialogResult = true;
        }
    }
}
