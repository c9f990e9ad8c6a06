/*
 * Prints the selected mail, extracts a message into a working folder, sends read and receipt
 * notifications, records voice and video attachments, and edits a mail folder's settings for
 * MainForm. Printing relies on ExtractSelectedEmail, which writes body.html or body.txt into a
 * target folder and remembers the last message extracted, so a repeat call for the same object can
 * skip the work. The read and receipt pairs check App settings, may ask the user, then build a
 * notification in the mailbox outbox through NewMail.CreateEmail and start a send session. Folder
 * editing shows a dialog again and again until the chosen name is unique, then rewrites
 * mailfolders.xml, updates the tree item and reloads the message list.
 */
using System;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Collections.Generic;
using System.Xml.Linq;
using System.Linq;
using System.Windows.Forms;


using HtmlAgilityPack;


using Telerik.Windows;
using Telerik.Windows.Controls;
using DP_WPF.Controls;


namespace PridaTix
{
    public partial class MainForm : Window
    {
        // ==================== ВСПОМОГАТЕЛЬНЫЕ ФУНКЦИИ ====================

        public void PrintEmails(MailDragDropManager _objListView = null)
        {
            // Prints each selected message in turn. RSS entries are printed from their link, or
            // from their stored text rendered to a temp HTML file. Other mail is first extracted
            // into App.TempMailPath and then printed with its subject, sender, recipients and
            // receive time. Any exception stops the loop and is only logged in debug mode.
            try
            {
                // A null argument means the call came from the main grid's menu. The method then
                // works on myListView and also requires the mPrint item to be enabled. A list that
                // is passed in is used without that menu check.
                bool isGridMenu = (_objListView == null);
                MailDragDropManager wListView = isGridMenu ? myListView : _objListView;
                if (wListView == null || wListView.SelectedItems.Count < 1 || (isGridMenu && !mPrint.IsEnabled))
                {
                    return;
                }

                // The indexes are positions in the default collection view of the list's
                // ItemsSource, which is why each item is fetched through that view.
                List<int> indexes = SelectedItemIndexes(false, _objListView);
                if (indexes.Count == 0)
                {
                    return;
                }

                ListCollectionView wCollection = (ListCollectionView)CollectionViewSource.GetDefaultView(wListView.ItemsSource);
                for (int j = 0; j < indexes.Count; ++j)
                {
                    int i = indexes[j];
                    Mail Item = (Mail)wCollection.GetItemAt(i);

                    // A Read value of "rss" marks a feed entry, whose File is either a link or a
                    // stored item.
                    if (Item.Read == "rss")
                    {
                        if (Item.File.Length == 0 || (Item.File.ToLower().IndexOf("http") < 0 && Item.File.ToLower().IndexOf("ftp") < 0 && Item.File.ToLower().IndexOf("file:") < 0))
                        {
                            if (Item.File.Length > 0 || !string.IsNullOrEmpty(Item.Message))
                            {
                                // The rendered entry goes into the shared HFile field under the
                                // temp mail folder. Any file already there is deleted first, so
                                // the print shows only this entry.
                                HFile = App.TempMailPath + App.HFile;
                                string part_text = App.DecodeString(Item.Message);
                                App.WaitForDeleteFile(HFile);
                                // Text that holds both < and > is treated as HTML, passed through
                                // SmartHtml and written in UTF-16. Any other text is converted to
                                // HTML and written with App.DP_Encoding.
                                if (part_text.IndexOf("<") >= 0 && part_text.IndexOf(">") >= 0)
                                {
                                    App.StringToFile(App.SmartHtml(part_text), HFile, Encoding.Unicode);
                                }
                                else
                                {
                                    App.TextToFile(App.TextToHTML(part_text), HFile, App.DP_Encoding);
                                }

                                if (App.SafeFileExists(HFile))
                                {
                                    // The subject and receive time come from the entry; the sender
                                    // and recipient slots are passed empty.
                                    App.PrintHtml(App.PrintableMailFile(HFile, Item.Subject, "", "", Item.Received));
                                }
                            }
                            else
                            {
                                // Reached only when both File and Message are empty, so File is
                                // passed on as it is.
                                App.PrintHtml(Item.File);
                            }
                        }
                        else
                        {
                            App.PrintHtml(Item.File);
                        }
                    }
                    else
                    {
                        // isGridMenu becomes localListView here. For the main grid the file name
                        // is therefore resolved inside the mailbox folder; for any other list,
                        // File is used as given. A cached extraction of the same object is reused.
                        if (ExtractSelectedEmail(Item, App.TempMailPath, isGridMenu))
                        {
                            App.PrintHtml(App.PrintableMailFile(App.TempMailPath, Item.Subject, Item.From, Item.To, Item.Received));
                        }
                    }
                }

                // Runs once after the whole loop, and only when no exception left it.
                QuickMailPreview();
            }
            catch (Exception ex)
            {
                if (App.DebugMode)
                {
                    App.DebugMsg("СОБЫТИЕ №1161:   " + ex.Message);
                }
            }
        }

        public bool ExtractSelectedEmail(Mail opnMailObj, string ExtractPath, bool localListView = true)
        {
            // Passes no explicit mail file and a size limit of 0, so the path comes from the
            // message and a file of any size is extracted.
            return ExtractSelectedEmail(opnMailObj, ExtractPath, "", 0, localListView);
        }

        public bool ExtractSelectedEmail(Mail opnMailObj, string ExtractPath, string MailFile, double maxSizeMBForExtract = 0, bool localListView = true)
        {
            // Extracts a message's stored file into ExtractPath through ExtractEmail in preview
            // mode and returns whether that worked. LastExtractedEmail holds the last object that
            // was extracted successfully. A repeat call for that same instance returns true at
            // once, as long as body.html is still in the target folder.
            bool isExtract = false;

            // A null message also clears the cache, so the next real message is always extracted
            // afresh.
            if (opnMailObj == null)
            {
                LastExtractedEmail = null;
                return false;
            }

            string bodyHtml = ExtractPath + "body.html";
            string bodyText = ExtractPath + "body.txt";
            // The match is by object reference, and the shortcut needs body.html. A message that
            // was extracted only as body.txt is extracted again on each call.
            if (opnMailObj == LastExtractedEmail && App.SafeFileExists(bodyHtml))
            {
                return true;
            }

            try
            {
                string fileName = opnMailObj.File;
                // An empty File skips all the work, and the method returns false.
                if (fileName.Length > 0)
                {
                    // An explicit MailFile is used only if it exists. Otherwise, for local lists,
                    // the stored name is joined to the folder's files subfolder under
                    // getMailFolderPath; for other lists, File is taken as a full path.
                    if (MailFile.Length > 0 && App.SafeFileExists(MailFile))
                    {
                        fileName = MailFile;
                    }
                    else
                    {
                        fileName = localListView ? App.getMailFolderPath(opnMailObj.Folder, opnMailObj.MailBox) + "\\files\\" + fileName : fileName;
                    }

                    // With a limit set, a file whose getFileSize result is above
                    // maxSizeMBForExtract returns true without being extracted and without
                    // updating the cache. A missing file returns false. A limit of 0 skips both
                    // checks.
                    if (maxSizeMBForExtract > 0)
                    {
                        if (App.SafeFileExists(fileName))
                        {
                            if (App.getFileSize(fileName, true) > maxSizeMBForExtract)
                            {
                                return true;
                            }
                        }
                        else
                        {
                            return false;
                        }
                    }

                    // extEditMode is set before every extraction attempt. The decoded Message is
                    // handed to ExtractEmail along with the file.
                    extEditMode = true;
                    isExtract = ExtractEmail(fileName, ExtractPath, "preview", false, App.DecodeString(opnMailObj.Message));
                    // Re-encoding runs only for a plain-text result, where body.txt exists without
                    // body.html, and only when both Charset1 and Charset2 are non-empty. The text
                    // is read as UTF-16, converted through App.ReEncode using the two charsets,
                    // and written back to the same file in UTF-16.
                    if (isExtract && App.SafeFileExists(bodyText) && !App.SafeFileExists(bodyHtml) && opnMailObj.Charset1.Length > 0 && opnMailObj.Charset2.Length > 0)
                    {
                        // Если письмо без HTML, но с {Charset}, то выполняем перекодировку
                        try
                        {
                            string plainBody = App.TextFromFile(bodyText, Encoding.Unicode);
                            if (plainBody.Length > 0)
                            {
                                // The old body.txt is deleted first and then written again with
                                // the converted text; an empty body is left as it is.
                                App.WaitForDeleteFile(bodyText);
                                App.TextToFile(App.ReEncode(opnMailObj.Charset1, opnMailObj.Charset2, plainBody), bodyText, Encoding.Unicode);
                            }
                        }
                        catch (Exception ex)
                        {
                            if (App.DebugMode)
                            {
                                App.DebugMsg("СОБЫТИЕ №1162:   " + ex.Message);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (App.DebugMode)
                {
                    App.DebugMsg("СОБЫТИЕ №1163:   " + ex.Message);
                }
            }

            // Only a successful extraction updates the cache. Failures and the size-limit shortcut
            // leave the previous value in place.
            if (isExtract)
            {
                LastExtractedEmail = opnMailObj;
            }

            return isExtract;
        }

        // ==================== РЕКВИЗИТЫ ДОСТАВКИ ====================

        public bool ConfirmRead(string MbName, string ExtSbj, string ExtFrom)
        {
            // The three-argument form uses the sender string as the notification address too.
            return ConfirmRead(MbName, ExtFrom, ExtSbj, ExtFrom);
        }

        public bool ConfirmRead(string MbName, string ConfirmAddress, string ExtSbj, string ExtFrom)
        {
            // A read receipt is considered only when the address is non-empty, is not "none" in
            // any letter case, and App.SendNotifications is on. With App.ApproveConfirms the user
            // is asked first. The result of that approved send is not stored, so the method
            // returns true only on the path without approval, when SendConfirmRead succeeds.
            bool isSend = false;

            if (ConfirmAddress.Length > 0 && ConfirmAddress.ToLower() != "none" &&  App.SendNotifications)
            {
                if (App.ApproveConfirms)
                {
                    try
                    {
                        // Запросить разрешение на отправку уведомления
                        string strFrom = App.StringsToString(App.StrToEmails(ExtFrom)).Replace(">", "").Replace("<", "").Replace(" ", "");
                        if (App.ConfirmDialogue("Запрос уведомления о прочтении", "Вы хотите отправить уведомление о прочтении для " + strFrom + " на письмо «" + ExtSbj + "»?"))
                        {
                            SendConfirmRead(MbName, ConfirmAddress, ExtSbj, ExtFrom);
                        }
                    }
                    catch (Exception ex)
                    {
                        if (App.DebugMode)
                        {
                            App.DebugMsg("СОБЫТИЕ №1164:   " + ex.Message);
                        }
                    }
                }
                else
                {
                    isSend = SendConfirmRead(MbName, ConfirmAddress, ExtSbj, ExtFrom);
                }
            }

            return isSend;
        }

        public bool SendConfirmRead(string MbName, string ConfirmAddress, string ExtSbj, string ExtFrom)
        {
            // Builds a read receipt in the mailbox outbox and starts sending it. The outbox folder
            // and its files subfolder are created if missing. The message file gets a free name
            // from SetNumExt, based on "M_tdm_confirm", and the outbox messages.xml is passed to
            // CreateEmail as the index file.
            bool isSend = false;
            try
            {
                if (ConfirmAddress.Length > 0 && ConfirmAddress.ToLower() != "none")
                {
                    string outLocalFolderPath = App.getMailFolderPath("outbox", MbName);
                    if (!Directory.Exists(outLocalFolderPath))
                    {
                        Directory.CreateDirectory(outLocalFolderPath);
                    }
                    string outMessagesFilePath = outLocalFolderPath + "messages.xml";
                    outLocalFolderPath = outLocalFolderPath + "files\\";
                    if (!Directory.Exists(outLocalFolderPath))
                    {
                        Directory.CreateDirectory(outLocalFolderPath);
                    }

                    string ExtFileName = "M_tdm";
                    string FNameT = outLocalFolderPath + App.SetNumExt(outLocalFolderPath, ExtFileName + "_confirm");
                    string FSbjT = App.Subject_Notification + ExtSbj;
                    // The body holds the mailbox name, its notification text without trailing line
                    // breaks, the program name, prefix and version, and the current local time.
                    string FBodyT = "Reading Notification Mail\n" + MbName + " - " + App.RemoveEndLineBreaks(App.getNotification(MbName)) + " (" + App.AppName.ToUpper() + App.AppPFX + " v" + App.AppVer + "): " + DateTime.Now.ToString();

                    string PriorID = "none";
                    string PriorApp = "";
                    string PriorityM = "Normal";
                    string NoSave = "false";
                    List<string> XMLheaders = new List<string>();
                    // This X-TypeMail header marks the message as a read confirmation; the receive
                    // variant writes its own value.
                    XMLheaders.Add("X-TypeMail: Confirm Of Read");

                    // Костыль для транспола
                    string strFrom = App.StringsToString(App.StrToEmails(ExtFrom)).Replace(">", "").Replace("<", "").Replace(" ", "");


                    // Nothing is created when the stripped sender address is empty. ConfirmAddress
                    // only decides whether a receipt is built; it is not among the values passed
                    // to CreateEmail.
                    if (strFrom.Length > 0  && FSbjT.Length > 0 && FBodyT.Length > 0 && NewMail.CreateEmail(FNameT, outMessagesFilePath, App.NewMailEncoding, FSbjT, FBodyT, FBodyT, "", new List<string>(), new List<string>(), "", MbName, "", "", "", strFrom, "", "", PriorID, PriorApp, PriorityM, NoSave, false, false, false, XMLheaders))
                    {
                        isSend = true;
                        // The result becomes true once the message is created, whether or not a
                        // send session actually starts.
                        SendFromOutbox(MbName);
                    }
                }
            }
            catch (Exception ex)
            {
                if (App.DebugMode)
                {
                    App.DebugMsg("СОБЫТИЕ №1165:   " + ex.Message);
                }
            }

            return isSend;
        }

        public void SendFromOutbox(string MbName)
        {
            // Refreshes the mailbox's unread counts before sending. While Connecting is set, it
            // only sets RepeatTransportSession and returns. Otherwise it clears ManualSR and
            // starts a send-only session, but only if App.IsOnlineMode reports this mailbox
            // online.
            ShowUnreads(MbName);
            if (Connecting)
            {
                RepeatTransportSession = true;
                return;
            }
            if (App.IsOnlineMode(MbName))
            {
                ManualSR = false;
                SendReceive("", MbName, "send");
            }
        }

        public bool ConfirmReceive(string MbName, string ExtSbj, string ExtFrom)
        {
            // As in the read overload, the sender string also serves as the notification address.
            return ConfirmReceive(MbName, ExtFrom, ExtSbj, ExtFrom);
        }

        public bool ConfirmReceive(string MbName, string ConfirmAddress, string ExtSbj, string ExtFrom)
        {
            // Follows ConfirmRead, with receipt wording and SendConfirmReceive. The same return
            // rule holds: an approved send still returns false.
            bool isSend = false;

            if (ConfirmAddress.Length > 0 && ConfirmAddress.ToLower() != "none" && App.SendNotifications)
            {
                if (App.ApproveConfirms)
                {
                    try
                    {
                        // Запросить разрешение на отправку уведомления
                        string strFrom = App.StringsToString(App.StrToEmails(ExtFrom)).Replace(">", "").Replace("<", "").Replace(" ", "");
                        if (App.ConfirmDialogue("Запрос уведомления о получении письма", "Вы хотите отправить уведомление о получении письма от " + strFrom + " на письмо «" + ExtSbj + "»?"))
                        {
                            SendConfirmReceive(MbName, ConfirmAddress, ExtSbj, ExtFrom);
                        }
                    }
                    catch (Exception ex)
                    {
                        if (App.DebugMode)
                        {
                            App.DebugMsg("СОБЫТИЕ №1166:   " + ex.Message);
                        }
                    }
                }
                else
                {
                    isSend = SendConfirmReceive(MbName, ConfirmAddress, ExtSbj, ExtFrom);
                }
            }

            return isSend;
        }

        public bool SendConfirmReceive(string MbName, string ConfirmAddress, string ExtSbj, string ExtFrom)
        {
            // Built the same way as SendConfirmRead, but with the receipt subject prefix,
            // App.Blank_Notification_Received in the body and a receive X-TypeMail header. It
            // sends inline instead of calling SendFromOutbox, and it checks the global
            // App.OfflineMode rather than the per-mailbox online state.
            bool isSend = false;
            try
            {
                if (ConfirmAddress.Length > 0 && ConfirmAddress.ToLower() != "none")
                {
                    string outLocalFolderPath = App.getMailFolderPath("outbox", MbName);
                    if (!Directory.Exists(outLocalFolderPath))
                    {
                        Directory.CreateDirectory(outLocalFolderPath);
                    }
                    string outMessagesFilePath = outLocalFolderPath + "messages.xml";
                    outLocalFolderPath = outLocalFolderPath + "files\\";
                    if (!Directory.Exists(outLocalFolderPath))
                    {
                        Directory.CreateDirectory(outLocalFolderPath);
                    }

                    string ExtFileName = "M_tdm";
                    string FNameT = outLocalFolderPath + App.SetNumExt(outLocalFolderPath, ExtFileName + "_confirm");
                    string FSbjT = App.Subject_Notification_Received + ExtSbj;
                    string FBodyT = "Receive Notification Mail\n" + MbName + " - " + App.RemoveEndLineBreaks(App.Blank_Notification_Received) + " (" + App.AppName.ToUpper() + App.AppPFX + " v" + App.AppVer + "): " + DateTime.Now.ToString();

                    string PriorID = "none";
                    string PriorApp = "";
                    string PriorityM = "Normal";
                    string NoSave = "false";
                    List<string> XMLheaders = new List<string>();
                    XMLheaders.Add("X-TypeMail: Confirm Of Receive");

                    // Костыль для транспола
                    string strFrom = App.StringsToString(App.StrToEmails(ExtFrom)).Replace(">", "").Replace("<", "").Replace(" ", "");

                    if (strFrom.Length > 0 && FSbjT.Length > 0 && FBodyT.Length > 0 && NewMail.CreateEmail(FNameT, outMessagesFilePath, App.NewMailEncoding, FSbjT, FBodyT, FBodyT, "", new List<string>(), new List<string>(), "", MbName, "", "", "", strFrom, "", "", PriorID, PriorApp, PriorityM, NoSave, false, false, false, XMLheaders))
                    {
                        isSend = true;
                        ShowUnreads(MbName);
                        if (Connecting)
                        {
                            RepeatTransportSession = true;
                        }
                        else
                        {
                            if (!App.OfflineMode)
                            {
                                ManualSR = false;
                                SendReceive("", MbName, "send");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (App.DebugMode)
                {
                    App.DebugMsg("СОБЫТИЕ №1167:   " + ex.Message);
                }
            }

            return isSend;
        }

        private void mMailboxRules_Click(object sender, RoutedEventArgs e)
        {
            // Both this WPF menu item and the Telerik folder-menu item below open the same mailbox
            // rules through App.MailboxRules.
            App.MailboxRules();
        }

        private void fldRulesMailBox_Click(object sender, RadRoutedEventArgs e)
        {
            App.MailboxRules();
        }

        // ==================== АУДИО/ВИДЕО ====================

        // Создать аудио прикрепление
        private void mAttachSound_Click(object sender, RoutedEventArgs e)
        {
            // When the temp folder is missing, the handler does nothing and shows no warning.
            if (!Directory.Exists(App.TempPath))
            {
                return;
            }

            try
            {
                // SetNumNameFile supplies a name not yet used in the temp folder, so repeated
                // recordings do not overwrite each other.
                string wFileName = App.TempPath + App.SetNumNameFile(App.TempPath, "voice_message.wav");
                string wTitle = "Аудио запись";
                RecordSound RecSoundWindow = new RecordSound(wFileName);
                // When canLoaded is false, the recorder could not start and the user gets the
                // device warning.
                if (RecSoundWindow.canLoaded)
                {
                    RecSoundWindow.Title = wTitle;
                    App.PlaySound("dialogue");
                    // canTopInfo is off only while the modal dialog is open and is turned back on
                    // right after it closes.
                    App.canTopInfo = false;
                    bool? ret = RecSoundWindow.ShowDialog();
                    App.canTopInfo = true;
                    if (ret == true)
                    {
                        // On OK, an existing recording is offered through MoveFileDlg with a
                        // suggested file name and title, owned by this window's handle. On cancel
                        // or close, the temp file is deleted.
                        if (App.SafeFileExists(wFileName))
                        {
                            App.MoveFileDlg(new System.Windows.Interop.WindowInteropHelper(this).Handle, wFileName, "Аудио запись.wav", "Аудио запись");
                        }
                    }
                    else
                    {
                        App.WaitForDeleteFile(wFileName);
                    }

                    // Close has its own try, so a failure there is only logged and does not raise
                    // the device warning.
                    try
                    {
                        RecSoundWindow.Close();
                    }
                    catch (Exception ex)
                    {
                        if (App.DebugMode)
                        {
                            App.DebugMsg("СОБЫТИЕ №1170:   " + ex.Message);
                        }
                    }
                }
                else
                {
                    App.WarningInform("Нет доступа к устройству звукозаписи!");
                }
            }
            catch
            {
                // Any other exception, including one from the recorder's constructor, is shown to
                // the user as the device-access warning.
                App.WarningInform("Нет доступа к устройству звукозаписи!");
            }
        }

        // Создать видео прикрепление
        private void mAttachVideo_Click(object sender, RoutedEventArgs e)
        {
            // Follows the same steps as the audio handler, using RecordVideo, an .avi temp name
            // and video wording.
            if (!Directory.Exists(App.TempPath))
            {
                return;
            }

            try
            {
                string wFileName = App.TempPath + App.SetNumNameFile(App.TempPath, "video_message.avi");
                string wTitle = "Видео запись";

                RecordVideo RecVideoWindow = new RecordVideo(wFileName);
                if (RecVideoWindow.canLoaded)
                {
                    RecVideoWindow.Title = wTitle;
                    App.PlaySound("dialogue");
                    App.canTopInfo = false;
                    bool? ret = RecVideoWindow.ShowDialog();
                    App.canTopInfo = true;
                    if (ret == true)
                    {
                        if (App.SafeFileExists(wFileName))
                        {
                            App.MoveFileDlg(new System.Windows.Interop.WindowInteropHelper(this).Handle, wFileName, "Видео запись.avi", "Видео запись");
                        }
                    }
                    else
                    {
                        App.WaitForDeleteFile(wFileName);
                    }

                    try
                    {
                        RecVideoWindow.Close();
                    }
                    catch (Exception ex)
                    {
                        if (App.DebugMode)
                        {
                            App.DebugMsg("СОБЫТИЕ №1171:   " + ex.Message);
                        }
                    }
                }
                else
                {
                    App.WarningInform("Нет доступа к устройству видеозаписи!");
                }
            }
            catch
            {
                App.WarningInform("Нет доступа к устройству видеозаписи!");
            }
        }

        // ==================== УПРАВЛЕНИЕ ПАПКАМИ ПОЧТЫ ====================

        private void fldEdit_Click(object sender, RadRoutedEventArgs e)
        {
            // Edits the name and external path of the mail folder in ContextItem. Uid names the
            // folder under App.MailFolderPath that holds mailfolders.xml. Tag is the folder type,
            // HeaderStringFormat the bare name and DisplayMemberPath the external path. The dialog
            // comes back until the chosen name is unique or the user cancels.
            try
            {
                if (ContextItem.Uid.Length > 0 && ContextItem.Tag != null && !string.IsNullOrEmpty(ContextItem.Tag.ToString()))
                {
                    // oldName fills the dialog's name box. After each accepted attempt it takes
                    // the typed name, so a rejected name reappears for correction.
                    string oldName = ContextItem.HeaderStringFormat;
                    string strFileName, cntTitle;
                    dlgFolder folderWindow;
                    XDocument tDoc;
                    IEnumerable<XElement> query;
                    bool isUpdate;
                    string nEvent;

                    while (true)
                    {
                        strFileName = App.MailFolderPath + ContextItem.Uid + "\\mailfolders.xml";
                        // The handler ends without a message for the mailbox root node, which has
                        // no parent and a Tag equal to Uid ignoring case, or when mailfolders.xml
                        // is missing.
                        if (ContextItem == null || ((ContextItem.ParentItem == null && ContextItem.Tag.ToString().ToLower() == ContextItem.Uid.ToLower()) || !App.SafeFileExists(strFileName)))
                        {
                            return;
                        }

                        cntTitle = "Параметры папки «" + ContextItem.HeaderStringFormat + "»";
                        folderWindow = new dlgFolder();
                        folderWindow.Title = cntTitle;
                        folderWindow.FolderName.Text = oldName;

                        string wTag = ContextItem.Tag.ToString();
                        int i = 0;
                        // Selects the first type whose Tag contains the folder's tag as a
                        // substring. If none matches, index 0 stays selected.
                        for (int index = 0; index < folderWindow.FolderType.Items.Count; index++)
                        {
                            if (((RibbonComboBoxItem)folderWindow.FolderType.Items.GetItemAt(index)).Tag.ToString().IndexOf(wTag) >= 0)
                            {
                                i = index;
                                break;
                            }
                        }
                        folderWindow.FolderType.SelectedIndex = i;

                        // Path type 1 means an external folder and is chosen when
                        // DisplayMemberPath is set; with App.ks23 it is forced to 0.
                        i = 0;
                        if (ContextItem.DisplayMemberPath.Length > 0)
                        {
                            i = 1;
                        }
                        if (App.ks23)
                        {
                            // Внешние колдеры закрываем в ks23 до отдельного распоряжения
                            folderWindow.FolderPathType.SelectedIndex = 0;
                        }
                        else
                        {
                            folderWindow.FolderPathType.SelectedIndex = i;
                        }
                        folderWindow.FolderPath.Text = ContextItem.DisplayMemberPath;

                        // The type list is shown but locked, so only the name and path can change.
                        folderWindow.FolderType.IsEnabled = false;
                        folderWindow.FolderType.Opacity = 0.5;

                        App.PlaySound("dialogue");
                        App.canTopInfo = false;
                        bool? ret = folderWindow.ShowDialog();
                        App.canTopInfo = true;
                        if (ret == true)
                        {
                            // Accepting with an empty name closes the dialog and leaves the file
                            // unchanged.
                            if (ContextItem == null || folderWindow.FolderName.Text.Length == 0)
                            {
                                try
                                {
                                    folderWindow.Close();
                                }
                                catch (Exception ex)
                                {
                                    if (App.DebugMode)
                                    {
                                        App.DebugMsg("СОБЫТИЕ №1172:   " + ex.Message);
                                    }
                                }
                                return;
                            }

                            if (App.ks23)
                            {
                                // Внешние колдеры закрываем в ks23 до отдельного распоряжения
                                folderWindow.FolderPathType.SelectedIndex = 0;
                            }

                            oldName = folderWindow.FolderName.Text;

                            // The file is loaded again on every attempt. query is a lazy query
                            // over this document, so the update loop after the break reads the
                            // same tDoc that is then saved.
                            tDoc = XDocument.Load(strFileName);
                            query =
                                from c in tDoc.Elements("folders").Elements("folder")
                                select c;

                            isUpdate = false;

                            // The type read from the dialog is lower-cased. If App.IsSystemFolder
                            // rejects it, the folder keeps its current tag.
                            nEvent = ((RibbonComboBoxItem)folderWindow.FolderType.Items.GetItemAt(folderWindow.FolderType.SelectedIndex)).Tag.ToString();
                            if (nEvent.Length > 0)
                            {
                                nEvent = nEvent.ToLower();
                            }
                            if (!App.IsSystemFolder(nEvent))
                            {
                                nEvent = wTag;
                            }

                            // 1. Проверить наличие папки с таким именем
                            int cntResult = 0;
                            foreach (XElement x in query)
                            {
                                if (x.Element("fEvent").Value.ToLower() == nEvent.ToLower())
                                {
                                    if (x.Element("fName").Value.ToLower() == folderWindow.FolderName.Text.ToLower())
                                    {
                                        cntResult++;
                                    }
                                }
                            }
                            // Entries are compared by type and name, ignoring case. More than one
                            // match is a clash, and so is a single match whose name differs from
                            // the folder's current name. For example, renaming "Work" to "work"
                            // finds one match, its own entry, and passes. Renaming it to "Home"
                            // when a "Home" folder of that type exists finds a foreign match and
                            // reopens the dialog.
                            if (cntResult > 1 || (cntResult == 1 && folderWindow.FolderName.Text.ToLower() != ContextItem.HeaderStringFormat.ToLower()))
                            {
                                // Папка с таким названием уже существует!
                                App.InformDialogue("Внимание!", "Папка с таким названием уже существует!");
                            }
                            else
                            {
                                break;
                            }
                        }
                        else
                        {
                            try
                            {
                                folderWindow.Close();
                            }
                            catch (Exception ex)
                            {
                                if (App.DebugMode)
                                {
                                    App.DebugMsg("СОБЫТИЕ №1174:   " + ex.Message);
                                }
                            }
                            return;
                        }
                    }

                    // 2. Обновить список папок
                    bool isFind = false;
                    // oldEvent holds the folder's current name in lower case and is used to find
                    // its entry.
                    string oldEvent = ContextItem.HeaderStringFormat.ToLower();
                    string newName = folderWindow.FolderName.Text;

                    foreach (XElement x in query)
                    {
                        isUpdate = true;
                        // Only the first entry whose type equals the current Tag and whose name
                        // equals the current name is changed.
                        if (!isFind)
                        {
                            // Тег элемента дерева - идентификатор папки
                            if (x.Element("fEvent").Value.ToLower() == ContextItem.Tag.ToString().ToLower() && x.Element("fName").Value.ToLower() == oldEvent)
                            {
                                string supText = "";
                                isFind = true;
                                // supText keeps whatever the header shows after the bare name. For
                                // example, header "Inbox (3)" with bare name "Inbox" gives " (3)",
                                // so renaming to "Mail" shows "Mail (3)".
                                if (ContextItem.HeaderStringFormat.Length > 0 && ContextItem.HeaderStringFormat.Length < ContextItem.Header.ToString().Length)
                                {
                                    supText = ContextItem.Header.ToString().Substring(ContextItem.HeaderStringFormat.Length);
                                }

                                // Изменить название папки
                                x.Element("fName").Value = newName;
                                ContextItem.HeaderStringFormat = newName;
                                ContextItem.Header = newName + supText;
                                MailFolder.Header = newName;
                                UpdateImageListHeader(ContextItem.Tag.ToString(), newName);
                                // Tag changes only after UpdateImageListHeader has been given the
                                // old tag.
                                ContextItem.Tag = nEvent;
                                // XMLFolderName is set here so that the list reload below opens
                                // this folder.
                                XMLFolderName = nEvent;

                                // An external path is stored only outside ks23, with an external
                                // type selected, and only for an existing path longer than one
                                // character. Otherwise external mode is reset to "0" with an empty
                                // path.
                                if (!App.ks23 && folderWindow.FolderPathType.SelectedIndex > 0)
                                {
                                    if (folderWindow.FolderPath.Text.Length > 1 && Directory.Exists(folderWindow.FolderPath.Text))
                                    {
                                        // Тип папки - внешняя папка
                                        x.Element("fExternalMode").Value = "1";
                                        x.Element("fExternalPath").Value = folderWindow.FolderPath.Text;
                                        ContextItem.DisplayMemberPath = folderWindow.FolderPath.Text;
                                    }
                                    else
                                    {

                                        x.Element("fExternalMode").Value = "0";
                                        x.Element("fExternalPath").Value = "";
                                        ContextItem.DisplayMemberPath = "";
                                    }
                                }
                                else
                                {
                                    x.Element("fExternalMode").Value = "0";
                                    x.Element("fExternalPath").Value = "";
                                    ContextItem.DisplayMemberPath = "";
                                }
                                isUpdate = true;
                            }
                        }
                    }

                    // isUpdate becomes true on every pass of the loop above. The file is therefore
                    // saved and the list reloaded whenever mailfolders.xml has any folder entry,
                    // even if none matched.
                    if (isUpdate)
                    {
                        // Saves once; a failed save is reported to the user.
                        while (true)
                        {
                            try
                            {
                                // Сохранить файл
                                tDoc.Save(strFileName);
                                break;
                            }
                            catch
                            {
                                App.WarningInform("Не удалось сохранить список папок!");
                                break;
                            }
                        }

                        // Обновить список писем в папке
                        int Index = 0;
                        // The current selection is kept for the reload; a negative index, meaning
                        // no selection, becomes 0.
                        try
                        {
                            Index = myListView.SelectedIndex;
                            if (Index < 0)
                            {
                                Index = 0;
                            }
                        }
                        catch (Exception ex)
                        {
                            if (App.DebugMode)
                            {
                                App.DebugMsg("СОБЫТИЕ №1173:   " + ex.Message);
                            }
                        }
                        LoadMailList(XMLFolderName, Index, false);
                    }

                    // The dialog is closed at the end. Exceptions anywhere else in the handler are
                    // swallowed by the outer catch.
                    try
                    {
                        folderWindow.Close();
                    }
                    catch (Exception ex)
                    {
                        if (App.DebugMode)
                        {
                            App.DebugMsg("СОБЫТИЕ №1174:   " + ex.Message);
                        }
                    }
                }
            }
            catch
            {
            }
        }
    }
}
