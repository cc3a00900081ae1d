/*
 * Shows the current licence state from LicenseManager in a dialog, lets the user pick a licence
 * file to install and offers a purchase link. On load it shows the status at once, then awaits a
 * revocation-list check and redraws, because that check can change the state. A successful install
 * closes the dialog with DialogResult true, the close button sets false, and a failed install
 * leaves the dialog open with the refreshed status.
 */
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;

namespace BK3UpsEditor;

public partial class ActivationWindow : Window
{
    public ActivationWindow()
    {
        InitializeComponent();

        Loaded += async (_, _) =>
        {
            ShowCurrentStatus();
            // CheckForRevocationsAsync catches its own failures, so the second redraw still runs
            // when offline; this await has no ConfigureAwait, so the redraw resumes on the UI
            // thread.
            await LicenseManager.CheckForRevocationsAsync();
            ShowCurrentStatus();
        };
    }

    private void InstallLicence_Click(object sender, RoutedEventArgs e)
    {
        OpenFileDialog dialog = new()
        {
            Title = "Select QuaviVia licence",
            Filter = "QuaviVia licence (*.nslic)|*.nslic|All files (*.*)|*.*",
            CheckFileExists = true
        };

        if (dialog.ShowDialog(this) != true)
            return;

        if (LicenseManager.InstallLicence(dialog.FileName, out string message))
        {
            ShowCurrentStatus();
            MessageBox.Show(message, "QuaviVia BK-3", MessageBoxButton.OK, MessageBoxImage.Information);
            DialogResult = true;
            Close();
        }
        else
        {
            // The status is redrawn on failure too, because InstallLicence may already have stored
            // a genuine non-PRO licence and refreshed the state before returning false.
            ShowCurrentStatus();
            MessageBox.Show(message, "Licence Not Verified", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void ShowCurrentStatus()
    {
        StatusText.Text = LicenseManager.LicenceStatus;
        // Green for PRO, red for revoked, and orange for every other state, such as no licence, an
        // invalid one or a non-PRO edition.
        StatusText.Foreground = LicenseManager.IsPro
            ? new SolidColorBrush(Color.FromRgb(99, 213, 31))
            : LicenseManager.IsRevoked
                ? new SolidColorBrush(Color.FromRgb(255, 80, 80))
                : new SolidColorBrush(Color.FromRgb(255, 122, 0));

        // These stay blank unless a verified licence supplied the values, since ResetState empties
        // them first.
        LicensedToText.Text = string.IsNullOrWhiteSpace(LicenseManager.CustomerName)
            ? ""
            : $"Licensed to: {LicenseManager.CustomerName}\n{LicenseManager.CustomerEmail}";

        LicenceIdText.Text = string.IsNullOrWhiteSpace(LicenseManager.LicenceId)
            ? ""
            : $"Licence ID: {LicenseManager.LicenceId}";
    }

    private void BuyNow_Click(object sender, RoutedEventArgs e)
    {
        const string url = "https://shop.example/upseditorbuynow";

        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
        catch
        {
            // If the shell cannot open the link, the address is shown as text instead.
            MessageBox.Show("Please visit shop.example/upseditorbuynow to purchase a licence.", "QuaviVia BK-3", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
