using System.Windows;

namespace cydetra.installbuilder.Installer;

/// <summary>
/// Removes an installed application; its DataContext is an UninstallViewModel.
/// </summary>
public partial class UninstallWindow : Window
{
    public UninstallWindow()
    {
        InitializeComponent();
    }
}
