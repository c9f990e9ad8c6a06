/*
 * Swaps the main window's ribbon, menu and gallery icons between the built-in default set and
 * alternate icon folders, and handles a few ribbon and menu events. OpenThemeIcons first picks a
 * path for each command's small and large image. When the set name contains "iconset" but is not
 * "iconset1", it uses one file per command under a folder named after the set. It then ticks the
 * matching menu item and loads the images through App.URLToBitmapImage from pack URIs, with many
 * controls reusing a bitmap already loaded for another control, so the order of assignments
 * matters. The auto-hide handlers toggle ribbon minimizing and the diagnostic panel and record the
 * choice in App.AutoHide as a string, while the certificate and LDAP import handlers only show a
 * restriction message.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Media;
using System.Net.Sockets;
using System.Security.Permissions;
using System.Security.Policy;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using DP_WPF.Controls;
using System.Windows.Threading;

namespace PridaTix
{
    /// <summary>
    /// Interaction logic for MainForm.xaml
    /// </summary>
    public partial class MainForm : Window
    {
        /// <summary>
        /// Applies the icon set named by IconSet to every listed ribbon, menu and gallery item of
        /// the window. The whole body runs inside one try, so a null IconSet or App.Theme_Icons, or
        /// any failure while loading, ends in the catch. Calls for the set already in use do
        /// nothing.
        /// </summary>
        public void OpenThemeIcons(string IconSet)
        {
            try
            {
                // Compares lowercased forms, so "IconSet2" and "iconset2" count as the same set
                // and the early return skips reloading. The new name is written on the next line,
                // before any loading starts. A repeat call with the same name therefore returns
                // here even if the previous call stopped in the catch part way through.
                if (IconSet.ToLower() == App.Theme_Icons.ToLower()) return;
                App.Theme_Icons = IconSet;
                string packUriPrefix = "pack://application:,,,/"; // начало URI изображения тулбар
                // пути расположения иконок по умолчанию - "iconset1" - встроено в сборку
                string sendreceive16 = "graphics/sendreceive16.png";
                string sendreceive32 = "graphics/sendreceive32.png";
                string new16 = "graphics/mnew16.png";
                string new32 = "graphics/mnew32.png";
                string reply16 = "graphics/reply16.png";
                string reply32 = "graphics/reply32.png";
                string forward16 = "graphics/forward16.png";
                string forward32 = "graphics/forward32.png";
                string find16 = "img/search16.png";
                string find32 = "img/search32.png";
                // Both sizes of this item name the same file, as do the default mailbox, import
                // and export pairs further down.
                string ContactMessages16 = @"graphics/ContactMessages.png";
                string ContactMessages32 = @"graphics/ContactMessages.png";
                string print16 = "graphics/print16.png";
                string print32 = "graphics/print32.png";
                string delete16 = "img/delete16.png";
                string delete32 = "img/delete32.png";
                string open16 = "graphics/mail16.png";
                string open32 = "graphics/mail32.png";
                string AddContact16 = @"Images/PridaTix/vcard_new.png";
                string AddContact32 = @"Images/PridaTix/vcard_new32.png";
                string save16 = "img/save16.png";
                string save32 = "img/save32.png";
                string header16 = "graphics/code16.png";
                string header32 = "graphics/code32.png";
                string spam16 = "graphics/spam16.png";
                string spam32 = "graphics/spam32.png";
                string notspam16 = "graphics/notspam16.png";
                string notspam32 = "graphics/notspam32.png";
                string AddNewContact16 = @"Images/PridaTix/vcard_new.png";
                string AddNewContact32 = @"Images/PridaTix/vcard_new32.png";
                string OpenContact16 = @"Images/PridaTix/vcard.gif";
                string OpenContact32 = @"Images/PridaTix/vcard32.png";
                string DeleteContact16 = @"Images/PridaTix/vcard_delete.png";
                string DeleteContact32 = @"Images/PridaTix/vcard_delete32.png";
                string NewContactGroup16 = @"Images/PridaTix/vcard_group.png";
                string NewContactGroup32 = @"Images/PridaTix/vcard_group32.png";
                string DeleteContactGroup16 = @"Images/PridaTix/vcard_group_delete.png";
                string DeleteContactGroup32 = @"Images/PridaTix/vcard_group_delete32.png";
                string ImportContacts16 = @"Images/PridaTix/vcard_import.png";
                string ImportContacts32 = @"Images/PridaTix/vcard_import32.png";
                string ExportContacts16 = @"Images/PridaTix/vcard_export.png";
                string ExportContacts32 = @"Images/PridaTix/vcard_export32.png";
                string userinfo16 = "graphics/userinfo16.png";
                string userinfo32 = "graphics/userinfo32.png";
                string setup16 = "graphics/setup16.png";
                string setup32 = "graphics/setup32.png";
                string transpform16 = "graphics/TranspForm16.png";
                string transpform32 = "graphics/TranspForm32.png";
                string crypt16 = "graphics/diocrypt16.png";
                string crypt32 = "graphics/diocrypt32.png";
                string theme16 = "graphics/theme16.png";
                string theme32 = "graphics/theme32.png";
                string mailbox16 = "graphics/mailbox32.png";
                string mailbox32 = "graphics/mailbox32.png";
                string removemailbox16 = "graphics/removemailbox16.png";
                string removemailbox32 = "graphics/removemailbox32.png";
                string stamp16 = "graphics/stamp16.png";
                string stamp32 = "graphics/stamp32.png";
                string rules16 = "graphics/rules16.png";
                string rules32 = "graphics/rules32.png";
                string scanfolders16 = "graphics/ScanFolders16.png";
                string scanfolders32 = "graphics/ScanFolders32.png";
                string preview16 = "graphics/preview16.png";
                string preview32 = "graphics/preview32.png";
                // The three preview-layout entries are menu items with a single Image, so only a
                // small path exists for them.
                string prv_right16 = "graphics/prv_right16.png";
                string prv_bottom16 = "graphics/prv_bottom16.png";
                string prv_none16 = "graphics/prv_none16.png";
                string rssadd16 = "graphics/rssadd16.png";
                string rssadd32 = "graphics/rssadd32.png";
                string rssedit16 = "graphics/rssedit16.png";
                string rssedit32 = "graphics/rssedit32.png";
                string rssremove16 = "graphics/rssremove16.png";
                string rssremove32 = "graphics/rssremove32.png";
                string import16 = "graphics/import256.png";
                string import32 = "graphics/import256.png";
                string export16 = "graphics/export256.png";
                string export32 = "graphics/export256.png";
                string sound16 = "graphics/mic16.png";
                string sound32 = "graphics/mic32.png";
                string video16 = "graphics/videocall16.png";
                string video32 = "graphics/videocall32.png";
                string note16 = "graphics/note16.png";
                string note32 = "graphics/note32.png";
                // In the default set the notes delete entry uses the same file as delete16.
                string delete_notes16 = "img/delete16.png";
                // The book and help entries have only a 32-suffixed path; the loading code assigns
                // that one path to both the small and the large image of each entry.
                string book32 = "graphics/book32.gif";
                string baloon_help32 = "graphics/help_interface32.png";
                string mailbox_help32 = "graphics/help_mailbox32.png";
                string transport_help32 = "graphics/help_mail32.png";
                string folders_help32 = "graphics/help_folder32.png";
                string antispam_help32 = "graphics/help_spam32.png";
                string crypto_help32 = "graphics/help_crypt32.png";
                string addressbook_help32 = "graphics/help_addressbook32.png";
                // These three are not locals but members of the window, so the signal paths chosen
                // here remain after the call and are already set when DiagStateRepaint runs at the
                // end. The default set uses the 32-suffixed files.
                SignalYellow = "graphics/SignalYellow32.png";
                SignalRed = "graphics/SignalRed32.png";
                SignalGreen = "graphics/SignalGreen32.png";
                // Any lowercased name that contains "iconset" other than "iconset1" switches to
                // the folder layout. For "IconSet3" every path becomes "iconset3/" plus a file
                // name, e.g. "iconset3/mSendReceive.png", and each large path is the same file as
                // its small one. A name without "iconset", such as "classic", keeps the default
                // paths and matches no case in the switch below, yet it is still stored in
                // App.Theme_Icons.
                if (App.Theme_Icons.ToLower() != "iconset1" && App.Theme_Icons.ToLower().IndexOf("iconset") >= 0)
                {
                    // Only the folder part is lowercased; the file names are appended exactly as
                    // written.
                    sendreceive16 = App.Theme_Icons.ToLower() + "/mSendReceive.png";
                    sendreceive32 = sendreceive16;
                    new16 = App.Theme_Icons.ToLower() + "/mNew.png";
                    new32 = new16;
                    reply16 = App.Theme_Icons.ToLower() + "/mReply.png";
                    reply32 = reply16;
                    forward16 = App.Theme_Icons.ToLower() + "/mForward.png";
                    forward32 = forward16;
                    find16 = App.Theme_Icons.ToLower() + "/mFind.png";
                    find32 = find16;
                    ContactMessages16 = App.Theme_Icons.ToLower() + "/mContactMessages.png";
                    ContactMessages32 = ContactMessages16;
                    print16 = App.Theme_Icons.ToLower() + "/mPrint.png";
                    print32 = print16;
                    delete16 = App.Theme_Icons.ToLower() + "/mDelete.png";
                    delete32 = delete16;
                    open16 = App.Theme_Icons.ToLower() + "/mOpenMail.png";
                    open32 = open16;
                    AddContact16 = App.Theme_Icons.ToLower() + "/mSaveContact.png";
                    AddContact32 = AddContact16;
                    save16 = App.Theme_Icons.ToLower() + "/mSave.png";
                    save32 = save16;
                    header16 = App.Theme_Icons.ToLower() + "/mMailHeader.png";
                    header32 = header16;
                    spam16 = App.Theme_Icons.ToLower() + "/mSpam.png";
                    spam32 = spam16;
                    notspam16 = App.Theme_Icons.ToLower() + "/mNotSpam.png";
                    notspam32 = notspam16;
                    AddNewContact16 = App.Theme_Icons.ToLower() + "/mContactNew.png";
                    AddNewContact32 = AddNewContact16;
                    OpenContact16 = App.Theme_Icons.ToLower() + "/mContactOpen.png";
                    OpenContact32 = OpenContact16;
                    DeleteContact16 = App.Theme_Icons.ToLower() + "/mContactDelete.png";
                    DeleteContact32 = DeleteContact16;
                    NewContactGroup16 = App.Theme_Icons.ToLower() + "/mNewContactGroup.png";
                    NewContactGroup32 = NewContactGroup16;
                    DeleteContactGroup16 = App.Theme_Icons.ToLower() + "/mDeleteContactGroup.png";
                    DeleteContactGroup32 = DeleteContactGroup16;
                    ImportContacts16 = App.Theme_Icons.ToLower() + "/mContactImport.png";
                    ImportContacts32 = ImportContacts16;
                    ExportContacts16 = App.Theme_Icons.ToLower() + "/mContactExport.png";
                    ExportContacts32 = ExportContacts16;
                    userinfo16 = App.Theme_Icons.ToLower() + "/mUserProfile.png";
                    userinfo32 = userinfo16;
                    setup16 = App.Theme_Icons.ToLower() + "/mDioSetup.png";
                    setup32 = setup16;
                    transpform16 = App.Theme_Icons.ToLower() + "/mShowTranspForm.png";
                    transpform32 = transpform16;
                    crypt16 = App.Theme_Icons.ToLower() + "/mCryptoSys.png";
                    crypt32 = crypt16;
                    theme16 = App.Theme_Icons.ToLower() + "/mTheme_UI.png";
                    theme32 = theme16;
                    mailbox16 = App.Theme_Icons.ToLower() + "/mNewMailbox.png";
                    mailbox32 = mailbox16;
                    removemailbox16 = App.Theme_Icons.ToLower() + "/mMailboxDelete.png";
                    removemailbox32 = removemailbox16;
                    stamp16 = App.Theme_Icons.ToLower() + "/mMailboxSettings.png";
                    stamp32 = stamp16;
                    rules16 = App.Theme_Icons.ToLower() + "/mMailboxRules.png";
                    rules32 = rules16;
                    scanfolders16 = App.Theme_Icons.ToLower() + "/mScanFolders.png";
                    scanfolders32 = scanfolders16;
                    preview16 = App.Theme_Icons.ToLower() + "/mPreview.png";
                    preview32 = preview16;
                    prv_right16 = App.Theme_Icons.ToLower() + "/mprvRight.png";
                    prv_bottom16 = App.Theme_Icons.ToLower() + "/mprvBottom.png";
                    prv_none16 = App.Theme_Icons.ToLower() + "/mprvNone.png";
                    rssadd16 = App.Theme_Icons.ToLower() + "/mRssAdd.png";
                    rssadd32 = rssadd16;
                    rssedit16 = App.Theme_Icons.ToLower() + "/mRssEdit.png";
                    rssedit32 = rssedit16;
                    rssremove16 = App.Theme_Icons.ToLower() + "/mRssRemove.png";
                    rssremove32 = rssremove16;
                    import16 = App.Theme_Icons.ToLower() + "/mContactImport.png";
                    // ImportContacts16 was just set to the same folder file, so import16 and
                    // import32 end up equal; export32 likewise equals export16 two lines down.
                    import32 = ImportContacts16;
                    export16 = App.Theme_Icons.ToLower() + "/mContactExport.png";
                    export32 = ExportContacts16;
                    sound16 = App.Theme_Icons.ToLower() + "/mAttachSound.png";
                    sound32 = sound16;
                    video16 = App.Theme_Icons.ToLower() + "/mAttachVideo.png";
                    video32 = video16;
                    note16 = App.Theme_Icons.ToLower() + "/mNewNote.png";
                    note32 = note16;
                    delete_notes16 = App.Theme_Icons.ToLower() + "/mDeleteNotes.png";
                    // In folder sets the book and every help entry share the single mHelp.png
                    // file.
                    book32 = App.Theme_Icons.ToLower() + "/mHelp.png";
                    baloon_help32 = App.Theme_Icons.ToLower() + "/mHelp.png";
                    mailbox_help32 = App.Theme_Icons.ToLower() + "/mHelp.png";
                    transport_help32 = App.Theme_Icons.ToLower() + "/mHelp.png";
                    folders_help32 = App.Theme_Icons.ToLower() + "/mHelp.png";
                    antispam_help32 = App.Theme_Icons.ToLower() + "/mHelp.png";
                    crypto_help32 = App.Theme_Icons.ToLower() + "/mHelp.png";
                    addressbook_help32 = App.Theme_Icons.ToLower() + "/mHelp.png";
                    // Folder sets give the signal images no size suffix, unlike the defaults
                    // above.
                    SignalYellow = App.Theme_Icons.ToLower() + "/SignalYellow.png";
                    SignalRed = App.Theme_Icons.ToLower() + "/SignalRed.png";
                    SignalGreen = App.Theme_Icons.ToLower() + "/SignalGreen.png";
                }
                // Ticks exactly one of the three icon-set menu items for the three known names.
                // There is no default case, so for any other name, e.g. "myiconset", the check
                // marks stay as they were even though the folder paths above are used.
                switch (App.Theme_Icons.ToLower())
                {
                    case "iconset1":
                        mTheme_Icons1.IsChecked = true;
                        mTheme_Icons2.IsChecked = false;
                        mTheme_Icons3.IsChecked = false;
                        break;
                    case "iconset2":
                        mTheme_Icons1.IsChecked = false;
                        mTheme_Icons2.IsChecked = true;
                        mTheme_Icons3.IsChecked = false;
                        break;
                    case "iconset3":
                        mTheme_Icons1.IsChecked = false;
                        mTheme_Icons2.IsChecked = false;
                        mTheme_Icons3.IsChecked = true;
                        break;
                }
                // From here every icon is loaded from packUriPrefix plus the chosen path. A missing resource
                // stops the whole sequence at that point, through the catch below.
                this.mSendReceive.SmallImage = App.URLToBitmapImage(packUriPrefix + sendreceive16);
                this.mSendReceive.LargeImage = App.URLToBitmapImage(packUriPrefix + sendreceive32);
                // These items reuse the bitmaps just assigned to mSendReceive instead of loading
                // again, so they must follow the two loads above; moved earlier, they would copy
                // whatever images mSendReceive held before.
                mSendReceive1.Image = this.mSendReceive.SmallImage;
                mSendReceive2.Image = this.mSendReceive.SmallImage;
                mSendReceive3.Image = this.mSendReceive.SmallImage;
                mSendReceive4.Image = this.mSendReceive.SmallImage;
                Bsendreceive.SmallImage = this.mSendReceive.SmallImage;
                // Bsendreceive takes both sizes from mSendReceive, so it changes together with it.
                Bsendreceive.LargeImage = this.mSendReceive.LargeImage;
                this.mNew.SmallImage = App.URLToBitmapImage(packUriPrefix + new16);
                this.mNew.LargeImage = App.URLToBitmapImage(packUriPrefix + new32);
                // The three new-message menu entries and the tNew button share the bitmaps loaded
                // for mNew.
                mNewMessage.Image = this.mNew.SmallImage;
                mNewMessageText.Image = this.mNew.SmallImage;
                mNewMessageWord.Image = this.mNew.SmallImage;
                tNew.SmallImage = this.mNew.SmallImage;
                tNew.LargeImage = this.mNew.LargeImage;
                // Copies from the menu entries set just above, so these lines depend on that
                // order; each ends up with mNew.SmallImage.
                tNewMessage.Image = this.mNewMessage.Image;
                tNewMessageText.Image = this.mNewMessageText.Image;
                tNewMessageWord.Image = this.mNewMessageWord.Image;
                // mReply2 and mReplyAll load from the same reply paths through separate calls
                // rather than sharing one assignment.
                mReply2.SmallImage = App.URLToBitmapImage(packUriPrefix + reply16);
                mReply2.LargeImage = App.URLToBitmapImage(packUriPrefix + reply32);
                mReplyAll.SmallImage = App.URLToBitmapImage(packUriPrefix + reply16);
                mReplyAll.LargeImage = App.URLToBitmapImage(packUriPrefix + reply32);
                this.mForward.SmallImage = App.URLToBitmapImage(packUriPrefix + forward16);
                this.mForward.LargeImage = App.URLToBitmapImage(packUriPrefix + forward32);
                // The forward submenu entries and the redirect entry reuse mForward's small
                // bitmap.
                mForward1.Image = this.mForward.SmallImage;
                mForward2.Image = this.mForward.SmallImage;
                mRedirect2.Image = this.mForward.SmallImage;
                mFind.SmallImage = App.URLToBitmapImage(packUriPrefix + find16);
                mFind.LargeImage = App.URLToBitmapImage(packUriPrefix + find32);
                mContactMessages.SmallImage = App.URLToBitmapImage(packUriPrefix + ContactMessages16);
                mContactMessages.LargeImage = App.URLToBitmapImage(packUriPrefix + ContactMessages32);
                mPrint.SmallImage = App.URLToBitmapImage(packUriPrefix + print16);
                mPrint.LargeImage = App.URLToBitmapImage(packUriPrefix + print32);
                mDelete.SmallImage = App.URLToBitmapImage(packUriPrefix + delete16);
                mDelete.LargeImage = App.URLToBitmapImage(packUriPrefix + delete32);
                mOpenMail.SmallImage = App.URLToBitmapImage(packUriPrefix + open16);
                mOpenMail.LargeImage = App.URLToBitmapImage(packUriPrefix + open32);
                mSaveContact.SmallImage = App.URLToBitmapImage(packUriPrefix + AddContact16);
                mSaveContact.LargeImage = App.URLToBitmapImage(packUriPrefix + AddContact32);
                mSave.SmallImage = App.URLToBitmapImage(packUriPrefix + save16);
                mSave.LargeImage = App.URLToBitmapImage(packUriPrefix + save32);
                mMailHeader.SmallImage = App.URLToBitmapImage(packUriPrefix + header16);
                mMailHeader.LargeImage = App.URLToBitmapImage(packUriPrefix + header32);
                mSpam.SmallImage = App.URLToBitmapImage(packUriPrefix + spam16);
                mSpam.LargeImage = App.URLToBitmapImage(packUriPrefix + spam32);
                mNotSpam.SmallImage = App.URLToBitmapImage(packUriPrefix + notspam16);
                mNotSpam.LargeImage = App.URLToBitmapImage(packUriPrefix + notspam32);
                // Contact mail shows the new-message icon; it and the two context entries below
                // depend on mNew having been loaded earlier in this sequence.
                mContactMail.SmallImage = this.mNew.SmallImage;
                mContactMail.LargeImage = this.mNew.LargeImage;
                сmContactMail.Image = this.mContactMail.SmallImage;
                сmGroupMail.Image = this.mContactMail.SmallImage;
                mContactNew.SmallImage = App.URLToBitmapImage(packUriPrefix + AddNewContact16);
                mContactNew.LargeImage = App.URLToBitmapImage(packUriPrefix + AddNewContact32);
                mContactOpen.SmallImage = App.URLToBitmapImage(packUriPrefix + OpenContact16);
                mContactOpen.LargeImage = App.URLToBitmapImage(packUriPrefix + OpenContact32);
                mContactDelete.SmallImage = App.URLToBitmapImage(packUriPrefix + DeleteContact16);
                mContactDelete.LargeImage = App.URLToBitmapImage(packUriPrefix + DeleteContact32);
                mNewContactGroup.SmallImage = App.URLToBitmapImage(packUriPrefix + NewContactGroup16);
                mNewContactGroup.LargeImage = App.URLToBitmapImage(packUriPrefix + NewContactGroup32);
                mDeleteContactGroup.SmallImage = App.URLToBitmapImage(packUriPrefix + DeleteContactGroup16);
                mDeleteContactGroup.LargeImage = App.URLToBitmapImage(packUriPrefix + DeleteContactGroup32);
                this.mContactImport.SmallImage = App.URLToBitmapImage(packUriPrefix + ImportContacts16);
                this.mContactImport.LargeImage = App.URLToBitmapImage(packUriPrefix + ImportContacts32);
                this.mContactExport.SmallImage = App.URLToBitmapImage(packUriPrefix + ExportContacts16);
                this.mContactExport.LargeImage = App.URLToBitmapImage(packUriPrefix + ExportContacts32);
                // The export-to-mail entry and the mGroup2 gallery items copy images loaded
                // earlier for mNew, mContactMail, mContactNew, mNewContactGroup and
                // mContactImport, so they must stay after those assignments.
                mExportToEMail.Image = this.mNew.SmallImage;
                mGroup2_1.Image = this.mContactMail.LargeImage;
                mGroup2_2.Image = this.mContactNew.LargeImage;
                mGroup2_3.Image = this.mNewContactGroup.LargeImage;
                mGroup2_4.Image = this.mContactImport.LargeImage;
                mUserProfile.SmallImage = App.URLToBitmapImage(packUriPrefix + userinfo16);
                mUserProfile.LargeImage = App.URLToBitmapImage(packUriPrefix + userinfo32);
                mDioSetup.SmallImage = App.URLToBitmapImage(packUriPrefix + setup16);
                mDioSetup.LargeImage = App.URLToBitmapImage(packUriPrefix + setup32);
                mShowTranspLog.SmallImage = App.URLToBitmapImage(packUriPrefix + transpform16);
                mShowTranspLog.LargeImage = App.URLToBitmapImage(packUriPrefix + transpform32);
                mShowCryptLog.SmallImage = App.URLToBitmapImage(packUriPrefix + crypt16);
                mShowCryptLog.LargeImage = App.URLToBitmapImage(packUriPrefix + crypt32);
                mTheme_UI.SmallImage = App.URLToBitmapImage(packUriPrefix + theme16);
                mTheme_UI.LargeImage = App.URLToBitmapImage(packUriPrefix + theme32);
                mNewMailbox.SmallImage = App.URLToBitmapImage(packUriPrefix + mailbox16);
                mNewMailbox.LargeImage = App.URLToBitmapImage(packUriPrefix + mailbox32);
                mMailboxDelete.SmallImage = App.URLToBitmapImage(packUriPrefix + removemailbox16);
                mMailboxDelete.LargeImage = App.URLToBitmapImage(packUriPrefix + removemailbox32);
                mMailboxSettings.SmallImage = App.URLToBitmapImage(packUriPrefix + stamp16);
                mMailboxSettings.LargeImage = App.URLToBitmapImage(packUriPrefix + stamp32);
                mMailboxRules.SmallImage = App.URLToBitmapImage(packUriPrefix + rules16);
                mMailboxRules.LargeImage = App.URLToBitmapImage(packUriPrefix + rules32);
                mScanFolders.SmallImage = App.URLToBitmapImage(packUriPrefix + scanfolders16);
                mScanFolders.LargeImage = App.URLToBitmapImage(packUriPrefix + scanfolders32);
                msPreview.SmallImage = App.URLToBitmapImage(packUriPrefix + preview16);
                msPreview.LargeImage = App.URLToBitmapImage(packUriPrefix + preview32);
                // The preview-layout entries take only the small paths and have no large
                // counterpart.
                mprvRight.Image = App.URLToBitmapImage(packUriPrefix + prv_right16);
                mprvBottom.Image = App.URLToBitmapImage(packUriPrefix + prv_bottom16);
                mprvNone.Image = App.URLToBitmapImage(packUriPrefix + prv_none16);
                mRssAdd.SmallImage = App.URLToBitmapImage(packUriPrefix + rssadd16);
                mRssAdd.LargeImage = App.URLToBitmapImage(packUriPrefix + rssadd32);
                mRssEdit.SmallImage = App.URLToBitmapImage(packUriPrefix + rssedit16);
                mRssEdit.LargeImage = App.URLToBitmapImage(packUriPrefix + rssedit32);
                mRssRemove.SmallImage = App.URLToBitmapImage(packUriPrefix + rssremove16);
                mRssRemove.LargeImage = App.URLToBitmapImage(packUriPrefix + rssremove32);
                mImport.SmallImage = App.URLToBitmapImage(packUriPrefix + import16);
                mImport.LargeImage = App.URLToBitmapImage(packUriPrefix + import32);
                // The eml and folder import and export entries reuse mOpenMail's small bitmap, and
                // mExport_DioPostFolder reuses mUserProfile's, all loaded above.
                mImport_emls.Image = mOpenMail.SmallImage;
                mImport_folders.Image = mOpenMail.SmallImage;
                mExport.SmallImage = App.URLToBitmapImage(packUriPrefix + export16);
                mExport.LargeImage = App.URLToBitmapImage(packUriPrefix + export32);
                mExport_emls.Image = mOpenMail.SmallImage;
                mExport_folders.Image = mOpenMail.SmallImage;
                mExport_DioPostFolder.Image = mUserProfile.SmallImage;
                // Opening an email file uses the save paths, so in a folder set it shows
                // mSave.png.
                mOpenEmailFile.SmallImage = App.URLToBitmapImage(packUriPrefix + save16);
                mOpenEmailFile.LargeImage = App.URLToBitmapImage(packUriPrefix + save32);
                mAttachSound.SmallImage = App.URLToBitmapImage(packUriPrefix + sound16);
                mAttachSound.LargeImage = App.URLToBitmapImage(packUriPrefix + sound32);
                mAttachVideo.SmallImage = App.URLToBitmapImage(packUriPrefix + video16);
                mAttachVideo.LargeImage = App.URLToBitmapImage(packUriPrefix + video32);
                mNewNote.SmallImage = App.URLToBitmapImage(packUriPrefix + note16);
                mNewNote.LargeImage = App.URLToBitmapImage(packUriPrefix + note32);
                mmNewNote.Image = this.mNewNote.SmallImage;
                // Loads delete_notes16, which is the plain delete16 file in the default set and
                // mDeleteNotes.png in a folder set.
                mmDeleteNotes.Image = App.URLToBitmapImage(packUriPrefix + delete_notes16);
                // These gallery items reuse the large images of mOpenMail and mDioSetup loaded
                // above.
                mGroup4_1.Image = mOpenMail.LargeImage;
                mGroup4_2.Image = mDioSetup.LargeImage;
                // The book and the help entries load one path into both sizes, so SmallImage and
                // LargeImage show the same file.
                mPridaTixBook.SmallImage = App.URLToBitmapImage(packUriPrefix + book32);
                mPridaTixBook.LargeImage = App.URLToBitmapImage(packUriPrefix + book32);
                mHelpInterface.SmallImage = App.URLToBitmapImage(packUriPrefix + baloon_help32);
                mHelpInterface.LargeImage = App.URLToBitmapImage(packUriPrefix + baloon_help32);
                mHelpMailbox.SmallImage = App.URLToBitmapImage(packUriPrefix + mailbox_help32);
                mHelpMailbox.LargeImage = App.URLToBitmapImage(packUriPrefix + mailbox_help32);
                mHelpMail.SmallImage = App.URLToBitmapImage(packUriPrefix + transport_help32);
                mHelpMail.LargeImage = App.URLToBitmapImage(packUriPrefix + transport_help32);
                mHelpMailFolders.SmallImage = App.URLToBitmapImage(packUriPrefix + folders_help32);
                mHelpMailFolders.LargeImage = App.URLToBitmapImage(packUriPrefix + folders_help32);
                mHelpSpam.SmallImage = App.URLToBitmapImage(packUriPrefix + antispam_help32);
                mHelpSpam.LargeImage = App.URLToBitmapImage(packUriPrefix + antispam_help32);
                mHelpCrypto.SmallImage = App.URLToBitmapImage(packUriPrefix + crypto_help32);
                mHelpCrypto.LargeImage = App.URLToBitmapImage(packUriPrefix + crypto_help32);
                mHelpAddressBook.SmallImage = App.URLToBitmapImage(packUriPrefix + addressbook_help32);
                mHelpAddressBook.LargeImage = App.URLToBitmapImage(packUriPrefix + addressbook_help32);
                // Both gallery images show the book icon and depend on mPridaTixBook being loaded
                // first.
                mGroup5_1.Image = mPridaTixBook.LargeImage;
                mGroup5_2.Image = mPridaTixBook.LargeImage;
                // Runs only after every assignment above has completed; an exception anywhere
                // before it skips the repaint.
                DiagStateRepaint();
            }
            catch (Exception ex)
            {
                // The exception is dropped unless App.DebugMode is on, in which case only its
                // message is reported. Controls updated before the failure keep the new set's
                // images and the rest keep the old ones, while App.Theme_Icons already holds the
                // new name.
                if (App.DebugMode) App.DebugMsg($"СОБЫТИЕ №328:   {ex.Message}");
            }
        }

        /// <summary>
        /// Handles unchecking the auto-hide option: the ribbon can no longer be minimized, and the
        /// setting is recorded as the string "False". Any exception is swallowed, so a failure
        /// before the last line leaves App.AutoHide unchanged.
        /// </summary>
        private void mAutoHide_Unchecked(object sender, RoutedEventArgs e)
        {
            try
            {
                this.MenuRibbon.CanMinimize = false;
                // The diagnostic panel and its background come back only when diagnostics are
                // enabled; otherwise they stay as the checked handler left them.
                if (App.ShowDiagnostic)
                {
                    this.dgPanel.Visibility = Visibility.Visible;
                    this.dgPanel_bg.Visibility = Visibility.Visible;
                }
                App.AutoHide = "False";
            }
            catch { }
        }

        /// <summary>
        /// Handles checking the auto-hide option: sets ToolbarPlacement to QAPlacement.Top, allows
        /// minimizing and hides both diagnostic panels whatever App.ShowDiagnostic says, then
        /// records "True". The unchecked handler does not reset ToolbarPlacement.
        /// </summary>
        private void mAutoHide_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                this.MenuRibbon.ToolbarPlacement = QAPlacement.Top;
                this.MenuRibbon.CanMinimize = true;
                this.dgPanel.Visibility = Visibility.Collapsed;
                this.dgPanel_bg.Visibility = Visibility.Collapsed;
                // Stored as text, not as a bool, matching the "False" written by the unchecked
                // handler.
                App.AutoHide = "True";
            }
            catch { }
        }
        /// <summary>
        /// Routed-event handler that calls the overload below with no file and the message shown.
        /// </summary>
        private void _OnImportCert(object sender, RoutedEventArgs e)
        {
            _OnImportCert("", true);
        }
        /// <summary>
        /// certFile is not read. The message shows only when showInfo is true, but the return on
        /// the same line runs in both cases, so with showInfo false the call does nothing.
        /// </summary>
        public void _OnImportCert(string certFile = "", bool showInfo = true)
        {
            if (showInfo) App.BuyDioPost("Ограничение функционала!"); return;
        }
        /// <summary>
        /// The LDAP import handler only shows the functionality-restriction message through
        /// App.BuyDioPost.
        /// </summary>
        private void _OnImportLdap(object sender, RoutedEventArgs e)
        {
            App.BuyDioPost("Ограничение функционала!"); return;
        }

        /// <summary>
        /// Returns at once, so a mouse press on the user photo has no effect here.
        /// </summary>
        private void UserPhoto_MouseDown(object sender, MouseButtonEventArgs e)
        {
            return;
        }
    }
}
