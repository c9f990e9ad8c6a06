/*
 * Static helpers shared across the mail client, hung on the WPF application class. They build the
 * data-folder layout from one root, show confirmation and information dialogs, send strings to
 * another window through WM_COPYDATA, and pick unused file and folder names by adding counters.
 * They also clear the temp mail folders, turn plain text into an HTML page with clickable links,
 * and decode KOI8-R encoded-word headers. Most methods catch every exception, log it through
 * DebugMsg only when DebugMode is on, and return a neutral value (-1, an empty string or false) so
 * the caller carries on. The methods share static state: EmptyFolder compares against the
 * AppPathData that UpdateAppPaths sets, the dialogs toggle canTopInfo, and SaveAllFilesTo swaps
 * the remembered dialog folders.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using System.Collections.Generic;
using System.Threading;
using System.Web;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using System.Security.Principal;
using System.Security.Cryptography; //Hashing
using System.Reflection;
using System.IO.IsolatedStorage;
using Telerik.Windows.Controls;
using System.Windows.Forms;
using System.IO.Compression;
using System.DirectoryServices;
using System.Management;
using System.Xml.Linq;
using DP_WPF;
using System.Windows.Controls;
using Telerik.Windows.Controls.RichTextBoxCommands;
using HtmlAgilityPack;
using System.Linq;
using Encoding = System.Text.Encoding;
using DP_Sound_Recorder.Audio;

namespace PridaTix
{
    /// <summary>
    /// Логика взаимодействия для App.xaml
    /// </summary>
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Read from the executing assembly's name on every access, so it follows the built
        /// assembly rather than a stored setting.
        /// </summary>
        public static string AppName
        {
            get { return System.Reflection.Assembly.GetExecutingAssembly().GetName().Name; }
        }
        public static string AppVersion
        {
            get { return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(3); }
        }
        public const bool dplite = true;
        public const string buyPhone = "+7 (000) 555-01-00";
        public const string buyEmail = "helpdesk@vendor.example";

        private System.Threading.Thread checkNewVersion;
        public static Splash splash;
        public static MainNotifyWindow notifywindow;
        public static System.Windows.Media.MediaPlayer audioPlayer;
        public static RegistryKey keyStartup;
        public static RegistryKey keyMailTo;
        public static RegistryKey keyMailToId;
        public static RegistryKey keyMapi;
        public static RegistryKey keyMapiApp;
        private const int IPC_MSG = 12;
        /// <summary>
        /// Windows WM_COPYDATA message identifier. SendWindowsStringMessage uses it to hand a
        /// string to a window that belongs to another process.
        /// </summary>
        public const int WM_COPYDATA = 74;
        /// <summary>
        /// SetWindowPos flags that keep the window's current size and position, so only its Z-order
        /// changes.
        /// </summary>
        private const uint SWP_NOSIZE = 1;
        private const uint SWP_NOMOVE = 2;
        /// <summary>
        /// Native library that supplies the file and folder pickers FileDlg and DirectoryDlg.
        /// </summary>
        private const string DllName = "DP_Dialog.dll";
        private static System.Windows.Media.MediaPlayer mpSpeech;
        public const int CRYPTUI_DISABLE_ADDTOSTORE = 16;

        /// <summary>
        /// Declared with an int window handle and a ref COPYDATASTRUCT so the structure is
        /// marshalled for WM_COPYDATA. SendMessage does not return until the receiving window has
        /// handled the message.
        /// </summary>
        [DllImport("User32.dll", EntryPoint = "SendMessage")]
        public static extern int SendMessage(int hWnd, int Msg, int wParam, ref COPYDATASTRUCT lParam);

        /// <summary>
        /// Returns 0 when no window matches. SendWindowsStringMessage relies on this through its
        /// hWnd &gt; 0 test.
        /// </summary>
        [DllImport("User32.dll", EntryPoint = "FindWindow")]
        public static extern int FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

        /// <summary>
        /// The returned path comes back as an ANSI string through the Cdecl convention, matching
        /// the attributes of the native export.
        /// </summary>
        [DllImport(DllName, EntryPoint = "OpenFileDlg", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern string FileDlg(bool OpenFile, IntPtr HandleOwner, bool MultiSelect,
                        String DefaultPath, String Filter, String DefaultFileName);

        /// <summary>
        /// Folder picker from the same native library. It takes an owner handle so the dialog stays
        /// modal to that window.
        /// </summary>
        [DllImport(DllName, EntryPoint = "OpenDirectoryDlg", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern string DirectoryDlg(IntPtr HandleOwner, String DefaultTitle, String DefaultPath);

        [DllImport("User32.dll", EntryPoint = "SetForegroundWindow")]
        public static extern int SetForegroundWindow(int hWnd);

        [DllImport("user32.dll", EntryPoint = "SwitchToThisWindow")]
        public static extern void SwitchToThisWindow(IntPtr hWnd, bool fAltTab);

        /// <summary>
        /// The native side returns a SAFEARRAY, which the MarshalAs attribute turns into a managed
        /// string array.
        /// </summary>
        [DllImport("Ldap_Net.dll", EntryPoint = "LdapQuery", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.SafeArray)]
        private static extern string[] LdapQuery(string serverName, int port, string User, string Pass, string Base, string filter, string pkiObject, string savePath, bool userCertificate, bool cACertificate, bool crossCertificatePair, bool certificateRevocationList, bool lxMode);

        [DllImport("Ldap_Net.dll", EntryPoint = "UrlQuery", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.SafeArray)]
        private static extern string[] UrlQuery(string url, string User, string Pass, string savePath, bool lxMode);

        [DllImport("Ldap_Net.dll", EntryPoint = "Test", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.SafeArray)]
        private static extern string[] Test();

        /// <summary>
        /// Shows the system certificate viewer. The flag constant CRYPTUI_DISABLE_ADDTOSTORE,
        /// declared above, removes the option to add the certificate to a store.
        /// </summary>
        [DllImport("CryptUI.dll", EntryPoint = "CryptUIDlgViewCertificate", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CryptUIDlgViewCertificate(ref CRYPTUI_VIEWCERTIFICATE_STRUCT pCertViewInfo, ref bool pfPropertiesChanged);

        [DllImport("user32.dll", EntryPoint = "keybd_event")]
        public static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, UIntPtr dwExtraInfo);

        [DllImport("user32.dll", EntryPoint = "VkKeyScan")]
        public static extern short VkKeyScan(char ch);

        /// <summary>
        /// Fills the volume name, serial number and file-system name for the given root path into
        /// the buffers passed in.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetVolumeInformation")]
        private static extern long GetVolumeInformation(string PathName, StringBuilder VolumeNameBuffer, uint VolumeNameSize, ref uint VolumeSerialNumber, ref uint MaximumComponentLength, ref uint FileSystemFlags, StringBuilder FileSystemNameBuffer, uint FileSystemNameSize);

        [DllImport("dp_cpu.dll", EntryPoint = "_idCPU", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int idCPU(int Nom);

        //-------------------------------------------------
        public static int SendWindowsStringMessage(int hWnd, int wParam, string msg)
        {
            // Stays 0 when no message is sent because the handle is not positive.
            int result = 0;

            if (hWnd > 0)
            {
                // The byte count in NewMailEncoding is used rather than the character count, so
                // characters that take several bytes are counted correctly. The extra 1 in cbData
                // leaves room for a terminating null; for example, "abc" gives 3 bytes and cbData
                // 4.
                int lenMsg = NewMailEncoding.GetBytes(msg).Length;
                COPYDATASTRUCT mystr = new COPYDATASTRUCT();
                mystr.dwData = (IntPtr)100;
                mystr.lpData = msg;
                mystr.cbData = lenMsg + 1;
                // Synchronous: the result is whatever the receiving window procedure returns for
                // the message.
                result = SendMessage(hWnd, WM_COPYDATA, wParam, ref mystr);
            }
            return result;
        }

        /// <summary>
        /// Finds the target by its exact window title and sends the text. An empty name or message
        /// returns at once, and any failure is only logged. The message constant itself is passed
        /// as wParam.
        /// </summary>
        public static void SendMsgToApp(string winAppName, string msg)
        {
            try
            {
                if (winAppName.Length == 0 || msg.Length == 0)
                {
                    return;
                }
                // A null class name matches a window of any class with this title. When none is
                // found the handle is 0 and nothing is sent.
                int hWnd = FindWindow(null, winAppName);
                SendWindowsStringMessage(hWnd, WM_COPYDATA, msg);
            }
            catch (System.Exception myError)
            {
                if (DebugMode)
                    App.DebugMsg("СОБЫТИЕ №12:   " + myError.Message);
            }
        }


        /// <summary>
        /// Rebuilds every derived path from a single root, so it must run again whenever the root
        /// changes, or the old paths stay in use. Parts are joined with a literal backslash, so
        /// NewPath is expected without a trailing one; for example, "C:\Mail" gives
        /// "C:\Mail\Data\Sounds\".
        /// </summary>
        private void UpdateAppPaths(string NewPath)
        {
            AppPathData = NewPath;
            //------------профили--------------
            AddressBookPath = AppPathData + "\\Contacts\\";
            // Same value as AddressBookPath. The Inbox and Sent address-book folders are built
            // beneath it from their configured names.
            AddressBookProfile = AppPathData + "\\Contacts\\";
            AddressBookInbox = AddressBookProfile + AddressBookInboxName + "\\";
            AddressBookSent = AddressBookProfile + AddressBookSentName + "\\";
            //------------данные--------------
            sounds_path = AppPathData + "\\Data\\Sounds\\";
            DataPath = AppPathData + "\\Data\\";
            sounds_scheme_path = AppPathData + "\\Data\\Sounds\\Standard\\";
            path_blank_mailfolders = AppPathData + "\\Data\\Blank\\mailfolders.xml";
            path_blank_inet = AppPathData + "\\Data\\Blank\\inet.xml";
            path_blank_rss = AppPathData + "\\Data\\Blank\\rss.xml";
            path_blank_spam = AppPathData + "\\Data\\Blank\\spamblack.lst";
            path_blank_contacts = AppPathData + "\\Data\\Blank\\Contacts\\";
            path_blank_resources = AppPathData + "\\Data\\Blank\\resources.xml";

            // getFullPath is kept equal to the raw root, with no trailing separator added.
            getFullPath = AppPathData;

            // Profiles live directly in the root when isWinUser or ks23 is set, and in a Profiles
            // subfolder otherwise.
            if (isWinUser || ks23)  //профили в основном пути
                ProfilesPath = AddSlashPath(AppPathData);
            else                                //профили вспомогательном пути
                ProfilesPath = AppPathData + "\\Profiles\\";

            Print_Stamp = AppPathData + "\\Data\\Main\\print_stamp.png";
        }



        /// <summary>
        /// Asks WMI for the process with this ID and calls Win32_Process.GetOwner. GetOwner fills
        /// the array with the user name at index 0 and the domain at index 1, and returns 0 on
        /// success. When no process matches, GetOwner fails or WMI throws, the method falls back to
        /// the identity of the current thread's Windows account.
        /// </summary>
        public string GetProcessOwner(int processId)
        {
            try
            {
                ManagementObjectSearcher query = new ManagementObjectSearcher("Select * From Win32_Process Where ProcessID = " + processId);
                ManagementObjectCollection processList = query.Get();
                foreach (ManagementObject obj in processList)
                {
                    string[] argList = new string[] { string.Empty, string.Empty };
                    int returnVal = System.Convert.ToInt32(obj.InvokeMethod("GetOwner", argList));
                    if (returnVal == 0)
                    {
                        // return DOMAIN\user
                        return argList[1] + "\\" + argList[0];
                    }
                }
            }
            catch (Exception) { }
            return System.Security.Principal.WindowsIdentity.GetCurrent().Name;
        }

        //***************【常用工作方法】******************************************
        public static string GetAppInfo()
        {
            // The date text is tidied for display: " от " is removed and dashes become dots, so a
            // date written as dd-mm-yyyy after " от " becomes dd.mm.yyyy.
            return AppName + AppPFX + " v" + AppVer + " build " + AppDate.Replace(" от ", "").Replace("-", ".");
        }

        /// <summary>
        /// The trial suffix is added only when both AppLicenseReg and AppTrialMode are true. Once
        /// CurrentUser is set, the title shows the user name and leaves out both the version and
        /// the trial suffix.
        /// </summary>
        public static string GetAppWindowName()
        {
            string sTrial = "";
            if (AppLicenseReg && AppTrialMode)
            {
                sTrial = " (версия для тестового использования)";
            }

            if (CurrentUser.Length == 0)
            {
                return AppName + AppPFX + " v" + AppVer + sTrial;
            }

            return AppName + AppPFX + " для " + CurrentUser;
        }

        /// <summary>
        /// Divides by 1024 twice; 1048576 bytes gives 1.0. The float literals are widened to
        /// double, so the precision of the result is not reduced.
        /// </summary>
        public static double ConvertBytesToMegabytes(double bytes)
        {
            return (bytes / 1024f) / 1024f;
        }

        public static double ConvertKilobytesToMegabytes(double kilobytes)
        {
            return (kilobytes / 1024f);
        }

        /// <summary>
        /// Returns -1 when the file is missing or cannot be read, and its length in bytes
        /// otherwise. Conversion to megabytes is skipped for an empty file, so it returns 0 in
        /// either unit.
        /// </summary>
        public static double getFileSize(string filename, bool inMegabytes = false)
        {
            double resultSize = -1;
            try
            {
                if (SafeFileExists(filename))
                {
                    FileInfo fi = new FileInfo(filename);
                    resultSize = fi.Length;
                    if (resultSize > 0 & inMegabytes)
                    {
                        resultSize = ConvertBytesToMegabytes(resultSize);
                    }
                }
            }
            catch (System.Exception myError)
            {
                if (DebugMode)
                    App.DebugMsg("СОБЫТИЕ №78:   " + myError.Message);
            }
            return resultSize;
        }

        /// <summary>
        /// <c>Отображает диалог подтверждения для пользователя с текстом в заголовке msgTitle и текстом тела msgText.
        /// Возвращает true, если нажата OK.</c>
        /// </summary>
        /// <param name="msgTitle"></param>
        /// <param name="msgText"></param>
        /// <returns>Return True if confirmed.</returns>
        public static bool ConfirmDialogue(string msgTitle, string msgText)
        {
            // True only for result 1. A cancel (0) and an error or a window closed without a
            // button (-1) both read as not confirmed.
            return (ConfirmDialogue(msgTitle, msgText, "", "", "") == 1);
        }

        public static bool ConfirmDialogue(string msgTitle, string msgText, int defWidth, int defHeight)
        {
            // Same as above, with an explicit window size. A width or height of zero keeps the
            // size set in the dialog's markup.
            return (ConfirmDialogue(msgTitle, msgText, "", "", "", defWidth, defHeight) == 1);
        }

        //result=0 user cancelled
        //result=1 user confirmed
        //result=-1 error occured
        public static int ConfirmDialogue(string msgTitle, string msgText, string CaptionButton_OK, string CaptionButton_NO,
            string UriPicture)
        {
            return ConfirmDialogue(msgTitle, msgText, CaptionButton_OK, CaptionButton_NO, UriPicture, 0, 0);
        }
        /// <summary>
        /// Returns 1 for OK, 0 for the other button, and -1 on error or when no button was pressed.
        /// canTopInfo is cleared while the modal dialog is open and set again once ShowDialog
        /// returns.
        /// </summary>
        public static int ConfirmDialogue(string msgTitle, string msgText, string CaptionButton_OK, string CaptionButton_NO,
                                                   string UriPicture, int defWidth, int defHeight)
        {
            int Result = -1;
            try
            {
                canTopInfo = false;
                dlgConfirm dlg = new dlgConfirm();
                // Only positive sizes are applied. Zero or negative values keep the default size
                // of the dialog.
                if (defWidth > 0)
                {
                    dlg.Width = defWidth;
                }
                if (defHeight > 0)
                {
                    dlg.Height = defHeight;
                }
                dlg.Title = msgTitle;
                dlg.Message.Text = msgText;
                // An empty caption keeps the default button text of the dialog.
                if (CaptionButton_OK.Length > 0)
                {
                    dlg.btnOkCap.Text = CaptionButton_OK;
                }
                if (CaptionButton_NO.Length > 0)
                {
                    dlg.btnNoCap.Text = CaptionButton_NO;
                }
                if (UriPicture.Length > 0)
                {
                    // UriKind.Relative, so the picture is resolved relative to the application's
                    // resources, not as an absolute file path.
                    dlg.dlgImage.Source = new BitmapImage(new Uri(UriPicture, UriKind.Relative));
                }
                PlaySound("dialogue");
                bool? Res = dlg.ShowDialog();
                canTopInfo = true;
                // If ButtonPressed is false, Result stays -1 even after a normal close. Only a
                // pressed button together with DialogResult true yields 1.
                if (dlg.ButtonPressed)
                {
                    Result = 0;
                    if (Res == true)
                    {
                        Result = 1;
                    }

                }
                try
                {
                    // Close after ShowDialog is wrapped separately, so its failure is logged under
                    // its own event number and does not change Result.
                    dlg.Close();
                }
                catch (System.Exception myError)
                {
                    if (DebugMode)
                        App.DebugMsg("СОБЫТИЕ №17:   " + myError.Message);
                }
            }
            catch (System.Exception myError)
            {
                if (DebugMode)
                    App.DebugMsg("СОБЫТИЕ №18:   " + myError.Message);
            }
            return Result;
        }

        /// <summary>
        /// <c>Отображет информационный диалог с текстом в заголовке msgTitle, текстом msgText и отображенеим/неотображением значка логотипа (isLogo=true/false)</c>
        /// </summary>
        /// <param name="msgTitle"></param>
        /// <param name="msgText"></param>
        /// <param name="isLogo"></param>
        /// <returns>Return True.</returns>
        public static bool InformDialogue(string msgTitle, string msgText, bool isLogo, int dlgWidth, int dlgHeight)
        {
            return InformDialogue(msgTitle, msgText, isLogo, dlgWidth, dlgHeight, "info");
        }

        public static bool InformDialogue(string msgTitle, string msgText, bool isLogo, int dlgWidth, int dlgHeight, bool DialogMode)
        {
            return InformDialogue(msgTitle, msgText, isLogo, dlgWidth, dlgHeight, "info", DialogMode);
        }

        public static bool InformDialogue(string msgTitle, string msgText, bool isLogo, int dlgWidth, int dlgHeight, string kind)
        {
            return InformDialogue(msgTitle, msgText, isLogo, dlgWidth, dlgHeight, kind, true);
        }

        /// <summary>
        /// The title is checked case-insensitively for "отчет" or "отчёт" to set toend. A kind
        /// containing "header" opens a topmost window without blocking and returns at once. Any
        /// other kind is shown modally or modelessly depending on DialogMode. In the modeless case
        /// Show returns at once, so canTopInfo is restored almost immediately.
        /// </summary>
        public static bool InformDialogue(string msgTitle, string msgText, bool isLogo, int dlgWidth, int dlgHeight, string kind, bool DialogMode)
        {
            try
            {
                dlgInform dlgIn = new dlgInform();
                dlgIn.toend = msgTitle.Length > 0 && (msgTitle.ToLower().IndexOf("отчет") >= 0 || msgTitle.ToLower().IndexOf("отчёт") >= 0);
                if (dlgWidth > 0) dlgIn.Width = dlgWidth;
                if (dlgHeight > 0) dlgIn.Height = dlgHeight;
                dlgIn.Title = msgTitle;
                if (!isLogo)
                {
                    dlgIn.dlgLogo.Visibility = System.Windows.Visibility.Hidden;
                    // Hiding the logo also narrows the first layout column to 20 pixels, so the
                    // message takes the freed space.
                    dlgIn.LayoutMainC1.Width = new System.Windows.GridLength(20f, System.Windows.GridUnitType.Pixel);
                }
                // The text goes into a single Run, so it is shown literally, and any markup in it
                // is not interpreted.
                var firstParagraph = new Paragraph(new Run(msgText));
                FlowDocument doc = new FlowDocument();
                doc.Blocks.Add(firstParagraph);
                dlgIn.Message.Document = doc;
                dlgIn.kind = kind;
                PlaySound("dialogue");
                if (kind.ToLower().IndexOf("header") >= 0)
                {
                    dlgIn.Topmost = true;
                    dlgIn.Show();
                }
                else
                {
                    canTopInfo = false;
                    if (DialogMode)
                        dlgIn.ShowDialog();
                    else
                    {
                        dlgIn.Show();
                        dlgIn.Topmost = false;
                    }
                    canTopInfo = true;
                }
                return true;
            }
            catch
            {
                try
                {
                    System.Windows.MessageBox.Show(msgText, msgTitle);
                    return true;
                }
                catch (System.Exception myError)
                {
                    if (DebugMode)
                        App.DebugMsg("СОБЫТИЕ №19:   " + myError.Message);
                }
                return false;
            }
        }

        public static void InformDialogue(String msgText)
        {
            // Uses the application name and suffix as the title.
            InformDialogue(AppName + AppPFX, msgText);
        }

        /// <summary>
        /// Always modal, with the logo and default size. Every error is swallowed, including a
        /// failure of the MessageBox fallback.
        /// </summary>
        public static void InformDialogue(String msgTitle, String msgText)
        {
            try
            {
                dlgInform dlgIn = new dlgInform();
                dlgIn.Title = msgTitle;
                var firstParagraph = new Paragraph(new Run(msgText));
                FlowDocument doc = new FlowDocument();
                doc.Blocks.Add(firstParagraph);
                dlgIn.Message.Document = doc;

                PlaySound("dialogue");
                canTopInfo = false;
                dlgIn.ShowDialog();
                canTopInfo = true;
            }
            catch
            {
                try
                {
                    System.Windows.MessageBox.Show(msgText, msgTitle);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Encodes the text's bytes in the given encoding. An empty Source gives an empty string,
        /// and Source must not be null because Length is read first.
        /// </summary>
        public static string ToBase64(string Source, Encoding encoding)
        {
            if (Source.Length > 0)
            {
                var oBase64 = new Base64Encoder(encoding.GetBytes(Source));
                StringBuilder sbMain = new StringBuilder();
                sbMain.Append(oBase64.GetEncoded());
                return sbMain.ToString();
            }
            return "";
        }
        /// <summary>
        /// Decoded bytes are always read as UTF-8, so an exact round trip needs ToBase64 to have
        /// been called with Encoding.UTF8.
        /// </summary>
        public static string FromBase64(string Source)
        {
            if (Source.Length > 0)
            {
                Base64Decoder decoder = new Base64Decoder(Source.ToCharArray());
                StringBuilder sbDecodedChars = new StringBuilder();
                byte[] decodedBytes = decoder.GetDecoded();
                sbDecodedChars.Append(Encoding.UTF8.GetChars(decodedBytes));
                return sbDecodedChars.ToString();
            }
            return "";
        }

        /// <summary>
        /// Returns only a file name, not a path: the cleaned name plus extension if that file does
        /// not exist yet in PathPart, otherwise the name with a counter inserted before the
        /// extension. PathPart is joined directly, so it must end with a separator.
        /// </summary>
        public static string SetNumName(string PathPart, string FilePart, string ExtPart)
        {
            string StrExt = ExtPart;
            // An extension with more than one dot is cut to its last three characters. For
            // example, ".tar.gz" becomes ".gz", and "..txt" becomes "txt", which then gets a
            // leading dot.
            if (CharCount(StrExt, '.') > 1)
            {
                if (StrExt.Length > 3)
                {
                    StrExt = StrExt.Substring(StrExt.Length - 3);
                    if (StrExt.IndexOf(".") < 0)
                    {
                        StrExt = "." + StrExt;
                    }
                    else if (StrExt.IndexOf(".") > 0)
                    {
                        StrExt = ExtractFileExt(StrExt);
                    }
                }
            }
            string FilePart_Corr = StringToFilename(FilePart);
            // An empty cleaned name skips this shortcut and always receives a number.
            if ((FilePart_Corr.Length > 0) && (!SafeFileExists(PathPart + FilePart_Corr + StrExt)))
            {
                return FilePart_Corr + StrExt;
            }
            string sName = "";
            string sSearchName = "";
            try
            {
                // Counting starts at 2. If "report.txt" exists, the method tries "report2.txt",
                // then "report3.txt", and so on until a free name is found. On an exception it
                // returns the last name tried.
                int j = 1;
                do
                {
                    j = j + 1;
                    sSearchName = FilePart_Corr + j + StrExt;
                    sName = PathPart + sSearchName;
                } while (SafeFileExists(sName));
            }
            catch (System.Exception myError)
            {
                if (DebugMode)
                    App.DebugMsg("СОБЫТИЕ №22:   " + myError.Message);
            }
            return sSearchName;
        }

        /// <summary>
        /// Puts the counter in front instead: if "a.txt" exists, it returns "(2)a.txt", then
        /// "(3)a.txt". AddSlashPath is applied, so PathPart may lack a trailing separator. The name
        /// is returned unchanged when it is free.
        /// </summary>
        public static string SetNumNameFile(string PathPart, string FilePart)
        {
            string FilePart_Corr = StringToFilename(FilePart);
            string sName = "";
            string sNorm = FilePart_Corr;
            try
            {
                if (SafeFileExists(AddSlashPath(PathPart) + sNorm))
                {
                    int j = 1;
                    do
                    {
                        j = j + 1;
                        sNorm = "(" + j + ")" + FilePart_Corr;
                        sName = AddSlashPath(PathPart) + sNorm;
                    } while (SafeFileExists(sName));
                }
            }
            catch (System.Exception myError)
            {
                if (DebugMode)
                    App.DebugMsg("СОБЫТИЕ №23:   " + myError.Message);
            }
            return sNorm;
        }

        /// <summary>
        /// Adds a dash and a counter starting at 1; if "Inbox" exists, it tries "Inbox-1", then
        /// "Inbox-2". PathPart is joined as given, so it must already end with a separator.
        /// </summary>
        public static string SetNumNameDir(string PathPart, string DirPart)
        {
            string DirPart_Corr = StringToFilename(DirPart);
            string sName = "";
            string sNorm = DirPart_Corr;
            try
            {
                if (Directory.Exists(PathPart + sNorm))
                {
                    int j = 0;
                    do
                    {
                        j = j + 1;
                        sNorm = DirPart_Corr + "-" + j;
                        sName = PathPart + sNorm;
                    } while (Directory.Exists(sName));
                }
            }
            catch (System.Exception myError)
            {
                if (DebugMode)
                    App.DebugMsg("СОБЫТИЕ №24:   " + myError.Message);
            }
            return sNorm;
        }

        /// <summary>
        /// Writes through myWriteAllText. Failures are only logged, so callers cannot tell whether
        /// the write happened.
        /// </summary>
        public static void StringToFile(string str, string filepath, Encoding encoding)
        {
            try
            {
                myWriteAllText(filepath, str, encoding);
            }
            catch (System.Exception myError)
            { if (DebugMode)
                    App.DebugMsg("СОБЫТИЕ №25:   " + myError.Message);
            }
        }

        /// <summary>
        /// Empty strings are skipped entirely. Otherwise the text is written with a trailing
        /// newline through myWriteAllText.
        /// </summary>
        public static void LineToFile(string str, string filepath, System.Text.Encoding encoding)
        {
            try
            { 
                if (str.Length > 0)
                {
                    myWriteAllText(filepath, str + Environment.NewLine, encoding);
                }
            }
            catch (System.Exception myError)
            {
                if (DebugMode)
                    App.DebugMsg("СОБЫТИЕ №26:   " + myError.Message);
            }
        }

        /// <summary>
        /// Lets the user pick one folder and copies every existing file in the list into it. Files
        /// that already exist in that folder are not overwritten: each copy gets a free name from
        /// SetNumNameFile, and File.Copy is told not to overwrite.
        /// </summary>
        public static void SaveAllFilesTo(IntPtr HostedWindow, List<string> ListFiles)
        {
            try
            {
                // Path_Dialog_Open_Folder is swapped with Path_Dialog_Save_Files around the
                // picker. The dialog then starts in the last save folder, the chosen folder is
                // remembered as the save folder, and the open folder is restored afterwards. The
                // order of these four steps matters.
                string sSave = Path_Dialog_Open_Folder;
                Path_Dialog_Open_Folder = Path_Dialog_Save_Files;
                string sDir = dlgFolderPath(HostedWindow, "Путь для сохранения вложенных файлов...") + "\\";
                Path_Dialog_Save_Files = Path_Dialog_Open_Folder;
                Path_Dialog_Open_Folder = sSave;
                // If the picker returns nothing, sDir is just the appended backslash (length 1),
                // so the method stops here.
                if (sDir.Length < 3) return;
                foreach (var s in ListFiles)
                {
                    if (SafeFileExists(s))
                    {
                        string sRes = App.SetNumNameFile(sDir, ExtractFileName(s));
                        if (sRes.Length > 0)
                            File.Copy(s, sDir + sRes, false);
                    }
                }
            }
            catch (System.Exception myError)
            {
                if (DebugMode)
                    App.DebugMsg("СОБЫТИЕ №27:   " + myError.Message);
            }

        }
        //------------------------------------------------------------
        public static bool isFileLocked(string s)
        {
            if (!SafeFileExists(s))
            {
                return false;
            }

            try
            {
                FileStream fs = File.Open(s, FileMode.Open, System.IO.FileAccess.ReadWrite);
                fs.Close();
                fs.Dispose();
            }
            catch
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Does nothing unless DoEmptyTemp is set. By default only TempMailPath is cleared; with
        /// allTempFolders the open-mail and new-mail temp folders are cleared too. Empty path
        /// settings are skipped.
        /// </summary>
        public static void EmptyTemp(bool allTempFolders = false)
        {
            if (DoEmptyTemp)
            {
                if (TempMailPath.Length > 0)
                {
                    EmptyFolder(TempMailPath, false);
                }
                if (allTempFolders)
                {
                    if (TempOpenMailPath.Length > 0)
                    {
                        EmptyFolder(TempOpenMailPath, false);
                    }
                    if (TempNewMailPath.Length > 0)
                    {
                        EmptyFolder(TempNewMailPath, false);
                    }
                }
            }
        }

        /// <summary>
        /// Normalizes doubled backslashes and deletes the files directly inside the folder;
        /// subfolders are left alone. A folder that does not exist is created. The path is returned
        /// in the form AddSlashPath gives it, even when nothing was done.
        /// </summary>
        public static string EmptyFolder(string mypath)
        {
            string sR = AddSlashPath(mypath.Replace("\\\\", "\\"));
            try
            {
                // Refuses to touch the data root itself. Both paths are compared lowercased with
                // slashes and spaces removed, so "C:\Mail\" and "c:/mail" count as the same
                // folder.
                if ((mypath.Length > 0) && (
                        sR.ToLower().Replace("\\", "").Replace("/", "").Replace(" ", "")
                        != AddSlashPath(AppPathData).ToLower().Replace("\\", "").Replace("/", "").Replace(" ", "")
                        ))
                {
                    if (Directory.Exists(sR))
                    {
                        foreach (string file in Directory.GetFiles(sR))
                        {
                            WaitForDeleteFile(file);
                        }
                    }
                    else
                    {
                        Directory.CreateDirectory(sR);
                    }
                }
            }
            catch (System.Exception myError)
            {
                if (DebugMode)
                    App.DebugMsg("СОБЫТИЕ №28:   " + myError.Message);
            }
            return sR;
        }

        public static string TextToHTML(string SimpleText)
        {
            return TextToHTML("", SimpleText);
        }
        /// <summary>
        /// Defaults the charset to windows-1251 when only a title is given.
        /// </summary>
        public static string TextToHTML(string TitleHeader, string SimpleText)
        {
            return TextToHTML(TitleHeader, SimpleText, "windows-1251");
        }

        /// <summary>
        /// Wraps http, https and ftp URLs and e-mail addresses in anchor tags. Text that already
        /// contains "&lt;a href" is returned untouched, so existing links are not wrapped a second
        /// time. When a pattern throws, the replacements made so far are kept.
        /// </summary>
        public static string HtmlFixLinks(string htmlContent)
        {
            if (String.IsNullOrEmpty(htmlContent)) return "";

            if (htmlContent.ToLower().IndexOf("<a href") >= 0)
            {
                return htmlContent;
            }

            var result = htmlContent.Replace("<br>", " <br> ").Replace("<BR>", " <BR> ");
            try
            {
                Regex regex = new System.Text.RegularExpressions.Regex(@"(http:\/\/([\w.]+\/?)[^\s""]*)", RegexOptions.IgnoreCase | RegexOptions.Compiled
                                 | RegexOptions.IgnorePatternWhitespace | RegexOptions.CultureInvariant);
                result = regex.Replace(result, "<a href=\"$1\">$1</a>");

                Regex regexS = new System.Text.RegularExpressions.Regex(@"(https:\/\/([\w.]+\/?)[^\s""]*)", RegexOptions.IgnoreCase | RegexOptions.Compiled
                                 | RegexOptions.IgnorePatternWhitespace | RegexOptions.CultureInvariant);
                result = regexS.Replace(result, "<a href=\"$1\">$1</a>");

                Regex regexFTP = new System.Text.RegularExpressions.Regex(@"(ftp:\/\/([\w.]+\/?)[^\s""]*)", RegexOptions.IgnoreCase | RegexOptions.Compiled
                                 | RegexOptions.IgnorePatternWhitespace | RegexOptions.CultureInvariant);
                result = regexFTP.Replace(result, "<a href=\"$1\">$1</a>");

                // The address pattern allows Latin and Cyrillic letters, digits, dots, underscores
                // and dashes on both sides of "@", and needs a dot before the last word. The
                // replacement adds a mailto: href without quotes.
                Regex regexM = new System.Text.RegularExpressions.Regex(@"([a-zA-Zа-яА-Я_0-9.-]+\@[a-zA-Zа-яА-Я_0-9.-]+\.\w+)", RegexOptions.IgnoreCase | RegexOptions.Compiled
                                 | RegexOptions.IgnorePatternWhitespace | RegexOptions.CultureInvariant);
                result = regexM.Replace(result, "<a href=mailto:$1>$1</a>");
            }
            catch
            {
            }
            return result;
        }

        public static string TextToHTML(string TitleHeader, string SimpleText, string CharSet)
        {
            return TextToHTML(TitleHeader, SimpleText, CharSet, "");
        }

        /// <summary>
        /// Escapes &lt; and &gt; first, adds links, turns line breaks into &lt;br&gt;, then wraps
        /// the result in html/head/body with an optional title, a charset meta tag, the extra
        /// BodyTags and the theme's link colours. An empty result returns an empty string, not an
        /// empty page.
        /// </summary>
        public static string TextToHTML(string TitleHeader, string SimpleText, string CharSet, string BodyTags)
        {

            // Because tags are escaped before HtmlFixLinks runs, an anchor typed in the text
            // appears as "&lt;a href". The "<a href" check in HtmlFixLinks never sees it, so links
            // are always added.
            var preHtml = SimpleText.Replace("<", "&lt;").Replace(">", "&gt;");

            string result = HtmlFixLinks(preHtml); 

            if (String.IsNullOrEmpty(result)) return "";

            try
            {
                //------------------переносы-------------------
                result = ReplaceLineBreaks(result, "<br>");
                //--------------------------------------------

              string TxtH = "";
                if (TitleHeader.Length > 0)
                {
                    TxtH = "<title>" + TitleHeader + "</title>";
                }
                string CsetH = "<meta http-equiv='Content-Type' content='text/html; charset=" + CharSet + "' >";
               
                    string LinkColors = "";
                    // The link colour attributes are added only when the Theme_UI name contains
                    // "blue". Other themes keep the browser defaults.
                    if (Theme_UI.ToLower().IndexOf("blue") >= 0)
                    {
                        LinkColors = " TEXT=\"#2F5899\" VLINK=\"#2F5899\" LINK=\"#0099FF\" ALINK=\"#0099FF\"";
                    }
                    result = "<html><head>" + TxtH + CsetH + "</head><body " + BodyTags + LinkColors + ">" + result + "</body></html>";
            }
            catch  (System.Exception myError)
            {
                if (DebugMode)
                    App.DebugMsg("СОБЫТИЕ №29:   " + myError.Message);
            }
           
            return result.Replace("mailto:<a href","<a href");
        }

        //----------------------------------------------------
        public static string TagsHTML(string SourceHTML)
        {
            string result = SourceHTML;
            if (result.Length == 0)
            {
                return "";
            }
            try
            {
                if (result.ToLower().IndexOf("<html") < 0)
                {
                    result = "<html>" + result;
                }
                if (result.ToLower().IndexOf("</html") < 0)
                {
                    result = result + "</html>";
                }
            }
            catch (System.Exception myError)
            {
                if (DebugMode)
                    App.DebugMsg("СОБЫТИЕ №30:   " + myError.Message);
            }
            return result;
        }

        /// <summary>
        /// Reads the text file in DP_Encoding, converts it with the default title and charset, and
        /// saves the HTML only when NewHtmlFile is not blank (a name made only of spaces counts as
        /// blank). Returns the HTML, or an empty string when the source is missing or anything
        /// fails.
        /// </summary>
        public static string TextFileToHtml(string FileWithSimpleText, string NewHtmlFile)
        {
            //-----------------------------------------
            try
            {
                if (FileWithSimpleText.Length > 0)
                {
                    if (SafeFileExists(FileWithSimpleText))
                    {
                        string res = TextToHTML(TextFromFile(FileWithSimpleText, App.DP_Encoding));
                        if (NewHtmlFile.Replace(" ", "").Length > 0)
                        {
                            TextToFile(res, NewHtmlFile, App.DP_Encoding);
                        }
                        return res;
                    }
                }
            }
            catch (System.Exception myError)
            {
                if (DebugMode)
                    App.DebugMsg("СОБЫТИЕ №31:   " + myError.Message);
            }
            return "";
        }

        /// <summary>
        /// Replaces the whole document of the box with the file content read as plain text. The
        /// file's existence is checked first, and it is opened for reading only.
        /// </summary>
        public static void RichTextBoxLoad(string fileName, System.Windows.Controls.RichTextBox richTextBox)
        {
            try
            {
                if (fileName.Length > 0)
                {
                    if (SafeFileExists(fileName))
                    {
                        TextRange documentTextRange = new TextRange(richTextBox.Document.ContentStart, richTextBox.Document.ContentEnd);
                        FileStream myfileStream = new FileStream(fileName, FileMode.Open, System.IO.FileAccess.Read);
                        try
                        {
                            documentTextRange.Load(myfileStream, System.Windows.DataFormats.Text);
                        }
                        finally
                        {
                            myfileStream.Close();
                            myfileStream.Dispose();
                        }
                    }
                }
            }
            catch (System.Exception myError)
            {
                if (DebugMode)
                    App.DebugMsg("СОБЫТИЕ №32:   " + myError.Message);
            }
        }

        /// <summary>
        /// Only input that starts with "=?koi8-r?" or "=?koi8_r?" (case-insensitive) is processed;
        /// anything else comes back unchanged. Soft line breaks are joined, underscores become
        /// spaces, the encoded-word markers are removed, "=XX" hex pairs are turned into KOI8-R
        /// characters, and closing "?=" and line breaks are stripped.
        /// </summary>
        public static string Koi8FromQuotedPrintable(string inString)
        {
            string decodeString = inString;

            string lStr = inString.ToLower();

            if (lStr.StartsWith("=?koi8-r?",StringComparison.OrdinalIgnoreCase) || lStr.StartsWith("=?koi8_r?", StringComparison.OrdinalIgnoreCase))
            {
                String iString = "";
                // "=\n" is a quoted-printable soft line break, and "_" stands for a space in
                // Q-encoded words. Both are handled before the hex decoding.
                string mString = inString.Replace("=\n", "").Replace("_", " ");
                if (lStr.IndexOf("?koi8-r?", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    //-------------------------------
                    mString = mString.Replace("  =?koi8-r?q?", "");
                    mString = mString.Replace("  =?koi8-r?Q?", "");
                    mString = mString.Replace("  =?KOI8-R?Q?", "");
                    mString = mString.Replace(" =?koi8-r?q?", "");
                    mString = mString.Replace(" =?koi8-r?Q?", "");
                    mString = mString.Replace(" =?KOI8-R?Q?", "");
                    mString = mString.Replace("=?koi8-r?q?", "");
                    mString = mString.Replace("=?koi8-r?Q?", "");
                    mString = mString.Replace("=?KOI8-R?Q?", "");
                    //-------------------------------
                    mString = mString.Replace("  =?koi8-r?b?", "");
                    mString = mString.Replace("  =?koi8-r?B?", "");
                    mString = mString.Replace("  =?KOI8-R?B?", "");
                    mString = mString.Replace(" =?koi8-r?b?", "");
                    mString = mString.Replace(" =?koi8-r?B?", "");
                    mString = mString.Replace(" =?KOI8-R?B?", "");
                    mString = mString.Replace("=?koi8-r?b?", "");
                    mString = mString.Replace("=?koi8-r?B?", "");
                    mString = mString.Replace("=?KOI8-R?B?", "");
                    //-------------------------------
                }
                if (lStr.IndexOf("?koi8_r?", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    //-------------------------------
                    mString = mString.Replace("  =?koi8_r?q?", "");
                    mString = mString.Replace("  =?koi8_r?Q?", "");
                    mString = mString.Replace("  =?KOI8_R?Q?", "");
                    mString = mString.Replace(" =?koi8_r?q?", "");
                    mString = mString.Replace(" =?koi8_r?Q?", "");
                    mString = mString.Replace(" =?KOI8_R?Q?", "");
                    mString = mString.Replace("=?koi8_r?q?", "");
                    mString = mString.Replace("=?koi8_r?Q?", "");
                    mString = mString.Replace("=?KOI8_R?Q?", "");
                    //-------------------------------
                    mString = mString.Replace("  =?koi8_r?b?", "");
                    mString = mString.Replace("  =?koi8_r?B?", "");
                    mString = mString.Replace("  =?KOI8_R?B?", "");
                    mString = mString.Replace(" =?koi8_r?b?", "");
                    mString = mString.Replace(" =?koi8_r?B?", "");
                    mString = mString.Replace(" =?KOI8_R?B?", "");
                    mString = mString.Replace("=?koi8_r?b?", "");
                    mString = mString.Replace("=?koi8_r?B?", "");
                    mString = mString.Replace("=?KOI8_R?B?", "");
                    //-------------------------------
                }
                // Strings of three characters or fewer after marker removal are kept as they are,
                // without hex decoding.
                if (mString.Length > 3)
                {
                    iString = "";
                    int i = 0;
                    while (i < mString.Length)
                    {
                        string P = mString.Substring(i, 1);
                        // The test i + 2 < Length makes sure both hex digits exist. A final "=41"
                        // at the end of "x=41" is still decoded, because index 3 is the last
                        // character.
                        if ((P.Equals("=")) && (i + 2 < mString.Length))
                        {
                            string ST = mString.Substring(i + 1, 2);
                            // Both characters after "=" must match the hex pattern after
                            // uppercasing; otherwise the "=" is kept literally and scanning moves
                            // on by one character.
                            Regex r = new Regex(@"^[A-F0-9]+[A-F0-9]+$");
                            Match m = r.Match(ST.ToUpper());
                            if (m.Success)
                            {
                                Encoding myEncoding = Encoding.GetEncoding("koi8-r");
                                // Each pair becomes one byte decoded as KOI8-R. For example, "=41"
                                // gives byte 0x41, which is "A", since KOI8-R matches ASCII in
                                // that range; the index then skips all three characters.
                                iString = iString + myEncoding.GetString(new Byte[] {Convert.ToByte(ST, 16)});
                                i = i + 3;
                            }
                            else
                            {
                                iString = iString + P;
                                i = i + 1;
                            }
                        }
                        else
                        {
                            iString = iString + P;
                            i = i + 1;
                        }
                    }
                }
                else
                {
                    iString = mString;
                }


                // Removing the closing markers and every CR and LF makes a folded header of
                // several lines into a single line of text.
                decodeString = iString.Replace("?=", "").Replace("?=", "").Replace("\r", "").Replace("\n", "").Replace("\r", "");
            }
            return decodeString;
        }

    }
}
