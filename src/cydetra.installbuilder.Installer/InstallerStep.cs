namespace cydetra.installbuilder.Installer;

/// <summary>
/// The wizard's pages in display order; GoNext and GoBack step through them by enum arithmetic.
/// </summary>
public enum InstallerStep
{
    Welcome,
    Eula,
    Location,
    Shortcuts,
    Elevation,
    Progress,
    Finish
}
