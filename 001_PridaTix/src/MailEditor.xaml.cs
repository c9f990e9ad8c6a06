/*
 * Implements the mail composition window. The constructor reads mailbox XML files to fill the
 * sender list and creates a per-message temporary folder (MailDir). It then sets up the recipient
 * fields in one of two modes: contact combo boxes, or text boxes with a pop-up address book that a
 * 0.2 s ActionTimer drives. Attachments are tracked twice, as paths in AttFiles and as
 * button/text-block pairs in AttListContent, and the two must be kept in step. The body lives in
 * the htmlText editor, and the mWinWord toggle switches it between HTML and plain mode. Send,
 * draft save and close-time save all go through SaveEML, which may first run a Word spell check
 * and then writes one or more messages with NewMail.CreateEmail.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.ComponentModel;
using System.Windows.Threading;
using System.Windows.Media.Animation;
using System.Xml.Linq;
using DP_WPF.Controls;
using DP_Contacts;

namespace PridaTix
{
    /// <summary>
    /// Interaction logic for MailEditor.xaml
    /// </summary>
    public partial class MailEditor : Window
    {
        public bool doTextFocus = false;
        /// <summary>
        /// Numeric value of the SendTo box's Tag, refreshed by ShowABFromTextBox each time the
        /// address book is requested from a text box.
        /// </summary>
        private int _SendToTag = -1;
        /// <summary>
        /// Becomes true once the key sequence in htmlText_GotFocus succeeds, so that sequence is
        /// sent on the editor's first successful focus only.
        /// </summary>
        private bool htmlScaled = false;

        // get target window handle
        [DllImport("user32.dll")]
        public static extern void SwitchToThisWindow(IntPtr hWnd, bool fAltTab);
        /// <summary>
        /// Takes the window handle as an int; BringToFront calls it with handles returned by the
        /// int-returning FindWindow overloads.
        /// </summary>
        [DllImport("User32.dll")]
        public static extern int SetForegroundWindow(int hWnd);
        /// <summary>
        /// Called with 0 as the second argument, so the window is looked up by its class name
        /// alone.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern int FindWindow(string lpClassName, int nptWindowName);
        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();
        /// <summary>
        /// Called with a null class name, so the window is looked up by its exact title.
        /// </summary>
        [DllImport("User32.dll")]
        public static extern int FindWindow(String lpClassName, String lpWindowName);
        //=========
        private void actTimerEvent(object sender, EventArgs e)
        {
            // Exceptions from activation are swallowed, so a failing tick still leaves the timer
            // running and the next tick tries again.
            try
            {
                // Traced from _act = 0: ticks with _act at 0 through 30 each raise the window to
                // topmost and activate it, which is 31 activating ticks. The 32nd tick sees 31 >
                // 30, stops the timer, clears Topmost and hides the information pop-up.
                if (_act>30)
                {
                    actTimer.Stop();
                    _act = 0;
                    this.Topmost = false;
                    App.InformHide();
                    return;
                }
                _act++;
                this.Topmost = true;
                this.Activate();
            }
            catch { }
        }

        /// <summary>
        /// Resets the counter before starting, so calling this while a sequence is already running
        /// makes it count its full 31 activations again from zero.
        /// </summary>
        public void TimerActivate()
        {
            _act = 0;
            actTimer.Start();
        }

        /// <summary>
        /// Applies only when App.MediaEditor is false. It hides the Word toggle and the sound and
        /// video attach items and pins the symbol menu to large ribbon size. Unchecking a checked
        /// mWinWord raises mWinWord_Unchecked, which converts the body back to plain mode.
        /// </summary>
        public void CheckIsMediaEditor()
        {
            if (!App.MediaEditor)
            {
                mWinWord.Visibility = Visibility.Collapsed;
                mAttachSound.Visibility = Visibility.Collapsed;
                mAttachVideo.Visibility = Visibility.Collapsed;
                RibbonBar.SetMinSize(mSymb, RibbonSize.Large);
                RibbonBar.SetMaxSize(mSymb, RibbonSize.Large);
                RibbonBar.SetSize(mSymb, RibbonSize.Large);
                mWinWord.IsChecked = false;
                // Changes the global default, so editors created afterwards start in plain mode;
                // this instance's mailEditor field keeps the value it copied at construction.
                App.MailEditor = "Simple";
            }
        }

        /// <summary>
        /// Pop-up address book for text-box mode. It stays null until InitAB creates it, and it is
        /// never created while comboContacts is true. Code here treats Opacity == 1 as meaning the
        /// pop-up is currently shown.
        /// </summary>
        private AddressBook ab;
        /// <summary>
        /// Items source of the msgItems control, holding the single AddressBook. It is allocated
        /// only in text-box mode, and InitAB returns early in combo mode, so it is never used
        /// uninitialised.
        /// </summary>
        private ObservableCollection<AddressBook> MsgItems;
        /// <summary>
        /// Set at the start of SaveAndSend so that the Close it triggers does not also save a draft
        /// in OnClose; it is reset to false if saving for sending fails.
        /// </summary>
        private bool isSended = false;
        private bool isRSS = false;
        /// <summary>
        /// AC is set on first activation and says whether any contacts exist; autocomplete does
        /// nothing while it is false. isInitAB makes that setup run once. isLoaded is set by the
        /// Loaded event and guards handlers that fire during construction. spell stays true while
        /// Word's spelling dialog is open, and bg_DoWork loops on it.
        /// </summary>
        private bool AC = false, isInitAB = false, isLoaded=false, isNewEmail=false, isSignatureWrited=false, spell=false;
        /// <summary>
        /// ACshow counts ActionTimer ticks before a deferred autocomplete; 0 means none is pending.
        /// ABshow counts requests before the address book is loaded. ACtime is the tick threshold.
        /// lft and dltTop are the attachment-row offsets and stay 0 in this file.
        /// </summary>
        private int ACshow = 0, ABshow = 0, ACtime = 4, lft = 0, dltTop = 0;
        /// <summary>
        /// Index in the recipient text where the word being completed starts, or -1 if none.
        /// ActionTimerEvent cuts the text at this index before appending the chosen address.
        /// </summary>
        private int ACl = -1;
        /// <summary>
        /// 0.2 s timer started on first activation when contacts exist. It delays autocomplete and
        /// polls the address-book pop-up for selection and focus-return requests.
        /// </summary>
        private DispatcherTimer ActionTimer = new DispatcherTimer();
        /// <summary>
        /// Text box that requested a deferred autocomplete; ActionTimerEvent replays the request
        /// with ACwd once ACshow passes ACtime.
        /// </summary>
        private object ACsender = null;
        /// <summary>
        /// Full paths of attached files in attach order. AttachFile adds to it, SaveAtt and
        /// ArrangeElements remove from it, and _SaveEML uses the same list object as its attachment
        /// list.
        /// </summary>
        public List<string> AttFiles = new List<string>();
        /// <summary>
        /// HTML signature text; SignatureWrite inserts it at most once, guarded by
        /// isSignatureWrited.
        /// </summary>
        public string mySignature = "";
        /// <summary>
        /// Must be true for the encrypt, sign and crypto-group flags passed to NewMail.CreateEmail
        /// to be set at all.
        /// </summary>
        public bool canCrypt = true;
        /// <summary>
        /// Taken from App.MailAlt in the constructor. When false, _SaveEML clears the plain-text
        /// alternative (MailMimeUTF8) of an HTML message.
        /// </summary>
        public bool mAlternative = true;
        /// <summary>
        /// Editor mode name, compared case-insensitively with "html". It decides whether
        /// SetDefaultEditor and SignaturePlacement use HTML or plain mode.
        /// </summary>
        public string mailEditor = App.MailEditor;
        /// <summary>
        /// Stashed by ShowABFromTextBox from the sending text box (its Tag, its Uid and the search
        /// word) and read by ThreadShowABFromTextBox.
        /// </summary>
        private string _senderTag = "", _senderUid = "", _keyword = "";
        /// <summary>
        /// Taken from the main form's ContactsViewList. When true, recipients are entered through
        /// cbSendTo/cbSendBCopy, and almost every address-book method below returns at once.
        /// </summary>
        private bool comboContacts = true;
        /// <summary>
        /// With the value 1, a single typed character after a separator is enough to start a
        /// contact search.
        /// </summary>
        private int minCharsCountForSearchContact = 1;
        private int _act = 0;
        /// <summary>
        /// Remembers which field was last clicked, so a click on the same field while the pop-up is
        /// open only closes it.
        /// </summary>
        private object lastSender = null;
        private string ACwd = "";
        /// <summary>
        /// HTML waiting to be put into the editor. HtmlDocumentReady applies it later when direct
        /// assignment fails or has to be repeated.
        /// </summary>
        private string HtmlOnReady = "";
        /// <summary>
        /// A single storyboard and animation are reused by UnsetFlash and UnsetHide; each of them
        /// stops the storyboard before retargeting it.
        /// </summary>
        private Storyboard MoveObj1Animation = new Storyboard();
        private DoubleAnimation MoveObj1 = new DoubleAnimation();
        /// <summary>
        /// Replaced by a new worker on every spell check in GetSpellcheckingHandle; the instance
        /// created here is what CheckSpell disposes if no check has run.
        /// </summary>
        private BackgroundWorker bg = new BackgroundWorker();
        private DispatcherTimer actTimer = new DispatcherTimer();
        #region "ФОРМА"
        //**************************ФОРМА**************************
        public string MailDir = "";
        /// <summary>
        /// ABField holds "SendTo" or "SendBCopy", naming the recipient field the address-book
        /// pop-up currently serves.
        /// </summary>
        private string MailBoxName = "", ABField = "";
        /// <summary>
        /// File to load into the editor on the next mode switch or load. LoadMessage and
        /// WinWordEditor clear it after use, so it is consumed once.
        /// </summary>
        public string EditFile = "";
        /// <summary>
        /// Opacity range the warning line pulses through in UnsetFlash.
        /// </summary>
        private double UnsetMin = 0.05;
        private double UnsetMax = 0.3;
        /// <summary>
        /// Vertical offset where the address-book pop-up opens, taken from the numeric Tag of the
        /// clicked caption or text box; ResizeAB subtracts it from the available height.
        /// </summary>
        private double TopAB = 93;
        /// <summary>
        /// Decides what happens when a save fails: true shows the window again so the user can
        /// retry, false closes it.
        /// </summary>
        public bool ShowMessageWindow = true;
        /// <summary>
        /// If it contains "drafts", closing with unsaved changes saves a draft even when
        /// App.SaveOnClose is off.
        /// </summary>
        public string EditMode = "";
        /// <summary>
        /// CloseWithoutSave clears this so OnClose skips the draft save; both the Closing handler
        /// and CloseWithoutSave set it back to true.
        /// </summary>
        private bool canSaveOnClose = true;
        /// <summary>
        /// Cleared only by a successful SaveEML. Edits, attachment changes and mode switches set it
        /// back to true, and OnClose saves a draft only while it is true.
        /// </summary>
        public bool isChanged = true;

        public MailEditor(string title, string mailboxname, string mailTo, bool NewEmail, string myHtmlSignature)
        {
            // The order matters here. Controls must exist before the contact lists are filled,
            // MailDir must exist before a signature file is written into it, and the sender list
            // must be filled before UpdateCryptMenu reads its selected item.
            this.InitializeComponent();

            // App.AppScale is a percentage, so 125 gives 1.25. A value of exactly 100 yields 1.0,
            // which the ScaleValue setter ignores, so the default scale stays in effect.
            ScaleValue = App.AppScale / 100.0;
            if (App.InternetSources == false) VoiceSubject.Visibility = Visibility.Collapsed;
            comboContacts = App.mainform.ContactsViewList;
            // Combo mode shows the contact combo boxes with their address-book buttons and hides
            // the plain text boxes for both To and blind copy.
            if (comboContacts)
            {
                cbSendTo.Visibility = Visibility.Visible;
                abSendTo.Visibility = Visibility.Visible;
                SendTo.Visibility = Visibility.Collapsed;
                cbSendBCopy.Visibility = Visibility.Visible;
                abSendBCopy.Visibility = Visibility.Visible;
                SendBCopy.Visibility = Visibility.Collapsed;

                if (App.mainform.AllContacts != null)
                {
                    foreach (Contact item in App.mainform.AllContacts)
                    {
                        // Only contacts with a default e-mail address are offered. Each entry
                        // shows "Name <address>" and can be matched by formatted name, address or
                        // suffix. The same entry object is added to both combo boxes.
                        if (string.IsNullOrEmpty(item.EmailAddresses.Default.Address) == false)
                        {
                            AutoCompleteEntry a = new AutoCompleteEntry(item.Names.Default.FormattedName + " <" + item.EmailAddresses.Default.Address + ">", new string[] { item.Names.Default.FormattedName, item.EmailAddresses.Default.Address, item.Names.Default.Suffix });
                            cbSendTo.AddItem(a);
                            cbSendBCopy.AddItem(a);
                        }
                    }
                }
            }
            else
            {
                // Text-box mode needs the collection that InitAB later fills with the pop-up
                // address book.
                MsgItems = new ObservableCollection<AddressBook>();
            }
            mailEditor = App.MailEditor;
            this.isNewEmail = NewEmail;
            this.OpenThemeIcons();
            // A 1 ms interval makes actTimerEvent tick as often as the dispatcher allows, so its
            // 31 activation attempts finish quickly.
            this.actTimer.Interval = TimeSpan.FromMilliseconds(1);
            this.actTimer.Tick += new EventHandler(actTimerEvent);

            //блокировка
            if (App.LockMailCrypt == true) mEncrypt.IsHitTestVisible = false;
            // Turning off hit testing stops the user from clicking the toggle, while code can
            // still set its state.
            if (App.LockMailSign == true) mSign.IsHitTestVisible = false;
            // AlwaysSpellCheck forces spell checking on, but the next line turns it off globally
            // again when Word is not available.
            if (App.AlwaysSpellCheck == true) App.canSpellCheck = true;
            if (App.canSpellCheck && App.WinWordExists == false) { App.canSpellCheck = false; }
            // _SaveEML treats an empty Uid as "write a new message file"; a caller that sets Uid
            // to an existing file's path makes the save overwrite that file.
            this.Uid = "";
            // When only archived attachments are allowed, the plain-file attach item is hidden,
            // and mAttach_Click routes every attach request through AttachInZip.
            if (App.AttachOnlyArchive == true) mAttachFiles.Visibility = Visibility.Collapsed;
            // The send button's tooltip says whether this mailbox sends at once or queues the
            // message for later sending.
            if (App.IsOnlineMode(mailboxname)) mSend.ToolTip = "отправить сообщение"; else mSend.ToolTip = "отложенная отправка";
            if (App.WinWordExists == false) mSpellCheck.Visibility = Visibility.Collapsed;
            mSpellCheck.IsChecked = App.canSpellCheck;
            mAddressBook.IsChecked = App.AutoSaveContactsSent;
            mConfirmReceipt.IsChecked = App.ConfirmReceipt;
            mConfirmReceiving.IsChecked = App.ConfirmReceiving;
            mConfirmRead.IsChecked = App.ConfirmRead;

            //Путь к временной папке
            MailDir = App.TempNewMailPath + App.SetNumNameDir(App.TempNewMailPath,"message") + "\\";
            // SetNumNameDir returns a subfolder name unique within TempNewMailPath, so each open
            // editor gets its own MailDir. MailDir serves as the editor's temp folder, the window
            // Tag and the root for attachments, archives and spell-check files.
            if (System.IO.Directory.Exists(MailDir) == false)
                System.IO.Directory.CreateDirectory(MailDir);
            htmlText.TempFolder = MailDir;

            //Добавление подписи
            if (myHtmlSignature.Length > 0)
                try
                {
                    // For a new message, the signature goes into a fresh HTML file in MailDir.
                    // That file becomes EditFile, which mWinWord_Checked later loads into the
                    // editor. A failure here is only logged in debug mode.
                    string signatureFile = App.AddSlashPath(MailDir) + App.SetNumNameFile(MailDir, App.HFile);
                    App.AddSignatureIntoHtmlFile(signatureFile, myHtmlSignature);
                    if (App.SafeFileExists(signatureFile)) EditFile = signatureFile;
                }
                catch (Exception exx) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №605:   " + exx.Message); }

            // MailBoxName later picks which sender item is preselected: the first whose address
            // occurs in this string.
            this.MailBoxName = mailboxname;
            this.Title = title; this.Tag = MailDir;
            // The mailTo value passes through SendToText, so line breaks in it become ", ".
            if (mailTo.Length > 0) SendToText = mailTo;

            //Закрываем панель вложений
            MainFrameC1.Width = new GridLength(0, GridUnitType.Pixel); HideUsets();

            //Mail alternative
            if (App.MailAlt.ToLower() == "alternative") mAlternative = true;
            else mAlternative = false;

            //размеры
            if (App.MailEditorWidth >= MinWidth)
                Width = App.MailEditorWidth;
            // Saved sizes are applied only when they are at least the window's minimum. If the
            // height plus 100 px would reach the desktop height, 100 px is taken off. For example,
            // with a desktop height of 900 and a saved height of 850, 950 ≥ 900, so the window
            // opens 750 high.
            if (App.MailEditorHeight >= MinHeight)
                Height = App.MailEditorHeight;
            if ((Height + 100) >= App.deskHeight)
                Height = Height - 100;
            // A saved "maximized" state is restored. ShowActivated makes the window take focus
            // when first shown.
            if (App.MailEditorWindow.ToLower() == "maximized")
            {
                this.ShowActivated = true;
                this.WindowState = System.Windows.WindowState.Maximized;
            }
            try
            {
                // Screens 700 px or smaller in either dimension force a maximized editor, and that
                // choice is also written back to App.MailEditorWindow for later sessions.
                if (this.WindowState != System.Windows.WindowState.Maximized)
                {
                    if (App.deskHeight <= 700 || App.deskWidth <= 700)
                    {
                        App.MailEditorWindow = "maximized";
                        this.ShowActivated = true;
                        this.WindowState = System.Windows.WindowState.Maximized;
                    }
                }
            }
            catch (Exception exz) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №606:   " + exz.Message); }

            // mailboxes.xml lists the configured mailboxes. For each one, the sender details are
            // read from that mailbox's own mailbox.xml. Neither load is inside a try block, so a
            // missing element in either file throws out of the constructor.
            string mailboxesFile = App.MailFolderPath + "mailboxes.xml";
            int boxcount = 0;
            RibbonComboBoxItem SelectedItem = null;
            if (App.SafeFileExists(mailboxesFile))
            {
                // Each mailbox element must have mbName, mbMailAddress and mbExpand children,
                // because .Value is read from all three.
                XDocument mbXml = XDocument.Load(mailboxesFile);
                var mailBoxes =
                    from mailbox in mbXml.Descendants("mailbox")
                    select new
                    {
                        mailname = mailbox.Element("mbName").Value,
                        mailaddress = mailbox.Element("mbMailAddress").Value,
                        expand = mailbox.Element("mbExpand").Value
                    };
                foreach (var item in mailBoxes)
                {
                    // Each mailbox has a folder under MailFolderPath named by its address, holding
                    // mailbox.xml with a global section.
                    string mailbox = App.MailFolderPath + item.mailaddress + "\\" + "mailbox.xml";
                    string fromname = "", fromemail = "", fromorg = "", replyname = "", replyemail = "", drow = "";
                    if (App.SafeFileExists(mailbox))
                    {
                        // Every global element becomes one sender item. Its Tag is the mailbox
                        // address, which SaveAndSend, UpdateCryptMenu and _SaveEML use to find the
                        // mailbox folder.
                        foreach (var c in XDocument.Load(mailbox).Elements("mailbox").Elements("global"))
                        {
                            drow = c.Element("MailBoxName").Value;
                            fromname = c.Element("FromName").Value;
                            fromemail = App.RemoveSpaces(c.Element("FromEmail").Value);
                            fromorg = c.Element("FromOrg").Value;
                            replyname = c.Element("ReplyName").Value;
                            replyemail = App.RemoveSpaces(c.Element("ReplyEmail").Value);
                            RibbonComboBoxItem item_comboax = new RibbonComboBoxItem();
                            item_comboax.Uid = "";
                            // A blank mailbox name falls back to "FromName «FromEmail»" for
                            // display.
                            if (drow.Replace(" ", "").Length == 0) { drow = fromname + "   «" + fromemail + "»"; }
                            string Hint = fromname + "   «" + fromemail + "»";
                            // A reply address that contains "@" after its first character and
                            // differs from the From address (ignoring case) changes the item. It
                            // gets a warning tooltip, a reply-address suffix on its caption and
                            // the Uid "[replyto]". _SaveEML then uses this reply address as the
                            // sender.
                            if (replyemail.Length > 0 && fromemail.ToLower() != replyemail.ToLower()
                                && replyemail.IndexOf("@") > 0)
                            {
                                Hint = "ЗАДАН ОБРАТНЫЙ АДРЕС:  " + replyname + "   «" + replyemail + "»" + Environment.NewLine +
                                    "ВНИМАНИЕ! Обратный адрес отличается от адреса Вашего ящика.";
                                drow = drow + ". Обратный адрес: " + replyname + "   «" + replyemail + "»";
                                item_comboax.Uid = "[replyto]";
                            }
                            item_comboax.Content = drow;
                            item_comboax.ToolTip = Hint;
                            item_comboax.Tag = item.mailaddress;
                            BitmapImage ImageIcon = new BitmapImage(new Uri("/graphics/contacts.ico", UriKind.Relative));
                            item_comboax.Image = ImageIcon;
                            SendFrom.Items.Add(item_comboax);
                            // The first item is chosen by default. It is replaced by every later
                            // item whose address occurs in MailBoxName (ignoring case), so the
                            // last match wins.
                            if (SelectedItem == null || (MailBoxName.Length > 0 && MailBoxName.ToString().ToLower().IndexOf(item.mailaddress.ToString().ToLower()) >= 0))
                                SelectedItem = item_comboax;
                        }
                    }
                    // A mailbox counts only if its last global element had a non-empty From
                    // address. A mailbox file with no global element leaves fromemail empty and is
                    // not counted.
                    if (fromemail.Length > 0) boxcount++;
                }
            }

            // isChanged is forced to true both here and at the end, so a freshly opened editor
            // counts as unsaved for the close-time draft logic.
            isChanged = true;
            //Проверка наличия учетных записей
            if (boxcount == 0 || SendFrom.Items.Count == 0 || SelectedItem == null)
            {
                // With no usable sender, the user is told and the window closes from inside its
                // own constructor. The caller still gets the instance, but it is already closed.
                App.InformDialogue("Внимание!", "У Вас нет настроенных почтовых ящиков!");
                this.Close(); return;
            }
            // This happens before Loaded, so SendFrom_SelectionChanged ignores the resulting
            // event; the tooltip is copied here instead, and UpdateCryptMenu is called explicitly
            // below.
            int myindex = SendFrom.Items.IndexOf(SelectedItem);
            if (myindex >= 0 && myindex < SendFrom.Items.Count)
            {
                SendFrom.SelectedIndex = myindex;
                if (SelectedItem.ToolTip.ToString().Length > 0) SendFrom.ToolTip = SelectedItem.ToolTip;
            }
            // The default editor mode is applied only to new messages; existing ones get their
            // mode from LoadMessage or SignatureWrite.
            UpdateCryptMenu(); if (NewEmail) SetDefaultEditor();
            isChanged = true;
        }

        /// <summary>
        /// Returns early when the warning text is already hidden, so repeated calls from text input
        /// do not restart the fade animation.
        /// </summary>
        private void HideUsets()
        {
            if (this.SendTo_UnsetText.Opacity == 0) return;
            this.SendTo_UnsetText.Opacity = 0; UnsetHide(SendTo_UnsetLine.Name);
        }

        /// <summary>
        /// Pulses the named control's opacity from 0.05 to 0.3 and back over 0.2 s each way, three
        /// times in all, about 1.2 s in total.
        /// </summary>
        private void UnsetFlash(String ControlName)
        {
            MoveObj1Animation.Stop(this);
            MoveObj1.From = UnsetMin;
            MoveObj1.To = UnsetMax;
            MoveObj1.Duration = new Duration(TimeSpan.FromSeconds(0.2));
            MoveObj1.AutoReverse = true;
            MoveObj1.RepeatBehavior = new RepeatBehavior(3);
            Storyboard.SetTargetName(MoveObj1, ControlName);
            Storyboard.SetTargetProperty(MoveObj1, new PropertyPath(Control.OpacityProperty));
            // The storyboard is stopped first and targets the control by name, so only the control
            // named in the latest call is animated.
            MoveObj1Animation.Children.Add(MoveObj1);
            MoveObj1Animation.Begin(this);
        }

        /// <summary>
        /// Fades the named control to 0 in 0.1 s. Because the animation holds its final value, the
        /// line stays invisible until the next UnsetFlash.
        /// </summary>
        private void UnsetHide(String ControlName)
        {
            MoveObj1Animation.Stop(this);
            // Starting just above zero instead of at 0 gives the animation a real change to apply,
            // which overrides whatever opacity an earlier flash left behind.
            MoveObj1.From = 0.000001;
            MoveObj1.To = 0.0;
            MoveObj1.Duration = new Duration(TimeSpan.FromSeconds(0.1));
            MoveObj1.AutoReverse = false;
            MoveObj1.RepeatBehavior = new RepeatBehavior(0);
            Storyboard.SetTargetName(MoveObj1, ControlName);
            Storyboard.SetTargetProperty(MoveObj1, new PropertyPath(Control.OpacityProperty));
            MoveObj1Animation.Children.Add(MoveObj1);
            MoveObj1Animation.Begin(this);
        }
        #endregion

        #region "ФОРМАТИРОВАНИЕ ТЕКСТА"
        private void cboFontName_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        private void cboFontSize_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        private void btnLink_Click(object sender, RoutedEventArgs e)
        {
        }

        private void btnFontColour_Click(object sender, RoutedEventArgs e)
        {
        }

        private void btnHighlightColour_Click(object sender, RoutedEventArgs e)
        {
        }

        private void btnOl_Click(object sender, RoutedEventArgs e)
        {
        }

        private void btnUl_Click(object sender, RoutedEventArgs e)
        {
        }
        #endregion

        #region "ПРОВЕРКА ПОЛЕЙ"
        /// <summary>
        /// Returns false, and flashes the warning line under the To field, when no recipient is
        /// given or when neither the To nor the blind-copy list contains a valid address. Any
        /// previous warning is hidden first.
        /// </summary>
        private bool CheckFields()
        {
            bool ok = true;
            HideUsets(); 
            if (SendToText.Length == 0 && SendBCopyText.Length == 0)
            {
                ok = false;
                SendTo_UnsetText.Text = "Не указан адрес получателя!";
                this.SendTo_UnsetText.Opacity = 1; UnsetFlash(SendTo_UnsetLine.Name);
            }
            else
            {
                // Addresses are pulled out of the free text with StrToEmails and joined back into
                // one string. Angle brackets and spaces are then removed before validation.
                string EmailTo = App.StringsToString(App.StrToEmails(SendToText)).Replace(">", "").Replace("<", "").Replace(" ", "");
                string EmailCc = "";
                string EmailBcc = App.StringsToString(App.StrToEmails(SendBCopyText)).Replace(">", "").Replace("<", "").Replace(" ", "");
                // The check passes if either field yields a valid address, so a message with only
                // blind-copy recipients is accepted.
                if (App.CorrectEmail(EmailTo) == false && App.CorrectEmail(EmailCc) == false &&
                    App.CorrectEmail(EmailBcc) == false)
                {
                    ok = false;
                    SendTo_UnsetText.Text = "Не указан E-mail адрес!";
                    this.SendTo_UnsetText.Opacity = 1; UnsetFlash(SendTo_UnsetLine.Name);
                }
            }
            return ok;
        }
        #endregion

        #region "ФАЙЛЫ ВЛОЖЕНИЙ"
        private void GridSplitter_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)    //Разделитель
        {
        }

        private void Border_MouseUp(object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Requires the file to exist and lets media prompts show the file name; see the
        /// three-argument overload for the full rules.
        /// </summary>
        public bool AttachFile(string AttFilePath)
        {
            return AttachFile(AttFilePath, true, true);
        }

        /// <summary>
        /// Each attachment button carries the full path in Tag and the display name in Uid. A click
        /// opens the attachment dialog for that file, but only if the file still exists.
        /// </summary>
        public void btnAtt_Click(object sender, RoutedEventArgs e)
        {
            Button btn = (Button)sender;// Get sender.
            if (App.SafeFileExists(btn.Tag.ToString()))
            {
                // The dialog's title and icon are chosen from the file extension; extensions not
                // listed keep the dialog's default icon and the generic title set below.
                dlgAttachOpen newWin = new dlgAttachOpen(); //окно вложения
                #region "Проверка типа файла и иконки"
                if (App.CanOpenWithInternalViewer(btn.Uid) == false) newWin.InternalView.Visibility = Visibility.Collapsed;
                // In this dialog the save button is relabelled in red as a removal action.
                // Choosing it returns "save", which the switch below sends to SaveAtt, and SaveAtt
                // removes the attachment.
                newWin.btnSaveCaption.Text = "Удалить";
                newWin.btnSaveCaption.Foreground = new SolidColorBrush(Colors.Red);
                newWin.btnSaveCaption.ToolTip = "Удалить вложенный файл из письма";
                // The dialog reports the user's choice through its Tag ("open", "save" or
                // "print"). Clearing Tag first means a dialog closed without a choice matches no
                // case.
                newWin.Tag = "";
                newWin.Message.Text = btn.Uid;
                newWin.Title = "Вложенный файл";
                // t becomes the extension in lower case without its leading dot. For example,
                // "Report.PDF" gives "pdf", which selects the PDF branch.
                string t = App.ExtractFileExt(btn.Uid); if (t.Length > 0) t = t.Substring(1).ToLower();
                if (t == "jpg" || t == "jpeg" || t == "gif" || t == "bmp" ||
                    t == "tif" || t == "tiff" || t == "png" || t == "wmp" || t == "ico")
                {
                    newWin.Title = "Вложенное изображение";
                    newWin.AttImage.Source = new BitmapImage(new
                    Uri("/graphics/filetype/picture.png", UriKind.Relative));

                }
                else if (t == "rar" || t == "zip" || t == "lzh" || t == "arj" || t == "tar" ||
                         t == "gz" || t == "uue" || t == "bz2" || t == "jar" || t == "7-zip" ||
                         t == "lha" || t == "tar.gz" || t == "tar.bz2" || t == "bh" || t == "arc"
                         || t == "ace" || t == "zoo" || t == "bzip2" || t == "xxe" || t == "mime"
                         || t == "xpi" || t == "ear" || t == "war" || t == "rep" || t == "bk")
                {
                    newWin.Title = "Вложенный архив с файлами";
                    newWin.AttImage.Source = new BitmapImage(new
                    Uri("/graphics/filetype/archive.png", UriKind.Relative));
                }
                else if (t == "xls" || t == "xla" || t == "xlb" || t == "xlc" ||
                         t == "xld" || t == "xlk" || t == "xll" || t == "xlm" ||
                         t == "xlt" || t == "xlv" || t == "xlw")
                {
                    newWin.Title = "Вложенный документ MS Excel";
                    newWin.AttImage.Source = new BitmapImage(new
                    Uri("/graphics/filetype/excel.png", UriKind.Relative));
                }
                else if (t == "doc" || t == "docx" || t == "dot" || t == "rtf")
                {
                    newWin.Title = "Вложенный документ MS Word";
                    newWin.AttImage.Source = new BitmapImage(new
                    Uri("/graphics/filetype/word.png", UriKind.Relative));
                }
                else if (t == "pdf")
                {
                    newWin.Title = "Вложенный PDF документ (Acrobat)";
                    newWin.AttImage.Source = new BitmapImage(new
                    Uri("/graphics/filetype/acrobat.png", UriKind.Relative));
                }
                else if (t == "htm" || t == "html" || t == "mht")
                {
                    newWin.Title = "Вложенная веб-страница";
                    newWin.AttImage.Source = new BitmapImage(new
                    Uri("/graphics/filetype/html.png", UriKind.Relative));
                }
                else if (t == "avi" || t == "asf" || t == "wmv" || t == "avs" || t == "mkv"
                         || t == "mov" || t == "3gp" || t == "mp4" || t == "mpg" || t == "ogm" ||
                         t == "vob" || t == "rm" || t == "rmvb" || t == "ts" || t == "tp" || t == "ifo" || t == "nsv")
                {
                    newWin.Title = "Вложенный видео ролик";
                    newWin.AttImage.Source = new BitmapImage(new
                    Uri("/graphics/filetype/video.png", UriKind.Relative));

                }
                else if (t == "mp3" || t == "aac" || t == "wav" || t == "wma" ||
                         t == "mid" || t == "cda" || t == "flac" || t == "m4a" || t == "mka" ||
                         t == "mp2" || t == "mpa" || t == "mpc" || t == "afe" || t == "ofr" ||
                         t == "ogg" || t == "ra" || t == "wv" || t == "tta" || t == "ac3" || t == "dts"
                         || t == "asx" || t == "wax" || t == "m3u" || t == "m3u8" || t == "pls"
                         || t == "kpl" || t == "cue" || t == "wvx" || t == "wmx")
                {
                    newWin.Title = "Вложенная звукозапись";
                    newWin.AttImage.Source = new BitmapImage(new
                    Uri("/graphics/filetype/sound.png", UriKind.Relative));
                }
                else if (t == "txt" || t == "djvu")
                {
                    newWin.Title = "Вложенный текстовый документ";
                    newWin.AttImage.Source = new BitmapImage(new
                    Uri("/graphics/filetype/text.png", UriKind.Relative));
                }
                else if (t == "ppt" || t == "pptx" || t == "pps" || t == "ppsx")
                {
                    newWin.Title = "Вложенная презентация MS PowerPoint";
                    newWin.AttImage.Source = new BitmapImage(new
                    Uri("/graphics/filetype/word.png", UriKind.Relative));
                }
                else if (t == "eml" || t == "msg")
                {
                    newWin.Title = "Вложенный конверт с письмом";
                    newWin.AttImage.Source = new BitmapImage(new
                    Uri("/graphics/filetype/email.png", UriKind.Relative));
                }
                else if (t == "flv" || t == "fla" || t == "swf")
                {
                    newWin.Title = "Вложенный Flash ролик";
                    newWin.AttImage.Source = new BitmapImage(new
                    Uri("/graphics/filetype/flash.png", UriKind.Relative));
                }
                else if (t == "vsd" || t == "vss" || t == "vst" || t == "vdx" ||
                         t == "vsx" || t == "vsx")
                {
                    newWin.Title = "Вложенная блок-схема MS Visio";
                    newWin.AttImage.Source = new BitmapImage(new
                    Uri("/graphics/filetype/visio.png", UriKind.Relative));
                }
                else if (t == "exe" || t == "com" || t == "bat" || t == "lnk"
                         || t == "cmd" || t == "msi" || t == "cab")
                {
                    newWin.Title = "ВНИМАНИЕ!!! Вложенный запуск приложения";
                    newWin.AttImage.Source = new BitmapImage(new
                    Uri("/graphics/filetype/prog.png", UriKind.Relative));
                }
                else if (t == "psd")
                {
                    newWin.Title = "Вложенный рисунок PhotoShop";
                    newWin.AttImage.Source = new BitmapImage(new
                    Uri("/graphics/filetype/photoshop.png", UriKind.Relative));
                }
                // Non-printable files get a hidden print button that also cannot be clicked.
                if (App.isFilePrintable(btn.Uid) == false)
                {
                    newWin.btnPrint.Visibility = Visibility.Hidden;
                    newWin.btnPrint.IsHitTestVisible = false;
                }
                #endregion
                // canTopInfo is false while the modal dialog is open and set back to true on every
                // path afterwards.
                App.PlaySound("dialogue"); App.canTopInfo = false;
                bool? res = newWin.ShowDialog(); App.canTopInfo = true;
                if (res == true)
                {
                    App.canTopInfo = true;
                    string selectedfile = btn.Tag.ToString();
                    switch (newWin.Tag.ToString())
                    {
                        case "open":
                            // The file is opened with this window's native handle as its owner.
                            App.RunFile(new WindowInteropHelper(this).Handle, selectedfile);
                            break;
                        case "save":
                            SaveAtt(selectedfile);
                            break;
                        case "print":
                            App.PrintFile(selectedfile);
                            break;
                    }
                }
                App.canTopInfo = true;
                try { newWin.Close(); }
                catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №608:   " + ex.Message); }
            }
        }

        /// <summary>
        /// Removes one attachment. The path is taken out of AttFiles, then its button and label are
        /// taken out of the panel, and the remaining rows are packed up again. Any exception is
        /// caught and logged only in debug mode.
        /// </summary>
        private void SaveAtt(string AttFilePath)
        {
            try
            {
                AttFiles.RemoveAt(App.IndexOfString(AttFiles, AttFilePath));
                isChanged = true;

                // Both the button and the text block carry the full path in Tag, so removing the
                // attachment takes two RemoveElement calls, one per control class.
                if (AttListContent.Children.Count > 0)
                {
                    RemoveElement("system.windows.controls.button", AttFilePath);
                    RemoveElement("system.windows.controls.textblock", AttFilePath);
                    ArrangeElements();
                    AttListContent.Refresh();
                }
            }
            catch (Exception exx) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №609:   " + exx.Message); }
        }

        /// <summary>
        /// Removes the first child whose ToString text equals ElementClass and whose Tag equals
        /// ElementTag, both compared ignoring case. It returns as soon as it removes something, so
        /// the enumeration never continues over the changed collection.
        /// </summary>
        public bool RemoveElement(string ElementClass, string ElementTag)
        {
            if (AttListContent.Children.Count > 0)
                foreach (var item in AttListContent.Children)
                {
                    if (item.ToString().ToLower() == ElementClass.ToLower())
                    {
                        if (ElementClass.ToLower().IndexOf("button") >= 0)
                        {
                            Button elementobj = (Button)item;
                            if (elementobj.Tag.ToString().ToLower() == ElementTag.ToLower())
                            {
                                AttListContent.Children.Remove(elementobj);
                                return true;
                            }
                        }
                        else if (ElementClass.ToLower().IndexOf("textblock") >= 0)
                        {
                            TextBlock elementobj = (TextBlock)item;
                            if (elementobj.Tag.ToString().ToLower() == ElementTag.ToLower())
                            {
                                AttListContent.Children.Remove(elementobj);
                                return true;
                            }
                        }
                    }
                }
            return false;
        }

        /// <summary>
        /// Matches against the label text, which holds only the file name, not the path. Callers
        /// therefore pass a bare file name, as _SaveEML does.
        /// </summary>
        public bool FileIsAttachment(string file)
        {
            try
            {
                if (AttListContent.Children.Count > 0)
                    foreach (var item in AttListContent.Children)
                        if (item.ToString().ToLower().IndexOf("textblock") >= 0)
                        {
                            TextBlock elementobj = (TextBlock)item;
                            if (elementobj.Text.ToLower() == file.ToLower()) return true;
                        }
            }
            catch (Exception exx) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №610:   " + exx.Message); }
            return false;
        }

        /// <summary>
        /// Re-lays out the attachment rows 30 px apart. Labels sit 40 px to the right of and 5 px
        /// below their buttons. For example, the third attachment's button goes to top 60 and its
        /// label to left 40, top 65.
        /// </summary>
        public void ArrangeElements()
        {
            if (AttListContent.Children.Count > 0)
            {
                int btn_count = 0,
                    text_count = 0;
                foreach (var item in AttListContent.Children)
                {
                    string elClass = "system.windows.controls.button";
                    if (item.ToString().ToLower() == elClass.ToLower() &&
                        elClass.ToLower().IndexOf("button") >= 0)
                    {
                        Button elementobj = (Button)item;
                        // Buttons and labels are counted separately, so each row index stays right
                        // even though the panel interleaves the two kinds.
                        elementobj.Margin = new Thickness(lft, dltTop + btn_count * 30, 0, 0);
                        btn_count += 1;
                    }
                    elClass = "system.windows.controls.textblock";
                    if (item.ToString().ToLower() == elClass.ToLower() &&
                        elClass.ToLower().IndexOf("textblock") >= 0)
                    {
                        TextBlock elementobj = (TextBlock)item;
                        elementobj.Margin = new Thickness(lft + 40, dltTop + 5 + text_count * 30, 0, 0);
                        text_count += 1;
                    }
                }
            }
            else if (MainFrameC1.ActualWidth > 0)
            {
                // When the panel has no children but its column is still open, the attachment list
                // is cleared and the column collapsed, returning the window to its no-attachment
                // layout.
                this.AttFiles.Clear();
                MainFrameC1.Width = new GridLength(0, GridUnitType.Pixel);
            }
        }

        #endregion

        #region "Загрузка документа Word"
        //----HTML Editor 
        private void mWinWord_Checked(object sender, RoutedEventArgs e)//Вкл редактор Word
        {
            // The address-book pop-up is hidden first, so it does not cover the editor once the
            // HTML toolbar appears.
            try { HideAB(); }
            catch { }
            try
            {
                // With no pending file, the current plain text is handed to WinWordEditor, which
                // converts it to HTML. Otherwise the pending file is loaded, for example the
                // signature file written in the constructor.
                if (EditFile.Length == 0)
                {
                    WinWordEditor("", TextFromWord(), mWinWord.IsChecked == true);                 
                }
                else
                {
                    WinWordEditor(EditFile, "", mWinWord.IsChecked == true);
                }
                // For new messages mailEditor follows the toggle, so SignaturePlacement later
                // writes the signature into a file of the matching kind.
                if (isNewEmail) mailEditor = "Html";
            }
            catch { }
        }

        private void mWinWord_Unchecked(object sender, RoutedEventArgs e)//Выкл редактор Word
        {
            try
            {
                // By the time this handler runs, IsChecked is already false, so RunWinWord is
                // true. WinWordEditor then sees the toggle unchecked and takes its TurnOffWinWord
                // branch, which converts the body to plain text.
                WinWordEditor("", "", mWinWord.IsChecked == false);

                ShowHtmlEditor(false);
                if (isNewEmail) mailEditor = "Simple";
            }
            catch { }
        }

        /// <summary>
        /// Returns the editor's plain text. If that throws, it falls back to the HTML with tags
        /// stripped, and returns an empty string if both fail.
        /// </summary>
        public string TextFromWord()
        {
            try
            {
                return htmlText.ContentText;
            }
            catch
            {
                try
                {
                    return App.StripHTML(htmlText.ContentHtml);
                }
                catch
                {
                    return "";
                }
            }
        }

        /// <summary>
        /// Replaces the editor's HTML with HTML built from its plain text, which drops all
        /// formatting.
        /// </summary>
        public void TurnOffWinWord()
        {
            try
            {
                // The toggle is disabled and repainted during the conversion so it cannot be
                // clicked again halfway through.
                mWinWord.IsEnabled = false;
                mWinWord.Refresh(); this.Refresh();
                htmlText.ContentHtml = App.TextToHTML(TextFromWord());
                // When "about:" occurs anywhere after the first character of the HTML,
                // FixSrcInHtml rewrites sources against MailDir. The same check follows every
                // assignment of ContentHtml in this file.
                if (htmlText.ContentHtml.ToLower().IndexOf("about:") > 0)
                {
                    htmlText.ContentHtml = App.FixSrcInHtml(htmlText.ContentHtml, MailDir);
                }
                mWinWord.IsEnabled = true;
                mWinWord.Refresh();
            }
            catch (Exception exx) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №623:   " + exx.Message); }
        }
        #endregion

        private void RibbonWindow_Closed(object sender, EventArgs e)
        {
        }

        private void RibbonWindow_Closing(object sender, global::System.ComponentModel.CancelEventArgs e)
        {
            // If OnClose returns false (a draft save failed), the close is cancelled and the
            // window stays open.
            if (OnClose() == false) { e.Cancel = true; canSaveOnClose = true; return; }
            canSaveOnClose = true;
        }

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
        }
        /// <summary>
        /// Creates the pop-up once, starting it fully transparent, and binds it to msgItems. Later
        /// calls do nothing while ab exists.
        /// </summary>
        public void InitAB()
        {
            if (comboContacts) return;
            if (ab == null)
            {
                ab = new AddressBook();
                ab.Opacity = 0;
                MsgItems.Add(ab);
                msgItems.ItemsSource = MsgItems;
            }
        }
        /// <summary>
        /// Resets the pending autocomplete and the pop-up offset. It closes the pop-up only if it
        /// is showing and always makes the editor visible again, since ShowAB hides the editor
        /// while contacts are listed.
        /// </summary>
        public void HideAB()
        {
            if (comboContacts) return;
            try
            {
                ACshow = 0;
                TopAB = 0;
                if (ab != null && ab.Opacity == 1)
                {
                    ab.isSet = false;
                    ab.CloseMsg();
                }
            }
            catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №634:   " + ex.Message); }
            try { htmlText.Visibility = Visibility.Visible; }
            catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №635:   " + ex.Message); }
        }
        /// <summary>
        /// Opens the pop-up for ABField with that field's current text. A keyword of at least
        /// minCharsCountForSearchContact characters also starts a contact search. If the pop-up
        /// finds no contacts, it is closed again.
        /// </summary>
        public void ShowAB(string keyword)
        {
            if (comboContacts) return;
            ACshow = 0;
            if (!AC) return;
            InitAB();
            if (ab != null)
            {
                string MsgAddr = "";
                if (ABField == "SendTo") MsgAddr = SendToText;
                if (ABField == "SendBCopy") MsgAddr = SendBCopyText;
                ResizeAB();
                // An empty keyword therefore shows the address book without searching, as happens
                // when the field is empty or ends in a separator.
                bool runPIM = keyword.Length >= minCharsCountForSearchContact;
                ab.ShowMsg(MsgAddr, TopAB, runPIM, keyword);
                if (ab.ContactsFounded) htmlText.Visibility = Visibility.Hidden;
                else HideAB();
            }
        }

        /// <summary>
        /// Sizes the pop-up to the msgItems area below TopAB. For example, an area 400 high with
        /// TopAB 93 gives a pop-up 307 high.
        /// </summary>
        public void ResizeAB()
        {
            if (comboContacts) return;
            if (ab != null)
            {
                ab.Width = msgItems.ActualWidth;
                ab.Height = msgItems.ActualHeight - TopAB;
            }
        }

        private void RibbonWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Keeps the sender combo's content width equal to its actual width and the pop-up
            // sized to the window.
            SendFrom.ContentWidth = SendFrom.ActualWidth;
            ResizeAB();
        }

        /// <summary>
        /// Handles a click on a recipient caption. The caption's Tag holds the pop-up's top offset
        /// as a number and its Uid names the field.
        /// </summary>
        private void cap_SendTo_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (comboContacts) return;
            // After first activation ABshow is 1, so the first click while ab is still null raises
            // it to 2 and loads the address book at once, with a waiting notice shown.
            if (ABshow > 0 && ab == null)
            {
                ABshow++;
                if (ABshow > 1)
                {
                    App.Inform("Подождите...", "Загрузка контактов из адресной книги");
                    try
                    {
                        ABshow = 0;
                        InitAB();
                        ab.InitAB();
                        if (ab != null == true && AC) ResizeAB();
                    }
                    catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №639:   " + ex.Message); }
                    App.InformHide();
                }
            }
            // A click while the pop-up is open closes it and stops there, so caption clicks toggle
            // the pop-up.
            if (ab != null && ab.Opacity == 1) { HideAB(); return; }
            int myInt = 0;
            // A missing, non-numeric or non-positive Tag, or an empty Uid, means this caption does
            // not open the pop-up.
            string q = ((TextBlock)sender).Tag.ToString();
            if (q.Length == 0) { return; }
            try { myInt = Convert.ToInt32(q); }
            catch { ; }
            if (myInt <= 0) { return; }
            q = ((TextBlock)sender).Uid;
            if (q.Length == 0) { return; }
            ABField = q; ShowABook(myInt, "");
        }

        /// <summary>
        /// Does nothing unless contacts exist (AC); otherwise it stores the offset and opens the
        /// pop-up.
        /// </summary>
        private void ShowABook(double _TopAB, string keyword)
        {
            if (AC == true)
            {
                TopAB = _TopAB; ShowAB(keyword);
            }
        }

        /// <summary>
        /// A click in a recipient box while the pop-up is open closes it. If the click is in the
        /// same box as the last one, nothing else happens; otherwise the pop-up reopens for the new
        /// box.
        /// </summary>
        private void SendTo_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (comboContacts) return;
            if (ab != null && ab.Opacity == 1) { HideAB(); 
            if (lastSender == sender) return; }
            lastSender = sender;
            ShowABFromTextBox(sender, "");
        }

        private void SendSubject_GotFocus(object sender, RoutedEventArgs e)
        {
            HideAB();
        }

        private void SendFrom_GotFocus(object sender, RoutedEventArgs e)
        {
            HideAB();
        }

        private void GridSplitter_GotFocus(object sender, RoutedEventArgs e)
        {
            HideAB();
        }

        private void SendTo_TextInput(object sender, TextCompositionEventArgs e)
        {
            HideUsets();
        }

        private void Border_MouseDown(object sender, MouseButtonEventArgs e)
        {
            HideAB();
        }

        private void MenuRibbon_MouseEnter(object sender, MouseEventArgs e)
        {
            HideAB();
        }

        /// <summary>
        /// Shared TextChanged handler for the subject and recipient boxes. The subject is always
        /// kept on one line; the rest only runs in text-box mode with contacts available.
        /// </summary>
        private void TextBoxChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                // Line breaks in the subject become spaces and lone carriage returns are dropped.
                // For example, "Re:\r\nHi" becomes "Re: Hi". Setting Text raises this handler
                // again, but by then no line breaks remain.
                if (SendSubject.Text.Length > 0)
                {
                    if ((SendSubject.Text).IndexOf(Environment.NewLine) >= 0)
                        SendSubject.Text = SendSubject.Text.Replace(Environment.NewLine, " ");
                    if ((SendSubject.Text).IndexOf("\r\n") >= 0)
                        SendSubject.Text = SendSubject.Text.Replace("\r\n", " ");
                    if ((SendSubject.Text).IndexOf("\r") >= 0)
                        SendSubject.Text = SendSubject.Text.Replace("\r", "");
                    if ((SendSubject.Text).IndexOf("\n") >= 0)
                        SendSubject.Text = SendSubject.Text.Replace("\n", " ");
                }
            }
            catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №640:   " + ex.Message); }
            // From here on the handler only serves the text-box recipients with the pop-up. Any
            // text change also hides the warning and marks the message changed.
            if (comboContacts) return;
            HideUsets();
            isChanged = true;
            if (AC == false) return;
            ACshow = 0;
            try
            {
                // A hidden window does not react, so text set from code before the window is shown
                // opens no pop-up.
                if (this.Visibility != Visibility.Visible) return;
                string q = ((TextBox)sender).Uid;
                if (q.Length == 0) { return; }
                // The box's Uid ("SendTo" or "SendBCopy") identifies which recipient field
                // changed; other boxes, such as the subject, stop here.
                if (q == "SendTo" || q == "SendBCopy")
                {
                    string field = q;
                    q = ((TextBox)sender).Text;
                    // While the pop-up is open, it is told the field's full current text, so it
                    // can take already-entered addresses into account.
                    if (ab != null && ab.Opacity == 1)
                    {
                        if (field == "SendTo") ab.ABField = SendToText;
                        else if (field == "SendBCopy") ab.ABField = SendBCopyText;
                    }
                    // An empty field, or one ending in a comma, semicolon, space or newline, opens
                    // the whole address book with no search word.
                    if (q.Length == 0 || q.Substring(q.Length - 1) == "," ||
                        q.Substring(q.Length - 1) == ";" || q.Substring(q.Length - 1) == " " ||
                        q.Substring(q.Length - 1) == "\n")
                    {
                        ShowABFromTextBox(sender, ""); return;
                    }
                    else
                    {
                        if (App.mainform.AllContacts.Count>0)
                        {
                            int tp = 0;
                            for (int l = 0; l < q.Length; l++)
                            {
                                if (q.Substring(l, 1) == "," || q.Substring(l, 1) == ";" ||
                                    q.Substring(l, 1) == " " || q.Substring(l, 1) == "\n")
                                {
                                    tp = l + 1;
                                }
                            }
                            if (tp < q.Length)
                            {
                                ACl = tp;
                                string wd = App.RemoveSpaces(q.Substring(tp, q.Length - tp));
                                if (wd.Length >= minCharsCountForSearchContact)
                                {
                                    // The search word is stored for the timer. If the pop-up can
                                    // already take input, it is shown at once; otherwise ACshow =
                                    // 1 makes ActionTimerEvent show it about four ticks (≈0.8 s)
                                    // later.
                                    InitAB(); if (ab == null || ab.AC == false) return;
                                    this.ACwd = wd;
                                    ACsender = sender;
                                    if (ab.MsgWindow.IsHitTestVisible)
                                    {
                                        ShowABFromTextBox(ACsender, ACwd);
                                    }
                                    else ACshow = 1;
                                    return;
                                }
                            }
                        }
                        // Text with no searchable word, or no contacts at all, closes the pop-up.
                        HideAB();
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Used after the pop-up asks to hand focus back. It resets the autocomplete state and
        /// shows the editor again; ab must already exist here.
        /// </summary>
        public void UpdateAfterHideAB()
        {
            if (comboContacts) return;
            this.ACshow = 0;
            this.TopAB = 0;
            ab.isSet = false;
            htmlText.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Keyboard control of the pop-up from the recipient boxes, active only in text-box mode
        /// with contacts.
        /// </summary>
        private void SendTo_KeyDown(object sender, KeyEventArgs e)
        {
            if (comboContacts) return;
            try
            {
                base.OnKeyDown(e);
                if (AC)
                {
                    switch (e.Key)
                    {
                        // Enter picks the selected contact from whichever list the pop-up is
                        // showing: the all-contacts list or the search results.
                        case Key.Return:
                            if (ab.MsgWindow.IsHitTestVisible && ab.Opacity == 1)
                            {
                                if (ab.AllContacts.Visibility == Visibility.Visible)
                                {
                                    if (ab.AllContactsPanel.SelectedItems.Count > 0) ab.ACMessageToContact();
                                }
                                else
                                {
                                    if (ab._contactPanel.SelectedItems.Count > 0) ab.MessageToContact();
                                }
                            }
                            break;
                        case Key.Escape:
                            HideAB();
                            break;
                        case Key.Tab:
                            HideAB();
                            break;
                        // Down moves keyboard focus into the visible contact list, so the user can
                        // pick with the arrow keys.
                        case Key.Down:
                            if (ab.MsgWindow.IsHitTestVisible && ab.Opacity == 1)
                            {
                                if (ab.AllContacts.Visibility == Visibility.Visible)
                                    ab.AllContactsPanel.Focus();
                                else
                                    ab._contactPanel.Focus();
                            }
                            break;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Adds every To and blind-copy address to the "sent" address-book folder, creating the
        /// folder and its tree group in the main form the first time.
        /// </summary>
        private void SaveContacts()
        {
            string allemails = SendToText;
            string emailRev = "";
            string myemailBC = SendBCopyText;
            if (emailRev.Length > 0 && emailRev.IndexOf("@") > 0)
                allemails = allemails + ", " + emailRev;
            // Blind-copy addresses are included only if that field contains "@" after its first
            // character; they are appended after ", ".
            if (myemailBC.Length > 0 && myemailBC.IndexOf("@") > 0)
                allemails = allemails + ", " + myemailBC;
            try
            {
                if (!Directory.Exists(App.AddressBookSent))
                {
                    Directory.CreateDirectory(App.AddressBookSent);
                    // The group node is added only right after the folder is first created. An
                    // existing folder is assumed to already have its node.
                    if (Directory.Exists(App.AddressBookSent))
                    {
                        Telerik.Windows.Controls.RadTreeViewItem group = new Telerik.Windows.Controls.RadTreeViewItem();
                        group.Focusable = false;
                        group.Header = App.AddressBookSentName;
                        group.Tag = App.AddressBookSent;
                        group.IsExpanded = false;
                        group.DefaultImageSrc = "/Images/PridaTix/vcard_group.png";
                        group.Selected += new EventHandler<Telerik.Windows.RadRoutedEventArgs>(App.mainform.abook_group_Selected);
                        group.PreviewMouseDown += new MouseButtonEventHandler(App.mainform.abook_group_PreviewMouseDown);
                        App.mainform.MyAddressBookGroups.Items.Add(group);
                    }
                }
            }
            catch { }
            App.mainform.NewContactsFromString(allemails, App.AddressBookSent, false, true, false);
        }

        /// <summary>
        /// Turns on the Word toggle and the HTML toolbar when mailEditor is "html" in any case;
        /// otherwise it just hides the toolbar. Setting IsChecked raises mWinWord_Checked, which
        /// loads the body.
        /// </summary>
        private void SetDefaultEditor()
        {
            try
            {
                //Авторедактор
                if (mailEditor.ToLower() == "html")
                {
                    mWinWord.IsChecked = true; ShowHtmlEditor(true);
                }
                else
                {
                    ShowHtmlEditor(false);
                }
            }
            catch { }
        }

        private void mSymb_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Keeps the symbol drop-down looking pressed while the mouse is down over it, until
            // the pointer leaves.
            mSymb.IsDropDownPressed = true;
        }

        private void mSymb_MouseLeave(object sender, MouseEventArgs e)
        {
            mSymb.IsDropDownPressed = false;
        }

        /// <summary>
        /// Copies the three receipt toggles into the global defaults, so the next message starts
        /// with them.
        /// </summary>
        private void SaveConfirmCheckings()
        {
            // Skipped before Loaded and when App.ConfirmSaveLast is off, so the defaults stay
            // unchanged in those cases.
            if (isLoaded == false || App.ConfirmSaveLast == false) return;
            App.ConfirmReceipt = mConfirmReceipt.IsChecked == true;
            App.ConfirmReceiving = mConfirmReceiving.IsChecked == true;
            App.ConfirmRead = mConfirmRead.IsChecked == true;
        }

        private void mAttachSound_Click(object sender, RoutedEventArgs e)
        {
            ShowSoundRecorder();
        }

        /// <summary>
        /// Records a voice message into a WAV file with a unique name in MailDir. The result is
        /// either turned into text in the body or attached, and a cancelled recording's file is
        /// deleted.
        /// </summary>
        private void ShowSoundRecorder()
        {
            try
            {
                if (!App.MediaEditor) return;
                if (System.IO.Directory.Exists(MailDir) == false) return;
                // SetNumNameFile gives a name not yet used in MailDir, so repeated recordings do
                // not overwrite each other.
                string voice1 = App.AddSlashPath(MailDir) + App.SetNumNameFile(MailDir,"voice_message.wav");
                string caption1 = "Голосовое сообщение";
                RecordSound myDialog1 = new RecordSound(voice1);
                if (myDialog1.canLoaded)
                {
                    myDialog1.Title = caption1;
                    App.PlaySound("dialogue"); App.canTopInfo = false; myDialog1.AutoRecord = true;
                    bool? res1 = myDialog1.ShowDialog(); App.canTopInfo = true;
                    // After a completed recording the user may convert it to text if internet
                    // sources are enabled. Otherwise the file is attached without showing its name
                    // in any media prompt. In HTML mode AttachFile may embed it instead and return
                    // false, and then the subject is left alone.
                    if (res1 == true && App.SafeFileExists(voice1))
                    {
                        if (App.InternetSources && App.ConfirmDialogue("Голосовое сообщение...", "Вы хотите преобразовать голос в текст?"))
                        {
                            string txt = App.WavToText(voice1);
                            if (txt.Length > 0) SymbPaste(" " + txt + " ");
                        }
                        else
                            if (AttachFile(voice1, true, false))
                            {
                                // An empty subject takes the recording's caption, so a voice-only
                                // message still gets a subject.
                                if (SendSubject.Text.Length == 0) SendSubject.Text = caption1;
                            }
                    }
                    else App.WaitForDeleteFile(voice1);
                    try { myDialog1.Close(); }
                    catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №643:   " + ex.Message); }
                }
                else App.WarningInform("Нет доступа к устройству звукозаписи!");
            }
            catch { App.WarningInform("Нет доступа к устройству звукозаписи!"); }
        }

        private void mAttachVideo_Click(object sender, RoutedEventArgs e)
        {
            ShowVideoRecorder();
        }

        /// <summary>
        /// Same flow as the sound recorder but with video and no speech-to-text option: the file is
        /// attached or embedded, and a cancelled recording's file is deleted.
        /// </summary>
        private void ShowVideoRecorder()
        {
            try
            {
                if (!App.MediaEditor) return;
                if (System.IO.Directory.Exists(MailDir) == false) return;
                string voice2 = App.AddSlashPath(MailDir) + App.SetNumNameFile(MailDir,"video_message.avi");
                string caption2 = "Видео сообщение";
                RecordVideo myDialog2 = new RecordVideo(voice2);
                if (myDialog2.canLoaded)
                {
                    myDialog2.Title = caption2;
                    App.PlaySound("dialogue"); App.canTopInfo = false;
                    bool? res2 = myDialog2.ShowDialog(); App.canTopInfo = true;
                    if (res2 == true)
                    {
                        if (AttachFile(voice2, true, false))
                        {
                            if (SendSubject.Text.Length == 0) SendSubject.Text = caption2;
                        }
                    }
                    else App.WaitForDeleteFile(voice2);
                    try { myDialog2.Close(); }
                    catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №644:   " + ex.Message); }
                }
                else App.WarningInform("Нет доступа к устройству видеозаписи!");
            }
            catch (Exception) { App.WarningInform("Нет доступа к устройству видеозаписи!"); }
        }

        private void mAttachFile_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            mAttach_Click();
        }

        /// <summary>
        /// When only archives are allowed, every attach request from the ribbon goes through the
        /// zip flow, including its archive-name dialog.
        /// </summary>
        private void mAttach_Click()
        {
            if (App.AttachOnlyArchive == true)
            { AttachInZip(false, false); return; }
            mAttachFile_Click();
        }

        private void mAttachFile_Click(object sender, RoutedEventArgs e)
        {
            mAttach_Click();
        }

        /// <summary>
        /// The window is disabled while the native file dialog is open. Because the re-enable comes
        /// after the catch, the window is enabled again even if the dialog throws.
        /// </summary>
        private void mAttachFile_Click()
        {
            IsHitTestVisible = false;
            IsEnabled = false;
            try
            {
                List<string> SelectedFiles = App.dlgOpenFileNames(new WindowInteropHelper(this).Handle, "", "Все файлы (*.*)|*.*");
                if (SelectedFiles.Count > 0)
                {
                    foreach (string item in SelectedFiles)
                        AttachFile(item);
                }
            }
            catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №645:   " + ex.Message); }
            IsHitTestVisible = true;
            IsEnabled = true;
        }

        private void mAttachFilesInZip_Click(object sender, RoutedEventArgs e)
        {
            AttachInZip(false, false);
        }

        private void mAttachFolder_Click(object sender, RoutedEventArgs e)
        {
            AttachInZip(true, false);
        }

        /// <summary>
        /// Interactive entry point used by the ribbon items. The user picks files or a folder and
        /// is asked to name the archive.
        /// </summary>
        private bool AttachInZip(bool folders, bool password)
        {
            return AttachInZip(folders, password, "", true);
        }

        /// <summary>
        /// Zips one given file without asking for a name. AttachEXEFile uses it.
        /// </summary>
        private bool AttachInZip(string SourceFile)
        {
            return AttachInZip(false, false, SourceFile, false);
        }

        /// <summary>
        /// Builds a zip in MailDir and attaches it. Returns false if the zip tool is not ready, the
        /// user cancels the password, picker or name dialog, or zipping fails. Otherwise it returns
        /// the result of AttachFile.
        /// </summary>
        private bool AttachInZip(bool folders, bool password, string SourceFile, bool ShowDlgSetName)
        {
            bool res = false;
            // ZipReady is checked first, so nothing is asked of the user when archiving is
            // unavailable.
            if (DioZip.ZipReady(true))
            {
                string zpsw = null;
                if (password)
                {
                    zpsw = App.PasswordDialogue("Защита паролем...", "Задайте пароль для защиты:", "");
                    // Password mode with an empty password counts as a cancel.
                    if (zpsw.Length == 0) { return res; }
                }
                List<string> SelectedFiles = new List<string>();
                if (folders)
                {
                    string src = "";
                    IsHitTestVisible = false;
                    IsEnabled = false;
                    // A trailing backslash is added to the chosen folder, so a cancelled dialog
                    // yields a single character. The length < 3 test below then treats it as a
                    // cancel.
                    try { src = App.dlgFolderPath(new WindowInteropHelper(this).Handle, "Путь к вкладываемой папке с файлами...") + "\\"; }
                    catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №646:   " + ex.Message); }
                    IsHitTestVisible = true;
                    IsEnabled = true;
                    if (src.Length < 3) { return res; }
                    SelectedFiles.Add(src);
                }
                else if (SourceFile.Length > 0 && App.SafeFileExists(SourceFile))
                    SelectedFiles.Add(SourceFile);
                else
                {
                    IsHitTestVisible = false;
                    IsEnabled = false;
                    try { SelectedFiles = App.dlgOpenFileNames(new WindowInteropHelper(this).Handle, "", "Все файлы (*.*)|*.*"); }
                    catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №647:   " + ex.Message); }
                    IsHitTestVisible = true;
                    IsEnabled = true;
                }
                if (SelectedFiles.Count == 0) { return res; }

                string zname = App.ArchiveAttName;
                #region "Формирование названия архива"

                // A single selection names the archive after itself: the folder's own name, or the
                // file name without extension plus ".zip". For example, "report.docx" gives
                // "report.zip". A multiple selection keeps App.ArchiveAttName.
                if (SelectedFiles.Count == 1)
                {
                    string s = "";
                    foreach (string item in SelectedFiles)
                    {
                        s = item;
                        break;
                    }
                    if (s.Length > 0)
                    {
                        if (folders)
                            s = App.ExtractDirectoryName(s, 1);
                        else
                            s = App.ExtractFileNameWithoutExt(s);
                        if (s.Length > 0)
                            zname = s + ".zip";
                    }
                }
                if (zname.Length == 0) zname = App.ArchiveAttName;
                // The proposed name is first made unique within MailDir, then stripped back to its
                // base name, which is offered in the dialog.
                string zip2 = App.AddSlashPath(MailDir) + App.SetNumNameFile(MailDir,zname);
                zname = App.ExtractFileNameWithoutExt(zip2);
                if (zname.Length == 0) zname = App.ExtractFileNameWithoutExt(App.ArchiveAttName);

                zname = App.StringToFilename(zname);
                if (ShowDlgSetName) //Задать имя   
                {
                    dlgInput newWin = new dlgInput();
                    newWin.Title = "Создание архива...";
                    newWin.Message.Text = "Укажите название архива";
                    newWin.InputText.Text = zname;
                    App.PlaySound("dialogue"); App.canTopInfo = false;
                    bool? res2 = newWin.ShowDialog(); App.canTopInfo = true;
                    if (res2 == true)
                    {
                        // The dialog's text replaces the name, so the user may type anything; it
                        // is cleaned up again below.
                        zname = newWin.InputText.Text;
                        try { newWin.Close(); }
                        catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №648:   " + ex.Message); }
                    }
                    else
                    {
                        try { newWin.Close(); }
                        catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №649:   " + ex.Message); }
                        return res;
                    }
                }
                // The name is turned into a valid file name. A blank result falls back to the
                // default archive name, and the final path gets ".zip" and a name unique within
                // MailDir.
                zname = App.StringToFilename(zname);
                if (zname.Replace(" ", "").Length == 0) zname = App.ArchiveAttName;
                zip2 = MailDir + App.StringToFilename(App.SetNumNameFile(MailDir,zname + ".zip"));

                #endregion

                //Создаем архив
                res = DioZip.ZipFiles(SelectedFiles, zip2, zpsw);
                // Resets the zip tool's flag after each run, so it can be used again.
                DioZip.wasStarted = false;

                if (res)
                {
                    // AlreadyExists is false, so AttachFile adds the archive without checking
                    // again that it exists.
                    res = AttachFile(zip2, false, true);
                }
            }
            return res;
        }
        private void mAttachFilesInZipPsw_Click(object sender, RoutedEventArgs e)
        {
            AttachInZip(false, true);
        }

        private void mAttachFolderPsw_Click(object sender, RoutedEventArgs e)
        {
            AttachInZip(true, true);
        }

        /// <summary>
        /// Loads a saved message file into the editor. An RSS item is accepted even if the path
        /// does not exist as a file; any other missing file just applies the default editor mode.
        /// </summary>
        public void LoadMessage(string _EditFile, bool inWord, bool isRss)
        {
            try
            {
                this.isRSS = isRss;
                // EditFile must be set before IsChecked is changed, because mWinWord_Checked reads
                // EditFile to decide what to load.
                if (isRss || App.SafeFileExists(_EditFile))
                {
                    this.EditFile = _EditFile;
                }
                else
                {
                    SetDefaultEditor();
                    return;
                }
                if (inWord)
                {
                    // In HTML mode, checking the toggle raises mWinWord_Checked, which loads
                    // EditFile through WinWordEditor.
                    mWinWord.IsChecked = true; ShowHtmlEditor(true);
                }
                else
                {
                    ShowHtmlEditor(false);
                    // In plain mode the file is read with the new-mail encoding and converted to
                    // HTML for display.
                    System.Text.Encoding mailenc = App.NewMailEncoding;
                    htmlText.ContentHtml = App.TextToHTML(App.TextFromFile(EditFile, mailenc));
                    if (htmlText.ContentHtml.ToLower().IndexOf("about:") > 0)
                    {
                        htmlText.ContentHtml = App.FixSrcInHtml(htmlText.ContentHtml, MailDir);
                    }
                }
            }
            catch { }
            // EditFile is cleared on every path that gets this far, so the same file is not loaded
            // again by a later mode switch.
            EditFile = "";
        }

        /// <summary>
        /// Puts content into the editor when HTML mode is on, or switches back to plain mode
        /// otherwise. With no pending EditFile, add_text is used; otherwise t_filename is loaded.
        /// Callers pass EditFile itself as t_filename.
        /// </summary>
        public void WinWordEditor(string t_filename, string add_text, bool RunWinWord)
        {
            isChanged = true;
            // Plain text passed in is converted to HTML before display, but only when the editor
            // is actually going to HTML mode.
            if (RunWinWord && add_text.Length > 0 && mWinWord.IsChecked == true) add_text = App.TextToHTML(add_text);
            if (RunWinWord && mWinWord.IsChecked == true)
            {
                // Set only when direct assignment fails; HtmlDocumentReady then applies the
                // content later at idle priority.
                bool needReadyEvent = false;
                ShowHtmlEditor(true);
                try
                {
                        if (EditFile.Length == 0)
                        {
                            if (add_text.Length > 0)
                            {
                                try
                                {
                                    // The content is also kept in HtmlOnReady, so
                                    // HtmlDocumentReady can apply it again later if needed.
                                    HtmlOnReady = add_text;
                                    htmlText.ContentHtml = App.p2br(add_text);
                                    if (htmlText.ContentHtml.ToLower().IndexOf("about:") > 0)
                                    {
                                        htmlText.ContentHtml = App.FixSrcInHtml(
                                            htmlText.ContentHtml, MailDir);
                                    }
                                }
                                catch { HtmlOnReady = add_text; needReadyEvent = true; }
                            }
                        }
                        else
                        {
                            // The file is read before its existence is checked. If it does not
                            // exist, t_filename itself is treated as HTML in the else branch
                            // below.
                            string txtMessage = App.TextFromFile(t_filename, App.NewMailEncoding);
                            try
                            {
                                if (App.SafeFileExists(t_filename))
                                {
                                    HtmlOnReady = txtMessage;
                                    htmlText.ContentHtml = App.p2br(txtMessage);
                                    if (htmlText.ContentHtml.ToLower().IndexOf("about:") > 0)
                                    {
                                        htmlText.ContentHtml = App.FixSrcInHtml(
                                            htmlText.ContentHtml, App.ExtractFilePath(t_filename) + "\\");
                                    }

                                    // The pending copy is kept in its p2br-converted form.
                                    HtmlOnReady = App.p2br(txtMessage);
                                }
                                else
                                {
                                    // When t_filename is not a file, the string itself becomes the
                                    // editor content, and the pending copy is whatever text the
                                    // editor then reports.
                                    htmlText.ContentHtml = t_filename;
                                    if (htmlText.ContentHtml.ToLower().IndexOf("about:") > 0)
                                    {
                                        htmlText.ContentHtml = App.FixSrcInHtml(
                                            htmlText.ContentHtml, App.ExtractFilePath(t_filename) + "\\");
                                    }
                                    txtMessage = TextFromWord();
                                    HtmlOnReady = txtMessage;
                                }
                            }
                            catch
                            {
                                HtmlOnReady = txtMessage; needReadyEvent = true;
                            }
                        }
                }
                catch { mWinWord.IsChecked = false; }
                // The outer catch only unchecks the toggle; a deferred retry is queued only when
                // an inner step failed and set needReadyEvent.
                if (needReadyEvent) HtmlDocumentReady();
            }
            else
            {
                TurnOffWinWord();
                ShowHtmlEditor(false);
            }
            // EditFile is cleared in both modes, so each pending file is loaded only once.
            EditFile = "";

            App.InformHide();
        }

        /// <summary>
        /// Writes the signature into MailFile once per editor, then loads the file. HTML signatures
        /// go into HTML files unless the message is new, since the constructor already wrote one.
        /// Plain files get the signature with tags stripped.
        /// </summary>
        public void SignatureWrite(string MailFile, bool inWord, bool isRss)
        {
            this.isRSS = isRss;
            // RSS items never get a signature. isSignatureWrited is set even when nothing was
            // written, so later calls do not try again.
            if (isRss == false && isSignatureWrited == false && this.mySignature.Length != 0)
            {
                if (inWord)
                {
                    if (isNewEmail == false)
                        App.AddSignatureIntoHtmlFile(MailFile, this.mySignature);
                }
                else App.AddSignatureIntoTextFile(MailFile, App.StripHTML(this.mySignature));
            }
            isSignatureWrited = true;
            // A new HTML message is not reloaded here, because its body already came from the
            // constructor's signature file.
            if (inWord)
            {
                if (isNewEmail == false) LoadMessage(MailFile, true, isRss);
            }
            else LoadMessage(MailFile, false, false);
        }

        /// <summary>
        /// Gives the message a signature if none was written yet. It makes a fresh HTML or text
        /// file in MailDir, depending on mailEditor, and hands it to SignatureWrite.
        /// </summary>
        public void SignaturePlacement()
        {
            if (isSignatureWrited || this.mySignature.Length == 0) return;
            try
            {
                string MailFile = "";
                bool inWord = (mailEditor.ToLower() == "html");
                if (inWord)
                    MailFile = App.AddSlashPath(MailDir) + App.SetNumNameFile(MailDir,App.HFile);
                else
                    MailFile = App.AddSlashPath(MailDir) + App.SetNumNameFile(MailDir,App.TFile);
                if (MailFile.Length > 0)
                    SignatureWrite(MailFile, inWord, this.isRSS);
            }
            catch { }
        }

        /// <summary>
        /// Saves the message to the outbox. On success it asks for an immediate send/receive when
        /// the mailbox is online, then closes. On failure it shows the window again or closes it,
        /// depending on ShowMessageWindow.
        /// </summary>
        public void SaveAndSend()
        {
            // Must be set before SaveEML and Close, so the close triggered by a successful send
            // skips the draft save in OnClose.
            isSended = true;
            if (SaveEML("outbox"))
            {
                spell = false;
                // Global offline mode suppresses the send request; otherwise the sender item's Tag
                // picks the mailbox whose send/receive is started.
                if (!App.OfflineMode)
                {
                    string mailboxName = ((RibbonComboBoxItem)SendFrom.SelectedItem).Tag.ToString();
                    if (App.IsOnlineMode(mailboxName))
                    {
                        App.StartSendReceiveMailBox = mailboxName;
                        App.StartSendReceive = true;
                    }
                }
                Close();
            }
            else
            {
                spell = false;
                isSended = false;
                // isSended is reset first, so a later close can still save the unsent message as a
                // draft.
                if (ShowMessageWindow)
                {
                    ShowInTaskbar = true;
                    try { Show(); }
                    catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №653:   " + ex.Message); }
                }
                else
                {
                    try { Close(); }
                    catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №654:   " + ex.Message); }
                }
            }
        }

        private void mSend_Click(object sender, RoutedEventArgs e)
        {
            // Nothing is saved when the recipients fail validation; the warning line under the To
            // field flashes instead.
            if (CheckFields())
            {
                // The window is hidden while saving, and SaveAndSend shows it again if the save
                // fails.
                Hide();
                this.SaveAndSend();
            }
        }

        /// <summary>
        /// Saves to drafts and closes. A failed save brings the window back or closes it, depending
        /// on ShowMessageWindow.
        /// </summary>
        private void SaveToDraftsAndClose()
        {
            if (SaveEML("drafts"))
            {
                spell = false;
                Close();
            }
            else
            {
                spell = false;
                if (ShowMessageWindow == true)
                {
                    ShowInTaskbar = true;
                    Show();
                }
                else
                {
                    Close();
                }
            }
        }

        private bool SaveToDraftsOnly()
        {
            return SaveEML("drafts");
        }

        private void mSave_Click(object sender, RoutedEventArgs e)
        {
            // Hidden from the taskbar while saving; the failure path in SaveToDraftsAndClose puts
            // it back.
            ShowInTaskbar = false;
            Hide();
            this.SaveToDraftsAndClose();
            spell = false;
        }

        /// <summary>
        /// Returns false only when a required draft save fails; the Closing handler then cancels
        /// the close. Otherwise it stores the window layout, optionally empties MailDir and saves
        /// contacts.
        /// </summary>
        private bool OnClose()
        {//Эта процедура вызывается при каждом закрытии окна
            // Runs on every close, including after sending, so the receipt toggles become defaults
            // even when the message was sent.
            this.SaveConfirmCheckings();
            App.canSpellCheck = mSpellCheck.IsChecked == true;
            // A draft is saved only when closing normally (not CloseWithoutSave), without a send,
            // with unsaved changes, and when either the message came from drafts or save-on-close
            // is enabled.
            if (canSaveOnClose && isSended == false && isChanged == true &&
                (EditMode.IndexOf("drafts") >= 0 || App.SaveOnClose == true))
            {
                ShowInTaskbar = false;
                Hide();
                if (SaveToDraftsOnly() == false)
                {
                    spell = false;
                    ShowInTaskbar = true;
                    try { Show(); }
                    catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №655:   " + ex.Message); }
                    // After a failed draft save the window is shown again and the close is
                    // refused, so the text is not lost.
                    return false;
                }
                spell = false;
            }

            //Закрытие окна
            canSaveOnClose = true;
            //Save WINDOW STATE
            if (this.WindowState == System.Windows.WindowState.Maximized)
                App.MailEditorWindow = "Maximized";
            else
            {
                // The size is stored only for a normal window, so maximizing does not overwrite
                // the saved normal size. Height is taken from ActualHeight, width from Width.
                App.MailEditorWindow = "Normal";
                App.MailEditorWidth = (int)Math.Round(Width);
                App.MailEditorHeight = (int)Math.Round(ActualHeight);
            }
            //Удаляем временный файл
            if (App.DoEmptyTemp == true) App.EmptyFolder(App.AddSlashPath(MailDir), true);
            // Recipients are added to the address book only when the main form is showing a mail
            // list and the toggle is on.
            if (App.mainform.ListIsMail && mAddressBook.IsChecked == true) SaveContacts();
            ActionTimer.Stop();
            return true;
        }

        private void SendFrom_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skipped before Loaded, because the constructor sets the initial selection and
            // handles tooltip and crypto menu itself.
            if (isLoaded == false) return;
            try
            {
                string u = ((RibbonComboBoxItem)SendFrom.SelectedItem).Uid;
                SendFrom.ToolTip = ((RibbonComboBoxItem)SendFrom.SelectedItem).ToolTip;
            }
            catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №656:   " + ex.Message); }
            UpdateCryptMenu();
        }

        /// <summary>
        /// Sets the encryption and signing controls for the selected mailbox. When neither is
        /// available, the crypto group is collapsed and both toggles are disabled and unchecked.
        /// That makes the crypto arguments in _SaveEML false.
        /// </summary>
        public void UpdateCryptMenu()
        {
            try
            {
                string tag = ((RibbonComboBoxItem)SendFrom.SelectedItem).Tag.ToString();
                string MboxXmlFromFolder = App.MailFolderPath + tag + "\\";
                string mboxXmlGlobal = MboxXmlFromFolder + "mailbox.xml";
                string cryptIni = MboxXmlFromFolder + "crypt.ini";
                bool havePGP = false, haveCMS = false, PGPuse = true, CMSuse = true;
                if (havePGP || haveCMS)
                {
                    if (havePGP) mEncrypt.IsEnabled = true;
                    else mEncrypt.IsEnabled = false;
                    if (haveCMS) mSign.IsEnabled = true;
                    else mSign.IsEnabled = false;
                    if (PGPuse) mEncrypt.IsChecked = true;
                    else mEncrypt.IsChecked = false;
                    if (CMSuse) mSign.IsChecked = true;
                    else mSign.IsChecked = false;
                    mGroup1_1.Visibility = Visibility.Visible;
                }
                else
                {
                    mGroup1_1.Visibility = Visibility.Collapsed;
                    mEncrypt.IsEnabled = false; mSign.IsEnabled = false;
                    mEncrypt.IsChecked = false; mSign.IsChecked = false;
                }
            }
            catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №658:   " + ex.Message); }
        }

        private void RibbonWindow_Deactivated(object sender, EventArgs e)
        {
        }

        private void RibbonWindow_GotFocus(object sender, RoutedEventArgs e)
        {
        }

        private void RibbonWindow_Unloaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Forces a collection and waits for finalizers when the window unloads; failures
                // are only logged.
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
            catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №662:   " + ex.Message); }
        }

        private void CloseWithoutSave(object sender, RoutedEventArgs e)
        {
            this.CloseWithoutSave();
        }

        /// <summary>
        /// Clearing canSaveOnClose makes OnClose skip the draft save for this one close; it is set
        /// back afterwards in case the close does not complete.
        /// </summary>
        private void CloseWithoutSave()
        {
            this.canSaveOnClose = false;
            Close();
            canSaveOnClose = true;
        }
        //========Автокомплит
        private void RibbonWindow_MouseMove(object sender, MouseEventArgs e)
        {
        }

        private void MenuRibbon_MouseMove(object sender, MouseEventArgs e)
        {
        }

        private void HeaderFrame_MouseMove(object sender, MouseEventArgs e)
        {
        }

        private void msgItems_MouseMove(object sender, MouseEventArgs e)
        {
        }

        private void Border_MouseMove(object sender, MouseEventArgs e)
        {
        }

        private void Border_MouseMove_1(object sender, MouseEventArgs e)
        {
        }

        private void Border_MouseMove_2(object sender, MouseEventArgs e)
        {
        }

        private void mEncrypt_Click(object sender, RoutedEventArgs e)
        {
        }

        private void mSign_Click(object sender, RoutedEventArgs e)
        {
        }

        private void mWinWord_Click(object sender, RoutedEventArgs e)
        {
        }

        private void htmlText_DocumentReady(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Reapplies pending HTML at idle priority, once the editor can accept it; a failed attempt
        /// ends the loop and leaves the content pending in HtmlOnReady.
        /// </summary>
        public void HtmlDocumentReady()
        {
            // The queued action reads HtmlOnReady when it runs, not when it is queued. Content
            // changed before idle time is therefore what gets applied.
            if (HtmlOnReady.Length> 0)
                Dispatcher.BeginInvoke(DispatcherPriority.SystemIdle, new Action(() =>
            {
                while (true)
                {
                    try
                    {
                        if (HtmlOnReady.Length > 0)
                        {
                            // The HTML is applied only while HTML mode is on; in plain mode it
                            // stays pending.
                            if (mWinWord.IsChecked == true)
                            {
                                htmlText.ContentHtml = App.p2br(HtmlOnReady);
                                if (htmlText.ContentHtml.ToLower().IndexOf("about:") > 0)
                                {
                                    htmlText.ContentHtml = App.FixSrcInHtml(
                                        htmlText.ContentHtml, MailDir);
                                }
                                HtmlOnReady = "";
                            }
                        }
                        // The success path breaks too, so the body runs at most once per queued
                        // call.
                        break;
                    }
                    catch
                    {
                        break;
                    }
                }
                return;
            }));
        }

        /// <summary>
        /// Runs Word's spelling dialog on the body and writes the corrected text back into the
        /// editor. It returns the corrected HTML in HTML mode or the new plain text otherwise, and
        /// an empty string when skipped or when Word fails.
        /// </summary>
        private string CheckSpell()
        {
            // Without Word there is no check. HTML containing object, embed or script tags is also
            // not checked, so embedded media are never sent through Word.
            if (App.WinWordExists == false) return "";
            if (mWinWord.IsChecked == true)
            {
                string s = htmlText.ContentHtml.ToLower();
                if (s.IndexOf("<object") >= 0 || s.IndexOf("<embed") >= 0 ||
                    s.IndexOf("<javascript") >= 0 || s.IndexOf("<script") >= 0) return "";
            }
            // The information banner is painted by pumping messages and refreshing the main form
            // before Word starts and blocks the thread.
            App.Inform("", "Проверка орфографии текста письма", true, "top");
            try { System.Windows.Forms.Application.DoEvents(); }
            catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №665:   " + ex.Message); }
            try { App.mainform.Refresh(); }
            catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №666:   " + ex.Message); }
            try { App.mainform.InvalidateVisual(); }
            catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №667:   " + ex.Message); }
            try { System.Windows.Forms.Application.DoEvents(); }
            catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №668:   " + ex.Message); }
            try
            {
                object oMissingObj = null;
                object oFalseObj = false;
                Microsoft.Office.Interop.Word.Application oWord =
                    new Microsoft.Office.Interop.Word.Application();
                try
                {
                    // Plain mode checks the editor's text. HTML mode replaces it below with the
                    // HTML, with line breaks removed so each attribute stays on one line.
                    string body = TextFromWord();
                    List<string> img = new List<String>();
                    if (mWinWord.IsChecked == true)
                    {
                        // Records every src attribute value in document order, so they can be put
                        // back after Word rewrites them. For example, <img src="a.png"> records
                        // "a.png": collection starts after the five characters src=" and stops at
                        // the next quote.
                        body = App.p2br(htmlText.ContentHtml).Replace("\r\n", "").Replace("\n", "").Replace("\r", "");
                        string imgTag = ""; bool tagStarded = false;
                        for (int i = 0; i < body.Length; i++)
                        {
                            try
                            {
                                if (i > 5 && body.Substring(i - 5, 5).ToLower() == "src=\"")
                                { tagStarded = true; imgTag = ""; }
                                if (tagStarded && body.Substring(i, 1).ToLower() == "\"")
                                {
                                    tagStarded = false;
                                    if (imgTag.Length > 0) img.Add(imgTag);
                                    imgTag = "";
                                }
                                if (tagStarded) imgTag += body.Substring(i, 1);
                            }
                            catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №677:   " + ex.Message); }
                        }
                    }
                    if (body.Length > 0)
                    {
                        oWord.DisplayAlerts = Microsoft.Office.Interop.Word.WdAlertLevel.wdAlertsNone;
                        oWord.Visible = false;
                        object oMissing = Type.Missing;
                        object Unknown = Type.Missing;
                        object oFalse = Type.Missing;
                        object oTrue = Type.Missing;
                        object Optional3 = Type.Missing;
                        // A unique checkspell subfolder of MailDir holds the HTML file Word opens
                        // and saves back.
                        string path1 = MailDir + App.SetNumNameDir(MailDir,"checkspell") + "\\";
                        try { Directory.CreateDirectory(path1); }
                        catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №678:   " + ex.Message); }
                        string fpath1 = path1 + App.HFile;
                        object filetype = null;
                        bool docReady = true;
                        // In HTML mode the body is written as a Unicode file, wrapped in <HTML>
                        // tags if it has none, and the new Word document is based on that file. In
                        // plain mode Unknown stays Missing, so a blank document is created
                        // instead.
                        if (mWinWord.IsChecked == true)
                        {
                            try
                            { filetype = Microsoft.Office.Interop.Word.WdSaveFormat.wdFormatFilteredHTML; }
                            catch { filetype = Microsoft.Office.Interop.Word.WdSaveFormat.wdFormatHTML; }
                            App.WaitForDeleteFile(fpath1);
                            if (body.ToLower().IndexOf("<html") < 0)
                                body = "<HTML>" + Environment.NewLine + body + Environment.NewLine + "</HTML>";
                            App.TextToFile(body, fpath1, System.Text.Encoding.Unicode);
                            if (App.SafeFileExists(fpath1))
                            {
                                // These variables are the Documents.Add arguments: the file as
                                // template, false for NewTemplate, automatic format detection, and
                                // invisible.
                                Unknown = fpath1; oTrue = false; oFalse = Microsoft.Office.Interop.Word.WdOpenFormat.wdOpenFormatAuto;
                            }
                            else docReady = false;
                        }
                        if (docReady)
                        {
                            // If the temporary file could not be written, docReady is false and
                            // Word is only quit below.
                            Microsoft.Office.Interop.Word._Document oDoc = oWord.Documents.Add(ref Unknown, ref oTrue, ref oFalse, ref oFalseObj);
                            try
                            {
                                // A blank document gets the plain text inserted at its start
                                // before checking.
                                if (mWinWord.IsChecked != true)
                                    oDoc.Words.First.InsertBefore(TextFromWord());
                                int er = oDoc.SpellingErrors.Count;
                                oDoc.GrammarChecked = false; oDoc.SpellingChecked = false;
                                // spell must be true before the background worker starts, because
                                // bg_DoWork loops only while it stays true.
                                spell = true; GetSpellcheckingHandle();
                                try { System.Windows.Forms.Application.DoEvents(); }
                                catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №680:   " + ex.Message); }
                                // CheckSpelling shows Word's modal spelling dialog and returns
                                // when the user closes it; errors are only logged.
                                try
                                { oDoc.CheckSpelling(ref Optional3, ref Optional3, ref Optional3, ref Optional3, ref Optional3, ref Optional3, ref Optional3, ref Optional3, ref Optional3, ref Optional3, ref Optional3, ref Optional3); }
                                catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №681:   " + ex.Message); }
                                // Clearing spell ends the bg_DoWork loop that keeps the dialog in
                                // front.
                                spell = false; try { bg.Dispose(); }
                                catch { ; }
                                object o1 = 0;
                                // The range ends one before the last character, leaving out Word's
                                // closing paragraph mark, so the text gets no extra line break.
                                object o2 = oDoc.Characters.Count - 1;
                                if (mWinWord.IsChecked == true)
                                {
                                    oDoc.WebOptions.Encoding = Microsoft.Office.Core.MsoEncoding.msoEncodingCyrillic;
                                    // The document is saved over the same temporary file as
                                    // filtered HTML (or plain HTML) with Cyrillic web encoding,
                                    // then read back as the new body.
                                    oDoc.SaveAs(ref Unknown, ref filetype, ref oMissing, ref oMissing, ref oMissing, ref oMissing, ref oMissing, ref oMissing, ref oMissing, ref oMissing, ref oMissing, ref oMissing, ref oMissing, ref oMissing, ref oMissing, ref oMissing);
                                    try { oDoc.Close(ref oFalseObj, ref oMissingObj, ref oMissingObj); }
                                    catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №682:   " + ex.Message); }
                                    try { oWord.Quit(ref oFalseObj, ref oMissingObj, ref oMissingObj); }
                                    catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №683:   " + ex.Message); }
                                    App.InformHide();
                                    try { App.mainform.Refresh(); }
                                    catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №684:   " + ex.Message); }
                                    try { App.mainform.InvalidateVisual(); }
                                    catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №685:   " + ex.Message); }
                                    try { System.Windows.Forms.Application.DoEvents(); }
                                    catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №686:   " + ex.Message); }
                                    //Возвращаем исходный HTML
                                    string newbody = App.p2br(App.TextFromFile(fpath1));
                                    // Word's src values are replaced in order by the recorded
                                    // originals. Text up to and including each src=" is copied and
                                    // the next original value appended; Word's value is skipped
                                    // until its closing quote, and the rest of the body is added
                                    // at the end. So src="x" becomes src="a.png" when "a.png" was
                                    // recorded first.
                                    if (img.Count > 0)
                                    {
                                        string imgTag = ""; bool tagStarded = false;
                                        int imgCt = 0, imgst = 0;
                                        string repl = ""; body = newbody;
                                        for (int i = 0; i < body.Length; i++)
                                        {
                                            try
                                            {
                                                if (i > 5 && body.Substring(i - 5, 5).ToLower() == "src=\"")
                                                {
                                                    imgCt++;
                                                    if (imgst >= 0)
                                                    {
                                                        repl += body.Substring(imgst, i - imgst);
                                                        try { repl += img[imgCt - 1]; }
                                                        catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №687:   " + ex.Message); }
                                                    }
                                                    imgst = -1; tagStarded = true; imgTag = "";
                                                }
                                                if (tagStarded && body.Substring(i, 1).ToLower() == "\"")
                                                {
                                                    tagStarded = false; imgst = i; imgTag = "";
                                                }
                                                if (tagStarded) imgTag += body.Substring(i, 1);
                                                // On the last character, the text after the last
                                                // replaced value is appended.
                                                if (i == body.Length - 1 && imgst > 0 && i > imgst)
                                                { repl += body.Substring(imgst, (i + 1) - imgst); }
                                            }
                                            catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №688:   " + ex.Message); }
                                        }
                                        // The rebuilt body is used only if something was rebuilt
                                        // and at least one src was found.
                                        if (repl.Length > 0 && imgCt > 0) newbody = repl;
                                    }
                                    try
                                    {
                                        htmlText.ContentHtml = newbody;
                                        if (htmlText.ContentHtml.ToLower().IndexOf("about:") > 0)
                                        {
                                            htmlText.ContentHtml = App.FixSrcInHtml(
                                                htmlText.ContentHtml, MailDir);
                                        }
                                    }
                                    catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №689:   " + ex.Message); }
                                    return newbody;
                                }
                                else
                                {
                                    // Plain mode takes the corrected document text, converts it to
                                    // HTML for the editor and returns the editor's text
                                    // afterwards.
                                    htmlText.ContentHtml = App.TextToHTML(oDoc.Range(ref o1, ref o2).Text);
                                    if (htmlText.ContentHtml.ToLower().IndexOf("about:") > 0)
                                    {
                                        htmlText.ContentHtml = App.FixSrcInHtml(
                                            htmlText.ContentHtml, MailDir);
                                    }
                                    try { oDoc.Close(ref oFalseObj, ref oMissingObj, ref oMissingObj); }
                                    catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №690:   " + ex.Message); }
                                    try { oWord.Quit(ref oFalseObj, ref oMissingObj, ref oMissingObj); }
                                    catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №691:   " + ex.Message); }
                                    App.InformHide();
                                    try { App.mainform.Refresh(); }
                                    catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №692:   " + ex.Message); }
                                    try { App.mainform.InvalidateVisual(); }
                                    catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №693:   " + ex.Message); }
                                    try { System.Windows.Forms.Application.DoEvents(); }
                                    catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №694:   " + ex.Message); }
                                    return TextFromWord();
                                }
                            }
                            catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №695:   " + ex.Message); }
                            // Reached only when an error occurs after the document was created;
                            // Word is then quit below.
                            try { oDoc.Close(ref oFalseObj, ref oMissingObj, ref oMissingObj); }
                            catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №696:   " + ex.Message); }
                        }
                    }
                }
                catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №697:   " + ex.Message); }
                try { oWord.Quit(ref oFalseObj, ref oMissingObj, ref oMissingObj); }
                catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №698:   " + ex.Message); }
            }
            catch { }
            // Every path that did not return above ends here with the banner hidden, the main form
            // repainted and an empty result.
            App.InformHide();
            try { App.mainform.Refresh(); }
            catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №699:   " + ex.Message); }
            try { App.mainform.InvalidateVisual(); }
            catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №700:   " + ex.Message); }
            try { System.Windows.Forms.Application.DoEvents(); }
            catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №701:   " + ex.Message); }
            return "";
        }

        private void RibbonWindow_Loaded(object sender, RoutedEventArgs e)
        {
            isLoaded = true;
            isChanged = true;
        }

        /// <summary>
        /// The first activation decides whether autocomplete is available and starts the 0.2 s
        /// ActionTimer if contacts exist. Every activation puts focus in the editor.
        /// </summary>
        private void RibbonWindow_Activated(object sender, EventArgs e)
        {
            if (comboContacts==false && isInitAB == false)
            {
                try
                {
                    this.AC = App.mainform.AllContacts.Count > 0;
                    if (AC)
                    {
                        this.ActionTimer.Tick += new EventHandler(ActionTimerEvent);
                        this.ActionTimer.Interval = TimeSpan.FromSeconds(0.2);
                        // ABshow = 1 defers loading the address book until the first click or
                        // typed request, which then loads it at once.
                        this.ABshow = 1; this.ActionTimer.Start();
                    }
                }
                catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №702:   " + ex.Message); }
                isInitAB = true;
            }
            // Focus goes to the body editor on every activation, including returns from dialogs.
            try { FocusManager.SetFocusedElement(this, htmlText); }
            catch {  }
        }

        /// <summary>
        /// Brings the given window to the foreground and reports whether a non-zero handle was
        /// given; 0 means FindWindow found nothing.
        /// </summary>
        private bool BringToFront(int hWnd)
        {
            try
            {
                if (hWnd != 0)
                {
                    SetForegroundWindow(hWnd);
                    try { System.Windows.Forms.Application.DoEvents(); }
                    catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №704:   " + ex.Message); }
                    return true;
                }
            }
            catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №705:   " + ex.Message); }
            return false;
        }

        /// <summary>
        /// Runs on the worker thread while spell is true. It repeatedly looks up a fixed list of
        /// window class names and spelling-dialog titles and brings each one found to the
        /// foreground, so Word's dialog is not hidden behind this window.
        /// </summary>
        void bg_DoWork(object sender, DoWorkEventArgs e)
        {
            while (spell)
            {
                try
                {
                    // Each lookup has its own try, so a failing lookup does not skip the ones
                    // after it.
                    try { BringToFront(FindWindow("bosa_sdm_msword", 0)); }
                    catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №706:   " + ex.Message); }
                    try { BringToFront(FindWindow("bosa_sdm_Microsoft Office Word 12.0", 0)); }
                    catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №707:   " + ex.Message); }
                    try { BringToFront(FindWindow("bosa_sdm_Microsoft Office Word 10.0", 0)); }
                    catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №708:   " + ex.Message); }
                    try { BringToFront(FindWindow("bosa_sdm_Microsoft Office Word 11.0", 0)); }
                    catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №709:   " + ex.Message); }
                    try { BringToFront(FindWindow("bosa_sdm_Microsoft Office Word 13.0", 0)); }
                    catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №710:   " + ex.Message); }
                    try { BringToFront(FindWindow("bosa_sdm_Microsoft Office Word 14.0", 0)); }
                    catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №711:   " + ex.Message); }
                    try { BringToFront(FindWindow("bosa_sdm_Microsoft Office Word 15.0", 0)); }
                    catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №712:   " + ex.Message); }
                    try { BringToFront(FindWindow("bosa_sdm_Microsoft Office Word 16.0", 0)); }
                    catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №713:   " + ex.Message); }
                    try { BringToFront(FindWindow("bosa_sdm_Microsoft Office Word 17.0", 0)); }
                    catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №714:   " + ex.Message); }
                    try { BringToFront(FindWindow("bosa_sdm_Microsoft Office Word *", 0)); }
                    catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №715:   " + ex.Message); }
                    // Title lookups need the dialog's caption to match exactly, which is why both
                    // capitalisations of each language name are tried.
                    try { BringToFront(FindWindow(null, "Орфография: русский (Россия)")); }
                    catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №716:   " + ex.Message); }
                    try { BringToFront(FindWindow(null, "Орфография: Русский (Россия)")); }
                    catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №717:   " + ex.Message); }
                    try { BringToFront(FindWindow(null, "Орфография: английский (США)")); }
                    catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №718:   " + ex.Message); }
                    try { BringToFront(FindWindow(null, "Орфография: Английский (США)")); }
                    catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №719:   " + ex.Message); }
                    try { System.Windows.Forms.Application.DoEvents(); }
                    catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №720:   " + ex.Message); }
                }
                catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №721:   " + ex.Message); }
            }
        }

        /// <summary>
        /// A new worker is created on every check; it ends by itself once spell goes back to false.
        /// </summary>
        public void GetSpellcheckingHandle()
        {
            bg = new BackgroundWorker();
            bg.DoWork += new DoWorkEventHandler(bg_DoWork);
            bg.RunWorkerAsync();
        }

        #region "Символы и вкладки"
        private void mSymbPaste_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The menu item's Uid is the text or marker that SymbPaste inserts.
                SymbPaste(((RibbonMenuItem)sender).Uid);
            }
            catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №722:   " + ex.Message); }
        }
        #endregion

        /// <summary>
        /// In HTML mode, offers to embed Flash, video or audio files into the body instead of
        /// attaching them. It returns true only when markup was inserted, and AttachFile then
        /// attaches nothing.
        /// </summary>
        private bool InsertMedia(string filename, bool ShowFileName)
        {
            // Plain mode, an empty path or a missing file means nothing is embedded, so the file
            // is attached normally.
            if (mWinWord.IsChecked == false || filename.Length == 0 ||
                App.SafeFileExists(filename) == false) return false;
            String Html = "";
            try
            {
                string ext = App.ExtractFileExt(filename);
                if (ext.Length > 0) ext = ext.Substring(1).ToLower();
                if (ext.Length == 0) { return false; }
                // Each branch first asks the user through WantInsert. Declining leaves Html empty,
                // so the method returns false and the file is attached.
                if (ext == "flv" || ext == "fla" || ext == "swf")
                {
                    if (WantInsert(filename, "флэш ролик", ShowFileName))
                        Html = "<object classid=\"clsid:D27CDB6E-AE6D-11cf-96B8-444553540000\" " +
                          "codebase=\"http://download.macromedia.com/pub/shockwave/cabs/flash/" +
                          "swflash.cab#version=6,0,29,0\" width=\"640\" height=\"480\"><param " +
                          "name=\"movie\" value=\"file:///" + filename + "\" /><param name=\"quality\" " +
                          "value=\"high\" /><param name=\"menu\" value=\"false\" /><param name=\"wmode\" " +
                          "value=\"\" /><embed src=\"file:///" + filename + "\" wmode=\"\" quality=\"high\" " +
                          "menu=\"false\" pluginspage=\"http://www.macromedia.com/go/getflashplayer\" type=\"" +
                          "application/x-shockwave-flash\" width=\"640\" height=\"480\"></embed></object>";
                }
                else
                    if (ext == "avi" || ext == "asf" || ext == "wmv" || ext == "avs" || ext == "mkv"
                        || ext == "mov" || ext == "3gp" || ext == "mp4" || ext == "mpg" || ext == "ogm" ||
                        ext == "vob" || ext == "rm" || ext == "rmvb" || ext == "ts" || ext == "tp" || ext == "ifo" || ext == "nsv")
                {
                        if (WantInsert(filename, "видеозапись", ShowFileName))
                        {
                            string autostart = "false";
                            if (App.ConfirmDialogue("Вложение видеозаписи", "Включить автоматическое воспроизведение видеозаписи при открытии письма?"))
                                autostart = "true";
                            Html = "<EMBED width=\"640\" height=\"522\" src=\"file:///" + filename.Replace("\"", "") + "\" CONTROLS=\"true\" " +
                                "AUTOSTART=\"" + autostart + "\" BORDER=\"0\"></EMBED><BR>";
                        }
                }
                else
                    if (ext == "mp3" || ext == "aac" || ext == "wav" || ext == "wma" ||
                        ext == "mid" || ext == "cda" || ext == "flac" || ext == "m4a" || ext == "mka" ||
                        ext == "mp2" || ext == "mpa" || ext == "mpc" || ext == "afe" || ext == "ofr" ||
                        ext == "ogg" || ext == "ra" || ext == "wv" || ext == "tta" || ext == "ac3" || ext == "dts"
                        || ext == "asx" || ext == "wax" || ext == "m3u" || ext == "m3u8" || ext == "pls"
                        || ext == "kpl" || ext == "cue" || ext == "wvx" || ext == "wmx")
                {
                        if (WantInsert(filename, "аудиозапись", ShowFileName))
                        {
                            string autostart = "false";
                            if (App.ConfirmDialogue("Вложение аудиозаписи", "Включить автоматическое воспроизведение аудиозаписи при открытии письма?"))
                                autostart = "true";
                            Html = "<EMBED src=\"file:///" + filename.Replace("\"", "") + "\" CONTROLS=\"true\" " +
                                "AUTOSTART=\"" + autostart + "\" BORDER=\"0\"></EMBED><BR>";
                        }
                }
                // The markup is inserted where the editor's caret is.
                if (Html.Length > 0) htmlText.Document.InsertHTML(Html);
            }
            catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №724:   " + ex.Message); }
            return Html.Length > 0;
        }
        /// <summary>
        /// Asks whether to put a file of the given kind into the body. The file name is shown on
        /// its own line only when ShowFileName is true.
        /// </summary>
        public bool WantInsert(string AttFilePath, string TypeDoc, bool ShowFileName)
        {
            string filen = ""; if (ShowFileName) filen = "\r\n«" + 
                App.ExtractFileName(AttFilePath) + "»";
            return App.ConfirmDialogue("Вложение документа", "Вы хотите вставить " +
                TypeDoc + filen + "\r\nв текст письма?");
        }
        /// <summary>
        /// When AlwaysArchiveEXE is on and the file has an .exe extension (any case), it is zipped
        /// and the zip attached instead. True means this path handled the file.
        /// </summary>
        public bool AttachEXEFile(string AttFilePath)
        {
            string ext = "";
            if (AttFilePath.Length > 0 && App.SafeFileExists(AttFilePath))
            {
                ext = App.ExtractFileExt(AttFilePath);
                if (ext.Length > 0) ext = ext.Substring(1).ToLower();
            }
            return (App.AlwaysArchiveEXE == true && ext == "exe" && AttachInZip(AttFilePath));
        }
        /// <summary>
        /// Adds a file to the attachment panel. It returns true when added or when an .exe was
        /// zipped instead, and false when the file was embedded as media, is already attached, is
        /// missing while AlreadyExists is true, or an error occurs.
        /// </summary>
        public bool AttachFile(string AttFilePath, bool AlreadyExists, bool ShowFileName)
        {
            try
            {          
                if (AttachEXEFile(AttFilePath)) return true;
                string ext = "";
                if (AttFilePath.Length > 0 && App.SafeFileExists(AttFilePath))
                {
                    ext = App.ExtractFileExt(AttFilePath);
                    if (ext.Length > 0) ext = ext.Substring(1).ToLower();
                }
                // An embedded file is never also attached, so the method returns false even though
                // the user's request was handled.
                if(InsertMedia(AttFilePath, ShowFileName)) return false;
                // AlreadyExists = false skips the existence check, as AttachInZip does for the
                // archive it just created.
                if (!AlreadyExists || App.SafeFileExists(AttFilePath))
                {
                    // A path already in AttFiles is not added twice.
                    if (App.IndexOfString(AttFiles, AttFilePath) < 0)
                    {
                        int i = AttFiles.Count;
                        // The first attachment opens the 205-px attachment column, widening the
                        // window by 205 if it is under 650. For example, a 600-wide window becomes
                        // 805.
                        if (i==0)
                        {
                            if (this.Width < 650)
                            {
                                this.Width += 205;
                            }
                            MainFrameC1.Width =
                                new GridLength(205, GridUnitType.Pixel);
                        }
                        this.isChanged = true;
                        // The path is added to AttFiles before the controls are created, so row
                        // index i matches the path's position in the list.
                        AttFiles.Add(AttFilePath);

                        string fileName = App.ExtractFileName(AttFilePath);
                        Button btn = new Button();
                        btn.Style = (Style)this.FindResource("AttButton");
                        // Row i is placed at i·30 px, matching ArrangeElements' layout while lft
                        // and dltTop are 0.
                        btn.Margin = new Thickness(0, dltTop + (i) * 30, 0, 0);
                        btn.Width = 224; btn.Height = 30;
                        btn.ToolTip = fileName; btn.Tag = AttFilePath; btn.Uid = fileName;
                        btn.VerticalAlignment = System.Windows.VerticalAlignment.Top;
                        btn.Click += new RoutedEventHandler(btnAtt_Click);
                        AttListContent.Children.Add(btn);

                        TextBlock t = new TextBlock();
                        // The label cannot be hit-tested, so clicks pass through to the button
                        // beneath it.
                        t.Margin = new Thickness(40, dltTop + 5 + (i) * 30, 0, 0);
                        t.IsHitTestVisible = false;
                        t.Text = fileName;
                        t.ToolTip = fileName;
                        t.Tag = AttFilePath;
                        t.FontSize = 12;
                        t.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                        t.Foreground = (Brush)this.FindResource("ThemeTextForeground");
                        t.TextWrapping = TextWrapping.NoWrap;
                        t.TextAlignment = TextAlignment.Left;
                        AttListContent.Children.Add(t);
                        return true;
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Runs every 0.2 s in text-box mode. It fires a deferred autocomplete, returns focus when
        /// the pop-up asks, and inserts the address the pop-up hands over.
        /// </summary>
        private void ActionTimerEvent(object sender, EventArgs e)
        {
            if (comboContacts) return;
            try
            {
                /* Автокомплит */
                if (this.ACshow > 0)
                {
                    // Counts ticks from 1. When it passes ACtime (4), the stored request is
                    // replayed, about 0.8 s after typing.
                    this.ACshow++;
                    if (this.ACshow > this.ACtime)
                    {
                        this.ACshow = 0;
                        if (this.ACsender != null && this.ACwd.Length > 0)
                            ShowABFromTextBox(this.ACsender, this.ACwd);
                    }
                }
                if (ab != null && ab.Opacity == 1)
                {
                    // isBack is the pop-up's request to give focus back to the current field, with
                    // the caret at the end of its text.
                    if (ab.isBack)
                    {
                        ab.isBack = false;
                        if (ABField == "SendTo")
                        {
                            SendTo.Focus();
                            try
                            {
                                SendTo.SelectionStart = SendTo.Text.Length;
                            }
                            catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №726:   " + ex.Message); }
                        }
                        if (ABField == "SendBCopy")
                        {
                            SendBCopy.Focus();
                            try
                            {
                                SendBCopy.SelectionStart = SendBCopyText.Length;
                            }
                            catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №728:   " + ex.Message); }
                        }
                        UpdateAfterHideAB();
                    }
                    // isSet means the user picked contacts; their addresses are in ab.mailTo and
                    // are appended to the current field.
                    if (ab.isSet)
                    {
                        if (App.RemoveSpaces(ab.mailTo).Length > 0)
                        {
                            string rest = "";
                            string st = "";
                            if (ABField == "SendTo") st = SendToText;
                            if (ABField == "SendBCopy") st = SendBCopyText;
                            if (st.Length > 0)
                            {
                                if (ACl >= 0 && ab.AllContacts.Visibility == Visibility.Visible)
                                    st = st.Remove(ACl);
                                st = App.RemoveSpaces(st);
                            }
                            ACl = -1;
                            if (st.Length > 0)
                            {
                                if (st.Substring(st.Length - 1) != "," && st.Substring(st.Length - 1) != ";")
                                    rest = ",";
                                rest += " ";
                            }

                            rest = st + rest + ab.mailTo;
                            // AC is turned off while the field text is set, so the TextChanged
                            // handler does not treat the insertion as typing and reopen the
                            // pop-up.
                            bool tmp = AC; AC = false;
                            if (ABField == "SendTo")
                            {
                                SendTo.Text = rest; SendTo.Focus();
                                try
                                {
                                    SendTo.SelectionStart = SendTo.Text.Length;
                                }
                                catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №729:   " + ex.Message); }
                            }
                            if (ABField == "SendBCopy")
                            {
                                SendBCopyText = rest;
                                SendBCopy.Focus();
                                try
                                {
                                    SendBCopy.SelectionStart = SendBCopyText.Length;
                                }
                                catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №731:   " + ex.Message); }
                            }
                            AC = tmp; ab.ABField = rest;
                        }
                        // The pop-up's selection and search box are reset, so the same pick is not
                        // inserted again on the next tick.
                        ab.isSet = false; ab.mailTo = ""; ab._wordwheel.Text = "";
                        ab._contactPanel.SelectedItems.Clear(); ab.AllContactsPanel.SelectedItems.Clear();
                    }
                }
            }
            catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №732:   " + ex.Message); }
        }

        /// <summary>
        /// Inserts a symbol or snippet into the body as HTML. The first matching rule wins: any Uid
        /// containing "P" inserts the struck-out P, one containing "___" inserts a rule, and a tab
        /// or "|tab|" inserts seven non-breaking spaces; anything else is inserted as-is.
        /// </summary>
        private void SymbPaste(string SymbUid)
        {
            try
            {
                // The "|newline|" marker becomes a line break followed by a non-breaking space.
                if (SymbUid == "|newline|")
                {
                    SymbUid = "<br>&nbsp;";
                }
                if (SymbUid.IndexOf("P") >= 0)
                    htmlText.Document.InsertHTML("&nbsp;<S>P</S>&nbsp;");
                else if (SymbUid.IndexOf("___") >= 0)
                    htmlText.Document.InsertHTML("<HR>");
                else if (SymbUid.IndexOf("\t") >= 0 || SymbUid == "|tab|")
                    htmlText.Document.InsertHTML("&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;");
                else
                    htmlText.Document.InsertHTML(SymbUid);
            }
            catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №733:   " + ex.Message); }
        }

        private void htmlText_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                base.OnKeyDown(e);
                // The shortcuts work only when Ctrl is the only modifier held; Ctrl+Shift and the
                // like fall through.
                if (Keyboard.Modifiers == ModifierKeys.Control)
                {
                    switch (e.Key)
                    {
                        case Key.D1:
                            SymbPaste(s1.Uid); break;
                        case Key.D2:
                            SymbPaste(s2.Uid); break;
                        case Key.D3:
                            SymbPaste(s3.Uid); break;
                        case Key.D4:
                            SymbPaste(s4.Uid); break;
                        case Key.D5:
                            SymbPaste(s5.Uid); break;
                        case Key.D6:
                            SymbPaste(s6.Uid); break;
                        case Key.D7:
                            SymbPaste(s7.Uid); break;
                        case Key.D8:
                            SymbPaste(s8.Uid); break;
                        case Key.D9:
                            SymbPaste(s9.Uid); break;
                        case Key.D0:
                            SymbPaste(s0.Uid); break;
                        case Key.OemMinus:
                            SymbPaste(s_.Uid); break;
                        // Ctrl with Oem3, Ctrl+minus and Ctrl+Enter insert a tab, the s_ item's
                        // symbol and a line break; Ctrl+0 to Ctrl+9 insert the s0 to s9 menu
                        // items' symbols.
                        case Key.Oem3:
                            SymbPaste("\t"); break;
                        case Key.Return:
                            SymbPaste("<br>&nbsp;"); break;
                    }
                }
            }
            catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №734:   " + ex.Message); }
        }
        private void mAttachFile_PopupOpened(object sender, RoutedEventArgs e)
        {
        }

        private void mAttachFile_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
        }

        private void help_executed(object sender, ExecutedRoutedEventArgs e)
        {
            // The help topic is the type name after its first dot, so PridaTix.MailEditor opens
            // the "MailEditor" topic.
            App.ShowHelp(this.GetType().ToString().Substring(this.GetType().ToString().IndexOf(".") + 1));
        }

        private void help_Click(object sender, RoutedEventArgs e)
        {
            help_executed(sender, null);
        }

        /// <summary>
        /// Stores the text box's Tag, Uid and the keyword in fields, then opens the pop-up through
        /// ThreadShowABFromTextBox.
        /// </summary>
        private void ShowABFromTextBox(object sender, string keyword)
        {
            if (comboContacts) return;
            try
            {
                this._senderTag = ((TextBox)sender).Tag.ToString();
                this._senderUid = ((TextBox)sender).Uid;
                this._keyword = keyword;
                // StrToInt parses the SendTo box's Tag; the result is stored in _SendToTag.
                this._SendToTag = App.StrToInt(SendTo.Tag.ToString());
                this.ThreadShowABFromTextBox();
            }
            catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №735:   " + ex.Message); }
        }

        private void ThreadShowABFromTextBox()
        {
            if (comboContacts) return;
            try
            {
                string myTag = _senderTag; string myUid = _senderUid;
                string myKeyword = _keyword;
                // Same lazy load as in cap_SendTo_MouseUp: the first request after activation
                // loads the address book.
                if (ABshow > 0 && ab == null)
                {
                    ABshow++;
                    if (ABshow > 1)
                    {
                        try
                        {
                            ABshow = 0;
                            InitAB();
                            ab.InitAB();
                            if (ab != null && AC) ResizeAB();
                        }
                        catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1457:   " + ex.Message); }
                    }
                }
                if (!AC) return;
                int myInt = 0;
                string q = myTag;
                if (q.Length == 0) { return; }
                try { myInt = Convert.ToInt32(q); }
                catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №736:   " + ex.Message); }
                // The sending box's Tag must parse to a positive number, which becomes the
                // pop-up's top offset; the Uid must name the field.
                if (myInt <= 0) { return; }
                q = myUid;
                if (q.Length == 0) { return; }
                ABField = q;
                ShowABook(myInt, myKeyword);
            }
            catch(Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1458:   " + ex.Message); }
        }

        #region "Сохранение письма в EML"
        /// <summary>
        /// Wraps _SaveEML. spell is always cleared, and isChanged is cleared on success, so a later
        /// close does not save again.
        /// </summary>
        bool SaveEML(string FolderName)
        {
            bool res = _SaveEML(FolderName); spell = false;
            if (res) isChanged = false;
            return res;
        }

        /// <summary>
        /// Writes the message into FolderName ("outbox" or "drafts") of the selected mailbox and
        /// returns whether any message was written.
        /// </summary>
        bool _SaveEML(string FolderName)
        {
            // save records whether a CreateEmail call succeeded; save1 records whether any call
            // was attempted.
            bool save = false, save1 = false;
            try
            {
                //Get Parameters
                string tag = ((RibbonComboBoxItem)SendFrom.SelectedItem).Tag.ToString();
                // The first global section of mailbox.xml supplies the sender. A different reply
                // address that contains "@" after its first character replaces both the From
                // address and the From name.
                string mailbox = App.MailFolderPath + tag + "\\" + "mailbox.xml";
                string FromName = "", FromEmail = "", FromOrg, ReplyName = "", ReplyEmail = "";
                if (App.SafeFileExists(mailbox))
                {
                    foreach (var c in XDocument.Load(mailbox).Elements("mailbox").Elements("global"))
                    {
                        FromName = c.Element("FromName").Value;
                        FromEmail = App.RemoveSpaces(c.Element("FromEmail").Value);
                        FromOrg = c.Element("FromOrg").Value;
                        ReplyName = c.Element("ReplyName").Value;
                        ReplyEmail = App.RemoveSpaces(c.Element("ReplyEmail").Value);
                        if (ReplyEmail.Length > 0 && FromEmail.ToLower() != ReplyEmail.ToLower()
                            && ReplyEmail.IndexOf("@") > 0)
                        {
                            FromEmail = ReplyEmail; FromName = ReplyName;
                        }
                        break;
                    }
                }
                // Without a sender address nothing is written and the save fails.
                if (FromEmail.Length == 0) return false;
                //X_Priority:
                string strX_Priority = "Normal";
                // The importance toggle sets the X-Priority value passed to CreateEmail.
                if (mImportance.IsChecked == true) strX_Priority = "High";
                //Disposition-Notification-To
                string strDisp = "false";
                //Return-Receipt-To
                bool confReceipt = mConfirmReceipt.IsChecked == true;
                bool confReceiving = mConfirmReceiving.IsChecked == true;
                bool confRead = mConfirmRead.IsChecked == true;
                //SendFrom
                string strFromName = FromName, strFromEmail = FromEmail;
                // The target folder is created if needed. messages.xml in it indexes the messages,
                // and the message files go into its files\ subfolder.
                string impMailFolder = App.getMailFolderPath(FolderName, tag);
                //Проверяем наличие папки
                if (Directory.Exists(impMailFolder) == false) System.IO.Directory.CreateDirectory(impMailFolder);
                if (System.IO.Directory.Exists(impMailFolder) == false) return false;
                string impXmlFile = impMailFolder + "messages.xml";
                impMailFolder = impMailFolder + "files\\";
                //Проверяем наличие папки
                if (System.IO.Directory.Exists(impMailFolder) == false)
                    System.IO.Directory.CreateDirectory(impMailFolder);
                if (System.IO.Directory.Exists(impMailFolder) == false) return false;
                string fileprefix = "M_tdm";
                // A non-empty Uid is the path of the message being edited, so saving overwrites
                // it. Otherwise a new file name with the "M_tdm" prefix is taken, unique within
                // the folder.
                string MailFile = this.Uid;
                if (MailFile.Length == 0) { MailFile = impMailFolder + App.SetNumExt(impMailFolder, fileprefix); }
                // strRevTo stays empty, so only the To field and the blind-copy list decide which
                // messages are written below.
                string strSendTo = SendToText,
                    strRevTo = "",//Kuda otvechat
                    strCopyTo = SendBCopyText;
                //*****************************************
                bool Draft = FolderName.ToLower().IndexOf("draft") >= 0; //Это черновик
                string BodyHtml = "";
                try
                {
                    if (Draft == false)
                    {
                        if (mSpellCheck.IsChecked == true && App.WinWordExists)
                            BodyHtml = CheckSpell().Replace("\"../", "\"file:///" + MailDir + "../").
                                Replace("=../", "=file:///" + MailDir + "../");
                    }
                }
                catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №613:   " + ex.Message); }
                spell = false;
                // The window stays hidden after the spell check, whatever the check's result.
                if (mSpellCheck.IsChecked == true && App.WinWordExists)
                {
                    try { Hide(); }
                    catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №614:   " + ex.Message); }
                }
                string EmailSubject = App.UnprintableRemove(SendSubject.Text);
                // A subject that is empty or made only of spaces after removing unprintable
                // characters is replaced by App.NoSubject.
                if (EmailSubject.Length == 0 || App.CharCount(EmailSubject, ' ') == EmailSubject.Length) EmailSubject = App.NoSubject;
                string MailMimeUTF8 = TextFromWord();
                string TextBody = "", HtmlBody = "";
                #region "Добавляем вложения"
                // Attach refers to the same list object as AttFiles, so files removed from Attach
                // below also disappear from AttFiles.
                List<string> Attach = new List<String>(); Attach = AttFiles;
                List<string> AttachedInHtml = new List<String>();
                // HtmlBody is still empty here, so this block runs only in HTML mode.
                if (HtmlBody.Length > 0 || mWinWord.IsChecked == true)
                {
                    if (!Directory.Exists(MailDir)) Directory.CreateDirectory(MailDir);
                    if (Directory.Exists(MailDir))
                    {
                        try
                        {
                            if (HtmlBody.Length > 0 || BodyHtml.Length > 0 || htmlText.ContentHtml.Length > 0)
                            {
                                if (HtmlBody.Length == 0)
                                {
                                    if (BodyHtml.Length == 0)
                                    {
                                        // Without spell-check output, the editor's HTML is used
                                        // and its plain text becomes the alternative part; with
                                        // it, the corrected HTML is used and its stripped text is
                                        // the alternative.
                                        HtmlBody = App.RemoveEndLineBreaks(
                                            App.p2br(htmlText.ContentHtml)).Replace(
                                            "\"../", "\"file:///" + MailDir + "../").Replace(
                                            "=../", "=file:///" + MailDir + "../");
                                        MailMimeUTF8 = TextFromWord();
                                    }
                                    else
                                    {
                                        HtmlBody = App.RemoveEndLineBreaks(App.p2br(BodyHtml)).Replace(
                                            "\"../", "\"file:///" + MailDir + "../").Replace(
                                            "=../", "=file:///" + MailDir + "../");
                                        MailMimeUTF8 = App.StripHTML(HtmlBody);
                                    }
                                    // With mAlternative off, the message carries no plain-text
                                    // alternative.
                                    if (mAlternative == false) MailMimeUTF8 = "";
                                    if (HtmlBody.Length > 0)
                                    {
                                        // Every file in MailDir\body.files is sent as an inline
                                        // resource of the HTML body.
                                        string dir_ = MailDir + "body.files\\";
                                        if (System.IO.Directory.Exists(dir_))
                                        {
                                            string[] AttachedFiles = System.IO.Directory.GetFiles(dir_);
                                            foreach (string fileNames in AttachedFiles)
                                                AttachedInHtml.Add(fileNames);
                                        }
                                    }
                                }
                                // A file in MailDir counts as inline when its name appears in the
                                // HTML markup but not in the visible text. For example, photo.jpg
                                // used only in an <img> tag is inline, and it is then removed from
                                // the regular attachments unless it appears in the attachment
                                // panel.
                                if (HtmlBody.Length > 0)
                                {
                                    string dir_ = MailDir;
                                    if (System.IO.Directory.Exists(dir_))
                                    {
                                        string stripText = App.StripHTML(HtmlBody);
                                        string[] AttachedFiles = System.IO.Directory.GetFiles(dir_);
                                        foreach (string fileNames in AttachedFiles)
                                        {
                                            if (HtmlBody.ToLower().IndexOf(
                                                App.ExtractFileName(fileNames).ToLower()) >= 0 &&
                                                stripText.ToLower().IndexOf(
                                                App.ExtractFileName(fileNames).ToLower()) < 0)
                                            {
                                                AttachedInHtml.Add(fileNames);
                                                try
                                                {
                                                    string fname_ = fileNames.ToLower();
                                                    bool removed = true;
                                                    // The search starts over after each removal, because
                                                    // a foreach cannot continue over a list it changed.
                                                    // The loop ends once a full pass removes nothing,
                                                    // which clears every matching entry.
                                                    while (removed)
                                                    {
                                                        removed = false;
                                                        foreach (string fName in Attach)
                                                            if (fName.ToLower() == fname_ && FileIsAttachment(App.ExtractFileName(fname_)) == false)
                                                            {
                                                                Attach.RemoveAt(App.IndexOfString(Attach, fName));
                                                                removed = true;
                                                                break;
                                                            }
                                                    }
                                                }
                                                catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №617:   " + ex.Message); }
                                            }
                                        }
                                    }
                                    // App.AllFilesInHTML, as it stands after RelativeHtml, is
                                    // added to the inline files.
                                    HtmlBody = App.RelativeHtml(HtmlBody);
                                    if (App.AllFilesInHTML.Count > 0) AttachedInHtml.AddRange(App.AllFilesInHTML);
                                }
                            }
                        }
                        catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №618:   " + ex.Message); }
                    }
                }
                #endregion
                // The waiting banner appears only when files are involved, the main form is not
                // minimized and ShowMessageWindow is true.
                if (AttachedInHtml.Count > 0 || Attach.Count > 0)
                { if (App.mainform.WindowState != System.Windows.WindowState.Minimized && ShowMessageWindow == true) App.Inform("Подождите...", "Сохранение письма"); }
                System.Text.Encoding charset = App.NewMailEncoding;
                // HTML bodies use App.DP_Encoding; plain ones keep the new-mail encoding.
                if (HtmlBody.Length > 0) charset = App.DP_Encoding;
                if (MailMimeUTF8 == null) MailMimeUTF8 = "";
                string priority = "none";//Приоритетность текста
                string ReplyTo = "";
                // The text part falls back to the alternative text or, if that is empty, to the
                // HTML with tags stripped. If stripping throws, App.OpenForRead is used instead.
                if (TextBody.Length == 0)
                {
                    TextBody = MailMimeUTF8;
                    if (MailMimeUTF8.Length == 0 && HtmlBody.Length > 0)
                    {
                        try { TextBody = App.StripHTML(HtmlBody); }
                        catch { TextBody = App.OpenForRead; }
                    }
                }

                // A body mentioning attachments while none are attached makes the user confirm.
                // Attaching files then goes through mAttach_Click, and Attach is pointed at
                // AttFiles again.
                if (TextBody.ToLower().IndexOf("вложен") >= 0 || TextBody.ToLower().IndexOf("attach") >= 0)
                {
                    if (Attach.Count == 0)
                    {
                        App.InformHide();
                        if (App.ConfirmDialogue(this.Title, "Вы хотите вложить файлы в письмо?"))
                        {
                            mAttach_Click(); Attach = AttFiles;
                        }
                    }
                }
                // With splitting on and more than one attachment, one message is written per file.
                // For example, three files give three messages with suffixes such as " (2 из 3) -
                // «b.pdf»".
                int CountFilesToMail = 1;
                if (mSplitByFiles.IsChecked == true && Attach.Count > 1) CountFilesToMail = Attach.Count;
                for (int currentMessageCounter = 1;
                    currentMessageCounter <= CountFilesToMail; currentMessageCounter++)
                {
                    #region "Сохранение несколько сообщений с выделенными файлами"
                    // Without splitting, every message shares the full attachment list.
                    List<string> Attachments = Attach; 
                    if (CountFilesToMail > 1) { Attachments = new List<string>(); Attachments.Add(Attach[currentMessageCounter - 1]); }
                    string MailSubjectKey = "";
                    if (CountFilesToMail > 1) 
                    MailSubjectKey = String.Format(" ({0} из {1}) - «{2}»", 
                        currentMessageCounter, CountFilesToMail, 
                        App.ExtractFileName(Attach[currentMessageCounter - 1]));
                    #endregion
                    #region "Сохранение"
                    //============================Сохраняем почту
                    try
                    {
                        // The To message is written when there are To recipients, or when every
                        // recipient field is empty (as for a draft without addresses). Blind
                        // copies alone do not trigger it.
                        if (strSendTo.Length > 0 || strRevTo.Length > 0 || 
                            (strSendTo.Length == 0 && strRevTo.Length == 0 && strCopyTo.Length == 0))
                        {
                            save1 = true;
                            // Only the first message reuses MailFile, which may be the edited
                            // message's path; later split messages get new unique files.
                            if (currentMessageCounter > 1) MailFile = impMailFolder +
                                    App.SetNumExt(impMailFolder, fileprefix);
                            // Encryption and signing are requested only for non-draft saves, with
                            // canCrypt set and the matching toggles both checked and enabled.
                            save = NewMail.CreateEmail(MailFile, impXmlFile, charset,
                                EmailSubject + MailSubjectKey, TextBody, MailMimeUTF8, HtmlBody, Attachments, AttachedInHtml,
                                strFromName, strFromEmail, "", "", "", strSendTo, strRevTo, "",
                                priority, ReplyTo, strX_Priority, strDisp, confReceipt, confReceiving, confRead,
                                Draft == false && canCrypt && mGroup1_1.Visibility == Visibility.Visible,
                                Draft == false && canCrypt && mEncrypt.IsChecked == true && mEncrypt.IsEnabled == true,
                                Draft == false && canCrypt && mSign.IsChecked == true && mSign.IsEnabled == true);
                        }
                    }
                    catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №620:   " + ex.Message); }
                    try
                    {
                        // Each blind-copy address gets its own separate message file addressed
                        // only to it, so blind-copy recipients never appear in any other copy's
                        // headers.
                        if (strCopyTo.Length > 0)
                            foreach (string strCopyToOne in App.StrToEmails(strCopyTo))
                            {
                                // save becomes true if any blind-copy message was written, even if
                                // the To message failed.
                                save1 = true; MailFile = impMailFolder + App.SetNumExt(
                                    impMailFolder, fileprefix);
                                if (NewMail.CreateEmail(MailFile, impXmlFile,
                                    charset, EmailSubject + MailSubjectKey, TextBody, MailMimeUTF8,
                                    HtmlBody, Attachments, AttachedInHtml, //Extracted pics inside
                                    strFromName, strFromEmail, "", "", "", strCopyToOne, "", "",
                                    priority, ReplyTo, strX_Priority, strDisp,
                                    confReceipt, confReceiving, confRead,
                                    Draft == false && canCrypt && mGroup1_1.Visibility == Visibility.Visible,
                                    Draft == false && canCrypt && mEncrypt.IsChecked == true && mEncrypt.IsEnabled == true,
                                    Draft == false && canCrypt && mSign.IsChecked == true && mSign.IsEnabled == true))
                                    if (save == false) save = true;
                            }
                    }
                    catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №621:   " + ex.Message); }
                    #endregion
                }
                
                try
                {
                    // After a successful save the main form refreshes the unread counts for the
                    // sender address.
                    if (save == true)
                        App.mainform.ShowUnreads(strFromEmail);//Вызывает событие обновления списка писем ящика
                }
                catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №622:   " + ex.Message); }
                App.InformHide();//Закрываем окно информирования о выполнении операции                   
                if (save == true)
                {
                    // The main form is told which mailbox and list (drafts or outbox) to refresh.
                    App.MailBoxUpdation = tag;
                    if (Draft) App.UpdateCurrentMailList = "drafts"; else App.UpdateCurrentMailList = "outbox";
                }
            }
            catch { return false; }
            // If no CreateEmail call was attempted at all, for example a blind-copy field with no
            // parsable address and no To recipients, the save counts as successful.
            if (save == false && save1 == false) save = true;
            return save;
        }

        #endregion

        private void VoiceSubject_Click(object sender, MouseButtonEventArgs e)
        {
            // Speech recognition runs at idle priority. Recognised text is appended to the subject
            // after a space, and nothing happens if the result is empty.
            Dispatcher.BeginInvoke(DispatcherPriority.SystemIdle, new Action(() =>
            {
                string txtLastState = App.SpeechToText();
                if (txtLastState.Length > 0)
                {
                    if (SendSubject.Text.Length > 0) SendSubject.Text = SendSubject.Text + " ";
                    SendSubject.Text = SendSubject.Text + txtLastState;
                }
                return;
            }));
        }

        private void SendSubject_KeyDown(object sender, KeyEventArgs e)
        {
            
        }

        private void ChangeFocus(object sender, RoutedEventArgs e)
        {
        }
        /// <summary>
        /// Only the editor's command bar is shown or hidden; the content is not touched.
        /// </summary>
        private void ShowHtmlEditor(bool show)
        {
            try
            {
                if (show)
                    htmlText.CommandBarVisibility(Visibility.Visible);
                else
                    htmlText.CommandBarVisibility(Visibility.Collapsed);
            }
            catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №638:   " + ex.Message); }
        }

        #region "Иконки редактора сообщений"
        /// <summary>
        /// Loads ribbon icons for the current icon theme. "iconset1" keeps the XAML icons. Any
        /// other name containing "iconset" uses "&lt;set&gt;/&lt;name&gt;.png" for both sizes, and
        /// all other themes use the default graphics.
        /// </summary>
        public void OpenThemeIcons()
        {
            try
            {
                if (App.Theme_Icons.ToLower() == "iconset1") return;
                string s = "pack://application:,,,/";
                string mEncrypt16 = "graphics/crypt16.png";
                string mEncrypt32 = "graphics/crypt32.png";
                string mCryptoSys16 = "graphics/signature16.png";
                string mCryptoSys32 = "graphics/signature32.png";
                string mSymb16 = "graphics/font16.png";
                string mSymb32 = "graphics/font32.png";
                string mWinWord16 = "graphics/html16.png";
                string mWinWord32 = "graphics/html32.png";
                string mImportance16 = "graphics/important16.png";
                string mImportance32 = "graphics/important32.png";
                string mAttachment16 = "graphics/attachment16.png";
                string mAttachment32 = "graphics/attachment32.png";
                string mSpell16 = "img/spell16.gif";
                string mSpell32 = "img/spell32.gif";
                string mConfirm16 = "graphics/check16.png";
                string mConfirm32 = "graphics/check32.png";
                if (App.Theme_Icons.ToLower() != "iconset1" && App.Theme_Icons.ToLower().IndexOf("iconset") >= 0)
                {
                    mEncrypt16 = App.Theme_Icons.ToLower() + "/mEncrypt.png";
                    mEncrypt32 = mEncrypt16;
                    mCryptoSys16 = App.Theme_Icons.ToLower() + "/mCryptoSys.png";
                    mCryptoSys32 = mCryptoSys16;
                    mSymb16 = App.Theme_Icons.ToLower() + "/mSymb.png";
                    mSymb32 = mSymb16;
                    mWinWord16 = App.Theme_Icons.ToLower() + "/mWinWord.png";
                    mWinWord32 = mWinWord16;
                    mImportance16 = App.Theme_Icons.ToLower() + "/mImportance.png";
                    mImportance32 = mImportance16;
                    mAttachment16 = App.Theme_Icons.ToLower() + "/mAttachment.png";
                    mAttachment32 = mAttachment16;
                    mSpell16 = App.Theme_Icons.ToLower() + "/mSpell.png";
                    mSpell32 = mSpell16;
                    mConfirm16 = App.Theme_Icons.ToLower() + "/mConfirm.png";
                    mConfirm32 = mConfirm16;
                }

                // The image paths are resolved as application pack URIs, so they must be resources
                // in the application assembly.
                mEncrypt.SmallImage = App.URLToBitmapImage(s + mEncrypt16);
                mEncrypt.LargeImage = App.URLToBitmapImage(s + mEncrypt32);
                mSign.SmallImage = App.URLToBitmapImage(s + mCryptoSys16);
                mSign.LargeImage = App.URLToBitmapImage(s + mCryptoSys32);
                mSymb.SmallImage = App.URLToBitmapImage(s + mSymb16);
                mSymb.LargeImage = App.URLToBitmapImage(s + mSymb32);
                mWinWord.SmallImage = App.URLToBitmapImage(s + mWinWord16);
                mWinWord.LargeImage = App.URLToBitmapImage(s + mWinWord32);
                mImportance.SmallImage = App.URLToBitmapImage(s + mImportance16);
                mImportance.LargeImage = App.URLToBitmapImage(s + mImportance32);
                mAttachFile.SmallImage = App.URLToBitmapImage(s + mAttachment16);
                mAttachFile.LargeImage = App.URLToBitmapImage(s + mAttachment32);
                mAttachFiles.Image = mAttachFile.SmallImage;
                mAttachFilesInZip.Image = mAttachFile.SmallImage;
                mAttachFolder.Image = mAttachFile.SmallImage;
                mAttachFilesInZipPsw.Image = mEncrypt.SmallImage;
                mAttachFolderPsw.Image = mEncrypt.SmallImage;
                mSpellCheck.SmallImage = App.URLToBitmapImage(s + mSpell16);
                mSpellCheck.LargeImage = App.URLToBitmapImage(s + mSpell32);
                mConfirmReceipt.SmallImage = App.URLToBitmapImage(s + mConfirm16);
                mConfirmReceiving.SmallImage = mConfirmReceipt.SmallImage;
                mConfirmRead.SmallImage = mConfirmReceipt.SmallImage;
                // The sound, video, address-book and delete images are taken from the main form's
                // matching buttons, so the main form must be loaded first.
                mAttachSound.Image = App.mainform.mAttachSound.SmallImage;
                mAttachVideo.Image = App.mainform.mAttachVideo.SmallImage;
                mAddressBook.SmallImage = App.mainform.mSaveContact.SmallImage;
                mAddressBook.LargeImage = App.mainform.mSaveContact.LargeImage;
                mDelete.SmallImage = App.mainform.mDelete.SmallImage;
                mDelete.LargeImage = App.mainform.mDelete.LargeImage;
                mGroup1_1.Image = mSign.LargeImage;
                mGroup1_3.Image = App.URLToBitmapImage(s + mConfirm32);
                mGroup1_4.Image = mAttachFile.LargeImage;
            }
            catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1157:   " + ex.Message); }
        }
        #endregion

        #region "Scaling"
        /// <summary>
        /// ScaleValue defaults to 1.0. Values are coerced to at least 0.1, and NaN becomes 1.0.
        /// </summary>
        public static readonly DependencyProperty ScaleValueProperty = DependencyProperty.Register(
            "ScaleValue", typeof(double), typeof(MailEditor),
            new UIPropertyMetadata(1.0, new PropertyChangedCallback(OnScaleValueChanged),
            new CoerceValueCallback(OnCoerceScaleValue)));

        private static object OnCoerceScaleValue(DependencyObject o, object value)
        {
            MailEditor zoomctrl = o as MailEditor;
            if (zoomctrl != null)
                return zoomctrl.OnCoerceScaleValue((double)value);
            else
                return value;
        }

        private static void OnScaleValueChanged
            (DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            MailEditor zoomctrl = o as MailEditor;
            if (zoomctrl != null)
                zoomctrl.OnScaleValueChanged((double)e.OldValue, (double)e.NewValue);
        }

        /// <summary>
        /// NaN becomes 1.0 and anything below 0.1 becomes 0.1. For example, 0.05 is stored as 0.1.
        /// </summary>
        protected virtual double OnCoerceScaleValue(double value)
        {
            if (double.IsNaN(value))
                return 1.0f;

            value = Math.Max(0.1, value);
            return value;
        }
        /// <summary>
        /// Hook for derived windows; this class does nothing when the scale changes.
        /// </summary>
        protected virtual void OnScaleValueChanged(double oldValue, double newValue)
        {
        }

        public double ScaleValue
        {
            get
            {
                return (double)GetValue(ScaleValueProperty);
            }
            set
            {
                // Setting exactly 1.0 does nothing, so the default scale and margin stay in place.
                if (value == 1.0)
                    return;
                SetValue(ScaleValueProperty, value);
                ApplicationScaleTransform.ScaleX = value;
                ApplicationScaleTransform.ScaleY = value;
                // The layout is scaled on both axes and shifted up by 25 px times the factor. For
                // example, 1.5 gives a top margin of −37.5.
                LayoutRoot.Margin = new Thickness(0, -25 * value, 0, 0);
            }
        }
        #endregion

        #region "Редактор текста"
        private void htmlText_GotFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                if (htmlScaled == false)
                {
                    // htmlScaled is set only when both App.KeyClick calls and htmlScale succeed;
                    // otherwise the sequence runs again on the next focus.
                    htmlScaled = (
                    App.KeyClick(36, true) == true && htmlScale() && App.KeyClick(33, true) == true);
                }
            }
            catch { }
        }
        /// <summary>
        /// Always returns true, so success in htmlText_GotFocus depends only on the two key clicks.
        /// </summary>
        private bool htmlScale()
        {
            try
            {
                return true;
            }
            catch { return false; }
        }
        #endregion

        private void msgItems_MouseLeave(object sender, MouseEventArgs e)
        {
            HideAB();
        }
        #region "AutoCompleteTextBox"
        /// <summary>
        /// Reads and writes whichever To control the current mode uses, replacing line breaks with
        /// ", ". For example, "a@x" and "b@y" on two lines read back as "a@x, b@y".
        /// </summary>
        public string SendToText
        {
            get
            {
                return (comboContacts) ? cbSendTo.Text.Replace(Environment.NewLine, ", ") : SendTo.Text.Replace(Environment.NewLine , ", ");
            }
            set 
            {
                if (comboContacts)
                    cbSendTo.Text = value.Replace(Environment.NewLine, ", "); 
                else
                    SendTo.Text = value.Replace(Environment.NewLine, ", ");
            }
        }
        public string SendBCopyText
        {
            get
            {
                return (comboContacts) ? cbSendBCopy.Text.Replace(Environment.NewLine, ", ") : SendBCopy.Text.Replace(Environment.NewLine, ", ");
            }
            set
            {
                if (comboContacts)
                    cbSendBCopy.Text = value.Replace(Environment.NewLine, ", ");
                else
                    SendBCopy.Text = value.Replace(Environment.NewLine, ", ");
            }
        }
        #endregion

        private void SendTo_GotFocus(object sender, RoutedEventArgs e)
        {
            
        }

        private void SendTo_LostFocus(object sender, RoutedEventArgs e)
        {           
        }

        private void SendBCopy_LostFocus(object sender, RoutedEventArgs e)
        {
        }

        private void SendBCopy_GotFocus(object sender, RoutedEventArgs e)
        {
        }

        private void abSendTo_Click(object sender, RoutedEventArgs e)
        {
            // ContactsDialogue starts from the current field text; null means the user cancelled,
            // and the field is then left unchanged.
            string contacts = App.ContactsDialogue(cbSendTo.Text, "Укажите получателей");
            if (contacts != null)
                cbSendTo.Text = contacts;
        }

        private void abSendBCopy_Click(object sender, RoutedEventArgs e)
        {
            string contacts = App.ContactsDialogue(cbSendBCopy.Text, "Укажите получателей");
            if (contacts != null)
                cbSendBCopy.Text = contacts;
        }

        /// <summary>
        /// Mouse-down opens the dialog at once; the handler passes null for the routed event
        /// arguments, which abSendTo_Click does not use.
        /// </summary>
        private void abSendTo_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            abSendTo_Click(sender, null);
        }

        private void abSendBCopy_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            abSendBCopy_Click(sender, null);
        }

        private void cap_SendBCopy_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Caption clicks open the contacts dialog only in combo mode; in text-box mode the
            // caption's MouseUp handler opens the pop-up instead.
            if (comboContacts) abSendBCopy_Click(sender, null);
        }
        private void cap_SendTo_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (comboContacts) abSendTo_Click(sender, null);
        }
    }
}
