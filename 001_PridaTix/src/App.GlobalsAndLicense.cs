/*
 * Holds the program's global static state in the partial App class: licence check, edition and
 * update constants, UI defaults, window and column sizes, data and profile paths, sound file names
 * and interop structs. CheckLicense reads a key file from the machine-wide application data
 * folder. It builds a machine value from the C: volume serial and GetProcessorID, expands it
 * through the product string into an expected sequence, and compares that sequence with the key
 * file. RegLicense launches the separate licensing executable. Static initialisers run in textual
 * order, so fields built from others (paths from AppPathData, PreviewHTML, CryptCheckEmail) must
 * stay below the fields they read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Windows;
using System.Threading;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;

namespace PridaTix
{
    public partial class App : System.Windows.Application
    {

        #region кодирование

        public static string AppDate = "";
        public static bool AppLicenseReg = false; // включена регистрация системы
        public static bool AppTrialMode = false; //триал режим работы программы
        public static int AppTrialDays = 93;

        /// <summary>
        /// Besides naming the edition, AppSec goes into the key file name and both update file
        /// names, so changing it makes CheckLicense look for a different key file.
        /// </summary>
        public static string AppSec = "Lite"; //версия программы
        /// <summary>
        /// Only its characters matter to CheckLicense: their codes are summed into the seed m, and
        /// each non-dash character is mixed with the machine hex string. Editing any character
        /// therefore changes every expected key.
        /// </summary>
        public static string product = "5-4F736E6C-D570-4882-B521-93819C059E82";
        public static bool ks23 = false;
        /// <summary>
        /// Lower-cased and placed after "setup-diopost" in the update file names.
        /// </summary>
        public static string AppPFX = "-M"; //префикс для разных вариантов
        /// <summary>
        /// Falls back to an empty string when AppVersion is null, so string concatenations with
        /// AppVer never see null.
        /// </summary>
        public static string AppVer = AppVersion == null ? "" : AppVersion; //версия программы
        public static string AppCompany = "«OOO LANVITRA»"; // копирайт
        public static string AppCompanyCopyRight = "©  ООО «Фактор-ТС»  http://www.lanvitra.ru"; // копирайт
        public static string AppCompanyUrl = "http://www.lanvitra.ru";
        public static string AppFeedBackUrl = "http://www.lanvitra.ru";
        public static string AppCompanyEmail = "helpdesk@lanvitra.ru";

        public static bool autoUpdate = true;

        /// <summary>
        /// Both parts are lower-cased, and any ", " is replaced by "-". With AppPFX "-M" and AppSec
        /// "Lite" the file name ends in "-m-lite.exe".
        /// </summary>
        public static string DownloadURL = "http://updates.example/download/setup-diopost" + AppPFX.ToLower().Replace(", ", "-") + "-" + AppSec.ToLower().Replace(", ", "-") + ".exe";
        /// <summary>
        /// Built exactly like DownloadURL but with a .txt ending, so the version file and the
        /// installer always share one base name.
        /// </summary>
        public static string VersionURL = "http://updates.example/download/setup-diopost" + AppPFX.ToLower().Replace(", ", "-") + "-" + AppSec.ToLower().Replace(", ", "-") + ".txt";

        public static bool stopBackground = false;   // всё остановить

        /// <summary>
        /// Returns true only when the key file matches, position by position, the sequence derived
        /// from this machine and the product string. Any exception, a missing file or a machine
        /// value of 1 or less ends in false.
        /// </summary>
        public static bool CheckLicense()
        {
            try
            {
                // The common application data folder is shared by all Windows users, so one key
                // file serves every account. The folder is created when absent.
                string fl = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\LanviTra";
                if (!System.IO.Directory.Exists(fl))
                {
                    System.IO.Directory.CreateDirectory(fl);
                }
                // The name includes the edition, e.g. "DioPost Lite.key" when AppSec is "Lite".
                string keyfl = fl + @"\DioPost " + App.AppSec + ".key";
                string license_key = "";
                // If the file is absent or unreadable, license_key stays empty. The first
                // comparison then indexes past its end, and the outer catch turns that into false.
                if (!string.IsNullOrEmpty(keyfl) && SafeFileExists(keyfl))
                {
                    try
                    {
                        // Encoding.Default is the system ANSI code page on .NET Framework, so the
                        // key file is read as single-byte text.
                        System.IO.StreamReader strREg = new System.IO.StreamReader(keyfl, System.Text.Encoding.Default);
                        license_key = strREg.ReadToEnd();
                        strREg.Dispose();
                    }
                    catch { };
                }
                // Starts at 1 so that a failed volume query or a zero serial leaves the value the
                // later "> 1" test treats as absent.
                int vol_key = 1;
                uint serial_number = 0;
                uint max_comp_len = 0;
                uint file_sys_flags = 0;
                StringBuilder vol_name_buff = new StringBuilder(256);
                StringBuilder file_sys_name_buff = new StringBuilder(256);
                // Win32 GetVolumeInformation returns nonzero on success and fills serial_number
                // with the volume serial of C:. The name buffers are required by the call but not
                // used afterwards.
                if (GetVolumeInformation(@"C:\", vol_name_buff, (uint)vol_name_buff.Capacity, ref serial_number, ref max_comp_len, ref file_sys_flags, file_sys_name_buff, (uint)file_sys_name_buff.Capacity) != 0)
                {
                    if (serial_number != 0)
                    {
                        // The cast reinterprets serials above int.MaxValue as negative numbers,
                        // and Math.Abs makes them positive again. A serial of exactly 0x80000000
                        // becomes int.MinValue, where Math.Abs throws OverflowException, which the
                        // outer catch turns into false.
                        vol_key = Math.Abs((int)serial_number);
                    }
                }
                int proc_intkey = PridaTix.App.GetProcessorID();

                string result = "";
                // A key is derived only if at least one machine value exceeds 1; otherwise the
                // method falls through to return false.
                if (vol_key > 1 || proc_intkey > 1)
                {
                    System.Text.StringBuilder key = new StringBuilder("");
                    // The chain is int arithmetic in which each step feeds the next. With vol_key
                    // 3 and proc_intkey 5: v0 = 15 + 1 = 16, v1 = 8 + 2 = 10, v2 = 160 + 3 = 163,
                    // v3 = 652 / 9 + 4 = 76. Large machine values overflow and wrap in the default
                    // unchecked context, and Math.Abs keeps most results non-negative.
                    int v0 = Math.Abs(vol_key * proc_intkey) + 1;
                    int v1 = Math.Abs(vol_key + proc_intkey) + 2;
                    int v2 = Math.Abs(v0 * v1) + 3;
                    int v3 = Math.Abs(v2 * 4 / (proc_intkey + 4)) + 4;
                    int v4 = Math.Abs((v2 - v3) % (v0 * v1)) + 5;
                    int v5 = Math.Abs(v3 + v4) + 6;
                    // Divides by proc_intkey, so a zero processor value raises
                    // DivideByZeroException, and the outer catch returns false.
                    int v6 = Math.Abs(v5 * ((v3 - v2) * (v0 + v1)) / proc_intkey + 7);
                    int v7 = v0 + v1 + v2 + v3 + v4 + 8;
                    // Upper-case hex of v7 down to v0, joined with no separator, so the length
                    // depends on the values; v0 = 16 adds "10". The loop below reads v8 at
                    // product's indices, so a v8 shorter than the positions reached throws and
                    // ends in false.
                    string v8 = 
                        v7.ToString("X") +
                        v6.ToString("X") +
                        v5.ToString("X") +
                        v4.ToString("X") +
                        v3.ToString("X") +
                        v2.ToString("X") +
                        v1.ToString("X") +
                        v0.ToString("X");
                    if (string.IsNullOrEmpty(v8)==false)
                    {
                        // pro_count becomes 1 plus the sum of all character codes in product.
                        int count = 0;
                        int pro_count = 1;
                        for (count = 0; count < product.Length; count++)
                        {
                            pro_count += product[count];
                        }
                        int cc = 1;
                        // The inner term product[0] + product[0] % product.Length - product[0]
                        // reduces to product[0] % product.Length. So m = |(pro_count - (product[0]
                        // % product.Length) * product[0]) * 3 / 2|, a constant for a given product
                        // string.
                        int m = Math.Abs(((pro_count - (product[0] + product[0] % product.Length - product[0]) * product[0]) * 3 / 2));

                        // bSubStr alternates 0, 1, 0, 1 to pick the first or the second hex
                        // character of ar on successive steps.
                        byte bSubStr = 0;
                        byte ksCount = 1;
                        for (count = 0; count < product.Length; count++)
                        {
                            // On a dash the index moves one further, so the following character is
                            // used, and v8 is read at that same shifted index. Dash characters
                            // never contribute.
                            if (product[count] == '-')
                            {
                                count++;
                            }
                            char c2 = product[count];
                            char c1 = v8[count];
                            // Each output character mixes one product character and one v8
                            // character at the same index with m. The index term (count + 1) * 2
                            // makes equal inputs at different positions give different values.
                            int x1 = Math.Abs(c2 + 1 - m);
                            int x2 = Math.Abs(c1 + 2 + m);
                            int r1 = (x1 + x2) * Math.Abs(x2 - x1);
                            int r2 = r1 / x1 + r1 % x2;
                            int r = r2 + (count + 1) * 2;
                            // ar is the hex of r followed by the hex of r2, so both indices 0 and
                            // 1 exist.
                            string ar = r.ToString("X") + r2.ToString("X");
                            if (ar.Length <= 1 && bSubStr > 0) bSubStr = 0;
                            char test = ar[bSubStr];
                            result = result + test;
                            bSubStr++;
                            if (bSubStr > 1)
                            {
                                bSubStr = 0;
                            }
                            // cc counts output characters plus inserted dashes, starting at 1.
                            // After five characters cc reaches 6, a dash is added and cc becomes
                            // 7. The next dash comes at 12, then 18 and 24. At cc 30 ksCount
                            // reaches 6 and the loop stops, so result is five groups of five
                            // characters with four dashes, 29 characters in all.
                            cc++;
                            if (cc % 6 == 0)
                            {
                                ksCount++;
                                if (ksCount >= 6)
                                {
                                    break;
                                }
                                else
                                {
                                    result = result + '-';
                                    cc++;
                                }
                            }
                            // A second bound at 29 stops the loop even if the dash bookkeeping
                            // changes. The product string needs at least 25 non-dash characters to
                            // fill result.
                            if (cc > (6 * 5) - 1)
                            {
                                break;
                            }
                        }
                        // The second phase walks result backwards, turns each position into one or
                        // two expected key characters, and compares them with license_key as it
                        // goes. The first mismatch returns false.
                        if (string.IsNullOrEmpty(result) == false)
                        {
                            int i = 1;
                            int result_num = 0;
                            int key_number = 1;
                            // key_number is 1 plus, for every position, the character code plus
                            // its index, e.g. "AB" gives 1 + 65 + 0 + 66 + 1 = 133.
                            for (result_num = 0; result_num < result.Length; result_num++)
                            {
                                key_number = key_number + result[result_num] + result_num;
                            }
                            byte isubstr2 = 1;
                            // product is indexed with the same index as result. Where product has
                            // a dash, that index is stepped over.
                            for (result_num = result.Length - 1; result_num >= 0; result_num--)
                            {
                                if (product[result_num] == '-')
                                {
                                    result_num--;
                                }
                                // The same reduction as for m applies: the inner term equals
                                // (result[n] % result.Length) * result[n], but here it is
                                // recomputed for every position.
                                int mm = Math.Abs(((key_number - (result[result_num] +
                                    result[result_num] % result.Length - result[result_num]) *
                                     result[result_num]) * 3 / 2));
                                char c2 = product[result_num];
                                char c1 = result[result_num];
                                int x1 = Math.Abs(c2 + 1 + result_num + mm);
                                int x2 = Math.Abs(c1 + 2 - result_num - mm);
                                // These steps divide by x1, x2, r2 and result_num + r1. A zero
                                // divisor throws, and the outer catch returns false.
                                int r1 = x1 * x2 / 2 * Math.Abs(x1 - x2) % x1 + 3;
                                int r2 = (x2 + r1) / x1 + x2 % x1 + r1 % x1 + 4;
                                int r = r1 * (result_num + 1) / x2 + (r1 + x2) / r2 * (result_num + 1) +
                                    (r1 + x1) % r2 + r2 / (result_num + r1);
                                string ar = r.ToString("X") + r2.ToString("X");
                                if (ar.Length <= 1 && isubstr2 > 0) isubstr2 = 0;
                                // i is the 1-based position in license_key. The character chosen
                                // from ar by isubstr2 must equal the key character at i.
                                char testchar = ar[isubstr2];
                                if (license_key[i - 1] != testchar)
                                {
                                    return false;
                                }
                                i++;
                                // The key is 41 characters long: seven groups of five with a
                                // separator at positions 6, 12, 18, 24, 30 and 36. Those separator
                                // positions are stepped over and never compared, so any character
                                // may stand there.
                                if (i <= 41)
                                {
                                    if (i % 6 == 0)
                                    { 
                                        i++;
                                    }
                                    // isubstr2 starts at 1, so the first step compares ar[1] and,
                                    // on wrapping to 0, also ar[0] at the next key position. Steps
                                    // then alternate between two compared characters and one,
                                    // about 1.5 key characters per result character.
                                    isubstr2++;
                                    if (isubstr2 > 1)
                                    {
                                        isubstr2 = 0;
                                        if (license_key[i - 1] != ar[isubstr2])
                                        {
                                            return false;
                                        }
                                        i++;
                                    }
                                    else if (result_num == 0)
                                    {
                                        if (isubstr2 == 0)
                                        {
                                            isubstr2 = 0;
                                        }
                                        if (license_key[i - 1] != ar[isubstr2])
                                        {
                                            return false;
                                        }
                                        i++;
                                    }
                                    // The extra comparison may have landed i on a separator
                                    // position, so it is stepped over again, except on the final
                                    // result position.
                                    if (i <= 41 && i % 6 == 0 && result_num > 0)
                                    {
                                        i++;
                                    }
                                }
                                // Once position 41 is passed, the remaining result characters are
                                // not needed. Any text after the 41st character of the key file,
                                // such as a trailing newline, is never read.
                                if (i > 41)
                                {
                                    break;
                                }
                            }
                            // True only when the comparisons reached position 41. If result ran
                            // out first, fewer positions were checked and the method returns
                            // false.
                            return i >= 41;
                        }
                    }
                }
            }
            catch { }
            // Reached by any exception, an empty v8 or result, or machine values of 1 or less; all
            // count as an unlicensed machine.
            return false;
        }

        /// <summary>
        /// Looks for the licensing executable in the same folder as the running assembly and starts
        /// it without waiting. Whether registration succeeds is not known here, so callers must run
        /// CheckLicense again to learn the result.
        /// </summary>
        public static void RegLicense()
        {
            string reg_path = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + @"\DioPostLicense.exe";
            if (SafeFileExists(reg_path))
            {
                System.Diagnostics.Process.Start(reg_path);
            }
            else
            {
                System.Windows.MessageBox.Show("Отсутствует модуль лицензирования DioPostLicense!", "Ошибка проверки лицензии!");
            }
        }

        #endregion //кодирование

        /// <summary>
        /// Subscribing in the constructor makes Application_Startup run when the application
        /// starts, before the first window is shown.
        /// </summary>
        public App()
        {
            Startup += Application_Startup;
        }

        /// <summary>
        /// Read at type load into Contacts_List_Fields_Width, so changing it later does not update
        /// that string.
        /// </summary>
        public static int defContactListMode = 1;
        /// <summary>
        /// Copied into PreviewHTML at type load; the two are independent afterwards.
        /// </summary>
        public static bool defPreviewHTML = true;

        public static string Theme_UI = "Blue2";
        public static string Theme_Icons = "Iconset1";
        public static string Theme_Color = "";

        public static bool dlgInfoFromCertToContact = false;
        public static bool ShowUnreads = true;
        public static bool DoEmptyTemp = true;
        public static bool ReceiveDateNow = true;
        public static bool InternetSources = false;
        public static bool MinToTray = true;
        public static bool MinToTask = true;

        public static string MailEditor1 = "Html";
        public static string MailEditor2 = "Simple";
        /// <summary>
        /// Takes MailEditor1's value at type load; later changes to MailEditor1 do not reach
        /// MailEditor.
        /// </summary>
        public static string MailEditor = MailEditor1;

        public static int AppScale = 100;

        #region variables

        /// <summary>
        /// Sequential layout with an inline 128-character CommandLine buffer gives the struct a
        /// fixed marshalled size. Longer strings are truncated when marshalled.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct StackRecord
        {
            [MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 128)] // Defines how marshalling will happen.
            public string CommandLine;
            public int CursorX;
            public int CursorY;
        }

        /// <summary>
        /// Mirrors the Win32 COPYDATASTRUCT used with WM_COPYDATA: lpData is marshalled as an ANSI
        /// string pointer, and cbData must hold its length in bytes.
        /// </summary>
        public struct COPYDATASTRUCT
        {
            public IntPtr dwData;
            public int cbData;
            [MarshalAs(UnmanagedType.LPStr)]
            public string lpData;
        }

        /// <summary>
        /// The field order and types must match the native CryptUI structure exactly. dwSize is
        /// expected to hold the marshalled size, and each Boolean marshals as a 4-byte BOOL by
        /// default.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        public struct CRYPTUI_VIEWCERTIFICATE_STRUCT
        {
            public Int32 dwSize;
            public IntPtr hwndParent;
            public Int32 dwFlags;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)]
            public string szTitle;
            public IntPtr pCertContext;
            public IntPtr rgszPurposes;
            public Int32 cPurposes;
            public IntPtr pCryptProviderData;
            public Boolean fpCryptProviderDataTrustedUsage;
            public Int32 idxSigner;
            public Int32 idxCert;
            public Boolean fCounterSigner;
            public Int32 idxCounterSigner;
            public Int32 cStores;
            public IntPtr rghStores;
            public Int32 cPropSheetPages;
            public IntPtr rgPropSheetPages;
            public Int32 nStartPage;
        }



        public static bool ConfirmDeleteMessage = false;
        public static bool CloseToTray = false;
        public static bool CloseToTrayOrg = false;
        /// <summary>
        /// Evaluated once at type load from AppTrialMode, which is declared above and is false
        /// then. Changing AppTrialMode later does not change this flag.
        /// </summary>
        public static bool CryptCheckEmail = !AppTrialMode;
        public static bool KeepUncryptedText = false;
        public static int CryptCheckEmailEvent = 1;
        public static bool ShowInfoBox = true;
        public static bool AllowScripts = false;
        public static bool ShowHtmlAtt = false;
        public static bool ApproveConfirms = false;
        public static bool AlwaysSpellCheck = false;
        public static bool AlwaysArchiveEXE = true;
        public static bool canSpellCheck = false;
        public static bool SaveOnClose = true;
        public static bool winShutdown = false;
        public static bool MailReaderMaximized = false;
        public static bool inTray = false;
        public static bool isAdjusted = true;
        public static bool CloseReaderOnReply = true;

        public static bool StartMinimized = false;

        public static bool AutoExpand = true;
        public static string AutoHide = "Normal";

        public static bool ConfirmReceipt = true;
        public static bool ConfirmSaveLast = true;
        public static bool ConfirmReceiving = true;
        public static bool ConfirmRead = true;

        public static bool MinimizeToTray = true;
        public static bool MinimizeFirst = false;

        public static bool InternalView = false;

        public static bool ScanFoldersActive = true;
        /// <summary>
        /// A single space-separated list of extensions, each with its leading dot.
        /// </summary>
        public static string InternalViewExt = @".av .as .w av .cda .mp .m1v .m3 .mi .rmi .ai .au .snd .m4 .mk .flv .mu";

        public static bool notifylocked = false;
        public static PridaTix.NotesLayer noteslayer = null;

        public static double Online_Period = 5;

        public static string TagHtmlStyle = @"";

        public static string Blank_Notification = "Сообщение прочитано";
        public static string Blank_Notification_Received = "Сообщение принято";

        public static string Subject_Notification = "Прочитано (RCPT): ";
        public static string Subject_Notification_Received = "Принято (Mail Received): ";

        public static string NoSubject = "(без темы)";

        public static string OpenForRead = "";
        public static string OpenForRead2 = "Откройте письмо для полного просмотра";
        public static string HaveAttach = "";
        public static string HaveAttachs = "";

        public static bool SoundEffects = true;
        public static string VideoDevice = "";
        public static string VideoCodec = "";
        public static string SoundDevice = "";
        public static string SoundCodec = "";
        public static int SoundLevel = 100;
        public static bool RecorderAutoClose = true;

        public static PridaTix.MainForm mainform = null;
        public static PridaTix.Main main = null;

        public static string Tag_Re = "Re";
        public static string Tag_Fw = "Fw";

        public static string BreakTextLine = @"------------------------------------------------------------------------------------------";

        public static string UpdateCurrentMailList = "";
        public static string MailBoxUpdation = "";
        public static string StartSendReceiveMailBox = "";
        public static bool StartSendReceive = false;

        public static bool SaveContact = false;

        /// <summary>
        /// Primary screen size captured once at type load; later resolution changes or other
        /// monitors are not reflected.
        /// </summary>
        public static int deskHeight = System.Windows.Forms.Screen.PrimaryScreen.Bounds.Height;
        public static int deskWidth = System.Windows.Forms.Screen.PrimaryScreen.Bounds.Width;

        public static int TopMostTime = 1; // сек ожидание до снятия topmost

        public static int MailEditorWidth = 0;
        public static int MailEditorHeight = 0;

        public static string MailReaderWindow = "Normal";
        public static int MailReaderWidth = 0;
        public static int MailReaderHeight = 0;

        public static int MailHeaderWidth = 0;
        public static int MailHeaderHeight = 0;

        public static int LogWidth = 0;
        public static int LogHeight = 0;

        public static int CMWidth = 0;
        public static int CMHeight = 0;

        public static string AuthFull = "33495295";
        public static string AuthNone = "33489151";
        public static string MailEditorWindow = "Normal";
        public static string MailAlt = "Alternative";

        public static List<string> myMailBoxes = new List<string>();

        public static string UriRoot = @"pack://application:,,,";

        public static string ImageFilter = "Все рисунки (jpg, jpeg, gif, bmp)|*.jpg; *.jpeg; *.gif; *.bmp";

        public static string UserName = @"";
        public static string UserPsw = @"";
        public static string UserImg = @"";
        public static string ContactString = @"";

        public static string sounds_scheme = @"Standard";

        public static bool OfflineMode = true;

        public static bool UpdateMailList = false;
        public static bool UpdateUnreads = false;

        public static bool isOldConfigVersion = false;
        public static bool isOldProfileConfigVersion = false;

        public static int MaxPreviewLength = 3000;

        public static List<string> AppFiles = new List<string>();

        public static string NameOS = "";

        public static string OldClient = "";
        public static string OldClient_Mailto = "";
        public static string OldClient_MailtoID = "";
        public static string Header_XMailer = "";
        public static string Header_CustomFields = "";

        public static string CanUseCert_ResMsg = "";

        public static string CurrentUser = "";
        public static string CurrentUserPath = "";

        public static PridaTix.dlgConfirm InfoWindow = null;

        public static int colImp_ActualWidth = 18;
        public static int colFlag_ActualWidth = 28;
        public static int colType_ActualWidth = 28;
        public static int colAtt_ActualWidth = 28;
        public static int colFrom_ActualWidth = 250;
        public static int colTo_ActualWidth = 250;
        public static int colSubject_ActualWidth = 250;
        public static int colFile_ActualWidth = 135;
        public static int colReceived_ActualWidth = 125;
        public static int colFSize_ActualWidth = 135;
        public static int colMailBox_ActualWidth = 135;
        public static int colFolderName_ActualWidth = 135;

        public static int search_place = 0;
        public static int search_field = 0;

        public static int SizeReadMIME = 0;
        public static int SizeOpenMIME = 500000;

        public static int CM_Reply_Height = 34;

        public static PridaTix.dlgSearch2 dlgsearch = null;

        /// <summary>
        /// Semicolon-separated name=width pairs, one per message list column, each ending in ';'.
        /// Several columns carry negative widths whose magnitude matches the 135 defaults of the
        /// matching col*_ActualWidth fields.
        /// </summary>
        public static string Message_List_Fields_Width = @"colImp=18;colFlag=28;colType=28;colAtt=28;colFrom=250;colTo=250;colSubject=250;colFile=-135;colReceived=125;colFSize=-135;colMailBox=-135;colFolderName=-135;";
        /// <summary>
        /// With defContactListMode 1 this is "modeList=1;", fixed at type load.
        /// </summary>
        public static string Contacts_List_Fields_Width = "modeList=" + defContactListMode.ToString() + ";";
        public static string OldWindowState = "Normal";

        public static string PubFileName = "";

        /// <summary>
        /// One Random shared by all callers, so values do not repeat between quick successive uses.
        /// System.Random instances are not thread-safe, so background threads should not use it
        /// concurrently.
        /// </summary>
        public static System.Random random = new Random();

        public static List<string> pswBuffer = new List<string>();

        public static string KW_NOQUOTE = "[NOQUOTE]";

        public static string KW_AUTOOPEN = "[AUTOOPENMSG]";
        public static string KW_AUTOPRINT = "[AUTOPRINTMSG]";
        public static string KW_NOTSAVE = "[NOTSAVEMSG]";

        public static string WinPath = "";

        public static bool doGetFileEncoding = false;
        public static bool WinWordExists = false;
        public static bool WinWordEditor = false;

        public static bool CanUseCert_NoRequest = false;

        public static bool StartupConnect = true;

        public static bool isCRLUpdatingNow = false;

        public static bool canTopInfo = true;

        public static bool AskSetMailTo = true;

        public static string msgCertForContact = "Сертификат для контакта ";

        /// <summary>
        /// The same "[filename]" token appears in AutoSendFile_Subject and AutoSendFile_Message.
        /// Substituting a file name "report.pdf" gives the subject "DP_File: report.pdf".
        /// </summary>
        public static string tag_AutoSendFile = @"[filename]";
        public static string tagInfo_AutoSendFile = "имя вложенного файла";

        public static string tag_Date = @"[date]";
        public static string tagInfo_Date = "дата отправки";

        public static string tag_DateTime = @"[datetime]";
        public static string tagInfo_DateTime = "дата и время отправки";

        public static string AutoSendFile_Subject = "DP_File: [filename]";
        public static string AutoSendFile_Message = "См.вложения: «[filename]»";
        public static string AutoSendFile_Attributes = "11100";

        public static string BlackFile = @"spamblack.lst";

        public static string ScanFoldersFile = @"autosend.xml";

        public static string OrgHeader = "";

        public static string AntiSpamBlackList = "";

        public static int iTemp = 0;

        public static int InitCryptoSytem = -1;

        /// <summary>
        /// Full path of the running assembly; the fields below derive the application folder from
        /// the same location.
        /// </summary>
        public static string AppPathFile = System.Reflection.Assembly.GetExecutingAssembly().Location;
        public static string AppPathData = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
        /// <summary>
        /// The same folder as AppPathData, but with a trailing backslash so names can be appended
        /// directly.
        /// </summary>
        public static string DioPostPath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + @"\";
        public static string DP_Mapi_File = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + @"\DP_Mapi.dll";
        public static string fldWinProfiles = AddSlashPath(System.IO.Path.GetDirectoryName(System.Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + ".dir")).ToLower().Replace(@"\\", @"\");
        public static string LastLogon = "";

        /// <summary>
        /// The executable path is wrapped in quotes so paths with spaces survive, followed by the
        /// shell's %1 argument placeholder.
        /// </summary>
        public static string cmdMailTo = @"""" + AppPathFile + @""" %1";
        public static string AttInMime = "Файл ещё не распакован!"; //переменная для сообщения, что файл ещё не распакован
        public static string cmdOpenDioPost = "Open DioPost";

        public static string AutoLogin = "";

        public static string WinUserName = "winuser";

        public static string SplashScreen = "Yes";
        public static string IESearch1 = "www.google.ru/search?q=";
        public static string IESearch2 = "&client=diopost";

        public static string AutoLoginUserName = "";
        public static string AutoLoginPassword = "";

        public static int Transport_LogLevel = 4; //Нет журнала TransportCore = 0 Только ошибки = 1 Ошибки и предупреждения = 2, полный журнал = 4
        public static int Transport_SendSockBuf = 0; //Размер буфера вывода в сокеты.  0 - системный буфер. -1 - отпавляем сразу, всегда!
        public static int Transport_StreamBuf = 0; //Размер буфера вывода в потоки 0 - 64кБ, -1 - отпавляем сразу, всегда!

        public static System.Text.Encoding NewMailEncoding = System.Text.Encoding.GetEncoding("windows-1251");
        /// <summary>
        /// On .NET Framework this is the system ANSI code page, which differs between machines with
        /// different regional settings.
        /// </summary>
        public static System.Text.Encoding DP_Encoding = System.Text.Encoding.Default;

        public static double FormFaderTime = 0.7; //затухание - значение времени в секундах

        public static Visibility visMainForm = Visibility.Visible;

        public static int FILENAME_LENGTH = 255;
        /// <summary>
        /// Path.GetInvalidFileNameChars returns a new array on each call, so the set is fetched
        /// once and kept.
        /// </summary>
        public static char[] charInvalidFileChars = Path.GetInvalidFileNameChars();

        public static bool sptest = false;
        public static List<string> splist = new List<string>();

        public static bool gp = true;

        public static int attPhotoWidth = 800;

        #endregion

        #region automation

        public static bool AttachOnlyArchive = false;

        public static bool MediaEditor = true;

        #endregion

        public static bool isWinUser = false;
        public static bool isadmin = false;
        public static bool admin = false;
        private static string[] AdminUsers = null;

        #region settings from config

        public static bool LockMailCrypt = false;
        public static bool LockMailSign = false;
        public static bool LockSend = false;
        public static bool LockReceive = false;
        public static bool LockSetup = false;
        public static bool HideSecureSetup = false;
        public static bool LockSecureSetup = false;
        public static bool LockMBCrypt = true;
        public static bool LockTranspChange = false;
        public static bool LockTranspView = false;

        public static bool LockDeleteMsgs = false;
        public static bool LockDragMsgs = false;
        public static bool LockRulesNew = false;
        public static bool LockRulesDelete = false;
        public static bool LockRulesEdit = false;
        public static bool LockFSenderNew = false;
        public static bool LockFSenderDelete = false;
        public static bool LockFSenderEdit = false;

        public static bool ShowDiagnostic = true;
        public static bool AutoOpenSMime = false; //Автоматически открываем прикреплённое письмо
        public static bool SendNotifications = true; //Отправляем нотификации о прочтении
        public static bool ShowTranspProc = true; //Отображать транспорт
        public static bool PreviewHTML = defPreviewHTML;
        public static double maxMailSizeMBforPreview = 1;

        #endregion


        #region variables from methods

        public static List<string> AllFilesInHTML = new List<string>();

        #endregion



        #region contacts

        /// <summary>
        /// Both address book paths start in the application folder. AddressBookInbox and
        /// AddressBookSent below are built from AddressBookProfile at type load and do not follow
        /// later changes to it.
        /// </summary>
        public static string AddressBookPath = AppPathData + @"\Contacts\";
        public static string AddressBookProfile = AppPathData + @"\Contacts\";
        public static string AddressBookInboxName = "Контакты из входящих сообщений";
        public static string AddressBookSentName = "Контакты из отправляемых сообщений";
        public static string AddressBookInbox = AddressBookProfile + AddressBookInboxName + @"\";
        public static string AddressBookSent = AddressBookProfile + AddressBookSentName + @"\";

        #endregion



        public static bool AutoSaveContactsIn = false;
        public static bool AutoSaveContactsSent = true;

        public static bool IsWhiteList = false;

        public static bool OpenContactChat = false;

        public static string Snd_logon = @"logon.wav";
        public static string Snd_mail_transport = @"mail_transport.mp3";
        public static string Snd_mail_finish = @"mail_finish.wav";
        public static string Snd_call = @"call.mp3";

        public static List<string> cmdLines = new List<string>();
        public static string TagCmdLine = @"cmdline:";
        public static string TagMailto = @"mailto:";

        public static string CMDLINE = "";
        public static string CMDSECONDDIOPOST = "RunDioPostProcess";

        public static bool DebugMode = false;
        public static bool DebugShow = false;
        public static string DebugFile = "";

        public static bool InfoClicked = false;

        public static string sounds_path = AppPathData + @"\Data\Sounds\";
        public static string DataPath = AppPathData + @"\Data\";
        public static string DefaultProfile = AppPathData + @"\Data\Blank\profile.diopost";
        /// <summary>
        /// Fixed to the Standard scheme, matching the sounds_scheme default. Changing sounds_scheme
        /// alone does not move this path.
        /// </summary>
        public static string sounds_scheme_path = AppPathData + @"\Data\Sounds\Standard\";
        public static string path_blank_mailfolders = AppPathData + @"\Data\Blank\mailfolders.xml";
        public static string path_blank_inet = AppPathData + @"\Data\Blank\inet.xml";
        public static string path_blank_rss = AppPathData + @"\Data\Blank\rss.xml";
        public static string path_blank_spam = AppPathData + @"\Data\Blank\spamblack.lst";
        public static string path_blank_contacts = AppPathData + @"\Data\Blank\Contacts\";
        public static string path_blank_resources = AppPathData + @"\Data\Blank\resources.xml";
        public static string getFullPath = AppPathData;
        public static string ProfilesPath = AppPathData + @"\Profiles\";
        private static string Print_Stamp = AppPathData + @"\Data\Main\print_stamp.png";

        public static string SignatureFileName = @"signature.html";
        public static string NotificationFileName = @"notification.txt";
        public static string ConfigFileName = @"config.xml";
        public static string WorkFileName = @"session.dat";

        public static bool CanDeleteWorkFile = true;

        public static bool wasUpdated = false;

        public static string ProfilesPathManual = "";

        public static string ProfilePath = @"";
        public static string AccessPath = @"";

        public static string DeleteFileAfter = "";

        public static string HFile = @"body.html";
        public static string HFileBlank = @"about:blank";
        public static string HTMLFolder = @"body.files";
        public static string TFile = @"body.txt";

        public static string MailFolderPath = "";
        public static string LogFolderPath = "";
        public static string MailBoxesFile = "";
        public static string SearchFoldersFile = "";
        public static string SearchFieldsFile = "";
        public static string SearchFoldersPath = "";
        public static string RssPath = "";
        public static string NotesPath = "";

        public static string ArchiveAttName = @"Archive.zip";

        public static string TempPath = @"";
        public static string TempOpenMailPath = @"";
        public static string TempNewMailPath = @"";
        public static string TempMailPath = @"";

        public static string myMailBoxName = @"";

        public static string Path_Dialog_Open_Folder = @"c:\";
        public static string Path_Dialog_Open_Files = @"c:\";
        public static string Path_Dialog_Save_Files = @"c:\";
        public static string Path_Dialog_Save_Attachments = @"c:\";

        /// <summary>
        /// The SendTo folder of the current user's roaming profile; SendToLinkFileName is the name
        /// used for the entry there.
        /// </summary>
        static string SendToLinkPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Microsoft\Windows\SendTo\";
        static string SendToLinkFileName = "По почте DioPost";

        /// <summary>
        /// Value 1 is the Win32 HWND_BOTTOM handle for SetWindowPos, placing a window at the bottom
        /// of the z-order.
        /// </summary>
        private static readonly IntPtr HWND_BOTTOM = new IntPtr(1);
        /// <summary>
        /// Created unsignalled, so a waiter blocks until Set is called. Each Set releases exactly
        /// one waiter and then resets automatically.
        /// </summary>
        private static AutoResetEvent main_StartWaitEvent = new AutoResetEvent(false);
    }
}
