/*
 * Chooses from the command-line switches whether to run an install, a silent or windowed
 * uninstall, or a plain main window. /install is tested first, so it wins over uninstall switches.
 * Silent uninstalls open no window and end the process with Environment.Exit, exit code 0 on
 * success and 1 on failure.
 */
using System.Windows;
using cydetra.installbuilder.Core.Models;

namespace cydetra.installbuilder.Installer;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        // Keeps the application running while no window exists yet; every branch that shows a
        // window switches to OnMainWindowClose right after assigning MainWindow.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        var installRequest = ParseInstallRequest(e.Args);
        if (installRequest.IsInstall)
        {
            var installerViewModel = new InstallerViewModel();
            installerViewModel.ApplyInstallRequest(installRequest);

            var window = new MainWindow(installerViewModel);
            MainWindow = window;
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            window.Show();
            installerViewModel.StartInstall();
            return;
        }

        // /uninstall is read with TryGetArgValue, so it must be followed by another argument; with
        // "/uninstall /appname My App" that follower is "/appname" and appName becomes "My App".
        if (TryGetArgValue(e.Args, "/uninstall", out _) &&
            TryGetArgValue(e.Args, "/appname", out var appName))
        {
            if (HasArg(e.Args, "/silent"))
            {
                if (InstallerUninstall.RequiresElevation(appName))
                {
                    // Exit code 0 here only means the elevated copy was started, not that it
                    // finished the uninstall.
                    Environment.Exit(InstallerUninstall.TryRelaunchElevated(appName, silent: true) ? 0 : 1);
                    return;
                }

                Environment.Exit(InstallerUninstall.Uninstall(appName, _ => { }) ? 0 : 1);
                return;
            }

            var window = new UninstallWindow
            {
                DataContext = new UninstallViewModel(appName)
            };
            MainWindow = window;
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            window.Show();
        }
        else
        {
            var window = new MainWindow();
            MainWindow = window;
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            window.Show();
        }
    }

    /// <summary>
    /// Returns the argument right after the first case-insensitive match of key; a key given as the
    /// last argument counts as absent.
    /// </summary>
    private static bool TryGetArgValue(string[] args, string key, out string value)
    {
        value = string.Empty;
        for (int i = 0; i < args.Length; i++)
        {
            if (string.Equals(args[i], key, StringComparison.OrdinalIgnoreCase) &&
                i + 1 < args.Length)
            {
                value = args[i + 1];
                return true;
            }
        }

        return false;
    }

    private static bool HasArg(string[] args, string key)
    {
        return args.Any(arg => string.Equals(arg, key, StringComparison.OrdinalIgnoreCase));
    }

    private static InstallRequest ParseInstallRequest(string[] args)
    {
        var request = new InstallRequest
        {
            IsInstall = HasArg(args, "/install"),
            AllUsers = HasArg(args, "/allusers"),
            CreateDesktopShortcut = HasArg(args, "/desktop"),
            CreateStartMenuShortcut = HasArg(args, "/startmenu"),
            Silent = HasArg(args, "/silent")
        };

        // Absent flags stay false; InstallDirectory is set only when /dir has a following value,
        // e.g. "/install /dir D:\Apps" sets it to D:\Apps.
        if (TryGetArgValue(args, "/dir", out var dir))
        {
            request.InstallDirectory = dir;
        }

        return request;
    }
}
