// Stand-in for the commercial WPF data grid (assembly Xceed.Wpf.DataGrid.v7.0): namespaces the
// program names in using directives only. None of their types is used; each holds one internal
// marker so that the namespace exists.
namespace Xceed.Wpf.DataGrid.Automation { internal static class NamespaceMarker { } }
namespace Xceed.Wpf.DataGrid.Converters { internal static class NamespaceMarker { } }
namespace Xceed.Wpf.DataGrid.Export { internal static class NamespaceMarker { } }
namespace Xceed.Wpf.DataGrid.FilteringUI { internal static class NamespaceMarker { } }
namespace Xceed.Wpf.DataGrid.Interfaces { internal static class NamespaceMarker { } }
namespace Xceed.Wpf.DataGrid.Markup { internal static class NamespaceMarker { } }
namespace Xceed.Wpf.DataGrid.Printing { internal static class NamespaceMarker { } }
namespace Xceed.Wpf.DataGrid.Settings { internal static class NamespaceMarker { } }
namespace Xceed.Wpf.DataGrid.Stats { internal static class NamespaceMarker { } }
namespace Xceed.Wpf.DataGrid.ThemeSelectors { internal static class NamespaceMarker { } }
namespace Xceed.Wpf.DataGrid.ValidationRules { internal static class NamespaceMarker { } }
namespace Xceed.Utils.Collections { internal static class NamespaceMarker { } }
