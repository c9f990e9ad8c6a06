/*
 * Drives the main window's mail-folder navigation, message moving and copying, window view modes,
 * note commands and RSS-channel editing. Clicking a folder runs OpenFolder, which may switch the
 * mailbox with SelectMailBox, clears selection in the search and RSS trees, expands the folder's
 * ancestors, sets SelItem and XMLFolderName and loads the message list. OnMailDropQuery decides
 * which drags onto the folder tree are allowed and records in CopyMail whether Ctrl was held.
 * MoveMailMessages hands the actual move to App.MoveMailMessages, then refreshes the list, focuses
 * a remaining row and reports a numeric status. The flags SF, RSS and isSelItem, plus
 * App.myMailBoxName, are shared between these methods, and most handlers swallow exceptions,
 * logging them only when App.DebugMode is on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using DP_WPF;
using System.Windows.Shell;
using System.Xml.Linq;
using Telerik.Windows.Controls;
using flow = Microsoft.VisualBasic.FileSystem;
using DP_WPF.Controls;

namespace PridaTix
{
    public partial class MainForm : Window
    {
        /// <summary>
        /// Sets the list header text and the folder icon. The search-folder icon is the starting
        /// value and is kept when SF is set, because the whole header block is then skipped.
        /// </summary>
        private void UpdateImageListHeader(string FolderName,string header)
        {
            try
            {
                string imageFolderMail = "/graphics/searchfolder.gif";

                if (!SF)
                {
                    string hText = header;

                    // With more than one mailbox in the tree, the mailbox name leads the header;
                    // e.g. mailbox "work" and header "Inbox" give "work  —  Inbox", while an empty
                    // header gives just "work".
                    if (mailfolders.Items.Count > 1)
                    {
                        if (App.myMailBoxName.Length > 0)
                        {
                            hText = App.myMailBoxName;
                        }

                        if (header.Length > 0 && App.myMailBoxName.Length > 0)
                        {
                            hText = hText + "  —  " + header;
                        }
                    }
                    
                    myListView_Header.Text = hText;

                    // An empty folder name hides the icon, and the early return skips loading any
                    // image.
                    if (FolderName.Length == 0)
                    {
                        imgFolder.Visibility = Visibility.Collapsed;
                        return;
                    }
                    else
                    {
                        // The plain folder icon stays in place when nothing is selected in
                        // mailfolders.
                        imageFolderMail = "/Images/PridaTix/folder.png";
                        if (mailfolders.SelectedItems.Count > 0)
                        {
                            // Inbox is matched without regard to case and always gets its own
                            // icon, whatever the tree item carries.
                            if (FolderName.ToLower() == "inbox")
                            {
                                imageFolderMail = "/Images/PridaTix/4Inbox.png";
                            }
                            else
                            {
                                try
                                {
                                    // A failed cast or a null DefaultImageSrc lands in the catch
                                    // below, which restores the plain folder icon.
                                    SelectedMailFolder = (RadTreeViewItem) mailfolders.SelectedItem;
                                    imageFolderMail = SelectedMailFolder.DefaultImageSrc.ToString();

                                    // Turns the item's absolute image URI into a relative one by
                                    // cutting everything up to and including App.UriRoot. For
                                    // example, text ending in UriRoot + "/Images/x.png" becomes
                                    // "/Images/x.png". The search ignores case, but the cut is
                                    // made in the original string.
                                    int e = imageFolderMail.ToLower().IndexOf(App.UriRoot.ToLower());
                                    if (e >= 0)
                                    {
                                        imageFolderMail = imageFolderMail.Substring(e + App.UriRoot.Length);
                                    }
                                }
                                catch
                                {
                                    imageFolderMail = "/Images/PridaTix/folder.png";
                                }
                            }
                        }
                    }
                }

                // This check fails only when the trimmed path comes out empty, for example when
                // the image URI ends exactly at App.UriRoot.
                if (imageFolderMail.Length > 0)
                {
                    imgFolder.Visibility = Visibility.Visible;
                    // The path is relative, so it has to have the App.UriRoot prefix removed
                    // first; a full URI passed with UriKind.Relative would throw.
                    imgFolder.Source = new BitmapImage(new Uri(imageFolderMail, UriKind.Relative));
                }
            }
            catch (Exception eXept)
            {
                if (App.DebugMode)
                {
                    App.DebugMsg("СОБЫТИЕ №1079:   " + eXept.Message);
                }
            }
        }
    
        private void maxWTable1_Click(object sender, RoutedEventArgs e)
        {
            View_FullTrue();
        }

        /// <summary>
        /// Checks the auto-hide menu item, un-maximizes the bar, maximizes the window and records
        /// "FullTrue" in App.AutoHide. View_FullFalse does the opposite.
        /// </summary>
        private void View_FullTrue()
        {
            try
            {
                ((MenuItem)mAutoHide).IsChecked = true;

                bar.IsMaximized = false;
                ShowActivated = true;
                this.WindowState = WindowState.Maximized;

                App.AutoHide = "FullTrue";
            }
            catch (Exception eXept)
            {
                if (App.DebugMode)
                {
                    App.DebugMsg("СОБЫТИЕ №1080:   " + eXept.Message);
                }
            }
        }

        private void maxWTable2_Click(object sender, RoutedEventArgs e)
        {
            View_FullFalse();
        }

        /// <summary>
        /// Mirror of View_FullTrue: unchecks auto-hide, maximizes the bar, restores the window to
        /// normal and records "FullFalse".
        /// </summary>
        private void View_FullFalse()
        {
            try
            {
                ((MenuItem)mAutoHide).IsChecked = false;

                bar.IsMaximized = true;
                this.WindowState = WindowState.Normal;

                App.AutoHide = "FullFalse";
            }
            catch (Exception eXept)
            {
                if (App.DebugMode)
                {
                    App.DebugMsg("СОБЫТИЕ №1081:   " + eXept.Message);
                }
            }
        }

        private void LayoutRoot_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            
        }

        /// <summary>
        /// Marking the event handled in the preview phase keeps the double-click from reaching the
        /// ribbon and its children.
        /// </summary>
        private void MenuRibbon_PreviewMouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            e.Handled = true;
        }
        
        /// <summary>
        /// Writes a new message from the mailbox that is currently open.
        /// </summary>
        public void WriteMessage(string mailTo)
        {
            WriteMessage(mailTo, App.myMailBoxName);
        }

        private void OpenFolder(object sender)
        {
            OpenFolder(sender, null);
        }

        /// <summary>
        /// The guard returns when neither SF nor RSS is set and isSelItem is already true.
        /// isSelItem is set before SelectedMailFolder.IsSelected is changed below, so if that
        /// change calls back into this method, the call ends here. It is cleared again only for
        /// root items or after an exception.
        /// </summary>
        private void OpenFolder(object sender, Telerik.Windows.RadRoutedEventArgs e)
        {
            if (!SF && !RSS && isSelItem)
            {
                return;
            }
            
            // Runs before any state changes, so it still sees the folder being left.
            SaveFieldsWidths(true);
            LastPreviewEmail = null;

            if (SF)
            {
                // Clearing the name makes the comparison below differ for any non-empty Uid, which
                // forces SelectMailBox when leaving SF mode.
                App.myMailBoxName = "";
            }

            // The flag is cleared both on entry and on exit, whatever path the method takes.
            App.CanUseCert_NoRequest = false;

            // The tree item's Uid holds the mailbox name. It is compared without regard to case,
            // and a failed switch is only logged, so the folder part below still runs.
            string NewBoxName = ((RadTreeViewItem)sender).Uid;

            if (App.myMailBoxName.ToLower() != NewBoxName.ToLower())
            {
                try
                {
                    SelectMailBox(NewBoxName, true);
                }
                catch (Exception eXept)
                {
                    if (App.DebugMode)
                    {
                        App.DebugMsg("СОБЫТИЕ №1085:   " + eXept.Message);
                    }
                }
            }

            try
            {
                // This is reached with isSelItem set only when SF or RSS was set, and then only
                // the mailbox switch above takes place.
                if (!isSelItem)
                {
                    try
                    {
                        int i;

                        // Each item is deselected in its own try block, so a non-RadTreeViewItem
                        // entry is logged and the loop moves on to the next one.
                        if (searchfolders.Items.Count > 0 && searchfolders.SelectedItems.Count > 0)
                        {
                            for (i = 0; i < searchfolders.Items.Count; i++)
                            {
                                try
                                {
                                    RadTreeViewItem tmp = (RadTreeViewItem)(searchfolders.Items.GetItemAt(i));
                                    if (tmp.IsSelected)
                                    {
                                        tmp.IsSelected = false;
                                    }
                                }
                                catch (Exception eXept)
                                {
                                    if (App.DebugMode)
                                    {
                                        App.DebugMsg("СОБЫТИЕ №1086:   " + eXept.Message);
                                    }
                                }
                            }
                        }
                        
                        if (rssNews.Items.Count > 0 && rssNews.SelectedItems.Count > 0)
                        {
                            for (i = 0; i < rssNews.Items.Count; i++)
                            {
                                try
                                {
                                    RadTreeViewItem tmp = (RadTreeViewItem)(rssNews.Items.GetItemAt(i));
                                    if (tmp.IsSelected)
                                    {
                                        tmp.IsSelected = false;
                                    }
                                }
                                catch (Exception eXept)
                                {
                                    if (App.DebugMode)
                                    {
                                        App.DebugMsg("СОБЫТИЕ №1087:   " + eXept.Message);
                                    }
                                }
                            }
                        }

                        // Walks up from the clicked item, expanding each ancestor so the folder is
                        // visible. When the walk reaches a parent that is not a RadTreeViewItem,
                        // such as the tree itself, the cast throws, and the catch sets tmp to
                        // null, which ends the loop.
                        if (((RadTreeViewItem)sender).Parent != null)
                        {
                            if (((RadTreeViewItem)sender).Parent.GetType().ToString().ToLower().IndexOf("radtreeviewitem") >= 0)
                            {
                                RadTreeViewItem tmp = (RadTreeViewItem)(((RadTreeViewItem)sender).Parent);
                                do
                                {
                                    try
                                    {
                                        tmp.IsExpanded = true;

                                        if (tmp.Parent != null)
                                        {
                                            tmp = (RadTreeViewItem)(tmp.Parent);
                                        }
                                        else
                                        {
                                            tmp = null;
                                        }
                                    }
                                    catch
                                    {
                                        tmp = null;
                                    }
                                }
                                while (tmp != null);
                            }
                        }
                    }
                    catch (Exception eXept)
                    {
                        if (App.DebugMode)
                        {
                            App.DebugMsg("СОБЫТИЕ №1088:   " + eXept.Message);
                        }
                    }

                    // Leaving RSS mode reopens the preview pane before both mode flags are
                    // cleared.
                    if (RSS)
                    {
                        OpenPreviewPlace();
                    }
                    RSS = false;
                    SF = false;

                    isSelItem = true;
                    SelectedMailFolder = (RadTreeViewItem)sender;
                    // Tag holds the folder name. A root item whose Tag equals its Uid stands for
                    // the mailbox itself and opens its inbox; e.g. Uid "work" with Tag "Work"
                    // gives SelItem "inbox".
                    SelItem = SelectedMailFolder.Tag.ToString();

                    if (SelectedMailFolder.ParentItem == null && SelItem.ToLower() == SelectedMailFolder.Uid.ToLower())
                    {
                        SelItem = "inbox";
                    }

                    XMLFolderName = SelItem;

                    // Unlike the earlier switch, this one has no catch of its own, so a failure
                    // here falls through to the outer catch and resets isSelItem.
                    if (App.myMailBoxName.ToLower() != SelectedMailFolder.Uid.ToLower())
                    {
                        SelectMailBox(SelectedMailFolder.Uid,true);
                    }
                    LastmyMailBoxName = App.myMailBoxName;
                    MailFolder.Header = SelectedMailFolder.HeaderStringFormat;

                    canCheckSelAll = false;

                    // The last viewed message and the loading flag are reset before LoadMailList,
                    // so the new list starts with no message shown.
                    LastViewEmail = null;
                    isMailListLoading = false;

                    LoadMailList(SelItem, -1, false);
                    
                    SelectedMailFolder.IsSelected = true;
                }
            }
            catch
            {
                // Any failure clears the flag, so the next click on a folder is processed rather
                // than stopped by the guard.
                isSelItem = false;
            }
            
            try
            {
                // Root mailbox items clear the flag straight away, so clicking another folder
                // afterwards passes the guard at the top.
                if (((RadTreeViewItem)sender).ParentItem == null)
                {
                    isSelItem = false;
                }
            }
            catch (Exception eXept)
            {
                if (App.DebugMode)
                {
                    App.DebugMsg("СОБЫТИЕ №1089:   " + eXept.Message);
                }
            }

            App.CanUseCert_NoRequest = false;
        }

        /// <summary>
        /// Sets QueryResult to say whether the dragged tree item or list row may be dropped on the
        /// destination item; any exception in the checks refuses the drop.
        /// </summary>
        private void OnMailDropQuery(object sender, Telerik.Windows.Controls.DragDrop.DragDropQueryEventArgs e)
        {
            try
            {
                RadTreeViewItem Des = (RadTreeViewItem)e.Options.Destination;
                // Despite its name, SourceFolder holds the destination's folder name, with a root
                // mailbox item mapped to "inbox" in the same way OpenFolder does it.
                String SourceFolder = Des.Tag.ToString();
                
                if (Des.ParentItem == null && SourceFolder.ToLower() == Des.Uid.ToLower())
                {
                    SourceFolder = "inbox";
                }

                if (e.Options.Source.GetType().ToString().ToLower().IndexOf("radtreeviewitem") >= 0)
                {
                    RadTreeViewItem Sour = (RadTreeViewItem)e.Options.Source;
                    
                    // Items whose image path contains "searchfolder" can never be dragged.
                    if (Sour != null && Sour.DefaultImageSrc != null && Sour.DefaultImageSrc.ToString().ToLower().IndexOf("searchfolder") >= 0)
                    {
                        e.QueryResult = false;
                        return;
                    }

                    if (e.Options.Destination.GetType().ToString() == "Telerik.Windows.Controls.RadTreeView")
                    {
                        if (Sour.ParentItem != null || Sour.Uid.ToLower() != Sour.Tag.ToString().ToLower())
                        {
                            e.QueryResult = false;
                        }

                        return;
                    }

                    // These drop labels are set for folder drags, and the list-row branch below
                    // sets its own label for dropping in.
                    mailfolders.TextDropBefore = "Переместить перед ";
                    mailfolders.TextDropAfter = "Переместить после ";
                    mailfolders.TextDropIn = "Переместить в ";

                    // A root mailbox item may only be reordered before or after another root item.
                    // Dropping it into a folder or onto itself is refused; e.g. dragging "work"
                    // onto "home" with position Before is allowed.
                    if (Sour.ParentItem == null && Sour.Uid.ToLower() == Sour.Tag.ToString().ToLower())
                    {
                        if (Des.ParentItem != null || Des.Uid.ToLower() != Des.Tag.ToString().ToLower() ||
                                Des.DropPosition == Telerik.Windows.Controls.DropPosition.In ||
                                Des.Uid.ToLower() == Sour.Uid.ToLower())
                        {
                            e.QueryResult = false;
                            return;
                        }
                    }
                    else
                    {
                        // A folder must stay inside its own mailbox (same Uid), a system folder
                        // may not be nested inside another folder, and nothing may be dropped onto
                        // a root mailbox item.
                        if (Des.Uid.ToLower() != Sour.Uid.ToLower() ||
                                (Des.DropPosition == Telerik.Windows.Controls.DropPosition.In && 
                                App.IsSystemFolder(Sour.Tag.ToString())) ||
                                (Des.ParentItem == null && Des.Uid.ToLower() == Des.Tag.ToString().ToLower()))
                        {
                            e.QueryResult = false;
                            return;
                        }

                        // Climbs from the destination toward the root. If an ancestor matches the
                        // source by Tag and HeaderStringFormat, the destination is the source or
                        // lies under it, and the drop is refused so a folder is never moved into
                        // itself.
                        RadTreeViewItem tmp = Des;
                        while (tmp.ParentItem != null)
                        {
                            if (tmp.Tag.ToString().ToLower() == Sour.Tag.ToString().ToLower() &&
                                tmp.HeaderStringFormat.ToLower() == Sour.HeaderStringFormat.ToLower())
                            {
                                e.QueryResult = false;
                                return;
                            }

                            tmp = tmp.ParentItem;
                        }
                    }
                }
                else if (e.Options.Source.GetType().ToString().ToLower().IndexOf("listviewitem") >= 0)
                {
                    // The Ctrl state at query time is kept in CopyMail and also picks the drop
                    // label.
                    CopyMail = System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control;
                    if (CopyMail)
                    {
                        mailfolders.TextDropIn = "Скопировать в ";
                    }
                    else
                    {
                        mailfolders.TextDropIn = "Переместить в ";
                    }

                    // Messages may only be dropped In. They may not go to a "virtual" folder, or
                    // to the folder already shown for the current mailbox, which is tested by
                    // exact name against SelItem.
                    if (SourceFolder.ToLower() == "virtual" || Des.DropPosition != Telerik.Windows.Controls.DropPosition.In ||
                        (SourceFolder == SelItem && Des.Uid.ToLower() == App.myMailBoxName.ToLower()))
                    {
                        e.QueryResult = false;
                        return;
                    }
                }

                e.QueryResult = true;
            }
            catch
            {
                e.QueryResult = false;
            }
         }

        /// <summary>
        /// Moves or copies eMails to OutFolder in toMailBoxName. It returns 0 on success, 1 when
        /// there is nothing to work on, 2 when deleting is disabled, 4 when the move step throws
        /// and 5 on a partial failure or a failure afterwards. With no _objListView it works on the
        /// main list, the current folder and the current mailbox; otherwise it takes the folder and
        /// mailbox from _objMailObj.
        /// </summary>
        private int MoveMailMessages(String OutFolder, List<Mail> eMails, String toMailBoxName, bool _CopyMail,
            MailDragDropManager _objListView = null, Mail _objMailObj = null)
        {
            bool isMainListWork = (_objListView == null); 
            MailDragDropManager objListView = isMainListWork ? myListView : _objListView; 
            Mail objMailObj = isMainListWork ? myMailObj : _objMailObj;
            String xmlFolderName = isMainListWork ? this.xmlFolderName : objMailObj.Folder; 
            String MailBoxName = isMainListWork ? App.myMailBoxName : objMailObj.MailBox;

            if (objListView == null || objMailObj == null)
            {
                return 1;
            }

            ListViewItem _mailitem;
            Mail tmpMailObj;
            
            try
            {
                String textOperation = "перемещение";

                if (CopyMail)
                {
                    textOperation = "копирование";
                }
                // Moving from "deleted" to "deleted" in the same mailbox is labelled a deletion,
                // and the label only changes the progress and warning texts.
                if (OutFolder.ToLower() == "deleted" && xmlFolderName.ToLower() == OutFolder.ToLower() && toMailBoxName.ToLower() == MailBoxName.ToLower())
                {
                    textOperation = "удаление";
                }

                App.Inform("Подождите...", "Выполняется " + textOperation + " писем...");

                // For a copy from the main list, the current folder is reloaded before the
                // operation.
                if (isMainListWork && _CopyMail)
                {
                    LoadMailList(xmlFolderName);
                }

                if (eMails.Count == 0)
                {
                    App.InformHide();
                    return 1;
                }

                // This check comes before the read timer is stopped or menus are disabled, so
                // returning 2 leaves both as they were.
                if (!mDeleteIsEnabled)
                {
                    App.InformHide();
                    return 2;
                }

                // The read timer is stopped and menus are disabled for the operation. Menus come
                // back only below, when a row remains to focus.
                ReadTime = 0;
                ReadTimer.Stop();

                setMenuEnabled(false);

                int resOperation = 0;
                String outFolderPath = App.getMailFolderPath(OutFolder, toMailBoxName);
                try
                {
                    // The third argument is true for a move. A positive result is an error code,
                    // and an exception is given the value KOL_SCENA_STR.
                    resOperation = App.MoveMailMessages(eMails, OutFolder, !_CopyMail, toMailBoxName, outFolderPath, isMainListWork);
                }
                catch
                {
                    resOperation = KOL_SCENA_STR;
                }

                if (resOperation > 0)
                {
                    try
                    {
                        App.InformHide();
                        // The label is capitalized and the code appended, e.g. a move failing with
                        // code 3 gives "Перемещение письма было выполнено не полностью (ошибка
                        // №1-3) !". If the warning itself throws, execution goes on as if the move
                        // had succeeded.
                        App.WarningInform(textOperation.Substring(0, 1).ToUpper() + textOperation.Substring(1) + " письма было выполнено не полностью (ошибка №1-" + resOperation.ToString() + ") !");
                        return 5;
                    }
                    catch (Exception eXept)
                    {
                        if (App.DebugMode)
                        {
                            App.DebugMsg("СОБЫТИЕ №1090:   " + eXept.Message);
                        }
                    }
                }
                App.InformHide();
                // The moved rows leave the list as they left messages.xml.
                if (isMainListWork && !_CopyMail)
                {
                    UpdateMailList();
                }
            }
            catch
            {
                App.InformHide();
                return 4;
            }

            try
            {
                if (isMainListWork)
                {
                    QuickMailPreview();
                }

                // Picks the row to focus: the selected row if there is one, otherwise the first
                // row. With no rows at all, the menus stay disabled.
                int i = -1;
                if (objListView.SelectedItems.Count > 0)
                {
                    i = objListView.SelectedIndex;
                }

                if (i < 0 && objListView.Items.Count > 0)
                {
                    i = 0;
                }

                if (i >= 0)
                {
                    setMenuEnabled(true);

                    // ContainerFromItem returns null for a row with no generated container. The
                    // cast then yields null, reading Content throws, and the method returns 5.
                    _mailitem = (objListView.ItemContainerGenerator.ContainerFromItem(objListView.Items.GetItemAt(i)) as ListViewItem);
                    tmpMailObj = (Mail)_mailitem.Content;
                    
                    // Only newMailObj keeps this message after the method returns; objMailObj is a
                    // local.
                    newMailObj = tmpMailObj;
                    UnreadsMarkingNow = false;
                    objMailObj = newMailObj;
                    ReadySendReply = false;

                    // Focus is moved only when this window is active, so another window does not
                    // lose focus.
                    if (IsActive)
                    {
                        objListView.Focus();
                        _mailitem.Focus();
                        
                        try
                        {
                            System.Windows.Input.FocusManager.SetFocusedElement(this, _mailitem);
                        }
                        catch (Exception eXept)
                        {
                            if (App.DebugMode)
                            {
                                App.DebugMsg("СОБЫТИЕ №1091:   " + eXept.Message);
                            }
                        }
                    }

                    if (isMainListWork)
                    {
                        PreviewStart();
                    }
                }
                else if (objListView.Items.Count == 0)
                {
                    setMenuEnabled(false);     
                }
            }
            catch
            {
                App.InformHide();
                return 5;
            }

            // Unread counts are refreshed only on this success path.
            ShowUnreads("");
            App.InformHide();
            return 0;
        }

        public void SectionFromSession()
        {
            bar.SelectedSectionIndex = 0;
        }

        /// <summary>
        /// Reads the profile's Sections_Count, defaulting to 2, and sets it on the bar only when it
        /// differs from the current value. Any failure selects the first section instead.
        /// </summary>
        public void SectionsCountFromSession()
        {
            try
            {
                int tmp = App.StrToInt(App.getConfig("profile", "Sections_Count"), 2);
                if (tmp != bar.MaxNumberOfButtons)
                {
                    bar.MaxNumberOfButtons = tmp;
                }
            }
            catch
            {
                bar.SelectedSectionIndex = 0;
            }
        }

        private void tNewNote_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            App.CreateNote();
        }

        private void tmNewNote_Click(object sender, RoutedEventArgs e)
        {
            App.CreateNote();
        }

        /// <summary>
        /// Like the other note commands, this loads the notes layer on first use and does nothing
        /// if it still cannot be loaded.
        /// </summary>
        private void tmDeleteNotes_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (App.noteslayer == null)
                {
                    App.LoadNotes();
                }

                if (App.noteslayer == null)
                {
                    return;
                }

                App.noteslayer.DeleteNotes();
            }
            catch (Exception eXept)
            {
                if (App.DebugMode)
                {
                    App.DebugMsg("СОБЫТИЕ №1092:   " + eXept.Message);
                }
            }
        }

        private void tmHideNotes_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (App.noteslayer == null)
                {
                    App.LoadNotes();
                }

                if (App.noteslayer == null)
                {
                    return;
                }

                App.noteslayer.HideNotes();
            }
            catch (Exception eXept)
            {
                if (App.DebugMode)
                {
                    App.DebugMsg("СОБЫТИЕ №1093:   " + eXept.Message);
                }
            }
        }

        private void tmShowNotes_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (App.noteslayer == null)
                {
                    App.LoadNotes();
                }

                if (App.noteslayer == null)
                {
                    return;
                }

                App.noteslayer.ShowNotes();
            }
            catch (Exception eXept)
            {
                if (App.DebugMode)
                {
                    App.DebugMsg("СОБЫТИЕ №1094:   " + eXept.Message);
                }
            }
        }

        /// <summary>
        /// Saves the notes, loading the layer first when needed; if it stays null, nothing is
        /// written.
        /// </summary>
        private void SaveNotes()
        {
            try
            {
                if (App.noteslayer == null)
                {
                    App.LoadNotes();
                }

                if (App.noteslayer == null)
                {
                    return;
                }

                App.noteslayer.SaveNotes();
            }
            catch (Exception eXept)
            {
                if (App.DebugMode)
                {
                    App.DebugMsg("СОБЫТИЕ №1095:   " + eXept.Message);
                }
            }
        }

        /// <summary>
        /// Opens a new message in the simple editor and then restores the previous editor setting.
        /// When MediaEditor is off, that saved setting has already been forced to "Simple".
        /// </summary>
        private void mnNewMessage2_Click(object sender, RoutedEventArgs e)
        {
            if (!App.MediaEditor)
            {
                App.MailEditor = "Simple";
            }

            String MailEditorTmp = App.MailEditor;

            try
            {
                App.MailEditor = "Simple";
                WriteMessage("");
            }
            catch(Exception eXept)
            {
                if (App.DebugMode)
                {
                    App.DebugMsg("СОБЫТИЕ №1096:   " + eXept.Message);
                }
            }

            App.MailEditor = MailEditorTmp;
        }

        /// <summary>
        /// Uses the Html editor when MediaEditor is on and Simple otherwise, restoring the saved
        /// setting afterwards.
        /// </summary>
        private void mnNewMessage3_Click(object sender, RoutedEventArgs e)
        {
            if (!App.MediaEditor)
            {
                App.MailEditor = "Simple";
            }

            String MailEditorTmp = App.MailEditor;
            
            try
            {
                if (App.MediaEditor)
                {
                    App.MailEditor = "Html";
                }
                WriteMessage("");
            }
            catch (Exception eXept)
            {
                if (App.DebugMode)
                {
                    App.DebugMsg("СОБЫТИЕ №1097:   " + eXept.Message);
                }
            }

            App.MailEditor = MailEditorTmp;
        }

        /// <summary>
        /// Edits the selected RSS channel. It finds the channel element whose name, address,
        /// postfix, oldtext and newtext match, without regard to case, the item's Header, Tag, Uid,
        /// HeaderStringFormat and DisplayMemberPath. Only the first match is edited, and a channel
        /// missing any of these elements throws and is logged.
        /// </summary>
        private void RssEdit()
        {
            const String DialogHeader = "Параметры трансляции";

            bool eResult = false;
            try
            {
                if (rssNews.SelectedItems.Count > 0 && App.SafeFileExists(App.RssPath))
                {
                    RadTreeViewItem tmpItem = (RadTreeViewItem)(RadTreeViewItem)rssNews.SelectedItem;

                    if (tmpItem != null)
                    {
                        String seltmpHeader = tmpItem.Header.ToString();
                        String seltmpTag = tmpItem.Tag.ToString();
                        String seltmpUid = tmpItem.Uid;
                        String seltmpHeaderStringFormat = tmpItem.HeaderStringFormat;
                        String seltmpDisplayMemberPath = tmpItem.DisplayMemberPath;
                        
                        XDocument x3 = XDocument.Load(App.RssPath);
                        foreach (XElement e in from c in x3.Elements("rss").Elements("channel") select c)
                        {
                            if (e.Element("name").Value.ToLower() == seltmpHeader.ToLower() &&
                                e.Element("address").Value.ToLower() == seltmpTag.ToLower() &&
                                e.Element("postfix").Value.ToLower() == seltmpUid.ToLower() &&
                                e.Element("oldtext").Value.ToLower() == seltmpHeaderStringFormat.ToLower() &&
                                e.Element("newtext").Value.ToLower() == seltmpDisplayMemberPath.ToLower())
                            {
                                dlgRss d = new dlgRss();
                                d.Title = DialogHeader;

                                d.RssName.Text = seltmpHeader;
                                d.RssAddress.Text = seltmpTag;
                                d.RssPostfix.Text = seltmpUid;
                                d.RssOldText.Text = seltmpHeaderStringFormat;
                                d.RssNewText.Text = seltmpDisplayMemberPath;

                                App.PlaySound("dialogue");
                                // Top info is turned off while the modal dialog is open and turned
                                // back on when it closes.
                                App.canTopInfo = false;
                                bool? dialogResult = d.ShowDialog();
                                App.canTopInfo = true;
                                if (dialogResult == true)
                                {
                                    // This comparison is case-sensitive, so a change in letter
                                    // case alone still counts as an edit and is saved.
                                    if (e.Element("name").Value != d.RssName.Text ||
                                       e.Element("address").Value != d.RssAddress.Text ||
                                       e.Element("postfix").Value != d.RssPostfix.Text ||
                                       e.Element("oldtext").Value != d.RssOldText.Text ||
                                       e.Element("newtext").Value != d.RssNewText.Text)
                                    {
                                        e.Element("name").Value = d.RssName.Text;
                                        e.Element("address").Value = d.RssAddress.Text;
                                        e.Element("postfix").Value = d.RssPostfix.Text;
                                        e.Element("oldtext").Value = d.RssOldText.Text;
                                        e.Element("newtext").Value = d.RssNewText.Text;

                                        tmpItem.Header = d.RssName.Text;
                                        tmpItem.Tag = d.RssAddress.Text;
                                        tmpItem.Uid = d.RssPostfix.Text;
                                        tmpItem.HeaderStringFormat = d.RssOldText.Text;
                                        tmpItem.DisplayMemberPath = d.RssNewText.Text;

                                        // The channel is reopened with the new values so the view
                                        // follows the edit at once.
                                        OpenRSSChannelAddress(d.RssName.Text, d.RssAddress.Text, d.RssPostfix.Text, d.RssOldText.Text, d.RssNewText.Text);

                                        eResult = true;
                                    }
                                }
                                
                                try
                                {
                                    d.Close();
                                }
                                catch (Exception eXept)
                                {
                                    if (App.DebugMode)
                                    {
                                        App.DebugMsg("СОБЫТИЕ №1102:   " + eXept.Message);
                                    }
                                }

                                break;
                            }
                        }
                        // The file is written only when a channel was actually changed.
                        if (eResult)
                        {
                            // A failed save is passed on to the outer handler.
                            while (true)
                            {
                                try
                                {
                                    x3.Save(App.RssPath);
                                    break;
                                }
                                catch
                                {
                                    throw;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception eXept)
            {
                if (App.DebugMode)
                {
                    App.DebugMsg("СОБЫТИЕ №1103:   " + eXept.Message);
                }
            }
        }

        /// <summary>
        /// Asks for confirmation, removes the first channel element matching the selected item on
        /// all five fields, saves the file and reloads the RSS tree.
        /// </summary>
        private void RssRemove()
        {
            const String DialogHeader = "Удаление трансляции";

            bool eResult = false;
            try
            {
                if (rssNews.SelectedItems.Count > 0 && App.SafeFileExists(App.RssPath))
                {
                    RadTreeViewItem tmpItem = (RadTreeViewItem)rssNews.SelectedItem;
                    if (tmpItem != null)
                    {
                        String seltmpHeader = tmpItem.Header.ToString();
                        String seltmpTag = tmpItem.Tag.ToString();
                        String seltmpUid = tmpItem.Uid;
                        String seltmpHeaderStringFormat = tmpItem.HeaderStringFormat;
                        String seltmpDisplayMemberPath = tmpItem.DisplayMemberPath;


                        if (!App.ConfirmDialogue(DialogHeader, "Вы действительно хотите удалить трансляцию «" + seltmpHeader + "»?"))
                        {
                            return;
                        }


                        XDocument x3 = XDocument.Load(App.RssPath);
                        foreach (XElement e in from c in x3.Elements("rss").Elements("channel") select c)
                        {
                            if (e.Element("name").Value.ToLower() == seltmpHeader.ToLower() &&
                                e.Element("address").Value.ToLower() == seltmpTag.ToLower() &&
                                e.Element("postfix").Value.ToLower() == seltmpUid.ToLower() &&
                                e.Element("oldtext").Value.ToLower() == seltmpHeaderStringFormat.ToLower() &&
                                e.Element("newtext").Value.ToLower() == seltmpDisplayMemberPath.ToLower())
                            {
                                e.Remove();
                                eResult = true;
                                break;
                            }
                        }
                        if (eResult)
                        {
                            while (true)
                            {
                                try
                                {
                                    x3.Save(App.RssPath);
                                    break;
                                }
                                catch
                                {
                                    throw;
                                }
                            }
                            LoadRSS();
                        }
                    }
                }
            }
            catch (Exception eXept)
            {
                if (App.DebugMode)
                {
                    App.DebugMsg("СОБЫТИЕ №1104:   " + eXept.Message);
                }
            }

            // The notice is shown whenever nothing was removed: no selection, no file, no matching
            // channel or a failure. Declining the confirmation returns earlier, so no notice
            // appears.
            if (!eResult)
            {
                App.InformDialogue(DialogHeader, "Выберите трансляцию для редактирования!");
            }
        }
    }
}
