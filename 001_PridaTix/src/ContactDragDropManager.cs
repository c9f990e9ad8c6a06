using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Telerik.Windows.Controls.DragDrop;

namespace PridaTix
{
    /// <summary>
    /// The contact list of the main window (a ListView of contacts). Its rows may be dragged onto
    /// the address book trees and the list accepts drops; MainForm.InitDragAB attaches the
    /// DragQuery/DropQuery/DropInfo handlers.
    /// </summary>
    public class ContactDragDropManager : ListView
    {
        ListViewItem deferredItem;

        public ContactDragDropManager()
        {
            RadDragAndDropManager.SetAllowDrop(this, true);
        }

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
}
