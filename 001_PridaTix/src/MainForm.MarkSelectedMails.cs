using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Effects;
using System.Windows.Resources;
using System.Windows.Threading;
using System.Xml.Linq;
using Telerik.Windows.Controls;
using System.Windows.Markup;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Runtime.Remoting.Messaging;
using System.Text;
using System.Threading;
using System.Windows.Data;
using PridaTix;
using DP_HtmlEditor;
using ElvaLia;
using HtmlAgilityPack;
using Microsoft.VisualBasic;
using DP_Email.Net;
using DP_Sound;
using Telerik.Windows;
using DP_Archive;

namespace PridaTix
{
    /// <summary>
    /// Interaction logic for MainForm.xaml
    /// </summary>
    public partial class MainForm : Window, IComponentConnector, IStyleConnector
    {
        /// <summary>
        /// Отметка 1 или много писем как Прочитанное
        /// varParam: "one" - 1 письмо (выбранное), "all" - много писем (выбранные, или, если выбрана вид. папка - все)
        /// _objListView: если null - основной список писем, если не null - список поиска.
        /// Для поиска нельзя записать ссылку на основной список по причине того, что они не поддерживают синхронизацию и обновление записей одновременно, только порознь
        /// </summary>
        /// <param name="varParam"></param>
        /// <param name="_objListView"></param>
        /// <param name="removeFromList"></param>
        /// <param name="updateSearchResults"></param>
        public void MarkReadSelectedMails(string varParam, MailDragDropManager _objListView = null,
            bool removeFromList = false, dlgSearchResults updateSearchResults = null)
        {
            // The flag records whether the caller passed a list. It picks the list used below,
            // tells the loop whether File values go through App.ExtractFileName, and, once the
            // pass is done, decides whether UpdateMailList runs.
            bool localListView = _objListView == null;
            MailDragDropManager objListView = (localListView) ? myListView : _objListView;
            // isMarkRead is raised before the work is queued. The queued pass lowers it on its
            // RSS, empty-selection and nothing-changed exits, and again after its outer catch.
            isMarkRead = true;
            // The lambda handed to ExecuteWrapperHelper.Execute only builds and starts a thread.
            // That thread in turn only posts the real work to this window's Dispatcher, so the
            // caller gets control back before any message is marked.
            ExecuteWrapperHelper.Execute(
                () =>
                    {
                        // Dispatcher.BeginInvoke returns at once, so this thread ends almost as
                        // soon as it starts. All list, XML and focus work below runs on the
                        // window's own thread at SystemIdle priority, after every higher-priority
                        // item already in the Dispatcher queue.
                        Thread thrSendReceive = new Thread(new ThreadStart(delegate
                        {
                            Dispatcher.BeginInvoke(DispatcherPriority.SystemIdle,
                                                   new Action(
                                                        delegate
                                                        {
                                                            // An exception that escapes the inner blocks is
                                                            // swallowed by the empty catch at the end, and
                                                            // isMarkRead is still lowered after it. A return
                                                            // inside this try leaves the delegate before that
                                                            // line.
                                                            try
                                                            {
                                                                // The local copy lets "one" be turned into the
                                                                // status value "true" while varParam keeps the
                                                                // caller's original word. The skip test further down
                                                                // compares against vParam.
                                                                string vParam = varParam;
                                                                // isCaptionRefresh is set only in the multi-message
                                                                // mode. For "one" it stays false, so the select-all
                                                                // step at the end of the pass is skipped.
                                                                bool isCaptionRefresh = false;
                                                                List<int> hasSelectedIndexes = new List<int>();
                                                                // In "one" mode the list holds just SelectedIndex.
                                                                // With no selection that is -1, and
                                                                // lcv.GetItemAt(-1) throws inside the per-item try,
                                                                // so nothing is marked and the pass ends at the
                                                                // nothing-changed check.
                                                                if (vParam == "one")
                                                                {
                                                                    vParam = "true";
                                                                    hasSelectedIndexes.Add(objListView.SelectedIndex);
                                                                }
                                                                else
                                                                {
                                                                    // This is true only when the list is not empty and
                                                                    // every row is selected. Example: 7 rows with 7
                                                                    // selected gives true; 7 rows with 3 selected, or 0
                                                                    // rows, gives false. When true, the whole list is
                                                                    // selected again at the end and the preview is
                                                                    // hidden.
                                                                    isCaptionRefresh = (objListView.Items.Count > 0 && objListView.SelectedItems.Count >= objListView.Items.Count);
                                                                    // SelectedItemIndexes gets _objListView itself,
                                                                    // which is null for the main list, rather than the
                                                                    // resolved objListView.
                                                                    hasSelectedIndexes = SelectedItemIndexes(true, _objListView);
                                                                }

                                                                // UnreadsMarkingNow is set while a pass is writing
                                                                // to the indexes. A second call queued in the
                                                                // meantime leaves here without doing anything, so
                                                                // two passes never edit the same messages.xml at
                                                                // once.
                                                                if (UnreadsMarkingNow)
                                                                {
                                                                    return;
                                                                }
                                                                try
                                                                {
                                                                    // In RSS mode no index file is touched. Both flags
                                                                    // are lowered and the pass ends before any wait
                                                                    // notice has been shown.
                                                                    if (RSS)
                                                                    {
                                                                        isMarkRead = false;
                                                                        UnreadsMarkingNow = false;
                                                                        return;
                                                                    }

                                                                    // An empty selection, for example "all" with no row
                                                                    // selected, ends the pass the same way as RSS mode.
                                                                    if (hasSelectedIndexes.Count == 0)
                                                                    {
                                                                        isMarkRead = false;
                                                                        UnreadsMarkingNow = false;
                                                                        return;
                                                                    }
                                                                    // n counts entries changed in the messages.xml held
                                                                    // in xdoc. It is reset whenever another folder's
                                                                    // file is loaded, and a file is written only when n
                                                                    // is above zero.
                                                                    int n = 0;
                                                                    // These two record the first message for which
                                                                    // ConfirmRead returned true. After the loop they
                                                                    // decide whether a send/receive is requested, and
                                                                    // for which mailbox.
                                                                    bool hasConfirmed = false;
                                                                    string confirmedMailBox = "";

                                                                    // These four describe the one index file held at a
                                                                    // time: its document, the mailbox and folder it
                                                                    // belongs to, its path, and its mail elements.
                                                                    // Consecutive selected messages from the same
                                                                    // mailbox and folder share one load and one save.
                                                                    XDocument xdoc = null;
                                                                    string oldMailBox = "", oldFolder = "", xmlFileName = "";
                                                                    IEnumerable<XElement> xmlLst = null;

                                                                    // hasSelectedIndexes holds positions in the
                                                                    // collection view, which follows the view's sorting
                                                                    // and filtering, so messages are fetched through the
                                                                    // view and not straight from ItemsSource.
                                                                    ListCollectionView lcv = (ListCollectionView)CollectionViewSource.GetDefaultView(objListView.ItemsSource);
                                                                    // Example: indexes pointing at messages in folders
                                                                    // A, A, B. A's messages.xml is loaded for the first
                                                                    // message and reused for the second. It is saved
                                                                    // when B's first message arrives, and B's file is
                                                                    // saved after the loop. The order A, B, A loads and
                                                                    // saves A's file twice.
                                                                    foreach (var idx in hasSelectedIndexes)
                                                                    {
                                                                        // These locals are reset for every message so the
                                                                        // catch rolls back only this message. prevRead stays
                                                                        // null until the old values are captured, and
                                                                        // unreadCounted stays false until the folder counter
                                                                        // has been lowered.
                                                                        Mail mail = null;
                                                                        string prevRead = null, prevCategories = null;
                                                                        bool unreadCounted = false;
                                                                        try
                                                                        {
                                                                            mail = (Mail)lcv.GetItemAt(idx);
                                                                            // For the main list the File value is compared with
                                                                            // the index entries as it is. For a search list it
                                                                            // first goes through App.ExtractFileName, so it can
                                                                            // match the File element stored in messages.xml.
                                                                            string fn = (localListView) ? mail.File : App.ExtractFileName(mail.File);
                                                                            // A message whose Read text already contains vParam,
                                                                            // ignoring case, is skipped. For "one": Read "True"
                                                                            // gives IndexOf("true") = 0, so it is skipped; Read
                                                                            // "False" gives -1, so it is processed.
                                                                            if (mail == null || mail.Read.ToLower().IndexOf(vParam.ToLower()) >= 0)
                                                                            {
                                                                                continue;
                                                                            }
                                                                            // UnreadsMarkingNow is still false until the first
                                                                            // message that passes the skip test. The wait notice
                                                                            // is therefore shown once per pass, and a pass that
                                                                            // changes nothing never shows it.
                                                                            if (!UnreadsMarkingNow)
                                                                            {
                                                                                App.Inform("Подождите...", "Выполняется обработка...", true);
                                                                                try
                                                                                {
                                                                                    // Refresh and InvalidateVisual are tried so the
                                                                                    // notice can be painted before the loop keeps the UI
                                                                                    // thread busy. Any failure there is ignored.
                                                                                    this.Refresh();
                                                                                    this.InvalidateVisual();
                                                                                }
                                                                                catch
                                                                                {
                                                                                }
                                                                            }
                                                                            // From here until the end of the pass the flag stays
                                                                            // true. It blocks a second pass queued in the
                                                                            // meantime, and it tells the check after the loop
                                                                            // that at least one message passed the skip test.
                                                                            UnreadsMarkingNow = true;
                                                                            // Switching mailbox or folder relative to the
                                                                            // previous processed message switches the index
                                                                            // file. The first processed message normally
                                                                            // triggers a load, because both old values start as
                                                                            // empty strings.
                                                                            if (mail.MailBox != oldMailBox || mail.Folder != oldFolder)
                                                                            {
                                                                                // The previous document is written only when it
                                                                                // exists and at least one of its entries was
                                                                                // changed. A folder run whose messages found no
                                                                                // matching entry is dropped without writing.
                                                                                if (xmlFileName != "" && n > 0)
                                                                                {
                                                                                    // The save is tried once. A failure, for example
                                                                                    // while another reader still holds the file, goes to
                                                                                    // the per-item catch so the UI thread is not blocked.
                                                                                    while (true)
                                                                                    {
                                                                                        try
                                                                                        {
                                                                                            xdoc.Save(xmlFileName);
                                                                                            break;
                                                                                        }
                                                                                        catch
                                                                                        {
                                                                                            throw;
                                                                                        }
                                                                                    }
                                                                                }

                                                                                n = 0;
                                                                                // xmlLst is cleared before the new file is loaded. A
                                                                                // failed load therefore cannot leave the previous
                                                                                // folder's entries being matched against this
                                                                                // folder's messages; the failure goes to the
                                                                                // per-item catch.
                                                                                xmlLst = null;
                                                                                oldMailBox = mail.MailBox;
                                                                                oldFolder = mail.Folder;
                                                                                // The index path is the folder path from
                                                                                // App.getMailFolderPath with \messages.xml appended.
                                                                                xmlFileName = App.getMailFolderPath(mail.Folder, oldMailBox, false)
                                                                                              + @"\messages.xml";
                                                                                xdoc = XDocument.Load(xmlFileName);
                                                                                // The query is lazy, so each later foreach walks the
                                                                                // current folder/mail elements of xdoc again.
                                                                                xmlLst = xdoc.Elements("folder").Elements("mail").Select(mail1 => mail1);
                                                                            }

                                                                            if (mail != null)
                                                                            {
                                                                                // The old Read and Categories are captured before
                                                                                // any change, so the catch can restore them if a
                                                                                // later step throws.
                                                                                prevRead = mail.Read;
                                                                                prevCategories = mail.Categories;
                                                                                // Only a message whose Read text lacks "true" goes
                                                                                // through ConfirmRead. ConfirmRead is evaluated
                                                                                // before !hasConfirmed, so it runs for every such
                                                                                // message, but only the first true result is
                                                                                // recorded along with its mailbox.
                                                                                if (mail.Read.ToLower().IndexOf("true") < 0)
                                                                                {
                                                                                    if (ConfirmRead(oldMailBox, mail.Categories, mail.Subject,
                                                                                                    mail.From) && !hasConfirmed)
                                                                                    {
                                                                                        hasConfirmed = true;
                                                                                        confirmedMailBox = oldMailBox;
                                                                                    }
                                                                                    // In memory, Categories is cleared for every message
                                                                                    // that goes through ConfirmRead, whatever
                                                                                    // ConfirmRead returned. In the index file it is
                                                                                    // cleared only once a confirmation has been recorded
                                                                                    // in this pass.
                                                                                    mail.Categories = "";
                                                                                }
                                                                                // App.ChangeReadStatus derives the new Read text
                                                                                // from the old text and vParam. Its result is also
                                                                                // what the index entry receives below.
                                                                                mail.Read = App.ChangeReadStatus(mail.Read, vParam);
                                                                                int oldIdx = objListView.SelectedIndex;
                                                                                ListCollectionView lcvList =
                                                                                    (ListCollectionView)
                                                                                    CollectionViewSource.GetDefaultView(
                                                                                        objListView.ItemsSource);
                                                                                // lcvList is the same default view as lcv, so when
                                                                                // canrefresh is set the view that the loop reads
                                                                                // positions from is re-sorted after each message.
                                                                                if (canrefresh)
                                                                                {
                                                                                    lcvList.Refresh();
                                                                                }
                                                                                // The folder's unread counter drops by one for each
                                                                                // processed message. unreadCounted lets the catch
                                                                                // add that one back if a later step for this message
                                                                                // throws.
                                                                                MailFolder.Unread--;
                                                                                unreadCounted = true;
                                                                                // The folder's entries are searched in order for a
                                                                                // File equal to fn, matching case exactly. Only the
                                                                                // first match is updated and counted in n. A message
                                                                                // with no matching entry changes only in memory.
                                                                                foreach (XElement mailItem in xmlLst)
                                                                                {
                                                                                    if (mailItem.Element("File").Value == fn)
                                                                                    {
                                                                                        n++;
                                                                                        if (hasConfirmed)
                                                                                        {
                                                                                            // The file's Categories is emptied only after a
                                                                                            // confirmation has been recorded, so messages
                                                                                            // processed before the first confirmation keep
                                                                                            // theirs on disk.
                                                                                            mailItem.Element("Categories").Value = "";
                                                                                        }
                                                                                        // The entry gets the same Read text as the in-memory
                                                                                        // object, so the list and messages.xml agree once
                                                                                        // xdoc is saved.
                                                                                        mailItem.Element("Read").Value = mail.Read;
                                                                                        break;
                                                                                    }
                                                                                }
                                                                            }
                                                                        }
                                                                        catch
                                                                        {
                                                                            // A message whose index entry could not be written
                                                                            // gets its previous state back in memory.
                                                                            if (prevRead != null)
                                                                            {
                                                                                // The rollback covers the in-memory Mail and the
                                                                                // folder counter for this message only. The loop
                                                                                // then continues with the next index.
                                                                                mail.Read = prevRead;
                                                                                mail.Categories = prevCategories;
                                                                            }
                                                                            if (unreadCounted)
                                                                            {
                                                                                MailFolder.Unread++;
                                                                            }
                                                                        }
                                                                    }
                                                                    // If UnreadsMarkingNow is still false, every
                                                                    // selected message was skipped or failed before the
                                                                    // flag was raised. The pass ends here without a
                                                                    // save, reselection or ShowUnreads, and no notice
                                                                    // was ever shown.
                                                                    if (!UnreadsMarkingNow)
                                                                    {
                                                                        isMarkRead = false;
                                                                        return;
                                                                    }
                                                                    // The last folder's file is written here, because
                                                                    // the folder-switch save only runs when a later
                                                                    // message from another folder arrives.
                                                                    if (xmlFileName != "" && n > 0)
                                                                    {
                                                                        while (true)
                                                                        {
                                                                            try
                                                                            {
                                                                                xdoc.Save(xmlFileName);
                                                                                break;
                                                                            }
                                                                            catch
                                                                            {
                                                                                throw;
                                                                            }
                                                                        }
                                                                    }
                                                                    // UpdateMailList is called only for a search list.
                                                                    // For the main list, the changed Mail objects are
                                                                    // the ones it already shows.
                                                                    if (!localListView)
                                                                    {
                                                                        UpdateMailList();
                                                                    }
                                                                    // A visible search dialog re-runs its search so its
                                                                    // rows are rebuilt from the saved files. A failure
                                                                    // to start the search is ignored.
                                                                    if (updateSearchResults != null && updateSearchResults.Visibility == Visibility.Visible)
                                                                    {
                                                                        try
                                                                        {
                                                                            updateSearchResults.StartSearchThread();
                                                                        }
                                                                        catch
                                                                        {
                                                                        }
                                                                    }
                                                                    // When a confirmation was recorded, several flags
                                                                    // are set. The recorded mailbox goes into
                                                                    // App.MailBoxUpdation and the current list is
                                                                    // flagged with "outbox". Unless the app is offline,
                                                                    // folder scanning is held off and a send/receive is
                                                                    // requested for that mailbox through the App flags.
                                                                    if (hasConfirmed)
                                                                    {
                                                                        App.MailBoxUpdation = confirmedMailBox;
                                                                        App.UpdateCurrentMailList = "outbox";
                                                                        if (!App.OfflineMode)
                                                                        {
                                                                            canDoScanFolders = false;
                                                                            App.StartSendReceiveMailBox = confirmedMailBox;
                                                                            App.StartSendReceive = true;
                                                                        }
                                                                    }
                                                                    // Focus returns to the selected row only while this
                                                                    // window is active. ContainerFromItem gives null
                                                                    // when the row has no generated container, for
                                                                    // example a virtualized row off screen, and then
                                                                    // nothing is focused.
                                                                    if (this.IsActive)
                                                                    {
                                                                        DependencyObject itemContainer =
                                                                            objListView.ItemContainerGenerator.ContainerFromItem
                                                                                (objListView.SelectedItem);
                                                                        if (itemContainer != null)
                                                                        {
                                                                            ListViewItem listViewItem =
                                                                                (ListViewItem)itemContainer;
                                                                            if (listViewItem != null && this.IsActive)
                                                                            {
                                                                                listViewItem.Focus();
                                                                                try
                                                                                {
                                                                                    FocusManager.SetFocusedElement(
                                                                                        this, listViewItem);
                                                                                }
                                                                                catch (Exception ex)
                                                                                {
                                                                                    if (App.DebugMode)
                                                                                    {
                                                                                        App.DebugMsg("СОБЫТИЕ №1218:   " +
                                                                                                     ex.Message);
                                                                                    }
                                                                                }
                                                                            }
                                                                        }
                                                                    }
                                                                    // Rows are removed last, after saving and
                                                                    // refocusing, using the same positions that were
                                                                    // marked.
                                                                    if (removeFromList)
                                                                    {
                                                                        RemoveItemsFromList(hasSelectedIndexes,
                                                                                            _objListView);
                                                                    }
                                                                }
                                                                catch (Exception ex)
                                                                {
                                                                    // Any failure in the marking block is only logged in
                                                                    // debug mode. The reselection and cleanup below
                                                                    // still run.
                                                                    if (App.DebugMode)
                                                                    {
                                                                        App.DebugMsg("СОБЫТИЕ №1219:   " + ex.Message);
                                                                    }
                                                                }

                                                                // DoEvents processes queued window messages before
                                                                // the rows are looked up again for reselection.
                                                                System.Windows.Forms.Application.DoEvents();
                                                                try
                                                                {
                                                                    // Each marked position is selected again in turn.
                                                                    // While the window is active each row also takes
                                                                    // focus, so the last row with a container ends up
                                                                    // focused. A failure on one row is logged and does
                                                                    // not stop the others.
                                                                    if (hasSelectedIndexes.Count > 0)
                                                                    {
                                                                        foreach (int index in hasSelectedIndexes)
                                                                        {
                                                                            try
                                                                            {
                                                                                DependencyObject itemContainer =
                                                                                    objListView.ItemContainerGenerator.
                                                                                        ContainerFromIndex(index);
                                                                                if (itemContainer != null)
                                                                                {
                                                                                    ListViewItem listViewItem =
                                                                                        (ListViewItem)itemContainer;
                                                                                    if (listViewItem != null)
                                                                                    {
                                                                                        listViewItem.IsSelected = true;
                                                                                        if (IsActive)
                                                                                        {
                                                                                            listViewItem.Focus();
                                                                                            try
                                                                                            {
                                                                                                FocusManager.
                                                                                                    SetFocusedElement(this,
                                                                                                                      listViewItem);
                                                                                            }
                                                                                            catch (Exception ex)
                                                                                            {
                                                                                                if (App.DebugMode)
                                                                                                {
                                                                                                    App.DebugMsg(
                                                                                                        "СОБЫТИЕ №1220:   " +
                                                                                                        ex.Message);
                                                                                                }
                                                                                            }
                                                                                        }
                                                                                    }
                                                                                }
                                                                            }
                                                                            catch (Exception ex)
                                                                            {
                                                                                if (App.DebugMode)
                                                                                {
                                                                                    App.DebugMsg("СОБЫТИЕ №1221:   " +
                                                                                                 ex.Message);
                                                                                }
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                                catch (Exception ex)
                                                                {
                                                                    if (App.DebugMode)
                                                                    {
                                                                        App.DebugMsg("СОБЫТИЕ №1222:   " + ex.Message);
                                                                    }
                                                                }

                                                                // UnreadsMarkingNow is lowered only here, after
                                                                // DoEvents and reselection, so another queued pass
                                                                // stays blocked until this one has finished its UI
                                                                // work. The wait notice is hidden at the same point.
                                                                UnreadsMarkingNow = false;
                                                                App.InformHide();
                                                                try
                                                                {
                                                                    if (isCaptionRefresh)
                                                                    {
                                                                        // canPreview is false while SelectAll runs and true
                                                                        // again afterwards. PreviewHide runs only when the
                                                                        // list holds more than one row.
                                                                        canPreview = false;
                                                                        try
                                                                        {
                                                                            objListView.SelectAll();
                                                                            if (objListView.Items.Count > 1)
                                                                            {
                                                                                this.PreviewHide();
                                                                            }
                                                                        }
                                                                        catch
                                                                        {
                                                                        }
                                                                        canPreview = true;

                                                                        // After a select-all, focus goes to the list itself
                                                                        // rather than to a single row.
                                                                        if (this.IsActive)
                                                                        {
                                                                            objListView.Focus();
                                                                            try
                                                                            {
                                                                                FocusManager.SetFocusedElement(this,
                                                                                                               objListView);
                                                                            }
                                                                            catch (Exception ex)
                                                                            {
                                                                                if (App.DebugMode)
                                                                                {
                                                                                    App.DebugMsg("СОБЫТИЕ №1223:   " +
                                                                                                 ex.Message);
                                                                                }
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                                catch (Exception ex)
                                                                {
                                                                    if (App.DebugMode)
                                                                    {
                                                                        App.DebugMsg("СОБЫТИЕ №1224:   " + ex.Message);
                                                                    }
                                                                }

                                                                // ShowUnreads("") runs at the end of every pass that
                                                                // gets this far, after the folder counter changes
                                                                // above.
                                                                ShowUnreads("");
                                                    }
                                                    catch
                                                    {
                                                    }
                                                    // This line is reached when the try completes or its
                                                    // empty catch swallows an exception. The early
                                                    // returns inside the try leave the delegate before
                                                    // it.
                                                    isMarkRead = false;
                                                     }
                                                     ));
                            // The thread's delegate ends right after posting the work, without
                            // waiting for it.
                            return;
                        }));
                        // The thread is neither joined nor kept, so nothing tracks when the queued
                        // pass runs or whether it succeeds.
                        thrSendReceive.Start();
                    });
        }
        /// <summary>
        /// Writes a new subject and/or importance into the selected messages and into their
        /// folders' messages.xml. It uses the same Dispatcher-queued pass, per-folder load/save and
        /// reselection as the read-marking method. It has no skip test, unread counter,
        /// confirmation step or re-entry flag, and every selected message is changed.
        /// </summary>
        public void ChangeSelectedMails(string _newSubject = null, string importance = null,
            MailDragDropManager _objListView = null, dlgSearchResults updateSearchResults = null)
        {
            bool localListView = _objListView == null;
            MailDragDropManager objListView = (localListView) ? myListView : _objListView;
            // The raw subject passes through App.StringToSubject first. If both the result and
            // importance are null or empty, nothing is queued; a null subject with importance
            // "high" still goes ahead.
            string newSubject = App.StringToSubject(_newSubject);
            if (string.IsNullOrEmpty(newSubject) && string.IsNullOrEmpty(importance)) return;
            ExecuteWrapperHelper.Execute(
                () =>
                    {
                        Thread thrSendReceive = new Thread(new ThreadStart(delegate
                        {
                            Dispatcher.BeginInvoke(DispatcherPriority.SystemIdle,
                                                   new Action(
                                                        delegate
                                                        {
                                                            try
                                                            {
                                                                // isCaptionRefresh is always computed here, since
                                                                // this method has no single-message mode. Example: 4
                                                                // rows with 4 selected gives true.
                                                                bool isCaptionRefresh = (objListView.Items.Count > 0 && objListView.SelectedItems.Count >= objListView.Items.Count);
                                                                List<int> hasSelectedIndexes = SelectedItemIndexes(true, _objListView);
                                                                try
                                                                {
                                                                    // The RSS and empty-selection exits just return,
                                                                    // because no notice has been shown and no flag has
                                                                    // been raised yet.
                                                                    if (RSS)
                                                                    {
                                                                        return;
                                                                    }
                                                                    if (hasSelectedIndexes.Count == 0)
                                                                    {
                                                                        return;
                                                                    }
                                                                    int n = 0;

                                                                    XDocument xdoc = null;
                                                                    string oldMailBox = "", oldFolder = "", xmlFileName = "";
                                                                    IEnumerable<XElement> xmlLst = null;

                                                                    ListCollectionView lcv = (ListCollectionView)CollectionViewSource.GetDefaultView(objListView.ItemsSource);
                                                                    // hasSelect plays the part UnreadsMarkingNow plays
                                                                    // in the read pass: the first message read from the
                                                                    // view shows the wait notice, later ones do not. It
                                                                    // is local, so it does not block another pass.
                                                                    bool hasSelect = false;
                                                                    foreach (var idx in hasSelectedIndexes)
                                                                    {
                                                                        Mail mail = null;
                                                                        string prevSubject = null, prevImportance = null;
                                                                        try
                                                                        {
                                                                            mail = (Mail)lcv.GetItemAt(idx);
                                                                            // As in the read pass, a search list's File value
                                                                            // goes through App.ExtractFileName before it is
                                                                            // compared with the index entries.
                                                                            string fn = (localListView) ? mail.File : App.ExtractFileName(mail.File);
                                                                            if (mail == null)
                                                                            {
                                                                                continue;
                                                                            }
                                                                            if (!hasSelect)
                                                                            {
                                                                                App.Inform("Подождите...", "Выполняется обработка...", true);
                                                                                try
                                                                                {
                                                                                    this.Refresh();
                                                                                    this.InvalidateVisual();
                                                                                }
                                                                                catch
                                                                                {
                                                                                }
                                                                            }
                                                                            hasSelect = true;
                                                                            // The same per-folder switch applies. Consecutive
                                                                            // messages from one mailbox and folder share a
                                                                            // loaded document, and the previous one is written
                                                                            // only if n is above zero.
                                                                            if (mail.MailBox != oldMailBox || mail.Folder != oldFolder)
                                                                            {
                                                                                if (xmlFileName != "" && n > 0)
                                                                                {
                                                                                    // The save is tried once. A failure goes to the
                                                                                    // per-item catch so the UI thread is not blocked.
                                                                                    while (true)
                                                                                    {
                                                                                        try
                                                                                        {
                                                                                            xdoc.Save(xmlFileName);
                                                                                            break;
                                                                                        }
                                                                                        catch
                                                                                        {
                                                                                            throw;
                                                                                        }
                                                                                    }
                                                                                }

                                                                                n = 0;
                                                                                xmlLst = null;
                                                                                oldMailBox = mail.MailBox;
                                                                                oldFolder = mail.Folder;
                                                                                xmlFileName = App.getMailFolderPath(mail.Folder, oldMailBox, false)
                                                                                              + @"\messages.xml";
                                                                                xdoc = XDocument.Load(xmlFileName);
                                                                                // The element query is lazy and is walked again for
                                                                                // each message of this folder.
                                                                                xmlLst = xdoc.Elements("folder").Elements("mail").Select(mail1 => mail1);
                                                                            }

                                                                            // Both old values are captured before any change, so
                                                                            // the catch can restore them together.
                                                                            prevSubject = mail.Subject;
                                                                            prevImportance = mail.Importance;
                                                                            // Each field is written only when its new value is
                                                                            // not null. A call with only importance leaves every
                                                                            // subject as it was, in memory and in the file.
                                                                            if (newSubject != null)
                                                                            {
                                                                                mail.Subject = newSubject;
                                                                            }
                                                                            if (importance != null)
                                                                            {
                                                                                mail.Importance = importance;
                                                                            }
                                                                            // The search for the message's entry matches File
                                                                            // exactly and stops at the first hit. n counts only
                                                                            // messages that found an entry, so a folder with no
                                                                            // hits is not written.
                                                                            foreach (XElement mailItem in xmlLst)
                                                                            {
                                                                                if (mailItem.Element("File").Value == fn)
                                                                                {
                                                                                    n++;
                                                                                    if (newSubject != null)
                                                                                    {
                                                                                        mailItem.Element("Subject").Value = newSubject;
                                                                                    }
                                                                                    if (importance != null)
                                                                                    {
                                                                                        mailItem.Element("Importance").Value = importance;
                                                                                    }
                                                                                    break;
                                                                                }
                                                                            }
                                                                        }
                                                                        catch
                                                                        {
                                                                            // A message whose change failed gets its old subject
                                                                            // and importance back in memory. The loop goes on
                                                                            // with the next index.
                                                                            if (prevSubject != null)
                                                                            {
                                                                                mail.Subject = prevSubject;
                                                                                mail.Importance = prevImportance;
                                                                            }
                                                                        }
                                                                    }
                                                                    // The view is re-sorted once after all items are
                                                                    // changed, so the positions stay valid during the pass.
                                                                    if (canrefresh)
                                                                    {
                                                                        lcv.Refresh();
                                                                    }
                                                                    // The last folder's document is written here,
                                                                    // because no later folder switch will save it.
                                                                    if (xmlFileName != "" && n > 0)
                                                                    {
                                                                        while (true)
                                                                        {
                                                                            try
                                                                            {
                                                                                xdoc.Save(xmlFileName);
                                                                                break;
                                                                            }
                                                                            catch
                                                                            {
                                                                                throw;
                                                                            }
                                                                        }
                                                                    }
                                                                    // As in the read pass, only a search list triggers
                                                                    // UpdateMailList.
                                                                    if (!localListView)
                                                                    {
                                                                        UpdateMailList();
                                                                    }
                                                                    // A visible search dialog re-runs its search. A
                                                                    // failure to start it is ignored.
                                                                    if (updateSearchResults != null && updateSearchResults.Visibility == Visibility.Visible)
                                                                    {
                                                                        try
                                                                        {
                                                                            updateSearchResults.StartSearchThread();
                                                                        }
                                                                        catch
                                                                        {
                                                                        }
                                                                    }
                                                                    // Focus goes back to the selected row only while the
                                                                    // window is active and the row has a generated
                                                                    // container.
                                                                    if (this.IsActive)
                                                                    {
                                                                        DependencyObject itemContainer =
                                                                            objListView.ItemContainerGenerator.ContainerFromItem
                                                                                (objListView.SelectedItem);
                                                                        if (itemContainer != null)
                                                                        {
                                                                            ListViewItem listViewItem =
                                                                                (ListViewItem)itemContainer;
                                                                            if (listViewItem != null && this.IsActive)
                                                                            {
                                                                                listViewItem.Focus();
                                                                                try
                                                                                {
                                                                                    FocusManager.SetFocusedElement(
                                                                                        this, listViewItem);
                                                                                }
                                                                                catch (Exception ex)
                                                                                {
                                                                                    if (App.DebugMode)
                                                                                    {
                                                                                        App.DebugMsg("СОБЫТИЕ №1218:   " +
                                                                                                     ex.Message);
                                                                                    }
                                                                                }
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                                catch (Exception ex)
                                                                {
                                                                    if (App.DebugMode)
                                                                    {
                                                                        App.DebugMsg("СОБЫТИЕ №1219:   " + ex.Message);
                                                                    }
                                                                }

                                                                // Pending window messages are processed before the
                                                                // changed rows are selected again.
                                                                System.Windows.Forms.Application.DoEvents();
                                                                try
                                                                {
                                                                    // Every changed position is selected again. A
                                                                    // failure on one row is logged and the rest
                                                                    // continue.
                                                                    if (hasSelectedIndexes.Count > 0)
                                                                    {
                                                                        foreach (int index in hasSelectedIndexes)
                                                                        {
                                                                            try
                                                                            {
                                                                                DependencyObject itemContainer =
                                                                                    objListView.ItemContainerGenerator.
                                                                                        ContainerFromIndex(index);
                                                                                if (itemContainer != null)
                                                                                {
                                                                                    ListViewItem listViewItem =
                                                                                        (ListViewItem)itemContainer;
                                                                                    if (listViewItem != null)
                                                                                    {
                                                                                        listViewItem.IsSelected = true;
                                                                                        if (IsActive)
                                                                                        {
                                                                                            listViewItem.Focus();
                                                                                            try
                                                                                            {
                                                                                                FocusManager.
                                                                                                    SetFocusedElement(this,
                                                                                                                      listViewItem);
                                                                                            }
                                                                                            catch (Exception ex)
                                                                                            {
                                                                                                if (App.DebugMode)
                                                                                                {
                                                                                                    App.DebugMsg(
                                                                                                        "СОБЫТИЕ №1220:   " +
                                                                                                        ex.Message);
                                                                                                }
                                                                                            }
                                                                                        }
                                                                                    }
                                                                                }
                                                                            }
                                                                            catch (Exception ex)
                                                                            {
                                                                                if (App.DebugMode)
                                                                                {
                                                                                    App.DebugMsg("СОБЫТИЕ №1221:   " +
                                                                                                 ex.Message);
                                                                                }
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                                catch (Exception ex)
                                                                {
                                                                    if (App.DebugMode)
                                                                    {
                                                                        App.DebugMsg("СОБЫТИЕ №1222:   " + ex.Message);
                                                                    }
                                                                }

                                                                // Only the notice needs hiding here, because this
                                                                // pass raises neither UnreadsMarkingNow nor
                                                                // isMarkRead.
                                                                App.InformHide();
                                                                try
                                                                {
                                                                    // When every row was selected before the change, the
                                                                    // whole list is selected again, with canPreview off
                                                                    // during SelectAll and the preview hidden for more
                                                                    // than one row.
                                                                    if (isCaptionRefresh)
                                                                    {
                                                                        canPreview = false;
                                                                        try
                                                                        {
                                                                            objListView.SelectAll();
                                                                            if (objListView.Items.Count > 1)
                                                                            {
                                                                                this.PreviewHide();
                                                                            }
                                                                        }
                                                                        catch
                                                                        {
                                                                        }
                                                                        canPreview = true;

                                                                        if (this.IsActive)
                                                                        {
                                                                            objListView.Focus();
                                                                            try
                                                                            {
                                                                                FocusManager.SetFocusedElement(this,
                                                                                                               objListView);
                                                                            }
                                                                            catch (Exception ex)
                                                                            {
                                                                                if (App.DebugMode)
                                                                                {
                                                                                    App.DebugMsg("СОБЫТИЕ №1223:   " +
                                                                                                 ex.Message);
                                                                                }
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                                catch (Exception ex)
                                                                {
                                                                    if (App.DebugMode)
                                                                    {
                                                                        App.DebugMsg("СОБЫТИЕ №1224:   " + ex.Message);
                                                                    }
                                                                }
                                                            }
                                                            catch
                                                            {
                                                            }
                                                        }
                                                         ));
                            return;
                        }));
                        thrSendReceive.Start();
                    });
        }
        /// <summary>
        /// Removes rows from a list's collection view by position and, if the view is then empty,
        /// calls App.InitTaskbar(110). A null list argument means the main list, as in the marking
        /// methods.
        /// </summary>
        public void RemoveItemsFromList(List<int> Indexes, MailDragDropManager _objListView = null)
        {
            MailDragDropManager objListView = (_objListView == null) ? myListView : _objListView;
            // Nothing happens for an empty index list or an empty view.
            if (Indexes.Count > 0 && objListView.Items.Count > 0)
            {
                ListCollectionView lcv =
                    (ListCollectionView)CollectionViewSource.GetDefaultView(objListView.ItemsSource);
                try
                {
                    // Highest positions are removed first so the lower ones stay valid. Example:
                    // for [2, 5], removing 2 first would shift the row at 5 down to 4, so 5 is
                    // removed first, then 2.
                    foreach (int idx in Indexes.OrderByDescending(i => i))
                    {
                        if (lcv.GetItemAt(idx) != null)
                        {
                            // ListCollectionView.RemoveAt removes the item from the underlying
                            // source collection. The first exception ends the whole loop and
                            // leaves the remaining lower positions in place.
                            lcv.RemoveAt(idx);
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (App.DebugMode)
                    {
                        App.DebugMsg("СОБЫТИЕ №1741:   " + ex.Message);
                    }
                }
                try
                {
                    // Only a view left with no rows triggers the taskbar call; its failure is
                    // ignored.
                    if (lcv.Count == 0)
                    {
                        App.InitTaskbar(110);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Marks only the currently selected row of the main list as read.
        /// </summary>
        private void MarkReadSelectedMail()
        {
            MarkReadSelectedMails("one");
        }

        /// <summary>
        /// Finds the main-list message whose File equals MailFile, ignoring case, and scrolls to
        /// its position in the view. An empty name does nothing; a null name fails in ToLower and
        /// is only logged.
        /// </summary>
        public void ScrollToMyMail(string MailFile)
        {
            try
            {
                string MailFileOper = MailFile.ToLower();
                if (MailFileOper.Length > 0)
                {
                    if (myListView.Items.Count > 0)
                    {
                        ListCollectionView lcv = (ListCollectionView)CollectionViewSource.GetDefaultView(myListView.ItemsSource);
                        // The loop follows ItemsSource order, but scrolling needs the position in
                        // the sorted and filtered view, so each match is converted with
                        // lcv.IndexOf. A match that is filtered out of the view gives -1 and the
                        // search goes on.
                        foreach (var mailI in myListView.ItemsSource)
                        {
                            try
                            {
                                // A non-Mail item fails the cast; that failure is logged and the
                                // loop moves to the next item.
                                Mail mail = (Mail)mailI;
                                if (mail.File.ToLower() == MailFileOper)
                                {
                                    int compareIdx = lcv.IndexOf(mailI);
                                    if (compareIdx >= 0)
                                    {
                                        // Only the first match that has a view position is
                                        // scrolled to.
                                        ScrollToMailItem(compareIdx);
                                        break;
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                if (App.DebugMode)
                                {
                                    App.DebugMsg("СОБЫТИЕ №1234:   " + ex.Message);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (App.DebugMode)
                {
                    App.DebugMsg("СОБЫТИЕ №1235:   " + ex.Message);
                }
            }
        }

        private void setSelectByIndex(int Index)
        {
        }
        /// <summary>
        /// Opens a file dialog owned by this window through its Win32 handle. The filter offers
        /// addrbook*.bin files first and all files second. The chosen name and three true flags go
        /// to ImportContactsFromZenreNixCA.
        /// </summary>
        private void _OnImportDPCA(object sender, RoutedEventArgs e)
        {
            ImportContactsFromZenreNixCA(
                App.dlgOpenFileName(new WindowInteropHelper(this).Handle, "",
                                    "Адресная книга Zenrenix CA (addrbook*.bin)|addrbook*.bin|Показать все файлы|*.*"),
                true, true, true);
        }
        /// <summary>
        /// Same as the binary import, but the dialog filter is for addrbook*.txt files and the
        /// result goes to the text-format importer.
        /// </summary>
        private void _OnImportDPCATXT(object sender, RoutedEventArgs e)
        {
            ImportContactsFromZenreNixCATXT(
                App.dlgOpenFileName(new WindowInteropHelper(this).Handle, "",
                                    "Текстовая адресная книга Zenrenix CA (addrbook*.txt)|addrbook*.txt|Показать все файлы|*.*"),
                true, true, true);
        }
        /// <summary>
        /// Runs first-time setup. It returns true once a profile or mailbox has been set up, and
        /// false on cancel, an unknown choice or any exception.
        /// </summary>
        private bool FirstAdjust()
        {
            try
            {
                // App.main is closed first; a failure here is only logged and setup goes on.
                App.main.CloseForm();
            }
            catch (Exception ex)
            {
                if (App.DebugMode)
                {
                    App.DebugMsg("СОБЫТИЕ №1238:   " + ex.Message);
                }
            }
            try
            {
                // A default profile file that imports without error ends setup at once, without
                // any dialog. A failed import falls through to the welcome dialog.
                if (App.SafeFileExists(App.DefaultProfile))
                {
                    if (App.ImportProfile(App.DefaultProfile, "", true))
                    {
                        return true;
                    }
                }
                // The main window is hidden, if visible, while the welcome dialog is in use.
                if (App.main != null)
                {
                    if (App.main.Visibility == Visibility.Visible)
                    {
                        App.main.Hide();
                    }
                }
                // A chosen setup way that fails breaks out of the switch and shows the welcome
                // dialog again. Only success, cancel or an unknown choice leaves the loop.
                while (true)
                {
                    // Each round builds a fresh topmost dialog with the main window's state, so a
                    // maximized main window gives a maximized dialog.
                    Main wIntro = new Main(false) { Topmost = true };
                    if (App.main != null)
                    {
                        wIntro.WindowState = App.main.WindowState;
                    }
                    // A dialog closed with a false result ends setup with false.
                    if (wIntro.ShowDialog() == false)
                    {
                        return false;
                    }
                    // The values 1–4 are the welcome choices: a new mailbox, a profile import, a
                    // profile-folder import and a Zenrenix CA import. Any other value ends setup
                    // with false.
                    switch (wIntro.WelcomeWay)
                    {
                        case 1:
                            if (CreateNewMailbox())
                            {
                                return true;
                            }
                            break;
                        case 2:
                            if (App.ImportProfile())
                            {
                                return true;
                            }
                            break;
                        case 3:
                            if (App.ImportProfileFolder())
                            {
                                return true;
                            }
                            break;
                        case 4:
                            {
                                if (App.ImportZenrenixCA())
                                {
                                    return true;
                                }
                                break;
                            }
                        default:
                            {
                                return false;
                            }
                    }
                }
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Builds a "name=width;" string of the message-list column widths in their current order
        /// and keeps each width in the matching App field. With SaveToConfig it also stores the
        /// string for the selected search folder, the RSS view or the current mail folder.
        /// </summary>
        private void SaveFieldsWidths(bool SaveToConfig)
        {
            // Nothing is read or written until isLoadFldWdt is set.
            if (!isLoadFldWdt) return;
            try
            {
                string fldWidths = "";
                int colWidth = 0;
                // Columns are visited in display order, so the string records column order as well
                // as widths. OpenFieldsWidth later uses each name's position in the string to move
                // its column back.
                foreach (var column in MailTable.Columns)
                {
                    // HeaderStringFormat identifies each column and decides which named column's
                    // ActualWidth is read. Columns with any other value are left out of the
                    // string.
                    if (column.HeaderStringFormat == "colImp")
                    {
                        // The width is truncated to int, so 119.7 becomes 119. A non-zero width
                        // becomes the remembered width. A zero width stores the negative magnitude
                        // of the remembered width, so the size survives while the zero width is
                        // recorded: remembered 120 gives -120, remembered -120 stays -120.
                        colWidth = (int) colImp.ActualWidth;
                        if (colWidth != 0)
                        {
                            App.colImp_ActualWidth = colWidth;
                        }
                        else
                        {
                            App.colImp_ActualWidth = -Math.Abs(App.colImp_ActualWidth);
                        }
                        // Each recognised column appends "name=value;", giving for example
                        // "colImp=20;colFrom=-150;" with a trailing semicolon.
                        fldWidths += "colImp=" + App.colImp_ActualWidth + ";"; 
                    }
                    else
                        if (column.HeaderStringFormat == "colFlag")
                    {
                        // Same width rule for the flag column: non-zero stored as is, zero turns
                        // the remembered value negative.
                        colWidth = (int)colFlag.ActualWidth;
                        if (colWidth != 0)
                        {
                            App.colFlag_ActualWidth = colWidth;
                        }
                        else
                        {
                            App.colFlag_ActualWidth = -Math.Abs(App.colFlag_ActualWidth);
                        }
                        fldWidths += "colFlag=" + App.colFlag_ActualWidth + ";"; 
                    }
                    else
                        if (column.HeaderStringFormat == "colType")
                    {
                        // Same rule for the type column.
                        colWidth = (int)colType.ActualWidth;
                        if (colWidth != 0)
                        {
                            App.colType_ActualWidth = colWidth;
                        }
                        else
                        {
                            App.colType_ActualWidth = -Math.Abs(App.colType_ActualWidth);
                        }
                        fldWidths += "colType=" + App.colType_ActualWidth + ";"; 
                    }
                    else
                        if (column.HeaderStringFormat == "colAtt")
                    {
                        // Same rule for the attachment column.
                        colWidth = (int)colAtt.ActualWidth;
                        if (colWidth != 0)
                        {
                            App.colAtt_ActualWidth = colWidth;
                        }
                        else
                        {
                            App.colAtt_ActualWidth = -Math.Abs(App.colAtt_ActualWidth);
                        }
                        fldWidths += "colAtt=" + App.colAtt_ActualWidth + ";"; 
                    }
                    else
                        if (column.HeaderStringFormat == "colFrom")
                    {
                        // Same rule for the sender column. A sender column at 0 with remembered
                        // 150 is written as "colFrom=-150;".
                        colWidth = (int)colFrom.ActualWidth;
                        if (colWidth != 0)
                        {
                            App.colFrom_ActualWidth = colWidth;
                        }
                        else
                        {
                            App.colFrom_ActualWidth = -Math.Abs(App.colFrom_ActualWidth);
                        }
                        fldWidths += "colFrom=" + App.colFrom_ActualWidth + ";"; 
                    }
                    else
                        if (column.HeaderStringFormat == "colTo")
                    {
                        colWidth = (int)colTo.ActualWidth;
                        if (colWidth != 0)
                        {
                            App.colTo_ActualWidth = colWidth;
                        }
                        else
                        {
                            App.colTo_ActualWidth = -Math.Abs(App.colTo_ActualWidth);
                        }
                        fldWidths += "colTo=" + App.colTo_ActualWidth + ";";
                    }
                    else
                        if (column.HeaderStringFormat == "colSubject")
                    {
                        // Same rule for the subject column; its entry keeps its place in the
                        // display order.
                        colWidth = (int)colSubject.ActualWidth;
                        if (colWidth != 0)
                        {
                            App.colSubject_ActualWidth = colWidth;
                        }
                        else
                        {
                            App.colSubject_ActualWidth = -Math.Abs(App.colSubject_ActualWidth);
                        }
                        fldWidths += "colSubject=" + App.colSubject_ActualWidth + ";"; 
                    }
                    else
                        if (column.HeaderStringFormat == "colFile")
                    {
                        colWidth = (int)colFile.ActualWidth;
                        if (colWidth != 0)
                        {
                            App.colFile_ActualWidth = colWidth;
                        }
                        else
                        {
                            App.colFile_ActualWidth = -Math.Abs(App.colFile_ActualWidth);
                        }
                        fldWidths += "colFile=" + App.colFile_ActualWidth + ";"; 
                    }
                    else
                        if (column.HeaderStringFormat == "colReceived")
                    {
                        // Same rule for the received column.
                        colWidth = (int)colReceived.ActualWidth;
                        if (colWidth != 0)
                        {
                            App.colReceived_ActualWidth = colWidth;
                        }
                        else
                        {
                            App.colReceived_ActualWidth = -Math.Abs(App.colReceived_ActualWidth);
                        }
                        fldWidths += "colReceived=" + App.colReceived_ActualWidth + ";"; 
                    }
                    else
                        if (column.HeaderStringFormat == "colFSize")
                    {
                        colWidth = (int)colFSize.ActualWidth;
                        if (colWidth != 0)
                        {
                            App.colFSize_ActualWidth = colWidth;
                        }
                        else
                        {
                            App.colFSize_ActualWidth = -Math.Abs(App.colFSize_ActualWidth);
                        }
                        fldWidths += "colFSize=" + App.colFSize_ActualWidth + ";"; 
                    }
                    else
                        if (column.HeaderStringFormat == "colMailBox")
                    {
                        colWidth = (int)colMailBox.ActualWidth;
                        if (colWidth != 0)
                        {
                            App.colMailBox_ActualWidth = colWidth;
                        }
                        else
                        {
                            App.colMailBox_ActualWidth = -Math.Abs(App.colMailBox_ActualWidth);
                        }
                        fldWidths += "colMailBox=" + App.colMailBox_ActualWidth + ";"; 
                    }
                    else
                        if (column.HeaderStringFormat == "colFolderName")
                    {
                        // Same rule for the folder-name column, the last name checked; any column
                        // not matched by now adds nothing.
                        colWidth = (int)colFolderName.ActualWidth;
                        if (colWidth != 0)
                        {
                            App.colFolderName_ActualWidth = colWidth;
                        } 
                        else
                        {
                            App.colFolderName_ActualWidth = -Math.Abs(App.colFolderName_ActualWidth);
                        }
                        fldWidths += "colFolderName=" + App.colFolderName_ActualWidth + ";"; 
                    }
                }
                // Without SaveToConfig only the App width fields change, and the built string is
                // discarded.
                if (SaveToConfig)
                {
                    // In search-folder mode the string is stored on the selected search folder
                    // object and in its entry of App.SearchFoldersFile. Nothing is saved when no
                    // folder is selected or the file is missing.
                    if (SF)
                    {
                        if (SelectedSearchFolder != null)
                        {
                            if (App.SafeFileExists(App.SearchFoldersFile))
                            {
                                SelectedSearchFolder.DisplayMemberPath = fldWidths;
                                XDocument xdoc = XDocument.Load(App.SearchFoldersFile);
                                foreach (XElement xmlSF in
                                    xdoc.Elements("SearchFolders").Elements("SearchFolder").
                                        Select(c => c))
                                {
                                    try
                                    {
                                        // The stored name goes through App.ReplaceXMLTags and is
                                        // compared with the folder's HeaderStringFormat ignoring
                                        // case. The first match gets the new
                                        // Message_List_Fields_Width, the file is written, and the
                                        // search ends.
                                        string sfNameTrue = App.ReplaceXMLTags(xmlSF.Element("Name").Value);
                                        if (SelectedSearchFolder.HeaderStringFormat.ToLower() == sfNameTrue.ToLower())
                                        {
                                            xmlSF.Element("Message_List_Fields_Width").Value = fldWidths;
                                            // The save is tried once; a failure goes to the per-entry
                                            // catch, and a saved entry ends the search.
                                            while (true)
                                            {
                                                try
                                                {
                                                    xdoc.Save(App.SearchFoldersFile);
                                                    break;
                                                }
                                                catch
                                                {
                                                    throw;
                                                }
                                            }
                                            break;
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // A failure on one entry is logged in debug mode and the
                                        // search moves on to the next entry.
                                        if (App.DebugMode)
                                        {
                                            App.DebugMsg("СОБЫТИЕ №1239:   " + ex.Message);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Outside search-folder mode the string goes to a header file:
                        // rssfields.hdr under the profile path for RSS, fields.hdr under the
                        // current mail folder otherwise. It is written with Encoding.Default and
                        // only if that directory exists.
                        string mailboxfolder = "";
                        if (RSS)
                        {
                            mailboxfolder = App.ProfilePath;
                        }
                        else
                        {
                            mailboxfolder = App.getMailFolderPath(xmlFolderName, App.myMailBoxName, false);
                        }
                        if (Directory.Exists(mailboxfolder))
                        {
                            if (RSS)
                            {
                                App.TextToFile(fldWidths, mailboxfolder + "rssfields.hdr", Encoding.Default);
                            }
                            else
                            {
                                App.TextToFile(fldWidths, mailboxfolder + "fields.hdr", Encoding.Default);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (App.DebugMode)
                {
                    App.DebugMsg("СОБЫТИЕ №1240:   " + ex.Message);
                }
            }
        }
        /// <summary>
        /// Reads one column's saved width from a "name=value;" list and moves that column to the
        /// position its entry has in the list. It returns defValue when the name is missing, the
        /// value is empty or anything throws.
        /// </summary>
        private int OpenFieldsWidth(string prmName, string prmList, int defValue = 0)
        {
            int iRetV = defValue;


            try
            {
                // Spaces are removed from both strings and both are lowercased for the search. The
                // column match further down strips spaces from the name but keeps its case.
                string sParam = prmName.Replace(" ", "").ToLower() + "=";
                string sPList = prmList.Replace(" ", "").ToLower();
                if (prmName.Length == 0 || prmList.Length == 0)
                {
                    return iRetV;
                }
                // Example: list "colImp=20;colFrom=150;colSubject=-300;" and name "colFrom".
                // sParam is "colfrom=", which is found at 10.
                int pPosInc = sPList.IndexOf(sParam);
                if (pPosInc < 0)
                {
                    return iRetV;
                }
                // i becomes the number of semicolons before the match, which is the entry's
                // position in the list. In the example one semicolon precedes "colfrom=", so i =
                // 1.
                int i = 0; //позиция в списке
                if (pPosInc > 0)
                {
                    for (int x = 0; x < pPosInc; x++)
                    {
                        if (sPList.Substring(x, 1) == ";")
                            i++;
                    }
                }
                // The column whose HeaderStringFormat equals the space-stripped name is moved to
                // position i, unless it is already there. A failed move is only logged, and the
                // width is still parsed.
                try
                {
                    foreach (var column in MailTable.Columns)
                    {
                        if (column.HeaderStringFormat == prmName.Replace(" ", ""))
                        {
                            int idx = MailTable.Columns.IndexOf(column);
                            if (idx != i)
                            {
                                MailTable.Columns.Move(idx, i);
                            }
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (App.DebugMode)
                    {
                        App.DebugMsg("СОБЫТИЕ №1241:   " + ex.Message);
                    }
                }
                // Example continued: pPosInc becomes 18, the next semicolon is at 21, so pPosNext
                // is 20 and the three characters from 18, "150", are parsed. For the last entry
                // with no trailing semicolon, the end of the string takes the semicolon's place.
                pPosInc += sParam.Length; //пропускаем Имя поля
                int pPosNext = sPList.IndexOf(";", pPosInc);
                if (pPosNext < 0)
                {
                    pPosNext = sPList.Length;
                }
                pPosNext -= 1;
                // An empty value such as "colImp=;" makes pPosNext one less than pPosInc, so
                // defValue is kept.
                if ((pPosInc >= 0) && (pPosNext >= 0) && (pPosNext >= pPosInc))
                {
                    // App.StrToInt turns the text into the width. A hidden column's negative
                    // entry, such as "-300", is returned as it is.
                    iRetV = App.StrToInt(sPList.Substring(pPosInc, pPosNext - pPosInc + 1), 0);
                }
            }
            catch
            {
                // Any exception during parsing, including one from the position search, yields
                // defValue.
                iRetV = defValue;
            }
            return iRetV;
        }
    }
}
