/*
 * Runs the mail transport and clears folders for the main window. Clearing the current folder
 * either empties its directory on disk or selects every listed message and moves it to the deleted
 * folder. A send/receive run goes in steps: the three-argument SendReceive sets the shared
 * Connecting flag, MakeTranspResFile writes one XML resource per eligible mailbox and adds a
 * matching item to transpForm.TaskList, and the single-argument SendReceive starts the task whose
 * 1-based index is in SRTask. Delivery goes either through the DP_* transport functions or through
 * a thread running SecureTransp. Any failure clears Connecting, which the three-argument
 * SendReceive then uses to tear down the transport form, timer and resource file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.IO;
using System.Threading;
using Telerik.Windows.Controls;
using System.Xml.Linq;
using System.Windows.Controls;
using System.Management;
using System.Security.Principal;
using System.Windows.Media.Imaging;

namespace PridaTix
{
    /// <summary>
    /// Транспортная функция
    /// </summary>
    public partial class MainForm
    {
        /// <summary>
        /// Clears the folder shown in myListView, or the open search folder when SF is set. The
        /// user first chooses between a full delete and a move to the deleted folder. A full delete
        /// empties the folder's directory. Any other outcome selects all rows and hands them to
        /// MoveSelectedMessages.
        /// </summary>
        private void DeleteAllMessages()
        {
            // When message deletion is locked, the deleted folder can never be cleared, so no
            // dialog is shown at all.
            if (App.LockDeleteMsgs && xmlFolderName.ToLower() == "deleted")
            {
                return;
            }
            try
            {
                // An empty list does nothing, and the wait banner is never shown.
                if (myListView.Items.Count > 0)
                {
                    string caption = "Удаление писем";
                    bool fullDelete = false;
                    // Inside the deleted folder, moving messages to that same folder would achieve
                    // nothing. The only real choice is to empty it, so a yes/no confirmation is
                    // enough.
                    if (!SF && xmlFolderName.ToLower() == "deleted")
                    {
                        if ((App.ks23 && App.LockDeleteMsgs) || !App.ConfirmDialogue(caption, "Вы хотите очистить папку с удаленными письмами?"))
                        {
                            return;
                        }
                        fullDelete = true;
                    }
                    else if (SF)
                    {
                        // A search folder holds results rather than a directory of its own, so
                        // fullDelete stays false and its messages are moved to the deleted folder.
                        // ContextItemSF supplies the folder name for the prompt, and a null value
                        // cancels the action.
                        if (ContextItemSF == null || !App.ConfirmDialogue("Удаление писем", "Вы действительно хотите удалить все письма из папки поиска «" + ContextItemSF.HeaderStringFormat + "»?"))
                        {
                            return;
                        }
                    }
                    else if (App.ks23 && App.LockDeleteMsgs)
                    {
                        // Under the lock the user gets no choice: messages are always moved, never
                        // deleted outright.
                        fullDelete = false;
                    }
                    else
                    {
                        // The attachment dialog is reused as a two-way choice. Its open button
                        // becomes "move", its save button becomes "delete", and the print button
                        // is hidden and made unclickable. The button pressed comes back in
                        // dlg.Tag, which starts out as an empty string.
                        dlgAttachOpen dlg = new dlgAttachOpen();
                        dlg.InternalView.Visibility = Visibility.Collapsed;
                        dlg.Tag = "";
                        dlg.Title = caption;
                        dlg.Message.Text = "Переместить письма в папку «" + App.getMailFolderHeader("deleted", App.myMailBoxName) + "»" + Environment.NewLine + "или полностью удалить?";
                        dlg.btnOpenCaption.Text = "Переместить";
                        dlg.btnSaveCaption.Text = "Удалить";
                        dlg.btnPrint.Visibility = Visibility.Hidden;
                        dlg.btnPrint.IsHitTestVisible = false;
                        dlg.AttImage.Source = new BitmapImage(new Uri("/graphics/delete128.png", UriKind.Relative));
                        App.PlaySound("dialogue");
                        // canTopInfo stays false only while the modal dialog is up. Both branches
                        // below set it back to true before doing anything else.
                        App.canTopInfo = false;
                        if (dlg.ShowDialog() == true)
                        {
                            App.canTopInfo = true;
                            // Only the "save" tag, which the relabelled delete button sets, means
                            // a full delete. Any other accepted result leaves fullDelete false, so
                            // the messages are moved.
                            if (dlg.Tag.ToString() == "save")
                            {
                                fullDelete = true;
                            }
                            // Close after ShowDialog can throw once the dialog has already closed
                            // itself. Such errors are only logged, and the chosen action goes
                            // ahead.
                            try
                            {
                                dlg.Close();
                            }
                            catch (Exception ex)
                            {
                                if (App.DebugMode)
                                {
                                    App.DebugMsg("СОБЫТИЕ №1421:   " + ex.Message);
                                }
                            }
                        }
                        else
                        {
                            App.canTopInfo = true;
                            try
                            {
                                dlg.Close();
                            }
                            catch (Exception ex)
                            {
                                if (App.DebugMode)
                                {
                                    App.DebugMsg("СОБЫТИЕ №1422:   " + ex.Message);
                                }
                            }
                            // A dialog dismissed without a true result cancels the whole
                            // operation.
                            return;
                        }
                    }
                    // canrefresh is lowered for the whole bulk operation, presumably so list
                    // refreshes don't run once per message. It is raised again on every path that
                    // gets past this point.
                    canrefresh = false;
                    try
                    {
                        App.Inform("Подождите...", "Выполняется " + caption.ToLower() + "...");
                        // A full delete empties the directory directly instead of moving messages.
                        // The lock test repeats the earlier one, so a locked setup always falls
                        // through to the move path.
                        if (!SF && fullDelete)
                        {
                            if (!App.ks23 || !App.LockDeleteMsgs)
                            {
                                string folderPath = App.getMailFolderPath(xmlFolderName, App.myMailBoxName, false);
                                // If getMailFolderPath returns an empty string, there is no
                                // directory to empty. The code then falls through to the
                                // select-all move below.
                                if (folderPath.Length > 0)
                                {
                                    App.EmptyFolder(folderPath, false);
                                    // After the files are gone, the unread counters are
                                    // recalculated and the list is rebuilt with canrefresh already
                                    // true. Otherwise RefreshMailList would be blocked.
                                    ShowUnreads("");
                                    canrefresh = true;
                                    RefreshMailList(XMLFolderName, true);
                                    App.InformHide();
                                    // This early return hides the wait banner itself, because the
                                    // App.InformHide call at the end of the method is never
                                    // reached.
                                    return;
                                }
                            }
                        }
                        // canPreview is turned off before SelectAll so that changing the selection
                        // doesn't load each message into the preview pane.
                        canPreview = false;
                        myListView.SelectAll();
                        // The preview is hidden only when several rows were selected. With a
                        // single message the pane is left as it is.
                        if (myListView.Items.Count > 1)
                        {
                            PreviewHide();
                        }
                        // Moves every selected message to the "deleted" folder. In a search folder
                        // this is the only way messages are removed.
                        MoveSelectedMessages("deleted", null, false);
                    }
                    catch (Exception ex)
                    {
                        if (App.DebugMode)
                        {
                            App.DebugMsg("СОБЫТИЕ №1423:   " + ex.Message);
                        }
                    }
                    // Both flags are restored even when the move threw, because the catch above
                    // only logs.
                    canPreview = true;
                    canrefresh = true;
                }
            }
            catch { }
            // Reached after a normal move or after any swallowed exception. It clears the banner
            // shown before the delete started.
            App.InformHide();
        }

        /// <summary>
        /// Empties the deleted folder of the given mailbox and refreshes whatever view might be
        /// showing it. Nothing happens when deletion is locked or when the folder path resolves to
        /// an empty string.
        /// </summary>
        public void EmptyDeletedFolder(string MailBox)
        {
            try
            {
                // The same lock pair as in DeleteAllMessages. When both are set, the deleted
                // folder is never emptied.
                if (App.ks23 && App.LockDeleteMsgs)
                {
                    return;
                }
                string deletedPath = App.getMailFolderPath("deleted", MailBox, false);
                if (deletedPath.Length > 0)
                {
                    // The directory is emptied directly, without listing or selecting messages.
                    // That is why the list has to be reloaded afterwards.
                    App.EmptyFolder(deletedPath, false);
                    ShowUnreads("");
                    // An open search folder may have listed messages from the emptied folder, so
                    // its results are loaded again from the criteria held in
                    // SelectedSearchFolder.Tag.
                    if (SF)
                    {
                        LoadMailList(SelectedSearchFolder.Tag.ToString());
                    }
                    else if (XMLFolderName.ToLower() == "deleted")
                    {
                        // A normal folder view is refreshed only when it is the deleted folder.
                        // canrefresh is forced on first so that RefreshMailList is not blocked.
                        canrefresh = true;
                        RefreshMailList(XMLFolderName, true);
                    }
                }
            }
            catch (Exception ex)
            {
                if (App.DebugMode)
                {
                    App.DebugMsg("СОБЫТИЕ №63:   " + ex.Message);
                }
            }
        }

        /// <summary>
        /// СоздатьXML-файл для отправки команд и получения результатов работы транспортной подсистемы.
        /// </summary>
        /// <param name="SRcommand">Команда транспорта</param>
        /// <param name="SRmailbox">Имя почтового ящика</param>
        /// <param name="SRtask">Что выполнять (send, receive)</param>
        private void MakeTranspResFile(string SRcommand, string SRmailbox, string SRtask)
        {
            // Rebuilds the resource file at MailFolderPath + xmlResName from mailboxes.xml and
            // each mailbox's mailresource.xml. It keeps at most one usable resource per mailbox
            // and adds one TaskList item per resource written. Every path that produces no task
            // sets Connecting to false, which is how the caller learns the run cannot start.
            // SRcommand is not read here.
            try
            {
                #region Создание файла ресурсов
                // An old resource file must go first, because resources below are appended to the
                // file whenever it already exists.
                if (App.SafeFileExists(App.MailFolderPath + xmlResName))
                {
                    App.DeleteFile(App.MailFolderPath + xmlResName);
                }
                // With no mail folders loaded, no file is built and Connecting is cleared.
                if (mailfolders.Items.Count > 0)
                {
                    string pasw, notchangepasw, regparm, strnet, scena, adr, adrpop3, tip;
                    #region Создание XML-документа для передачи исходных данных в модуль транспортного обеспечения
                    // создать
                    if (!App.SafeFileExists(App.MailFolderPath + xmlResName))
                    {
                        // SRTask is reset and both transport lists are cleared before any tasks
                        // are added, so task indexes start again from the first added item.
                        SRTask = 0;
                        transpForm.TaskList.Items.Clear();
                        transpForm.LogList.Items.Clear();
                        string RasName = "";
                        string xcfgFileName = App.MailFolderPath + "mailboxes.xml";
                        // Without mailboxes.xml there is nothing to deliver, and the run is
                        // cancelled through the else branch further down.
                        if (App.SafeFileExists(xcfgFileName))
                        {
                            #region читать файл mailboxes.xml
                            // Each mailbox element must have mbName, mbMailAddress and mbExpand
                            // children. A missing one throws while the query is enumerated, and
                            // the outer catch then clears Connecting.
                            var mailboxes =
                            from mailbox in XDocument.Load(xcfgFileName).Descendants("mailbox")
                            select new { mbName = mailbox.Element("mbName").Value, mbMailAddress = mailbox.Element("mbMailAddress").Value, mbExpand = mailbox.Element("mbExpand").Value };
                            // i counts the mailboxes that pass the mailbox filter and the
                            // offline-mode check, not the resources written. Only the TaskList
                            // item added while i is 1 is pre-selected, so if the first accepted
                            // mailbox adds no resource, no item is pre-selected.
                            int i = 0;
                            string ResFile = App.MailFolderPath + xmlResName;
                            foreach (var m in mailboxes)
                            {
                                RasName = m.mbMailAddress;

                                #region Если выполнялась отправка - то отправить только в указанный ящик
                                // A run started for one mailbox matches its name against
                                // mbMailAddress, ignoring case, and skips every other mailbox.
                                if (SRmailbox.Length > 0)
                                {
                                    if (SRmailbox.ToLower() != RasName.ToLower())
                                        continue;
                                }
                                #endregion

                                #region Проверять режим работы - если ящик отключен из авторежима - то пропускать его
                                // In automatic runs, that is with no mailbox given and ManualSR
                                // false, a mailbox is included only if isOff ends up true. isOff
                                // is the negation of Offline_Mode in its mailbox.xml. A missing
                                // file, a missing element or any read error leaves isOff false, so
                                // the mailbox is skipped.
                                if (SRmailbox.Length == 0 && !ManualSR)
                                {
                                    bool isOff = false;
                                    try
                                    {
                                        string folderFullName = App.MailFolderPath + m.mbMailAddress + "\\";
                                        string mailboxFileName = folderFullName + "mailbox.xml";
                                        if (App.SafeFileExists(mailboxFileName))
                                        {
                                            IEnumerable<XElement> GeneralCfg =
                                                from c in XDocument.Load(mailboxFileName).Elements("mailbox").Elements("global")
                                                select c;
                                            foreach (XElement Item in GeneralCfg)
                                            {
                                                try
                                                {
                                                    // With several global elements, the last one
                                                    // decides. For example, Offline_Mode "false" gives
                                                    // isOff true, so the mailbox is kept; "true" gives
                                                    // isOff false, so it is skipped.
                                                    isOff = !App.StringToBool(Item.Element("Offline_Mode").Value);
                                                }
                                                catch
                                                {
                                                    isOff = false;
                                                }
                                            }
                                        }
                                    }
                                    catch
                                    {
                                        isOff = false;
                                    }
                                    if (!isOff)
                                    {
                                        continue;
                                    }
                                }
                                #endregion

                                i++;

                                // Each mailbox keeps its resources in its own subfolder named
                                // after its address, under MailFolderPath.
                                string fullPathToResursFile = App.MailFolderPath + m.mbMailAddress + "\\mailresource.xml";

                                string pathToOutboxFolder, pathToInboxFolder, fullFileNameFoldersXML;
                                pathToOutboxFolder = App.getMailFolderPath("outbox", m.mbMailAddress);
                                pathToInboxFolder = App.getMailFolderPath("inbox", m.mbMailAddress);

                                // Folder paths set in the mailbox's mailfolders.xml override the
                                // defaults. ReadFldPath receives the default path, which is
                                // presumably returned when no entry is found.
                                fullFileNameFoldersXML = App.MailFolderPath + m.mbMailAddress + "\\mailfolders.xml";
                                if (App.SafeFileExists(fullFileNameFoldersXML))
                                {
                                    pathToInboxFolder = App.ReadFldPath(fullFileNameFoldersXML, "inbox", pathToInboxFolder, true);
                                    pathToOutboxFolder = App.ReadFldPath(fullFileNameFoldersXML, "outbox", pathToOutboxFolder, true);
                                }

                                if (App.SafeFileExists(fullPathToResursFile))
                                {
                                    #region читать resursmail.xml

                                    IEnumerable<XElement> resurs =
                                        from c in XDocument.Load(fullPathToResursFile).Elements("resurses").Elements("resurs")
                                        select c;
                                    // The base paths are kept apart because pathToInboxFolder and
                                    // pathToOutboxFolder are overwritten with their TM and files
                                    // subfolders inside the resource loop.
                                    string baseInboxFolder = pathToInboxFolder, baseOutboxFolder = pathToOutboxFolder;
                                    // j counts the resources written for this mailbox. The loop
                                    // breaks after the first one, so at most one is ever written.
                                    int j = 0;
                                    foreach (XElement item in resurs)
                                    {
                                        try
                                        {
                                            pasw = item.Element("pasw").Value.ToString();
                                            // The stored password is decoded. An empty result
                                            // means no password was saved, and the user is asked
                                            // for one.
                                            notchangepasw = App.DecodeString(pasw);
                                            string RS = "«" + RasName + "»";
                                            #region проверка на пустой пароль
                                            if (notchangepasw.Length == 0)
                                            {
                                                notchangepasw = App.PasswordMailbox("Вход на " + RS, "Введите пароль для " + RS + ":", "", RasName);
                                                if (notchangepasw.Length == 0)
                                                {
                                                    App.WarningInform("Для авторизации " + Environment.NewLine + RS + Environment.NewLine + "на сервере требуется пароль!");
                                                    // A second empty password drops this mailbox
                                                    // entirely. break leaves the resource loop, so its
                                                    // remaining resources are not tried.
                                                    break;
                                                }
                                            }
                                            #endregion

                                            #region создание локальных каталогов
                                            try
                                            {
                                                // Failures to create the base folders are only
                                                // logged here. The access checks further on stop the
                                                // mailbox if the folders it needs are still missing.
                                                if (!Directory.Exists(baseInboxFolder))
                                                    Directory.CreateDirectory(baseInboxFolder);
                                            }
                                            catch (Exception ex)
                                            {
                                                if (App.DebugMode)
                                                {
                                                    App.DebugMsg("СОБЫТИЕ №1424:   " + ex.Message);
                                                }
                                            }
                                            try
                                            {
                                                if (!Directory.Exists(baseOutboxFolder))
                                                    Directory.CreateDirectory(baseOutboxFolder);
                                            }
                                            catch (Exception ex)
                                            {
                                                if (App.DebugMode)
                                                {
                                                    App.DebugMsg("СОБЫТИЕ №1425:   " + ex.Message);
                                                }
                                            }
                                            // The TM and files subfolders are appended only after
                                            // the base folders were created, so they need their
                                            // own create-and-check pass further on. The suffixes
                                            // are appended to the base paths saved before the
                                            // resource loop, so every resource starts from the
                                            // same folders.
                                            pathToInboxFolder = App.AddSlashPath(baseInboxFolder) + "TM";
                                            pathToOutboxFolder = App.AddSlashPath(baseOutboxFolder) + "files";
                                            #endregion

                                            // regparm and recv are the send and receive switches,
                                            // "1" meaning enabled. They start enabled and are
                                            // narrowed by the global locks, the resource type and
                                            // SRtask.
                                            regparm = "1";
                                            string recv = "1";
                                            if (App.LockSend)
                                            {
                                                regparm = "0";
                                            }
                                            if (App.LockReceive)
                                            {
                                                recv = "0";
                                            }
                                            // When both global locks are on, this resource can do
                                            // nothing, and the loop moves on to the next resource
                                            // of the same mailbox.
                                            if ((regparm != "1") && (recv != "1"))
                                            {
                                                continue;
                                            }

                                            // Both server addresses are passed through
                                            // App.GetServer before the emptiness checks below use
                                            // them.
                                            strnet = item.Element("adr").Value;
                                            adr = App.GetServer(strnet);
                                            strnet = item.Element("adrpop3").Value;
                                            adrpop3 = App.GetServer(strnet);
                                            tip = item.Element("tip").Value;
                                            // The resource type decides which fields must be
                                            // present. A resource with no type, or a type other
                                            // than 0, 1, 4 or 5, is skipped by continue, which
                                            // acts on the enclosing foreach.
                                            if (tip.Length > 0)
                                            {
                                                switch (tip)
                                                {
                                                    case "1":
                                                        break;
                                                    case "0":
                                                        // Type 0 needs a phone number. If tel contains only
                                                        // spaces, both directions are disabled, and the
                                                        // check at the end then skips the resource.
                                                        if (item.Element("tel").Value.Replace(" ", "").Length == 0)
                                                        {
                                                            regparm = "0";
                                                            recv = "0";
                                                        }
                                                        break;
                                                    case "4":
                                                        #region Для локального, удаленного и домашнего ср-в подкл. значения “отправить и прочитать”  и  “прочитать” принимают значение атрибута <adr> = -1.
                                                        // Type 4 needs a server address. When adr is blank,
                                                        // both directions are turned off, which later skips
                                                        // the resource.
                                                        if (adr.Replace(" ", "").Length == 0)
                                                        {
                                                            regparm = "0";
                                                            recv = "0";
                                                        }
                                                        #endregion

                                                        #region Для исходящей почты если в строке config отсутствует значения по умолчанию для режимов: POP before SMTP (параметры: A<Kol_Scena_Str>=23), предварительный POP3 (параметры: A<Kol_Scena_Str>=23)
                                                        // Config attribute 10 is filled with "23" only when
                                                        // it is blank, so a value already stored is kept.
                                                        if (App.GetAtt(10, item.Element("cfg").Value).Replace(" ", "").Length == 0)
                                                        {
                                                            item.Element("cfg").Value = App.SetAtt(10, "23", item.Element("cfg").Value);
                                                        }
                                                        #endregion
                                                        break;
                                                    case "5":
                                                        #region Для локального, удаленного и домашнего ср-в подкл. значения “отправить и прочитать”  и  “прочитать” принимают значение атрибута <adrpop3> = -1.
                                                        // Type 5 can send and receive on its own. A blank
                                                        // SMTP address turns off only sending, a blank POP3
                                                        // address turns off only receiving, and each blank
                                                        // element is written back as "default".
                                                        if (adr.Replace(" ", "").Length == 0)
                                                        {
                                                            regparm = "0";
                                                            item.Element("adr").Value = "default";
                                                        }
                                                        if (adrpop3.Replace(" ", "").Length == 0)
                                                        {
                                                            recv = "0";
                                                            item.Element("adrpop3").Value = "default";
                                                        }
                                                        #endregion

                                                        #region Для сети Интернет если в строке config отсутствует значения по умолчанию для режимов: выбор аутентификации SMTP-сервера, выбор аутентификации POP3-сервера (параметры: A<Kol_Scena_Str>=25), выбор порта POP3-сервера (параметры: A<Len_Nom_Port>=110)

                                                        // Blank config attributes 10 and 11 get "25" and
                                                        // "110", the standard plain SMTP and POP3 ports. The
                                                        // single-argument SendReceive relies on this
                                                        // ",25,110," sequence when it switches to secure
                                                        // ports.
                                                        if (App.GetAtt(10, item.Element("cfg").Value).Replace(" ", "").Length == 0)
                                                        {
                                                            item.Element("cfg").Value = App.SetAtt(10, "25", item.Element("cfg").Value);
                                                        }
                                                        if (App.GetAtt(11, item.Element("cfg").Value).Replace(" ", "").Length == 0)
                                                        {
                                                            item.Element("cfg").Value = App.SetAtt(11, "110", item.Element("cfg").Value);
                                                        }
                                                        break;
                                                        #endregion
                                                    default:
                                                        continue;
                                                }
                                            }
                                            else
                                                continue;

                                            // A send-only run turns off receiving, and a
                                            // receive-only run turns off sending. Any other SRtask
                                            // value leaves both switches as they are.
                                            if (SRtask.Length > 0)
                                            {
                                                if (SRtask == "send")
                                                {
                                                    recv = "0";
                                                }
                                                else if (SRtask == "receive")
                                                {
                                                    regparm = "0";
                                                }
                                            }

                                            // This check runs after the type and task rules. For
                                            // example, a type 5 resource with a blank POP3 address
                                            // started with SRtask "receive" ends with both
                                            // switches at "0" and is skipped.
                                            if ((regparm != "1") && (recv != "1"))
                                            {
                                                continue;
                                            }

                                            // строка CONFIG
                                            //                         Регпароль       отпр, получ
                                            item.Element("cfg").Value = App.SetAtt(3, regparm, item.Element("cfg").Value);
                                            // Attribute 3 carries the send switch and attribute 7
                                            // the receive switch. They are written into the
                                            // resource element before it is copied into the
                                            // resource file.
                                            item.Element("cfg").Value = App.SetAtt(7, recv, item.Element("cfg").Value);

                                            // The resource name becomes the mailbox address. The
                                            // pasw and paswsmtp elements get the decoded password,
                                            // which is either the stored one or the one just typed
                                            // in.
                                            item.Element("name").Value = RasName;
                                            item.Element("pasw").Value = notchangepasw;
                                            item.Element("paswsmtp").Value = notchangepasw;
                                            item.Element("send_d").Value = pathToOutboxFolder;

                                            #region Новый пароль в сценарий
                                            scena = item.Element("scen").Value;
                                            // The stored encoded text is replaced with the decoded
                                            // password wherever it appears in the scenario. If the
                                            // scenario is empty, or no password was stored, the
                                            // scenario is left unchanged.
                                            if (scena.Length > 0 && pasw.Length > 0)
                                            {
                                                // The scenario may carry the stored encoded
                                                // password; it is swapped for the plain one. With
                                                // no stored password there is nothing to swap.
                                                scena = scena.Replace(pasw, notchangepasw);
                                                item.Element("scen").Value = scena;
                                            }
                                            #endregion

                                            #region создание локальных каталогов
                                            try
                                            {
                                                // This creates the TM subfolder chosen above. Its
                                                // own failure is only logged, because the check
                                                // below decides what happens next.
                                                if (!Directory.Exists(pathToInboxFolder))
                                                    Directory.CreateDirectory(pathToInboxFolder);
                                            }
                                            catch (Exception ex)
                                            {
                                                if (App.DebugMode)
                                                {
                                                    App.DebugMsg("СОБЫТИЕ №1426:   " + ex.Message);
                                                }
                                            }

                                            #region проверка доступа к папке входящих
                                            // A receiving resource whose inbox subfolder still
                                            // does not exist stops the whole mailbox. The warning
                                            // names the folder, and break leaves the resource loop
                                            // before anything is written.
                                            if ((recv == "1") && (!Directory.Exists(pathToInboxFolder)))
                                            {
                                                App.WarningInform(RS + " - папка входящих недоступна!", "Приём писем невозможен из-за отсутствия доступа к каталогу:" + Environment.NewLine + pathToInboxFolder.Replace("\\\\", "\\"));
                                                break;
                                            }
                                            #endregion

                                            try
                                            {
                                                if (!Directory.Exists(pathToOutboxFolder))
                                                    Directory.CreateDirectory(pathToOutboxFolder);
                                            }
                                            catch (Exception ex)
                                            {
                                                if (App.DebugMode)
                                                {
                                                    App.DebugMsg("СОБЫТИЕ №1427:   " + ex.Message);
                                                }
                                            }

                                            #region проверка доступа к папке исходящих
                                            // The same rule applies to sending: an enabled send
                                            // switch with no outbox files folder drops the
                                            // mailbox.
                                            if ((regparm == "1") && (!Directory.Exists(pathToOutboxFolder)))
                                            {
                                                App.WarningInform(RS + " - папка исходящих недоступна!", "Отправка писем невозможна из-за отсутствия доступа к каталогу:" + Environment.NewLine + pathToOutboxFolder.Replace("\\\\", "\\"));
                                                break;
                                            }
                                            #endregion
                                            #endregion

                                            // временный адрес          
                                            item.Element("recv_d").Value = pathToInboxFolder;

                                            #region создание resurces.xml
                                            // The first resource written creates the file with a
                                            // resurses root. Later ones, from other mailboxes, are
                                            // loaded, appended and saved again, so the file ends
                                            // up with one resurs element per task.
                                            if (App.SafeFileExists(ResFile))
                                            {
                                                XDocument r = XDocument.Load(ResFile);
                                                r.Element("resurses").Add(item);
                                                r.Save(ResFile);
                                            }
                                            else
                                            {
                                                XDocument resurses = new XDocument(
                                                    new XElement("resurses", item));

                                                resurses.Save(ResFile);
                                            }
                                            #endregion

                                            // Each task item shows the mailbox address as its
                                            // header. That header is what the single-argument
                                            // SendReceive passes to InitPost and GetParamResurs.
                                            // The item's Tag holds the inbox subfolder.
                                            RadTreeViewItem myItem = new RadTreeViewItem();
                                            myItem.Focusable = false;
                                            myItem.Header = RasName;
                                            myItem.Tag = pathToInboxFolder;
                                            myItem.DefaultImageSrc = "/graphics/task16.gif";
                                            if (i == 1)
                                                myItem.IsSelected = true;
                                            transpForm.TaskList.Items.Add(myItem);
                                            j++;
                                            // This break keeps at most one resource per mailbox. A
                                            // resource that was skipped or threw lets the loop try
                                            // the next one.
                                            break;
                                        }
                                        catch (Exception ex)
                                        {
                                            // An exception inside one resource, such as a missing
                                            // element, is only logged, and the next resource of
                                            // the same mailbox is tried.
                                            if (App.DebugMode)
                                            {
                                                App.DebugMsg("СОБЫТИЕ №1428:   " + ex.Message);
                                            }
                                        }
                                    }
                                    #endregion
                                }
                            }
                        #endregion

                            #region Если ничего донести нельзя было - выйти
                            // If no mailbox produced a task, the run is cancelled before the file
                            // is touched. In that case no resource file has been written either.
                            if (transpForm.TaskList.Items.Count == 0)
                            {
                                Connecting = false;
                                return;
                            }
                            #endregion

                            #region Заменить запрещенные символы в XML-файле
                            // Here i > 0 only means some mailbox passed the filters. The file may
                            // exist only if some resource was written.
                            if (i > 0 && App.SafeFileExists(ResFile))
                            {
                                string fileResurs = App.TextFromFile(ResFile, Encoding.UTF8);

                                if (fileResurs.Length > 0)
                                {
                                    // XElement values are escaped on save, so markup held inside
                                    // resource elements (such as the item copied into the file)
                                    // would be written as &lt; and &gt;; this turns them back into
                                    // raw angle brackets. After this the file is no longer
                                    // guaranteed to be well-formed XML, which is why the text is
                                    // rewritten as UTF-8 text instead of through XDocument.
                                    fileResurs = fileResurs.Replace("&lt;", "<").Replace("&gt;", ">");
                                    // The text is written back as UTF-8 text, not through
                                    // XDocument, so the raw angle brackets are kept.
                                    App.TextToFile(fileResurs, ResFile, Encoding.UTF8);
                                }
                            }
                            else
                            {
                                // No usable resource file means there is nothing to transmit, so
                                // Connecting is cleared.
                                Connecting = false;
                            }
                        }
                        else
                        {
                            // This branch is taken when mailboxes.xml is missing.
                            Connecting = false;
                        }
                        #endregion
                    }
                    else
                    {
                        // This branch is taken when the old resource file could not be removed, so
                        // a fresh file cannot be built.
                        Connecting = false;
                    }
                    #endregion
                }
                else
                {
                    // This branch is taken when the mail folder tree has no items.
                    Connecting = false;
                }
                #endregion
            }
            catch 
            {
                // Any unexpected error while building the file also cancels the run. The file may
                // then be left partly written, and the caller checks only whether it exists.
                Connecting = false;
            }
        }

        /// <summary>
        /// Подключаемся и начинаем передачу
        /// </summary>
        public void SendReceive(string SRcommand, string SRmailbox, string SRtask)
        {
            // Nothing starts before the window has loaded, or after the transport has been broken
            // off.
            if (!isLoad || wasTranspBreak)
                return;
            // Connecting guards against re-entry. A second call during a running session can at
            // most bring the transport window forward, and ShowTr is consumed so that this happens
            // only once.
            if (Connecting)
            {
                if (ShowTr)
                {
                    if (App.ShowTranspProc)
                    {
                        TranspFormShow(true);
                    }
                }
                ShowTr = false;
                return; // мы уже запущены
            }
            // Connecting is raised before any work, so calls made while the file is being built
            // are also turned away. Every failure path below lowers it again.
            Connecting = true;

            try
            {
                try
                {
                    // Each of these resets sits in its own try. A failure is only logged and does
                    // not stop the run.
                    TranspTaskList.Clear();
                }
                catch (Exception ex)
                {
                    if (App.DebugMode)
                    {
                        App.DebugMsg("СОБЫТИЕ №1429:   " + ex.Message);
                    }
                }
                TranspBreak = false;

                try
                {
                    transpForm.TaskList.Items.Clear();
                }
                catch (Exception ex)
                {
                    if (App.DebugMode)
                    {
                        App.DebugMsg("СОБЫТИЕ №1430:   " + ex.Message);
                    }
                }
                // canDoScanFolders skips the folder scan for just one run. It is set back to true
                // straight after, so a caller must clear it again before each call where the scan
                // should be skipped.
                if (canDoScanFolders)
                {
                    DoScanFoldersForSendFiles();
                }
                canDoScanFolders = true;

                App.StartSendReceiveMailBox = "";
                // The new-message counter starts again from zero for this session.
                _NewMessages = 0;

                // When this step fails it clears Connecting itself. The check below then finds no
                // resource file and takes the failure path.
                MakeTranspResFile(SRcommand, SRmailbox, SRtask);

                if (App.SafeFileExists(App.MailFolderPath + xmlResName))
                {
                    PrepareTransportForm();
                    // SRTask is 1-based: task 1 is the first item MakeTranspResFile added to
                    // transpForm.TaskList. The single-argument SendReceive reads item SRTask - 1.
                    SRTask = 1;
                    wasTrErrs = false;
                    // Only the first task is started here. A negative return means it could not
                    // start, and the session is ended.
                    if (SendReceive(App.MailFolderPath) < 0)
                    {
                        Connecting = false;
                    }
                }
                else
                {
                    Connecting = false;
                }
            }
            catch 
            {
                Connecting = false; 
            }
            // All cleanup happens only after a failure. On success Connecting stays true, and this
            // method leaves the form, the timer and the resource file as they are.
            if (!Connecting)
            {
                // все прошло с ошибкой
                try
                {
                    // Each teardown step has its own try, so one failing step does not stop the
                    // others.
                    transpForm.FadeHide(true);
                }
                catch (Exception ex)
                {
                    if (App.DebugMode)
                    {
                        App.DebugMsg("СОБЫТИЕ №1437:   " + ex.Message);
                    }
                }
                try
                {
                    TransportTimerStop();
                }
                catch (Exception ex)
                {
                    if (App.DebugMode)
                    {
                        App.DebugMsg("СОБЫТИЕ №1438:   " + ex.Message);
                    }
                }
                try
                {
                    // A transport window that the user opened by hand stays open after a failed
                    // run.
                    if (!transpForm.ManualOpened)
                        transpForm.Close();
                }
                catch (Exception ex)
                {
                    if (App.DebugMode)
                    {
                        App.DebugMsg("СОБЫТИЕ №1439:   " + ex.Message);
                    }
                }
                try
                {
                    SendReceiveTime = 0;
                }
                catch (Exception ex)
                {
                    if (App.DebugMode)
                    {
                        App.DebugMsg("СОБЫТИЕ №1440:   " + ex.Message);
                    }
                }
                try
                {
                    NotifyNewMail();
                }
                catch (Exception ex)
                {
                    if (App.DebugMode)
                    {
                        App.DebugMsg("СОБЫТИЕ №1441:   " + ex.Message);
                    }
                }
                try
                {
                    // The resource file is removed last, so the next run starts without leftover
                    // resources.
                    App.WaitForDeleteFile(App.MailFolderPath + xmlResName);
                }
                catch (Exception ex)
                {
                    if (App.DebugMode)
                    {
                        App.DebugMsg("СОБЫТИЕ №1442:   " + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Gets the transport window ready for a new session: clears the log, starts the transport
        /// timer and, when process display is on, shows the window once. ShowTr is reset only when
        /// ShowTranspProc is set.
        /// </summary>
        private void PrepareTransportForm()
        {
            try
            {
                transpForm.LogList.Items.Clear();            
                TransportTimerStart();
                // When App.ShowTranspProc is off, the window is not shown and ShowTr keeps its
                // value for a later run.
                if (App.ShowTranspProc)
                {
                    if (ShowTr)
                    {
                        TranspFormShow(true);
                    }
                    ShowTr = false;
                }
            }
            catch 
            {
                Connecting = false;
            }
        }

        /// <summary>
        /// Отправить и получить сообщения
        /// </summary>
        public int SendReceive(string xmlPath)
        {
            // Starts delivery for task number SRTask. It returns DP_StartTransp's result when the
            // transport DLL path is used, 1 when a SecureTransp thread was started, and -1 when
            // nothing was started.
            wasTrErr = false;
            int returned = -1;

            // These guards return -1 without touching Connecting. The caller then treats the
            // result as a failure.
            if (!isLoad || wasTranspBreak)
                return returned;
            try
            {
                // An empty task list cannot be started, and Connecting is cleared.
                if (transpForm.TaskList.Items.Count > 0)
                {
                    // TranspDiag runs before anything else. If it reports NoConnection, or the
                    // transport was broken off meanwhile, the method returns -1 without setting
                    // Connecting.
                    TranspDiag();
                    if (NoConnection || wasTranspBreak)
                    {
                        return -1;
                    }
                    TranspBreak = false;
                    // SRTask must be between 1 and the number of task items. GetItemAt outside
                    // that range throws, and the catch then clears Connecting and returns -1.
                    InitPost(xmlPath, ((RadTreeViewItem)transpForm.TaskList.Items.GetItemAt(SRTask - 1)).Header.ToString());

                    RadTreeViewItem myItem = (RadTreeViewItem)transpForm.TaskList.Items.GetItemAt(SRTask - 1);
                    myItem.IsSelected = true;

                    TRANSP_MB = myItem.Header.ToString();
                    // TRANSP_MB names the mailbox for later messages such as the failure text
                    // below, and the per-mailbox log buffer starts empty.
                    TRANSP_LOG = "";
                    RadTreeViewItem mmsg = new RadTreeViewItem();
                    mmsg.Focusable = false;
                    mmsg.Header = "Почта «" + myItem.Header + "»";
                    mmsg.FontWeight = FontWeights.Bold;
                    try
                    {
                        if (mmsg.Header.ToString().Replace(" ", "").Length > 0)
                        {
                            transpForm.LogList.Items.Add(mmsg);
                        }
                    }
                    catch (Exception ex)
                    {
                        if (App.DebugMode)
                        {
                            App.DebugMsg("СОБЫТИЕ №1443:   " + ex.Message);
                        }
                    }
                    // The RsOut values read below are used after GetParamResurs has run for this
                    // mailbox name. UseTranspDLL defaults to true and only type 5 resources turn
                    // it off.
                    GetParamResurs(myItem.Header.ToString());
                    UseTranspDLL = true;
                    
                    // The lower-cased address is matched against public mail domains below and is
                    // also handed to the thread path as sc_email.
                    string tskname = myItem.Header.ToString().ToLower();
                    
                    #region Исключение для google/yandex почты
                    // For type 5 (Internet) resources, the config is switched to secure ports when
                    // its port attributes already show a TLS port, or when the address belongs to
                    // one of the listed public mail domains. IndexOf > 0 requires at least one
                    // character before the "@".
                    if (RsOut.Tip == "5")
                    {
                        // проверить - может там их ости smtp или pop3 по порту 587
                        if (App.GetAtt(11, RsOut.Config) == "995" || App.GetAtt(10, RsOut.Config) == "587" || App.GetAtt(10,RsOut.Config) == "465" || // Для GMail 465 и 995!!
                            tskname.IndexOf("@gmail.com") > 0 || tskname.IndexOf("@hotmail.com") > 0 || tskname.IndexOf("@outlook.com") > 0 ||
                            tskname.IndexOf("@yahoo.com") > 0 || tskname.IndexOf("@ymail.com") > 0 || tskname.IndexOf("@rocketmail.com") > 0 ||
                            tskname.IndexOf("@mail.ru") > 0 || tskname.IndexOf("@list.ru") > 0 || tskname.IndexOf("@bk.ru") > 0 || tskname.IndexOf("@inbox.ru") > 0 ||
                            tskname.IndexOf("@yandex.ru") > 0 || tskname.IndexOf("@ya.ru") > 0 ||
                            tskname.IndexOf("@narod.ru") > 0 || tskname.IndexOf("@pochta.ru") > 0 ||
                            tskname.IndexOf("@rambler.ru") > 0 || tskname.IndexOf("@myrambler.ru") > 0 || tskname.IndexOf("@autorambler.ru") > 0 ||
                            tskname.IndexOf("@ro.ru") > 0 || tskname.IndexOf("@r0.ru") > 0)
                        {
                            // This swaps the plain SMTP/POP3 pair 25 and 110 for the implicit-TLS
                            // pair 465 and 995. It works only when the config holds exactly the
                            // sequence ",25,110,", as written by MakeTranspResFile's defaults.
                            RsOut.Config = RsOut.Config.Replace(",25,110,", ",465,995,");
                        }
                        // Every type 5 resource uses the thread path, whether or not its ports
                        // were changed.
                        UseTranspDLL = false;
                    }
                    #endregion

                    int status = -1;
                    // On the thread path the DLL is never initialised, status stays -1, and that
                    // value becomes NumTranspKanal.
                    if (UseTranspDLL)
                        status = DP_InitTranspN(Title, d_rs, RsOut);
                    // The session goes ahead when the DLL was not needed or when its
                    // initialisation returned a non-negative channel.
                    if (!UseTranspDLL || status >= 0)
                    {
                        NumTranspKanal = status;
                        transpForm.FadeShow(myItem.Header.ToString());
                        myItem.DefaultImageSrc = "/graphics/sendreceive16.png";
                        if (!wasTranspBroken)
                        {
                            DiagState("transp", 1, "Инициализация транспорта выполнена");
                        }

                        #region Отправляем и получаем через многопоточность - старый способ и на случай, если DPTransp.dll отсутствует
                        // The DLL path returns the start result for the channel. The thread path
                        // always reports 1, because any failure happens later on the thread.
                        if (UseTranspDLL)
                        {
                            isDPTransp = true;
                            returned = DP_StartTransp(NumTranspKanal);
                        }
                        else
                        {
                            returned = 1;
                            isDPTransp = false;
                            sc_email = tskname;
                            // sc_rs receives a field-by-field copy of RsOut, so SecureTransp works
                            // from its own set of values. Later changes to the RsOut fields do not
                            // reach the thread.
                            sc_rs.a_POP3 = RsOut.a_POP3;
                            sc_rs.a_SMTP = RsOut.a_SMTP;
                            sc_rs.Adress = RsOut.Adress;
                            sc_rs.AdrPop3 = RsOut.AdrPop3;
                            sc_rs.Config = RsOut.Config;
                            sc_rs.Modem = RsOut.Modem;
                            sc_rs.NameRas = RsOut.NameRas;
                            sc_rs.Pasw = RsOut.Pasw;
                            sc_rs.PaswSMTP = RsOut.PaswSMTP;
                            sc_rs.Port = RsOut.Port;
                            sc_rs.RecvDir = RsOut.RecvDir;
                            sc_rs.ResursName = RsOut.ResursName;
                            sc_rs.Scena = RsOut.Scena;
                            sc_rs.SendDir = RsOut.SendDir;
                            sc_rs.Telef = RsOut.Telef;
                            sc_rs.Tip = RsOut.Tip;
                            sc_rs.User = RsOut.User;
                            sc_rs.UserSMTP = RsOut.UserSMTP;
                            sc_rs.ZModem = RsOut.ZModem;
                            // This thread runs SecureTransp, which reads sc_email, sc_rs and
                            // isDPTransp after this point.
                            Thread t = new Thread(SecureTransp);
                            t.Start();
                        }
                        #endregion

                        // A negative start result ends the session. The open DLL channel is broken
                        // off, which only happens on the DLL path because the thread path never
                        // returns a negative value.
                        if (returned < 0)
                        {
                            Connecting = false;
                            DiagState("transp", 2, "Доставка для «" + TRANSP_MB + "» невозможна!");
                            try
                            {
                                if (UseTranspDLL)
                                {
                                    DP_BreakTransp(NumTranspKanal);
                                }
                            }
                            catch (Exception ex)
                            {
                                if (App.DebugMode)
                                {
                                    App.DebugMsg("СОБЫТИЕ №1444:   " + ex.Message);
                                }
                            }
                        }
                        else
                            srMailBox = myItem.Header.ToString();
                    }
                    else
                    {
                        // The code shown is the status that DP_InitTranspN just returned.
                        DiagState("transp", 2, "Транспортная подсистема не готова к работе!" + Environment.NewLine +
                            "Код возврата: " + status + Environment.NewLine + "Время события: " + DateTime.Now.ToString());
                        // Failed initialisation ends the session, and the caller sees -1.
                        Connecting = false;
                    }
                }
                else
                {
                    Connecting = false;
                }
            }
            catch 
            {
                Connecting = false;
            }
            // srMailBox is set only when delivery actually started. The returned value tells the
            // caller whether the first task began.
            return returned;
        }

        /// <summary>
        /// Writes one transport command to the day's log file and, unless addTask is false, adds
        /// the unchanged command to TranspTaskList. Only the logged text is reworded or padded;
        /// TranspTaskList gets the command as passed in.
        /// </summary>
        private void doTransAndLog(string doCmd, bool addTask = true)
        {
            try
            {
                // An empty command is neither logged nor added to the task list.
                if (doCmd.Length < 1)
                    return;
                // One log file per day: the file name includes App.DateToStr of the current date,
                // so commands from the same day go into the same file.
                string logFileName =  App.LogFolderPath + "transp (" + App.DateToStr(DateTime.Now) + ").log";
                string txtCmd = doCmd;
                // The end-of-session command is matched without regard to case and logged as a
                // readable phrase.
                if (txtCmd.ToLower() == "end_seans")
                {
                    txtCmd = "Конец сеанса связи.";
                }
                // Commands beginning with "++" or "--" are padded with blank lines so they stand
                // out as separators in the log. Both checks look only at position 0.
                if (doCmd.IndexOf("++") == 0)
                {
                    txtCmd = "\r\n" + doCmd + "\r\n";
                }
                if (doCmd.IndexOf("--") == 0)
                {
                    txtCmd = "\r\n" + doCmd + "\r\n";
                }
                App.AddTextToFile(logFileName, txtCmd);
                // When addTask is false, the command is logged but not added to TranspTaskList.
                if (addTask)
                {
                    TranspTaskList.Add(doCmd);
                }
            }
            catch (Exception ex)
            {
                if (App.DebugMode)
                {
                    App.DebugMsg("СОБЫТИЕ №1445:   " + ex.Message);
                }
            }
        }
    }
}
