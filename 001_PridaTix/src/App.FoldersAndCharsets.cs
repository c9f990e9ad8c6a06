/*
 * Static helpers on the WPF App class that other parts of the mail client call directly; they keep
 * no state of their own beyond shared static settings such as DataPath, ProfilePath, AppPathData,
 * DebugMode, canTopInfo and InfoClicked. The header decoders find encoded words in a string,
 * gather consecutive base64 payloads before decoding, and hand quoted-printable words to a
 * matching helper. setConfig and getConfig read and write one XML file in either the program data
 * folder or the current profile folder. The folder routines recurse into subfolders and refuse to
 * delete AppPathData. Most failures are swallowed, passed to DebugMsg when DebugMode is set, and
 * turned into a neutral return value.
 */
namespace PridaTix {
    using HtmlAgilityPack;
    using WdSaveFormat = Microsoft.Office.Interop.Word.WdSaveFormat;
    using WdAlertLevel = Microsoft.Office.Interop.Word.WdAlertLevel;
    using Microsoft.VisualBasic;
    using Microsoft.Win32;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Management;
    using System.Net.Mail;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Runtime.Versioning;
    using System.Security.Cryptography.X509Certificates;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Interop;
    using System.Windows.Threading;
    using System.Xml.Linq;
    using Telerik.Windows.Controls;


    public partial class App : System.Windows.Application {

        /// <summary>
        /// Decodes koi8-r encoded words found anywhere in the string, case-insensitively, for both
        /// the hyphen and underscore spellings. When no marker is present the input comes back
        /// unchanged. Once a marker is found, only the decoded words make up the result: text
        /// before, between and after the words is not copied. Any exception, such as malformed
        /// base64, returns the original source.
        /// </summary>
        public static string Koi8ToWin(string source) {
            try {
                string str = source;
                string koi8ToWin = str;
                // Base64 payloads collect here so that several consecutive B words can be decoded
                // as one byte sequence rather than one at a time.
                string pending = "";
                // Reset the output only after a marker is confirmed, so that plain input survives
                // through the final return.
                if ((str.ToLower().IndexOf("=?koi8-r", 0) >= 0) || (str.ToLower().IndexOf("=?koi8_r", 0) >= 0)) {
                    koi8ToWin = "";
                    while ((str.ToLower().IndexOf("=?koi8-r", 0) >= 0) || (str.ToLower().IndexOf("=?koi8_r", 0) >= 0)) {
                        // The hyphen spelling is searched first, so if both spellings occur, the
                        // hyphen one wins even when the underscore one comes earlier in the
                        // string.
                        int index = str.ToLower().IndexOf("=?koi8-r", 0);
                        if (index < 0) {
                            index = str.ToLower().IndexOf("=?koi8_r", 0);
                        }
                        // The marker is 8 characters long, "?B?" or "?Q?" sits at
                        // index+8..index+10, and the payload starts at index+11. Searching for the
                        // closing "?=" from index+12 skips the "?" of that tag. For a word at
                        // index 0 with a 4-character payload, the payload spans 11..14 and num is
                        // 15.
                        int num = str.ToLower().IndexOf("?=", index + 12);
                        if (num > index) {
                            // For a B word, the pending buffer is decoded first only if it ends in
                            // "=" padding, because padded base64 cannot be extended. An unpadded
                            // buffer is simply joined with the next payload.
                            if (str.Substring(index + 8, 3).ToUpper() == "?B?") {
                                if ((pending.Length > 0) && (pending.Substring(pending.Length - 1) == "=")) {
                                    koi8ToWin = koi8ToWin + Encoding.GetEncoding("koi8-r").GetString(Convert.FromBase64String(pending));
                                    pending = "";
                                }
                                // The payload length is num minus its start: with index 0 and num
                                // 15, this is Substring(11, 4).
                                pending = pending + str.Substring(index + 11, num - (index + 11));
                            } else if (str.Substring(index + 8, 3).ToUpper() == "?Q?") {
                                // A Q word breaks any base64 run, so pending is flushed before the
                                // whole word, including "=?" and "?=", is handed to
                                // Koi8FromQuotedPrintable. A tag other than B or Q is skipped
                                // without output.
                                if (pending.Length > 0) {
                                    koi8ToWin = koi8ToWin + Encoding.GetEncoding("koi8-r").GetString(Convert.FromBase64String(pending));
                                    pending = "";
                                }
                                koi8ToWin = koi8ToWin + Koi8FromQuotedPrintable(str.Substring(index, (num + 2) - index));
                            }
                            // Continue scanning after the closing "?=", which drops everything up
                            // to and including this word from str.
                            str = str.Substring(num + 2);
                        } else {
                            // A marker without a closing "?=" ends decoding. Whatever base64 is
                            // still pending is flushed, and the rest of the string is discarded.
                            if (pending.Length > 0) {
                                koi8ToWin = koi8ToWin + Encoding.GetEncoding("koi8-r").GetString(Convert.FromBase64String(pending));
                            }
                            return koi8ToWin;
                        }
                    }
                }
                // Flush the last run of base64 payloads left when the loop runs out of markers.
                if (pending.Length > 0) {
                    koi8ToWin = koi8ToWin + Encoding.GetEncoding("koi8-r").GetString(Convert.FromBase64String(pending));
                }
                return koi8ToWin;
            } catch (Exception exception) {
                // Errors are reported only in DebugMode; the caller always gets the untouched
                // source back.
                if (DebugMode) {
                    DebugMsg("СОБЫТИЕ №33:   " + exception.Message);
                }
            }
            return source;
        }


        /// <summary>
        /// Relies on the Name that System.Net.Mail reports for an attachment created with empty
        /// content and this text as its name. Any exception gives an empty string rather than the
        /// input.
        /// </summary>
        public static string MimeFieldToStr(string inStringField) {
            try {
                return Attachment.CreateAttachmentFromString("", inStringField).Name;
            } catch {
            }
            return "";
        }


        /// <summary>
        /// The quoted-printable UTF-8 decoding is fully delegated to MimeFieldToStr, so it returns
        /// "" on failure instead of the input.
        /// </summary>
        public static string Utf8FromQuotedPrintable(string inString) {
            return MimeFieldToStr(inString);
        }


        /// <summary>
        /// Same scanning and base64 buffering as Koi8ToWin, with UTF-8 as the target encoding and
        /// Utf8FromQuotedPrintable for Q words. Plain text around the encoded words is likewise not
        /// kept, and any exception returns the source unchanged.
        /// </summary>
        public static string Utf8ToWin(string source) {
            try {
                string str = source;
                string result = str;
                string pending = "";
                // These markers are one character shorter than the koi8-r ones, so every offset
                // below is one smaller: the tag is at index+7 and the payload starts at index+10.
                if ((str.ToLower().IndexOf("=?utf-8", 0) >= 0) || (str.ToLower().IndexOf("=?utf_8", 0) >= 0)) {
                    result = "";
                    while ((str.ToLower().IndexOf("=?utf-8", 0) >= 0) || (str.ToLower().IndexOf("=?utf_8", 0) >= 0)) {
                        int index = str.ToLower().IndexOf("=?utf-8", 0);
                        if (index < 0) {
                            index = str.ToLower().IndexOf("=?utf_8", 0);
                        }
                        // The search starts at index+11, past the tag, so the "?" of "?B?" or
                        // "?Q?" cannot be taken for the closing delimiter.
                        int num = str.ToLower().IndexOf("?=", index + 11);
                        if (num > index) {
                            if (str.Substring(index + 7, 3).ToUpper() == "?B?") {
                                if ((pending.Length > 0) && (pending.Substring(pending.Length - 1) == "=")) {
                                    result = result + Encoding.GetEncoding("utf-8").GetString(Convert.FromBase64String(pending));
                                    pending = "";
                                }
                                // Joining unpadded chunks before decoding keeps a multi-byte UTF-8
                                // character whole when its bytes are split across two B words.
                                pending = pending + str.Substring(index + 10, num - (index + 10));
                            } else if (str.Substring(index + 7, 3).ToUpper() == "?Q?") {
                                if (pending.Length > 0) {
                                    result = result + Encoding.GetEncoding("utf-8").GetString(Convert.FromBase64String(pending));
                                    pending = "";
                                }
                                // The whole encoded word, delimiters included, is passed on, since
                                // MimeFieldToStr works on a complete encoded word.
                                result = result + Utf8FromQuotedPrintable(str.Substring(index, (num + 2) - index));
                            }
                            str = str.Substring(num + 2);
                        } else {
                            if (pending.Length > 0) {
                                result = result + Encoding.GetEncoding("utf-8").GetString(Convert.FromBase64String(pending));
                            }
                            return result;
                        }
                    }
                }
                if (pending.Length > 0) {
                    result = result + Encoding.GetEncoding("utf-8").GetString(Convert.FromBase64String(pending));
                }
                return result;
            } catch (Exception exception) {
                if (DebugMode) {
                    DebugMsg("СОБЫТИЕ №36:   " + exception.Message);
                }
            }
            return source;
        }


        /// <summary>
        /// Decodes a string that begins with a windows-1251 encoded word by stripping every
        /// encoded-word prefix and suffix and then turning each "=XX" hex escape into its
        /// windows-1251 character. Any other input is returned unchanged.
        /// </summary>
        public static string Windows1251FromQuotedPrintable(string inString) {
            string str = inString.ToLower();
            // str is already lower-cased, so the ignore-case option is redundant here. The
            // lower-cased copy is used only for these tests, while edits are made on the original
            // text.
            if (str.StartsWith("=?windows-1251?", StringComparison.OrdinalIgnoreCase) || str.StartsWith("=?windows_1251?", StringComparison.OrdinalIgnoreCase)) {
                string message = null;
                // Soft line breaks "=\n" are removed first, so they are not later read as hex
                // escapes. Underscores become spaces, as Q encoding writes a space that way.
                string input = inString.Replace("=\n", "").Replace("_", " ");
                if (str.IndexOf("?windows-1251?") >= 0) {
                    // Variants with two leading spaces are removed before those with one or none.
                    // Otherwise the shorter pattern would match inside the longer one and leave a
                    // stray space. Only the three listed letter cases of each prefix are removed.
                    input = input.Replace("  =?windows-1251?q?", "");
                    input = input.Replace("  =?windows-1251?Q?", "");
                    input = input.Replace("  =?WINDOWS-1251?Q?", "");
                    input = input.Replace(" =?windows-1251?q?", "");
                    input = input.Replace(" =?windows-1251?Q?", "");
                    input = input.Replace(" =?WINDOWS-1251?Q?", "");
                    input = input.Replace("=?windows-1251?q?", "");
                    input = input.Replace("=?windows-1251?Q?", "");
                    input = input.Replace("=?WINDOWS-1251?Q?", "");
                    input = input.Replace("  =?windows-1251?b?", "");
                    input = input.Replace("  =?windows-1251?B?", "");
                    input = input.Replace("  =?WINDOWS-1251?B?", "");
                    input = input.Replace(" =?windows-1251?b?", "");
                    input = input.Replace(" =?windows-1251?B?", "");
                    input = input.Replace(" =?WINDOWS-1251?B?", "");
                    input = input.Replace("=?windows-1251?b?", "");
                    input = input.Replace("=?windows-1251?B?", "");
                    input = input.Replace("=?WINDOWS-1251?B?", "");
                }
                if (str.IndexOf("?windows_1251?") >= 0) {
                    input = input.Replace("  =?windows_1251?q?", "");
                    input = input.Replace("  =?windows_1251?Q?", "");
                    input = input.Replace("  =?WINDOWS_1251?Q?", "");
                    input = input.Replace(" =?windows_1251?q?", "");
                    input = input.Replace(" =?windows_1251?Q?", "");
                    input = input.Replace(" =?WINDOWS_1251?Q?", "");
                    input = input.Replace("=?windows_1251?q?", "");
                    input = input.Replace("=?windows_1251?Q?", "");
                    input = input.Replace("=?WINDOWS_1251?Q?", "");
                    input = input.Replace("  =?windows_1251?b?", "");
                    input = input.Replace("  =?windows_1251?B?", "");
                    input = input.Replace("  =?WINDOWS_1251?B?", "");
                    input = input.Replace(" =?windows_1251?b?", "");
                    input = input.Replace(" =?windows_1251?B?", "");
                    input = input.Replace(" =?WINDOWS_1251?B?", "");
                    input = input.Replace("=?windows_1251?b?", "");
                    input = input.Replace("=?windows_1251?B?", "");
                    input = input.Replace("=?WINDOWS_1251?B?", "");
                }
                // Tabs become "/". All "?=" closers are dropped, so adjacent words join into one
                // run of text.
                input = input.Replace("\t", "/");
                input = input.Replace("?=", "");
                // Text of three characters or fewer is returned as it stands, without the hex
                // scan.
                if (input.Length > 3) {
                    message = "";
                    for (int i = 0; i < input.Length; i++) {
                        string text = input.Substring(i, 1);
                        // The check (i + 2) < input.Length ensures two characters follow the "=".
                        // An "=" in the last two positions is copied literally.
                        if (text.Equals("=") && ((i + 2) < input.Length)) {
                            string value = input.Substring(i + 1, 2);
                            // Both characters must be hex digits, A-F or 0-9. For example, "=4A" is
                            // read as byte 0x4A, decoded through windows-1251, and i moves past both
                            // digits. An "=" followed by anything else is kept as is.
                            if (Regex.Match(value.ToUpper(), "^[A-F0-9]+[A-F0-9]+$").Success) {
                                Encoding encoding = Encoding.GetEncoding("windows-1251");
                                message = message + encoding.GetString(new byte[] { Convert.ToByte(value, 0x10) });
                                i += 2;
                            } else {
                                message = message + text;
                            }
                        } else {
                            message = message + text;
                        }
                    }
                } else {
                    message = input;
                }
                // Final cleanup drops any remaining "?=" and every CR and LF, so the result is a
                // single line.
                return message.Replace("?=", "").Replace("?=", "").Replace("\r", "").Replace("\n", "").Replace("\r", "");
            }
            // Non-windows-1251 input passes through untouched.
            return inString;
        }


        /// <summary>
        /// Opens inPath in a hidden Word instance and saves it to outPath in a format chosen from
        /// outPath's extension. It returns true only when outPath exists afterwards. Nothing is
        /// done when WinWordExists is false or inPath is empty.
        /// </summary>
        public static bool CovertToWord(string inPath, string outPath) {
            bool flag = false;
            // Without Word the method returns false before touching COM.
            if (!WinWordExists) {
                return flag;
            }
            try {
                if (inPath.Length > 0) {
                    string str = "";
                    try {
                        // Substring(1) drops the first character of the extension. If
                        // ExtractFileExt fails, the extension stays empty and the default .doc
                        // format is used.
                        str = ExtractFileExt(outPath).Substring(1).ToLower();
                    } catch (Exception exception) {
                        if (DebugMode) {
                            DebugMsg("СОБЫТИЕ №37:   " + exception.Message);
                        }
                    }
                    object inFile = inPath;
                    object outFile = outPath;
                    object readOnly = false;
                    object visible = false;
                    object missing = Missing.Value;
                    object saveFormat = WdSaveFormat.wdFormatDocument;
                    // txt, rtf, html and mht pick their matching Word formats. Any other extension
                    // keeps wdFormatDocument.
                    if (str == "txt") {
                        saveFormat = WdSaveFormat.wdFormatText;
                    }
                    if (str == "rtf") {
                        saveFormat = WdSaveFormat.wdFormatRTF;
                    }
                    try {
                        if (str == "html") {
                            saveFormat = WdSaveFormat.wdFormatFilteredHTML;
                        }
                        if (str == "mht") {
                            saveFormat = WdSaveFormat.wdFormatWebArchive;
                        }
                    } catch {
                        if (str == "html") {
                            saveFormat = WdSaveFormat.wdFormatHTML;
                        }
                    }
                    object saveChanges = false;
                    // Alerts are turned off and the window is hidden so that opening and saving
                    // run without prompts or a visible Word window.
                    Microsoft.Office.Interop.Word.Application word = new Microsoft.Office.Interop.Word.Application();
                    try {
                    try {
                        word.DisplayAlerts = WdAlertLevel.wdAlertsNone;
                    } catch (Exception exception) {
                        if (DebugMode) {
                            DebugMsg("СОБЫТИЕ №38:   " + exception.Message);
                        }
                    }
                    word.ScreenUpdating = false;
                    word.Visible = false;
                    Microsoft.Office.Interop.Word.Documents documents = word.Documents;
                    object fileName = inFile;
                    // Arguments are positional. The third is ReadOnly (false) and the twelfth is
                    // Visible (false); the rest are left to Word's defaults through Missing.Value.
                    Microsoft.Office.Interop.Word._Document document = documents.Open(ref fileName, ref missing, ref readOnly, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref visible, ref missing, ref missing, ref missing, ref missing);
                    document.Activate();
                    object fileFormat = saveFormat;
                    // Only FileName and FileFormat are given, so Word overwrites outPath using the
                    // format chosen above.
                    document.SaveAs(ref outFile, ref fileFormat, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing);
                    } finally {
                    ((Microsoft.Office.Interop.Word._Application)word).Quit(ref saveChanges, ref missing, ref missing);
                    }
                    // Success is judged by the output file existing, not by the COM calls. Any
                    // exception before this point leaves flag false.
                    flag = SafeFileExists(outPath);
                }
                return flag;
            } catch (Exception exception) {
                if (DebugMode) {
                    DebugMsg("СОБЫТИЕ №39:   " + exception.Message);
                }
            }
            return flag;
        }


        /// <summary>
        /// Returns the text up to its first space, for example "mailhost 465" gives "mailhost".
        /// Text with no space, or with a space at position 0, comes back whole. A failure returns
        /// the input.
        /// </summary>
        public static string GetServer(string Text) {
            string str = Text;
            try {
                if (Text.Length > 0) {
                    int length = Text.Length;
                    // length starts as the whole string, so without a space Substring keeps
                    // everything.
                    if (Text.IndexOf(" ") >= 0) {
                        length = Text.IndexOf(" ");
                    }
                    // A leading space gives length 0, and the guard then keeps the original string
                    // rather than returning an empty one.
                    if (length > 0) {
                        str = str.Substring(0, length);
                    }
                }
            } catch (Exception exception) {
                if (DebugMode) {
                    DebugMsg("СОБЫТИЕ №40:   " + exception.Message);
                }
            }
            return str;
        }


        /// <summary>
        /// Deletes the files and subfolders of a folder. It then either deletes the folder itself
        /// (deletefolder true) or makes sure it exists (false). It returns false as soon as a
        /// protected file is met, and it never deletes AppPathData.
        /// </summary>
        public static bool EmptyFolder(string directoryInfo, bool deletefolder) {
            try {
                if (Directory.Exists(directoryInfo)) {
                    foreach (string str in Directory.GetFiles(directoryInfo)) {
                        try {
                            string name = ExtractFileNameWithoutExt(str).ToLower();
                            // Files whose base name is "listmsgrcv" or "fields", in any case and
                            // with any extension, are kept.
                            if ((name == "listmsgrcv") || (name == "fields")) {
                                continue;
                            }
                            // Paths are compared after lower-casing and stripping backslashes,
                            // slashes and spaces, so differences in separators and case do not
                            // matter. Meeting a file that isFileDioPostSystemFile flags, or any
                            // file lying directly in AppPathData, stops the whole method with
                            // false. Later files and subfolders are then left untouched.
                            if (isFileDioPostSystemFile(str) || (AddSlashPath(Path.GetDirectoryName(str.ToLower())).Replace(@"\", "").Replace("/", "").Replace(" ", "") == AddSlashPath(AppPathData).ToLower().Replace(@"\", "").Replace("/", "").Replace(" ", ""))) {
                                return false;
                            }
                            WaitForDeleteFile(str);
                        } catch (Exception exception) {
                            if (DebugMode) {
                                DebugMsg("СОБЫТИЕ №41:   " + exception.Message);
                            }
                        }
                    }
                    // Each subfolder is emptied and removed recursively. Its result is ignored, so
                    // one failing subfolder does not stop the others.
                    foreach (string subFolder in Directory.GetDirectories(directoryInfo)) {
                        try {
                            EmptyFolder(subFolder, true);
                        } catch (Exception exception) {
                            if (DebugMode) {
                                DebugMsg("СОБЫТИЕ №42:   " + exception.Message);
                            }
                        }
                    }
                }
                // A folder that does not exist counts as already deleted and returns true.
                if (deletefolder) {
                    if (Directory.Exists(directoryInfo)) {
                        try {
                            // The same normalised comparison as above keeps AppPathData itself
                            // from being deleted. A failed Directory.Delete is ignored and still
                            // returns true.
                            if (AddSlashPath(directoryInfo.ToLower()).Replace(@"\", "").Replace("/", "").Replace(" ", "") == AddSlashPath(AppPathData).ToLower().Replace(@"\", "").Replace("/", "").Replace(" ", "")) {
                                return false;
                            }
                            Directory.Delete(directoryInfo, true);
                        } catch {
                        }
                    }
                    return true;
                }
                // When the folder is kept, CreateDirectory also recreates a folder that was
                // missing. A failure here is reported in DebugMode but still returns true.
                try {
                    Directory.CreateDirectory(directoryInfo);
                    return true;
                } catch (Exception exception) {
                    if (DebugMode) {
                        DebugMsg("СОБЫТИЕ №44:   " + exception.Message);
                    }
                    return true;
                }
            } catch {
                return false;
            }
        }


        /// <summary>
        /// Returns true only when the key is none of the listed keys: Tab, Caps Lock (Capital),
        /// arrows, Alt, Ctrl, Shift, Enter, Escape, Home, End, Page Up and Page Down (Prior, Next),
        /// Print Screen (Snapshot), Scroll Lock, Pause, F1-F12 and the volume keys. Keys not
        /// listed, such as letters, digits, Back, Delete and Insert, give true.
        /// </summary>
        public static bool isModiferKey(KeyEventArgs e) {
            return (e.Key != Key.Tab) && (e.Key != Key.Capital) && (e.Key != Key.Left) && (e.Key != Key.LeftAlt) && (e.Key != Key.LeftCtrl)
                && (e.Key != Key.LeftShift) && (e.Key != Key.Return) && (e.Key != Key.Right) && (e.Key != Key.RightAlt) && (e.Key != Key.RightCtrl)
                && (e.Key != Key.RightShift) && (e.Key != Key.Down) && (e.Key != Key.Up) && (e.Key != Key.Escape)
                && (e.Key != Key.End) && (e.Key != Key.Home) && (e.Key != Key.Next) && (e.Key != Key.Prior)
                && (e.Key != Key.Snapshot) && (e.Key != Key.Scroll) && (e.Key != Key.Pause)
                && (e.Key != Key.F1) && (e.Key != Key.F2) && (e.Key != Key.F3) && (e.Key != Key.F4)
                && (e.Key != Key.F5) && (e.Key != Key.F6) && (e.Key != Key.F7) && (e.Key != Key.F8)
                && (e.Key != Key.F9) && (e.Key != Key.F10) && (e.Key != Key.F11) && (e.Key != Key.F12)
                && (e.Key != Key.VolumeDown) && (e.Key != Key.VolumeUp) && (e.Key != Key.VolumeMute);
        }


        /// <summary>
        /// Writes AttName = AttValue into every Config/Profile element of the settings file. The
        /// file is in ProfilePath when ConfigType is "profile" (any case) and in DataPath for any
        /// other value. The loop runs at most twice: after the first failure the file is backed up
        /// and deleted, then the write is tried again.
        /// </summary>
        public static bool setConfig(string ConfigType, string AttName, string AttValue) {
            bool flag = false;
            while (true) {
                // The path is recomputed on each pass of the loop, so a retry uses the current
                // ProfilePath or DataPath.
                string path = DataPath;
                if (ConfigType.ToLower() == "profile") {
                    path = ProfilePath;
                }
                // num records the last step reached, and the error message shows it as "N1-<num>"
                // so a failure can be traced to one step.
                int num = 1;
                try {
                    XDocument document = null;
                    if (!Directory.Exists(path)) {
                        Directory.CreateDirectory(path);
                    }
                    num = 2;
                    if (!Directory.Exists(path)) {
                        return false;
                    }
                    num = 3;
                    // Only the "global" type is created from scratch, with six default children,
                    // two of them taken from the current SplashScreen and AutoLogin values. A
                    // missing profile file makes the check at step 6 return false.
                    if ((ConfigType.ToLower() == "global") && !SafeFileExists(path + ConfigFileName)) {
                        num = 4;
                        XElement content = new XElement("Profile", new object[] { new XElement("Manual_Path_Profiles_Folder", ""), new XElement("Last_Login", ""), new XElement("SplashScreen", SplashScreen), new XElement("AutoLogin", AutoLogin), new XElement("AutoLogin_UserName", ""), new XElement("AutoLogin_Password", "") });
                        document = new XDocument(new object[] { new XElement("Config", content) });
                        num = 5;
                        document.Save(path + ConfigFileName);
                    }
                    num = 6;
                    if (!SafeFileExists(path + ConfigFileName)) {
                        return false;
                    }
                    num = 7;
                    // A corrupt file throws here, at step 7. That leads to the backup, the delete
                    // and the single retry below.
                    document = XDocument.Load(path + ConfigFileName);
                    num = 8;
                    IEnumerable<XElement> profiles = from c in document.Elements("Config").Elements("Profile") select c;
                    num = 9;
                    // Every Profile element receives the value, not just the first.
                    foreach (XElement element in profiles) {
                        try {
                            element.Element(AttName).Value = AttValue;
                        } catch {
                            num = 11;
                            // A missing child makes Element return null, so the Value assignment
                            // throws. The child is then added instead. An AttName that is not a
                            // valid XML name throws again here and falls to the outer catch.
                            element.Add(new XElement(AttName, AttValue));
                        }
                    }
                    num = 12;
                    document.Save(path + ConfigFileName);
                    num = 13;
                    return true;
                } catch (Exception exception) {
                    // The failing file is copied to ConfigFileName + ".backup", replacing any
                    // older backup, before it is deleted for the retry.
                    try {
                        if (SafeFileExists(path + ConfigFileName)) {
                            File.Copy(path + ConfigFileName, path + ConfigFileName + ".backup", true);
                        }
                    } catch {
                    }
                    WarningDialogue(string.Format("Ошибка N1-{0} доступа к файлу конфигурации профиля:\r\n{1}\r\n\r\n{2}\r\n{3} = {4}", new object[] { num, exception.Message, ConfigType, AttName, AttValue }));
                    try {
                        // flag marks that the retry has been used. A second failure, or a failed
                        // delete, ends with false instead of looping again.
                        if (!flag) {
                            flag = true;
                            DeleteFile(path + ConfigFileName);
                            continue;
                        }
                    } catch {
                    }
                    return false;
                }
            }
        }


        /// <summary>
        /// Returns the text of AttName from the settings file chosen as in setConfig, or "" when
        /// the file is missing.
        /// </summary>
        public static string getConfig(string ConfigType, string AttName) {
            string str = "";
            try {
                string path = DataPath;
                if (ConfigType.ToLower() == "profile") {
                    path = ProfilePath;
                }
                if (SafeFileExists(path + ConfigFileName)) {
                    // The loop keeps overwriting str, so with several Profile elements the value
                    // of the last one is returned.
                    foreach (XElement element in from c in XDocument.Load(path + ConfigFileName).Elements("Config").Elements("Profile") select c) {
                        str = element.Element(AttName).Value;
                    }
                }
            } catch {
                // A missing element or an unreadable file sets isOldProfileConfigVersion or
                // isOldConfigVersion according to the type. The value read before the failure, or
                // "", is still returned.
                if (ConfigType.ToLower() == "profile") {
                    isOldProfileConfigVersion = true;
                } else {
                    isOldConfigVersion = true;
                }
            }
            return str;
        }


        /// <summary>
        /// Null or empty input gives "". Otherwise the result is ToBase64 of the UTF-8 text, and
        /// any failure also gives "".
        /// </summary>
        public static string EncodeString(string InputString) {
            string base64 = "";
            try {
                if (!string.IsNullOrEmpty(InputString)) {
                    base64 = ToBase64(InputString, Encoding.UTF8);
                }
            } catch {
            }
            return base64;
        }


        /// <summary>
        /// Reverses EncodeString through FromBase64. Null, empty or undecodable input gives "".
        /// </summary>
        public static string DecodeString(string InputString) {
            string str = "";
            try {
                if (!string.IsNullOrEmpty(InputString)) {
                    str = FromBase64(InputString);
                }
            } catch {
            }
            return str;
        }


        /// <summary>
        /// A user counts as existing only when the name is non-empty, its folder under ProfilesPath
        /// exists, and that folder holds ConfigFileName. A null name throws.
        /// </summary>
        public static bool isUserExists(string userName) {
            return (((userName.Length > 0) && Directory.Exists(ProfilesPath + userName)) && SafeFileExists(ProfilesPath + userName + @"\" + ConfigFileName));
        }


        public static void Underconstruction() {
            InformDialogue("Внимание!", "Данная опция находится на этапе разработки!");
        }


        /// <summary>
        /// Reads the list file DeleteFileAfter, one path per line, and hands each existing path to
        /// isFileDeleted. This happens only when that list exists and DoEmptyTemp is set.
        /// </summary>
        public static bool DeleteTempFiles() {
            try {
                if (SafeFileExists(DeleteFileAfter) && DoEmptyTemp) {
                    bool flag = true;
                    // Every listed file is tried even after one fails, so a single locked file
                    // does not stop the rest from being removed.
                    foreach (string str in File.ReadAllLines(DeleteFileAfter)) {
                        if (SafeFileExists(str) && !isFileDeleted(str)) {
                            flag = false;
                        }
                    }
                    // The list itself goes to isFileDeleted only when all entries are gone. If any
                    // entry could not be deleted, the list is kept for a later call.
                    if (flag) {
                        return isFileDeleted(DeleteFileAfter);
                    }
                }
            } catch (Exception exception) {
                if (DebugMode) {
                    DebugMsg("СОБЫТИЕ №49:   " + exception.Message);
                }
            }
            // Every path other than the one above returns true, including a missing list and a
            // caught exception.
            return true;
        }


        /// <summary>
        /// Returns only a file name, not a path: the cleaned FilePart plus a three-digit counter,
        /// the first one not taken in PathPart. For example, "report" with report.001 present gives
        /// "report.002". PathPart is joined without a separator, so it must already end with one.
        /// After 999 the counter simply grows to four digits.
        /// </summary>
        public static string SetNumExt(string PathPart, string FilePart) {
            string filename = StringToFilename(FilePart);
            string path = "";
            string numberedName = "";
            try {
                int num = 0;
                // The do-while always tries at least ".001". On an exception, the last name tried
                // is returned.
                do {
                    num++;
                    numberedName = filename + "." + num.ToString("000");
                    path = PathPart + numberedName;
                }
                while (SafeFileExists(path));
            } catch (Exception exception) {
                if (DebugMode) {
                    DebugMsg("СОБЫТИЕ №50:   " + exception.Message);
                }
            }
            return numberedName;
        }


        /// <summary>
        /// Uses NewMailEncoding as the file encoding.
        /// </summary>
        public static bool TextToFile(string str, string filename) {
            return TextToFile(str, filename, NewMailEncoding);
        }


        /// <summary>
        /// Replaces the file with str in the given encoding. The result of myWriteAllText is
        /// returned. An empty or null filename, or any exception, gives false.
        /// </summary>
        public static bool TextToFile(string str, string filename, Encoding fileEncoding) {
            try {
                if (filename.Length == 0) {
                    return false;
                }
                // An existing file is removed first through WaitForDeleteFile, so the write does
                // not append to or merge with old content.
                if (SafeFileExists(filename)) {
                    WaitForDeleteFile(filename);
                }
                return myWriteAllText(filename, str, fileEncoding);
            } catch (Exception exception) {
                if (DebugMode) {
                    DebugMsg("СОБЫТИЕ №51:   " + exception.Message);
                }
            }
            return false;
        }


        /// <summary>
        /// Reads a file using the encoding reported by getFileEncoding. An empty name, a missing
        /// file or any error gives "".
        /// </summary>
        public static string TextFromFile(string filename) {
            try {
                if ((filename.Length > 0) && SafeFileExists(filename)) {
                    return TextFromFile(filename, getFileEncoding(filename));
                }
            } catch (Exception exception) {
                if (DebugMode) {
                    DebugMsg("СОБЫТИЕ №52:   " + exception.Message);
                }
            }
            return "";
        }


        /// <summary>
        /// Reads the whole file. If the direct read fails, the file is copied to a numbered sibling
        /// from SetNumNameFile, read from that copy, and the copy is deleted. If that also fails,
        /// the result is "".
        /// </summary>
        public static string TextFromFile(string filename, Encoding fileEncoding) {
            string str = "";
            if (SafeFileExists(filename)) {
                try {
                    using (StreamReader reader = new StreamReader(filename, fileEncoding)) {
                    str = reader.ReadToEnd();
                    reader.Dispose();
                    }
                } catch {
                    try {
                        // The copy goes in the same folder as the original, under a numbered name,
                        // so it does not overwrite an existing file.
                        string directoryName = Path.GetDirectoryName(filename) + @"\";
                        string fileName = ExtractFileName(filename);
                        string copyPath = AddSlashPath(directoryName) + SetNumNameFile(directoryName, fileName);
                        File.Copy(filename, copyPath, true);
                        using (StreamReader copyReader = new StreamReader(copyPath, fileEncoding)) {
                        str = copyReader.ReadToEnd();
                        copyReader.Close();
                        copyReader.Dispose();
                        }
                        // The temporary copy is removed after reading, so repeated failures do not
                        // leave copies behind.
                        WaitForDeleteFile(copyPath);
                    } catch {
                        return "";
                    }
                }
            }
            return str;
        }


        /// <summary>
        /// Repeatedly strips CR and LF from both ends and then trims whitespace until the string
        /// stops changing, then applies UnprintableRemove. For example, " \r\nabc\r\n " becomes
        /// "abc" on the first pass, and the second pass confirms that nothing else changes.
        /// </summary>
        public static string RemoveEndLineBreaks(string intext) {
            string str = intext;
            try {
                // intext is reused to hold the previous pass, so the loop stops on the first pass
                // that changes nothing.
                do {
                    intext = str;
                    str = RemoveSpaces(str.Trim(new char[] { '\r', '\n' }));
                }
                while (str != intext);
            } catch {
            }
            return UnprintableRemove(str);
        }


        /// <summary>
        /// Decides whether a MIME part should be listed as a separate file. It returns true when
        /// the part's Content-Disposition type contains "attachment", or when no element in
        /// HtmlBody has a src whose file name equals filename. It returns false when the HTML
        /// refers to the file or cannot be parsed.
        /// </summary>
        public static bool NotFileInHtml(DP_Email.Net.MIME.MIME_Entity entity, string HtmlBody, string filename) {
            try {
                // entity may be null. A null entity, disposition or type just moves on to the HTML
                // check.
                if ((((entity != null) && (entity.ContentDisposition != null)) && (entity.ContentDisposition.DispositionType != null)) && (entity.ContentDisposition.DispositionType.ToLower().IndexOf("attachment") >= 0)) {
                    return true;
                }
            } catch {
            }
            try {
                HtmlDocument document = new HtmlDocument();
                document.LoadHtml(HtmlBody);
                // The match is exact and case-sensitive, against the file-name part of each src
                // attribute value.
                foreach (HtmlNode node in document.DocumentNode.Descendants()) {
                    if (node.Attributes.Contains("src") && (ExtractFileName(node.Attributes["src"].Value) == filename)) {
                        return false;
                    }
                }
                return true;
            } catch {
                return false;
            }
        }


        /// <summary>
        /// Opens the input dialog with an empty default value.
        /// </summary>
        public static string InputDialogue(string msgTitle, string msgText) {
            return InputDialogue(msgTitle, msgText, "");
        }


        /// <summary>
        /// Shows dlgInput modally with the given title, prompt and prefilled text. It returns the
        /// typed text only when the dialog result is true. Cancel, close or any error gives "", not
        /// msgDefault.
        /// </summary>
        public static string InputDialogue(string msgTitle, string msgText, string msgDefault) {
            string inputText = "";
            try {
                dlgInput input = new dlgInput {
                    Title = msgTitle,
                    Message = { Text = msgText },
                    InputText = { Text = msgDefault }
                };
                PlaySound("dialogue");
                // canTopInfo is cleared while the modal dialog is open and set back once
                // ShowDialog returns.
                canTopInfo = false;
                bool? nullable = input.ShowDialog();
                canTopInfo = true;
                bool? dialogResult = nullable;
                bool flag = true;
                // A nullable result of true is the only accepted case; null and false both leave
                // inputText empty.
                if ((dialogResult.GetValueOrDefault() == flag) && dialogResult.HasValue) {
                    inputText = input.InputText.Text;
                }
                try {
                    input.Close();
                } catch (Exception exception) {
                    if (DebugMode) {
                        DebugMsg("СОБЫТИЕ №54:   " + exception.Message);
                    }
                }
            } catch (Exception exception) {
                if (DebugMode) {
                    DebugMsg("СОБЫТИЕ №55:   " + exception.Message);
                }
            }
            return inputText;
        }


        /// <summary>
        /// Copies the folder without status messages.
        /// </summary>
        public static bool CopyFolder(string sourceFolder, string destFolder) {
            return CopyFolder(sourceFolder, destFolder, false);
        }


        /// <summary>
        /// Copies every file and subfolder of sourceFolder into destFolder, overwriting existing
        /// files. It returns false on the first failure or when the user cancels. Files copied
        /// before that point stay in place.
        /// </summary>
        public static bool CopyFolder(string sourceFolder, string destFolder, bool ShowStatus) {
            bool flag = true;
            try {
                // DoEvents lets the window process input between copies, which is how a click can
                // set InfoClicked during a long copy.
                System.Windows.Forms.Application.DoEvents();
            } catch {
            }
            try {
                if (!Directory.Exists(destFolder)) {
                    Directory.CreateDirectory(destFolder);
                }
                foreach (string str in Directory.GetFiles(sourceFolder)) {
                    try {
                        // Each click is handled once: InfoClicked is reset before asking whether
                        // to stop, and answering yes ends the copy with false.
                        if (InfoClicked) {
                            InfoClicked = false;
                            if (ConfirmDialogue("Вы уверены?", "Вы хотите прервать процесс?")) {
                                return false;
                            }
                        }
                        string fileName = Path.GetFileName(str);
                        string destFileName = Path.Combine(destFolder, fileName);
                        if (ShowStatus) {
                            Inform("Идёт копирование файлов:", fileName);
                        }
                        // The third argument is true, so an existing file of the same name is
                        // overwritten.
                        File.Copy(str, destFileName, true);
                        try {
                            System.Windows.Forms.Application.DoEvents();
                        } catch {
                        }
                    } catch (Exception exception) {
                        // On a failed file, the status display is hidden and the whole copy stops
                        // with false. A warning is shown only when ShowStatus is set.
                        InformHide();
                        if (ShowStatus) {
                            // The drive root of the source file is put into the exception text in
                            // place of the fixed phrase ending in a full stop.
                            WarningDialogue(exception.Message.Replace(" диске.", " диске " + Path.GetPathRoot(str)));
                        }
                        return false;
                    }
                }
                // Subfolders are copied recursively. The first one that fails, or throws, stops
                // the rest.
                foreach (string subFolder in Directory.GetDirectories(sourceFolder)) {
                    try {
                        string directoryName = Path.GetFileName(subFolder);
                        string target = Path.Combine(destFolder, directoryName);
                        flag = CopyFolder(subFolder, target, ShowStatus);
                        if (!flag) {
                            return false;
                        }
                    } catch {
                        return false;
                    }
                }
            } catch (Exception exception) {
                if (DebugMode) {
                    DebugMsg("СОБЫТИЕ №56:   " + exception.Message);
                }
                return false;
            }
            return flag;
        }


        /// <summary>
        /// Moves every file and subfolder of sourceFolder into destFolder and then deletes
        /// sourceFolder. A missing source, or a file that can be neither moved nor copied, gives
        /// false.
        /// </summary>
        public static bool MoveFolder(string sourceFolder, string destFolder) {
            try {
                System.Windows.Forms.Application.DoEvents();
            } catch {
            }
            try {
                if (!Directory.Exists(sourceFolder)) {
                    return false;
                }
                if (!Directory.Exists(destFolder)) {
                    Directory.CreateDirectory(destFolder);
                }
                // Files are moved one at a time; any failure that escapes the fallback goes to the
                // outer catch and returns false.
                foreach (string str in Directory.GetFiles(sourceFolder)) {
                    string fileName = Path.GetFileName(str);
                    string destFileName = Path.Combine(destFolder, fileName);
                    try {
                        // File.Move fails when the destination already exists. The fallback copies
                        // with overwrite and then deletes the source through WaitForDeleteFile.
                        File.Move(str, destFileName);
                    } catch {
                        File.Copy(str, destFileName, true);
                        WaitForDeleteFile(str);
                    }
                }
                bool flag = true;
                // All subfolders are tried even after one fails; flag only remembers that some
                // move failed.
                foreach (string subFolder in Directory.GetDirectories(sourceFolder)) {
                    string directoryName = Path.GetFileName(subFolder);
                    string destinationDir = Path.Combine(destFolder, directoryName);
                    if (!MoveFolder(subFolder, destinationDir)) {
                        flag = false;
                    }
                    try {
                        // The recursive call has normally already removed the subfolder, so a
                        // failure here is only reported in DebugMode.
                        Directory.Delete(subFolder, true);
                    } catch (Exception exception) {
                        if (DebugMode) {
                            DebugMsg("СОБЫТИЕ №57:   " + exception.Message);
                        }
                    }
                }
                try {
                    Directory.Delete(sourceFolder, true);
                } catch (Exception exception) {
                    if (DebugMode) {
                        DebugMsg("СОБЫТИЕ №58:   " + exception.Message);
                    }
                }
                // When the source is gone, the result depends only on whether every subfolder
                // moved.
                if (!Directory.Exists(sourceFolder)) {
                    return flag;
                }
                // If the source still exists, the move counts as done only when every subfolder
                // moved, no files remain, and at most one subfolder is left.
                return ((flag && (Directory.GetFiles(sourceFolder).Count<string>() == 0)) && (Directory.GetDirectories(sourceFolder).Count<string>() <= 1));
            } catch {
                return false;
            }
        }


        /// <summary>
        /// Adds a trailing backslash unless the string is empty or already ends with one. A
        /// trailing "/" is not recognised, so "C:/x/" becomes "C:/x/\". A null argument throws.
        /// </summary>
        public static string AddSlashPath(string directory) {
            string str = directory;
            if ((directory.Length > 0) && (directory.Substring(directory.Length - 1, 1) != @"\")) {
                str = directory + @"\";
            }
            return str;
        }


        /// <summary>
        /// Returns the parent of a directory with a trailing backslash, for example "C:\a\b" or
        /// "C:\a\b\" gives "C:\a\". An empty string comes back empty.
        /// </summary>
        public static string getParentFolder(string directory) {
            string str = AddSlashPath(directory);
            if (directory.Length == 0) {
                return str;
            }
            // The first GetParent on the slashed path only strips the trailing separator and gives
            // "C:\a\b". The second call climbs to "C:\a".
            str = Directory.GetParent(Directory.GetParent(str).ToString()).ToString();
            return AddSlashPath(str);
        }


        /// <summary>
        /// The final Trim removes every leading and trailing whitespace character, not just spaces,
        /// so tabs and line breaks at the ends go too.
        /// </summary>
        public static string RemoveSpaces(string str) {
            char[] trimChars = new char[] { ' ' };
            return str.TrimStart(trimChars).TrimEnd(trimChars).Trim();
        }


        /// <summary>
        /// chr is trimmed before whitespace, so a character hidden behind whitespace survives. For
        /// example, RemoveChar("-a- ", '-') gives "a-".
        /// </summary>
        public static string RemoveChar(string str, char chr) {
            char[] trimChars = new char[] { chr };
            return str.TrimStart(trimChars).TrimEnd(trimChars).Trim();
        }


        /// <summary>
        /// Collapses each run of spaces into one. A single Replace pass only halves a run, so four
        /// spaces become two and then one. Tabs are not touched.
        /// </summary>
        public static string RemoveSpacesSequence(string str) {
            string input = str;
            // The do-while makes at least one pass even when no double space exists.
            do {
                input = input.Replace("  ", " ");
            }
            while (input.IndexOf("  ") >= 0);
            return input;
        }


        /// <summary>
        /// Only backslashes are trimmed from the ends, and then whitespace. Forward slashes stay.
        /// </summary>
        public static string RemoveSlashes(string str) {
            char[] trimChars = new char[] { '\\' };
            return str.TrimStart(trimChars).TrimEnd(trimChars).Trim();
        }


        /// <summary>
        /// CRLF is replaced first so that the pair gives one replacement rather than two. For
        /// example, "a\r\nb\rc" with " " gives "a b c". The regex then replaces form feeds, and the
        /// result is trimmed of whitespace at both ends.
        /// </summary>
        public static string ReplaceLineBreaks(string lines, string replacement) {
            return RemoveSpaces(Regex.Replace(lines.Replace("\r\n", replacement).Replace("\r", replacement).Replace("\n", replacement), @"[\f\n]", replacement));
        }


        /// <summary>
        /// Calls the two-argument overload with false.
        /// </summary>
        public static string StringsToString(string[] strings) {
            return StringsToString(strings, false);
        }


        /// <summary>
        /// Joins the addresses that StrToEmails finds, then removes every "&lt;", "&gt;" and space
        /// from the joined text.
        /// </summary>
        public static string StringsToEmails(string value) {
            return StringsToString(StrToEmails(value)).Replace(">", "").Replace("<", "").Replace(" ", "");
        }
    }
}
