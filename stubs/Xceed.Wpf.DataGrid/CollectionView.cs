// Stand-in for the commercial WPF data grid (assembly Xceed.Wpf.DataGrid.v7.0): the collection
// view the grid shows, which sorts (with a comparer per item property where one is set), groups
// and follows the changes of its source, a DataView among others. Only what the program uses is
// here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;
using System.Windows.Threading;

namespace Xceed.Wpf.DataGrid
{
    /// <summary>
    /// A view of a list. SortDescriptions sort it; for a property whose item property has a
    /// SortComparer, that comparer compares the two values of the property.
    /// </summary>
    public class DataGridCollectionViewBase : ListCollectionView
    {
        private readonly SortDescriptionCollection sortDescriptions = new SortDescriptionCollection();

        internal DataGridCollectionViewBase(IEnumerable source)
            : base(SourceList(source))
        {
            ItemProperties = new DataGridItemPropertyCollection();
            foreach (PropertyDescriptor property in PropertiesOf(source))
            {
                ItemProperties.Add(new DataGridItemProperty(property));
            }
            ((INotifyCollectionChanged)sortDescriptions).CollectionChanged += OnSortDescriptionsChanged;
        }

        public new DataGridItemPropertyCollection ItemProperties { get; }

        public override SortDescriptionCollection SortDescriptions
        {
            get { return sortDescriptions; }
        }

        private void OnSortDescriptionsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            CustomSort = sortDescriptions.Count > 0 ? new ItemComparer(this) : null;
        }

        /// <summary>
        /// The list the base view reads. A binding list (such as a DataView) that does not
        /// report changes as a collection is followed through a BindingListAdapter.
        /// </summary>
        private static IList SourceList(IEnumerable source)
        {
            if (source is IBindingList && !(source is INotifyCollectionChanged))
            {
                return new BindingListAdapter((IBindingList)source);
            }
            return source as IList ?? new ArrayList(source.Cast<object>().ToList());
        }

        private static IEnumerable PropertiesOf(IEnumerable source)
        {
            ITypedList typedList = source as ITypedList;
            if (typedList != null)
            {
                return typedList.GetItemProperties(null);
            }
            object first = source.Cast<object>().FirstOrDefault();
            return first != null ? TypeDescriptor.GetProperties(first) : PropertyDescriptorCollection.Empty;
        }

        /// <summary>
        /// Compares two items by the sort descriptions in turn.
        /// </summary>
        private sealed class ItemComparer : IComparer
        {
            private readonly DataGridCollectionViewBase view;

            public ItemComparer(DataGridCollectionViewBase view)
            {
                this.view = view;
            }

            public int Compare(object x, object y)
            {
                foreach (SortDescription sort in view.sortDescriptions)
                {
                    DataGridItemPropertyBase property = view.ItemProperties[sort.PropertyName];
                    object a = ValueOf(property, x, sort.PropertyName);
                    object b = ValueOf(property, y, sort.PropertyName);
                    int result = property != null && property.SortComparer != null ? property.SortComparer.Compare(a, b) : CompareValues(a, b);
                    if (result != 0)
                    {
                        return sort.Direction == ListSortDirection.Descending ? -result : result;
                    }
                }
                return 0;
            }

            private static object ValueOf(DataGridItemPropertyBase property, object item, string name)
            {
                if (property != null)
                {
                    return property.GetValue(item);
                }
                PropertyDescriptor descriptor = item != null ? TypeDescriptor.GetProperties(item)[name] : null;
                return descriptor != null ? descriptor.GetValue(item) : null;
            }

            /// <summary>
            /// Empty values (null, DBNull) come first; values of one type compare as that type,
            /// others by their text.
            /// </summary>
            private static int CompareValues(object a, object b)
            {
                bool aEmpty = a == null || a is DBNull;
                bool bEmpty = b == null || b is DBNull;
                if (aEmpty || bEmpty)
                {
                    return aEmpty == bEmpty ? 0 : aEmpty ? -1 : 1;
                }
                if (a.GetType() == b.GetType() && a is IComparable)
                {
                    return System.Collections.Comparer.Default.Compare(a, b);
                }
                return string.Compare(a.ToString(), b.ToString(), StringComparison.CurrentCulture);
            }
        }
    }

    public class DataGridCollectionView : DataGridCollectionViewBase
    {
        public DataGridCollectionView(IEnumerable source)
            : base(source)
        {
        }
    }

    /// <summary>
    /// A property of the items of a view.
    /// </summary>
    public abstract class DataGridItemPropertyBase
    {
        internal DataGridItemPropertyBase(string name)
        {
            Name = name;
        }

        internal string Name { get; }

        /// <summary>
        /// Compares two values of the property when the view sorts by it; null sorts by the
        /// values themselves.
        /// </summary>
        public IComparer SortComparer { get; set; }

        internal abstract object GetValue(object item);
    }

    public class DataGridItemProperty : DataGridItemPropertyBase
    {
        private readonly PropertyDescriptor descriptor;

        internal DataGridItemProperty(PropertyDescriptor descriptor)
            : base(descriptor.Name)
        {
            this.descriptor = descriptor;
        }

        internal override object GetValue(object item)
        {
            return item != null ? descriptor.GetValue(item) : null;
        }
    }

    public class DataGridItemPropertyCollection : System.Collections.ObjectModel.ObservableCollection<DataGridItemPropertyBase>
    {
        internal DataGridItemPropertyCollection()
        {
        }

        /// <summary>
        /// The item property of this name, or null.
        /// </summary>
        public DataGridItemPropertyBase this[string name]
        {
            get { return this.FirstOrDefault(property => property.Name == name); }
        }
    }

    /// <summary>
    /// Shows a binding list (a DataView) to the view as a read-only list that reports its
    /// changes. It keeps a copy of the items, so a removal is reported with the removed item. A
    /// change made on another thread reaches the copy and the view in order on the thread that
    /// made the adapter.
    /// </summary>
    internal sealed class BindingListAdapter : IList, INotifyCollectionChanged
    {
        private readonly IBindingList list;
        private readonly Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
        private List<object> items;

        public BindingListAdapter(IBindingList list)
        {
            this.list = list;
            items = list.Cast<object>().ToList();
            list.ListChanged += OnListChanged;
        }

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        private void OnListChanged(object sender, ListChangedEventArgs e)
        {
            Action change;
            switch (e.ListChangedType)
            {
                case ListChangedType.ItemAdded:
                    object added = list[e.NewIndex];
                    change = () =>
                    {
                        items.Insert(e.NewIndex, added);
                        Raise(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, added, e.NewIndex));
                    };
                    break;
                case ListChangedType.ItemDeleted:
                    change = () =>
                    {
                        object removed = items[e.NewIndex];
                        items.RemoveAt(e.NewIndex);
                        Raise(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, removed, e.NewIndex));
                    };
                    break;
                case ListChangedType.ItemMoved:
                    change = () =>
                    {
                        object moved = items[e.OldIndex];
                        items.RemoveAt(e.OldIndex);
                        items.Insert(e.NewIndex, moved);
                        Raise(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Move, moved, e.NewIndex, e.OldIndex));
                    };
                    break;
                case ListChangedType.ItemChanged:
                    // The cells follow the item's own change notifications.
                    return;
                default:
                    List<object> all = list.Cast<object>().ToList();
                    change = () =>
                    {
                        items = all;
                        Raise(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
                    };
                    break;
            }
            if (dispatcher.CheckAccess())
            {
                change();
            }
            else
            {
                dispatcher.BeginInvoke(change);
            }
        }

        private void Raise(NotifyCollectionChangedEventArgs e)
        {
            CollectionChanged?.Invoke(this, e);
        }

        public object this[int index]
        {
            get { return items[index]; }
            set { throw new NotSupportedException(); }
        }

        public int Count
        {
            get { return items.Count; }
        }

        public bool IsReadOnly
        {
            get { return true; }
        }

        public bool IsFixedSize
        {
            get { return true; }
        }

        public object SyncRoot
        {
            get { return list.SyncRoot; }
        }

        public bool IsSynchronized
        {
            get { return false; }
        }

        public bool Contains(object value)
        {
            return items.Contains(value);
        }

        public int IndexOf(object value)
        {
            return items.IndexOf(value);
        }

        public void CopyTo(Array array, int index)
        {
            ((ICollection)items).CopyTo(array, index);
        }

        public IEnumerator GetEnumerator()
        {
            return items.GetEnumerator();
        }

        public int Add(object value)
        {
            throw new NotSupportedException();
        }

        public void Clear()
        {
            throw new NotSupportedException();
        }

        public void Insert(int index, object value)
        {
            throw new NotSupportedException();
        }

        public void Remove(object value)
        {
            throw new NotSupportedException();
        }

        public void RemoveAt(int index)
        {
            throw new NotSupportedException();
        }
    }
}
