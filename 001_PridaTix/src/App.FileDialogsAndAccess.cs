/*
 * Provides static helpers for the main application class. SetAccess turns access-rule values into
 * static lock flags and hidden or disabled items on mainform. The dialog helpers remember the last
 * folders used, but only while CurrentUser is empty. SaveMailMessage uses the save dialog and
 * file-name cleaning to export a message as raw mail or as a converted document. Other helpers
 * find the default browser in the registry, resolve a profile folder from an account name, launch
 * processes and open help topics through RunFileProc.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Windows;
using Microsoft.Win32;
using System.DirectoryServices;
using System.IO.Compression;

namespace PridaTix
{
    using System.Drawing.Imaging;
    using System.Reflection;
    using System.Runtime.Remoting.Messaging;
    using System.Security.Cryptography;
    using System.Windows.Forms;


    using DP_Archive;

    using ElvaLia;

    using winForm = System.Windows.Forms;

    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Applies one access rule, chosen by the pair of circle and Tag, to static flags and
        /// mainform controls, then re-checks the combined menu states. It returns false only for an
        /// unlocked r1 in circle 1; every other input returns true, even when no rule matches.
        /// </summary>
        private static bool SetAccess(string Value, string Tag, int circle)
        {
            // Spaces are stripped and the text is lower-cased, so " TRUE " counts as locked. Any
            // other text, including an empty string, counts as unlocked. A null Value throws here,
            // because this method has no try block.
            bool lck = Value.Replace(" ", "").ToLower() == "true";
            bool unl = !lck;
            // An unlocked r1 in circle 1 is fatal. The startup error is shown and the method
            // returns before any other rule or summary check runs, so the caller sees the failure.
            if (unl && circle == 1 && Tag == "r1")
            {
                CanNotRunSyleRa(000);
                return false;
            }
            // Rules differ in which state triggers them: r3 and r2 act when the value is locked,
            // while most other tags act when it is unlocked.
            if (lck && circle == 1 && Tag == "r3")
                AttachOnlyArchive = true;
            if (unl && circle == 1 && Tag == "r4")
                MediaEditor = false;
            if (lck && circle == 1 && Tag == "r2")
                LockSetup = true;
            // r5 sets the same LockSetup flag as a locked r2, and also hides the setup menu entry.
            if (unl && circle == 1 && Tag == "r5") //-- устанавливается 2-й режим
            {
                LockSetup = true;
                mainform.mDioSetup.Visibility = Visibility.Collapsed;
            }
            // The mailbox settings and RSS edit commands are hidden together in the main menu and
            // in the context menus.
            if (unl && circle == 1 && Tag == "r6")
            {
                mainform.mMailboxSettings.Visibility = Visibility.Collapsed;
                mainform.fldAdjustMailBox.Visibility = Visibility.Collapsed;
                mainform.mRssEdit.Visibility = System.Windows.Visibility.Collapsed;
                mainform.cmRssEdit.Visibility = System.Windows.Visibility.Collapsed;
            }
            if (unl && circle == 1 && Tag == "r7")
            {
                mainform.mNewMailbox.Visibility = Visibility.Collapsed;
                mainform.mRssAdd.Visibility = Visibility.Collapsed;
                mainform.cmRssNew.Visibility = Visibility.Collapsed;
            }
            if (unl && circle == 1 && Tag == "r8")
            {
                mainform.mMailboxDelete.Visibility = Visibility.Collapsed;
                mainform.mRssRemove.Visibility = System.Windows.Visibility.Collapsed;
                mainform.cmRssDelete.Visibility = System.Windows.Visibility.Collapsed;
            }
            if (unl && circle == 1 && Tag == "r9") //-- в главной форме
                mainform.fldNew.Visibility = Visibility.Collapsed;
            if (unl && circle == 1 && Tag == "r10")
                mainform.fldEdit.Visibility = Visibility.Collapsed;
            if (unl && circle == 1 && Tag == "r11")
            {
                mainform.fldDelete.Visibility = Visibility.Collapsed;
                mainform.mMailboxDelete.Visibility = Visibility.Collapsed;
            }
            // r12 does more than r11: it also sets LockDeleteMsgs and collapses fldSeparator2
            // directly.
            if (unl && circle == 1 && Tag == "r12")
            {
                LockDeleteMsgs = true;
                mainform.fldDelete.Visibility = Visibility.Collapsed;
                mainform.mMailboxDelete.Visibility = Visibility.Collapsed;
                mainform.fldSeparator2.Visibility = Visibility.Collapsed;
            }
            if (unl && circle == 1 && Tag == "r14")
                LockDragMsgs = true;
            if (unl && circle == 1 && Tag == "r29") //-- в менеджере правил для почтового ящика
                LockRulesNew = true;
            if (unl && circle == 1 && Tag == "r30")
                LockRulesEdit = true;
            if (unl && circle == 1 && Tag == "r31")
                LockRulesDelete = true;
            if (unl && circle == 1 && Tag == "r32") //-- в менеджере папок автоматической обработки входящей почты
                LockFSenderNew = true;
            if (unl && circle == 1 && Tag == "r33")
                LockFSenderEdit = true;
            if (unl && circle == 1 && Tag == "r34")
                LockFSenderDelete = true;
            // r35 hides the diagnostic panel and its background, then sets the ribbon margin to
            // zero so the panel leaves no gap.
            if (unl && circle == 1 && Tag == "r35")
            {
                ShowDiagnostic = false;
                mainform.dgPanel.Visibility = Visibility.Collapsed;
                mainform.dgPanel_bg.Visibility = Visibility.Collapsed;
                mainform.MenuRibbon.Margin = new Thickness(0, 0, 0, 0);
            }
            // r36 leaves the diagnostic panel visible but disabled. If r35 was applied too, the
            // panel is both hidden and disabled.
            if (unl && circle == 1 && Tag == "r36")
            {
                mainform.dgPanel.IsEnabled = false;
                mainform.dgPanel_bg.IsEnabled = false;
            }
            // In circle 2, an unlocked r1 blocks both viewing and changing. A locked r2 only
            // blocks changing.
            if (unl && circle == 2 && Tag == "r1")
            {
                LockTranspView = true;
                LockTranspChange = true;
            }
            if (lck && circle == 2 && Tag == "r2")
                LockTranspChange = true;
            // r3 and r4 each relabel the shared send/receive command to one direction. Each call
            // handles a single tag, so whichever of them is applied last sets the final labels.
            if (unl && circle == 2 && Tag == "r3")
            {
                LockSend = true;
                mainform.mSendReceive2.Visibility = Visibility.Collapsed;
                mainform.mSendReceive3.Visibility = Visibility.Collapsed;
                mainform.mSendReceive1.Header = "Получить почту для всех ящиков";
                mainform.mSendReceive.Content = "Получить почту";
            }
            if (unl && circle == 2 && Tag == "r4")
            {
                LockReceive = true;
                mainform.mSendReceive2.Visibility = Visibility.Collapsed;
                mainform.mSendReceive4.Visibility = Visibility.Collapsed;
                mainform.mSendReceive1.Header = "Отправить почту для всех ящиков";
                mainform.mSendReceive.Content = "Отправить почту";
            }
            if (unl && circle == 2 && Tag == "r5")
            {
                // transpForm may not exist yet, so only the menu entry below is certain to be
                // hidden. Any failure here is only logged.
                try
                {
                    if (mainform.transpForm != null) mainform.transpForm.btnDayLog.Visibility = Visibility.Collapsed;
                }
                catch (Exception ex)
                {
                    if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №306:   " + ex.Message);
                }
                mainform.mShowTranspLog.Visibility = Visibility.Collapsed;
            }
            // An unlocked r1 in circle 3 both hides and locks the security setup. A locked r3 only
            // locks it.
            if (unl && circle == 3 && Tag == "r1")
            {
                HideSecureSetup = true;
                LockSecureSetup = true;
            }
            if (lck && circle == 3 && Tag == "r3")
                LockSecureSetup = true;
            if (unl && circle == 3 && Tag == "r2")
                LockMBCrypt = true;
            LockMBCrypt = true;
            if (unl && circle == 3 && Tag == "r4")
                mainform.mShowCryptLog.Visibility = Visibility.Collapsed;
            if (unl && circle == 3 && Tag == "r8")
                LockMailCrypt = true;
            if (unl && circle == 3 && Tag == "r10")
                LockMailSign = true;
            // The checks from here on run on every call, whatever the tag. They react to flags
            // built up over earlier calls: for example, once r29, r30 and r31 have each been
            // applied unlocked, the rules menu entries are hidden.
            if (LockRulesNew && LockRulesEdit && LockRulesDelete)
            {
                mainform.mMailboxRules.Visibility = Visibility.Collapsed;
                mainform.fldRulesMailBox.Visibility = Visibility.Collapsed;
            }
            if (LockFSenderNew && LockFSenderEdit && LockFSenderDelete)
                mainform.mScanFolders.Visibility = Visibility.Collapsed;
            // A separator is collapsed only when every item it separates is already collapsed.
            if (mainform.fldAdjustMailBox.Visibility == Visibility.Collapsed && mainform.fldRulesMailBox.Visibility == Visibility.Collapsed)
                mainform.fldSeparator2.Visibility = Visibility.Collapsed;
            if (mainform.fldNew.Visibility == Visibility.Collapsed && mainform.fldDelete.Visibility == Visibility.Collapsed && mainform.fldEdit.Visibility == Visibility.Collapsed)
                mainform.fldSeparator3.Visibility = Visibility.Collapsed;
            return true;
        }

        /// <summary>
        /// When no title is given, AppName followed by AppPFX is used. Any failure to show the box
        /// is swallowed.
        /// </summary>
        public static void Msg(string msg, string title = "")
        {
            try
            {
                if (String.IsNullOrEmpty(title)) title = AppName + AppPFX;
                System.Windows.MessageBox.Show(msg, title);
            }
            catch { }
        }
        /// <summary>
        /// Shows a folder picker that starts at the remembered folder. Returns the chosen path,
        /// creating the folder if it is missing, or "" on cancel, failure or when the folder still
        /// cannot be found.
        /// </summary>
        public static string dlgFolderPath(IntPtr HandleOwner, string description)
        {
            string ret = "";
            try
            {
                // The remembered folder is reset to the current directory, and later updated, only
                // when CurrentUser is empty.
                if (!Directory.Exists(Path_Dialog_Open_Folder) && CurrentUser.Length == 0)
                    Path_Dialog_Open_Folder = Environment.CurrentDirectory;
                PlaySound("dialogue");
                // canTopInfo is cleared while the modal dialog is open and set again after it
                // closes.
                canTopInfo = false;
                var dialog = new FolderBrowserDialog();
                dialog.Description = description;
                dialog.SelectedPath = Path_Dialog_Open_Folder;
                dialog.ShowNewFolderButton = true;
                if (dialog.ShowDialog() == DialogResult.OK) ret = dialog.SelectedPath;
                try { dialog.Dispose(); dialog = null; }
                catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №307:   " + ex.Message); }
                canTopInfo = true;
                if (ret.Length > 0)
                {
                    // The folder is checked again after creation; if it still does not exist, the
                    // result is discarded as "".
                    if (!Directory.Exists(ret)) Directory.CreateDirectory(ret);
                    if (!Directory.Exists(ret)) ret = "";
                    else if (CurrentUser.Length == 0)
                        Path_Dialog_Open_Folder = System.IO.Path.GetFullPath(ret);
                }
            }
            catch (Exception ex)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №308:   " + ex.Message);
            }
            return ret;
        }

        /// <summary>
        /// Single-file open dialog that starts at Path_Dialog_Open_Files. Returns the chosen full
        /// path or "", and remembers that path's folder when CurrentUser is empty.
        /// </summary>
        public static string dlgOpenFileName(IntPtr HostedWindow, string DefaultName, string filter)
        {
            string ret = "";
            try
            {
                if (!Directory.Exists(Path_Dialog_Open_Files) && CurrentUser.Length == 0)
                    Path_Dialog_Open_Files = Environment.CurrentDirectory;
                PlaySound("dialogue");
                canTopInfo = false;
                var dialog = new OpenFileDialog();
                dialog.FileName = DefaultName;
                dialog.AddExtension = true;
                dialog.Filter = filter;
                dialog.AutoUpgradeEnabled = true;
                dialog.InitialDirectory = Path_Dialog_Open_Files;
                if (dialog.ShowDialog() == DialogResult.OK) ret = dialog.FileName;
                try { dialog.Dispose(); dialog = null; }
                catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №309:   " + ex.Message); }
                canTopInfo = true;
                if (ret.Length > 0 && CurrentUser.Length == 0)
                    Path_Dialog_Open_Files = System.IO.Path.GetDirectoryName(ret);
            }
            catch (Exception ex)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №310:   " + ex.Message);
            }
            return ret;
        }
        /// <summary>
        /// Multi-select version of the open dialog. It returns an empty list on cancel or error,
        /// and remembers the folder of the first selected file.
        /// </summary>
        public static List<string> dlgOpenFileNames(IntPtr HostedWindow, string DefaultName, string filter)
        {
            List<string> ret = new List<string>();
            try
            {
                if (!Directory.Exists(Path_Dialog_Open_Files) && CurrentUser.Length == 0)
                    Path_Dialog_Open_Files = Environment.CurrentDirectory;
                PlaySound("dialogue");
                canTopInfo = false;
                var dialog = new OpenFileDialog();
                if (DefaultName.Length > 0) dialog.FileName = DefaultName;
                dialog.AddExtension = true;
                dialog.Filter = filter;
                dialog.Multiselect = true;
                dialog.AutoUpgradeEnabled = true;
                dialog.InitialDirectory = Path_Dialog_Open_Files;
                if (dialog.ShowDialog() == DialogResult.OK)
                    foreach (string s in dialog.FileNames) ret.Add(s);
                try { dialog.Dispose(); dialog = null; }
                catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №311:   " + ex.Message); }
                canTopInfo = true;
                if (ret.Count > 0 && CurrentUser.Length == 0)
                    Path_Dialog_Open_Files = System.IO.Path.GetDirectoryName(ret[0]);
            }
            catch (Exception ex)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №312:   " + ex.Message);
            }
            return ret;
        }
        /// <summary>
        /// Builds a one-entry filter from the extension of DefaultName. For example, "report.PDF"
        /// with FileTypeInfo "PDF document" gives ext "pdf" and the filter "PDF document (*.pdf)|
        /// *.pdf". A name with no extension gives "(*.*)| *.*".
        /// </summary>
        public static string dlgSaveFileName(IntPtr HostedWindow, string DefaultName, string FileTypeInfo)
        {
            string ret = "";
            try
            {
                string ext = "*";
                // ExtractFileExt is expected to include the leading dot, so a length above 1 means
                // there is at least one extension character after it.
                try { if (DefaultName.Length > 0 && ExtractFileExt(DefaultName).Length > 1) 
                    ext = ExtractFileExt(DefaultName).Substring(1).ToLower(); }
                catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №313:   " + ex.Message); }
                if (!Directory.Exists(Path_Dialog_Save_Files) && CurrentUser.Length == 0)
                    Path_Dialog_Save_Files = Environment.CurrentDirectory;
                PlaySound("dialogue");
                canTopInfo = false;
                string s1 = "(*." + ext + ")";
                // The pattern is appended to the description only if FileTypeInfo does not already
                // contain it, so it is never shown twice.
                string s2 = FileTypeInfo.IndexOf(s1) < 0 ? FileTypeInfo + " " + s1 : FileTypeInfo;
                s2 = s2 + "| *." + ext;
                var dialog = new SaveFileDialog();
                // The suggested name is cleaned first, so characters the dialog would reject never
                // reach it.
                dialog.FileName = StringToFilename(DefaultName);
                dialog.AddExtension = true;
                dialog.Filter = s2;
                dialog.AutoUpgradeEnabled = true;
                dialog.InitialDirectory = Path_Dialog_Save_Files;
                dialog.OverwritePrompt = true;
                if (dialog.ShowDialog() == DialogResult.OK) ret = dialog.FileName;
                try { dialog.Dispose(); dialog = null; }
                catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №314:   " + ex.Message); }
                canTopInfo = true;
                if (ret.Length > 0 && CurrentUser.Length == 0)
                    Path_Dialog_Save_Files = System.IO.Path.GetDirectoryName(ret);
            }
            catch (Exception ex)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №315:   " + ex.Message);
            }
            return ret;
        }

        /// <summary>
        /// Exports a message through a save dialog. The extension the user picks decides the
        /// output: "eml" copies SourceFile unchanged, an RSS item is converted straight from
        /// SourceFile, and any other mail format is converted from a printable file built in
        /// unpackPath. It returns without a dialog when the source is empty, or missing for mail.
        /// For RSS it also returns when WinWordExists is false, since then no filter would be left.
        /// </summary>
        public static void SaveMailMessage(IntPtr HostedWindow, Mail opnMailObj, string SourceFile, string unpackPath, string _subject, string _from, string _to, string _received, bool isRss, bool doUnpack)
        {
            try
            {
                if (isRss && !WinWordExists) return;
                if (SourceFile.Length > 0)
                {
                    if (isRss || SafeFileExists(SourceFile))
                    {
                        string FName = "";
                        if (!isRss) FName = StringToFilename(ExtractFileName(SourceFile));
                        string ext = ""; try
                        {
                            if (!isRss) ext = ExtractFileExt(FName).Substring(1).ToLower();
                        }
                        catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №316:   " + ex.Message); }
                        if (!Directory.Exists(Path_Dialog_Save_Attachments) && CurrentUser.Length == 0)
                            Path_Dialog_Save_Attachments = Environment.CurrentDirectory;
                        // The document formats are offered only when WinWordExists is set. Without
                        // it, only the raw mail format remains, and only for mail.
                        string Filter = "";
                        if (WinWordExists)
                        {
                            Filter = "Документ MS Word (*.doc)|*.doc";
                            Filter += "|Документ RTF (*.rtf)|*.rtf";
                            Filter += "|Веб страница (*.html)|*.html";
                            Filter += "|Веб страница одним файлом (*.mht)|*.mht";
                            Filter += "|Простой текст (*.txt)|*.txt";
                            if (!isRss) Filter += "|Исходный EML-файл письма (*.eml)|*.eml";
                        }
                        else if (!isRss) Filter = "Исходный EML-файл письма (*.eml)|*.eml";
                        if (!isRss && ext.Length > 0) FName = StringToFilename(FName.Substring(0, FName.Length - (ext.Length + 1)));
                        // A non-empty subject replaces the file-based name. Angle brackets are
                        // dropped, "*" becomes "x", and slashes and colons become spaces before
                        // the general cleaning.
                        if (_subject.Length > 0)
                        {
                            FName = StringToFilename((_subject.Replace("<", "").Replace(">", "").Replace("*", "x").Replace("/", " ").Replace("\\", " ").Replace(":", " ")));
                            if (WinWordExists) ext = "doc"; else ext = "eml";
                        }
                        // The extension is added here and stripped again for the dialog's
                        // FileName. DefaultExt then supplies it back when the user types a name
                        // without one.
                        if (WinWordExists) FName = FName + ".doc"; else FName = FName + ".eml";
                        string target = "";
                        PlaySound("dialogue");
                        canTopInfo = false;
                        var dialog = new SaveFileDialog();
                        dialog.FileName = ExtractFileNameWithoutExt(FName);
                        dialog.AddExtension = true;
                        if (WinWordExists) dialog.DefaultExt = "doc"; else dialog.DefaultExt = "eml";
                        dialog.Filter = Filter;
                        dialog.AutoUpgradeEnabled = true;
                        dialog.InitialDirectory = Path_Dialog_Save_Attachments;
                        dialog.OverwritePrompt = true;
                        if (dialog.ShowDialog() == DialogResult.OK)
                            if (SourceFile.Length > 0) target = dialog.FileName;
                        try { dialog.Dispose(); dialog = null; }
                        catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №317:   " + ex.Message); }
                        canTopInfo = true;
                        if (target.Length > 0)
                        {
                            string narg = "";
                            // narg is taken from the chosen target rather than the filter index,
                            // so an extension typed by the user decides the export path. If there
                            // is no extension, narg stays "".
                            try { narg = ExtractFileExt(target).Substring(1).ToLower(); }
                            catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №318:   " + ex.Message); }
                            if (CurrentUser.Length == 0)
                                Path_Dialog_Save_Attachments = System.IO.Path.GetDirectoryName(target);
                            // The raw copy overwrites an existing target; the dialog has already
                            // asked the user to confirm an overwrite.
                            if (!isRss && narg == "eml") File.Copy(SourceFile, target, true);
                            else if (isRss) CovertToWord(SourceFile, target);
                            else
                            {
                                // When doUnpack is set, the message must first be extracted into
                                // unpackPath. A null mail object or a failed extraction shows a
                                // warning and writes nothing.
                                if (doUnpack)
                                    if (opnMailObj == null || !mainform.ExtractSelectedEmail(opnMailObj, unpackPath, SourceFile, 0, true))
                                    { WarningDialogue("Сохранение (экспорт) содержания письма выполнить невозможно!"); return; }
                                // Without doUnpack, unpackPath must already hold the extracted
                                // content, because the printable file is built from it.
                                CovertToWord(PrintableMailFile(unpackPath, _subject, _from, _to, _received), target);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №319:   " + ex.Message);
            }
        }
        /// <summary>
        /// выдает сообщение об ошибке при запуске программы в случае падения
        /// </summary>
        /// <param name="code">код события</param>
        /// <returns>возвращает код события</returns>
        public static string CanNotRunSyleRa(int code)
        {
            // Returns the same text it displays, so the caller can use it even when the message
            // box fails to show.
            string MsgCap = "Запуск программы невозможен!\r\nКод события: " + code.ToString();
            try { System.Windows.MessageBox.Show(MsgCap); }
            catch { }
            return MsgCap;
        }
        /// <summary>
        /// Reads the default value of HKEY_CLASSES_ROOT\http\shell\open\command and takes the text
        /// inside its first pair of quotes. For example, "C:\b\x.exe" -- "%1" gives C:\b\x.exe. A
        /// missing key or an unquoted command throws, and the method then returns "".
        /// </summary>
        public static string GetDefaultBrowserPath()
        {
            try
            {
                string regKey = @"http\shell\open\command";
                using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(regKey, false))
                    return App.UnprintableRemove(((string)key.GetValue(null, null)).Split('"')[1]);
            }
            catch (Exception ex)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №321:   " + ex.Message);
            }
            return "";
        }
        /// <summary>
        /// Empty URLs return false at once. The mail-command handler gets the first chance to open
        /// the link. Otherwise the default browser is started, with quotes in the URL encoded as
        /// %22 so that the whole URL stays one quoted argument.
        /// </summary>
        public static bool RunURL(string url)
        {
            if (url.Length > 0)
                try
                {
                    if (mainform.RunMailToCommand(url))
                        return true;
                    string browser = GetDefaultBrowserPath();
                    if (browser.Length > 0)
                    {
                        Process.Start(browser, "\"" + url.Replace("\"", "%22") + "\"");
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №322:   " + ex.Message);
                }
            return false;
        }
        /// <summary>
        /// Turns an account name into its SID, reads that SID's profile folder from the ProfileList
        /// registry key, and appends the roaming data folder. Any NameOS other than "Windows 7" or
        /// "Windows Vista" uses the "Application Data" layout. The result ends with a slash, or is
        /// "" when the folder does not exist or any lookup fails.
        /// </summary>
        public static string GetWinUserPath(string user)
        {
            string UserAppData = "";
            try
            {
                System.Security.Principal.NTAccount a = new System.Security.Principal.NTAccount(user);
                System.Security.Principal.SecurityIdentifier b = (System.Security.Principal.SecurityIdentifier)a.Translate(typeof(System.Security.Principal.SecurityIdentifier));
                string profileFolder;
                using (RegistryKey pk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\" + b.ToString()))
                    profileFolder = App.UnprintableRemove(pk.GetValue("ProfileImagePath").ToString() + "\\");
                if (NameOS == "Windows 7" || NameOS == "Windows Vista")
                    UserAppData = App.AddSlashPath(profileFolder) + @"AppData\Roaming";
                else UserAppData = App.AddSlashPath(profileFolder) + @"Application Data";
                if (UserAppData.Length > 0)
                {
                    UserAppData = App.AddSlashPath(UserAppData);
                    if (!Directory.Exists(UserAppData)) UserAppData = "";
                }
            }
            catch
            {
                UserAppData = "";
            }
            return UserAppData;
        }
        /// <summary>
        /// Cleans text into a file name. It removes reserved and punctuation characters, shortens
        /// long names to FILENAME_LENGTH while keeping their extension, and turns the remaining
        /// invalid characters into spaces. If the outer steps throw, it returns "file".
        /// </summary>
        public static string StringToFilename(string InputString)
        {
            string result = InputString;
            try
            {
                string temp = (UnprintableRemove(InputString)).Replace("<", "").Replace(">", "").Replace(";", "").Replace(",", "").Replace("\"", "").Replace("'", "").Replace("/", "").Replace("\\", "").Replace("?", "").Replace("*", "").Replace("|", "").Replace("|", "").Replace(":", "").Replace("=", "");
                try
                {
                    string Ext = ExtractFileExt(temp);
                    // An extension is kept for re-attaching only when its first occurrence starts
                    // at or after FILENAME_LENGTH, so only long names are shortened around it. For
                    // example, with a limit of 10, "a.txt" keeps Ext as "" and is left as it is.
                    if (temp.IndexOf(Ext) < FILENAME_LENGTH) Ext = "";
                    if (Ext.Length > 1)
                    {
                        // This cuts the base so that base plus extension equals FILENAME_LENGTH.
                        // With a limit of 10, "abcdefghijkl.txt" (16 characters, ".txt" at index
                        // 12) becomes "abcdef" + ".txt" = "abcdef.txt".
                        if (temp.Length > FILENAME_LENGTH && Ext.Length > 1 && Ext.Length < FILENAME_LENGTH && FILENAME_LENGTH - Ext.Length > 0) temp = temp.Substring(0, FILENAME_LENGTH - Ext.Length) + Ext;
                        if (temp.Length > FILENAME_LENGTH + Ext.Length + 5) temp = temp.Substring(temp.Length - FILENAME_LENGTH);
                        // If shortening lost the extension, it is appended again.
                        if (ExtractFileExt(temp).Length <= 1) temp = temp + Ext;
                    }
                    else if (temp.Length > FILENAME_LENGTH)
                    {
                        // A long name without a kept extension is cut to the limit. If the cut
                        // leaves an unclosed "(" after the first character, everything from "("
                        // onward is dropped: with a limit of 10, "report (draft)" becomes "report
                        // (dr" and then "report ".
                        temp = temp.Substring(0, FILENAME_LENGTH);
                        if (temp.IndexOf("(") > 0 && temp.IndexOf(")") < 0) temp = temp.Substring(0, temp.IndexOf("("));
                    }
                }
                catch { }
                // Any character still listed in charInvalidFileChars is turned into a space rather
                // than removed.
                foreach (char c in charInvalidFileChars) temp = temp.Replace(c, ' ');
                if (!string.IsNullOrEmpty(temp)) result = temp;
                return result;
            }
            catch { return "file"; }
        }
        /// <summary>
        /// With SingleCopy set, every running process whose name equals ProcName is killed before
        /// the new one starts. Param is passed as a single quoted argument with a leading space.
        /// Failures are only logged.
        /// </summary>
        public static void RunFileProc(string ProcName, string Param, bool SingleCopy)
        {
            if (SingleCopy)
            {
                try
                {
                    Process[] pss = Process.GetProcesses();
                    foreach (Process p in pss) if (p.ProcessName == ProcName) p.Kill();
                }
                catch (Exception ex)
                {
                    if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №323:   " + ex.Message);
                }
            }
            try { Process.Start(ProcName, " \"" + Param + "\""); }
            catch (Exception ex) 
            { 
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №324:   " + ex.Message);
            }
        }
        /// <summary>
        /// Opens the help file from the doc folder beside the executing assembly, at the topic
        /// mapped from ControlName. A missing file shows a warning. A null or empty ControlName
        /// does nothing more.
        /// </summary>
        public static void ShowHelp(string ControlName)
        {
            try
            {
                string HelpPath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + "\\doc\\SyleRa.chm";
                if (!SafeFileExists(HelpPath))
                {
                    WarningInform("Файл справки отсутствует!");
                    return;
                }
                if (ControlName != null && ControlName.Length > 0)
                {
                    string mk = "";
                    switch (ControlName)
                    {
                        case "Main": mk = "obshie_svedeniya_o_sylera"; break;
                        case "MainForm0": mk = "ekrannie_elementi"; break;
                        case "MainForm1": mk = "redaktirovanie_adresnoi_knigi"; break;
                        case "MainForm2": mk = "nastroika_obshih_parametrov"; break;
                        case "MainForm3": mk = "ekrannie_elementi"; break;
                        case "MainForm4": mk = "ekrannie_elementi"; break;
                        case "mHelpInterface": mk = "ekrannie_elementi"; break;
                        case "mHelpMailbox": mk = "pochtoviy_yashik"; break;
                        case "mHelpMail": mk = "redaktor_pisem"; break;
                        case "mHelpMailFolders": mk = "papki"; break;
                        case "mHelpSpam": mk = "zachita_ot_nezhelatelnih_pisem"; break;
                        case "mHelpCrypto": mk = "kriptograficheskay_zashita_informacii"; break;
                        case "mHelpAddressBook": mk = "adresnaya_kniga_sylera"; break;
                        case "MailEditor": mk = "redaktor_pisem"; break;
                        case "MailReader": mk = "soobsheniya_prosmotr"; break;
                        case "ContactDisplay": mk = "sozdat_kontakt"; break;
                        case "DioSetup": mk = "nastroika_obshih_parametrov"; break;
                        case "CRLSetup": mk = "ustanovka_rezhima_ispolzovaniy_usercertificate"; break;
                        case "dlgCoding": mk = "perekodirovat_pismo"; break;
                        case "dlgFolder": mk = "sozdanie_dopolnitelnoi_papki"; break;
                        case "dlgRss": mk = "dobavlenie_i_nastroika_rss_kanala"; break;
                        case "dlgRules": mk = "pravila_obrabotki_pochti"; break;
                        case "dlgRule": mk = "pravila_obrabotki_pochti"; break;
                        case "dlgScanFolders": mk = "nastroika_avtomaticheskoi_rassilki_failov"; break;
                        case "dlgSFAdvance": mk = "nastroika_avtomaticheskoi_rassilki_failov"; break;
                        case "dlgSearch": mk = "poisk_soobsheniya"; break;
                        case "dlgSearch2": mk = "poisk_soobsheniya"; break;
                        case "MailboxForm0": mk = "vkladka_obshie_svedeniya"; break;
                        case "MailboxForm1p0": mk = "nastroiki_smtp_pop3"; break;
                        case "MailboxForm1p1": mk = "nastroiki_modem"; break;
                        case "MailboxForm1p2": mk = "nastroiki_0_modem"; break;
                        case "MailboxForm1p3": mk = "nastroiki_tcp_ip"; break;
                        case "MailboxForm3": mk = "vkladka_upravlenie"; break;
                        case "MailboxForm5": mk = "nastroika_kriptosistemi_factorts"; break;
                        case "MailboxForm7": mk = "vkladka_sozdanie_pisem"; break;
                        case "RecordSound": mk = "golosovie_soobsheniya"; break;
                        case "RecordVideo": mk = "videopisma"; break;
                        case "TranspForm": mk = "otpravit_prinyat"; break;
                        case "WizardMB10": mk = "bistriy_zapusk"; break;
                        case "WizardMB11": mk = "bistriy_zapusk"; break;
                        case "WizardMB12": mk = "bistriy_zapusk"; break;
                        case "WizardMB14": mk = "bistriy_zapusk"; break;
                    }
                    string mcmd = "";
                    if (mk.Length > 0) mcmd = "mk:@MSITStore:" + HelpPath + "::/" + mk + ".htm";
                    // SingleCopy closes any open help viewer first, so only one help window stays
                    // open.
                    try { RunFileProc("hh", mcmd, true); }
                    catch (Exception ex)
                    {
                        if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №325:   " + ex.Message);
                    }
                    // For the two crypto-related names, BuyDioPost is called after the help viewer
                    // is launched.
                    if (ControlName == "MailboxForm5" || ControlName == "mHelpCrypto") BuyDioPost("Ограничение функционала!");
                }
            }
            catch (Exception ex)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №326:   " + ex.Message);
            }
        }
    }
}
