using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Xml.Linq;
using Telerik.Windows.Controls;

namespace PridaTix
{
    /// <summary>
    /// Start of the main window and the session state it keeps. ShowMainForm (main.xaml.cs) runs,
    /// in this order: new MainForm(), MainForm_Created, MainFormLoaded, OpenWindowState,
    /// OpenWindowPlace, SectionFromSession, Show, AskSetMailTo and SendReceiveTimer.Start.
    /// </summary>
    public partial class MainForm : Window
    {
        /// <summary>
        /// False when the window starts hidden in the tray (the "StartMinimized" setting with
        /// minimizing to the tray on); ShowMainForm then keeps it invisible and skips its place.
        /// </summary>
        public bool canShow = true;

        /// <summary>
        /// Guard of mMailTo_Checked/Unchecked: false while code sets mMailTo itself.
        /// </summary>
        public bool ChgMailTo = true;

        /// <summary>
        /// True until the window's first state change after the start (RibbonWindow_StateChanged).
        /// </summary>
        public bool FirstState = true;

        /// <summary>
        /// Set at the start when the profile asks to connect at start-up: the first tick of
        /// SendReceiveTimer then runs the exchange at once instead of after Online_Period.
        /// </summary>
        private bool StartupSendReceive;

        /// <summary>
        /// The last session's section ("Mailboxes", "SearchFolders", "RSS"), folder and mailbox,
        /// read by OpenSession and written by SaveSession.
        /// </summary>
        private string LastSessionSection = "";
        private string LastSessionFolder = "";
        private string LastSessionMailBox = "";
        /// <summary>
        /// Pane that opened the last session's folder at the start ("mb", "sf", "rss"); empty until
        /// then, so only the first load restores the session.
        /// </summary>
        private string FirstInitSection = "";
        /// <summary>First folder load: the Deleted folders marked EmptyDeleted are emptied.</summary>
        private bool doFirstOpenFolders = true;
        /// <summary>First visit of the mail section loads the sorting.</summary>
        private bool doFirstSoft = true;
        /// <summary>First activation of the window loads the sorting.</summary>
        private bool fstActivated = true;
        /// <summary>Command lines queued by the start or a second copy are handled (ActionTimerEvent).</summary>
        private bool canCheckCmdLines = true;

        /// <summary>Periodic send/receive (every App.Online_Period minutes); started by ShowMainForm.</summary>
        public DispatcherTimer SendReceiveTimer;
        /// <summary>Transport progress: TransportTimerEvent handles one queued log line per tick.</summary>
        internal DispatcherTimer TransportTimer;
        /// <summary>Requests from other windows and from a second copy of the program (ActionTimerEvent).</summary>
        internal DispatcherTimer ActionTimer;
        /// <summary>Blinks the red status lamps (FlashTimerEvent).</summary>
        internal DispatcherTimer FlashTimer;
        /// <summary>While it runs, SetContextItem reuses the folder menu state it worked out.</summary>
        internal DispatcherTimer CtxItemTimer;
        /// <summary>Never started (list loads only stop it), so it has no tick handler.</summary>
        internal DispatcherTimer FixTimer;
        /// <summary>Delay before the reading pane shows the selected mail.</summary>
        internal DispatcherTimer PreviewTimer;
        /// <summary>Delay after which a previewed unread mail is marked as read (PreviewMail starts it).</summary>
        internal DispatcherTimer ReadTimer;

        private void InitTimers()
        {
            SendReceiveTimer = NewTimer(1.0, SendReceiveTimerEvent);
            TransportTimer = NewTimer(0.1, TransportTimerEvent);
            ActionTimer = NewTimer(0.5, ActionTimerEvent);
            FlashTimer = NewTimer(0.5, FlashTimerEvent);
            CtxItemTimer = NewTimer(0.3, CtxItemTimerEvent);
            FixTimer = new DispatcherTimer();
            PreviewTimer = NewTimer(0.3, PreviewTimerEvent);
            ReadTimer = NewTimer(0.5, ReadTimerEvent);
        }

        private static DispatcherTimer NewTimer(double seconds, EventHandler tick)
        {
            DispatcherTimer timer = new DispatcherTimer();
            timer.Interval = TimeSpan.FromSeconds(seconds);
            timer.Tick += tick;
            return timer;
        }

        #region Start

        /// <summary>
        /// First step of the start, right after the window is built: the profile folders and the
        /// session settings. Returns false only when the profile cannot be used; ShowMainForm then
        /// reports it and ends the program.
        /// </summary>
        public bool MainForm_Created()
        {
            if (!OpenProfilePaths())
            {
                return false;
            }
            try
            {
                // The code page comes first: the session reads text files with it.
                OpenCodePage();
                OpenSession();
                OpenMinimizeToTray();
                OpenInternalView();
                OpenInternalViewExt();
                SectionsCountFromSession();

                // Starting hidden needs the tray icon to bring the window back, so it is honoured
                // only while minimizing to the tray is on.
                App.StartMinimized = App.getConfig("profile", "StartMinimized").ToLower() == "true";
                canShow = !(App.StartMinimized && App.MinimizeToTray && App.MinToTray);
            }
            catch (Exception ex)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №2403:   " + ex.Message);
            }
            return true;
        }

        /// <summary>
        /// Second step: the access limits, then a profile without any mailbox runs the first-start
        /// setup (FirstAdjust), then the spam list, the notes, the address book, the folder panes of the
        /// last session and the timers are set up. Returns false when the user leaves the
        /// first-start setup or the access limits refuse the user; ShowMainForm then ends the
        /// program.
        /// </summary>
        public bool MainFormLoaded()
        {
            // The admin-managed access limits act on the ribbon, which exists by now; the start
            // stops when they refuse the user.
            if (!App.InitAccess())
            {
                return false;
            }
            if (!HasMailBoxes())
            {
                if (!FirstAdjust())
                {
                    return false;
                }
                // An imported profile brings its own settings.
                OpenSession();
            }

            App.InitAntiSpam();
            App.LoadNotes();

            try
            {
                InitAddressBook();
            }
            catch (Exception ex)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №2404:   " + ex.Message);
            }
            InitAllContacts();
            InitDragAB();

            try
            {
                // The last session's section is opened by whichever pane holds it first: search
                // folders, then RSS channels, then the mailboxes (FirstInitSection stops the rest).
                LoadSearchFolders();
                LoadRSS();
                UpdateFolders(false);
            }
            catch (Exception ex)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №2405:   " + ex.Message);
            }

            try
            {
                if (App.myMailBoxName.Length > 0)
                {
                    SetFactorPaths(App.myMailBoxName);
                }
            }
            catch (Exception ex)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №2406:   " + ex.Message);
            }
            UpdateCryptoEnabled();

            StartupSendReceive = App.StartupConnect;
            SendReceiveTime = 0;
            ActionTimer.Start();
            return true;
        }

        /// <summary>
        /// Points the profile paths read from App (mail folders, logs, search folders, temporary
        /// folders) at the folders of the signed-in profile and creates the missing folders. A path
        /// that is already set is kept.
        /// </summary>
        private bool OpenProfilePaths()
        {
            try
            {
                if (App.ProfilePath.Length == 0)
                {
                    return false;
                }
                string profile = App.AddSlashPath(App.ProfilePath);

                if (App.MailFolderPath.Length == 0) App.MailFolderPath = profile + "Mail\\";
                if (App.MailBoxesFile.Length == 0) App.MailBoxesFile = App.MailFolderPath + "mailboxes.xml";
                if (App.LogFolderPath.Length == 0) App.LogFolderPath = profile + "Logs\\";
                if (App.SearchFoldersPath.Length == 0) App.SearchFoldersPath = profile + "SearchFolders\\";
                if (App.SearchFoldersFile.Length == 0) App.SearchFoldersFile = App.SearchFoldersPath + "searchfolders.xml";
                if (App.SearchFieldsFile.Length == 0) App.SearchFieldsFile = App.SearchFoldersPath + "fields.srt";
                if (App.TempPath.Length == 0) App.TempPath = profile + "Temp\\";
                if (App.TempMailPath.Length == 0) App.TempMailPath = App.TempPath + "Mail\\";
                if (App.TempOpenMailPath.Length == 0) App.TempOpenMailPath = App.TempPath + "OpenMail\\";
                if (App.TempNewMailPath.Length == 0) App.TempNewMailPath = App.TempPath + "NewMail\\";
                if (!Path.IsPathRooted(App.BlackFile)) App.BlackFile = profile + App.BlackFile;

                string[] folders = { profile, App.MailFolderPath, App.LogFolderPath, App.SearchFoldersPath,
                                     App.TempPath, App.TempMailPath, App.TempOpenMailPath, App.TempNewMailPath };
                foreach (string folder in folders)
                {
                    if (!Directory.Exists(folder))
                    {
                        Directory.CreateDirectory(folder);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №2407:   " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// True when mailboxes.xml of the profile lists at least one mailbox.
        /// </summary>
        private bool HasMailBoxes()
        {
            try
            {
                string mailboxesXml = App.MailFolderPath + "mailboxes.xml";
                return App.SafeFileExists(mailboxesXml) && XDocument.Load(mailboxesXml).Descendants("mailbox").Any();
            }
            catch (Exception ex)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №2408:   " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Asks once whether this program should become the default mail program (mailto and
        /// MAPI). Only the installation's own user with administrator rights is asked (the handler
        /// is written for the whole machine), only while the profile still wants the question and
        /// another program is the default. "No" ends the question; the Settings tab keeps mMailTo.
        /// </summary>
        public void AskSetMailTo()
        {
            try
            {
                if (!App.AskSetMailTo || !canShow || !isLoad || App.CurrentUser.Length > 0)
                {
                    return;
                }
                if (!App.IsRunningAsLocalAdmin() || App.IsMailTo())
                {
                    return;
                }
                int answer = App.ConfirmDialogue(App.AppName + App.AppPFX,
                    "Сделать " + App.AppName + App.AppPFX + " почтовой программой по умолчанию?", "Да", "Нет", "");
                if (answer == 1)
                {
                    // mMailTo_Checked does the work (MailToSet) and clears App.AskSetMailTo.
                    mMailTo.IsChecked = true;
                }
                else if (answer == 0)
                {
                    App.AskSetMailTo = false;
                    App.setConfig("profile", "QuerySetMailTo", "False");
                }
            }
            catch (Exception ex)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №2409:   " + ex.Message);
            }
        }

        #endregion

        #region Folder panes

        /// <summary>
        /// Rebuilds the mailbox tree from mailboxes.xml and each mailbox's mailfolders.xml
        /// (LoadMailBoxes). The first load after the start opens the last session's mailbox and
        /// folder; later loads, with openFolder, open the current folder (XMLFolderName) of the
        /// current mailbox again, so the callers set XMLFolderName before calling.
        /// </summary>
        public void UpdateFolders(bool openFolder)
        {
            try
            {
                bool firstLoad = FirstInitSection.Length == 0;
                LoadMailBoxes("mailfolders");

                string mailbox = App.myMailBoxName;
                string folder = XMLFolderName;
                if (firstLoad)
                {
                    if (FirstInitSection != "mb" || LastSessionSection.ToLower() != "mailboxes")
                    {
                        return;
                    }
                    mailbox = LastSessionMailBox;
                    folder = LastSessionFolder;
                }
                else if (!openFolder)
                {
                    return;
                }

                if (mailbox.Length > 0 && !string.IsNullOrEmpty(folder))
                {
                    RadTreeViewItem mb = mailfolders.Items.OfType<RadTreeViewItem>().FirstOrDefault(i => i.Uid.ToLower() == mailbox.ToLower());
                    RadTreeViewItem item = mb == null ? null : FindFolderItem(mb, folder.ToLower());
                    if (item != null && !item.IsSelected)
                    {
                        isSelItem = false;
                        item.IsSelected = true;
                    }
                }
            }
            catch (Exception ex)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №2410:   " + ex.Message);
            }
        }

        #endregion

        #region Window state and side bar size

        /// <summary>
        /// Applies the saved window state ("Window_State": "Maximized" or "Normal"). A window that
        /// starts hidden stays minimized in the tray and is maximized when it is first restored.
        /// </summary>
        public void OpenWindowState()
        {
            try
            {
                MaxMode = App.getConfig("profile", "Window_State").ToLower() == "maximized";
                if (!canShow)
                {
                    MakeMaximized = MaxMode;
                    WindowState = WindowState.Minimized;
                    StateChanged += HiddenStartStateChanged;
                    App.InitTaskbar(110);
                }
                else
                {
                    WindowState = MaxMode ? WindowState.Maximized : WindowState.Normal;
                }
                FormState = WindowState;
            }
            catch (Exception ex)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №2411:   " + ex.Message);
            }
        }

        /// <summary>
        /// First restore of a window that started hidden in the tray (ShowMainForm left it
        /// transparent and collapsed): from now on it is an ordinary visible window at its saved
        /// place.
        /// </summary>
        private void HiddenStartStateChanged(object sender, EventArgs e)
        {
            if (WindowState == WindowState.Minimized)
            {
                return;
            }
            StateChanged -= HiddenStartStateChanged;
            try
            {
                canShow = true;
                wasShown = true;
                Opacity = 1;
                Visibility = Visibility.Visible;
                if (WindowState == WindowState.Normal)
                {
                    OpenWindowPlace();
                }
            }
            catch (Exception ex)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №2420:   " + ex.Message);
            }
        }

        /// <summary>
        /// Stores the window state for the next start. A minimized window is stored in the state it
        /// had before (MaxMode), so the program never starts minimized by accident; starting in the
        /// tray is the separate "StartMinimized" setting, stored here too.
        /// </summary>
        public void SaveWindowState()
        {
            try
            {
                bool maximized = WindowState == WindowState.Maximized || (WindowState == WindowState.Minimized && MaxMode);
                App.setConfig("profile", "Window_State", maximized ? "Maximized" : "Normal");
                App.setConfig("profile", "StartMinimized", App.BoolToString(App.StartMinimized));
            }
            catch (Exception ex)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №2412:   " + ex.Message);
            }
        }

        /// <summary>
        /// Applies the saved width of the side bar ("Toolbar_Size", 250 in a new profile). Widths
        /// under 100 pixels or over half the desktop are ignored.
        /// </summary>
        private void OpenToolbarSize()
        {
            try
            {
                int width = App.StrToInt(App.getConfig("profile", "Toolbar_Size"), 0);
                if (width >= 100 && (App.deskWidth <= 0 || width <= App.deskWidth / 2))
                {
                    bar.Width = width;
                }
            }
            catch (Exception ex)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №2413:   " + ex.Message);
            }
        }

        /// <summary>
        /// Stores the width of the side bar while it is open; a bar collapsed to its strip keeps the
        /// last stored width.
        /// </summary>
        private void SaveToolbarSize()
        {
            try
            {
                if (bar.IsMaximized && bar.ActualWidth >= 100)
                {
                    App.setConfig("profile", "Toolbar_Size", ((int)bar.ActualWidth).ToString());
                }
            }
            catch (Exception ex)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №2414:   " + ex.Message);
            }
        }

        // Открытие признака автоматического подключения к серверу при запуске
        private void OpenOnlineStartup()
        {
            try
            {
                // On unless the profile holds "false" (a new profile has "True").
                App.StartupConnect = App.getConfig("profile", "Online_Startup").ToLower() != "false";
            }
            catch (Exception ex)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №2415:   " + ex.Message);
            }
        }

        #endregion

        #region Timer events

        /// <summary>
        /// Counts the minutes since the last exchange (the transport resets SendReceiveTime when an
        /// exchange ends) and starts send/receive for all mailboxes when App.Online_Period has
        /// passed, or at once after the start when the profile connects at start-up. Nothing runs
        /// offline (automatic exchange off) or while an exchange is going on; a period of 0 leaves
        /// only the start-up exchange.
        /// </summary>
        private void SendReceiveTimerEvent(object sender, EventArgs e)
        {
            try
            {
                if (!isLoad || App.OfflineMode || Connecting)
                {
                    return;
                }
                if (!StartupSendReceive)
                {
                    if (App.Online_Period <= 0.0)
                    {
                        return;
                    }
                    SendReceiveTime += SendReceiveTimer.Interval.TotalMinutes;
                    if (SendReceiveTime < App.Online_Period)
                    {
                        return;
                    }
                }
                StartupSendReceive = false;
                SendReceiveTime = 0;
                // An automatic exchange is not a user's one: the progress window is not forced.
                ShowTr = false;
                ManualSR = false;
                SendReceive("", "", "");
            }
            catch (Exception ex)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №2416:   " + ex.Message);
            }
        }

        private void CtxItemTimerEvent(object sender, EventArgs e)
        {
            // One-shot: the next SetContextItem works the menu state out again.
            CtxItemTimer.Stop();
        }

        private void PreviewTimerEvent(object sender, EventArgs e)
        {
            // One-shot; the quick preview reopens a collapsed pane and skips a mail already shown.
            PreviewTimer.Stop();
            try
            {
                QuickMailPreview();
            }
            catch (Exception ex)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №2418:   " + ex.Message);
            }
        }

        /// <summary>
        /// One-shot, started by PreviewMail for an unread mail outside Drafts: the mail that is still
        /// the only one selected when the delay ends is marked as read, so scrolling quickly through
        /// the list leaves the mails passed over unread.
        /// </summary>
        private void ReadTimerEvent(object sender, EventArgs e)
        {
            ReadTimer.Stop();
            try
            {
                if (myMailObj != null && myListView.SelectedItems.Count == 1 && myListView.SelectedItem == (object)myMailObj)
                {
                    MarkAsReadMailObj(myListView, myMailObj);
                }
            }
            catch (Exception ex)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №2419:   " + ex.Message);
            }
        }

        #endregion
    }
}
