/*
 * Writes the mail folder tree shown in the window to XML files and handles many of the main
 * window's menu, window-state, RSS-list and mouse events. SaveMailFolders walks the tree
 * recursively. Each mailbox root item becomes a record in mailboxes.xml, and every folder under it
 * becomes a record in that mailbox's own mailfolders.xml; each file is moved to a "~" backup
 * before it is rebuilt. LoadRSS fills the RSS tree from the channels in App.RssPath, and
 * mRssImport_Click can replace that file with a standard copy and reload it. Several handlers
 * share window fields such as isLoad, isExp, FirstState and MakeMaximized, which decide whether
 * settings are written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Xml.Linq;
using Telerik.Windows;
using Telerik.Windows.Controls;





namespace PridaTix
{

    /// <summary>
    /// Логика взаимодействия для MainForm.xaml
    /// </summary>
    public partial class MainForm : Window
    {
        #region Папки


        // Сохранить структуру дерева почтовых папок
        public void SaveMailFolders(string path_mailfolders, string MBName, RadTreeViewItem SearchItem, bool isNewFile, List<string> fldFilesRecreated)
        {
            //  RadTreeViewItem SearchItem - элемент в который выполнять поиск элементов для добавления    

            try
            {
                // Switches bar to its first section and maximizes it, refreshing layouts before
                // the tree is read. This runs on every recursive call, but after the first call
                // both conditions are already met and nothing changes.
                if (bar.SelectedSectionIndex > 0)
                {
                    bar.SelectedSectionIndex = 0;
                    bar.Refresh();
                    bar.UpdateLayout();
                    mailfolders.UpdateLayout();
                    mailfolders.Refresh();
                }
                if (!bar.IsMaximized)
                {
                    bar.IsMaximized = true;
                    bar.Refresh();
                    bar.UpdateLayout();
                    mailfolders.UpdateLayout();
                    mailfolders.Refresh();
                }

                // At the top level the roots of mailfolders are scanned. In a recursive call only
                // the children of SearchItem are scanned.
                ItemCollection ItemsCol = mailfolders.Items;
                if (SearchItem != null)
                {
                    ItemsCol = SearchItem.Items;
                }

                XDocument is_doc;
                string is_parent;
                string is_expanded;

                // Обработка элементов первого уровня
                if (ItemsCol.Count > 0)
                {
                    // At the top level, a save is allowed only when every root is a mailbox item:
                    // it has no parent and its Uid equals its Tag, ignoring case. If any root
                    // fails this test, nothing is written.
                    if (SearchItem == null)
                    {
                        for (int i = 0; i < ItemsCol.Count; i++)
                        {
                            RadTreeViewItem child = (RadTreeViewItem)ItemsCol.GetItemAt(i);

                            if (child.ParentItem != null || (child.Uid.ToLower() != (child.Tag.ToString().ToLower())))
                            {
                                return;
                            }
                        }
                    }
                    for (int i = 0; i < ItemsCol.Count; i++)
                    {
                        // Both values are reset for each child, so a value from the previous
                        // sibling is never written.
                        is_parent = "";
                        is_expanded = "false";

                        RadTreeViewItem child = (RadTreeViewItem)ItemsCol.GetItemAt(i);
                        if (child.ParentItem == null)
                        {
                            // Each mailbox root has its own file. For a root with Uid "box1", the
                            // path is App.MailFolderPath + "box1\mailfolders.xml". That path is
                            // then passed down the recursion to all of the root's folders.
                            path_mailfolders = App.MailFolderPath + child.Uid + "\\mailfolders.xml";

                            // fldFilesRecreated holds lowercased paths of files already moved
                            // aside during this save. The same list object is passed through every
                            // recursive call, so each mailbox file is backed up to "~" only once
                            // per save.
                            if (App.SafeFileExists(path_mailfolders) && fldFilesRecreated.IndexOf(path_mailfolders.ToLower()) < 0)
                            {
                                App.MoveFile(path_mailfolders, path_mailfolders + "~");
                                App.isFileDeleted(path_mailfolders);
                                fldFilesRecreated.Add(path_mailfolders.ToLower());
                            }

                            // The mailbox display name comes from the root's HeaderStringFormat
                            // and is written later as mbName.
                            MBName = child.HeaderStringFormat.ToString();

                        }
                        else
                        {
                            // The parent is recorded by its Tag. A folder directly under a mailbox
                            // root whose Uid equals its Tag gets an empty fParent. For example, a
                            // folder under a folder tagged "inbox" gets fParent "inbox".
                            is_parent = child.ParentItem.Tag.ToString();
                            if (child.ParentItem.ParentItem == null && is_parent.ToLower() == child.ParentItem.Uid.ToLower())
                            {
                                is_parent = "";
                            }
                        }

                        // An empty path means no mailbox root has set a file yet, so the child is
                        // skipped.
                        if (path_mailfolders.Length > 0)
                        {
                            // The saved fExpand value is read before the item is forced open on
                            // the next lines.
                            if (child.IsExpanded)
                            {
                                is_expanded = "true";
                            }
                            else
                            {
                                is_expanded = "false";
                            }

                            child.IsExpanded = true;
                            child.UpdateLayout();
                            child.Refresh();

                            // If the file is missing, the next record starts a new document
                            // instead of loading one. Because isNewFile is a by-value parameter,
                            // each recursive call checks this again on its own.
                            if (!App.SafeFileExists(path_mailfolders) && !isNewFile)
                            {
                                isNewFile = true;
                            }
                            
                            // Only non-root items become folder records. Root items are written to
                            // mailboxes.xml below.
                            if (child.ParentItem != null)
                            {
                                // Параметры внешнего размещения файлов для сложных папок
                                string is_external_mode = "0";
                                string is_external_path = "";
                                // External placement is written only when App.ks23 is false and
                                // DisplayMemberPath is set. In that case fExternalMode is "1" and
                                // the path is DisplayMemberPath; otherwise the values stay "0" and
                                // "".
                                if (!App.ks23)
                                {
                                    if (child.DisplayMemberPath.Length > 0)
                                    {
                                        is_external_mode = "1";
                                        is_external_path = child.DisplayMemberPath;
                                    }
                                }



                                // Each record holds the parent Tag, the header as name, the item's
                                // Tag as purpose, the icon source, the expand flag and the
                                // external placement. fMailBox is always written empty here.
                                XElement outEl = new XElement("folder",
                                    new XComment("Название родительской папки"),
                                    new XElement("fParent", is_parent),
                                    new XComment("Название папки"),
                                    new XElement("fName", child.HeaderStringFormat),
                                    new XComment("Назначение папки"),
                                    new XElement("fEvent", child.Tag.ToString()),
                                    new XComment("Пиктограмма"),
                                    new XElement("fPicture", child.DefaultImageSrc.ToString()),
                                    new XComment("Показать вложенные папки"),
                                    new XElement("fExpand", is_expanded),
                                    new XComment("Место расположения файлов данных папки"),
                                    new XElement("fExternalMode", is_external_mode),
                                    new XComment("Фиксированный путь для файлов данных папки"),
                                    new XElement("fExternalPath", is_external_path),
                                    new XComment("Почтовый ящик"),
                                    new XElement("fMailBox", "")
                                );


                                // The first record creates a "folders" root and clears isNewFile
                                // in this call. Every later record loads the whole file, appends
                                // to "folders" and saves it again.
                                if (isNewFile)
                                {
                                    is_doc = new XDocument(new XElement("folders", outEl));
                                    isNewFile = false;
                                }
                                else
                                {
                                    is_doc = XDocument.Load(path_mailfolders);
                                    is_doc.Element("folders").Add(outEl);
                                }
                                // Saves the record; an exception from Save is logged and the write
                                // is not attempted again, so a locked file does not keep the loop
                                // running.
                                while (true)
                                {
                                    try
                                    {
                                        is_doc.Save(path_mailfolders);
                                        break;
                                    }
                                    catch (Exception ex)
                                    {
                                        if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №1023:   " + ex.Message); }
                                        break;
                                    }
                                }
                            }

                            string path_mailboxes;
                            // Only a mailbox root, meaning no parent and Uid equal to Tag ignoring
                            // case, produces a mailbox record.
                            if (child.ParentItem == null && child.Uid.ToLower() == (child.Tag.ToString().ToLower()))
                            {
                                path_mailboxes = App.MailFolderPath + "mailboxes.xml";

                                // The record stores the header name from the root as mbName, the
                                // Uid as mbMailAddress, and the expand state read before the item
                                // was forced open.
                                XElement outEl = new XElement("mailbox",
                                    new XComment("Название почтового ящика"),
                                    new XElement("mbName", MBName),
                                    new XComment("Адрес электронной почты"),
                                    new XElement("mbMailAddress", child.Uid),
                                    new XComment("Показать почтовые папки"),
                                    new XElement("mbExpand", is_expanded)
                                );


                                // When the first root (Index 0) is reached, the existing
                                // mailboxes.xml is moved aside. The file is rebuilt starting from
                                // that record, and later roots append to it.
                                if (child.Index == 0 && App.SafeFileExists(path_mailboxes))
                                {
                                    App.MoveFile(path_mailboxes, path_mailboxes + "~");
                                    App.isFileDeleted(path_mailboxes);
                                }

                                if (App.SafeFileExists(path_mailboxes))
                                {
                                    is_doc = XDocument.Load(path_mailboxes);
                                    is_doc.Element("mailboxes").Add(outEl);
                                }
                                else
                                {
                                    is_doc = new XDocument(new XElement("mailboxes", outEl));
                                }

                                // As with the folder file, a failed save is logged in debug mode
                                // and not attempted again.
                                while (true)
                                {
                                    try
                                    {
                                        is_doc.Save(path_mailboxes);
                                        break;
                                    }
                                    catch (Exception ex)
                                    {
                                        if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №1023:   " + ex.Message); }
                                        break;
                                    }
                                }
                                // If a backup exists and the save left no file, the backup is
                                // copied back. The backup is then deleted in either case.
                                if (App.SafeFileExists(path_mailboxes + "~"))
                                {
                                    if (!App.SafeFileExists(path_mailboxes))
                                    {
                                        File.Copy(path_mailboxes + "~", path_mailboxes);
                                    }
                                    File.Delete(path_mailboxes + "~");
                                }
                            }

                            // Recurses into the child's items with the same file path, mailbox
                            // name and recreated-files list. This is how every level below a
                            // mailbox ends up in one mailfolders.xml.
                            if (child.Items.Count > 0)
                            {
                                bool isExp = child.IsExpanded;
                                child.IsExpanded = true;
                                child.UpdateLayout();
                                child.Refresh();
                                mailfolders.Refresh();
                                SaveMailFolders(path_mailfolders, MBName, child, isNewFile, fldFilesRecreated);
                                child.IsExpanded = isExp;
                            }

                            // Runs after the whole subtree of a mailbox root has been written. If
                            // no mailfolders.xml was produced, the "~" backup is restored; the
                            // backup is then removed either way.
                            if (child.ParentItem == null && App.SafeFileExists(path_mailfolders + "~"))
                            {
                                if (!App.SafeFileExists(path_mailfolders))
                                {
                                    File.Copy(path_mailfolders + "~", path_mailfolders);
                                }
                                File.Delete(path_mailfolders + "~");
                            }

                        }

                    }
                }

            }
            catch (Exception ex)
            {
                // Any other error stops the walk. It is reported only in debug mode, so files
                // written up to that point stay as they are.
                if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №1023:   " + ex.Message); }
            }
        }

        public void LoadMailList()
        {
            // Reloads the message list for the folder currently held in XMLFolderName.
            LoadMailList(XMLFolderName);
        }

        #endregion


        // Проверить наличие почтового ящика
        public bool MailBoxExists()
        {
            // Returns true as soon as the tree has any item at all. Otherwise, if mNewMailbox is
            // not collapsed, it starts creating a mailbox, but the method still returns false.
            if (mailfolders.Items.Count > 0)
            {
                return true;
            }
            if (mNewMailbox.Visibility != Visibility.Collapsed)
            {
                CreateNewMailbox();
            }

            return false;
        }


        #region Ответить на письмо

        // Ответить на письмо
        private void mReply_Click(object sender, RoutedEventArgs e)
        {
            ReplyClick();
        }

        private void ReplyClick()
        {
            // The reply mode string comes from App.ReplyQuery for the current message. Whether
            // either Shift key is held is passed as the second argument.
            EditMailMessage(App.ReplyQuery(myMailObj), Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift), null, null);
        }


        // Ответить всем на письмо
        private void mReplyAll_Click(object sender, RoutedEventArgs e)
        {
            // Same as a reply, but with the fixed mode "replyall".
            EditMailMessage("replyall", Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift), null, null);
        }


        #endregion


        private void MailFolderExpand( object sender, RadRoutedEventArgs e)
        {
            try
            {
                string isParentName;
                string isExpanded;


                // isExp works as a guard across expand events. A call with a null sender only
                // clears it.
                if (sender == null)
                {
                    isExp = false;
                    return;
                }
                
                RadTreeViewItem ThisItem = (RadTreeViewItem)sender;
                // The expand state is written only when the guard is clear. The guard is then set
                // before writing.
                if (!isExp) 
                {
                    isExp = true;
                    try
                    {
                        isExpanded = "false";
                        if (ThisItem.IsExpanded)
                        {
                            isExpanded = "true";
                        }
                        if (ThisItem.ParentItem == null)
                        {
                            // A mailbox root stores its state as mbExpand, keyed by its Tag and
                            // header.
                            App.setMailBoxProperty(ThisItem.Tag.ToString(), ThisItem.HeaderStringFormat.ToString(), "mbExpand", isExpanded);
                        }
                        else
                        {
                            RadTreeViewItem parItem = ((RadTreeViewItem)(sender)).ParentItem;

                            isParentName = "";
                            // The parent name follows the same rule as SaveMailFolders: it is
                            // empty only when the parent is a mailbox root whose Tag equals its
                            // Uid.
                            if (parItem.ParentItem != null || (parItem.Tag.ToString()).ToLower() != parItem.Uid.ToLower())
                            {
                                isParentName = parItem.Tag.ToString();
                            }
                            App.setMailFolderProperty(ThisItem.HeaderStringFormat.ToString(), ThisItem.Tag.ToString(), isParentName, ThisItem.Uid, "fExpand", isExpanded);
                        }
                    }
                    catch { }
                } 
                // The guard is cleared only for root items. After a folder item it stays set, so
                // later expand events write nothing until a root item or a null sender clears it.
                if (ThisItem.ParentItem == null) isExp = false;

            }
            catch (Exception ex)
            {
                if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №1025:   " + ex.Message); }
            }

        }


        private void RibbonWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The window size is saved only once isLoad is true.
            if (!isLoad) return;
            SaveWindowPlace();
        }

        private void mSaveContact_Click(object sender, RoutedEventArgs e)
        {
            SaveEmailsContacts();
        }


        // Сохранить адрес отправителя как контакт
        public void SaveEmailsContacts(MailDragDropManager _objListView = null)
        {
            try
            {
                // With no argument, the main list myListView is used, and the mSaveContact menu
                // item must also be enabled. A list that is passed in only needs a selection.
                bool isMainListView = (_objListView == null);

                MailDragDropManager objListView = isMainListView ? myListView : _objListView;
                if (objListView.SelectedItems.Count < 1 || isMainListView && !mSaveContact.IsEnabled)
                {
                    return;
                }

                // The original argument, which may be null, is passed on. The indexes are then
                // resolved against the default collection view of the chosen list's ItemsSource.
                List<int> indA = SelectedItemIndexes(false, _objListView);


                if (indA.Count == 0)
                {
                    return;
                }

                ListCollectionView listItems = (ListCollectionView)CollectionViewSource.GetDefaultView(objListView.ItemsSource);

                foreach (int i in indA)
                {
                    Mail tMail = (Mail)listItems.GetItemAt(i);
                    string is_sender;

                    string XMLFolderName_lc = XMLFolderName.ToLower();
                    // In the outbox, sent and drafts folders the other party is the recipient, so
                    // To is used. In all other folders From is used. The folder name is compared
                    // in lowercase.
                    if (XMLFolderName_lc == "outbox" || XMLFolderName_lc == "sent" || XMLFolderName_lc == "drafts")
                    {
                        is_sender = tMail.To;
                    }
                    else
                    {
                        is_sender = tMail.From;
                    }
                    // Each selected message's address string goes through NewContactsFromString
                    // one at a time. One error ends the loop through the outer catch, so the
                    // remaining messages are not handled.
                    NewContactsFromString(is_sender, "", true, true, false);
                }
            }
            catch (Exception ex)
            {
                if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №1027:   " + ex.Message); }
            }
        }


        // Изменение состояния окна
        private void RibbonWindow_StateChanged(object sender, EventArgs e)
        {
            // The position is saved only after loading, but FormState and the tray notification
            // are updated on every state change.
            if (isLoad)
            {
                SaveWindowPlace();
            }
            FormState = WindowState;
            App.NotifyHide();
            // RefreshRibbon is reset only on the first state change, and only when that change
            // leaves the window neither minimized nor maximized.
            if (FirstState && App.mainform.WindowState != WindowState.Minimized && App.mainform.WindowState != WindowState.Maximized)
            {
                RefreshRibbon = 0;
            }
            ClearNewMessages();
            if (WindowState == WindowState.Minimized)
            {
                // On minimize, the session is saved first.
                SaveSession(false);
                // The tray behaviour needs both App.MinimizeToTray and App.MinToTray.
                if (App.MinimizeToTray && App.MinToTray)
                {
                    // The tray notice is shown only while App.MinimizeFirst is set. That flag is
                    // cleared afterwards even if the dialog fails, so the notice appears at most
                    // once.
                    if (App.MinimizeFirst)
                    {
                        string trayMessage = "Окно программы " + App.AppName + App.AppPFX + " будет находиться в трэй-панели (правый нижний угол экрана)";
                        try
                        {
                            dlgInform isForm = new dlgInform();
                            isForm.Title = App.AppName + App.AppPFX;
                            isForm.CloseToTray.Visibility = Visibility.Visible;
                            FlowDocument msgDoc = new FlowDocument();
                            msgDoc.Blocks.Add(new Paragraph(new Run(trayMessage)));
                            isForm.Message.Document = msgDoc;
                            App.PlaySound("dialogue");
                            // canTopInfo is held false while the modal notice is open and set back
                            // to true after it closes.
                            App.canTopInfo = false;
                            // The close-to-tray choice from the checkbox is stored only when the
                            // dialog returns true. It is written to both CloseToTrayOrg and
                            // CloseToTray.
                            if (isForm.ShowDialog() == true)
                            {
                                App.CloseToTrayOrg = isForm.CloseToTray.IsChecked == true;
                                App.CloseToTray = App.CloseToTrayOrg;
                            }
                            App.canTopInfo = true;
                            try
                            {
                                isForm.Close();
                            }
                            catch (Exception ex)
                            {
                                if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №1029:   " + ex.Message); }
                            }
                        }
                        catch (Exception ex)
                        {
                            if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №1030:   " + ex.Message); }
                        }
                        App.MinimizeFirst = false;
                    }
                    App.InitTaskbar(110);
                }
            }
            else
            {
                // MaxMode records whether the restored state is maximized. This branch handles any
                // state other than minimized.
                if (WindowState == WindowState.Maximized)
                {
                    MaxMode = true;
                }
                else
                {
                    MaxMode = false;
                }
                try
                {
                    ShowInTaskbar = true;
                }
                catch (Exception ex)
                {
                    if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №1031:   " + ex.Message); }
                }
                try
                {
                    // When the window comes back from the tray, the tray notification is disposed.
                    if (App.MinimizeToTray)
                    {
                        App.NotifyDispose();
                    }
                }
                catch (Exception ex)
                {
                    if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №1032:   " + ex.Message); }
                }
            }
            FirstState = false;
            // MakeMaximized is a one-shot request. It is cleared before WindowState is changed,
            // because that change raises StateChanged again, and the handler must not maximize a
            // second time.
            if (MakeMaximized)
            {
                MakeMaximized = false;
                this.Refresh();
                ShowActivated = true;
                WindowState = WindowState.Maximized;
            }
            ClearNewMessages();
            if (!isLoad) return;
            // The window state is stored only after loading is finished.
            SaveWindowState();
        }


        // Принять и отправить
        private void barCheckMail_Click(object sender, RoutedEventArgs e)
        {
            // Marks the run as manual with ShowTr and ManualSR before calling SendReceive with two
            // empty arguments.
            ShowTr = true;
            ManualSR = true;
            SendReceive("", "");
        }








        #region Новые письма


        public void ClearNewMessages()
        {
            // Each collection is cleared in its own try block, so a failure in one does not skip
            // the other. The counter is reset to zero in every case.
            try
            {
                NewMessages.Clear();
            }
            catch (Exception ex)
            {
                if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №1033:   " + ex.Message); }
            }
            try
            {
                NewMessagesMB.Clear();
            }
            catch (Exception ex)
            {
                if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №1034:   " + ex.Message); }
            }
            _NewMessages = 0;
        }


        #endregion


        #region Трансляции

        // Создать список почтовых папок RSS из файла rss.xml
        public void LoadRSS()
        {
            try
            {
                // The RSS list and any mail-folder selection are cleared first, so the mail tree
                // and the RSS tree do not both show a selection.
                rssNews.Items.Clear();
                if (mailfolders.SelectedItems.Count > 0)
                {
                    mailfolders.SelectedItems.Clear();
                }

                if (App.SafeFileExists(App.RssPath))
                {
                    // The edit, remove and update commands are disabled while the list is rebuilt,
                    // and nothing here enables them again.
                    mRssEdit.IsEnabled = false;
                    mRssRemove.IsEnabled = false;
                    cmRssUpdate.IsEnabled = false;
                    cmRssEdit.IsEnabled = false;
                    cmRssDelete.IsEnabled = false;

                    XDocument doc = XDocument.Load(App.RssPath);

                    // Each rss/channel element in the file becomes one tree item.
                    var qRss = from c in doc.Elements("rss").Elements("channel")
                               select c;

                    RadTreeViewItem item;
                    foreach (var el in qRss)
                    {
                        item = new RadTreeViewItem();
                        item.Focusable = false;
                        // The mapping is: name to Header, address to Tag, postfix to Uid, oldtext
                        // to HeaderStringFormat and newtext to DisplayMemberPath. If a channel
                        // lacks one of these elements, the empty catch ends the loop and the list
                        // stays partly filled.
                        item.Header = App.ReplaceXMLTags(el.Element("name").Value);
                        item.Tag = App.ReplaceXMLTags(el.Element("address").Value);
                        item.Uid = App.ReplaceXMLTags(el.Element("postfix").Value);
                        item.HeaderStringFormat = App.ReplaceXMLTags(el.Element("oldtext").Value);
                        item.DisplayMemberPath = App.ReplaceXMLTags(el.Element("newtext").Value);
                        // Selecting an item opens the channel. A mouse press routes focus and
                        // selection through PreviewRssMouseDown.
                        item.Selected += OpenRSSChannel;
                        item.PreviewMouseDown += PreviewRssMouseDown;
                        item.DefaultImageSrc = "/graphics/rssfolder.png";
                        rssNews.Items.Add(item);

                        // Restores the last session only once. The channel is opened when no start
                        // section is set yet, the last section was "rss" and its address matches
                        // the last folder, ignoring case. FirstInitSection is then set so that
                        // later matches and later loads skip this step.
                        if (FirstInitSection.Length == 0 && LastSessionSection.ToLower() == "rss" && LastSessionFolder.ToLower() == item.Tag.ToString().ToLower())
                        {
                            item.IsSelected = true;
                            OpenRSSChannel(item, null);
                            FirstInitSection = "rss";
                        }
                    }
                }
            }
            catch
            {
            }
            // Runs outside the try block, so the bar's visibility follows the item count even
            // after a load error.
            UpdateRssBarVisibility();
        }


        private void UpdateRssBarVisibility()
        {
            try
            {
                // Visibility is assigned only when it actually changes. With no channels the bar
                // is collapsed; otherwise it is shown.
                if (rssNews.Items.Count == 0)
                {
                    if (rssBar.Visibility != Visibility.Collapsed)
                    {
                        rssBar.Visibility = Visibility.Collapsed;
                    }
                }
                else
                {
                    if (rssBar.Visibility != Visibility.Visible)
                    {
                        rssBar.Visibility = Visibility.Visible;
                    }
                }
            }
            catch (Exception ex)
            {
                if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №1035:   " + ex.Message); }
            }
        }


        // Добавить трансляцию RSS
        private void mRssAdd_Click(object sender, RoutedEventArgs e)
        {
            RssAdd();
        }


        // Редактировать трансляцию RSS
        private void mRssEdit_Click(object sender, RoutedEventArgs e)
        {
            RssEdit();
        }


        // Удалить трансляцию RSS
        private void mRssRemove_Click(object sender, RoutedEventArgs e)
        {
            RssRemove();
        }


        // Восстановить стандартный список трансляций RSS
        private void mRssImport_Click(object sender, RoutedEventArgs e)
        {
            string boxTitle = "Восстановление стандартного списка трансляций";
            try
            {
                // With no standard list, the user is told so and may save the current list as the
                // standard one. The method always returns at this point.
                if (!App.SafeFileExists(App.path_blank_rss))
                {
                    App.InformDialogue(boxTitle, "У Вас пока нет стандартного списка трансляций!");
                    if (App.SafeFileExists(App.RssPath))
                    {
                        if (App.ConfirmDialogue(boxTitle, "Сделать действующий список трансляций стандартным?"))
                        {
                            File.Copy(App.RssPath, App.path_blank_rss);
                        }
                    }
                    return;
                }

                // If a current list exists, it is deleted only after confirmation. If it still
                // exists afterwards, because the user declined or the delete failed, nothing is
                // copied.
                if (App.SafeFileExists(App.RssPath))
                {
                    if (App.ConfirmDialogue(boxTitle, "Вы действительно хотите заменить действующий список трансляций стандартным?"))
                    {
                        App.WaitForDeleteFile(App.RssPath);
                    }
                    if (App.SafeFileExists(App.RssPath))
                    {
                        return;
                    }
                }

                // File.Copy is only reached when the target is missing, so it never has to
                // overwrite. The tree is reloaded only if the copy produced the file.
                if (!App.SafeFileExists(App.RssPath) && App.SafeFileExists(App.path_blank_rss))
                {
                    File.Copy(App.path_blank_rss, App.RssPath);
                    if (App.SafeFileExists(App.RssPath))
                    {
                        LoadRSS();
                    }

                }
            }
            catch (Exception ex)
            {
                if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №1036:   " + ex.Message); }
            }
        }

        #endregion

        #region Сеанс транспорта

        // Транспорта
        private void TransportTimerStart()
        {
            // The task list and the elapsed-time counter are reset before the timer starts, so
            // each run counts from zero.
            TranspTaskList.Clear();
            TransportTime = 0;
            TransportTimer.Start();
        }

        private void TransportTimerStop()
        {
            TransportTimer.Stop();
        }

        #endregion


        // Принять и отправить
        private void mSendReceive2_Click(object sender, RoutedEventArgs e)
        {
            // This and the next three handlers do nothing when no current mailbox name is set.
            // They pass that name to SendReceive, and the Send and Receive variants add the mode
            // "send" or "receive".
            if (App.myMailBoxName.Length > 0)
            {
                ShowTr = true;
                ManualSR = true;
                SendReceive("", App.myMailBoxName);
            }
        }
        // Отправить
        private void mSendReceive3_Click(object sender, RoutedEventArgs e)
        {
            if (App.myMailBoxName.Length > 0)
            {
                ShowTr = true;
                ManualSR = true;
                SendReceive("", App.myMailBoxName, "send");
            }
        }

        // Получить
        private void mSendReceive4_Click(object sender, RoutedEventArgs e)
        {
            if (App.myMailBoxName.Length > 0)
            {
                ShowTr = true;
                ManualSR = true;
                SendReceive("", App.myMailBoxName, "receive");
            }
        }

        // Получить повторно
        private void mSendReceive5_Click(object sender, RoutedEventArgs e)
        {
            if (App.myMailBoxName.Length > 0)
            {
                // The file listmsgrcv.sec in the current mailbox's inbox folder decides whether a
                // warning is needed.
                string path_missed_messages = App.AddSlashPath(App.getMailFolderPath("inbox", App.myMailBoxName, false)) + "listmsgrcv.sec";

                // If the file exists, it is deleted only after the user confirms the warning about
                // duplicate messages. If the file is absent, receiving starts without asking.
                if (App.SafeFileExists(path_missed_messages))
                {
                    if (!App.ConfirmDialogue("Подтверждение повторной доставки", "Вы хотите " + mSendReceive5.Header.ToString() + "?\r\nЭто может привести к дублированию писем полученных ранее!"))
                    {
                        return;
                    }
                    App.DeleteFile(path_missed_messages);
                }
                // Reuses the Receive handler, including its check of the mailbox name.
                mSendReceive4_Click(sender, e);
            }
        }




        private void fldDeleteMessages_Click(object sender, RadRoutedEventArgs e)
        {
            DeleteAllMessages();
        }


        private void fldRepareMessages_Click(object sender, RadRoutedEventArgs e)
        {
            // Only after confirmation, the current folder's list is rebuilt by calling
            // LoadMailList with the arguments -1 and true.
            if (App.ConfirmDialogue("Подтверждение восстановления писем в папке", "Вы хотите произвести восстановление писем в почтовой папке?\r\nЭтот процесс пересоздания почтовой базы писем для почтовой папки с повторным разбором сообщений может занять длительное время.\r\nЭто может быть полезно при поврежденнии почтовой базы из-за сбоя в работе ПК, несанкционированной перезагрузки и т.п..."))
            {
                LoadMailList(XMLFolderName, -1, true);
            }
        }



        private void mAutologin_Checked(object sender, RoutedEventArgs e)
        {
            // Ignored while isLoad is false. Once loaded, the current user name and password are
            // copied into the auto-login settings.
            if (!isLoad) return;
            try
            {
                App.AutoLogin = "Yes";
                App.AutoLoginUserName = App.UserName;
                App.AutoLoginPassword = App.UserPsw;
            }
            catch (Exception ex)
            {
                if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №1037:   " + ex.Message); }
            }
        }

        private void mAutologin_Unchecked(object sender, RoutedEventArgs e)
        {
            // Clears the auto-login flag and the stored credentials, again only after isLoad is
            // true.
            if (!isLoad) return;
            try
            {
                App.AutoLogin = "No";
                App.AutoLoginUserName = "";
                App.AutoLoginPassword = "";
            }
            catch (Exception ex)
            {
                if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №1038:   " + ex.Message); }
            }
        }





        private void mStartup_Checked(object sender, RoutedEventArgs e)
        {
            // The startup setting changes only after loading and only when App.CurrentUser is
            // empty.
            if (!isLoad || App.CurrentUser.Length > 0) return;
            try
            {
                App.SetStartup(true);
            }
            catch (Exception ex)
            {
                if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №1039:   " + ex.Message); }
            }
        }

        private void mStartup_Unchecked(object sender, RoutedEventArgs e)
        {
            if (!isLoad || App.CurrentUser.Length > 0) return;
            try
            {
                App.SetStartup(false);
            }
            catch (Exception ex)
            {
                if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №1040:   " + ex.Message); }
            }
        }

        private void RibbonWindow_LocationChanged(object sender, EventArgs e)
        {
            // Unlike the size handler, the position is saved on every move without checking
            // isLoad.
            SaveWindowPlace();
        }

        /// <summary>
        /// These overloads take RadRoutedEventArgs and run the same RSS actions as the
        /// RoutedEventArgs handlers above.
        /// </summary>
        private void mRssAdd_Click(object sender, RadRoutedEventArgs e)
        {
            RssAdd();
        }

        private void mRssEdit_Click(object sender, RadRoutedEventArgs e)
        {
            RssEdit();
        }

        private void mRssRemove_Click(object sender, RadRoutedEventArgs e)
        {
            RssRemove();
        }


        // Выбрать RSS-папку при щелчке мышью
        public void PreviewRssMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                // Focus moves first to the RSS tree and then to the pressed item. Focus() is
                // called only when the window is active, but the logical focus is set in every
                // case. Each step has its own try block, so a failure does not stop the later
                // steps.
                if (sender is RadTreeViewItem)
                {
                    try
                    {
                        if (this.IsActive)
                        {
                            rssNews.Focus();
                        }
                        try
                        {
                            FocusManager.SetFocusedElement(this, rssNews);
                        }
                        catch (Exception ex)
                        {
                            if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №1041:   " + ex.Message); }
                        }
                    }
                    catch (Exception ex)
                    {
                        if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №1042:   " + ex.Message); }
                    }
                    try
                    {
                        RadTreeViewItem ss = (RadTreeViewItem)sender;
                        try
                        {
                            if (this.IsActive)
                            {
                                ss.Focus();
                            }
                            try
                            {
                                FocusManager.SetFocusedElement(this, ss);
                            }
                            catch (Exception ex)
                            {
                                if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №1043:   " + ex.Message); }
                            }
                        }
                        catch (Exception ex)
                        {
                            if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №1044:   " + ex.Message); }
                        }
                        // Selecting the item raises the Selected handler attached in LoadRSS,
                        // which opens the channel.
                        ss.IsSelected = true;
                    }
                    catch (Exception ex)
                    {
                        if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №1045:   " + ex.Message); }
                    }
                }
            }
            catch (Exception ex)
            {
                if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №1046:   " + ex.Message); }
            }
        }

        // Предотвратить срабатывание DragStarted
        private void MailHandlePreviewDragStarted(object sender, RadTreeViewDragEventArgs e)
        {
            try
            {
                // Marking the event handled stops the tree from starting its own drag.
                e.Handled = true;
            }
            catch (Exception ex)
            {
                if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №1047:   " + ex.Message); }
            }
        }

        // Предотвратить срабатывание DragEnded
        private void MailHandlePreviewDragEnded(object sender, RadTreeViewDragEndedEventArgs e)
        {
            try
            {
                // The end of a tree drag is suppressed in the same way.
                e.Handled = true;
            }
            catch (Exception ex)
            {
                if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №1048:   " + ex.Message); }
            }
        }


        private void unsetCopyMail()
        {
            // Clears both copy flags and sets the drop hint back to the "move" wording.
            isKeyDown = false;
            CopyMail = false;
            mailfolders.TextDropIn = "Переместить в папку ";
        }



        // Предотвратить выбор через мышь по нажатию left
        public void PreviewMailSelected(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                // Cancels the mouse selection of a list item only while some keyboard key is held,
                // as reported by AnyKeyPressed.
                if (!AnyKeyPressed()) return;

                if (sender is ListViewItem)
                {
                    ((ListViewItem)sender).IsSelected = false;

                }
            }
            catch (Exception ex)
            {
                if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №1049:   " + ex.Message); }
            }
        }

        // Предотвратить выбор через мышь по нажатию left
        public void PreviewContactSelected(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                // The same rule applies to items in the contact list.
                if (!AnyKeyPressed()) return;

                if (sender is ListViewItem)
                {
                    ((ListViewItem)(sender)).IsSelected = false;
                }
            }
            catch (Exception ex)
            {
                if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №1050:   " + ex.Message); }
            }

        }


        // Обертка для WinAPI-функции GetKeyboardState()
        private static bool GetKeyboardState(byte[] keyStates)
        {
            // The native call writes one status byte for each of the 256 virtual-key codes, so the
            // buffer is checked for exactly that size.
            if (keyStates == null)
                throw new ArgumentNullException("keyState");
            if (keyStates.Length != 256)
                throw new ArgumentException("Размер буфера не должен превышать 256 байт.", "keyState");
            return NativeGetKeyboardState(keyStates);
        }
        // C#-рализация функции GetKeyboardState()
        private static byte[] GetKeyboardState()
        {
            byte[] buffers = new byte[256];
            // A failed native call is turned into a Win32Exception built from the last Win32
            // error.
            if (!GetKeyboardState(buffers))
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            return buffers;
        }

        private static bool AnyKeyPressed()
        {
            // A key counts as pressed when the high bit (0x80) of its status byte is set. The
            // first eight entries of the buffer are skipped.
            return GetKeyboardState().Skip(8).Any(state => (state & 0x80) != 0);
        }

        #region Перехват событий контекстного меню


        // Чтобы предотвратить начало Drag N Drop при выборе пункта контекстного меню
        private void myListView_ContextMenuClosing(object sender, System.Windows.Controls.ContextMenuEventArgs e)
        {
            // Opening or closing the context menu sets NoDragMail, so a click on a menu item is
            // not taken as the start of dragging a message.
            NoDragMail = true;
        }

        // Чтобы предотвратить начало Drag N Drop при выборе пункта контекстного меню
        private void myListView_ContextMenuOpening(object sender, System.Windows.Controls.ContextMenuEventArgs e)
        {
            NoDragMail = true;
        }
        #endregion





    }
}
