using System.Windows;

// Generic.xaml in this assembly holds the default styles of CydetraPlainWindow and
// CydetraPlainWindowHeader; there are no theme-specific dictionaries.
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
