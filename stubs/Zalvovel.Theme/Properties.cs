// Stand-in for the maker's WPF theme library Zalvovel.Theme: the default styles of its controls are in Themes/Generic.xaml.
using System.Windows;

[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
