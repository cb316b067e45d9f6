using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Ralmelix.Controls
{
    /// <summary>
    /// Drag + drop reordering for any <see cref="ListBox"/>. Reorder is
    /// delegated: <c>ListBoxReorderHelper.Command</c> is called with a
    /// <see cref="ListBoxReorderRequest"/>.
    /// </summary>
    public static class ListBoxReorderHelper
    {
        public static readonly DependencyProperty CommandProperty =
            DependencyProperty.RegisterAttached("Command", typeof(ICommand), typeof(ListBoxReorderHelper),
                new PropertyMetadata(null, OnCommandChanged));

        public static void SetCommand(DependencyObject element, ICommand value) => element.SetValue(CommandProperty, value);

        public static ICommand GetCommand(DependencyObject element) => (ICommand)element.GetValue(CommandProperty);

        // Drop-position cue: the ListBoxItem under a drag is
        // tagged with which half it's being dropped into, so the template
        // can draw a line above or below it. Set/get pair — WPF reads the
        // value back during binding evaluation — no change callback / logic.
        public static readonly DependencyProperty DropPositionProperty =
            DependencyProperty.RegisterAttached("DropPosition", typeof(ListBoxDropPosition), typeof(ListBoxReorderHelper),
                new PropertyMetadata(ListBoxDropPosition.None));

        public static void SetDropPosition(DependencyObject element, ListBoxDropPosition value) => element.SetValue(DropPositionProperty, value);

        public static ListBoxDropPosition GetDropPosition(DependencyObject element) => (ListBoxDropPosition)element.GetValue(DropPositionProperty);


        /// <summary>
        /// These fields are static, so every ListBox using this helper shares one pending drag and
        /// one cued item.
        /// </summary>
        private static Point dragStart;
        private static object? draggedItem;
        private static ListBoxItem? dropContainer;

        /// <summary>
        /// Wire the drag handlers when a command is assigned to a ListBox and
        /// unwire them when the command is cleared or replaced. The handlers
        /// ignore the event when the command cannot execute.
        /// </summary>
        private static void OnCommandChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is ListBox listBox))
                return;

            // Unwire on unbind / rebind so a swapped command never leaves stale
            // handlers calling a detached command.
            if (e.OldValue is ICommand)
            {
                listBox.PreviewMouseLeftButtonDown -= OnPreviewMouseLeftButtonDown;
                listBox.PreviewMouseMove -= OnPreviewMouseMove;
                listBox.DragOver -= OnDragOver;
                listBox.Drop -= OnDrop;
                listBox.DragLeave -= OnDragLeave;
            }

            if (e.NewValue is ICommand)
            {
                listBox.AllowDrop = true;
                listBox.PreviewMouseLeftButtonDown += OnPreviewMouseLeftButtonDown;
                listBox.PreviewMouseMove += OnPreviewMouseMove;
                listBox.DragOver += OnDragOver;
                listBox.Drop += OnDrop;
                listBox.DragLeave += OnDragLeave;
            }
        }

        private static void OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Start candidate drag. The actual start (distance threshold) is
            // decided in OnPreviewMouseMove.
            dragStart = e.GetPosition((IInputElement)sender);
            // A press inside a Button on an item does not arm a drag, so the button keeps its
            // click. The dragged value is the item's DataContext, or null when the press is not on
            // an item.
            draggedItem = FindAncestor<Button>(e.OriginalSource as DependencyObject) == null
                ? FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject)?.DataContext
                : null;
        }

        private static void OnPreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed || draggedItem == null)
                return;

            var listBox = (ListBox)sender;
            var pos = e.GetPosition(listBox);
            // A drag starts only after the pointer moves at least the system drag distance on one
            // axis.
            if (System.Math.Abs(pos.X - dragStart.X) < SystemParameters.MinimumHorizontalDragDistance
                && System.Math.Abs(pos.Y - dragStart.Y) < SystemParameters.MinimumVerticalDragDistance)
                return;

            var command = GetCommand(listBox);
            // With Target left null, this probe lets the command refuse to drag this item at all.
            var probe = new ListBoxReorderRequest { Source = draggedItem };
            if (command == null || !command.CanExecute(probe))
                return;

            // DoDragDrop blocks until the drop completes or is cancelled. The reset below
            // therefore runs once per drag, including on cancel.
            DragDrop.DoDragDrop(listBox, draggedItem, DragDropEffects.Move);
            draggedItem = null;
            ClearDropCue();
        }

        private static void OnDragOver(object sender, DragEventArgs e)
        {
            var listBox = (ListBox)sender;
            var target = FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject);
            var source = DraggedSource(e);
            var targetItem = target?.DataContext;

            // Hovering over empty space, a non-item or the dragged item itself shows no-drop and
            // removes any cue.
            if (source == null || targetItem == null || source == targetItem)
            {
                e.Effects = DragDropEffects.None;
                ClearDropCue();
                e.Handled = true;
                return;
            }

            // The upper half of the target means before, the lower half after. Example: a 30 px
            // item with the pointer at y = 20 gives 20 > 15, so after.
            var insertAfter = e.GetPosition(target).Y > target.ActualHeight / 2.0;
            var probe = new ListBoxReorderRequest { Source = source, Target = targetItem, InsertAfter = insertAfter };
            if (GetCommand(listBox)?.CanExecute(probe) != true)
            {
                e.Effects = DragDropEffects.None;
                ClearDropCue();
                e.Handled = true;
                return;
            }

            // The previous item's cue is cleared before the new one is marked, so only one item
            // shows an insert line.
            if (dropContainer != target)
                ClearDropCue();
            dropContainer = target;
            SetDropPosition(dropContainer, insertAfter ? ListBoxDropPosition.After : ListBoxDropPosition.Before);

            e.Effects = DragDropEffects.Move;
            e.Handled = true;
        }

        private static void OnDrop(object sender, DragEventArgs e)
        {
            var listBox = (ListBox)sender;
            var target = FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject);
            var source = DraggedSource(e);
            var targetItem = target?.DataContext;

            // Target is null when the drop lands outside any item, and InsertAfter is then false.
            // CanExecute decides whether that request runs.
            var request = new ListBoxReorderRequest
            {
                Source = source,
                Target = targetItem,
                InsertAfter = target != null && e.GetPosition(target).Y > target.ActualHeight / 2.0
            };

            var command = GetCommand(listBox);
            if (command != null && command.CanExecute(request))
                command.Execute(request);

            ClearDropCue();
            e.Handled = true;
        }

        /// <summary>
        /// Data is fetched by the type of the item picked up on mouse down. Data from elsewhere, or
        /// of another type, yields null and the drop is refused.
        /// </summary>
        private static object? DraggedSource(DragEventArgs e)
        {
            // The data carries the dragged item; its type is taken from the
            // item picked up on mouse down.
            if (draggedItem != null)
                return e.Data.GetData(draggedItem.GetType());
            return null;
        }

        private static void OnDragLeave(object sender, DragEventArgs e)
        {
            // DragLeave also arrives as the pointer crosses child elements. The cue is cleared
            // only when the ListBox reports the mouse is no longer over it.
            if (!((ListBox)sender).IsMouseOver)
                ClearDropCue();
        }

        private static void ClearDropCue()
        {
            if (dropContainer != null)
                SetDropPosition(dropContainer, ListBoxDropPosition.None);
            dropContainer = null;
        }

        /// <summary>
        /// Walks visual parents starting with current itself. Returns null when no ancestor is a T.
        /// </summary>
        private static T? FindAncestor<T>(DependencyObject? current) where T : DependencyObject
        {
            while (current != null)
            {
                if (current is T typed)
                    return typed;
                current = VisualTreeHelper.GetParent(current);
            }
            return null;
        }
    }

    /// <summary>
    /// Context handed to the ListBox's reorder command: which <see cref="Source"/>
    /// item is being moved, and which <see cref="Target"/> it hovers / is dropped on,
    /// plus whether it lands after that target. Role-free.
    /// </summary>
    public sealed class ListBoxReorderRequest
    {
        public object? Source { get; set; }
        public object? Target { get; set; }
        public bool InsertAfter { get; set; }
    }
}
