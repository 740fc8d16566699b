using System;
using System.Linq;
using System.Windows;
using FenraRio.App.Services;

namespace FenraRio.App;

public partial class App : Application
{
    /// <summary>
    /// An --install start (from the install banner's elevation or from an update) installs, starts
    /// the installed copy and exits before any window opens; a failed install is only logged.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // A throw in a UI handler is logged and the window stays open; the app keeps running.
        DispatcherUnhandledException += (s, args) =>
        {
            LoggerService.LogFatal("App", "Exceção não tratada na interface", args.Exception);
            args.Handled = true;
        };
        AppDomain.CurrentDomain.UnhandledException += (s, args) => LoggerService.LogFatal("App", "Exceção não tratada", args.ExceptionObject as Exception);

        if (e.Args.Contains("--install"))
        {
            if (InstallerService.PerformInstallationDirect())
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo()
                {
                    FileName = InstallerService.InstalledExePath,
                    UseShellExecute = true
                });
            }
            Shutdown();
            return;
        }

        new MainWindow().Show();
    }
}
