namespace cydetra.installbuilder.Core.Models;

/// <summary>
/// The kind of deliverable a build result describes.
/// </summary>
public enum BuildResultKind
{
    None,
    Portable,
    Zip,
    Velopack,
    CustomInstaller
}
