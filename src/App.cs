using System.Windows;

namespace CyvoBex;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Evita que el cierre de MainWindow termine el proceso antes de instanciar AAC Encoder.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        OpenEncoder();
    }

    private void OpenEncoder()
    {
        MainWindow window = new();
        MainWindow = window;
        // From here on, closing the main window ends the application.
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        window.Show();
    }
}
