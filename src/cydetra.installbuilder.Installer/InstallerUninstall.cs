/*
 * Uninstalls an app located through its registry entry: it reads the install folder and scope,
 * restarts itself elevated when an all-users install is handled without admin rights, then removes
 * shortcuts, the registry entry and finally the folder. Progress text goes to an optional
 * callback. Folder removal runs in a separate hidden cmd process started at the end, so Uninstall
 * returns before the files are gone and learns nothing about whether rmdir succeeded.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;

namespace cydetra.installbuilder.Installer;

public static class InstallerUninstall
{
    public static bool Uninstall(string appName, Action<string>? progress)
    {
        if (string.IsNullOrWhiteSpace(appName))
        {
            progress?.Invoke("Kein App-Name angegeben.");
            return false;
        }

        progress?.Invoke("Suche Installation...");
        var installDir = InstallerRegistry.GetInstallLocation(appName, out var allUsers);
        if (string.IsNullOrWhiteSpace(installDir))
        {
            // With no recorded location, any leftover entries are removed from both hives and the
            // call still reports success.
            InstallerRegistry.RemoveUninstall(appName, null);
            progress?.Invoke("Installation nicht gefunden.");
            return true;
        }

        if (allUsers && !IsAdministrator())
        {
            progress?.Invoke("Adminrechte erforderlich. Weiter im Admin-Modus...");
            // True here means only that the elevated copy was started; that copy does the actual
            // removal, not this call.
            if (TryRelaunchElevated(appName, silent: false))
            {
                return true;
            }

            progress?.Invoke("Adminrechte nicht gewährt.");
            return false;
        }

        progress?.Invoke("Entferne Verknüpfungen...");
        RemoveShortcuts(appName, allUsers);

        progress?.Invoke("Entferne Registry-Eintrag...");
        InstallerRegistry.RemoveUninstall(appName, allUsers);

        progress?.Invoke("Entferne Dateien...");
        ScheduleDeleteDirectory(installDir);

        progress?.Invoke("Abschluss...");
        return true;
    }

    public static bool TryRelaunchElevated(string appName, bool silent)
    {
        var exePath = Process.GetCurrentProcess().MainModule?.FileName;
        if (string.IsNullOrWhiteSpace(exePath))
        {
            return false;
        }

        var startInfo = new ProcessStartInfo
        {
            FileName = exePath,
            UseShellExecute = true,
            Verb = "runas"
        };
        // ArgumentList quotes each entry, so an app name with spaces stays one argument.
        startInfo.ArgumentList.Add("/uninstall");
        startInfo.ArgumentList.Add("/appname");
        startInfo.ArgumentList.Add(appName ?? string.Empty);
        if (silent)
        {
            startInfo.ArgumentList.Add("/silent");
        }

        try
        {
            Process.Start(startInfo);
            return true;
        }
        catch
        {
            return false;
        }
    }

    public static bool RequiresElevation(string appName)
    {
        InstallerRegistry.GetInstallLocation(appName, out var allUsers);
        // An app with no entry in HKLM never requires elevation.
        return allUsers && !IsAdministrator();
    }

    /// <summary>
    /// Looks where the install put the shortcuts: the public folders for all users, under the
    /// sanitised app name.
    /// </summary>
    private static void RemoveShortcuts(string appName, bool allUsers)
    {
        var name = InstallerViewModel.ToSafeFileName(appName);
        var desktop = Environment.GetFolderPath(allUsers ? Environment.SpecialFolder.CommonDesktopDirectory : Environment.SpecialFolder.DesktopDirectory);
        TryDelete(Path.Combine(desktop, $"{name}.lnk"));

        var programs = Environment.GetFolderPath(allUsers ? Environment.SpecialFolder.CommonPrograms : Environment.SpecialFolder.Programs);
        TryDelete(Path.Combine(programs, name, $"{name}.lnk"));
        var folder = Path.Combine(programs, name);
        // The Start Menu folder is removed only when empty, and non-recursively, so anything else
        // placed there survives.
        if (Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any())
        {
            Directory.Delete(folder, false);
        }
    }

    private static void ScheduleDeleteDirectory(string directory)
    {
        if (string.IsNullOrWhiteSpace(directory) || !Path.IsPathFullyQualified(directory))
        {
            return;
        }

        var fullPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
        // Rejects missing folders, drive roots such as C:\ and paths with '"' or '%', characters
        // that would end the quoted rmdir argument or be expanded by cmd.
        if (!Directory.Exists(fullPath) ||
            string.Equals(fullPath, Path.TrimEndingDirectorySeparator(Path.GetPathRoot(fullPath) ?? string.Empty), StringComparison.OrdinalIgnoreCase) ||
            fullPath.IndexOfAny(new[] { '"', '%' }) >= 0)
        {
            return;
        }

        // ping with -n 2 waits about one second before rmdir runs.
        var cmdArgs = $"/c ping 127.0.0.1 -n 2 > nul & rmdir /s /q \"{fullPath}\"";
        Process.Start(new ProcessStartInfo
        {
            FileName = "cmd.exe",
            Arguments = cmdArgs,
            CreateNoWindow = true,
            UseShellExecute = false
        });
    }

    private static bool IsAdministrator()
    {
        try
        {
            var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch
        {
            // Any failure counts as not administrator, which leads Uninstall to relaunch elevated
            // for all-users installs.
            return false;
        }
    }

    private static void TryDelete(string path)
    {
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }
}
