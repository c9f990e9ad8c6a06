/*
 * Opens one stored mail message, or a news or server item whose read state is "rss", in a new
 * MailReader window and fills that window from the list fields passed in and from the unpacked
 * message. Control runs in this order: the file check, an edit-or-read choice for items in an
 * outbox folder, and a fresh decode of items marked "_bad", which writes the new state back to
 * messages.xml. It then unpacks the body and attachments into a numbered temp folder, shows the
 * S/MIME status, builds attachment buttons, loads the body, looks up the sender photo and finally
 * shows the window. The method shares state with the rest of MainForm through fields.
 * ParseMessages results are read from ExtRead, ExtMsg and ExtAtt, while AttsOpenMail, ExtHeader
 * and OpenSMimeState are reset before the unpacking step and read only after it. Every abort after
 * the reader window is created closes it again, so only a fully prepared window is ever shown.
 */
using System;
using System.Text;
using System.Media;
using System.Net.Mail;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;

using Telerik.Windows;
using Telerik.Windows.Controls;

using HtmlAgilityPack;
using DP_Contacts;
using cmd = System.Windows.Input.ApplicationCommands;
using ComboBox = System.Windows.Controls.ComboBox;
using WinForms = System.Windows.Forms;

namespace PridaTix
{
    public partial class MainForm
    {
        /// <summary>
        /// Field1 and Field2 have two roles. For mail, a non-empty Field1 replaces the reader's
        /// working subject and a non-empty Field2 replaces its working sender. For rss items,
        /// Field1 is the source address, and Field2 is the password used when that address carries
        /// none. For a pop3 source, eMailCategories holds the UID of the message to fetch. Results
        /// are reported only through dialogs and the window; exceptions are caught and, in debug
        /// mode, written to the debug log.
        /// </summary>
        public void OpenEmailFile(string EmailFile, string eMailImportance, string _eMailRead, string _eMailAttachment, string eMailFrom, string eMailTo, string eMailSubject,
                                    string _eMailMessage, string eMailReceived, string eMailSize, string eMailCategories, string eMailFlag,
                                    string Charset1, string Charset2, string Field1, string Field2,
                                    bool PrintAfterOpen, bool FileFromDioPostMailBase, string OpenMailBox, string OpenFolder,
                                    bool doActiveFocus = true)
        {
            // FileIsMime returns 1 for a readable message, 2 for a file that is not a message and
            // 0 for a missing file. Any other value returns silently, with no warning shown. A news
            // or server item ("rss") may have no local message file, so it is not checked.
            int CorrectMimeFileResult = _eMailRead == "rss" ? 1 : App.FileIsMime(EmailFile);
            if (CorrectMimeFileResult != 1)
            {
                // Hides the wait indicator first, so it is gone on both the warning path and the
                // silent return.
                App.InformHide();
                if (CorrectMimeFileResult == 2)
                    App.WarningDialogue("Файл \"" + App.ExtractFileName(EmailFile) + "\" не является письмом!");
                else if (CorrectMimeFileResult == 0)
                    App.WarningDialogue("Отсутствует файл письма \"" + App.ExtractFileName(EmailFile) + "\"!");
                return;
            }
            // Cleared before any decoding step can set it, so later checks never see S/MIME text
            // left over from an earlier message.
            OpenSMimeState = "";
            try
            {
                // Emptied here, because the attachment buttons built after unpacking are taken
                // from this list and must list only this message's attachments.
                AttsOpenMail.Clear();
                // These are working copies because the decode step below may replace them. The
                // original _eMailMessage is still needed unchanged by the edit call and by the rss
                // body writer further down.
                string eMailAttachment = _eMailAttachment;
                string eMailMessage = _eMailMessage;
                string eMailRead = _eMailRead;
                // An rss item needs no local file. An empty path, or a missing mail file, skips
                // all of this and only runs the drag reset at the end of the method.
                if (EmailFile.Length > 0 && (eMailRead == "rss" || App.SafeFileExists(EmailFile)))
                {
                    string bFoldPath = "";
                    try
                    {
                        // The lowercased result is compared with "outbox" and passed to
                        // RefreshMailList. If the call throws, bFoldPath stays empty and the
                        // outbox branch is skipped.
                        bFoldPath = App.ExtractDirectoryName(Path.GetDirectoryName(EmailFile), 2).ToLower();
                    }
                    catch (Exception exr)
                    {
                        if (App.DebugMode)
                        {
                            App.DebugMsg("СОБЫТИЕ №1261:   " + exr.Message);
                        }
                    }

                    if (bFoldPath == "outbox")
                    {
                        // A result of 1 (the first button) opens the message for editing as a
                        // draft. A negative result cancels. Any other value falls through and
                        // opens the message for reading.
                        int openMode = App.ConfirmDialogue("Выберите действие", "Выберите режим открытия исходящего письма:", "Править", "Читать", "/graphics/filetype/email.png");
                        if (openMode == 1)
                        {
                            // If EditMailFile reports failure, the method stops without
                            // refreshing. Otherwise the outbox list is reloaded so the edited item
                            // shows up. The unchanged _eMailMessage is passed, not the working
                            // copy.
                            if (!EditMailFile(EmailFile, "drafts", eMailSubject, eMailFrom, Charset1, Charset2, eMailReceived, eMailTo, _eMailMessage, false, true)) return;
                            RefreshMailList(bFoldPath, true);
                            return;
                        }
                        if (openMode < 0)
                        {
                            return;
                        }
                    }

                    // Shown here and hidden on each later path that shows, aborts or falls through
                    // to the end.
                    App.Inform("Подождите...", "Открывается письмо");

                    // A message saved in a failed crypto state is decoded again, but only when the
                    // crypto system is ready. ParseMessages leaves its results in ExtRead, ExtMsg
                    // and ExtAtt, and these replace the working read state, text and attachment
                    // list.
                    if (eMailRead.IndexOf("_bad") >= 0 && CryptoInited)
                    {
                        ParseMessages("", "", EmailFile, "", false, false);
                        eMailRead = ExtRead;
                        eMailMessage = ExtMsg;
                        eMailAttachment = ExtAtt;
                        // On a now-good result, the stored entry is updated. The path is the
                        // file's directory plus "..\messages.xml", which is the list file one
                        // directory above the message file.
                        if (eMailRead.IndexOf("_good") >= 0)
                        {
                            string xFilePath = App.AddSlashPath(Path.GetDirectoryName(EmailFile)) + "..\\messages.xml";
                            if (App.SafeFileExists(xFilePath))
                            {
                                try
                                {
                                    XDocument xdoc = XDocument.Load(xFilePath);
                                    // Only mail elements directly under a root folder element are
                                    // scanned. An entry matches when its File child equals the
                                    // bare file name of the message.
                                    var xmails = from mail in xdoc.Elements("folder").Elements("mail")
                                                 select mail;
                                    foreach (var xmail in xmails)
                                    {
                                        // The null-conditional guards only a missing File child. A
                                        // missing Read, Message or Attachment child throws, and
                                        // the catch below logs it in debug mode.
                                        if (xmail.Element("File")?.Value == App.ExtractFileName(EmailFile))
                                        {
                                            string xbm = "";
                                            string xbf = "\\";
                                            // When decrypted text may be kept, the encoded preview
                                            // and the real attachment list are stored. Otherwise
                                            // the message is stored empty and the attachment field
                                            // holds a single backslash, which the one-character
                                            // length test further down treats as "no attachments".
                                            if (App.KeepUncryptedText)
                                            {
                                                xbm = App.EncodeString(App.SmartPreviewMessage(eMailMessage));
                                                xbf = eMailAttachment;
                                            }
                                            xmail.Element("Read").Value = eMailRead;
                                            xmail.Element("Message").Value = xbm;
                                            xmail.Element("Attachment").Value = xbf;
                                            // The save is tried once; a failure goes to the catch below.
                                            while (true)
                                            {
                                                try
                                                {
                                                    xdoc.Save(xFilePath);
                                                    break;
                                                }
                                                catch { throw; }
                                            }
                                            // The visible list row gets the same preview text that
                                            // was just saved, and the folder list is reloaded. The
                                            // break stops at the first matching entry, so at most
                                            // one entry is changed.
                                            ChangeItemMessage(App.ExtractFileName(EmailFile), xbm);
                                            RefreshMailList(bFoldPath, true);
                                            break;
                                        }
                                    }
                                }
                                catch (Exception exr)
                                {
                                    if (App.DebugMode)
                                    {
                                        App.DebugMsg("СОБЫТИЕ №1262:   " + exr.Message);
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Still failed after the new decode, encrypted but not signed, and the
                            // decoded text reports a negative result ("результат отрицательный"):
                            // the method stops quietly after hiding the wait indicator.
                            if (eMailRead.IndexOf("_bad") >= 0 && eMailRead.IndexOf("crypt") >= 0 && eMailRead.IndexOf("sign") < 0 && eMailMessage.ToLower().IndexOf("результат отрицательный") >= 0)
                            {
                                App.InformHide();
                                return;
                            }
                        }
                    }

                    // For rss the base name is App.HFile. For mail it is the file name without its
                    // extension. Example: "a.eml" gives xExt "eml" and xFile "a".
                    string xFile = App.HFile;
                    string xExt = "";
                    if (eMailRead != "rss")
                    {
                        xFile = App.ExtractFileName(EmailFile);
                        try
                        {
                            // Substring(1) drops the leading dot. If there is no extension, the
                            // empty result makes Substring throw, and xExt stays empty, so the
                            // name below is left whole.
                            xExt = App.ExtractFileExt(xFile).Substring(1).ToLower();
                        }
                        catch (Exception exr)
                        {
                            if (App.DebugMode)
                            {
                                App.DebugMsg("СОБЫТИЕ №1263:   " + exr.Message);
                            }
                        }
                    }

                    try
                    {
                        if (xExt.Length > 0)
                        {
                            // Removes the extension and its dot: for "a.eml", 5 - (3 + 1) = 1
                            // character is kept, giving "a".
                            xFile = xFile.Substring(0, xFile.Length - (xExt.Length + 1));
                        }
                    }
                    catch (Exception exr)
                    {
                        if (App.DebugMode)
                        {
                            App.DebugMsg("СОБЫТИЕ №1264:   " + exr.Message);
                        }
                    }

                    // The temp folder for this opening is TempOpenMailPath plus the name that
                    // SetNumNameDir returns for xFile. It receives the unpacked parts and
                    // body.html or body.txt, and is stored in the window's Tag.
                    string bPath = App.TempOpenMailPath + App.SetNumNameDir(App.TempOpenMailPath, xFile) + "\\";
                    if (!Directory.Exists(bPath))
                    {
                        Directory.CreateDirectory(bPath);
                    }

                    try
                    {
                        // The window is only built here. It is shown near the end, and every abort
                        // from now on closes it first.
                        MailReader newMailOpen = new MailReader(OpenMailBox, eMailRead);

                        mailreader_StartWaitEvent.Set();

                        // For an outside sender, only one of the two spam commands stays visible,
                        // chosen by canRemoveFromAntiSpam. When the sender matches one of the
                        // user's own mailboxes, both are hidden.
                        if (App.AddressNotMyMailbox(eMailFrom))
                        {
                            if (App.canRemoveFromAntiSpam(eMailFrom))
                            {
                                newMailOpen.mSpam.Visibility = Visibility.Collapsed;
                            }
                            else
                            {
                                newMailOpen.mNotSpam.Visibility = Visibility.Collapsed;
                            }
                        }
                        else
                        {
                            newMailOpen.mSpam.Visibility = Visibility.Collapsed;
                            newMailOpen.mNotSpam.Visibility = Visibility.Collapsed;
                        }

                        // Hidden by default. It is made visible again only when the body turns out
                        // to be plain text with no HTML file.
                        newMailOpen.mMailCoding.Visibility = Visibility.Collapsed;
                        newMailOpen.Title = eMailSubject + "  -  Сообщение от " + eMailFrom;
                        newMailOpen.Tag = bPath;
                        newMailOpen.Uid = EmailFile;
                        newMailOpen.eMailAttachment = eMailAttachment;
                        newMailOpen.eMailCategories = eMailCategories;
                        newMailOpen.eMailFile = App.ExtractFileName(EmailFile);
                        newMailOpen.eMailFlag = eMailFlag;
                        newMailOpen.eMailImportance = eMailImportance;
                        newMailOpen.eMailRead = eMailRead;
                        newMailOpen.eMailReceived = eMailReceived;
                        newMailOpen.eMailSize = eMailSize;
                        // The working subject and sender take Field1 and Field2 when these are
                        // non-empty, and fall back to the list values otherwise. eMailSubject0,
                        // eMailFrom0 and the header fields always show the list values.
                        newMailOpen.eMailSubject = Field1;
                        newMailOpen.eMailMessage = eMailMessage;
                        newMailOpen.eMailField1 = Field1;
                        newMailOpen.eMailField2 = Field2;
                        if (Field1.Length == 0) newMailOpen.eMailSubject = eMailSubject;
                        newMailOpen.eMailFrom = App.FromPunicode(Field2);
                        if (Field2.Length == 0) newMailOpen.eMailFrom = App.FromPunicode(eMailFrom);
                        newMailOpen.eMailTo = App.FromPunicode(eMailTo);

                        newMailOpen.AppmyMailBoxName = OpenMailBox;
                        newMailOpen.xmlFolderName = OpenFolder;
                        // Unlike the messages.xml path used in the re-decode step, which comes
                        // from the file's location, this path comes from the mailbox and folder
                        // names.
                        newMailOpen.XMLFileName = App.getMailFolderPath(OpenFolder, OpenMailBox, false) + "\\messages.xml";

                        newMailOpen.hSubject.Text = eMailSubject;
                        newMailOpen.hSubject.Tag = eMailSubject;
                        newMailOpen.hSubject.ToolTip = eMailSubject;
                        newMailOpen.eMailSubject0 = eMailSubject;
                        newMailOpen.eMailFrom0 = App.FromPunicode(eMailFrom);
                        newMailOpen.hFrom.Text = newMailOpen.eMailFrom0;
                        newMailOpen.hFrom.Tag = newMailOpen.eMailFrom0;
                        newMailOpen.hTo.Text = App.FromPunicode(eMailTo);
                        newMailOpen.hTo.ToolTip = newMailOpen.hTo.Text;
                        newMailOpen.hTo.Tag = newMailOpen.hTo.Text;
                        // The header shows the converted date, while the Tag keeps the raw
                        // received string.
                        newMailOpen.hDate.Text = App.ConvertTextDate(eMailReceived).ToString();
                        newMailOpen.hDate.Tag = eMailReceived;

                        // A length of 0 or 1 means no attachments. This covers the
                        // single-backslash value that the re-decode step can store.
                        if (eMailAttachment.Length <= 1)
                        {
                            newMailOpen.mSaveAttachments.Visibility = Visibility.Collapsed;
                        }
                        // Runs after the sender check above, so for files from outside the mail
                        // base these commands are hidden whatever the sender test chose.
                        if (FileFromDioPostMailBase == false)
                        {
                            newMailOpen.mDelete.Visibility = Visibility.Collapsed;
                            newMailOpen.mSpam.Visibility = Visibility.Collapsed;
                            newMailOpen.mNotSpam.Visibility = Visibility.Collapsed;
                        }

                        // Reset so a header from an earlier opening is not given to this window.
                        // The rss branch does no unpacking, so it leaves this empty.
                        ExtHeader = "";
                        if (eMailRead == "rss")
                        {
                            // An rss item whose path is empty, or does not look like an http, ftp
                            // or file: address, but which carries message text, is written as a
                            // local file in the temp folder. Text containing both "<" and ">" goes
                            // through SmartHtml and is saved as UTF-16. Other text is wrapped by
                            // TextToHTML and saved in DP_Encoding.
                            if ((EmailFile.Length == 0 || (EmailFile.ToLower().IndexOf("http") < 0 && EmailFile.ToLower().IndexOf("ftp") < 0 && EmailFile.ToLower().IndexOf("file:") < 0)) && _eMailMessage.Length > 0)
                            {
                                // EmailFile now points to the local file, and the body-display
                                // step below loads the item from this path.
                                EmailFile = bPath + App.HFile;
                                if (_eMailMessage.IndexOf("<") >= 0 && _eMailMessage.IndexOf(">") >= 0)
                                {
                                    App.StringToFile(App.SmartHtml(_eMailMessage), EmailFile, System.Text.Encoding.Unicode);
                                }
                                else
                                {
                                    App.TextToFile(App.TextToHTML(_eMailMessage), EmailFile, App.DP_Encoding);
                                }
                                newMailOpen.eMailFile = EmailFile;
                            }
                        }
                        else
                        {
                            // Unpacking runs in "openmsg" mode with extEditMode off. The method
                            // aborts only when ExtractEmail fails and the state text also reports
                            // a negative result. A failure without that text goes on with whatever
                            // was unpacked.
                            OpenSMimeState = "";
                            extEditMode = false;
                            if (!ExtractEmail(EmailFile, bPath, "openmsg", false, eMailMessage, null) && OpenSMimeState.ToLower().IndexOf("результат отрицательный") >= 0)
                            {
                                // && binds before ||, so the warning appears either for a message
                                // that is neither encrypted nor signed, or when the state also
                                // contains "выполнено успешно". The window is closed in both
                                // cases.
                                if (eMailRead.IndexOf("crypt") < 0 && eMailRead.IndexOf("sign") < 0 || OpenSMimeState.ToLower().IndexOf("выполнено успешно") >= 0)
                                    App.WarningInform("Невозможно открыть письмо!" + Environment.NewLine + "Файл письма:  " + App.ExtractFileName(EmailFile));
                                App.InformHide();
                                try { newMailOpen.Close(); }
                                catch (Exception exr)
                                {
                                    if (App.DebugMode)
                                    {
                                        App.DebugMsg("СОБЫТИЕ №1268:   " + exr.Message);
                                    }
                                }
                                return;
                            }
                            // With crypto ready, the read state is taken from ExtRead after
                            // unpacking. Without crypto, the state passed in is kept.
                            if (CryptoInited)
                            {
                                eMailRead = ExtRead;
                            }
                        }

                        newMailOpen.MailHeader = ExtHeader;

                        // Both signed and encrypted messages get the status panel. A read state
                        // containing both words is handled as signed in the label step below.
                        if (eMailRead.IndexOf("sign") >= 0 || eMailRead.IndexOf("crypt") >= 0)
                        {
                            var converter = new System.Windows.Media.BrushConverter();
                            newMailOpen.smimePanel.Visibility = Visibility.Visible;
                            newMailOpen.smimeText.Visibility = Visibility.Visible;
                            // Without an initialized crypto system, nothing can be checked. The
                            // panel is marked "bad", made clickable and shown with the reason, and
                            // a warning dialog shows the same text.
                            if (!CryptoInited)
                            {
                                newMailOpen.OpenSMimeState = "ВНИМАНИЕ!!! Проверка криптозащиты невозможна!" + Environment.NewLine + "ПРИЧИНА: " + MSG.CryptNotInit() + Environment.NewLine + Environment.NewLine;
                                if (eMailRead.IndexOf("crypt") >= 0)
                                {
                                    newMailOpen.OpenSMimeState += ("Инициализируйте криптосистему!");
                                }
                                else
                                {
                                    newMailOpen.OpenSMimeState += ("Инициализируйте криптосистему для проверки ЭП сообщения!");
                                }
                                newMailOpen.smimeText.IsHitTestVisible = true;
                                newMailOpen.smimeText.Cursor = System.Windows.Input.Cursors.Hand;
                                newMailOpen.smimeText.Text = "Криптозащита!";
                                newMailOpen.smimePanel.Background = (System.Windows.Media.Brush)converter.ConvertFrom("#FFDB4035");
                                newMailOpen.smimePanel.BorderBrush = (System.Windows.Media.Brush)converter.ConvertFrom("#FFDB4035");
                                newMailOpen.smimePanel.Uid = "bad";
                                newMailOpen.smimeText.Foreground = (System.Windows.Media.Brush)converter.ConvertFrom("#FFFFFFFF");
                                App.WarningDialogue(newMailOpen.OpenSMimeState);
                                // An encrypted message cannot be read without crypto unless its
                                // header shows multipart/signed. Only in that case does the window
                                // stay open, unverified.
                                if (eMailRead.IndexOf("crypt") >= 0 && ExtHeader.ToLower().IndexOf("content-type: multipart/signed") < 0)
                                {
                                    try { newMailOpen.Close(); }
                                    catch (Exception exr)
                                    {
                                        if (App.DebugMode)
                                        {
                                            App.DebugMsg("СОБЫТИЕ №1269:   " + exr.Message);
                                        }
                                    }
                                    App.InformHide();
                                    return;
                                }
                            }
                            else
                            {
                                // Any of the error, negative-result or rejection words in the
                                // state text turns "good" into "bad". Example: "sign_good" becomes
                                // "sign_bad", and the window's read state is updated to match.
                                if (OpenSMimeState.ToLower().IndexOf("ошибка") >= 0 || OpenSMimeState.ToLower().IndexOf("результат отрицательный") >= 0 || OpenSMimeState.ToLower().IndexOf("отбракован") >= 0)
                                {
                                    eMailRead = eMailRead.Replace("good", "bad").Replace("GOOD", "bad");
                                    newMailOpen.eMailRead = eMailRead;
                                }
                                // A non-empty state text makes the status label clickable, with a
                                // hand cursor. A bad read state also shows that text at once in a
                                // warning dialog.
                                if (OpenSMimeState.Length > 0)
                                {
                                    newMailOpen.OpenSMimeState = OpenSMimeState;
                                    newMailOpen.smimeText.IsHitTestVisible = true;
                                    newMailOpen.smimeText.Cursor = System.Windows.Input.Cursors.Hand;
                                    if (eMailRead.ToLower().IndexOf("bad") >= 0)
                                    {
                                        App.WarningDialogue(newMailOpen.OpenSMimeState);
                                    }
                                }
                                else
                                {
                                    newMailOpen.smimeText.IsHitTestVisible = false;
                                    newMailOpen.smimeText.Cursor = System.Windows.Input.Cursors.Arrow;
                                }

                                bool subjectNotFound = false;
                                //проверяем соответствие сертификата отправителю
                                if (eMailRead.IndexOf("_good") >= 0 && eMailRead.IndexOf("_bad") < 0 && eMailRead.IndexOf("sign") >= 0)
                                {
                                    string FromFound = newMailOpen.OpenSMimeState;
                                    int indAddr = FromFound.ToLower().IndexOf("субъект: ");
                                    if (indAddr >= 0)
                                    {
                                        FromFound = App.RemoveEndLineBreaks(FromFound.Substring(indAddr + 8));
                                    }
                                    indAddr = FromFound.ToLower().IndexOf("\n");
                                    if (indAddr >= 0)
                                    {
                                        FromFound = App.RemoveEndLineBreaks(FromFound.Substring(0, indAddr));
                                    }
                                    indAddr = FromFound.ToLower().IndexOf(Environment.NewLine);
                                    if (indAddr >= 0)
                                    {
                                        FromFound = App.RemoveEndLineBreaks(FromFound.Substring(0, indAddr));
                                    }
                                    // The check needs an "@" after the first character. Both
                                    // subject and sender go through StrToEmails, are joined and
                                    // have their spaces removed before CanUseCert compares them.
                                    if (FromFound.IndexOf("@") > 0)
                                    {
                                        string certEMail = App.StringsToString(App.StrToEmails(FromFound)).Replace(" ", "");
                                        string msgEMail = App.StringsToString(App.StrToEmails(eMailFrom)).Replace(" ", "");
                                        // A refused certificate is logged as an error and closes
                                        // the window without opening the message. An accepted one
                                        // with a non-empty result message is logged as a warning.
                                        // That message is put in upper case ahead of the state
                                        // text, and subjectNotFound selects the second foreground
                                        // brush for the label.
                                        if (!App.CanUseCert("open smime", msgEMail, certEMail))
                                        {
                                            SaveToCryptLog(App.CanUseCert_ResMsg, EventLogEntryType.Error);
                                            try { newMailOpen.Close(); }
                                            catch (Exception exr)
                                            {
                                                if (App.DebugMode)
                                                {
                                                    App.DebugMsg("СОБЫТИЕ №1270:   " + exr.Message);
                                                }
                                            }
                                            App.InformHide();
                                            return;
                                        }
                                        else
                                        {
                                            if (App.CanUseCert_ResMsg.Length > 0)
                                            {
                                                subjectNotFound = true;
                                                newMailOpen.OpenSMimeState = App.CanUseCert_ResMsg.ToUpper() + Environment.NewLine + " " + Environment.NewLine + newMailOpen.OpenSMimeState;
                                                SaveToCryptLog(App.CanUseCert_ResMsg, EventLogEntryType.Warning);
                                            }
                                        }
                                    }
                                }

                                // A signed message opens in either case: the label reads "ЭП
                                // верна" on success, and otherwise "ЭП неверна!" with the same bad
                                // panel styling as the no-crypto case.
                                if (eMailRead.IndexOf("sign") >= 0)
                                {
                                    if (eMailRead.IndexOf("_good") >= 0 && eMailRead.IndexOf("_bad") < 0)
                                    {
                                        newMailOpen.smimeText.Text = "ЭП верна";
                                        if (subjectNotFound)
                                            newMailOpen.smimeText.Foreground = (System.Windows.Media.Brush)converter.ConvertFrom("#FFD68939");
                                        else
                                            newMailOpen.smimeText.Foreground = (System.Windows.Media.Brush)converter.ConvertFrom("#FF008D39");
                                    }
                                    else
                                    {
                                        newMailOpen.smimeText.Text = "ЭП неверна!";
                                        newMailOpen.smimePanel.Background = (System.Windows.Media.Brush)converter.ConvertFrom("#FFDB4035");
                                        newMailOpen.smimePanel.BorderBrush = (System.Windows.Media.Brush)converter.ConvertFrom("#FFDB4035");
                                        newMailOpen.smimePanel.Uid = "bad";
                                        newMailOpen.smimeText.Foreground = (System.Windows.Media.Brush)converter.ConvertFrom("#FFFFFFFF");
                                    }
                                }
                                else if (eMailRead.IndexOf("crypt") >= 0)
                                {
                                    // An encrypted message that did not decrypt cleanly is never
                                    // shown: the window is closed and the method returns.
                                    if (eMailRead.IndexOf("_good") >= 0 && eMailRead.IndexOf("_bad") < 0)
                                    {
                                        newMailOpen.smimeText.Text = "Расшифровано";
                                        if (subjectNotFound)
                                            newMailOpen.smimeText.Foreground = (System.Windows.Media.Brush)converter.ConvertFrom("#FFD68939");
                                        else
                                            newMailOpen.smimeText.Foreground = (System.Windows.Media.Brush)converter.ConvertFrom("#FF008D39");
                                    }
                                    else
                                    {
                                        try { newMailOpen.Close(); }
                                        catch (Exception exr)
                                        {
                                            if (App.DebugMode)
                                            {
                                                App.DebugMsg("СОБЫТИЕ №15:   " + exr.Message);
                                            }
                                        }
                                        App.InformHide();
                                        return;
                                    }
                                }
                            }
                        }
                        // MaxAttRow counts the unique, non-empty attachment paths added so far and
                        // sets the vertical place of each row. Exact duplicates in AttsOpenMail
                        // are skipped.
                        int MaxAttRow = 0;
                        if (AttsOpenMail.Count > 0)
                        {
                            List<string> ForDistinct = new List<string>();
                            foreach (string attt in AttsOpenMail)
                            {
                                if (attt.Length > 0 && ForDistinct.IndexOf(attt) < 0)
                                {
                                    ForDistinct.Add(attt);
                                    string xFileName = App.ExtractFileName(attt);
                                    int cyPos = 0;
                                    Button NewAttBtn = new Button();
                                    NewAttBtn.Style = (Style)this.FindResource("AttButton");
                                    // Each row is 30 pixels high: the button sits at row * 30 and
                                    // its label 5 pixels lower, 40 pixels in. Example: the third
                                    // unique attachment (MaxAttRow 2) gets the button at 60 and
                                    // the label at 65. cyPos is always 0.
                                    NewAttBtn.Margin = new Thickness(0, cyPos + (MaxAttRow * 30), 0, 0);
                                    NewAttBtn.Width = 224;
                                    NewAttBtn.Height = 30;
                                    NewAttBtn.ToolTip = xFileName;
                                    // The full path goes in Tag and the bare name in Uid and
                                    // ToolTip. The click and preview handlers belong to the reader
                                    // window.
                                    NewAttBtn.Tag = attt;
                                    NewAttBtn.Uid = xFileName;
                                    NewAttBtn.VerticalAlignment = VerticalAlignment.Top;
                                    NewAttBtn.Click += newMailOpen.btnAtt_Click;
                                    NewAttBtn.PreviewMouseDown += newMailOpen.PreviewAttClick;
                                    // The label is not hit-testable, so clicks pass through it to
                                    // the button underneath.
                                    newMailOpen.AttListContent.Children.Add(NewAttBtn);
                                    TextBlock NewAttTxtBlock = new TextBlock();
                                    NewAttTxtBlock.Margin = new Thickness(40, cyPos + 5 + (MaxAttRow * 30), 0, 0);
                                    NewAttTxtBlock.IsHitTestVisible = false;
                                    NewAttTxtBlock.ToolTip = xFileName;
                                    NewAttTxtBlock.Text = xFileName;
                                    NewAttTxtBlock.FontSize = 12;
                                    NewAttTxtBlock.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                                    NewAttTxtBlock.Foreground = (System.Windows.Media.Brush)this.FindResource("ThemeTextForeground");
                                    NewAttTxtBlock.TextWrapping = System.Windows.TextWrapping.NoWrap;
                                    NewAttTxtBlock.TextAlignment = System.Windows.TextAlignment.Left;
                                    newMailOpen.AttListContent.Children.Add(NewAttTxtBlock);
                                    MaxAttRow += 1;
                                }
                            }
                        }

                        // With zero or one attachment, the bulk commands use singular captions.
                        if (MaxAttRow < 2)
                        {
                            newMailOpen.capAttOpenAll.Text = "Открыть вложение";
                            newMailOpen.capAttSaveAll.Text = "Сохранить вложение";
                            newMailOpen.capAttPrintAll.Text = "Печатать вложение";
                        }
                        // The attachment column is 205 pixels wide when there is at least one
                        // button. When no button was made but the list value says there are
                        // attachments, the column is collapsed to 0 and saving is hidden. With
                        // neither, the width is left as the window defines it.
                        if (MaxAttRow > 0)
                        {
                            newMailOpen.MainFrameC1.Width = new GridLength(205, GridUnitType.Pixel);
                        }
                        else
                        {
                            if (eMailAttachment.Length > 1)
                            {
                                newMailOpen.MainFrameC1.Width = new GridLength(0, GridUnitType.Pixel);
                                newMailOpen.mSaveAttachments.Visibility = Visibility.Collapsed;
                            }
                        }

                        // Both body files live in the temp folder. For rss, the HTML source is
                        // EmailFile instead, which may be the local file written above or a remote
                        // address.
                        string xFileHtml = bPath + "body.html";
                        string xFileText = bPath + "body.txt";
                        newMailOpen.eMailHtmlFile = xFileHtml;
                        newMailOpen.eMailTextFile = xFileText;
                        if (eMailRead == "rss") xFileHtml = EmailFile;

                        // rss items hide all mail-only commands. Save stays visible only when
                        // App.WinWordExists is true.
                        if (eMailRead == "rss")
                        {
                            newMailOpen.mDelete.Visibility = Visibility.Collapsed;
                            newMailOpen.mSpam.Visibility = Visibility.Collapsed;
                            newMailOpen.mNotSpam.Visibility = Visibility.Collapsed;
                        }
                        if (eMailRead == "rss")
                        {
                            newMailOpen.mReply2.Visibility = Visibility.Collapsed;
                            newMailOpen.mReplyAll.Visibility = Visibility.Collapsed;
                            newMailOpen.mAddressBook.Visibility = Visibility.Collapsed;
                            newMailOpen.mSaveAttachments.Visibility = Visibility.Collapsed;
                            if (!App.WinWordExists)
                                newMailOpen.mSave.Visibility = Visibility.Collapsed;
                            newMailOpen.mMailHeader.Visibility = Visibility.Collapsed;
                            newMailOpen.mForward2.Visibility = Visibility.Collapsed;
                            newMailOpen.mRedirect2.Visibility = Visibility.Collapsed;
                        }

                        // A mail body with no HTML file but a text file is shown as text. The
                        // encoding menu is offered and seeded from Charset1 and Charset2, and a
                        // manual charset is applied only when both are non-empty.
                        if (xFileHtml.Length <= 0 || (eMailRead != "rss" && !App.SafeFileExists(xFileHtml)))
                        {
                            if (App.SafeFileExists(xFileText))
                            {
                                newMailOpen.eMailTextFile = xFileText;
                                newMailOpen.mMailCoding.Visibility = Visibility.Visible;
                                newMailOpen.oldCoding = Charset1;
                                newMailOpen.oldCodingOriginal = Charset1;
                                newMailOpen.newCoding = Charset2;
                                newMailOpen.newCodingOriginal = Charset2;
                                if (Charset1.Length > 0 && Charset2.Length > 0)
                                    newMailOpen.SetManualCharset(false);
                            }
                        }

                        if (xFileText.Length > 0 && App.SafeFileExists(xFileText) && xFileHtml.Length > 0 && !App.SafeFileExists(xFileHtml))
                        {
                            string xBodyText = App.TextFromFile(xFileText, App.DP_Encoding);
                            if (xBodyText.Length > 0 && xBodyText.ToLower().IndexOf("<html") < 0)
                            {
                                if (xBodyText.ToLower().IndexOf("http:/") >= 0 || xBodyText.ToLower().IndexOf("www.") >= 0 || xBodyText.ToLower().IndexOf("mailto:") >= 0 || xBodyText.ToLower().IndexOf("ftp:/") >= 0)
                                {
                                    string xBodyHtml = App.TextToHTML(eMailSubject, xBodyText);
                                    if (xFileHtml.Replace(" ", "").Length > 0)
                                    {
                                        App.TextToFile(xBodyHtml, xFileHtml, App.DP_Encoding);
                                        newMailOpen.eMailHtmlFile = xFileHtml;
                                    }
                                }
                            }
                        }

                        bool xHtmlDone = false;
                        if (xFileHtml.Length > 0)
                        {
                            if (eMailRead == "rss" || App.SafeFileExists(xFileHtml))
                            {
                                bool xShowHtmlFile = false;

                                // For rss, Field1 is parsed as a URI to pick the source. An empty
                                // Field1 leaves the protocol empty, so the item is read as an RSS
                                // page.
                                if (eMailRead == "rss")
                                {
                                    try
                                    {
                                        string xProtocol = "";
                                        string xHost = Field1;
                                        if (!string.IsNullOrEmpty(xHost))
                                        {
                                            Uri xURI = App.StringToUri(xHost);
                                            try { xProtocol = xURI.Scheme.ToLower(); }
                                            catch { }

                                            if (xProtocol == "pop3")
                                            {
                                                // System.Uri knows no default port for the pop3
                                                // scheme and reports -1 when none is given, so 110
                                                // is used in that case.
                                                int POPport = 110;
                                                try { POPport = xURI.Port; }
                                                catch { }
                                                if (POPport <= 0) POPport = 110;

                                                string xUserInfo = xURI.UserInfo;
                                                string xUserName = "";
                                                string xurlPass = "";
                                                // User info is split at the first colon. Examples:
                                                // "u:p" gives user u and password p. "u:" and "u"
                                                // give user u with the password taken from Field2.
                                                if (!string.IsNullOrEmpty(xUserInfo))
                                                {
                                                    int ii = xUserInfo.IndexOf(":");
                                                    if (ii > 0 && ii < xUserInfo.Length - 1)
                                                    {
                                                        xUserName = xUserInfo.Substring(0, ii);
                                                        xurlPass = xUserInfo.Substring(ii + 1);
                                                    }
                                                    else
                                                    {
                                                        xUserName = (ii > 0) ? xUserInfo.Substring(0, ii) : xUserInfo;
                                                        xurlPass = Field2;
                                                    }
                                                }

                                                string xPOPserver = "";
                                                if (!string.IsNullOrEmpty(xURI.Host))
                                                {
                                                    xPOPserver = xURI.Host;
                                                }

                                                string xGetUIDL = eMailCategories;

                                                try
                                                {
                                                    // The server is contacted only when user, password
                                                    // and host are all non-empty. Otherwise the item
                                                    // gets neither the server fetch nor the RSS page
                                                    // read, and the stored body is shown.
                                                    if (!string.IsNullOrEmpty(xUserName) && !string.IsNullOrEmpty(xurlPass) && !string.IsNullOrEmpty(xPOPserver) && POPport > 0)
                                                    {
                                                        App.Inform("Подождите...", "Чтение почты онлайн");

                                                        DP_Email.Net.POP3.Client.POP3_Client POPclient = new DP_Email.Net.POP3.Client.POP3_Client();
                                                        bool xFound = false;
                                                        try
                                                        {
                                                            //соединение
                                                            bool xSSL = POPport == 995 ? true : false;
                                                            POPclient.Connect(xPOPserver, POPport, xSSL);
                                                            //аутентификация
                                                            POPclient.Authenticate(xUserName, xurlPass, true);
                                                            // Every message whose UID equals the one in
                                                            // eMailCategories is copied into memory, written to
                                                            // a new .eml file in TempPath, and opened through
                                                            // the two-argument overload. The loop does not stop
                                                            // after a match.
                                                            foreach (DP_Email.Net.POP3.Client.POP3_ClientMessage mm in POPclient.Messages)
                                                            {
                                                                if (mm.UID == xGetUIDL)
                                                                {
                                                                    string xTemPath = App.TempPath + App.SetNumNameFile(App.TempPath, xGetUIDL + ".eml");
                                                                    System.IO.FileStream xNewFile = new System.IO.FileStream(xTemPath, System.IO.FileMode.CreateNew);
                                                                    System.IO.Stream xNewSource = new System.IO.MemoryStream(mm.Size);
                                                                    mm.MessageToStream(xNewSource);
                                                                    xNewSource.Position = 0;
                                                                    DP_Email.Net.Net_Utils.StreamCopy(xNewSource, xNewFile, 4000);
                                                                    xNewSource.Dispose();
                                                                    xNewFile.Dispose();
                                                                    if (App.SafeFileExists(xTemPath))
                                                                    {
                                                                        OpenEmailFile(xTemPath, eMailSubject);
                                                                        xFound = true;
                                                                    }
                                                                }
                                                            }
                                                        }
                                                        catch { }
                                                        // Disconnect is tried even after a failed connection
                                                        // or transfer, and its errors are ignored.
                                                        try { POPclient.Disconnect(); }
                                                        catch { }
                                                        // When a message was fetched and opened, this window
                                                        // is never shown. The method hides the wait
                                                        // indicator, cancels any drag, and returns.
                                                        if (xFound)
                                                        {
                                                            App.InformHide();

                                                            NoDragMail = true;
                                                            Telerik.Windows.Controls.DragDrop.RadDragAndDropManager.CancelDrag();
                                                            return;
                                                        }
                                                    }
                                                }
                                                catch { }
                                            }
                                        }
                                        // Any protocol other than pop3, including none, reads the
                                        // address as an RSS page. The page is rewritten by
                                        // SmartRssHtml into the window's body.html, using the
                                        // page's declared charset, or windows-1251 when none is
                                        // found.
                                        if (xProtocol != "pop3")
                                        {
                                            App.Inform("Подождите...", "Чтение RSS новостей");
                                            newMailOpen.ManualNavigate = false;
                                            App.WaitForDeleteFile(newMailOpen.eMailHtmlFile);
                                            string xBody = App.HtmlFromURL(xFileHtml, true);
                                            if (xBody.Length > 0)
                                            {
                                                string xCharset = App.HtmlCharsetRead(xBody, "charset");
                                                if (string.IsNullOrEmpty(xCharset)) xCharset = "windows-1251";
                                                App.TextToFile(App.SmartRssHtml(xBody, xFileHtml), newMailOpen.eMailHtmlFile, System.Text.Encoding.GetEncoding(xCharset));
                                                // xFileHtml switches to the local copy only when it
                                                // was written. With an empty download, the original
                                                // file or address is loaded as it is.
                                                if (App.SafeFileExists(newMailOpen.eMailHtmlFile)) xFileHtml = newMailOpen.eMailHtmlFile;
                                            }
                                        }
                                    }
                                    catch { }
                                }

                                // The page is first loaded as a prepared URI and then, if that
                                // throws, as the raw path. xHtmlDone is set even when both
                                // attempts fail, which skips the text fallback.
                                App.HTMLFileScale(xFileHtml);



                                try
                                {
                                    newMailOpen.ManualNavigate = false;
                                    newMailOpen.url = App.PrepareUri(xFileHtml);
                                    newMailOpen.browser.ScriptErrorsSuppressed = true;
                                    newMailOpen.browser.Navigate(newMailOpen.url);
                                    xShowHtmlFile = true;
                                }
                                catch { }

                                if (!xShowHtmlFile)
                                {
                                    //отображение Html через указание пути Uri
                                    try
                                    {
                                        newMailOpen.ManualNavigate = false;
                                        newMailOpen.url = xFileHtml;
                                        newMailOpen.browser.ScriptErrorsSuppressed = true;
                                        newMailOpen.browser.Navigate(newMailOpen.url);
                                        xShowHtmlFile = true;
                                    }
                                    catch { }
                                }

                                xHtmlDone = true;
                            }
                        }

                        // Only when no HTML body was loaded: the plain text is converted to HTML,
                        // saved as body.html, scaled, and loaded with the same two-step
                        // navigation.
                        if (!xHtmlDone && App.SafeFileExists(xFileText))
                        {
                            App.TextToFile(App.TextToHTML(App.TextFromFile(xFileText)), xFileHtml, App.DP_Encoding);
                            if (App.SafeFileExists(xFileHtml))
                            {
                                App.HTMLFileScale(xFileHtml);

                                try
                                {
                                    newMailOpen.ManualNavigate = false;
                                    newMailOpen.url = App.PrepareUri(xFileHtml);
                                    newMailOpen.browser.ScriptErrorsSuppressed = true;
                                    newMailOpen.browser.Navigate(newMailOpen.url);
                                }
                                catch
                                {
                                    try
                                    {
                                        newMailOpen.ManualNavigate = false;
                                        newMailOpen.url = xFileHtml;
                                        newMailOpen.browser.ScriptErrorsSuppressed = true;
                                        newMailOpen.browser.Navigate(newMailOpen.url);
                                    }
                                    catch { }
                                }
                            }
                        }

                        // MarkReadSelectedMail is skipped when the read state already contains
                        // "true" in any letter case. An rss state contains no "true", so rss items
                        // also make this call.
                        if (eMailRead.ToLower().IndexOf("true") < 0)
                        {
                            MarkReadSelectedMail();
                        }

                        // The sender address, reduced by StrToEmails and compared in lower case,
                        // is looked up in each contact's default address list. The first match
                        // becomes fromContact.
                        if (eMailRead != "rss" && eMailFrom.Length > 0 && eMailFrom.IndexOf("@") > 0)
                        {
                            bool FoundI = false;
                            string eNewMailEmail = App.StringsToString(App.StrToEmails(eMailFrom));
                            if (eNewMailEmail.Replace(" ", "").Length > 0 && AllContacts.Count > 0)
                            {
                                string eNewMailEmailLower = eNewMailEmail.ToLower();
                                foreach (Contact eContact in AllContacts)
                                {
                                    string[] arMails = App.StrToEmails(eContact.EmailAddresses.Default.Address.ToLower());
                                    foreach (string sregA in arMails)
                                    {
                                        if (sregA == eNewMailEmailLower)
                                        {
                                            try
                                            {
                                                FoundI = true;
                                                // The contact's photo is shown only while
                                                // ContactsViewList is false and the contact has a
                                                // tile image. An exception here clears FoundI, and
                                                // the search goes on.
                                                if (ContactsViewList == false)
                                                {
                                                    if (eContact.UserTile != null && eContact.UserTile.Image != null)
                                                    {
                                                        newMailOpen.Visibility = Visibility.Visible;
                                                        newMailOpen.PhotoColumn.Width = new GridLength(90, GridUnitType.Pixel);
                                                        newMailOpen.UserPhoto.Source = eContact.UserTile.Image;
                                                    }
                                                }
                                                newMailOpen.fromContact = eContact;
                                                break;
                                            }
                                            catch { FoundI = false; }
                                        }
                                    }
                                    if (FoundI) break;
                                }
                            }

                            // With no matching contact, fromContact is cleared. While
                            // ContactsViewList is false, a photo looked up from the sender address
                            // is shown if one is returned.
                            if (!FoundI)
                            {
                                newMailOpen.fromContact = null;

                                if (ContactsViewList == false)
                                {
                                    System.Windows.Media.Imaging.BitmapImage xPhoto = App.URLToBitmapImage(App.PhotoFromURL(eMailFrom));
                                    if (xPhoto != null)
                                    {
                                        newMailOpen.Visibility = Visibility.Visible;
                                        newMailOpen.PhotoColumn.Width = new GridLength(90, GridUnitType.Pixel);
                                        newMailOpen.UserPhoto.Source = xPhoto;
                                        newMailOpen.UserPhoto.ToolTip = newMailOpen.hFrom.ToolTip;
                                    }
                                }
                            }
                        }

                        // Printing happens before the window is shown.
                        if (newMailOpen != null && PrintAfterOpen == true)
                        {
                            newMailOpen.PrintMessage(false);
                        }

                        try
                        {
                            // The main form ignores mouse input while the reader window is shown,
                            // and is made hit-testable again further down.
                            IsHitTestVisible = false;
                        }
                        catch (Exception exr)
                        {
                            if (App.DebugMode)
                            {
                                App.DebugMsg("СОБЫТИЕ №1274:   " + exr.Message);
                            }
                        }

                        try
                        {
                            newMailOpen.ShowActivated = true;
                            newMailOpen.Show();
                        }
                        catch (Exception exr)
                        {
                            if (App.DebugMode)
                            {
                                App.DebugMsg("СОБЫТИЕ №1275:   " + exr.Message);
                            }
                        }

                        try
                        {
                            // A desktop of 700 pixels or less in either dimension, or an earlier
                            // maximized reader, maximizes the window. Example: a desk height of
                            // 680 maximizes it, and MailReaderMaximized stays true, so later
                            // readers open maximized too.
                            if (newMailOpen.WindowState != WindowState.Maximized)
                            {
                                if (App.deskHeight <= 700 || App.deskWidth <= 700 || App.MailReaderMaximized)
                                {
                                    App.MailReaderMaximized = true;
                                    newMailOpen.ShowActivated = true;
                                    newMailOpen.WindowState = WindowState.Maximized;
                                }
                            }
                        }
                        catch (Exception exr)
                        {
                            if (App.DebugMode)
                            {
                                App.DebugMsg("СОБЫТИЕ №1276:   " + exr.Message);
                            }
                        }

                        App.InformHide();

                        try
                        {
                            IsHitTestVisible = true;
                        }
                        catch (Exception exr)
                        {
                            if (App.DebugMode)
                            {
                                App.DebugMsg("СОБЫТИЕ №1277:   " + exr.Message);
                            }
                        }

                        try
                        {
                            App.InformHide();

                            // NoDragMail is set and any pending drag in the Telerik drag-and-drop
                            // manager is cancelled. The finishing code at the end of the method
                            // repeats this for paths that do not return here.
                            NoDragMail = true;
                            Telerik.Windows.Controls.DragDrop.RadDragAndDropManager.CancelDrag();
                        }
                        catch { }

                        try
                        {
                            if (doActiveFocus == true)
                            {
                                // Activation goes through the reader's timer and happens only when
                                // doActiveFocus is true.
                                newMailOpen.TimerActivate();
                            }
                        }
                        catch { }

                        // Returning here skips the final wait-indicator hide and drag reset below,
                        // which were already done above.
                        return;
                    }
                    catch (Exception exr)
                    {
                        // An exception while building or showing the window is logged in debug
                        // mode only, and the method falls through to hide the wait indicator.
                        if (App.DebugMode)
                        {
                            App.DebugMsg("СОБЫТИЕ №1281:   " + exr.Message);
                        }
                    }

                    App.InformHide();
                }
            }
            catch (Exception exr)
            {
                if (App.DebugMode)
                {
                    App.DebugMsg("СОБЫТИЕ №1408:   " + exr.Message);
                }
            }

            // Reached after a failure, an empty path, or a mail file that no longer exists: the
            // drag state is reset the same way as on success.
            NoDragMail = true;
            try
            {
                Telerik.Windows.Controls.DragDrop.RadDragAndDropManager.CancelDrag();
            }
            catch (Exception exr)
            {
                if (App.DebugMode)
                {
                    App.DebugMsg("СОБЫТИЕ №1282:   " + exr.Message);
                }
            }
        }
    }
}
