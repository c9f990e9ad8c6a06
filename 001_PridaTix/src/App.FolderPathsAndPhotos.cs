/*
 * Static helpers on the application class that the rest of the client calls for mail housekeeping.
 * The spam blacklist is a single space-separated string (AntiSpamBlackList): the add, remove and
 * lookup methods normalize each address and then use plain substring searches on that shared
 * string. Mailbox folder paths come from getMailFolderPath, which calls ReadFldPath to read the
 * mailbox's mailfolders.xml; when a folder entry is missing, ReadFldPath can append it, save the
 * file, create the directory and refresh the main form. The remaining methods format sizes and
 * message text, shrink JPEG/BMP photos into new files, rewrite cid image links in HTML, and edit
 * mail files in place. Almost every method catches its own exceptions, logs them only in
 * DebugMode, and returns a neutral value such as false or an empty string.
 */
namespace PridaTix
{
    using DP_Contacts;
    using DP_Email;
    using ElvaLia;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Windows;
    using System.Windows.Documents;
    using System.Windows.Interop;
    using System.Windows.Media.Imaging;
    using System.Xml.Linq;

    public partial class App : Application
    {
        /// <summary>
        /// Joins the parsed addresses with StringsToString, strips angle brackets and spaces,
        /// lowercases the result, and reports whether that whole string occurs anywhere inside the
        /// blacklist string; any exception gives false.
        /// </summary>
        public static bool canRemoveFromAntiSpam(string Address)
        {
            bool flag = false;
            try
            {
                string[] addresses = StrToEmails(Address);
                // Because the check is a substring search on the joined text, a single address is
                // found when it appears inside any listed entry.
                string str = StringsToString(addresses).Replace(">", "").Replace("<", "").Replace(" ", "").ToLower();
                flag = AntiSpamBlackList.IndexOf(str) >= 0;
                return flag;
            }
            catch (Exception exception)
            {
                if (DebugMode)
                {
                    DebugMsg("СОБЫТИЕ №167:   " + exception.Message);
                }
            }
            return flag;
        }

        public static bool AddToAntiSpam(string Addresses)
        {
            bool flag = false;
            try
            {
                string[] strArray = StrToEmails(Addresses);
                if (strArray.Count<string>() > 0)
                {
                    foreach (string str in strArray)
                    {
                        // Normalizes to the stored form, with no brackets or spaces and lowercase,
                        // so that later lookups compare like with like.
                        string str2 = str.Replace(">", "").Replace("<", "").Replace(" ", "").ToLower();
                        if ((str2.Length > 0) && (str2.ToLower() != "none"))
                        {
                            string str3 = "";
                            // The separating space is used only when the list already has content,
                            // so the first entry never starts with a space.
                            if (AntiSpamBlackList.Length > 0)
                            {
                                str3 = " ";
                            }
                            if ((myMailBoxes.IndexOf(str2) < 0) && (str2 != myMailBoxName.ToLower()))
                            {
                                if (AntiSpamBlackList.IndexOf(str2) < 0)
                                {
                                    AntiSpamBlackList = AntiSpamBlackList + str3 + str2;
                                    // Collapses a double space in case the list already ended with
                                    // a space.
                                    AntiSpamBlackList = AntiSpamBlackList.Replace("  ", " ");
                                }
                                flag = true;
                            }
                        }
                    }
                }
                return flag;
            }
            catch (Exception exception)
            {
                if (DebugMode)
                {
                    DebugMsg("СОБЫТИЕ №168:   " + exception.Message);
                }
            }
            return flag;
        }

        /// <summary>
        /// Deletes every occurrence of each normalized address from the blacklist string and then
        /// collapses the double space left behind. The replacement is textual, so the address text
        /// is also cut out of any longer entry that contains it.
        /// </summary>
        public static void RemoveFromAntiSpam(string Addresses)
        {
            try
            {
                string[] strArray = StrToEmails(Addresses);
                if (strArray.Count<string>() > 0)
                {
                    foreach (string str in strArray)
                    {
                        string str2 = str.Replace(">", "").Replace("<", "").Replace(" ", "").ToLower();
                        if (((str2.Length > 0) && (str2.ToLower() != "none")) && (AntiSpamBlackList.IndexOf(str2) >= 0))
                        {
                            AntiSpamBlackList = AntiSpamBlackList.Replace(str2, "").Replace("  ", " ");
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                if (DebugMode)
                {
                    DebugMsg("СОБЫТИЕ №169:   " + exception.Message);
                }
            }
        }

        /// <summary>
        /// Returns true as soon as one parsed address is on the blacklist. An address must contain
        /// "@" after its first character to count, so bare names and the literal "none" never
        /// match.
        /// </summary>
        public static bool IsItSpam(string Addresses)
        {
            try
            {
                string[] strArray = StrToEmails(Addresses);
                if (strArray.Count<string>() > 0)
                {
                    foreach (string str in strArray)
                    {
                        string str2 = str.Replace(">", "").Replace("<", "").Replace(" ", "").ToLower();
                        if (((str2.Length > 0) && (str2.IndexOf("@") > 0)) && ((str2.ToLower() != "none") && (AntiSpamBlackList.IndexOf(str2) >= 0)))
                        {
                            return true;
                        }
                    }
                }
                return false;
            }
            catch (Exception exception)
            {
                if (DebugMode)
                {
                    DebugMsg("СОБЫТИЕ №170:   " + exception.Message);
                }
            }
            return false;
        }

        /// <summary>
        /// True when word1 occurs in text and, if word2 is not empty, the first occurrence of word2
        /// comes after the first occurrence of word1. For example, "abc def" with "abc" and "def"
        /// gives 4 &gt; 0, so true; "def abc def" gives 0 &gt; 4, so false, even though a later
        /// "def" follows. The search is case-sensitive.
        /// </summary>
        public static bool FindPhrase(string text, string word1, string word2)
        {
            try
            {
                int index = text.IndexOf(word1);
                if (index >= 0)
                {
                    if (word2.Length > 0)
                    {
                        return (text.IndexOf(word2) > index);
                    }
                    return true;
                }
            }
            catch (Exception exception)
            {
                if (DebugMode)
                {
                    DebugMsg("СОБЫТИЕ №172:   " + exception.Message);
                }
            }
            return false;
        }

        /// <summary>
        /// Opens the scan-folders dialog unless all three sender lock flags are set.
        /// </summary>
        public static void ShowScanFolders()
        {
            if (!LockFSenderNew || !LockFSenderEdit || !LockFSenderDelete)
            {
                try
                {
                    dlgScanFolders folders = new dlgScanFolders();
                    folders.OpenScanFolders();
                    PlaySound("dialogue");
                    // canTopInfo is cleared while the modal dialog is open and restored after it
                    // closes, so other code can tell that a modal dialog is showing.
                    canTopInfo = false;
                    folders.ShowDialog();
                    canTopInfo = true;
                    try
                    {
                        folders.Close();
                    }
                    catch (Exception exception3)
                    {
                        if (DebugMode)
                        {
                            DebugMsg("СОБЫТИЕ №173:   " + exception3.Message);
                        }
                    }
                }
                catch (Exception exception1)
                {
                    if (DebugMode)
                    {
                        DebugMsg("СОБЫТИЕ №174:   " + exception1.Message);
                    }
                }
            }
        }

        public static void NotifyHide()
        {
        }

        /// <summary>
        /// Builds the transport log path from LogFolderPath, a "transp (" prefix and today's date
        /// as formatted by DateToStr, so a new log file starts each day. Returns an empty string if
        /// building the path throws.
        /// </summary>
        public static string LogTransportPath()
        {
            try
            {
                return (LogFolderPath + "transp (" + DateToStr(DateTime.Now) + ").log");
            }
            catch (Exception exception)
            {
                if (DebugMode)
                {
                    DebugMsg("СОБЫТИЕ №175:   " + exception.Message);
                }
            }
            return "";
        }

        /// <summary>
        /// Produces a read status that begins with "true" or "false" and keeps any "_crypt" or
        /// "_sign" tail from OldStatus, with "_crypt" checked first. For example, OldStatus
        /// "false_crypt" and NewStatus "True" give "true_crypt". When OldStatus is empty, NewStatus
        /// is returned unchanged and not normalized.
        /// </summary>
        public static string ChangeReadStatus(string OldStatus, string NewStatus)
        {
            string str = "";
            // Any NewStatus that contains "true" in any case counts as read; everything else
            // becomes "false".
            if (NewStatus.ToLower().IndexOf("true") >= 0)
            {
                str = "true";
            }
            else
            {
                str = "false";
            }
            string str2 = NewStatus;
            try
            {
                string str3 = "";
                if (OldStatus.Length > 0)
                {
                    if (OldStatus.ToLower().IndexOf("_crypt") >= 0)
                    {
                        str3 = OldStatus.Substring(OldStatus.ToLower().IndexOf("_crypt"));
                    }
                    else if (OldStatus.ToLower().IndexOf("_sign") >= 0)
                    {
                        str3 = OldStatus.Substring(OldStatus.ToLower().IndexOf("_sign"));
                    }
                    str2 = str + str3;
                }
            }
            catch (Exception exception)
            {
                if (DebugMode)
                {
                    DebugMsg("СОБЫТИЕ №177:   " + exception.Message);
                }
            }
            return str2;
        }

        public static string ListToString(List<string> liststring)
        {
            return ListToString(liststring, Environment.NewLine, 0);
        }

        /// <summary>
        /// Joins the items with sep and stops after maxCount items when maxCount is positive; 0
        /// means no limit. For example, ["a","b","c"] with "," and 2 gives "a,b" before
        /// RemoveEndLineBreaks is applied. An empty list gives an empty string.
        /// </summary>
        public static string ListToString(List<string> liststring, string sep, int maxCount = 0)
        {
            StringBuilder builder = new StringBuilder("");
            int num = 0;
            foreach (string str in liststring)
            {
                num++;
                if (num > 1)
                {
                    builder.Append(sep);
                }
                builder.Append(str);
                if ((maxCount > 0) && (num >= maxCount))
                {
                    break;
                }
            }
            return RemoveEndLineBreaks(builder.ToString());
        }

        public static string getMailFolderPath(string fldName, string MailBoxName)
        {
            return getMailFolderPath(fldName, MailBoxName, true);
        }

        /// <summary>
        /// Resolves the folder directory for a folder type inside a mailbox. The default location
        /// is MailFolderPath\MailBoxName\fldName, and mailfolders.xml may override it. An empty
        /// mailbox name or a "virtual" folder type has no directory and returns an empty string.
        /// </summary>
        public static string getMailFolderPath(string fldName, string MailBoxName, bool canCreate)
        {
            if ((MailBoxName == "") || (fldName.ToLower() == "virtual"))
            {
                return "";
            }
            // A folder type that names an .xml file must be a bare file name; any drive, backslash
            // or slash makes the method return an empty string before any path is built.
            if (fldName.ToLower().IndexOf(".xml") >= 0)
            {
                if ((fldName.IndexOf(":") >= 0) || (fldName.IndexOf(@"\") >= 0))
                {
                    return "";
                }
                if (fldName.IndexOf("/") >= 0)
                {
                    return "";
                }
            }
            string defres = MailFolderPath + MailBoxName + @"\" + fldName;
            return AddSlashPath(ReadFldPath(MailFolderPath + MailBoxName + @"\mailfolders.xml", fldName, defres, canCreate));
        }

        /// <summary>
        /// Looks up the fEvent entries equal to fldtype in the folders XML and returns the
        /// directory to use, falling back to defres. When canCreate is true, it creates missing
        /// directories and appends a missing entry to the XML. If the XML file does not exist,
        /// defres is returned and no directory is created.
        /// </summary>
        public static string ReadFldPath(string fldxml, string fldtype, string defres, bool canCreate)
        {
            string dsFolderPath = defres;
            bool flag = false;
            try
            {
                // Same bare-file-name rule as getMailFolderPath, repeated because ReadFldPath can
                // be called directly.
                if (fldtype.ToLower().IndexOf(".xml") >= 0)
                {
                    if ((fldtype.IndexOf(":") >= 0) || (fldtype.IndexOf(@"\") >= 0))
                    {
                        return "";
                    }
                    if (fldtype.IndexOf("/") >= 0)
                    {
                        return "";
                    }
                }
                if (SafeFileExists(fldxml))
                {
                    try
                    {
                        XDocument doc = XDocument.Load(fldxml);

                        // If several entries share this fEvent, each one sets the flag and a later
                        // external path overrides an earlier one. A missing child element throws,
                        // and the exception is logged as event 178.
                        foreach (XElement folder in from folder in doc.Elements("folders").Elements<XElement>("folder")
                                                    where folder.Element("fEvent").Value == fldtype
                                                    select folder)
                        {
                            // An external path is used only when ks23 is false, the mode is "1"
                            // and the path is not empty; otherwise the default path stays.
                            if (!ks23 && (folder.Element("fExternalMode").Value == "1"))
                            {
                                if (folder.Element("fExternalPath").Value.Length > 0)
                                {
                                    dsFolderPath = folder.Element("fExternalPath").Value;
                                }
                            }

                            flag = true;
                        }

                        // A new entry is added only when no entry matched. It gets internal mode
                        // and an empty external path, so its data lives at defres, and the main
                        // form reloads its folder tree to show it.
                        if (!flag && canCreate)
                        {
                            string str = fldtype;
                            string str2 = "pack://application:,,,/Images/PridaTix/folder.png";
                            // The "failure" type gets a fixed display name and its own icon; every
                            // other type shows its type string as the name with the generic folder
                            // icon.
                            if (fldtype.ToLower() == "failure")
                            {
                                str = "Отбракованные";
                                str2 = "pack://application:,,,/Images/PridaTix/failure.png";
                            }

                            XElement content = new XElement("folder",
                                new XComment("Название родительской папки"),
                                    new XElement("fParent", ""),
                                new XComment("Название папки"),
                                    new XElement("fName", str),
                                new XComment("Назначение папки"),
                                    new XElement("fEvent", fldtype),
                                new XComment("Пиктограмма"),
                                    new XElement("fPicture", str2),
                                new XComment("Показать вложенные папки"),
                                    new XElement("fExpand", "true"),
                                new XComment("Место расположения файлов данных папки"),
                                    new XElement("fExternalMode", "0"),
                                new XComment("Фиксированный путь для файлов данных папки"),
                                    new XElement("fExternalPath", ""),
                                new XComment("Почтовый ящик"),
                                    new XElement("fMailBox", ""));

                            doc.Element("folders").Add(content);
                            doc.Save(fldxml);
                            if (!Directory.Exists(dsFolderPath))
                            {
                                Directory.CreateDirectory(dsFolderPath);
                            }
                            // The flag stays false after an entry is created, so the directory
                            // check below is skipped and defres is returned through the final
                            // return.
                            mainform.UpdateFolders(true);
                        }
                    }
                    catch (Exception exception1)
                    {
                        if (DebugMode)
                        {
                            DebugMsg("СОБЫТИЕ №178:   " + exception1.Message + "\r\nfldxml=" + fldxml + "\r\nfldtype=" + fldtype + "\r\ndefres=" + defres);
                        }
                    }
                }

                // Runs only for an entry that already existed and a path that is not all spaces.
                if (flag && (dsFolderPath.Replace(" ", "").Length > 0))
                {
                    if (!Directory.Exists(dsFolderPath))
                    {
                        if (canCreate)
                        {
                            Directory.CreateDirectory(dsFolderPath);
                            if (!Directory.Exists(dsFolderPath))
                            {
                                // If the configured path still does not exist after creation and
                                // names a drive letter whose root is absent, the path falls back
                                // to defres and that directory is created instead. A path shorter
                                // than two characters makes Substring throw, which is logged as
                                // event 179, and the unchanged path is returned.
                                if ((dsFolderPath.Substring(1, 1) == ":") && !Directory.Exists(dsFolderPath.Substring(0, 2)))
                                {
                                    dsFolderPath = defres;
                                }
                                if (!Directory.Exists(dsFolderPath))
                                {
                                    Directory.CreateDirectory(dsFolderPath);
                                }
                            }
                        }

                    }

                    return dsFolderPath;
                }
            }
            catch (Exception exception2)
            {
                if (DebugMode)
                {
                    DebugMsg("СОБЫТИЕ №179:   " + exception2.Message + "\r\nfldxml=" + fldxml + "\r\nfldtype=" + fldtype + "\r\ndefres=" + defres);
                }
            }

            return dsFolderPath;
        }

        /// <summary>
        /// Shows the warning dialog with the default title and a 640 × 300 size.
        /// </summary>
        public static void WarningDialogue(string msgText)
        {
            WarningDialogue("Внимание!", msgText, 640, 300);
        }

        /// <summary>
        /// Shows a modal warning dialog with a warning icon and the text as one paragraph. A zero
        /// or negative size keeps the dialog's designed size. If building or showing the dialog
        /// throws, the text falls back to a plain Msg box.
        /// </summary>
        public static void WarningDialogue(string msgTitle, string msgText, int dlgWidth = 640, int dlgHeight = 300)
        {
            try
            {
                // Hides any open information popup first, so it does not sit over the modal
                // dialog.
                InformHide();
                dlgInform forms = new dlgInform();
                if (dlgWidth > 0)
                {
                    forms.Width = dlgWidth;
                }
                if (dlgHeight > 0)
                {
                    forms.Height = dlgHeight;
                }
                forms.dlgLogo.Source = new BitmapImage(new System.Uri("/graphics/dlgWarning.png", UriKind.Relative));
                forms.Title = msgTitle;
                FlowDocument document = new FlowDocument();
                document.Blocks.Add(new Paragraph(new Run(msgText)));
                forms.Message.Document = document;
                PlaySound("dialogue");
                canTopInfo = false;
                forms.ShowDialog();
                canTopInfo = true;
                try
                {
                    forms.Close();
                }
                catch (Exception exception1)
                {
                    if (DebugMode)
                    {
                        DebugMsg("СОБЫТИЕ №180:   " + exception1.Message);
                    }
                }
            }
            catch
            {
                Msg(msgText, "");
            }
        }

        /// <summary>
        /// Keeps only the digits of Size, splits them into groups of three from the right (steps of
        /// 1000, not 1024), and labels the groups bytes, KB, MB and GB. For example, "1 234 567"
        /// becomes "1234567", then " 1 Мб 234 Кб 567 байт", and finally "1 Мб 234 Кб 567 байт".
        /// Input with no digits gives "0 байт". Any digits beyond twelve stay in the GB group.
        /// </summary>
        public static string SizeToFSize(string Size)
        {
            string str = "";
            try
            {
                if (Size.Length > 0)
                {
                    for (int i = 0; i < Size.Length; i++)
                    {
                        string str2 = Size.Substring(i, 1);
                        if (((str2 == "0") || (str2 == "1")) || ((str2 == "2") || (str2 == "3")) || ((str2 == "4") || (str2 == "5")) || ((str2 == "6") || (str2 == "7")) || ((str2 == "8") || (str2 == "9")))
                        {
                            str = str + str2;
                        }
                    }
                }
                if (str.Length > 0)
                {
                    if (str.Length <= 3)
                    {
                        str = " " + str + " байт";
                    }
                    else if (str.Length <= 6)
                    {
                        str = " " + str.Substring(0, str.Length - 3) + " Кб " + str.Substring(str.Length - 3) + " байт";
                    }
                    else if (str.Length <= 9)
                    {
                        str = " " + str.Substring(0, str.Length - 6) + " Мб " + str.Substring(str.Length - 6, 3) + " Кб " + str.Substring(str.Length - 3) + " байт";
                    }
                    else
                    {
                        str = " " + str.Substring(0, str.Length - 9) + " Гб " + str.Substring(str.Length - 9, 3) + " Мб " + str.Substring(str.Length - 6, 3) + " Кб " + str.Substring(str.Length - 3) + " байт";
                    }
                    // Strips leading zeros inside each group: " 005" becomes " 05" and then " 5",
                    // so "1005" ends as "1 Кб 5 байт". An all-zero group shrinks to an empty group
                    // between two spaces.
                    while (str.IndexOf(" 0") >= 0)
                    {
                        str = str.Replace(" 0", " ");
                    }
                    // Removes the space placed in front of the first group.
                    str = str.Substring(1);
                }
                else
                {
                    str = "0 байт";
                }
            }
            catch (Exception exception)
            {
                if (DebugMode)
                {
                    DebugMsg("СОБЫТИЕ №181:   " + exception.Message);
                }
            }
            return str;
        }

        /// <summary>
        /// Only "true" in any letter case is true; every other string, including "1" or "yes", is
        /// false.
        /// </summary>
        public static bool StringToBool(string s)
        {
            bool flag = false;
            if (s.ToLower() == "true")
            {
                flag = true;
            }
            return flag;
        }

        /// <summary>
        /// Turns simple HTML into plain text for display. Line and paragraph tags become line
        /// breaks, a few wrapper tags and nbsp entities are removed, and runs of blank lines are
        /// collapsed. Opening &lt;a …&gt; and &lt;img …&gt; tags are then cut out up to their next
        /// "&gt;", while the link text stays.
        /// </summary>
        public static string myMessageFormat(string myMessage)
        {
            string message = myMessage;
            if (message.Length > 0)
            {
                try
                {
                    message = message.Replace("<br>", Environment.NewLine).Replace("<BR>", Environment.NewLine);
                    message = message.Replace("</p>", Environment.NewLine).Replace("</P>", Environment.NewLine);
                    message = message.Replace("<p>", "").Replace("<P>", "");
                    message = message.Replace("<html>", "").Replace("<HTML>", "");
                    message = message.Replace("<body>", "").Replace("<BODY>", "");
                    message = message.Replace("</a>", "").Replace("</a>", "");
                    message = message.Replace("&nbsp;", " ").Replace("&NBSP;", " ");
                    string str2 = message;
                    // Repeats until a pass changes nothing, because one replacement can create a
                    // new run of blank lines. For example, "a\r\n\r\n\r\nb" becomes "a\r\nb".
                    do
                    {
                        message = str2;
                        str2 = message.Replace(Environment.NewLine + Environment.NewLine + Environment.NewLine, Environment.NewLine).Replace(Environment.NewLine + " " + Environment.NewLine + " " + Environment.NewLine, Environment.NewLine).Replace(Environment.NewLine + Environment.NewLine + " " + Environment.NewLine, Environment.NewLine).Replace(Environment.NewLine + " " + Environment.NewLine + Environment.NewLine, Environment.NewLine);
                        str2 = message.Replace("\r\n\r\n\r\n", "\r\n").Replace("\r\n \r\n \r\n", "\r\n").Replace("\r\n\r\n \r\n", "\r\n").Replace("\r\n \r\n\r\n", "\r\n");
                    }
                    while (str2 != message);
                    while (true)
                    {
                        // Each pass removes the first "<a " through the next ">". The search is
                        // case-insensitive, and the loop stops when a tag is not closed, so it
                        // cannot loop forever.
                        int index = message.ToLower().IndexOf("<a ");
                        if (index < 0)
                        {
                            break;
                        }
                        int num2 = message.Substring(index).ToLower().IndexOf(">");
                        if (num2 < 0)
                        {
                            break;
                        }
                        message = message.Substring(0, index) + message.Substring(index + num2 + 1);
                    }
                    while (true)
                    {
                        int num3 = message.ToLower().IndexOf("<img ");
                        if (num3 < 0)
                        {
                            break;
                        }
                        int num4 = message.Substring(num3).ToLower().IndexOf(">");
                        if (num4 < 0)
                        {
                            break;
                        }
                        message = message.Substring(0, num3) + message.Substring(num3 + num4 + 1);
                    }
                }
                catch (Exception exception)
                {
                    if (DebugMode)
                    {
                        DebugMsg("СОБЫТИЕ №182:   " + exception.Message);
                    }
                }
            }
            if (message == null)
            {
                message = "";
            }
            return message;
        }

        /// <summary>
        /// Warns the user that a received file is not a valid message, then offers, with the main
        /// window as owner, to save that file to disk under its own name with an .eml extension.
        /// Nothing happens when the file name is empty or the file does not exist.
        /// </summary>
        public static void MoveBadMimeFile(string mb, string MailFile)
        {
            if ((MailFile.Length != 0) && SafeFileExists(MailFile))
            {
                WarningDialogue(AppName + " получил на адрес «" + mb + "» файл " + ExtractFileName(MailFile) + ", не распознанный как письмо! Файл будет сохранен на диске!");
                MoveFileDlg(new WindowInteropHelper(mainform).Handle, MailFile, ExtractFileNameWithoutExt(MailFile) + ".eml", "EML-файл письма");
            }
        }

        /// <summary>
        /// Splits on commas, colons and semicolons without trimming. Empty entries are kept, so
        /// "a,,b" gives three items, the middle one empty.
        /// </summary>
        public static string[] ListInString(string values)
        {
            return values.Split(new char[] { ',', ':', ';' });
        }

        public static string ResizePhoto(string path)
        {
            return ResizePhoto(path, "");
        }

        public static string ResizePhoto(string path, int MaxPixels)
        {
            return ResizePhoto(path, "", MaxPixels);
        }

        /// <summary>
        /// The default largest side is 0x80, which is 128 pixels.
        /// </summary>
        public static string ResizePhoto(string path, string OutPath)
        {
            return ResizePhoto(path, OutPath, 0x80);
        }

        /// <summary>
        /// Attachment photos use the size limit in attPhotoWidth instead of the default.
        /// </summary>
        public static string ResizeAttPhoto(string path, string OutPath)
        {
            return ResizePhoto(path, OutPath, attPhotoWidth);
        }

        /// <summary>
        /// Downloads the image at the URI into a new numbered temporary file and shrinks it to 128
        /// pixels. The download is deleted when a separate resized file was made. When no file
        /// exists at the end, the download is deleted and an empty string is returned. A download
        /// that is not JPEG/BMP, or that is small enough, is returned as it is because ResizePhoto
        /// gives back its input path.
        /// </summary>
        public static string ResizePhoto(System.Uri urlUri)
        {
            System.Net.WebRequest request = System.Net.WebRequest.CreateDefault(urlUri);
            byte[] buffer = new byte[0x1000];
            string outPath = AddSlashPath(TempPath) + SetNumNameFile(TempPath, "userphoto");
            using (System.IO.FileStream file = new System.IO.FileStream(outPath, System.IO.FileMode.Create, System.IO.FileAccess.Write))
            {
                using (System.Net.WebResponse response = request.GetResponse())
                {
                    using (System.IO.Stream responseStream = response.GetResponseStream())
                    {
                        int count;
                        // Copies the response in 4096-byte blocks until Read returns 0, which
                        // marks the end of the stream.
                        while ((count = responseStream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            file.Write(buffer, 0, count);
                        }
                    }
                }
            }
            string source = SafeFileExists(outPath) ? ResizePhoto(outPath, "", 0x80) : outPath;
            if (SafeFileExists(source))
            {
                if (outPath != source)
                {
                    WaitForDeleteFile(outPath);
                }
            }
            else
            {
                WaitForDeleteFile(outPath);
                source = "";
            }
            return source;
        }

        /// <summary>
        /// Returns the path of a resized JPEG copy, the original path when no resize is needed or
        /// the file type is not JPG/JPEG/BMP, or an empty string when the file is missing or
        /// anything fails. BMP input is also saved as JPEG.
        /// </summary>
        public static string ResizePhoto(string path, string OutPath, int MaxPixels)
        {
            string str = "";
            try
            {
                if (string.IsNullOrEmpty(path) || !SafeFileExists(path))
                {
                    return str;
                }
                string fileName = ExtractFileExt(path).ToLower();
                if (fileName.Length > 1)
                {
                    fileName = fileName.Substring(1).ToLower();
                }
                if ((fileName != "jpg") && (fileName != "jpeg") && (fileName != "bmp"))
                {
                    return path;
                }
                int length = MaxPixels;
                new System.Uri(path);
                // Decodes from an in-memory copy of the file, so the source file is not held open
                // while the image is decoded and encoded.
                System.IO.MemoryStream queue = new System.IO.MemoryStream(System.IO.File.ReadAllBytes(path));
                BitmapSource decoder = BitmapFrame.Create(queue);
                BitmapImage source = new BitmapImage();
                new System.IO.FileInfo(path);
                System.Uri referencedAssembly = new System.Uri(System.Reflection.Assembly.GetEntryAssembly().GetName().CodeBase);
                new System.IO.FileInfo(referencedAssembly.LocalPath);
                // With no OutPath, the copy goes to a numbered name in TempPath. If OutPath
                // already exists, a numbered name is chosen in the same folder, so the existing
                // file is never overwritten.
                if (OutPath.Length == 0)
                {
                    str = AddSlashPath(TempPath) + SetNumNameFile(TempPath, ExtractFileName(path));
                }
                else if (OutPath.Length > 0)
                {
                    if (SafeFileExists(OutPath))
                    {
                        str = AddSlashPath(System.IO.Path.GetDirectoryName(OutPath)) + SetNumNameFile(System.IO.Path.GetDirectoryName(OutPath), ExtractFileName(OutPath));
                    }
                    else
                    {
                        str = OutPath;
                    }
                }
                try
                {
                    source.BeginInit();
                    // If both sides already fit within the limit, the original path is returned
                    // and nothing is written, although an output name may already have been
                    // chosen.
                    if ((decoder.Width <= length) && (decoder.Height <= length))
                    {
                        return path;
                    }
                    // Only the longer side is set, and WPF scales the other side to keep the
                    // aspect ratio. For example, 1024 × 768 with a 128 limit sets the width to
                    // 128, which gives a height of 96.
                    if (decoder.Width > decoder.Height)
                    {
                        source.DecodePixelWidth = length;
                    }
                    else
                    {
                        source.DecodePixelHeight = length;
                    }
                    // The stream was already read once to get the dimensions, so it is rewound
                    // before BitmapImage reads it again.
                    queue.Seek(0L, System.IO.SeekOrigin.Begin);
                    source.StreamSource = queue;
                    source.CreateOptions = BitmapCreateOptions.None;
                    source.CacheOption = BitmapCacheOption.Default;
                    System.Windows.Media.RenderOptions.SetBitmapScalingMode(source, System.Windows.Media.BitmapScalingMode.NearestNeighbor);
                    source.EndInit();
                    // Freezing finishes the decode and makes the bitmap read-only before it is
                    // encoded.
                    source.Freeze();
                    using (System.IO.FileStream stream = new System.IO.FileStream(str, System.IO.FileMode.Create))
                    {
                        JpegBitmapEncoder encoder = new JpegBitmapEncoder
                        {
                            Frames = { BitmapFrame.Create(source) }
                        };
                        encoder.Save(stream);
                    }
                }
                catch
                {
                    return "";
                }
            }
            catch
            {
                return "";
            }
            try
            {
                // The result is reported only if the encoded file can be seen on disk.
                if ((str != "") && SafeFileExists(str))
                {
                    return str;
                }
            }
            catch
            {
            }
            return "";
        }

        /// <summary>
        /// Reads up to the first five bytes of the file and compares them with fixed
        /// byte-order-mark patterns. It returns the matching encoding, or Encoding.Default when
        /// none matches. The file must exist and must not be locked, because a failure to open it
        /// throws to the caller.
        /// </summary>
        public static Encoding GetFileEncoding(string srcFile)
        {
            Encoding @default = Encoding.Default;
            byte[] buffer = new byte[5];
            System.IO.FileStream stream = new System.IO.FileStream(srcFile, System.IO.FileMode.Open);
            stream.Read(buffer, 0, 5);
            stream.Close();
            if (((buffer[0] == 0xef) && (buffer[1] == 0xbb)) && (buffer[2] == 0xbf))
            {
                @default = Encoding.UTF8;
            }
            else if ((buffer[0] == 0xfe) && (buffer[1] == 0xff))
            {
                @default = Encoding.Unicode;
            }
            else if (((buffer[0] == 0) && (buffer[1] == 0)) && ((buffer[2] == 0xfe) && (buffer[3] == 0xff)))
            {
                @default = Encoding.UTF32;
            }
            else if (((buffer[0] == 0x2b) && (buffer[1] == 0x2f)) && (buffer[2] == 0x76))
            {
                @default = Encoding.UTF7;
            }
            return @default;
        }

        /// <summary>
        /// Replaces the whole src value of every HTML element whose src contains the given content
        /// ID, for example to point cid images at saved files. An ID given as "&lt;img1@x&gt;" is
        /// searched as "cid:img1@x", ignoring case. If parsing or saving throws, the original HTML
        /// is returned.
        /// </summary>
        public static string ReplaceCid(string str, string oldstr, string newstr)
        {
            try
            {
                System.IO.StringWriter writer = new System.IO.StringWriter();
                HtmlAgilityPack.HtmlDocument document = new HtmlAgilityPack.HtmlDocument();
                document.LoadHtml(str);
                string cid = oldstr.Replace("<", "cid:").Replace(">", "").ToLower();
                foreach (HtmlAgilityPack.HtmlNode node in document.DocumentNode.Descendants())
                {
                    if ((node.Attributes.Contains("src") && (node.Attributes["src"].Value != null)) && (node.Attributes["src"].Value.ToLower().IndexOf(cid) >= 0))
                    {
                        node.Attributes["src"].Value = newstr;
                    }
                }
                document.Save(writer);
                return writer.ToString();
            }
            catch (Exception exception)
            {
                if (DebugMode)
                {
                    DebugMsg("СОБЫТИЕ №184:   " + exception.Message);
                }
            }
            return str;
        }

        public static bool CanOpenWithInternalViewer(string lpApplicationName)
        {
            return false;
        }

        /// <summary>
        /// Opens the file with errors hidden.
        /// </summary>
        public static void RunFile(System.IntPtr HostedWindow, string lpApplicationName)
        {
            RunFile(HostedWindow, lpApplicationName, false);
        }

        /// <summary>
        /// Uses the current InternalView setting to decide how the file is opened.
        /// </summary>
        public static void RunFile(System.IntPtr HostedWindow, string lpApplicationName, bool ShowErrors)
        {
            RunFile(HostedWindow, lpApplicationName, ShowErrors, InternalView);
        }

        /// <summary>
        /// Replaces text in the file and, by default, also tries lowercase and uppercase forms of
        /// the pattern.
        /// </summary>
        public static bool ReplaceInFile(string filePath, string searchText, string replaceText)
        {
            return ReplaceInFile(filePath, searchText, replaceText, true);
        }

        /// <summary>
        /// Reads the file, applies searchText as a regular expression pattern, deletes the file and
        /// writes the new text back. Returns true only when the written text differs from what was
        /// read. Because the file is deleted before it is rewritten, the text is still written when
        /// a later step throws.
        /// </summary>
        public static bool ReplaceInFile(string filePath, string searchText, string replaceText, bool AnyCaseRegister)
        {
            try
            {
                System.IO.StreamReader reader = new System.IO.StreamReader(filePath);
                string input = reader.ReadToEnd();
                reader.Close();
                string str2 = input;
                try
                {
                    input = System.Text.RegularExpressions.Regex.Replace(input, searchText, replaceText);
                    try
                    {
                        if (AnyCaseRegister)
                        {
                            // Extra passes use the lowercase and uppercase forms of the pattern. A
                            // failure here is logged, and the text from the first replacement is
                            // kept.
                            input = System.Text.RegularExpressions.Regex.Replace(input, searchText.ToLower(), replaceText);
                            input = System.Text.RegularExpressions.Regex.Replace(input, searchText.ToUpper(), replaceText);
                        }
                    }
                    catch (Exception exception3)
                    {
                        if (DebugMode)
                        {
                            DebugMsg("СОБЫТИЕ №187:   " + exception3.Message);
                        }
                    }
                    WaitForDeleteFile(filePath);
                    // When OrgHeader has no charset, replaceText is also used as a charset value.
                    // It is added to the first Content-Type found in the order
                    // multipart/alternative, multipart/mixed, text/html. For example,
                    // "Content-Type: text/html" with "utf-8" becomes "Content-Type: text/html;
                    // charset=\"utf-8\"".
                    if (OrgHeader.ToLower().IndexOf("charset=") < 0)
                    {
                        string str3 = input;
                        string str4 = "Content-Type: multipart/alternative";
                        if (OrgHeader.ToLower().IndexOf(str4.ToLower()) >= 0)
                        {
                            input = System.Text.RegularExpressions.Regex.Replace(input, str4, str4 + "; charset=\"" + replaceText + "\"");
                            if (str3 == input)
                            {
                                input = System.Text.RegularExpressions.Regex.Replace(input, str4, str4.ToLower() + "; charset=\"" + replaceText + "\"");
                            }
                            if (str3 == input)
                            {
                                input = System.Text.RegularExpressions.Regex.Replace(input, str4, str4.ToUpper() + "; charset=\"" + replaceText + "\"");
                            }
                        }
                        else
                        {
                            str4 = "Content-Type: multipart/mixed";
                            if (OrgHeader.ToLower().IndexOf(str4.ToLower()) >= 0)
                            {
                                input = System.Text.RegularExpressions.Regex.Replace(input, str4, str4 + "; charset=\"" + replaceText + "\"");
                                if (str3 == input)
                                {
                                    input = System.Text.RegularExpressions.Regex.Replace(input, str4, str4.ToLower() + "; charset=\"" + replaceText + "\"");
                                }
                                if (str3 == input)
                                {
                                    input = System.Text.RegularExpressions.Regex.Replace(input, str4, str4.ToUpper() + "; charset=\"" + replaceText + "\"");
                                }
                            }
                            else
                            {
                                str4 = "Content-Type: text/html";
                                if (OrgHeader.ToLower().IndexOf(str4.ToLower()) >= 0)
                                {
                                    input = System.Text.RegularExpressions.Regex.Replace(input, str4, str4 + "; charset=\"" + replaceText + "\"");
                                    if (str3 == input)
                                    {
                                        input = System.Text.RegularExpressions.Regex.Replace(input, str4, str4.ToLower() + "; charset=\"" + replaceText + "\"");
                                    }
                                    if (str3 == input)
                                    {
                                        input = System.Text.RegularExpressions.Regex.Replace(input, str4, str4.ToUpper() + "; charset=\"" + replaceText + "\"");
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception exception2)
                {
                    if (DebugMode)
                    {
                        DebugMsg("СОБЫТИЕ №188:   " + exception2.Message);
                    }
                }
                // Writes the possibly changed text back to the same path after the delete above.
                System.IO.StreamWriter writer = new System.IO.StreamWriter(filePath);
                writer.Write(input);
                writer.Close();
                return (input != str2);
            }
            catch (Exception exception1)
            {
                if (DebugMode)
                {
                    DebugMsg("СОБЫТИЕ №189:   " + exception1.Message);
                }
            }
            return false;
        }

        /// <summary>
        /// Extracts the mail file with the flag set to false.
        /// </summary>
        public static string ExtractMailFile(string emlFile)
        {
            return ExtractMailFile(emlFile, false);
        }
    }
}
