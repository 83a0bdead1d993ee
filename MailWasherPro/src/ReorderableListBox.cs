/*
 * Lets the user reorder a ListBox whose ItemsSource is a List<ListBoxItem> by dragging. A left
 * press records where the pointer started. Once the pointer moves past the system drag distance
 * over the selected item, ReorderStarted is raised, that item's index is stored and a
 * DropPreviewAdorner follows the pointer. While the button is held, each selection change the
 * ListBox makes moves a thin spacer item through the list to mark the drop slot, and the spacer is
 * kept selected. Release stores the spacer's position in NewItemIndex, removes the spacer and the
 * adorner, and raises ItemsReordered; this class never moves the dragged item itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace MailWasherPro
{
    public class ReorderableListBox : ListBox
    {
        /// <summary>
        /// Placeholder inserted into the bound list during a drag to show the drop slot; it is the
        /// same instance every time, so List.Remove and IndexOf find it by reference.
        /// </summary>
        protected ListBoxItem spacerItem = new ListBoxItem();
        protected Point dragStartPoint;
        protected bool dragging;
        /// <summary>
        /// Set together with originalItemIndex and the adorner when a drag begins, and cleared on
        /// release; the release logic only runs when both this and dragging are true.
        /// </summary>
        protected bool dragItemSelected;

        protected AdornerLayer adornerLayer;
        protected DropPreviewAdorner overlayElement;
        protected int originalItemIndex;
        protected bool selectionLocked;
        /// <summary>
        /// Position of spacerItem in the bound list, or -1 while it is not in the list.
        /// </summary>
        protected int spacerIndex;
        protected int newItemIndex;

        /// <summary>
        /// Hooks the preview mouse events on the list itself, so they fire before the items see the
        /// mouse.
        /// </summary>
        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            PreviewMouseLeftButtonDown += OnPreviewMouseLeftButtonDown;
            PreviewMouseLeftButtonUp += OnPreviewMouseLeftButtonUp;
            PreviewMouseMove += OnPreviewMouseMove;

            spacerIndex = -1;
            spacerItem.Height = 2;

            if (App.MWPMainWindow != null)
            {
                // The spacer's style is looked up only when the main window exists; otherwise it
                // keeps the default style and its height of 2.
                spacerItem.Style = FindResource("ListBoxItemSettings") as Style;
            }
            Loaded += ReorderableListBox_Loaded;
        }

        ScrollViewer sv = null;

        /// <summary>
        /// Caches the ScrollViewer once, after the template has been applied.
        /// </summary>
        private void ReorderableListBox_Loaded(object sender, RoutedEventArgs e)
        {
            if (sv == null)
            {
                sv = GetScrollViewer();
            }
        }

        private void OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
                dragStartPoint = e.GetPosition(this);
        }

        private void OnPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // If the spacer was never inserted, spacerIndex is still -1, so NewItemIndex becomes
            // -1 for the handlers.
            if (dragging && dragItemSelected)
            {
                newItemIndex = spacerIndex;

                // The spacer is only removed when ItemsSource is a List<ListBoxItem>; any other
                // source is left as it is.
                var list = ItemsSource as List<ListBoxItem>;
                if (list != null)
                {
                    list.Remove(spacerItem);
                    spacerIndex = -1;
                    Items.Refresh();
                }
                dragging = false;
                dragItemSelected = false;
                selectionLocked = false;

                // Uses the field that the AdornerLayer property filled in when the drag began.
                adornerLayer.Remove(overlayElement);

                ListBoxItem move = Items[originalItemIndex] as ListBoxItem;

                RoutedEventArgs eventArg = new RoutedEventArgs(ItemsReorderedEvent, this);
                RaiseEvent(eventArg);
            }
        }

        /// <summary>
        /// Raised on release, after spacer and adorner are gone, so handlers see OriginalItemIndex
        /// and NewItemIndex in a list without the spacer.
        /// </summary>
        public static readonly RoutedEvent ItemsReorderedEvent = EventManager.RegisterRoutedEvent(
            "ItemsReordered",
            RoutingStrategy.Bubble,
            typeof(RoutedEventHandler),
            typeof(ReorderableListBox)
            );

        public event RoutedEventHandler ItemsReordered
        {
            add
            {
                AddHandler(ItemsReorderedEvent, value);
            }
            remove
            {
                RemoveHandler(ItemsReorderedEvent, value);
            }
        }


        /// <summary>
        /// Raised when the pointer first passes the drag threshold, before any drag state is set.
        /// </summary>
        public static readonly RoutedEvent ReorderStartedEvent = EventManager.RegisterRoutedEvent(
            "ReorderStarted",
            RoutingStrategy.Bubble,
            typeof(RoutedEventHandler),
            typeof(ReorderableListBox)
            );

        public event RoutedEventHandler ReorderStarted
        {
            add
            {
                AddHandler(ReorderStartedEvent, value);
            }
            remove
            {
                RemoveHandler(ReorderStartedEvent, value);
            }
        }

        public int OriginalItemIndex
        {
            get
            {
                return originalItemIndex;
            }
            set
            {
                originalItemIndex = value;
            }
        }

        public int NewItemIndex
        {
            get
            {
                return newItemIndex;
            }
            set
            {
                newItemIndex = value;
            }
        }

        /// <summary>
        /// Looks up the nearest adorner layer among the ancestors on first use and caches it; it
        /// stays null if there is none.
        /// </summary>
        public AdornerLayer AdornerLayer
        {
            get
            {
                if (adornerLayer != null)
                    return adornerLayer;

                adornerLayer = AdornerLayer.GetAdornerLayer(this);
                return adornerLayer;
            }
        }

        /// <summary>
        /// Swaps the entries at index and index + change; callers check that both positions are in
        /// range, and a null entry at index leaves the list unchanged.
        /// </summary>
        private void SwapListBoxItem(int index, int change)
        {
            var list = ItemsSource as List<ListBoxItem>;
            if (list != null)
            {
                var item = list[index];
                if (item != null)
                {
                    var changedItemIndex = index + change;
                    list[index] = list[changedItemIndex];
                    list[changedItemIndex] = item;
                }
            }
        }

        /// <summary>
        /// Only runs when the spacer has an item above it. It then swaps the spacer up one slot and
        /// selects it again; the new selection goes back through OnSelectionChanged.
        /// </summary>
        private void MoveSpacerItemUp()
        {
            if (spacerIndex > 0 && spacerIndex < Items.Count)
            {
                SwapListBoxItem(spacerIndex, -1);
                spacerIndex--;
                SelectedIndex = spacerIndex;
                SelectedItem = spacerItem;
            }
        }

        private void MoveSpacerItemDown()
        {
            // Only runs when the spacer has an item below it; unlike MoveSpacerItemUp it does not
            // reselect the spacer.
            if (spacerIndex < Items.Count - 1 && spacerIndex >= 0)
            {
                SwapListBoxItem(spacerIndex, 1);
                spacerIndex++;
            }
        }

        public void AttachItemMoveHandlers(ListBoxItem item)
        {
        }

        /// <summary>
        /// Chooses the slot from the hovered item's half. For example, with an item at index 4 and
        /// height 20, a pointer at Y = 15 gives newIndex 5, and Y = 5 gives 4.
        /// </summary>
        private void item_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed && sender is ListBoxItem)
            {
                var item = sender as ListBoxItem;
                if (dragging)
                {
                    var pt = e.GetPosition(item);
                    double itemHeight = item.ActualHeight;

                    var list = ItemsSource as List<ListBoxItem>;

                    if (list != null)
                    {
                        int index = list.IndexOf(item);
                        if (index > -1)
                        {
                            int newIndex = (pt.Y > itemHeight / 2) ? index + 1 : index;

                            if (spacerIndex == -1)
                            {
                                // The first insert is skipped while the pointer is on the dragged
                                // item or an item next to it, because dropping there would leave
                                // the order unchanged.
                                if (index < originalItemIndex - 1 || index > originalItemIndex + 1)
                                {
                                    list.Insert(newIndex, spacerItem);
                                    spacerIndex = newIndex;
                                    SelectedIndex = spacerIndex;
                                    Items.Refresh();
                                }
                            }
                            else if (newIndex != spacerIndex)
                            {
                                // After the spacer exists, it moves only one step toward newIndex
                                // per event.
                                if (newIndex < spacerIndex)
                                    MoveSpacerItemUp();
                                else
                                    MoveSpacerItemDown();

                                Items.Refresh();
                            }

                        }
                    }
                }
            }
        }

        /// <summary>
        /// While dragging, mouse-driven selection changes steer the spacer, and the selection is
        /// then put back on the spacer or on the original item.
        /// </summary>
        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);

            if (dragging)
            {
                var list = ItemsSource as List<ListBoxItem>;
                int index = SelectedIndex;
                if (list != null && index > -1)
                {
                    if (spacerIndex == -1)
                    {
                        // The spacer appears only once the selection is more than one item away
                        // from the original. For example, with original 5 and selection 2, index
                        // becomes 3, so the spacer goes in just below item 2; with original 2 and
                        // selection 5, it goes in at 5, just below item 4.
                        if (index < originalItemIndex - 1 || index > originalItemIndex + 1)
                        {
                            if (index < originalItemIndex) index++;
                            list.Insert(index, spacerItem);
                            spacerIndex = index;
                        }
                    }
                    else if (index != spacerIndex)
                    {
                        // A selection more than one slot below the spacer moves it down one step.
                        // If the spacer sits directly above the original item, it is removed
                        // instead, because that slot is the item's own place.
                        if (index > spacerIndex + 1)
                        {
                            if (spacerIndex + 1 == originalItemIndex)
                            {
                                list.Remove(spacerItem);
                                spacerIndex = -1;
                            }
                            else
                            {
                                MoveSpacerItemDown();
                            }
                        }
                        else if (index < spacerIndex - 1)
                        {
                            // Moving up onto the original item removes the spacer instead of
                            // stepping it, since the drop would land where the item already is.
                            if (index == originalItemIndex)
                            {
                                list.Remove(spacerItem);
                                spacerIndex = -1;
                            }
                            else
                            {
                                MoveSpacerItemUp();
                            }
                        }
                        else if (index == 0)
                        {
                            MoveSpacerItemUp();
                        }
                        else if (index == list.Count - 1)
                        {
                            MoveSpacerItemDown();
                        }
                    }
                    Items.Refresh();
                    // Reselecting the spacer or the original item raises this method again; that
                    // pass finds nothing to move, so the loop ends.
                    if (spacerIndex > -1)
                    {
                        SelectedIndex = spacerIndex;
                        SelectedItem = spacerItem;
                    }
                    else
                        SelectedIndex = originalItemIndex;
                }
            }
            e.Handled = true;
        }

        private void OnPreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                // A drag starts only if the pointer is over the item that is already selected, so
                // pressing on another item just selects it.
                if (!dragging)
                {
                    var listboxItem = SelectedItem as ListBoxItem;
                    if (listboxItem != null && listboxItem.IsMouseOver)
                    {
                        Point position = e.GetPosition(this);
                        if (Math.Abs(position.X - dragStartPoint.X) > SystemParameters.MinimumHorizontalDragDistance ||
                            Math.Abs(position.Y - dragStartPoint.Y) > SystemParameters.MinimumVerticalDragDistance)
                        {
                            RoutedEventArgs eventArg = new RoutedEventArgs(ReorderStartedEvent, this);
                            RaiseEvent(eventArg);

                            dragging = true;
                            if (!dragItemSelected)
                            {
                                dragItemSelected = true;
                                originalItemIndex = SelectedIndex;
                                // The container at the selected index gives the adorner its
                                // picture of the dragged item.
                                var listBoxItem = (ListBoxItem)ItemContainerGenerator.ContainerFromIndex(SelectedIndex);
                                overlayElement = new DropPreviewAdorner(this, listBoxItem);
                                AdornerLayer.Add(overlayElement);
                            }
                        }
                    }
                }
                else
                {
                    // Once dragging, the adorner's offsets track the pointer, in coordinates
                    // relative to this list.
                    if (overlayElement != null)
                    {
                        var pt = e.GetPosition(this);
                        overlayElement.LeftOffset = pt.X;
                        overlayElement.TopOffset = pt.Y;
                    }
                }
            }
        }

        /// <summary>
        /// Expects the template's first visual child to be a Border that wraps the ScrollViewer,
        /// and returns null for any other layout.
        /// </summary>
        private ScrollViewer GetScrollViewer()
        {
            int visualChildrenCount = VisualChildrenCount;
            if (visualChildrenCount > 0)
            {
                Border b = VisualTreeHelper.GetChild(this, 0) as Border;
                if (b != null)
                {
                    var sv = b.Child as ScrollViewer;
                    if (sv != null)
                    {
                        return sv;
                    }
                    else
                        return null;
                }
            }
            return null;
        }
    }
}
