namespace PridaTix
{
    /// <summary>
    /// The mail list (a ListView of Mail). Every row may be dragged: the drag-and-drop manager then
    /// raises DragQuery on the row (a ListViewItem, Options.Source), which bubbles to the list, and
    /// DropQuery/DropInfo on the folder trees (MainForm.OnMailDragQuery, OnMailDropQuery,
    /// OnDropInsideMailDropInfo).
    /// </summary>
    public class MailDragDropManager : DragSelectListView
    {
    }
}
