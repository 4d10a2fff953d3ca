/*
 * Holds application-wide build defaults: the output directory, the signing certificate and tool,
 * which artifact kinds to produce, version bumping and a release-notes prompt.
 */
namespace cydetra.installbuilder.Core.Models;

public sealed partial class AppSettings
{
    public string DefaultOutputDirectory { get; set; } = "artifacts";
    public string? SigningCertificateThumbprint { get; set; }
    public string? SignToolPath { get; set; }
    public bool DefaultIncludeSymbols { get; set; }
    public bool DefaultCreateCustomInstaller { get; set; }
    public bool DefaultEnableCodeSigning { get; set; }
    /// <summary>
    /// Zip, Velopack and portable output start enabled, while symbols, the custom installer and
    /// code signing start off.
    /// </summary>
    public bool DefaultCreateZip { get; set; } = true;
    public bool DefaultCreateVelopack { get; set; } = true;
    public bool DefaultCreatePortable { get; set; } = true;
    public bool AutoBumpVersion { get; set; }
    public string? AiPromptForReleaseNotes { get; set; }
}
