using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Xml.Linq;
using Telerik.Windows.Controls;
using DP_Email.Net.Mail;

namespace PridaTix
{
    /// <summary>
    /// Сеанс связи: запуск, параметры ресурса, окно транспорта, разбор полученных писем
    /// (правила сортировки, спам, уведомления) и счётчики непрочитанных писем.
    /// </summary>
    public partial class MainForm
    {
        #region Поля транспорта

        /// <summary>
        /// The transport window is created with the form and only hidden when closed (its Closing
        /// is always cancelled), so its task and log lists survive between sessions.
        /// </summary>
        public TranspForm transpForm = new TranspForm();
        /// <summary>
        /// Log lines queued by the session (native messages or doTransAndLog on the transport
        /// thread); TransportTimerEvent shows one line per tick from the head of the list.
        /// </summary>
        private List<string> TranspTaskList = new List<string>();
        private string TRANSP_LOG = "";
        private string TRANSP_MB = "";
        private string LastTLog = "";
        private string srMailBox = "";
        /// <summary>Watchdog tick count of the running session; -1 is disarmed.</summary>
        private int TransportTime = -1;
        public double SendReceiveTime;
        public bool UseTranspDLL;
        private bool isDPTransp;
        private bool isBreakByUser;
        private bool canDoScanFolders = true;
        private string sc_email = "";
        /// <summary>Resource file of the session, written by MakeTranspResFile into MailFolderPath.</summary>
        private string xmlResName = "resurces.xml";
        /// <summary>Status lamp images; MainForm.ThemeIcons.cs switches them with the icon set.</summary>
        public string SignalGreen = "graphics/SignalGreen32.png";
        public string SignalRed = "graphics/SignalRed32.png";
        public string SignalYellow = "graphics/SignalYellow32.png";
        /// <summary>New letters of the last sessions, shown by the tray window.</summary>
        public ObservableCollection<Mail> NewMessages = new ObservableCollection<Mail>();
        public List<string> NewMessagesMB = new List<string>();
        /// <summary>Mailboxes whose outbox is to be sent once the running session stops.</summary>
        public List<string> RepeatTransportSendMB = new List<string>();
        /// <summary>Set to -1 by the transport before it has the received letters parsed; nothing reads it.</summary>
        public int countParsedMessages;
        private bool parseRunning;

        #endregion

        #region Запуск сеанса

        /// <summary>
        /// Send and receive for every mailbox, started by the user: the window is shown and the
        /// offline setting of the mailboxes is not checked.
        /// </summary>
        public void SendReceive_Click()
        {
            ShowTr = true;
            ManualSR = true;
            SendReceive("", "");
        }

        /// <summary>
        /// Send and receive for one mailbox, or for all when SRmailbox is empty.
        /// </summary>
        public void SendReceive(string SRcommand, string SRmailbox)
        {
            SendReceive(SRcommand, SRmailbox, "");
        }

        /// <summary>
        /// Prepares the parameters of the native transport for one task: the owner window that
        /// receives WM_DP_TRANSP_INFO / WM_DP_TRANSP_END, the protocol settings (log level and
        /// buffers from the profile) and the working folders.
        /// </summary>
        private void InitPost(string xmlPath, string mailbox)
        {
            try
            {
                string workPath = App.AddSlashPath(xmlPath);
                d_rs = new DOP_RES_PRM();
                d_rs.Level = App.Transport_LogLevel;
                try { d_rs.Parent = new WindowInteropHelper(this).Handle; }
                catch { d_rs.Parent = IntPtr.Zero; }
                d_rs.EndCommand = (uint)WM_DP_TRANSP_END;
                d_rs.InfoCommand = (uint)WM_DP_TRANSP_INFO;
                d_rs.ZapProt = 1;
                d_rs.protNum = 7;
                d_rs.protSize = 1024;
                d_rs.cryptoLogNum = 7;
                d_rs.cryptoLogSize = 1024;
                d_rs.TekKolPop = 0;
                d_rs.traceEvent = App.DebugMode ? 1 : 0;
                d_rs.ShowTransmit = App.ShowTranspProc;
                d_rs.ShowConnect = App.ShowTranspProc;
                d_rs.StreamBuf = App.Transport_StreamBuf;
                d_rs.NeedCrypt = CryptoEnabled ? 1 : 0;
                d_rs.SendSockBuf = App.Transport_SendSockBuf;
                d_rs.CodeFileD = 0;
                d_rs.CodLetter = 0;
                d_rs.PathRab = workPath;
                d_rs.AdrVladDml = App.LogFolderPath;
                d_rs.CurrentBoxDir = App.AddSlashPath(App.MailFolderPath + mailbox);
            }
            catch (Exception ex)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №2600:   " + ex.Message);
            }
        }

        /// <summary>
        /// Fills RsOut with the resource of the mailbox from the session file. The file holds one
        /// resurs per mailbox, so every resurs with a matching name child is a candidate and the first one wins. When
        /// the session file cannot be read, the mailbox's own mailresource.xml is used.
        /// </summary>
        private void GetParamResurs(string mailbox)
        {
            RsOut = new RESURS_N();
            RsOut.ResursName = RsOut.Tip = RsOut.Scena = RsOut.Adress = RsOut.Telef = RsOut.Pasw = RsOut.User = RsOut.AdrPop3 = "";
            RsOut.SendDir = RsOut.RecvDir = RsOut.NameRas = RsOut.PaswSMTP = RsOut.UserSMTP = RsOut.a_SMTP = RsOut.a_POP3 = "";
            RsOut.Config = RsOut.Port = RsOut.ZModem = RsOut.Modem = "";
            XElement res = null;
            try
            {
                string resFile = App.MailFolderPath + xmlResName;
                if (App.SafeFileExists(resFile))
                {
                    res = XDocument.Load(resFile).Descendants("resurs")
                        .FirstOrDefault(r => r.Element("name") != null && r.Element("name").Value.ToLower() == mailbox.ToLower());
                }
            }
            catch (Exception ex)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №2601:   " + ex.Message);
            }
            bool fromSession = res != null;
            try
            {
                if (res == null)
                {
                    string ownFile = App.MailFolderPath + mailbox + "\\mailresource.xml";
                    if (App.SafeFileExists(ownFile))
                        res = XDocument.Load(ownFile).Descendants("resurs").FirstOrDefault();
                }
            }
            catch (Exception ex)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №2602:   " + ex.Message);
            }
            if (res == null) return;

            Func<string, string> v = n => res.Element(n) == null ? "" : res.Element(n).Value;
            RsOut.ResursName = mailbox;
            RsOut.Tip = v("tip");
            RsOut.Scena = v("scen");
            RsOut.a_SMTP = v("adr");
            RsOut.a_POP3 = v("adrpop3");
            RsOut.Adress = App.GetServer(RsOut.a_SMTP);
            RsOut.AdrPop3 = App.GetServer(RsOut.a_POP3);
            RsOut.Telef = v("tel");
            RsOut.User = v("user");
            RsOut.UserSMTP = v("usersmtp");
            RsOut.NameRas = v("nras");
            RsOut.Config = v("cfg");
            RsOut.Port = v("port");
            RsOut.Modem = v("mod");
            RsOut.ZModem = v("zmod");
            // The session file holds the plain password; the mailbox file keeps it encoded.
            RsOut.Pasw = fromSession ? v("pasw") : App.DecodeString(v("pasw"));
            RsOut.PaswSMTP = fromSession ? v("paswsmtp") : App.DecodeString(v("paswsmtp"));
            // A password that is not stored was asked for by MakeTranspResFile and is kept for the
            // session; PasswordMailbox returns it from there (or asks again).
            if (RsOut.Pasw.Length == 0)
                RsOut.Pasw = App.PasswordMailbox("Вход на «" + mailbox + "»", "Введите пароль для «" + mailbox + "»:", "", mailbox);
            if (RsOut.UserSMTP.Length == 0) RsOut.UserSMTP = RsOut.User;
            if (RsOut.PaswSMTP.Length == 0) RsOut.PaswSMTP = RsOut.Pasw;
            RsOut.SendDir = v("send_d");
            RsOut.RecvDir = v("recv_d");
            if (RsOut.SendDir.Length == 0) RsOut.SendDir = App.AddSlashPath(App.getMailFolderPath("outbox", mailbox)) + "files";
            if (RsOut.RecvDir.Length == 0) RsOut.RecvDir = App.AddSlashPath(App.getMailFolderPath("inbox", mailbox)) + "TM";
        }

        #endregion

        #region Окно транспорта

        /// <summary>
        /// Shows the transport window over the main window; activate brings it to the front.
        /// </summary>
        public void TranspFormShow(bool activate)
        {
            try
            {
                try
                {
                    if (transpForm.Owner == null && IsLoaded) transpForm.Owner = this;
                }
                catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №2603:   " + ex.Message); }
                if (!transpForm.IsVisible) transpForm.Show();
                if (transpForm.WindowState == WindowState.Minimized) transpForm.WindowState = WindowState.Normal;
                if (activate) transpForm.Activate();
            }
            catch (Exception ex)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №2604:   " + ex.Message);
            }
        }

        /// <summary>
        /// Hides the transport window when its display is switched off, unless the user opened it.
        /// </summary>
        private void HideTranspProc()
        {
            try
            {
                if (transpForm.IsVisible && !transpForm.ManualOpened) transpForm.Hide();
            }
            catch (Exception ex)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №2605:   " + ex.Message);
            }
        }

        #endregion

        #region Проверка папок после сеанса

        /// <summary>
        /// After a session: entries of the outbox and sent indexes whose letter file is gone (sent,
        /// moved or deleted outside) are dropped, and empty files left in the TM folder by an
        /// interrupted download are removed.
        /// </summary>
        private void CheckMailFiles()
        {
            List<string> boxes = new List<string>();
            foreach (RadTreeViewItem mf in mailfolders.Items)
                if (mf.ParentItem == null && mf.Uid.Length > 0 && boxes.IndexOf(mf.Uid) < 0) boxes.Add(mf.Uid);
            foreach (string mbx in boxes)
            {
                foreach (string fld in new[] { "outbox", "sent" })
                {
                    try
                    {
                        string fPath = App.getMailFolderPath(fld, mbx, false);
                        if (fPath.Length == 0) continue;
                        fPath = App.AddSlashPath(fPath);
                        string xmlFile = fPath + "messages.xml";
                        if (!App.SafeFileExists(xmlFile)) continue;
                        XDocument doc = XDocument.Load(xmlFile);
                        List<XElement> lost = doc.Descendants("mail")
                            .Where(m => m.Element("File") == null || !App.SafeFileExists(fPath + "files\\" + m.Element("File").Value)).ToList();
                        if (lost.Count == 0) continue;
                        foreach (XElement m in lost) m.Remove();
                        doc.Save(xmlFile);
                    }
                    catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №2606:   " + ex.Message); }
                }
                try
                {
                    string inbox = App.getMailFolderPath("inbox", mbx, false);
                    string tm = App.AddSlashPath(inbox) + "TM\\";
                    if (inbox.Length > 0 && Directory.Exists(tm))
                        foreach (string f in Directory.GetFiles(tm))
                            if (new FileInfo(f).Length == 0) App.WaitForDeleteFile(f);
                }
                catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №2607:   " + ex.Message); }
            }
        }

        #endregion

        #region Непрочитанные письма

        /// <summary>
        /// Counts unread letters (Read containing "false") in messages.xml of every folder of the
        /// mailbox, or of all mailboxes for "", and shows the count after the folder name in bold.
        /// A mailbox item shows the count of its inbox. With App.ShowUnreads off the plain names
        /// are restored.
        /// </summary>
        public void ShowUnreads(string MbName)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action<string>(ShowUnreads), MbName);
                return;
            }
            if (isCalcUnreads) return;
            isCalcUnreads = true;
            try
            {
                foreach (RadTreeViewItem item in mailfolders.Items)
                    ShowUnreadsItem(item, MbName.ToLower());
            }
            catch (Exception ex)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №2608:   " + ex.Message);
            }
            isCalcUnreads = false;
        }

        private void ShowUnreadsItem(RadTreeViewItem item, string mb)
        {
            string box = item.Uid ?? "";
            string fld = item.Tag == null ? "" : item.Tag.ToString();
            if (box.Length > 0 && fld.Length > 0 && (mb.Length == 0 || box.ToLower() == mb))
            {
                bool isBox = item.ParentItem == null && fld.ToLower() == box.ToLower();
                int n = App.ShowUnreads ? CountUnreads(isBox ? "inbox" : fld, box) : 0;
                string name = item.HeaderStringFormat ?? "";
                item.Header = n > 0 ? name + " (" + n.ToString() + ")" : name;
                if (!isBox) item.FontWeight = n > 0 ? FontWeights.Bold : FontWeights.Normal;
            }
            foreach (object child in item.Items)
                if (child is RadTreeViewItem) ShowUnreadsItem((RadTreeViewItem)child, mb);
        }

        private int CountUnreads(string folder, string mailbox)
        {
            try
            {
                string xmlFile = App.AddSlashPath(App.getMailFolderPath(folder, mailbox, false)) + "messages.xml";
                if (!App.SafeFileExists(xmlFile)) return 0;
                return XDocument.Load(xmlFile).Descendants("mail")
                    .Count(m => m.Element("Read") != null && m.Element("Read").Value.ToLower().IndexOf("false") >= 0);
            }
            catch { return 0; }
        }

        #endregion

        #region Простое письмо в исходящие

        /// <summary>
        /// Queues a plain text letter from the mailbox in its outbox (quick reply, auto-reply, or
        /// with attachments the forwarding rule). Sending is left to the caller.
        /// </summary>
        public bool CreateSimpleMessage(string MbName, string Subject, string ToEmails, string Text, List<string> attachments = null)
        {
            try
            {
                string to = App.StringsToString(App.StrToEmails(ToEmails)).Replace(">", "").Replace("<", "").Replace(" ", "");
                if (MbName.Length == 0 || to.Length == 0) return false;
                string outFolder = App.AddSlashPath(App.getMailFolderPath("outbox", MbName));
                string outFiles = outFolder + "files\\";
                if (!Directory.Exists(outFiles)) Directory.CreateDirectory(outFiles);
                if (!Directory.Exists(outFiles)) return false;
                string fileName = outFiles + App.SetNumExt(outFiles, "M_tdm");
                return NewMail.CreateEmail(fileName, outFolder + "messages.xml", App.NewMailEncoding, Subject, Text, Text, "",
                                           attachments ?? new List<string>(), new List<string>(), "", MbName, "", "", "", to, "", "",
                                           "none", "", "Normal", "false", false, false, false);
            }
            catch (Exception ex)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №2609:   " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Sends the outbox of the mailbox now, or after the running session.
        /// </summary>
        private void QueueOutboxSend(string MbName)
        {
            if (Connecting)
            {
                if (!RepeatTransportSendMB.Any(m => m.ToLower() == MbName.ToLower())) RepeatTransportSendMB.Add(MbName);
            }
            else if (!App.OfflineMode)
            {
                SendFromOutbox(MbName);
            }
        }

        #endregion

        #region Разбор писем

        /// <summary>
        /// Stores letters into a folder of a mailbox. TmPath is either a folder (the TM folder of
        /// received letters, or a folder being imported; only CurrentFile when given) or one
        /// letter file. Each letter is copied as files\M_rdm.NNN under InPath and gets an entry in
        /// InPath\messages.xml with the fields the mail list reads. Received letters (isReceiving)
        /// go through the spam list, delivery notices (to "confirms") and the mailbox's sorting
        /// rules; new letters (isNewEMail) are unread, counted for the notice and answered with a
        /// delivery receipt when one is asked for. Letters taken from a folder are removed there
        /// unless KeepSourceFiles; a single file given by path is never removed.
        /// With an empty InPath only TmPath is read and its fields are left in the Ext* fields.
        /// Returns the number of letters stored.
        /// </summary>
        public int ParseMessages(string MbName, string InPath, string TmPath, string CurrentFile, bool isNewEMail, bool isReceiving,
                                 bool KeepSourceFiles, bool ShowProgress)
        {
            if (InPath.Length == 0)
            {
                string imp, receipt;
                bool notice;
                return ReadMailFields(TmPath, false, out imp, out receipt, out notice) ? 1 : 0;
            }
            if (parseRunning || MbName.Length == 0) return 0;
            parseRunning = true;
            int stored = 0;
            List<string> files = new List<string>();
            bool fromFolder = false;
            try
            {
                if (Directory.Exists(TmPath))
                {
                    fromFolder = true;
                    if (CurrentFile.Length > 0) files.Add(App.AddSlashPath(TmPath) + CurrentFile);
                    else files.AddRange(Directory.GetFiles(TmPath).OrderBy(f => File.GetCreationTime(f)));
                }
                else if (App.SafeFileExists(TmPath))
                {
                    files.Add(TmPath);
                }
            }
            catch (Exception ex)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №2610:   " + ex.Message);
            }

            List<RuleClass> rules = isReceiving ? LoadMailRules(MbName) : new List<RuleClass>();
            string inPath = App.AddSlashPath(InPath);
            bool needSend = false;
            int n = 0;
            foreach (string file in files)
            {
                n++;
                try
                {
                    if (ShowProgress && files.Count > 1)
                        App.Inform("Подождите...", "Обработка писем: " + n.ToString() + " из " + files.Count.ToString());
                    if (!App.SafeFileExists(file) || App.FileIsMime(file) != 1) continue;
                    string importance, receiptTo;
                    bool notice;
                    if (!ReadMailFields(file, isNewEMail, out importance, out receiptTo, out notice)) continue;

                    string read = isNewEMail ? "false" : "true";
                    if (ExtRead.IndexOf("_") > 0) read += ExtRead.Substring(ExtRead.IndexOf("_"));
                    string folder = isNewEMail || isReceiving ? "inbox" : "";
                    string destPath = inPath;
                    bool noSave = false;
                    List<RuleEvent> actions = new List<RuleEvent>();

                    if (isReceiving)
                    {
                        if (App.IsItSpam(ExtFrom) || (App.IsWhiteList && !isContactEmailExists(ExtFrom)))
                            folder = "junk";
                        else if (notice)
                            folder = "confirms";
                        else
                            actions = MatchMailRules(rules);
                        foreach (RuleEvent ev in actions)
                        {
                            if (ev.Event == 0 && ev.Value.Length > 0) folder = ev.Value;
                            else if (ev.Event == 6) folder = "deleted";
                            else if (ev.Event == 10) read = App.ChangeReadStatus(read, "true");
                            else if (ev.Event == 12) noSave = true;
                        }
                        if (folder != "inbox")
                        {
                            // A folder the mailbox does not have (a deleted target of a rule) keeps
                            // the letter in the inbox.
                            string fPath = App.getMailFolderPath(folder, MbName, true);
                            if (fPath.Length > 0) destPath = App.AddSlashPath(fPath);
                            else folder = "inbox";
                        }
                    }

                    string stFile = "";
                    if (!noSave)
                    {
                        stFile = StoreMailFile(file, destPath, fromFolder && !KeepSourceFiles, importance, read);
                        if (stFile.Length == 0) continue;
                        stored++;
                        if (isNewEMail && read.ToLower().IndexOf("false") >= 0)
                        {
                            NewMessages.Add(MailFromExt(importance, read, App.ExtractFileName(stFile), MbName, folder,
                                                        App.getMailFolderHeader(folder, MbName)));
                            _NewMessages++;
                            NewMessagesMBAdd(MbName);
                        }
                    }

                    foreach (RuleEvent ev in actions)
                        needSend |= RunMailRuleEvent(ev, MbName, folder, stFile.Length > 0 ? stFile : file, importance, read);

                    // ConfirmReceive asks (unless receipts go automatically) and sends the receipt itself.
                    if (isNewEMail && receiptTo.Length > 0 && folder != "junk")
                        ConfirmReceive(MbName, receiptTo, ExtSbj, ExtFrom);
                    if (isNewEMail && App.AutoSaveContactsIn && folder != "junk" && !notice)
                        NewContactsFromString(ExtFrom, App.AddressBookInbox, false, true, false);

                    if (fromFolder && !KeepSourceFiles) App.WaitForDeleteFile(file);
                }
                catch (Exception ex)
                {
                    if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №2611:   " + ex.Message);
                }
            }
            if (ShowProgress && files.Count > 1) App.InformHide();
            parseRunning = false;
            if (needSend) QueueOutboxSend(MbName);
            if (stored > 0)
            {
                try { ShowUnreads(MbName); }
                catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №2612:   " + ex.Message); }
            }
            return stored;
        }

        /// <summary>
        /// Reads the list fields of one letter into the Ext* fields. Returns false when the file is
        /// not a letter. notice is true for read and delivery notices (the program's own
        /// X-TypeMail ones and multipart/report); receiptTo is the address that asked for a
        /// delivery receipt; ExtCategories holds the address that asked for a read receipt, which
        /// MarkAsReadMailObj passes to ConfirmRead.
        /// </summary>
        internal bool ReadMailFields(string file, bool isNew, out string importance, out string receiptTo, out bool notice)
        {
            importance = "Normal";
            receiptTo = "";
            notice = false;
            ExtAtt = ""; ExtFrom = ""; ExtToAll = ""; ExtSbj = ""; ExtMsg = ""; ExtDate = ""; ExtReceived = ""; ExtSize = "";
            ExtCategories = ""; ExtFlag = ""; ExtCharset1 = ""; ExtCharset2 = ""; ExtField1 = ""; ExtField2 = ""; ExtRead = "";
            ExtHeader = "";
            if (file.Length == 0 || !App.SafeFileExists(file)) return false;
            Mail_Message msg = null;
            try
            {
                msg = App.OpenMailFile(file, false);
                if (msg == null || msg.Header == null) return false;
                ExtHeader = msg.Header.ToString();
                string header = ExtHeader.ToLower();
                if (header.Contains("x-priority: 1") || header.Contains("x-priority: 2") || header.Contains("importance: high")) importance = "High";
                else if (header.Contains("x-priority: 4") || header.Contains("x-priority: 5") || header.Contains("importance: low")) importance = "Low";

                ExtFrom = App.FromPunicode(App.UnprintableRemove(DecodeString(msg.From.ToString())));
                ExtToAll = App.FromPunicode(App.UnprintableRemove(string.Join(", ", msg.To.Concat(msg.Cc).Select(a => DecodeString(a.ToString())))));
                ExtSbj = App.UnprintableRemove(msg.Subject ?? "").Replace("\r", "").Replace("\n", "");
                // Without sender, recipients and subject the file is not taken for a letter.
                if ((ExtFrom + ExtToAll + ExtSbj).Trim().Length == 0)
                {
                    ExtFrom = ExtToAll = ExtSbj = ExtHeader = "";
                    return false;
                }

                string body = msg.BodyText;
                if (string.IsNullOrEmpty(body)) body = App.StripHTML(msg.BodyHtmlText ?? "");
                ExtMsg = App.SmartPreviewMessage(body ?? "");

                string att = "\\";
                int i = 0;
                if (msg.Attachments != null)
                    foreach (var a in msg.Attachments) att += GetAttachName(a, (i++).ToString()) + "\\";
                ExtAtt = att;

                DateTime date;
                try { date = msg.Date; }
                catch { date = File.GetCreationTime(file); }
                ExtDate = App.DateTimeToStr(date);
                ExtReceived = isNew && App.ReceiveDateNow ? App.DateTimeToStr(DateTime.Now) : ExtDate;
                ExtSize = App.SizeToFSize(new FileInfo(file).Length.ToString());

                ExtRead = "true";
                if (header.Contains("application/pkcs7-mime") || header.Contains("application/x-pkcs7-mime")) ExtRead += "_crypt";
                else if (header.Contains("multipart/signed")) ExtRead += "_sign";

                ExtCategories = HeaderAddress(header, "disposition-notification-to:");
                if (ExtCategories.Length == 0) ExtCategories = HeaderAddress(header, "x-confirm-reading-to:");
                receiptTo = HeaderAddress(header, "x-confirm-receiving-to:");
                if (receiptTo.Length == 0) receiptTo = HeaderAddress(header, "return-receipt-to:");

                notice = header.Contains("x-typemail: confirm of") || header.Contains("multipart/report") ||
                         ExtSbj.IndexOf(App.Subject_Notification) == 0 || ExtSbj.IndexOf(App.Subject_Notification_Received) == 0;
                // A notice never asks for another notice, so two programs cannot answer each other.
                if (notice)
                {
                    ExtCategories = "";
                    receiptTo = "";
                }
                return true;
            }
            catch (Exception ex)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №2613:   " + ex.Message);
                return false;
            }
            finally
            {
                try { if (msg != null) msg.Dispose(); } catch { }
            }
        }

        /// <summary>
        /// A mail list row from the letter ReadMailFields left in the Ext* fields (the message text
        /// encoded as messages.xml keeps it; flag, charsets and extra fields empty).
        /// </summary>
        internal Mail MailFromExt(string importance, string read, string file, string mailBox, string folder, string folderHeader)
        {
            return new Mail(importance, read, ExtAtt, ExtFrom, ExtToAll, ExtSbj, App.EncodeString(ExtMsg), ExtReceived, ExtSize,
                            ExtCategories, "", "", "", "", "", file, mailBox, folder, folderHeader);
        }

        /// <summary>
        /// The first address in the value of a header line ("" when the header is absent).
        /// header is the lower-cased header block.
        /// </summary>
        private string HeaderAddress(string header, string name)
        {
            int p = header.StartsWith(name) ? 0 : header.IndexOf("\n" + name);
            if (p < 0) return "";
            if (p > 0) p++;
            string line = header.Substring(p + name.Length);
            int e = line.IndexOf("\n");
            if (e >= 0) line = line.Substring(0, e);
            string[] mails = App.StrToEmails(line.Trim());
            return mails.Length > 0 ? mails[0].Replace("<", "").Replace(">", "").Trim() : "";
        }

        /// <summary>
        /// Copies (or moves) the letter into destPath\files under a new number and appends its
        /// index entry. Returns the stored file, or "" on failure.
        /// </summary>
        private string StoreMailFile(string file, string destPath, bool move, string importance, string read)
        {
            string filesPath = destPath + "files\\";
            if (!Directory.Exists(filesPath)) Directory.CreateDirectory(filesPath);
            string target = filesPath + App.SetNumExt(filesPath, "M_rdm");
            if (move)
            {
                try { File.Move(file, target); }
                catch { File.Copy(file, target); }
            }
            else File.Copy(file, target);
            if (!App.SafeFileExists(target)) return "";

            XElement elm = MailFromExt(importance, read, App.ExtractFileName(target), "", "", "").ToElement();
            string xmlFile = destPath + "messages.xml";
            XDocument xdoc = null;
            try
            {
                if (App.SafeFileExists(xmlFile)) xdoc = XDocument.Load(xmlFile);
            }
            catch (Exception ex)
            {
                // An unreadable index is rebuilt from the letter files, which already hold this one.
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №2614:   " + ex.Message);
                App.WaitForDeleteFile(xmlFile);
                Mail.LoadMailList(destPath, "", "", "", false, true, false);
                // The rebuild read every letter into the Ext* fields; the caller goes on with this one's.
                string receiptTo;
                bool notice;
                ReadMailFields(target, read.ToLower().IndexOf("false") >= 0, out importance, out receiptTo, out notice);
                return target;
            }
            if (xdoc == null || xdoc.Element("folder") == null) xdoc = new XDocument(new XElement("folder"));
            xdoc.Element("folder").Add(elm);
            for (int t = 0; ; t++)
            {
                try { xdoc.Save(xmlFile); break; }
                catch
                {
                    if (t >= 20) throw;
                    System.Threading.Thread.Sleep(50);
                }
            }
            return target;
        }

        #endregion

        #region Правила сортировки

        /// <summary>
        /// Loads the enabled rules of the mailbox for incoming letters (Object 0) with their enabled
        /// actions from mailrules.xml / mailevents.xml, as dlgSorter and dlgRule write them. An
        /// empty list when the rules are switched off for the mailbox.
        /// </summary>
        private List<RuleClass> LoadMailRules(string MbName)
        {
            List<RuleClass> rules = new List<RuleClass>();
            try
            {
                string rulesFile = App.MailRulesFile(MbName);
                if (!App.isEnabledMailRules(MbName) || !App.SafeFileExists(rulesFile)) return rules;
                List<XElement> events = new List<XElement>();
                string eventsFile = App.MailEventsFile(MbName);
                if (App.SafeFileExists(eventsFile)) events = XDocument.Load(eventsFile).Descendants("event").ToList();
                Func<XElement, string, string> v = (x, n) => x.Element(n) == null ? "" : x.Element(n).Value;
                foreach (XElement r in XDocument.Load(rulesFile).Descendants("rule"))
                {
                    if (v(r, "Enabled").ToLower() == "false" || App.StrToInt(v(r, "Object"), 0) != 0) continue;
                    string cond = r.Element("Condition") != null ? v(r, "Condition") : v(r, "Сondition");
                    string id = v(r, "EventID");
                    List<RuleEvent> acts = events
                        .Where(e => v(e, "ID") == id && id.Length > 0 && v(e, "Enabled").ToLower() != "false")
                        .Select(e => new RuleEvent(true, App.StrToInt(v(e, "Event"), -1), v(e, "Value")))
                        .Where(e => e.Event >= 0).ToList();
                    rules.Add(new RuleClass(true, v(r, "Name"), 0, App.StrToInt(cond, 0), App.StrToInt(v(r, "SearchField"), 0),
                                            App.StrToInt(v(r, "SearchKind"), (int)TextSearchKind.PartialMatch), v(r, "SearchText"), acts));
                }
            }
            catch (Exception ex)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №2615:   " + ex.Message);
            }
            return rules;
        }

        /// <summary>
        /// Actions of the rules the letter in the Ext* fields matches, in rule order. SearchField
        /// follows App.CheckConditions: 0 any field, 1 subject, 2 text, 3 sender, 4 recipients,
        /// 5 attachment names, 6 date. Full match compares the whole field (or one of its
        /// addresses) ignoring case; "stop further sorting" (14) ends the list.
        /// </summary>
        private List<RuleEvent> MatchMailRules(List<RuleClass> rules)
        {
            List<RuleEvent> acts = new List<RuleEvent>();
            foreach (RuleClass rule in rules)
            {
                string text = rule.SearchText.Trim().ToLower();
                string[] fields;
                switch (rule.SearchField)
                {
                    case 1: fields = new[] { ExtSbj }; break;
                    case 2: fields = new[] { ExtMsg }; break;
                    case 3: fields = new[] { ExtFrom }; break;
                    case 4: fields = new[] { ExtToAll }; break;
                    case 5: fields = new[] { ExtAtt }; break;
                    case 6: fields = new[] { ExtDate }; break;
                    default: fields = new[] { ExtSbj, ExtMsg, ExtFrom, ExtToAll, ExtAtt }; break;
                }
                bool found = text.Length == 0;
                foreach (string f in fields)
                {
                    if (found) break;
                    string fl = (f ?? "").ToLower();
                    if (rule.SearchKind == (int)TextSearchKind.FullMatch)
                        found = fl.Trim() == text || App.StrToEmails(fl).Any(m => m.Replace("<", "").Replace(">", "").Trim() == text)
                                || fl.Split('\\').Any(a => a == text);
                    else
                        found = fl.IndexOf(text) >= 0;
                }
                if (rule.Condition == (int)TextCondition.NotExist) found = !found;
                if (!found) continue;
                bool stop = false;
                foreach (RuleEvent ev in rule.Events)
                {
                    acts.Add(ev);
                    if (ev.Event == 14) stop = true;
                }
                if (stop) break;
            }
            return acts;
        }

        /// <summary>
        /// Runs one action of a rule on a stored letter (storing actions were applied before).
        /// Returns true when a letter was put into the outbox.
        /// </summary>
        private bool RunMailRuleEvent(RuleEvent ev, string MbName, string folder, string file, string importance, string read)
        {
            string val = ev.Value ?? "";
            try
            {
                switch (ev.Event)
                {
                    case 1: // уведомление на экране
                        App.InformDialogue(val.Length > 0 ? val : "Новое письмо", ExtFrom + Environment.NewLine + ExtSbj, 15);
                        break;
                    case 2: // открыть письмо
                        OpenEmailFile(file, importance, read, ExtAtt, ExtFrom, ExtToAll, ExtSbj, ExtMsg, ExtReceived, ExtSize, ExtCategories, "",
                                      "", "", "", "", false, true, MbName, folder, true);
                        break;
                    case 3: // распечатать письмо
                        PrintEmailFile(file, ExtSbj, ExtFrom, ExtToAll, ExtReceived);
                        break;
                    case 4: // автоответчик
                        string replyTo = App.GetReplyAddress(file, ExtFrom);
                        return val.Length > 0 && CreateSimpleMessage(MbName, App.AddTagToSubject(ExtSbj, App.Tag_Re), replyTo, val);
                    case 5: // переслать письмо (вложением)
                        return ForwardAsAttachment(MbName, file, val);
                    case 7: // открыть в программе
                        if (val.Length > 0) Process.Start(val, "\"" + file + "\"");
                        break;
                    case 8: // извлечь вложения
                    case 15: // открыть вложения в программе
                        List<string> atts = SaveMailAttachments(file, ev.Event == 8 && val.Length > 0 ? val : App.TempPath);
                        if (ev.Event == 15 && val.Length > 0) foreach (string a in atts) Process.Start(val, "\"" + a + "\"");
                        break;
                    case 9: // сохранить контакт
                        NewContactsFromString(ExtFrom, App.AddressBookInbox, false, true, false);
                        break;
                    case 11: // очистить папку Удалённые
                        EmptyDeletedFolder(MbName);
                        break;
                    case 13: // перенаправить письмо
                        Mail m = MailFromExt(importance, read, file, MbName, folder, "");
                        return val.Length > 0 && App.RedirectOriginalMessage(m, val, false);
                }
            }
            catch (Exception ex)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №2616:   " + ex.Message);
            }
            return false;
        }

        /// <summary>Puts a letter with the received one attached into the outbox.</summary>
        private bool ForwardAsAttachment(string MbName, string file, string toEmails)
        {
            string to = App.StringsToString(App.StrToEmails(toEmails)).Replace(">", "").Replace("<", "").Replace(" ", "");
            if (to.Length == 0) return false;
            string att = App.AddSlashPath(App.TempPath) + App.SetNumNameFile(App.TempPath, App.StringToFilename(ExtSbj.Length > 0 ? ExtSbj : "message") + ".eml");
            File.Copy(file, att, true);
            string text = ExtFrom + Environment.NewLine + ExtReceived + Environment.NewLine + ExtSbj;
            bool ok = CreateSimpleMessage(MbName, App.AddTagToSubject(ExtSbj, App.Tag_Fw), toEmails, text, new List<string> { att });
            App.WaitForDeleteFile(att);
            return ok;
        }

        /// <summary>Writes the attachments of a letter into a folder; returns the files written.</summary>
        private List<string> SaveMailAttachments(string file, string folder)
        {
            List<string> saved = new List<string>();
            Mail_Message msg = App.OpenMailFile(file, false);
            if (msg == null) return saved;
            try
            {
                if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
                int i = 0;
                if (msg.Attachments != null)
                    foreach (var a in msg.Attachments)
                    {
                        string name = GetAttachName(a, (i++).ToString());
                        string path = App.AddSlashPath(folder) + App.SetNumNameFile(folder, name);
                        App.MimeBodyToFile(a.Body, path);
                        if (App.SafeFileExists(path)) saved.Add(path);
                    }
            }
            finally
            {
                msg.Dispose();
            }
            return saved;
        }

        #endregion
    }
}
