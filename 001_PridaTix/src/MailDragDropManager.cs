using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Telerik.Windows.Controls.DragDrop;

namespace PridaTix
{
    /// <summary>
    /// The mail list (a ListView of Mail). Every row may be dragged: the drag-and-drop manager then
    /// raises DragQuery on the row (a ListViewItem, Options.Source), which bubbles to the list, and
    /// DropQuery/DropInfo on the folder trees (MainForm.OnMailDragQuery, OnMailDropQuery,
    /// OnDropInsideMailDropInfo).
    /// </summary>
    public class MailDragDropManager : ListView
    {
        ListViewItem deferredItem;

        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            base.PrepareContainerForItemOverride(element, item);
            RadDragAndDropManager.SetAllowDrag(element, true);
        }

        protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            deferredItem = DragSelection.Press(this, e);
            base.OnPreviewMouseLeftButtonDown(e);
        }

        protected override void OnPreviewMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            DragSelection.Release(this, ref deferredItem);
            base.OnPreviewMouseLeftButtonUp(e);
        }
    }

    /// <summary>
    /// A plain click on a row of a multiple selection would reduce the selection to that row at
    /// once, before a drag of all selected rows could start. The click is therefore applied on
    /// release, and only if no drag took place in between.
    /// </summary>
    internal static class DragSelection
    {
        internal static ListViewItem Press(ListView list, MouseButtonEventArgs e)
        {
            if (e.ClickCount != 1 || Keyboard.Modifiers != ModifierKeys.None || list.SelectedItems.Count < 2) return null;
            ListViewItem item = null;
            try
            {
                item = ItemsControl.ContainerFromElement(list, e.OriginalSource as DependencyObject) as ListViewItem;
            }
            catch
            {
            }
            if (item == null || !item.IsSelected) return null;
            e.Handled = true;
            return item;
        }

        internal static void Release(ListView list, ref ListViewItem item)
        {
            if (item != null && item.IsMouseOver)
            {
                list.SelectedItems.Clear();
                item.IsSelected = true;
                item.Focus();
            }
            item = null;
        }
    }
}
