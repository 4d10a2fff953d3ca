using System.Windows;

namespace cydetra.installbuilder.Installer;

/// <summary>
/// The install wizard; its pages follow InstallerViewModel.CurrentStep.
/// </summary>
public partial class MainWindow : Window
{
    public MainWindow()
        : this(new InstallerViewModel())
    {
    }

    public MainWindow(InstallerViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
