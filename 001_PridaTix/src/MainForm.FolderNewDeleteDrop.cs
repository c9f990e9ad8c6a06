/*
 * Handles the mail window's message list and folder tree: the list's context menu, showing raw
 * mail headers, a once-a-second time log, creating and deleting mail folders, drag and drop of
 * messages, folders and mailboxes, and the mailto toggle. Folders live as "folder" elements in a
 * per-mailbox mailfolders.xml, and mailboxes in mailboxes.xml; each edit loads the XML, changes
 * it, saves it, then sets XMLFolderName to "inbox" and calls UpdateFolders(true) to rebuild the
 * tree. The folder tree is a flat list in which "fParent" holds the parent's "fEvent" key, and a
 * subtree is found by walking forward from its root in document order. Drag and drop shares state
 * across handlers: PreviewMouseDown sets NoDragMail, the drag query snapshots the selected mails
 * into dragMails, and the drop handler moves that snapshot and clears it. The mailto handlers use
 * ChgMailTo as a guard so that setting the check box in code does not fire them again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Telerik.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Controls.Primitives;
using ListViewItem = Telerik.Windows.Controls.ListViewItem;
using DP_WPF;
using System.IO;
using Ini;
using System.Xml.Linq;
using Microsoft.Win32;
using Telerik.Windows;
using Telerik.Windows.Controls.DragDrop;
using Telerik.Windows.Controls.TreeView;
using TextBox = System.Windows.Controls.TextBox;
using MessageBox = System.Windows.MessageBox;
using Label = System.Windows.Controls.Label;
using System.Windows.Threading;
using MessageBoxButton = System.Windows.MessageBoxButton;
using HtmlAgilityPack;
using System.Web.Hosting;

namespace PridaTix
{
    /// <summary>
    /// Логика взаимодействия для MainForm.xaml
    /// </summary>
    public partial class MainForm : Window
    {
        #region <Сообщения>
        #region <Действия, связанные с раскрытием контекстного меню список писем>
        // Контекстное меню списка писем
        private void myListView_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Records whether this press was a right click, and sets NoDragMail so that the next
            // drag query from the list is refused.
            mouseRightClick = e.RightButton == MouseButtonState.Pressed;
            NoDragMail = true;
            SetMailsPage();
            // An empty list has nothing to mark or select, so both items are hidden regardless of
            // the RSS mode.
            if (myListView.Items.Count == 0)
            {
                mcMarkAs.Visibility = System.Windows.Visibility.Collapsed;
                mcSelectAll.Visibility = System.Windows.Visibility.Collapsed;
            }
            else
            {
                // Marking messages is hidden in RSS mode even when the list has items.
                mcMarkAs.Visibility = RSS ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
                mcSelectAll.Visibility = System.Windows.Visibility.Visible;
            }
            spCheckFields.Visibility = RSS ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            mcCheckFields.Visibility = RSS ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            mcSearchMails.Visibility = RSS ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            // The second search item appears only when both the search item and the forward item
            // are visible, so it depends on mcForward's state at the moment the menu opens.
            mcSearchMails2.Visibility = mcSearchMails.Visibility == System.Windows.Visibility.Visible && mcForward.Visibility == System.Windows.Visibility.Visible
                                        ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// Просмотр заголовков писем
        /// </summary>
        /// <param name="_objListView"></param>
        public void ShowEmailsHeaders(MailDragDropManager _objListView = null)
        {
            // Errors are only reported in debug mode, so a failure leaves the remaining selected
            // mails without a header window.
            try
            {
                // A null argument means the main list, whose Mail.File is a bare file name; any
                // other list's Mail.File is used as a complete path.
                bool main = _objListView == null;
                MailDragDropManager mListView = main ? myListView : _objListView;
                // The indexes are positions in the list's default collection view, so GetItemAt
                // returns mails in their displayed sort and filter order rather than their order
                // in the source collection.
                List<int> mailIndexes = SelectedItemIndexes(false, _objListView);
                if (mailIndexes.Count == 0) return;
                var viewSource = (CollectionView)CollectionViewSource.GetDefaultView(mListView.ItemsSource);
                foreach (var index in mailIndexes)
                {
                    var mail = (Mail)viewSource.GetItemAt(index);
                    // For the main list, the path is built as the folder's data path plus
                    // "\files\" plus the file name, using the mail's own folder and mailbox. One
                    // header window is opened per selected mail.
                    App.ShowMailHeader(main ? App.getMailFolderPath(mail.Folder, mail.MailBox, false) +"\\files\\" + mail.File : mail.File, mail.From, "");
                }
            }
            catch (Exception ex)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1051:   " + ex.Message);
            }
            return;
        }
        #endregion

        #region <Действия, связанные с просмотром заголовка письма>
        private void mMailHeader_Click(object sender, RoutedEventArgs e)
        {
            ShowEmailsHeaders();
        }
        #endregion
        #endregion

        #region <Таймер>
        private void testLog()
        {
            // A DispatcherTimer ticks on the UI thread, so the file write in each tick runs on
            // that thread once a second until the timer is stopped.
            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _timer.Tick += (object a, EventArgs b) =>
            {
                try
                {
                    // Each tick appends one line holding the current time in long format; write
                    // failures are swallowed unless debug mode is on.
                    File.AppendAllText(logFile, DateTime.Now.ToLongTimeString() + "\r\n");
                }
                catch (Exception ex)
                {
                    if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1402:   Ошибка записи в файл:\r\n\r\n" + ex.Message);
                }
            };
            _timer.Start();
        }
        #endregion

        #region <Добавить почтовую папку>
        private void fldNew_Click(object sender, Telerik.Windows.RadRoutedEventArgs e)
        {
            try
            {
                string folderName = "";
                // Only tree items with a non-empty Uid, which names the mailbox directory under
                // App.MailFolderPath, can receive a new folder.
                if (ContextItem.Uid.Length > 0)
                {
                    string xmlfile = App.MailFolderPath + ContextItem.Uid + "\\mailfolders.xml";
                    if (ContextItem == null || !App.SafeFileExists(xmlfile)) return;

                    string title = "Создание новой почтовой папки";
                    dlgFolder dialog = new dlgFolder
                    {
                        Title = title,
                        FolderName = { Text = folderName },
                        FolderType = { IsEnabled = false, Opacity = 0.5 }
                    };
                    App.PlaySound("dialogue");
                    // canTopInfo is cleared for the duration of the modal dialog and set again
                    // once it closes.
                    App.canTopInfo = false;
                    var result = dialog.ShowDialog();
                    App.canTopInfo = true;

                    if (result == true)
                    {
                        // An empty name cancels the creation, and the dialog is closed before
                        // returning.
                        if (ContextItem == null || dialog.FolderName.Text.Length == 0)
                        {
                            try { dialog.Close(); } catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1052:   " + ex.Message); }
                            return;
                        }

                        if (App.ks23) dialog.FolderPathType.SelectedIndex = 0;

                        folderName = dialog.FolderName.Text;
                        var doc = XDocument.Load(xmlfile);
                        var elements = from c in doc.Elements("folders").Elements("folder")
                                       select c;

                        bool bAdded = false;
                        string fParent = ContextItem.Tag.ToString();
                        // A root item whose Tag equals its Uid is the mailbox node itself, so the
                        // new folder gets no parent and becomes top-level.
                        if (ContextItem.ParentItem == null && ContextItem.Tag.ToString().ToLower() == ContextItem.Uid.ToLower()) fParent = "";
                        var fItem = (DP_WPF.Controls.RibbonComboBoxItem)dialog.FolderType.Items.GetItemAt(dialog.FolderType.SelectedIndex);
                        string fEvent = fItem.Tag.ToString();
                        string fPicture = fItem.Image.ToString();
                        if (fEvent.Length > 0) fEvent = fEvent.ToLower();
                        // A system folder type keeps its own tag and icon as the key. Any other
                        // type gets a key built from the folder name by App.StringToFilename, plus
                        // the generic folder icon.
                        if (!App.IsSystemFolder(fEvent))
                        {
                            fEvent = App.StringToFilename(dialog.FolderName.Text);
                            fPicture = "pack://application:,,,/Images/PridaTix/folder.png";
                        }

                        // Makes the key unique among the file's folders by appending a counter.
                        // For example, if "work" and "work 1" exist, the first pass yields "work
                        // 1", the second "work 2", and the third finds no match and breaks. The
                        // counter always builds on the base key, so numbers do not pile up as
                        // "work 1 2".
                        int ix = 0;
                        string ifEvent = fEvent;
                        while (true)
                        {
                            foreach (var element in elements)
                            {
                                if (element.Element("fEvent").Value.ToLower() == fEvent.ToLower())
                                {
                                    ++ix;
                                    fEvent = ifEvent + " " + ix.ToString();
                                    goto next;
                                }
                            }
                            break;
                        next:;
                        }

                        
                        string fExternalMode = "0", fExternalPath = "";
                        // The folder keeps its data at an external path only when path selection
                        // is allowed, a non-default path type is chosen, and the typed directory
                        // already exists; otherwise mode "0" with an empty path is stored.
                        if (!App.ks23 && dialog.FolderPathType.SelectedIndex > 0 && dialog.FolderPath.Text.Length > 1 && Directory.Exists(dialog.FolderPath.Text))
                        {
                            fExternalMode = "1";
                            fExternalPath = dialog.FolderPath.Text;
                        }
                        
                        // The element's child order and comments form the folder record layout
                        // that the other handlers read by element name: fParent, fName, fEvent,
                        // fPicture, fExpand, fExternalMode, fExternalPath and fMailBox.
                        var newElement = new XElement("folder",
                                                                 new XComment("Название родительской папки"),
                                                                 new XElement("fParent", fParent),
                                                                 new XComment("Название папки"),
                                                                 new XElement("fName", dialog.FolderName.Text),
                                                                 new XComment("Назначение папки"),
                                                                 new XElement("fEvent", fEvent),
                                                                 new XComment("Пиктограмма"),
                                                                 new XElement("fPicture", fPicture),
                                                                 new XComment("Показать вложенные папки"),
                                                                 new XElement("fExpand", "true"),
                                                                 new XComment("Место расположения файлов данных папки"),
                                                                 new XElement("fExternalMode", fExternalMode),
                                                                 new XComment("Фиксированный путь для файлов данных папки"),
                                                                 new XElement("fExternalPath", fExternalPath),
                                                                 new XComment("Почтовый ящик"),
                                                                 new XElement("fMailBox", ""));

                        // For a subfolder, the new element is placed directly after the context
                        // folder, whose key is its fParent. This keeps the rule that children
                        // follow their parent in document order.
                        if (fParent.Length > 0)
                        {
                            foreach (var element in elements)
                            {
                                if (element.Element("fEvent").Value.ToLower() == ContextItem.Tag.ToString().ToLower())
                                {
                                    element.AddAfterSelf(newElement);
                                    bAdded = true;
                                    break;
                                }
                            }
                        }

                        // When no parent element was found, or the item was the mailbox root, the
                        // folder is cleared to top-level and inserted before the first folder. The
                        // loop body runs at most once. A file with no folders leaves bAdded false,
                        // and nothing is saved.
                        if (!bAdded)
                        {
                            newElement.Element("fParent").Value = "";
                            foreach (var element in elements)
                            {
                                element.AddBeforeSelf(newElement);
                                bAdded = true;
                                break;
                            }
                        }

                        if (bAdded)
                        {
                            while (true)
                            {
                                // The save is attempted once; a failure is rethrown to the outer
                                // handler, which shows it in a message box, and the tree is not
                                // refreshed.
                                try { doc.Save(xmlfile); break; } catch { throw; }
                            }
                            // After saving, selection returns to the inbox and the folder tree is
                            // rebuilt from the file.
                            XMLFolderName = "inbox";
                            UpdateFolders(true);
                        }
                    }

                    try { dialog.Close(); } catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1053:   " + ex.Message); }
                }
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Создание новой почтовой папки", MessageBoxButton.OK, MessageBoxImage.Error); }
        }
        #endregion

        #region <Drag and Drop - Перетаскивание сообщений в другую папку или перемещение почтовой папки>
        private void OnDropInsideMailDropInfo(object sender, DragDropEventArgs e)
        {
            try
            {
                // Only the completed drop is handled; earlier drag statuses pass through
                // unchanged.
                if (e.Options.Status != DragStatus.DropComplete) return;

                bool isMoved = false;
                var destination = (RadTreeViewItem)e.Options.Destination;
                string dUid = destination.Uid;
                // Dropping on a mailbox root node, whose Tag equals its Uid, targets that
                // mailbox's inbox.
                string dTag = destination.Tag.ToString();
                if (destination.ParentItem == null && dTag.ToLower() == dUid.ToLower()) dTag = "inbox";
                // The kind of drag is chosen from the source's runtime type name: a list item
                // means mail messages, and a tree item means a folder or mailbox.
                if (e.Options.Source.GetType().ToString().ToLower().IndexOf("listviewitem") >= 0)
                {
                    // Moves or copies, depending on CopyMail, the mails captured at drag start
                    // into the destination folder of the destination mailbox, then drops the
                    // snapshot so a later drop cannot reuse it.
                    MoveMailMessages(dTag, dragMails, dUid, CopyMail);
                    dragMails.Clear();
                }
                else if (e.Options.Source.GetType().ToString().ToLower().IndexOf("radtreeviewitem") >= 0) // перемещение почтовой папки
                {
                    var source = (RadTreeViewItem)e.Options.Source;
                    // A root tree item whose Uid equals its Tag is a mailbox, and mailboxes are
                    // reordered in mailboxes.xml, matched by mbMailAddress.
                    if (source.ParentItem == null && source.Uid.ToLower() == source.Tag.ToString().ToLower()) // Перетаскивание почтового ящика
                    {
                        string xmlfile = App.MailFolderPath + "mailboxes.xml";
                        if (App.SafeFileExists(xmlfile))
                        {
                            var doc = XDocument.Load(xmlfile);
                            var elements = from c in doc.Elements("mailboxes").Elements("mailbox")
                                           select c;

                            XElement newElement = null;
                            isMoved = false;
                            foreach (var element in elements)
                            {
                                // The dragged mailbox is detached from the document first, so the
                                // destination search below cannot match it.
                                if (element.Element("mbMailAddress").Value.ToLower() == source.Uid.ToLower())
                                {
                                    newElement = element;
                                    element.Remove();
                                    break;
                                }
                            }

                            foreach (var element in elements)
                            {
                                if (element.Element("mbMailAddress").Value.ToLower() == destination.Uid.ToLower())
                                {
                                    // Only Before and After reorder a mailbox. Any other drop
                                    // position leaves isMoved false, so the in-memory removal is
                                    // never saved and the file stays as it was.
                                    if (destination.DropPosition == DropPosition.Before)
                                    {
                                        element.AddBeforeSelf(newElement);
                                        isMoved = true;
                                        break;
                                    }
                                    if (destination.DropPosition == DropPosition.After)
                                    {
                                        element.AddAfterSelf(newElement);
                                        isMoved = true;
                                    }
                                    break;
                                }
                            }

                            if (isMoved)
                            {
                                // Saving is tried once. If the file is locked or read-only, the
                                // tree is rebuilt from the unchanged file.
                                while (true)
                                {
                                    try { doc.Save(xmlfile); break; } catch { break; }
                                }
                            }
                        }
                    }
                    else // Перетаскивание почтовой папки
                    {
                        // The folder file is taken from the destination's mailbox, so the dragged
                        // folder is looked up in that same file. If it is not found there, the
                        // handler returns without any change.
                        string xmlUid = destination.Uid.ToLower();
                        string xmlfile = App.MailFolderPath + xmlUid + "\\mailfolders.xml";
                        if (App.SafeFileExists(xmlfile))
                        {
                            var doc = XDocument.Load(xmlfile);
                            var elements = from c in doc.Elements("folders").Elements("folder")
                                           select c;

                            XElement newElement = null;
                            isMoved = false;

                            List<XElement> sourceElements = new List<XElement>();
                            // Collects the dragged folder and then every later element whose
                            // fParent matches a collected key. This gathers the whole subtree, as
                            // long as children follow their parents in document order. Example:
                            // dragging "a" with "b" (parent "a") and "c" (parent "b") gives [a, b,
                            // c].
                            foreach (var element in elements)
                            {
                                if (sourceElements.Count < 1)
                                {
                                    if (element.Element("fEvent").Value.ToLower() == source.Tag.ToString().ToLower())
                                    {
                                        sourceElements.Add(element);
                                    }
                                }
                                else
                                {
                                    string fParent = element.Element("fParent").Value.ToLower();
                                    if (fParent.Length > 0)
                                    {
                                        foreach (var sel in sourceElements)
                                        {
                                            if (fParent == sel.Element("fEvent").Value.ToLower())
                                            {
                                                sourceElements.Add(element);
                                                break;
                                            }
                                        }
                                    }
                                }
                            }

                            if (sourceElements.Count == 0) return;
                            // Удаление перетаскиваемых почтовых папок
                            while (true)
                            {
                                foreach (var element in elements)
                                {
                                    foreach (var sel in sourceElements)
                                    {
                                        if (element.Element("fEvent").Value.ToLower() == sel.Element("fEvent").Value.ToLower())
                                        {
                                            element.Remove();
                                            goto next;
                                        }
                                    }
                                }
                                break;
                            next: ;
                            }

                            // Определение элемента назначения
                            foreach (var element in elements)
                            {
                                // If the destination was part of the dragged subtree, it is now
                                // detached and never matches, so isMoved stays false and nothing
                                // is saved.
                                if (element.Element("fEvent").Value.ToLower() == destination.Tag.ToString().ToLower())
                                {
                                    newElement = null;
                                    foreach (var sel in sourceElements)
                                    {
                                        // The first collected element is the dragged root; it
                                        // alone gets a new parent, while the descendants keep
                                        // their fParent values so the subtree stays intact.
                                        newElement = sel;
                                        sourceElements.Remove(sel);
                                        break;
                                    }
                                    if (newElement == null) return;
                                    // Before and After make the folder a sibling of the
                                    // destination by copying its parent. Any other position nests
                                    // it inside the destination and expands the destination so the
                                    // moved folder is visible.
                                    if (destination.DropPosition == DropPosition.Before)
                                    {
                                        newElement.Element("fParent").Value = element.Element("fParent").Value;
                                        element.AddBeforeSelf(newElement);
                                    }
                                    else if (destination.DropPosition == DropPosition.After)
                                    {
                                        newElement.Element("fParent").Value = element.Element("fParent").Value;
                                        element.AddAfterSelf(newElement);
                                    }
                                    else
                                    {
                                        newElement.Element("fParent").Value = element.Element("fEvent").Value;
                                        element.Element("fExpand").Value = "true";
                                        element.AddAfterSelf(newElement);
                                    }
                                    isMoved = true;

                                    // Re-inserts the descendants in their collected order, each
                                    // directly after the previous one, so the subtree stays
                                    // contiguous after its new root.
                                    while (sourceElements.Count > 0)
                                    {
                                        var pass = newElement;
                                        foreach (var sel in sourceElements)
                                        {
                                            newElement = sel;
                                            sourceElements.Remove(sel);
                                            break;
                                        }

                                        pass.AddAfterSelf(newElement);
                                    }
                                    break;
                                }
                            }

                            if (isMoved)
                            {
                                while (true)
                                {
                                    // As with mailboxes, a failed save is ignored, and the refresh
                                    // below reloads the tree from the file as it is on disk.
                                    try { doc.Save(xmlfile); break; } catch { break; }
                                }
                            }
                        }
                    }
                }
                // The copy mode is reset after every completed drop, whatever was dragged.
                unsetCopyMail();
                if (isMoved)
                {
                    XMLFolderName = "inbox";
                    UpdateFolders(true);
                }
            }
            catch (Exception ex)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1054:   " + ex.Message);
            }
        }

        private void OnMailDragQuery(object sender, DragDropQueryEventArgs e)
        {
            try
            {
                // The first query after a press on the list is refused and the flag cleared, so
                // that query cannot start a mail drag.
                if (NoDragMail)
                {
                    e.QueryResult = false;
                    e.Handled = false;
                    NoDragMail = false;
                    return;
                }

                if (e.Options.Status == DragStatus.DragQuery)
                {
                    // Mails cannot be dragged while the list shows RSS items.
                    if (RSS)
                    {
                        e.QueryResult = false;
                        e.Handled = false;
                        return;
                    }

                    e.QueryResult = true;
                    e.Handled = true;
                    // The drag is accepted even with no selection, but then no cue is built and
                    // dragMails keeps its previous contents.
                    if (myListView.SelectedItems.Count == 0) return;
                    ContentControl cc = RadDragAndDropManager.GenerateArrowCue();
                    cc.Template = this.Resources["CustomArrowTemplate"] as ControlTemplate;
                    StyleManager.SetTheme(cc, telerik); //set the desired theme to the DragCue;
                    e.Options.ArrowCue = cc;
                    e.Options.ArrowCue.Padding = new Thickness(0, 0, 0, 0);
                    e.Options.ArrowCue.Opacity = 0.4;

                    // Snapshots the selected mails at drag start through the default view, so the
                    // drop handler moves exactly what was selected then, even if the list changes
                    // during the drag.
                    dragIndexes = SelectedItemIndexes();
                    if (dragIndexes.Count == 0) return;
                    dragMails.Clear();
                    var viewSource = (CollectionView)CollectionViewSource.GetDefaultView(myListView.ItemsSource);
                    foreach (var index in dragIndexes)
                    {
                        dragMails.Add((Mail)viewSource.GetItemAt(index));
                    }
                    TreeViewDragCue tvdc = new TreeViewDragCue();
                    StyleManager.SetTheme(tvdc, telerik); //set the desired theme to the DragCue;
                    tvdc.IsDropPossible = true;
                    e.Options.DragCue = tvdc;
                }

                // Always agrees to act as a drop source once the drag is under way.
                if (e.Options.Status == DragStatus.DropSourceQuery)
                {
                    e.QueryResult = true;
                    e.Handled = true;
                }
            }
            catch (Exception ex)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1055:   " + ex.Message);
            }
        }
        #endregion

        #region <Удалить почтовую папку>
        private void fldDelete_Click(object sender, Telerik.Windows.RadRoutedEventArgs e)
        {
            try
            {
                // Deletion requires a tree item with a mailbox Uid and a non-empty folder key.
                if (ContextItem.Uid.Length > 0 && ContextItem.Tag != null && !String.IsNullOrEmpty(ContextItem.Tag.ToString()))
                {
                    // The mailbox root node, whose Tag equals its Uid, cannot be deleted as a
                    // folder.
                    if (ContextItem == null || (ContextItem.ParentItem == null && ContextItem.Tag.ToString().ToLower() == ContextItem.Uid.ToLower())) return;

                    string fName = "«" + ContextItem.HeaderStringFormat + "»";
                    string title = "Удаление почтовой папки " + fName;
                    string text = "Вы действительно хотите удалить почтовую папку " + fName;
                    // The folder file is chosen by App.myMailBoxName rather than by the item's
                    // Uid, so the match below must find the folder in the current mailbox's file.
                    string MailBoxUid = App.myMailBoxName;
                    string xmlfile = App.MailFolderPath + MailBoxUid + "\\mailfolders.xml";
                    if (!App.SafeFileExists(xmlfile)) return;

                    var doc = XDocument.Load(xmlfile);
                    var elements = from c in doc.Elements("folders").Elements("folder")
                                   select c;

                    // Определить перечень удаляемых папок и папок, вложенных в ней
                    List<XElement> sourceElements = new List<XElement>();
                    foreach (var element in elements)
                    {
                        if (sourceElements.Count < 1)
                        {
                            // The folder to delete must match both its key and its displayed name
                            // (HeaderStringFormat); its descendants are then gathered from later
                            // elements by fParent, as in the drag handler.
                            if (element.Element("fEvent").Value.ToLower() == ContextItem.Tag.ToString().ToLower() && element.Element("fName").Value.ToLower() == ContextItem.HeaderStringFormat.ToLower())
                            {
                                sourceElements.Add(element);
                            }
                        }
                        else
                        {
                            string fParent = element.Element("fParent").Value.ToLower();
                            if (fParent.Length > 0)
                            {
                                foreach (var sel in sourceElements)
                                {
                                    if (fParent == sel.Element("fEvent").Value.ToLower())
                                    {
                                        sourceElements.Add(element);
                                        break;
                                    }
                                }
                            }
                        }
                    }

                    if (sourceElements.Count == 0) return;
                    string addText = "";
                    // The prompt mentions nested folders: a count of 2 means one subfolder, and a
                    // higher count means several.
                    if (sourceElements.Count == 2) addText = " вместе с вложенной папкой";
                    if (sourceElements.Count > 2) addText = " вместе с вложенными папками";
                    if (!App.ConfirmDialogue(title, text + addText + "?")) return;
                    // Удаление почтовых папок
                    bool isRemoved = false;
                    // Each pass deletes one collected folder from the XML and empties its data
                    // directory on disk, then restarts. Both sequences change inside the loops, so
                    // enumeration cannot go on after a removal.
                    while (true)
                    {
                        if (sourceElements.Count <= 0) break;
                        foreach (var element in sourceElements)
                        {
                            foreach (var selement in elements)
                            {
                                if (selement.Element("fEvent").Value.ToLower() == element.Element("fEvent").Value.ToLower())
                                {
                                    // The data path is resolved from the element before it is
                                    // removed from the document.
                                    string sPath = App.getMailFolderPath(element.Element("fEvent").Value, MailBoxUid, false);
                                    selement.Remove();
                                    sourceElements.Remove(element);
                                    // Data directories are emptied inside the loop, before the XML
                                    // is saved below.
                                    App.EmptyFolder(sPath, true);
                                    isRemoved = true;
                                    goto next;
                                }
                            }
                        }
                        break;
                    next:;
                    }

                    if (isRemoved)
                    {
                        while (true)
                        {
                            // A failed save is rethrown, and the outer catch reports it in a
                            // message box titled for folder deletion.
                            try { doc.Save(xmlfile); break; } catch { throw; }
                        }
                        XMLFolderName = "inbox";
                        UpdateFolders(true);
                    }
                }
            }
            catch (Exception ex)
            { MessageBox.Show(ex.Message, "Удаление почтовой папки", MessageBoxButton.OK, MessageBoxImage.Error); }
        }
        #endregion
        #region <Вкл/Выкл mailto>
        private void mMailTo_Checked(object sender, RoutedEventArgs e)
        {
            // ChgMailTo is false while this code or MailToSet changes the check box itself, so
            // those nested Checked events return here at once.
            if (!ChgMailTo) return;
            ChgMailTo = false;
            try
            {
                // If registration as the mailto handler fails, or is not attempted, the box is
                // unchecked again.
                if (!MailToSet(true))
                {
                    try { this.mMailTo.IsChecked = false; }
                    catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1056:   " + ex.Message); }
                }
            }
            catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1057:   " + ex.Message); }

            ChgMailTo = true;
        }

        private bool MailToSet(bool ismailto)
        {
            bool mailto = false;
            bool chg = ChgMailTo;
            // Returns false without any change before the window has loaded or when
            // App.CurrentUser is set, so the calling handler then reverts the box.
            if (!isLoad || App.CurrentUser.Length > 0) return mailto;
            try
            {
                // After App.SetMailTo, the box is resynced with the actual state reported by
                // App.IsMailTo, with the guard cleared so that the sync does not re-enter the
                // handlers.
                mailto = App.SetMailTo(ismailto);
                ChgMailTo = false;
                if (ismailto)
                {
                    // A successful enable attempt also stops the program from asking about mailto
                    // again.
                    App.AskSetMailTo = false;
                    if (!App.IsMailTo()) this.mMailTo.IsChecked = false;
                }
                else
                {
                    if (App.IsMailTo()) this.mMailTo.IsChecked = true;
                }
            }
            catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1058:   " + ex.Message); }
            // Restores the guard to its value on entry rather than to true, because the handlers
            // clear it before calling and set it again afterwards.
            ChgMailTo = chg;
            return mailto;
        }
        private void mMailTo_Unchecked(object sender, RoutedEventArgs e)
        {
            if (!ChgMailTo) return;
            ChgMailTo = false;
            try
            {
                // If disabling fails, or is not attempted, the box is checked again; the guard
                // prevents that from re-entering this handler.
                if (!MailToSet(false)) { try { this.mMailTo.IsChecked = true; } catch(Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1059:   " + ex.Message); } }
            }
            catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1060:   " + ex.Message); }
            ChgMailTo = true;
        }
        #endregion
    }
}
