// Stand-in for the commercial WPF data grid (assembly Xceed.Wpf.DataGrid.v7.0): the columns of
// DataGridControl, their widths and the column collection. Only what the program uses is here.
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace Xceed.Wpf.DataGrid
{
    /// <summary>
    /// A column of the grid. FieldName names the item property the column shows. VisiblePosition
    /// orders the columns: set on a column of a grid, it moves the column to that place and the
    /// columns are numbered again from 0.
    /// </summary>
    public abstract class ColumnBase : DependencyObject
    {
        public static readonly DependencyProperty FieldNameProperty = Register("FieldName", typeof(string), null);
        public static readonly DependencyProperty TitleProperty = Register("Title", typeof(object), null);
        public static readonly DependencyProperty VisibleProperty = Register("Visible", typeof(bool), true);
        public static readonly DependencyProperty VisiblePositionProperty = Register("VisiblePosition", typeof(int), -1);
        public static readonly DependencyProperty WidthProperty = Register("Width", typeof(ColumnWidth), new ColumnWidth(125, false));
        public static readonly DependencyProperty MinWidthProperty = Register("MinWidth", typeof(double), 0.0);
        public static readonly DependencyProperty AllowGroupProperty = Register("AllowGroup", typeof(bool), true);
        public static readonly DependencyProperty ShowInColumnChooserProperty = Register("ShowInColumnChooser", typeof(bool), true);
        public static readonly DependencyProperty ReadOnlyProperty = Register("ReadOnly", typeof(bool), false);
        public static readonly DependencyProperty TagProperty = Register("Tag", typeof(object), null);
        public static readonly DependencyProperty ForegroundProperty = Register("Foreground", typeof(Brush), null);
        public static readonly DependencyProperty CellContentTemplateProperty = Register("CellContentTemplate", typeof(DataTemplate), null);
        public static readonly DependencyProperty CellEditorProperty = Register("CellEditor", typeof(CellEditor), null);

        private static readonly DependencyPropertyKey ActualWidthPropertyKey =
            DependencyProperty.RegisterReadOnly("ActualWidth", typeof(double), typeof(ColumnBase), new PropertyMetadata(0.0));
        public static readonly DependencyProperty ActualWidthProperty = ActualWidthPropertyKey.DependencyProperty;

        private static readonly DependencyPropertyKey IsLastVisiblePropertyKey =
            DependencyProperty.RegisterReadOnly("IsLastVisible", typeof(bool), typeof(ColumnBase), new PropertyMetadata(false));
        public static readonly DependencyProperty IsLastVisibleProperty = IsLastVisiblePropertyKey.DependencyProperty;

        private static DependencyProperty Register(string name, Type type, object defaultValue)
        {
            return DependencyProperty.Register(name, type, typeof(ColumnBase), new PropertyMetadata(defaultValue, OnColumnPropertyChanged));
        }

        private static void OnColumnPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ColumnBase column = (ColumnBase)d;
            if (column.Owner != null)
            {
                column.Owner.OnColumnChanged(column, e.Property);
            }
        }

        /// <summary>
        /// The grid whose Columns hold this column, or null.
        /// </summary>
        internal DataGridControl Owner { get; set; }

        public string FieldName
        {
            get { return (string)GetValue(FieldNameProperty); }
            set { SetValue(FieldNameProperty, value); }
        }

        public object Title
        {
            get { return GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }

        public bool Visible
        {
            get { return (bool)GetValue(VisibleProperty); }
            set { SetValue(VisibleProperty, value); }
        }

        /// <summary>
        /// The place of the column among all columns, from 0. -1 until the column is placed.
        /// </summary>
        public int VisiblePosition
        {
            get { return (int)GetValue(VisiblePositionProperty); }
            set { SetValue(VisiblePositionProperty, value); }
        }

        public ColumnWidth Width
        {
            get { return (ColumnWidth)GetValue(WidthProperty); }
            set { SetValue(WidthProperty, value); }
        }

        public double MinWidth
        {
            get { return (double)GetValue(MinWidthProperty); }
            set { SetValue(MinWidthProperty, value); }
        }

        /// <summary>
        /// The width the grid gives the column: Width (a share of the free space for a star
        /// width), never less than MinWidth.
        /// </summary>
        public double ActualWidth
        {
            get { return (double)GetValue(ActualWidthProperty); }
            internal set { SetValue(ActualWidthPropertyKey, value); }
        }

        /// <summary>
        /// True for the rightmost visible column.
        /// </summary>
        public bool IsLastVisible
        {
            get { return (bool)GetValue(IsLastVisibleProperty); }
            internal set { SetValue(IsLastVisiblePropertyKey, value); }
        }

        /// <summary>
        /// Whether a header dropped on the group-by panel groups the rows by this column.
        /// </summary>
        public bool AllowGroup
        {
            get { return (bool)GetValue(AllowGroupProperty); }
            set { SetValue(AllowGroupProperty, value); }
        }

        public bool ShowInColumnChooser
        {
            get { return (bool)GetValue(ShowInColumnChooserProperty); }
            set { SetValue(ShowInColumnChooserProperty, value); }
        }

        public bool ReadOnly
        {
            get { return (bool)GetValue(ReadOnlyProperty); }
            set { SetValue(ReadOnlyProperty, value); }
        }

        public object Tag
        {
            get { return GetValue(TagProperty); }
            set { SetValue(TagProperty, value); }
        }

        /// <summary>
        /// The text colour of the column's cells; null keeps the row's colour.
        /// </summary>
        public Brush Foreground
        {
            get { return (Brush)GetValue(ForegroundProperty); }
            set { SetValue(ForegroundProperty, value); }
        }

        /// <summary>
        /// Shows the whole item in each cell of the column. Without it a cell shows the value of
        /// FieldName.
        /// </summary>
        public DataTemplate CellContentTemplate
        {
            get { return (DataTemplate)GetValue(CellContentTemplateProperty); }
            set { SetValue(CellContentTemplateProperty, value); }
        }

        public CellEditor CellEditor
        {
            get { return (CellEditor)GetValue(CellEditorProperty); }
            set { SetValue(CellEditorProperty, value); }
        }
    }

    public class Column : ColumnBase
    {
    }

    /// <summary>
    /// The template a cell edits its value with. The grids of the program are read-only, so the
    /// grid keeps the template and never opens an editor.
    /// </summary>
    public class CellEditor : DependencyObject
    {
        public DataTemplate EditTemplate { get; set; }
    }

    /// <summary>
    /// A column width: pixels, or "*" ("2*" …) for a share of the width the other columns leave.
    /// </summary>
    [TypeConverter(typeof(ColumnWidthConverter))]
    public struct ColumnWidth
    {
        internal ColumnWidth(double value, bool isStar)
        {
            Value = value;
            IsStar = isStar;
        }

        internal double Value { get; }

        internal bool IsStar { get; }

        public static implicit operator ColumnWidth(double value)
        {
            return new ColumnWidth(value, false);
        }
    }

    public class ColumnWidthConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return sourceType == typeof(string) || sourceType == typeof(double) || base.CanConvertFrom(context, sourceType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            if (value is double)
            {
                return new ColumnWidth((double)value, false);
            }
            string text = value as string;
            if (text == null)
            {
                return base.ConvertFrom(context, culture, value);
            }
            text = text.Trim();
            if (text.EndsWith("*"))
            {
                string factor = text.Substring(0, text.Length - 1);
                return new ColumnWidth(factor.Length == 0 ? 1 : double.Parse(factor, CultureInfo.InvariantCulture), true);
            }
            return new ColumnWidth(double.Parse(text, CultureInfo.InvariantCulture), false);
        }
    }

    /// <summary>
    /// The columns of a grid, also found by field name.
    /// </summary>
    public class ColumnCollection : ObservableCollection<ColumnBase>
    {
        internal ColumnCollection()
        {
        }

        /// <summary>
        /// The first column with this field name, or null.
        /// </summary>
        public ColumnBase this[string fieldName]
        {
            get { return this.FirstOrDefault(column => column.FieldName == fieldName); }
        }
    }
}
