using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Telerik.Windows.Controls.DragDrop;

namespace PridaTix
{
    /// <summary>
    /// A ListView whose rows may all be dragged with the drag-and-drop manager; the mail list and
    /// the contact list derive from it.
    /// A plain click on a row of a multiple selection would reduce the selection to that row at
    /// once, before a drag of all selected rows could start. The click is therefore applied on
    /// release, and only if no drag took place in between.
    /// </summary>
    public class DragSelectListView : ListView
    {
        ListViewItem deferredItem;

        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            base.PrepareContainerForItemOverride(element, item);
            RadDragAndDropManager.SetAllowDrag(element, true);
        }

        protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            deferredItem = PressedSelectedItem(e);
            base.OnPreviewMouseLeftButtonDown(e);
        }

        protected override void OnPreviewMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            if (deferredItem != null && deferredItem.IsMouseOver)
            {
                SelectedItems.Clear();
                deferredItem.IsSelected = true;
                deferredItem.Focus();
            }
            deferredItem = null;
            base.OnPreviewMouseLeftButtonUp(e);
        }

        /// <summary>
        /// The selected row a plain single click of a multiple selection was made on (the click
        /// is then held back), or null.
        /// </summary>
        ListViewItem PressedSelectedItem(MouseButtonEventArgs e)
        {
            if (e.ClickCount != 1 || Keyboard.Modifiers != ModifierKeys.None || SelectedItems.Count < 2) return null;
            ListViewItem item = null;
            try
            {
                item = ItemsControl.ContainerFromElement(this, e.OriginalSource as DependencyObject) as ListViewItem;
            }
            catch
            {
            }
            if (item == null || !item.IsSelected) return null;
            e.Handled = true;
            return item;
        }
    }
}
