/*
 * Describes one saved installer project: where its source lives and where output goes, the main
 * executable, the target framework, runtime and version used for publishing, which artifacts to
 * create, code signing, and the same branding and wizard texts that the installer configuration
 * carries. Each new instance gets a fresh Guid and its creation time in UTC, while LastBuildUtc
 * stays null until it is set.
 */
using System;

namespace cydetra.installbuilder.Core.Models;

public sealed class InstallerProject
{
    /// <summary>
    /// The initializer runs on every construction, so code that rebuilds a stored project must
    /// assign Id afterwards, or the project gets a new one.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public string SourcePath { get; set; } = "";
    public string OutputPath { get; set; } = "";
    public string MainExe { get; set; } = "";

    public string TargetFramework { get; set; } = "net8.0-windows";
    public string RuntimeIdentifier { get; set; } = "win-x64";
    public string Version { get; set; } = "1.0.0";

    public bool CreateZip { get; set; } = true;
    public bool CreateVelopack { get; set; } = true;
    public bool CreatePortable { get; set; } = true;

    public bool IncludeSymbols { get; set; }
    public bool CreateCustomInstaller { get; set; }
    public bool EnableCodeSigning { get; set; }

    /// <summary>
    /// Empty string rather than null, unlike the nullable thumbprint in AppSettings.
    /// </summary>
    public string SigningCertificateThumbprint { get; set; } = string.Empty;

    public string EulaPath { get; set; } = string.Empty;
    public string LogoPath { get; set; } = string.Empty;

    public string PublishMode { get; set; } = string.Empty;
    public string HeaderBackgroundColor { get; set; } = string.Empty;
    public string HeaderBackgroundImagePath { get; set; } = string.Empty;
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
    public DateTime? LastBuildUtc { get; set; }
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
}
