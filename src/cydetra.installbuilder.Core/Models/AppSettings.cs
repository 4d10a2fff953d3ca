/*
 * Holds the application-wide defaults that a project falls back to when its own value is blank.
 * When JsonSettingsStore loads them, properties missing from the JSON keep these initializers.
 */
namespace cydetra.installbuilder.Core.Models;

public sealed partial class AppSettings
{
    public string DefaultOutputPath { get; set; } = "";
    /// <summary>
    /// A bare name like this is looked up on PATH when the process starts, because the runner does
    /// not use shell execution.
    /// </summary>
    public string VpkPath { get; set; } = "vpk";
    public string InstallerStubPath { get; set; } = "";
    public string PreferredCulture { get; set; } = "de-DE";
    public string DefaultPackAuthor { get; set; } = "example-vendor.example";
    public string DefaultCompany { get; set; } = "example-vendor.example";
    /// <summary>
    /// PublishService recognises "None", "SingleFileSelfContained" and
    /// "SingleFileFrameworkDependent" case-insensitively; any other value adds no single-file
    /// switches.
    /// </summary>
    public string DefaultPublishMode { get; set; } = "None";
    /// <summary>
    /// JsonSettingsStore rewrites older stored header and button colors to these exact strings, so
    /// a change to one of these defaults has to be matched there.
    /// </summary>
    public string DefaultHeaderBackgroundColor { get; set; } = "#FFF4E6F2";
    public string DefaultHeaderBackgroundImagePath { get; set; } = "";
    public string DefaultHeaderTextColor { get; set; } = "#FF1F2A2A";
    public string DefaultPrimaryButtonBackgroundColor { get; set; } = "#FF6D3FA9";
    public string DefaultPrimaryButtonTextColor { get; set; } = "#FFFFFFFF";
    public string DefaultSecondaryButtonBackgroundColor { get; set; } = "#FFFFFFFF";
    public string DefaultSecondaryButtonTextColor { get; set; } = "#FF6D3FA9";
    public string DefaultWelcomeText { get; set; } = "Willkommen";
    public string DefaultWelcomeBodyText { get; set; } = "Willkommen bei {AppName}. Dieser Assistent installiert die Anwendung.";
    public string DefaultEulaTitleText { get; set; } = "Lizenzvereinbarung";
    public string DefaultInstallText { get; set; } = "Installation";
    public string DefaultAdminText { get; set; } = "Admin-Modus";
    public string DefaultFinishText { get; set; } = "Fertig";
}
