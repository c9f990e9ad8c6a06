using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls.DragDrop;

namespace PridaTix
{
    /// <summary>
    /// The contact list of the main window (a ListView of contacts). Its rows may be dragged onto
    /// the address book trees and the list accepts drops; MainForm.InitDragAB attaches the
    /// DragQuery/DropQuery/DropInfo handlers.
    /// </summary>
    public class ContactDragDropManager : DragSelectListView
    {
        public ContactDragDropManager()
        {
            RadDragAndDropManager.SetAllowDrop(this, true);
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new ContactListViewItem();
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
