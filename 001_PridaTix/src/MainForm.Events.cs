/*
 * Manages the search-folder panel of the main mail window and loads the message list shown for a
 * mailbox folder or for a search folder. LoadSearchFolders reads the search-folder index file and
 * adds one tree item per saved folder. Each item keeps its file path, search type and column
 * widths in spare properties (Tag, Uid, DisplayMemberPath), and OpenSearchFolder reads them back
 * when the item is selected. OpenSearchFolder clears the selection in the other panels, sets the
 * SF/RSS mode flags and calls LoadMailList. For a search folder, LoadMailList collects matching
 * messages from each mailbox folder through SearchFolderMails, then rebuilds the list only when it
 * has changed and restores the previous selection. Shared flags such as canOpenSearchFolder,
 * isMailListLoading and canCheckSelAll stop these handlers from re-entering one another while
 * selection changes raise events.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Xml.Linq;
using Microsoft.Win32;
using Telerik.Windows;
using Telerik.Windows.Controls;
using WinForms = System.Windows.Forms;
using DP_WPF.Controls;
using ElvaLia;
using DP_Capture;
using DP_Contacts;
using DP_Email.classes;
using DP_Sound_Recorder.Audio;
using Telerik.Windows.Controls.Docking;
using Paragraph = System.Windows.Documents.Paragraph;

using Microsoft.VisualBasic.Devices;
using System.Net.Security;
using System.Net.Mail;
using System.Security.Cryptography.X509Certificates;

using File = System.IO.File;
using Path = System.IO.Path;

namespace PridaTix
{
    public partial class MainForm
    {
        /// <summary>
        /// Runs on every activation of the window, but calls OpenSorting only on the first one,
        /// because fstActivated is cleared unconditionally after the check.
        /// </summary>
        private void
        RibbonWindow_Activated(object sender, EventArgs e)
        {
            // При активации главного окна
            if (fstActivated)
            {
                OpenSorting();
            }
            fstActivated = false;
        }

        #region Поисковые папки
        /// <summary>
        /// Rebuilds the search-folder tree from the index XML. An entry whose Name element is
        /// missing, or whose own file is absent, adds no item. While the list is filled,
        /// canOpenSearchFolder is kept false, so setting IsSelected does not trigger a load. The
        /// one folder to restore from the last session is opened explicitly instead.
        /// </summary>
        public void
        LoadSearchFolders()
        {
            // Загрузка поисковых папок (searchfolders) в левую панель
            try
            {
                // The tree is cleared first, so calling this method again replaces the items
                // rather than adding duplicates.
                searchfolders.Items.Clear();

                // If the index file is missing or cannot be parsed, no items are added, and the
                // call at the end of the method collapses the panel.
                if (App.SafeFileExists(App.SearchFoldersFile))
                {
                    IEnumerable<XElement> elements = (from c in XDocument.Load(App.SearchFoldersFile).Elements("SearchFolders").Elements("SearchFolder")
                                                      select c);
                    int SFCount = 0;
                    foreach (XElement element in elements)
                    {
                        // Blocks OpenSearchFolder for this iteration, so any Selected event raised
                        // while the item is built or selected returns at its guard instead of
                        // loading a list.
                        canOpenSearchFolder = false;
                        try
                        {
                            string name = App.ReplaceXMLTags(element.Element("Name").Value);
                            // The folder's own condition file sits in SearchFoldersPath under the
                            // folder name. For example, name "Reports" gives SearchFoldersPath +
                            // "Reports.xml", and this path is later passed to SearchFolderMails as
                            // SelItem.
                            string SaveFilePath = App.SearchFoldersPath + name + ".xml";
                            // The search type decides how conditions combine in SearchFolderMails:
                            // 1 matches any condition, 0 matches all conditions for the same
                            // mailbox and folder. It is parsed with 0 passed as StrToInt's second
                            // argument and kept as a string in Uid.
                            int st = App.StrToInt(App.ReplaceXMLTags(element.Element("SearchType").Value), 0);
                            // Index entries whose condition file no longer exists are skipped
                            // silently, so the tree only holds folders that can be opened.
                            if (App.SafeFileExists(SaveFilePath))
                            {
                                SFCount++;

                                RadTreeViewItem temp = new RadTreeViewItem();
                                temp.Focusable = false;
                                temp.Header = name;
                                temp.HeaderStringFormat = name;
                                // Tag, Uid, HeaderStringFormat and DisplayMemberPath act as
                                // storage here. OpenSearchFolder reads them back as SelItem,
                                // SearchType, the header text and SF_Fields_Width, so changing
                                // what is stored here changes what OpenSearchFolder loads.
                                temp.Tag = SaveFilePath;
                                temp.Uid = st.ToString();
                                try
                                {
                                    // If the entry has no Message_List_Fields_Width element,
                                    // Element returns null and .Value throws. The catch then falls
                                    // back to the profile-wide column widths.
                                    temp.DisplayMemberPath = element.Element("Message_List_Fields_Width").Value;
                                }
                                catch
                                {
                                    temp.DisplayMemberPath = App.getConfig("profile", "Message_List_Fields_Width");
                                }
                                temp.DefaultImageSrc = "/graphics/searchfolder.gif";
                                // Selected opens the folder, and PreviewMouseDown moves focus and
                                // selection to the clicked item before the normal mouse handling
                                // runs.
                                temp.Selected += new EventHandler<RadRoutedEventArgs>(OpenSearchFolder);
                                temp.PreviewMouseDown += new System.Windows.Input.MouseButtonEventHandler(PreviewSearchFoldersMouseDown);
                                temp.MouseDown += new System.Windows.Input.MouseButtonEventHandler(SFolderMouseDown);
                                searchfolders.Items.Add(temp);

                                // Restores the last-session search folder only while no section
                                // has claimed the startup selection yet. The name comparison
                                // ignores case, and setting FirstInitSection to "sf" afterwards
                                // stops any later item with the same name from being restored as
                                // well.
                                if (FirstInitSection.Length == 0 && LastSessionSection.ToLower() == "searchfolders" && LastSessionFolder.ToLower() == name.ToLower())
                                {
                                    temp.IsSelected = true;
                                    // The explicit open runs only when search-folder mode is not
                                    // already active. canOpenSearchFolder is raised just around
                                    // the call, because OpenSearchFolder returns at once while it
                                    // is false.
                                    if (!SF)
                                    {
                                        canOpenSearchFolder = true;
                                        // OpenSearchFolder sets canOpenSearchFolder back to true
                                        // on exit, so the next line lowers it again for the rest
                                        // of this iteration.
                                        OpenSearchFolder(temp, null);
                                        canOpenSearchFolder = false;
                                    }
                                    FirstInitSection = "sf";
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            if (App.DebugMode)
                            {
                                App.DebugMsg("СОБЫТИЕ №1665:   " + ex.Message);
                            }
                        }
                        // Re-enables opening after each entry, including one that threw, so normal
                        // user clicks work once loading ends.
                        canOpenSearchFolder = true;
                    }
                }
            }
            catch
            {
            }
            // Passing false only updates the panel's visibility. Re-opening the selected folder is
            // left to the parameterless overload.
            UpdateSearchFoldersVisibility(false);
        }

        public void
        UpdateSearchFoldersVisibility()
        {
            // The parameterless form also re-opens the selected search folder when search-folder
            // mode is active.
            UpdateSearchFoldersVisibility(true);
        }
        public void
        UpdateSearchFoldersVisibility(bool OpenSelected)
        {
            try
            {
                // The panel is collapsed when the tree has no items and shown otherwise.
                // Visibility is only written when it differs from the current value.
                if (searchfolders.Items.Count == 0)
                {
                    if (sfBar.Visibility != System.Windows.Visibility.Collapsed)
                    {
                        // Не отображать Поисковые папки
                        sfBar.Visibility = System.Windows.Visibility.Collapsed;
                    }
                }
                else
                {
                    if (sfBar.Visibility != System.Windows.Visibility.Visible)
                    {
                        // Отображать Поисковые папки
                        sfBar.Visibility = Visibility.Visible;
                    }
                }
            }
            catch (Exception ex)
            {
                if (App.DebugMode)
                {
                    App.DebugMsg("СОБЫТИЕ №1666:   " + ex.Message);
                }
            }

            // Re-opening needs all three: a request to open, search-folder mode (SF) still active,
            // and an item remembered by OpenSearchFolder. The call still goes through the
            // canOpenSearchFolder guard.
            if (OpenSelected && SF && SelectedSearchFolder != null)
            {
                // Открыть выбранную ранее поисковую папку
                SelectedSearchFolder.IsSelected = true;
                OpenSearchFolder(SelectedSearchFolder, null);
            }
        }
        /// <summary>
        /// Moves keyboard and logical focus to the search-folder tree and then to the clicked item,
        /// and selects it before the click is handled further. Selecting it raises the Selected
        /// handler wired in LoadSearchFolders. Each step has its own catch, so a failed focus
        /// change does not stop the selection.
        /// </summary>
        public void
        PreviewSearchFoldersMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Установка фокуса на searchfolders и выделение нажатой поисковой папки
            try
            {
                if (sender is RadTreeViewItem)
                {
                    try
                    {
                        // Keyboard focus is only requested while the window is active. Logical
                        // focus through FocusManager is set in every case.
                        if (this.IsActive)
                        {
                            searchfolders.Focus();
                        }
                        try
                        {
                            FocusManager.SetFocusedElement(this, searchfolders);
                        }
                        catch (Exception ex)
                        {
                            if (App.DebugMode)
                            {
                                App.DebugMsg("СОБЫТИЕ №1667:   " + ex.Message);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        if (App.DebugMode)
                        {
                            App.DebugMsg("СОБЫТИЕ №1668:   " + ex.Message);
                        }
                    }

                    try
                    {
                        RadTreeViewItem rtvItem = (RadTreeViewItem)sender;

                        try
                        {
                            if (this.IsActive)
                            {
                                rtvItem.Focus();
                            }
                            try
                            {
                                FocusManager.SetFocusedElement(this, rtvItem);
                            }
                            catch (Exception ex)
                            {
                                if (App.DebugMode)
                                {
                                    App.DebugMsg("СОБЫТИЕ №1669:   " + ex.Message);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            if (App.DebugMode)
                            {
                                App.DebugMsg("СОБЫТИЕ №1670:   " + ex.Message);
                            }
                        }

                        // Setting IsSelected even on an item that is already selected keeps the
                        // click selecting the folder when focus changes fail.
                        rtvItem.IsSelected = true;
                    }
                    catch (Exception ex)
                    {
                        if (App.DebugMode)
                        {
                            App.DebugMsg("СОБЫТИЕ №1671:   " + ex.Message);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (App.DebugMode)
                {
                    App.DebugMsg("СОБЫТИЕ №1672:   " + ex.Message);
                }
            }
        }
        #endregion

        /// <summary>
        /// Switches the view to a search folder. It clears the mail-folder and RSS selections,
        /// records the folder in SelectedSearchFolder, SelItem, SF_Fields_Width and SearchType, and
        /// loads its list. canOpenSearchFolder is both the re-entry guard and the switch
        /// LoadSearchFolders uses to suppress opening.
        /// </summary>
        public void
        OpenSearchFolder(Object sender, RadRoutedEventArgs e)
        {
            // Открыть список сообщений выбранной поисковой папки
            LastPreviewEmail = null;

            // These two steps run even when the guard below rejects the call, so current column
            // widths are saved and the preview reference is cleared on every Selected event.
            SaveFieldsWidths(true);

            if (!canOpenSearchFolder)
            {
                return;
            }
            // Held false for the whole body, so the IsSelected assignments below, which can raise
            // Selected again, return at the guard instead of recursing.
            canOpenSearchFolder = false;

            try
            {
                // The RSS tree is only walked when it has a selection. Each item is cast on its
                // own, so one non-tree item does not stop the rest being deselected.
                if (rssNews.Items.Count > 0 && rssNews.SelectedItems.Count > 0)
                {
                    // Скрыть выделение элементов в rssNews, так как открыта Поисковая папка
                    for (int i = 0; i < rssNews.Items.Count; i++)
                    {
                        try
                        {
                            RadTreeViewItem rtvItem = (RadTreeViewItem)rssNews.Items.GetItemAt(i);
                            if (rtvItem.IsSelected)
                            {
                                rtvItem.IsSelected = false;
                            }
                        }
                        catch (Exception ex)
                        {
                            if (App.DebugMode)
                            {
                                App.DebugMsg("СОБЫТИЕ №1674:   " + ex.Message);
                            }
                        }
                    }
                }

                // The remembered mail folder loses its selection and highlight, and the reference
                // is dropped. The loop below then clears every mail-folder item in case others are
                // still marked.
                if (SelectedMailFolder != null)
                {
                    // Скрыть выделение выбранной папки
                    SelectedMailFolder.IsSelected = false;
                    SelectedMailFolder.Background = null;
                    SelectedMailFolder = null;
                }

                if (mailfolders.Items.Count > 0)
                {
                    // Скрыть выделение элементов в mailfolders, так как открыта Поисковая папка
                    for (int i = 0; i < mailfolders.Items.Count; i++)
                    {
                        try
                        {
                            RadTreeViewItem rtvItem = (RadTreeViewItem)mailfolders.Items.GetItemAt(i);
                            rtvItem.IsSelected = false;
                            rtvItem.Background = null;
                        }
                        catch (Exception ex)
                        {
                            if (App.DebugMode)
                            {
                                App.DebugMsg("СОБЫТИЕ №1675:   " + ex.Message);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (App.DebugMode)
                {
                    App.DebugMsg("СОБЫТИЕ №1676:   " + ex.Message);
                }
            }

            try
            {
                // Coming from RSS mode, OpenPreviewPlace runs first, before the flags switch to
                // search-folder mode.
                if (RSS)
                {
                    OpenPreviewPlace();
                }
                // These flags select the search-folder branch in LoadMailList: RSS false lets
                // loading run, and SF true makes it build the list from conditions instead of a
                // folder's messages.xml.
                RSS = false;
                SF = true;
                isSelItem = true;

                // A sender that is not a RadTreeViewItem makes this cast throw. The catch below
                // logs it, and the last line still re-enables opening.
                SelectedSearchFolder = (RadTreeViewItem)sender;
                SelItem = SelectedSearchFolder.Tag.ToString();
                // The column widths stored in DisplayMemberPath by LoadSearchFolders become the
                // widths applied by SetFieldsWidths() for this folder.
                SF_Fields_Width = SelectedSearchFolder.DisplayMemberPath;
                SearchType = App.StrToInt(SelectedSearchFolder.Uid, 0);

                MailFolder.Header = SelectedSearchFolder.HeaderStringFormat;
                // With canCheckSelAll false, LoadMailList skips its select-all check once, so a
                // full selection in the previous list is not carried over to this folder.
                canCheckSelAll = false;
                LastViewEmail = null;

                // Clears the loading flag before the load, since LoadMailList returns immediately
                // while it is true.
                isMailListLoading = false;

                myListView_Header.Text = "Папка поиска  —  " + SelectedSearchFolder.HeaderStringFormat;

                // During startup (isLoad false) only the state is set; the start loads the list
                // once it sets isLoad.
                if (isLoad)
                {
                    LoadMailList(SelItem, -1);
                }

                // Selection is set after loading and while the guard is still false, so the
                // Selected event it may raise does not start a second load.
                SelectedSearchFolder.IsSelected = true;

            }
            catch (Exception ex)
            {
                if (App.DebugMode)
                {
                    App.DebugMsg("СОБЫТИЕ №1677:   " + ex.Message);
                }
            }
            // Reached on both the normal and the exception path, so a failure does not leave
            // search folders unopenable.
            canOpenSearchFolder = true;
        }


        /// <summary>
        /// Reloads a folder and keeps the current position. With any message selected,
        /// ScrollToIndex 0 keeps LastViewEmail for re-selection. With nothing selected, -1 makes
        /// the main overload clear LastViewEmail, so no earlier message is re-selected.
        /// </summary>
        public void
        LoadMailList(string FolderName)
        {
            int ScrollToIndex = -1;
            if (myListView.SelectedItems.Count > 0)
            {
                ScrollToIndex = 0;
            }
            LoadMailList(FolderName, ScrollToIndex);
        }
        /// <summary>
        /// Loads and displays the message list for FolderName, or for the current search folder
        /// when SF is set. ScrollToIndex below 0 drops the remembered viewed message. The list is
        /// only rebuilt when the data has changed. The method does nothing for RSS mode or while
        /// another load is running, and it ends by clearing the loading state and the inform
        /// message.
        /// </summary>
        public void
        LoadMailList(string FolderName, int ScrollToIndex, bool doRepair = false)
        {
            // Re-entry guard. A nested call during a load returns here without touching
            // CanUseCert_NoRequest or the inform message.
            if (isMailListLoading)
            {
                return;
            }

            // Cancels any pending delayed re-selection from an earlier list before the list is
            // replaced.
            fixSelectedMail = -1;
            FixTimer.Stop();

            // Raised for the duration of the load and lowered at the end of the method, which is
            // reached even when the body throws, since every block below has a catch.
            App.CanUseCert_NoRequest = true;
            isMailListLoading = true;
            UnreadsMarkingNow = false;
            LastExtractedEmail = null;

            try
            {
                LastPreviewEmail = null;
                // A negative index means the caller asks for no restore, so the remembered message
                // is dropped. For example, LoadMailList(name) with nothing selected passes -1.
                if (ScrollToIndex < 0)
                {
                    LastViewEmail = null;
                }

                // Сохранить установленные в контекстном меню заголовка списка сообщений значения ширины колонок
                SaveFieldsWidths(false);

                // Выделить все сообщения в списке
                bool selectAll = false;
                // Select-all is carried over only when every item is selected. For example, 5
                // items with 5 selected gives true, while 5 items with 4 selected gives false.
                // OpenSearchFolder disables this check for one call, and it is re-armed right
                // after.
                if (canCheckSelAll)
                {
                    if (myListView.Items.Count > 0 && myListView.SelectedItems.Count >= myListView.Items.Count)
                    {
                        selectAll = true;
                    }
                }
                canCheckSelAll = true;

                // Отбор выбранного элемента для его перевыделения
                SelectedItemIndexes(true);

                bool loadFailed = false;

                // Загрузка сообщений для выбранной папки
                try
                {
                    // An empty selection key falls back to the inbox.
                    if (SelItem.Length == 0)
                    {
                        SelItem = "inbox";
                    }

                    // In RSS mode nothing in this block runs, so the list is left as it is and
                    // only InitSelectedMail and the final reset steps follow.
                    if (!RSS)
                    {
                        bool okLoad = true;
                        try
                        {
                            HFile = App.TempMailPath + App.HFile;
                            TFile = App.TempMailPath + App.TFile;
                            LastPreviewFile = "";

                            // Loading runs for a search folder, or for a folder when a current
                            // mailbox name is set. With no mailbox and no search folder, only the
                            // temp file paths are refreshed.
                            if (SF || App.myMailBoxName != "")
                            {
                                // В папке почтового ящика были выбраны новости до этого
                                try
                                {
                                    rssNews.SelectedItems.Clear();
                                }
                                catch (Exception ex)
                                {
                                    if (App.DebugMode)
                                    {
                                        App.DebugMsg("СОБЫТИЕ №1679:   " + ex.Message);
                                    }
                                }

                                try
                                {
                                    ReadTimer.Stop();
                                    // Stops the read timer and resets its count, so time spent on
                                    // the old list is not credited to a message in the new one.
                                    ReadTime = 0;

                                    string FolderHeader = "";
                                    // A search folder has no single folder header, so FolderHeader
                                    // stays empty for it. A plain inbox with no stored header gets
                                    // "Входящие".
                                    if (!SF)
                                    {
                                        FolderHeader = App.getMailFolderHeader(FolderName, App.myMailBoxName);
                                        if (FolderHeader.Length == 0 && FolderName.ToLower() == "inbox")
                                        {
                                            FolderHeader = "Входящие";
                                        }
                                    }

                                    // With an empty FolderName nothing is loaded, but okLoad keeps
                                    // its initial true, so the selection-restore block below still
                                    // runs on the current list.
                                    if (FolderName.Length > 0)
                                    {
                                        // Загрузка XML-файла последнего состояния списка писем выбранной папки (папка почтового ящика)
                                        // (если список был ранее загружен, он заново не загружается)

                                        string FolderNamel = FolderName;
                                        UpdateImageListHeader(FolderNamel, FolderHeader);
                                        string LFilePath = "";
                                        if (!SF)
                                        {
                                            // For a mail folder this is the folder's directory
                                            // with a trailing backslash. For a search folder it
                                            // starts empty, and SearchFolderMails overwrites it
                                            // with the last folder it scanned.
                                            LFilePath = App.getMailFolderPath(FolderNamel, App.myMailBoxName) + "\\";
                                        }
                                        // Only the local copy is lowercased, for the column-set
                                        // choice below. FolderName keeps its case for the
                                        // comparisons and saved state further down.
                                        FolderNamel = FolderNamel.ToLower();

                                        XMLFileName = LFilePath + "messages.xml";

                                        // Загрузить почтовые сообщения
                                        if (!SF)
                                        {
                                            // Загрузка списка сообщений выбранной папки
                                            // Each row keeps the folder name as the folder list holds it (fEvent), as a
                                            // search folder's rows do, so its file is found under its own folder.
                                            MailsInFolder = Mail.LoadMailList(LFilePath, App.myMailBoxName, FolderName, FolderHeader, QuickLoad, doRepair, true);
                                        }
                                        else
                                        {
                                            // Формирование списка сообщений, отобранных согласно критериям из выбранной поисковой папки
                                            MailsInFolder = new ObservableCollection<Mail>();
                                            // A missing condition file leaves MailsInFolder empty,
                                            // which forces okLoad true and shows an empty list.
                                            if (App.SafeFileExists(SelItem))
                                            {
                                                // Conditions are read from the search folder's own
                                                // file. SearchType decides AND or OR, and QuickLoad
                                                // lets matches through without checking that each
                                                // message file exists.
                                                SearchFolderMails(XDocument.Load(SelItem).Elements("SearchFolder").Elements("Condition"), SearchType, QuickLoad, MailsInFolder, ref LFilePath, ref XMLFileName);
                                            }
                                        }

                                        // Перечень сообщений в папке не изменился
                                        ListIsMail = true;
                                        // For a search folder this is the file time of the last
                                        // scanned folder's messages.xml, not of the search-folder
                                        // file.
                                        XMLFileTime = App.getFileTime(XMLFileName);
                                        // The list is rebuilt only when something changed: no
                                        // earlier list, a different folder path, an empty new
                                        // list, a different message count, or a newer messages.xml
                                        // time. If none of these holds, the list already on screen
                                        // stays and the selection-restore block below is skipped.
                                        // For a search folder LFilePath and XMLFileName hold
                                        // whatever the last scanned folder left in them, so the
                                        // check uses that folder's path and file time, together
                                        // with the search folder that was loaded last.
                                        okLoad = oldMailsInFolder == null || LastXMLFilePath.ToLower() != LFilePath.ToLower() || 
                                        (SF && !string.Equals(LastXMLFolderName, FolderName, StringComparison.OrdinalIgnoreCase)) || 
                                        MailsInFolder.Count == 0 || oldMailsInFolder.Count != MailsInFolder.Count || 
                                        XMLFileTime != LastXMLFileTime;
                                        // Example: reopening the same folder with 120 messages
                                        // both times and an unchanged messages.xml time gives
                                        // okLoad false. The displayed collection is then kept, and
                                        // the selection is left as it is.
                                        if (okLoad)
                                        {
                                            myMailObj = null;
                                            if (!SF)
                                            {
                                                // Очистка ObservableCollection
                                                LoadingMailList = true;
                                                try
                                                {
                                                    ObservableCollection<Mail> EmptyList = new ObservableCollection<Mail>();
                                                    myListView.ItemsSource = EmptyList;

                                                    // The column names are chosen by folder type and the
                                                    // string is passed to SetFieldsWidths. For "inbox",
                                                    // "junk" or "confirms" it becomes
                                                    // "colto;colmailbox;colfoldername;colfile;". For
                                                    // sent-type folders "colfrom;" comes first instead.
                                                    // Any other folder gets the three base names only.
                                                    string FieldsWidth = "colmailbox;colfoldername;colfile;";
                                                    if (FolderNamel == "inbox" || FolderNamel == "junk" || FolderNamel == "confirms")
                                                    {
                                                        FieldsWidth = "colto;" + FieldsWidth;
                                                    }
                                                    else if (FolderNamel == "outbox" || FolderNamel == "sent" || FolderNamel == "drafts" || 
                                                    FolderNamel == "sentconfirms")
                                                    {
                                                        FieldsWidth = "colfrom;" + FieldsWidth;
                                                    }
                                                    SetFieldsWidths(FieldsWidth);
                                                }
                                                catch (Exception ex)
                                                {
                                                    if (App.DebugMode)
                                                    {
                                                        App.DebugMsg("СОБЫТИЕ №1684:   " + ex.Message);
                                                    }
                                                }
                                                LoadingMailList = false;
                                            }

                                            try
                                            {
                                                // Menus are disabled while the new list is bound.
                                                // Any later re-enabling is left to the code that
                                                // runs after loading.
                                                setMenuEnabled(false);
                                            }
                                            catch (Exception ex)
                                            {
                                                if (App.DebugMode)
                                                {
                                                    App.DebugMsg("СОБЫТИЕ №1685:   " + ex.Message);
                                                }
                                            }

                                            // Загрузка сообщений в myListView
                                            LoadingMailList = true;
                                            try
                                            {
                                                // Binding happens before OpenSorting, so the sort
                                                // and filter apply to the new collection's default
                                                // view.
                                                myListView.ItemsSource = MailsInFolder;
                                            }
                                            catch
                                            {
                                            }

                                            // Сортировка и поиск
                                            OpenSorting();

                                            // A search folder gets its saved widths applied here,
                                            // after sorting. The block below applies them again
                                            // whether or not the list was rebuilt.
                                            if (SF)
                                            {
                                                SetFieldsWidths();
                                            }

                                            LoadingMailList = false;

                                            // An empty result hides the preview, so it does not
                                            // keep showing a message from the previous folder.
                                            if (myListView.Items.Count == 0)
                                            {
                                                PreviewHide();
                                            }

                                            // Сохранить XMLFileTime, LastXMLFilePath, oldMailsInFolder, LastXMLFolderName
                                            LastXMLFileTime = XMLFileTime;
                                            // These values are compared with the next load's
                                            // values in the okLoad test above. They are only
                                            // updated when a rebuild happened.
                                            LastXMLFilePath = LFilePath;
                                            oldMailsInFolder = MailsInFolder;
                                            LastXMLFolderName = FolderName;
                                        }

                                        // Runs even when okLoad is false, so a search folder's
                                        // stored widths are re-applied when its list is kept.
                                        if (SF)
                                        {
                                            try
                                            {
                                                // Установить сохранённые ранее размеры столбцов
                                                SetFieldsWidths();
                                            }
                                            catch (Exception ex)
                                            {
                                                if (App.DebugMode)
                                                {
                                                    App.DebugMsg("СОБЫТИЕ №1681:   " + ex.Message);
                                                }
                                            }
                                        }

                                    }

                                    // Skipped when the list was kept as it was, so a reload with
                                    // no changes does not move the current selection or scroll
                                    // position.
                                    if (okLoad)
                                    {
                                        // Цикл для выбора последнего сообщения
                                        try
                                        {
                                            // The last viewed message is identified by file name,
                                            // subject, sender and recipient together. Only the
                                            // first match is taken.
                                            if (LastViewEmail != null && myListView.Items.Count > 0)
                                            {
                                                // The index comes from the default collection view,
                                                // so it follows the sort and filter OpenSorting
                                                // applied, not the order of MailsInFolder. A message
                                                // hidden by the filter gives -1 and leaves
                                                // ScrollToIndex as it was.
                                                ListCollectionView vlist = (ListCollectionView)CollectionViewSource.GetDefaultView(myListView.ItemsSource);
                                                foreach (Mail v in myListView.ItemsSource)
                                                {
                                                    if (v.File == LastViewEmail.File && v.Subject == LastViewEmail.Subject &&
                                                    v.From == LastViewEmail.From && v.To == LastViewEmail.To)
                                                    {
                                                        int i = vlist.IndexOf(v);
                                                        if (i >= 0)
                                                        {
                                                            ScrollToIndex = i;
                                                            break;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            if (App.DebugMode)
                                            {
                                                App.DebugMsg("СОБЫТИЕ №1687:   " + ex.Message);
                                            }
                                        }

                                        try
                                        {
                                            // Re-applies a full selection. canPreview is held
                                            // false while selecting, and with more than one item
                                            // the preview is hidden, since no single message is
                                            // shown.
                                            if (selectAll)
                                            {
                                                canPreview = false;
                                                try
                                                {
                                                    myListView.SelectAll();
                                                    if (myListView.Items.Count > 1)
                                                    {
                                                        PreviewHide();
                                                    }
                                                }
                                                catch
                                                { 
                                                }
                                                canPreview = true;
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            if (App.DebugMode)
                                            {
                                                App.DebugMsg("СОБЫТИЕ №1688:   " + ex.Message);
                                            }
                                        }
                                        // Given the index found above, or the caller's value when
                                        // nothing matched. A value of -1 is passed through
                                        // unchanged.
                                        ScrollToMailItem(ScrollToIndex);
                                    }

                                    // The RSS selection is cleared again after loading, so a mail
                                    // or search-folder list and an RSS item are never selected
                                    // together.
                                    if ((rssNews.SelectedItems.Count > 0))
                                    {
                                        // Сделать невыделенными все элементы в rssNews
                                        rssNews.SelectedItems.Clear();
                                    }

                                }
                                catch (Exception ex)
                                {
                                    if (App.DebugMode)
                                    {
                                        App.DebugMsg("СОБЫТИЕ №1689:   " + ex.Message);
                                    }
                                }
                            }

                        }
                        catch (Exception ex)
                        {
                            if (App.DebugMode)
                            {
                                App.DebugMsg("СОБЫТИЕ №1690:   " + ex.Message);
                            }
                        }
                        // Reset after the block whether it succeeded or threw, so HFile and TFile
                        // always point into the temp mail path afterwards.
                        HFile = App.TempMailPath + App.HFile;
                        TFile = App.TempMailPath + App.TFile;
                    }
                }
                catch
                {
                    // When loading itself throws, the selection is cleared and the preview hidden,
                    // so no message from the old list stays on show.
                    try
                    {
                        myListView.SelectedItems.Clear();
                    }
                    catch
                    { 
                    }
                    PreviewHide();
                    // Marks the failure so the select-all state is restored below, after
                    // InitSelectedMail has run.
                    loadFailed = true;
                }

                // Открытие сообщения в области просмотра сообщений
                InitSelectedMail();

                if (loadFailed)
                {
                    try
                    {
                        if (selectAll)
                        {
                            canPreview = false;
                            try
                            {
                                myListView.SelectAll();
                                if (myListView.Items.Count > 1)
                                {
                                    PreviewHide();
                                }
                            }
                            catch
                            { 
                            }
                            canPreview = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        if (App.DebugMode)
                        {
                            App.DebugMsg("СОБЫТИЕ №1691:   " + ex.Message);
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                if (App.DebugMode)
                {
                    App.DebugMsg("СОБЫТИЕ №1692:   " + ex.Message);
                }
            }

            // Clears the state raised at the start. Because the body catches all exceptions, these
            // lines run after any load that got past the re-entry guard.
            isMailListLoading = false;
            App.CanUseCert_NoRequest = false;
            App.InformHide();
        }

        /// <summary>
        /// Отбор сообщений по условиям поисковой папки (элементы Condition): для поисковой папки
        /// главного окна (LoadMailList) и для окна результатов поиска (dlgSearchResults).
        /// LFilePath and XMLFileName are left at the last folder scanned.
        /// </summary>
        public static void SearchFolderMails(IEnumerable<XElement> elements, int SearchType, bool QuickLoad, ObservableCollection<Mail> MailsInFolder,
            ref string LFilePath, ref string XMLFileName, bool canCreate = true)
        {
            // Keys of messages already added. A message matched by several conditions, or reached
            // through overlapping "[all]" expansions, is added only once.
            List<string> lFiles = new List<string>();
            foreach (XElement element in elements)
            {
                try
                {
                    // Each condition needs SearchText, SearchMailBox, SearchFolder, SearchField
                    // and SearchCriterion elements. If one is missing, .Value throws and the catch
                    // at the end skips only that condition.
                    string SearchText = App.ReplaceXMLTags(element.Element("SearchText").Value);
                    string SearchMailBox = App.ReplaceXMLTags(element.Element("SearchMailBox").Value);
                    string SearchFolder = App.ReplaceXMLTags(element.Element("SearchFolder").Value);
                    int SearchField = App.StrToInt(App.ReplaceXMLTags(element.Element("SearchField").Value), 0);
                    // SearchCriterion is parsed with 1 as StrToInt's second argument, while the
                    // other numbers use 0.
                    int SearchCriterion = App.StrToInt(App.ReplaceXMLTags(element.Element("SearchCriterion").Value), 1);

                    // A condition with an empty mailbox or folder, or a negative field or
                    // criterion, is ignored.
                    if (SearchMailBox.Length > 0 && SearchFolder.Length > 0 && SearchField >= 0 && SearchCriterion >= 0)
                    {
                        List<string> ucMails = new List<string>();
                        // "[all]" expands to every mailbox in App.myMailBoxes. Any other value is
                        // taken as a single mailbox name.
                        if (SearchMailBox == "[all]")
                        {
                            foreach (string at in App.myMailBoxes)
                            {
                                ucMails.Add(at);
                            }
                        }
                        else
                        {
                            ucMails.Add(SearchMailBox);
                        }

                        foreach (string ucMail in ucMails)
                        {
                            List<string> ucFolders = new List<string>();
                            // "[all]" folders are the fEvent values listed in the mailbox's
                            // mailfolders.xml. If that file is missing, the mailbox contributes no
                            // folders.
                            if (SearchFolder == "[all]")
                            {
                                // Будут добавлены все файлы сообщений из всех папок выбранного почтового ящика
                                string MFolderPath = App.MailFolderPath + ucMail + "\\mailfolders.xml";
                                if (App.SafeFileExists(MFolderPath))
                                {
                                    foreach (XElement MFelement in (from s in XDocument.Load(MFolderPath).Elements("folders").Elements("folder")
                                                                    select s))
                                    {
                                        ucFolders.Add(MFelement.Element("fEvent").Value);
                                    }
                                }
                            }
                            else
                            {
                                ucFolders.Add(SearchFolder);
                            }

                            foreach (string ucFolder in ucFolders)
                            {
                                // запись из XML-файла базы данных о сообщениях
                                LFilePath = App.getMailFolderPath(ucFolder, ucMail, canCreate) + "\\";
                                // The ref parameters are overwritten for every folder visited,
                                // including folders without messages.xml. The caller therefore
                                // sees the last folder scanned, or its own values if no valid
                                // condition reached this point.
                                XMLFileName = LFilePath + "messages.xml";

                                // The header is stored in each resulting Mail, so a row in a
                                // search folder shows which folder it came from.
                                string ucFolder_Header = App.getMailFolderHeader(ucFolder, ucMail);

                                try
                                {
                                    // A folder without messages.xml is skipped. A parse error or a
                                    // missing element in any message is caught below and ends the
                                    // scan of that folder only.
                                    if (App.SafeFileExists(XMLFileName))
                                    {
                                        foreach (XElement mailItem in (from mail in XDocument.Load(XMLFileName).Descendants("mail")
                                                                       select mail))
                                        {
                                            // Соответстует ли сообщение описанным в поисковой папке условиями отбора
                                            string key = ucMail.ToLower() + ucFolder.ToLower() + mailItem.Element("File").Value.ToLower();
                                            // The key is lowercase mailbox + folder + file name
                                            // joined without a separator. For example, "box",
                                            // "Inbox" and "A.eml" give "boxinboxa.eml".
                                            if (lFiles.IndexOf(key) < 0)
                                            {
                                                // Если файл письма не был уже добавлен в результаты поиска

                                                if (QuickLoad || App.SafeFileExists(LFilePath + "files\\" + mailItem.Element("File").Value))
                                                {
                                                    // Если сообщение загружено, то оно будет добавлено в список

                                                    string Subject = mailItem.Element("Subject").Value.ToLower();
                                                    // The message body is decoded and its line breaks
                                                    // replaced by spaces before matching, so text that
                                                    // spans lines can match.
                                                    string Message = App.ReplaceLineBreaks(App.DecodeString(mailItem.Element("Message").Value).ToLower(), " ");
                                                    string From = mailItem.Element("From").Value.ToLower();
                                                    string To = mailItem.Element("To").Value.ToLower();
                                                    string Attachment = mailItem.Element("Attachment").Value.ToLower();
                                                    string Received = mailItem.Element("Received").Value.ToLower();
                                                    // All fields are lowercased, and the search text is
                                                    // lowercased at each CheckConditions call, so
                                                    // matching ignores case.
                                                    string Read = mailItem.Element("Read").Value.ToLower();

                                                    bool match = false;
                                                    // Type 1 (OR) tests only the current condition. Type
                                                    // 0 (AND) tests this message against every valid
                                                    // condition that names the same mailbox and folder,
                                                    // ignoring case, and stops at the first failure. Any
                                                    // other SearchType leaves match false, so nothing is
                                                    // added.
                                                    if (SearchType == 1)
                                                    {
                                                        // || (Или)
                                                        match = App.CheckConditions(SearchText.ToLower(), SearchField, SearchCriterion,
                                                        Subject, Message, From, To, Attachment, Received, Read);
                                                    }
                                                    else if (SearchType == 0)
                                                    {
                                                        // && (И)
                                                        foreach (XElement element2 in elements)
                                                        {
                                                            string SearchText2 = App.ReplaceXMLTags(element2.Element("SearchText").Value);
                                                            string SearchMailBox2 = App.ReplaceXMLTags(element2.Element("SearchMailBox").Value);
                                                            string SearchFolder2 = App.ReplaceXMLTags(element2.Element("SearchFolder").Value);
                                                            int SearchField2 = App.StrToInt(App.ReplaceXMLTags(element2.Element("SearchField").Value), 0);
                                                            int SearchCriterion2 = App.StrToInt(App.ReplaceXMLTags(element2.Element("SearchCriterion").Value), 1);

                                                            // Conditions for a different mailbox or folder are
                                                            // skipped, not failed. The list always includes the
                                                            // current condition itself, so at least one check
                                                            // runs.
                                                            if (SearchMailBox2.Length > 0 && SearchFolder2.Length > 0 && SearchField2 >= 0 && 
                                                            SearchCriterion2 >= 0 && SearchMailBox2.ToLower() == SearchMailBox.ToLower() && 
                                                            SearchFolder2.ToLower() == SearchFolder.ToLower())
                                                            {
                                                                match = App.CheckConditions(SearchText2.ToLower(), 
                                                                SearchField2, SearchCriterion2, Subject, Message, From, To, 
                                                                Attachment, Received, Read);
                                                                if (!match)
                                                                {
                                                                    break;
                                                                }
                                                            }
                                                        }
                                                    }
                                                    if (match)
                                                    {
                                                        // The key is recorded only on a match. A message
                                                        // that failed under one condition can still be added
                                                        // when a later condition matches it.
                                                        lFiles.Add(key);
                                                        // Most arguments are the original element values.
                                                        // Read and Received are passed in their lowercased
                                                        // form from the variables above. The last three
                                                        // arguments give the mailbox, the folder as searched
                                                        // and its header.
                                                        Mail curMailObj = new Mail(
                                                            mailItem.Element("Importance").Value,
                                                            Read,
                                                            mailItem.Element("Attachment").Value,
                                                            mailItem.Element("From").Value,
                                                            mailItem.Element("To").Value,
                                                            mailItem.Element("Subject").Value,
                                                            mailItem.Element("Message").Value,
                                                            Received,
                                                            mailItem.Element("Size").Value,
                                                            mailItem.Element("Categories").Value,
                                                            mailItem.Element("Flag").Value,
                                                            mailItem.Element("Charset1").Value,
                                                            mailItem.Element("Charset2").Value,
                                                            mailItem.Element("Field1").Value,
                                                            mailItem.Element("Field2").Value,
                                                            mailItem.Element("File").Value, 
                                                            ucMail, ucFolder, ucFolder_Header);

                                                        // Добавить сообщение в список писем
                                                        MailsInFolder.Add(curMailObj);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Logged only in debug mode. The remaining folders and
                                    // mailboxes of this condition are still scanned.
                                    if (App.DebugMode)
                                    {
                                        App.DebugMsg("СОБЫТИЕ №1682:   " + ex.Message);
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A malformed condition is skipped, and the loop continues with the next one.
                    if (App.DebugMode)
                    {
                        App.DebugMsg("СОБЫТИЕ №1683:   " + ex.Message);
                    }
                }
            }
        }
    }
}
