using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace Ralmelix.Controls
{
    /// <summary>
    /// Adds one-shot helpers for bringing a ListBox's SelectedItem into view.
    /// </summary>
    public static class ListBoxScrollHelper
    {
        public static readonly DependencyProperty CenterSelectedItemOnFirstLoadProperty =
            DependencyProperty.RegisterAttached(
                "CenterSelectedItemOnFirstLoad", typeof(bool), typeof(ListBoxScrollHelper),
                new PropertyMetadata(false, OnCenterOnFirstLoadChanged));

        public static void SetCenterSelectedItemOnFirstLoad(DependencyObject element, bool value) =>
            element.SetValue(CenterSelectedItemOnFirstLoadProperty, value);

        public static bool GetCenterSelectedItemOnFirstLoad(DependencyObject element) =>
        (bool)element.GetValue(CenterSelectedItemOnFirstLoadProperty);


        private static readonly DependencyProperty HasCenteredProperty =
            DependencyProperty.RegisterAttached(
                "HasCentered", typeof(bool), typeof(ListBoxScrollHelper),
                new PropertyMetadata(false));

        private static void SetHasCentered(DependencyObject element, bool value) =>
            element.SetValue(HasCenteredProperty, value);

        private static bool GetHasCentered(DependencyObject element) =>
            (bool)element.GetValue(HasCenteredProperty);

        /// <summary>
        /// Only a ListBox reacts. True subscribes to Loaded and false unsubscribes; removing a
        /// handler that was never added does nothing.
        /// </summary>
        private static void OnCenterOnFirstLoadChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is ListBox listBox))
                return;

            if ((bool)e.NewValue)
            {
                listBox.Loaded += ListBox_Loaded;
            }
            else
            {
                listBox.Loaded -= ListBox_Loaded;
            }
        }


        /// <summary>
        /// Loaded can fire again each time the ListBox re-enters the tree, and HasCentered stops a
        /// second centring. The flag is set only after a successful scroll, so a load with no
        /// selection, no ScrollViewer or no container tries again on the next Loaded.
        /// </summary>
        private static void ListBox_Loaded(object sender, RoutedEventArgs e)
        {
            if (!(sender is ListBox listBox) || GetHasCentered(listBox))
                return;

            // Background priority defers the work until the ListBox has finished its pending
            // layout and item generation, so the container and the heights read below are settled.
            listBox.Dispatcher.InvokeAsync(new Action(() =>
            {
                var sel = listBox.SelectedItem;
                if (sel == null) return;

                // Ensure containers exist & are bridged into the visual tree.
                listBox.UpdateLayout();                 // arrange pass
                                                        // Put the item (and some room) into view without changing bindings/IsSelected
                listBox.ScrollIntoView(sel);            // optional: gives head-room/foot-room

                var scroll = GetScrollViewer(listBox);
                if (scroll == null) return;

                var container = GetContainerForItem(listBox, sel);
                if (container == null) return;

                // Top edge of the item relative to the ListBox. It is negative when the item sits
                // above the visible area.
                var itemY = container
                    .TransformToAncestor(listBox)
                    .Transform(new Point(0, 0)).Y;

                var itemH = container.ActualHeight;
                var viewH = listBox.ActualHeight;

                // Moves the item's top to (viewH - itemH) / 2 within the list. Example: offset
                // 200, itemY 300, viewH 400, itemH 40 gives 200 + 300 - 180 = 320. A list that
                // scrolls by whole items counts its offset in items, so the distance is turned
                // into items first: 120 px of 40 px items is 3 items.
                var distance = itemY - (viewH - itemH) / 2.0;
                if (scroll.CanContentScroll && VirtualizingPanel.GetScrollUnit(listBox) == ScrollUnit.Item && itemH > 0)
                    distance /= itemH;
                var targetOffsetY = scroll.VerticalOffset + distance;
                scroll.ScrollToVerticalOffset(targetOffsetY);

                SetHasCentered(listBox, true);
            }), DispatcherPriority.Background);
        }

        /// <summary>
        /// Checks the top-level generator first, then the children of each realized GroupItem's
        /// items host panel. Returns null when no realized container is found.
        /// </summary>
        private static ListBoxItem? GetContainerForItem(ItemsControl parent, object item)
        {
            if (parent is null || item is null) return null;

            // Will be null if not realized yet (e.g., off-screen & virtualization is on).
            if (parent.ItemContainerGenerator.ContainerFromItem(item) is ListBoxItem direct)
                return direct;

            for (int i = 0; i < parent.Items.Count; i++)
            {
                var gi = parent.ItemContainerGenerator.ContainerFromIndex(i) as GroupItem;
                if (gi is null) continue;
                var host = GetItemsHostPanel(gi);
                if (host is null) continue;  // skip paused/empty groups

                // The group's containers are the children of its items host panel; the owner of a
                // GroupItem is the ListBox itself, so asking it again would never end.
                foreach (var child in host.Children)
                    if (child is ListBoxItem container && ReferenceEquals(container.DataContext, item))
                        return container;
            }
            return null;
        }

        /// <summary>
        /// Finds the panel that actually hosts the group's items.
        /// </summary>
        private static Panel? GetItemsHostPanel(DependencyObject depObj)
        {
            if (depObj is null) return null;

            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
            {
                var child = VisualTreeHelper.GetChild(depObj, i);

                if (child is Panel p && p.IsItemsHost)
                    return p;

                var hit = GetItemsHostPanel(child);
                if (hit is not null) return hit;
            }
            return null;
        }

        /// <summary>
        /// Depth-first search that returns the first ScrollViewer found, starting with the element
        /// itself, or null.
        /// </summary>
        private static ScrollViewer? GetScrollViewer(DependencyObject? depObj)
        {
            if (depObj is ScrollViewer sv) return sv;

            int count = VisualTreeHelper.GetChildrenCount(depObj);
            for (int i = 0; i < count; i++)
            {
                if (VisualTreeHelper.GetChild(depObj, i) is not DependencyObject child)
                    continue;

                var found = GetScrollViewer(child);
                if (found != null)
                    return found;
            }
            return null;
        }
    }
}
