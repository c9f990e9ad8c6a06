/*
 * Loads, applies and saves the column widths of a message list in this window, and handles saving
 * sort order, saving selected messages, the crypt log and viewing a certificate. Widths come from
 * SF_Fields_Width, a per-profile RSS file or a per-folder "fields.hdr" file. OpenFieldsWidths
 * parses them into the shared App.col*_ActualWidth values, and SetFieldsWidths copies those values
 * onto the columns. A stored width above zero shows a column; zero or below hides it.
 * SetFieldsWidths can call OpenFieldsWidths first, and it sets isLoadFldWdt once it has finished,
 * even after an error.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using DP_Crypto;
using DP_HtmlEditor;
using DP_WPF;
using DP_WPF.Controls;
using Telerik.Windows.Controls;
using Size = System.Windows.Size;
using Timer = System.Windows.Forms.Timer;

namespace PridaTix
{
    public partial class MainForm : Window
    {
        /// <summary>
        /// открытие ширины полей
        /// </summary>
        public bool OpenFieldsWidths()
        {
            // Any exception leaves the stored widths partly updated and makes the method return
            // false.
            try
            {
                string xmlFields = "";
                // The SF mode takes its widths from an in-memory string and never touches a file.
                if (SF)
                    xmlFields = SF_Fields_Width;
                else
                {
                    // RSS widths are stored once per profile, while mail widths are stored in each
                    // mailbox folder.
                    string pathFile = RSS
                                          ? App.ProfilePath + "rssfields.hdr"
                                          : App.getMailFolderPath(xmlFolderName, App.myMailBoxName, false) + "fields.hdr";

                    if (App.SafeFileExists(pathFile))
                        xmlFields = App.TextFromFile(pathFile);
                    else
                    {
                        // With no file yet, a default template is used and adjusted per folder.
                        // Inbound folders (inbox, confirms, junk) put a minus sign before the
                        // colTo value, and outbound folders (outbox, sent, sentconfirms, drafts)
                        // put one before the colFrom value. Deleted and failure keep both columns.
                        // Replace changes every occurrence of the key text in the template.
                        xmlFields = App.Message_List_Fields_Width;
                        switch (xmlFolderName)
                        {
                            case "inbox":
                                xmlFields = xmlFields.Replace("colTo=", "colTo=-");
                                break;
                            case "confirms":
                                xmlFields = xmlFields.Replace("colTo=", "colTo=-");
                                break;
                            case "junk":
                                xmlFields = xmlFields.Replace("colTo=", "colTo=-");
                                break;
                            case "outbox":
                                xmlFields = xmlFields.Replace("colFrom=", "colFrom=-");
                                break;
                            case "sent":
                                xmlFields = xmlFields.Replace("colFrom=", "colFrom=-");
                                break;
                            case "sentconfirms":
                                xmlFields = xmlFields.Replace("colFrom=", "colFrom=-");
                                break;
                            case "drafts":
                                xmlFields = xmlFields.Replace("colFrom=", "colFrom=-");
                                break;
                            case "deleted":
                                break;
                            case "failure":
                                break;
                        }
                        // Writing the default here means the next call reads the file instead of
                        // rebuilding the template. It also makes the RSS file exist after the
                        // first call, which changes the NoFldHdr check in SetFieldsWidths.
                        App.TextToFile(xmlFields, pathFile); // default save fields width
                    }
                }

                // проверка пустоты
                if (App.RemoveEndLineBreaks(xmlFields.Replace(" ", "")).Length == 0)
                    xmlFields = App.getConfig("profile", "Message_List_Fields_Width");

                // A basic format check: the text must contain both ';' and '=' past its first
                // character. For example, "colImp=20;" passes, but a text that starts with '='
                // fails, and the method returns false.
                if (xmlFields.Length > 0 && xmlFields.IndexOf(";") >= 0x1 && xmlFields.IndexOf("=") >= 0x1)
                {
                    // применение загруженных значений            
                    int tmpInt = OpenFieldsWidth("colImp", xmlFields, 0); if (tmpInt != 0)
                        App.colImp_ActualWidth = tmpInt;
                    tmpInt = OpenFieldsWidth("colFlag", xmlFields, 0); if (tmpInt != 0)
                        App.colFlag_ActualWidth = tmpInt;
                    tmpInt = OpenFieldsWidth("colType", xmlFields, 0); if (tmpInt != 0)
                        App.colType_ActualWidth = tmpInt;
                    tmpInt = OpenFieldsWidth("colAtt", xmlFields, 0); if (tmpInt != 0)
                        App.colAtt_ActualWidth = tmpInt;
                    tmpInt = OpenFieldsWidth("colFrom", xmlFields, 0); if (tmpInt != 0)
                        App.colFrom_ActualWidth = tmpInt;
                    tmpInt = OpenFieldsWidth("colTo", xmlFields, 0); if (tmpInt != 0)
                        App.colTo_ActualWidth = tmpInt;
                    tmpInt = OpenFieldsWidth("colSubject", xmlFields, 0); if (tmpInt != 0)
                        App.colSubject_ActualWidth = tmpInt;
                    tmpInt = OpenFieldsWidth("colFile", xmlFields, 0); if (tmpInt != 0)
                        App.colFile_ActualWidth = tmpInt;
                    tmpInt = OpenFieldsWidth("colReceived", xmlFields, 0); if (tmpInt != 0)
                        App.colReceived_ActualWidth = tmpInt;
                    tmpInt = OpenFieldsWidth("colFSize", xmlFields, 0); if (tmpInt != 0)
                        App.colFSize_ActualWidth = tmpInt;
                    tmpInt = OpenFieldsWidth("colMailBox", xmlFields, 0); if (tmpInt != 0)
                        App.colMailBox_ActualWidth = tmpInt;
                    tmpInt = OpenFieldsWidth("colFolderName", xmlFields, 0); if (tmpInt != 0)
                        App.colFolderName_ActualWidth = tmpInt;

                    // True only when the text passed the format check. An empty or malformed
                    // source returns false below.
                    return true;
                }

            }
            catch (Exception err)
            {
                // Errors are reported only in debug mode. Otherwise they are silently swallowed.
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1242:   " + err.Message);
            }
            return false;
        }

        /// <summary>
        /// установка ширины полей
        /// </summary>
        public void SetFieldsWidths() { SetFieldsWidths(""); }
        /// <summary>
        /// The overloads fill in an empty exclusion list and default to reloading the widths from
        /// storage.
        /// </summary>
        public void SetFieldsWidths(string blank_exclude) { SetFieldsWidths(blank_exclude, true); }
        public void SetFieldsWidths(bool doOpenFieldsWidths) { SetFieldsWidths("", doOpenFieldsWidths); }

        /// <summary>
        /// blank_exclude lists column names, each followed by ';', matched without regard to case.
        /// For example, "colTo;colFile;" hides those two columns. The list only takes effect under
        /// the conditions set below.
        /// </summary>
        public void SetFieldsWidths(string blank_exclude, bool doOpenFieldsWidths)
        {
            try
            {
                // By default nothing is excluded, so columns depend only on the sign of their
                // stored width.
                string hideFields = "";
                // Checked before OpenFieldsWidths runs, because that call may create the RSS file
                // as a default.
                bool NoFldHdr = !App.SafeFileExists(App.ProfilePath + "rssfields.hdr");
                // Parsed as RSS || (SF && empty SF widths). In RSS mode, or in SF mode with a
                // blank width string, the caller's exclusion list applies.
                if (RSS || SF && App.RemoveEndLineBreaks(SF_Fields_Width.Replace(" ", "")).Length == 0)
                    hideFields = blank_exclude; // откл автоскрытия, если нет данных ширины полей в профиле
                // Short-circuit order matters: OpenFieldsWidths runs only when reloading is
                // requested. Its failure applies the exclusion list only outside SF mode.
                if (doOpenFieldsWidths && !OpenFieldsWidths() && !SF)
                    hideFields = blank_exclude;

                // приращение ширины RSS ленты, если нет файла rssfields
                if (RSS && NoFldHdr) App.colSubject_ActualWidth = (Math.Abs(App.colSubject_ActualWidth)) * 2;

                // A column gets its stored width only if that width is positive and its name is
                // not in hideFields. Otherwise it is collapsed to zero width.
                if ((App.colImp_ActualWidth > 0) && (hideFields.Length == 0 || hideFields.ToLower().IndexOf("colimp;") < 0))
                    colImp.Width = App.colImp_ActualWidth; else colImp.Width = 0;
                if ((App.colFlag_ActualWidth > 0) && (hideFields.Length == 0 || hideFields.ToLower().IndexOf("colflag;") < 0))
                    colFlag.Width = App.colFlag_ActualWidth; else colFlag.Width = 0;
                if ((App.colType_ActualWidth > 0) && (hideFields.Length == 0 || hideFields.ToLower().IndexOf("coltype;") < 0))
                    colType.Width = App.colType_ActualWidth; else colType.Width = 0;
                if ((App.colAtt_ActualWidth > 0) && (hideFields.Length == 0 || hideFields.ToLower().IndexOf("colatt;") < 0))
                    colAtt.Width = App.colAtt_ActualWidth; else colAtt.Width = 0;
                if ((App.colFrom_ActualWidth > 0) && (hideFields.Length == 0 || hideFields.ToLower().IndexOf("colfrom;") < 0))
                    colFrom.Width = App.colFrom_ActualWidth; else colFrom.Width = 0;
                if ((App.colTo_ActualWidth > 0) && (hideFields.Length == 0 || hideFields.ToLower().IndexOf("colto;") < 0))
                    colTo.Width = App.colTo_ActualWidth; else colTo.Width = 0;
                if ((App.colSubject_ActualWidth > 0) && (hideFields.Length == 0 || hideFields.ToLower().IndexOf("colsubject;") < 0))
                    colSubject.Width = App.colSubject_ActualWidth; else colSubject.Width = 0;
                if ((App.colFile_ActualWidth > 0) && (hideFields.Length == 0 || hideFields.ToLower().IndexOf("colfile;") < 0))
                    colFile.Width = App.colFile_ActualWidth; else colFile.Width = 0;
                if ((App.colReceived_ActualWidth > 0) && (hideFields.Length == 0 || hideFields.ToLower().IndexOf("colreceived;") < 0))
                    colReceived.Width = App.colReceived_ActualWidth; else colReceived.Width = 0;
                if ((App.colFSize_ActualWidth > 0) && (hideFields.Length == 0 || hideFields.ToLower().IndexOf("colfsize;") < 0))
                    colFSize.Width = App.colFSize_ActualWidth; else colFSize.Width = 0;
                if ((App.colMailBox_ActualWidth > 0) && (hideFields.Length == 0 || hideFields.ToLower().IndexOf("colmailbox;") < 0))
                    colMailBox.Width = App.colMailBox_ActualWidth; else colMailBox.Width = 0;
                if ((App.colFolderName_ActualWidth > 0) && (hideFields.Length == 0 || hideFields.ToLower().IndexOf("colfoldername;") < 0))
                    colFolderName.Width = App.colFolderName_ActualWidth; else colFolderName.Width = 0;

                // добавление в список скрываемых колонок
                if (hideFields.Length > 0)
                {
                    // The second pass also flips the stored width of each excluded column to
                    // negative, keeping its size. For example, 120 becomes -120, and -120 stays
                    // -120. Later applies then keep it hidden while its size is remembered.
                    if (hideFields.ToLower().IndexOf("colimp;") >= 0)
                    {
                        colImp.Width = 0;
                        App.colImp_ActualWidth = -Math.Abs(App.colImp_ActualWidth);
                    }
                    if (hideFields.ToLower().IndexOf("colflag;") >= 0)
                    {
                        colFlag.Width = 0;
                        App.colFlag_ActualWidth = -Math.Abs(App.colFlag_ActualWidth);
                    }
                    if (hideFields.ToLower().IndexOf("coltype;") >= 0)
                    {
                        colType.Width = 0;
                        App.colType_ActualWidth = -Math.Abs(App.colType_ActualWidth);
                    }
                    if (hideFields.ToLower().IndexOf("colatt;") >= 0)
                    {
                        colAtt.Width = 0;
                        App.colAtt_ActualWidth = -Math.Abs(App.colAtt_ActualWidth);
                    }
                    if (hideFields.ToLower().IndexOf("colfrom;") >= 0)
                    {
                        colFrom.Width = 0;
                        App.colFrom_ActualWidth = -Math.Abs(App.colFrom_ActualWidth);
                    }
                    if (hideFields.ToLower().IndexOf("colto;") >= 0)
                    {
                        colTo.Width = 0;
                        App.colTo_ActualWidth = -Math.Abs(App.colTo_ActualWidth);
                    }
                    if (hideFields.ToLower().IndexOf("colsubject;") >= 0)
                    {
                        colSubject.Width = 0;
                        App.colSubject_ActualWidth = -Math.Abs(App.colSubject_ActualWidth);
                    }
                    if (hideFields.ToLower().IndexOf("colfile;") >= 0)
                    {
                        colFile.Width = 0;
                        App.colFile_ActualWidth = -Math.Abs(App.colFile_ActualWidth);
                    }
                    if (hideFields.ToLower().IndexOf("colreceived;") >= 0)
                    {
                        colReceived.Width = 0;
                        App.colReceived_ActualWidth = -Math.Abs(App.colReceived_ActualWidth);
                    }
                    if (hideFields.ToLower().IndexOf("colfsize;") >= 0)
                    {
                        colFSize.Width = 0;
                        App.colFSize_ActualWidth = -Math.Abs(App.colFSize_ActualWidth);
                    }
                    if (hideFields.ToLower().IndexOf("colmailbox;") >= 0)
                    {
                        colMailBox.Width = 0;
                        App.colMailBox_ActualWidth = -Math.Abs(App.colMailBox_ActualWidth);
                    }
                    if (hideFields.ToLower().IndexOf("colfoldername;") >= 0)
                    {
                        colFolderName.Width = 0;
                        App.colFolderName_ActualWidth = -Math.Abs(App.colFolderName_ActualWidth);
                    }
                }
            }
            catch (Exception err)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1243:   " + err.Message);
            }
            // Set after the try/catch, so the flag is raised even when applying the widths failed
            // partway.
            isLoadFldWdt = true;
        }
        /// <summary>
        /// Сохранение сортировки
        /// </summary>
        public void SaveSorting(string sType)
        {
            try
            {
                // RSS lists and empty sort strings are never saved.
                if (RSS || sType.Length == 0) return;
                // SF mode writes to the shared search fields file. Mail folders get their own
                // "fields.srt".
                string pathFile = App.SearchFieldsFile;
                if (!SF)
                {
                    string fld_path = App.getMailFolderPath(xmlFolderName, App.myMailBoxName, false);
                    // When the mailbox folder does not exist, nothing is written, so saving never
                    // creates the folder.
                    if (!Directory.Exists(fld_path)) return; //мониторинг ящика отключён или пуст                    
                    pathFile = fld_path + "fields.srt";
                }
                // The sort string is written with the application's own encoding, not the default
                // one.
                App.TextToFile(sType, pathFile, App.DP_Encoding);
            }
            catch (Exception err) 
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1244:   " + err.Message);
            }
        }

        // Показ / закрытие окна управления обменом
        private void dgTransport_Click(object sender, RoutedEventArgs e)
        {
            // When the button's Uid is "2", its tooltip text is first shown as a warning, then the
            // window opens anyway.
            if (dgTransport.Uid == "2") App.WarningDialogue(dgTransport.ToolTip.ToString());
            // Marks the exchange window as opened by the user before showing it.
            transpForm.ManualOpened = true;
            TranspFormShow(true);
        }

        /// <summary>
        /// This menu action only shows a limited-functionality notice.
        /// </summary>
        private void dgCrypt_Click(object sender, RoutedEventArgs e)
        {
            App.BuyDioPost("Ограничение функционала!");
        }

        // запись протокола действий шифрования
        public void SaveToCryptLog(string SaveMessage, EventLogEntryType infoType = EventLogEntryType.Information)
        {
            // Empty messages are ignored before any logging is attempted.
            if (SaveMessage.Length == 0) return;
            try
            {
                // The message and its entry type go to the shared crypt log, which adds and saves
                // the entry in one call.
                FactorClass.Logs.log.AddAndSave(SaveMessage, infoType);
            }
            catch (Exception err)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1245:   " + err.Message);
            }
        }

        /// <summary>
        /// Ribbon resizing and double-clicking both route to the same parameterless handler.
        /// </summary>
        private void MenuRibbon_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            MenuRibbon_SizeChanged();
        }

        private void MenuRibbon_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            MenuRibbon_SizeChanged();
        }

        private void MenuRibbon_SizeChanged()
        {
        }

        private void mSave_Click(object sender, RoutedEventArgs e)
        {
            SaveEmails();
        }

        /// <summary>
        /// With no list passed, the window's own message list is used. Another list can be passed
        /// to save from it instead.
        /// </summary>
        public void SaveEmails(MailDragDropManager _objListView = null)
        {
            try
            {
                bool isMainForm = _objListView == null;
                MailDragDropManager objListView = isMainForm ? myListView : _objListView;
                // Nothing is saved without a selection. For the main list, the Save menu item must
                // also be enabled.
                if (objListView.SelectedItems.Count < 1 || isMainForm && !mSave.IsEnabled) return;
                List<int> Idxs = SelectedItemIndexes(false, _objListView); if (Idxs.Count == 0) return;
                // Each selected item is read from the default collection view by its index, so the
                // indexes must match the order of that view.
                var myView = (ListCollectionView)CollectionViewSource.GetDefaultView(objListView.ItemsSource);
                foreach (int Idx in Idxs)
                {
                    Mail m = (Mail)myView.GetItemAt(Idx);
                    // Entries without a file name cannot be saved and are skipped.
                    if (m.File.Length <= 0) continue;
                    string eml = m.File;
                    if (m.Read != "rss")
                    {
                        // In the main list, m.File holds only a name, so the full path is built
                        // from the message's folder and mailbox plus a "files" subfolder. Other
                        // lists use m.File unchanged.
                        if (isMainForm)
                            eml = App.getMailFolderPath(m.Folder, m.MailBox, false) + "\\files\\" + m.File;

                        // Mail messages use the overload that also takes the Mail object and a
                        // trailing true. In this branch the m.Read == "rss" argument is always
                        // false.
                        App.SaveMailMessage(new System.Windows.Interop.WindowInteropHelper(this).Handle, m, eml, App.TempMailPath, m.Subject, m.From, m.To, m.Received, m.Read == "rss", true);
                    }
                    else
                        App.SaveMailMessage(new System.Windows.Interop.WindowInteropHelper(this).Handle, eml, App.TempMailPath, m.Subject, m.From, m.To, m.Received, m.Read == "rss");
                }
                // Only the main window refreshes its preview after saving.
                if (isMainForm)
                    QuickMailPreview();
            }
            catch (Exception err)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1246:   " + err.Message);
            }
        }

        private void mTheme_UI_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Pressing the left button opens the theme drop-down directly.
            mTheme_UI.IsDropDownPressed = true;
        }

        private void mCryptoSys_Click(object sender, RoutedEventArgs e)
        {
            // The crypto system opens only after initialisation. Otherwise a not-initialised
            // message is shown.
            if (!CryptoInited) MSG.CryptoNotInited();
            else CryptoSystem();
        }

        private void mShowCryptLog_Click(object sender, RoutedEventArgs e)
        {
            // Showing the crypt log is limited and only shows a notice.
            App.BuyDioPost("Ограничение функционала!");
        }

        /// <summary>
        /// The certificate work is queued on the dispatcher and runs later. The outer catch covers
        /// only the check and the queuing, and the inner catch handles failures during the actual
        /// work.
        /// </summary>
        public void CertShow(IntPtr HostedWindow)
        {
            try
            {
                if (!CryptoInited) { MSG.CryptoNotInited(); return; }

                Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    try
                    {
                        // The old certificate file is deleted first, so the existence check after
                        // currentcert cannot open a stale file left by an earlier call.
                        string path = factor.PathTemp + "CryptCert.cer";
                        App.DeleteFile(path);
                        factor.currentcert();
                        // The file is opened against the given host window handle. When no file
                        // was produced, a warning is shown instead.
                        if (App.SafeFileExists(path)) App.RunFile(HostedWindow, path);
                        else
                            App.WarningDialogue("Невозможно открыть сертификат для просмотра!");
                    }
                    catch (Exception err)
                    {
                        if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1247:   " + err.Message);
                    }
                }));
            }
            catch
            {
                // Shown only if queuing the work fails. Errors inside the queued action are logged
                // in debug mode instead.
                App.InformDialogue("Невозможно открыть личный сертификат!");
            }
        }

        private void mycert_click(object sender, RoutedEventArgs e)
        {
            // The personal certificate menu item is limited and only shows a notice.
            App.BuyDioPost("Ограничение функционала!");
        }
    }
}
