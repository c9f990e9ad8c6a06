// Stand-in for the Telerik WPF library (not served): only the members PridaTix uses.
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Telerik.Windows.Controls.DragDrop;

namespace Telerik.Windows.Controls
{
    /// <summary>
    /// Tree with a settable SelectedItem, a SelectedItems list, check boxes (IsOptionElementsEnabled,
    /// IsTriStateMode), and drag and drop of its items (IsDragDropEnabled) through RadDragAndDropManager.
    /// </summary>
    public class RadTreeView : System.Windows.Controls.TreeView
    {
        private readonly ObservableCollection<object> selectedItems = new ObservableCollection<object>();
        private bool syncing;
        private bool isDragDropEnabled;

        static RadTreeView()
        {
            EventManager.RegisterClassHandler(typeof(RadTreeView), RadDragAndDropManager.DragQueryEvent, new EventHandler<DragDropQueryEventArgs>(OnQuery));
            EventManager.RegisterClassHandler(typeof(RadTreeView), RadDragAndDropManager.DropQueryEvent, new EventHandler<DragDropQueryEventArgs>(OnQuery));
        }

        public RadTreeView()
        {
            selectedItems.CollectionChanged += OnSelectedItemsChanged;
        }

        public event SelectionChangedEventHandler SelectionChanged;

        public event EventHandler<RadRoutedEventArgs> Selected
        {
            add { AddHandler(RadTreeViewItem.SelectedRadEvent, value); }
            remove { RemoveHandler(RadTreeViewItem.SelectedRadEvent, value); }
        }

        public event EventHandler<RadRoutedEventArgs> Collapsed
        {
            add { AddHandler(RadTreeViewItem.CollapsedRadEvent, value); }
            remove { RemoveHandler(RadTreeViewItem.CollapsedRadEvent, value); }
        }

        /// <summary>Raised when an item of this tree starts to be dragged; Handled keeps the tree from moving it itself (the drag goes on).</summary>
        public event RadTreeViewDragEventHandler PreviewDragStarted;

        /// <summary>Raised before this tree moves an item dropped on it; Handled leaves the items as they are.</summary>
        public event RadTreeViewDragEndedEventHandler PreviewDragEnded;

        /// <summary>The selected item; setting an item selects it, null clears the selection.</summary>
        public new object SelectedItem
        {
            get { return base.SelectedItem; }
            set
            {
                TreeViewItem item = value as TreeViewItem;
                if (item != null)
                {
                    item.IsSelected = true;
                }
                else if (value == null && base.SelectedItem is TreeViewItem)
                {
                    ((TreeViewItem)base.SelectedItem).IsSelected = false;
                }
            }
        }

        /// <summary>The selection as a list (one item at most); Clear() clears the selection.</summary>
        public ObservableCollection<object> SelectedItems
        {
            get { return selectedItems; }
        }

        public SelectionMode SelectionMode { get; set; }

        public bool IsOptionElementsEnabled { get; set; }

        public bool IsTriStateMode { get; set; }

        public OptionListType ItemsOptionListType { get; set; }

        /// <summary>Lets items be dragged within and between trees that have it set.</summary>
        public bool IsDragDropEnabled
        {
            get { return isDragDropEnabled; }
            set
            {
                isDragDropEnabled = value;
                AllowDrop = value;
            }
        }

        /// <summary>Drag cue captions for dropping into, before and after an item.</summary>
        public string TextDropIn { get; set; }

        public string TextDropBefore { get; set; }

        public string TextDropAfter { get; set; }

        /// <summary>Expands the item's parents and scrolls it into view.</summary>
        public void BringItemIntoView(object item)
        {
            RadTreeViewItem target = item as RadTreeViewItem;
            if (target == null)
            {
                return;
            }
            for (RadTreeViewItem parent = target.ParentItem; parent != null; parent = parent.ParentItem)
            {
                parent.IsExpanded = true;
            }
            UpdateLayout();
            target.BringIntoView();
        }

        public void ExpandAll()
        {
            Expand(this);
        }

        private static void Expand(ItemsControl parent)
        {
            foreach (object child in parent.Items)
            {
                TreeViewItem item = child as TreeViewItem;
                if (item != null)
                {
                    item.IsExpanded = true;
                    Expand(item);
                }
            }
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new RadTreeViewItem();
        }

        protected override void OnSelectedItemChanged(RoutedPropertyChangedEventArgs<object> e)
        {
            base.OnSelectedItemChanged(e);
            syncing = true;
            selectedItems.Clear();
            if (e.NewValue != null)
            {
                selectedItems.Add(e.NewValue);
            }
            syncing = false;
            SelectionChangedEventHandler handler = SelectionChanged;
            if (handler != null)
            {
                handler(this, new SelectionChangedEventArgs(Selector.SelectionChangedEvent,
                    e.OldValue == null ? new object[0] : new[] { e.OldValue },
                    e.NewValue == null ? new object[0] : new[] { e.NewValue }));
            }
        }

        private void OnSelectedItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (syncing)
            {
                return;
            }
            TreeViewItem current = base.SelectedItem as TreeViewItem;
            if (current != null && !selectedItems.Contains(current))
            {
                current.IsSelected = false;
            }
        }

        // The tree answers drag and drop queries about its own items first (class handler), so
        // handlers added with handledEventsToo can still refuse.
        private static void OnQuery(object sender, DragDropQueryEventArgs e)
        {
            if (((RadTreeView)sender).IsDragDropEnabled && !e.Handled)
            {
                e.QueryResult = true;
                e.Handled = true;
            }
        }

        internal bool OnPreviewDragStarted(RadTreeViewItem item)
        {
            RadTreeViewDragEventArgs args = new RadTreeViewDragEventArgs(item);
            RadTreeViewDragEventHandler handler = PreviewDragStarted;
            if (handler != null)
            {
                handler(this, args);
            }
            return args.Handled;
        }

        internal bool OnPreviewDragEnded(RadTreeViewItem item)
        {
            RadTreeViewDragEndedEventArgs args = new RadTreeViewDragEndedEventArgs(item);
            RadTreeViewDragEndedEventHandler handler = PreviewDragEnded;
            if (handler != null)
            {
                handler(this, args);
            }
            return args.Handled;
        }
    }
}
