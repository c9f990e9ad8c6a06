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

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new ContactListViewItem();
        }

        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            return item is ListViewItem;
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

    /// <summary>
    /// Row of the contact list. The drop handlers recognise a dragged contact by ".contact" in
    /// the text of the drag source (MainForm.OnDropInsideMyAddressBookDropInfo), which this
    /// type's name gives whatever the contact shows as text.
    /// </summary>
    public class ContactListViewItem : ListViewItem
    {
    }
}
