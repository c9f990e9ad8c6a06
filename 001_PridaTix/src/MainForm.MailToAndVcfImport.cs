/*
 * Turns a mailto command line passed on from another running copy of the program into a new
 * outgoing message, and handles several toolbar and menu actions of the main window. ImportVcf
 * reads vCard files and their companion certificates into the address book, and
 * SendContactsByEmail does the reverse by exporting contacts to a .vcf attachment. The printing
 * methods extract a stored message into the temporary mail folder and then print its body and
 * attachments. StopTransport closes a send/receive session: it pulls inbox messages out of each
 * root mailbox, reloads the visible folder, resets the session flags and may start a follow-up
 * session. The remaining handlers import and export .eml files, open the search dialogue for a
 * contact or sender, and expand or collapse the folder tree.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using HtmlAgilityPack;
using Telerik.Windows.Controls;
using Telerik.Windows.DragDrop;
using DP_Contacts;
using System.Windows.Forms.Integration;

namespace PridaTix
{
    public partial class MainForm : Window
    {
        //
        // ВЫЗОВ ИЗ ДРУГОГО ЭКЗЕМПЛЯРА ПРИЛОЖЕНИЯ
        //

        public bool RunMailToCommand(string inCmdLine) {
            // Первый найденный параметр следует трактовать как mailto
            try {
                // The tag test runs on a lower-cased copy of the command line, so an upper-case or
                // mixed-case prefix in the incoming text is still found. Without the tag the
                // method does nothing and returns false.
                if(inCmdLine.ToLower().IndexOf(App.TagMailto) >= 0) {
		        string uPrf = System.Environment.GetEnvironmentVariable("USERPROFILE");
                    string tPath = System.IO.Path.GetTempPath();
                    try { tPath = tPath.Substring(uPrf.Length); } catch { tPath = ""; }
		    string mailto = inCmdLine;
                    if(mailto.Length > 0) {
                        int indTag = mailto.ToLower().IndexOf(App.TagMailto);
                        // Everything up to and including the mailto tag is dropped, so the loop
                        // only sees the address and query part.
                        if(indTag >= 0) mailto = mailto.Remove(0, indTag + App.TagMailto.Length);
                        if(indTag >= 0 && mailto.Length > 0) {
                            string mFld = "", mTo = "", mCc = "", mBcc = "", sbj = "";
                            List<string> bod = new List<string>();
                            List<string> fils = new List<string>();
                            // Text before the first "?" has no key, so the parser starts in the
                            // "to" field.
                            string curTag = "to";
                            for(int i = 0; i < mailto.Length; i++) {
                                try {
                                    string s = mailto.Substring(i, 1);
                                    // An "=" is taken as a key separator only when the collected
                                    // text is one of the known keys. Otherwise it stays part of
                                    // the value, so "body=x=y" gives the body "x=y".
                                    if(s == "=" && mFld.Length > 0) {
                                        string tg = mFld.ToLower();
                                        if(tg == "subject" || tg == "to" || tg == "cc" || tg == "bcc" || tg == "body" || tg == "file" || tg == "attachment" || 
                                           tg == "attach" || tg == "folder" || tg == "directory") {
                                            curTag = tg;
                                            mFld = "";
                                            continue;
                                        }
                                    }
                                    // The last character of the string also flushes the field, so
                                    // a value with no closing separator is still saved.
                                    if(s == "?" || s == "&" || i == mailto.Length - 1) {
                                        try {
                                            if(i == mailto.Length - 1 && s != "?" && s != "&") mFld += s;
                                            // Values are URL-decoded with the program's new-mail
                                            // encoding before they are stored.
                                            string mCont = App.RemoveSpaces(HttpUtility.UrlDecode(mFld, App.NewMailEncoding));
                                            if(curTag == "subject") sbj = App.AddToString(sbj, mCont, " ");
                                            if(curTag == "to") mTo = App.AddToString(mTo, mCont, ", ");
                                            if(curTag == "cc") mCc = App.AddToString(mCc, mCont, ", ");
                                            if(curTag == "bcc") mBcc = App.AddToString(mBcc, mCont, ", ");
                                            if(curTag == "body") bod.Add(mCont);
                                            // File and folder keys are handled only when the value
                                            // is not empty. The To, Cc, Bcc and subject fields
                                            // above are filled even for empty values.
                                            if(mFld.Length > 0) {
                                                if(curTag == "file" || curTag == "attachment" || curTag == "attach" 
                                                || curTag == "folder" || curTag == "directory") {
                                                    bool fExists = (curTag == "file" || curTag == "attachment" || curTag == "attach") && App.SafeFileExists(mCont)
                                                                || (curTag == "folder" || curTag == "directory") && Directory.Exists(mCont);
                                                    // If the path does not exist as given, it is rebuilt
                                                    // under the current profile. For example,
                                                    // D:\Users\other\AppData\Local\Temp\x.txt becomes
                                                    // the current profile plus
                                                    // \AppData\Local\Temp\x.txt. A match at index 0 is
                                                    // not remapped, because sInd must be greater than 0.
                                                    if(!fExists && tPath != "") {
                                                        int sInd = mCont.ToLower().IndexOf(tPath.ToLower());
                                                        if(sInd > 0) {
                                                            mCont = uPrf + mCont.Substring(sInd);
                                                            fExists = (curTag == "file" || curTag == "attachment" || curTag == "attach") && App.SafeFileExists(mCont)
                                                                   || (curTag == "folder" || curTag == "directory") && Directory.Exists(mCont);
                                                        }
                                                    }
                                                    if(fExists) {
                                                        // Compares the file's folder with App.TempPath after
                                                        // removing slashes and spaces and lower-casing both.
                                                        // A match marks a temporary file that may be deleted
                                                        // once its content has been used.
                                                        bool isAttsFile = App.ExtractFilePath(mCont).Replace("\\", "").Replace("/", "").Replace(" ", "").ToLower()
                                                                       == App.TempPath.Replace("\\", "").Replace("/", "").Replace(" ", "").ToLower();
                                                        // When the editor is in HTML mode, an .htm or .html
                                                        // file becomes part of the message body instead of
                                                        // an attachment.
                                                        if(App.MailEditor.ToLower() == "html" && (App.ExtractFileExt(mCont.ToLower()) == ".htm" || App.ExtractFileExt(mCont.ToLower()) == ".html")) {
                                                            string fCont = App.SmartHtml(App.ReplaceBaseRefInHtml(App.TextFromFile(mCont)));
                                                            bod.Add(fCont);
                                                            if(isAttsFile) App.WaitForDeleteFile(mCont);
                                                        } else if(isAttsFile && App.ExtractFileExt(mCont.ToLower()) == ".dio" && App.ExtractFileNameWithoutExt(mCont.ToLower()).IndexOf("attlist") >= 0) {
                                                            string line;
                                                            using(StreamReader rf = new StreamReader(mCont, App.getFileEncoding(mCont))) {
                                                            while((line = rf.ReadLine()) != null) {
                                                                if(line.Length > 0) {
                                                                    if(!(App.SafeFileExists(line) || Directory.Exists(line)) && tPath != "") {
                                                                        int sInd = line.ToLower().IndexOf(tPath.ToLower());
                                                                        if(sInd > 0) {
                                                                            line = uPrf + line.Substring(sInd);
                                                                        }
                                                                    }
                                                                    // Each line is tested after remapping, so a line whose
                                                                    // path is missing is not added to fils.
                                                                    if(App.SafeFileExists(line) || Directory.Exists(line)) {
                                                                        // In HTML mode, HTML files named in the list are
                                                                        // also merged into the body. A temporary one is
                                                                        // deleted, and continue stops it from also being
                                                                        // attached.
                                                                        if(App.MailEditor.ToLower() == "html") {
                                                                            if(App.ExtractFileExt(line.ToLower()) == ".htm" || App.ExtractFileExt(line.ToLower()) == ".html") {
                                                                                string fCont = App.SmartHtml(App.ReplaceBaseRefInHtml(App.TextFromFile(line)));
                                                                                bod.Add(fCont);
                                                                                if(App.ExtractFilePath(line).Replace("\\", "").Replace("/", "").Replace(" ", "").ToLower()
                                                                                == App.TempPath.Replace("\\", "").Replace("/", "").Replace(" ", "").ToLower()) App.WaitForDeleteFile(line);
                                                                                continue;
                                                                            }
                                                                        }
                                                                        fils.Add(line);
                                                                    }
                                                                }
                                                            }
                                                            rf.Close();
                                                            rf.Dispose();
                                                            }
                                                            // The list file is deleted after it has been read,
                                                            // whether or not any of its entries were used.
                                                            App.WaitForDeleteFile(mCont);
                                                        } else {
                                                            // Any other existing file or folder, including an
                                                            // HTML file when the editor is not in HTML mode, is
                                                            // attached as it is.
                                                            fils.Add(mCont);
                                                        }
                                                    }
                                                }
                                            }
                                        } catch(Exception e) { if(App.DebugMode) App.DebugMsg("СОБЫТИЕ №1381:   " + e.Message); }
                                        // After each flush the key is cleared. Text that follows
                                        // without a recognised "key=" goes to no field and is
                                        // dropped.
                                        mFld = ""; curTag = "";
                                    } else mFld += s;
                                } catch(Exception e) { if(App.DebugMode) App.DebugMsg("СОБЫТИЕ №1382:   " + e.Message); }
                            }
                            // A message is created only if at least one field, body part or
                            // attachment was collected.
                            if(mTo.Length > 0 || mCc.Length > 0 || mBcc.Length > 0 || sbj.Length > 0 || bod.Count > 0 || fils.Count > 0) {
                                // String.Replace is case-sensitive, so each protected-view marker
                                // is listed in every casing that should be removed from the
                                // subject.
                                sbj = App.RemoveSpaces(sbj.Replace("[Режим ограниченной функциональности]", "").Replace("[Reduced Functionality Mode]", "")
                                .Replace("(Режим ограниченной функциональности)", "").Replace("(Reduced Functionality Mode)", "").Replace("(Protected View)", "")
                                .Replace("(Защищенный просмотр)", "").Replace("[режим ограниченной функциональности]", "").Replace("[reduced functionality mode]", "")
                                .Replace("(режим ограниченной функциональности)", "").Replace("(reduced functionality mode)", "").Replace("(protected view)", "")
                                .Replace("(защищенный просмотр)", ""));
                                // Returns true only when CreateMessageWithContent reports success.
                                // Every other path, including exceptions caught below, ends in
                                // false.
                                if(CreateMessageWithContent("", "content", App.myMailBoxName, sbj, fils, false, mTo, mCc, mBcc, bod, sbj, "", "", "", 
                                                            App.DateToStr(DateTime.Now), mTo, "", false, true)) return true;
                            }
                        }
                    }
                }
            } catch(Exception e) { if(App.DebugMode) App.DebugMsg("СОБЫТИЕ №1383:   " + e.Message); }
            return false;
        }

        //
        // КНОПКИ НА ДОПОЛНИТЕЛЬНОЙ ПАНЕЛИ
        //

        private void _OnImportVcf(object sender, RoutedEventArgs e) {
            // An empty file name makes ImportVcf show the file-open dialog.
            ImportVcf("");
        }

        // ПРОЦЕДУРА ИМПОРТА ПОЛЬЗОВАТЕЛЕЙ В АДРЕСНУЮ КНИГУ (ВНЕШНИЙ ИНТЕРФЕЙС)
        public void ImportVcf(string fileVCF) {
            List<string> fileList = new List<string>();
            // A given file that exists is imported directly. Otherwise the user picks one or more
            // .vcf files, and cancelling returns without any message.
            if(fileVCF.Length > 0 && App.SafeFileExists(fileVCF)) {
                fileList.Add(fileVCF);
            } else {
                fileList = App.dlgOpenFileNames(new WindowInteropHelper(this).Handle, "", "Визитные карточки (*.vcf)|*.vcf");
                if(fileList.Count() == 0) return;
            }
	        int n = 0;
            App.Inform("Подождите...", "Выполняется импорт контактов...");
            try {
                if(fileList != null && fileList.Count > 0) {
                    // импортируем ключи со всех визиток разом
                    string uPath = App.ExtractFilePath(fileList[0]);
                    // Keys are imported once, from the folder of the first file only.
                    ImportKeysSST(uPath);
                }
                foreach(string f in fileList) {
                    // считываем данные из vCard
                    if(f.Length > 0 && App.SafeFileExists(f)) {
                        //   импортируем сертификат
                        string certFile = App.AddSlashPath(App.ExtractFilePath(f)) + App.ExtractFileNameWithoutExt(f) + ".cer";
                        if(App.SafeFileExists(certFile)) {
                            try {
                                // The crypto log is cleared before each certificate build so that
                                // only this import is recorded.
                                DP_Crypto.FactorClass.Logs.log.Clear();
                                if(factor.buildid(certFile).Length > 0) { var impContact = factor.ImpContact; }
                                SaveToCryptLog("ИМПОРТ СЕРТИФИКАТА ИЗ ФАЙЛА: " + App.ExtractFileName(certFile), EventLogEntryType.Information);
                            }
                            catch(Exception e) { if(App.DebugMode) App.DebugMsg("СОБЫТИЕ №1386:   " + e.Message); }
                        }
                        //  импортируем данные контакта из vCard
                        using(StreamReader fRead = new StreamReader(f, App.getFileEncoding(f))) {
                            // One .vcf file may hold several cards, and each becomes a Contact in
                            // the returned collection.
                            ICollection<DP_Contacts.Contact> contactCollectionFromStream = DP_Contacts.Contact.CreateFromVCard(fRead);
                            try {
                                foreach(DP_Contacts.Contact contact in contactCollectionFromStream) {
                                    try {
                                        // A contact is added only when its default e-mail address
                                        // is not already known. n counts the contacts added, and
                                        // that count drives the post-processing and the final
                                        // report.
                                        if(isNewContact(contact.EmailAddresses.Default.Address)) {
                                            _contactManager.AddContact(contact);          // Добавление контакта
                                            CertToDuplicates(contact);                    // Добавление сертификата адресату
                                            n++;
                                        }
                                    }
                                    catch(Exception e) { if(App.DebugMode) App.DebugMsg("СОБЫТИЕ №1387:   " + e.Message); }
                                }
                            }
                            finally {
                                // The finally block disposes every parsed contact, including those
                                // not added, even if the loop above fails.
                                foreach(DP_Contacts.Contact contact in contactCollectionFromStream) contact.Dispose();
                            }
                            fRead.Dispose();
                        }
                    }
                }
                // The post-processing pass runs only when at least one contact was added. It then
                // covers the whole address book, not just the new entries.
                if(n > 0) {   // если добавляли новые контакты
                    try {
                        if(_contactManager == null) OpenAddressBook();
                        // пройдем по полученным контактам и проверим, не задваиваем ли строки в обеих адресных книгах
                        foreach(DP_Contacts.Contact contact in _contactManager.GetContactCollection()) {
                            ContactInfo cData = new ContactInfo(contact);
                            string cID = cData.CertID.Number;
                            bool certExists = cID.Length > 0 && factor.CertExists(cID);
                            // A certificate number that the crypto store does not know is cleared
                            // and written back, so contacts never point at a missing certificate.
                            if(cID.Length > 0 && !certExists) {
                                cData.CertID.Number = "";
                                cData.SaveToSource();
                                contact.CommitChanges();
                            }
                            ToAllContacts(contact);
                            // Certificates are copied to duplicate entries only for contacts whose
                            // certificate exists.
                            if(certExists) CertToDuplicates(contact);
                        }
                    }
                    catch(Exception e) { if(App.DebugMode) App.DebugMsg("СОБЫТИЕ №1388:   " + e.Message); }
                }
            } catch(Exception e) { if(App.DebugMode) App.DebugMsg("СОБЫТИЕ №1389:   " + e.Message); }
            App.InformHide();
            // The result message is shown for every run that got a file list, even when n is 0.
            if(fileList.Count() > 0) ImportFinallyMessage(n);
        }

        // ОТПРАВИТЬ ВСЕ ПОЛЬЗОВАТЕЛИ
        private void SendContactsByEmail(object sender, RoutedEventArgs e) {
            try {
                string dlgHead = "Отправка контактов по электронной почте";
                // Sending goes ahead if there is a selection or the panel has any items at all.
                if(_contactPanel.SelectedItems.Count == 0 && _contactPanel.Items.Count == 0) {
                    App.InformDialogue(dlgHead, "Выберите контакты для отправки по электронной почте!");
                    return;
                }
                string dlgText1 = "Контакты";
                string dlgText2 = "Контакты";
                string dlgText3 = "Введите название группы контактов";
                // Singular wording is used when exactly one contact is selected or the panel holds
                // exactly one item.
                if(_contactPanel.SelectedItems.Count == 1 || _contactPanel.Items.Count == 1) {
                    dlgText2 = "Контакт";
                    dlgHead = "Отправка контакта по электронной почте";
                    dlgText3 = "Введите название контакта";
                }
                // dlgText1 keeps the noun for the message text, and dlgText2 is reused as the
                // default name offered in the dialogue.
                dlgText1 = dlgText2;
                if(_contactPanel.SelectedItems.Count == 1) dlgText2 = ((Contact)_contactPanel.SelectedItems[0]).Names.Default.FormattedName;
                else if(_contactPanel.Items.Count == 1) dlgText2 = ((Contact)_contactPanel.Items[0]).Names.Default.FormattedName;
                // Both the suggested name and the entered name go through StringToFilename because
                // the result becomes a file name. An empty result means the user cancelled.
                dlgText2 = App.StringToFilename(App.InputDialogue(dlgHead, dlgText3 + ":", App.StringToFilename(dlgText2)));
                if(dlgText2.Length > 0) {
                    // SetNumNameFile picks a name not yet used in the temp folder, and any file
                    // with that name is deleted before export.
                    string vcfFile = App.TempPath + App.SetNumNameFile(App.TempPath, dlgText2 + ".vcf");
                    string keyFile = App.TempPath + "keys.sst";
                    App.WaitForDeleteFile(vcfFile);
                    ExportVcf("vcf", vcfFile, false);
                    if(App.SafeFileExists(vcfFile)) {
                        try {
                            List<string> filesAtt = new List<string>();
                            filesAtt.Add(vcfFile);
                            // keys.sst from the temp folder is attached only if it exists at this
                            // point.
                            if(App.SafeFileExists(keyFile)) filesAtt.Add(keyFile);
                            List<string> cont = new List<string>();
                            cont.Add("Во вложении " + dlgText1.ToLower() + " «" + dlgText2 + "» в формате vCard (vcf).");
                            CreateMessageWithContent("", "content", App.myMailBoxName, dlgText2, filesAtt, false, "", "", "", cont, dlgText2, "", "", "", 
                                                               App.DateToStr(DateTime.Now), "", "", false, true);
                        } catch { App.WaitForDeleteFile(vcfFile); }
                    }
                }
            }
            catch(Exception err) { if(App.DebugMode) App.DebugMsg("СОБЫТИЕ №1396:   " + err.Message); }
        }

        //
        // ПЕЧАТЬ ФАЙЛА ПИСЬМА
        //

        public void PrintEmailFile(string file, string mySubject, string myFrom, string myTo, string myReceived) { PrintEmailFile(file, mySubject, myFrom, myTo, myReceived, ""); }

        /// <summary>
        /// Extracts the message into the temporary mail folder in preview mode, prints the body if
        /// one was extracted, and then prints each attachment listed in AttsOpenMail.
        /// </summary>
        public void PrintEmailFile(string file, string mySubject, string myFrom, string myTo, string myReceived, string myMessage) {
            // печать файла письма
            try {
                if(App.SafeFileExists(file)) {
                    string tmpPath = App.TempMailPath;
                    // extEditMode is set before extraction, as in PrintAttsForPreview.
                    extEditMode = true;
                        if(ExtractEmail(file, tmpPath, "preview", false, myMessage)) {
                        if(App.SafeFileExists(tmpPath + "body.txt") || App.SafeFileExists(tmpPath + "body.html")) {
                            // The body is skipped when the subject asks for attachments only, in
                            // Russian or English wording. The attachments are still printed below.
                            if(mySubject.ToLower().IndexOf("печать вложен") < 0 && mySubject.ToLower().IndexOf("print attach") < 0 && mySubject.ToLower().IndexOf("печатать вложен") < 0
                            && mySubject.ToLower().IndexOf("печатать только вложен") < 0) App.PrintHtml(App.PrintableMailFile(tmpPath, mySubject, myFrom, myTo, myReceived));
                        }
                        if(AttsOpenMail.Count > 0) foreach(string at in AttsOpenMail) {
                            // Only attachments that exist on disk and whose names
                            // App.isFilePrintable accepts are sent to the printer.
                            if(App.SafeFileExists(at) && App.isFilePrintable(App.ExtractFileName(at))) App.PrintFile(at);
                        }
                    }
                }
            }
            catch(Exception e) { if(App.DebugMode) App.DebugMsg("СОБЫТИЕ №1397:   " + e.Message); }
        }

        // ПЕЧАТЬ ВЛОЖЕНИЙ ПИСЬМА
        private void PrintAttsForPreview() {
            try {
                // Walks the attachment panel and handles only button controls, found by comparing
                // their lower-cased ToString text.
                if(AttListContent.Children.Count > 0) foreach(object control in AttListContent.Children) {
                    if(control.ToString().ToLower() == "system.windows.controls.button") {
                        Button bt = (Button)control;
                        string uidType = bt.Tag.ToString();
                        // An empty Tag means the button carries no attachment. The button's Uid
                        // holds the attachment file name inside the temp mail folder.
                        if(uidType.Length > 0) {
                            string oFile = App.AddSlashPath(App.TempMailPath) + bt.Uid;
                            extEditMode = true;         // не читать первоначальный файл, т.к. работаем с внешним приложением 
                            // Any earlier copy with the same name is removed and the whole current
                            // message is extracted again, then the file is re-checked.
                            App.WaitForDeleteFile(oFile); ExtractEmail(App.getMailFolderPath(myMailObj.Folder, myMailObj.MailBox, false) + "\\files\\" + myMailObj.File,
                                                                                                                          App.TempMailPath, "preview", true);
                            if(App.SafeFileExists(oFile) && App.isFilePrintable(bt.Uid)) App.PrintFile(oFile);
                        }
                    }
                }
            }
            catch(Exception e) { if(App.DebugMode) App.DebugMsg("СОБЫТИЕ №1398:   " + e.Message); }
        }

        //
        // АВТОМАТИЧЕСКОЕ И ПРИНУДИТЕЛЬНОЕ ЗАВЕРШЕНИЕ СЕАНСА СВЯЗИ
        //

        public void StopTransport() { StopTransport(false); }

        /// <summary>
        /// When no session is running, the method only closes the window if that was requested.
        /// Otherwise it records diagnostics, hides the transport window, unpacks inbox messages,
        /// reloads the view, resets the session flags and then either closes, starts a repeat
        /// session or starts a queued send.
        /// </summary>
        public void StopTransport(bool BreakByUser) {
            App.InformHide();
            if(!Connecting) {
                if(CloseAfterStopTransport) Close();
                return;
            }
            bool usrInfo = App.ShowInfoBox;
            LastTLog = "";
            if(BreakByUser) {
                // A user break is logged only if one was already flagged and the session was not
                // broken otherwise. Both transport status strings are then cleared.
                if(isBreakByUser && !wasTranspBroken) DiagState("transp", 1, "Пользователь прервал сеанс связи " + App.DateTimeToStr(DateTime.Now));
                isBreakByUser = true;
                TRANSP_MB = "";
                TRANSP_LOG = "";
            } else TranspDiag();
            try {
                try { TranspTaskList.Clear(); }
                catch(Exception e) { if(App.DebugMode) App.DebugMsg("СОБЫТИЕ №1400:   " + e.Message); }
                // During Windows shutdown all window work, such as hiding forms and reloading
                // lists, is skipped.
                if(!App.winShutdown) {
                    try { transpForm.FadeHide(true); }
                    catch(Exception e) { if(App.DebugMode) App.DebugMsg("СОБЫТИЕ №1403:   " + e.Message); }
                    // The transport window is closed only when its close option is ticked and it
                    // was not opened by hand.
                    try { if(transpForm.CloseTranspForm.IsChecked == true && !transpForm.ManualOpened) transpForm.Close(); }
                    catch(Exception e) { if(App.DebugMode) App.DebugMsg("СОБЫТИЕ №1404:   " + e.Message); }
                }
                // Info boxes are allowed during inbox extraction only while the message list is
                // empty.
                bool sInfoBox = myListView.Items.Count == 0;
                App.ShowInfoBox = sInfoBox;
                try {
                    #region МЕТОД ТРАНСПОРТА
                    // метод транспорта 
                    if(!App.winShutdown) {
                        // ИЗВЛЕЧЕНИЕ ВХОДЯЩИХ ПИСЕМ ИЗ ОСНОВНЫХ ПОЧТОВЫХ ЯЩИКОВ
                        // это надо сделать в первую очередь, чтобы не плодились входящие сообщения
                        List<string> mboxList = new List<string>();
                        // Root tree items whose Uid equals their Tag are treated as mailboxes.
                        foreach(RadTreeViewItem mf in mailfolders.Items)
                            if(mf.ParentItem == null && mf.Uid == mf.Tag.ToString()) mboxList.Add(mf.Uid);
                        foreach(string mbx in mboxList) {
                            string tmpPath = App.getMailFolderPath("inbox", mbx, false);
                            ParseMessages(mbx, tmpPath, tmpPath + "TM\\", "", true, true);
                        }
                    }
                    #endregion
                }
                catch(Exception e) { if(App.DebugMode) App.DebugMsg("СОБЫТИЕ №1405:   " + e.Message); }
                try { TransportTimerStop(); }
                catch(Exception e) { if(App.DebugMode) App.DebugMsg("СОБЫТИЕ №1406:   " + e.Message); }
                try { CheckMailFiles(); }
                catch(Exception e) { if(App.DebugMode) App.DebugMsg("СОБЫТИЕ №1407:   " + e.Message); }
                if(!App.winShutdown) {
                    // Перезагрузим текущую папку
                    int selIndex = -1;
                    // The selected index and message are remembered so that the reload can restore
                    // the selection. If reading them fails, the selection is dropped.
                    try { selIndex = myListView.SelectedIndex; if(selIndex >= 0) LastViewEmail = myMailObj; } catch { selIndex = -1; }   // запомним выделенное письмо
                    bool vuInfoBox = App.ShowInfoBox;
                    App.ShowInfoBox = false;
                    try {
                        // Search folders and the standard folders are always reloaded. Other
                        // folders are reloaded only when the user's own mailbox appears in
                        // NewMessagesMB.
                        if(SF) LoadMailList((SelectedSearchFolder.Tag.ToString()), selIndex, false);
                        else if(XMLFolderName.ToLower() == "inbox" || XMLFolderName.ToLower() == "outbox" || XMLFolderName.ToLower() == "sent" || XMLFolderName.ToLower() == "confirms")
                            LoadMailList(XMLFolderName, selIndex, false);
                        else foreach(string nm in NewMessagesMB) if(nm.ToLower() == App.myMailBoxName.ToLower()) {
                            LoadMailList(XMLFolderName, selIndex, false);
                            break;
                        }
                    } catch(Exception e) { if(App.DebugMode) App.DebugMsg("СОБЫТИЕ №1409:   " + e.Message); }
                    try { ShowUnreads(""); } catch { }
                    App.ShowInfoBox = vuInfoBox;
                    SendReceiveTime = 0;
                    try { NotifyNewMail(); }
                    catch(Exception e) { if(App.DebugMode) App.DebugMsg("СОБЫТИЕ №1410:   " + e.Message); }
                }
                InitSelectedMail();
                App.ShowInfoBox = usrInfo;

                // The result file from the session is removed from the mail folder.
                try { if(App.SafeFileExists(App.MailFolderPath + xmlResName)) App.DeleteFile(App.MailFolderPath + xmlResName); }
                catch(Exception e) { if(App.DebugMode) App.DebugMsg("СОБЫТИЕ №1411:   " + e.Message); }
                // Session flags are reset before the possible close or follow-up session so that a
                // new session starts from a clean state.
                Connecting = false;
                TranspBreak = false;
                wasTranspBreak = false;
                wasTranspBroken = false;
                // The early returns below skip the shared tail of the method. This branch restores
                // ShowInfoBox itself, and the two follow-up branches call InitCrypt themselves.
                if(CloseAfterStopTransport) {
                    App.ShowInfoBox = usrInfo;
                    Close();
                    return;
                }
                // A repeated session runs a full send and receive unless the program is offline.
                if(RepeatTransportSession) {
                    RepeatTransportSession = false;
                    ManualSR = false;
                    InitCrypt();
                    if(!App.OfflineMode) SendReceive("", "");
                    return;
                }
		        // Only the first queued mailbox is taken. It is removed from the list and a
		        // send-only session is started for it, and the return ends the loop at once.
		        foreach(string depart in RepeatTransportSendMB) {
                    RepeatTransportSendMB.Remove(depart);
                    ManualSR = false;
                    InitCrypt();
			        SendReceive("", depart, "send");
                    return;
                }
                try { TranspTaskList.Clear(); }
                catch(Exception e) { if(App.DebugMode) App.DebugMsg("СОБЫТИЕ №1412:   " + e.Message); }
            }
            catch(Exception e) { if(App.DebugMode) App.DebugMsg("СОБЫТИЕ №1413:   " + e.Message); }
            App.ShowInfoBox = usrInfo;
            InitCrypt();
            App.InformHide();
        }

        //
        // МЕНЮ В DataControl
        //

        // ОТКРЫТИЕ ПАПКИ
        void mailfolders_PreviewMouseDown(object sender, MouseButtonEventArgs e) {
            // Новое нажатие левой или правой кнопки снимает защиту OpenFolder от повторного входа
            // (isSelItem), чтобы выбранная щелчком папка открылась.
            if(e.ChangedButton == MouseButton.Left || e.ChangedButton == MouseButton.Right) isSelItem = false;
        }

        // ИМПОРТ ПИСЕМ
        private void fldImportMessages_Click(object sender, Telerik.Windows.RadRoutedEventArgs e) {
            try {
                // Each selected file is parsed into the current folder of the user's own mailbox.
                // The list is reloaded only once, after all files are done.
                List<string> flArchiveNames = App.dlgOpenFileNames(new WindowInteropHelper(this).Handle, "", 
                                                             "EML-файлы писем (*.eml; *.mht)|*.eml;*.mht|Все файлы (*.*)|*.*");
                if(flArchiveNames.Count() == 0) return;
                int n = 0;
                foreach(string arFN in flArchiveNames) {
                    n++;
                    App.Inform("Подождите...", "Импорт\r\n" + n.ToString() + "-го письма из " + flArchiveNames.Count().ToString());
                    ParseMessages(App.myMailBoxName, App.getMailFolderPath(XMLFolderName, App.myMailBoxName), arFN, "", false, false);
                }
                LoadMailList(XMLFolderName);
                App.InformHide();
                App.InformDialogue("Импорт писем завершен!");
            } catch { App.InformDialogue("Внимание!", "Возникла ошибка при импорте писем!"); }
        }

        // ЭКСПОРТ ПИСЕМ
        private void fldExportMessages_Click(object sender, Telerik.Windows.RadRoutedEventArgs e) {
            try {
                if(myListView.Items.Count == 0) return;
                // The open-folder path setting is swapped so that the folder dialog starts at the
                // last save location. The chosen location is stored as the new save path, and the
                // open-folder setting is then restored.
                string pFolde = App.Path_Dialog_Open_Folder;
                App.Path_Dialog_Open_Folder = App.Path_Dialog_Save_Files;
                string exportFolder = App.dlgFolderPath(new WindowInteropHelper(this).Handle, "Путь для экспорта писем из папки") + "\\";
                App.Path_Dialog_Save_Files = App.Path_Dialog_Open_Folder;
                App.Path_Dialog_Open_Folder = pFolde;
                // A cancelled dialog leaves little more than the appended backslash, so a path
                // shorter than 3 characters ends the export.
                if(exportFolder.Length < 3) return;
                if(Directory.Exists(exportFolder) == false) Directory.CreateDirectory(exportFolder);
                if(Directory.Exists(exportFolder) == false) return;
                int itmsCount = myListView.Items.Count;
                int n = 0;
                if(itmsCount > 0) {
                    int p = 0;
                    string folder = "";
                    string lastFolder = "";
                    string lastMBox = "";
                    foreach(object item in myListView.ItemsSource) {
                        // Clicking the info window sets InfoClicked. The user is then asked to
                        // confirm, and a confirmed stop reports how many messages were exported so
                        // far.
                        if(App.InfoClicked) {
                            App.InfoClicked = false;
                            if(App.ConfirmDialogue("Вы уверены?", "Вы хотите прервать процесс?")) {
                                App.InformHide();
                                App.WarningDialogue(string.Format("Вы прервали процесс экспорта писем!\r\nЭкспортировано писем:  {0}", n));
                                return;
                            }
                        }
                        p++;
                        App.Inform("Подождите...", "Экспорт\r\n" + p.ToString() + "-го письма из " + myListView.Items.Count.ToString());
                        try {
                            Mail mf = (Mail)item;
                            // The folder path is worked out again only when the folder or mailbox
                            // changes from the previous message.
                            if(mf.Folder != lastFolder || mf.MailBox != lastMBox) {
                                lastFolder = mf.Folder;
                                lastMBox = mf.MailBox;
                                folder = App.getMailFolderPath(lastFolder, lastMBox) + "\\files\\";
                            }
                            if(!string.IsNullOrEmpty(folder)) {
                                string xmlFile = folder + mf.File;
                                // A message whose stored file is missing is skipped. It still
                                // counts in p but not in n, so the result is reported as
                                // incomplete.
                                if(!App.SafeFileExists(xmlFile)) continue;
                                string mailName = mf.From;
                                // For outgoing folders with a single recipient, the file is named
                                // after the recipient instead of the sender.
                                if(mf.Folder == "outbox" || mf.Folder == "sent" || mf.Folder == "drafts" ||
                                    mf.Folder == "sentconfirms") if(mf.To.IndexOf(",") < 0) mailName = mf.To;
                                try { if(mailName.IndexOf("@") >= 0) mailName = App.StrToEmails(mailName)[0]; } catch { }
                                string fileName = mailName + " - " + mf.Subject + " (" + mf.Received + ")";
                                fileName = fileName.Replace("<", "").Replace(">", "").Replace("*", "x").Replace("/", " ").Replace("\\", " ").Replace(":", " ");
                                fileName = App.SetNumName(exportFolder, App.StringToFilename(fileName.Replace(".", " ")), ".eml");
                                fileName = exportFolder + fileName;
                                App.WaitForDeleteFile(fileName);
                                if(!App.SafeFileExists(fileName)) File.Copy(xmlFile, fileName, true);
                                if(App.SafeFileExists(fileName)) n++;
                            }
                        } catch(Exception err) {
                            App.InformHide();
                            if(App.DebugMode) App.DebugMsg("СОБЫТИЕ №1416:   " + err.Message);
                            // Any copy error ends the whole export. A disk error message gets the
                            // target drive root added, followed by the count exported so far.
                            App.WarningDialogue(err.Message.Replace(" диске.", " диске " + System.IO.Path.GetPathRoot(exportFolder)));
                            App.WarningDialogue(string.Format("Экспорт писем был выполнен выполнен неполностью!\r\nКоличество экспортированных писем:  {0}", n));
                            return;
                        }
                    }
                }
                App.InformHide();
                // The export counts as complete only when every item in the list produced a file.
                string resInfo = n == itmsCount ? string.Format("Экспортировано писем:  {0}", n) :
                                                            string.Format("Выполнено не полностью!\r\nЭкспортировано писем:  {0} из {1}", n, itmsCount);
                App.InformDialogue("Экспорт писем завершен!", resInfo);
            } catch { App.InformDialogue("Внимание!", "Возникла ошибка при экспорте писем!"); }
        }

        private void mContactMails_Click(object sender, RoutedEventArgs e) {
            string email = "";
            try { 
                if(_contactPanel.SelectedItem != null) {
                    Contact ctItem = _contactPanel.SelectedItem as Contact;
                    // The contact's default address is used, and an empty string is passed when
                    // nothing suitable is selected. The search dialogue opens in both cases.
                    if(ctItem != null && ctItem.EmailAddresses != null && ctItem.EmailAddresses.Count > 0) email = ctItem.EmailAddresses.Default.Address;
                }
            }
            catch(Exception err) { if(App.DebugMode) App.DebugMsg("СОБЫТИЕ №1417:   " + err.Message); }
            App.SearchDialogue(email);
        }

        // ДЕЙСТВИЯ НАД ПИСЬМАМИ

        // Показать почту отправившего
        private void mFindMailsFrom_Click(object sender, System.Windows.RoutedEventArgs e) {
            string email = "";
            try { 
                if(myListView.SelectedItem != null) {
                    Mail mItem = myListView.SelectedItem as Mail;
                    // All addresses found in the sender field are joined, and angle brackets and
                    // spaces are removed.
                    if(mItem != null && mItem.From != null) email = App.StringsToString(App.StrToEmails(mItem.From)).Replace(">", "").Replace("<", "").Replace(" ", "");
                }
            }
            catch(Exception err) { if(App.DebugMode) App.DebugMsg("СОБЫТИЕ №1418:   " + err.Message); }
            App.SearchDialogue(email);
        }

        // РАЗВЕРНУТЬ ДЕРЕВО ПАПОК ПОЛНОСТЬЮ
        private void mbViewStyle1(object sender, Telerik.Windows.RadRoutedEventArgs e) {
            try { foreach(RadTreeViewItem i in mailfolders.Items) {
                    // Each root folder's expanded state is set to false before MailFolderExpand is
                    // called with that item.
                    i.IsExpanded = false;  // свернуть все папки
                    MailFolderExpand(i, e);
                }
            }
            catch(Exception err) { if(App.DebugMode) App.DebugMsg("СОБЫТИЕ №1419:   " + err.Message); }
        }

        // РАЗВЕРНУТЬ ПАПОК ПОЛНОСТЬЮ
        private void mbViewStyle2(object sender, Telerik.Windows.RadRoutedEventArgs e) {
            try { foreach(RadTreeViewItem i in mailfolders.Items) {
                    // Each root folder's expanded state is set to true before MailFolderExpand is
                    // called with that item.
                    i.IsExpanded = true;  // развернуть все папки
                    MailFolderExpand(i, e);
                }
            }
            catch(Exception err) { if(App.DebugMode) App.DebugMsg("СОБЫТИЕ №1420:   " + err.Message); }
        }
    }
}
