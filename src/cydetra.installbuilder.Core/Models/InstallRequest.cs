namespace cydetra.installbuilder.Core.Models;

/// <summary>
/// The install switches given to the setup program on its command line:
/// <c>/install [/allusers] [/desktop] [/startmenu] [/silent] [/dir X]</c>.
/// </summary>
public sealed class InstallRequest
{
    public bool IsInstall { get; set; }
    public bool AllUsers { get; set; }
    public bool CreateDesktopShortcut { get; set; }
    public bool CreateStartMenuShortcut { get; set; }
    public bool Silent { get; set; }
    /// <summary>
    /// Null when /dir was not given, so the wizard keeps its default folder.
    /// </summary>
    public string? InstallDirectory { get; set; }
}
