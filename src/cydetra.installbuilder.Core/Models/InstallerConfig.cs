/*
 * Holds what a custom installer needs: the app's name, version, publisher and main executable, the
 * default install location and scope, branding colors and images, wizard texts, the payload and
 * EULA file names, and the shortcut defaults. All strings start empty except the version, install
 * directory, scope and the two file names, so an unset branding or text value reads as an empty
 * string rather than null.
 */
using System;

namespace cydetra.installbuilder.Core.Models;

public sealed class InstallerConfig
{
    public string AppName { get; set; } = string.Empty;
    public string Version { get; set; } = "1.0.0";
    public string Publisher { get; set; } = string.Empty;
    public string MainExe { get; set; } = string.Empty;

    /// <summary>
    /// The default is a template holding {ProgramFiles} and {AppName} tokens, not a resolved path.
    /// </summary>
    public string DefaultInstallDir { get; set; } = @"{ProgramFiles}\vendor.example\{AppName}";
    public string DefaultInstallScope { get; set; } = "AllUsers";

    public string LogoFile { get; set; } = string.Empty;
    public string HeaderBackgroundColor { get; set; } = string.Empty;
    public string HeaderBackgroundImageFile { get; set; } = string.Empty;
    public string HeaderTextColor { get; set; } = string.Empty;
    public string PrimaryButtonBackgroundColor { get; set; } = string.Empty;
    public string PrimaryButtonTextColor { get; set; } = string.Empty;
    public string SecondaryButtonBackgroundColor { get; set; } = string.Empty;
    public string SecondaryButtonTextColor { get; set; } = string.Empty;

    public string WelcomeText { get; set; } = string.Empty;
    public string WelcomeBodyText { get; set; } = string.Empty;
    public string EulaTitleText { get; set; } = string.Empty;
    public string InstallText { get; set; } = string.Empty;
    public string AdminText { get; set; } = string.Empty;
    public string FinishText { get; set; } = string.Empty;

    /// <summary>
    /// Default file names for the packed payload archive and the license text.
    /// </summary>
    public string PayloadZip { get; set; } = "payload.zip";
    public string EulaFile { get; set; } = "eula.txt";
    /// <summary>
    /// Both shortcut options start enabled.
    /// </summary>
    public bool DefaultCreateDesktopShortcut { get; set; } = true;
    public bool DefaultCreateStartMenuShortcut { get; set; } = true;
}
