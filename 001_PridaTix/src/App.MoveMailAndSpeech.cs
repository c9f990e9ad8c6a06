/*
 * Moves or copies stored message files between mailbox folders and keeps each folder's
 * messages.xml index in step with the files. It also holds the helpers around that work: search
 * matching, naming of message parts, reply addresses, quick text replies, voice recording and
 * recognition, reading text aloud, and wording for message and mailbox counts. MoveMailMessages
 * keeps two index documents open at once, the target one and the source one. It saves both
 * whenever it reaches messages from another source group, and once more at the end. The routines
 * share static state such as mainform.canPreview and canTopInfo. Most failures are caught and
 * passed to DebugMsg when DebugMode is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Xml.Linq;
using DP_Email.Net.Mail;
using HtmlAgilityPack;
using System.Windows.Documents;
using System.Linq;
using DP_Email.Net.MIME;
using Telerik.Windows.Controls;
using System.ComponentModel;
using System.Threading;
using System.Windows.Threading;
using System.Windows.Media;
using System.Drawing.Printing;
using System.Xml.Serialization;
using RE = System.Text.RegularExpressions;
using mshtml;
using System.Security.Cryptography;
using System.Windows.Interop;
using System.Text;




namespace PridaTix
{
    public partial class App : System.Windows.Application
    {
/*	    Кнопка покупки полной версии
	    --- BEGIN ---
*/


        public static void BuyDioPost(string title = "Ограничение функционала!")
        {
            try
            {
                // Each contact line is added only when its value is non-empty, so with buyPhone,
                // buyEmail and AppCompanyUrl all empty the dialogue shows just the heading
                // sentence.
                string message = "По вопросам заказа полной версии:";
                if (!string.IsNullOrEmpty(buyPhone))
                    message += "\r\nтел:      " + buyPhone;
                if (!string.IsNullOrEmpty(buyEmail))
                    message += "\r\ne-mail:  " + buyEmail;
                if (!string.IsNullOrEmpty(AppCompanyUrl))
                    message += "\r\n" + AppCompanyUrl;
                dlgInform dlg = new dlgInform();
                dlg.Title = title;
                dlg.dlgLogo.Source = new BitmapImage(new Uri("/graphics/buydiopost.png", UriKind.Relative));
                var flowDocument = new FlowDocument();
                flowDocument.Blocks.Add(new Paragraph(new Run(message)));
                dlg.Message.Document = flowDocument;
                // The sound plays before ShowDialog because ShowDialog blocks until the dialogue
                // closes; canTopInfo is set back to true only after that.
                PlaySound("dialogue");
                dlg.ShowDialog();
                canTopInfo = true;
            }
            catch (Exception msg) { if (DebugMode) DebugMsg("СОБЫТИЕ №350:   " + msg.Message); }
        }
/*	    --- END ---
*/




        public static int MoveMailMessages(List<Mail> eMails, string OutFolder, bool DeleteOriginal)
        {
            // Moves into the current mailbox myMailBoxName, with no explicit target path (so the
            // path comes from getMailFolderPath) and with file names treated as list-view names.
            return MoveMailMessages(eMails, OutFolder, DeleteOriginal, myMailBoxName, "", true);
        }

        /// <summary>
        /// Returns 0 when the loop finishes and 5 when an exception reaches the outer handler;
        /// errors caught by the inner handlers only skip or log and still give 0.
        /// </summary>
        public static int MoveMailMessages(List<Mail> eMails, string OutFolder, bool DeleteOriginal, string _toMailBoxName, string _outFolder, bool localListView = true)
        {
            // Preview is hidden and blocked while files move; canPreview is set back to true on
            // both the normal and the error return.
            if (localListView) mainform.PreviewHide();
            mainform.canPreview = false;
            try
            {
                string toMailBoxName = _toMailBoxName;
                string MailBoxName = _toMailBoxName;
                // Loop state kept across messages: MailFar is the target files folder, xmlFile and
                // xDocNew the target index, xmlMailBox and xmlFolder the source group now loaded,
                // xmlFolderNew its folder path, and xmlFileName and xDocOld its index.
                string MailFar = "";
                string xmlFile = "";
                XDocument xDocNew = null;
                XDocument xDocOld = null;
                string xmlMailBox = "";
                string xmlFolder = "";
                string xmlFileName = "";
                string xmlFolderNew = "";
                foreach (Mail mail in eMails)
                {
                    // In list-view mode mail.File is a bare name inside the source folder's files
                    // subfolder; otherwise it is a full path, and only its name part is matched
                    // against index entries.
                    string eMailFile = localListView ? mail.File : ExtractFileName(mail.File);
                    // A new group is loaded for the first message, whenever the source mailbox or
                    // folder differs from the loaded one, or when the target mailbox follows each
                    // message and changes. For example, with messages from inbox, inbox and junk,
                    // the indexes load once for inbox and are saved and reloaded at the junk
                    // message, so each index is written once per group.
                    if (MailFar == "" || (((_toMailBoxName == "") && (toMailBoxName != mail.MailBox)) || ((xmlMailBox != mail.MailBox) || (xmlFolder != mail.Folder))))
                    {
                        // An empty target mailbox name means every message stays in the mailbox it
                        // already belongs to.
                        if (_toMailBoxName == "") toMailBoxName = mail.MailBox;
                        if (toMailBoxName.Length > 0)
                        {
                            if (MailFar != _outFolder || MailBoxName != toMailBoxName)
                            {
                                MailFar = _outFolder;
                            }
                        }
                        // When no explicit target path was given, the path is built from the
                        // folder name OutFolder and the target mailbox.
                        if (MailFar.Length == 0) MailFar = getMailFolderPath(OutFolder, toMailBoxName);
                        MailBoxName = toMailBoxName;
                        if (MailFar.Length > 0)
                        {
                            // The current message is skipped with continue when the target
                            // directory still does not exist after an attempt to create it.
                            if (!Directory.Exists(MailFar))
                            {
                                Directory.CreateDirectory(MailFar);
                                if (!Directory.Exists(MailFar)) continue;
                            }
                            try
                            {
                                // The previous group's target index is saved here, before xmlFile
                                // is replaced below; save errors are only logged.
                                if (xDocNew != null) xDocNew.Save(xmlFile);
                            }
                            catch (Exception msg) { if (DebugMode) DebugMsg("СОБЫТИЕ №351:   " + msg.Message); }

                            try
                            {
                                // The source index is rewritten only when originals are deleted,
                                // because a copy leaves the source entries unchanged.
                                if (DeleteOriginal && xmlFileName.Length > 0 && xDocOld != null) xDocOld.Save(xmlFileName);
                            }
                            catch (Exception msg) { if (DebugMode) DebugMsg("СОБЫТИЕ №352:   " + msg.Message); }

                            // The index sits in the folder root and the message files in its files
                            // subfolder; from here on MailFar is the files folder, where new names
                            // are chosen.
                            xmlFile = MailFar + "messages.xml";
                            MailFar = MailFar + "files\\";
                            if (!Directory.Exists(MailFar))
                            {
                                Directory.CreateDirectory(MailFar);
                                if (!Directory.Exists(MailFar)) continue;
                            }
                            // The target index is reloaded from disk and stays null when the file
                            // is missing; in that case the first added entry creates a new
                            // document. An index that cannot be read skips the message, which
                            // stays where it is, and the next message tries the load again.
                            xDocNew = null;
                            if (SafeFileExists(xmlFile))
                            {
                                try
                                {
                                    xDocNew = XDocument.Load(xmlFile);
                                }
                                catch { continue; }
                            }

                            xmlMailBox = mail.MailBox;
                            xmlFolder = mail.Folder;
                            xmlFolderNew = getMailFolderPath(xmlFolder, xmlMailBox, false);
                            xmlFileName = xmlFolderNew + "\\messages.xml";
                            // A missing source index becomes an empty folder root in memory, but
                            // the check below also needs the file on disk, so messages from such a
                            // folder are not processed.
                            if (SafeFileExists(xmlFileName)) xDocOld = XDocument.Load(xmlFileName);
                            else xDocOld = new XDocument(new XElement("folder"));
                        }
                    }


                    string eMailPath = "";
                    // A message is handled only if it has a file name, a known source folder and
                    // an existing source index.
                    if (eMailFile.Length > 0 && xmlFolderNew.Length > 0 && SafeFileExists(xmlFileName))
                    {
                        // With LockDeleteMsgs set, a move from deleted into deleted is skipped
                        // entirely.
                        if (!LockDeleteMsgs || xmlFolder.ToLower() != "deleted" || OutFolder.ToLower() != "deleted")
                        {
                            eMailPath = localListView ? xmlFolderNew + "files\\" + mail.File : mail.File;
                            // Deleted to deleted in the same mailbox is a permanent delete: the
                            // file is removed and its index entry dropped. The loop breaks after
                            // the first Remove, so only one matching entry goes and the sequence
                            // is not enumerated again after it changed.
                            if (xmlFolder.ToLower() == "deleted" && OutFolder.Length > 0 && OutFolder.ToLower() == xmlFolder.ToLower() && MailBoxName == xmlMailBox)
                            {
                                WaitForDeleteFile(eMailPath);
                                foreach (XElement xMailOne in xDocOld.Elements("folder").Elements("mail").Where(x => x.Element("File")?.Value == eMailFile))
                                {
                                    xMailOne.Remove();
                                    break;
                                }
                            }
                            else if (OutFolder.Length > 0)
                            {
                                // When the target folder (compared without case) and the mailbox
                                // both equal the source, nothing is done.
                                if (OutFolder.ToLower() != xmlFolder.ToLower() || toMailBoxName != xmlMailBox)
                                {
                                    string mailFileName = "";
                                    // If the message file is missing, no copy or new entry is
                                    // made, but with DeleteOriginal its source entry is still
                                    // removed below.
                                    if (SafeFileExists(eMailPath))
                                    {
                                        // Outbox files get a name from SetNumExt with the base
                                        // M_tdm; other folders pass the original base name and
                                        // extension to SetNumName.
                                        if (OutFolder.ToLower() == "outbox")
                                            mailFileName = SetNumExt(MailFar, "M_tdm");
                                        else
                                            mailFileName = SetNumName(MailFar, ExtractFileNameWithoutExt(eMailPath), ExtractFileExt(eMailPath));
                                        string mMail2 = MailFar + mailFileName;
                                        // A move removes the source file; a copy overwrites any
                                        // file of the same target name. A message that fails to
                                        // move or copy is skipped and keeps its source entry.
                                        try
                                        {
                                            if (DeleteOriginal) File.Move(eMailPath, mMail2);
                                            else File.Copy(eMailPath, mMail2, true);
                                        }
                                        catch (Exception msg) { if (DebugMode) DebugMsg("СОБЫТИЕ №2725:   " + msg.Message); continue; }

                                        string fExtMail = ExtractFileExt(eMailFile);
                                        // Companion files go along with a message file whose name
                                        // starts with e (any case) and whose extension is not
                                        // .eml. The search is for names f plus the rest of the
                                        // stem, then anything, with the same extension. Example:
                                        // e123.msg renamed to e124.msg takes f123.msg to F124.msg,
                                        // and a second match to F1242.msg. The order of matches is
                                        // whatever Directory.GetFiles returns.
                                        if (eMailFile.ToLower().Substring(0, 1) == "e" && eMailFile.Length > 1 && fExtMail.ToLower() != ".eml")
                                        {
                                            string[] fMailFiles = Directory.GetFiles(xmlFolderNew + "files\\", "f" + ExtractFileNameWithoutExt(mail.File).Substring(1) + "*" + fExtMail);
                                            int emlFilesIndex = 0;
                                            foreach (string eMailFileFrom in fMailFiles)
                                            {
                                                emlFilesIndex = emlFilesIndex + 1;
                                                try
                                                {
                                                    string fIndex = "";
                                                    // The first companion gets no number and later ones
                                                    // get 2, 3 and so on; a failure on one companion is
                                                    // ignored and the rest continue.
                                                    if (emlFilesIndex > 1) fIndex = emlFilesIndex.ToString();
                                                    string eMailFileTo = MailFar + "F" + ExtractFileNameWithoutExt(mailFileName).Substring(1) + fIndex + fExtMail;
                                                    if (DeleteOriginal) File.Move(eMailFileFrom, eMailFileTo);
                                                    else File.Copy(eMailFileFrom, eMailFileTo, true);
                                                }
                                                catch { }
                                            }
                                        }

                                        // An index entry is added only if the target file exists
                                        // after the move or copy. The entry copies the Mail
                                        // fields, stores the new file name, and removes line
                                        // breaks from the subject so it stays on one line.
                                        if (SafeFileExists(mMail2))
                                        {
                                            XElement xMailOne = new XElement("mail",
                                                new XElement("Importance", mail.Importance),
                                                new XElement("Read", mail.Read),
                                                new XElement("Attachment", mail.Attachment),
                                                new XElement("From", UnprintableRemove(mail.From)),
                                                new XElement("To", UnprintableRemove(mail.To)),
                                                new XElement("Subject", UnprintableRemove(mail.Subject).Replace("\r\n", "").Replace("\r", "").Replace("\n", "").Replace(Environment.NewLine, "")),
                                                new XElement("Message", mail.Message),
                                                new XElement("Received", mail.Received),
                                                new XElement("Size", mail.Size),
                                                new XElement("Categories", mail.Categories),
                                                new XElement("Flag", mail.Flag),
                                                new XElement("Charset1", mail.Charset1),
                                                new XElement("Charset2", mail.Charset2),
                                                new XElement("Field1", mail.Field1),
                                                new XElement("Field2", mail.Field2),
                                                new XElement("File", mailFileName));
                                            // If no target index was loaded, the first entry
                                            // creates the document with its folder root.
                                            if (xDocNew == null) xDocNew = new XDocument(new XElement("folder", xMailOne));
                                            else xDocNew.Element("folder").Add(xMailOne);
                                            // Junk to inbox takes the sender off the anti-spam
                                            // list and any move into junk adds it. A sender that
                                            // cannot be added (an own address) still leaves the
                                            // moved message's source entry to the removal below.
                                            if (xmlFolder.ToLower() == "junk" && OutFolder.ToLower() == "inbox")
                                                RemoveFromAntiSpam(mail.From);
                                            else if (OutFolder.ToLower() == "junk") AddToAntiSpam(mail.From);
                                        }
                                    }

                                    if (DeleteOriginal)
                                    {
                                        // The source entry is found by comparing the name part of
                                        // eMailFile with the File element, and only the first
                                        // match is removed.
                                        foreach (XElement xMailOne in xDocOld.Elements("folder").Elements("mail").Where(x => x.Element("File")?.Value == Path.GetFileName(eMailFile)))
                                        {
                                            xMailOne.Remove();
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }

                }


                try
                {
                    // The last group's indexes are saved here, because the saves inside the loop
                    // run only when a new group starts.
                    if (xDocNew != null) xDocNew.Save(xmlFile);
                }
                catch (Exception msg) { if (DebugMode) DebugMsg("СОБЫТИЕ №354:   " + msg.Message); }
                try
                {
                    if (DeleteOriginal && xmlFileName.Length > 0 && xDocOld != null) xDocOld.Save(xmlFileName);
                }
                catch (Exception msg) { if (DebugMode) DebugMsg("СОБЫТИЕ №355:   " + msg.Message); }
            }
            catch (Exception msg)
            {
                // Preview is allowed again before the error code 5 is returned.
                mainform.canPreview = true;
                if (DebugMode) DebugMsg("СОБЫТИЕ №934:   " + msg.Message);
                return 5;
            }
            mainform.canPreview = true;
            return 0;
        }

/*	    Окно поиска
	    --- BEGIN ---
*/
            
        public static void SearchDialogue(string defText)
        {
            try
            {
                // Any earlier search window is closed first so only one dlgsearch exists; errors
                // from closing are only logged.
                try { if (dlgsearch != null) dlgsearch.Close(); } catch (Exception msg) { if (DebugMode) DebugMsg("СОБЫТИЕ №356:   " + msg.Message); }
                dlgsearch = new dlgSearch2();
                dlgsearch.AddSearch(defText);
                dlgsearch.Show();
                // The handle is read after Show, once the window exists.
                IntPtr hwnd = new WindowInteropHelper(dlgsearch).Handle;


                // The background worker waits one second off the UI thread and then brings the
                // search window to the front through SwitchToThisWindow with the saved handle; the
                // worker disposes itself afterwards.
                BackgroundWorker bg = new BackgroundWorker();
                bg.DoWork += delegate (object s, DoWorkEventArgs args)
                {
                    Thread.Sleep(1000);
                    SwitchToThisWindow(hwnd, true);
                    bg.Dispose();
                };
                bg.RunWorkerAsync();
            }
            catch (Exception msg) { if (DebugMode) DebugMsg("СОБЫТИЕ №357:   " + msg.Message); }
        }
/*	    --- END ---
*/



/*	    Проверка условий поиска
	    --- BEGIN ---
*/
        public static bool CheckConditions(string SearchText, int search_field, int criteria, string Subject, string Message, string From, string To, string Attachment, string Received, string Read)
        {
            try
            {
                // Text match comes first. Empty text matches every message. search_field 0
                // searches Subject, Message, From, To, Attachment and Received, and 1 to 6 search
                // just one of them in that order. IndexOf without a comparison argument is
                // case-sensitive, and any other search_field gives false.
                if (SearchText.Length == 0 || ((search_field == 0 && (Subject.IndexOf(SearchText) >= 0 || Message.IndexOf(SearchText) >= 0 || From.IndexOf(SearchText) >= 0 || To.IndexOf(SearchText) >= 0 || Attachment.IndexOf(SearchText) >= 0 || Received.IndexOf(SearchText) >= 0)) || (search_field == 1 && Subject.IndexOf(SearchText) >= 0) || (search_field == 2 && Message.IndexOf(SearchText) >= 0) || (search_field == 3 && From.IndexOf(SearchText) >= 0) || (search_field == 4 && To.IndexOf(SearchText) >= 0) || (search_field == 5 && Attachment.IndexOf(SearchText) >= 0) || (search_field == 6 && Received.IndexOf(SearchText) >= 0)))
                {
                    // Then the filter: 0 is unread only (Read contains false), 1 is all, and 2, 3
                    // and 4 mean fewer than 1, 7 or 30 whole days since Received. For example, 6
                    // days 23 hours gives Days 6, which passes 3. Filters 5 and 6 compare the year
                    // difference times IPC_MSG plus the month difference with 6 and 12. Other
                    // values, or any exception, give false.
                    if ((criteria == 0 && Read.ToLower().IndexOf("false") >= 0) || criteria == 1 || (criteria == 2 && (DateTime.Now - StrToDateTime(Received)).Days < 1) || (criteria == 3 && (DateTime.Now - StrToDateTime(Received)).Days < 7) || (criteria == 4 && (DateTime.Now - StrToDateTime(Received)).Days < 30) || (criteria == 5 && (DateTime.Now.Year - StrToDateTime(Received).Year) * IPC_MSG + DateTime.Now.Month - StrToDateTime(Received).Month < 6) || (criteria == 6 && (DateTime.Now.Year - StrToDateTime(Received).Year) * IPC_MSG + DateTime.Now.Month - StrToDateTime(Received).Month < 12))
                    {
                        return true;
                    }
                }
            }
            catch (Exception msg) { if (DebugMode) DebugMsg("СОБЫТИЕ №358:   " + msg.Message); }
            return false;
        }
/*	    --- END ---
*/
        
//	    Функции декодирования символов закодированных таблицей Quoted-Printable
	    public static string FromQuotedPrintable(string Input)
	    {
	        // Quoted-printable decoding is handed to MimeFieldToStr unchanged.
	        return MimeFieldToStr(Input);
	    }
/*	    --- END ---
*/

//	    Определение имени вложения
	    public static string GenEntityFileName(MIME_Entity entity, string _part)
	    {
	    // _part is made file-name safe and used as a suffix; the value -1 means no suffix.
	    string _pos = StringToFilename(_part);
	    if (_pos == "-1") _pos = "";
	        try
	        {
	            if (entity != null)
	                if (entity.Body != null)
	                    if (entity.Body.MediaType != null)
	                    {
	                        string _body = StringToFilename(entity.Body.MediaType).ToLower();
	                        // The media type is tested by substring in a fixed order and the first
	                        // hit wins. So text/html gives html with .html before the text test,
	                        // image/png still ends in .jpg, and application types get no
	                        // extension.
	                        if (_body.IndexOf("rfc822") >= 0) return "Письмо" + _pos + ".eml";
	                        else if (_body.IndexOf("delivery-status") >= 0) return "delivery-status" + _pos + ".txt";
	                        else if (_body.IndexOf("alternative") >= 0) return "alternative" + _pos;
	                        else if (_body.IndexOf("digest") >= 0) return "digest" + _pos;
	                        else if (_body.IndexOf("encrypted") >= 0) return "encrypted" + _pos;
	                        else if (_body.IndexOf("form-data") >= 0) return "from-data" + _pos;
	                        else if (_body.IndexOf("mixed") >= 0) return "mixed" + _pos;
	                        else if (_body.IndexOf("parallel") >= 0) return "parallel" + _pos;
	                        else if (_body.IndexOf("related") >= 0) return "related" + _pos;
	                        else if (_body.IndexOf("report") >= 0) return "report" + _pos + ".txt";
	                        else if (_body.IndexOf("signed") >= 0) return "signed" + _pos;
	                        else if (_body.IndexOf("application") >= 0) return "application" + _pos;
	                        else if (_body.IndexOf("audio") >= 0) return "audio" + _pos + ".mp3";
	                        else if (_body.IndexOf("image") >= 0) return "image" + _pos + ".jpg";
	                        else if (_body.IndexOf("html") >= 0) return "html" + _pos + ".html";
	                        else if (_body.IndexOf("text") >= 0) return "text" + _pos + ".txt";
	                        else if (_body.IndexOf("video") >= 0) return "video" + _pos + ".avi";
	                    }
	        }
	        catch (Exception msg) { if (DebugMode) DebugMsg("СОБЫТИЕ №1994:   " + msg.Message); }
            
            // As a fallback, a header containing both from: and to: is taken as an embedded
            // message. A null entity throws here and is caught, giving an empty name, as does any
            // unmatched part.
            try
            {
                if (entity.Header != null)
                {
                    string msStr = entity.Header.ToString().ToLower();
                    if (msStr.IndexOf("from: ") >= 0 && msStr.IndexOf("to: ") >= 0)
                        return "Вложение" + _pos + ".eml";
                }
            }
            catch { }
            return "";
	    }
/*	    --- END ---
*/

	    public static void DebugMsg(string Message)
	    {
	        // A message box appears only when DebugShow is set, but every message is appended to
	        // Debug.txt with a timestamp; all errors are swallowed so logging never throws to the
	        // caller.
	        try
	        {
	            if (DebugShow) Msg(Message, "");
	            AddTextToFile(LogFolderPath + "Debug.txt", "\r\n" + DateTimeToStr(DateTime.Now) + "   " + Message + "\r\n");
	        }
	        catch { }
	    }

        public static List<string> ListWithoutDublicates(List<string> source)
        {
            // Same de-duplication with nothing excluded.
            return ListWithoutDublicates(source, new List<string>());
        }

        public static List<string> ListWithoutDublicates(List<string> source, List<string> exclude)
        {
            // Order is kept and comparison ignores case, with the first spelling winning. Example:
            // A, a, b with exclude B gives just A. A null source gives an empty list, and a null
            // item throws and returns the items gathered so far.
            List<string> dest = new List<string>();
            try
            {
                List<string> getList = new List<string>();
                List<string> exList = new List<string>();
                if (exclude != null)
                    foreach (string str in exclude) exList.Add(str.ToLower());
                    
                if (source == null) return dest;
                foreach (string str in source)
                    if ((getList.IndexOf(str.ToLower()) < 0) && (exList.IndexOf(str.ToLower()) < 0))
                    {
                        dest.Add(str);
                        getList.Add(str.ToLower());
                    }
            }
            catch { }
            return dest;
        }

        /// <summary>
        /// The file is opened for read and write with no sharing. Any IOException, including
        /// FileNotFoundException for a missing file, counts as locked, while other exceptions such
        /// as access denial reach the caller.
        /// </summary>
        public static bool IsFileLocked(FileInfo file)
        {
            FileStream stream = null;
            try
            {
                stream = file.Open(FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException)
            {
                //the file is unavailable because it is:
                //still being written to
                //or being processed by another thread
                //or does not exist (has already been processed)
                return true;
            }
            finally
            {
                if (stream != null) stream.Close();
            }

            //file is not locked
            return false;
        }

        public static string GetReplyAddress(string emlFile, string defAddress)
        {
            // defAddress is the result unless the message file opens. A Reply-To containing @
            // always wins; From is used only when defAddress is empty. Any error returns what was
            // set so far.
            string toEmail = defAddress;
            try
            {
                if (!string.IsNullOrEmpty(emlFile))
                    if (SafeFileExists(emlFile))
                    {
                        //объект отдельного сообщения
                        DP_Email.Net.Mail.Mail_Message msg = OpenMailFile(emlFile, false);
                        if (msg.ReplyTo != null && msg.ReplyTo.ToString().Length > 0 && msg.ReplyTo.ToString().IndexOf("@") >= 0)
                            toEmail = StringsToString(StrToEmails(msg.ReplyTo.ToString()));
                        else if (string.IsNullOrEmpty(defAddress) && msg.From != null && msg.From.ToString().Length > 0 && msg.From.ToString().IndexOf("@") >= 0)
                            toEmail = StringsToString(StrToEmails(msg.From.ToString()));
                    }
            }
            catch { }
            return toEmail;
        }

        public static bool SendQuickReply(string eMailBox, string eMailSubject, string eMailFrom, string eMailReplyTo, string eMailMessage, string ReplyText, string eMailReceived = "")
        {
            bool isOk = true;
            try
            {
                // Text made only of spaces and line breaks is refused with a prompt and false,
                // without the later failure warning.
                if (ReplyText.Replace(" ", "").Replace("\r\n", "").Replace("\r", "").Replace("\n", "").Length == 0)
                {
                    WarningDialogue("Введите текст для ответа!");
                    return false;
                }
                // The reply body is followed by a quote header with the original date as
                // dd.MM.yyyy, HH:mm and the sender. Each line of the original then gets a "> "
                // prefix, so Hi and Bye on two lines become "> Hi" and "> Bye".
                string MessageHtml = RemoveEndLineBreaks(ReplyText);

                DateTime dt = DateTime.Now;
                if (!string.IsNullOrEmpty(eMailReceived)) dt = StrToDateTime(eMailReceived);
                eMailReceived = dt.ToString("dd.MM.yyyy") + ", " + dt.ToString("HH:mm");
                if (!string.IsNullOrEmpty(eMailMessage))
                MessageHtml += "\r\n\r\n" + eMailReceived + ", " + eMailFrom + ":\r\n> " + RemoveEndLineBreaks(eMailMessage).Replace("\r\n","\r\n> ");

                // The subject gets Tag_Re, and a created message makes the outbox list of that
                // mailbox refresh.
                if (mainform.CreateSimpleMessage(eMailBox, App.AddTagToSubject(eMailSubject, Tag_Re), eMailReplyTo, MessageHtml))
                {
                    MailBoxUpdation = eMailBox;
                    UpdateCurrentMailList = "outbox";
                    // The else belongs to the Connecting check: during a connection the mailbox is
                    // queued in RepeatTransportSendMB, and otherwise sending may start now. In
                    // global OfflineMode nothing is sent here.
                    if (!OfflineMode)
                        if (mainform.Connecting) mainform.RepeatTransportSendMB.Add(eMailBox);
                        else
                        {
                            bool mb_Offline_Mode = false;
                            try
                            {
                                // The mailbox's own mailbox.xml is read, and the last global
                                // element decides. Sending starts only when StringToBool of
                                // Offline_Mode is false; a missing file, element or read error
                                // leaves the message unsent for now.
                                string macc = MailFolderPath + eMailBox + "\\" + "mailbox.xml";
                                if (App.SafeFileExists(macc))
                                    foreach (XElement xGlobal in XDocument.Load(macc).Elements("mailbox").Elements("global").Select(x => x))
                                    {
                                        try
                                        {
                                            mb_Offline_Mode = !StringToBool(xGlobal.Element("Offline_Mode").Value);
                                        }
                                        catch { mb_Offline_Mode = false; }
                                    }
                            }
                            catch { mb_Offline_Mode = false; }
                            if (mb_Offline_Mode)
                            {
                                mainform.ManualSR = false;
                                mainform.SendReceive("", eMailBox, "send");
                            }
                        }
                    // isOk works in reverse: false means success, so the warning below shows only
                    // when no message was created or an exception occurred.
                    isOk = false;
                }
                else isOk = true;
            }
            catch { isOk = true; }
            if (isOk) WarningDialogue("Невозможно ответить текстом!\r\nВоспользуйтесь кнопкой 'ОТВЕТИТЬ...' в верхнем меню!");
            return !isOk;
        }




/*	    Speech to Text / Text to Speech
	    --- BEGIN ---
*/
		
		public static string WavToText(string WavFile)
        {
            string retText = "";
            try
            {
                if (WavFile.Length > 0 && SafeFileExists(WavFile))
                {
                    // The recording is deleted after recognition whether or not text came back,
                    // and the progress notice is always hidden at the end.
                    Inform("Идёт распознание голосового сообщения...");
                    retText = SpeechToText(WavFile);
                    WaitForDeleteFile(WavFile);
                }
            }
            catch (Exception msg)
            {
                InformHide();
                WarningInform("Ошибка сети...", "Невозможно распознать голосовое сообщение,\r\nт.к. отсутствует соединение с сервером\r\nпреобразования речи в текст!\r\nПроверьте интернет соединение!");
                if (DebugMode) DebugMsg("СОБЫТИЕ №68:   " + msg.Message);
            }
            InformHide();
            return retText;
        }

        public static string SpeechToText(string SoundFile)
        {
            try
            {
                if (string.IsNullOrEmpty(SoundFile)) return "";
                if (!SafeFileExists(SoundFile)) return "";

                // The whole recording is read into memory and posted as WAV audio to the online
                // recognition service.
                Byte[] bytes = System.IO.File.ReadAllBytes(SoundFile);

                System.Net.HttpWebRequest req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create("https://asr.yandex.net/asr_xml?uuid=YOUR_UUID&key=YOUR_API_KEY&topic=notes");
                req.Method = "POST";
                req.Host = "asr.yandex.net";
                req.SendChunked = true;
                req.UserAgent = "DioPost";
                req.ContentType = "audio/x-wav";
                req.ContentLength = bytes.Length;

                using (System.IO.Stream requestStream = req.GetRequestStream())
                    requestStream.Write(bytes, 0, bytes.Length);

                System.Net.HttpWebResponse res = (System.Net.HttpWebResponse)req.GetResponse();
                string resText = "";
                if (res != null)
                    resText = new System.IO.StreamReader(res.GetResponseStream(), System.Text.Encoding.UTF8).ReadToEnd();
                if (!string.IsNullOrEmpty(resText))
                {
                    // The response is scanned as plain text, not parsed as XML. The result is the
                    // text between the > that closes the first variant confidence tag and the next
                    // closing variant tag; for example a variant element holding привет gives
                    // привет. No variant, or any error, gives an empty string.
                    int iC = resText.IndexOf("<variant confidence=");
                    if (iC >= 0)
                    {
                        int iC_start = resText.IndexOf(">", iC + 1);
                        if (iC_start >= 0)
                        {
                            int iC_end = resText.IndexOf("</variant>", iC_start + 1);
                            if (iC_end >= 0)
                            {
                                resText = resText.Substring(iC_start + 1, iC_end - iC_start - 1);
                                return resText;
                            }
                        }
                    }
                }
            }
            catch { }
            return "";
        }

		public static string SpeechToText()
        {
            // Without the temp folder nothing is recorded and an empty string is returned.
            if (!Directory.Exists(TempPath)) return "";
            try
            {
                // A numbered temp name keeps each new recording from reusing an existing file.
                string voice_file = TempPath + SetNumNameFile(TempPath, "voice_message.wav");
                string title = "Аудио запись";
                RecordSound recSound = new RecordSound(voice_file);
                if (recSound.canLoaded)
                {
                    recSound.Title = title;
                    PlaySound("dialogue");
                    canTopInfo = false;
                    recSound.AutoRecord = true;
                    bool? dlgres = recSound.ShowDialog();
                    canTopInfo = true;
                    // A confirmed recording is recognised, which also deletes the file; a
                    // cancelled one is deleted here. The success path returns before
                    // recSound.Close runs.
                    if (dlgres == true)
                    {
                        if (SafeFileExists(voice_file))
                        {
                            return WavToText(voice_file);
                        }
                    }
                    else WaitForDeleteFile(voice_file);

                    try
                    {
                        recSound.Close();
                    }
                    catch (Exception msg) { if (DebugMode) DebugMsg("СОБЫТИЕ №1170:   " + msg.Message); }

                    return "";
                }
                else WarningInform("Нет доступа к устройству звукозаписи!");
            }
            catch { WarningInform("Нет доступа к устройству звукозаписи!"); }
            return "";
        }

        private static void mpSpeech_MediaEnded(object sender, EventArgs e)
        {
            // The played file's path is taken before the player is pointed at another sound, so
            // the speech file can be deleted afterwards.
            string playFile = mpSpeech.Source.ToString();

            try
            {
                mpSpeech.Open(new Uri(sounds_scheme_path + Snd_mail_transport, UriKind.Relative));
            }
            catch { }
            WaitForDeleteFile(playFile);
        }

        public static void TextToSpeech(string TextMessage)
        {
            string TextForSpeech = TextMessage;
            // Each clean-up step repeats until its pattern is gone, because one Replace pass can
            // leave a new pair: three spaces become two on the first pass and one on the second.
            do
            {
                TextForSpeech = TextForSpeech.Replace(Environment.NewLine + " ", " ");
            }
            while (TextForSpeech.IndexOf(Environment.NewLine + " ") >= 0);

            do
            {
                TextForSpeech = TextForSpeech.Replace("  ", " ");
            } while (TextForSpeech.IndexOf("  ") >= 0);

            do
            {
                TextForSpeech = TextForSpeech.Replace("\r\n\r\n", "\r\n");
            } while (TextForSpeech.IndexOf("\r\n\r\n") >= 0);

            do
            {
                TextForSpeech = TextForSpeech.Replace(Environment.NewLine + Environment.NewLine, Environment.NewLine);
            } while (TextForSpeech.IndexOf(Environment.NewLine + Environment.NewLine) >= 0);

            TextForSpeech = UnprintableRemove(RemoveEndLineBreaks(TextForSpeech));
            // A capital Cyrillic initial after a space and before a dot is spelled out as a
            // syllable with a leading hyphen, for example " П." becomes " -Пэ.".
            TextForSpeech = TextForSpeech.Replace(" Б.", " -Бэ.")
            .Replace(" Б.", " -Бэ.")
            .Replace(" В.", " -Вэ.")
            .Replace(" Г.", " -Гэ.")
            .Replace(" Д.", " -Дэ.")
            .Replace(" Ж.", " -Жэ.")
            .Replace(" З.", " -Зэ.")
            .Replace(" К.", " -Ка.")
            .Replace(" Л.", " -Эл.")
            .Replace(" М.", " -Эм.")
            .Replace(" Н.", " -Эн.")
            .Replace(" П.", " -Пэ.")
            .Replace(" Р.", " -Эр.")
            .Replace(" С.", " -Эс.")
            .Replace(" Т.", " -Тэ.")
            .Replace(" Ф.", " -Эф.")
            .Replace(" Х.", " -Ха.")
            .Replace(" Ц.", " -Цэ.")
            .Replace(" Щ.", " -Щэ.");
            // Every remaining line end gets .-- placed before it.
            TextForSpeech = TextForSpeech.Replace(Environment.NewLine, ".--" + Environment.NewLine);
            // If only spaces and line breaks remain, the method returns without any network
            // request.
            if (TextForSpeech.Replace(" ", "").Replace("\r\n","").Replace("\r","").Replace("\n","").Replace(Environment.NewLine, "").Length == 0) return;
            // The new thread only posts work to mainform's dispatcher, so the download and
            // playback run on the window's dispatcher thread.
            Thread thread = new Thread(delegate ()
            {
                mainform.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => {
                    string speechFile = TempPath + SetNumNameFile(TempPath, "speech_message.mp3");
                    try
                    {
                        // The text is URL-encoded as UTF-8, downloaded as an MP3 to a numbered
                        // temp file and played through the static mpSpeech, whose MediaEnded
                        // handler deletes the file. Errors show the exception message.
                        string url = "http://translate.google.com/translate_tts?tl=ru&q=";
                        url += System.Web.HttpUtility.UrlEncode(TextForSpeech, System.Text.Encoding.GetEncoding("utf-8"));

                        using (var client = new System.Net.WebClient())
                        {
                            client.Headers[System.Net.HttpRequestHeader.UserAgent] = "Mozilla/5.0 (Windows NT 6.1; WOW64; rv:7.0.1) Gecko/20100101 Firefox/7.0.1";
                            client.DownloadFile(url, speechFile);

                            if (SafeFileExists(speechFile))
                            {
                                mpSpeech = new MediaPlayer();
                                mpSpeech.MediaEnded += new EventHandler(mpSpeech_MediaEnded);
                                mpSpeech.Open(new Uri(speechFile, UriKind.Relative));
                                mpSpeech.Play();
                            }
                        }
                    }
                    catch (Exception msg)
                    {
                        WarningInform("Ошибка сети...", "Невозможно прочитать текстовое сообщение, т.к.\r\n" + msg.Message);
                    }
                }));
            });
            thread.Start();
        }
/*	    --- END ---
*/

        public static void ShowContactMessages(System.Windows.Window owner, string Folder, string ContactEmail)
        {
            // An address made only of spaces is refused with a warning before any window opens.
            if (ContactEmail.Replace(" ", "") == "")
            {
                WarningInform("Выберите адресата!");
                return;
            }
            try
            {
                Inform("Подождите, пожалуйста!");
                // The window is not modal, and InformHide runs on both the success and the error
                // path.
                ContactMessages contactMessages = new ContactMessages(Folder, ContactEmail, myMailBoxName);
                if (owner != null) contactMessages.Owner = owner;
                canTopInfo = false;
                contactMessages.Show();
                contactMessages.Topmost = false;
                canTopInfo = true;
            }
            catch (Exception msg) { if (DebugMode) DebugMsg("СОБЫТИЕ №1855:   " + msg.Message); }
            InformHide();
        }

public static string RemoveTagsKW(string str)
{
    // Every occurrence of each of the four keyword markers is removed.
    return str.Replace(KW_AUTOOPEN, "").Replace(KW_AUTOPRINT, "").Replace(KW_NOQUOTE, "").Replace(KW_NOTSAVE, "");
}




public static string CountMailsToText(int emls)
{
    string str = "писем";
    try
    {
        // From 0 to 20 the whole number chooses the Russian form: 1 gives письмо, 2 to 4 give
        // письма, and 0 or 5 to 20 give писем. Negative counts also get писем.
        if (emls <= 20)
        {
            if (emls == 1)
                str = "письмо";
            else if (emls >= 2 && emls <= 4)
                str = "письма";
        }
        else
        {
            // Above 20 only the last digit decides, except that 11 to 19 in the last two digits
            // give писем: 21 gives письмо, 23 gives письма, and 25 and 111 give писем.
            string emlsStr = emls.ToString();
            int lastDigit = StrToInt(emlsStr.Substring(emlsStr.Length - 1));
            if ((emls % 100 >= 11) && (emls % 100 <= 19)) lastDigit = 0;
            if (lastDigit == 1)
                str = "письмо";
            else if (lastDigit >= 2 && lastDigit <= 4)
                str = "письма";
        }

    }
    catch { }
    return emls.ToString() + " " + str;
}

public static string CountBoxesToText(int emls)
{
    string str = "почтовых ящиков";
    try
    {
        // Same rule as the message count: 1 gives почтовый ящик, 2 to 4 give почтовых ящика, and 0
        // or 5 to 20 give почтовых ящиков.
        if (emls <= 20)
        {
            if (emls == 1)
                str = "почтовый ящик";
            else if (emls >= 2 && emls <= 4)
                str = "почтовых ящика";
        }
        else
        {
            // Above 20 the last digit decides, except for 11 to 19 in the last two digits, so 22
            // gives почтовых ящика and 27 and 112 give почтовых ящиков.
            string emlsStr = emls.ToString();
            int lastDigit = StrToInt(emlsStr.Substring(emlsStr.Length - 1));
            if ((emls % 100 >= 11) && (emls % 100 <= 19)) lastDigit = 0;
            if (lastDigit == 1)
                str = "почтовый ящик";
            else if (lastDigit >= 2 && lastDigit <= 4)
                str = "почтовых ящика";
        }

    }
    catch { }
    return emls.ToString() + " " + str;
}

    }
}
