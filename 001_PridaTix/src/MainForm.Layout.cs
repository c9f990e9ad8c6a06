using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Media;
using Telerik.Windows.Controls.DragDrop;
using dp = DP_WPF.Controls;
using tk = Telerik.Windows.Controls;

namespace PridaTix
{
    /// <summary>
    /// The main window's construction: InitializeComponent loads MainForm.xaml (the window
    /// resources), BuildLayout (MainForm.BuildLayout.cs) builds the element tree into the fields below,
    /// and the rest joins that tree to the code that uses it.
    /// </summary>
    public partial class MainForm : Window
    {
        /// <summary>
        /// Builds the window only; the session, the mailboxes and the timers are started later by
        /// MainForm_Created and MainFormLoaded (MainForm.Start.cs), which ShowMainForm calls in that
        /// order.
        /// </summary>
        public MainForm()
        {
            InitializeComponent();

            // BuildLayout may run only once per window (it adds the "UsersView" resource).
            BuildLayout();
            // BuildLayout gives the ribbon no images: no icon set is current yet, so OpenSession's
            // OpenThemeIcons loads the profile's one, the default set too.
            App.Theme_Icons = "";
            SetLayoutCaptions();
            SetLayoutKeys();
            PlacePreviewParts();

            RegisterLayoutNames();

            // Every row of the mail list gets the row handlers (selection guard, open, hot keys).
            Style mailItemStyle = new Style(typeof(ListViewItem));
            AddMailItemStyleHandlers(mailItemStyle);
            myListView.ItemContainerStyle = mailItemStyle;

            // The contact rows take the style from MainForm.xaml.
            _contactPanel.ItemContainerStyle = TryFindResource("ContactItemStyle") as Style;

            JoinLayoutHandlers();
            InitTimers();
            // The reading pane's browser (PreviewMail navigates it).
            InitBrowser();

            // A second copy of the program finds this window by its title (OnStartup,
            // MainWindow.xaml.cs) and sends it its command line with WM_COPYDATA.
            Title = App.GetAppWindowName();
            SourceInitialized += MainForm_SourceInitialized;
        }

        /// <summary>
        /// The values that the code reads back from the elements BuildLayout creates: the help
        /// buttons' names are their topics (App.ShowHelp), the theme, icon-set and export items
        /// carry their choice in Uid (and are checkable, as their Checked handlers need), and the
        /// mail-list columns are found by HeaderStringFormat and show the Mail property they sort by.
        /// </summary>
        private void SetLayoutKeys()
        {
            mHelpInterface.Name = nameof(mHelpInterface);
            mHelpMailbox.Name = nameof(mHelpMailbox);
            mHelpMail.Name = nameof(mHelpMail);
            mHelpMailFolders.Name = nameof(mHelpMailFolders);
            mHelpSpam.Name = nameof(mHelpSpam);
            mHelpCrypto.Name = nameof(mHelpCrypto);
            mHelpAddressBook.Name = nameof(mHelpAddressBook);
            mTheme_Gray2.Uid = "gray2";
            mTheme_Gray.Uid = "gray";
            mTheme_Blue2.Uid = "blue2";
            mTheme_Blue.Uid = "blue";
            mTheme_Icons1.Uid = "iconset1";
            mTheme_Icons2.Uid = "iconset2";
            mTheme_Icons3.Uid = "iconset3";
            mVCardExport_DioPost.Uid = "vcf";
            mVCardExport2_DioPost.Uid = "vcfs";
            mExportToOutlook.Uid = "outlook";
            foreach (dp.RibbonMenuItem item in new[] { mTheme_Gray2, mTheme_Gray, mTheme_Blue2, mTheme_Blue, mTheme_Icons1, mTheme_Icons2, mTheme_Icons3, mAutoHide })
            {
                item.IsCheckable = true;
            }
            string[] keys = { "colImp", "colFlag", "colType", "colAtt", "colFrom", "colTo", "colSubject", "colFile", "colReceived", "colFSize", "colMailBox", "colFolderName" };
            GridViewColumn[] columns = { colImp, colFlag, colType, colAtt, colFrom, colTo, colSubject, colFile, colReceived, colFSize, colMailBox, colFolderName };
            for (int i = 0; i < keys.Length; i++)
            {
                columns[i].HeaderStringFormat = keys[i];
                string key;
                Binding field = new Binding(MailSortField((GridViewColumnHeader)columns[i].Header, out key));
                if (columns[i] == colReceived) field.Converter = new DateConverter();
                if (i >= 4)
                {
                    columns[i].DisplayMemberBinding = field;
                    continue;
                }
                // Importance, flag, read and attachment show their state as an image.
                field.Converter = mailIconConverter;
                field.ConverterParameter = field.Path.Path;
                FrameworkElementFactory icon = new FrameworkElementFactory(typeof(Image));
                icon.SetValue(FrameworkElement.WidthProperty, 16.0);
                icon.SetValue(FrameworkElement.HeightProperty, 16.0);
                icon.SetBinding(Image.SourceProperty, field);
                columns[i].CellTemplate = new DataTemplate { VisualTree = icon };
            }
        }

        private readonly MailIconConverter mailIconConverter = new MailIconConverter();

        /// <summary>
        /// The image of an icon column's cell (ConverterParameter is the Mail property): high
        /// importance, replied or forwarded, unread and with attachments show the program's images
        /// (the ones the ribbon and the search dialog use), any other state none.
        /// </summary>
        private class MailIconConverter : IValueConverter
        {
            private readonly Dictionary<string, ImageSource> images = new Dictionary<string, ImageSource>();

            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                string state = ((string)value ?? "").ToLower();
                string image;
                switch ((string)parameter)
                {
                    case "Importance": image = state == "high" ? "important16.png" : ""; break;
                    case "Flag": image = state == "r" ? "reply16.png" : state.Length > 0 ? "forward16.png" : ""; break;
                    case "Read": image = state.StartsWith("false") ? "unread.gif" : ""; break;
                    default: image = state.Length > 1 ? "attachment16.png" : ""; break;
                }
                if (image.Length == 0) return null;
                if (!images.ContainsKey(image)) images[image] = App.URLToBitmapImage("pack://application:,,,/graphics/" + image);
                return images[image];
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Places the reading pane's parts that BuildPreview adds without a row or column: the
        /// header frame above the message frame, the header boxes in HeaderFrameR1..R3 (date and
        /// sender share the first), the body in MainFrameC2 (column 0) beside the attachments in
        /// MainFrameC1 (column 1, which AttInPreview opens), the attachment buttons above the
        /// tiles, under the body Splitter3 with the quick-reply panel, and the work table's splitters.
        /// </summary>
        private void PlacePreviewParts()
        {
            prvBar.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            prvBar.RowDefinitions.Add(new RowDefinition());
            Grid.SetRow(prvBar.Children[1], 1);
            hFrom.HorizontalAlignment = HorizontalAlignment.Left;
            hDate.HorizontalAlignment = HorizontalAlignment.Right;
            Grid.SetRow(hTo, 1);
            Grid.SetRow(hSubject, 2);

            Grid.SetColumn(AttList, 1);
            AttList.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            AttList.RowDefinitions.Add(new RowDefinition());
            Grid.SetRow(AttListContent, 1);
            Button[] attButtons = { btnAttOpenAll, btnAttSaveAll, btnAttPrintAll };
            for (int i = 0; i < attButtons.Length; i++)
            {
                AttListMenu.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                Grid.SetRow(attButtons[i], i);
            }

            prvMailMessage.RowDefinitions.Add(new RowDefinition());
            prvMailMessage.RowDefinitions.Add(new RowDefinition { Height = new GridLength(60) });
            Grid.SetRow(Splitter3, 1);
            Splitter3.Height = 4;
            Splitter3.VerticalAlignment = VerticalAlignment.Top;
            Splitter3.HorizontalAlignment = HorizontalAlignment.Stretch;
            Grid.SetRow(prvMailMessage.Children[2], 1);
            ((Border)prvMailMessage.Children[2]).Margin = new Thickness(0, 4, 0, 0);

            // The list in the work table's first cell; the splitters on the border of the pane's
            // column (right) or row (bottom), shown by WorkTableResize.
            Grid.SetRow(dp2, 0);
            Grid.SetColumn(dp2, 0);
            Grid.SetColumn(WortTableCSplitter, 1);
            Grid.SetRow(WortTableCSplitter, 0);
            Grid.SetRowSpan(WortTableCSplitter, 2);
            WortTableCSplitter.Width = 4;
            WortTableCSplitter.HorizontalAlignment = HorizontalAlignment.Left;
            WortTableCSplitter.VerticalAlignment = VerticalAlignment.Stretch;
            WortTableCSplitter.ResizeDirection = GridResizeDirection.Columns;
            WortTableCSplitter.ResizeBehavior = GridResizeBehavior.PreviousAndCurrent;
            Grid.SetRow(WortTableRSplitter, 1);
            Grid.SetColumn(WortTableRSplitter, 0);
            Grid.SetColumnSpan(WortTableRSplitter, 2);
            WortTableRSplitter.Height = 4;
            WortTableRSplitter.VerticalAlignment = VerticalAlignment.Top;
            WortTableRSplitter.HorizontalAlignment = HorizontalAlignment.Stretch;
            WortTableRSplitter.ResizeDirection = GridResizeDirection.Rows;
            WortTableRSplitter.ResizeBehavior = GridResizeBehavior.PreviousAndCurrent;
        }

        /// <summary>
        /// Hooks WndProc (MainForm.SaveSessionAndContacts.cs) into the window's message loop as soon as the window
        /// handle exists, so WM_COPYDATA from a second copy and WM_QUERYENDSESSION reach it.
        /// </summary>
        private void MainForm_SourceInitialized(object sender, EventArgs e)
        {
            try
            {
                hwndSource = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
                if (hwndSource != null)
                {
                    hwndSource.AddHook(new HwndSourceHook(WndProc));
                }
            }
            catch (Exception ex)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №2401:   " + ex.Message);
            }
        }

        /// <summary>
        /// The folder trees are looked up by name (LayoutRoot.FindName in LoadMailBoxes and
        /// LoadFolderList, MainForm.Debug.cs) and mailfolders.Name is kept as the selected tree
        /// (MainForm.EditMessageAndCerts.cs), so these elements carry their names and are registered in the window's
        /// name scope, as x:Name would do.
        /// </summary>
        private void RegisterLayoutNames()
        {
            if (NameScope.GetNameScope(this) == null)
            {
                NameScope.SetNameScope(this, new NameScope());
            }
            FrameworkElement[] named = { mailfolders, searchfolders, rssNews, MyAddressBook, MyAddressBookGroups };
            string[] names = { "mailfolders", "searchfolders", "rssNews", "MyAddressBook", "MyAddressBookGroups" };
            for (int i = 0; i < named.Length; i++)
            {
                named[i].Name = names[i];
                if (FindName(names[i]) == null)
                {
                    RegisterName(names[i], named[i]);
                }
            }
        }

        /// <summary>
        /// Subscribes the handlers of the mail list, the contact panel and the status lamps that
        /// exist in the code but that BuildLayout does not attach, and the drag and drop of mails
        /// onto the folder tree (the address book's own is InitDragAB, MainForm.cs).
        /// </summary>
        private void JoinLayoutHandlers()
        {
            myListView.PreviewMouseDown += myListView_PreviewMouseDown;
            myListView.KeyUp += myListView_KeyUp;
            myListView.ContextMenuOpening += myListView_ContextMenuOpening;
            myListView.ContextMenuClosing += myListView_ContextMenuClosing;

            _contactPanel.KeyUp += _contactPanel_KeyUp;
            _contactPanel.ContextMenuOpening += _contactPanel_ContextMenuOpening;
            _contactPanel.ContextMenuClosing += _contactPanel_ContextMenuClosing;
            _contactPanel.MouseLeftButtonUp += _contactPanel_MouseLeftButtonUp;

            dgTransport.MouseEnter += dgTransport_MouseEnter;
            dgCrypt.MouseEnter += dgCrypt_MouseEnter;
            dgDioPost.MouseEnter += dgDioPost_MouseEnter;

            // The trees take drops of mails, contacts and groups (the handlers are joined here and in InitDragAB).
            mailfolders.IsDragDropEnabled = true;
            MyAddressBook.IsDragDropEnabled = true;
            MyAddressBookGroups.IsDragDropEnabled = true;

            try
            {
                // The folder tree's own drag is cancelled; mails and folders are moved through the
                // drag and drop manager: OnMailDragQuery starts a drag from the list,
                // OnMailDropQuery decides the target and OnDropInsideMailDropInfo moves the mails.
                mailfolders.PreviewDragStarted += new tk.RadTreeViewDragEventHandler(MailHandlePreviewDragStarted);
                mailfolders.PreviewDragEnded += new tk.RadTreeViewDragEndedEventHandler(MailHandlePreviewDragEnded);
                RadDragAndDropManager.AddDragQueryHandler(myListView, OnMailDragQuery);
                mailfolders.AddHandler(RadDragAndDropManager.DropQueryEvent, new EventHandler<DragDropQueryEventArgs>(OnMailDropQuery), true);
                RadDragAndDropManager.AddDropInfoHandler(mailfolders, new EventHandler<DragDropEventArgs>(OnDropInsideMailDropInfo));
            }
            catch (Exception ex)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №2402:   " + ex.Message);
            }
        }

        /// <summary>
        /// The open folder's title and unread count. The code sets these (MainForm.OpenFolderAndMove.cs,
        /// MainForm.Events.cs, MainForm.MarkSelectedMails.cs) while the list header itself is myListView_Header.
        /// </summary>
        internal class OpenedFolder
        {
            public object Header;
            public int Unread;
        }

        internal OpenedFolder MailFolder = new OpenedFolder();

        #region Elements built by BuildLayout (MainForm.BuildLayout.cs), in the order it creates them

        // BuildLayout
        internal Grid LayoutRoot;
        internal ScaleTransform ApplicationScaleTransform;

        // BuildDialogPanel
        internal dp.RibbonBar dgPanel_bg;
        internal Grid dgPanel;
        internal dp.RibbonButton dgTransport;
        internal dp.RibbonButton dgCrypt;
        internal dp.RibbonButton dgDioPost;

        // BuildRibbon
        internal dp.RibbonBar MenuRibbon;
        internal dp.RibbonTabItem tabSettings;

        // BuildMessagesTab
        internal dp.RibbonGroup mGroup1_1;
        internal dp.RibbonSplitButton mSendReceive;
        internal dp.RibbonMenuItem mSendReceive1;
        internal dp.RibbonMenuItem mSendReceive2;
        internal dp.RibbonMenuItem mSendReceive3;
        internal dp.RibbonMenuItem mSendReceive4;
        internal dp.RibbonMenuItem mSendReceive5;
        internal dp.RibbonSplitButton mNew;
        internal dp.RibbonMenuItem mNewMessage;
        internal dp.RibbonMenuItem mNewMessageText;
        internal dp.RibbonMenuItem mNewMessageWord;
        internal dp.RibbonButton mOpenMail;
        internal dp.RibbonGroup mGroup1_2;
        internal dp.RibbonButton mReply2;
        internal dp.RibbonButton mReplyAll;
        internal dp.RibbonSplitButton mForward;
        internal dp.RibbonMenuItem mForward1;
        internal dp.RibbonMenuItem mForward2;
        internal dp.RibbonMenuItem mRedirect2;
        internal dp.RibbonGroup mGroup1_4;
        internal dp.RibbonButton mPrint;
        internal dp.RibbonButton mSave;
        internal dp.RibbonButton mSaveContact;
        internal dp.RibbonButton mMailHeader;
        internal dp.RibbonGroup mGroup1_3;
        internal dp.RibbonButton mSpam;
        internal dp.RibbonButton mNotSpam;
        internal dp.RibbonButton mDelete;
        internal dp.RibbonGroup mGroup1_5;
        internal dp.RibbonButton mContactMessages;
        internal dp.RibbonButton mFind;

        // BuildContactsTab
        internal dp.RibbonGroup mGroup2_1;
        internal dp.RibbonSplitButton mContactMail;
        internal dp.RibbonMenuItem сmContactMail;
        internal dp.RibbonMenuItem сmGroupMail;
        internal dp.RibbonGroup mGroup2_2;
        internal dp.RibbonButton mContactNew;
        internal dp.RibbonButton mContactOpen;
        internal dp.RibbonButton mContactDelete;
        internal dp.RibbonGroup mGroup2_3;
        internal dp.RibbonButton mNewContactGroup;
        internal dp.RibbonButton mDeleteContactGroup;
        internal dp.RibbonGroup mGroup2_4;
        internal dp.RibbonSplitButton mContactImport;
        internal dp.RibbonMenuItem mContactImport_dipostcatxt;
        internal dp.RibbonMenuItem mContactImport_dipostca;
        internal dp.RibbonMenuItem mContactImport_DioPost;
        internal dp.RibbonMenuItem mContactImport_vcard;
        internal dp.RibbonMenuItem mContactImport_csv;
        internal dp.RibbonMenuItem mContactImport_text;
        internal dp.RibbonMenuItem mContactImport_outlook;
        internal dp.RibbonMenuItem mContactImport_google;
        internal dp.RibbonMenuItem mContactImport_cert;
        internal dp.RibbonMenuItem mContactImport_ldap;
        internal dp.RibbonSplitButton mContactExport;
        internal dp.RibbonMenuItem mExportTodipostcatxt;
        internal dp.RibbonMenuItem mContactExport_DioPost;
        internal dp.RibbonMenuItem mVCardExport_DioPost;
        internal dp.RibbonMenuItem mVCardExport2_DioPost;
        internal dp.RibbonMenuItem mExportToOutlook;
        internal dp.RibbonMenuItem mExportToEMail;
        internal dp.RibbonMenuItem mExportToEMailDP;

        // BuildSettingsTab
        internal dp.RibbonGroup mGroup3_1;
        internal dp.RibbonButton mUserProfile;
        internal dp.RibbonButton mDioSetup;
        internal dp.RibbonSplitButton mTheme_UI;
        internal dp.RibbonMenuItem mTheme_Gray2;
        internal dp.RibbonMenuItem mTheme_Gray;
        internal dp.RibbonMenuItem mTheme_Blue2;
        internal dp.RibbonMenuItem mTheme_Blue;
        internal dp.RibbonMenuItem mTheme_Icons1;
        internal dp.RibbonMenuItem mTheme_Icons2;
        internal dp.RibbonMenuItem mTheme_Icons3;
        internal dp.RibbonMenuItem mAutoHide;
        internal dp.RibbonGroup mGroup3_2;
        internal dp.RibbonButton mMailboxSettings;
        internal dp.RibbonButton mMailboxRules;
        internal dp.RibbonButton mScanFolders;
        internal dp.RibbonButton mNewMailbox;
        internal dp.RibbonButton mMailboxDelete;
        internal dp.RibbonToggleButton mPreview;
        internal dp.RibbonSplitButton msPreview;
        internal dp.RibbonMenuItem mprvRight;
        internal dp.RibbonMenuItem mprvBottom;
        internal dp.RibbonMenuItem mprvNone;
        internal dp.RibbonGroup mGroup3_3;
        internal dp.RibbonButton mRssAdd;
        internal dp.RibbonButton mRssRemove;
        internal dp.RibbonButton mRssEdit;
        internal dp.RibbonGroup mGroup3_4;
        internal dp.RibbonButton mShowTranspLog;
        internal dp.RibbonButton mShowCryptLog;
        internal dp.RibbonGroup mGroup3_5;
        internal dp.RibbonToggleButton mStartup;
        internal dp.RibbonToggleButton mAutologin;
        internal dp.RibbonToggleButton mMailTo;

        // BuildToolsTab
        internal dp.RibbonGroup mGroup4_1;
        internal dp.RibbonSplitButton mImport;
        internal dp.RibbonMenuItem mImport_dipostca;
        internal dp.RibbonMenuItem mImport_emls;
        internal dp.RibbonMenuItem mImport_folders;
        internal dp.RibbonSplitButton mExport;
        internal dp.RibbonMenuItem mExport_emls;
        internal dp.RibbonMenuItem mExport_folders;
        internal dp.RibbonMenuItem mExport_DioPostFolder;
        internal dp.RibbonButton mOpenEmailFile;
        internal dp.RibbonGroup mGroup4_2;
        internal dp.RibbonButton mAttachSound;
        internal dp.RibbonButton mAttachVideo;
        internal dp.RibbonSplitButton mNewNote;
        internal dp.RibbonMenuItem mmNewNote;
        internal dp.RibbonMenuItem mmDeleteNotes;
        internal dp.RibbonMenuItem mmHideNotes;
        internal dp.RibbonMenuItem mmShowNotes;

        // BuildHelpTab
        internal dp.RibbonGroup mGroup5_1;
        internal dp.RibbonButton mPridaTixBook;
        internal dp.RibbonGroup mGroup5_2;
        internal dp.RibbonButton mHelpInterface;
        internal dp.RibbonButton mHelpMailbox;
        internal dp.RibbonButton mHelpMail;
        internal dp.RibbonButton mHelpMailFolders;
        internal dp.RibbonButton mHelpSpam;
        internal dp.RibbonButton mHelpCrypto;
        internal dp.RibbonButton mHelpAddressBook;

        // BuildMainFrame
        internal Grid MainFrame;
        internal dp.OutlookBar bar;
        internal ToggleButton btn_ShowBar;
        internal Button barNewMail;
        internal Button barCheckMail;
        internal TabControl ContentBar;

        // The trees' theme (SetThemeRes) and the crypto provider of the Lite edition.
        internal tk.Theme telerik;
        internal DP_Crypto.FactorClass factor = new DP_Crypto.FactorClass();

        // BuildFoldersSection
        internal dp.OutlookSection tabFolders;
        internal dp.OdcExpander sfBar;
        internal tk.RadTreeView searchfolders;
        internal tk.RadContextMenu SFcontextMenu;
        internal tk.RadMenuItem cmNewMessage2;
        internal tk.RadMenuItem sfSendReceive;
        internal tk.RadMenuItem sfNew;
        internal tk.RadMenuItem sfDelete;
        internal tk.RadMenuItem sfEdit;
        internal tk.RadMenuItem sfDeleteMessages;
        internal tk.RadMenuItem sfExport;
        internal tk.RadMenuItem sfExportMessages;
        internal dp.OdcExpander mbBar;
        internal tk.RadTreeView mailfolders;
        internal tk.RadContextMenu contextMenu;
        internal tk.RadMenuItem cmNewMessage;
        internal tk.RadMenuItem fldSendReceive;
        internal tk.RadMenuItem fldSeparator33;
        internal tk.RadMenuItem fldReReceive;
        internal tk.RadMenuItem fldRepareMessages;
        internal tk.RadMenuItem fldSeparator3;
        internal tk.RadMenuItem sfNewInMB;
        internal tk.RadMenuItem fldSeparator5;
        internal tk.RadMenuItem fldNew;
        internal tk.RadMenuItem fldDelete;
        internal tk.RadMenuItem fldEdit;
        internal tk.RadMenuItem fldInfo;
        internal tk.RadMenuItem fldSeparator4;
        internal tk.RadMenuItem fldDeleteMessages;
        internal tk.RadMenuItem fldExport;
        internal tk.RadMenuItem fldExportMessages;
        internal tk.RadMenuItem fldImport;
        internal tk.RadMenuItem fldImportMessages;
        internal tk.RadMenuItem fldSeparator2;
        internal tk.RadMenuItem fldRulesMailBox;
        internal tk.RadMenuItem fldAdjustMailBox;
        internal dp.OdcExpander rssBar;
        internal tk.RadTreeView rssNews;
        internal tk.RadContextMenu RsscontextMenu;
        internal tk.RadMenuItem cmRssUpdate;
        internal tk.RadMenuItem cmRssNew;
        internal tk.RadMenuItem cmRssEdit;
        internal tk.RadMenuItem cmRssDelete;

        // BuildAddressBookSection
        internal StackPanel st4;
        internal tk.RadTreeView MyAddressBook;
        internal tk.RadTreeViewItem abook_profile;
        internal tk.RadTreeView MyAddressBookGroups;
        internal tk.RadMenuItem cmNewContactGroup;
        internal tk.RadMenuItem cmDeleteContactGroup;

        // BuildWorkTable
        internal Grid WorkTable;
        internal RowDefinition WorkTableR1;
        internal RowDefinition WorkTableR2;
        internal ColumnDefinition WorkTableC1;
        internal ColumnDefinition WorkTableC2;
        internal DockPanel dp2;
        internal DockPanel MailsHeader;
        internal Image imgFolder;
        internal TextBlock myListView_Header;
        internal MailDragDropManager myListView;
        internal GridSplitter WortTableCSplitter;
        internal GridSplitter WortTableRSplitter;

        // BuildMailTable
        internal GridView MailTable;
        internal GridViewColumn colImp;
        internal GridViewColumnHeader colHImp;
        internal GridViewColumn colFlag;
        internal GridViewColumnHeader colHFlag;
        internal GridViewColumn colType;
        internal GridViewColumnHeader colHType;
        internal GridViewColumn colAtt;
        internal GridViewColumnHeader colHAtt;
        internal GridViewColumn colFrom;
        internal GridViewColumnHeader colHFrom;
        internal GridViewColumn colTo;
        internal GridViewColumnHeader colHTo;
        internal GridViewColumn colSubject;
        internal GridViewColumnHeader colHSubject;
        internal GridViewColumn colFile;
        internal GridViewColumnHeader colHFile;
        internal GridViewColumn colReceived;
        internal GridViewColumnHeader colHReceived;
        internal GridViewColumn colFSize;
        internal GridViewColumnHeader colHFSize;
        internal GridViewColumn colMailBox;
        internal GridViewColumnHeader colHMailBox;
        internal GridViewColumn colFolderName;
        internal GridViewColumnHeader colHFolderName;

        // BuildMailContextMenu
        internal ContextMenu MailContextMenu;
        internal MenuItem mcOpenMail;
        internal MenuItem mcReply;
        internal MenuItem mcReplyAll;
        internal MenuItem mcForward;
        internal MenuItem mcRedirect2;
        internal MenuItem mcRename;
        internal MenuItem mcSearchMails2;
        internal MenuItem mcSearchMails;
        internal MenuItem mcMoveToFolder;
        internal MenuItem mcPrint;
        internal MenuItem mcDelete;
        internal MenuItem mcSave;
        internal MenuItem mcSaveContact;
        internal MenuItem mcSaveAttachments;
        internal MenuItem mcMailHeader;
        internal MenuItem mcMarkAs;
        internal MenuItem mcSpam;
        internal MenuItem mcNotSpam;
        internal MenuItem mcSelectAll;
        internal Separator spCheckFields;
        internal MenuItem mcCheckFields;

        // BuildPreview
        internal Grid prvBar;
        internal RowDefinition HeaderFrameR1;
        internal RowDefinition HeaderFrameR2;
        internal RowDefinition HeaderFrameR3;
        internal ColumnDefinition PhotoColumn;
        internal TextBox hDate;
        internal TextBox hFrom;
        internal TextBox hTo;
        internal TextBox hSubject;
        internal ColumnDefinition MainFrameC2;
        internal ColumnDefinition MainFrameC1;
        internal Grid AttList;
        internal Grid AttListMenu;
        internal Button btnAttOpenAll;
        internal TextBlock capAttOpenAll;
        internal Button btnAttSaveAll;
        internal TextBlock capAttSaveAll;
        internal Button btnAttPrintAll;
        internal TextBlock capAttPrintAll;
        internal Grid AttListContent;
        internal Grid prvMailMessage;
        internal DockPanel prvHTMLMessage;
        internal GridSplitter Splitter3;
        internal Button QuickReply;
        internal Image VoiceReply;
        internal TextBox richText;

        // BuildContactsView
        internal DockPanel NavigationRoot;
        internal DockPanel ContactsHeader;
        internal TextBlock myContacts_Header;
        internal TextBox _wordwheel;
        internal Image iContactsViewList;
        internal Image iContactsViewGrid;
        internal Grid cntCol;
        internal ContactDragDropManager _contactPanel;
        internal ContextMenu ContactContextMenu;
        internal MenuItem mContactsCerts;

        // BuildQuickAccess
        internal dp.RibbonButton Bsendreceive;
        internal dp.RibbonSplitButton tNew;
        internal dp.RibbonMenuItem tNewMessage;
        internal dp.RibbonMenuItem tNewMessageText;
        internal dp.RibbonMenuItem tNewMessageWord;
        internal dp.RibbonMenuItem tNewContact;
        internal dp.RibbonButton mHelp;
        #endregion
    }
}
