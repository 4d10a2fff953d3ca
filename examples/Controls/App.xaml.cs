using System.Windows;

namespace Controls;

public partial class App : Application
{
}
