/*
 * Starts the application by creating, maximising and showing the main window; any startup
 * exception is shown in full and the process exits with code 1.
 */
using System;
using System.Windows;

namespace BK3UpsEditor;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        try
        {
            MainWindow window = new();
            MainWindow = window;
            window.WindowState = WindowState.Maximized;
            window.Show();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.ToString(), "BK-3 UPS Editor startup error", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
        }
    }
}
