// Stand-in for the commercial WPF data grid (assembly Xceed.Wpf.DataGrid.v7.0): the default looks
// of its controls are in Themes/Generic.xaml.
using System.Windows;

[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
