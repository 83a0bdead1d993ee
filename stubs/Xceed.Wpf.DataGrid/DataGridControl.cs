// Stand-in for the commercial WPF data grid (assembly Xceed.Wpf.DataGrid.v7.0): the grid control.
// It shows its items as rows of cells under header rows, selects rows with the mouse and the
// keyboard, sorts by a clicked column header and groups the rows. Only what the program uses is
// here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Xceed.Wpf.DataGrid.Views;

namespace Xceed.Wpf.DataGrid
{
    /// <summary>
    /// Shows the items as DataRows under fixed header rows, and keeps the columns, selection,
    /// sorting and grouping in step with them. Column changes come back through OnColumnChanged and
    /// end in UpdateColumns, UpdateWidths or BuildRows. The selection is held in selectedItems and
    /// changed only through Select, which also sets SelectedItem, SelectedIndex and the rows'
    /// IsSelected. Mouse clicks, keys and typed text all reach Select, and CurrentItem moves with
    /// them.
    /// </summary>
    public delegate void DataGridSelectionChangedEventHandler(object sender, DataGridSelectionChangedEventArgs e);

    /// <summary>
    /// A grid of items: one DataRow for each item, one cell for each visible column. The rows of
    /// the view's FixedHeaders (group-by panel, column headers) stand above them.
    /// </summary>
    public class DataGridControl : ItemsControl
    {
        /// <summary>
        /// The grid an element lies in; every element under a grid inherits it.
        /// </summary>
        internal static readonly DependencyProperty ParentGridProperty = DependencyProperty.RegisterAttached(
            "ParentGrid", typeof(DataGridControl), typeof(DataGridControl),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits, OnParentGridChanged));

        /// <summary>
        /// ReadOnly is only stored and nothing reads it, so cells are never edited whatever its
        /// value; in Xceed, only a true value keeps the cells from being edited.
        /// </summary>
        public static readonly DependencyProperty ReadOnlyProperty =
            DependencyProperty.Register("ReadOnly", typeof(bool), typeof(DataGridControl), new PropertyMetadata(false));

        public static readonly DependencyProperty AutoCreateColumnsProperty =
            DependencyProperty.Register("AutoCreateColumns", typeof(bool), typeof(DataGridControl), new PropertyMetadata(true));

        public static readonly DependencyProperty AlternatingRowBackgroundProperty =
            DependencyProperty.Register("AlternatingRowBackground", typeof(Brush), typeof(DataGridControl), new PropertyMetadata(null));

        public static readonly DependencyProperty DefaultGroupConfigurationProperty =
            DependencyProperty.Register("DefaultGroupConfiguration", typeof(GroupConfiguration), typeof(DataGridControl), new PropertyMetadata(null));

        public static readonly DependencyProperty ViewProperty =
            DependencyProperty.Register("View", typeof(TableflowView), typeof(DataGridControl), new PropertyMetadata(null, OnViewChanged));

        public static readonly DependencyProperty AllowSearchProperty =
            DependencyProperty.Register("AllowSearch", typeof(bool), typeof(DataGridControl), new PropertyMetadata(true));

        public static readonly DependencyProperty SelectedItemProperty = DependencyProperty.Register(
            "SelectedItem", typeof(object), typeof(DataGridControl),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSelectedItemChanged));

        public static readonly DependencyProperty SelectedIndexProperty = DependencyProperty.Register(
            "SelectedIndex", typeof(int), typeof(DataGridControl),
            new FrameworkPropertyMetadata(-1, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSelectedIndexChanged));

        public static readonly DependencyProperty CurrentItemProperty = DependencyProperty.Register(
            "CurrentItem", typeof(object), typeof(DataGridControl),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnCurrentItemChanged));

        public static readonly RoutedEvent SelectionChangedEvent = EventManager.RegisterRoutedEvent(
            "SelectionChanged", RoutingStrategy.Bubble, typeof(DataGridSelectionChangedEventHandler), typeof(DataGridControl));

        public static readonly RoutedEvent GroupExpandedEvent = EventManager.RegisterRoutedEvent(
            "GroupExpanded", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(DataGridControl));

        public static readonly RoutedEvent GroupCollapsedEvent = EventManager.RegisterRoutedEvent(
            "GroupCollapsed", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(DataGridControl));

        private static readonly ComponentResourceKey GroupItemStyleKey = new ComponentResourceKey(typeof(DataGridControl), "GroupItemStyle");

        private readonly ObservableCollection<ColumnBase> visibleColumns = new ObservableCollection<ColumnBase>();
        private readonly ObservableCollection<GroupLevelDescription> groupLevels = new ObservableCollection<GroupLevelDescription>();
        private readonly List<ColumnBase> attachedColumns = new List<ColumnBase>();
        private readonly List<object> selectedItems = new List<object>();
        private readonly HashSet<Row> rows = new HashSet<Row>();
        private readonly ConditionalWeakTable<CollectionViewGroup, Group> groups = new ConditionalWeakTable<CollectionViewGroup, Group>();
        private bool syncingSelection;
        private bool numberingColumns;
        private object anchorItem;
        private ScrollViewer scrollViewer;
        private Panel fixedHeadersHost;
        private string searchText = "";
        private DateTime lastSearchInput;

        static DataGridControl()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(DataGridControl), new FrameworkPropertyMetadata(typeof(DataGridControl)));
        }

        public DataGridControl()
        {
            SetValue(ParentGridProperty, this);
            Columns = new ColumnCollection();
            Columns.CollectionChanged += OnColumnsChanged;
            VisibleColumns = new ReadOnlyObservableCollection<ColumnBase>(visibleColumns);
            GroupLevelDescriptions = new GroupLevelDescriptionCollection(groupLevels);
            SelectedItems = ArrayList.ReadOnly(selectedItems);
            ((INotifyCollectionChanged)Items.GroupDescriptions).CollectionChanged += (sender, e) => UpdateGroupLevels();
            GroupStyle.Add(new GroupStyle { ContainerStyle = TryFindResource(GroupItemStyleKey) as Style });
            SetCurrentValue(ViewProperty, new TableflowView());
        }

        public event DataGridSelectionChangedEventHandler SelectionChanged
        {
            add { AddHandler(SelectionChangedEvent, value); }
            remove { RemoveHandler(SelectionChangedEvent, value); }
        }

        /// <summary>
        /// Raised with GroupExpansionChangedEventArgs when a group is unfolded.
        /// </summary>
        public event RoutedEventHandler GroupExpanded
        {
            add { AddHandler(GroupExpandedEvent, value); }
            remove { RemoveHandler(GroupExpandedEvent, value); }
        }

        /// <summary>
        /// Raised with GroupExpansionChangedEventArgs when a group is folded.
        /// </summary>
        public event RoutedEventHandler GroupCollapsed
        {
            add { AddHandler(GroupCollapsedEvent, value); }
            remove { RemoveHandler(GroupCollapsedEvent, value); }
        }

        /// <summary>
        /// The grid's cells are not edited: the grid only shows its items.
        /// </summary>
        public bool ReadOnly
        {
            get { return (bool)GetValue(ReadOnlyProperty); }
            set { SetValue(ReadOnlyProperty, value); }
        }

        /// <summary>
        /// When set, a new ItemsSource adds a column for each of its item properties that has
        /// none.
        /// </summary>
        public bool AutoCreateColumns
        {
            get { return (bool)GetValue(AutoCreateColumnsProperty); }
            set { SetValue(AutoCreateColumnsProperty, value); }
        }

        /// <summary>
        /// The background of every second row (with AlternationCount 2).
        /// </summary>
        public Brush AlternatingRowBackground
        {
            get { return (Brush)GetValue(AlternatingRowBackgroundProperty); }
            set { SetValue(AlternatingRowBackgroundProperty, value); }
        }

        public GroupConfiguration DefaultGroupConfiguration
        {
            get { return (GroupConfiguration)GetValue(DefaultGroupConfigurationProperty); }
            set { SetValue(DefaultGroupConfigurationProperty, value); }
        }

        public TableflowView View
        {
            get { return (TableflowView)GetValue(ViewProperty); }
            set { SetValue(ViewProperty, value); }
        }

        public ColumnCollection Columns { get; }

        /// <summary>
        /// The visible columns from left to right.
        /// </summary>
        public ReadOnlyObservableCollection<ColumnBase> VisibleColumns { get; }

        /// <summary>
        /// One entry for each group description of the grid's items.
        /// </summary>
        public GroupLevelDescriptionCollection GroupLevelDescriptions { get; }

        /// <summary>
        /// The first selected item; setting it selects that item alone (null: none).
        /// </summary>
        public object SelectedItem
        {
            get { return GetValue(SelectedItemProperty); }
            set { SetValue(SelectedItemProperty, value); }
        }

        /// <summary>
        /// The selected items, in the order they were selected. It changes as the selection does.
        /// </summary>
        public IList SelectedItems { get; }

        /// <summary>
        /// The index of SelectedItem in the sorted and grouped items, or -1.
        /// </summary>
        public int SelectedIndex
        {
            get { return (int)GetValue(SelectedIndexProperty); }
            set { SetValue(SelectedIndexProperty, value); }
        }

        /// <summary>
        /// The item the keyboard moves from and a Shift click selects from.
        /// </summary>
        public object CurrentItem
        {
            get { return GetValue(CurrentItemProperty); }
            set { SetValue(CurrentItemProperty, value); }
        }

        /// <summary>
        /// When set, typing the start of a value of the first visible column selects the next row
        /// that shows it.
        /// </summary>
        public bool AllowSearch
        {
            get { return (bool)GetValue(AllowSearchProperty); }
            set { SetValue(AllowSearchProperty, value); }
        }

        internal double HorizontalOffset
        {
            get { return scrollViewer != null ? scrollViewer.HorizontalOffset : 0; }
        }

        internal static DataGridControl GetParentGrid(DependencyObject element)
        {
            return (DataGridControl)element.GetValue(ParentGridProperty);
        }

        /// <summary>
        /// Scrolls the row of the item into view. False when the item has no row to show.
        /// </summary>
        public bool BringItemIntoView(object item)
        {
            DataRow row = RowOf(item);
            if (row == null && !IsGrouping)
            {
                VirtualizingPanel panel = FindItemsHost(this) as VirtualizingPanel;
                int index = Items.IndexOf(item);
                if (panel != null && index >= 0)
                {
                    panel.BringIndexIntoViewPublic(index);
                    row = RowOf(item);
                }
            }
            if (row == null)
            {
                return false;
            }
            row.BringIntoView();
            return true;
        }

        protected virtual void OnSelectionChanged(DataGridSelectionChangedEventArgs e)
        {
            RaiseEvent(e);
        }

        // Rows

        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            return item is DataRow;
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new DataRow();
        }

        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            base.PrepareContainerForItemOverride(element, item);
            DataRow row = element as DataRow;
            if (row != null && row != item)
            {
                row.Item = item;
                row.DataContext = item;
                row.IsSelected = selectedItems.Contains(item);
            }
        }

        protected override void ClearContainerForItemOverride(DependencyObject element, object item)
        {
            base.ClearContainerForItemOverride(element, item);
            DataRow row = element as DataRow;
            if (row != null && row != item)
            {
                row.Item = null;
            }
        }

        private static void OnParentGridChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            Row row = d as Row;
            if (row != null)
            {
                ((DataGridControl)e.OldValue)?.rows.Remove(row);
                ((DataGridControl)e.NewValue)?.rows.Add(row);
                row.Build();
            }
        }

        private DataRow RowOf(object item)
        {
            return item == null ? null : rows.OfType<DataRow>().FirstOrDefault(row => row.Item == item);
        }

        private void BuildRows()
        {
            foreach (Row row in rows.ToList())
            {
                row.Build();
            }
        }

        private static Panel FindItemsHost(DependencyObject element)
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(element, i);
                Panel panel = child as Panel;
                if (panel != null && panel.IsItemsHost)
                {
                    return panel;
                }
                panel = FindItemsHost(child);
                if (panel != null)
                {
                    return panel;
                }
            }
            return null;
        }

        // Template and view

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            if (scrollViewer != null)
            {
                scrollViewer.ScrollChanged -= OnScrollChanged;
            }
            scrollViewer = GetTemplateChild("PART_ScrollViewer") as ScrollViewer;
            if (scrollViewer != null)
            {
                scrollViewer.ScrollChanged += OnScrollChanged;
            }
            fixedHeadersHost = GetTemplateChild("PART_FixedHeadersHost") as Panel;
            FillFixedHeaders();
        }

        /// <summary>
        /// Rows do the scrolling (the items panel is the scroll content), so arrow keys reach the
        /// grid and not the scroll viewer.
        /// </summary>
        protected override bool HandlesScrolling
        {
            get { return true; }
        }

        private void OnScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (e.ViewportWidthChange != 0)
            {
                UpdateWidths();
            }
            if (e.HorizontalChange != 0)
            {
                foreach (ColumnManagerRow row in rows.OfType<ColumnManagerRow>())
                {
                    row.SetHorizontalOffset(e.HorizontalOffset);
                }
            }
        }

        private static void OnViewChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            DataGridControl grid = (DataGridControl)d;
            TableflowView oldView = (TableflowView)e.OldValue;
            TableflowView newView = (TableflowView)e.NewValue;
            if (oldView != null)
            {
                oldView.Changed -= grid.OnViewPropertyChanged;
                oldView.FixedHeaders.CollectionChanged -= grid.OnFixedHeadersChanged;
            }
            if (newView != null)
            {
                newView.Changed += grid.OnViewPropertyChanged;
                newView.FixedHeaders.CollectionChanged += grid.OnFixedHeadersChanged;
            }
            grid.FillFixedHeaders();
            grid.BuildRows();
        }

        private void OnViewPropertyChanged(object sender, EventArgs e)
        {
            BuildRows();
        }

        private void OnFixedHeadersChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            FillFixedHeaders();
        }

        /// <summary>
        /// Puts the rows of the view's FixedHeaders above the data rows, or a column header row
        /// when it has none.
        /// </summary>
        private void FillFixedHeaders()
        {
            if (fixedHeadersHost == null)
            {
                return;
            }
            fixedHeadersHost.Children.Clear();
            TableflowView view = View;
            if (view == null || view.FixedHeaders.Count == 0)
            {
                fixedHeadersHost.Children.Add(new ColumnManagerRow());
                return;
            }
            foreach (DataTemplate template in view.FixedHeaders)
            {
                fixedHeadersHost.Children.Add(new ContentPresenter { ContentTemplate = template });
            }
        }

        // Columns

        private void OnColumnsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            foreach (ColumnBase column in attachedColumns.Where(column => !Columns.Contains(column)))
            {
                column.Owner = null;
            }
            foreach (ColumnBase column in Columns)
            {
                column.Owner = this;
            }
            attachedColumns.Clear();
            attachedColumns.AddRange(Columns);
            if (IsInitialized && e.NewItems != null)
            {
                foreach (ColumnBase column in e.NewItems)
                {
                    PlaceColumn(column);
                }
            }
            UpdateColumns();
        }

        /// <summary>
        /// The columns of the XAML are numbered once all are read, in the order of their
        /// VisiblePosition.
        /// </summary>
        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            NumberColumns(OrderedColumns());
            UpdateColumns();
        }

        internal void OnColumnChanged(ColumnBase column, DependencyProperty property)
        {
            if (numberingColumns)
            {
                return;
            }
            if (property == ColumnBase.VisiblePositionProperty)
            {
                PlaceColumn(column);
                UpdateColumns();
            }
            else if (property == ColumnBase.VisibleProperty)
            {
                UpdateColumns();
            }
            else if (property == ColumnBase.WidthProperty || property == ColumnBase.MinWidthProperty)
            {
                UpdateWidths();
            }
            else if (property == ColumnBase.FieldNameProperty || property == ColumnBase.CellContentTemplateProperty ||
                     property == ColumnBase.ForegroundProperty)
            {
                BuildRows();
            }
            else if (property == ColumnBase.TitleProperty)
            {
                UpdateGroupLevels();
            }
        }

        /// <summary>
        /// All columns by VisiblePosition (unplaced ones last), ties in collection order.
        /// </summary>
        private List<ColumnBase> OrderedColumns()
        {
            return Columns.Select((column, index) => new { column, index })
                .OrderBy(entry => entry.column.VisiblePosition < 0 ? int.MaxValue : entry.column.VisiblePosition)
                .ThenBy(entry => entry.index)
                .Select(entry => entry.column)
                .ToList();
        }

        /// <summary>
        /// Moves the column to its VisiblePosition (the end when it has none) among the others.
        /// </summary>
        private void PlaceColumn(ColumnBase column)
        {
            if (!IsInitialized)
            {
                return;
            }
            List<ColumnBase> ordered = OrderedColumns();
            ordered.Remove(column);
            int position = column.VisiblePosition < 0 ? ordered.Count : Math.Min(column.VisiblePosition, ordered.Count);
            ordered.Insert(position, column);
            NumberColumns(ordered);
        }

        private void NumberColumns(List<ColumnBase> ordered)
        {
            numberingColumns = true;
            try
            {
                for (int i = 0; i < ordered.Count; i++)
                {
                    ordered[i].VisiblePosition = i;
                }
            }
            finally
            {
                numberingColumns = false;
            }
        }

        /// <summary>
        /// Finds the visible columns again and, when they changed, makes the rows again.
        /// </summary>
        private void UpdateColumns()
        {
            List<ColumnBase> visible = OrderedColumns().Where(column => column.Visible).ToList();
            foreach (ColumnBase column in Columns)
            {
                column.IsLastVisible = visible.Count > 0 && column == visible[visible.Count - 1];
            }
            UpdateWidths();
            if (!visible.SequenceEqual(visibleColumns))
            {
                visibleColumns.Clear();
                foreach (ColumnBase column in visible)
                {
                    visibleColumns.Add(column);
                }
                BuildRows();
            }
            UpdateGroupLevels();
        }

        /// <summary>
        /// Gives each visible column its width. Star columns share what the others leave of the
        /// viewport, in proportion to their factors.
        /// </summary>
        private void UpdateWidths()
        {
            double available = scrollViewer != null ? scrollViewer.ViewportWidth : 0;
            double fixedWidth = 0;
            double stars = 0;
            foreach (ColumnBase column in visibleColumns)
            {
                if (column.Width.IsStar)
                {
                    stars += column.Width.Value;
                }
                else
                {
                    fixedWidth += Math.Max(column.MinWidth, column.Width.Value);
                }
            }
            double starWidth = stars > 0 ? Math.Max(0, available - fixedWidth) / stars : 0;
            foreach (ColumnBase column in visibleColumns)
            {
                double width = column.Width.IsStar ? starWidth * column.Width.Value : column.Width.Value;
                column.ActualWidth = Math.Max(column.MinWidth, width);
            }
        }

        protected override void OnItemsSourceChanged(IEnumerable oldValue, IEnumerable newValue)
        {
            base.OnItemsSourceChanged(oldValue, newValue);
            if (AutoCreateColumns && newValue != null)
            {
                DataGridCollectionViewBase view = newValue as DataGridCollectionViewBase;
                // Columns are made only for a DataGridCollectionViewBase or ITypedList source; any
                // other source, such as a plain list of objects, gives no columns in this stub,
                // while Xceed also creates columns from the properties of such items.
                IEnumerable<string> names = view != null
                    ? view.ItemProperties.Select(property => property.Name)
                    : (newValue is ITypedList
                        ? ((ITypedList)newValue).GetItemProperties(null).Cast<PropertyDescriptor>().Select(property => property.Name)
                        : Enumerable.Empty<string>());
                foreach (string name in names.ToList())
                {
                    if (Columns[name] == null)
                    {
                        Columns.Add(new Column { FieldName = name, Title = name });
                    }
                }
            }
            UpdateGroupLevels();
        }

        // Sorting and grouping

        /// <summary>
        /// A header click: the column's sort goes ascending, descending, then off. Without
        /// addToSort the column becomes the only sort.
        /// </summary>
        internal void ToggleSort(ColumnBase column, bool addToSort)
        {
            SortDescriptionCollection sorts = Items.SortDescriptions;
            int index = -1;
            for (int i = 0; i < sorts.Count; i++)
            {
                if (sorts[i].PropertyName == column.FieldName)
                {
                    index = i;
                    break;
                }
            }
            ListSortDirection? direction = index < 0 ? ListSortDirection.Ascending
                : sorts[index].Direction == ListSortDirection.Ascending ? ListSortDirection.Descending : (ListSortDirection?)null;
            using (Items.DeferRefresh())
            {
                if (!addToSort)
                {
                    sorts.Clear();
                    index = 0;
                }
                else if (index >= 0)
                {
                    sorts.RemoveAt(index);
                }
                else
                {
                    index = sorts.Count;
                }
                if (direction.HasValue)
                {
                    sorts.Insert(index, new SortDescription(column.FieldName, direction.Value));
                }
            }
        }

        private void UpdateGroupLevels()
        {
            groupLevels.Clear();
            foreach (GroupDescription description in Items.GroupDescriptions)
            {
                string fieldName = description is PropertyGroupDescription ? ((PropertyGroupDescription)description).PropertyName : null;
                ColumnBase column = fieldName != null ? Columns[fieldName] : null;
                groupLevels.Add(new GroupLevelDescription(fieldName, column != null && column.Title != null ? column.Title : fieldName));
            }
        }

        /// <summary>
        /// The one Group of a CollectionViewGroup, with the groups it lies in.
        /// </summary>
        internal Group GetGroup(CollectionViewGroup viewGroup)
        {
            Group group;
            if (groups.TryGetValue(viewGroup, out group))
            {
                return group;
            }
            List<CollectionViewGroup> path = new List<CollectionViewGroup>();
            FindGroupPath(Items.Groups, viewGroup, path);
            group = new Group(this, viewGroup, path.Select(GetGroup).ToList());
            groups.Add(viewGroup, group);
            return group;
        }

        private static bool FindGroupPath(IEnumerable level, CollectionViewGroup target, List<CollectionViewGroup> path)
        {
            if (level == null)
            {
                return false;
            }
            foreach (object entry in level)
            {
                CollectionViewGroup group = entry as CollectionViewGroup;
                if (group == null)
                {
                    return false;
                }
                if (group == target)
                {
                    return true;
                }
                path.Add(group);
                if (FindGroupPath(group.Items, target, path))
                {
                    return true;
                }
                path.RemoveAt(path.Count - 1);
            }
            return false;
        }

        internal void OnGroupExpansionChanged(Group group)
        {
            RaiseEvent(new GroupExpansionChangedEventArgs(group.IsExpanded ? GroupExpandedEvent : GroupCollapsedEvent, this, group));
        }

        // Selection

        private static void OnSelectedItemChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            DataGridControl grid = (DataGridControl)d;
            if (!grid.syncingSelection)
            {
                grid.Select(e.NewValue != null && grid.Items.Contains(e.NewValue) ? new[] { e.NewValue } : new object[0]);
            }
        }

        private static void OnSelectedIndexChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            DataGridControl grid = (DataGridControl)d;
            int index = (int)e.NewValue;
            if (!grid.syncingSelection)
            {
                grid.Select(index >= 0 && index < grid.Items.Count ? new[] { grid.Items[index] } : new object[0]);
            }
        }

        private static void OnCurrentItemChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            DataGridControl grid = (DataGridControl)d;
            if (e.NewValue != null)
            {
                grid.anchorItem = e.NewValue;
                if (grid.IsKeyboardFocusWithin)
                {
                    grid.RowOf(e.NewValue)?.Focus();
                }
            }
        }

        /// <summary>
        /// Makes these items the selection, then updates SelectedItem, SelectedIndex and the
        /// rows and raises SelectionChanged when the selection changed.
        /// </summary>
        private void Select(IEnumerable<object> items)
        {
            List<object> next = items.Distinct().ToList();
            HashSet<object> nextSet = new HashSet<object>(next);
            HashSet<object> previousSet = new HashSet<object>(selectedItems);
            List<object> removed = selectedItems.Where(item => !nextSet.Contains(item)).ToList();
            bool added = next.Any(item => !previousSet.Contains(item));
            selectedItems.Clear();
            selectedItems.AddRange(next);
            SyncSelectedItem();
            foreach (DataRow row in rows.OfType<DataRow>())
            {
                row.IsSelected = row.Item != null && nextSet.Contains(row.Item);
            }
            if (removed.Count > 0 || added)
            {
                OnSelectionChanged(new DataGridSelectionChangedEventArgs(SelectionChangedEvent, this,
                    new List<SelectionInfo> { new SelectionInfo(removed) }));
            }
        }

        private void SyncSelectedItem()
        {
            object first = selectedItems.Count > 0 ? selectedItems[0] : null;
            syncingSelection = true;
            try
            {
                SetCurrentValue(SelectedItemProperty, first);
                SetCurrentValue(SelectedIndexProperty, first != null ? Items.IndexOf(first) : -1);
            }
            finally
            {
                syncingSelection = false;
            }
        }

        /// <summary>
        /// Items that leave the grid leave the selection; SelectedIndex follows the new order.
        /// </summary>
        protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
        {
            base.OnItemsChanged(e);
            if (selectedItems.Count > 0 && e.Action != NotifyCollectionChangedAction.Add && e.Action != NotifyCollectionChangedAction.Move)
            {
                HashSet<object> present = new HashSet<object>(Items.Cast<object>());
                if (selectedItems.Any(item => !present.Contains(item)))
                {
                    Select(selectedItems.Where(present.Contains).ToList());
                }
                if (CurrentItem != null && !present.Contains(CurrentItem))
                {
                    SetCurrentValue(CurrentItemProperty, null);
                }
            }
            SyncSelectedItem();
        }

        internal void OnRowClicked(DataRow row)
        {
            object item = row.Item;
            ModifierKeys modifiers = Keyboard.Modifiers;
            if ((modifiers & ModifierKeys.Shift) != 0 && anchorItem != null)
            {
                SelectRange(anchorItem, item);
            }
            else if ((modifiers & ModifierKeys.Control) != 0)
            {
                Select(selectedItems.Contains(item) ? selectedItems.Where(selected => selected != item).ToList() : selectedItems.Concat(new[] { item }).ToList());
                anchorItem = item;
            }
            else
            {
                Select(new[] { item });
                anchorItem = item;
            }
            object anchor = anchorItem;
            CurrentItem = item;
            anchorItem = anchor;
            row.Focus();
        }

        private void SelectRange(object from, object to)
        {
            int start = Items.IndexOf(from);
            int end = Items.IndexOf(to);
            if (start < 0)
            {
                start = end;
            }
            List<object> range = new List<object>();
            for (int i = Math.Min(start, end); i <= Math.Max(start, end); i++)
            {
                range.Add(Items[i]);
            }
            Select(range);
        }

        /// <summary>
        /// Arrow keys, Page Up/Down, Home and End move the current row and select it (with Shift
        /// the rows from the anchor, with Ctrl nothing); Ctrl+A selects all rows.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            int count = Items.Count;
            if (e.Handled || count == 0)
            {
                return;
            }
            ModifierKeys modifiers = Keyboard.Modifiers;
            int current = CurrentItem != null ? Items.IndexOf(CurrentItem) : SelectedIndex;
            int page = PageSize();
            int target;
            switch (e.Key)
            {
                case Key.Up:
                    target = current - 1;
                    break;
                case Key.Down:
                    target = current + 1;
                    break;
                case Key.PageUp:
                    target = current - page;
                    break;
                case Key.PageDown:
                    target = current + page;
                    break;
                case Key.Home:
                    target = 0;
                    break;
                case Key.End:
                    target = count - 1;
                    break;
                case Key.A:
                    if ((modifiers & ModifierKeys.Control) == 0)
                    {
                        return;
                    }
                    Select(Items.Cast<object>().ToList());
                    e.Handled = true;
                    return;
                default:
                    return;
            }
            object item = Items[Math.Max(0, Math.Min(count - 1, target))];
            object anchor = anchorItem;
            if ((modifiers & ModifierKeys.Shift) != 0 && anchor != null)
            {
                SelectRange(anchor, item);
            }
            else if ((modifiers & ModifierKeys.Control) == 0)
            {
                Select(new[] { item });
                anchor = item;
            }
            BringItemIntoView(item);
            CurrentItem = item;
            anchorItem = anchor;
            RowOf(item)?.Focus();
            e.Handled = true;
        }

        /// <summary>
        /// The rows in one screen of the scroll viewer.
        /// </summary>
        private int PageSize()
        {
            if (scrollViewer == null)
            {
                return 10;
            }
            if (scrollViewer.CanContentScroll)
            {
                return Math.Max(1, (int)scrollViewer.ViewportHeight);
            }
            DataRow row = rows.OfType<DataRow>().FirstOrDefault(r => r.ActualHeight > 0);
            return Math.Max(1, (int)(scrollViewer.ViewportHeight / (row != null ? row.ActualHeight : 20)));
        }

        /// <summary>
        /// With AllowSearch, typed text (collected while keys follow within a second) selects the
        /// next row whose first visible column starts with it.
        /// </summary>
        protected override void OnTextInput(TextCompositionEventArgs e)
        {
            base.OnTextInput(e);
            if (e.Handled || !AllowSearch || string.IsNullOrEmpty(e.Text) || visibleColumns.Count == 0 || Items.Count == 0)
            {
                return;
            }
            DateTime now = DateTime.Now;
            searchText = (now - lastSearchInput).TotalSeconds < 1 ? searchText + e.Text : e.Text;
            lastSearchInput = now;
            string fieldName = visibleColumns[0].FieldName;
            int start = Math.Max(0, SelectedIndex);
            for (int i = 0; i < Items.Count; i++)
            {
                object item = Items[(start + i) % Items.Count];
                PropertyDescriptor property = TypeDescriptor.GetProperties(item)[fieldName];
                object value = property != null ? property.GetValue(item) : null;
                if (value != null && value.ToString().StartsWith(searchText, StringComparison.CurrentCultureIgnoreCase))
                {
                    Select(new[] { item });
                    BringItemIntoView(item);
                    CurrentItem = item;
                    RowOf(item)?.Focus();
                    e.Handled = true;
                    return;
                }
            }
        }
    }

    public class DataGridSelectionChangedEventArgs : RoutedEventArgs
    {
        internal DataGridSelectionChangedEventArgs(RoutedEvent routedEvent, object source, IList<SelectionInfo> selectionInfos)
            : base(routedEvent, source)
        {
            SelectionInfos = selectionInfos;
        }

        public IList<SelectionInfo> SelectionInfos { get; }

        protected override void InvokeEventHandler(Delegate genericHandler, object genericTarget)
        {
            ((DataGridSelectionChangedEventHandler)genericHandler)(genericTarget, this);
        }
    }

    /// <summary>
    /// One change of the selection: the items it took out.
    /// </summary>
    public class SelectionInfo
    {
        internal SelectionInfo(IList removedItems)
        {
            RemovedItems = removedItems;
        }

        public IList RemovedItems { get; }
    }
}
