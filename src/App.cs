/*
 * Gets a license key from LicenseManager.LoadLicenseKey, or else from a LicenseWindow dialog, and
 * opens MainWindow with it. Closing the dialog without activation shuts the app down.
 */
using System.Windows;

namespace CyvoBex;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Evita que el cierre de MainWindow termine el proceso antes de instanciar AAC Encoder.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        string? licenseKey = LicenseManager.LoadLicenseKey();

        if (licenseKey is null)
        {
            LicenseWindow licenseWindow = new();

            if (licenseWindow.ShowDialog() != true)
            {
                Shutdown();
                return;
            }

            licenseKey = licenseWindow.ActivatedLicenseKey;
        }

        OpenEncoder(licenseKey);
    }

    private void OpenEncoder(string licenseKey)
    {
        MainWindow window = new(licenseKey);
        MainWindow = window;
        // Switched back only now, so closing this window ends the process.
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        window.Show();
    }
}
