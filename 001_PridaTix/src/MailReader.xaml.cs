/*
 * Shows one mail message or RSS item in its own window and runs the actions on it. Public fields
 * hold the message's data, and the constructor picks the mailbox, loads theme icons, builds the
 * embedded WinForms browser and restores the saved window size. The body is shown by writing the
 * plain text as HTML into eMailHtmlFile and pointing the browser at that file. A charset change
 * re-encodes the cached original text, rewrites the file and navigates again. When the window
 * closes, SaveCharset writes the chosen charsets back to the folder XML. Ribbon commands pass the
 * message to App and the main form for reply, forward, move, print, save and attachment work.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Forms.Integration;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Xml.Linq;
using DP_Archive;
using DP_Contacts;
using DP_Sound;
using ElvaLia;
using mshtml;
using DP_WPF;
using Microsoft.Win32;
using Telerik.Windows.Controls;
using Image = System.Windows.Controls.Image;
using Point = System.Windows.Point;
using Size = System.Drawing.Size;
using Orientation = System.Windows.Controls.Orientation;
using Color = System.Windows.Media.Color;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Clipboard = System.Windows.Clipboard;
using DataFormats = System.Windows.DataFormats;
using MessageBox = System.Windows.MessageBox;
using Cursors = System.Windows.Input.Cursors;
using DragDropEffects = System.Windows.DragDropEffects;
using TextBox = System.Windows.Controls.TextBox;
using DragEventArgs = System.Windows.DragEventArgs;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;

namespace PridaTix
{
    /// <summary>
    /// Логика взаимодействия для MailReader.xaml
    /// </summary>
    public partial class MailReader : Window
    {
        /// <summary>
        /// Text shown by smimeText_MouseDown; while it is empty, clicking the S/MIME text does
        /// nothing.
        /// </summary>
        public string OpenSMimeState = "";
        /// <summary>
        /// Sender contact opened by UserPhoto_MouseDown; when it is null, a click on the photo
        /// starts saving a new contact instead.
        /// </summary>
        public Contact fromContact;
        /// <summary>
        /// Mailbox used as the sending account for quick replies; the constructor falls back to
        /// App.myMailBoxName when it is empty.
        /// </summary>
        public string eMailBox = "";
        public string eMailFile = "";
        public string eMailImportance = "";
        /// <summary>
        /// Read state of the message; the value "rss" (in any case) switches the window into
        /// feed-item mode, which hides contact rows and turns off quick reply and link
        /// interception.
        /// </summary>
        public string eMailRead = "";
        public string eMailAttachment = "";
        public string eMailFrom = "";
        public string eMailField1 = "";
        public string eMailField2 = "";
        /// <summary>
        /// eMailSubject and eMailFrom hold the subject and sender as loaded, before any
        /// re-encoding; ReEncode always starts from these, and SaveCharset stores them in Field1
        /// and Field2.
        /// </summary>
        public string eMailFrom0 = "";
        public string eMailTo = "";
        public string eMailSubject = "";
        public string eMailSubject0 = "";
        public string eMailMessage = "";
        public string eMailReceived = "";
        public string eMailSize = "";
        public string eMailCategories = "";
        public string eMailFlag = "";
        public string AppmyMailBoxName = "";
        /// <summary>
        /// Folder name and mailbox of the message in the mail store; SaveCharset compares them with
        /// the main form's current list to decide whether to reload it.
        /// </summary>
        public string xmlFolderName = "";
        /// <summary>
        /// Path of the folder XML that SaveCharset edits; if it is empty or the file is missing,
        /// nothing is saved.
        /// </summary>
        public string XMLFileName = "";
        /// <summary>
        /// oldCoding/newCoding are the current from/to charsets applied to the text, and the
        /// ...Original pair holds the values as loaded; SaveCharset writes only when the two pairs
        /// differ, and MoveMessage and mRedirect2_Click pass the original pair.
        /// </summary>
        public string oldCoding = "";
        public string newCoding = "";
        public string oldCodingOriginal = "";
        public string newCodingOriginal = "";
        /// <summary>
        /// Raw header text passed to App.ShowMailHeader.
        /// </summary>
        public string MailHeader = "";
        /// <summary>
        /// Source plain-text file of the body and the HTML file that is rewritten from it on every
        /// charset change and then shown in the browser.
        /// </summary>
        public string eMailTextFile = "";
        public string eMailHtmlFile = "";
        /// <summary>
        /// Cached body text read as UTF-16 by GetOriginalText; it is read from disk only while this
        /// is empty.
        /// </summary>
        public string eMailTextOriginal = "";
        public string url = "";
        /// <summary>
        /// Created once by InitBrowser; later calls see it is not null and return at once.
        /// </summary>
        public System.Windows.Forms.WebBrowser browser;
        private int _delta = 1;
        public bool Forward = true;
        private bool PlaySubject = true;
        /// <summary>
        /// True means the next Navigating event came from the user; code-driven loads set it to
        /// false first so that event passes through without being handed to App.RunURL.
        /// </summary>
        public bool ManualNavigate = true;
        /// <summary>
        /// Brings the window to the front over several ticks; see actTimerEvent.
        /// </summary>
        DispatcherTimer actTimer = new DispatcherTimer();
        /// <summary>
        /// Set by Ctrl+Enter in the quick-reply box and cleared in the same key handler once it has
        /// been acted on.
        /// </summary>
        bool ReadySendReply = false;
        /// <summary>
        /// Number of activation ticks so far in the current actTimer run.
        /// </summary>
        int _act = 0;

        public MailReader(string MailBox, string MailRead)
        {
            // The named controls are created here, so every later step that touches them must come
            // after this call.
            InitializeComponent();

            // Without internet sources the voice-reply button is hidden, so speech-to-text can't
            // be started.
            if (!App.InternetSources)
            {
                VoiceReply.Visibility = Visibility.Hidden;
            }

            // Any exception from here to the end of the block is swallowed, so SetWindowBounds
            // below still runs even if setup fails partway.
            try
            {
                // AppScale is a percentage, e.g. 125 gives 1.25; a value of 100 gives exactly 1,
                // which the ScaleValue setter ignores, leaving the transform as it is.
                ScaleValue = App.AppScale / 100d;
                eMailBox = MailBox;

                if (String.IsNullOrEmpty(eMailBox))
                {
                    eMailBox = App.myMailBoxName;
                }

                try
                {
                    // Second fallback: the first address of eMailTo is used when no mailbox is
                    // known yet; a failed parse is ignored.
                    if (String.IsNullOrEmpty(eMailBox) && !String.IsNullOrEmpty(eMailTo))
                    {
                        eMailBox = App.StrToEmails(eMailTo)[0];
                    }
                }
                catch { }

                eMailRead = MailRead;
                // The icons are copied from App.mainform, so the main form must already exist;
                // otherwise the exception is logged there and the remaining icons keep their
                // defaults.
                OpenThemeIcons();
                InitBrowser();
                // Sets up the tick handler only; the timer runs when TimerActivate starts it.
                actTimer.Interval = TimeSpan.FromMilliseconds(1);
                actTimer.Tick += new EventHandler(actTimerEvent);

                // Feed items have no sender conversation, so the contact-messages button is hidden
                // and grid row 3 with its splitter is collapsed to zero height.
                if (eMailRead.ToLower() == "rss")
                {
                    mContactMessages.Visibility = Visibility.Hidden;
                    HeaderFrameR3.MinHeight = 0;
                    HeaderFrameR3.Height = new GridLength(0, GridUnitType.Pixel);
                    Splitter3.Visibility = Visibility.Hidden;
                }

                // When deletion is locked, the button is hidden here, and ManualDeleteMessages
                // also refuses, which covers callers that don't go through the button.
                if (App.LockDeleteMsgs)
                {
                    mDelete.Visibility = Visibility.Hidden;
                }
            }
            catch { }

            SetWindowBounds();
        }

        /// <summary>
        /// Restores the size saved by SaveWindowBounds, keeps the window 100 pixels clear of the
        /// desktop height, and maximizes on request or on small screens.
        /// </summary>
        private void SetWindowBounds()
        {
            // Saved sizes below the window's minimum are ignored, so a zero or missing value keeps
            // the XAML size.
            if (App.MailReaderWidth >= MinWidth) Width = App.MailReaderWidth;
            if (App.MailReaderHeight >= MinHeight) Height = App.MailReaderHeight;

            // Example: height 800 on a desktop 850 high gives 800 + 100 = 900 >= 850, so the
            // height becomes 700.
            if (Height + 100 >= App.deskHeight)
            {
                Height = Height - 100;
            }

            // The comparison is lower-case, so the "Maximized" written by SaveWindowBounds and the
            // "maximized" written below both match.
            if (App.MailReaderWindow.ToLower() == "maximized")
            {
                this.ShowActivated = true;
                this.WindowState = WindowState.Maximized;
            }

            try
            {
                if (this.WindowState != WindowState.Maximized)
                {
                    // A desktop 700 pixels or less in either direction forces maximized mode and
                    // stores it, so later windows open maximized too.
                    if (App.deskHeight <= 700 || App.deskWidth <= 700)
                    {
                        App.MailReaderWindow = "maximized";
                        this.ShowActivated = true;
                        this.WindowState = WindowState.Maximized;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Called while the window is closing; a maximized window stores only its state and keeps
        /// the previous normal size for next time.
        /// </summary>
        private void SaveWindowBounds()
        {
            if (this.WindowState == WindowState.Maximized)
            {
                App.MailReaderWindow = "Maximized";
                return;
            }

            App.MailReaderWindow = "Normal";
            App.MailReaderWidth = (int)Math.Round(this.Width);
            // ActualHeight is the rendered height, which can differ from Height while layout is in
            // progress.
            App.MailReaderHeight = (int)Math.Round(this.ActualHeight);
        }

        /// <summary>
        /// Static coerce callback registered in ScaleValueProperty; it forwards to the instance
        /// overload below when the object is a MailReader.
        /// </summary>
        private static object OnCoerceScaleValue(DependencyObject o, object value)
        {
            MailReader mainWindow = o as MailReader;
            if (mainWindow != null)
                return mainWindow.OnCoerceScaleValue((double)value);
            else
                return value;
        }

        /// <summary>
        /// Static change callback registered in ScaleValueProperty; it forwards to the virtual
        /// instance handler.
        /// </summary>
        private static void OnScaleValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            MailReader mainWindow = o as MailReader;
            if (mainWindow != null)
                mainWindow.OnScaleValueChanged((double)e.OldValue, (double)e.NewValue);
        }

        /// <summary>
        /// Keeps the scale usable: NaN becomes 1.0 and anything below 0.1 is raised to it, e.g.
        /// 0.05 becomes 0.1.
        /// </summary>
        protected virtual double OnCoerceScaleValue(double value)
        {
            if (double.IsNaN(value))
                return 1.0f;

            value = Math.Max(0.1, value);
            return value;
        }

        protected virtual void OnScaleValueChanged(double oldValue, double newValue)
        {

        }

        /// <summary>
        /// Scale of the whole window content, applied through ApplicationScaleTransform.
        /// </summary>
        public double ScaleValue
        {
            get => (double)GetValue(ScaleValueProperty);
            set
            {
                // A value of exactly 1 returns before SetValue, so neither the property nor the
                // transform nor the margin changes.
                if (value == 1) return;
                SetValue(ScaleValueProperty, value);
                ApplicationScaleTransform.ScaleX = value;
                ApplicationScaleTransform.ScaleY = value;
                // The top margin grows with the scale, e.g. 1.25 gives -31.25, pulling the layout
                // root up by 25 unscaled pixels.
                LayoutRoot.Margin = new Thickness(0, -25 * value, 0, 0);
            }
        }

        /// <summary>
        /// Default 1.0; the coerce callback clamps values before the change callback runs.
        /// </summary>
        public static readonly DependencyProperty ScaleValueProperty
            = DependencyProperty.Register("ScaleValue", typeof(double), typeof(MailReader),
                new UIPropertyMetadata(1.00, OnScaleValueChanged, OnCoerceScaleValue));

        /// <summary>
        /// Cancels any request to open a new browser window.
        /// </summary>
        private void browser_NewWindow(object sender, System.ComponentModel.CancelEventArgs e)
        {
            e.Cancel = true;
        }

        /// <summary>
        /// Builds the WinForms WebBrowser inside a WindowsFormsHost and adds it to prvHTMLMessage;
        /// it returns true when a browser exists and false if building it failed.
        /// </summary>
        public bool InitBrowser()
        {
            try
            {
                if (browser != null)
                {
                    return true;
                }

                WindowsFormsHost myWFH = new WindowsFormsHost();
                browser = new System.Windows.Forms.WebBrowser
                {
                    ScriptErrorsSuppressed = true
                };
                // All link clicks and loads pass through webBrowser1_Navigating, which decides
                // whether the browser or App.RunURL handles them.
                browser.Navigating += new System.Windows.Forms.WebBrowserNavigatingEventHandler(this.webBrowser1_Navigating);

                if (App.ks23)
                {
                    browser.IsWebBrowserContextMenuEnabled = false;
                }

                browser.PreviewKeyDown += new System.Windows.Forms.PreviewKeyDownEventHandler(this.webBrowser1_PreviewKeyDown);
                // Runs after the initializer set ScriptErrorsSuppressed to true, and sets it back
                // to false while hooking per-document error handling.
                SuppressScriptErrorsOnly(browser);
                myWFH.Margin = new Thickness(0);
                myWFH.Child = (browser);
                prvHTMLMessage.Children.Add(myWFH);
                return (browser != null);
            }
            catch (Exception e)
            {
                if (App.DebugMode)
                {
                    App.DebugMsg("СОБЫТИЕ №739:   " + e.Message);
                }
            }
            return false;
        }

        /// <summary>
        /// PreviewKeyDown fires before the browser acts on a key, so the shortcut switch set here
        /// decides whether that same key press is handled by the browser.
        /// </summary>
        private void webBrowser1_PreviewKeyDown(object sender, System.Windows.Forms.PreviewKeyDownEventArgs e)
        {
            if ((e.Control && (e.KeyCode == System.Windows.Forms.Keys.O || e.KeyCode == System.Windows.Forms.Keys.L || e.KeyCode == System.Windows.Forms.Keys.N)) ||
                e.KeyCode == System.Windows.Forms.Keys.F5)
            {
                //HTML СТРАНИЦА - ОТКЛЮЧИТЬ ГОРЯЧИЕ КЛАВИШИ
                browser.WebBrowserShortcutsEnabled = false;
            }
            else
            {
                // Any other key turns the shortcuts back on, so only Ctrl+O, Ctrl+L, Ctrl+N and F5
                // are blocked.
                browser.WebBrowserShortcutsEnabled = true;
            }
        }

        private void hSubject_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Each click on the subject flips PlaySubject.
            PlaySubject = !PlaySubject;
        }

        /// <summary>
        /// Runs on each actTimer tick: it raises and activates the window, and on the tick after
        /// the 31st it stops the timer, clears Topmost and calls App.InformHide.
        /// </summary>
        private void actTimerEvent(object sender, EventArgs e)
        {
            try
            {
                // _act starts at 0 and is checked before the increment, so ticks 1 to 31 activate
                // the window and tick 32 ends the run.
                if (_act > 30)
                {
                    actTimer.Stop();
                    _act = 0;
                    this.Topmost = false;
                    App.InformHide();
                    return;
                }

                _act++;

                if (this.Topmost)
                {
                    this.Activate();
                }
                else
                {
                    // Topmost is set only once per run; later ticks just call Activate again.
                    this.Topmost = true;
                    this.Activate();
                }
            }
            catch { }
        }

        /// <summary>
        /// Restarts the bring-to-front sequence from zero even if a run is already in progress.
        /// </summary>
        public void TimerActivate()
        {
            _act = 0;
            actTimer.Start();
        }

        private void mMailHeader_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // hFrom.Tag holds the sender text without the display padding; a null Tag throws
                // and is ignored.
                App.ShowMailHeader(this.Uid, hFrom.Tag.ToString(), MailHeader);
            }
            catch { }
        }

        private void mMailDecrypt_Click(object sender, RoutedEventArgs e)
        {
            App.Underconstruction();
        }

        private void Bmoveto_Click(object sender, RoutedEventArgs e)
        {
            App.Underconstruction();
        }

        private void Bcategory_Click(object sender, RoutedEventArgs e)
        {
            App.Underconstruction();
        }

        private void Bflag_Click(object sender, RoutedEventArgs e)
        {
            App.Underconstruction();
        }

        private void mSpam_Click(object sender, RoutedEventArgs e)
        {
            // Only adds the sender to the anti-spam list and moves the message; see MoveMessage.
            MoveMessage("junk");
        }

        private void mNotSpam_Click(object sender, RoutedEventArgs e)
        {
            // Only a message in the junk folder is taken off the anti-spam list and moved back to
            // the inbox; in any other folder the button just closes the window.
            if (xmlFolderName.ToLower() == "junk")
            {
                App.RemoveFromAntiSpam(eMailFrom);
                MoveMessage("inbox");
            }
            else
            {
                this.Close();
            }
        }

        private void mAddressBook_Click(object sender, RoutedEventArgs e)
        {
            SaveContact();
        }

        /// <summary>
        /// Gives the address to save as a contact to App through ContactString and raises the
        /// SaveContact flag.
        /// </summary>
        private void SaveContact()
        {
            string cstr = hFrom.Text;

            // When the sender addresses are this user's own mailbox and the To text has an '@'
            // after its first character, the recipient is saved instead, e.g. for a message from
            // the Sent folder.
            if (App.AddressNotMyMailbox(App.StringsToString(App.StrToEmails(cstr))) == false && hTo.Text.IndexOf("@") > 0)
            {
                cstr = hTo.Text;
            }

            App.ContactString = cstr;
            App.SaveContact = true;
        }

        /// <summary>
        /// Moves the message to "deleted" after an optional confirmation; it does nothing when
        /// deletion is locked.
        /// </summary>
        public void ManualDeleteMessages()
        {
            if (App.LockDeleteMsgs)
            {
                return;
            }

            try
            {
                if (App.ConfirmDeleteMessage)
                {
                    // canTopInfo stays false while the modal dialog is open and is restored right
                    // after it closes.
                    App.canTopInfo = false;
                    dlgConfirm dlg = new dlgConfirm();
                    dlg.Title = "Удаление письма";
                    dlg.Message.Text = "Вы хотите удалить письмо?";
                    dlg.AlwaysConfirm.Visibility = Visibility.Visible;
                    // The "always confirm" box starts checked, and its state after the dialog
                    // becomes the new setting, so unchecking it stops later prompts.
                    dlg.AlwaysConfirm.IsChecked = true;
                    App.PlaySound("dialogue");
                    bool? result = dlg.ShowDialog();
                    App.canTopInfo = true;
                    App.ConfirmDeleteMessage = dlg.AlwaysConfirm.IsChecked == true;

                    try
                    {
                        dlg.Close();
                    }
                    catch (Exception e)
                    {
                        if (App.DebugMode)
                        {
                            App.DebugMsg("СОБЫТИЕ №746:   " + e.Message);
                        }
                    }

                    // Both a "no" answer and a dialog closed without an answer (null) cancel the
                    // delete.
                    if (result != true)
                    {
                        return;
                    }
                }

                MoveMessage("deleted");
            }
            catch { }
        }

        private void mDelete_Click(object sender, RoutedEventArgs e)
        {
            ManualDeleteMessages();
        }

        /// <summary>
        /// Moves this message to OutFolder through App.MoveMailMessages and closes the window when
        /// that call returns 0; any other result leaves the window open.
        /// </summary>
        private void MoveMessage(string OutFolder)
        {
            // A move to junk goes ahead only if App.AddToAntiSpam accepts the sender; a false
            // result stops the move.
            if (OutFolder.ToLower() == "junk" && App.AddToAntiSpam(eMailFrom) == false)
            {
                return;
            }

            // The Mail arguments must follow the constructor's order; the body is passed through
            // App.EncodeString, and the charsets passed are the as-loaded ones, not the user's
            // current choice.
            if (App.MoveMailMessages(new List<Mail>() { new Mail(
            eMailImportance,
            eMailRead,
            eMailAttachment,
            eMailFrom,
            eMailTo,
            eMailSubject,
            App.EncodeString(eMailMessage),
            eMailReceived,
            eMailSize,
            eMailCategories,
            eMailFlag,
            oldCodingOriginal,
            newCodingOriginal,
            eMailField1,
            eMailField2,
            eMailFile,
            AppmyMailBoxName,
            xmlFolderName,
            App.getMailFolderHeader(xmlFolderName, AppmyMailBoxName)
            ) }, OutFolder, true) == 0)
            {
                // Signals that the mail list should be refreshed.
                App.UpdateMailList = true;
                this.Close();
            }

        }

        private void mReply_Click(object sender, RoutedEventArgs e)
        {
            ReplyClick();
        }

        /// <summary>
        /// Opens a reply editor through the main form; the reply kind comes from App.ReplyQuery,
        /// and holding Shift is passed on as a flag.
        /// </summary>
        private void ReplyClick()
        {
            try
            {
                // With CloseReaderOnReply the reader is hidden while the editor opens, then closed
                // if EditMailFile returns true or shown again if it returns false.
                if (App.CloseReaderOnReply)
                {
                    this.Hide();
                }

                if (App.mainform.EditMailFile(this.Uid,
                    App.ReplyQuery(eMailFrom, eMailTo, AppmyMailBoxName),
                    App.myMailBoxName,
                    hSubject.Tag.ToString(),
                    hFrom.Tag.ToString(),
                    oldCoding,
                    newCoding,
                    eMailReceived,
                    eMailTo,
                    eMailMessage,
                    (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift)),
                    true))
                {
                    if (App.CloseReaderOnReply)
                    {
                        this.Close();
                    }
                }
                else
                {
                    if (App.CloseReaderOnReply)
                    {
                        this.Show();
                    }
                }
            }
            catch (Exception e)
            {
                if (App.DebugMode)
                {
                    App.DebugMsg("СОБЫТИЕ №748:   " + e.Message);
                }
            }
        }

        /// <summary>
        /// Same flow as ReplyClick, with the reply kind fixed to "replyall".
        /// </summary>
        private void mReplyAll_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (App.CloseReaderOnReply)
                {
                    this.Hide();
                }

                if (App.mainform.EditMailFile(this.Uid,
                "replyall",
                App.myMailBoxName,
                hSubject.Tag.ToString(),
                hFrom.Tag.ToString(),
                oldCoding,
                newCoding,
                eMailReceived,
                eMailTo,
                eMailMessage,
                 (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift)),
                 true))
                {
                    if (App.CloseReaderOnReply)
                    {
                        this.Close();
                    }
                }
                else
                {
                    if (App.CloseReaderOnReply)
                    {
                        this.Show();
                    }
                }
            }
            catch (Exception e1)
            {
                if (App.DebugMode)
                {
                    App.DebugMsg("СОБЫТИЕ №749:   " + e1.Message);
                }
            }
        }
     
        /// <summary>
        /// Passes a null RoutedEventArgs, which mForward_Click does not read.
        /// </summary>
        private void mForward_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            mForward_Click(sender, null);
        }

        /// <summary>
        /// The split button's TabIndex is 1 while its popup is open and 0 after it closes; a sender
        /// of another type throws and is ignored.
        /// </summary>
        private void mForward_PopupClosed(object sender, RoutedEventArgs e)
        {
            try
            {
                ((DP_WPF.Controls.RibbonSplitButton)sender).TabIndex = 0;
            }
            catch { }
        }

        private void mForward_PopupOpened(object sender, RoutedEventArgs e)
        {
            try
            {
                ((DP_WPF.Controls.RibbonSplitButton)sender).TabIndex = 1;
            }
            catch { }
        }
        /// <summary>
        /// Uses the "redirect" kind, the same as mForward_Click and mForward_MouseLeftButtonDown_1.
        /// </summary>
        private void mForward1_Click(object sender, RoutedEventArgs e)
        {
            App.mainform.EditMailFile(this.Uid,
            "redirect",
            App.myMailBoxName,
            hSubject.Tag.ToString(),
            hFrom.Tag.ToString(),
            oldCoding,
            newCoding,
            eMailReceived,
            eMailTo,
            eMailMessage, (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift)), true);
        }

        private void mPrint_Click(object sender, RoutedEventArgs e)
        {
            PrintMessage(true);
        }

        /// <summary>
        /// Prints the message; ShowDialog is passed on to App.PrintHtml to choose whether the print
        /// dialog appears.
        /// </summary>
        public void PrintMessage(bool ShowDialog)
        {
            try
            {
                // Exact, case-sensitive comparison, unlike the ToLower checks elsewhere in this
                // file.
                if (eMailRead == "rss")
                {
                    // Печать из html
                    string Uid = this.Uid;

                    // Feed items print from the Uid; an empty Uid prints nothing.
                    if (Uid.Length == 0)
                    {
                        return;
                    }

                    App.PrintHtml(Uid, ShowDialog);
                    return;
                }

                // Печать из eml
                App.PrintHtml(
                    App.PrintableMailFile(
                        this.Tag.ToString(), hSubject.Tag.ToString(), hFrom.Tag.ToString(), hTo.Tag.ToString(), hDate.Tag.ToString()
                    ),
                    ShowDialog
                );
            }
            catch { }
        }

        private void mSave_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The window handle is passed so the save dialog can be owned by this window; the
                // last argument tells App whether this is a feed item.
                App.SaveMailMessage(
                        new WindowInteropHelper(this).Handle,
                        this.Uid,
                        this.Tag.ToString(),
                        hSubject.Tag.ToString(),
                        hFrom.Tag.ToString(),
                        hTo.Tag.ToString(),
                        hDate.Tag.ToString(),
                        eMailRead == "rss"
                    );
            }
            catch { }
        }

        private void RibbonWindow_StateChanged(object sender, EventArgs e)
        {
            // Stores the maximized state on App each time the window state changes.
            App.MailReaderMaximized = this.WindowState == WindowState.Maximized;
        }

        private void mMailCoding_Click(object sender, RoutedEventArgs e)
        {
            ChangeMailCodepage("", "");
        }

        /// <summary>
        /// Picks a from/to charset pair and applies it to the shown text; empty arguments mean the
        /// user chooses in a dialog.
        /// </summary>
        private void ChangeMailCodepage(string fromEncoding, string toEncoding)
        {
            // With no plain-text source there is nothing to re-encode, so the charset button is
            // hidden.
            if (eMailTextFile.Length == 0)
            {
                mMailCoding.Visibility = Visibility.Hidden;
                return;
            }

            // Loads the original text first so the dialog preview can show it.
            GetOriginalText();

            if (fromEncoding.Length == 0 || toEncoding.Length == 0)
            {
                dlgCoding dlg = new dlgCoding();
                string preview = "";
                // The preview is the subject, then the sender, then a blank line and the body,
                // each included only when it is not empty.
                if (eMailSubject.Length > 0)
                {
                    preview += eMailSubject + "\n";
                }

                if (eMailFrom.Length > 0)
                {
                    preview += eMailFrom + "\n";
                }

                if (eMailTextOriginal.Length > 0)
                {
                    preview += "\n" + eMailTextOriginal + "\n";
                }

                dlg.OriginalPreview = preview;
                dlg.Preview.Text = dlg.OriginalPreview;
                dlg.OldCodingValue.Text = oldCoding;
                dlg.NewCodingValue.Text = newCoding;
                App.PlaySound("dialogue");
                App.canTopInfo = false;
                bool? result = dlg.ShowDialog();
                App.canTopInfo = true;

                // Only an accepted dialog changes the charsets; a cancelled one closes and returns
                // with the previous pair kept.
                if (result == true)
                {
                    oldCoding = dlg.OldCodingValue.Text; newCoding = dlg.NewCodingValue.Text;
                }
                else
                {
                    try
                    {
                        dlg.Close();
                    }
                    catch (Exception e)
                    {
                        if (App.DebugMode)
                        {
                            App.DebugMsg("СОБЫТИЕ №756:   " + e.Message);
                        }
                    }
                    return;
                }

                try
                {
                    dlg.Close();
                }
                catch (Exception e)
                {
                    if (App.DebugMode)
                    {
                        App.DebugMsg("СОБЫТИЕ №757:   " + e.Message);
                    }
                }


            }
            else
            {
                oldCoding = fromEncoding;
                newCoding = toEncoding;
            }

            // If either charset is empty after the choice, the original text is shown; otherwise
            // the new pair is applied to the subject, sender and body.
            if (oldCoding.Length == 0 || newCoding.Length == 0)
            {
                SetOriginalCharset();
            }
            else
            {
                SetManualCharset(true);
            }
        }

        /// <summary>
        /// Re-encodes the original texts from oldCoding to newCoding and reloads the browser;
        /// ConvertAll also re-encodes the subject and sender fields.
        /// </summary>
        public void SetManualCharset(bool ConvertAll)
        {
            // Runs at SystemIdle, after pending UI work, so the charset fields are read when the
            // lambda runs, not when it is queued.
            this.Dispatcher.BeginInvoke(DispatcherPriority.SystemIdle, new Action(() =>
            {
                // Checked again inside the lambda because the charset pair may have been cleared
                // in the meantime.
                if (oldCoding.Length == 0 || newCoding.Length == 0)
                {
                    return;
                }

                try
                {
                    //Convert                
                    GetOriginalText();
                    string oldString;
                    if (ConvertAll)
                    {
                        // Subject and sender are always converted from the as-loaded eMailSubject
                        // and eMailFrom, so repeated changes don't stack; the Text gets five
                        // spaces of padding on each side, while Tag and ToolTip keep the bare
                        // value.
                        string newString = App.ReEncode(oldCoding, newCoding, eMailSubject);
                        hSubject.Text = "     " + newString + "     ";
                        hSubject.Tag = newString;
                        hSubject.ToolTip = newString;
                        oldString = App.ReEncode(oldCoding, newCoding, eMailFrom);
                        hFrom.Text = oldString;
                        hFrom.Tag = oldString;
                    }

                    oldString = App.ReEncode(oldCoding, newCoding, eMailTextOriginal);

                    // Waits for the old HTML file to be released before it is overwritten.
                    App.WaitForDeleteFile(eMailHtmlFile);
                    // If there is no HTML path or the conversion produced no text, the HTML is
                    // built from the unconverted text file instead.
                    if (eMailHtmlFile.Length > 0 && oldString.Length > 0)
                    {
                        App.TextToFile(App.TextToHTML(oldString), eMailHtmlFile, App.DP_Encoding);
                    }
                    else
                    {
                        App.TextToFile(App.TextToHTML(App.TextFromFile(eMailTextFile)), eMailHtmlFile, App.DP_Encoding);
                    }

                    url = App.PrepareUri(eMailHtmlFile);
                    // Marks the coming navigation as code-driven so webBrowser1_Navigating lets it
                    // through.
                    ManualNavigate = false;
                    browser.ScriptErrorsSuppressed = true;
                    browser.Navigate(url);
                }
                catch
                {
                    // Any failure in the conversion falls back to showing the original text.
                    SetOriginalCharset();
                }
                return;
            }));
        }

        /// <summary>
        /// Shows the subject, sender and body as loaded, without any charset conversion, and
        /// reloads the browser.
        /// </summary>
        public void SetOriginalCharset()
        {
            try
            {
                GetOriginalText();

                hSubject.Text = "     " + eMailSubject + "     ";
                hSubject.Tag = eMailSubject;
                hSubject.ToolTip = eMailSubject;
                hFrom.Text = eMailFrom;
                hFrom.Tag = eMailFrom;

                App.WaitForDeleteFile(eMailHtmlFile);
                App.TextToFile(App.TextToHTML(App.TextFromFile(eMailTextFile)), eMailHtmlFile, App.DP_Encoding);
                url = App.PrepareUri(eMailHtmlFile);
                ManualNavigate = false;
                browser.ScriptErrorsSuppressed = true;
                browser.Navigate(url);
            }
            catch (Exception e)
            {
                if (App.DebugMode)
                {
                    App.DebugMsg("СОБЫТИЕ №764:   " + e.Message);
                }
            }
        }

        /// <summary>
        /// Reads the body once into eMailTextOriginal; a missing file hides the charset button, and
        /// an empty result means the file is read again next time.
        /// </summary>
        private void GetOriginalText()
        {
            if (eMailTextOriginal.Length == 0)
            {
                if (App.SafeFileExists(eMailTextFile) == false)
                {
                    mMailCoding.Visibility = Visibility.Hidden;
                    return;
                }

                if (App.SafeFileExists(eMailTextFile) == false)
                {
                    mMailCoding.Visibility = Visibility.Hidden;
                    return;
                }

                // The text file is read as UTF-16.
                eMailTextOriginal = App.TextFromFile(eMailTextFile, Encoding.Unicode);
            }
        }

        /// <summary>
        /// Writes the chosen charsets and the shown subject and sender back into this message's
        /// entry in the folder XML, then reloads the main list if it shows the same folder.
        /// </summary>
        public void SaveCharset()
        {
            try
            {
                if (XMLFileName.Length == 0 || App.SafeFileExists(XMLFileName) == false) return;

                // Nothing is written unless the current pair differs from the pair loaded with the
                // message.
                if (oldCoding != oldCodingOriginal || newCoding != newCodingOriginal)
                {
                    XDocument xReadDoc = XDocument.Load(XMLFileName);

                    // Entries are matched on their File element equal to eMailFile; an entry
                    // without a File element throws and ends the whole save through the outer
                    // catch.
                    foreach (var people in from XElement people in xReadDoc.Elements("folder").Elements("mail") where (people.Element("File").Value == eMailFile) select people)
                    {
                        try
                        {
                            // Line breaks are stripped from the stored subject, e.g.
                            // "Hello\r\nWorld" is stored as "HelloWorld".
                            people.Element("Subject").Value = hSubject.Tag.ToString().Replace("\r\n", "").Replace("\r", "").Replace("\n", "").Replace(Environment.NewLine, "");
                            people.Element("From").Value = hFrom.Tag.ToString();
                            people.Element("Charset1").Value = oldCoding;
                            people.Element("Charset2").Value = newCoding;
                            // Field1 and Field2 keep the unconverted subject and sender, so a
                            // later reopen can re-encode from them.
                            people.Element("Field1").Value = eMailSubject;
                            people.Element("Field2").Value = eMailFrom;
                            xReadDoc.Save(XMLFileName);

                            // The main list is reloaded only when it shows the same folder of the
                            // same mailbox and is not empty, keeping the current selection, or the
                            // first row if none is selected.
                            if (App.mainform.xmlFolderName == xmlFolderName && App.myMailBoxName == AppmyMailBoxName && App.mainform.myListView.Items.Count > 0)
                            {
                                int selIndex = 0;

                                try
                                {
                                    selIndex = App.mainform.myListView.SelectedIndex;
                                    if (selIndex < 0) selIndex = 0;
                                }
                                catch (Exception e)
                                {
                                    if (App.DebugMode)
                                    {
                                        App.DebugMsg("СОБЫТИЕ №765:   " + e.Message);
                                    }
                                }

                                App.mainform.LoadMailList(xmlFolderName, selIndex, false);
                            }
                            // Stops after the first entry that was saved; if saving one entry
                            // throws, the catch lets the loop try the next match.
                            break;
                        }
                        catch { }
                    }
                }
            }
            catch (Exception e)
            {
                if (App.DebugMode)
                {
                    App.DebugMsg("СОБЫТИЕ №766:   " + e.Message);
                }
            }
        }

        private void myMailCoding_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ChangeMailCodepage("", "");
        }

        /// <summary>
        /// Fixed charset pairs passed straight to ChangeMailCodepage, which then skips the dialog.
        /// </summary>
        private void KoiToWin(object sender, RoutedEventArgs e)
        {
            ChangeMailCodepage("koi8-r", "windows-1251");
        }

        private void WinToKoi(object sender, RoutedEventArgs e)
        {
            ChangeMailCodepage("windows-1251", "koi8-r");
        }

        /// <summary>
        /// Clearing both charsets makes SaveCharset see a change from any non-empty loaded pair, so
        /// the original charset is stored on close.
        /// </summary>
        private void mMailOriginalCoding_Click(object sender, RoutedEventArgs e)
        {
            oldCoding = "";
            newCoding = "";
            SetOriginalCharset();
        }

        /// <summary>
        /// Turns off the browser's blanket error suppression and instead marks script errors as
        /// handled on each loaded document through Window_Error.
        /// </summary>
        private void SuppressScriptErrorsOnly(System.Windows.Forms.WebBrowser browser)
        {
            try
            {
                browser.ScriptErrorsSuppressed = false;
            }
            catch (Exception e)
            {
                if (App.DebugMode)
                {
                    App.DebugMsg("СОБЫТИЕ №771:   " + e.Message);
                }
            }

            try
            {
                browser.DocumentCompleted += browser_DocumentCompleted;
            }
            catch (Exception e)
            {
                if (App.DebugMode)
                {
                    App.DebugMsg("СОБЫТИЕ №772:   " + e.Message);
                }
            }
        }

        /// <summary>
        /// Hooks Window_Error on the window of each newly completed document, since every
        /// navigation produces a new document window.
        /// </summary>
        private void browser_DocumentCompleted(object sender, System.Windows.Forms.WebBrowserDocumentCompletedEventArgs e)
        {
            try
            {
                var browser = sender as System.Windows.Forms.WebBrowser;
                if (browser != null)
                    browser.Document.Window.Error += Window_Error;
            }
            catch { }
        }

        private void Window_Error(object sender, System.Windows.Forms.HtmlElementErrorEventArgs e)
        {
            // Ignore the error and suppress the error dialog box. 
            e.Handled = true;
        }

        /// <summary>
        /// Walks all elements of the current document and attaches link_MouseUp to anchors; only
        /// elements whose Id is null are handled, and each is given an empty Id at that point.
        /// </summary>
        private void Browser_ProgressChanged(object sender, System.Windows.Forms.WebBrowserProgressChangedEventArgs e)
        {
            try
            {
                if (browser != null && browser.Document != null)
                {
                    foreach (System.Windows.Forms.HtmlElement link in browser.Document.All)
                    {
                        try
                        {
                            if (link.Id == null)
                            {
                                link.Id = string.Empty;
                                string tag = link.TagName.ToUpper();
                                if (tag == "A")
                                {
                                    link.MouseUp += new System.Windows.Forms.HtmlElementEventHandler(link_MouseUp);
                                }
                            }
                        }
                        catch (Exception err)
                        {
                            if (App.DebugMode)
                            {
                                App.DebugMsg("СОБЫТИЕ №775:   " + err.Message);
                            }
                        }
                    }
                }
            }
            catch (Exception err)
            {
                if (App.DebugMode)
                {
                    App.DebugMsg("СОБЫТИЕ №776:   " + err.Message);
                }
            }
        }

        /// <summary>
        /// Sets the clicked anchor's target to "_blank" through the mshtml anchor interface; a
        /// non-anchor sender throws and is logged in debug mode.
        /// </summary>
        private void link_MouseUp(object sender, System.Windows.Forms.HtmlElementEventArgs e)
        {
            try
            {
                ((mshtml.IHTMLAnchorElement)(sender as System.Windows.Forms.HtmlElement).DomElement).target = "_blank";
            }
            catch (Exception err)
            {
                if (App.DebugMode)
                {
                    App.DebugMsg("СОБЫТИЕ №778:   " + err.Message);
                }
            }
        }

        /// <summary>
        /// A click on the sender photo saves a new contact when none is known, or opens the known
        /// one for editing.
        /// </summary>
        private void UserPhoto_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (fromContact == null)
                {
                    SaveContact();
                }
                else
                {
                    var contactForm = new ContactDisplay(false)
                    {
                        SourceContact = fromContact
                    };
                    //create a new edit form
                    App.PlaySound("dialogue");
                    App.canTopInfo = false;
                    //if the user accepts the dialog box, commit changes
                    if (contactForm.ShowDialog() ?? default(bool))
                    {
                        fromContact.CommitChanges();
                    }

                    App.canTopInfo = true;

                    try
                    {
                        contactForm.Close();
                    }
                    catch (Exception er)
                    {
                        if (App.DebugMode)
                        {
                            App.DebugMsg("СОБЫТИЕ №779:   " + er.Message);
                        }
                    }
                }
            }
            catch (Exception er)
            {
                if (App.DebugMode)
                {
                    App.DebugMsg("СОБЫТИЕ №780:   " + er.Message);
                }
            }
        }

        public void PreviewAttClick(object sender, MouseButtonEventArgs e)
        {
        }

        public void btnAtt_Click(object sender, RoutedEventArgs e)
        {
            // Открыть вложение
            try
            {
                // App receives the clicked attachment button as sender; the empty action string is
                // the open case, compared with "save" and "open" in the bulk handlers below.
                App.btnAtt_Click(new WindowInteropHelper(this).Handle, sender, "");
            }
            catch (Exception e1)
            {
                if (App.DebugMode)
                {
                    App.DebugMsg("СОБЫТИЕ №783:   " + e1.Message);
                }
            }
        }

        private void smimeText_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (OpenSMimeState.Length == 0)
                {
                    return;
                }

                // The title shows the sender text and the unpadded subject from the Tag.
                App.ShowText("Письмо от «" + hFrom.Text + "» - " + hSubject.Tag.ToString(), OpenSMimeState);
            }
            catch (Exception e1)
            {
                if (App.DebugMode)
                {
                    App.DebugMsg("СОБЫТИЕ №785:   " + e1.Message);
                }
            }
        }

        /// <summary>
        /// For mail, a user navigation is handed to App.RunURL and cancelled when that returns
        /// true; for feed items, or a code-driven load, the browser navigates and ManualNavigate is
        /// reset to true.
        /// </summary>
        private void webBrowser1_Navigating(object sender, System.Windows.Forms.WebBrowserNavigatingEventArgs e)
        {
            if (eMailRead.ToLower() != "rss" && ManualNavigate)
            {
                if (App.RunURL(e.Url.ToString()))
                {
                    e.Cancel = true;
                    return;
                }
            }
            else
            {
                ManualNavigate = true;
            }
        }

        private void help_executed(object sender, ExecutedRoutedEventArgs e)
        {
            // The help topic is the type name after its first dot, so "PridaTix.MailReader" gives
            // "MailReader".
            App.ShowHelp(this.GetType().ToString().Substring(this.GetType().ToString().IndexOf(".") + 1));
        }

        private void help_Click(object sender, RoutedEventArgs e)
        {
            help_executed(sender, null);
        }

        /// <summary>
        /// Runs while the controls still exist, so SaveCharset can still read hSubject and hFrom.
        /// </summary>
        private void RibbonWindow_Closing(object sender, CancelEventArgs e)
        {
            SaveWindowBounds();
            SaveCharset();

        }

        private void RibbonWindow_Closed(object sender, EventArgs e)
        {
            try
            {
                // this.Tag holds the folder used for printable copies; it is emptied only when
                // DoEmptyTemp is set.
                string tempPrintableFolder = this.Tag.ToString();

                if (App.DoEmptyTemp)
                {
                    App.EmptyFolder(tempPrintableFolder, true);
                }
            }
            catch { }

            try
            {
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
            catch (Exception e1)
            {
                if (App.DebugMode)
                {
                    App.DebugMsg("СОБЫТИЕ №774:   " + e1.Message);
                }
            }
        }

        /// <summary>
        /// Saves all attachment buttons' files through App.SaveAllFilesTo, collecting each button's
        /// Tag path.
        /// </summary>
        private void mSaveAttachments_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (AttListContent.Children.Count > 0)
                {
                    List<string> files = new List<string>();

                    foreach (object attItem in AttListContent.Children)
                    {
                        try
                        {
                            // Children are picked out by comparing their lower-cased ToString text
                            // with the Button type name.
                            if (attItem.ToString().ToLower() == "system.windows.controls.button")
                            {
                                Button btn = (Button)attItem;
                                // With exactly two children in the panel, the first matching
                                // button is saved on its own through App.btnAtt_Click with "save"
                                // and the method returns.
                                if (AttListContent.Children.Count == 2)
                                {
                                    App.btnAtt_Click(new WindowInteropHelper(this).Handle, btn, "save");
                                    return;
                                }
                                files.Add(btn.Tag.ToString());
                            }
                        }
                        catch { }
                    }

                    App.SaveAllFilesTo(new WindowInteropHelper(this).Handle, files);
                }
            }
            catch { }
        }

        /// <summary>
        /// Opens each attachment file that exists through App.RunFile, with the same two-children
        /// shortcut as saving.
        /// </summary>
        private void btnAttOpenAll_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (AttListContent.Children.Count > 0)
                {
                    foreach (object attItem in AttListContent.Children)
                    {
                        try
                        {
                            if (attItem.ToString().ToLower() == "system.windows.controls.button")
                            {
                                Button btn = (Button)attItem;
                                if (AttListContent.Children.Count == 2)
                                {
                                    App.btnAtt_Click(new WindowInteropHelper(this).Handle, btn, "open");
                                    return;
                                }

                                string attFile = btn.Tag.ToString();

                                if (attFile.Length == 0)
                                {
                                    // Buttons with an empty Tag are skipped without the pause
                                    // below.
                                    continue;
                                }

                                if (App.SafeFileExists(attFile))
                                {
                                    App.RunFile(new WindowInteropHelper(this).Handle, attFile);
                                }

                                // Pauses 3000 ms after each attachment, found or not, so four
                                // attachments take at least 12 seconds.
                                Thread.Sleep(3000);
                            }
                        }
                        catch { }
                    }
                }
            }
            catch (Exception e1)
            {
                if (App.DebugMode)
                {
                    App.DebugMsg("СОБЫТИЕ №600:   " + e1.Message);
                }
            }
        }

        /// <summary>
        /// Prints each attachment whose file exists and whose button Uid is accepted by
        /// App.isFilePrintable; there is no two-children shortcut here.
        /// </summary>
        private void btnAttPrintAll_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (AttListContent.Children.Count > 0)
                {
                    foreach (object attItem in AttListContent.Children)
                    {
                        try
                        {
                            if (attItem.ToString().ToLower() == "system.windows.controls.button")
                            {
                                Button btn = (Button)attItem;
                                string attFile = btn.Tag.ToString();

                                if (attFile.Length == 0)
                                {
                                    continue;
                                }

                                if (App.SafeFileExists(attFile) && App.isFilePrintable(btn.Uid))
                                {
                                    App.PrintFile(attFile);
                                }

                                Thread.Sleep(3000);
                            }
                        }
                        catch { }
                    }
                }
            }
            catch (Exception e1)
            {
                if (App.DebugMode)
                {
                    App.DebugMsg("СОБЫТИЕ №601:   " + e1.Message);
                }
            }
        }

        private void smimePanel_MouseEnter(object sender, MouseEventArgs e)
        {
            var bc = new BrushConverter();

            // Hover uses the LinearGradient_Orange resource; FindResource throws if it is missing.
            smimePanel.Background = (Brush)FindResource("LinearGradient_Orange");
        }

        private void smimePanel_MouseLeave(object sender, MouseEventArgs e)
        {
            var bc = new BrushConverter();

            // Leaving restores the fixed colour for a panel whose Uid is "bad", and opaque white
            // otherwise.
            if (smimePanel.Uid == "bad")
            {
                smimePanel.Background = (Brush)bc.ConvertFrom("#FFDB4035");
            }
            else
            {
                smimePanel.Background = (Brush)bc.ConvertFrom("#FFFFFFFF");
            }
        }

        private void QuickReply_Click(object sender, RoutedEventArgs e)
        {
            QuickReplySend();
        }

        /// <summary>
        /// Sends the text of richText as a short reply through App.SendQuickReply; on success the
        /// window closes before the confirmation is shown.
        /// </summary>
        private void QuickReplySend()
        {
            if (eMailRead.ToLower() == "rss")
            {
                return;
            }

            string reply_to = eMailFrom;
            string XMLUid = this.Uid;

            // With a Uid, App.GetReplyAddress supplies the reply address, given the sender as the
            // fallback; without one, the sender itself is used.
            if (!String.IsNullOrEmpty(XMLUid))
            {
                reply_to = App.GetReplyAddress(XMLUid, eMailFrom);
            }

            if (App.SendQuickReply(eMailBox, eMailSubject, eMailFrom, reply_to, eMailMessage, richText.Text, eMailReceived))
            {
                Close();
                App.InformDialogue("Готово!", "Ваш ответ был поставлен на отправку!", 1);
            }
        }

        private void Border_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (eMailRead.ToLower() == "rss")
            {
                return;
            }

            try
            {
                richText.Focus();
                FocusManager.SetFocusedElement(this, richText);
            }
            catch { }
        }

        /// <summary>
        /// Ctrl+Enter sends the quick reply when the box holds more than spaces and line breaks;
        /// any other key clears the pending-send flag.
        /// </summary>
        private void richText_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (eMailRead.ToLower() == "rss")
            {
                return;
            }

            if (e.Key == Key.Return)
            {
                if (e.KeyboardDevice.Modifiers == ModifierKeys.Control)
                {
                    // The flag is set and used in the same key press, so a plain Enter without
                    // Ctrl does not send.
                    ReadySendReply = true;
                }

                if (ReadySendReply)
                {
                    // Example: "  \r\n" strips to an empty string, so nothing is sent and the flag
                    // is cleared.
                    if (richText.Text.Replace(" ", "").Replace("\r\n", "").Replace("\r", "").Replace("\n", "").Length > 0)
                    {
                        QuickReplySend();
                    }

                    ReadySendReply = false;
                    return;
                }
            }
            else ReadySendReply = false;

        }

        /// <summary>
        /// Runs the speech recognition at SystemIdle, appends the result to the reply box with a
        /// separating space, then asks before sending.
        /// </summary>
        private void VoiceReply_Click(object sender, MouseButtonEventArgs e)
        {
            this.Dispatcher.BeginInvoke(DispatcherPriority.SystemIdle, new Action(() =>
            {
                string text = App.SpeechToText();

                // An empty recognition result changes nothing and sends nothing.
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
                return;
            }));
        }

        private void mTalk_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Lists messages exchanged with the other party; for a message sent by this user, the
        /// first recipient that is not this mailbox is used, and the search moves to the inbox.
        /// </summary>
        private void mFindMailsFrom2_Click(object sender, RoutedEventArgs e)
        {
            string find_email = App.StringsToString(App.StrToEmails(eMailFrom));
            string list_xml_folder = xmlFolderName;

            try
            {
                // Example: sender "<me@x>" with mailbox "me@x" matches, and To "a@y, me@x" then
                // gives "a@y" searched in "inbox".
                if (find_email.Replace(">", "").Replace("<", "").Replace(" ", "").ToLower() == App.myMailBoxName.ToLower())
                {
                    foreach (string find_email_new in App.StrToEmails(eMailTo))
                    {
                        // A recipient qualifies only if it doesn't contain the mailbox name and
                        // has an '@' after its first character.
                        if (find_email_new.ToLower().IndexOf(App.myMailBoxName.ToLower()) < 0 && find_email_new.IndexOf("@") > 0)
                        {
                            find_email = find_email_new.Replace(">", "").Replace("<", "").Replace(" ", "");
                            list_xml_folder = "inbox";
                            break;
                        }
                    }
                }
            }
            catch (Exception e1)
            {
                if (App.DebugMode)
                {
                    App.DebugMsg("СОБЫТИЕ №1418:   " + e1.Message);
                }
            }
            App.ShowContactMessages(this, list_xml_folder, find_email);
        }

        /// <summary>
        /// Sets the ribbon icons for the current theme; the attachment and charset icons come from
        /// the theme folder or defaults, and the rest are copied from the main form's buttons.
        /// </summary>
        public void OpenThemeIcons()
        {
            // Иконки по теме
            try
            {
                // "iconset1" keeps the icons defined in XAML and changes nothing.
                if (App.Theme_Icons.ToLower() == "iconset1")
                {
                    return;
                }

                string packUri = "pack://application:,,,/";
                string small_1 = "graphics/attachment16m.png";
                string large_1 = "graphics/attachment32m.png";
                string small_2 = "graphics/charset16.png";
                string large_2 = "graphics/charset32.png";

                if (App.Theme_Icons.ToLower() != "iconset1" && App.Theme_Icons.ToLower().IndexOf("iconset") >= 0)
                {
                    small_1 = App.Theme_Icons.ToLower() + "/mAttachment.png";
                    large_1 = small_1;
                    small_2 = App.Theme_Icons.ToLower() + "/mMailCoding.png";
                    large_2 = small_2;
                }

                mSaveAttachments.SmallImage = App.URLToBitmapImage(packUri + small_1);
                mSaveAttachments.LargeImage = App.URLToBitmapImage(packUri + large_1);
                mMailCoding.SmallImage = App.URLToBitmapImage(packUri + small_2);
                mMailCoding.LargeImage = App.URLToBitmapImage(packUri + large_2);
                // The charset submenu items reuse the small charset image loaded above.
                mMailCoding1.Image = mMailCoding.SmallImage;
                mMailCoding2.Image = mMailCoding.SmallImage;
                myMailCoding.Image = mMailCoding.SmallImage;
                myMailOriginalCoding.Image = mMailCoding.SmallImage;
                // From here on, images are taken from the main form's controls, so a missing main
                // form stops the copying at this line and the exception is logged.
                mReply2.SmallImage = App.mainform.mReply2.SmallImage;
                mReply2.LargeImage = App.mainform.mReply2.LargeImage;
                mReplyAll.SmallImage = App.mainform.mReplyAll.SmallImage;
                mReplyAll.LargeImage = App.mainform.mReplyAll.LargeImage;
                mForward.SmallImage = App.mainform.mForward.SmallImage;
                mForward.LargeImage = App.mainform.mForward.LargeImage;
                mForward1.Image = App.mainform.mForward1.Image;
                mForward2.Image = App.mainform.mForward2.Image;
                mSpam.SmallImage = App.mainform.mSpam.SmallImage;
                mSpam.LargeImage = App.mainform.mSpam.LargeImage;
                mNotSpam.SmallImage = App.mainform.mNotSpam.SmallImage;
                mNotSpam.LargeImage = App.mainform.mNotSpam.LargeImage;
                mPrint.SmallImage = App.mainform.mPrint.SmallImage;
                mPrint.LargeImage = App.mainform.mPrint.LargeImage;
                mDelete.SmallImage = App.mainform.mDelete.SmallImage;
                mDelete.LargeImage = App.mainform.mDelete.LargeImage;
                mSave.SmallImage = App.mainform.mSave.SmallImage;
                mSave.LargeImage = App.mainform.mSave.LargeImage;
                mContactMessages.SmallImage = App.mainform.mContactMessages.SmallImage;
                mContactMessages.LargeImage = App.mainform.mContactMessages.LargeImage;
                mAddressBook.SmallImage = App.mainform.mSaveContact.SmallImage;
                mAddressBook.LargeImage = App.mainform.mSaveContact.LargeImage;
                mMailHeader.SmallImage = App.mainform.mMailHeader.SmallImage;
                mMailHeader.LargeImage = App.mainform.mMailHeader.LargeImage;
                mGroup1_1.Image = App.mainform.mNew.LargeImage;
                mGroup1_3.Image = App.mainform.mOpenMail.LargeImage;
            }
            catch (Exception e)
            {
                if (App.DebugMode)
                {
                    App.DebugMsg("СОБЫТИЕ №1157:   " + e.Message);
                }
            }
        }

        /// <summary>
        /// Redirects the message unchanged to recipients chosen in the contacts dialog and, on
        /// success, sends the outbox of the message's mailbox.
        /// </summary>
        private void mRedirect2_Click(object sender, RoutedEventArgs e)
        {

            // Перенаправить
            try
            {
                string mailTo = App.ContactsDialogue("", "Укажите получателей");
                // A cancelled or empty recipient choice ends the redirect before anything is
                // built.
                if (String.IsNullOrEmpty(mailTo)) return;

                // The mailbox is copied before the redirect call and used to start sending from
                // its outbox.
                string myMailBoxName2 = AppmyMailBoxName;

                if (App.RedirectOriginalMessage(new Mail(
                eMailImportance,
                eMailRead,
                eMailAttachment,
                eMailFrom,
                eMailTo,
                eMailSubject,
                App.EncodeString(eMailMessage),
                eMailReceived,
                eMailSize,
                eMailCategories,
                eMailFlag,
                oldCodingOriginal,
                newCodingOriginal,
                eMailField1,
                eMailField2,
                eMailFile,
                AppmyMailBoxName,
                xmlFolderName,
            App.getMailFolderHeader(xmlFolderName, AppmyMailBoxName)
                ), mailTo, true))
                {
                    App.mainform.SendFromOutbox(myMailBoxName2);
                }
            }
            catch (Exception e1)
            {
                if (App.DebugMode)
                {
                    App.DebugMsg("СОБЫТИЕ №846:   " + e1.Message);
                }
            }
        }

        /// <summary>
        /// Uses the "redirect" kind; the Shift key state is passed as the flag, as in the reply
        /// handlers.
        /// </summary>
        private void mForward_Click(object sender, RoutedEventArgs e)
        {
            App.mainform.EditMailFile(this.Uid,
            "redirect",
            App.myMailBoxName,
            hSubject.Tag.ToString(),
            hFrom.Tag.ToString(),
            oldCoding,
            newCoding,
            eMailReceived,
            eMailTo,
            eMailMessage, (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift)), true);
        }

        /// <summary>
        /// The only handler here that passes the "forward" kind to EditMailFile.
        /// </summary>
        private void mForward2_Click(object sender, RoutedEventArgs e)
        {
            App.mainform.EditMailFile(this.Uid,
            "forward",
            App.myMailBoxName,
            hSubject.Tag.ToString(),
            hFrom.Tag.ToString(),
            oldCoding,
            newCoding,
            eMailReceived,
            eMailTo,
            eMailMessage, (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift)), true);
        }

        /// <summary>
        /// Mouse-down variant that opens the same "redirect" editor as mForward_Click.
        /// </summary>
        private void mForward_MouseLeftButtonDown_1(object sender, MouseButtonEventArgs e)
        {
            App.mainform.EditMailFile(this.Uid,
            "redirect",
            App.myMailBoxName,
            hSubject.Tag.ToString(),
            hFrom.Tag.ToString(),
            oldCoding,
            newCoding,
            eMailReceived,
            eMailTo,
            eMailMessage, (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift)), true);
        }
    }
}
