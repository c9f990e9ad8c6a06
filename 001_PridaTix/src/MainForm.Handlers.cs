/*
 * Handles the main window's ribbon, mail list, reading pane, folder trees, settings and
 * address-book events. Most handlers pass straight on to other MainForm methods such as
 * WriteMessage, OpenMailMessage, MoveSelectedMessages and ChangeSelectedMails, or to App helpers
 * for dialogs, files and configuration. Modal dialogs opened here set App.canTopInfo to false
 * while they are shown and back to true afterwards. Column, sort and mailbox changes are written
 * back through SaveFieldsWidths, SaveSorting, mailboxes.xml and the search-folder file. The
 * contact cache AllContacts is kept in step with the contact files by ToAllContacts and
 * RemoveFromAllContacts, and isNewContact is checked before each imported address so that contacts
 * with an existing address are skipped.
 */
#region

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Xml.Linq;
using DP_Contacts;
using Telerik.Windows;
using Telerik.Windows.Controls;

#endregion

namespace PridaTix
{
    /// <summary>
    /// Handlers of the ribbon, menus, lists and trees that BuildLayout and the list styles wire,
    /// and the address-book members they and the import paths share.
    /// </summary>
    public partial class MainForm
    {
        /// <summary>
        /// Contacts are told apart by Path, compared without case: ToAllContacts adds a contact
        /// only when no entry has its path, and RemoveFromAllContacts drops every entry with that
        /// path.
        /// </summary>
        public List<Contact> AllContacts = new List<Contact>();
        public bool ContactsViewList = true;
        private List<Mail> dragMails = new List<Mail>();
        private List<int> dragIndexes = new List<int>();
        private string SelTree = "";
        /// <summary>
        /// sfDelete compares this with a search folder's Tag to tell whether the folder being
        /// deleted is the one that is open.
        /// </summary>
        internal string SelItem = "";
        public bool fstMsgCrypt;
        public string LastCreatedMailbox = "";
        public bool canOpenSearchFolder = true;
        private string SF_Fields_Width = "";
        private int RefreshRibbon = 0;
        private string LastRSSAddress = "";
        private string lastChannelName = "", lastChannelAddress = "", lastChannelPostfix = "", lastChannelOldText = "", lastChannelNewText = "";

        #region Ribbon: messages

        private void mSendReceive_Click(object sender, RoutedEventArgs e)
        {
            SendReceive_Click();
        }

        private void mNew_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            WriteMessage("");
        }

        // The new-message items of the ribbon and of the quick-access bar: the default editor, the
        // plain-text editor, the HTML editor, and (quick access only) a contact.
        private void RibbonSplitButton_Click(object sender, RoutedEventArgs e)
        {
            // The contact item is checked first and each branch returns, so one sender leads to
            // one action only.
            if (sender == tNewContact)
            {
                NewContact();
                return;
            }
            if (sender == mNewMessageText || sender == tNewMessageText)
            {
                mnNewMessage2_Click(sender, e);
                return;
            }
            if (sender == mNewMessageWord || sender == tNewMessageWord)
            {
                mnNewMessage3_Click(sender, e);
                return;
            }
            // Any other sender, including the body of the split button itself, opens the default
            // editor with no recipient.
            WriteMessage("");
        }

        private void RibbonSplitButton_PopupOpened(object sender, RoutedEventArgs e)
        {
            // TabIndex is 1 while the drop-down is open and 0 after it closes; a sender of another
            // type makes the cast throw, and that is ignored.
            try
            {
                ((DP_WPF.Controls.RibbonSplitButton)sender).TabIndex = 1;
            }
            catch { }
        }

        private void RibbonSplitButton_PopupClosed(object sender, RoutedEventArgs e)
        {
            try
            {
                ((DP_WPF.Controls.RibbonSplitButton)sender).TabIndex = 0;
            }
            catch { }
        }

        // Releasing the button over its drop-down closes the drop-down opened by the press.
        private void RibbonSplitButton_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                ((DP_WPF.Controls.RibbonSplitButton)sender).IsDropDownPressed = false;
            }
            catch { }
        }

        private void mOpenMail_Click(object sender, RoutedEventArgs e)
        {
            OpenMailMessage();
        }

        // The launcher of the reply group opens the selected message, where all reply forms are.
        private void RibbonGroup_LaunchDialog(object sender, RoutedEventArgs e)
        {
            OpenMailMessage();
        }

        private void Bforward_Click(object sender, RoutedEventArgs e)
        {
            // Reuses the forward handler of the ribbon item, passing the same sender and
            // arguments.
            mForward1_Click(sender, e);
        }

        private void mDelete_Click(object sender, RoutedEventArgs e)
        {
            ManualDeleteMessages();
        }

        private void mSpam_Click(object sender, RoutedEventArgs e)
        {
            MoveSelectedMessages("junk");
        }

        // Messages in Junk go back to Inbox with their senders taken off the anti-spam list;
        // elsewhere only the senders are taken off.
        private void mNotSpam_Click(object sender, RoutedEventArgs e)
        {
            MoveSelectedMessages("inbox", null, true);
        }

        private void mFindMailsFrom2_Click(object sender, RoutedEventArgs e)
        {
            Mail mItem = myListView.SelectedItem as Mail;
            if (mItem == null || mItem.From == null)
            {
                return;
            }
            // Whatever StrToEmails and StringsToString return for the sender is stripped of '<',
            // '>' and every space, so only the bare address text is searched.
            string find_email = App.StringsToString(App.StrToEmails(mItem.From)).Replace(">", "").Replace("<", "").Replace(" ", "");
            // A search folder mixes messages from several folders, so the lookup falls back to
            // inbox there; otherwise the open folder is searched.
            string list_xml_folder = SF ? "inbox" : xmlFolderName;
            // A message sent from this mailbox lists the messages of its first other recipient.
            if (find_email.ToLower() == App.myMailBoxName.ToLower() && mItem.To != null)
            {
                foreach (string find_email_new in App.StrToEmails(mItem.To))
                {
                    // A recipient counts only when it does not contain the mailbox name (case
                    // ignored, as a substring) and has an '@' after its first character; choosing
                    // a recipient also switches the search to inbox.
                    if (find_email_new.ToLower().IndexOf(App.myMailBoxName.ToLower()) < 0 && find_email_new.IndexOf("@") > 0)
                    {
                        find_email = find_email_new.Replace(">", "").Replace("<", "").Replace(" ", "");
                        list_xml_folder = "inbox";
                        break;
                    }
                }
            }
            App.ShowContactMessages(this, list_xml_folder, find_email);
        }

        #endregion

        #region Mail list

        private void mcRename_Click(object sender, RoutedEventArgs e)
        {
            Mail mItem = myListView.SelectedItem as Mail;
            if (mItem == null)
            {
                return;
            }
            // The dialog is prefilled with the subject of the focused message; an empty or
            // cancelled answer changes nothing.
            string subject = App.InputDialogue("Изменение темы письма", "Новая тема:", mItem.Subject);
            if (!string.IsNullOrEmpty(subject))
            {
                ChangeSelectedMails(subject);
            }
        }

        private void mMarkAsImp(object sender, RoutedEventArgs e)
        {
            // Passes no subject and the importance value "High"; mMarkAsImpNo passes "Normal" in
            // the same place.
            ChangeSelectedMails(null, "High");
        }

        private void mMarkAsImpNo(object sender, RoutedEventArgs e)
        {
            ChangeSelectedMails(null, "Normal");
        }

        private void mcMoveToFolder_Click(object sender, RoutedEventArgs e)
        {
            if (myListView.SelectedItems.Count == 0)
            {
                return;
            }
            dlgFolderOpen dlg = new dlgFolderOpen();
            dlg.Owner = this;
            // The dialog lists the folder trees of every mailbox, as the side bar shows them.
            foreach (RadTreeViewItem box in mailfolders.Items)
            {
                // Copies are added because a tree item already shown in mailfolders cannot also be
                // placed in the dialog's list.
                dlg.FolderList.Items.Add(CopyFolderItem(box));
            }
            App.PlaySound("dialogue");
            App.canTopInfo = false;
            bool? result = dlg.ShowDialog();
            App.canTopInfo = true;
            // The selection is read after the dialog closes; a cancel, or OK with nothing
            // selected, ends the move.
            RadTreeViewItem target = dlg.FolderList.SelectedItem as RadTreeViewItem;
            if (result != true || target == null)
            {
                return;
            }
            // Tag holds the folder name and Uid the mailbox, the pair MoveMailMessages receives.
            string folder = target.Tag.ToString();
            // A mailbox root stands for its inbox.
            if (target.ParentItem == null && folder.ToLower() == target.Uid.ToLower())
            {
                folder = "inbox";
            }
            // CopyMail is set only for this MoveMailMessages call and is reset by unsetCopyMail
            // right after it.
            CopyMail = dlg.CopyMode.IsChecked == true;
            MoveMailMessages(folder, SelectedItems(), target.Uid, CopyMail);
            unsetCopyMail();
        }

        private RadTreeViewItem CopyFolderItem(RadTreeViewItem source)
        {
            // The header is taken from HeaderStringFormat, which the other handlers treat as the
            // folder's name, and falls back to Header when it is null; Tag and Uid carry over so
            // the move can read them, and every node is expanded.
            RadTreeViewItem item = new RadTreeViewItem { Header = source.HeaderStringFormat ?? source.Header, Tag = source.Tag, Uid = source.Uid, IsExpanded = true };
            foreach (object child in source.Items)
            {
                // Children of any other type are left out of the copy.
                if (child is RadTreeViewItem)
                {
                    item.Items.Add(CopyFolderItem((RadTreeViewItem)child));
                }
            }
            return item;
        }

        private List<Mail> SelectedItems()
        {
            // A snapshot: later changes to the list's selection do not alter the returned list,
            // and non-Mail items are filtered out.
            return myListView.SelectedItems.OfType<Mail>().ToList();
        }

        // Columns: shown or hidden, and their order, in the dialog; the list and its stored widths follow.
        private void mCheckFields_Click(object sender, RoutedEventArgs e)
        {
            dlgCheckFields dlg = new dlgCheckFields();
            dlg.Owner = this;
            // HeaderStringFormat is the column's key; a column counts as shown when its actual
            // width is not zero, which is how hidden columns are kept below.
            foreach (GridViewColumn column in MailTable.Columns)
            {
                GridViewColumnHeader header = column.Header as GridViewColumnHeader;
                string caption = header != null && header.Content != null ? header.Content.ToString() : column.HeaderStringFormat;
                dlg.AddNewField(column.HeaderStringFormat, caption, column.ActualWidth != 0);
            }
            App.canTopInfo = false;
            bool? result = dlg.ShowDialog();
            App.canTopInfo = true;
            if (result != true)
            {
                return;
            }
            int index = 0;
            // The dialog's rows give the new order. Index advances only for columns that were
            // found. For example, rows Date, From, Subject with columns From, Subject, Date move
            // Date from 2 to 0, then leave From at 1 and Subject at 2.
            foreach (WrapPanel row in dlg.Fields.Children)
            {
                CheckBox check = row.Children.OfType<CheckBox>().FirstOrDefault(c => c.Uid == "FieldCheck");
                GridViewColumn column = MailTable.Columns.FirstOrDefault(c => c.HeaderStringFormat == (string)check.Tag);
                if (column == null)
                {
                    continue;
                }
                MailTable.Columns.Move(MailTable.Columns.IndexOf(column), index++);
                if (check.IsChecked != true)
                {
                    // A width of zero hides the column while keeping it in the grid, so it can be
                    // shown again later.
                    column.Width = 0;
                }
                else if (column.ActualWidth == 0)
                {
                    // A column that was hidden and is now ticked gets NaN, which lets the GridView
                    // size it to its content; columns that were already shown keep their width.
                    column.Width = double.NaN;
                }
            }
            // Passes true to SaveFieldsWidths after the new order and widths are set.
            SaveFieldsWidths(true);
        }

        // The clicked column is sorted descending first, then the other way on each later click;
        // the choice is kept for the folder.
        private void SortClick(object sender, RoutedEventArgs e)
        {
            GridViewColumnHeader header = sender as GridViewColumnHeader;
            if (header == null)
            {
                return;
            }
            // The sort adorner on the header tells the current direction: only a descending one
            // flips to ascending, so clicks go descending, ascending, descending, and a header
            // without an adorner starts descending.
            ListSortDirection dir = ListSortDirection.Descending;
            AdornerLayer layer = AdornerLayer.GetAdornerLayer(header);
            Adorner[] adorners = layer == null ? null : layer.GetAdorners(header);
            SortAdorner current = adorners == null ? null : adorners.OfType<SortAdorner>().FirstOrDefault();
            if (current != null && current.Direction == ListSortDirection.Descending)
            {
                dir = ListSortDirection.Ascending;
            }
            PerformSort(header, dir, true);
            string key;
            // The saved value is the column's sort key with " [ascending]" or " [descending]"
            // appended.
            MailSortField(header, out key);
            SaveSorting(key + (dir == ListSortDirection.Ascending ? " [ascending]" : " [descending]"));
        }

        private void MailOpen(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                // Marking the event handled stops later handlers on its route from acting on the
                // same press.
                e.Handled = true;
                OpenMailMessage();
            }
        }

        // Only a left double-click opens a message.
        private void MailDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A double-click with another button is marked handled, so it goes no further along
            // its route.
            if (e.ChangedButton != MouseButton.Left)
            {
                e.Handled = true;
            }
        }

        // Releasing a click on a row shows it in the reading pane; the list menu acts on it too.
        private void MListMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left || e.ChangedButton == MouseButton.Right)
            {
                QuickMailPreview();
            }
        }

        private void MailHotKey(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Enter:
                    e.Handled = true;
                    OpenMailMessage();
                    break;
                case Key.Delete:
                    e.Handled = true;
                    ManualDeleteMessages();
                    break;
                case Key.Up:
                case Key.Down:
                case Key.PageUp:
                case Key.PageDown:
                case Key.Home:
                case Key.End:
                    // The list moves its selection first; the preview follows it.
                    Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(QuickMailPreview));
                    break;
            }
        }

        #endregion

        #region Reading pane

        // The pane goes to the chosen place; mPreview_ChangeStatus ticks the place items and saves it.
        private void mprvRight_Click(object sender, RoutedEventArgs e)
        {
            // The place is set first. When the pane is already on, IsChecked would not change, so
            // the status update is called directly.
            prvPlace = "right";
            if (mPreview.IsChecked == true) mPreview_ChangeStatus();
            else mPreview.IsChecked = true;
        }

        private void mprvBottom_Click(object sender, RoutedEventArgs e)
        {
            prvPlace = "bottom";
            if (mPreview.IsChecked == true) mPreview_ChangeStatus();
            else mPreview.IsChecked = true;
        }

        private void mprvNone_Click(object sender, RoutedEventArgs e)
        {
            // Turning the pane off needs no place; the previous prvPlace stays.
            mPreview.IsChecked = false;
        }

        private void Border_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // An RSS item has no quick reply, so the click does not move focus.
            if (RSS)
            {
                return;
            }
            try
            {
                richText.Focus();
                // Sets both keyboard focus and the window's logical focus on the reply box.
                FocusManager.SetFocusedElement(this, richText);
            }
            catch { }
        }

        // Ctrl+Enter sends the quick reply; a plain Enter adds a line.
        private void richText_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (RSS)
            {
                return;
            }
            if (e.Key == Key.Return)
            {
                // The flag, not the modifier, decides the send: it is set by Ctrl+Enter, cleared
                // after each Enter it acts on, and cleared by every other key.
                if (e.KeyboardDevice.Modifiers == ModifierKeys.Control)
                {
                    ReadySendReply = true;
                }
                if (ReadySendReply)
                {
                    // Spaces and line breaks are stripped before the length check, so a reply of
                    // only blanks is not sent, but the Enter is still swallowed; tabs are not
                    // stripped and do count.
                    if (richText.Text.Replace(" ", "").Replace("\r\n", "").Replace("\r", "").Replace("\n", "").Length > 0)
                    {
                        QuickReplySend();
                    }
                    ReadySendReply = false;
                    e.Handled = true;
                }
            }
            else ReadySendReply = false;
        }

        private void VoiceReply_Click(object sender, MouseButtonEventArgs e)
        {
            // SystemIdle priority lets the click finish and the window render before speech
            // recognition runs on the UI thread.
            Dispatcher.BeginInvoke(DispatcherPriority.SystemIdle, new Action(() =>
            {
                string text = App.SpeechToText();
                // An empty result leaves the reply box untouched and asks nothing; otherwise the
                // text is appended after a space and sending still needs confirmation.
                if (text.Length > 0)
                {
                    if (richText.Text.Length > 0)
                    {
                        richText.Text += " ";
                    }
                    richText.Text += text;
                    if (App.ConfirmDialogue("Подтверждение отправки сообщения...", "Готово! Отправить сообщение?"))
                    {
                        QuickReplySend();
                    }
                }
            }));
        }

        private void GridSplitter_DragDelta(object sender, DragDeltaEventArgs e)
        {
            WorkTableResize();
        }

        private void WorkTable_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            WorkTableResize();
        }

        #endregion

        #region Side bar and folder trees

        private void barNewMail_Click(object sender, RoutedEventArgs e)
        {
            WriteMessage("");
        }

        // The side bar's toggle shows or hides the outlook bar.
        private void btn_ShowBar_Click(object sender, RoutedEventArgs e)
        {
            // Checked means hidden; the Checked handler below also collapses the bar.
            bar.Visibility = btn_ShowBar.IsChecked == true ? Visibility.Collapsed : Visibility.Visible;
        }

        private void btn_ShowBar_Checked(object sender, RoutedEventArgs e)
        {
            bar.Visibility = Visibility.Collapsed;
        }

        private void bar_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            WorkTableResize();
        }

        // The press tunnels through the mailbox item to the folder under the mouse: only that one
        // becomes the context item.
        private void PreviewFolderMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Walks up from the element that was hit to the nearest tree item, using the visual
            // tree for visuals and the logical tree for other elements such as text runs, which
            // are not visuals.
            DependencyObject node = e.OriginalSource as DependencyObject;
            while (node != null && !(node is RadTreeViewItem))
            {
                node = node is System.Windows.Media.Visual ? System.Windows.Media.VisualTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node);
            }
            // Preview events tunnel down from the root, so a mailbox item sees presses meant for
            // its folders; only the item nearest the mouse equals sender and is taken.
            if (e.RightButton == MouseButtonState.Pressed && node == sender)
            {
                SetContextItem(sender);
            }
        }

        private void MailBoxRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            SetContextItem(sender);
        }

        private void FolderMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Right)
            {
                SetContextItem(sender);
                e.Handled = true;
            }
        }

        public void SFolderMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Any button records the item; only the right button also selects it and stops the
            // event.
            ContextItemSF = sender as RadTreeViewItem;
            if (e.ChangedButton == MouseButton.Right && ContextItemSF != null)
            {
                ContextItemSF.IsSelected = true;
                e.Handled = true;
            }
        }

        private void sfDelete_Click(object sender, RadRoutedEventArgs e)
        {
            if (ContextItemSF == null)
            {
                return;
            }
            // The name comes from HeaderStringFormat, and every SearchFolder entry whose Name
            // (after ReplaceXMLTags) equals it is removed, duplicates included.
            string name = ContextItemSF.HeaderStringFormat;
            if (!App.ConfirmDialogue("Удаление папки поиска", "Вы действительно хотите удалить папку поиска «" + name + "»?"))
            {
                return;
            }
            try
            {
                if (App.SafeFileExists(App.SearchFoldersFile))
                {
                    XDocument doc = XDocument.Load(App.SearchFoldersFile);
                    doc.Elements("SearchFolders").Elements("SearchFolder")
                        .Where(el => App.ReplaceXMLTags(el.Element("Name").Value) == name).Remove();
                    doc.Save(App.SearchFoldersFile);
                }
                // Tag holds the search folder's file, which is deleted after its entry is removed.
                App.DeleteFile(ContextItemSF.Tag.ToString());
            }
            catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №2720:   " + ex.Message); }
            // Read before ContextItemSF is cleared: when the deleted folder was the one open, the
            // current mailbox's inbox replaces it after the list is reloaded.
            bool wasOpen = SF && SelItem == ContextItemSF.Tag.ToString();
            ContextItemSF = null;
            LoadSearchFolders();
            if (wasOpen)
            {
                SetMailFolderWithFullUpdate(App.myMailBoxName, "inbox");
            }
        }

        #endregion

        #region Settings, tools, help

        private void mUserProfile_Click(object sender, RoutedEventArgs e)
        {
            WizardMB2 wizMB = new WizardMB2();
            wizMB.Owner = this;
            // The edit mode: the login stays, the current password is asked before a new one.
            wizMB.uLogin.Text = App.StrToName(App.UserName, true);
            wizMB.uLogin.Visibility = Visibility.Collapsed;
            wizMB.uOldPassword.Visibility = Visibility.Visible;
            // Both password fields start with the current password, so leaving them untouched
            // saves nothing.
            wizMB.uPassword.Password = App.UserPsw;
            wizMB.uPassword2.Password = App.UserPsw;
            string photo = App.GetUserPhotoFile(App.UserName);
            wizMB.ImgProfile.Tag = photo;
            if (photo.Length > 0 && App.SafeFileExists(photo))
            {
                wizMB.ImgProfile.Source = App.ImageFromFile(photo);
            }
            App.PlaySound("dialogue");
            App.canTopInfo = false;
            bool? result = wizMB.ShowDialog();
            App.canTopInfo = true;
            if (result != true)
            {
                return;
            }
            // Only a changed password is stored, encoded by App.EncodeString under
            // profile/Password.
            if (wizMB.uPassword.Password != App.UserPsw)
            {
                App.UserPsw = wizMB.uPassword.Password;
                App.setConfig("profile", "Password", App.EncodeString(App.UserPsw));
            }
            // The wizard can replace the path kept in ImgProfile.Tag; the copy runs only for an
            // existing file other than the current photo.
            string newPhoto = wizMB.ImgProfile.Tag.ToString();
            if (newPhoto.Length > 0 && newPhoto != photo && App.SafeFileExists(newPhoto))
            {
                string profilePhoto = App.ProfilePath + "profile.";
                // Old profile photos of all five extensions are deleted first, so at most one
                // profile.* file remains.
                foreach (string ext in new[] { "jpg", "gif", "bmp", "jpeg", "png" })
                {
                    if (App.SafeFileExists(profilePhoto + ext)) App.WaitForDeleteFile(profilePhoto + ext);
                }
                // TrimStart works whether ExtractFileExt returns the dot or not: a chosen "me.PNG"
                // becomes profile.png. The copy overwrites an existing file of that name.
                File.Copy(newPhoto, profilePhoto + App.ExtractFileExt(newPhoto).TrimStart('.').ToLower(), true);
                App.UserImg = newPhoto;
            }
        }

        public void MailboxSettings(string emailboxName)
        {
            // Forwards to the two-argument overload with 0 as its second argument.
            MailboxSettings(emailboxName, 0);
        }

        private void mMailboxSettings_Click(object sender, RoutedEventArgs e)
        {
            MailboxSettings(App.myMailBoxName);
        }

        private void fldAdjustMailBox_Click(object sender, RadRoutedEventArgs e)
        {
            // ContextItem is set by the right-click handlers of the folder tree; an item with an
            // empty Uid is not used.
            if (ContextItem != null && ContextItem.Uid.Length > 0)
            {
                MailboxSettings(ContextItem.Uid);
            }
        }

        private void mNewMailbox_Click(object sender, RoutedEventArgs e)
        {
            CreateNewMailbox();
        }

        // The mailbox leaves the list in mailboxes.xml; its folder with the mail stays on disk.
        private void mMailboxDelete_Click(object sender, RoutedEventArgs e)
        {
            // The mailbox removed is the current one, not the one under the mouse.
            string box = App.myMailBoxName;
            string boxesPath = App.MailFolderPath + "mailboxes.xml";
            if (box.Length == 0 || !App.SafeFileExists(boxesPath))
            {
                return;
            }
            if (!App.ConfirmDialogue("Удаление почтового ящика", "Вы действительно хотите удалить почтовый ящик «" + box + "» из списка?"))
            {
                return;
            }
            try
            {
                XDocument boxes = XDocument.Load(boxesPath);
                // Entries match on mbMailAddress without case; entries lacking that element stay.
                boxes.Elements("mailboxes").Elements("mailbox")
                    .Where(el => el.Element("mbMailAddress") != null && el.Element("mbMailAddress").Value.ToLower() == box.ToLower()).Remove();
                boxes.Save(boxesPath);
                App.myMailBoxes.Remove(box.ToLower());
                // Another mailbox opens at its inbox, as at start; with none left the list empties.
                if (App.myMailBoxes.Count > 0)
                {
                    SetMailFolderWithFullUpdate(App.myMailBoxes[0], "inbox");
                }
                else
                {
                    UpdateFolders(false);
                    SelectMailBox("", true);
                    myListView.ItemsSource = null;
                }
            }
            catch (Exception ex)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №2721:   " + ex.Message);
                App.InformDialogue("Ошибка!", "Возникла ошибка при удалении почтового ящика!");
            }
        }

        private void mImport_Click(object sender, RoutedEventArgs e)
        {
            // One handler serves all three import items and tells them apart by sender; the
            // message import is given null arguments.
            if (sender == mImport_dipostca)
            {
                App.ImportDipostCA();
            }
            else if (sender == mImport_emls)
            {
                fldImportMessages_Click(sender, null);
            }
            else if (sender == mImport_folders)
            {
                App.ImportFolders();
            }
        }

        private void mExport_Click(object sender, RoutedEventArgs e)
        {
            if (sender == mExport_emls)
            {
                fldExportMessages_Click(sender, null);
            }
            else if (sender == mExport_folders)
            {
                App.ExportProfile();
            }
            else if (sender == mExport_DioPostFolder)
            {
                App.ExportProfileFolder();
            }
        }

        /// <summary>
        /// Pressing the button opens its drop-down and leaving it with the mouse closes it; the
        /// export buttons below work the same way.
        /// </summary>
        private void mImport_MouseDown(object sender, MouseButtonEventArgs e) { mImport.IsDropDownPressed = true; }

        private void mImport_MouseLeave(object sender, MouseEventArgs e) { mImport.IsDropDownPressed = false; }

        private void mExport_MouseDown(object sender, MouseButtonEventArgs e) { mExport.IsDropDownPressed = true; }

        private void mExport_MouseLeave(object sender, MouseEventArgs e) { mExport.IsDropDownPressed = false; }

        private void mContactExport_MouseDown_1(object sender, MouseButtonEventArgs e) { mContactExport.IsDropDownPressed = true; }

        private void mContactExport_MouseLeave(object sender, MouseEventArgs e) { mContactExport.IsDropDownPressed = false; }

        private void mPridaTixBook_Click(object sender, RoutedEventArgs e)
        {
            App.ShowHelp("Main");
        }

        private void mHelpInterface_Click(object sender, RoutedEventArgs e)
        {
            // The clicked element's Name is the help topic.
            App.ShowHelp(((FrameworkElement)sender).Name);
        }

        // The topic of the ribbon tab in use: MainForm0 to MainForm4.
        private void help_Click(object sender, RoutedEventArgs e)
        {
            App.ShowHelp("MainForm" + MenuRibbon.SelectedTabIndex);
        }

        private void help_executed(object sender, ExecutedRoutedEventArgs e)
        {
            // The Help command shows the same topic as the help button.
            App.ShowHelp("MainForm" + MenuRibbon.SelectedTabIndex);
        }

        // The program's lamp tells its state, as DiagState wrote it.
        private void dgDioPost_Click(object sender, RoutedEventArgs e)
        {
            // A lamp without a tooltip shows nothing; Uid "2" gives a warning and any other value
            // an information dialog.
            if (dgDioPost.ToolTip == null) return;
            if (dgDioPost.Uid == "2") App.WarningDialogue(dgDioPost.ToolTip.ToString());
            else App.InformDialogue(dgDioPost.ToolTip.ToString());
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            try
            {
                // The window hook is removed before shutdown; a failure there is ignored and does
                // not stop the shutdown.
                if (hwndSource != null)
                {
                    hwndSource.RemoveHook(WndProc);
                }
            }
            catch { }
            // A close to the tray is cancelled in RibbonWindow_Closing; any close that gets here
            // ends the program, the hidden transport window with it.
            Application.Current.Shutdown();
        }

        #endregion

        #region Address book

        private void _OnDelete(object sender, RoutedEventArgs e)
        {
            // The count in the question includes contacts that are skipped below as system files.
            if (_contactPanel.SelectedItems.Count == 0)
            {
                return;
            }
            if (!App.ConfirmDialogue("Удаление контактов", "Вы действительно хотите удалить выбранные контакты (" + _contactPanel.SelectedItems.Count + ")?"))
            {
                return;
            }
            // The selection is copied first: each deleted file refreshes the list.
            foreach (Contact contact in _contactPanel.SelectedItems.OfType<Contact>().ToList())
            {
                try
                {
                    // System files are passed over silently; for the rest the cache entry goes
                    // before the file, and a failure is only logged so the loop goes on.
                    if (!App.isFileDioPostSystemFile(contact.Path))
                    {
                        RemoveFromAllContacts(contact);
                        App.DeleteFile(contact.Path);
                    }
                }
                catch (Exception x) { if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №2722:   " + x.Message); } }
            }
        }

        private void _OnImportContact(object sender, RoutedEventArgs e)
        {
            int n = 0;
            foreach (string file in App.dlgOpenFileNames(new WindowInteropHelper(this).Handle, "", "Контакты (*.contact)|*.contact"))
            {
                // Only successful imports are counted, and the total is reported once at the end.
                if (ImportContact(file)) n++;
            }
            ImportFinallyMessage(n);
        }

        // A contact file copied into the open address book, unless a contact file of that name is there.
        public bool ImportContact(string fileName)
        {
            try
            {
                if (!App.SafeFileExists(fileName)) return false;
                // Opens the address book on demand, since its root directory is needed for the
                // target path.
                if (_contactManager == null) OpenAddressBook();
                string dest = App.AddSlashPath(_contactManager.RootDirectory) + App.ExtractFileName(fileName);
                // Only the file name is compared: an existing file of that name stops the import
                // whatever its content.
                if (App.SafeFileExists(dest)) return false;
                File.Copy(fileName, dest);
                // The new contact is looked up in the manager's collection by path, without case;
                // if it is not found, null reaches ToAllContacts and is ignored, and the import
                // still returns true.
                ToAllContacts(_contactManager.GetContactCollection().FirstOrDefault(c => string.Equals(c.Path, dest, StringComparison.OrdinalIgnoreCase)));
                return true;
            }
            catch (Exception x) { if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №2723:   " + x.Message); } }
            return false;
        }

        // CSV rows "name;e-mail" (or with commas); a first row without an address is a header,
        // and then the name is taken from its name columns.
        private void _OnImportCsv(object sender, RoutedEventArgs e)
        {
            string file = App.dlgOpenFileName(new WindowInteropHelper(this).Handle, "", "Таблица CSV (*.csv)|*.csv|Показать все файлы|*.*");
            if (file.Length == 0 || !App.SafeFileExists(file)) return;
            int n = 0;
            App.Inform("Подождите...", "Выполняется импорт контактов...");
            try
            {
                if (_contactManager == null) OpenAddressBook();
                string[] lines = File.ReadAllLines(file, App.getFileEncoding(file));
                // A first line with no '@' is taken as the header; it is read again in the loop
                // but has no address cell, so it adds nothing.
                string[] header = lines.Length > 0 && lines[0].IndexOf("@") < 0 ? CsvCells(lines[0]) : null;
                foreach (string line in lines)
                {
                    string[] cells = CsvCells(line);
                    // The address is the first cell with an '@' after its first character; lines
                    // without one, or with an address isNewContact rejects, are skipped.
                    string email = cells.FirstOrDefault(c => c.IndexOf("@") > 0);
                    if (email == null || !isNewContact(email)) continue;
                    Contact contact = _contactManager.CreateContact();
                    ContactInfo contactInfo = new ContactInfo(contact);
                    // Name columns ("First Name", "Last Name", "Имя", "Фамилия"...) join in their order;
                    // a part already in the name (a full name before its parts) is not repeated, and
                    // a cell with an address is no name. Without name columns the first other cell is.
                    string name = header == null ? "" : cells.Where((c, i) => i < header.Length && c.IndexOf("@") < 0
                            && Regex.IsMatch(header[i], "^((first|middle|last|full|display|given|family) ?name|name|surname|имя|фамилия|отчество|фио)$", RegexOptions.IgnoreCase))
                        .Aggregate("", (all, c) => all.IndexOf(c) >= 0 ? all : (all + " " + c).Trim());
                    // With no name from the columns, the first non-empty cell that is not the
                    // address is used; with none at all, the address becomes the name.
                    if (name.Length == 0) name = cells.FirstOrDefault(c => c.Length > 0 && c != email);
                    contactInfo.Name.FormattedName = string.IsNullOrEmpty(name) ? email : name;
                    contactInfo.Email.Address = email;
                    contactInfo.CertID.Number = FindContactCert(contact);
                    // The edited fields are written back into the contact before CommitChanges
                    // saves it, and only then is it added to the cache.
                    contactInfo.SaveToSource();
                    contact.CommitChanges();
                    ToAllContacts(contact);
                    n++;
                }
            }
            catch (Exception x) { if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №2724:   " + x.Message); } }
            App.InformHide();
            ImportFinallyMessage(n);
        }

        // The cells of a CSV line, split on ';' (or on ',' when it has none) outside quotes.
        private static string[] CsvCells(string line)
        {
            // The lookahead matches only where an even number of quotes follows up to the end of
            // the line, which means the position is outside any quoted cell.
            const string outsideQuotes = "(?=(?:[^\"]*\"[^\"]*\")*[^\"]*$)";
            // The separator is chosen per line: any ';' outside quotes selects ';', otherwise ','.
            string separator = Regex.IsMatch(line, ";" + outsideQuotes) ? ";" : ",";
            return Regex.Split(line, separator + outsideQuotes).Select(c => c.Trim().Trim('"').Replace("\"\"", "\"")).ToArray();
        }

        private void mContactMails2_Click(object sender, RoutedEventArgs e)
        {
            Contact contact = _contactPanel.SelectedItem as Contact;
            if (contact != null && contact.EmailAddresses != null && contact.EmailAddresses.Count > 0)
            {
                // Messages are searched in inbox by the contact's default address; a contact
                // without addresses does nothing.
                App.ShowContactMessages(this, "inbox", contact.EmailAddresses.Default.Address);
            }
        }

        private void mSelectAllContacts(object sender, RoutedEventArgs e)
        {
            _contactPanel.SelectAll();
        }

        // Ctrl held while dragging a group copies it; KeyUp resets to moving.
        private void MyAddressBookGroups_KeyDown(object sender, KeyEventArgs e)
        {
            // Only Ctrl alone counts; Ctrl with another modifier sets both flags to moving.
            CopyContactGroup = (Keyboard.Modifiers == ModifierKeys.Control);
            CopyContact = CopyContactGroup;
        }

        private void MyAddressBookGroups_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (MyAddressBookGroups.SelectedItem != null)
            {
                // Choosing a group clears the profile item, so the two are never selected
                // together.
                abook_profile.IsSelected = false;
            }
        }

        // A new click opens the next group selected (see abook_group_Selected).
        private void MyAddressBookGroups_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            GroupTime = 0;
        }

        // True when no contact of the address book has this address.
        public bool isNewContact(string email)
        {
            // A missing address counts as not new, so callers skip it; otherwise the cache is
            // filled by InitAllContacts before isContactEmailExists is checked.
            if (string.IsNullOrEmpty(email)) return false;
            InitAllContacts();
            return !isContactEmailExists(email);
        }

        public void ToAllContacts(Contact contact)
        {
            if (contact != null && !AllContacts.Any(c => string.Equals(c.Path, contact.Path, StringComparison.OrdinalIgnoreCase)))
            {
                AllContacts.Add(contact);
            }
        }

        public void RemoveFromAllContacts(Contact contact)
        {
            if (contact != null)
            {
                AllContacts.RemoveAll(c => string.Equals(c.Path, contact.Path, StringComparison.OrdinalIgnoreCase));
            }
        }

        // The binary Zenrenix CA address book (addrbook*.bin), with its keys.sst beside it.
        public int ImportContactsFromZenreNixCA(string fn, bool dlgShow = true, bool RepaintABook = true, bool doImportSST = true)
        {
            string mDm = "Импорт новых контактов из Zenrenix CA";
            // Returns the number of contacts added; a missing file gives 0 without any message.
            if (string.IsNullOrEmpty(fn) || !App.SafeFileExists(fn)) return 0;
            if (doImportSST)
            {
                // The keys.sst in the book's folder is merged into keys.sst of the CRL folder
                // before the book is read.
                ImportKeysSSTFromZenreNixCA("Импорт сертификатов пользователей", App.AddSlashPath(App.ExtractFilePath(fn)) + "keys.sst",
                                            App.AddSlashPath(App.GetPathCRL()) + "keys.sst", dlgShow);
            }
            DPCAContacts book = new DPCAContacts(fn);
            // A nonzero error code, or a non-empty result from ReadBookItem, counts as failure and
            // shows err_soob when dialogs are allowed.
            if (book.error != 0 || book.ReadBookItem().Length > 0)
            {
                if (dlgShow) App.InformDialogue(mDm + " невозможен!", book.err_soob);
                return 0;
            }
            int countadd = 0;
            if (dlgShow) App.Inform("Подождите...", "Идёт импортирование...");
            try
            {
                foreach (System.Data.DataRow row in book.adr_book.Rows)
                {
                    string email = row["email"].ToString();
                    // Rows need an '@' after the first character of the address and an address not
                    // yet in the book.
                    if (email.IndexOf("@") <= 0 || !isNewContact(email)) continue;
                    // Only contacts that CreateContactAndSaveToFile reports as created are
                    // counted.
                    if (CreateContactAndSaveToFile(row["name"].ToString(), email, App.AddressBookProfile, row["keyID"].ToString(), false, row["comment"].ToString(), true))
                        countadd++;
                }
            }
            catch (Exception x) { if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №1707:   " + x.Message); } }
            if (dlgShow) App.InformHide();
            // Callers importing in batches can turn off the dialogs and the reload of the address
            // book with the flags.
            if (RepaintABook) OpenAddressBook();
            if (dlgShow) ImportFinallyMessage(countadd);
            return countadd;
        }

        // The certificates of the store fromkey are added to the store tokey (keys.sst of the CRL
        // folder); those already there stay.
        public bool ImportKeysSSTFromZenreNixCA(string caption, string fromkey, string tokey, bool dlgShow)
        {
            if (!App.SafeFileExists(fromkey)) return false;
            try
            {
                // The target folder is created first, so the store can be written even on the
                // first import.
                Directory.CreateDirectory(App.ExtractFilePath(tokey));
                X509Certificate2Collection keys = new X509Certificate2Collection();
                if (App.SafeFileExists(tokey)) keys.Import(tokey);
                X509Certificate2Collection newKeys = new X509Certificate2Collection();
                newKeys.Import(fromkey);
                foreach (X509Certificate2 cert in newKeys)
                {
                    // Contains compares certificates by issuer and serial number, so a certificate
                    // already in the target store is not added again.
                    if (!keys.Contains(cert)) keys.Add(cert);
                }
                // The merged store is written back as a serialized certificate store, replacing
                // the old file.
                File.WriteAllBytes(tokey, keys.Export(X509ContentType.SerializedStore));
                return true;
            }
            catch (Exception x)
            {
                // On failure false is returned; the error is shown only when dlgShow is true.
                if (dlgShow) App.InformDialogue(caption + " невозможен!", x.Message);
            }
            return false;
        }

        // The crypto system of the certified provider belongs to the full edition.
        public void CryptoSystem(string mailbox = "")
        {
            // The mailbox argument is not used; only the limitation notice is shown.
            App.BuyDioPost("Ограничение функционала!");
        }

        // The certificate imports need the initialised crypto provider.
        public void UpdateCryptoEnabled(string mailbox)
        {
            // The mailbox argument is not used: the three items are enabled only when the crypto
            // provider is initialised and the tree has at least one mailbox.
            bool isEn = CryptoInited && mailfolders.Items.Count > 0;
            mContactImport_cert.IsEnabled = isEn;
            mContactImport_ldap.IsEnabled = isEn;
            mContactsCerts.IsEnabled = isEn;
        }

        /// <summary>
        /// Places NewItem under the folder whose name is ParentName, searching the mailbox's item in
        /// the tree named myFolderName and its descendants (SearchItem null: start at the mailbox).
        /// A parent must be loaded before its children.
        /// </summary>
        public bool FindParentFolder(string myFolderName, string myMailBox, RadTreeViewItem SearchItem, RadTreeViewItem NewItem, string ParentName, bool Ok)
        {
            // Ok short-circuits, so once placed the item is not searched for again; an empty
            // ParentName returns Ok unchanged.
            if (Ok || ParentName.Length == 0) return Ok;
            ItemCollection items = null;
            if (SearchItem != null)
            {
                items = SearchItem.Items;
            }
            else if (LayoutRoot.FindName(myFolderName) is RadTreeView)
            {
                // The mailbox item is the root whose Uid and Tag both equal myMailBox, compared
                // with case.
                RadTreeViewItem box = ((RadTreeView)LayoutRoot.FindName(myFolderName)).Items.OfType<RadTreeViewItem>()
                    .FirstOrDefault(i => i.Uid == myMailBox && i.Tag.ToString() == myMailBox);
                if (box != null) items = box.Items;
            }
            if (items == null) return false;
            // Depth-first: with box→A→B and ParentName "B", A does not match, the search goes into
            // A, finds B, adds NewItem there and true goes back up. The first folder with the name
            // in tree order wins.
            foreach (RadTreeViewItem r in items.OfType<RadTreeViewItem>().ToList())
            {
                if (r.HeaderStringFormat == ParentName)
                {
                    r.Items.Add(NewItem);
                    return true;
                }
                if (FindParentFolder(myFolderName, myMailBox, r, NewItem, ParentName, false)) return true;
            }
            return false;
        }

        #endregion
    }
}
