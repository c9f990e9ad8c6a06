// Stand-in for the Telerik WPF library (not served): only the members PridaTix uses.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Telerik.Windows.Controls.TreeView;

namespace Telerik.Windows.Controls.DragDrop
{
    public enum DragStatus
    {
        None,
        DragQuery,
        DropDestinationQuery,
        DropSourceQuery,
        DropPossible,
        DropImpossible,
        DropComplete
    }

    /// <summary>The state of one drag: what is dragged, where to, and its cues.</summary>
    public class DragDropOptions
    {
        /// <summary>
        /// Telerik's DragDropOptions also carries a Payload that the drag source sets for the drop
        /// target to read, while the options in this stub hold only the source, the destination,
        /// the status and the cues.
        /// </summary>
        internal DragDropOptions(FrameworkElement source)
        {
            Source = source;
        }

        public FrameworkElement Source { get; private set; }

        public FrameworkElement Destination { get; internal set; }

        public DragStatus Status { get; internal set; }

        /// <summary>Shown next to the mouse while dragging when it is a UIElement.</summary>
        public object DragCue { get; set; }

        /// <summary>Kept for callers; the stand-in draws no arrow.</summary>
        public ContentControl ArrowCue { get; set; }
    }

    public class DragDropQueryEventArgs : RadRoutedEventArgs
    {
        internal DragDropQueryEventArgs(RoutedEvent routedEvent, object source, DragDropOptions options)
            : base(routedEvent, source)
        {
            Options = options;
        }

        protected override void InvokeEventHandler(Delegate genericHandler, object genericTarget)
        {
            InvokeHandler<DragDropQueryEventArgs>(genericHandler, genericTarget);
        }

        public DragDropOptions Options { get; private set; }

        /// <summary>A handler's answer; a drop needs true from the destination and no false from the source.</summary>
        public bool? QueryResult { get; set; }
    }

    public class DragDropEventArgs : RadRoutedEventArgs
    {
        internal DragDropEventArgs(RoutedEvent routedEvent, object source, DragDropOptions options)
            : base(routedEvent, source)
        {
            Options = options;
        }

        protected override void InvokeEventHandler(Delegate genericHandler, object genericTarget)
        {
            InvokeHandler<DragDropEventArgs>(genericHandler, genericTarget);
        }

        public DragDropOptions Options { get; private set; }
    }

    /// <summary>
    /// Drag and drop on top of WPF's own. A left press and move on an element with AllowDrag (or an
    /// item of a tree with IsDragDropEnabled) raises DragQuery (Status DragQuery) on it; when a handler
    /// answers QueryResult = true, a WPF drag starts (a refused query is asked again on a later move
    /// while the button stays down). A tree item's drag raises the tree's PreviewDragStarted; Handled
    /// there only keeps the tree from moving the item itself at the drop. Over an element with
    /// AllowDrop (or such a tree) it raises DropQuery (DropDestinationQuery) on the target and
    /// DragQuery (DropSourceQuery) on the source, then DropInfo (DropPossible / DropImpossible) when
    /// the answer changes. A drop raises DropInfo (DropComplete) on the target. All three events
    /// bubble.
    /// </summary>
    public static class RadDragAndDropManager
    {
        public static readonly RoutedEvent DragQueryEvent = Register("DragQuery", typeof(EventHandler<DragDropQueryEventArgs>));
        public static readonly RoutedEvent DropQueryEvent = Register("DropQuery", typeof(EventHandler<DragDropQueryEventArgs>));
        public static readonly RoutedEvent DropInfoEvent = Register("DropInfo", typeof(EventHandler<DragDropEventArgs>));

        public static readonly DependencyProperty AllowDragProperty = DependencyProperty.RegisterAttached("AllowDrag",
            typeof(bool), typeof(RadDragAndDropManager), new PropertyMetadata(false));

        public static readonly DependencyProperty AllowDropProperty = DependencyProperty.RegisterAttached("AllowDrop",
            typeof(bool), typeof(RadDragAndDropManager), new PropertyMetadata(false, OnAllowDropChanged));

        private static FrameworkElement pressed;
        private static Point pressPoint;
        private static DragDropOptions current;
        private static bool cancel;
        private static RoutedEventArgs lastArgs;
        private static FrameworkElement lastTarget;
        private static DropPosition lastPosition;
        private static bool lastPossible;
        private static bool startHandled;
        private static Popup cuePopup;

        static RadDragAndDropManager()
        {
            EventManager.RegisterClassHandler(typeof(UIElement), UIElement.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(OnPress), true);
            EventManager.RegisterClassHandler(typeof(UIElement), UIElement.PreviewMouseLeftButtonUpEvent, new MouseButtonEventHandler(OnRelease), true);
            EventManager.RegisterClassHandler(typeof(UIElement), UIElement.PreviewMouseMoveEvent, new MouseEventHandler(OnMove), true);
            EventManager.RegisterClassHandler(typeof(UIElement), System.Windows.DragDrop.DragEnterEvent, new DragEventHandler(OnDragOver), true);
            EventManager.RegisterClassHandler(typeof(UIElement), System.Windows.DragDrop.DragOverEvent, new DragEventHandler(OnDragOver), true);
            EventManager.RegisterClassHandler(typeof(UIElement), System.Windows.DragDrop.DropEvent, new DragEventHandler(OnDrop), true);
        }

        private static RoutedEvent Register(string name, Type handlerType)
        {
            return EventManager.RegisterRoutedEvent(name, RoutingStrategy.Bubble, handlerType, typeof(RadDragAndDropManager));
        }

        public static bool GetAllowDrag(DependencyObject element)
        {
            return (bool)element.GetValue(AllowDragProperty);
        }

        public static void SetAllowDrag(DependencyObject element, bool value)
        {
            element.SetValue(AllowDragProperty, value);
        }

        public static bool GetAllowDrop(DependencyObject element)
        {
            return (bool)element.GetValue(AllowDropProperty);
        }

        public static void SetAllowDrop(DependencyObject element, bool value)
        {
            element.SetValue(AllowDropProperty, value);
        }

        private static void OnAllowDropChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            UIElement element = d as UIElement;
            if (element != null && (bool)e.NewValue)
            {
                element.AllowDrop = true;
            }
        }

        public static void AddDragQueryHandler(DependencyObject target, EventHandler<DragDropQueryEventArgs> handler)
        {
            ((UIElement)target).AddHandler(DragQueryEvent, handler);
        }

        public static void AddDropQueryHandler(DependencyObject target, EventHandler<DragDropQueryEventArgs> handler)
        {
            ((UIElement)target).AddHandler(DropQueryEvent, handler);
        }

        public static void AddDropInfoHandler(DependencyObject target, EventHandler<DragDropEventArgs> handler)
        {
            ((UIElement)target).AddHandler(DropInfoEvent, handler);
        }

        /// <summary>Ends the drag in progress (and forgets a press that has not become a drag yet).</summary>
        public static void CancelDrag()
        {
            pressed = null;
            cancel = current != null;
        }

        /// <summary>An empty arrow cue for callers to style; the stand-in does not draw it.</summary>
        public static ContentControl GenerateArrowCue()
        {
            return new ContentControl();
        }

        private static bool CanDrag(FrameworkElement element)
        {
            RadTreeViewItem item = element as RadTreeViewItem;
            RadTreeView tree = item == null ? null : item.ParentTreeView;
            return GetAllowDrag(element) || (tree != null && tree.IsDragDropEnabled);
        }

        private static bool CanDrop(FrameworkElement element)
        {
            RadTreeViewItem item = element as RadTreeViewItem;
            RadTreeView tree = item == null ? element as RadTreeView : item.ParentTreeView;
            return GetAllowDrop(element) || (tree != null && tree.IsDragDropEnabled);
        }

        // The nearest element, from the one under the mouse up, that may be dragged (or dropped on).
        // A press on a button, check box, expander or thumb starts no drag.
        private static FrameworkElement Find(DependencyObject node, bool drag)
        {
            while (node != null)
            {
                if (drag && (node is ButtonBase || node is Thumb || node is TextBoxBase))
                {
                    return null;
                }
                FrameworkElement element = node as FrameworkElement;
                if (element != null && (drag ? CanDrag(element) : CanDrop(element)))
                {
                    return element;
                }
                node = node is Visual || node is Visual3D ? VisualTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node);
            }
            return null;
        }

        private static void OnPress(object sender, MouseButtonEventArgs e)
        {
            if (e == lastArgs || current != null)
            {
                return;
            }
            lastArgs = e;
            pressed = Find(e.OriginalSource as DependencyObject, true);
            if (pressed != null)
            {
                pressPoint = e.GetPosition(pressed);
            }
        }

        private static void OnRelease(object sender, MouseButtonEventArgs e)
        {
            pressed = null;
        }

        private static void OnMove(object sender, MouseEventArgs e)
        {
            if (pressed == null || current != null || e == lastArgs)
            {
                return;
            }
            lastArgs = e;
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                pressed = null;
                return;
            }
            Vector moved = e.GetPosition(pressed) - pressPoint;
            if (Math.Abs(moved.X) >= SystemParameters.MinimumHorizontalDragDistance
                || Math.Abs(moved.Y) >= SystemParameters.MinimumVerticalDragDistance)
            {
                StartDrag(pressed);
            }
        }

        private static void StartDrag(FrameworkElement source)
        {
            RadTreeViewItem item = source as RadTreeViewItem;
            RadTreeView tree = item == null ? null : item.ParentTreeView;
            DragDropOptions options = new DragDropOptions(source);
            options.Status = DragStatus.DragQuery;
            cancel = false;
            if (Query(DragQueryEvent, source, options) != true)
            {
                return;
            }
            pressed = null;
            startHandled = tree != null && tree.IsDragDropEnabled && tree.OnPreviewDragStarted(item);
            if (options.DragCue == null && item != null)
            {
                options.DragCue = new TreeViewDragCue { Preview = item.Header };
            }
            current = options;
            lastTarget = null;
            source.QueryContinueDrag += OnQueryContinueDrag;
            try
            {
                System.Windows.DragDrop.DoDragDrop(source, new DataObject("Telerik.DragDropOptions", ""), DragDropEffects.Move | DragDropEffects.Copy);
            }
            finally
            {
                source.QueryContinueDrag -= OnQueryContinueDrag;
                current = null;
                if (cuePopup != null)
                {
                    cuePopup.IsOpen = false;
                    cuePopup.Child = null;
                }
            }
        }

        private static void OnQueryContinueDrag(object sender, QueryContinueDragEventArgs e)
        {
            if (cancel)
            {
                e.Action = DragAction.Cancel;
                e.Handled = true;
            }
        }

        private static void OnDragOver(object sender, DragEventArgs e)
        {
            if (current == null || e == lastArgs)
            {
                return;
            }
            lastArgs = e;
            e.Effects = Evaluate(current, e) ? Effect(e) : DragDropEffects.None;
            e.Handled = true;
            MoveCue(current, sender as UIElement, e);
        }

        private static void OnDrop(object sender, DragEventArgs e)
        {
            if (current == null || e == lastArgs)
            {
                return;
            }
            lastArgs = e;
            e.Handled = true;
            DragDropOptions options = current;
            if (!Evaluate(options, e))
            {
                e.Effects = DragDropEffects.None;
                return;
            }
            e.Effects = Effect(e);
            RadTreeViewItem item = options.Source as RadTreeViewItem;
            RadTreeView from = item == null ? null : item.ParentTreeView;
            RadTreeViewItem targetItem = options.Destination as RadTreeViewItem;
            RadTreeView into = targetItem == null ? options.Destination as RadTreeView : targetItem.ParentTreeView;
            if (from != null && into != null && from.IsDragDropEnabled && into.IsDragDropEnabled && !startHandled
                && !from.OnPreviewDragEnded(item) && (into == from || !into.OnPreviewDragEnded(item)))
            {
                MoveItem(item, options.Destination);
            }
            options.Status = DragStatus.DropComplete;
            Info(DropInfoEvent, options.Destination, options);
        }

        private static DragDropEffects Effect(DragEventArgs e)
        {
            return (e.KeyStates & DragDropKeyStates.ControlKey) != 0 ? DragDropEffects.Copy : DragDropEffects.Move;
        }

        // Asks the target and the source whether a drop here is possible; tells the target when the answer changes.
        private static bool Evaluate(DragDropOptions options, DragEventArgs e)
        {
            FrameworkElement target = Find(e.OriginalSource as DependencyObject, false);
            options.Destination = target;
            bool possible = false;
            RadTreeViewItem item = target as RadTreeViewItem;
            if (item != null)
            {
                item.DropPosition = item.PositionAt(e);
            }
            // As in a tree, nothing is dropped on itself or inside its own subtree.
            for (RadTreeViewItem parent = item; parent != null && target != null; parent = parent.ParentItem)
            {
                if (parent == options.Source) target = null;
            }
            if (target != null)
            {
                options.Status = DragStatus.DropDestinationQuery;
                possible = Query(DropQueryEvent, target, options) == true;
                if (possible)
                {
                    options.Status = DragStatus.DropSourceQuery;
                    possible = Query(DragQueryEvent, options.Source, options) != false;
                }
            }
            options.Status = possible ? DragStatus.DropPossible : DragStatus.DropImpossible;
            DropPosition position = item == null ? DropPosition.Inside : item.DropPosition;
            if (target != lastTarget || possible != lastPossible || position != lastPosition)
            {
                lastTarget = target;
                lastPossible = possible;
                lastPosition = position;
                UpdateCue(options.DragCue as TreeViewDragCue, item, possible);
                if (target != null)
                {
                    Info(DropInfoEvent, target, options);
                }
            }
            return possible;
        }

        private static bool? Query(RoutedEvent routedEvent, FrameworkElement target, DragDropOptions options)
        {
            DragDropQueryEventArgs args = new DragDropQueryEventArgs(routedEvent, target, options);
            target.RaiseEvent(args);
            return args.QueryResult;
        }

        private static void Info(RoutedEvent routedEvent, FrameworkElement target, DragDropOptions options)
        {
            target.RaiseEvent(new DragDropEventArgs(routedEvent, target, options));
        }

        // The tree's own drop: the item moves before, after or into the target item, or to the end of the target tree.
        private static void MoveItem(RadTreeViewItem item, FrameworkElement target)
        {
            RadTreeViewItem targetItem = target as RadTreeViewItem;
            ItemsControl from = item.Parent as ItemsControl;
            ItemsControl into = targetItem == null || targetItem.DropPosition == DropPosition.Inside ? target as ItemsControl : targetItem.Parent as ItemsControl;
            if (from == null || into == null)
            {
                return;
            }
            int index = into.Items.Count;
            if (targetItem != null && targetItem.DropPosition != DropPosition.Inside)
            {
                index = into.Items.IndexOf(targetItem) + (targetItem.DropPosition == DropPosition.After ? 1 : 0);
            }
            if (from == into && from.Items.IndexOf(item) < index)
            {
                index--;
            }
            from.Items.Remove(item);
            into.Items.Insert(index, item);
            if (targetItem != null && targetItem.DropPosition == DropPosition.Inside)
            {
                targetItem.IsExpanded = true;
            }
        }

        private static void UpdateCue(TreeViewDragCue cue, RadTreeViewItem target, bool possible)
        {
            if (cue == null)
            {
                return;
            }
            cue.IsDropPossible = possible;
            RadTreeView tree = target == null ? null : target.ParentTreeView;
            if (possible && tree != null)
            {
                cue.DragActionContent = target.DropPosition == DropPosition.Before ? tree.TextDropBefore ?? "Drop before"
                    : target.DropPosition == DropPosition.After ? tree.TextDropAfter ?? "Drop after" : tree.TextDropIn ?? "Drop in";
                cue.DragTooltipContent = target.Header;
            }
            else
            {
                cue.DragActionContent = null;
                cue.DragTooltipContent = null;
            }
        }

        // Shows the drag cue a little below and right of the mouse.
        private static void MoveCue(DragDropOptions options, UIElement relativeTo, DragEventArgs e)
        {
            PresentationSource presentation = relativeTo == null ? null : PresentationSource.FromVisual(relativeTo);
            UIElement cue = options.DragCue as UIElement;
            if (cue == null || presentation == null)
            {
                return;
            }
            if (cuePopup == null)
            {
                cuePopup = new Popup { AllowsTransparency = true, IsHitTestVisible = false, Placement = PlacementMode.Absolute };
            }
            if (cuePopup.Child != cue)
            {
                cuePopup.Child = null;
                cue.IsHitTestVisible = false;
                cuePopup.Child = cue;
            }
            Point screen = presentation.CompositionTarget.TransformFromDevice.Transform(relativeTo.PointToScreen(e.GetPosition(relativeTo)));
            cuePopup.HorizontalOffset = screen.X + 12;
            cuePopup.VerticalOffset = screen.Y + 16;
            cuePopup.IsOpen = true;
        }
    }
}
