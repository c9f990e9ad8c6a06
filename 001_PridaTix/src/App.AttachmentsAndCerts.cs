/*
 * Static helpers on the application class that other windows call directly; they read and write
 * shared application-wide state such as DebugMode, canTopInfo, MailFolderPath, TempMailPath,
 * mainform and the CanUseCert_ResMsg / CanUseCert_NoRequest pair. Almost every method catches its
 * own exceptions and returns a neutral value (false, an empty string or a default mailbox),
 * writing the exception text through DebugMsg only while DebugMode is on. The attachment handler
 * decides an action, resolves the file (extracting it into TempMailPath when the button refers to
 * a stored message), then opens, saves, prints or imports it. CanUseCert works as a one-shot
 * exchange: a caller may set CanUseCert_NoRequest before calling, and reads CanUseCert_ResMsg
 * right after it.
 */
#pragma warning disable 168

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Xml.Linq;
using DP_Email.Net.Mail;

namespace PridaTix
{

    public partial class App : Application
    {

        /// <summary>
        /// Splits text into lines by walking it one character at a time, treating a lone \r or \n
        /// as a line end and always closing the last line at the final character. Example: "a\r\nb"
        /// becomes "a\nb" and yields ["a","b"]; "a\n\nb" with CanAddEmptyLines false yields
        /// ["a","b"]. A null Values throws on Replace, and an empty string returns an empty list.
        /// </summary>
        public static List<string> LinesToStringList(string Values, bool CanAddEmptyLines = true, bool ToLowerText = false)
        {
            List<string> str = new List<string>();
            string str2 = "";
            // Collapsing CRLF to LF first keeps a Windows line break from being counted as two
            // breaks, which would add an empty line between the two halves.
            string str3 = Values.Replace("\r\n", "\n");
            if (str3.Length > 0)
            {
                for (int index = 0; index < str3.Length; index = index + 1)
                {
                    // Each character is compared as a one-character substring; the last index
                    // always closes the current line, so text without a trailing break still
                    // produces its last line.
                    if (str3.Substring(index, 1) == "\n" || str3.Substring(index, 1) == "\r" || str3.Substring(index, 1) == Environment.NewLine || index == str3.Length - 1)
                    {
                        // The final character is kept even when it is itself a break, which is why
                        // the line is passed through RemoveEndLineBreaks before it is stored.
                        if (index == str3.Length - 1)
                        {
                            str2 = str2 + str3.Substring(index, 1);
                        }
                        str2 = RemoveEndLineBreaks(str2);
                        // Empty lines are stored only when CanAddEmptyLines is true; the check
                        // runs after break removal, so a line made only of breaks counts as empty.
                        if (CanAddEmptyLines || !String.IsNullOrEmpty(str2))
                        {
                            if (ToLowerText)
                            {
                                // ToLower without arguments follows the current culture's casing
                                // rules.
                                str2 = str2.ToLower();
                            }
                            str.Add(str2);
                        }
                        // Reset after every break so characters from the next line do not carry
                        // over.
                        str2 = "";
                    }
                    else
                    {
                        str2 = str2 + str3.Substring(index, 1);
                    }
                }
            }
            return str;
        }

        /// <summary>
        /// Returns true only when the file existed and is gone afterwards. A null or empty path, a
        /// missing file, or a file that isFileDioPostSystemFile reports all give false without any
        /// attempt.
        /// </summary>
        public static bool DeleteFile(string s)
        {
            if (String.IsNullOrEmpty(s) || !SafeFileExists(s) || isFileDioPostSystemFile(s))
            {
                return false;
            }
            try
            {
                // The first attempt can fail on a read-only file; the fallback below clears the
                // attributes and tries once more.
                File.Delete(s);
            }
            catch
            {
                try
                {
                    File.SetAttributes(s, FileAttributes.Normal);
                    File.Delete(s);
                }
                catch
                {
                    // A second failure ends the attempt with false; the exception is not logged.
                    return false;
                }
            }
            // The existence check is repeated rather than trusting that File.Delete returned
            // without an exception.
            return !SafeFileExists(s);
        }

        /// <summary>
        /// Unlike DeleteFile, a file that was already missing counts as deleted and returns true. A
        /// failure on the retry after the attributes are cleared escapes the inner catch and is
        /// turned into false by the outer one.
        /// </summary>
        public static bool isFileDeleted(string fileName)
        {
            try
            {
                if (SafeFileExists(fileName) && !isFileDioPostSystemFile(fileName))
                {
                    try
                    {
                        File.Delete(fileName);
                    }
                    catch
                    {
                        File.SetAttributes(fileName, FileAttributes.Normal);
                        File.Delete(fileName);
                    }
                }
                // Reached both after a delete and when nothing needed deleting, so an absent file
                // gives true here.
                if (!SafeFileExists(fileName))
                {
                    return true;
                }
            }
            catch
            {
                return false;
            }
            // Reached only when the file still exists after the attempt, so the fresh check
            // normally yields false.
            return !SafeFileExists(fileName);
        }

        /// <summary>
        /// Makes one DeleteFile attempt when the file exists and ignores its result; there is no
        /// waiting or retry loop, so callers must check for the file themselves if they need it
        /// gone.
        /// </summary>
        public static void WaitForDeleteFile(string fileName)
        {
            try
            {
                if (!SafeFileExists(fileName))
                {
                    return;
                }
                DeleteFile(fileName);
            }
            catch (Exception exception)
            {
                if (DebugMode)
                {
                    DebugMsg(String.Concat("СОБЫТИЕ №237:   ", exception.Message));
                }
            }
        }

        public static bool isFileDioPostSystemFile(string fileName)
        {
            return false;
        }

        /// <summary>
        /// True when the given address, after normalisation, is non-empty, is not found in
        /// myMailBoxes and is not myMailBoxName. An empty result or any exception gives false, so
        /// an unparsable address is treated as one of this client's own mailboxes.
        /// </summary>
        public static bool AddressNotMyMailbox(string Address)
        {
            bool flag = false;
            try
            {
                // StrToEmails and StringsToString produce the address text, and angle brackets,
                // spaces and case are removed so a bracketed form and a bare form normalise the
                // same way.
                string str = StringsToString(StrToEmails(Address)).Replace(">", "").Replace("<", "").Replace(" ", "").ToLower();
                // The lookup in myMailBoxes uses the normalised lower-case text, so entries stored
                // there must be lower-case to match.
                flag = (str.Length <= 0 || myMailBoxes.IndexOf(str) >= 0 ? false : str != myMailBoxName.ToLower());
            }
            catch (Exception exception)
            {
                if (DebugMode)
                {
                    DebugMsg(String.Concat("СОБЫТИЕ №239:   ", exception.Message));
                }
            }
            return flag;
        }

        /// <summary>
        /// Normalises both inputs exactly as AddressNotMyMailbox does and compares the results as
        /// plain strings. Two inputs that both normalise to an empty string compare as equal; an
        /// exception during parsing gives false.
        /// </summary>
        public static bool CompareAddresses(string Address1, string Address2)
        {
            bool flag = false;
            try
            {
                string str = StringsToString(StrToEmails(Address1)).Replace(">", "").Replace("<", "").Replace(" ", "").ToLower();
                string str2 = StringsToString(StrToEmails(Address2)).Replace(">", "").Replace("<", "").Replace(" ", "").ToLower();
                flag = str == str2;
            }
            catch (Exception exception)
            {
                if (DebugMode)
                {
                    DebugMsg(String.Concat("СОБЫТИЕ №240:   ", exception.Message));
                }
            }
            return flag;
        }

        /// <summary>
        /// Rebuilds the message body as its content-type line, a blank line, and the entity text
        /// with its header cut off. The cut assumes the entity's text starts with the header text
        /// and has the same length; for a 120-character header and a 500-character entity the last
        /// 380 characters are returned.
        /// </summary>
        public static string MailBody(Mail_Message mime)
        {
            try
            {
                string body = mime.Body.Entity.ToString();
                string header = mime.Header.ToString();
                string contentType = mime.ContentType.ToString();
                // All three parts must be non-empty and the entity must be longer than the header,
                // otherwise Substring would return nothing or throw.
                if (body.Length > 0 && header.Length > 0 && contentType.Length > 0 && body.Length > header.Length)
                {
                    return String.Concat(contentType, "\r\n\r\n", body.Substring(header.Length));
                }
            }
            catch
            {
            }
            // Any failed condition or exception ends here with an empty string.
            return "";
        }

        /// <summary>
        /// Returns the "crl" folder under ProfilePath, without a trailing separator, creating it on
        /// first use. The path is returned even when creation fails; the failure is only logged.
        /// </summary>
        public static string GetPathCRL()
        {
            string s = String.Concat(AddSlashPath(ProfilePath), "crl");
            try
            {
                if (!Directory.Exists(s))
                {
                    Directory.CreateDirectory(s);
                }
            }
            catch (Exception exception)
            {
                if (DebugMode)
                {
                    DebugMsg(String.Concat("СОБЫТИЕ №241:   ", exception.Message));
                }
            }
            return s;
        }

        /// <summary>
        /// Builds the per-mailbox folder path under MailFolderPath with a trailing separator. Only
        /// the parent folder is created here, not the mailbox folder.
        /// </summary>
        public static string GetPathINI(string MailBoxName)
        {
            string p = AddSlashPath(MailFolderPath);
            try
            {
                if (!Directory.Exists(p))
                {
                    Directory.CreateDirectory(p);
                }
                // When creating the parent fails, this step is skipped and the caller gets the
                // parent path instead of the mailbox path.
                p = AddSlashPath(String.Concat(p, MailBoxName));
            }
            catch (Exception exception)
            {
                if (DebugMode)
                {
                    DebugMsg(String.Concat("СОБЫТИЕ №242:   ", exception.Message));
                }
            }
            return p;
        }

        /// <summary>
        /// Shows a modal prompt asking the user to place the key for the given mailbox into the
        /// reader. Returns true only when the dialog reports that a button was pressed and its
        /// result is true; closing the window or any exception gives false.
        /// </summary>
        public static bool InitCryptDialogue(string mailbox)
        {
            bool flag = false;
            try
            {
                // canTopInfo is switched off while the modal prompt is up and switched back on as
                // soon as it returns.
                canTopInfo = false;
                dlgConfirm _dlgConfirm = new dlgConfirm
                {
                    Title = (String.Concat(mailbox, "  -  инициализация криптозащиты")),
                    Message = { Text = (String.Concat("Вставьте ключ для ящика", Environment.NewLine, "«", mailbox, "»", Environment.NewLine, "в считыватель!")) },
                    btnOkCap = {Text = ("Готово")},
                    btnNoCap = {Text = ("Отмена")},
                    dlgImage = {Source = (new BitmapImage(new Uri("/graphics/dlgInitCrypt.png", UriKind.Relative)))}
                };
                PlaySound("dialogue");
                bool? value = _dlgConfirm.ShowDialog();
                canTopInfo = true;
                if (_dlgConfirm.ButtonPressed)
                {
                    if (value == true)
                    {
                        flag = true;
                    }
                }
                // The close call has its own handler so a failure there does not change the result
                // already decided.
                try
                {
                    _dlgConfirm.Close();
                }
                catch (Exception exception)
                {
                    if (DebugMode)
                    {
                        DebugMsg(String.Concat("СОБЫТИЕ №243:   ", exception.Message));
                    }
                }
            }
            catch (Exception exception1)
            {
                if (DebugMode)
                {
                    DebugMsg(String.Concat("СОБЫТИЕ №244:   ", exception1.Message));
                }
            }
            return flag;
        }

        /// <summary>
        /// Maps the combination of the four mechanism flags to one code string, with one branch for
        /// each of the 15 non-empty combinations. When Auth is false, or Auth is true and no
        /// mechanism flag is set, App.AuthNone is returned.
        /// </summary>
        public static string AuthToString(bool Auth, bool AuthPlain, bool AuthLogin, bool AuthCramMD5, bool AuthDigestMD5)
        {
            string authNone = App.AuthNone;
            if (Auth)
            {
                if (AuthPlain && !AuthLogin && !AuthCramMD5 && !AuthDigestMD5)
                {
                    authNone = "33495267";
                }
                else if (!AuthPlain && !AuthLogin && AuthCramMD5 && AuthDigestMD5)
                {
                    authNone = "33495290";
                }
                else if (AuthLogin && !AuthPlain && !AuthCramMD5 && !AuthDigestMD5)
                {
                    authNone = "33495270";
                }
                else if (AuthCramMD5 && !AuthPlain && !AuthLogin && !AuthDigestMD5)
                {
                    authNone = "33495274";
                }
                else if (AuthDigestMD5 && !AuthPlain && !AuthLogin && !AuthCramMD5)
                {
                    authNone = "33495282";
                }
                else if (AuthPlain && AuthLogin && !AuthCramMD5 && !AuthDigestMD5)
                {
                    authNone = "33495271";
                }
                else if (AuthPlain && AuthCramMD5 && !AuthLogin && !AuthDigestMD5)
                {
                    authNone = "33495275";
                }
                else if (AuthPlain && AuthDigestMD5 && !AuthLogin && !AuthCramMD5)
                {
                    authNone = "33495283";
                }
                else if (AuthLogin && AuthCramMD5 && !AuthPlain && !AuthDigestMD5)
                {
                    authNone = "33495278";
                }
                else if (AuthLogin && AuthDigestMD5 && !AuthPlain && !AuthCramMD5)
                {
                    authNone = "33495286";
                }
                else if (AuthPlain && AuthLogin && AuthCramMD5 && !AuthDigestMD5)
                {
                    authNone = "33495279";
                }
                else if (AuthPlain && AuthLogin && AuthDigestMD5 && !AuthCramMD5)
                {
                    authNone = "33495287";
                }
                else if (AuthPlain && AuthCramMD5 && AuthDigestMD5 && !AuthLogin)
                {
                    authNone = "33495291";
                }
                else if (AuthLogin && AuthCramMD5 && AuthDigestMD5 && !AuthPlain)
                {
                    authNone = "33495294";
                }
                else if (AuthPlain && AuthLogin && AuthCramMD5 && AuthDigestMD5)
                {
                    authNone = "33495295";
                }
            }
            return authNone;
        }

        /// <summary>
        /// Finds which configured mailbox an address belongs to, falling back to the current
        /// myMailBoxName. It first looks for a mailbox whose own address matches, and only then for
        /// one whose reply address matches, so a direct match always wins over a reply-address
        /// match.
        /// </summary>
        public static string getMyMailBoxByEmailAddress(string email)
        {
            // The local variable shadows the static field of the same name, which is why the
            // default is read through App.
            string myMailBoxName = App.myMailBoxName;
            try
            {
                // An empty address returns the default without reading any file; a null address
                // throws here and the outer handler also returns the default.
                if (email.Length > 0)
                {
                    // Plain concatenation: MailFolderPath must already end with a separator for
                    // the file to be found.
                    string file = MailFolderPath + "mailboxes.xml";
                    if (SafeFileExists(file))
                    {
                        XDocument doc = XDocument.Load(file);
                        // The query is deferred, so both loops below enumerate the elements of the
                        // one document loaded above.
                        IEnumerable<XElement> elements =
                            from el in doc.Elements("mailboxes").Elements("mailbox") 
                            select el ;
                        foreach (XElement xel in elements)
                        {
                            try
                            {
                                // A mailbox entry without mbMailAddress throws here; the handler
                                // logs it and the loop moves on to the next entry.
                                string str = xel.Element("mbMailAddress").Value;
                                if (str.ToLower() == email.ToLower())
                                {
                                    // Returns the stored spelling of the address, not the
                                    // caller's, because only the comparison is case-insensitive.
                                    return str;
                                }
                            }
                            catch (Exception exception)
                            {
                                if (DebugMode)
                                {
                                    DebugMsg(String.Concat("СОБЫТИЕ №249:   ", exception.Message));
                                }
                            }
                        }

                        foreach (XElement xel in elements)
                        {
                            try
                            {
                                string str1 = xel.Element("mbMailAddress").Value;
                                // Each mailbox keeps its own mailbox.xml inside a folder named
                                // after its address under MailFolderPath.
                                string str2 = string.Concat(MailFolderPath + str1 + "\\", "mailbox.xml");
                                if (SafeFileExists(str2))
                                {

                                    IEnumerable<XElement> elements1 =
                                        from el in XDocument.Load(str2).Elements("mailbox").Elements("global")
                                        select el;
                                    foreach (XElement xel1 in elements1)
                                    {
                                        try
                                        {
                                            // Compared against the ReplyEmail of each global
                                            // section; the mailbox address is returned, not the
                                            // reply address.
                                            if (xel1.Element("ReplyEmail").Value.ToLower() == email.ToLower())
                                            {
                                                return str1;
                                            }
                                        }
                                        catch (Exception exception2)
                                        {
                                            if (DebugMode)
                                            {
                                                DebugMsg(String.Concat("СОБЫТИЕ №250:   ", exception2.Message));
                                            }
                                        }
                                    }
                                }
                            }
                            catch (Exception exception1)
                            {
                                if (DebugMode)
                                {
                                    DebugMsg(String.Concat("СОБЫТИЕ №251:   ", exception1.Message));
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception exception3)
            {
                if (DebugMode)
                {
                    DebugMsg(String.Concat("СОБЫТИЕ №252:   ", exception3.Message));
                }
            }
            return myMailBoxName;
        }

        /// <summary>
        /// Convenience overload that always allows dialogs to be shown.
        /// </summary>
        public static bool CanUseCert(string mod, string MyEmail, string CertEmail)
        {
            return CanUseCert(mod, MyEmail, CertEmail, true);
        }

        /// <summary>
        /// Decides whether a certificate whose address is CertEmail may be used for MyEmail, in the
        /// context named by mod. It sorts the case into missing own address, missing certificate
        /// address, address mismatch, or match, and applies the CryptCheckEmailEvent policy to the
        /// first three. The explanation is left in CanUseCert_ResMsg and CanUseCert_NoRequest is
        /// cleared on every path except the early return.
        /// </summary>
        public static bool CanUseCert(string mod, string MyEmail, string CertEmail, bool ShowError)
        {
            // Returns true with no checks when address checking is off, or for a silent "init"
            // call on a mailbox that is already set up. This early return leaves CanUseCert_ResMsg
            // and CanUseCert_NoRequest untouched, so callers should not read the message after it.
            if (!CryptCheckEmail || !ShowError && mod == "init" && mainform.factor.IsMailBoxInited(MyEmail))
            {
                return true;
            }
            bool flag = false;
            CanUseCert_ResMsg = "";
            string str = "";
            // The message text depends on mod; a mod not listed here leaves the message empty
            // while the check still fails.
            if (MyEmail.Length == 0)
            {
                if (mod == "new message")
                {
                    str = ("Не указан e-mail отправителя");
                }
                else if (mod == "open smime")
                {
                    str = (String.Concat("Для письма с ЭП от ", CertEmail, " в конверте не указан отправитель"));
                }
                else if (mod == "find contact cert")
                {
                    str = (String.Concat("В контакте отсутствует e-mail для сертификата ", CertEmail));
                }
                else if (mod == "contact")
                {
                    str = (String.Concat("Укажите e-mail контакта: ", CertEmail));
                }
                else if (mod == "setup")
                {
                    str = ("В начале укажите e-mail адрес ящика");
                }
                else if (mod == "init")
                {
                    str = ("Не определен e-mail адрес ящика");
                }
            }
            else if (CertEmail.Length == 0)
            {
                if (mod == "new message")
                {
                    str = ("Не найден Ваш сертификат для элетронной почты");
                }
                else if (mod == "open smime")
                {
                    str = (String.Concat("Не найден сертификат контакта ", MyEmail));
                }
                else if (mod == "find contact cert")
                {
                    str = (String.Concat("Не найден сертификат контакта ", MyEmail));
                }
                else if (mod == "contact")
                {
                    str = ("Не найден сертификат для защиты электронной почты");
                }
                else if (mod == "setup")
                {
                    str = ("Не найден сертификат для защиты электронной почты");
                }
                else if (mod == "init")
                {
                    str = (String.Concat("Не найден сертификат контакта ", MyEmail, ""));
                }
            }
            else if (MyEmail.ToLower() != CertEmail.ToLower())
            {
                if (mod == "new message")
                {
                    str = (String.Concat("Е-mail отправителя ", MyEmail, " не соответствует е-mail сертификата ключа, установленного при настройке криптосистемы ", CertEmail));
                }
                else if (mod == "open smime")
                {
                    str = (String.Concat("В сертификате контакта ", MyEmail, " указан несоответствующий e-mail адрес ", CertEmail));
                }
                else if (mod == "find contact cert")
                {
                    str = (String.Concat("В сертификате контакта ", MyEmail, " указан несоответствующий e-mail адрес ", CertEmail));
                }
                else if (mod == "contact")
                {
                    str = (String.Concat("Выбран несоответствующий сертификат для контакта, предназначенный для ", CertEmail));
                }
                else if (mod == "setup")
                {
                    str = (String.Concat("Этот сертификат предназначен для другого адреса: ", CertEmail));
                }
                else if (mod == "init")
                {
                    str = (String.Concat("Сертификат ящика ", MyEmail, " предназначен для другого адреса: ", CertEmail));
                }
            }
            else
            {
                flag = true;
            }
            if (!flag)
            {
                // Policy 1 refuses outright: the mod-specific consequence is appended and a
                // warning is shown only when ShowError is set and no silent request was made.
                if (CryptCheckEmailEvent == 1)
                {
                    if (mod == "new message")
                    {
                        str = (String.Concat(str, Environment.NewLine, "Невозможно создать криптозащищенное письмо"));
                    }
                    else if (mod == "open smime")
                    {
                        str = (String.Concat(str, Environment.NewLine, "Открытие письма невозможно"));
                    }
                    else if (mod == "find contact cert")
                    {
                        str = (String.Concat(str, Environment.NewLine, "Доступ к сертификату невозможен"));
                    }
                    else if (mod == "contact")
                    {
                        str = (String.Concat(str, Environment.NewLine, "Замените или уберите сертификат"));
                    }
                    else if (mod == "setup")
                    {
                        str = (String.Concat(str, Environment.NewLine, "Настройки были отклонены"));
                    }
                    else if (mod == "init")
                    {
                        str = (String.Concat(str, Environment.NewLine, "Инициализация не выполнена"));
                    }
                    if (ShowError && !CanUseCert_NoRequest)
                    {
                        WarningDialogue(str);
                    }
                }
                else if (CryptCheckEmailEvent == 2)
                {
                    string str2 = "";
                    if (mod == "new message")
                    {
                        str2 = (String.Concat(str, Environment.NewLine, "Всё равно создать криптозащищенное письмо?"));
                    }
                    else if (mod == "open smime")
                    {
                        str2 = (String.Concat(str, Environment.NewLine, "Всё равно открыть письмо?"));
                    }
                    else if (mod == "find contact cert")
                    {
                        str2 = (String.Concat(str, Environment.NewLine, "Всё равно использовать этот сертификат?"));
                    }
                    else if (mod == "contact")
                    {
                        str2 = (String.Concat(str, Environment.NewLine, "Всё равно сохранить контакт?"));
                    }
                    else if (mod == "setup")
                    {
                        str2 = (String.Concat(str, Environment.NewLine, "Всё равно сохранить настройки?"));
                    }
                    else if (mod == "init")
                    {
                        str2 = (String.Concat(str, Environment.NewLine, "Всё равно выполнить инициализацию?"));
                    }
                    if (CanUseCert_NoRequest || !ShowError ||
                        ConfirmDialogue("Доступ к сертификату", str2, "Да", "Нет", "/graphics/dlgWarning.png") != 1)
                    {
                        str = (String.Concat(str, Environment.NewLine, "Запрещено пользователем"));
                    }
                    else
                    {
                        flag = true;
                        str = (String.Concat(str, Environment.NewLine, "Разрешено пользователем"));
                    }
                }
                else if (CryptCheckEmailEvent == 3)
                {
                    flag = true;
                    if (ShowError && !CanUseCert_NoRequest)
                    {
                        WarningDialogue(str);
                    }
                }
            }
            CanUseCert_ResMsg = str;
            // CanUseCert_NoRequest is one-shot: a caller sets it right before the call it applies
            // to, and it is always cleared here.
            CanUseCert_NoRequest = false;
            return flag;
        }

        /// <summary>
        /// Builds the short preview shown for a message. The text is trimmed of trailing breaks and
        /// cut to MaxPreviewLength; when the cut removed the KW_NOQUOTE marker it is put back at
        /// the end, then the other control keywords are removed, all line breaks are rewritten as
        /// CRLF and unprintable characters are stripped.
        /// </summary>
        public static string SmartPreviewMessage(string _str)
        {
            // A zero or negative limit switches previews off entirely.
            if (MaxPreviewLength <= 0)
            {
                return "";
            }
            string str = RemoveEndLineBreaks(_str);
            try
            {
                if (str.Length > MaxPreviewLength)
                {
                    str = str.Substring(0, MaxPreviewLength);
                }
                // Both searches ignore case, so the marker is restored only when the original
                // contains it and the truncated text no longer does.
                if (_str.ToLower().IndexOf(KW_NOQUOTE.ToLower()) >= 0 && str.ToLower().IndexOf(KW_NOQUOTE.ToLower()) < 0)
                {
                    try
                    {
                        // Room is made for a space plus the marker, so a preview cut at the limit
                        // stays exactly at the limit: with a limit of 100 and a 9-character
                        // marker, 100 characters become 90, and adding " " plus the marker brings
                        // it back to 100.
                        str = str.Substring(0, str.Length - (KW_NOQUOTE.Length + 1));
                    }
                    catch (Exception exception)
                    {
                        if (DebugMode)
                        {
                            DebugMsg(String.Concat("СОБЫТИЕ №253:   ", exception.Message));
                        }
                    }
                    // If the text was too short to shorten, the Substring failure is only logged
                    // and the marker is still appended, so the preview can grow past the limit.
                    str = String.Concat(str, " ", KW_NOQUOTE);
                }
            }
            catch
            {
                // Any other failure returns the OpenForRead value instead of a preview.
                return OpenForRead;
            }
            // The keywords are removed after the length cut, so the final preview can be shorter
            // than MaxPreviewLength. The three replacements first collapse CRLF and a lone CR into
            // LF and then expand every LF to CRLF, giving uniform breaks.
            return UnprintableRemove(str.Replace(KW_AUTOOPEN, "").Replace(KW_AUTOPRINT, "").Replace(KW_NOTSAVE, "").Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "\r\n"));
        }

        public static bool isSmallScreen()
        {
            // A height of exactly 1000 counts as not small.
            return deskHeight < 1000;
        }

        /// <summary>
        /// Click handler for attachment buttons; it passes the main window's Win32 handle as owner
        /// and an empty command, which makes the overload below show the choice dialog.
        /// </summary>
        public static void btnAtt_Click(object sender, RoutedEventArgs e)
        {
            btnAtt_Click((new System.Windows.Interop.WindowInteropHelper(mainform)).Handle, sender, "");
        }

        /// <summary>
        /// Handles an attachment button whose Tag holds the attachment source and whose Uid holds
        /// the file name. It chooses a title and icon from the extension, takes the action either
        /// from cmd or from the dialog's Tag, resolves the file, and then opens, saves, prints, or
        /// imports it as a certificate. An empty Tag does nothing, and every failure is only
        /// logged.
        /// </summary>
        public static void btnAtt_Click(IntPtr HostedWindow, object sender, string cmd)
        {
            try
            {
                bool asImportCert = false;
                Button _sender = (Button)sender;
                string tag = _sender.Tag.ToString();
                if (tag.Length > 0)
                {
                    dlgAttachOpen Dlg = new dlgAttachOpen();
                    Dlg.InternalView.Visibility = Visibility.Collapsed;
                    Dlg.Tag = ("");
                    Dlg.Message.Text = (_sender.Uid);
                    Dlg.Title = ("Вложенный файл");
                    // For a name such as "Report.PDF" the extension ".PDF" becomes "pdf". A name
                    // without an extension that contains "message" is treated as "eml", and a lone
                    // "." becomes empty.
                    string str3 = ExtractFileExt(_sender.Uid);
                    if (str3.Length > 1)
                    {
                        str3 = str3.Substring(1).ToLower();
                    }
                    else if (_sender.Uid.ToLower().IndexOf("message") >= 0)
                    {
                        str3 = "eml";
                    }
                    if (str3 == ".")
                    {
                        str3 = "";
                    }
                    if (str3 == "jpg" || str3 == "jpeg" || str3 == "gif" || str3 == "bmp" || str3 == "tif" || str3 == "tiff" || str3 == "png" || str3 == "wmp" || str3 == "ico")
                    {
                        Dlg.Title = ("Вложенное изображение");
                        Dlg.AttImage.Source = (new BitmapImage(new Uri("/graphics/filetype/picture.png", UriKind.Relative)));
                    }
                    else if (str3 == "rar" || str3 == "zip" || str3 == "lzh" || str3 == "arj" || str3 == "tar" || str3 == "gz" || str3 == "uue" || str3 == "bz2" || str3 == "jar" || str3 == "7-zip" || str3 == "lha" || str3 == "tar.gz" || str3 == "tar.bz2" || str3 == "bh" || str3 == "arc" || str3 == "ace" || str3 == "zoo" || str3 == "bzip2" || str3 == "xxe" || str3 == "mime" || str3 == "xpi" || str3 == "ear" || str3 == "war" || str3 == "rep" || str3 == "bk")
                    {
                        Dlg.Title = ("Вложенный архив с файлами");
                        Dlg.AttImage.Source = (new BitmapImage(new Uri("/graphics/filetype/archive.png", UriKind.Relative)));
                    }
                    else if (str3 == "xls" || str3 == "xla" || str3 == "xlb" || str3 == "xlc" || str3 == "xld" || str3 == "xlk" || str3 == "xll" || str3 == "xlm" || str3 == "xlt" || str3 == "xlv" || str3 == "xlw")
                    {
                        Dlg.Title = ("Вложенный документ MS Excel");
                        Dlg.AttImage.Source = (new BitmapImage(new Uri("/graphics/filetype/excel.png", UriKind.Relative)));
                    }
                    else if (str3 == "contact")
                    {
                        Dlg.Title = ("Вложенный файл контакта (Contact)");
                        Dlg.AttImage.Source = (new BitmapImage(new Uri("/graphics/filetype/dlgContact.png", UriKind.Relative)));
                    }
                    else if (str3 == "vcf")
                    {
                        Dlg.Title = ("Вложенный файл с контактами (vCard)");
                        Dlg.AttImage.Source = (new BitmapImage(new Uri("/graphics/dlgContacts.png", UriKind.Relative)));
                    }
                    else if (str3 == "cer")
                    {
                        Dlg.Title = ("Сертификат ключа");
                        Dlg.AttImage.Source = (new BitmapImage(new Uri("/graphics/cert.png", UriKind.Relative)));
                        // For certificates the print button is relabelled and later triggers a
                        // certificate import instead of printing.
                        asImportCert = true;
                        Dlg.btnPrintCaption.Text = ("Установить");
                    }
                    else if (str3 == "doc" || str3 == "docx" || str3 == "dot" || str3 == "rtf")
                    {
                        Dlg.Title = ("Вложенный документ MS Word");
                        Dlg.AttImage.Source = (new BitmapImage(new Uri("/graphics/filetype/word.png", UriKind.Relative)));
                    }
                    else if (str3 == "pdf")
                    {
                        Dlg.Title = ("Вложенный PDF документ (Acrobat)");
                        Dlg.AttImage.Source = (new BitmapImage(new Uri("/graphics/filetype/acrobat.png", UriKind.Relative)));
                    }
                    else if (str3 == "htm" || str3 == "html" || str3 == "mht")
                    {
                        Dlg.Title = ("Вложенная веб-страница");
                        Dlg.AttImage.Source = (new BitmapImage(new Uri("/graphics/filetype/html.png", UriKind.Relative)));
                    }
                    else if (str3 == "avi" || str3 == "asf" || str3 == "wmv" || str3 == "avs" || str3 == "mkv" || str3 == "mov" || str3 == "3gp" || str3 == "mp4" || str3 == "mpg" || str3 == "ogm" || str3 == "vob" || str3 == "rm" || str3 == "rmvb" || str3 == "ts" || str3 == "tp" || str3 == "ifo" || str3 == "nsv")
                    {
                        Dlg.Title = ("Вложенный видео ролик");
                        Dlg.AttImage.Source = (new BitmapImage(new Uri("/graphics/filetype/video.png", UriKind.Relative)));
                    }
                    else if (str3 == "mp3" || str3 == "aac" || str3 == "wav" || str3 == "wma" || str3 == "mid" || str3 == "cda" || str3 == "flac" || str3 == "m4a" || str3 == "mka" || str3 == "mp2" || str3 == "mpa" || str3 == "mpc" || str3 == "afe" || str3 == "ofr" || str3 == "ogg" || str3 == "ra" || str3 == "wv" || str3 == "tta" || str3 == "ac3" || str3 == "dts" || str3 == "asx" || str3 == "wax" || str3 == "m3u" || str3 == "m3u8" || str3 == "pls" || str3 == "kpl" || str3 == "cue" || str3 == "wvx" || str3 == "wmx")
                    {
                        Dlg.Title = ("Вложенная звукозапись");
                        Dlg.AttImage.Source = (new BitmapImage(new Uri("/graphics/filetype/sound.png", UriKind.Relative)));
                    }
                    else if (str3 == "txt" || str3 == "djvu")
                    {
                        Dlg.Title = ("Вложенный текстовый документ");
                        Dlg.AttImage.Source = (new BitmapImage(new Uri("/graphics/filetype/text.png", UriKind.Relative)));
                    }
                    else if (str3 == "ppt" || str3 == "pptx" || str3 == "pps" || str3 == "ppsx")
                    {
                        Dlg.Title = ("Вложенная презентация MS PowerPoint");
                        Dlg.AttImage.Source = (new BitmapImage(new Uri("/graphics/filetype/powerpoint.png", UriKind.Relative)));
                    }
                    else if (str3 == "eml" || str3 == "msg")
                    {
                        Dlg.Title = ("Вложенный конверт с письмом");
                        Dlg.AttImage.Source = (new BitmapImage(new Uri("/graphics/filetype/email.png", UriKind.Relative)));
                    }
                    else if (str3 == "flv" || str3 == "fla" || str3 == "swf")
                    {
                        Dlg.Title = ("Вложенный Flash ролик");
                        Dlg.AttImage.Source = (new BitmapImage(new Uri("/graphics/filetype/flash.png", UriKind.Relative)));
                    }
                    else if (str3 == "vsd" || str3 == "vss" || str3 == "vst" || str3 == "vdx" || str3 == "vsx" || str3 == "vsx")
                    {
                        Dlg.Title = ("Вложенная блок-схема MS Visio");
                        Dlg.AttImage.Source = (new BitmapImage(new Uri("/graphics/filetype/visio.png", UriKind.Relative)));
                    }
                    else if (str3 == "exe" || str3 == "com" || str3 == "bat" || str3 == "lnk" || str3 == "cmd" || str3 == "msi" || str3 == "cab")
                    {
                        Dlg.Title = ("ВНИМАНИЕ!!! Вложенный запуск приложения");
                        Dlg.AttImage.Source = (new BitmapImage(new Uri("/graphics/filetype/prog.png", UriKind.Relative)));
                    }
                    else if (str3 == "psd")
                    {
                        Dlg.Title = ("Вложенный рисунок PhotoShop");
                        Dlg.AttImage.Source = (new BitmapImage(new Uri("/graphics/filetype/photoshop.png", UriKind.Relative)));
                    }
                    // The print button is hidden and made unclickable unless the attachment is a
                    // certificate or isFilePrintable accepts its name.
                    if (!(asImportCert || isFilePrintable(_sender.Uid)))
                    {
                        Dlg.btnPrint.Visibility = Visibility.Hidden;
                        Dlg.btnPrint.IsHitTestVisible = false;
                    }
                    PlaySound("dialogue");
                    canTopInfo = false;
                    bool dialogAccepted = true;
                    // A non-empty cmd skips the dialog and counts as accepted, so callers can run
                    // an action directly; otherwise the dialog must return true and it leaves the
                    // chosen action in its Tag, which was cleared to "" above.
                    if (String.IsNullOrEmpty(cmd))
                    {
                        dialogAccepted = Dlg.ShowDialog() == true;
                    }
                    if (dialogAccepted)
                    {
                        canTopInfo = true;
                        string str4 = _sender.Tag.ToString();
                        if (str4.Length == 0)
                        {
                            try
                            {
                                Dlg.Close();
                            }
                            catch (Exception exception)
                            {
                                if (DebugMode)
                                {
                                    DebugMsg(String.Concat("СОБЫТИЕ №254:   ", exception.Message));
                                }
                            }
                            return;
                        }
                        string str = cmd;
                        if (String.IsNullOrEmpty(str))
                        {
                            str = Dlg.Tag.ToString();
                        }
                        if (str == "open" || str == "save" || str == "print")
                        {
                            // A Tag starting with "*" refers to an attachment that must first be
                            // extracted; the rest of the Tag is the source passed to ExtractEmail,
                            // and a bare "*" ends the handler with nothing done.
                            if (tag.Substring(0, 1) == "*")
                            {
                                if (tag.Length > 1)
                                {
                                    tag = tag.Substring(1);
                                }
                                else
                                {
                                    try
                                    {
                                        Dlg.Close();
                                    }
                                    catch (Exception exception2)
                                    {
                                        if (DebugMode)
                                        {
                                            DebugMsg(String.Concat("СОБЫТИЕ №256:   ", exception2.Message));
                                        }
                                    }
                                    return;
                                }
                                // The target is built from the attachment name inside
                                // TempMailPath; if it resolves outside that folder the path is
                                // blanked, so nothing is extracted and the existence check below
                                // fails.
                                str4 = AddSlashPath(TempMailPath) + _sender.Uid;
                                if (!IsPathInsideFolder(str4, TempMailPath))
                                {
                                    str4 = "";
                                }
                                mainform.extEditMode = true;
                                // Any earlier copy with the same name is removed first, so the
                                // file is always extracted from this message.
                                if (str4.Length > 0)
                                {
                                    WaitForDeleteFile(str4);
                                    mainform.ExtractEmail(tag, TempMailPath, "preview", true);
                                }
                            }
                        }
                        // For a Tag without "*", str4 is the Tag itself and is used as a ready
                        // file path; nothing happens if that file does not exist.
                        if (SafeFileExists(str4))
                        {
                            if (str == "open")
                            {
                                RunFile(HostedWindow, str4);
                            }
                            else if (str == "save")
                            {
                                SaveFileAs(HostedWindow, str4, _sender.Uid, Dlg.Title);
                            }
                            else if (str == "print")
                            {
                                // For a certificate, the print action imports it through the main
                                // form instead of sending it to a printer.
                                if (asImportCert)
                                {
                                    mainform._OnImportCert(str4, true);
                                }
                                else
                                {
                                    PrintFile(str4);
                                }
                            }
                        }
                    }
                    // canTopInfo is restored here as well, because the branch above that does this
                    // is skipped when the dialog is cancelled.
                    canTopInfo = true;
                    try
                    {
                        Dlg.Close();
                    }
                    catch (Exception exception1)
                    {
                        if (DebugMode)
                        {
                            DebugMsg(String.Concat("СОБЫТИЕ №257:   ", exception1.Message));
                        }
                    }
                }
            }
            catch (Exception exception3)
            {
                if (DebugMode)
                {
                    DebugMsg(String.Concat("СОБЫТИЕ №258:   ", exception3.Message));
                }
            }
        }

        /// <summary>
        /// True only when path resolves to something strictly inside folder. Example: folder
        /// "C:\Mail\Temp" and path "C:\Mail\Temp\..\x.txt" resolve to "C:\Mail\x.txt", which does
        /// not start with "C:\Mail\Temp\", so the result is false.
        /// </summary>
        private static bool IsPathInsideFolder(string path, string folder)
        {
            try
            {
                string baseDir = AddSlashPath(folder);
                // An empty folder falls back to the current directory.
                string basePath = Path.GetFullPath(String.IsNullOrEmpty(baseDir) ? "." : baseDir);
                // The trailing separator keeps a sibling such as "C:\Mail\Temp2" from passing as a
                // child of "C:\Mail\Temp".
                if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    basePath = basePath + Path.DirectorySeparatorChar;
                }
                string fullPath = Path.GetFullPath(path);
                // The comparison ignores case, as Windows paths do, and the length test rejects
                // the folder itself.
                return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase) && fullPath.Length > basePath.Length;
            }
            catch
            {
                // Paths that GetFullPath cannot handle, such as ones with invalid characters, are
                // treated as outside.
                return false;
            }
        }

        /// <summary>
        /// Writes an HTML reply header into the file through InsertToHtmlFile: a shaded table row
        /// with subject, sender, recipients and date between two BreakTextLine separators, followed
        /// by an opening row whose last cell is left open for the quoted text.
        /// </summary>
        public static void AddReplyTagIntoHtmlFile(string filepath, string date, string subject, string from, string to, string att)
        {
            try
            {
                // Angle brackets are stripped from each field so values like "Name <box>" cannot
                // form tags inside the inserted markup; the nested Concat calls only join the
                // pieces in the order shown.
                InsertToHtmlFile(String.Concat(String.Concat(String.Concat(String.Concat(String.Concat(String.Concat(String.Concat(String.Concat(String.Concat("<span " + TagHtmlStyle + ">&nbsp;<br>&nbsp;<br>", "<table border=0 cellspacing=0 cellpadding=0>"), "<tr bgcolor='#CBDBEE'><td colspan=3 style='line-height: 7pt'>"), "<font size=1 face='Verdana' color='#CBDBEE'>", BreakTextLine, "</font>"), "<font size=1 face='Verdana' color='#1651AF'><br><b>&nbsp;Тема:</b>&nbsp;&nbsp;&nbsp;", subject.Replace(">", "").Replace("<", ""), "</font>"), "<font size=1 face='Verdana' color='#1651AF'><br><br><b>&nbsp;От кого:</b>&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;", from.Replace(">", "").Replace("<", ""), "</font>"), "<font size=1 face='Verdana' color='#1651AF'><br><br><b>&nbsp;Кому:</b>&nbsp;&nbsp;&nbsp;", to.Replace(">", "").Replace("<", ""), "</font>"), "<font size=1 face='Verdana' color='#1651AF'><br><br><b>&nbsp;Дата:</b>&nbsp;&nbsp;&nbsp;", date.Replace(">", "").Replace("<", ""), "</font>"), "<font size=1 face='Verdana' color='#CBDBEE'><br>", BreakTextLine, "</font></td></tr>"), "<tr><td width=3 bgcolor='#CBDBEE'></td><td width=10>&nbsp;</td><td><br>"), "", filepath, 0);
            }
            catch (Exception exception)
            {
                if (DebugMode)
                {
                    DebugMsg(String.Concat("СОБЫТИЕ №259:   ", exception.Message));
                }
            }
        }

        /// <summary>
        /// Rewrites a plain-text file as a reply: a header block with subject, sender, recipients
        /// and date between BreakTextLine separators, followed by the old content quoted with "&gt;
        /// ". When the file does not exist it is created with only the header, in DP_Encoding.
        /// </summary>
        public static void AddReplyTagIntoTextFile(string filepath, string date, string subject, string from, string to, string att)
        {
            try
            {
                ArrayList arrayLines = new ArrayList();
                arrayLines.Add(" ");
                arrayLines.Add(" ");
                arrayLines.Add(" ");
                arrayLines.Add(BreakTextLine);
                arrayLines.Add(String.Concat("Тема:   ", subject.Replace(">", "").Replace("<", "")));
                arrayLines.Add(String.Concat("От кого:       ", from.Replace(">", "").Replace("<", "")));
                arrayLines.Add(String.Concat("Кому:   ", to.Replace(">", "").Replace("<", "")));
                arrayLines.Add(String.Concat("Дата:   ", date.Replace(">", "").Replace("<", "")));
                arrayLines.Add(BreakTextLine);
                arrayLines.Add(" ");
                // The detected encoding of an existing file is reused for writing, so the file
                // keeps its encoding after the rewrite.
                Encoding fileEncoding = DP_Encoding;
                if (SafeFileExists(filepath))
                {
                    fileEncoding = getFileEncoding(filepath);
                    using (StreamReader SR = new StreamReader(filepath, fileEncoding))
                    {
                    for (string str = SR.ReadLine(); str != null; str = SR.ReadLine())
                    {
                        string str2 = str;
                        // Only lines made entirely of spaces stay unquoted; for example "Hello"
                        // becomes "> Hello" while "   " is kept as it is, and a tab counts as
                        // content.
                        if (str2.Replace(" ", "").Length > 0)
                        {
                            str2 = String.Concat("> ", str2);
                        }
                        arrayLines.Add(str2);
                    }
                    SR.Close();
                    SR.Dispose();
                    }
                }
                // The whole file is read into memory before this point because FileMode.Create
                // truncates it on open.
                using (FileStream fs = new FileStream(filepath, FileMode.Create))
                using (StreamWriter outStream = new StreamWriter(fs, fileEncoding))
                {
                foreach (string line in arrayLines)
                {
                    outStream.WriteLine(line);
                }
                outStream.Close();
                outStream.Dispose();
                fs.Dispose();
                }
            }
            catch (Exception exception)
            {
                if (DebugMode)
                {
                    DebugMsg(String.Concat("СОБЫТИЕ №260:   ", exception.Message));
                }
            }
        }

    }

}
