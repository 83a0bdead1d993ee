// Stand-in for the commercial WPF data grid (assembly Xceed.Wpf.DataGrid.v7.0): grouping. The
// rows are grouped by the GroupDescriptions of the grid's items, shown under group headers that
// fold, and listed in a group-by panel that takes column headers dropped on it. Only what the
// program uses is here.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace Xceed.Wpf.DataGrid
{
    /// <summary>
    /// Groups the rows by the value of one item property.
    /// </summary>
    public class DataGridGroupDescription : PropertyGroupDescription
    {
        public DataGridGroupDescription(string propertyName)
            : base(propertyName)
        {
        }
    }

    /// <summary>
    /// One grouping level of the grid: the grouped field and the title of its column.
    /// </summary>
    public class GroupLevelDescription
    {
        internal GroupLevelDescription(string fieldName, object title)
        {
            FieldName = fieldName;
            Title = title;
        }

        public string FieldName { get; }

        public object Title { get; }
    }

    public class GroupLevelDescriptionCollection : ReadOnlyObservableCollection<GroupLevelDescription>
    {
        internal GroupLevelDescriptionCollection(ObservableCollection<GroupLevelDescription> list)
            : base(list)
        {
        }
    }

    /// <summary>
    /// The grid's settings for its groups: whether a group starts with its rows shown.
    /// </summary>
    public class GroupConfiguration : DependencyObject
    {
        public static readonly DependencyProperty InitiallyExpandedProperty =
            DependencyProperty.Register("InitiallyExpanded", typeof(bool), typeof(GroupConfiguration), new PropertyMetadata(true));

        public bool InitiallyExpanded
        {
            get { return (bool)GetValue(InitiallyExpandedProperty); }
            set { SetValue(InitiallyExpandedProperty, value); }
        }
    }

    /// <summary>
    /// A group of rows: the grouped value, the groups it lies in (outermost first) and whether
    /// its rows are shown. Folding or unfolding it raises the grid's GroupCollapsed or
    /// GroupExpanded event.
    /// </summary>
    public class Group : INotifyPropertyChanged
    {
        private readonly DataGridControl grid;
        private readonly CollectionViewGroup group;
        private bool isExpanded = true;

        internal Group(DataGridControl grid, CollectionViewGroup group, IList<Group> parentGroups)
        {
            this.grid = grid;
            this.group = group;
            isExpanded = grid.DefaultGroupConfiguration == null || grid.DefaultGroupConfiguration.InitiallyExpanded;
            ParentGroups = new ReadOnlyCollection<Group>(parentGroups);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public object Value
        {
            get { return group.Name; }
        }

        public IList<Group> ParentGroups { get; }

        public bool IsExpanded
        {
            get { return isExpanded; }
            set
            {
                if (isExpanded != value)
                {
                    isExpanded = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsExpanded"));
                    grid.OnGroupExpansionChanged(this);
                }
            }
        }
    }

    public class GroupExpansionChangedEventArgs : RoutedEventArgs
    {
        internal GroupExpansionChangedEventArgs(RoutedEvent routedEvent, object source, Group group)
            : base(routedEvent, source)
        {
            Group = group;
        }

        public Group Group { get; }
    }

    /// <summary>
    /// The header above the rows of a group (its DataContext is the CollectionViewGroup). The
    /// toggle in it folds the group.
    /// </summary>
    public class GroupHeaderControl : ContentControl
    {
        private static readonly DependencyPropertyKey GroupPropertyKey =
            DependencyProperty.RegisterReadOnly("Group", typeof(Group), typeof(GroupHeaderControl), new PropertyMetadata(null));
        public static readonly DependencyProperty GroupProperty = GroupPropertyKey.DependencyProperty;

        static GroupHeaderControl()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(GroupHeaderControl), new FrameworkPropertyMetadata(typeof(GroupHeaderControl)));
        }

        public Group Group
        {
            get { return (Group)GetValue(GroupProperty); }
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property == DataContextProperty || e.Property == DataGridControl.ParentGridProperty)
            {
                DataGridControl grid = DataGridControl.GetParentGrid(this);
                CollectionViewGroup group = DataContext as CollectionViewGroup;
                SetValue(GroupPropertyKey, grid != null && group != null ? grid.GetGroup(group) : null);
            }
        }
    }

    /// <summary>
    /// The group-by panel: one GroupByItem for each grouping level of the grid, and
    /// NoGroupContent while there is none. A column header dropped on it groups the rows by that
    /// column.
    /// </summary>
    public class GroupByControl : ItemsControl
    {
        public static readonly DependencyProperty NoGroupContentProperty =
            DependencyProperty.Register("NoGroupContent", typeof(object), typeof(GroupByControl), new PropertyMetadata(null));

        static GroupByControl()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(GroupByControl), new FrameworkPropertyMetadata(typeof(GroupByControl)));
        }

        public GroupByControl()
        {
            AllowDrop = true;
        }

        public object NoGroupContent
        {
            get { return GetValue(NoGroupContentProperty); }
            set { SetValue(NoGroupContentProperty, value); }
        }

        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            return item is GroupByItem;
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new GroupByItem();
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property == DataGridControl.ParentGridProperty)
            {
                DataGridControl grid = (DataGridControl)e.NewValue;
                ItemsSource = grid != null ? grid.GroupLevelDescriptions : null;
            }
        }

        protected override void OnDragOver(DragEventArgs e)
        {
            base.OnDragOver(e);
            e.Effects = DroppedColumn(e) != null ? DragDropEffects.Move : DragDropEffects.None;
            e.Handled = true;
        }

        protected override void OnDrop(DragEventArgs e)
        {
            base.OnDrop(e);
            ColumnBase column = DroppedColumn(e);
            if (column != null)
            {
                column.Owner.Items.GroupDescriptions.Add(new DataGridGroupDescription(column.FieldName));
                e.Handled = true;
            }
        }

        /// <summary>
        /// The column of a header dragged from this grid that may group and does not yet.
        /// </summary>
        private ColumnBase DroppedColumn(DragEventArgs e)
        {
            ColumnBase column = e.Data.GetData(typeof(ColumnBase)) as ColumnBase;
            DataGridControl grid = DataGridControl.GetParentGrid(this);
            if (column == null || grid == null || column.Owner != grid || !column.AllowGroup)
            {
                return null;
            }
            foreach (GroupLevelDescription level in grid.GroupLevelDescriptions)
            {
                if (level.FieldName == column.FieldName)
                {
                    return null;
                }
            }
            return column;
        }
    }

    /// <summary>
    /// One grouping level in the group-by panel; its Content is the GroupLevelDescription.
    /// </summary>
    public class GroupByItem : ContentControl
    {
        private static readonly DependencyPropertyKey IsPressedPropertyKey =
            DependencyProperty.RegisterReadOnly("IsPressed", typeof(bool), typeof(GroupByItem), new PropertyMetadata(false));
        public static readonly DependencyProperty IsPressedProperty = IsPressedPropertyKey.DependencyProperty;

        static GroupByItem()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(GroupByItem), new FrameworkPropertyMetadata(typeof(GroupByItem)));
        }

        public GroupByItem()
        {
            // Handled last, after the MouseLeftButtonUp handlers, which still see IsPressed.
            AddHandler(MouseUpEvent, new MouseButtonEventHandler(OnMouseUpDone), true);
        }

        /// <summary>
        /// True from a left press on the item until the button is released.
        /// </summary>
        public bool IsPressed
        {
            get { return (bool)GetValue(IsPressedProperty); }
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            SetValue(IsPressedPropertyKey, true);
            CaptureMouse();
        }

        private void OnMouseUpDone(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                SetValue(IsPressedPropertyKey, false);
                ReleaseMouseCapture();
            }
        }

        protected override void OnLostMouseCapture(MouseEventArgs e)
        {
            base.OnLostMouseCapture(e);
            SetValue(IsPressedPropertyKey, false);
        }
    }
}
