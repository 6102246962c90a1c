/*
 * Starts the desktop app, but first checks the command-line arguments for a packaged self-test
 * request. A matching test runs in place of the main window, and its result becomes the process
 * exit code. With no request, the main window is created and shown.
 */
using System.Threading;
using System.Windows;
using Dalnodex.App.Services;

namespace Dalnodex.App;

/// <summary>
/// WPF desktop application.
/// </summary>
public partial class App : System.Windows.Application
{
    /// <inheritdoc />
    protected override async void OnStartup(StartupEventArgs e)
    {
        // The office automation test is checked first, so if both tests are requested, only it
        // runs.
        if (PackagedOfficeAutomationSelfTest.IsRequested(e.Args)) {
            // With explicit shutdown mode, the app ends only through the Shutdown call, not
            // through window lifetime.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            Shutdown(await PackagedOfficeAutomationSelfTest.RunAsync(e.Args, CancellationToken.None));
            return;
        }

        if (PackagedLicensingSelfTest.IsRequested(e.Args)) {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            Shutdown(await PackagedLicensingSelfTest.RunAsync(e.Args, CancellationToken.None));
            return;
        }

        base.OnStartup(e);
        MainWindow = new MainWindow();
        MainWindow.Show();
    }
}
