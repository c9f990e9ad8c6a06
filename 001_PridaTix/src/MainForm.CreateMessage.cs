using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Xml.Linq;
using DP_Email.Net;
using DP_Email.Net.Mime;
using DP_Email.Net.POP3.Client;
using DP_Email.Net.MIME;
using DP_Sound.Wave;
using DP_Sound_Recorder.Audio;
using DP_Sound_Recorder.Core;
using ElvaLia;
using DP_WPF;
using Microsoft.Win32;
using Telerik.Windows.Controls;
using ToggleButton = System.Windows.Controls.Primitives.ToggleButton;
using TextBox = System.Windows.Controls.TextBox;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;

namespace PridaTix
{
    public partial class MainForm
    {
        /// <summary>
        /// Returns true once the editor has been shown, or has been filled and passed to
        /// SaveAndSend. It returns false when no mailbox exists, or when a redirect has no target
        /// and no window, or when extraction or showing fails, or after any caught exception.
        /// EmailFile can be a local path, a POP3 UID, an http/ftp/file URL, or empty. myCharset1
        /// and myCharset2 hold either a pop3 URL and a fallback password, or a source and target
        /// charset for App.ReEncode. The EditMode comparisons are case-sensitive.
        /// </summary>
        public bool CreateMessageWithContent(string EmailFile, string EditMode,
                        string fromMailBoxName,string ContentSbj, List<string> ContentAtts,
                        bool ContentAttsRemove, string contentTo, string contentCc, string contentBcc,
                        List<string> ContentBody, string myMailSubject, string mymailFrom,
                        string myCharset1, string myCharset2, string myMailReceived, string myMailTo="",
                        bool ShowMessageWindow = false,string myMailMessage="",bool  isShiftPressed = false,
                        bool doActiveFocus=true)
        {
            // Strips unprintable characters from the subject and the message text. If stripping
            // throws, the catch below keeps whatever was already assigned.
            try
            {
                myMailSubject =  App.UnprintableRemove(myMailSubject);
                myMailMessage = App.UnprintableRemove(myMailMessage);
            }
            catch { }
            // Without the media editor the simple editor is forced. Editor_old is captured after
            // this line, so every later restore keeps "Simple" rather than the caller's setting.
            if (!App.MediaEditor)
            {
                App.MailEditor = "Simple";
            }
            string Editor_old = App.MailEditor;
            try
            {
                // With no mailbox there is nowhere to compose from, so the method returns before
                // touching the UI or the network.
                if (!MailBoxExists())
                {
                    App.MailEditor = Editor_old;
                    return false;
                }

                // The test is a case-insensitive substring match, so the URL does not have to
                // start with the scheme. A null myCharset1 throws here, and the outer catch then
                // returns false.
                if (myCharset1.ToLower().IndexOf("pop3://") >= 0)
                {
            
                    var currentScheme = "";
                    var cTransferUrl = myCharset1;
                    if (!String.IsNullOrEmpty(cTransferUrl))
                    {
                        // RetrURL may come back unusable. Reading its Scheme is guarded, so a
                        // failure leaves currentScheme empty and the download is skipped.
                        Uri RetrURL = App.StringToUri(cTransferUrl);
                        try
                        {
                            currentScheme = RetrURL.Scheme.ToLower();
                        }
                        catch
                        { }

                        ObservableCollection<Mail> messages = new ObservableCollection<Mail>();

                        if (currentScheme == "pop3")
                        {
                            int CurPOPRETRPort = 110;
                            try
                            {
                                CurPOPRETRPort = RetrURL.Port;
                            }
                            catch
                            { }
                            if (CurPOPRETRPort <= 0)
                            {
                                CurPOPRETRPort = 110;
                            }

                            string UserData = RetrURL.UserInfo;

                            var cIncomMailSrvName = "";
                            var cIncomMailSrvPassword = "";
                            
                            if (!String.IsNullOrEmpty(UserData))
                            {
                                // Only the first colon splits the user info, so later colons
                                // belong to the password. For example, "u:a:b" gives the name "u"
                                // and the password "a:b".
                                int ZpLocation = UserData.IndexOf(":");
                                if (ZpLocation > 0 && ZpLocation < UserData.Length - 1)
                                {

                                    cIncomMailSrvName = UserData.Substring(0, ZpLocation);
                                    cIncomMailSrvPassword = UserData.Substring(ZpLocation + 1);
                                }
                                else
                                {
                                    cIncomMailSrvName = (ZpLocation > 0) ? UserData.Substring(0, ZpLocation) : UserData;
                                    // When the URL carries only a user name (no colon, or a colon
                                    // at either end), myCharset2 is used as the password. With
                                    // "user:secret", the name is "user" and the password is
                                    // "secret"; with "user:" the name is "user".
                                    cIncomMailSrvPassword = myCharset2;
                                }
                            }

                            var currentServer = "";
                            if (!String.IsNullOrEmpty(RetrURL.Host))
                            {
                                currentServer = RetrURL.Host;
                            }

                            // In the POP3 path EmailFile holds the server UID of the wanted
                            // message. It is replaced by a local file path only when the download
                            // succeeds.
                            var currentUID = EmailFile;

                            try
                            {
                                // All four parts must be present. If any is missing, nothing is
                                // downloaded, EmailFile stays the UID, and the later checks treat
                                // it as a non-local source.
                                if (!String.IsNullOrEmpty(cIncomMailSrvName) && !String.IsNullOrEmpty(cIncomMailSrvPassword) && !String.IsNullOrEmpty(currentServer) && CurPOPRETRPort > 0)
                                {
                             
                                    // Create POP3 client.
                                    App.Inform("Подождите...", "Чтение загрузка письма");
                                    var client = new POP3_Client();

                                    try
                                    {
                                        // Connect POP3 server.
                                        client.Connect(currentServer, CurPOPRETRPort, CurPOPRETRPort == 995);
                              
                                        // Authenticate user.
                                        client.Authenticate(cIncomMailSrvName, cIncomMailSrvPassword, true);
                              
                                        // Loop all messages.
                                        foreach (POP3_ClientMessage message in client.Messages)
                                        {
                                            // The UID match is an exact, case-sensitive string
                                            // comparison. Messages are scanned in server order,
                                            // and the loop stops at the first one that is saved.
                                            if (message.UID == currentUID)
                                            {
                                                // The target name comes from App.SetNumNameFile
                                                // under App.TempPath, built from the UID plus
                                                // ".eml". FileMode.CreateNew throws if that path
                                                // already exists. The catch after the loop then ends
                                                // the whole download, and EmailFile stays the UID.
                                                string eFile = App.TempPath + App.SetNumNameFile(App.TempPath, currentUID + ".eml");
                                                FileStream fStream = new FileStream(eFile, FileMode.CreateNew);
                                                // The message is first read fully into memory, with
                                                // its capacity preset to the reported size, and only
                                                // then copied to disk in 4000-byte chunks.
                                                Stream mStream = new MemoryStream(message.Size);
                                                try
                                                {
                                                // Copy message to stream.
                                                message.MessageToStream(mStream);

                                                // Rewinding is needed because MessageToStream leaves
                                                // the position at the end. Without it the copy would
                                                // write an empty file.
                                                mStream.Position = 0;

                                                // Copy mStream to fStream.
                                                Net_Utils.StreamCopy(mStream, fStream, 4000);
                                                }
                                                finally
                                                {
                                                // Both streams are disposed even when the copy
                                                // throws, so the temp file is not left open. It may,
                                                // however, be left partly written.
                                                mStream.Dispose();
                                                fStream.Dispose();
                                                }

                                                // Only a file that really exists replaces EmailFile.
                                                // From here on, the downloaded message follows the
                                                // same local-file path as a message opened from
                                                // disk.
                                                if (App.SafeFileExists(eFile))
                                                {
                                                    EmailFile = eFile;
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                    catch
                                    { }

                                    // Disconnect POP3 server.
                                    try
                                    {
                                        // Disconnect is tried whether or not the download worked.
                                        // Its own errors are ignored, so it cannot change the
                                        // result.
                                        client.Disconnect();
                                    }
                                    catch
                                    { }
                                }

                            }
                            catch
                            {
                            }
                        }
                    }
                }




                // blankQuote is true when myMailMessage contains App.KW_NOQUOTE in any letter
                // case. It turns off the Re/Fw subject tag, the signature override and the reply
                // header in the body.
                bool blankQuote = false;
                if (myMailMessage.Length > 0)
                {
                    if (myMailMessage.ToLower().IndexOf(App.KW_NOQUOTE.ToLower()) >= 0)
                    {
                        blankQuote = true;
                    }
                }

                // toTextTemp joins the To and Cc lists and is used only in content mode. For
                // example, To "a@x" and Cc "b@y" give "a@x, b@y". A Cc with an empty To gives just
                // the Cc text.
                string toTextTemp = App.FromPunicode(contentTo);
                string ccTextTemp = App.FromPunicode(contentCc);
                if (!String.IsNullOrEmpty(ccTextTemp))
                {
                    if (!String.IsNullOrEmpty(toTextTemp))
                    {
                        toTextTemp = toTextTemp + ", " + ccTextTemp;
                    }
                    else
                    {
                        toTextTemp = ccTextTemp;
                    }
                }

                var bccTextTemp = App.FromPunicode(contentBcc);
                string fromMailBoxNameTemp = App.FromPunicode(fromMailBoxName);
                string mymailFromTemp = App.FromPunicode(mymailFrom);
                // mymailFromEmail keeps only the addresses App.StrToEmails finds in the sender
                // text, joined by App.StringsToString, with every '<', '>' and space removed. It
                // is the bare address used for reply lookup and fallback file names.
                string mymailFromEmail = App.StringsToString(App.StrToEmails(mymailFromTemp)).Replace(">", "").Replace("<", "").Replace(" ", "");
                mymailFrom = mymailFromTemp;

                // mailToText starts from the caller's explicit recipients. In reply modes it is
                // filled further and then written into the quoted header. toText keeps its own
                // copy for the recipient fields.
                string mailToText = App.FromPunicode(myMailTo);
                string toText = mailToText;
                string ccText = "";

                string mailEditMode = EditMode;

                string mailSubject = myMailSubject;

                // A redirect sent without a window has nothing to send to unless myMailTo is
                // given, so it stops here before any editor is created.
                if (mailEditMode == "redirect" && !ShowMessageWindow && mailToText.Length == 0)
                {

                    App.MailEditor = Editor_old;
                    return false;
                }
                
                // The editor is built only when there is some source (a path, UID or URL) or when
                // the mode is content. Otherwise control drops to the final return false.
                if (EmailFile.Length > 0 || mailEditMode == "content")
                {


                    // IndexOf matches every variant of these modes, such as replyall and txtreply,
                    // so the source message's flag is updated before the editor opens.
                    if (mailEditMode.IndexOf("forward") >= 0 || mailEditMode.IndexOf("redirect") >= 0 || mailEditMode.IndexOf("reply") >= 0)
                    {

                        App.UpdateMailFlag(EmailFile, mailEditMode, App.myMailBoxName, XMLFolderName);
                    }

                    string fileName = EmailFile;
                    string fileExt = "";

                    // The subject, or ContentSbj in content mode, is passed as the editor's first
                    // constructor argument.
                    string mailBodyText = mailSubject;

                    if (mailEditMode == "content")
                    {
                        mailBodyText = ContentSbj;

                        if (ContentBody != null && ContentBody.Count > 0)
                        {
                        }

                    }
                    else
                    {
                        // Name and extension are taken only from a file that exists. For example,
                        // "D:\m\123.EML" gives fileName "123.EML", then fileExt "eml", and then
                        // fileName "123" once the dot and extension are cut off.
                        if (App.SafeFileExists(EmailFile))
                        {
                            fileName = App.ExtractFileName(EmailFile);
                            if (myMailSubject.Length > 0)
                            {
                                mailSubject = myMailSubject;
                            }
                            if (mymailFrom.Length > 0)
                            {
                                mymailFromEmail = App.StringsToString(App.StrToEmails(mymailFrom)).Replace(">", "").Replace("<", "").Replace(" ", "");
                            }
                            fileExt = App.ExtractFileExt(fileName).TrimStart('.').ToLower();
                        }
                        if (fileExt.Length > 0)
                        {
                            fileName = fileName.Substring(0, fileName.Length - (fileExt.Length + 1));
                        }
                    }
                    if (fromMailBoxNameTemp.Length == 0)
                    {
                        fromMailBoxNameTemp = App.myMailBoxName;
                    }
                    else
                    {
                        fromMailBoxNameTemp = App.StringsToString(App.StrToEmails(fromMailBoxNameTemp));
                        if (fromMailBoxNameTemp.IndexOf("@") <= 1)
                        {
                            fromMailBoxNameTemp = App.myMailBoxName;
                        }
                    }

                    // Mouse input to the main window stays off while the editor is assembled. Each
                    // exit below turns it back on, except the early returns made before this line.
                    this.IsHitTestVisible = false;
                    try
                    {
                        // Only forward and content compose a fresh message that gets a signature
                        // in the constructor. A signature is fetched only when the HTML editor is
                        // active.
                        bool canSign = mailEditMode == "forward" || mailEditMode == "content";
                        string signature = "";
                        string tempSignature = "";
                        if (canSign&&App.MailEditor.ToLower() == "html")
                        {
                            tempSignature = App.getSignature(fromMailBoxNameTemp);
                            signature = tempSignature;
                        }

                        MailEditor mailpanel = new MailEditor(mailBodyText, fromMailBoxNameTemp, "", canSign,signature);
                        // maileditor_StartWaitEvent is signalled right after the editor is
                        // constructed, before any of its fields are filled.
                        maileditor_StartWaitEvent.Set();
                        mailpanel.EditMode = mailEditMode.ToLower();
                        // The editor's Tag string is its working folder. File names such as
                        // "body.html" are appended straight to it, so the folder is created first
                        // if it is missing.
                        string mailpanelTag = mailpanel.Tag.ToString();

                        if (!Directory.Exists(mailpanelTag))
                        {
                            Directory.CreateDirectory(mailpanelTag);
                        }

                        if (canSign && String.IsNullOrEmpty(signature) && !String.IsNullOrEmpty(tempSignature))
                        {
                            mailpanel.mySignature = tempSignature;
                            mailpanel.SignaturePlacement();
                        }

                        mailpanel.ShowMessageWindow = ShowMessageWindow;

                        // Every mode except drafts gets the mailbox signature, unless blankQuote
                        // is set. A redirect started with Shift held keeps no signature, but a
                        // reply started with Shift still gets one.
                        if (mailEditMode != "drafts" && !blankQuote)
                        {
                            if (!isShiftPressed || mailEditMode != "redirect")
                            {
                                mailpanel.mySignature = App.getSignature(fromMailBoxNameTemp);
                            }
                        }
                        // Reply modes take the reply address from the source file and drop the
                        // user's own mailbox from toText and ccText. This keeps the user from
                        // replying to themselves.
                        if (mailEditMode == "reply" || mailEditMode == "replyall" || mailEditMode == "txtreply" || mailEditMode == "txtreplyall")
                        {
                            var rtoText = App.GetReplyAddress(EmailFile, mymailFromEmail);

                            toText = App.RemoveStr(toText, fromMailBoxNameTemp);
                            ccText = App.RemoveStr(ccText, fromMailBoxNameTemp);

                            // toText is copied into mailToText only when the caller gave no
                            // explicit recipients. Then toText is reduced to bare addresses for
                            // the recipient field.
                            if (toText.Length > 0)
                            {
                                if (mailToText.Length == 0)
                                {
                                    mailToText = toText;
                                }
                                toText = App.StringsToString(App.StrToEmails(toText));
                            }
                            if (ccText.Length > 0)
                            {
                                if (ccText.Length > 0)
                                {
                                    if (mailToText.Length > 0)
                                    {
                                        mailToText = mailToText + ", ";
                                    }
                                    mailToText = mailToText + ccText;
                                }
                                ccText = App.StringsToString(App.StrToEmails(ccText));
                            }

                            // The subject gets App.Tag_Re through App.AddTagToSubject. With
                            // blankQuote it is used unchanged.
                            if (!blankQuote)
                            {
                                mailpanel.SendSubject.Text = App.AddTagToSubject(mailSubject,App.Tag_Re);
                            }
                            else
                            {
                                mailpanel.SendSubject.Text = (mailSubject);
                            }

                            // MyEmailTo is true when the reply address, lowercased and with spaces
                            // removed, equals App.myMailBoxName. In that case a plain reply goes
                            // to toText minus the user's own mailbox instead of back to the user.
                            bool MyEmailTo = (rtoText.Replace(" ", "").ToLower() == App.myMailBoxName);

                            // Reply-all appends the other recipients to the reply address. For
                            // example, "a@x" and "b@y, c@z" give "a@x, b@y, c@z". ccText goes into
                            // SendBCopyText.
                            if (mailEditMode == "replyall" || mailEditMode == "txtreplyall")
                            {
                                if (!String.IsNullOrEmpty(toText))
                                {
                                    rtoText = rtoText + ", " + toText;
                                }
                                mailpanel.SendBCopyText = ccText;
                            }
                            else if (MyEmailTo) {
                                rtoText = App.RemoveStr(toText, fromMailBoxNameTemp);
                            }
                            mailpanel.SendToText = (rtoText);
                        }
                        else if (mailEditMode == "content")
                        {
                            // Content mode fills the fields straight from the caller: To and Cc
                            // merged, Bcc kept separate, and ContentSbj as the subject.
                            mailpanel.SendToText = (toTextTemp);
                            mailpanel.SendBCopyText = (bccTextTemp);
                            mailpanel.SendSubject.Text = (ContentSbj);
                        }
                        else if (mailEditMode == "forward" || mailEditMode == "redirect")
                        {
                            // Forward and redirect set only the subject, tagged with App.Tag_Fw
                            // unless blankQuote. Recipients are left for the user, or set later
                            // just before a windowless send.
                            if (!blankQuote)
                            {
                                mailpanel.SendSubject.Text = App.AddTagToSubject(mailSubject, App.Tag_Fw);
                            }
                            else
                            {
                                mailpanel.SendSubject.Text = (mailSubject);
                            }
                        }
                        else
                        {
                            // Any other mode, such as drafts, takes the recipients and subject as
                            // they were passed in.
                            mailpanel.SendToText = (toText);
                            mailpanel.SendBCopyText = (ccText);
                            mailpanel.SendSubject.Text = (mailSubject);
                        }

                        try
                        {
                            // The source body is extracted into the editor folder for every mode
                            // except forward and content, and only from a local file. Replies
                            // started with Shift skip extraction, so no quoted body is produced.
                            // extEditMode is set before ExtractEmail runs.
                            if (mailEditMode != "forward" && mailEditMode != "content")
                            {
                                if (App.SafeFileExists(EmailFile))
                                {
                                    if (!isShiftPressed || !(mailEditMode == "reply" || mailEditMode == "replyall" || mailEditMode == "txtreply" || mailEditMode == "txtreplyall"))
                                    {
                                        extEditMode = true;
                                        if (ExtractEmail(EmailFile, mailpanelTag, "openmsg", false, myMailMessage,null))
                                        {

                                            // Only for non-reply, non-forward, non-redirect modes
                                            // such as drafts: the encrypt and sign toggles are
                                            // checked when ExtRead contains "crypt" or "sign" and
                                            // the toggle is visible and enabled.
                                            if (mailpanel.mGroup1_1.Visibility == System.Windows.Visibility.Visible &&
                                                mailEditMode.IndexOf("forward") < 0 && mailEditMode.IndexOf("reply") < 0 && mailEditMode.IndexOf("redirect") < 0)
                                            {
                                                if (ExtRead.ToLower().IndexOf("crypt") >= 0 && mailpanel.mEncrypt.Visibility == System.Windows.Visibility.Visible && mailpanel.mEncrypt.IsEnabled)
                                                {
                                                    mailpanel.mEncrypt.IsChecked = true;
                                                }
                                                if (ExtRead.ToLower().IndexOf("sign") >= 0 && mailpanel.mSign.Visibility == System.Windows.Visibility.Visible && mailpanel.mSign.IsEnabled)
                                                {
                                                    mailpanel.mSign.IsChecked = true;
                                                }
                                            }
                                        }
                                        else
                                        {
                                            try
                                            {
                                                // When extraction fails, isChanged is cleared before
                                                // Close. The half-built editor is then closed, and
                                                // the method restores state and returns false.
                                                mailpanel.isChanged = false;
                                            }
                                            catch (Exception ex)
                                            {
                                                if (App.DebugMode)
                                                {
                                                    App.DebugMsg("СОБЫТИЕ №1137:   " + ex.Message);
                                                }
                                            }
                                            try
                                            {
                                                mailpanel.Close();
                                            }
                                            catch (Exception ex)
                                            {
                                                if (App.DebugMode)
                                                {
                                                    App.DebugMsg("СОБЫТИЕ №1138:   " + ex.Message);
                                                }
                                            }
                                            this.IsHitTestVisible = true;
                                            App.MailEditor = Editor_old;
                                            return false;
                                        }
                                    }
                                }
                            }
                            // Drafts and redirects reuse the attachment paths in AttsOpenMail in
                            // place, without copying them. A window narrower than 650 px is
                            // widened by 205 px to fit the 205 px attachment column, so a width of
                            // 600 becomes 805.
                            if ((mailEditMode == "drafts" || mailEditMode == "redirect")
                                &&
                                AttsOpenMail.Count > 0)
                                {

                                if (mailpanel.Width < 650)
                                {
                                    mailpanel.Width = mailpanel.Width + 205;
                                }
                                mailpanel.MainFrameC1.Width = new GridLength(205, GridUnitType.Pixel);

                                int mailAttCounter = 0;
                                var AttsOpenMailTemp = new List<string>();
                                foreach (string attachmentName in AttsOpenMail)
                                {
                                    // Repeated paths are skipped through AttsOpenMailTemp. Missing
                                    // files get no row. Files that AttachEXEFile accepts are not
                                    // added to AttFiles or the list, but they still advance
                                    // mailAttCounter.
                                    if (AttsOpenMailTemp.IndexOf(attachmentName) < 0)
                                    {
                                        AttsOpenMailTemp.Add(attachmentName);
                                        if (App.SafeFileExists(attachmentName))
                                        {
                                            if (!mailpanel.AttachEXEFile(attachmentName))
                                            {
                                                mailpanel.AttFiles.Add(attachmentName);

                                                string displayAttachmentName = App.ExtractFileName(attachmentName);
                                                int AttListContentTop = 0;
                                                // Each row is a 224×30 button placed at y = 30 ×
                                                // mailAttCounter, with a text block 40 px to the
                                                // right and 5 px lower. For example, counter 2
                                                // places them at 60 and 65. The text ignores hit
                                                // tests, so clicks reach the button, whose Tag holds
                                                // the full path for btnAtt_Click.
                                                var bt1 = new Button();
                                                
                                                bt1.Style = (Style)FindResource("AttButton");
                                                bt1.Margin = new Thickness(0, AttListContentTop + mailAttCounter * 30, 0, 0);
                                                bt1.Width = 224;
                                                bt1.Height = 30;
                                                bt1.ToolTip = displayAttachmentName;
                                                bt1.Tag = attachmentName;
                                                bt1.Uid = displayAttachmentName;
                                                bt1.VerticalAlignment = System.Windows.VerticalAlignment.Top;
                                                bt1.Click += new RoutedEventHandler(mailpanel.btnAtt_Click);

                                                mailpanel.AttListContent.Children.Add(bt1);

                                                var textBox = new TextBlock();

                                                textBox.Margin = new Thickness(40, AttListContentTop + 5 + mailAttCounter * 30, 0, 0);
                                                textBox.IsHitTestVisible = false;
                                                textBox.ToolTip = displayAttachmentName;
                                                textBox.Text = displayAttachmentName;
                                                textBox.Tag = attachmentName;

                                                textBox.FontSize = 12;
                                                textBox.HorizontalAlignment = HorizontalAlignment.Left;
                                                var brushConverter = new BrushConverter();
                                                textBox.Foreground = (Brush)FindResource("ThemeTextForeground");
                                                textBox.TextWrapping = TextWrapping.NoWrap;
                                                textBox.TextAlignment = System.Windows.TextAlignment.Left;

                                                mailpanel.AttListContent.Children.Add(textBox);

                                            }
                                            mailAttCounter++;
                                        }
                                    }
                                }
                            }
                            else if ((mailEditMode == "forward" && App.SafeFileExists(EmailFile)) ||
                                (mailEditMode == "content" && ((ContentAtts!=null)&&ContentAtts.Count>0)))
                            {

                                if (mailpanel.Width < 650)
                                {
                                    mailpanel.Width = mailpanel.Width + 205;
                                }
                                mailpanel.MainFrameC1.Width= new GridLength(205, GridUnitType.Pixel);

                                int mailAttCounter = 0;
                                List<string> ListFilePath = new List<string>();
                                string attachmentPath = "";
                                string attachmentNameTemp = "";
                                string mailpanelTagSlashed = App.AddSlashPath(mailpanelTag);

                                if (mailEditMode == "content")
                                {
                                    ListFilePath = ContentAtts;
                                }
                                else if (mailEditMode == "forward")
                                {
                                    // The forwarded .eml is named after the subject: '<' and '>'
                                    // are dropped, '*' becomes 'x', and '.', '/', '\' and ':'
                                    // become spaces. For example, "Re: a.b" becomes "Re  a b.eml".
                                    // App.SetNumNameFile then picks the final name in the folder.
                                    attachmentNameTemp = (mailSubject.Replace("<", "").Replace(">", "").Replace("*", "x").Replace(".", " ").Replace("/", " ").Replace("\\", " ").Replace(":", " ")) + ".eml";
                                    attachmentPath = App.AddSlashPath(mailpanelTagSlashed) + App.SetNumNameFile(mailpanelTagSlashed, attachmentNameTemp);
                                    ListFilePath.Add(EmailFile);
                                }
                                var ListFilePathTemp = new List<string>();
                                // Duplicate input paths are ignored. Only the first copy of each
                                // is moved or copied.
                                foreach (string attachmentNameInput in ListFilePath)
                                {
                                    if (ListFilePathTemp.IndexOf(attachmentNameInput) < 0)
                                    {
                                        ListFilePathTemp.Add(attachmentNameInput);
                                        if (mailEditMode == "content")
                                        {
                                            // In content mode each attachment keeps its own file
                                            // name inside the editor folder, passed through
                                            // App.SetNumNameFile.
                                            attachmentPath = App.AddSlashPath(mailpanelTagSlashed) + App.SetNumNameFile(mailpanelTagSlashed, App.ExtractFileName(attachmentNameInput));
                                        }
                                        bool isTemp = false;
                                       
                                        try
                                        {
                                            if (mailEditMode=="content")
                                            {
                                            // isTemp compares the attachment's folder with
                                            // App.TempPath after removing slashes and spaces and
                                            // lowercasing both. For example, "C:\Temp\x.pdf" and
                                            // "C:\Temp\" both reduce to "c:temp", so they match.
                                            isTemp = App.ExtractFilePath(attachmentNameInput).Replace("\\",  "").Replace("/", "").Replace(" ",  "").ToLower() == App.TempPath.Replace("\\", "").Replace("/", "").Replace(" ", "").ToLower();
                                            }
                                        }
                                        catch { }
                                        // Files are moved when the caller asks for removal or when
                                        // they sit in the temp folder. Otherwise they are copied
                                        // with overwrite. ContentAttsRemove is checked in forward
                                        // mode too, where the input is EmailFile itself.
                                        if (ContentAttsRemove || isTemp)
                                        {
                                            try
                                            {
                                                File.Move(attachmentNameInput, attachmentPath);
                                            }
                                            catch (Exception ex)
                                            {
                                                if (App.DebugMode)
                                                {
                                                    App.DebugMsg("СОБЫТИЕ №1139:   " + ex.Message);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            try
                                            {
                                                File.Copy(attachmentNameInput, attachmentPath,true);
                                            }
                                            catch (Exception ex)
                                            {
                                                if (App.DebugMode)
                                                {
                                                    App.DebugMsg("СОБЫТИЕ №1140:   " + ex.Message);
                                                }
                                            }
                                        }
                                        if ((mailEditMode == "forward") && !App.SafeFileExists(attachmentPath))
                                        {
                                            attachmentNameTemp = (mymailFromEmail.Replace("<", "").Replace(">", "").Replace("*", "x").Replace(".", " ").Replace("/", " ").Replace("\\", " ").Replace(":", " ")) + ".eml";
                                            attachmentPath = App.AddSlashPath(mailpanelTagSlashed) + App.SetNumNameFile(mailpanelTagSlashed, attachmentNameTemp);
                                            try
                                            {
                                                File.Copy(attachmentNameInput, attachmentPath, true);
                                            }
                                            catch (Exception ex)
                                            {
                                                if (App.DebugMode)
                                                {
                                                    App.DebugMsg("СОБЫТИЕ №1141:   " + ex.Message);
                                                }
                                            }
                                            if (!App.SafeFileExists(attachmentPath))
                                            {
                                                attachmentNameTemp = App.ExtractFileName(EmailFile);
                                                attachmentPath = App.AddSlashPath(mailpanelTagSlashed) + App.SetNumNameFile(mailpanelTagSlashed, attachmentNameTemp);
                                                try
                                                {
                                                    File.Copy(attachmentNameInput, attachmentPath, true);
                                                }
                                                catch (Exception ex)
                                                {
                                                    if (App.DebugMode)
                                                    {
                                                        App.DebugMsg("СОБЫТИЕ №1142:   " + ex.Message);
                                                    }
                                                }
                                            }
                                        }
                                        // Only a file that actually reached the editor folder is
                                        // listed. A row's button Tag then points at the copy, not
                                        // at the original.
                                        if (App.SafeFileExists(attachmentPath))
                                        {
                                            if (!mailpanel.AttachEXEFile(attachmentPath))
                                            {
                                                mailpanel.AttFiles.Add(attachmentPath);

                                                var attachmentName = App.ExtractFileName(attachmentPath);
                                                var AttListContentTop = 0;
                                                var bt1 = new Button();
                                                
                                                bt1.Style = (Style)FindResource("AttButton");
                                                bt1.Margin = new Thickness(0, AttListContentTop + mailAttCounter * 30, 0, 0);
                                                bt1.Width = 224;
                                                bt1.Height = 30;
                                                bt1.ToolTip = attachmentName;
                                                bt1.Tag = attachmentPath;
                                                bt1.Uid = attachmentName;
                                                bt1.VerticalAlignment = System.Windows.VerticalAlignment.Top;
                                                bt1.Click += new RoutedEventHandler(mailpanel.btnAtt_Click);

                                                mailpanel.AttListContent.Children.Add(bt1);

                                                var textBox = new TextBlock();

                                                textBox.Margin = new Thickness(40, AttListContentTop + 5 + mailAttCounter * 30, 0, 0);
                                                textBox.IsHitTestVisible = false;
                                                textBox.ToolTip = attachmentName;
                                                textBox.Text = attachmentName;
                                                textBox.Tag = attachmentPath;

                                                textBox.FontSize = 12;
                                                textBox.HorizontalAlignment = HorizontalAlignment.Left;
                                                var brushConverter = new BrushConverter();
                                                textBox.Foreground = (Brush)FindResource("ThemeTextForeground");
                                                textBox.TextWrapping = TextWrapping.NoWrap;
                                                textBox.TextAlignment = System.Windows.TextAlignment.Left;

                                                mailpanel.AttListContent.Children.Add(textBox);
                                            }
                                            mailAttCounter++;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // With no attachment source the attachment column is collapsed to
                                // zero width.
                                mailpanel.MainFrameC1.Width = new GridLength(0, GridUnitType.Pixel);
                            }
                            if (mailEditMode != "forward" && mailEditMode != "content")
                            {
                                // For a local source, the body is expected at body.html in the
                                // editor folder, where ExtractEmail writes it. Otherwise
                                // mailFileName stays the URL or UID.
                                string mailFileName = EmailFile;

                                if (EmailFile.Length > 0 && App.SafeFileExists(EmailFile))
                                {
                                    mailFileName = mailpanelTag + @"body.html";
                                }

                                string mailFileNameText = mailpanelTag + @"body.txt";

                                if (mymailFrom.Length == 0)
                                {
                                    mymailFrom = mymailFromEmail;
                                }

                                bool htmlBodyWritten = false;

                                // The HTML body is used unless the mode is a text reply. It
                                // requires either an extracted body.html or a non-local source
                                // such as a URL or an undownloaded UID.
                                if (mailEditMode != "txtreply" && mailEditMode != "txtreplyall")
                                {

                                    if (App.SafeFileExists(mailFileName) ||
                                        (EmailFile.Length > 0 && !App.SafeFileExists(EmailFile)))
                                    {
                                        if (App.SafeFileExists(EmailFile))
                                        {
                                            // With Shift held, a reply or reply-all discards the
                                            // extracted body. Then, without Shift and without
                                            // blankQuote, a quote header is added from the
                                            // received time, subject, sender, recipients and
                                            // AttFiles. AttFiles was filled above, so the header
                                            // can list the attachments.
                                            if (mailEditMode == "reply" || mailEditMode == "replyall" || mailEditMode == "redirect")
                                            {
                                                if (isShiftPressed)
                                                {
                                                    if (mailEditMode == "reply" || mailEditMode == "replyall")
                                                    {
                                                        App.WaitForDeleteFile(mailFileName);
                                                    }
                                                }
                                                if (!isShiftPressed && !blankQuote)
                                                {
                                                    App.AddReplyTagIntoHtmlFile(mailFileName,
                                                        myMailReceived, mailSubject, mymailFrom, mailToText, App.ListToString(mailpanel.AttFiles));
                                                }
                                                else
                                                {
                                                    App.InsertToHtmlFile(@"", "", mailFileName);
                                                }
                                            }
                                            else if (mailEditMode == "drafts")
                                            {
                                                App.InsertToHtmlFile(@"", "", mailFileName);
                                            }
                                        }


                                        // loadFromURL starts true for any source that is not a
                                        // local file. It is cleared only when HTML is built below.
                                        bool loadFromURL = (!App.SafeFileExists(EmailFile));

                                        if (loadFromURL)
                                        {
                                            bool messageWritten = false;
                                            // The substring tests are case-insensitive, so "ftp"
                                            // or "http" anywhere in EmailFile counts as a URL. For
                                            // a non-URL source, a given message is written to
                                            // App.HFile in the editor folder. Text containing both
                                            // '<' and '>' is saved as Unicode HTML; other text is
                                            // converted to HTML and saved in App.DP_Encoding.
                                            // loadFromURL stays true in this case.
                                            if (EmailFile.Length == 0 ||
                                                (EmailFile.ToLower().IndexOf("http") < 0 &&
                                                EmailFile.ToLower().IndexOf("ftp") < 0 &&
                                                EmailFile.ToLower().IndexOf("file:") < 0))
                                            {

                                                if (myMailMessage.Length > 0)
                                                {
                                                    EmailFile = mailpanelTag + App.HFile;
                                                    mailFileName = EmailFile;
                                                    if (myMailMessage.IndexOf("<") >= 0 && myMailMessage.IndexOf(">") >= 0)
                                                    {
                                                        App.StringToFile(App.SmartHtml(myMailMessage), EmailFile, Encoding.Unicode);
                                                    }
                                                    else
                                                    {
                                                        App.TextToFile(App.TextToHTML(myMailMessage), EmailFile, App.DP_Encoding);
                                                    }
                                                    messageWritten = true;
                                                }
                                            }

                                            if (!messageWritten)
                                            {
                                                var myHtml = "";
                                                // Local text is used only when no pop3 URL was given
                                                // and no sender mailbox was passed. Otherwise the
                                                // page is fetched from EmailFile through
                                                // App.HtmlFromURL. In both cases only the
                                                // upper-cased App.OpenForRead2 text is turned into a
                                                // link, because Replace is case-sensitive.
                                                if ((string.IsNullOrEmpty(myCharset1) || myCharset1.ToLower().IndexOf("pop3://") < 0) &&
                                                string.IsNullOrEmpty(fromMailBoxName))
                                                {
                                                    if (!String.IsNullOrEmpty(myMailMessage) &&
                                                        myMailMessage.IndexOf("<") >= 0 && myMailMessage.IndexOf(">") >= 0)
                                                    {
                                                        myHtml = App.SmartHtml(myMailMessage.Replace(App.OpenForRead2.ToUpper(),
                                                            "<a href=\"" + App.OpenForRead2.ToUpper() + "\">" + App.OpenForRead2.ToUpper() + "</a>"));
                                                    }
                                                    else
                                                    {
                                                        myHtml = App.SmartHtml(App.TextToHTML(myMailSubject, myMailMessage, "UTF-8", ks3prvBody)
                                                            .Replace(App.OpenForRead2.ToUpper(),
                                                            "<a href=\"" + App.OpenForRead2.ToUpper() + "\">" + App.OpenForRead2.ToUpper() + "</a>"));
                                                    }
                                                }
                                                else
                                                {
                                                    myHtml = App.SmartRssHtml(App.HtmlFromURL(EmailFile,true), EmailFile);
                                                }

                                                // Empty HTML leaves mailFileName unchanged.
                                                // Otherwise body.html is replaced and loadFromURL is
                                                // cleared, because the content is now local.
                                                if (myHtml.Length > 0)
                                                {
                                                    mailFileName = mailpanelTag + @"body.html";
                                                    App.WaitForDeleteFile(mailFileName);
                                                    App.TextToFile(myHtml, mailFileName, App.DP_Encoding);
                                                    loadFromURL = false;
                                                }
                                            }
                                        }

                                        // The signature goes into the HTML body. htmlBodyWritten
                                        // then stops the text path below from running as well.
                                        mailpanel.SignatureWrite(mailFileName, true, loadFromURL);
                                        htmlBodyWritten = true;
                                    }
                                    
                                }

                                if (!htmlBodyWritten && (mailEditMode == "txtreply" || mailEditMode == "txtreplyall" || App.SafeFileExists(mailFileNameText)))
                                {
                                    // A text reply replaces body.txt with myMailMessage. With
                                    // Shift held the file is deleted and not rewritten.
                                    if (mailEditMode == "txtreply" || mailEditMode == "txtreplyall")
                                    {
                                        App.WaitForDeleteFile(mailFileNameText);
                                        if (!isShiftPressed)
                                        {
                                            App.TextToFile(myMailMessage, mailFileNameText, App.DP_Encoding);
                                        }
                                    }

                                    // Charset conversion runs only when both values are non-empty.
                                    // It reads body.txt as Unicode, converts from myCharset1 to
                                    // myCharset2, and writes it back. An empty body is left as it
                                    // is.
                                    if (myCharset1.Length>0 && myCharset2.Length>0)
                                    {
                                        try
                                        {
                                            string bodyTmp = App.TextFromFile(mailFileNameText, Encoding.Unicode);
                                            if (bodyTmp.Length > 0)
                                            {
                                                App.WaitForDeleteFile(mailFileNameText);
                                                App.TextToFile(App.ReEncode(myCharset1, myCharset2, bodyTmp), mailFileNameText, Encoding.Unicode);
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            if (App.DebugMode)
                                            {
                                                App.DebugMsg("СОБЫТИЕ №1143:   " + ex.Message);
                                            }
                                        }
                                    }

                                    // The text quote header follows the same rules as the HTML
                                    // one. A missing body.txt is created empty in the else branch,
                                    // so SignatureWrite always has a file to work on.
                                    if (mailEditMode == "reply" || mailEditMode == "replyall" ||
                                        mailEditMode == "txtreply" || mailEditMode == "txtreplyall" || 
                                        mailEditMode == "redirect")
                                    {
                                        if (isShiftPressed)
                                        {
                                            if (mailEditMode == "reply" || mailEditMode == "replyall")
                                            {
                                                App.WaitForDeleteFile(mailFileNameText);
                                            }
                                        }
                                        if (!isShiftPressed && !blankQuote)
                                        {
                                            App.AddReplyTagIntoTextFile(mailFileNameText,
                                                myMailReceived, mailSubject, mymailFrom, mailToText, App.ListToString(mailpanel.AttFiles));
                                        }
                                        else
                                        {
                                            if (!App.SafeFileExists(mailFileNameText))
                                            {
                                                App.InsertToTextFile(@"", mailFileNameText);
                                            }
                                        }
                                    }
                                    mailpanel.SignatureWrite(mailFileNameText, false, false);
                                }




                            }

                            #region body from content

                            try
                            {
                                // Content text comes from ContentBody. The simple editor removes
                                // "%D" and "%d" and turns "%20" into a space, so "Hello%20world%D"
                                // becomes "Hello world". The HTML editor replaces only "%20".
                                // Errors here are logged in debug mode and do not stop the send.
                                if (mailEditMode == "content" && ContentBody != null && ContentBody.Count > 0)
                            {
                            	if (App.MailEditor.ToLower() == "simple")
                            	{
                            		mailpanel.EditFile = mailpanelTag + @"body.txt";
                            		App.InsertToTextFile(App.ListToString(ContentBody).Replace("%D","").Replace("%d","").Replace("%20"," "), mailpanel.EditFile);
                            		mailpanel.LoadMessage(mailpanel.EditFile,false, false);
                            	}
                            	else
                            	{
                            		mailpanel.mWinWord.IsChecked = true;
                            		mailpanel.EditFile = mailpanelTag + @"body.html";
                            		App.InsertToHtmlFile(App.ListToString(ContentBody).Replace("%20", " "), "", mailpanel.EditFile);
                            		mailpanel.WinWordEditor(mailpanel.EditFile,"",true);
                            	}
                                
                            }

                            }
                            catch (Exception ex)
                            {
                                if (App.DebugMode)
                                {
                                    App.DebugMsg("СОБЫТИЕ №1146:   " + ex.Message);
                                }
                            }

                            #endregion

                            // SignaturePlacement runs after every body file has been written, so
                            // it sees the final content.
                            mailpanel.SignaturePlacement();

                            // Without a window, forward and redirect take their recipients from
                            // myMailTo, and the editor is then saved and sent without ever being
                            // shown.
                            if (!ShowMessageWindow)
                            {
                                if (!ShowMessageWindow)
                                {
                                    if (mailEditMode == "redirect" || mailEditMode == "forward")
                                    {
                                        mailpanel.SendToText = toText;
                                    }
                                }
                                mailpanel.SaveAndSend();
                            }

                            #region Delete Drafts

                            // Once a draft has been opened for editing, its file is deleted and
                            // its entry is removed from messages.xml. That index is found by
                            // appending "..\messages.xml" to the draft's folder.
                            // App.LockDeleteMsgs stops both steps.
                            if (mailEditMode == "drafts" && App.SafeFileExists(EmailFile) && !App.LockDeleteMsgs)
                            {
                                bool isDeleted = false;
                                string XMLFileName = App.AddSlashPath(Path.GetDirectoryName(EmailFile)) + "..\\messages.xml";

                                App.WaitForDeleteFile(EmailFile);

                                if (App.SafeFileExists(XMLFileName))
                                {
                                    try
                                    {
                                        XDocument xmlFile = XDocument.Load(XMLFileName);
                                        var query1 =
                                                from mail in xmlFile.Elements("folder").Elements("mail")
                                                select mail;
                                        foreach (XElement mail in query1 )
                                        {
                                            // Only the first <mail> whose <File> equals the
                                            // draft's file name is removed. A <mail> with no
                                            // <File> child makes Element return null, which throws
                                            // into the catch below.
                                            if (mail.Element("File").Value == App.ExtractFileName(EmailFile))
                                            {
                                                mail.Remove();
                                                // The save is tried once; when the index file
                                                // cannot be written, the entry stays in it.
                                                while(isDeleted == false)
                                                {
                                                    try
                                                    {
                                                        xmlFile.Save(XMLFileName);
                                                        isDeleted = true;
                                                    }
                                                    catch { break; }
                                                }
                                                break;
                                            }                                        
                                        }
                                     }
                                    catch (Exception ex)
                                    {
                                        if (App.DebugMode)
                                        {
                                            App.DebugMsg("СОБЫТИЕ №1151:   " + ex.Message);
                                        }
                                    }
                                }

                                // The folder list is refreshed whether or not the index was
                                // updated, so the view reflects the deleted file.
                                RefreshMailList(XMLFolderName, true);
                            }

                            #endregion
                            
                            if (ShowMessageWindow)
                            {
                                try
                                {
                                    this.IsHitTestVisible = false;
                                }
                                catch (Exception ex)
                                {
                                    if (App.DebugMode)
                                    {
                                        App.DebugMsg("СОБЫТИЕ №1152:   " + ex.Message);
                                    }
                                }
                                try
                                {
                                    // CheckIsMediaEditor is called before Show. Its failures are
                                    // logged only in debug mode and do not stop the window from
                                    // opening.
                                    mailpanel.CheckIsMediaEditor();
                                }
                                catch (Exception ex)
                                {
                                    if (App.DebugMode)
                                    {
                                        App.DebugMsg("СОБЫТИЕ №1153:   " + ex.Message);
                                    }
                                }
                                try
                                {
                                    mailpanel.ShowActivated = true;

                                    // If Show throws, the main window is re-enabled and false is
                                    // returned.
                                    mailpanel.Show();
                                }
                                catch
                                {
                                    this.IsHitTestVisible = true;
                                    return false;
                                }
                                try
                                {
                                    this.IsHitTestVisible = true;
                                }
                                catch (Exception ex)
                                {
                                    if (App.DebugMode)
                                    {
                                        App.DebugMsg("СОБЫТИЕ №1154:   " + ex.Message);
                                    }
                                }
                                try
                                {
                                    this.IsHitTestVisible = true;
                                    App.MailEditor = Editor_old;

                                }
                                catch { }
                                try
                                {
                                    mailpanel.Activate();
                                }
                                catch { }
                                this.IsHitTestVisible = true;
                                try
                                {
                                    // TimerActivate is called only when the caller asked for
                                    // focus. Activate above is always attempted, and its errors
                                    // are ignored.
                                    if (doActiveFocus)
                                    {
                                        mailpanel.TimerActivate();
                                    }
                                }
                                catch { }

                                return true;
                            }
                           
                            // The windowless path ends here after SaveAndSend, restoring input and
                            // the editor setting before returning true.
                            this.IsHitTestVisible = true;
                            App.MailEditor = Editor_old;
                            return true;
                        }
                        
                        catch (Exception ex)
                        {
                            // Any unhandled error while building the editor is only logged in
                            // debug mode. Control then falls through to the shared cleanup and
                            // return false.
                            if (App.DebugMode)
                            {
                                App.DebugMsg("СОБЫТИЕ №1158:   " + ex.Message);
                            }
                        }
                    }                    
                    catch (Exception ex)
                    {
                        if (App.DebugMode)
                        {
                            App.DebugMsg("СОБЫТИЕ №1159:   " + ex.Message);
                        }
                    }
                    this.IsHitTestVisible = true;                
                }               
            }
            catch (Exception ex)
            {
                if (App.DebugMode)
                {
                    App.DebugMsg("СОБЫТИЕ №1160:   " + ex.Message);
                }
            }
            this.IsHitTestVisible = true;
            App.MailEditor = Editor_old;
            return false;
        }
        /// <summary>
        /// Clears richText and shows the 205 px attachment column or collapses it to zero. isLoad
        /// is held false during the change and is then set back to its earlier value, even if
        /// setting the width throws.
        /// </summary>
        private void AttInPreview(bool show)
        {
            richText.Text = "";
            bool isLoadOld = isLoad;
            this.isLoad = false;
            try
            {
                if (show)
                {
                    MainFrameC1.Width = new GridLength(205, GridUnitType.Pixel);
                }
                else
                {
                    MainFrameC1.Width = new GridLength(0, GridUnitType.Pixel);
                }
            }
            catch { }
            this.isLoad = isLoadOld;
        }

        /// <summary>
        /// Prints through PrintEmails, passing null.
        /// </summary>
        private void mPrint_Click(object sender, RoutedEventArgs e)
        {
            PrintEmails(null);
        }
    }
}
