/// @file MainForm.xaml.cs
/// \brief Содержит логику приложения DioPost.
/// \~english @file MainForm.xaml.cs
/// \brief The file contains the DioPost application

using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using DP_Contacts;

namespace PridaTix
{


    public partial class MainForm : Window
    {

        /// <summary>
        /// Polls flags that other code sets on App and acts on each in turn: ribbon redraw, contact
        /// save, send/receive, reload of the mail list, reload of the current list, and then, only
        /// once isLoad is set, one command-line entry per tick. Each flag is cleared before its
        /// work runs, so a request that throws is not retried on later ticks. Any exception ends
        /// the tick and is only reported in debug mode.
        /// </summary>
        private void ActionTimerEvent(object sender, EventArgs e)
        {
            try
            {
                // RefreshRibbon acts as a countdown: a negative value means idle. Any value of 0
                // or more is at least 1 after the increment, so the tab switch happens on the same
                // tick. For example, 0 becomes 1, the tabs switch, and the value is reset to -1.
                if (RefreshRibbon >= 0)
                {
                    RefreshRibbon = RefreshRibbon + 1;
                    if (RefreshRibbon >= 1)
                    {
                        RefreshRibbon = -1;
                        // Showing tab 2, calling Refresh and then selecting tab 0 leaves the
                        // ribbon on tab 0, whichever tab was open before.
                        MenuRibbon.SelectedTabIndex = 2; // на вкладке параметры
                        this.Refresh();
                        MenuRibbon.SelectedTabIndex = 0; // возврат на вкладку письмо 
                    }
                }

                if (App.SaveContact)
                {
                    // The flag is cleared first, so NewContactsFromString runs once for each time
                    // SaveContact is set, even if it throws.
                    App.SaveContact = false;
                    NewContactsFromString(App.ContactString, "", true, true, false);
                }

                // While Connecting is true the flag stays set, so the request waits for a later
                // tick. In offline mode the request is consumed without sending anything.
                if (App.StartSendReceive && !Connecting)
                {
                    App.StartSendReceive = false;
                    ManualSR = false;
                    if (!App.OfflineMode)
                    {
                        SendReceive("send", App.StartSendReceiveMailBox, "send");
                    }
                }

                if (App.UpdateMailList)
                {
                    App.UpdateMailList = false;
                    // The list is reloaded only when a folder is open, that is, when XMLFolderName
                    // is not empty.
                    if (XMLFolderName.Length > 0)
                    {
                        LoadMailList(XMLFolderName);
                    }
                }

                if (App.UpdateUnreads)
                {
                    // Clearing this flag is the only thing done for it here.
                    App.UpdateUnreads = false;
                }

                if (App.UpdateCurrentMailList != "")
                {
                    // ShowInfoBox is saved and forced off around the reload. The empty catch below
                    // ensures it is restored even when the reload throws.
                    bool showing_status = App.ShowInfoBox;
                    App.ShowInfoBox = false;
                    try
                    {
                        // In this branch UpdateCurrentMailList stays set. MailBoxUpdation is
                        // cleared below, so the next tick takes the else branch and clears it
                        // there.
                        if (SF && App.MailBoxUpdation.Length > 0)
                        {
                            LoadMailList(SelectedSearchFolder.Tag.ToString());
                        }
                        else
                        {
                            string Path = App.UpdateCurrentMailList;
                            App.UpdateCurrentMailList = "";
                            // The reload happens only when the request names the open folder and
                            // comes from the current mailbox, both compared ignoring case. For
                            // example, with XMLFolderName "C:\Mail\Inbox", a Path of
                            // "c:\mail\inbox" and MailBoxUpdation equal to myMailBoxName, the list
                            // is reloaded. Any other combination drops the request.
                            if (XMLFolderName.Length > 0 && XMLFolderName.ToLower() == Path.ToLower() && App.MailBoxUpdation.Length > 0 && App.MailBoxUpdation.ToLower() == App.myMailBoxName.ToLower())
                            {
                                LoadMailList(XMLFolderName);
                            }
                        }
                    }
                    catch
                    {
                    }
                    // This is cleared on every path, so a mailbox name left from this request
                    // cannot match a later one.
                    App.MailBoxUpdation = "";
                    App.ShowInfoBox = showing_status;
                }

                if (isLoad)
                {
                    // canCheckCmdLines is false while a background archive is being built. Only
                    // the head of cmdLines is examined on each tick.
                    if (canCheckCmdLines && App.cmdLines.Count > 0)
                    {
                        bool canDelete = true;
                        string s = "";

                        // The foreach with break just reads the first entry without removing it.
                        foreach (string cl in App.cmdLines)
                        {
                            s = cl;
                            break;
                        }

                        // An empty head entry ends the tick without being removed. That return
                        // also skips the archive-completion check further down.
                        if (s.Length == 0)
                        {
                            return;
                        }




                        // When RunMailToCommand returns false, the entry is split into separate
                        // paths, and each path is sorted into an opened message or an attachment
                        // candidate.
                        if (!RunMailToCommand(s))
                        {
                            List<string> toAttach = App.StringToStringList(s);
                            List<string> attList = new List<string>();

                            foreach (string cl in toAttach)
                            {
                                try
                                {
                                    // Empty items and items containing the excluded name are
                                    // skipped. An existing file with the .eml extension is opened
                                    // as a message instead of becoming an attachment.
                                    if (cl.Length > 0 && cl.ToLower().IndexOf("diopost.vshost") < 0)
                                    {
                                        if (App.ExtractFileExt(cl).ToLower() == ".eml" && App.SafeFileExists(cl))
                                        {
                                            // Восстановление внешнего файла (это сообщение в формате eml)
                                            OpenEmailFile(cl, cl);
                                        }
                                        else
                                        {
                                            attList.Add(cl);
                                        }
                                    }
                                }
                                catch
                                {
                                }
                            }

                            if (attList.Count > 0)
                            {
                                // Several items, or a list accepted by the (false, true) check,
                                // are zipped into one archive under TempPath. canDelete and
                                // canCheckCmdLines are both cleared. The entry therefore stays
                                // queued and no other entry is processed until the block below
                                // sees the archive finish.
                                if (attList.Count > 1 || App.IsListConsistsPathes(attList, false, true)) // есть или файлы или есть или файлы и папки
                                {
                                    canDelete = false;
                                    canCheckCmdLines = false;
                                    DioZip.ZipFiles(attList, App.TempPath + App.StringToFilename(App.ArchiveAttName), null);
                                }
                                else if (App.IsListConsistsPathes(attList, true, false))  // только папки
                                {
                                    // This branch is reached for a single item that the (true,
                                    // false) check accepts. The message is created right away,
                                    // with the list as its content.
                                    string Subject = "";
                                    // A single path gives the subject from its file name without
                                    // extension. For example, "D:\Reports\Q1" gives "Q1". A name
                                    // containing the excluded marker returns at once and leaves
                                    // the entry queued.
                                    if (attList.Count == 1)
                                    {
                                        foreach (string s1 in attList)
                                        {
                                            Subject = App.ExtractFileNameWithoutExt(s1);
                                            if (!(Subject.ToLower().IndexOf("diopost.vshost") >= 0))
                                            {
                                                break;
                                            }

                                            return;
                                        }

                                    }

                                    if (Subject.Length == 0)
                                    {
                                        // With no usable name, the subject falls back to the
                                        // App.HaveAttachs text.
                                        Subject = App.HaveAttachs;
                                    }

                                    CreateMessageWithContent("", "content", App.myMailBoxName, Subject, attList, false, Subject, "", "", "", App.DateToStr(DateTime.Now), "", "", false, true);
                                }
                            }
                        }

                        // canDelete stays true on every path except zipping. The head entry is
                        // therefore removed even when no item qualified. Breaking right after
                        // Remove avoids continuing to enumerate a collection that has just
                        // changed.
                        if (canDelete)
                        {
                            foreach (string cl in App.cmdLines)
                            {
                                App.cmdLines.Remove(cl);
                                break;
                            }
                        }
                    }


                    // This runs once DioZip reports it was started and is no longer working. The
                    // entry kept queued at zip time is removed, and queue processing is enabled
                    // again.
                    if (DioZip.wasStarted && !DioZip.isWork)
                    {
                        DioZip.wasStarted = false;


                        foreach (string cl in App.cmdLines)
                        {
                            App.cmdLines.Remove(cl);
                            break;
                        }

                        canCheckCmdLines = true;

                        // The message is built only if the archive file exists, with that archive
                        // as its single attachment and HaveAttach as its subject. A failed zip
                        // just drops the entry.
                        if (App.SafeFileExists(App.TempPath + App.StringToFilename(App.ArchiveAttName)))
                        {
                            List<string> attList = new List<string>();
                            attList.Add(App.TempPath + App.StringToFilename(App.ArchiveAttName));

                            CreateMessageWithContent("", "content", App.myMailBoxName, App.HaveAttach, attList, true, App.HaveAttach, "", "", "", App.DateToStr(DateTime.Now), "", "", false, true);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (App.DebugMode)
                {
                    App.DebugMsg("СОБЫТИЕ №1062:   " + ex.Message);
                }
            }
        }



        /// <summary>
        /// Prepares the folder context menu for the tree item under the pointer. Enable states and
        /// selection are recomputed only when CtxItemTimer is not running. A call made while the
        /// timer runs only reapplies visibility from the existing enable states.
        /// CanUseCert_NoRequest is cleared on entry and again on exit.
        /// </summary>
        private void SetContextItem(object myItem)
        {
            App.CanUseCert_NoRequest = false;
            try
            {
                if (!CtxItemTimer.IsEnabled)
                {
                    CtxItemTimer.Start();

                    // myItem must be a RadTreeViewItem. Any other object makes the cast throw; the
                    // error is logged and the menu keeps its previous states.
                    ContextItem = ((Telerik.Windows.Controls.RadTreeViewItem)(myItem));
                    mailfolders.SelectedItems.Clear();
                    ContextItem.IsSelected = true;


                    fldSendReceive.IsEnabled = true;

                    // Re-receive and both new-message commands copy the send/receive state, which
                    // is set to true just above.
                    fldReReceive.IsEnabled = fldSendReceive.IsEnabled;
                    cmNewMessage.IsEnabled = fldSendReceive.IsEnabled;
                    cmNewMessage2.IsEnabled = cmNewMessage.IsEnabled;

                    fldNew.IsEnabled = true;

                    // An item can be edited when it has a parent, or when its Uid differs from its
                    // Tag ignoring case. For example, a root item with Uid "Inbox" and Tag "inbox"
                    // cannot be edited. A null Tag throws and is caught below.
                    fldEdit.IsEnabled = (ContextItem.ParentItem != null) || (ContextItem.Uid.ToLower() != ContextItem.Tag.ToString().ToLower());
                    // Delete also requires a non-system folder. Info and repair follow the edit
                    // state. Deleting messages and export also need at least one item in
                    // myListView.
                    fldDelete.IsEnabled = !(App.IsSystemFolder(ContextItem.Tag.ToString())) && (fldEdit.IsEnabled);
                    fldInfo.IsEnabled = fldEdit.IsEnabled;

                    fldDeleteMessages.IsEnabled = fldEdit.IsEnabled && (myListView.Items.Count > 0);
                    fldExport.IsEnabled = fldDeleteMessages.IsEnabled;
                    fldRepareMessages.IsEnabled = fldInfo.IsEnabled;

                    // Mailbox settings and rules need at least one folder in the tree and a
                    // current mailbox name.
                    bool canSetup = (mailfolders.Items.Count > 0) && (App.myMailBoxName.Length > 0);

                    fldAdjustMailBox.IsEnabled = canSetup;
                    fldRulesMailBox.IsEnabled = canSetup;
                }

                // Visibility follows fldEdit.IsEnabled, which may come from an earlier call if the
                // timer was running. fldImport and the three separators are shown or hidden with
                // the rest, although their enabled state is not set here.
                Visibility show = Visibility.Visible;

                if (!(fldEdit.IsEnabled))
                {
                    show = Visibility.Collapsed;
                }

                fldEdit.Visibility = show;
                fldDelete.Visibility = show;
                fldInfo.Visibility = show;
                fldDeleteMessages.Visibility = show;
                fldRepareMessages.Visibility = show;
                fldExport.Visibility = show;
                fldImport.Visibility = show;

                fldSeparator2.Visibility = show;
                fldSeparator4.Visibility = show;
                fldSeparator5.Visibility = show;
            }
            catch (Exception e)
            {
                if (App.DebugMode)
                {
                    App.DebugMsg("СОБЫТИЕ №1063:   " + e.Message);
                }
            }
            App.CanUseCert_NoRequest = false;
        }




        /// <summary>
        /// This is a window-message hook. The FullTrust demand makes every caller need full trust
        /// before the method runs.
        /// </summary>
        [System.Security.Permissions.PermissionSet(System.Security.Permissions.SecurityAction.Demand, Name = "FullTrust")]

        public IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            try
            {
                // At session end the settings are saved in shutdown mode, then winShutdown is set
                // and the window closes. handled is left as the caller passed it for this message.
                if (msg == WM_QUERYENDSESSION)
                {
                    SaveSession(true);

                    App.winShutdown = true;
                    Close();
                }
                else if (msg == App.WM_COPYDATA)
                {
                    // A WM_COPYDATA payload is first read as CopyDataStruct. It is accepted only
                    // when cbData equals the size of the record field's StackRecord. The record
                    // field is then overwritten with the received data, and its CommandLine
                    // becomes the text.
                    string str = "";

                    try
                    {
                        CopyDataStruct cds = (CopyDataStruct)Marshal.PtrToStructure(lParam, typeof(CopyDataStruct));
                        if (cds.cbData == Marshal.SizeOf(record))
                        {
                            record = (StackRecord)Marshal.PtrToStructure(cds.lpData, typeof(StackRecord));
                            str = record.CommandLine;
                        }
                    }
                    catch (Exception e)
                    {
                        if (App.DebugMode)
                        {
                            App.DebugMsg("СОБЫТИЕ №1064:   " + e.Message);
                        }
                    }


                    // If the first layout gave no text, lParam is read again as COPYDATASTRUCT,
                    // and its lpData is marshalled straight into a string.
                    if (str == null || str == "")
                    {
                        try
                        {
                            COPYDATASTRUCT copydata = (COPYDATASTRUCT)Marshal.PtrToStructure(lParam, typeof(COPYDATASTRUCT));
                            str = copydata.lpData;
                        }
                        catch (Exception e)
                        {
                            if (App.DebugMode)
                            {
                                App.DebugMsg("СОБЫТИЕ №1065:   " + e.Message);
                            }
                        }
                    }

                    if (str != null && str.Length > 0)
                    {
                        // Text exactly equal to cmdOpenDioPost only restores the main window and
                        // brings it to the front. Failure of SwitchToThisWindow is ignored.
                        if (str == App.cmdOpenDioPost)
                        {
                            if (App.notifywindow != null)
                            {
                                App.notifywindow.RestoreMainForm();
                            }

                            try
                            {
                                SwitchToThisWindow(new System.Windows.Interop.WindowInteropHelper(App.mainform).Handle, true);
                            }
                            catch
                            {

                            }
                        }
                        else
                        {
                            // Everything after the first TagCmdLine is queued in cmdLines for
                            // ActionTimerEvent. For example, TagCmdLine followed by "C:\a.txt"
                            // queues "C:\a.txt". A tag at the very end of the text queues nothing.
                            if (str.IndexOf(App.TagCmdLine) >= 0)
                            {
                                String cmdLine = "";
                                if (str.IndexOf(App.TagCmdLine) + App.TagCmdLine.Length < str.Length)
                                {
                                    cmdLine = str.Substring(str.IndexOf(App.TagCmdLine) + App.TagCmdLine.Length);
                                }

                                if (cmdLine.Length > 0)
                                {
                                    App.cmdLines.Add(cmdLine);
                                }
                            }
                            else if (Connecting)
                            {
                                // Text without the tag is passed to TranspTaskList only while
                                // Connecting. Otherwise it is dropped.
                                TranspTaskList.Add(str);
                            }
                        }
                    }

                    // handled is set for every WM_COPYDATA, including payloads that could not be
                    // decoded.
                    handled = true;
                }
                else
                {
                    // Any other message is marked unhandled, so normal window processing
                    // continues.
                    handled = false;
                }
            }
            catch (Exception e)
            {
                if (App.DebugMode)
                {
                    App.DebugMsg("СОБЫТИЕ №1066:   " + e.Message);
                }
            }
            try
            {
                // The result is zero for every message.
                return IntPtr.Zero;
            }
            catch
            {
                return IntPtr.Zero;
            }
        }



        public void BreakTransport()
        {
            try
            {
                // wasTranspBreak makes this run once. Later calls do nothing until some other code
                // resets that flag.
                if (!wasTranspBreak)
                {
                    TranspBreak = true;
                    wasTranspBreak = true;
                }
            }
            catch (Exception e)
            {
                if (App.DebugMode)
                {
                    App.DebugMsg("СОБЫТИЕ №1067:   " + e.Message);
                }
            }
        }


        /// <summary>
        /// Writes global settings, then profile settings, then UI state through the Save helpers.
        /// spsave always runs first. Shutdown mode also runs the last task and may empty the temp
        /// folder. Everything after that sits in one try block: a failing unguarded setConfig skips
        /// every setting written after it, while the individually wrapped ones do not.
        /// </summary>
        public void SaveSession(bool ShutDownMode)
        {
            App.spsave();

            if (ShutDownMode)
            {

                // Последнее задание, для переноса в отправленные.
                try
                {
                    // TaskCompleted is cleared before TaskStart so that the pending task runs
                    // again here.
                    DioTask.TaskCompleted = false;
                    DioTask.TaskStart();
                }
                catch (Exception e)
                {
                    if (App.DebugMode)
                    {
                        App.DebugMsg("СОБЫТИЕ №853:   " + e.Message);
                    }
                }

                // The temp folder is emptied only when DoEmptyTemp is set and TempPath is not
                // empty, so an empty path is never passed to EmptyFolder.
                if (App.DoEmptyTemp && App.TempPath.Length > 0)
                {
                    App.EmptyFolder(App.TempPath);
                }
            }





            // Запись в файл глобальных настроек. 
            try
            {
                App.setConfig("global", "Last_Login", App.UserName);



                App.setConfig("global", "SplashScreen", App.SplashScreen);

                App.setConfig("global", "AutoLogin", App.AutoLogin);
                App.setConfig("global", "AutoLogin_UserName", App.AutoLoginUserName);
                // The auto-login password goes through EncodeString before it is stored.
                App.setConfig("global", "AutoLogin_Password", App.EncodeString(App.AutoLoginPassword));

                App.setConfig("global", "Manual_Path_Profiles_Folder", App.ProfilesPathManual);

                // The profile keys below are written after CreateUserProfile has run for the
                // current user name and password.
                App.CreateUserProfile(App.UserName, App.UserPsw, "", true);


                // Запись в файл настроек ящика.

                try
                {
                    // Each of these boolean keys has its own try block, so one failure does not
                    // skip the others. These failures are silent. The later wrapped ones log in
                    // debug mode.
                    App.setConfig("profile", "AutoSaveContactsIn", App.BoolToString(App.AutoSaveContactsIn));
                }
                catch
                {

                }

                try
                {
                    App.setConfig("profile", "AutoSaveContactsSent", App.BoolToString(App.AutoSaveContactsSent));
                }
                catch
                {

                }

                try
                {
                    App.setConfig("profile", "IsWhiteList", App.BoolToString(App.IsWhiteList));
                }
                catch
                {
                }

                try
                {
                    App.setConfig("profile", "OpenContactChat", App.BoolToString(App.OpenContactChat));
                }
                catch
                {
                }


                try
                {
                    App.setConfig("profile", "ShowUnreads", App.BoolToString(App.ShowUnreads));
                }
                catch
                {
                }

                try
                {
                    App.setConfig("profile", "DoEmptyTemp", App.BoolToString(App.DoEmptyTemp));
                }
                catch
                {
                }

                try
                {
                    App.setConfig("profile", "ReceiveDateNow", App.BoolToString(App.ReceiveDateNow));
                }
                catch
                {
                }

                try
                {
                    App.setConfig("profile", "InternetSources", App.BoolToString(App.InternetSources));
                }
                catch
                {
                }

                try
                {
                    App.setConfig("profile", "MinToTray", App.BoolToString(App.MinToTray));
                }
                catch
                {
                }

                try
                {
                    App.setConfig("profile", "MinToTask", App.BoolToString(App.MinToTask));
                }
                catch
                {
                }
                // The theme and header keys are not wrapped. An exception here goes straight to
                // the outer catch, and nothing after it is saved.
                App.setConfig("profile", "Theme_UI", App.Theme_UI);
                App.setConfig("profile", "Theme_Icons", App.Theme_Icons);

                App.setConfig("profile", "Header_XMailer", App.Header_XMailer);
                // The old-client values are written only when they are not empty, so an empty
                // value keeps whatever was stored before. Trailing line breaks are removed first.
                if (App.OldClient.Length > 0)
                {
                    App.setConfig("profile", "OldClient", App.RemoveEndLineBreaks(App.OldClient));
                }
                if (App.OldClient_Mailto.Length > 0)
                {
                    App.setConfig("profile", "OldClient_Mailto", App.RemoveEndLineBreaks(App.OldClient_Mailto));
                }
                if (App.OldClient_MailtoID.Length > 0)
                {
                    App.setConfig("profile", "OldClient_MailtoID", App.RemoveEndLineBreaks(App.OldClient_MailtoID));
                }

                App.setConfig("profile", "Header_CustomFields", App.Header_CustomFields);

                try
                {
                    App.setConfig("profile", "Preview_HTML", App.BoolToString(App.PreviewHTML));
                }
                catch (Exception e)
                {
                    if (App.DebugMode)
                    {
                        App.DebugMsg("СОБЫТИЕ №577:   " + e.Message);
                    }
                }

                try
                {
                    App.setConfig("profile", "CloseReaderOnReply", App.BoolToString(App.CloseReaderOnReply));
                }
                catch (Exception e)
                {
                    if (App.DebugMode)
                    {
                        App.DebugMsg("СОБЫТИЕ №1069:   " + e.Message);
                    }
                }

                try
                {
                    App.setConfig("profile", "Message_Editor_ArchiveEXE", App.BoolToString(App.AlwaysArchiveEXE));
                }
                catch (Exception e)
                {
                    if (App.DebugMode)
                    {
                        App.DebugMsg("СОБЫТИЕ №1070:   " + e.Message);
                    }
                }

                App.SaveAntiSpam();

                // The Save helpers run in sequence inside the same try block. A throw from one
                // stops all the helpers after it and every key below.
                SaveNotes();
                SaveFieldsWidths(true);
                SaveWindowPlace();
                SaveWindowState();
                SaveToolbarSize();
                SaveMenuRibbon();
                SaveMenuPlace();
                SavePreviewPlace();
                SaveOfflineMode();
                SaveOnlineStartup();
                SaveTranspWnd();

                SaveCloseToTray();
                SaveConfirmDeleteMessage();
                SaveCryptCheckEmail();
                SaveKeepUncryptedText();
                SaveAllowScripts();
                SaveShowHtmlAtt();
                SaveShowInfoBox();
                SaveApproveConfirms();
                SaveAutoOpenSMime();
                SaveSpellCheck();
                SaveSaveOnClose();
                SaveConfirmMode();
                SaveAutoSendFileAdvance();
                SaveContactsView();


                // These flags are written as the literal strings "True" and "False" rather than
                // through BoolToString.
                string QuerySetMailTo = "False";
                if (App.AskSetMailTo)
                {
                    QuerySetMailTo = "True";
                }
                App.setConfig("profile", "QuerySetMailTo", QuerySetMailTo);

                // The section count comes from the navigation bar's MaxNumberOfButtons.
                App.setConfig("profile", "Sections_Count", bar.MaxNumberOfButtons.ToString());

                // The search folder takes priority, then RSS, then the mailbox folder in SelItem.
                // For example, SF true with a null SelectedSearchFolder falls through to the RSS
                // check, and with RSS false or no address it saves "Mailboxes" and SelItem.
                if (SF && SelectedSearchFolder != null && SelectedSearchFolder.HeaderStringFormat.Length > 0)
                {
                    App.setConfig("profile", "Last_Section", "SearchFolders");
                    App.setConfig("profile", "Last_Folder", SelectedSearchFolder.HeaderStringFormat);
                }
                else if (RSS && LastRSSAddress.Length > 0)
                {
                    App.setConfig("profile", "Last_Section", "RSS");
                    App.setConfig("profile", "Last_Folder", LastRSSAddress);
                }
                else
                {
                    App.setConfig("profile", "Last_Section", "Mailboxes");
                    App.setConfig("profile", "Last_Folder", SelItem);
                }

                App.setConfig("profile", "AutoHide", App.AutoHide);


                App.setConfig("profile", "Last_Mailbox", App.myMailBoxName);

                App.setConfig("profile", "Transport_LogLevel", App.Transport_LogLevel.ToString());
                App.setConfig("profile", "Transport_SendSockBuf", App.Transport_SendSockBuf.ToString());
                App.setConfig("profile", "Transport_StreamBuf", App.Transport_StreamBuf.ToString());

                App.setConfig("profile", "AppScale", App.AppScale.ToString());

                App.setConfig("profile", "Size_OpenMIME", App.SizeOpenMIME.ToString());

                // A negative period is clamped to 0.0 in memory as well as in the saved value.
                if (App.Online_Period < 0.0)
                {
                    App.Online_Period = 0.0;
                }
                App.setConfig("profile", "Online_Period", App.Online_Period.ToString());

                App.setConfig("profile", "Message_Content", App.MailAlt);
                // Without MediaEditor, MailEditor is forced to "Simple", both in memory and in the
                // stored value.
                if (!App.MediaEditor)
                {
                    App.MailEditor = "Simple";
                }
                App.setConfig("profile", "Message_Editor_Default", App.MailEditor);
                App.setConfig("profile", "Message_Editor_State", App.MailEditorWindow);
                App.setConfig("profile", "Message_Editor_Width", App.MailEditorWidth.ToString());
                App.setConfig("profile", "Message_Editor_Height", App.MailEditorHeight.ToString());
                App.setConfig("profile", "Message_Reader_State", App.MailReaderWindow);
                App.setConfig("profile", "Message_Reader_Width", App.MailReaderWidth.ToString());
                App.setConfig("profile", "Message_Reader_Height", App.MailReaderHeight.ToString());
                App.setConfig("profile", "Message_Header_Window_Width", App.MailHeaderWidth.ToString());
                App.setConfig("profile", "Message_Header_Window_Height", App.MailHeaderHeight.ToString());
                App.setConfig("profile", "Log_Window_Width", App.LogWidth.ToString());
                App.setConfig("profile", "Log_Window_Height", App.LogHeight.ToString());
                App.setConfig("profile", "CM_Window_Width", App.CMWidth.ToString());
                App.setConfig("profile", "CM_Window_Height", App.CMHeight.ToString());
                App.setConfig("profile", "CM_Reply_Height", App.CM_Reply_Height.ToString());
                App.setConfig("profile", "Video_Device", App.VideoDevice);
                App.setConfig("profile", "Video_Codec", App.VideoCodec);
                App.setConfig("profile", "Sound_Device", App.SoundDevice);
                App.setConfig("profile", "Sound_Codec", App.SoundCodec);
                App.setConfig("profile", "Sound_Level", App.SoundLevel.ToString());
                App.setConfig("profile", "Sound_Scheme", App.sounds_scheme);
                App.setConfig("profile", "MaxPreviewLength", App.MaxPreviewLength.ToString());


                string Send_Notifications = "False";
                if (App.SendNotifications)
                {
                    Send_Notifications = "True";
                }

                App.setConfig("profile", "Send_Notifications", Send_Notifications);


                // doGetFileEncoding is stored under the DetecEncoding_MaxAlg key.
                string DetecEncoding_MaxAlg = "False";
                if (App.doGetFileEncoding)
                {
                    DetecEncoding_MaxAlg = "True";
                }

                App.setConfig("profile", "DetecEncoding_MaxAlg", DetecEncoding_MaxAlg);


                // The expanded state of each of the three side bars is stored as "True" or
                // "False".
                string SearchFoldersExpandedValue = "False";
                if (sfBar.IsExpanded)
                {
                    SearchFoldersExpandedValue = "True";
                }
                App.setConfig("profile", "SearchFoldersExpanded", SearchFoldersExpandedValue);


                string MailBoxesExpandedValue = "False";
                if (mbBar.IsExpanded)
                {
                    MailBoxesExpandedValue = "True";
                }
                App.setConfig("profile", "MailBoxesExpanded", MailBoxesExpandedValue);


                string RssExpandedValue = "False";
                if (rssBar.IsExpanded)
                {
                    RssExpandedValue = "True";
                }
                App.setConfig("profile", "RssExpanded", RssExpandedValue);



                SaveSoundEffects();


                string ra = "False";
                if (App.RecorderAutoClose)
                {
                    ra = "True";
                }
                App.setConfig("profile", "Recorder_AutoClose", ra);


                // The dialog folders are written last, so they are lost if any earlier unguarded
                // write throws.
                App.setConfig("profile", "Path_Dialog_Open_Folder", App.Path_Dialog_Open_Folder);
                App.setConfig("profile", "Path_Dialog_Open_Files", App.Path_Dialog_Open_Files);
                App.setConfig("profile", "Path_Dialog_Save_Files", App.Path_Dialog_Save_Files);
                App.setConfig("profile", "Path_Dialog_Save_Attachments", App.Path_Dialog_Save_Attachments);
            }
            catch (Exception e)
            {
                if (App.DebugMode)
                {
                    App.DebugMsg("СОБЫТИЕ №1071:   " + e.Message);
                }
            }
        }

        /// <summary>
        /// Compares only each contact's default address, ignoring case. A contact whose address
        /// cannot be read, such as one with no default address, is skipped.
        /// </summary>
        public bool IsContactExists(string ContactEmail)
        {
            try
            {
                // A null ContactEmail throws here, the outer catch swallows it, and the method
                // returns false.
                string email = ContactEmail.ToLower();

                foreach (Contact contact in AllContacts)
                {
                    try
                    {
                        // The first contact whose default address matches, ignoring case, ends the
                        // search.
                        if (contact.EmailAddresses.Default.Address.ToLower() == email)
                        {
                            return true;
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {

            }

            return false;
        }

        public bool CreateContactAndSaveToFile(string ContactName, string ContactEmail, string ContactPath, bool ShowDialog)
        {
            // Passes an empty certificate. The comment therefore stays empty and duplicates are
            // allowed.
            return CreateContactAndSaveToFile(ContactName, ContactEmail, ContactPath, "", ShowDialog);
        }

        /// <summary>
        /// Returns true only when a new contact was written. It returns false for an empty address,
        /// for a duplicate when canDuplicate is false, for an existing contact file (after updating
        /// that contact), for a cancelled dialog, for a folder that cannot be created, and on any
        /// error.
        /// </summary>
        public bool CreateContactAndSaveToFile(string ContactName, string ContactEmail, string ContactPath, string ContactCert, bool ShowDialog, string ContactComment = "", bool canDuplicate = true)
        {
            try
            {
                // A null or empty address returns false. A null ContactName throws on the next
                // check and also ends in false.
                if (String.IsNullOrEmpty(ContactEmail))
                {
                    return false;
                }

                if (ContactName.Length > 0)
                {
                    ContactName = App.ReplaceLineBreaks(ContactName, " ");
                }

                bool hasManager = false;

                try
                {
                    // RootDirectory.Length >= 0 holds for any non-null string. The test therefore
                    // accepts any existing manager whose RootDirectory can be read. Otherwise a
                    // new manager is opened on AddressBookProfile.
                    if (_contactManager != null && _contactManager.RootDirectory.Length >= 0)
                    {
                        hasManager = true;
                    }
                }
                catch (Exception e)
                {
                    if (App.DebugMode)
                    {
                        App.DebugMsg("СОБЫТИЕ №1072:   " + e.Message);
                    }
                }

                try
                {
                    if (!hasManager)
                    {
                        _contactManager = new ContactManager(App.AddressBookProfile, false);
                    }
                }
                catch (Exception e)
                {
                    if (App.DebugMode)
                    {
                        App.DebugMsg("СОБЫТИЕ №1073:   " + e.Message);
                    }
                }

                // The duplicate check and the file lookup below both use the address after line
                // breaks have become spaces.
                ContactEmail = App.ReplaceLineBreaks(ContactEmail, " ");

                if (!canDuplicate && IsContactExists(ContactEmail))
                {
                    return false;
                }

                string DialogTitle = "Создание контакта";

                if (ContactName.Length == 0 && ContactEmail.Length > 0)
                {
                    if (ContactEmail.IndexOf("@") > 0)
                    {
                        ContactName = ContactEmail.Substring(0, ContactEmail.IndexOf("@"));
                    }
                    else
                    {
                        ContactName = ContactEmail;
                    }
                }

                // Only names longer than one character get their first letter upper-cased. The
                // rest of the name is kept as is.
                if (ContactName.Length > 1)
                {
                    ContactName = ContactName.Substring(0, 1).ToUpper() + ContactName.Substring(1, ContactName.Length - 1);
                }


                // An empty or missing folder falls back to AddressBookProfile. ContactPath_isValid
                // remembers the fallback so the dialog step can pick a folder.
                bool ContactPath_isValid = (ContactPath.Length > 0) && (System.IO.Directory.Exists(ContactPath));
                if (!ContactPath_isValid)
                {
                    ContactPath = App.AddressBookProfile;
                }

                bool LoadedAsContact = false;

                // This update path needs a loaded contact list and a file named after the address
                // with ".contact" in the target folder. Every contact whose default address
                // matches is updated, and the method then returns false.
                if ((AllContacts.Count > 0) && (App.SafeFileExists(App.AddSlashPath(ContactPath) + ContactEmail + ".contact")))
                {
                    foreach (Contact c in AllContacts)
                    {
                        EmailAddress emad = c.EmailAddresses.Default;

                        if (emad.Address.ToLower() == ContactEmail.ToLower())
                        {
                            if (!LoadedAsContact)
                            {
                                LoadedAsContact = true;
                            }

                            try
                            {
                                bool hasChangesInCont = false;

                                // The name is compared after UnprintableRemove, so a name
                                // differing only in unprintable characters does not count as a
                                // change.
                                if (c.Names.Default != (Name)App.UnprintableRemove(ContactName))
                                {
                                    c.Names.Default = ((Name)(App.UnprintableRemove(ContactName)));
                                    hasChangesInCont = true;
                                }

                                ContactInfo ci = new ContactInfo(c);

                                // An empty certificate or comment never clears the stored value.
                                // It only leaves it untouched.
                                if (!String.IsNullOrEmpty(ContactCert) && ci.CertID.Number != ContactCert)
                                {
                                    ci.CertID.Number = ContactCert;
                                    hasChangesInCont = true;
                                }

                                if (!String.IsNullOrEmpty(ContactComment) && ci.Name.Suffix != ContactComment)
                                {
                                    ci.Name.Suffix = App.UnprintableRemove(ContactComment);
                                    hasChangesInCont = true;
                                }

                                // SaveToSource and CommitChanges run only when something changed,
                                // so an unchanged contact is not rewritten.
                                if (hasChangesInCont)
                                {
                                    ci.SaveToSource();
                                    c.CommitChanges();
                                }
                            }
                            catch
                            { }
                        }
                    }
                }

                if (LoadedAsContact)
                {
                    return false;
                }

                // The dialog is filled with the derived name and the address. canTopInfo stays
                // false while it is modal.
                if (ShowDialog)
                {
                    dlgContact dlg = new dlgContact();
                    dlg.Title = DialogTitle;

                    dlg.ContactName.Text = ContactName;
                    dlg.ContactEmail.Text = ContactEmail;

                    App.PlaySound("dialogue");

                    App.canTopInfo = false; // Чтобы информационные всплывающие окна не закрывали форму.
                    bool? dialogResult = dlg.ShowDialog();
                    App.canTopInfo = true;
                    if (dialogResult == true)
                    {
                        ContactName = dlg.ContactName.Text;
                        ContactEmail = dlg.ContactEmail.Text;

                        // When the original folder was invalid, the folder is taken from the Tag
                        // of abook_profile.
                        if (!ContactPath_isValid)
                        {
                            ContactPath = ((System.Windows.FrameworkElement)abook_profile).Tag.ToString();
                        }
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
                                App.DebugMsg("СОБЫТИЕ №1075:   " + e.Message);
                            }
                        }
                        // A cancelled dialog closes it and returns false before any folder or file
                        // is created.
                        return false;
                    }
                    try
                    {
                        dlg.Close();
                    }
                    catch (Exception e)
                    {
                        if (App.DebugMode)
                        {
                            App.DebugMsg("СОБЫТИЕ №1076:   " + e.Message);
                        }
                    }
                }

                if (!System.IO.Directory.Exists(ContactPath))
                {
                    // If the folder still does not exist after CreateDirectory, the method returns
                    // false.
                    System.IO.Directory.CreateDirectory(ContactPath);

                    if (!System.IO.Directory.Exists(ContactPath))
                    {
                        return false;
                    }
                }

                // Values typed into the dialog are cleaned of line breaks again.
                ContactName = App.ReplaceLineBreaks(ContactName, " ");
                ContactEmail = App.ReplaceLineBreaks(ContactEmail, " ");

                // Both fields empty, which is possible after editing in the dialog, returns false.
                if (ContactName.Length == 0 && ContactEmail.Length == 0)
                {
                    return false;
                }


                bool UseManager = true;

                try
                {
                    // Paths are compared ignoring case after AddSlashPath. For example, "C:\Book"
                    // and "c:\book\" count as equal and use the shared manager. If the comparison
                    // throws, UseManager stays true.
                    if (App.AddSlashPath(_contactManager.RootDirectory).ToLower() != App.AddSlashPath(ContactPath).ToLower())
                    {
                        UseManager = false;
                    }
                }
                catch (Exception e)
                {
                    if (App.DebugMode)
                    {
                        App.DebugMsg("СОБЫТИЕ №1077:   " + e.Message);
                    }
                }

                if (UseManager)
                {
                    Contact newContact = _contactManager.CreateContact();
                    newContact.Names.Default = ((Name)(App.UnprintableRemove(ContactName)));
                    newContact.EmailAddresses.Default = ((EmailAddress)(App.UnprintableRemove(ContactEmail)));

                    ContactInfo ci = new ContactInfo(newContact);

                    // The photo starts as the current user's photo file. It is replaced by one
                    // fetched through PhotoFromURL and ResizePhoto when the address is not the
                    // user's mailbox or that file is missing.
                    if (ci.UserTile == null || ci.UserTile.Value == null)
                    {
                        bool was_from_mailMePhoto = true;
                        string photoFile = App.GetUserPhotoFile(App.UserName);

                        if (App.AddressNotMyMailbox(ContactEmail) || !App.SafeFileExists(photoFile))
                        {
                            photoFile = App.ResizePhoto(App.PhotoFromURL(ContactEmail, "big"));
                            was_from_mailMePhoto = false;
                        }

                        if (photoFile.Length > 0 && App.SafeFileExists(photoFile))
                        {
                            // The bytes are copied into a MemoryStream, so a fetched file can be
                            // deleted right away. The user's own photo file is kept.
                            ci.UserTile.Value = new System.IO.MemoryStream(System.IO.File.ReadAllBytes(photoFile));

                            if (!was_from_mailMePhoto)
                            {
                                App.WaitForDeleteFile(photoFile);
                            }
                        }
                    }

                    if (String.IsNullOrEmpty(ContactCert))
                    {
                        // With no certificate given, FindContactCert looks one up for the new
                        // contact.
                        ci.CertID.Number = FindContactCert(newContact);
                    }
                    else
                    {
                        ci.CertID.Number = ContactCert;
                    }

                    if (!String.IsNullOrEmpty(ContactComment))
                    {
                        ci.Name.Suffix = App.UnprintableRemove(ContactComment);
                    }

                    // SaveToSource writes the extra info into the contact, and CommitChanges then
                    // stores it. Afterwards the contact is added to the in-memory list and passed
                    // to CertToDuplicates.
                    ci.SaveToSource();

                    newContact.CommitChanges();

                    ToAllContacts(newContact);

                    CertToDuplicates(newContact);

                    return true;
                }
                else
                {
                    // A folder other than the shared manager's root gets a temporary manager. The
                    // finally block disposes it on return and on exception alike.
                    ContactManager c = new ContactManager(ContactPath, false);
                    try
                    {

                    // These steps repeat the shared-manager branch, so any change to one branch
                    // must be made in the other as well.
                    Contact newContact = c.CreateContact();
                    newContact.Names.Default = ((Name)(App.UnprintableRemove(ContactName)));
                    newContact.EmailAddresses.Default = ((EmailAddress)(App.UnprintableRemove(ContactEmail)));

                    ContactInfo ci = new ContactInfo(newContact);

                    if (ci.UserTile == null || ci.UserTile.Value == null)
                    {
                        bool was_from_mailMePhoto = true;
                        string photoFile = App.GetUserPhotoFile(App.UserName);

                        if (App.AddressNotMyMailbox(ContactEmail) || !App.SafeFileExists(photoFile))
                        {
                            photoFile = App.ResizePhoto(App.PhotoFromURL(ContactEmail, "big"));
                            was_from_mailMePhoto = false;
                        }

                        if (photoFile.Length > 0 && App.SafeFileExists(photoFile))
                        {
                            ci.UserTile.Value = new System.IO.MemoryStream(System.IO.File.ReadAllBytes(photoFile));

                            if (!was_from_mailMePhoto)
                            {
                                App.WaitForDeleteFile(photoFile);
                            }
                        }
                    }

                    if (String.IsNullOrEmpty(ContactCert))
                    {
                        ci.CertID.Number = FindContactCert(newContact);
                    }
                    else
                    {
                        ci.CertID.Number = ContactCert;
                    }

                    if (!String.IsNullOrEmpty(ContactComment))
                    {
                        ci.Name.Suffix = App.UnprintableRemove(ContactComment);
                    }

                    ci.SaveToSource();

                    newContact.CommitChanges();

                    ToAllContacts(newContact);

                    CertToDuplicates(newContact);

                    return true;
                    }
                    finally
                    {
                        c.Dispose();
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception ends with false. The error text is shown only in debug mode.
                if (App.DebugMode)
                {
                    App.DebugMsg("СОБЫТИЕ №1078:   " + e.Message);
                }
                return false;
            }
        }

        private void mContactMail_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // A left click on the contact's mail element starts a message to that contact.
            MessageToContact();
        }
    }
}
