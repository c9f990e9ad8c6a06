/*
 * Startup checks and shared static helpers for the App class. OnStartup parses the command line,
 * then either forwards it to another running copy owned by the same Windows user and exits, or
 * goes on to pick the user, check installed files and settle the profile folder; any failed check
 * sets stopBackground, shuts the application down and returns before base.OnStartup. The command
 * line is stored in CMDLINE and queued in cmdLines for later handling, and RestartApp reuses
 * CMDLINE with the CMDSECONDDIOPOST marker so the new copy skips the forwarding step. The
 * remaining helpers set the default mail client, download and trim RSS and web pages, parse
 * certificate names, extract TNEF attachments and send key events.
 */
namespace PridaTix
{
    using System;
    using System.IO;
    using System.Net;
    using System.Data;
    using System.Text;
    using System.Linq;
    using System.Media;
    using System.Xml;
    using System.Threading;
    using System.Xml.Linq;
    using System.Collections;
    using System.Diagnostics;
    using System.Collections.Generic;
    using System.Text.RegularExpressions;
    using System.Runtime.InteropServices;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using System.Windows; 
    using System.Windows.Controls;
    using System.Windows.Interop;
    using Microsoft.Win32;

    public partial class App : Application
    {
        /// <summary>
        /// Runs every startup gate in a fixed order, and each later step depends on values set
        /// earlier: license, single instance, ks23 user selection, file name, file list, profile
        /// folder, and only then base.OnStartup. Every early exit sets stopBackground before
        /// Current.Shutdown and returns, so base.OnStartup runs only when all checks pass.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            // The license gate comes before anything else, even the first splog call, so an
            // unlicensed start leaves no startup log entries.
            if (AppLicenseReg && !CheckLicense())
            {
                RegLicense();
                stopBackground = true;
                Current.Shutdown();
                return;
            }

            splog("OnStartup begin");
            if (AppSec.Length > 0)
            {
                AppVer = AppVer + " " + AppSec;
            }
            // cmd starts empty, so a failure to read Environment.CommandLine leaves it empty and
            // every later Length test stays valid.
            string cmd = "";
            try
            {
                cmd = Environment.CommandLine;
            }
            catch (Exception Ex)
            {
                if (DebugMode)
                {
                    DebugMsg("СОБЫТИЕ №13:   " + Ex.Message);
                }
            }
            if (cmd.Length > 0)
            {
                // Strips the program's own path from the raw command line, ignoring case. Example:
                // "\"C:\\P\\DioPost.exe\" mailto:a@b" leaves "\" mailto:a@b", and skipping past
                // the first space gives "mailto:a@b". If the path is not found, cmd keeps the
                // whole raw line.
                int k = cmd.ToLower().IndexOf(AppPathFile.ToLower());
                if (k >= 0)
                {
                    cmd = cmd.Substring(k + AppPathFile.Length);
                    // The first space after the path also skips a closing quote. With no space
                    // there are no arguments, so cmd becomes empty.
                    k = cmd.IndexOf(" ");
                    if (k < 0)
                    {
                        cmd = "";
                    }
                    else
                    {
                        cmd = RemoveSpaces(cmd.Substring(k + 1));
                    }
                }
            }
            // Gets every process with this process's name, so the running-copy search below only
            // sees copies of the same executable name.
            var current = Process.GetCurrentProcess();
            var processes = Process.GetProcessesByName(current.ProcessName);
            try
            {
                // A command line holding CMDSECONDDIOPOST skips the search for a running copy;
                // RestartApp adds this marker so the new copy can start while the old one is still
                // closing.
                if ((cmd == null) || (cmd.IndexOf(CMDSECONDDIOPOST) < 0))
                {
                    string current_name = System.Security.Principal.WindowsIdentity.GetCurrent().Name;

                    foreach (var process in processes)
                    {
                        // A match needs the same process name, the same owner as the current
                        // Windows identity, and a different process id, so copies run by other
                        // users on the same machine are ignored.
                        if ((process.ProcessName == current.ProcessName) && (GetProcessOwner(process.Id) == current_name) && (current.Id != process.Id))
                        {
                            // With no arguments the running copy gets cmdOpenDioPost; otherwise it
                            // gets the arguments prefixed by TagCmdLine. The message goes to the
                            // window found by GetAppWindowName, and this copy then exits.
                            string cmd_send = cmdOpenDioPost;
                            if (cmd.Length > 0)
                            {
                                cmd_send = TagCmdLine + cmd;
                            }
                            SendMsgToApp(GetAppWindowName(), cmd_send);
                            splog("OnStartup end 1");
                            stopBackground = true;
                            Current.Shutdown();
                            return;
                        }
                    }
                }
                else
                {
                    // Removes the marker with its trailing space first and then any bare
                    // occurrence, so only the real arguments remain in cmd.
                    cmd = cmd.Replace(CMDSECONDDIOPOST + " ", "").Replace(CMDSECONDDIOPOST, "");
                }
            }
            catch (Exception Exv)
            {
                Msg(Exv.Message, "");
                stopBackground = true;
                Current.Shutdown();
                return;
            }

            // CMDLINE keeps the arguments before the ks23 branch may clear cmd, and RestartApp
            // passes this value on to the next copy.
            CMDLINE = cmd;

            if ((ks23) && (!AvaibleOS()))
            {
                splog("OnStartup end 2");
                stopBackground = true;
                Current.Shutdown();
                return;
            }
            isadmin = IsAdmin();
            // Only for ks23 runs with admin rights can the arguments pick a Windows user to serve;
            // in every other case CurrentUser and CurrentUserPath stay empty.
            if ((ks23) && (isadmin))
            {
                // The user form is "*name#" once quotes and spaces are removed; for example
                // "\"*user1#\"" becomes "*user1#", and CurrentUser becomes "user1". Anything
                // shorter than 3 characters cannot hold a name.
                string c = cmd.Replace("\"", "").Replace(" ", "");
                if (c.Length >= 3)
                {
                    try
                    {
                        if ((c.Substring(0, 1) == "*") && (c.Substring(c.Length - 1) == "#"))
                        {
                            CurrentUser = c.Substring(1, c.Length - 2);
                            CurrentUserPath = GetWinUserPath(CurrentUser);
                            // When GetWinUserPath returns nothing, the path is built from the
                            // current profile instead: trailing separators are trimmed, the parent
                            // folder gives the profiles root, and the user name is added to it.
                            if (CurrentUserPath.Length == 0)
                            {
                                CurrentUserPath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                                // Up to two trailing backslashes and then up to two forward
                                // slashes are removed. Without this, Path.GetDirectoryName would
                                // return the profile folder itself and not its parent.
                                if ((CurrentUserPath.Length > 1) && (CurrentUserPath.Substring(CurrentUserPath.Length - 1) == "\\"))
                                {
                                    CurrentUserPath = CurrentUserPath.Substring(0, CurrentUserPath.Length - 1);
                                }
                                if ((CurrentUserPath.Length > 1) && (CurrentUserPath.Substring(CurrentUserPath.Length - 1) == "\\"))
                                {
                                    CurrentUserPath = CurrentUserPath.Substring(0, CurrentUserPath.Length - 1);
                                }
                                if ((CurrentUserPath.Length > 1) && (CurrentUserPath.Substring(CurrentUserPath.Length - 1) == "/"))
                                {
                                    CurrentUserPath = CurrentUserPath.Substring(0, CurrentUserPath.Length - 1);
                                }
                                if ((CurrentUserPath.Length > 1) && (CurrentUserPath.Substring(CurrentUserPath.Length - 1) == "/"))
                                {
                                    CurrentUserPath = CurrentUserPath.Substring(0, CurrentUserPath.Length - 1);
                                }
                                if (CurrentUserPath.Length > 1)
                                {
                                    CurrentUserPath = Path.GetDirectoryName(CurrentUserPath);
                                }
                                CurrentUserPath = AddSlashPath(AddSlashPath(CurrentUserPath) + CurrentUser);
                                // Adds the part of the ApplicationData path that comes after the
                                // current UserProfile. For example, profile "C:\Users\admin" with
                                // ApplicationData "C:\Users\admin\AppData\Roaming" adds
                                // "\AppData\Roaming" under the chosen user's folder.
                                CurrentUserPath = AddSlashPath(CurrentUserPath + Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData).Substring(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile).Length));
                            }
                            // The selection counts only if the folder exists. In that case cmd is
                            // cleared so the "*name#" marker is not treated as a command, and the
                            // SendTo link folder is taken from the chosen user's path.
                            if ((CurrentUserPath.Length > 0) && (Directory.Exists(CurrentUserPath)))
                            {
                                cmd = "";
                                SendToLinkPath = GetSendToFolder(CurrentUserPath);
                            }
                            else
                            {
                                // Fallback: the selection is dropped and the SendTo folder comes
                                // from the ApplicationData folder of the running account.
                                CurrentUser = "";
                                CurrentUserPath = "";
                                SendToLinkPath = GetSendToFolder(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
                            }
                        }
                    }
                    catch
                    {
                        CurrentUser = "";
                        CurrentUserPath = "";
                    }
                }
            }
            else
            {
                CurrentUser = "";
                CurrentUserPath = "";
            }

            // A desktop size under 100 in either direction is replaced by the virtual screen size,
            // which covers all monitors. Each side is only ever increased, never reduced.
            if ((deskWidth < 100) || (deskHeight < 100))
            {
                int hw = System.Windows.Forms.SystemInformation.VirtualScreen.Height;
                int ww = System.Windows.Forms.SystemInformation.VirtualScreen.Width;
                if (hw > deskHeight)
                {
                    deskHeight = hw;
                }
                if (ww > deskWidth)
                {
                    deskWidth = ww;
                }
            }
            // The executable's file name, without extension and ignoring case, must equal AppName;
            // a renamed exe stops startup with a message naming the expected file.
            if (ExtractFileNameWithoutExt(AppPathFile).ToLower() != AppName.ToLower())
            {
                Msg("Запуск DioPost невозможен неверного имени файла программы: " + ExtractFileName(AppPathFile) + Environment.NewLine + "Переименуйте файл программы в " + AppName + ".exe", "");
                splog("OnStartup end 3");
                stopBackground = true;
                Current.Shutdown();
                return;
            }

            // Debug mode depends only on whether set_debug.cmd is in the program folder; DebugShow
            // also needs the word "show", in any case, in its text.
            DebugFile = AddSlashPath(AppPathData) + "set_debug.cmd";
            DebugMode = SafeFileExists(DebugFile);
            DebugShow = TextFromFile(DebugFile).ToLower().IndexOf("show") >= 0;

            // The two files given to WaitForDeleteFile are not on the AppFiles list, so whether
            // they exist does not affect the check below.
            if (!ks23)
            {
                WaitForDeleteFile(AddSlashPath(AppPathData) + "DP_Admin.exe");
                WaitForDeleteFile(AddSlashPath(AppPathData) + DllName);
            }
            // Every entry is relative to AppPathData, and the same list is checked by the loop
            // below. DioPostLicense.exe is required only when license registration is on.
            AppFiles.Add("DioPost.exe");
            if (AppLicenseReg)
            {
                AppFiles.Add("DioPostLicense.exe");
            }
            AppFiles.Add("Set default mail client.exe");
            AppFiles.Add("SelleRia.exe");
            AppFiles.Add("DP_Archive.dll");
            AppFiles.Add("DP_Capture.dll");
            AppFiles.Add("DP_Capture_Show.dll");
            AppFiles.Add("DP_Contacts.dll");
            AppFiles.Add("DP_Email.Net.dll");
            AppFiles.Add("DP_Ftp.dll");
            AppFiles.Add(@"HtmlEditor\DP_HtmlEditor.cfg");
            AppFiles.Add(@"HtmlEditor\DP_HtmlEditor.css");
            AppFiles.Add(@"DP_HtmlEditor.dll");
            AppFiles.Add("DP_Mapi.dll");
            AppFiles.Add("DP_Sound.dll");
            AppFiles.Add("DP_Sound.WindowsMediaFormat.dll");
            AppFiles.Add("DP_Sound_Recorder.Audio.dll");
            AppFiles.Add("DP_Sound_Recorder.Core.dll");
            AppFiles.Add("DP_Speech.Codecs.dll");
            AppFiles.Add("DP_Speech.Codecs.FLAKE.dll");
            AppFiles.Add("DP_SpeechLib.dll");
            AppFiles.Add("DP_TabControl.dll");
            AppFiles.Add("DP_Taskbar.dll");
            AppFiles.Add("ElvaLia.dll");
            AppFiles.Add("DP_Transp.dll");
            AppFiles.Add("DP_WPF.dll");
            AppFiles.Add("Ldap_Net.dll");
            AppFiles.Add("Ldap_LX.dll");
            AppFiles.Add("HtmlAgilityPack.dll");
            AppFiles.Add("Telerik.Windows.Controls.dll");
            AppFiles.Add("Telerik.Windows.Controls.Gauge.dll");
            AppFiles.Add("Telerik.Windows.Controls.Navigation.dll");
            AppFiles.Add("Telerik.Windows.Data.dll");

            AppFiles.Add("Microsoft.mshtml.dll");

            try
            {
                // The first missing file stops startup and its full path is shown. An exception
                // while checking is reported as no access to the program folder.
                foreach (string file in AppFiles)
                {
                    if (!SafeFileExists(AddSlashPath(AppPathData) + file))
                    {
                        Msg("Запуск DioPost невозможен из-за отсутствия файла:" + Environment.NewLine + AddSlashPath(AppPathData) + file + Environment.NewLine + Environment.NewLine + "Переустановите программу!", "");
                        splog("OnStartup end 4");
                        stopBackground = true;
                        Current.Shutdown();
                        return;
                    }
                }
            }
            catch 
            {
                Msg("Запуск DioPost невозможен из-за отсутствия доступа к папке с программой DioPost:" + Environment.NewLine + AppPathData, "");
                splog("OnStartup end 5");
                stopBackground = true; 
                Current.Shutdown();
                return;
            }

            // Non-ks23 runs always get admin; ks23 runs get it only when IsAdmin returned true.
            admin = ((!ks23) || (isadmin));

            try
            {
                // WinPath is the AppName folder under GetWinUserPath. It is created only for ks23
                // runs or when the program folder has no Data\ConfigFileName, so an install that
                // keeps its config next to the executable keeps working from there.
                WinPath = AddPartPathPath(GetWinUserPath(), AppName);
                if ((WinPath.Length > 0) && (!Directory.Exists(WinPath)))
                {
                    if (ks23 || (!SafeFileExists(AppPathData + "\\Data\\" + ConfigFileName)))
                    {
                        Directory.CreateDirectory(WinPath);
                    }
                }
                // When the profile folder could not be made, the program folder is used as
                // WinPath; an exception leaves WinPath empty, and only ks23 runs treat that as
                // fatal.
                if ((WinPath.Length == 0) || (!Directory.Exists(WinPath)))
                {
                    WinPath = AddSlashPath(AppPathData);
                }
            }
            catch
            {
                WinPath = "";
            }
            if (ks23 && (WinPath.Length == 0))
            {
                Msg("Запуск DioPost невозможен из-за отсутствия доступа к профилю DioPost (код 1)", "");
                splog("OnStartup end 6");
                stopBackground = true;
                Current.Shutdown();
                return;
            }

            // Same condition as the folder creation above; in this case the profile under WinPath
            // becomes the data location.
            if (ks23 || (!SafeFileExists(AppPathData + "\\Data\\" + ConfigFileName)))
            {
                try
                {
                    AppPathData = AddSlashPath(AppPathData);
                    // The program's Data and Contacts folders are copied only into a profile that
                    // lacks them, so an existing profile is never overwritten.
                    if ((!Directory.Exists(WinPath + "\\Data")) && (Directory.Exists(AppPathData + "\\Data")))
                    {
                        CopyFolder(AppPathData + "\\Data", WinPath + "\\Data");
                    }
                    if ((!Directory.Exists(WinPath + "\\Contacts")) && (Directory.Exists(AppPathData + "\\Contacts")))
                    {
                        CopyFolder(AppPathData + "\\Contacts", WinPath + "\\Contacts");
                    }
                    isWinUser = true;
                    // path_blank_resources is saved before UpdateAppPaths moves all paths to
                    // WinPath. If the old copy in the program folder is newer, it replaces the
                    // profile copy; any failure here is only logged in debug mode.
                    string old_path_blank_resources = path_blank_resources;
                    UpdateAppPaths(WinPath);
                    try
                    {
                        if ((old_path_blank_resources != path_blank_resources) && (File.GetLastWriteTime(old_path_blank_resources) > File.GetLastWriteTime(path_blank_resources)))
                        {
                            WaitForDeleteFile(path_blank_resources);
                            File.Copy(old_path_blank_resources, path_blank_resources, true);
                        }
                    }
                    catch (Exception Ex)
                    {
                        if (DebugMode)
                        {
                            DebugMsg("СОБЫТИЕ №14:   " + Ex.Message);
                        }
                    }
                    // WinUserName is the user chosen by "*name#" when there is one; otherwise it
                    // is the account name passed through FileNameFromString.
                    if (CurrentUser.Length == 0)
                    {
                        WinUserName = FileNameFromString(Environment.UserName);
                    }
                    else
                    {
                        WinUserName = CurrentUser;
                    }
                }
                catch
                {
                    Msg("Запуск DioPost невозможен из-за отсутствия доступа к профилю DioPost (код 2)", "");
                    splog("OnStartup end 7");
                    stopBackground = true; 
                    Current.Shutdown();
                    return;
                }
                // Even when copying succeeded, the profile must now hold a Data folder, or startup
                // stops with code 3.
                if (!Directory.Exists(WinPath + "\\Data"))
                {
                    Msg("Запуск DioPost невозможен из-за отсутствия доступа к профилю DioPost (код 3)", "");
                    splog("OnStartup end 8");
                    stopBackground = true; 
                    Current.Shutdown();
                    return;
                }
            }

            if (ks23)
            {
                isWinUser = true;
            }
            CheckWinWord();
            UpdateSendToLink(false);
            // Any arguments left are queued in cmdLines for processing after startup; arguments
            // sent on to a running copy never reach this line.
            if (cmd.Length > 0)
            {
                cmdLines.Add(cmd);
            }
            try
            {
                AppDate = " от " + DateToStr(File.GetLastWriteTime(AppPathFile));
            }
            catch (Exception Ex)
            {
                if (DebugMode)
                {
                    DebugMsg("СОБЫТИЕ №16:   " + Ex.Message);
                }
            }
            base.OnStartup(e);
            splog("OnStartup end 0");
        }

        /// <summary>
        /// True for Windows versions whose major number is below 6.
        /// </summary>
        public static bool WinXP()
        {
            return (Environment.OSVersion.Version.Major < 6);
        }

        /// <summary>
        /// Runs the "Set default mail client.exe" helper with one quoted argument: "1" or "0" for
        /// mailto, followed at once by the profile config path, e.g. "\"1" + ProfilePath +
        /// ConfigFileName + "\"". SaveSession runs first. Nothing runs if either file is missing,
        /// and all errors are swallowed.
        /// </summary>
        public static void DP_Mapi_Set(bool mailto)
        {
            try
            {
                mainform.SaveSession(false);
                string pgm = DioPostPath + "Set default mail client.exe";
                string par = ProfilePath + ConfigFileName;
                if ((SafeFileExists(pgm)) && (SafeFileExists(par)))
                {
                    string pr = "0";
                    if (mailto)
                    {
                        pr = "1";
                    }
                    ProcessStartInfo ps = new ProcessStartInfo(pgm);
                    // The "runas" shell verb asks for elevation; it is left out only on the older
                    // Windows checked by WinXP when already running as local admin.
                    if ((!WinXP()) || (!IsRunningAsLocalAdmin()))
                    {
                        ps.Verb = "runas";
                    }
                    ps.Arguments = "\"" + pr + par + "\"";
                    Process.Start(ps);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads the default value of HKLM\SOFTWARE\Clients\Mail, which holds the name of the
        /// system's default mail client, with unprintable characters removed.
        /// </summary>
        public static string getDefaultMailClient()
        {
            string res = "";
            try
            {
                res = UnprintableRemove(Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Clients\\Mail", "", "").ToString());
            }
            catch
            {
                RegistryKey mailKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Clients\Mail");
                if (mailKey != null)
                {
                    res = UnprintableRemove((string)mailKey.GetValue(""));
                }
            }
            return res;
        }

        /// <summary>
        /// Matches "diopost" anywhere in the default client name, ignoring case.
        /// </summary>
        public static bool isDioPostMailtoClient()
        {
            return (getDefaultMailClient().ToLower().IndexOf("diopost") >= 0);
        }

        public static string ExtractDomain(string PageUrl)
        {
            if ((PageUrl.Length > 1) && (PageUrl.IndexOf("/") > 0))
            {
                for (int i = PageUrl.Length - 2; i >= 0; i--)
                {
                    if ((PageUrl.Substring(i, 1) == "/"))
                    {
                        return PageUrl.Substring(0, i);
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Trims a downloaded article page in fixed steps: start at the first heading, cut off
        /// footer, aside, section and known side blocks, then open links in a new window,
        /// optionally put a source link at the top, and run SmartHtml and UnprintableRemove. Each
        /// cut uses the text already cut, and a marker found at index 0 is ignored, because every
        /// test is "&gt; 0".
        /// </summary>
        public static string SmartRssHtml(string html, string url = null)
        {
            string res = html;
            if (!string.IsNullOrEmpty(html))
            {
                string htm = html.ToLower();
                // Heading levels are tried from h1 down to h6, and the first level found sets the
                // start. Example: a page with no h1 but an h2 at 500 is cut to start at that h2.
                int first = htm.IndexOf("<h1");
                if (first <= 0)
                {
                    first = htm.IndexOf("<h2");
                    if (first <= 0)
                    {
                        first = htm.IndexOf("<h3");
                        if (first <= 0)
                        {
                            first = htm.IndexOf("<h3");
                            if (first <= 0)
                            {
                                first = htm.IndexOf("<h4");
                                if (first <= 0)
                                {
                                    first = htm.IndexOf("<h5");
                                    if (first <= 0)
                                    {
                                        first = htm.IndexOf("<h6");
                                    }
                                }
                            }
                        }
                    }
                }
                if (first > 0)
                {
                    res = res.Substring(first);
                    htm = res.ToLower();
                }
                // Each end cut keeps the text before the marker. htm is lowered again after each
                // cut so its indexes stay in step with res.
                first = htm.IndexOf("<footer");
                if (first > 0)
                {
                    res = res.Substring(0, first);
                    htm = res.ToLower();
                }
                first = htm.IndexOf("<aside");
                if (first > 0)
                {
                    res = res.Substring(0, first);
                    htm = res.ToLower();
                }
                first = htm.IndexOf("<section");
                if (first > 0)
                {
                    res = res.Substring(0, first);
                    htm = res.ToLower();
                }
                else
                {
                    // When there is no section tag, an element with a class starting "section" is
                    // cut mid-tag, and " />" is added to close the remaining fragment.
                    first = htm.IndexOf(" class=\"section");
                    if (first > 0)
                    {
                        res = res.Substring(0, first) + " />";
                        htm = res.ToLower();
                    }
                }
                // GetLineIndex returns where the marker's line starts, so the whole line holding
                // the marker is removed along with what follows it.
                first = GetLineIndex(res, "\"subscript");
                if (first > 0)
                {
                    res = res.Substring(0, first);
                    htm = res.ToLower();
                }
                first = GetLineIndex(res, "\"comments");
                if (first > 0)
                {
                    res = res.Substring(0, first);
                    htm = res.ToLower();
                }
                first = GetLineIndex(res, "article__content");
                if (first > 0)
                {
                    res = res.Substring(first);
                    htm = res.ToLower();
                }
                first = GetLineIndex(res, "article__tags");
                if (first > 0)
                {
                    res = res.Substring(0, first);
                    htm = res.ToLower();
                }
                first = htm.IndexOf("<span class=\"article__logo");
                if (first > 0)
                {
                    res = res.Substring(0, first);
                    htm = res.ToLower();
                }
                // Removes the lines from the "document-relations" line up to the
                // "document-content" line and keeps the rest. Since last points at the line break
                // before the content line, last + 1 keeps that line whole.
                first = GetLineIndex(res, "\"document-relations");
                if (first > 0)
                {
                    int last = GetLineIndex(res, "\"document-content");
                    if (last > first)
                    {
                        res = res.Substring(0, first) + res.Substring(last + 1);
                        htm = res.ToLower();
                    }
                }
                first = htm.IndexOf("<div class=\"social");
                if (first > 0)
                {
                    res = res.Substring(0, first);
                    htm = res.ToLower();
                }
                // Done last: if a title tag is still in the trimmed text, everything before it is
                // dropped.
                first = htm.IndexOf("<title");
                if (first > 0)
                {
                    res = res.Substring(first);
                    htm = res.ToLower();
                }
            }
            if (!string.IsNullOrEmpty(res))
            {
                // Case-sensitive replacement handles only "<a " and "<A ", so other spellings keep
                // their original target.
                res = res.Replace("<a ", "<a target=\"_blank\" ").Replace("<A ", "<A target=\"_blank\" ").Replace("??", "");
            }
            // The source link is added after trimming, so none of the cuts above can remove it.
            if (!string.IsNullOrEmpty(url))
            {
                res = "<a target=\"_blank\" href=\"" + url + "\">Ссылка на новость:<br>" + url + "</a><br><hr><br>" + res;
            }
            res = UnprintableRemove(SmartHtml(res));
            return res;
        }

        /// <summary>
        /// Finds word ignoring case (the last match when fineLast is set), then walks back to the
        /// nearest "\r" or "\n" and returns that break's index, or 0 on the first line. Example:
        /// "ab\ncd xyz" with "xyz" gives 2. Returns -1 when text or word is empty or the word is
        /// missing.
        /// </summary>
        public static int GetLineIndex(string text, string word, bool fineLast = false)
        {
            int res = -1;
            if ((!string.IsNullOrEmpty(text)) && (!string.IsNullOrEmpty(word)))
            {
                res = text.IndexOf(word, StringComparison.OrdinalIgnoreCase);
                // Moves to each later match in turn until IndexOf finds no more, so res ends on
                // the last match.
                if (fineLast)
                {
                    int last = res;
                    do
                    {
                        last = text.IndexOf(word, last + 1, StringComparison.OrdinalIgnoreCase);
                        if (last > 0)
                        {
                            res = last;
                        }
                    }
                    while (last > 0);
                }
                // A match at index 0 is already a line start, so the walk back runs only for
                // positive indexes.
                if (res > 0)
                {
                    for (int i = res; i >= 0; i--)
                    {
                        string cc = text.Substring(i, 1);
                        if ((i == 0) || (cc == "\r") || (cc == "\n") || (cc == Environment.NewLine))
                        {
                            res = i;
                            break;
                        }
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Downloads a feed as UTF-8 and reads the encoding from its XML declaration; for any other
        /// encoding it downloads again with that one. It returns the parsed XmlDocument, or null
        /// for an empty URL, empty content, an unknown encoding name, or XML that does not parse.
        /// </summary>
        public static System.Xml.XmlDocument GetRssDocument(string urlChannel)
        {
            System.Xml.XmlDocument res = null;
            try
            {
                if (!string.IsNullOrEmpty(urlChannel))
                {
                    string url = StringToUri(urlChannel).OriginalString;

                    WebClient wc = new WebClient();

                    wc.Encoding = Encoding.UTF8;
                    string html = wc.DownloadString(url);

                    if (!string.IsNullOrEmpty(html))
                    {
                        string charSet = HtmlCharsetRead(html, "encoding").ToLower();
                        if ((!string.IsNullOrEmpty(charSet)) && (charSet != "utf-8"))
                        {
                            wc.Encoding = Encoding.GetEncoding(charSet);
                            if (wc.Encoding != null)
                            {
                                html = wc.DownloadString(url);
                            }
                        }
                        if (html != null)
                        {
                            html = UnprintableRemove(html);
                        }
                        if (!string.IsNullOrEmpty(html))
                        {
                            res = new System.Xml.XmlDocument();
                            // With XmlResolver set to null, LoadXml does not fetch external DTDs
                            // or entities named in the feed.
                            res.XmlResolver = null;
                            res.LoadXml(html);
                        }
                    }
                }
            }
            catch
            {
                res = null;
            }
            return res;
        }

        /// <summary>
        /// Returns the channel title of an RSS document, or null. The root must be named "rss" with
        /// a "channel" child; if several match, the last one wins because the loops do not stop
        /// early. A channel with no title throws, and that ends as null.
        /// </summary>
        public static string GetRssTitle(string urlChannel)
        {
            string res = null;
            try
            {
                if (!string.IsNullOrEmpty(urlChannel))
                {
                    System.Xml.XmlDocument xmlDoc = GetRssDocument(urlChannel);

                    if (xmlDoc != null)
                    {
                        System.Xml.XmlNode rss = null;
                        for (int i = 0; i < xmlDoc.ChildNodes.Count; i++)
                        {
                            if (xmlDoc.ChildNodes[i].Name == "rss")
                            {
                                rss = xmlDoc.ChildNodes[i];
                            }
                        }

                        if (rss != null)
                        {
                            System.Xml.XmlNode chanel = null;
                            for (int i = 0; i < rss.ChildNodes.Count; i++)
                            {
                                if (rss.ChildNodes[i].Name == "channel")
                                {
                                    chanel = rss.ChildNodes[i];
                                }
                            }

                            if ((chanel != null) && (chanel["title"].InnerText != null))
                            {
                                res = chanel["title"].InnerText;
                            }
                        }
                    }
                }
            }
            catch
            {
                res = null;
            }
            return res;
        }

        /// <summary>
        /// Downloads a page, reads it again in its declared charset when there is one, turns
        /// root-relative src/href values into absolute URLs, removes "&lt;h3&gt;0 &lt;/h3&gt;", and
        /// when smart is set runs SmartHtml on the result. Any failure, or a URL that gives no
        /// base, returns "".
        /// </summary>
        public static string HtmlFromURL(string URL, bool smart = true)
        {
            try
            {
                WebClient wc = new WebClient();
                if (URL.Length > 1)
                {
                    string domain = ExtractDomain(URL);

                    // The first download uses WebClient's default encoding only to read the
                    // charset; when a charset is found the page is downloaded again. An unknown
                    // charset name is ignored, and the first text is kept.
                    string html = wc.DownloadString(URL);
                    if (string.IsNullOrEmpty(html))
                    {
                        return SmartHtml("");
                    }
                    string charSet = HtmlCharsetRead(html, "charset");
                    if (!string.IsNullOrEmpty(charSet))
                    {
                        try
                        {
                            wc.Encoding = Encoding.GetEncoding(charSet);
                            html = wc.DownloadString(URL);
                        }
                        catch
                        {
                        }
                    }
                    if (domain.Length > 0)
                    {
                        try
                        {
                            Uri baseUri = new Uri(domain);
                            // The three patterns cover unquoted values that end in a space,
                            // double-quoted values and single-quoted values, each starting with
                            // "/". Every match is rewritten in double-quoted form followed by a
                            // space.
                            const string SourceAttrPattern = @"(?<name>src|href)=(?<value>/[^ ]*) ";
                            const string Pattern1 = @"(?<name>src|href)=""(?<value>/[^""]*)""";
                            const string Pattern2 = @"(?<name>src|href)='(?<value>/[^']*)'";

                            MatchEvaluator me = match =>
                            {
                                string relativeValue = match.Groups["value"].Value;
                                Uri fullUri;
                                if (Uri.TryCreate(baseUri, relativeValue, out fullUri))
                                {
                                    string name = match.Groups["name"].Value;
                                    return string.Format("{0}=\"{1}\" ", name, fullUri.AbsoluteUri);
                                }
                                return null;
                            };

                            // Rewritten values start with the scheme and not "/", so the later
                            // passes do not match them again.
                            string newHTML = Regex.Replace(html, SourceAttrPattern, me);
                            newHTML = Regex.Replace(newHTML, Pattern1, me);
                            newHTML = Regex.Replace(newHTML, Pattern2, me);
                            if (newHTML.Length > 0)
                            {
                                html = newHTML;
                            }
                        }
                        catch
                        {
                        }

                        string res = html.Replace("<h3>0 </h3>", "");
                        if(smart)
                        {
                            res = SmartHtml(res);
                        }
                        return res;
                    }
                }
            }
            catch (Exception ex)
            {
                if (DebugMode)
                {
                    DebugMsg("СОБЫТИЕ №320:   " + ex.Message);
                }
            }
            return "";
        }

        /// <summary>
        /// Takes From and To from the message, using "" for a null message or a null field, and
        /// passes them on with myMailBoxName.
        /// </summary>
        public static string ReplyQuery(Mail eMail)
        {
            string From = "";
            string To = "";
            try
            {
                if (eMail != null)
                {
                    if (eMail.From != null)
                    {
                        From = eMail.From;
                    }
                    if (eMail.To != null)
                    {
                        To = eMail.To;
                    }
                }
            }
            catch
            {
            }
            return ReplyQuery(From, To, myMailBoxName);
        }

        public static string ReplyQuery(string MailFrom, string MailTo, string MyMailBox)
        {
            string res = "reply";
            try
            {
                // Only a To field holding more than one address is looked at. The From and To
                // addresses are joined into one comma-separated list, and To alone is used when
                // From has none.
                if ((MailTo.IndexOf("@") > 0) && (StrToEmails(MailTo).Count() > 1))
                {
                    string recipients = StringsToString(StrToEmails(MailFrom));
                    string to_recipients = StringsToString(StrToEmails(MailTo));
                    if (to_recipients.IndexOf("@") > 0)
                    {
                        if (recipients.IndexOf("@") < 0)
                        {
                            recipients = to_recipients;
                        }
                        else
                        {
                            recipients = recipients + ", " + to_recipients;
                        }
                    }
                    // The own mailbox is removed three ways to cover its place in the list: in the
                    // middle or at the end (", box"), at the start ("box, "), or alone. Example:
                    // "a@x, me@x, b@x" becomes "a@x, b@x".
                    recipients = RemoveStr(recipients, ", " + MyMailBox);
                    recipients = RemoveStr(recipients, MyMailBox + ", ");
                    recipients = RemoveStr(recipients, MyMailBox);
                    if ((recipients.IndexOf("@") > 0) && (StrToEmails(recipients).Count() > 1))
                    {
                        string CarbonRecipients = "Ответ на письмо";

                        if (MailFrom.IndexOf("@") > 0)
                        {
                            CarbonRecipients = CarbonRecipients + " от " + MailFrom;
                        }
                    }
                }
            }
            catch
            {
            }
            return res;
        }

        /// <summary>
        /// Starts the file with optional arguments without waiting for it. Names made only of
        /// spaces are ignored. A missing file shows a warning and a failed start shows a dialog,
        /// but only when ShowErrors is set.
        /// </summary>
        public static void RunFileWithParam(string lpApplicationName, string lpParamName, bool ShowErrors = true)
        {
            try
            {
                if (lpApplicationName.Replace(" ", "").Length == 0)
                {
                    return;
                }
            }
            catch (Exception Ex)
            {
                if (DebugMode)
                {
                    DebugMsg("СОБЫТИЕ №341:   " + Ex.Message);
                }
            }
            try
            {
                if (SafeFileExists(lpApplicationName))
                {
                    ProcessStartInfo startInfo = new ProcessStartInfo();
                    startInfo.FileName = lpApplicationName;
                    if ((lpParamName != null) && (lpParamName.Length > 0))
                    {
                        startInfo.Arguments = lpParamName;
                    }
                    Process p = new Process();
                    p.StartInfo = startInfo;
                    Process.Start(startInfo);
                }
                else if(ShowErrors)
                {
                    WarningInform("Нет доступа к файлу" + Environment.NewLine + ExtractFileName(lpApplicationName));
                }
            }
            catch 
            {
                if (ShowErrors)
                {
                    InformDialogue("Внимание!", "Невозможно выполнить:  " + lpApplicationName, 60);
                }
            }
        }

        /// <summary>
        /// Blocks the calling thread for sec seconds; a negative value makes Sleep throw, which is
        /// swallowed, so the call returns at once.
        /// </summary>
        public static void Pause(int sec)
        {
            try
            {
                Thread.Sleep(sec * 1000);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Waits 10 seconds and then starts this executable again with the CMDSECONDDIOPOST marker,
        /// so the new copy skips the running-copy search in OnStartup. Errors are not shown.
        /// </summary>
        public static void RestartApp()
        {
            try
            {
                Pause(10);
                string cline = CMDSECONDDIOPOST;
                // Spaces and quotes are removed only for this comparison. Empty arguments, or
                // arguments that are only the marker, pass just the marker; otherwise the original
                // CMDLINE follows it, e.g. "<marker> mailto:a@b".
                string crlf = CMDLINE.Replace(" ", "").Replace("\"", "");
                if ((crlf.Length > 0) && (crlf != cline))
                {
                    cline = cline + " " + CMDLINE;
                }
                RunFileWithParam(AppPathFile, cline, false);
            }
            catch
            {
            }
        }

        public static void testLdap()
        {
        }

        /// <summary>
        /// Gets one attribute value from a distinguished-name string, trying att as given, then in
        /// upper case, then in lower case. Example: "CN=Srv, O=Org, C=RU" with "O" finds " O=" at
        /// 8, removes 11 characters, leaves "Org, C=RU", and cuts at the comma to give "Org".
        /// Returns "" when nothing matches.
        /// </summary>
        public static string FromDN(string x509Name, string att)
        {
            try
            {
                if ((!string.IsNullOrEmpty(x509Name)) && (!string.IsNullOrEmpty(att)))
                {
                    for (int j = 1; j <= 3; j++)
                    {
                        if (j == 2)
                        {
                            att = att.ToUpper();
                        }
                        else if (j == 3)
                        {
                            att = att.ToLower();
                        }
                        // ln covers the separator, the name and "=" (length + 2) for " att=" or
                        // ",att=", and only the name and "=" (length + 1) when att opens the
                        // string.
                        int ln = att.Length + 2; 
                        string res = x509Name;
                        int k = res.IndexOf(" " + att + "=");
                        if (k < 0)
                        {
                            k = res.IndexOf("," + att + "=");
                        }
                        if (k < 0)
                        {
                            // Only a match at index 0 counts here, so a name that is merely the
                            // end of a longer attribute name is not taken.
                            ln = att.Length + 1;
                            if (res.IndexOf(att + "=") == 0)
                            {
                                k = 0;
                            }
                        }
                        if (k >= 0)
                        {
                            res = res.Remove(0, k + ln);
                            if (res.IndexOf(",") > 0)
                            {
                                res = res.Remove(res.IndexOf(","));
                            }
                            return res;
                        }
                    }
                }
            }
            catch
            {
            }
            return "";
        }

        /// <summary>
        /// Shows a certificate file in the Windows certificate dialog, with the add-to-store option
        /// turned off. When the file cannot be loaded or the call throws, the file is given to
        /// RunFile instead; the dialog's return value is not checked.
        /// </summary>
        public static void ViewCert(IntPtr HostedWindow, string CertFile)
        {
            if ((string.IsNullOrEmpty(CertFile)) || (!SafeFileExists(CertFile)))
            {
                return;
            }
            
            bool yr = false;
            try
            {
                X509Certificate2 cert = new X509Certificate2(CertFile);

                var vs = new CRYPTUI_VIEWCERTIFICATE_STRUCT();
                vs.dwSize = Marshal.SizeOf(vs);
                vs.pCertContext = cert.Handle;
                vs.szTitle = "Certificate Info";
                vs.dwFlags = CRYPTUI_DISABLE_ADDTOSTORE;
                vs.nStartPage = 0;

                bool bl2 = false;
                CryptUIDlgViewCertificate(ref vs, ref bl2);
            }
            catch
            {
                yr = true;
            }
            if (yr)
            {
                RunFile(HostedWindow, CertFile);
            }
        }
        
        /// <summary>
        /// Tries a blocking TCP connection and closes it at once; true only if Connect succeeded.
        /// An empty host or any failure gives false, and 389 is passed to StrToInt as the fallback
        /// port.
        /// </summary>
        public static bool SocketExists(string host, string port)
        {
            bool res = false;
            try
            {
                if(!string.IsNullOrEmpty(host))
                {
                    System.Net.Sockets.TcpClient sk = new System.Net.Sockets.TcpClient();

                    try
                    {
                        sk.Connect(host, StrToInt(port, 389));
                        res = sk.Connected;
                    }
                    finally
                    {
                        try
                        {
                            sk.Close();
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch
            {
                res = false;
            }
            return res;
        }

        /// <summary>
        /// Parses a TNEF file and saves each attachment under ExtractPath, with a name made by
        /// SetNumNameFile and StringToFilename, and returns the paths that saved. The list fills as
        /// it goes, so an exception part way returns the attachments saved before it; a missing
        /// file or a failed open or parse returns an empty list.
        /// </summary>
        public static List<string> TNEFExtract(string TNEFFile, string ExtractPath)
        {
            List<string> res = new List<string>();
            try
            {
                if ((!string.IsNullOrEmpty(TNEFFile)) && (SafeFileExists(TNEFFile)))
                {
                    TNEF.TNEFParser parser = new TNEF.TNEFParser();
                    TNEF.TNEFAttachment ta = new TNEF.TNEFAttachment();

                    parser.Verbose = false;
                    parser.BasePath = ExtractPath;
                    if ((parser.OpenTNEFStream(TNEFFile)) && (parser.Parse()))
                    {
                        IDictionaryEnumerator myDic = parser.Attachments().GetEnumerator();
                        while (myDic.MoveNext())
                        {
                            ta = (TNEF.TNEFAttachment)myDic.Value;
                            string fileName = StringToFilename(SetNumNameFile(ExtractPath, ta.FileName));
                            if (parser.SaveAttachment(ta, fileName))
                            {
                                res.Add(fileName);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (DebugMode)
                {
                    DebugMsg("СОБЫТИЕ №582:   " + ex.Message);
                }
            }
            return res;
        }

        public static string HTMLScale(string htmlContent)
        {
            string res = htmlContent;
            return res;
        }

        /// <summary>
        /// Skipped at 100 percent scale. Otherwise the file is rewritten as UTF-8 only when
        /// HTMLScale changes its text and the old file is gone after WaitForDeleteFile.
        /// </summary>
        public static void HTMLFileScale(string HtmlFile)
        {
            if(AppScale == 100)
            {
                return;
            }
            try
            {
                string html = TextFromFile(HtmlFile);
                if (string.IsNullOrEmpty(html))
                {
                    return;
                }
                string scaled = HTMLScale(html);
                if ((!string.IsNullOrEmpty(scaled)) && (scaled != html))
                {
                    WaitForDeleteFile(HtmlFile);
                    if(!SafeFileExists(HtmlFile))
                    {
                        TextToFile(scaled, HtmlFile, Encoding.UTF8);
                    }
                }
            }
            catch
            {
            }
        }

        public static bool KeyClick(char key, bool ctrl)
        {
            return KeyClick(key, ctrl, 1);
        }

        /// <summary>
        /// The cast keeps only the low byte of the VkKeyScan result, which the API defines as the
        /// virtual-key code, so its shift-state byte is not used.
        /// </summary>
        public static bool KeyClick(char key, bool ctrl, int count)
        {
            try
            {
                return KeyClick((byte)VkKeyScan(key), ctrl, count);
            }
            catch
            {
            }
            return false;
        }

        public static bool KeyClick(byte key, bool ctrl)
        {
            return KeyClick(key, ctrl, 1);
        }

        /// <summary>
        /// Sends count key events, each wrapped in the extra ctrl-guarded calls when ctrl is set.
        /// The result is false if any round throws, but the remaining rounds still run; count 0 or
        /// less sends nothing and returns true.
        /// </summary>
        public static bool KeyClick(byte key, bool ctrl, int count)
        {
            bool res = true;
            for (int nn = 1; nn <= count; nn++)
            {
                try
                {
                    if (ctrl)
                    {
                        keybd_event(0x11, 0x9e, 0, UIntPtr.Zero);
                    }
                    keybd_event(key, 0x9e, 0, UIntPtr.Zero);
                    keybd_event(key, 0x9e, 2, UIntPtr.Zero);
                    if (ctrl)
                    {
                        keybd_event(0x11, 0x9e, 2, UIntPtr.Zero);
                    }
                }
                catch
                {
                    res = false;
                }
            }
            return res;
        }

        /// <summary>
        /// Joins the addresses found in the text, then removes angle brackets and every space, so
        /// "A &lt;a@x&gt;, b@x" ends as a comma list without spaces.
        /// </summary>
        public static string ExtractEmails(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return "";
            }
            else
            {
            return StringsToString(StrToEmails(text)).Replace(">","").Replace("<","").Replace(" ","");
            }
        }

    }
}
