using RapidEE.Services;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;

namespace RapidEE;

/// <summary>
/// Represents the main application class.
/// </summary>
public partial class App : System.Windows.Application
{
    private SingleInstanceService? _singleInstance;

    protected override void OnStartup(System.Windows.StartupEventArgs e)
    {
        base.OnStartup(e);

        // If CLI action parameters are present, process them
        // and exit without further starting GUI
        if (CommandLineService.HasActionParameters(e.Args) == true)
        {
            // The value from Process becomes the process exit code, and returning here skips the
            // single-instance check and the window.
            Shutdown(CommandLineService.Process(e.Args));
            return;
        }

        // Single instance check - only allow one RapidEE GUI at a time
        _singleInstance = new SingleInstanceService();
        if (_singleInstance.TryAcquire() == false)
        {
            Shutdown();
            return;
        }

        ApplicationThemeManager.Apply(ApplicationTheme.Light, WindowBackdropType.Mica, true);

        var window = new MainWindow();
        MainWindow = window;
        window.Show();
    }

    protected override void OnExit(System.Windows.ExitEventArgs e)
    {
        // MainWindow is null when a command-line action or a second instance shut down early, so
        // nothing is disposed then.
        if (MainWindow?.DataContext is IDisposable vm)
        {
            vm.Dispose();
        }

        _singleInstance?.Dispose();

        base.OnExit(e);
    }
}
