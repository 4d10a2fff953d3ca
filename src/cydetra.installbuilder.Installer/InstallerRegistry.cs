/*
 * Writes, reads and deletes the app's entry under the Windows Uninstall key, in HKLM for all-users
 * installs and HKCU otherwise. All three public methods derive the subkey from the app name
 * through GetKeyName, so the same name always addresses the same key. The stored uninstall
 * commands call the uninstaller with /uninstall /appname and, for the quiet variant, /silent.
 */
using Microsoft.Win32;
using System.IO;
using System.Linq;
using cydetra.installbuilder.Core.Models;

namespace cydetra.installbuilder.Installer;

public static class InstallerRegistry
{
    private const string UninstallRoot = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

    public static void RegisterUninstall(InstallerConfig config, string installDir, string uninstallerExe, bool allUsers)
    {
        if (string.IsNullOrWhiteSpace(config.AppName))
        {
            return;
        }

        // Distinct names such as "My App" and "MyApp" map to the same key.
        var keyName = GetKeyName(config.AppName);
        using var baseKey = allUsers ? Registry.LocalMachine : Registry.CurrentUser;
        using var appKey = baseKey.CreateSubKey($@"{UninstallRoot}\{keyName}");
        if (appKey == null)
        {
            return;
        }

        appKey.SetValue("DisplayName", config.AppName);
        appKey.SetValue("DisplayVersion", config.Version ?? string.Empty);
        appKey.SetValue("Publisher", config.Publisher ?? string.Empty);
        appKey.SetValue("InstallLocation", installDir);
        appKey.SetValue("DisplayIcon", Path.Combine(installDir, config.MainExe));
        // The app name is quoted so names with spaces arrive as one /appname value.
        appKey.SetValue("UninstallString", $"\"{uninstallerExe}\" /uninstall /appname \"{config.AppName}\"");
        appKey.SetValue("QuietUninstallString", $"\"{uninstallerExe}\" /uninstall /appname \"{config.AppName}\" /silent");
        appKey.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));

        // Size is stored in KB as a DWORD and left out when it comes back 0, e.g. for a missing or
        // empty folder.
        var size = GetDirectorySizeKb(installDir);
        if (size > 0)
        {
            appKey.SetValue("EstimatedSize", size, RegistryValueKind.DWord);
        }

        appKey.SetValue("NoModify", 1, RegistryValueKind.DWord);
        appKey.SetValue("NoRepair", 1, RegistryValueKind.DWord);
    }

    public static string? GetInstallLocation(string appName, out bool allUsers)
    {
        var keyName = GetKeyName(appName);

        // HKLM is checked first, so an entry present in both hives reports all users; a found key
        // without InstallLocation still returns null with allUsers true.
        using var localKey = Registry.LocalMachine.OpenSubKey($@"{UninstallRoot}\{keyName}");
        if (localKey != null)
        {
            allUsers = true;
            return localKey.GetValue("InstallLocation") as string;
        }

        using var userKey = Registry.CurrentUser.OpenSubKey($@"{UninstallRoot}\{keyName}");
        allUsers = false;
        return userKey?.GetValue("InstallLocation") as string;
    }

    public static void RemoveUninstall(string appName, bool? allUsers)
    {
        var keyName = GetKeyName(appName);
        if (allUsers == true)
        {
            Registry.LocalMachine.DeleteSubKeyTree($@"{UninstallRoot}\{keyName}", false);
            return;
        }
        if (allUsers == false)
        {
            Registry.CurrentUser.DeleteSubKeyTree($@"{UninstallRoot}\{keyName}", false);
            return;
        }

        // Passing null deletes from both hives; missing keys are ignored because
        // throwOnMissingSubKey is false.
        Registry.LocalMachine.DeleteSubKeyTree($@"{UninstallRoot}\{keyName}", false);
        Registry.CurrentUser.DeleteSubKeyTree($@"{UninstallRoot}\{keyName}", false);
    }

    private static string GetKeyName(string appName)
    {
        // Keeps only letters, digits, '-' and '_'; e.g. "My App 2" becomes
        // "cydetra.installbuilder.MyApp2". Names with nothing left share one fallback key.
        var safe = new string(appName.Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_').ToArray());
        return string.IsNullOrWhiteSpace(safe) ? "cydetra.installbuilder.App" : $"cydetra.installbuilder.{safe}";
    }

    private static int GetDirectorySizeKb(string path)
    {
        try
        {
            if (!Directory.Exists(path))
            {
                return 0;
            }

            long total = 0;
            // Files that cannot be read are skipped; any other failure makes the whole result 0.
            foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
            {
                try
                {
                    total += new FileInfo(file).Length;
                }
                catch
                {
                    // ignore
                }
            }

            // Integer division truncates, e.g. 1,536,500 bytes give 1500 KB; totals beyond
            // int.MaxValue KB are capped.
            var kb = total / 1024;
            return kb > int.MaxValue ? int.MaxValue : (int)kb;
        }
        catch
        {
            return 0;
        }
    }
}
