// Stand-in for the commercial WPF data grid (assembly Xceed.Wpf.DataGrid.v7.0): the licence key
// holder. The stand-in grid needs no key; it keeps the one it is given.
namespace Xceed.Wpf.DataGrid
{
    public static class Licenser
    {
        public static string LicenseKey { get; set; }
    }
}
