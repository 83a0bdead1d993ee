// Stand-in for the commercial WPF data grid (assembly Xceed.Wpf.DataGrid.v7.0): the rows and
// cells of DataGridControl, the data rows and the column header row. Only what the program uses
// is here.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Xceed.Wpf.DataGrid.Views;

namespace Xceed.Wpf.DataGrid
{
    /// <summary>
    /// A row of cells, one for each visible column of the grid it is in, in the template part
    /// PART_CellsHost.
    /// </summary>
    public abstract class Row : Control
    {
        private Panel cellsHost;

        internal Panel CellsHost
        {
            get { return cellsHost; }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            cellsHost = GetTemplateChild("PART_CellsHost") as Panel;
            Build();
        }

        /// <summary>
        /// Makes the cells again from the grid's visible columns and view.
        /// </summary>
        internal void Build()
        {
            DataGridControl grid = DataGridControl.GetParentGrid(this);
            if (cellsHost == null || grid == null)
            {
                return;
            }
            cellsHost.Children.Clear();
            foreach (ColumnBase column in grid.VisibleColumns)
            {
                Cell cell = CreateCell(column);
                cell.ParentRow = this;
                cell.SetBinding(WidthProperty, new Binding("ActualWidth") { Source = column });
                cellsHost.Children.Add(cell);
            }
            ApplyView(grid, grid.View);
        }

        internal abstract Cell CreateCell(ColumnBase column);

        internal virtual void ApplyView(DataGridControl grid, TableflowView view)
        {
        }
    }

    /// <summary>
    /// The row of one item. Its DataContext is the item.
    /// </summary>
    public class DataRow : Row
    {
        private static readonly DependencyPropertyKey IsSelectedPropertyKey =
            DependencyProperty.RegisterReadOnly("IsSelected", typeof(bool), typeof(DataRow), new PropertyMetadata(false));
        public static readonly DependencyProperty IsSelectedProperty = IsSelectedPropertyKey.DependencyProperty;

        static DataRow()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(DataRow), new FrameworkPropertyMetadata(typeof(DataRow)));
        }

        /// <summary>
        /// The item the row shows.
        /// </summary>
        internal object Item { get; set; }

        public bool IsSelected
        {
            get { return (bool)GetValue(IsSelectedProperty); }
            internal set { SetValue(IsSelectedPropertyKey, value); }
        }

        internal override Cell CreateCell(ColumnBase column)
        {
            return new DataCell(column);
        }

        internal override void ApplyView(DataGridControl grid, TableflowView view)
        {
            double rowLine = view != null ? view.HorizontalGridLineThickness : 0;
            double columnLine = view != null ? view.VerticalGridLineThickness : 0;
            BorderThickness = new Thickness(0, 0, 0, rowLine);
            foreach (UIElement cell in CellsHost.Children)
            {
                ((Cell)cell).BorderThickness = new Thickness(0, 0, columnLine, 0);
            }
            if (view != null && !double.IsNaN(view.ContainerHeight))
            {
                Height = view.ContainerHeight;
            }
            else
            {
                ClearValue(HeightProperty);
            }
        }

        /// <summary>
        /// A left click selects the row: alone, with Ctrl added or taken away, with Shift the rows
        /// from the last clicked one.
        /// </summary>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            DataGridControl grid = DataGridControl.GetParentGrid(this);
            if (grid != null && Item != null)
            {
                grid.OnRowClicked(this);
                e.Handled = true;
            }
        }
    }

    /// <summary>
    /// The row of column headers. A click on a header sorts by its column while AllowSort is true.
    /// </summary>
    public class ColumnManagerRow : Row
    {
        public static readonly DependencyProperty AllowSortProperty =
            DependencyProperty.Register("AllowSort", typeof(bool), typeof(ColumnManagerRow), new PropertyMetadata(true));

        static ColumnManagerRow()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(ColumnManagerRow), new FrameworkPropertyMetadata(typeof(ColumnManagerRow)));
        }

        public bool AllowSort
        {
            get { return (bool)GetValue(AllowSortProperty); }
            set { SetValue(AllowSortProperty, value); }
        }

        internal override Cell CreateCell(ColumnBase column)
        {
            return new ColumnManagerCell(column);
        }

        internal override void ApplyView(DataGridControl grid, TableflowView view)
        {
            SetHorizontalOffset(grid.HorizontalOffset);
        }

        /// <summary>
        /// The headers follow the rows when those scroll sideways.
        /// </summary>
        internal void SetHorizontalOffset(double offset)
        {
            if (CellsHost != null)
            {
                CellsHost.Margin = new Thickness(-offset, 0, 0, 0);
            }
        }
    }

    /// <summary>
    /// A cell of a row: a data cell or a column header.
    /// </summary>
    public abstract class Cell : ContentControl
    {
        private static readonly DependencyPropertyKey FieldNamePropertyKey =
            DependencyProperty.RegisterReadOnly("FieldName", typeof(string), typeof(Cell), new PropertyMetadata(null));
        public static readonly DependencyProperty FieldNameProperty = FieldNamePropertyKey.DependencyProperty;

        internal Cell(ColumnBase column)
        {
            Column = column;
            SetValue(FieldNamePropertyKey, column.FieldName);
        }

        internal ColumnBase Column { get; }

        internal Row ParentRow { get; set; }

        /// <summary>
        /// The field name of the cell's column.
        /// </summary>
        public string FieldName
        {
            get { return (string)GetValue(FieldNameProperty); }
        }
    }

    /// <summary>
    /// The cell of one item in one column. With the column's CellContentTemplate it shows the
    /// item through that template; otherwise it shows the value of the column's field.
    /// </summary>
    public class DataCell : Cell
    {
        static DataCell()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(DataCell), new FrameworkPropertyMetadata(typeof(DataCell)));
        }

        internal DataCell(ColumnBase column)
            : base(column)
        {
            if (column.CellContentTemplate != null)
            {
                ContentTemplate = column.CellContentTemplate;
                SetBinding(ContentProperty, new Binding());
            }
            else if (!string.IsNullOrEmpty(column.FieldName))
            {
                SetBinding(ContentProperty, new Binding(column.FieldName) { Mode = BindingMode.OneWay });
            }
            if (column.Foreground != null)
            {
                Foreground = column.Foreground;
            }
        }
    }

    /// <summary>
    /// The header of a column; it shows the column's Title. A click (press and release on the
    /// header) sorts by the column, dragging its right edge resizes the column, and dragging the
    /// header drops it on the group-by panel or on another header to move the column there.
    /// </summary>
    public class ColumnManagerCell : Cell
    {
        private const double ResizeMargin = 4;

        private static readonly DependencyPropertyKey IsPressedPropertyKey =
            DependencyProperty.RegisterReadOnly("IsPressed", typeof(bool), typeof(ColumnManagerCell), new PropertyMetadata(false));
        public static readonly DependencyProperty IsPressedProperty = IsPressedPropertyKey.DependencyProperty;

        private bool resizing;
        private Point pressPoint;

        static ColumnManagerCell()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(ColumnManagerCell), new FrameworkPropertyMetadata(typeof(ColumnManagerCell)));
        }

        internal ColumnManagerCell(ColumnBase column)
            : base(column)
        {
            SetBinding(ContentProperty, new Binding("Title") { Source = column, TargetNullValue = column.FieldName });
            AllowDrop = true;
            // Handled last, after the MouseLeftButtonUp handlers, which still see IsPressed.
            AddHandler(MouseUpEvent, new MouseButtonEventHandler(OnMouseUpDone), true);
        }

        /// <summary>
        /// True from a left press on the header until the button is released, unless the press
        /// turns into a resize or a drag.
        /// </summary>
        public bool IsPressed
        {
            get { return (bool)GetValue(IsPressedProperty); }
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            pressPoint = e.GetPosition(this);
            if (pressPoint.X >= ActualWidth - ResizeMargin)
            {
                resizing = true;
            }
            else
            {
                SetValue(IsPressedPropertyKey, true);
            }
            CaptureMouse();
            e.Handled = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            Point point = e.GetPosition(this);
            if (resizing)
            {
                Column.Width = Math.Max(Column.MinWidth, point.X);
                return;
            }
            if (IsPressed && e.LeftButton == MouseButtonState.Pressed &&
                (Math.Abs(point.X - pressPoint.X) > SystemParameters.MinimumHorizontalDragDistance ||
                 Math.Abs(point.Y - pressPoint.Y) > SystemParameters.MinimumVerticalDragDistance))
            {
                SetValue(IsPressedPropertyKey, false);
                ReleaseMouseCapture();
                DragDrop.DoDragDrop(this, new DataObject(typeof(ColumnBase), Column), DragDropEffects.Move);
                return;
            }
            if (!IsPressed)
            {
                Cursor = point.X >= ActualWidth - ResizeMargin ? Cursors.SizeWE : null;
            }
        }

        private void OnMouseUpDone(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left)
            {
                return;
            }
            DataGridControl grid = DataGridControl.GetParentGrid(this);
            ColumnManagerRow row = ParentRow as ColumnManagerRow;
            if (IsPressed && !e.Handled && grid != null && (row == null || row.AllowSort) &&
                new Rect(RenderSize).Contains(e.GetPosition(this)))
            {
                grid.ToggleSort(Column, (Keyboard.Modifiers & ModifierKeys.Shift) != 0);
            }
            SetValue(IsPressedPropertyKey, false);
            resizing = false;
            ReleaseMouseCapture();
        }

        protected override void OnLostMouseCapture(MouseEventArgs e)
        {
            base.OnLostMouseCapture(e);
            SetValue(IsPressedPropertyKey, false);
            resizing = false;
        }

        protected override void OnDragOver(DragEventArgs e)
        {
            base.OnDragOver(e);
            e.Effects = DroppedColumn(e) != null ? DragDropEffects.Move : DragDropEffects.None;
            e.Handled = true;
        }

        /// <summary>
        /// A header dropped here takes this column's place.
        /// </summary>
        protected override void OnDrop(DragEventArgs e)
        {
            base.OnDrop(e);
            ColumnBase dropped = DroppedColumn(e);
            if (dropped != null)
            {
                dropped.VisiblePosition = Column.VisiblePosition;
                e.Handled = true;
            }
        }

        private ColumnBase DroppedColumn(DragEventArgs e)
        {
            ColumnBase dropped = e.Data.GetData(typeof(ColumnBase)) as ColumnBase;
            return dropped != null && dropped != Column && dropped.Owner == Column.Owner ? dropped : null;
        }
    }
}
