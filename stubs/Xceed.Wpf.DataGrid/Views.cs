// Stand-in for the commercial WPF data grid (assembly Xceed.Wpf.DataGrid.v7.0): the views that
// set the grid's header rows, grid lines and row height, its scroll viewer and its themes. The
// themes are names only: the grid keeps its own look. Only what the program uses is here.
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Xceed.Wpf.DataGrid.Views
{
    /// <summary>
    /// How the grid lays out. FixedHeaders holds the templates of the rows above the data rows
    /// (group-by panel, column headers); while it is empty the grid shows a column header row.
    /// The grid lines between rows and between columns are this many pixels wide, and the data
    /// rows ContainerHeight pixels high (NaN: as high as their content).
    /// </summary>
    public class TableflowView : Freezable
    {
        public static readonly DependencyProperty ThemeProperty =
            DependencyProperty.Register("Theme", typeof(Theme), typeof(TableflowView), new PropertyMetadata(null));

        public static readonly DependencyProperty ShowCurrentItemModeProperty =
            DependencyProperty.Register("ShowCurrentItemMode", typeof(ShowCurrentItemMode), typeof(TableflowView), new PropertyMetadata(ShowCurrentItemMode.None));

        public static readonly DependencyProperty HorizontalGridLineThicknessProperty =
            DependencyProperty.Register("HorizontalGridLineThickness", typeof(double), typeof(TableflowView), new PropertyMetadata(1.0));

        public static readonly DependencyProperty VerticalGridLineThicknessProperty =
            DependencyProperty.Register("VerticalGridLineThickness", typeof(double), typeof(TableflowView), new PropertyMetadata(1.0));

        public static readonly DependencyProperty ContainerHeightProperty =
            DependencyProperty.Register("ContainerHeight", typeof(double), typeof(TableflowView), new PropertyMetadata(double.NaN));

        public Theme Theme
        {
            get { return (Theme)GetValue(ThemeProperty); }
            set { SetValue(ThemeProperty, value); }
        }

        public ObservableCollection<DataTemplate> FixedHeaders { get; } = new ObservableCollection<DataTemplate>();

        public ShowCurrentItemMode ShowCurrentItemMode
        {
            get { return (ShowCurrentItemMode)GetValue(ShowCurrentItemModeProperty); }
            set { SetValue(ShowCurrentItemModeProperty, value); }
        }

        public double HorizontalGridLineThickness
        {
            get { return (double)GetValue(HorizontalGridLineThicknessProperty); }
            set { SetValue(HorizontalGridLineThicknessProperty, value); }
        }

        public double VerticalGridLineThickness
        {
            get { return (double)GetValue(VerticalGridLineThicknessProperty); }
            set { SetValue(VerticalGridLineThicknessProperty, value); }
        }

        public double ContainerHeight
        {
            get { return (double)GetValue(ContainerHeightProperty); }
            set { SetValue(ContainerHeightProperty, value); }
        }

        protected override Freezable CreateInstanceCore()
        {
            return new TableflowView();
        }
    }

    /// <summary>
    /// The scroll viewer of the grid's rows (template part PART_ScrollViewer). It paints a
    /// transparent background, so a click on the empty area below the rows hits it.
    /// </summary>
    public class TableViewScrollViewer : ScrollViewer
    {
        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            drawingContext.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
        }
    }

    public abstract class Theme : DependencyObject
    {
    }

    public class ZuneNormalColorTheme : Theme
    {
    }

    public enum ShowCurrentItemMode
    {
        None
    }
}
