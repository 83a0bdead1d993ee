// Stand-in for the theme pack of the commercial WPF data grid (assembly
// Xceed.Wpf.DataGrid.ThemePack.1.v7.0): the theme the event log grid names. A theme is a name
// only: the stand-in grid keeps its own look. Xceed.Wpf.DataGrid.Themes is the namespace a XAML
// xmlns of the mail grid maps; none of its types is used, so it holds one internal marker.
namespace Xceed.Wpf.DataGrid.ThemePack
{
    public class Office2007BlackTheme : Views.Theme
    {
    }
}

namespace Xceed.Wpf.DataGrid.Themes
{
    internal static class NamespaceMarker
    {
    }
}
