/*
 * Builds the whole main window in code: BuildLayout wires window-level events and the Help
 * command, creates a three-row root grid under a shared scale transform, and then calls four
 * builders in a fixed order. The dialog strip and the quick-access bar share row 0, the ribbon
 * takes row 1, and the side bar plus the content tabs take row 2. Each builder stores most of the
 * controls it creates in fields of the partial class and attaches their event handlers, so other
 * code can reach them later. Many handlers are shared between a ribbon control, a context-menu
 * item and a quick-access button, so those handlers have to tell their callers apart by sender.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using dp = DP_WPF.Controls;
using tk = Telerik.Windows.Controls;

namespace PridaTix
{
    public partial class MainForm : Window
    {
        /// <summary>
        /// Adds child through IAddChild. It is used for the ribbon, Outlook-bar, expander and
        /// Telerik tree containers, while plain WPF panels below are filled through Children.Add.
        /// The cast is unchecked: a parent that does not implement IAddChild throws
        /// InvalidCastException, and a null parent throws NullReferenceException when AddChild is
        /// called.
        /// </summary>
        private static void AddTo(object parent, object child)
        {
            ((IAddChild)parent).AddChild(child);
        }

        /// <summary>
        /// Entry point of the layout. It must run before anything reads LayoutRoot, MenuRibbon or
        /// the other fields assigned below, since each of them stays null until its builder has
        /// run.
        /// </summary>
        private void BuildLayout()
        {
            // Window lifetime and geometry events. Closing fires before Closed and can still
            // cancel the close, so the two handlers see the window at different stages.
            Closed += Window_Closed;
            Activated += RibbonWindow_Activated;
            Closing += RibbonWindow_Closing;
            StateChanged += RibbonWindow_StateChanged;
            SizeChanged += RibbonWindow_SizeChanged;
            LocationChanged += RibbonWindow_LocationChanged;

            // Binding ApplicationCommands.Help on the window lets its standard F1 gesture reach
            // help_executed from any focused element inside the window, separately from the Click
            // handler of the quick-access Help button.
            CommandBinding helpBinding = new CommandBinding(ApplicationCommands.Help);
            helpBinding.Executed += help_executed;
            CommandBindings.Add(helpBinding);

            // Four-column GridView. Every header click goes to lvUsersColumnHeader_Click, which
            // receives the clicked header as sender and has only that to tell which of the four
            // columns was hit. No header text or bindings are set here.
            GridView usersView = new GridView();
            for (int i = 0; i < 4; i++)
            {
                GridViewColumnHeader header = new GridViewColumnHeader();
                header.Click += lvUsersColumnHeader_Click;
                GridViewColumn column = new GridViewColumn();
                column.Header = header;
                usersView.Columns.Add(column);
            }
            // Stored in the window's resources under "UsersView" rather than assigned to a list
            // here, so it takes effect only where something looks up that key.
            Resources.Add("UsersView", usersView);

            // Root grid: rows 0 and 1 size to their content and row 2 takes the rest. The dialog
            // strip, quick-access bar and ribbon keep their natural heights, while the main frame
            // stretches with the window.
            LayoutRoot = new Grid();
            LayoutRoot.SizeChanged += LayoutRoot_SizeChanged;
            // The transform is kept in a field and applied as LayoutTransform, not
            // RenderTransform, so changing its ScaleX/ScaleY zooms the whole interface and layout
            // is measured again. At 1.25, a control 100 units wide takes 125 units of layout
            // space.
            ApplicationScaleTransform = new ScaleTransform();
            LayoutRoot.LayoutTransform = ApplicationScaleTransform;
            LayoutRoot.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            LayoutRoot.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            LayoutRoot.RowDefinitions.Add(new RowDefinition());
            // Setting Content makes LayoutRoot the window's single visual root; everything built
            // below hangs from it.
            Content = LayoutRoot;

            // Order matters. Children in the same grid cell draw in the order they were added, so
            // the quick-access bar, added last to row 0, sits above the dialog strip built first
            // in that row. BuildMainFrame also depends on LayoutRoot existing.
            BuildDialogPanel();
            BuildRibbon();
            BuildMainFrame();
            BuildQuickAccess();
        }

        /// <summary>
        /// Builds the strip in LayoutRoot row 0, which applies because no row is set. A RibbonBar
        /// serves as a background, and a grid of three buttons, added second, draws over it.
        /// </summary>
        private void BuildDialogPanel()
        {
            dgPanel_bg = new dp.RibbonBar();
            LayoutRoot.Children.Add(dgPanel_bg);

            dgPanel = new Grid();
            LayoutRoot.Children.Add(dgPanel);

            // None of the three buttons gets a row, column or dock setting, and dgPanel has no
            // definitions, so as built here all three share its single cell.
            dgTransport = new dp.RibbonButton();
            dgTransport.Click += dgTransport_Click;
            dgPanel.Children.Add(dgTransport);

            dgCrypt = new dp.RibbonButton();
            dgCrypt.Click += dgCrypt_Click;
            dgPanel.Children.Add(dgCrypt);

            dgDioPost = new dp.RibbonButton();
            dgDioPost.Click += dgDioPost_Click;
            dgPanel.Children.Add(dgDioPost);
        }

        #region Ribbon

        /// <summary>
        /// Ribbon in LayoutRoot row 1. Tabs are added in the order Messages, Contacts, Settings,
        /// Tools, Help, so a SelectedTabIndexChanged handler sees index 0 for Messages through 4
        /// for Help. Inserting a tab shifts every later index.
        /// </summary>
        private void BuildRibbon()
        {
            MenuRibbon = new dp.RibbonBar();
            MenuRibbon.SelectedTabIndexChanged += MenuRibbon_SelectedTabIndexChanged;
            MenuRibbon.SizeChanged += MenuRibbon_SizeChanged;
            MenuRibbon.PreviewMouseDoubleClick += MenuRibbon_PreviewMouseDoubleClick;
            Grid.SetRow(MenuRibbon, 1);
            LayoutRoot.Children.Add(MenuRibbon);

            dp.RibbonTabItem tabMessages = new dp.RibbonTabItem();
            // The Messages tab reuses the ribbon's own SizeChanged handler, so that handler is
            // entered with either the RibbonBar or this tab as sender.
            tabMessages.SizeChanged += MenuRibbon_SizeChanged;
            AddTo(MenuRibbon, tabMessages);
            // Each tab is attached to the ribbon before its groups are built; each builder only
            // fills the tab passed to it.
            BuildMessagesTab(tabMessages);

            dp.RibbonTabItem tabContactsRibbon = new dp.RibbonTabItem();
            AddTo(MenuRibbon, tabContactsRibbon);
            BuildContactsTab(tabContactsRibbon);

            // Only the Settings tab is kept in a field. The other tabs can be reached afterwards
            // only through the ribbon's items.
            tabSettings = new dp.RibbonTabItem();
            AddTo(MenuRibbon, tabSettings);
            BuildSettingsTab(tabSettings);

            dp.RibbonTabItem tabTools = new dp.RibbonTabItem();
            AddTo(MenuRibbon, tabTools);
            BuildToolsTab(tabTools);

            dp.RibbonTabItem tabHelp = new dp.RibbonTabItem();
            AddTo(MenuRibbon, tabHelp);
            BuildHelpTab(tabHelp);
        }

        /// <summary>
        /// Fills the Messages tab. Groups appear in the order added (1_1, 1_2, 1_4, 1_3, 1_5), so
        /// the number in a group's name is not its position on the tab.
        /// </summary>
        private void BuildMessagesTab(dp.RibbonTabItem tab)
        {
            mGroup1_1 = new dp.RibbonGroup();
            AddTo(tab, mGroup1_1);

            // The split button handles MouseDown itself, apart from the Click handlers of its five
            // items. The first item shares mSendReceive_Click with the quick-access send/receive
            // button and the search-folder context menu, so that handler cannot assume a ribbon
            // sender.
            mSendReceive = new dp.RibbonSplitButton();
            mSendReceive.MouseDown += mSendReceive_MouseDown;
            AddTo(mGroup1_1, mSendReceive);

            mSendReceive1 = new dp.RibbonMenuItem();
            mSendReceive1.Click += mSendReceive_Click;
            AddTo(mSendReceive, mSendReceive1);

            mSendReceive2 = new dp.RibbonMenuItem();
            mSendReceive2.Click += mSendReceive2_Click;
            AddTo(mSendReceive, mSendReceive2);

            mSendReceive3 = new dp.RibbonMenuItem();
            mSendReceive3.Click += mSendReceive3_Click;
            AddTo(mSendReceive, mSendReceive3);

            mSendReceive4 = new dp.RibbonMenuItem();
            mSendReceive4.Click += mSendReceive4_Click;
            AddTo(mSendReceive, mSendReceive4);

            // mSendReceive5_Click is also bound to the re-receive item in the mail-folder context
            // menu.
            mSendReceive5 = new dp.RibbonMenuItem();
            mSendReceive5.Click += mSendReceive5_Click;
            AddTo(mSendReceive, mSendReceive5);

            // mNew shares its popup and mouse-up handlers with mForward and the quick-access tNew,
            // and its left-button-down handler with tNew, so those handlers serve several split
            // buttons.
            mNew = new dp.RibbonSplitButton();
            mNew.PopupOpened += RibbonSplitButton_PopupOpened;
            mNew.PopupClosed += RibbonSplitButton_PopupClosed;
            mNew.MouseLeftButtonUp += RibbonSplitButton_MouseLeftButtonUp;
            mNew.MouseLeftButtonDown += mNew_MouseLeftButtonDown;
            AddTo(mGroup1_1, mNew);

            // All three new-message items share RibbonSplitButton_Click. The handler can tell them
            // apart only through sender, so reusing one of these items elsewhere changes what it
            // does.
            mNewMessage = new dp.RibbonMenuItem();
            mNewMessage.Click += RibbonSplitButton_Click;
            AddTo(mNew, mNewMessage);

            mNewMessageText = new dp.RibbonMenuItem();
            mNewMessageText.Click += RibbonSplitButton_Click;
            AddTo(mNew, mNewMessageText);

            mNewMessageWord = new dp.RibbonMenuItem();
            mNewMessageWord.Click += RibbonSplitButton_Click;
            AddTo(mNew, mNewMessageWord);

            mOpenMail = new dp.RibbonButton();
            mOpenMail.Click += mOpenMail_Click;
            AddTo(mGroup1_1, mOpenMail);

            // Only this group wires ExecuteLauncher, so RibbonGroup_LaunchDialog runs for the
            // reply/forward group alone.
            mGroup1_2 = new dp.RibbonGroup();
            mGroup1_2.ExecuteLauncher += RibbonGroup_LaunchDialog;
            AddTo(tab, mGroup1_2);

            // mReply_Click is also the mail context menu's Reply handler, and mReplyAll_Click is
            // shared the same way.
            mReply2 = new dp.RibbonButton();
            mReply2.Click += mReply_Click;
            AddTo(mGroup1_2, mReply2);

            mReplyAll = new dp.RibbonButton();
            mReplyAll.Click += mReplyAll_Click;
            AddTo(mGroup1_2, mReplyAll);

            // In the mail context menu, Forward goes straight to Bforward_Click. The ribbon's
            // forward path instead runs through this split button's own three items.
            mForward = new dp.RibbonSplitButton();
            mForward.PopupOpened += RibbonSplitButton_PopupOpened;
            mForward.PopupClosed += RibbonSplitButton_PopupClosed;
            mForward.MouseLeftButtonUp += RibbonSplitButton_MouseLeftButtonUp;
            mForward.MouseLeftButtonDown += mForward_MouseLeftButtonDown;
            AddTo(mGroup1_2, mForward);

            mForward1 = new dp.RibbonMenuItem();
            mForward1.Click += mForward1_Click;
            AddTo(mForward, mForward1);

            mForward2 = new dp.RibbonMenuItem();
            mForward2.Click += mForward2_Click;
            AddTo(mForward, mForward2);

            // mRedirect2_Click also backs the mail context menu's redirect item.
            mRedirect2 = new dp.RibbonMenuItem();
            mRedirect2.Click += mRedirect2_Click;
            AddTo(mForward, mRedirect2);

            mGroup1_4 = new dp.RibbonGroup();
            AddTo(tab, mGroup1_4);

            // Print, save, save-contact and header buttons use the same handlers as the matching
            // mail context-menu items.
            mPrint = new dp.RibbonButton();
            mPrint.Click += mPrint_Click;
            AddTo(mGroup1_4, mPrint);

            mSave = new dp.RibbonButton();
            mSave.Click += mSave_Click;
            AddTo(mGroup1_4, mSave);

            mSaveContact = new dp.RibbonButton();
            mSaveContact.Click += mSaveContact_Click;
            AddTo(mGroup1_4, mSaveContact);

            mMailHeader = new dp.RibbonButton();
            mMailHeader.Click += mMailHeader_Click;
            AddTo(mGroup1_4, mMailHeader);

            mGroup1_3 = new dp.RibbonGroup();
            AddTo(tab, mGroup1_3);

            // Spam, not-spam and delete share their handlers with the mail context menu, where the
            // spam pair sits in the Mark-as submenu.
            mSpam = new dp.RibbonButton();
            mSpam.Click += mSpam_Click;
            AddTo(mGroup1_3, mSpam);

            mNotSpam = new dp.RibbonButton();
            mNotSpam.Click += mNotSpam_Click;
            AddTo(mGroup1_3, mNotSpam);

            mDelete = new dp.RibbonButton();
            mDelete.Click += mDelete_Click;
            AddTo(mGroup1_3, mDelete);

            mGroup1_5 = new dp.RibbonGroup();
            AddTo(tab, mGroup1_5);

            // mContactMessages is bound to mFindMailsFrom2_Click, the same handler as the mail
            // context menu's mcSearchMails2.
            mContactMessages = new dp.RibbonButton();
            mContactMessages.Click += mFindMailsFrom2_Click;
            AddTo(mGroup1_5, mContactMessages);

            // mFind_Click is also reached from the sfNew and sfNewInMB items of the folder context
            // menus.
            mFind = new dp.RibbonButton();
            mFind.Click += mFind_Click;
            AddTo(mGroup1_5, mFind);
        }

        /// <summary>
        /// Fills the Contacts tab in four groups: mail to a contact or group, single-contact
        /// actions, contact-group actions, and the import/export split buttons.
        /// </summary>
        private void BuildContactsTab(dp.RibbonTabItem tab)
        {
            mGroup2_1 = new dp.RibbonGroup();
            AddTo(tab, mGroup2_1);

            // Only left-button-down is handled on the split button itself. Its two items carry
            // their own Click handlers, which the contact context menu also uses.
            mContactMail = new dp.RibbonSplitButton();
            mContactMail.MouseLeftButtonDown += mContactMail_MouseLeftButtonDown;
            AddTo(mGroup2_1, mContactMail);

            сmContactMail = new dp.RibbonMenuItem();
            сmContactMail.Click += mContactMail_Click;
            AddTo(mContactMail, сmContactMail);

            сmGroupMail = new dp.RibbonMenuItem();
            сmGroupMail.Click += mGroupMail_Click;
            AddTo(mContactMail, сmGroupMail);

            mGroup2_2 = new dp.RibbonGroup();
            AddTo(tab, mGroup2_2);

            // _OnNewContact, _OnOpenContact and _OnDelete are also bound in the contact list's
            // context menu, so the ribbon and right-click paths run the same code.
            mContactNew = new dp.RibbonButton();
            mContactNew.Click += _OnNewContact;
            AddTo(mGroup2_2, mContactNew);

            mContactOpen = new dp.RibbonButton();
            mContactOpen.Click += _OnOpenContact;
            AddTo(mGroup2_2, mContactOpen);

            mContactDelete = new dp.RibbonButton();
            mContactDelete.Click += _OnDelete;
            AddTo(mGroup2_2, mContactDelete);

            mGroup2_3 = new dp.RibbonGroup();
            AddTo(tab, mGroup2_3);

            // The group buttons' handlers are reused by the context menu of the
            // MyAddressBookGroups tree.
            mNewContactGroup = new dp.RibbonButton();
            mNewContactGroup.Click += mNewContactGroup_Click;
            AddTo(mGroup2_3, mNewContactGroup);

            mDeleteContactGroup = new dp.RibbonButton();
            mDeleteContactGroup.Click += mDeleteContactGroup_Click;
            AddTo(mGroup2_3, mDeleteContactGroup);

            mGroup2_4 = new dp.RibbonGroup();
            AddTo(tab, mGroup2_4);

            // The import split button handles MouseDown and MouseLeave itself. Each of its ten
            // items has a handler of its own.
            mContactImport = new dp.RibbonSplitButton();
            mContactImport.MouseLeave += mContactImport_MouseLeave;
            mContactImport.MouseDown += mContactImport_MouseDown;
            AddTo(mGroup2_4, mContactImport);

            mContactImport_dipostcatxt = new dp.RibbonMenuItem();
            mContactImport_dipostcatxt.Click += _OnImportDPCATXT;
            AddTo(mContactImport, mContactImport_dipostcatxt);

            mContactImport_dipostca = new dp.RibbonMenuItem();
            mContactImport_dipostca.Click += _OnImportDPCA;
            AddTo(mContactImport, mContactImport_dipostca);

            mContactImport_DioPost = new dp.RibbonMenuItem();
            mContactImport_DioPost.Click += _OnImportContact;
            AddTo(mContactImport, mContactImport_DioPost);

            mContactImport_vcard = new dp.RibbonMenuItem();
            mContactImport_vcard.Click += _OnImportVcf;
            AddTo(mContactImport, mContactImport_vcard);

            mContactImport_csv = new dp.RibbonMenuItem();
            mContactImport_csv.Click += _OnImportCsv;
            AddTo(mContactImport, mContactImport_csv);

            mContactImport_text = new dp.RibbonMenuItem();
            mContactImport_text.Click += _OnImportText;
            AddTo(mContactImport, mContactImport_text);

            mContactImport_outlook = new dp.RibbonMenuItem();
            mContactImport_outlook.Click += _OnImportOutlook;
            AddTo(mContactImport, mContactImport_outlook);

            mContactImport_google = new dp.RibbonMenuItem();
            mContactImport_google.Click += _OnImportGoogle;
            AddTo(mContactImport, mContactImport_google);

            mContactImport_cert = new dp.RibbonMenuItem();
            mContactImport_cert.Click += _OnImportCert;
            AddTo(mContactImport, mContactImport_cert);

            mContactImport_ldap = new dp.RibbonMenuItem();
            mContactImport_ldap.Click += _OnImportLdap;
            AddTo(mContactImport, mContactImport_ldap);

            // The export split button handles MouseDown and MouseLeave like the import button,
            // through its own pair of methods.
            mContactExport = new dp.RibbonSplitButton();
            mContactExport.MouseDown += mContactExport_MouseDown_1;
            mContactExport.MouseLeave += mContactExport_MouseLeave;
            AddTo(mGroup2_4, mContactExport);

            mExportTodipostcatxt = new dp.RibbonMenuItem();
            mExportTodipostcatxt.Click += _OnExportDPCATXT;
            AddTo(mContactExport, mExportTodipostcatxt);

            // These four items all share _OnExportVcf, so whatever distinguishes them has to be
            // read from sender inside that handler. The two e-mail items below each have a
            // separate handler.
            mContactExport_DioPost = new dp.RibbonMenuItem();
            mContactExport_DioPost.Click += _OnExportVcf;
            AddTo(mContactExport, mContactExport_DioPost);

            mVCardExport_DioPost = new dp.RibbonMenuItem();
            mVCardExport_DioPost.Click += _OnExportVcf;
            AddTo(mContactExport, mVCardExport_DioPost);

            mVCardExport2_DioPost = new dp.RibbonMenuItem();
            mVCardExport2_DioPost.Click += _OnExportVcf;
            AddTo(mContactExport, mVCardExport2_DioPost);

            mExportToOutlook = new dp.RibbonMenuItem();
            mExportToOutlook.Click += _OnExportVcf;
            AddTo(mContactExport, mExportToOutlook);

            mExportToEMail = new dp.RibbonMenuItem();
            mExportToEMail.Click += SendContactsByEmail;
            AddTo(mContactExport, mExportToEMail);

            mExportToEMailDP = new dp.RibbonMenuItem();
            mExportToEMailDP.Click += SendContactsByEmailDP;
            AddTo(mContactExport, mExportToEMailDP);
        }

        /// <summary>
        /// Fills the Settings tab: profile and appearance, mailbox and preview layout, RSS feeds,
        /// logs, and three start-up toggles.
        /// </summary>
        private void BuildSettingsTab(dp.RibbonTabItem tab)
        {
            mGroup3_1 = new dp.RibbonGroup();
            AddTo(tab, mGroup3_1);

            mUserProfile = new dp.RibbonButton();
            mUserProfile.Click += mUserProfile_Click;
            AddTo(mGroup3_1, mUserProfile);

            mDioSetup = new dp.RibbonButton();
            mDioSetup.Click += mDioSetup_Click;
            AddTo(mGroup3_1, mDioSetup);

            // Theme split button. Its menu holds checkable items that report Checked and Unchecked
            // rather than Click.
            mTheme_UI = new dp.RibbonSplitButton();
            mTheme_UI.MouseLeftButtonDown += mTheme_UI_MouseLeftButtonDown;
            AddTo(mGroup3_1, mTheme_UI);

            // Four colour items share mTheme_Checked/mTheme_Unchecked, and the three icon items
            // below share mThemeIcons_*. The handlers learn which item changed from sender, and
            // nothing here groups the items, so any one-of-many rule has to be kept inside those
            // handlers.
            mTheme_Gray2 = new dp.RibbonMenuItem();
            mTheme_Gray2.Checked += mTheme_Checked;
            mTheme_Gray2.Unchecked += mTheme_Unchecked;
            AddTo(mTheme_UI, mTheme_Gray2);

            mTheme_Gray = new dp.RibbonMenuItem();
            mTheme_Gray.Checked += mTheme_Checked;
            mTheme_Gray.Unchecked += mTheme_Unchecked;
            AddTo(mTheme_UI, mTheme_Gray);

            mTheme_Blue2 = new dp.RibbonMenuItem();
            mTheme_Blue2.Checked += mTheme_Checked;
            mTheme_Blue2.Unchecked += mTheme_Unchecked;
            AddTo(mTheme_UI, mTheme_Blue2);

            mTheme_Blue = new dp.RibbonMenuItem();
            mTheme_Blue.Checked += mTheme_Checked;
            mTheme_Blue.Unchecked += mTheme_Unchecked;
            AddTo(mTheme_UI, mTheme_Blue);

            mTheme_Icons1 = new dp.RibbonMenuItem();
            mTheme_Icons1.Checked += mThemeIcons_Checked;
            mTheme_Icons1.Unchecked += mThemeIcons_Unchecked;
            AddTo(mTheme_UI, mTheme_Icons1);

            mTheme_Icons2 = new dp.RibbonMenuItem();
            mTheme_Icons2.Checked += mThemeIcons_Checked;
            mTheme_Icons2.Unchecked += mThemeIcons_Unchecked;
            AddTo(mTheme_UI, mTheme_Icons2);

            mTheme_Icons3 = new dp.RibbonMenuItem();
            mTheme_Icons3.Checked += mThemeIcons_Checked;
            mTheme_Icons3.Unchecked += mThemeIcons_Unchecked;
            AddTo(mTheme_UI, mTheme_Icons3);

            // Auto-hide has its own Checked/Unchecked pair, apart from the theme handlers.
            mAutoHide = new dp.RibbonMenuItem();
            mAutoHide.Checked += mAutoHide_Checked;
            mAutoHide.Unchecked += mAutoHide_Unchecked;
            AddTo(mTheme_UI, mAutoHide);

            mGroup3_2 = new dp.RibbonGroup();
            AddTo(tab, mGroup3_2);

            mMailboxSettings = new dp.RibbonButton();
            mMailboxSettings.Click += mMailboxSettings_Click;
            AddTo(mGroup3_2, mMailboxSettings);

            mMailboxRules = new dp.RibbonButton();
            mMailboxRules.Click += mMailboxRules_Click;
            AddTo(mGroup3_2, mMailboxRules);

            mScanFolders = new dp.RibbonButton();
            mScanFolders.Click += mScanFolders_Click;
            AddTo(mGroup3_2, mScanFolders);

            mNewMailbox = new dp.RibbonButton();
            mNewMailbox.Click += mNewMailbox_Click;
            AddTo(mGroup3_2, mNewMailbox);

            mMailboxDelete = new dp.RibbonButton();
            mMailboxDelete.Click += mMailboxDelete_Click;
            AddTo(mGroup3_2, mMailboxDelete);

            // Preview on/off is a toggle with separate Checked and Unchecked handlers. The split
            // button that follows picks the preview position: right, bottom or none.
            mPreview = new dp.RibbonToggleButton();
            mPreview.Checked += mPreview_Checked;
            mPreview.Unchecked += mPreview_Unchecked;
            AddTo(mGroup3_2, mPreview);

            msPreview = new dp.RibbonSplitButton();
            msPreview.MouseLeftButtonDown += msPreview_MouseLeftButtonDown;
            AddTo(mGroup3_2, msPreview);

            mprvRight = new dp.RibbonMenuItem();
            mprvRight.Click += mprvRight_Click;
            AddTo(msPreview, mprvRight);

            mprvBottom = new dp.RibbonMenuItem();
            mprvBottom.Click += mprvBottom_Click;
            AddTo(msPreview, mprvBottom);

            mprvNone = new dp.RibbonMenuItem();
            mprvNone.Click += mprvNone_Click;
            AddTo(msPreview, mprvNone);

            mGroup3_3 = new dp.RibbonGroup();
            AddTo(tab, mGroup3_3);

            // The three RSS buttons share their handlers with the RSS tree's context menu.
            mRssAdd = new dp.RibbonButton();
            mRssAdd.Click += mRssAdd_Click;
            AddTo(mGroup3_3, mRssAdd);

            mRssRemove = new dp.RibbonButton();
            mRssRemove.Click += mRssRemove_Click;
            AddTo(mGroup3_3, mRssRemove);

            mRssEdit = new dp.RibbonButton();
            mRssEdit.Click += mRssEdit_Click;
            AddTo(mGroup3_3, mRssEdit);

            mGroup3_4 = new dp.RibbonGroup();
            AddTo(tab, mGroup3_4);

            // Separate buttons open the transport log and the crypt log.
            mShowTranspLog = new dp.RibbonButton();
            mShowTranspLog.Click += mShowTranspLog_Click;
            AddTo(mGroup3_4, mShowTranspLog);

            mShowCryptLog = new dp.RibbonButton();
            mShowCryptLog.Click += mShowCryptLog_Click;
            AddTo(mGroup3_4, mShowCryptLog);

            mGroup3_5 = new dp.RibbonGroup();
            AddTo(tab, mGroup3_5);

            // Each start-up option is a toggle with its own Checked/Unchecked pair, so a handler
            // runs on every state change, not only when an option is turned on.
            mStartup = new dp.RibbonToggleButton();
            mStartup.Checked += mStartup_Checked;
            mStartup.Unchecked += mStartup_Unchecked;
            AddTo(mGroup3_5, mStartup);

            mAutologin = new dp.RibbonToggleButton();
            mAutologin.Checked += mAutologin_Checked;
            mAutologin.Unchecked += mAutologin_Unchecked;
            AddTo(mGroup3_5, mAutologin);

            mMailTo = new dp.RibbonToggleButton();
            mMailTo.Checked += mMailTo_Checked;
            mMailTo.Unchecked += mMailTo_Unchecked;
            AddTo(mGroup3_5, mMailTo);
        }

        /// <summary>
        /// Fills the Tools tab: message import and export, opening an e-mail file, media
        /// attachments and notes.
        /// </summary>
        private void BuildToolsTab(dp.RibbonTabItem tab)
        {
            mGroup4_1 = new dp.RibbonGroup();
            AddTo(tab, mGroup4_1);

            // All three import items route to mImport_Click and all three export items to
            // mExport_Click, so each handler has to pick the format or target from sender.
            mImport = new dp.RibbonSplitButton();
            mImport.MouseLeave += mImport_MouseLeave;
            mImport.MouseDown += mImport_MouseDown;
            AddTo(mGroup4_1, mImport);

            mImport_dipostca = new dp.RibbonMenuItem();
            mImport_dipostca.Click += mImport_Click;
            AddTo(mImport, mImport_dipostca);

            mImport_emls = new dp.RibbonMenuItem();
            mImport_emls.Click += mImport_Click;
            AddTo(mImport, mImport_emls);

            mImport_folders = new dp.RibbonMenuItem();
            mImport_folders.Click += mImport_Click;
            AddTo(mImport, mImport_folders);

            mExport = new dp.RibbonSplitButton();
            mExport.MouseLeave += mExport_MouseLeave;
            mExport.MouseDown += mExport_MouseDown;
            AddTo(mGroup4_1, mExport);

            mExport_emls = new dp.RibbonMenuItem();
            mExport_emls.Click += mExport_Click;
            AddTo(mExport, mExport_emls);

            mExport_folders = new dp.RibbonMenuItem();
            mExport_folders.Click += mExport_Click;
            AddTo(mExport, mExport_folders);

            mExport_DioPostFolder = new dp.RibbonMenuItem();
            mExport_DioPostFolder.Click += mExport_Click;
            AddTo(mExport, mExport_DioPostFolder);

            mOpenEmailFile = new dp.RibbonButton();
            mOpenEmailFile.Click += mOpenEmailFile_Click;
            AddTo(mGroup4_1, mOpenEmailFile);

            mGroup4_2 = new dp.RibbonGroup();
            AddTo(tab, mGroup4_2);

            mAttachSound = new dp.RibbonButton();
            mAttachSound.Click += mAttachSound_Click;
            AddTo(mGroup4_2, mAttachSound);

            mAttachVideo = new dp.RibbonButton();
            mAttachVideo.Click += mAttachVideo_Click;
            AddTo(mGroup4_2, mAttachVideo);

            // The notes split button handles left-button-down itself. Each of its four items has
            // its own handler.
            mNewNote = new dp.RibbonSplitButton();
            mNewNote.MouseLeftButtonDown += tNewNote_MouseLeftButtonDown;
            AddTo(mGroup4_2, mNewNote);

            mmNewNote = new dp.RibbonMenuItem();
            mmNewNote.Click += tmNewNote_Click;
            AddTo(mNewNote, mmNewNote);

            mmDeleteNotes = new dp.RibbonMenuItem();
            mmDeleteNotes.Click += tmDeleteNotes_Click;
            AddTo(mNewNote, mmDeleteNotes);

            mmHideNotes = new dp.RibbonMenuItem();
            mmHideNotes.Click += tmHideNotes_Click;
            AddTo(mNewNote, mmHideNotes);

            mmShowNotes = new dp.RibbonMenuItem();
            mmShowNotes.Click += tmShowNotes_Click;
            AddTo(mNewNote, mmShowNotes);
        }

        /// <summary>
        /// Fills the Help tab: one group with a single button and a second group of seven topic
        /// buttons.
        /// </summary>
        private void BuildHelpTab(dp.RibbonTabItem tab)
        {
            mGroup5_1 = new dp.RibbonGroup();
            AddTo(tab, mGroup5_1);

            mPridaTixBook = new dp.RibbonButton();
            mPridaTixBook.Click += mPridaTixBook_Click;
            AddTo(mGroup5_1, mPridaTixBook);

            mGroup5_2 = new dp.RibbonGroup();
            AddTo(tab, mGroup5_2);

            // All seven topic buttons share mHelpInterface_Click, so the topic that opens depends
            // on which button is sender.
            mHelpInterface = new dp.RibbonButton();
            mHelpInterface.Click += mHelpInterface_Click;
            AddTo(mGroup5_2, mHelpInterface);

            mHelpMailbox = new dp.RibbonButton();
            mHelpMailbox.Click += mHelpInterface_Click;
            AddTo(mGroup5_2, mHelpMailbox);

            mHelpMail = new dp.RibbonButton();
            mHelpMail.Click += mHelpInterface_Click;
            AddTo(mGroup5_2, mHelpMail);

            mHelpMailFolders = new dp.RibbonButton();
            mHelpMailFolders.Click += mHelpInterface_Click;
            AddTo(mGroup5_2, mHelpMailFolders);

            mHelpSpam = new dp.RibbonButton();
            mHelpSpam.Click += mHelpInterface_Click;
            AddTo(mGroup5_2, mHelpSpam);

            mHelpCrypto = new dp.RibbonButton();
            mHelpCrypto.Click += mHelpInterface_Click;
            AddTo(mGroup5_2, mHelpCrypto);

            mHelpAddressBook = new dp.RibbonButton();
            mHelpAddressBook.Click += mHelpInterface_Click;
            AddTo(mGroup5_2, mHelpAddressBook);
        }

        #endregion

        #region Side Bar

        /// <summary>
        /// Builds LayoutRoot row 2. Column 0 sizes to its content and holds the Outlook-style side
        /// bar. Column 1 takes the remaining width for the tab control with the mail and contact
        /// views.
        /// </summary>
        private void BuildMainFrame()
        {
            MainFrame = new Grid();
            MainFrame.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            MainFrame.ColumnDefinitions.Add(new ColumnDefinition());
            Grid.SetRow(MainFrame, 2);
            LayoutRoot.Children.Add(MainFrame);

            // The bar must exist before the two section builders run, since both attach to it
            // through AddTo. Sections are added folders first, address book second, which fixes
            // their order in the bar.
            bar = new dp.OutlookBar();
            bar.SelectedSectionChanged += bar_SelectedSectionChanged;
            bar.SizeChanged += bar_SizeChanged;
            MainFrame.Children.Add(bar);

            BuildFoldersSection();
            BuildAddressBookSection();

            // The button stack gets no column and so lands in column 0 with the bar. Because it is
            // added after the bar, it draws over the bar in that cell.
            StackPanel barButtons = new StackPanel();
            MainFrame.Children.Add(barButtons);

            // The show-bar toggle handles both Click and Checked. Checked fires whenever IsChecked
            // becomes true, including from code, while Click fires only for user activation.
            btn_ShowBar = new ToggleButton();
            btn_ShowBar.Click += btn_ShowBar_Click;
            btn_ShowBar.Checked += btn_ShowBar_Checked;
            barButtons.Children.Add(btn_ShowBar);

            barNewMail = new Button();
            barNewMail.Click += barNewMail_Click;
            barButtons.Children.Add(barNewMail);

            barCheckMail = new Button();
            barCheckMail.Click += barCheckMail_Click;
            barButtons.Children.Add(barCheckMail);

            // The tab control goes to column 1, the star column, so it takes whatever width the
            // side bar leaves.
            ContentBar = new TabControl();
            Grid.SetColumn(ContentBar, 1);
            MainFrame.Children.Add(ContentBar);

            // Each view is built before it is wrapped. WorkTable and NavigationRoot are read when
            // the TabItem is created, so building them afterwards would leave the tabs with null
            // content. The mail view is tab 0 and contacts is tab 1.
            BuildWorkTable();
            ContentBar.Items.Add(new TabItem { Content = WorkTable });

            BuildContactsView();
            ContentBar.Items.Add(new TabItem { Content = NavigationRoot });
        }

        /// <summary>
        /// Fills the first side-bar section with a vertical stack of three expanders: search
        /// folders, mail folders and RSS feeds. Each expander holds a Telerik tree with its own
        /// context menu.
        /// </summary>
        private void BuildFoldersSection()
        {
            tabFolders = new dp.OutlookSection();
            // mailfolders_PreviewMouseDown is attached to the section and to all three trees.
            // PreviewMouseDown tunnels from the outer element inward, so one click can reach the
            // handler more than once with different senders unless an earlier call sets Handled.
            tabFolders.PreviewMouseDown += mailfolders_PreviewMouseDown;
            AddTo(bar, tabFolders);

            StackPanel folderPanel = new StackPanel();
            AddTo(tabFolders, folderPanel);

            sfBar = new dp.OdcExpander();
            folderPanel.Children.Add(sfBar);

            searchfolders = new tk.RadTreeView();
            searchfolders.PreviewMouseDown += mailfolders_PreviewMouseDown;
            AddTo(sfBar, searchfolders);

            // Telerik's attached SetContextMenu ties the menu to the tree, and the menu is then
            // filled item by item below.
            SFcontextMenu = new tk.RadContextMenu();
            tk.RadContextMenu.SetContextMenu(searchfolders, SFcontextMenu);

            cmNewMessage2 = new tk.RadMenuItem();
            cmNewMessage2.Click += cmNewMessage2_Click;
            SFcontextMenu.Items.Add(cmNewMessage2);

            sfSendReceive = new tk.RadMenuItem();
            sfSendReceive.Click += mSendReceive_Click;
            SFcontextMenu.Items.Add(sfSendReceive);

            // sfNew is bound to mFind_Click, the handler of the ribbon Find button.
            sfNew = new tk.RadMenuItem();
            sfNew.Click += mFind_Click;
            SFcontextMenu.Items.Add(sfNew);

            sfDelete = new tk.RadMenuItem();
            sfDelete.Click += sfDelete_Click;
            SFcontextMenu.Items.Add(sfDelete);

            sfEdit = new tk.RadMenuItem();
            sfEdit.Click += sfEdit_Click;
            SFcontextMenu.Items.Add(sfEdit);

            // Delete-messages and export-messages reuse the mail-folder menu's handlers, so those
            // handlers serve both trees.
            sfDeleteMessages = new tk.RadMenuItem();
            sfDeleteMessages.Click += fldDeleteMessages_Click;
            SFcontextMenu.Items.Add(sfDeleteMessages);

            // sfExport has no Click handler; it only opens the nested export-messages item.
            sfExport = new tk.RadMenuItem();
            SFcontextMenu.Items.Add(sfExport);

            sfExportMessages = new tk.RadMenuItem();
            sfExportMessages.Click += fldExportMessages_Click;
            sfExport.Items.Add(sfExportMessages);

            mbBar = new dp.OdcExpander();
            folderPanel.Children.Add(mbBar);

            mailfolders = new tk.RadTreeView();
            mailfolders.PreviewMouseDown += mailfolders_PreviewMouseDown;
            AddTo(mbBar, mailfolders);

            contextMenu = new tk.RadContextMenu();
            tk.RadContextMenu.SetContextMenu(mailfolders, contextMenu);

            cmNewMessage = new tk.RadMenuItem();
            cmNewMessage.Click += cmNewMessage_Click;
            contextMenu.Items.Add(cmNewMessage);

            // The two view-style items are locals, so no field exists to show, hide or rename them
            // later.
            tk.RadMenuItem viewStyle1 = new tk.RadMenuItem();
            viewStyle1.Click += mbViewStyle1;
            contextMenu.Items.Add(viewStyle1);

            tk.RadMenuItem viewStyle2 = new tk.RadMenuItem();
            viewStyle2.Click += mbViewStyle2;
            contextMenu.Items.Add(viewStyle2);

            fldSendReceive = new tk.RadMenuItem();
            fldSendReceive.Click += fldSendReceive_Click;
            contextMenu.Items.Add(fldSendReceive);

            // Separators in this menu are RadMenuItems with IsSeparator set, not WPF Separator
            // elements, and they are kept in fields.
            fldSeparator33 = new tk.RadMenuItem();
            fldSeparator33.IsSeparator = true;
            contextMenu.Items.Add(fldSeparator33);

            // Re-receive reuses mSendReceive5_Click, the handler of the fifth item on the ribbon's
            // send/receive split button.
            fldReReceive = new tk.RadMenuItem();
            fldReReceive.Click += mSendReceive5_Click;
            contextMenu.Items.Add(fldReReceive);

            fldRepareMessages = new tk.RadMenuItem();
            fldRepareMessages.Click += fldRepareMessages_Click;
            contextMenu.Items.Add(fldRepareMessages);

            fldSeparator3 = new tk.RadMenuItem();
            fldSeparator3.IsSeparator = true;
            contextMenu.Items.Add(fldSeparator3);

            // Like sfNew in the search-folder menu, this item opens mFind_Click.
            sfNewInMB = new tk.RadMenuItem();
            sfNewInMB.Click += mFind_Click;
            contextMenu.Items.Add(sfNewInMB);

            fldSeparator5 = new tk.RadMenuItem();
            fldSeparator5.IsSeparator = true;
            contextMenu.Items.Add(fldSeparator5);

            fldNew = new tk.RadMenuItem();
            fldNew.Click += fldNew_Click;
            contextMenu.Items.Add(fldNew);

            fldDelete = new tk.RadMenuItem();
            fldDelete.Click += fldDelete_Click;
            contextMenu.Items.Add(fldDelete);

            fldEdit = new tk.RadMenuItem();
            fldEdit.Click += fldEdit_Click;
            contextMenu.Items.Add(fldEdit);

            fldInfo = new tk.RadMenuItem();
            fldInfo.Click += fldInfo_Click;
            contextMenu.Items.Add(fldInfo);

            fldSeparator4 = new tk.RadMenuItem();
            fldSeparator4.IsSeparator = true;
            contextMenu.Items.Add(fldSeparator4);

            fldDeleteMessages = new tk.RadMenuItem();
            fldDeleteMessages.Click += fldDeleteMessages_Click;
            contextMenu.Items.Add(fldDeleteMessages);

            // fldExport and fldImport are submenu parents with no Click of their own; the actions
            // sit on their nested items.
            fldExport = new tk.RadMenuItem();
            contextMenu.Items.Add(fldExport);

            fldExportMessages = new tk.RadMenuItem();
            fldExportMessages.Click += fldExportMessages_Click;
            fldExport.Items.Add(fldExportMessages);

            fldImport = new tk.RadMenuItem();
            contextMenu.Items.Add(fldImport);

            fldImportMessages = new tk.RadMenuItem();
            fldImportMessages.Click += fldImportMessages_Click;
            fldImport.Items.Add(fldImportMessages);

            fldSeparator2 = new tk.RadMenuItem();
            fldSeparator2.IsSeparator = true;
            contextMenu.Items.Add(fldSeparator2);

            fldRulesMailBox = new tk.RadMenuItem();
            fldRulesMailBox.Click += fldRulesMailBox_Click;
            contextMenu.Items.Add(fldRulesMailBox);

            fldAdjustMailBox = new tk.RadMenuItem();
            fldAdjustMailBox.Click += fldAdjustMailBox_Click;
            contextMenu.Items.Add(fldAdjustMailBox);

            // Third expander: the RSS feed tree, sharing the same PreviewMouseDown handler as the
            // two folder trees.
            rssBar = new dp.OdcExpander();
            folderPanel.Children.Add(rssBar);

            rssNews = new tk.RadTreeView();
            rssNews.PreviewMouseDown += mailfolders_PreviewMouseDown;
            AddTo(rssBar, rssNews);

            RsscontextMenu = new tk.RadContextMenu();
            tk.RadContextMenu.SetContextMenu(rssNews, RsscontextMenu);

            // The RSS new, edit and delete items reuse the ribbon RSS buttons' handlers; only
            // update has a handler of its own.
            cmRssUpdate = new tk.RadMenuItem();
            cmRssUpdate.Click += cmRssUpdate_Click;
            RsscontextMenu.Items.Add(cmRssUpdate);

            cmRssNew = new tk.RadMenuItem();
            cmRssNew.Click += mRssAdd_Click;
            RsscontextMenu.Items.Add(cmRssNew);

            cmRssEdit = new tk.RadMenuItem();
            cmRssEdit.Click += mRssEdit_Click;
            RsscontextMenu.Items.Add(cmRssEdit);

            cmRssDelete = new tk.RadMenuItem();
            cmRssDelete.Click += mRssRemove_Click;
            RsscontextMenu.Items.Add(cmRssDelete);
        }

        /// <summary>
        /// Fills the second side-bar section with two stacked trees: MyAddressBook, holding one
        /// fixed profile item, and MyAddressBookGroups for contact groups.
        /// </summary>
        private void BuildAddressBookSection()
        {
            dp.OutlookSection addressBookSection = new dp.OutlookSection();
            AddTo(bar, addressBookSection);

            st4 = new StackPanel();
            AddTo(addressBookSection, st4);

            MyAddressBook = new tk.RadTreeView();
            st4.Children.Add(MyAddressBook);

            // The profile item is a single entry added directly rather than bound from data, and
            // it handles both Selected and PreviewMouseDown.
            abook_profile = new tk.RadTreeViewItem();
            abook_profile.Selected += abook_Selected;
            abook_profile.PreviewMouseDown += abook_PreviewMouseDown;
            MyAddressBook.Items.Add(abook_profile);

            // The group tree handles key down and up, selection changes and preview mouse down.
            // Its context menu reuses the handlers of the Contacts tab's group buttons.
            MyAddressBookGroups = new tk.RadTreeView();
            MyAddressBookGroups.KeyDown += MyAddressBookGroups_KeyDown;
            MyAddressBookGroups.KeyUp += MyAddressBookGroups_KeyUp;
            MyAddressBookGroups.SelectionChanged += MyAddressBookGroups_SelectionChanged;
            MyAddressBookGroups.PreviewMouseDown += MyAddressBookGroups_PreviewMouseDown;
            st4.Children.Add(MyAddressBookGroups);

            tk.RadContextMenu groupsMenu = new tk.RadContextMenu();
            tk.RadContextMenu.SetContextMenu(MyAddressBookGroups, groupsMenu);

            cmNewContactGroup = new tk.RadMenuItem();
            cmNewContactGroup.Click += mNewContactGroup_Click;
            groupsMenu.Items.Add(cmNewContactGroup);

            cmDeleteContactGroup = new tk.RadMenuItem();
            cmDeleteContactGroup.Click += mDeleteContactGroup_Click;
            groupsMenu.Items.Add(cmDeleteContactGroup);
        }

        #endregion

        #region Work Table

        /// <summary>
        /// Builds the mail tab: a 2×2 grid whose row and column definitions are kept in fields so
        /// other code can resize them. It holds the mail list, two splitters and the preview grid.
        /// </summary>
        private void BuildWorkTable()
        {
            WorkTable = new Grid();
            WorkTable.SizeChanged += WorkTable_SizeChanged;

            // The definitions keep their default star sizes, so until changed each row and column
            // takes half. None of the children below sets Grid.Row or Grid.Column, so at build
            // time all of them sit in cell (0,0).
            WorkTableR1 = new RowDefinition();
            WorkTable.RowDefinitions.Add(WorkTableR1);
            WorkTableR2 = new RowDefinition();
            WorkTable.RowDefinitions.Add(WorkTableR2);
            WorkTableC1 = new ColumnDefinition();
            WorkTable.ColumnDefinitions.Add(WorkTableC1);
            WorkTableC2 = new ColumnDefinition();
            WorkTable.ColumnDefinitions.Add(WorkTableC2);

            // Inside dp2 the header is docked to the top. myListView, added last, fills the
            // remaining space because DockPanel's LastChildFill defaults to true.
            dp2 = new DockPanel();
            WorkTable.Children.Add(dp2);

            MailsHeader = new DockPanel();
            DockPanel.SetDock(MailsHeader, Dock.Top);
            dp2.Children.Add(MailsHeader);

            imgFolder = new Image();
            MailsHeader.Children.Add(imgFolder);

            myListView_Header = new TextBlock();
            MailsHeader.Children.Add(myListView_Header);

            // The two maximise buttons are locals with separate handlers. In MailsHeader they take
            // the default left dock, and the last of them fills the header's remaining width.
            dp.RibbonButton maxTable1 = new dp.RibbonButton();
            maxTable1.Click += maxWTable1_Click;
            MailsHeader.Children.Add(maxTable1);

            dp.RibbonButton maxTable2 = new dp.RibbonButton();
            maxTable2.Click += maxWTable2_Click;
            MailsHeader.Children.Add(maxTable2);

            // The mail list control. Its GridView and context menu are built by the two helpers
            // called next, and each is assigned only after its helper has set MailTable or
            // MailContextMenu.
            myListView = new MailDragDropManager();
            dp2.Children.Add(myListView);

            BuildMailTable();
            myListView.View = MailTable;

            BuildMailContextMenu();
            myListView.ContextMenu = MailContextMenu;

            // Both splitters share GridSplitter_DragDelta; sender tells the handler whether the
            // column splitter or the row splitter moved.
            WortTableCSplitter = new GridSplitter();
            WortTableCSplitter.DragDelta += GridSplitter_DragDelta;
            WorkTable.Children.Add(WortTableCSplitter);

            WortTableRSplitter = new GridSplitter();
            WortTableRSplitter.DragDelta += GridSplitter_DragDelta;
            WorkTable.Children.Add(WortTableRSplitter);

            // BuildPreview creates prvBar, so it must run before prvBar is added. Adding it last
            // draws it above the list and the splitters while they share a cell.
            BuildPreview();
            WorkTable.Children.Add(prvBar);
        }

        /// <summary>
        /// Twelve columns in display order: importance, flag, type, attachment, from, to, subject,
        /// file, received, size, mailbox, folder. Received, for example, is index 8. Every column
        /// and header is kept in a field so it can be changed elsewhere.
        /// </summary>
        private void BuildMailTable()
        {
            MailTable = new GridView();

            colImp = new GridViewColumn();
            colHImp = new GridViewColumnHeader();
            colHImp.Click += SortClick;
            colImp.Header = colHImp;
            MailTable.Columns.Add(colImp);

            colFlag = new GridViewColumn();
            colHFlag = new GridViewColumnHeader();
            colHFlag.Click += SortClick;
            colFlag.Header = colHFlag;
            MailTable.Columns.Add(colFlag);

            colType = new GridViewColumn();
            colHType = new GridViewColumnHeader();
            colHType.Click += SortClick;
            colType.Header = colHType;
            MailTable.Columns.Add(colType);

            colAtt = new GridViewColumn();
            colHAtt = new GridViewColumnHeader();
            colHAtt.Click += SortClick;
            colAtt.Header = colHAtt;
            MailTable.Columns.Add(colAtt);

            colFrom = new GridViewColumn();
            colHFrom = new GridViewColumnHeader();
            colHFrom.Click += SortClick;
            colFrom.Header = colHFrom;
            MailTable.Columns.Add(colFrom);

            colTo = new GridViewColumn();
            colHTo = new GridViewColumnHeader();
            colHTo.Click += SortClick;
            colTo.Header = colHTo;
            MailTable.Columns.Add(colTo);

            colSubject = new GridViewColumn();
            colHSubject = new GridViewColumnHeader();
            colHSubject.Click += SortClick;
            colSubject.Header = colHSubject;
            MailTable.Columns.Add(colSubject);

            colFile = new GridViewColumn();
            colHFile = new GridViewColumnHeader();
            colHFile.Click += SortClick;
            colFile.Header = colHFile;
            MailTable.Columns.Add(colFile);

            colReceived = new GridViewColumn();
            colHReceived = new GridViewColumnHeader();
            colHReceived.Click += SortClick;
            colReceived.Header = colHReceived;
            MailTable.Columns.Add(colReceived);

            // The size header is the only one not wired to SortClick, so clicking it triggers no
            // sort through this code. The other eleven share SortClick and are told apart by
            // sender.
            colFSize = new GridViewColumn();
            colHFSize = new GridViewColumnHeader();
            colFSize.Header = colHFSize;
            MailTable.Columns.Add(colFSize);

            colMailBox = new GridViewColumn();
            colHMailBox = new GridViewColumnHeader();
            colHMailBox.Click += SortClick;
            colMailBox.Header = colHMailBox;
            MailTable.Columns.Add(colMailBox);

            colFolderName = new GridViewColumn();
            colHFolderName = new GridViewColumnHeader();
            colHFolderName.Click += SortClick;
            colFolderName.Header = colHFolderName;
            MailTable.Columns.Add(colFolderName);
        }

        /// <summary>
        /// Builds the mail list's right-click menu. Most items reuse ribbon handlers (open, reply,
        /// reply all, redirect, print, delete, save, save contact, header, spam), so changing one
        /// of those handlers affects both entry points.
        /// </summary>
        private void BuildMailContextMenu()
        {
            MailContextMenu = new ContextMenu();

            mcOpenMail = new MenuItem();
            mcOpenMail.Click += mOpenMail_Click;
            MailContextMenu.Items.Add(mcOpenMail);

            mcReply = new MenuItem();
            mcReply.Click += mReply_Click;
            MailContextMenu.Items.Add(mcReply);

            mcReplyAll = new MenuItem();
            mcReplyAll.Click += mReplyAll_Click;
            MailContextMenu.Items.Add(mcReplyAll);

            // Forward here goes to Bforward_Click directly, while the ribbon's forward goes
            // through its split button's three items.
            mcForward = new MenuItem();
            mcForward.Click += Bforward_Click;
            MailContextMenu.Items.Add(mcForward);

            mcRedirect2 = new MenuItem();
            mcRedirect2.Click += mRedirect2_Click;
            MailContextMenu.Items.Add(mcRedirect2);

            mcRename = new MenuItem();
            mcRename.Click += mcRename_Click;
            MailContextMenu.Items.Add(mcRename);

            // There are two search items: mcSearchMails2 shares mFindMailsFrom2_Click with the
            // ribbon's contact-messages button, and mcSearchMails uses mFindMailsFrom_Click.
            mcSearchMails2 = new MenuItem();
            mcSearchMails2.Click += mFindMailsFrom2_Click;
            MailContextMenu.Items.Add(mcSearchMails2);

            mcSearchMails = new MenuItem();
            mcSearchMails.Click += mFindMailsFrom_Click;
            MailContextMenu.Items.Add(mcSearchMails);

            mcMoveToFolder = new MenuItem();
            mcMoveToFolder.Click += mcMoveToFolder_Click;
            MailContextMenu.Items.Add(mcMoveToFolder);

            mcPrint = new MenuItem();
            mcPrint.Click += mPrint_Click;
            MailContextMenu.Items.Add(mcPrint);

            mcDelete = new MenuItem();
            mcDelete.Click += mDelete_Click;
            MailContextMenu.Items.Add(mcDelete);

            mcSave = new MenuItem();
            mcSave.Click += mSave_Click;
            MailContextMenu.Items.Add(mcSave);

            mcSaveContact = new MenuItem();
            mcSaveContact.Click += mSaveContact_Click;
            MailContextMenu.Items.Add(mcSaveContact);

            // Save attachments also backs the preview pane's save-all button.
            mcSaveAttachments = new MenuItem();
            mcSaveAttachments.Click += mSaveAttachments_Click;
            MailContextMenu.Items.Add(mcSaveAttachments);

            mcMailHeader = new MenuItem();
            mcMailHeader.Click += mMailHeader_Click;
            MailContextMenu.Items.Add(mcMailHeader);

            // Mark-as is a submenu parent without a handler. Its read, unread, important and
            // not-important entries are locals; only the spam pair is kept in fields.
            mcMarkAs = new MenuItem();
            MailContextMenu.Items.Add(mcMarkAs);

            MenuItem markRead = new MenuItem();
            markRead.Click += mMarkAsRead;
            mcMarkAs.Items.Add(markRead);

            MenuItem markUnread = new MenuItem();
            markUnread.Click += mMarkAsUnRead;
            mcMarkAs.Items.Add(markUnread);

            mcSpam = new MenuItem();
            mcSpam.Click += mSpam_Click;
            mcMarkAs.Items.Add(mcSpam);

            mcNotSpam = new MenuItem();
            mcNotSpam.Click += mNotSpam_Click;
            mcMarkAs.Items.Add(mcNotSpam);

            MenuItem markImportant = new MenuItem();
            markImportant.Click += mMarkAsImp;
            mcMarkAs.Items.Add(markImportant);

            MenuItem markNotImportant = new MenuItem();
            markNotImportant.Click += mMarkAsImpNo;
            mcMarkAs.Items.Add(markNotImportant);

            mcSelectAll = new MenuItem();
            mcSelectAll.Click += mSelectAll_Click;
            MailContextMenu.Items.Add(mcSelectAll);

            // A WPF Separator here, unlike the RadMenuItem separators in the folder menus. It is
            // kept in a field together with the check-fields item that follows it.
            spCheckFields = new Separator();
            MailContextMenu.Items.Add(spCheckFields);

            mcCheckFields = new MenuItem();
            mcCheckFields.Click += mCheckFields_Click;
            MailContextMenu.Items.Add(mcCheckFields);
        }

        #endregion

        #region Mail Preview

        /// <summary>
        /// Builds the preview grid: a header frame with date, from, to and subject, and a message
        /// frame with the attachment list, the message area and a quick-reply strip.
        /// </summary>
        private void BuildPreview()
        {
            prvBar = new Grid();

            // headerFrame and messageFrame get no row in prvBar, which has no definitions, so as
            // built here both occupy its single cell.
            Grid headerFrame = new Grid();
            prvBar.Children.Add(headerFrame);

            // Three rows and one column, all stored in fields. The four header text boxes get no
            // Grid position here.
            HeaderFrameR1 = new RowDefinition();
            headerFrame.RowDefinitions.Add(HeaderFrameR1);
            HeaderFrameR2 = new RowDefinition();
            headerFrame.RowDefinitions.Add(HeaderFrameR2);
            HeaderFrameR3 = new RowDefinition();
            headerFrame.RowDefinitions.Add(HeaderFrameR3);
            PhotoColumn = new ColumnDefinition();
            headerFrame.ColumnDefinitions.Add(PhotoColumn);

            // All four header boxes share UserPhoto_MouseDown, so that handler sees any of them as
            // sender.
            hDate = new TextBox();
            hDate.MouseDown += UserPhoto_MouseDown;
            headerFrame.Children.Add(hDate);

            hFrom = new TextBox();
            hFrom.MouseDown += UserPhoto_MouseDown;
            headerFrame.Children.Add(hFrom);

            hTo = new TextBox();
            hTo.MouseDown += UserPhoto_MouseDown;
            headerFrame.Children.Add(hTo);

            hSubject = new TextBox();
            hSubject.MouseDown += UserPhoto_MouseDown;
            headerFrame.Children.Add(hSubject);

            Grid messageFrame = new Grid();
            prvBar.Children.Add(messageFrame);

            // Columns are added C2 first, then C1, so MainFrameC2 is column index 0 and
            // MainFrameC1 is index 1. Any Grid.Column set on messageFrame's children has to use
            // those indices, not the digits in the names.
            MainFrameC2 = new ColumnDefinition();
            messageFrame.ColumnDefinitions.Add(MainFrameC2);
            MainFrameC1 = new ColumnDefinition();
            messageFrame.ColumnDefinitions.Add(MainFrameC1);

            AttList = new Grid();
            messageFrame.Children.Add(AttList);

            AttListMenu = new Grid();
            AttList.Children.Add(AttListMenu);

            // Each attachment button's content is a separate TextBlock kept in a field, so its
            // caption can change without replacing the button's content.
            btnAttOpenAll = new Button();
            btnAttOpenAll.Click += btnAttOpenAll_Click;
            capAttOpenAll = new TextBlock();
            btnAttOpenAll.Content = capAttOpenAll;
            AttListMenu.Children.Add(btnAttOpenAll);

            // The save-all button reuses mSaveAttachments_Click from the mail context menu.
            btnAttSaveAll = new Button();
            btnAttSaveAll.Click += mSaveAttachments_Click;
            capAttSaveAll = new TextBlock();
            btnAttSaveAll.Content = capAttSaveAll;
            AttListMenu.Children.Add(btnAttSaveAll);

            btnAttPrintAll = new Button();
            btnAttPrintAll.Click += btnAttPrintAll_Click;
            capAttPrintAll = new TextBlock();
            btnAttPrintAll.Content = capAttPrintAll;
            AttListMenu.Children.Add(btnAttPrintAll);

            AttListContent = new Grid();
            AttList.Children.Add(AttListContent);

            prvMailMessage = new Grid();
            messageFrame.Children.Add(prvMailMessage);

            // The message area holds the HTML host panel, a splitter and the reply strip, all in
            // prvMailMessage's single cell as built here.
            prvHTMLMessage = new DockPanel();
            prvMailMessage.Children.Add(prvHTMLMessage);

            Splitter3 = new GridSplitter();
            prvMailMessage.Children.Add(Splitter3);

            // The Border handles MouseDown on its own, apart from the controls inside it.
            Border replyBorder = new Border();
            replyBorder.MouseDown += Border_MouseDown;
            prvMailMessage.Children.Add(replyBorder);

            DockPanel replyPanel = new DockPanel();
            replyBorder.Child = replyPanel;

            QuickReply = new Button();
            QuickReply.Click += QuickReply_Click;
            replyPanel.Children.Add(QuickReply);

            // An Image has no Click event, so the microphone icon uses MouseDown instead. The
            // relative URI is resolved against the application's resources when the bitmap loads,
            // and Width and Height fix the display at 24×24 device-independent units whatever the
            // bitmap's pixel size.
            VoiceReply = new Image { Source = new BitmapImage(new Uri("/graphics/mic16.png", UriKind.Relative)), Width = 24, Height = 24 };
            VoiceReply.MouseDown += VoiceReply_Click;
            replyPanel.Children.Add(VoiceReply);

            // Added last, the reply text box fills the rest of the strip through LastChildFill.
            // PreviewKeyDown tunnels, so richText_PreviewKeyDown sees each key before the TextBox
            // itself processes it.
            richText = new TextBox();
            richText.PreviewKeyDown += richText_PreviewKeyDown;
            replyPanel.Children.Add(richText);
        }

        #endregion

        #region Contacts

        /// <summary>
        /// Builds the contacts tab: a header with a title, a filter box and list/grid view
        /// switches, above a grid holding the contact list.
        /// </summary>
        private void BuildContactsView()
        {
            NavigationRoot = new DockPanel();

            ContactsHeader = new DockPanel();
            DockPanel.SetDock(ContactsHeader, Dock.Top);
            NavigationRoot.Children.Add(ContactsHeader);

            myContacts_Header = new TextBlock();
            ContactsHeader.Children.Add(myContacts_Header);

            // TextChanged fires on every edit, so _FilterWordwheel runs once per keystroke or
            // paste.
            _wordwheel = new TextBox();
            _wordwheel.TextChanged += _FilterWordwheel;
            ContactsHeader.Children.Add(_wordwheel);

            // The view switches show images kept in fields, so their icons can be swapped while
            // the buttons themselves stay local.
            dp.RibbonButton viewListButton = new dp.RibbonButton();
            viewListButton.Click += ContactsViewList_Click;
            iContactsViewList = new Image();
            viewListButton.Content = iContactsViewList;
            ContactsHeader.Children.Add(viewListButton);

            dp.RibbonButton viewGridButton = new dp.RibbonButton();
            viewGridButton.Click += ContactsViewGrid_Click;
            iContactsViewGrid = new Image();
            viewGridButton.Content = iContactsViewGrid;
            ContactsHeader.Children.Add(viewGridButton);

            // cntCol is added last to NavigationRoot, so it fills the space below the docked
            // header.
            cntCol = new Grid();
            NavigationRoot.Children.Add(cntCol);

            _contactPanel = new ContactDragDropManager();
            cntCol.Children.Add(_contactPanel);

            ContactContextMenu = new ContextMenu();
            _contactPanel.ContextMenu = ContactContextMenu;

            // Most items reuse Contacts-tab handlers (mail to a contact or group, new, delete,
            // open). Only the certificates item is kept in a field.
            MenuItem contactMail = new MenuItem();
            contactMail.Click += mContactMail_Click;
            ContactContextMenu.Items.Add(contactMail);

            MenuItem contactMails2 = new MenuItem();
            contactMails2.Click += mContactMails2_Click;
            ContactContextMenu.Items.Add(contactMails2);

            MenuItem newContact = new MenuItem();
            newContact.Click += _OnNewContact;
            ContactContextMenu.Items.Add(newContact);

            MenuItem deleteContact = new MenuItem();
            deleteContact.Click += _OnDelete;
            ContactContextMenu.Items.Add(deleteContact);

            MenuItem selectAllContacts = new MenuItem();
            selectAllContacts.Click += mSelectAllContacts;
            ContactContextMenu.Items.Add(selectAllContacts);

            MenuItem groupMail = new MenuItem();
            groupMail.Click += mGroupMail_Click;
            ContactContextMenu.Items.Add(groupMail);

            MenuItem contactMails = new MenuItem();
            contactMails.Click += mContactMails_Click;
            ContactContextMenu.Items.Add(contactMails);

            mContactsCerts = new MenuItem();
            mContactsCerts.Click += mContactsCerts_Click;
            ContactContextMenu.Items.Add(mContactsCerts);

            MenuItem openContact = new MenuItem();
            openContact.Click += _OnOpenContact;
            ContactContextMenu.Items.Add(openContact);
        }

        #endregion

        /// <summary>
        /// Quick-access bar: a horizontal stack added last to LayoutRoot with no row set, so it
        /// sits in row 0 and draws above the dialog strip there.
        /// </summary>
        private void BuildQuickAccess()
        {
            StackPanel quickAccess = new StackPanel();
            quickAccess.Orientation = Orientation.Horizontal;
            LayoutRoot.Children.Add(quickAccess);

            // Uses the same handler as the first item of the ribbon's send/receive split button.
            Bsendreceive = new dp.RibbonButton();
            Bsendreceive.Click += mSendReceive_Click;
            quickAccess.Children.Add(Bsendreceive);

            // tNew mirrors the ribbon's mNew and shares all four of its mouse and popup handlers.
            // It adds a fourth item for a new contact, and all four items share
            // RibbonSplitButton_Click.
            tNew = new dp.RibbonSplitButton();
            tNew.PopupOpened += RibbonSplitButton_PopupOpened;
            tNew.PopupClosed += RibbonSplitButton_PopupClosed;
            tNew.MouseLeftButtonUp += RibbonSplitButton_MouseLeftButtonUp;
            tNew.MouseLeftButtonDown += mNew_MouseLeftButtonDown;
            quickAccess.Children.Add(tNew);

            tNewMessage = new dp.RibbonMenuItem();
            tNewMessage.Click += RibbonSplitButton_Click;
            AddTo(tNew, tNewMessage);

            tNewMessageText = new dp.RibbonMenuItem();
            tNewMessageText.Click += RibbonSplitButton_Click;
            AddTo(tNew, tNewMessageText);

            tNewMessageWord = new dp.RibbonMenuItem();
            tNewMessageWord.Click += RibbonSplitButton_Click;
            AddTo(tNew, tNewMessageWord);

            tNewContact = new dp.RibbonMenuItem();
            tNewContact.Click += RibbonSplitButton_Click;
            AddTo(tNew, tNewContact);

            // mHelp uses help_Click, not the Help command binding set up in BuildLayout, so
            // pressing F1 and clicking this button run different handlers.
            mHelp = new dp.RibbonButton();
            mHelp.Click += help_Click;
            quickAccess.Children.Add(mHelp);
        }
    }
}
