/*
 * Shows a modal dialog prefilled with the current song name, and exposes the trimmed new name
 * through SongName once the user confirms a nonblank entry.
 */
using System.Windows;

namespace BK3UpsEditor
{
    public partial class RenameWindow : Window
    {
        public string SongName { get; private set; }

        public RenameWindow(string currentName)
        {
            InitializeComponent();
            SongName = currentName;
            NameBox.Text = currentName;
            NameBox.SelectAll();
            NameBox.Focus();
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // SongName is overwritten before validation, so callers should read it only when
            // ShowDialog returns true; a blank entry keeps the dialog open.
            SongName = NameBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(SongName))
            {
                MessageBox.Show("Please enter a song name.", "Rename Song", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
