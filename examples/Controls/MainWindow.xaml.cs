using System.Windows;
using cydetra.Controls.CydetraWindowNS;
using cydetra.Controls.MainMenu.Infrastructure;
using cydetra.UI.Controls;
using cydetra.UI.Services;
using MenuItem = cydetra.Controls.MainMenu.MenuItem;

namespace Controls;

/// <summary>
/// One window with each control of cydetra.Controls and cydetra.UI; its texts come from the
/// string tables of cydetra.UI through LocalizationService.
/// </summary>
public partial class MainWindow : CydetraPlainWindow
{
    private readonly LocalizationService _localization = new();

    public MainWindow()
    {
        InitializeComponent();
        Dialog.DialogOkCommand = new RelayCommand(() => Dialog.IsOpen = false);
        Dialog.DialogCancelCommand = new RelayCommand(() => Dialog.IsOpen = false);
        ApplyLanguage("de");
    }

    /// <summary>
    /// XAML follows the new table through DynamicResource; the menu, the navigation items and the
    /// info bar's message are plain values, so they are set again.
    /// </summary>
    private void ApplyLanguage(string cultureCode)
    {
        _localization.Apply(cultureCode);

        var file = new MenuItem { Header = Text("Example.MenuFile") };
        file.Items.Add(new MenuItem
        {
            Header = Text("Example.MenuOpen"),
            InputGestureText = "Ctrl+O",
            Command = new RelayCommand(() => Info.Message = Text("Example.CommandRan"))
        });
        file.Items.Add(new MenuItem { IsSeparator = true });
        file.Items.Add(new MenuItem { Header = Text("Example.MenuExit"), Command = new RelayCommand(Close) });
        Menu.ItemsSource = new[] { file };

        Navigation.Items.Clear();
        Navigation.Items.Add(new NavItem { Title = Text("Example.NavHome"), IsActive = true });
        Navigation.Items.Add(new NavItem { Title = Text("Example.NavSettings") });

        Info.Message = Text("Example.InfoMessage");
    }

    private string Text(string key) => (string)FindResource(key);

    private void German_Click(object sender, RoutedEventArgs e) => ApplyLanguage("de");

    private void English_Click(object sender, RoutedEventArgs e) => ApplyLanguage("en");

    private void OpenDialog_Click(object sender, RoutedEventArgs e) => Dialog.IsOpen = true;
}
