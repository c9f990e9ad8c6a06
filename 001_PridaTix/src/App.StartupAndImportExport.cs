/*
 * Runs the application's startup and holds its profile and mail-folder transfer tools. Startup
 * applies the splash setting, records the current system mail and mailto handlers in the registry
 * and registers this client, then builds the main window, picks the login data and either shows
 * the window or shuts down. After a successful start, a background thread polls a version string
 * and marshals an update prompt back to the UI thread through Dispatch. The export and import
 * routines share ShowInfoBox, which each saves and restores around its work, and the pair of
 * dialog-path fields, which each swaps around a folder dialog. Folder import walks a directory
 * tree recursively and appends each folder to one mailfolders.xml document.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Xml.Linq;
using Microsoft.Win32;

namespace PridaTix
{
    public partial class App : Application
    {
        /// <summary>
        /// Adds a timestamped entry to splist only while sptest is set; the format gives six
        /// fractional-second digits so that closely spaced startup steps can be told apart.
        /// </summary>
        public static void splog(string spmsg)
        {
            if (sptest)
            {
                splist.Add(System.DateTime.Now.ToString("HH.mm.ss.ffffff") + ": " + spmsg);
            }
        }
        /// <summary>
        /// Writes the collected splist entries to splog.txt in LogFolderPath when sptest is set.
        /// Any write error is swallowed, so calling it can never stop the caller.
        /// </summary>
        public static void spsave()
        {
            try
            {
                if (sptest)
                {
                     StringListToTextFile(LogFolderPath + "splog.txt", splist);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Each startup stage sits in its own try block, so a failure in the splash, registry or
        /// audio stage is only reported in debug mode and startup goes on. Only a failure to build
        /// the main window or to initialise it ends the application.
        /// </summary>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            splog("Application_Startup begin");

            int cc;
            int mm;

            try
            {
                // A non-empty global SplashScreen setting replaces the current SplashScreen value;
                // an empty one keeps it.
                string asp = getConfig("global", "SplashScreen");
                if (asp.Length > 0)
                {
                    SplashScreen = asp;
                }
            }
            catch (Exception ex)
            {
                if (DebugMode)
                {
                    DebugMsg("СОБЫТИЕ №288:   " + ex.Message);
                }
            }

            try
            {
                // Any value that contains "no" in any letter case, for example "No" or "none",
                // turns the splash window off.
                if (SplashScreen.ToLower().IndexOf("no") < 0)
                {
                    if (splash == null)
                    {
                        splash = new Splash();
                    }
                    // The refresh and invalidate calls ask for the splash to be drawn at once,
                    // because the main window is built next on the same thread.
                    splash.Show();
                    splash.RefreshElement();
                    splash.InvalidateVisual();
                }
            }
            catch (Exception ex)
            {
                if (DebugMode)
                {
                    DebugMsg("СОБЫТИЕ №289:   " + ex.Message);
                }
            }

            try
            {
                // The registry stage runs only while CurrentUser is still empty. Each key is
                // opened in its own try block, so a key that cannot be opened or created is left
                // null and the later steps skip it.
                if (CurrentUser.Length == 0)
                {
                    try
                    {
                        keyStartup = Registry.CurrentUser.CreateSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run");
                    }
                    catch
                    {
                        keyStartup = null;
                    }

                    try
                    {
                        string ap = "";

                        // Creating a key under LocalMachine usually needs administrator rights.
                        // Without them the exception leaves keyMapi null and no previous client is
                        // recorded.
                        keyMapi = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Clients\\Mail");
                        if (keyMapi != null)
                        {
                            ap = (string)keyMapi.GetValue("");
                            // The current default mail client is kept in OldClient only if it is a
                            // different client from AppName and contains no unprintable
                            // characters. For example, a default of "Other Mail" is stored, while
                            // a default equal to AppName in any case is ignored.
                            if ((ap != null) && (ap.Length > 0) && (ap.ToLower() != AppName.ToLower()) && !UnprintableExists(ap))
                            {
                                OldClient = UnprintableRemove(ap);
                            }
                        }
                    }
                    catch
                    {
                        keyMapi = null;
                    }
                    try
                    {
                        keyMapiApp = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Clients\\Mail\\" + AppName);
                    }
                    catch
                    {
                        keyMapiApp = null;
                    }
                    try
                    {
                        if (keyMapiApp != null)
                        {
                            // Registers this client under its own name, with DP_Mapi_File as the
                            // DLLPath value.
                            keyMapiApp.SetValue("", AppName);
                            keyMapiApp.SetValue("DLLPath", DP_Mapi_File);
                        }
                    }
                    catch
                    {
                    }

                    try
                    {
                        keyMailTo = Registry.ClassesRoot.CreateSubKey("mailto\\shell\\open\\command");
                    }
                    catch
                    {
                        keyMailTo = null;
                    }

                    try
                    {
                        keyMailToId = Registry.CurrentUser.CreateSubKey("SOFTWARE\\Microsoft\\Windows\\Shell\\Associations\\UrlAssociations\\mailto");
                    }
                    catch
                    {
                    }
                    // When both keys open, the UserChoice key is the one kept in keyMailToId,
                    // because the second assignment overwrites the first. The Progid read below
                    // therefore comes from UserChoice.
                    try
                    {
                        RegistryKey keyUserChoice = Registry.CurrentUser.CreateSubKey("SOFTWARE\\Microsoft\\Windows\\Shell\\Associations\\UrlAssociations\\mailto\\UserChoice");
                        if (keyMailToId != null)
                        {
                            keyMailToId.Close();
                        }
                        keyMailToId = keyUserChoice;
                    }
                    catch
                    {
                    }
                    try
                    {
                        string ap = "";

                        if (keyMailTo != null)
                        {
                            ap = (string)keyMailTo.GetValue("");
                            // The existing mailto open command is kept as OldClient_Mailto only if
                            // it differs from cmdMailTo, so a command that already points at this
                            // client is never recorded as the previous one.
                            if ((ap != null) && (ap.Length > 0) && (ap.ToLower() != cmdMailTo.ToLower()) && !UnprintableExists(ap))
                            {
                                OldClient_Mailto = UnprintableRemove(ap);
                            }
                        }
                    }
                    catch
                    {
                    }
                    try
                    {
                        string ap = "";

                        if (keyMailToId != null)
                        {
                            ap = (string)keyMailToId.GetValue("Progid");
                            if ((ap != null) && (ap.Length > 0) && !UnprintableExists(ap))
                            {
                                OldClient_MailtoID = UnprintableRemove(ap);
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                if (DebugMode)
                {
                    DebugMsg("СОБЫТИЕ №295:   " + ex.Message);
                }
            }

            try
            {
                InitAudioPlayer();
                UpdateSendToLink(false);
            }
            catch (Exception ex)
            {
                if (DebugMode)
                {
                    DebugMsg("СОБЫТИЕ №296:   " + ex.Message);
                }
            }

            cc = 0;
            // cc counts attempts and mm caps them. With a 5-second pause per attempt, 60 attempts
            // add up to the stated limit.
            mm = 60; //5 минут
            while (true)
            {
                try
                {
                    //поле главной формы
                    main = new Main(true);
                    // Signals main_StartWaitEvent right after construction, before the window
                    // becomes MainWindow.
                    main_StartWaitEvent.Set();
                    cc++;
                    if ((main == null) && (cc < mm))
                    {
                        Thread.Sleep(5000);
                        continue;
                    }

                    //главное окно
                    Current.MainWindow = main;
                }
                catch (Exception ex)
                {
                    try
                    {
                        // If the main window cannot be built, the code asks for a restart, sets
                        // stopBackground so background loops end, and shuts this instance down.
                        DebugMsg("СОБЫТИЕ №291:   " + ex.Message);
                        RestartApp();
                    }
                    catch
                    {
                    }
                    try
                    {
                        stopBackground = true;
                        System.Windows.Application.Current.Shutdown();
                    }
                    catch
                    {
                    }
                    splog("Application_Startup end 1");
                    return;
                }
                break;
            }

            // Инициализация
            try
            {
                // A Windows-user login or ks23 logs in automatically with the Windows user name
                // and an empty password. Every other case reads the last login and the auto-login
                // data from the global config.
                if (isWinUser || ks23)
                {
                    UserName = WinUserName;
                    AutoLogin = "Yes";
                    AutoLoginUserName = WinUserName;
                    AutoLoginPassword = "";
                }
                else
                {
                    string asv = "";
                    if (!ks23)
                    {
                        asv = getConfig("global", "Manual_Path_Profiles_Folder");
                        // The manual profiles path blocks startup only if all of these hold: it is
                        // not accepted by ProfilesPathManualExists, it still has characters after
                        // spaces and slashes are removed, and no directory exists there. For
                        // example, a value of " \ " counts as empty and is let through.
                        if (!ProfilesPathManualExists(asv) && (asv.Replace(" ", "").Replace("\\", "").Replace("/", "").Length > 0) && !Directory.Exists(asv))
                        {
                            Msg("Нет доступа к почтовой базе:\r\n" + asv, "");
                            splog("Application_Startup end 2");
                            stopBackground = true;
                            Current.Shutdown();
                            return;
                        }
                    }
                    UserName = getConfig("global", "Last_Login");
                    AutoLogin = getConfig("global", "AutoLogin");
                    AutoLoginUserName = getConfig("global", "AutoLogin_UserName");
                    // The stored auto-login password is kept encoded in the config and is decoded
                    // here before use.
                    AutoLoginPassword = DecodeString(getConfig("global", "AutoLogin_Password"));
                }
                // When MainInit fails, startup returns without shutting down and without starting
                // the update check.
                if (!main.MainInit())
                {
                    splog("Application_Startup end 3");
                    return;
                }
            }
            catch (Exception e2)
            {
                if (DebugMode)
                {
                    DebugMsg("СОБЫТИЕ №297:   " + e2.Message);
                }
                // Any exception during initialisation triggers a restart request and ends this
                // instance, just as a failed window construction does.
                RestartApp();
                splog("Application_Startup end 4");
                stopBackground = true;
                Current.Shutdown();
                return;
            }

            try
            {
                // The logon runs only when the main window allows showing and the AutoLogin
                // setting is "yes" in any letter case.
                if (main.canShow && (AutoLogin.ToLower() == "yes"))
                {
                    main.LogonEnter();
                }

                if (main.canShow)
                {
                    // In Windows-user mode the main window is never shown. The user gets a closing
                    // message, and the application shuts down once the logon step is finished.
                    if (isWinUser)
                    {
                        InformDialogue("Завершена работа с почтовым клиентом DioPost!");
                        stopBackground = true;
                        Current.Shutdown();
                        return;
                    }
                    else
                    {
                        main.Show();
                        main.isShowed = true;
                        main.RefreshElement();
                        main.InvalidateVisual();
                    }
                }
                // The splash is closed only after the main window is shown, so the screen is never
                // left without a window in between. Without canShow (auto-login and Windows-user
                // logon) ShowMainForm has already shown the main window.
                try
                {
                    if (splash != null)
                    {
                        splash.Close();
                    }
                }
                catch
                {
                }
            }
            catch (Exception e3)
            {
                DebugMsg("СОБЫТИЕ №293:   " + CanNotRunSyleRa(7) + "\r\n\r\n" + e3.Message);
                if (DebugMode)
                {
                    DebugMsg("СОБЫТИЕ №1766:   " + e3.Message);
                }
                stopBackground = true;
                Current.Shutdown();
                return;
            }

            splog("Application_Startup end 0");

            // The version check is started only after a full, successful start. As a background
            // thread it does not keep the process alive at shutdown.
            if (autoUpdate)
            {
                checkNewVersion = new Thread(new ThreadStart(CheckNewVersionHandler));
                checkNewVersion.IsBackground = true;
                checkNewVersion.Start();
            }

        }

        /// <summary>
        /// Runs an action on the UI thread through the application dispatcher. With background true
        /// the call is queued and returns at once; with false it blocks until the action has run.
        /// The update thread relies on this to show dialogs from a non-UI thread.
        /// </summary>
        public void Dispatch(Action act, bool background = true)
        {
            if (background)
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Normal, act);
            }
            else
            {
                Dispatcher.Invoke(DispatcherPriority.Normal, act);
            }
        }

        /// <summary>
        /// Builds a count with the matching Russian noun form. Counts up to 20 are decided on the
        /// whole number, and larger counts on their last digit, except that counts ending in 11 to
        /// 19 keep the default plural. For example, 1 gives the singular,
        /// 3 and 22 give the form for two to four, and 12 and 25 keep the default plural.
        /// </summary>
        public static string CountFoldersToText(int emls)
        {
            string ts = "почтовых папок";
            try
            {
                if (emls <= 20)
                {
                    if (emls == 1)
                    {
                        ts = "почтовая папка";
                    }
                    else if ((emls >= 2) && (emls <= 4))
                    {
                        ts = "почтовых папки";
                    }
                }
                else
                {
                    string f = emls.ToString();
                    // Only the last digit of the decimal text is parsed. 21 gives 1 and therefore
                    // the singular form.
                    int c = StrToInt(f.Substring(f.Length - 1));
                    if ((emls % 100 >= 11) && (emls % 100 <= 19)) c = 0;

                    if (c == 1)
                    {
                        ts = "почтовая папка";
                    }
                    else if ((c >= 2) && (c <= 4))
                    {
                        ts = "почтовых папки";
                    }
                }
            }
            catch
            {
            }
            return emls.ToString() + " " + ts;
        }

        /// <summary>
        /// Uses the same plural rule as CountFoldersToText for the contact noun. For example, 2 and
        /// 34 give the two-to-four form, and 11 and 40 keep the default plural.
        /// </summary>
        public static string CountContactsToText(int emls)
        {
            string ts = "контактов";
            try
            {
                if (emls <= 20)
                {
                    if (emls == 1)
                    {
                        ts = "контакт";
                    }
                    else if ((emls >= 2) && (emls <= 4))
                    {
                        ts = "контакта";
                    }
                }
                else
                {
                    string f = emls.ToString();
                    int c = StrToInt(f.Substring(f.Length - 1));
                    if ((emls % 100 >= 11) && (emls % 100 <= 19)) c = 0;

                    if (c == 1)
                    {
                        ts = "контакт";
                    }
                    else if ((c >= 2) && (c <= 4))
                    {
                        ts = "контакта";
                    }
                }
            }
            catch
            {
            }
            return emls.ToString() + " " + ts;
        }

        /// <summary>
        /// Exports with no preset file name or password, so the user is asked for both through
        /// dialogs.
        /// </summary>
        public static bool ExportProfile()
        {
            return ExportProfile("", "", true);
        }

        /// <summary>
        /// Zips the whole profile folder into one archive. When no file name is given, dialogs ask
        /// for it. Returns the zip result, and false when no file is chosen, the target is
        /// write-protected or an error occurs. ShowInfoBox
        /// is saved first and put back on every path that reaches the end of the zip block.
        /// </summary>
        public static bool ExportProfile(string FileName, string Password, bool ShowDialogs)
        {
            List<string> Files = new List<string>();
            string sName = FileName;
            string sPass = Password;
            bool sShowInfoBox;
            bool sRes;

            // ZipReady is checked before anything else; if it fails, nothing is archived and only
            // a warning is shown.
            if (DioZip.ZipReady(true))
            {
                sShowInfoBox = ShowInfoBox;
                try
                {
                    Files.Add(AddSlashPath(ProfilePath));
                    if (Files.Count == 0)
                    {
                        return false;
                    }

                    // Указать имя файла и пароль
                    if (sName.Length == 0)
                    {
                        if (!ShowDialogs)
                        {
                            return false;
                        }
                        // The proposed file name is built from the user name and the current date
                        // in parentheses, then passed through StringToFilename so it is a valid
                        // file name.
                        sName = dlgSaveFileName(new WindowInteropHelper(mainform).Handle, StringToFilename(UserName + " (" + DateToStr(DateTime.Now) + ").diopost"), "Архив профиля DioPost");
                        if (sName.Length == 0)
                        {
                            return false;
                        }
                        // The password dialog appears only when the file name was also chosen by
                        // dialog. A caller that passes a file name with an empty password gets an
                        // archive made with that empty password.
                        if (sPass.Length == 0)
                        {
                            sPass = PasswordDialogue("Защита паролем архива профиля DioPost...", "Задайте пароль для защиты:", "");
                        }
                    }
                    // After WaitForDeleteFile, a file still found at the target path is reported
                    // as write-protected and the export stops.
                    WaitForDeleteFile(sName);
                    if (SafeFileExists(sName))
                    {
                        if (ShowDialogs)
                        {
                            WarningDialogue("Экспорт архива профиля DioPost невозможен, т.к. следующий файл защищён от записи:\r\n" + sName);
                        }
                        return false;
                    }

                    // Выполнить экспорт
                    if (ShowDialogs)
                    {
                        ShowInfoBox = true;
                    }
                    sRes = DioZip.ZipFiles(Files, sName, sPass);
                    // Clears DioZip.wasStarted once zipping returns, whatever the result.
                    DioZip.wasStarted = false;

                    ShowInfoBox = sShowInfoBox;
                    InformHide();
                    if (ShowDialogs)
                    {
                        if (sRes)
                        {
                            InformDialogue("Экспорт архива профиля DioPost успешно выполнен!");
                        }
                        else
                        {
                            WarningDialogue("Профиль DioPost не был экспортирован!");
                        }
                    }
                    return sRes;
                }
                catch (Exception e)
                {
                    if (ShowDialogs)
                    {
                        WarningDialogue("Экспорт архива профиля DioPost по указанному пути невозможен из-за проблемы доступа:\r\n\"" + e.ToString() + "\"");
                    }
                }
                InformHide();
                ShowInfoBox = sShowInfoBox;
            }
            else
            {
                if (ShowDialogs)
                {
                    WarningDialogue("Ошибка при инициализации ZIP-модуля!");
                }
            }
            return false;
        }

        /// <summary>
        /// Copies the profile folder into a new subfolder, named by user and date, inside a folder
        /// the user picks. Retry is set to true, so a target that cannot be used shows a warning
        /// and opens the dialog again instead of failing.
        /// </summary>
        public static bool ExportProfileFolder()
        {
            bool Retry = true;

            bool sShowInfoBox = ShowInfoBox;
            try
            {
                string j;

                while (true)
                {
                    // The save-location value is put into Path_Dialog_Open_Folder while the dialog
                    // runs. Afterwards the field's value is copied into Path_Dialog_Save_Files,
                    // and the open-folder value is restored, so the next save dialog opens where
                    // this one finished.
                    string tpath = Path_Dialog_Open_Folder;
                    Path_Dialog_Open_Folder = Path_Dialog_Save_Files;
                    j = AddSlashPath(dlgFolderPath(new WindowInteropHelper(mainform).Handle, "Путь для экспорта каталога профиля DioPost..."));
                    Path_Dialog_Save_Files = Path_Dialog_Open_Folder;
                    Path_Dialog_Open_Folder = tpath;
                    // Fewer than three characters, shorter than a drive root such as "C:\", means
                    // the dialog was cancelled.
                    if (j.Length < 3)
                    {
                        return false;
                    }
                    if (!Directory.Exists(j))
                    {
                        return false;
                    }
                    j = AddSlashPath(j + UserName + " (" + DateToStr(DateTime.Now) + ") - DioPost Profile");
                    // An existing target of the same name is emptied. If it is then gone, the loop
                    // ends and the folder is created again below. If it still exists, the user is
                    // asked for another place.
                    if (Directory.Exists(j))
                    {
                        EmptyFolder(j, true);
                        if (!Directory.Exists(j))
                        {
                            break;
                        }
                        WarningDialogue("Невозможно сохранить каталог DioPost по указанному пути!\r\nВыберите другое место!");
                        continue;
                    }
                    Directory.CreateDirectory(j);
                    if (!Directory.Exists(j))
                    {
                        if (!Retry)
                        {
                            return false;
                        }
                        WarningDialogue("Невозможно создать каталог по указанному пути!\r\nВыберите другое место!");
                        continue;
                    }
                    break;
                }

                // The folder is created again here for the case where emptying an existing target
                // removed it.
                if (!Directory.Exists(j))
                {
                    Directory.CreateDirectory(j);
                }

                bool cres = CopyFolder(AddSlashPath(ProfilePath), j, true);

                InformHide();
                ShowInfoBox = sShowInfoBox;
                if (Retry)
                {
                    if (cres)
                    {
                        InformDialogue("Экспорт каталога профиля DioPost успешно выполнен!");
                    }
                    else
                    {
                        WarningDialogue("Каталог профиля DioPost не был экспортирован!");
                    }
                }
                return cres;
            }
            catch (Exception e)
            {
                if (Retry)
                {
                    WarningDialogue("Экспорт профиля DioPost по указанному пути невозможен из-за проблемы доступа:\r\n\"" + e.ToString() + "\"");
                }
            }

            InformHide();
            ShowInfoBox = sShowInfoBox;

            return false;
        }
        /// <summary>
        /// Asks for both the archive and the target folder, keeps the archive, and shows the
        /// result.
        /// </summary>
        public static bool ExtractArchive(IntPtr HostedWindow, string ZipFile)
        {
            return ExtractArchive(HostedWindow, ZipFile, null, null, false, true);
        }
        /// <summary>
        /// An archive path that is missing, empty or not an existing file makes the user pick one.
        /// A null ExtractPath opens a folder dialog, while an empty string skips the dialog and
        /// fails the length check. The target folder is created when needed, and the extraction
        /// itself is done by DioZip.UnZipFiles with the given password and options.
        /// </summary>
        public static bool ExtractArchive(IntPtr HostedWindow, string ZipFile, string password, string ExtractPath, bool deleteZipFile, bool ShowResultInfo)
        {
            try
            {
                if ((ZipFile == null) || (ZipFile.Length == 0) || !SafeFileExists(ZipFile))
                {
                    ZipFile = dlgOpenFileName(HostedWindow, "", "Архивы Zip, Gzip, Tar, Bzip2|*.Zip; *.Gzip; *.Tar; *.Bzip2");
                }
                if ((ZipFile.Length == 0) || !SafeFileExists(ZipFile))
                {
                    return false;
                }

                // Swaps the dialog-path fields in the same way as ExportProfileFolder, whether or
                // not the folder dialog is actually shown.
                string tpath = Path_Dialog_Open_Folder;
                Path_Dialog_Open_Folder = Path_Dialog_Save_Files;
                if (ExtractPath == null)
                {
                    ExtractPath = AddSlashPath(dlgFolderPath(HostedWindow, "Путь к папке для извлечения файлов..."));
                }
                Path_Dialog_Save_Files = Path_Dialog_Open_Folder;
                Path_Dialog_Open_Folder = tpath;
                if (ExtractPath.Length < 3)
                {
                    return false;
                }
                if (!Directory.Exists(ExtractPath))
                {
                    Directory.CreateDirectory(ExtractPath);
                }
                if (!Directory.Exists(ExtractPath))
                {
                    return false;
                }

                return DioZip.UnZipFiles(HostedWindow, ZipFile, password, ExtractPath, deleteZipFile, ShowResultInfo);
            }
            catch (Exception e)
            {
                if (DebugMode)
                {
                    DebugMsg("СОБЫТИЕ №157:   " + e.Message);
                }
            }
            return false;
        }

        /// <summary>
        /// Imports with dialogs and no preset file. DefaultProfile is used if it exists; otherwise
        /// the user picks a file.
        /// </summary>
        public static bool ImportProfile()
        {
            return ImportProfile("", "", true);
        }
        /// <summary>
        /// Unpacks a profile archive straight into ProfilePath, overwriting files of the same names
        /// as far as the unzip step does. The archive is kept, and the unzip step itself shows no
        /// result, so the only message comes from here when ShowDialogs is set.
        /// </summary>
        public static bool ImportProfile(string FileName, string Password, bool ShowDialogs)
        {
            string sFileName = FileName;
            bool sShowInfoBox;
            bool sImportProfile;

            if (DioZip.ZipReady(true))
            {
                sShowInfoBox = ShowInfoBox;
                try
                {
                    if (sFileName.Length == 0)
                    {
                        if (SafeFileExists(DefaultProfile))
                        {
                            sFileName = DefaultProfile;
                        }
                        else
                        {
                            sFileName = dlgOpenFileName(new WindowInteropHelper(mainform).Handle, "", "Архив профиля DioPost|*.diopost");
                        }
                    }
                    if (sFileName.Length == 0)
                    {
                        return false;
                    }
                    if (!SafeFileExists(sFileName))
                    {
                        return false;
                    }

                    // A null password is passed here, so the unzip step decides how any password
                    // is obtained.
                    sImportProfile = ExtractArchive(new WindowInteropHelper(mainform).Handle, sFileName, null, AddSlashPath(ProfilePath), false, false);

                    InformHide();
                    ShowInfoBox = sShowInfoBox;
                    if (ShowDialogs)
                    {
                        if (sImportProfile)
                        {
                            InformDialogue("Импорт профиля DioPost из архива успешно выполнен!");
                        }
                        else
                        {
                            WarningDialogue("Импорт профиля DioPost из архива не был выполнен!");
                        }
                    }
                    return sImportProfile;
                }
                catch (Exception e)
                {
                    if (ShowDialogs)
                    {
                        WarningDialogue("Импорт профиля DioPost из архива невозможен из-за проблемы доступа:\r\n\"" + e.ToString() + "\"");
                    }
                }
                InformHide();
                ShowInfoBox = sShowInfoBox;
            }
            else {
                if (ShowDialogs)
                {
                    WarningDialogue("Ошибка при инициализации ZIP-модуля!");
                }
            }
            return false;
        }
        /// <summary>
        /// Copies a profile folder picked by the user into ProfilePath. The folder counts as a
        /// profile when it holds a Contacts or Mail subfolder or a config.xml file.
        /// </summary>
        public static bool ImportProfileFolder()
        {
            bool Retry = true;

            bool sShowInfoBox = ShowInfoBox;
            try
            {
                string tpath = Path_Dialog_Open_Folder;
                Path_Dialog_Open_Folder = Path_Dialog_Save_Files;
                string j = AddSlashPath(dlgFolderPath(new WindowInteropHelper(mainform).Handle, "Каталог импортируемого профиля DioPost..."));
                Path_Dialog_Save_Files = Path_Dialog_Open_Folder;
                Path_Dialog_Open_Folder = tpath;
                if (j.Length < 3)
                {
                    return false;
                }
                if (!Directory.Exists(j))
                {
                    return false;
                }
                if (!Directory.Exists(j + "Contacts\\") && !Directory.Exists(j + "Mail\\") && !SafeFileExists(j + "config.xml"))
                {
                    InformHide();
                    ShowInfoBox = sShowInfoBox;
                    if (Retry)
                    {
                        WarningDialogue("Каталог не содержит профиля DioPost!");
                    }
                    return false;
                }
                ShowInfoBox = true;
                // ShowInfoBox is switched on while copying and set back to its saved value right
                // after.
                bool cres = CopyFolder(j, AddSlashPath(ProfilePath), true);

                InformHide();
                ShowInfoBox = sShowInfoBox;
                if (Retry)
                {
                    if (cres)
                    {
                        InformDialogue("Импорт профиля DioPost успешно выполнен!");
                    }
                    else
                    {
                        WarningDialogue("Импорт профиля DioPost не был выполнен!");
                    }
                }
                return cres;
            }
            catch (Exception e)
            {
                if (Retry)
                {
                    WarningDialogue("Импорт профиля DioPost из папки невозможен из-за проблемы доступа:\r\n\"" + e.ToString() + "\"");
                }
            }

            InformHide();
            ShowInfoBox = sShowInfoBox;

            return false;
        }

        /// <summary>
        /// Imports a tree of mail folders into the current mailbox. If any messages.xml file exists
        /// anywhere below the chosen folder, the whole tree is treated as this client's own format;
        /// otherwise each folder's .eml files are parsed as messages. The existing mailfolders.xml,
        /// if found, is loaded so that new folders are added to it.
        /// </summary>
        public static bool ImportFolders()
        {
            bool Retry = true;

            bool sShowInfoBox = ShowInfoBox;
            try
            {
                string tpath = Path_Dialog_Open_Folder;
                Path_Dialog_Open_Folder = Path_Dialog_Save_Files;
                string j = AddSlashPath(dlgFolderPath(new WindowInteropHelper(mainform).Handle, "Путь к импортируемым почтовым папкам..."));
                Path_Dialog_Save_Files = Path_Dialog_Open_Folder;
                Path_Dialog_Open_Folder = tpath;
                if (j.Length < 3)
                {
                    return false;
                }
                if (!Directory.Exists(j))
                {
                    return false;
                }

                List<string> MessageFiles = new List<string>();
                MessageFiles.Clear();
                MessageFiles.AddRange(Directory.GetFiles(j, "messages.xml", SearchOption.AllDirectories));

                string folderspath = AddSlashPath(MailFolderPath + myMailBoxName);
                string foldersxml = folderspath + "mailfolders.xml";
                XDocument sXmlFolders = null;
                if (SafeFileExists(foldersxml))
                {
                    sXmlFolders = XDocument.Load(foldersxml);
                }

                if (Retry)
                {
                    ShowInfoBox = true;
                }
                // The recursive import starts with an empty parent name, so the chosen folder
                // becomes a top-level folder.
                bool cres = ImportFolders(j, "", (MessageFiles.Count() > 0), sXmlFolders, folderspath, foldersxml);

                InformHide();
                ShowInfoBox = sShowInfoBox;
                // The folder list in the main window is refreshed whether or not the import
                // succeeded.
                mainform.UpdateFolders(true);
                if (Retry)
                {
                    if (cres)
                    {
                        InformDialogue("Импорт почтовых папок успешно выполнен!");
                    }
                    else
                    {
                        WarningDialogue("Импорт почтовых папок не был выполнен!");
                    }
                }
                return cres;
            }
            catch (Exception e)
            {
                if (Retry)
                {
                    WarningDialogue("Импорт почтовых папок невозможен из-за проблемы доступа:\r\n\"" + e.ToString() + "\"");
                }
            }

            InformHide();
            ShowInfoBox = sShowInfoBox;

            return false;
        }
        /// <summary>
        /// Imports one directory as a folder and then, where allowed, its subdirectories as child
        /// folders with this folder as parent. Each new folder is added to xmlDoc, which is saved
        /// to foldersxml right away, so folders already added stay listed even if a later step
        /// fails. Any exception in this call returns false.
        /// </summary>
        public static bool ImportFolders(string FolderPath, string FolderParent, bool DioPostContent, XDocument xmlDoc, string folderspath, string foldersxml)
        {
            bool res = true;

            try
            {
                if (Directory.Exists(FolderPath))
                {
                    string folderName = ExtractDirectoryName(FolderPath);
                    string messagesxml = AddSlashPath(FolderPath) + "messages.xml";
                    bool importMessages = false;
                    // In this client's format only a directory that has its own messages.xml gets
                    // its files copied; in plain mode every directory has its .eml files parsed.
                    if (DioPostContent)
                    {
                        if (SafeFileExists(messagesxml))
                        {
                            importMessages = true;
                        }
                    }
                    else
                    {
                        importMessages = true;
                    }

                    string fn = folderName;
                    string dirName = folderName;
                    string parentfolderxml = "";

                    if (DioPostContent)
                    {
                        // The display name comes from the mailfolders.xml in the parent directory.
                        // The entry whose fEvent equals the directory name, ignoring case, gives
                        // its fName; without a match, the directory name is kept.
                        parentfolderxml = AddSlashPath(Directory.GetParent(FolderPath).ToString()) + "mailfolders.xml";
                        if (SafeFileExists(parentfolderxml))
                        {
                            XDocument sXmlParentFolders = XDocument.Load(parentfolderxml);
                            var xmlParentFolders = from xmlfolder in sXmlParentFolders.Elements("folders").Elements("folder")
                                                   select xmlfolder;
                            foreach (var xmlfolder in xmlParentFolders)
                            {
                                string xmlfEvent = xmlfolder.Element("fEvent").Value;

                                if (xmlfEvent.ToLower() == fn.ToLower())
                                {
                                    folderName = xmlfolder.Element("fName").Value;
                                    break;
                                }
                            }
                        }
                    }

                    // fn is the folder's storage name and fEvent value: the directory name with
                    // "@" replaced by "_" and made safe for a file name.
                    fn = StringToFilename(fn.Replace("@", "_"));
                    if (xmlDoc != null)
                    {
                        var xmlFolders = from xmlcase in xmlDoc.Elements("folders").Elements("folder")
                                         select xmlcase;
                        int ff = 0;
                        // Each clash restarts the scan from the first folder with a higher number
                        // after the original name, so only a name that is unused by every folder
                        // is kept. For example, with "Inbox" and "Inbox 1" already listed, "Inbox"
                        // becomes "Inbox 1" and then "Inbox 2".
                        cater:
                        foreach (var xmlfolder in xmlFolders)
                        {
                            string xmlfEvent = xmlfolder.Element("fEvent").Value;
                            if (xmlfEvent.ToLower() == fn.ToLower())
                            {
                                ff++;
                                fn = StringToFilename(dirName) + " " + ff.ToString();
                                goto cater;
                            }
                        }
                    }

                    Inform("Подождите...", "Импорт папки «" + folderName + "»");
                    XElement xmlFolder = new XElement("folder",
                        new XComment("Название родительской папки"), new XElement("fParent", FolderParent),
                        new XComment("Название папки"), new XElement("fName", folderName),
                        new XComment("Назначение папки"), new XElement("fEvent", fn),
                        new XComment("Пиктограмма"), new XElement("fPicture", "pack://application:,,,/Images/PridaTix/folder.png"),
                        new XComment("Показать вложенные папки"), new XElement("fExpand", "true"),
                        new XComment("Место расположения файлов данных папки"), new XElement("fExternalMode", "0"),
                        new XComment("Фиксированный путь для файлов данных папки"), new XElement("fExternalPath", ""),
                        new XComment("Почтовый ящик"), new XElement("fMailBox", "")
                            );

                    // The folder's data directory sits under folderspath and is named by fn. If it
                    // cannot be created, the import stops with false before anything is added to
                    // the list.
                    string ffolderpath = AddSlashPath(folderspath + fn);
                    if (!Directory.Exists(ffolderpath))
                    {
                        Directory.CreateDirectory(ffolderpath);
                    }
                    if (!Directory.Exists(ffolderpath))
                    {
                        return false;
                    }

                    // When no list exists yet, a new document with this folder as its only entry
                    // is made. Recursive calls receive this document, so child folders are added
                    // to it.
                    if (xmlDoc == null)
                    {
                        xmlDoc = new XDocument(
                            new XElement("folders", xmlFolder)
                            );
                    }
                    else
                    {
                        xmlDoc.Element("folders").Add(xmlFolder);
                    }
                    if (xmlDoc == null)
                    {
                        return false;
                    }
                    xmlDoc.Save(foldersxml);

                    if (!SafeFileExists(foldersxml))
                    {
                        return false;
                    }

                    if (importMessages)
                    {
                        if (DioPostContent)
                        {
                            bool sShowInfoBox = ShowInfoBox;
                            ShowInfoBox = true;
                            // In this client's format the whole directory, subfolders included, is
                            // copied as it is and the call returns at once, so no child folders
                            // are added to the list for it.
                            bool cres = CopyFolder(FolderPath, ffolderpath, true);
                            ShowInfoBox = sShowInfoBox;
                            return cres;
                        }
                        else
                        {
                            foreach (string f in Directory.GetFiles(FolderPath, "*.eml"))
                            {
                                // Each .eml file is parsed into the new folder of the current
                                // mailbox; the files themselves are not copied.
                                mainform.ParseMessages(myMailBoxName, getMailFolderPath(fn, myMailBoxName, false), f, "", false, false);
                            }
                        }
                    }

                    // In this client's format, a directory whose parent has a mailfolders.xml is
                    // not walked further.
                    if (DioPostContent && SafeFileExists(parentfolderxml))
                    {
                        return true;
                    }
                    foreach (string aPath in Directory.GetDirectories(FolderPath))
                    {
                        try
                        {
                            // A child that fails stops the walk and returns false; the folders
                            // already added stay in the saved list.
                            res = ImportFolders(aPath, fn, DioPostContent, xmlDoc, folderspath, foldersxml);
                            if (!res)
                            {
                                return false;
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch
            {
                return false;
            }

            return res;
        }

        /// <summary>
        /// Shows the dlgImport1 dialog with the "dipostca" argument modally and returns true only
        /// when it closes with a true result. canTopInfo is false while the dialog is open and set
        /// back to true after it closes.
        /// </summary>
        public static bool ImportDipostCA()
        {
            bool sImportProfile = false;

            try
            {
                dlgImport1 wImp1 = new dlgImport1("dipostca");

                canTopInfo = false;
                bool? wInp1Res = wImp1.ShowDialog();
                sImportProfile = wInp1Res.GetValueOrDefault() && wInp1Res.HasValue;
                wImp1.Topmost = false;
                canTopInfo = true;
            }
            catch
            {
            }

            return sImportProfile;
        }

        /// <summary>
        /// Returns the index of the first entry equal to Value, ignoring case, or -1 if there is
        /// none. Value must not be null, because it is lowered before the guarded block. A null
        /// entry in the list ends the search with the result found so far.
        /// </summary>
        public static int IndexOfString(List<string> Source, string Value)
        {
            int res = -1;
            string lowerValue = Value.ToLower();

            try
            {
                int index = -1;
                foreach (string name in Source)
                {
                    index++;
                    if (name.ToLower() == lowerValue)
                    {
                        res = index;
                        break;
                    }
                }
            }
            catch
            {
            }

            return res;
        }
        /// <summary>
        /// The upper bound is exclusive, as in Random.Next. For example, RandomNumber(1, 6) returns
        /// 1 to 5.
        /// </summary>
        public static Int32 RandomNumber(int min, int max)
        {
            Random randomNum = new Random();
            return randomNum.Next(min, max);
        }

        /// <summary>
        /// Polls VersionURL for a version string until stopBackground is set. Any non-empty answer
        /// that differs from AppVersion is queued to the UI thread, where ConfirmNewVersion decides
        /// whether it is really newer. Download errors are ignored, and the next attempt comes
        /// after the pause.
        /// </summary>
        protected void CheckNewVersionHandler()
        {
            while (!stopBackground)
            {
                try
                {
                    WebClient wc = new WebClient();
                    string sVersion = wc.DownloadString(VersionURL);
                    if (!String.IsNullOrEmpty(sVersion) && AppVersion != sVersion)
                    {
                        Dispatch(() => ConfirmNewVersion(sVersion));
                    }
                }
                catch (Exception)
                {
                }
                // The flag is checked only after each pause, which lasts 10,800,000 ms.
                Thread.Sleep(1000 * 60 * 180);   // 1000 * 60 * 60 * 3 (3 часа)
            }
        }

        /// <summary>
        /// Compares the first three dot-separated parts as numbers, most significant first, and
        /// only when both strings have the same number of dots. For example, "1.2.9" against
        /// "1.3.0" gives true at the second part. With fewer than three parts the index error is
        /// caught and the result is false.
        /// </summary>
        public static bool CanUpdate(string myVersion, string siteVersion)
        {
            bool res = false;

            try
            {
                if (!String.IsNullOrEmpty(myVersion) && !String.IsNullOrEmpty(siteVersion) && (CharCount(myVersion, '.') == CharCount(siteVersion, '.')))
                {
                    string[] myVers = myVersion.Split('.');
                    string[] siteVers = siteVersion.Split('.');
                    int myVers_1 = StrToInt(myVers[0]);     // Первая цифра версии в программе
                    int myVers_2 = StrToInt(myVers[1]);     // Вторая цифра версии в программе
                    int myVers_3 = StrToInt(myVers[2]);     // Третья цифра версии в программе
                    int siteVers_1 = StrToInt(siteVers[0]);     // Первая цифра версии на сайте
                    int siteVers_2 = StrToInt(siteVers[1]);     // Вторая цифра версии на сайте
                    int siteVers_3 = StrToInt(siteVers[2]);     // Третья цифра версии на сайте

                    if ((siteVers_1 > myVers_1) || ((siteVers_1 == myVers_1) && ((siteVers_2 > myVers_2) || ((siteVers_2 == myVers_2) && (siteVers_3 > myVers_3)))))
                    {
                        res = true;
                    }
                }
            }
            catch
            {
            }

            return res;
        }

        public void ConfirmNewVersion(string sVersion)
        {
            // The prompt appears only when the site version is strictly newer. A confirmed
            // download opens DownloadURL through the shell, and a failure shows a warning with
            // that URL.
            if (CanUpdate(AppVersion, sVersion) && ConfirmDialogue("Обновление версии программы", "Доступно обновление " + AppName + AppPFX + " " + AppSec + " v" + sVersion + ".\r\nЗагрузить обновление программы?"))
            {
                try
                {
                    Process.Start(DownloadURL);
                }
                catch (Exception e)
                {
                    WarningInform("Ошибка загрузки обновления!", e.Message + "\r\nURL='" + DownloadURL + "'");
                }
            }
        }
    }
}
