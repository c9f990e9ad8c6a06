/*
 * Static helpers on the partial App class that the rest of the program calls directly. They cover
 * reply-tag handling in subjects, quoted-printable decoding, tolerant number and date conversion,
 * path splitting, XML edits of mailbox and mail-folder settings, sound playback, notification
 * cleanup, the startup registry value and small modal dialogs. Most methods catch their own
 * exceptions and return a fallback such as "", 0, the input or DateTime.Now, logging through
 * DebugMsg only while DebugMode is set. The sound helpers share audioPlayer, which InitAudioPlayer
 * creates, and the SoundEffects flag, which any sound failure clears so later calls stay silent.
 * GetAtt and SetAtt treat a string as comma-separated fields numbered from 1, and StrToInt relies
 * on GetAtt.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using DP_Archive;
using DP_WPF;
using Microsoft.Win32;
using Telerik.Windows.Controls;

namespace PridaTix
{
    /// <summary>
    /// Класс App переопределяет файл App.xaml
    /// </summary>
    public partial class App
    {
        // создает единую строку с разделителями "," из массива значений
        public static string StringsToString(string[] strings, bool TakeOnlyFirst)
        {
            // Joins the elements with ", " and stops after the first when TakeOnlyFirst is set, so
            // {"a","b"} gives "a, b" or just "a". An empty array returns "" without calling
            // RemoveEndLineBreaks, and a null array throws from Count().
            string ret = "";
            if (strings.Count() > 0)
            {
                var s = new StringBuilder("");
                foreach (var str in strings)
                {
                    // The separator is written before every element except the first, so no
                    // trailing comma has to be trimmed afterwards.
                    if (s.Length > 0)
                    {
                        s.Append(", ");
                    }
                    s.Append(str);
                    if (TakeOnlyFirst)
                    {
                        break;
                    }
                }
                ret = RemoveEndLineBreaks(s.ToString());
            }
            return ret;
        }

        // addording tags in a subject line - "Re" and etc.
        public static string AddTagToSubject(string subject, string tag)
        {
            // Matching ignores case: both strings are lowered once, and the positions found in the
            // lowered copy are then used to cut the original subject.
            string tag_lower = tag.ToLower();
            string s_lower = subject.ToLower();
            if (s_lower.Length == 0)
            {
                // An empty subject gets only the bare tag, e.g. tag "Re" gives "Re: ".
                return (tag + ": ");
            }

            // Default result when neither form of the tag is found: the tag and a colon are
            // prepended to the subject after RemoveSpaces.
            string ret = tag + ": " + RemoveSpaces(subject);
            int tag_skob_pos = s_lower.IndexOf(tag_lower + ":"); // возможно, тэг уже присутствует в строке
            // The tag counts only as a word of its own, so "Feature: x" holds no "Re:".
            if (tag_skob_pos > 0 && char.IsLetter(s_lower[tag_skob_pos - 1])) tag_skob_pos = -1;
            int skobka_pos = s_lower.IndexOf(tag_lower + "[");   // строка вида "Re[2]:...."
            // The plain "tag:" form is checked first, so it wins when a subject holds both forms.
            // The text after the colon is kept and anything before the tag is dropped: "Re: Hello"
            // with tag "Re" becomes "Re[2]: " followed by RemoveSpaces of " Hello".
            if (tag_skob_pos >= 0)
            {  // строка вида "Re: ...."
                ret = "";
                if (tag_skob_pos < s_lower.Length - 1)
                {
                    ret = RemoveSpaces(subject.Substring(tag_skob_pos + tag.Length + 1, s_lower.Length - (tag_skob_pos + tag.Length + 1)));
                }
                return ret = tag + "[2]: " + ret;
            }
            else if (skobka_pos >= 0)
            { // строка вида "Re[2]:...."
                // The closing bracket is searched from the tag onward, and it must lie beyond the
                // "[" so the number text is not empty. For "Re[3]: Hi" the tag is at 0, "]" at 4
                // and the number text is "3". "Re[]" or a missing "]" falls through to the default
                // result.
                int end_skobka_pos = s_lower.IndexOf("]", skobka_pos);
                if (end_skobka_pos > skobka_pos + tag.Length + 1)
                {
                    string suffix = "";
                    if (end_skobka_pos < s_lower.Length - 1)
                    {
                        // The suffix is everything after "]", so ": Hi" here. A leading colon is
                        // removed only once the suffix has passed through RemoveSpaces.
                        suffix = RemoveSpaces(subject.Substring(end_skobka_pos + 1, s_lower.Length - (end_skobka_pos + 1)));
                    }
                    if (suffix.Length > 0)
                    {
                        if (suffix.Substring(0, 1) == ":")
                        {
                            suffix = suffix.Remove(0, 1);
                        }
                    }
                    // A second RemoveSpaces is needed because removing the colon can expose a
                    // space, as ": Hi" becomes " Hi".
                    suffix = RemoveSpaces(suffix);
                    var n_s = RemoveSpaces(subject.Substring(skobka_pos + tag.Length + 1, end_skobka_pos - (skobka_pos + tag.Length + 1)));
                    int n = -1;
                    if (n_s.Length > 0)
                    {
                        try
                        {
                            // The counter is parsed and increased, so "Re[3]: Hi" becomes "Re[4]:
                            // " plus "Hi". Non-numeric text throws into the catch, and a negative
                            // number skips the return; both cases end with the default "tag:
                            // subject" result.
                            n = Convert.ToInt32(n_s);
                            if (n >= 0)
                            {
                                n++;
                                return (tag + "[" + n.ToString() + "]: " + suffix);
                            }
                        }
                        catch (Exception excp)
                        {
                            if (DebugMode)
                            {
                                DebugMsg("СОБЫТИЕ №59:   " + excp.Message);
                            }
                        }
                    }
                }
            }
            return ret;
        }

        // вставляет в файл строку на укзанное место
        public static void InsertToTextFile(string str, string filepath, int iInsertAtLineNumber = 0)
        {
            try
            {
                // A missing file is created holding only str, written with DP_Encoding.
                if (!SafeFileExists(filepath))
                {
                    StringToFile(str, filepath, DP_Encoding);
                    return;
                }
                var lines = new ArrayList();
                // Existing lines are read with the encoding that getFileEncoding reports but
                // written back with DP_Encoding, so an insert can change the file's encoding.
                var enc = getFileEncoding(filepath);
                using (var original = new StreamReader(filepath, enc))
                {
                string currentLine;
                while ((currentLine = original.ReadLine()) != null)
                {
                    lines.Add(currentLine);
                }
                original.Close();
                original.Dispose();
                }
                // The index is zero-based: 0 puts str before the first line, and an index at or
                // past the line count appends it, so 10 on a 3-line file adds a fourth line. A
                // negative index makes Insert throw into the catch before anything is rewritten,
                // leaving the file unchanged.
                if (lines.Count > iInsertAtLineNumber)
                {
                    lines.Insert(iInsertAtLineNumber, str);
                }
                else
                {
                    lines.Add(str);
                }
                // FileMode.Create truncates the file before all lines are written back. Every
                // line, the last one included, ends with the writer's line terminator.
                using (var file = new FileStream(filepath, FileMode.Create))
                using (var writer = new StreamWriter(file, DP_Encoding))
                {
                foreach (string line in lines)
                {
                    writer.WriteLine(line);
                }
                writer.Close();
                writer.Dispose();
                file.Dispose();
                }
            }
            catch (Exception excp)
            {
                if (DebugMode)
                {
                    DebugMsg("СОБЫТИЕ №60:   " + excp.Message);
                }
            }
        }

        // возвращает строку со вырезанной первой подстрокой
        public static string RemoveStr(string source, string str)
        {
            // Only the first occurrence is removed, found ignoring case, and the casing of the
            // rest of the text is kept: RemoveStr("Fwd: Hello", "fwd: ") gives "Hello". An empty
            // source or empty str returns source unchanged.
            string ret = source;
            if (ret.Length > 0 && str.Length > 0)
            {
                int n1 = ret.ToLower().IndexOf(str.ToLower());
                if (n1 < 0)
                {
                    return (ret);
                }
                int n2 = n1 + str.Length;
                ret = "";
                if (n1 > 0)
                {
                    ret = source.Substring(0, n1);
                }
                int n3 = source.Length - 1;
                if (n2 <= n3)
                {
                    ret = ret + source.Substring(n2, n3 - n2 + 1);
                }
            }
            return ret;
        }

        // устанавливает в XML-файле параметр свойств почтового каталога
        public static void setMailFolderProperty(string fldHeader, string fldName, string fldParent,
            string MailBoxName, string MFP_Name, string MFP_Value)
        {
            // An empty argument other than fldParent makes the call do nothing. A null argument
            // throws here, because this check sits outside any try.
            if (fldHeader.Length == 0 || fldName.Length == 0 || MailBoxName.Length == 0
                    || MFP_Name.Length == 0 || MFP_Value.Length == 0)
            {
                return;
            }
            // стандартный почтовый каталог
            string defres = MailFolderPath + MailBoxName + "\\" + fldName;
            // The edited file is mailfolders.xml inside the mailbox's own subfolder of
            // MailFolderPath. fldName is passed on as the folder type, so folders are matched on
            // their fEvent element, not on a display name.
            _setMailFolderProperty(MailFolderPath + MailBoxName + "\\mailfolders.xml",
                fldHeader, fldName, fldParent, defres, MFP_Name, MFP_Value);
        }

        /// <summary>
        /// Loads the XML and updates every folders/folder element whose fEvent equals fldtype
        /// (ignoring case) and whose MFP_Name child differs from MFP_Value. The document is saved
        /// only when something changed, so a repeated call with the same value leaves the file
        /// untouched. A missing file does nothing. If a folder lacks fEvent or the MFP_Name child,
        /// the lazy query throws inside the loop; the catch logs it and nothing is saved, even for
        /// folders already changed in memory.
        /// </summary>
        public static void _setMailFolderProperty(string fldxml, string fldHeader, string fldtype, string fldParent,
            string defres, string MFP_Name, string MFP_Value)
        {
            try
            {
                if (SafeFileExists(fldxml))
                {
                    var doc = XDocument.Load(fldxml);
                    var folders =
                            doc.Elements("folders").Elements("folder")
                                .Where(folder => (folder.Element("fEvent").Value.ToLower() == fldtype.ToLower())
                                    && (folder.Element(MFP_Name).Value != MFP_Value));

                    bool f_mod = false;
                    // The Where is evaluated lazily as the loop advances, so each folder is tested
                    // just before it is changed. Once changed, a folder no longer differs from
                    // MFP_Value.
                    foreach (var folder in folders)
                    {
                        folder.Element(MFP_Name).Value = MFP_Value;
                        f_mod = true;
                    }
                    // Saving only on change avoids rewriting the file, and changing its timestamp,
                    // when every matching folder already holds the value.
                    if (f_mod)
                    {
                        doc.Save(fldxml);
                    }
                }
            }
            catch (Exception excp)
            {
                if (DebugMode)
                {
                    DebugMsg("СОБЫТИЕ №61:   " + excp.Message);
                }
            }
        }

        // устанавливает в XML-файле параметр свойств почтового ящика
        public static void setMailBoxProperty(string MailBoxName, string MailBoxHeader,
            string MFP_Name, string MFP_Value)
        {
            try
            {
                string mailxml = MailFolderPath + "mailboxes.xml";
                if (SafeFileExists(mailxml))
                {
                    var doc = XDocument.Load(mailxml);
                    // A mailbox matches only when its mbName equals MailBoxHeader and its
                    // mbMailAddress equals MailBoxName, both ignoring case, so the MailBoxName
                    // parameter carries the address. The same rules on saving and on missing
                    // elements apply as for folders.
                    var mailboxes =
                            doc.Elements("mailboxes").Elements("mailbox")
                                .Where(mailbox => (mailbox.Element("mbName").Value.ToLower() == MailBoxHeader.ToLower())
                                    && (mailbox.Element("mbMailAddress").Value.ToLower() == MailBoxName.ToLower())
                                    && (mailbox.Element(MFP_Name).Value != MFP_Value));
                    bool f_mod = false;
                    foreach (var mb in mailboxes)
                    {
                        mb.Element(MFP_Name).Value = MFP_Value;
                        f_mod = true;
                    }
                    if (f_mod)
                    {
                        doc.Save(mailxml);
                    }
                }
            }
            catch (Exception excp)
            {
                if (DebugMode)
                {
                    DebugMsg("СОБЫТИЕ №62:   " + excp.Message);
                }
            }
        }

        // конвертирует строку в целом числе
        public static int StrToInt(string s)
        {
            // Uses 0 as the fallback when the text is missing or not a number.
            return (StrToInt(s, 0));
        }

        // конвертирует строку в целом числе
        public static int StrToInt(string s, int defValue)
        {
            if (!(String.IsNullOrEmpty(s)))
            {
                // GetAtt takes the second comma field, so "mail.host,110" gives 110. For text
                // without a comma GetAtt returns the text cut at its first space, so "25" stays 25
                // and "25 x" gives 25. Empty, null or unparsable input returns defValue.
                s = GetAtt(2, s);   // выделяем порт из IP-адреса
                if (s.Length > 0)
                {
                    try
                    {
                        return (Convert.ToInt32(s));
                    }
                    catch
                    {
                        return defValue;
                    }
                }
            }
            return defValue;
        }

        // конвертирует строку в дробное число
        public static Double StrToDbl(string s)
        {
            return (StrToDbl(s, 0));
        }

        // конвертирует строку в дробное число
        public static Double StrToDbl(string s, Double defValue)
        {
            if (s.Length > 0)
            {
                try
                {
                    return (Convert.ToDouble(s.Replace(",", "."), CultureInfo.InvariantCulture));
                }
                catch
                {
                    return defValue;
                }
            }
            return defValue;
        }

        // сейф-версия для сохранения в файл
        public static bool myWriteAllText(string filepath, string str, Encoding code)
        {
            // Each Close and Dispose has its own try, so a failure in one is logged and the
            // remaining steps still run. The method then returns true even if closing, which
            // flushes the buffered text, failed. An empty path, or a failure while opening or
            // writing, returns false.
            try
            {
                if (filepath.Length > 0)
                {
                    using (var file = new FileStream(filepath, FileMode.Create))
                    using (var writer = new StreamWriter(file, code))
                    {
                    writer.Write(str);
                    try
                    {
                        writer.Close();
                    }
                    catch (Exception excp)
                    {
                        if (DebugMode)
                        {
                            DebugMsg("СОБЫТИЕ №64:   " + excp.Message);
                        }
                    }
                    try
                    {
                        file.Close();
                    }
                    catch (Exception excp)
                    {
                        if (DebugMode)
                        {
                            DebugMsg("СОБЫТИЕ №65:   " + excp.Message);
                        }
                    }
                    try
                    {
                        writer.Dispose();
                    }
                    catch (Exception excp)
                    {
                        if (DebugMode)
                        {
                            DebugMsg("СОБЫТИЕ №66:   " + excp.Message);
                        }
                    }
                    try
                    {
                        file.Dispose();
                    }
                    catch (Exception excp)
                    {
                        if (DebugMode)
                        {
                            DebugMsg("СОБЫТИЕ №67:   " + excp.Message);
                        }
                    }
                    }
                    return (true);
                }
            }
            catch
            {
            }
            return (false);
        }

        // move file
        public static void MoveFile(string inpath, string outpath)
        {
            // Nothing happens when the source is missing or when both paths are equal ignoring
            // case. If File.Move throws, the file is copied and WaitForDeleteFile is then called
            // with the source. An exception from File.Copy in that fallback is not caught here and
            // reaches the caller.
            if (inpath.Length > 0 && SafeFileExists(inpath))
            {
                if (inpath.ToLower() != outpath.ToLower())
                {
                    try
                    {
                        File.Move(inpath, outpath);
                    }
                    catch
                    {
                        File.Copy(inpath, outpath);
                        WaitForDeleteFile(inpath);
                    }
                }
            }
        }

        /// <summary>
        /// Creates the MediaPlayer that PlaySoundFile uses. If it cannot be created, SoundEffects
        /// is cleared, so PlaySound skips playback while the flag stays false.
        /// </summary>
        public static void InitAudioPlayer()
        {
            try
            {
                audioPlayer = new System.Windows.Media.MediaPlayer();
            }
            catch
            {
                App.SoundEffects = false;
            }
        }

        public static void PlaySoundFile(string AudioFile)
        {
            // Plays only while SoundEffects is on and the file exists. The path is wrapped in a
            // relative Uri, and exceptions are not caught here; only PlaySound catches them.
            if (App.SoundEffects && SafeFileExists(AudioFile))
            {
                audioPlayer.Open(new Uri(AudioFile, UriKind.Relative));
                audioPlayer.Play();
            }
        }

        public static void PlaySound(string SoundEvent)
        {
            try
            {
                // "dialogue" returns before anything else, so the dialog helpers below that pass
                // it play nothing.
                if (SoundEvent.ToLower() == "dialogue")
                {
                    return;
                }
                if (App.SoundEffects && SoundEvent.Length > 0)
                {
                    // sounds_scheme_path is joined directly to the file name, so it must end with
                    // a separator. A missing scheme folder clears SoundEffects, which silences all
                    // later calls and not just this one.
                    if (Directory.Exists(App.sounds_scheme_path))
                    {
                        string AudioFileName = "";
                        // Event names are matched ignoring case against four fixed names. Any
                        // other name leaves AudioFileName empty, and nothing plays.
                        switch (SoundEvent.ToLower())
                        {
                            case "logon":
                                AudioFileName = Snd_logon;
                                break;
                            case "mail_transport":
                                AudioFileName = Snd_mail_transport;
                                break;
                            case "mail_finish":
                                AudioFileName = Snd_mail_finish;
                                break;
                            case "call":
                                AudioFileName = Snd_call;
                                break;
                        }
                        if (AudioFileName.Length > 0)
                        {
                            App.PlaySoundFile(App.sounds_scheme_path + AudioFileName);
                        }
                    }
                    else
                    {
                        App.SoundEffects = false;
                    }
                }
            }
            catch
            {
                // Any failure, including the player not having been created, turns sound off the
                // same way.
                App.SoundEffects = false;
            }
        }

        // возвращает новое имя, если такой файл есть в каталоге - для oldfilename,newfilename - только имя файла
        public static string setFileName(string filepath, string oldfilename, string newfilename)
        {
            // Returns newfilename only when a file of that name already exists in filepath,
            // otherwise oldfilename. filepath is joined directly, so it needs a trailing
            // separator: with folder "sounds\\", "b.wav" is returned only if "sounds\\b.wav"
            // exists.
            string ret = oldfilename;
            if (newfilename.Length > 0 && SafeFileExists(filepath + newfilename))
            {
                ret = newfilename;
            }
            return ret;
        }

        public static void NotifyDispose()
        {
            // Sets stopClose to false and disposes the tray icon before calling Close. All steps
            // share one try, so a failure while disposing the icon skips Close and is ignored.
            try
            {
                App.inTray = false;
                if (notifywindow != null)
                {
                    notifywindow.stopClose = false;
                    if (notifywindow != null && notifywindow.extendedNotifyIcon != null)
                    {
                        notifywindow.extendedNotifyIcon.Dispose();
                    }
                    if (notifywindow != null)
                    {
                        notifywindow.Close();
                    }
                }
            }
            catch
            {
            }
        }

        // Converts a bool to string "True" or "False"
        public static string BoolToString(bool b)
        {
            if (!b)
            {
                return ("False");
            }
            else
            {
                return ("True");
            }
        }

        public static string DecodeQuotedPrintable(string p_Text, Encoding p_Encoding)
        {
            string ret = p_Text;
            try
            {
                // Text that is empty or contains no "=" is returned as it is, and any exception
                // below also returns the original text.
                if (p_Text.Length == 0 || p_Text.IndexOf("=") < 0)
                {
                    return ret;
                }
                // The text is cleaned first: "?=" markers, line breaks and spaces are removed,
                // "==" is collapsed to "=", and "_" becomes a space, as in encoded-word headers.
                // An "=" is then put in front.
                string ss = "=" + p_Text.Replace("?=", "").Replace("?=", "").Replace("\r", "")
                        .Replace("\n", "").Replace("\r", "").Replace("==", "=")
                        .Replace(" ", "").Replace("_", " ");
                var ms = new MemoryStream();
                var buffer = ss.ToCharArray();
                // "=" followed by two hex digits becomes one byte, so "=41" gives 0x41, and the
                // index skips past both digits. If the pair is not valid hex, the
                // "=" itself is written as a byte and the following characters are read normally.
                // Every other character is written as its own code.
                for (int i = 0; i != buffer.Length; i++)
                {
                    char head = buffer[i];
                    if (head == '=')
                    {
                        if (i + 1 >= buffer.Length)
                        {
                            break;
                        }
                        if (buffer[i + 1] == '\r' || buffer[i + 1] == '\n')
                        {
                            i += 2; continue;
                        }
                        try
                        {
                            ms.WriteByte(Convert.ToByte(buffer[i + 1].ToString() + buffer[i + 2].ToString(), 16));
                            i += 2;
                        }
                        catch
                        {
                            ms.WriteByte(Convert.ToByte(buffer[i]));
                        }
                    }
                    else
                    {
                        ms.WriteByte(Convert.ToByte(buffer[i]));
                    }
                }
                // The collected bytes are decoded with the caller's encoding, e.g. bytes 0xC3 0xA9
                // read as UTF-8 give "é".
                return (p_Encoding.GetString(ms.ToArray()));
            }
            catch
            {
                return (ret);
            }
        }

        public static byte Ord(string ch)
        {
            if (ch.Length == 0)
            {
                return (0);
            }
            // Returns the first byte of ch in Encoding.Default (the system ANSI code page, reached
            // through the ASCIIEncoding type name). An empty string gives 0 and null throws.
            return (System.Text.ASCIIEncoding.Default.GetBytes(ch)[0]);
        }

        public static char Chr(byte code)
        {
            // Convert.ToChar takes the byte as a Unicode code point directly, without any code
            // page, so 0xC0 always gives U+00C0 "À", whatever code page Ord used.
            return (Convert.ToChar(code));
        }

        public static bool UnprintableExists(string source)
        {
            if (source != null && Regex.Match(source, @"[\x01-\x1F]").Success)
            {
                return true;
            }
            if (source != null && source.Length > 0)
            {
                foreach (int chr in source)
                {
                    if (chr == 0 || chr == '�')
                    {
                        return (true);
                    }
                }
            }

            return (false);
        }

        public static string UnprintableRemove(string source)
        {
            try
            {
                // Negative bounds select the default mode of the three-argument overload. An
                // exception there returns "".
                return (UnprintableRemove(source, -1, -1));
            }
            catch
            {
            }
            return ("");
        }

        public static string UnprintableRemove(string source, int Code)
        {
            try
            {
                // Removes one character code only, by passing it as both bounds.
                return (UnprintableRemove(source, Code, Code));
            }
            catch
            {
            }
            return ("");
        }

        public static string UnprintableRemove(string _source, int CodeFrom, int CodeTo)
        {
            try
            {
                int n;
                string ret = _source;
                // A null source throws at Length and reaches the outer catch, which returns "".
                if (ret.Length > 0)
                {
                    try
                    {
                        // Default mode drops every char.IsControl character, tabs included, except
                        // CR, LF and the first character of Environment.NewLine. Range mode
                        // removes each code from CodeFrom to CodeTo inclusive, so (9, 10) strips
                        // tabs and line feeds, and CodeFrom > CodeTo removes nothing in that step.
                        if (CodeFrom < 0 || CodeTo < 0)
                        {
                            var sb = new StringBuilder(ret.Length);
                            foreach (char c in ret)
                            {
                                if (!char.IsControl(c) ||
                                    c == Environment.NewLine[0] || c == '\n' || c == '\r')
                                {
                                    sb.Append(c);
                                }
                            }
                            ret = sb.ToString();
                        }
                        else
                        {
                            for (int i = CodeFrom; i <= CodeTo; i++)
                            {
                                while ((n = ret.IndexOf((char)i)) >= 0)
                                {
                                    ret = ret.Remove(n, 1);
                                }
                            }
                        }
                        while ((n = ret.IndexOf('\x0')) >= 0)
                        {
                            ret = ret.Remove(n, 1);
                        }
                        while ((n = ret.IndexOf('�')) >= 0)
                        {
                            ret = ret.Remove(n, 1);
                        }
                    }
                    catch (Exception excp)
                    {
                        if (DebugMode)
                        {
                            DebugMsg("СОБЫТИЕ №69:   " + excp.Message);
                        }
                    }
                }
                return (ret);
            }
            catch
            {
            }
            return ("");
        }

        // количество букв chr в строке str
        public static int CharCount(string str, char chr)
        {
            try
            {
                if (!(String.IsNullOrEmpty(str)))
                {
                    // Null or empty text gives 0.
                    return (str.Count(f => f == chr));
                }
            }
            catch
            {
            }
            return (0);
        }

        // количество строчных букв в строке str
        public static int LowerCount(string str)
        {
            int ret = 0;
            try
            {
                if (!(String.IsNullOrEmpty(str)))
                {
                    for (int i = 0; i < str.Length; i++)
                    {
                        // char.IsLower is Unicode-aware, so Cyrillic letters count as well. Digits
                        // and punctuation count neither here nor in UpperCount.
                        if (char.IsLower(str[i]))
                        {
                            ret++;
                        }
                    }
                }
            }
            catch
            {
            }
            return ret;
        }

        // количество прописных букв в строке str
        public static int UpperCount(string str)
        {
            int ret = 0;
            try
            {
                if (!(String.IsNullOrEmpty(str)))
                {
                    for (int i = 0; i < str.Length; i++)
                    {
                        if (char.IsUpper(str[i]))
                        {
                            ret++;
                        }
                    }
                }
            }
            catch
            {
            }
            return ret;
        }

        public static void InformDialogue(string msgTitle, string msgText, int ShowSecundes)
        {
            try
            {
                // Shows a non-modal dlgInform holding msgText as one paragraph and returns at
                // once. The PlaySound call is a no-op for "dialogue".
                var dlg = new dlgInform();
                dlg.Title = msgTitle;
                var flowDoc = new System.Windows.Documents.FlowDocument();
                flowDoc.Blocks.Add(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(msgText)));
                dlg.Message.Document = flowDoc;
                App.PlaySound("dialogue");
                dlg.Show();
                // A positive ShowSecundes resizes the shown window to 600 by 250, stores the
                // seconds in ActionTimeAlarm and starts ActionTimer. Zero or a negative value
                // leaves the dialog at its default size with no timer.
                if (ShowSecundes > 0)
                {
                    dlg.Width = 600;
                    dlg.Height = 250;
                    dlg.ActionTimeAlarm = ShowSecundes;
                    dlg.ActionTimer.Start();
                }
            }
            catch (Exception excp)
            {
                if (DebugMode)
                {
                    DebugMsg("СОБЫТИЕ №71:   " + excp.Message);
                }
            }
        }

        // конвертация из DateTime по формату системы
        public static string DateToStr(DateTime datetime)
        {
            // The format is fixed at yyyy-MM-dd, so the system date format does not change it. Any
            // value dated 0001-01-01, such as default(DateTime), is replaced by today's date.
            string ret = datetime.ToString("yyyy'-'MM'-'dd");
            if (datetime.ToString("yyyy") == "0001" && datetime.ToString("MM") == "01"
                    && datetime.ToString("dd") == "01")
            {
                ret = DateTime.Now.ToString("yyyy'-'MM'-'dd");
            }
            return ret;
        }

        // конвертация из DateTime по формату системы
        public static string DateTimeToStr(DateTime datetime)
        {
            // The quoted ":" keeps the culture's time separator from being substituted. Only
            // exactly 0001-01-01 00:00:00 is replaced by now; 00:00:01 on that day is kept.
            string ret = datetime.ToString("yyyy'-'MM'-'dd' 'HH':'mm':'ss");
            if (datetime.ToString("yyyy") == "0001" && datetime.ToString("MM") == "01" && datetime.ToString("dd") == "01" &&
                datetime.ToString("HH") == "00" && datetime.ToString("mm") == "00" && datetime.ToString("ss") == "00")
            {
                ret = DateTime.Now.ToString("yyyy'-'MM'-'dd' 'HH':'mm':'ss");
            }
            return ret;
        }

        public static DateTime StrToDateTime(string datetime)
        {
            DateTime ret = DateTime.Now;
            try
            {
                // Parsing uses the current culture, and unparsable text yields DateTime.Now. Null
                // gives DateTime.MinValue, which DateToStr and DateTimeToStr in turn show as the
                // current date.
                ret = Convert.ToDateTime(datetime);
            }
            catch
            {
                ret = DateTime.Now;
            }
            return ret;
        }

        // Convert Win1251 to Koi8
        public static string Win1251ToKoi8(string source)
        {
            // Encodes the text as Windows-1251, recodes those bytes to KOI8-R and reads the result
            // back as Windows-1251. The string then carries KOI8-R byte values as 1251 characters:
            // "А" (0xC0 in 1251) becomes byte 0xE1 in KOI8-R, which reads back as "б".
            Encoding win1251 = Encoding.GetEncoding("windows-1251");
            Encoding koi8 = Encoding.GetEncoding("koi8-r");
            var win1251Bytes = win1251.GetBytes(source);
            var koi8Bytes = Encoding.Convert(win1251, koi8, win1251Bytes);
            source = win1251.GetString(koi8Bytes);
            return (source);
        }

        // выделяет путь из полного пути к файлу
        public static string ExtractFilePath(string FileName)
        {
            try
            {
                if (string.IsNullOrEmpty(FileName))
                {
                    return ("");
                }
                else
                {
                    // Path.GetDirectoryName returns the folder without a trailing separator:
                    // "C:\\mail\\a.eml" gives "C:\\mail". A root such as "C:\\" gives null, and
                    // invalid path characters throw, which returns "".
                    return (Path.GetDirectoryName(FileName));
                }
            }
            catch
            {
                return ("");
            }
        }

        // выделяет имя файла с расширением из полного имя файла с путем
        public static string ExtractFileName(string FilePath)
        {
            if (FilePath == null || FilePath.Length == 0)
            {
                return ("");
            }
            string ret = FilePath;
            if (FilePath.Length > 1)
            {
                // The scan starts at the second-to-last character, so a trailing separator stays
                // in the result: "a\\b\\" gives "b\\" and "x\\y.txt" gives "y.txt". Text with no
                // "\\" or "/" is returned whole.
                for (int i = FilePath.Length - 2; i >= 0; i--)
                {
                    if (FilePath.Substring(i, 1) == "\\" || FilePath.Substring(i, 1) == "/")
                    {
                        return (FilePath.Substring(i + 1));
                    }
                }
            }
            return (ret);
        }

        // выделяет расширение из полного имя файла с путем
        public static string ExtractFileExt(string FilePath)
        {
            if (FilePath == null || FilePath.Length == 0)
            {
                return ("");
            }
            if (FilePath.Length > 1)
            {
                // Walks back from the second-to-last character and stops at a separator (no
                // extension) or at the nearest ".", returned with the dot. So "a\\b.tar.gz" gives
                // ".gz", "a.b\\c" gives "", and "x." gives "" because the last character is never
                // examined.
                for (int i = FilePath.Length - 2; i >= 0; i--)
                {
                    if (FilePath.Substring(i, 1) == "\\" || FilePath.Substring(i, 1) == "/")
                    {
                        return ("");
                    }
                    if (FilePath.Substring(i, 1) == ".")
                    {
                        return (FilePath.Substring(i));
                    }
                }
            }
            return ("");
        }

        // выделяет имя файла без расширения из полного имя файла
        public static string ExtractFileNameWithoutExt(string FilePath)
        {
            if (FilePath == null || FilePath.Length == 0)
            {
                return ("");
            }
            // Combines the two helpers: "m\\a.b.eml" gives name "a.b.eml" and extension ".eml",
            // leaving "a.b".
            string ret = ExtractFileName(FilePath);
            string ext = ExtractFileExt(ret);
            if (ret.Length > 0 && ext.Length > 0 && ret.Length >= ext.Length)
            {
                ret = ret.Remove(ret.Length - ext.Length);
            }
            return (ret);
        }

        // Чтение тэгов в формате xml
        public static string ReplaceXMLTags(string StrFromXml)
        {
            string ret = StrFromXml;
            try
            {
                // Only "&amp;" is unescaped; other entities such as "&lt;" stay. Null input throws
                // into the catch, which returns null.
                ret = StrFromXml.Replace("&amp;", "&");
            }
            catch
            {
                ret = StrFromXml;
            }
            return ret;
        }

        // выделяет текст между запятыми
        public static string GetAtt(int Num, string Text)
        {
            // Fields are split on every comma with no quoting or trimming, so GetAtt(2, "a, b")
            // gives " b". Inside the loop the end of the text also ends a field, and its last
            // character is appended before the field number is compared.
            string ret = Text;
            try
            {
                int nComma = 1;
                if (Text.Length > 0)
                {
                    string str = "";
                    for (int i = 0; i <= Text.Length - 1; i++)
                    {
                        if (Text.Substring(i, 1) == "," || i == Text.Length - 1)
                        {
                            if (i == Text.Length - 1)
                            {
                                str = str + Text.Substring(i, 1);
                            }
                            // The loop returns as soon as the counter reaches Num. For
                            // "mail.host,110" and Num 2, the comma raises the counter to 2 and
                            // "110" is returned at the end of the text.
                            if (Num == nComma)
                            {
                                ret = str;
                                return (ret);
                            }
                            nComma = nComma + 1;
                            str = "";
                        }
                        else
                        {
                            str = str + Text.Substring(i, 1);
                        }
                    }
                    // A field past the last one is empty: GetAtt(3, "mail.host,110") gives "".
                    if (Text.IndexOf(",") >= 0 && Num >= nComma)
                    {
                        return ("");
                    }
                    // Without a comma and with Num 2, the check above does not fire and the text
                    // is cut at its first space. So GetAtt(2, "25 x") gives "25", the path
                    // StrToInt takes for a bare number.
                    int n = Text.Length;
                    if (Text.IndexOf(" ") >= 0)
                    {
                        n = Text.IndexOf(" ");
                    }
                    if (n > 0)
                    {
                        ret = ret.Substring(0, n);
                    }
                }
            }
            catch (Exception excp)
            {
                if (DebugMode)
                {
                    DebugMsg("СОБЫТИЕ №72:   " + excp.Message);
                }
            }
            return (ret);
        }

        // Запись в строку с разделителем ","
        public static string SetAtt(int Num, string Value, string Text)
        {
            string ret = Text;
            string str1 = "";
            try
            {
                int nCharPos = 1;
                if (Text.Length > 0)
                {
                    string str = "";
                    for (int i = 0; i <= Text.Length - 1; i++)
                    {
                        if (Text.Substring(i, 1) == "," || i == Text.Length - 1)
                        {
                            if (i == Text.Length - 1)
                            {
                                str = str + Text.Substring(i, 1);
                            }
                            // When field Num is found, the result is the text before it (str1,
                            // commas included), then Value, then the rest from the comma that
                            // ended the field. SetAtt(2, "X", "a,b,c") gives "a,X,c", and
                            // SetAtt(3, "X", "a,b,c") gives "a,b,X".
                            if (Num == nCharPos)
                            {
                                ret = str1 + Value;
                                if (i < Text.Length - 1)
                                {
                                    ret = ret + Text.Substring(i);
                                }
                                return (ret);
                            }
                            nCharPos = nCharPos + 1;
                            str1 = str1 + str;
                            if (Text.Substring(i, 1) == ",")
                            {
                                str1 = str1 + ",";
                            }
                            str = "";
                        }
                        else
                        {
                            str = str + Text.Substring(i, 1);
                        }
                    }
                    int n = Text.Length;
                    if (Text.IndexOf(" ") >= 0)
                    {
                        n = Text.IndexOf(" ");
                    }
                    if (n > 0)
                    {
                        ret = ret.Substring(0, n);
                    }
                }
            }
            catch (Exception excp)
            {
                if (DebugMode)
                {
                    DebugMsg("СОБЫТИЕ №73:   " + excp.Message);
                }
            }
            // When no field matches Num, the original Text is returned unchanged.
            return (Text);
        }

        // включение запуска программы со стартом Windows
        public static void SetStartup(bool startup)
        {
            // Acts only while CurrentUser is empty; otherwise the call does nothing, and IsStartup
            // below returns false.
            if (App.CurrentUser.Length == 0)
            {
                try
                {
                    if (startup)
                    {
                        // Enabling stores AppPathFile under the AppName value of keyStartup.
                        keyStartup.SetValue(AppName, App.AppPathFile);
                    }
                    else
                    {
                        try
                        {
                            // Disabling deletes the value twice. The first DeleteValue throws when
                            // the value is absent and is logged; the second passes false, so a
                            // missing value raises nothing.
                            keyStartup.DeleteValue(AppName);
                        }
                        catch (Exception excp)
                        {
                            if (DebugMode)
                            {
                                DebugMsg("СОБЫТИЕ №74:   " + excp.Message);
                            }
                        }
                        try
                        {
                            keyStartup.DeleteValue(AppName, false);
                        }
                        catch (Exception excp)
                        {
                            if (DebugMode)
                            {
                                DebugMsg("СОБЫТИЕ №75:   " + excp.Message);
                            }
                        }
                    }
                }
                catch (Exception excp)
                {
                    if (DebugMode)
                    {
                        DebugMsg("СОБЫТИЕ №76:   " + excp.Message);
                    }
                }
            }
        }

        // проверка включен старт программы со стартом Windows
        public static bool IsStartup()
        {
            try
            {
                if (App.CurrentUser.Length == 0)
                {
                    // True only when CurrentUser is empty and keyStartup holds an AppName value.
                    // The stored path is not compared with AppPathFile, and any failure returns
                    // false.
                    return (keyStartup.GetValue(AppName) != null);
                }
            }
            catch (Exception excp)
            {
                if (DebugMode)
                {
                    DebugMsg("СОБЫТИЕ №77:   " + excp.Message);
                }
            }
            return (false);
        }

        // Дата файла
        public static DateTime getFileTime(string filename)
        {
            try
            {
                // LastWriteTime is in local time. A missing file or any error returns DateTime.Now
                // instead.
                if (SafeFileExists(filename))
                {
                    var FI = new FileInfo(filename);  // DateTime
                    return (FI.LastWriteTime);
                }
            }
            catch (Exception excp)
            {
                if (DebugMode)
                {
                    DebugMsg("СОБЫТИЕ №78:   " + excp.Message);
                }
            }
            return (DateTime.Now);
        }

        // Входит фолдер в основные фолдеры или нет
        public static bool IsSystemFolder(string fName)
        {
            try
            {
                // Compared ignoring case against a fixed set of built-in folder names; any other
                // name is not a system folder. Null throws into the catch and gives false.
                if (fName.Length == 0)
                {
                    return (false);
                }
                fName = fName.ToLower();
                return (fName == "inbox" || fName == "outbox"
                        || fName == "sent" || fName == "deleted" || fName == "drafts" || fName == "junk"
                        || fName == "virtual" || fName == "confirms" || fName == "sentconfirms" || fName == "failure");
            }
            catch (Exception excp)
            {
                if (DebugMode)
                {
                    DebugMsg("СОБЫТИЕ №79:   " + excp.Message);
                }
            }
            return (false);
        }

        // перемещение файла в каталог входящих или исходящих
        public static void MoveFileWithBackup(string sourceFile, string destFile)
        {
            try
            {
                if (SafeFileExists(sourceFile) && destFile.Length > 0)
                {
                    // An existing destFile is first renamed to a backup in its own folder, with
                    // the name built by SetNumName from its name and extension.
                    if (SafeFileExists(destFile))
                    {
                        // бэкап
                        string filepath = Path.GetDirectoryName(destFile);
                        string filename = ExtractFileNameWithoutExt(destFile);
                        string fileext = ExtractFileExt(destFile);
                        string backupFile = filepath + SetNumName(filepath, filename, fileext);
                        File.Move(destFile, backupFile);
                    }
                    // File.Move does not overwrite, so the source is moved only when destFile is
                    // absent at this point. A failure in either move is logged and leaves both
                    // files where they were.
                    if (!SafeFileExists(destFile))
                    {
                        File.Move(sourceFile, destFile);
                    }
                }
            }
            catch (Exception excp)
            {
                if (DebugMode)
                {
                    DebugMsg("СОБЫТИЕ №80:   " + excp.Message);
                }
            }
        }

        // создание имени файла из строки stringToFilename(string)
        public static string FileNameFromString(string sourceString)
        {
            // Removes the characters <, >, *, /, \\, :, | and the double quote before passing the
            // text to StringToFilename.
            return StringToFilename(sourceString.Replace("<", "").Replace(">", "").Replace("*", "").Replace("/", "").Replace("\\", "").Replace(":", "").Replace("|", "").Replace("\"", ""));
        }

        public static List<String> StringToStringList(string values)
        {
            return StringToStringList(values, " ", "\"");
        }

        // только имена файлов или каталогов
        public static bool IsListConsistsPathes(List<String> list, bool checkFiles, bool checkFolders)
        {
            // Returns true as soon as any one item is an existing file (when checkFiles is set) or
            // folder (when checkFolders is set). An empty list, or both flags false, gives false.
            if (list.Count == 0)
            {
                return (false);
            }
            try
            {
                foreach (var it in list)
                {
                    if ((checkFiles && SafeFileExists(it)) ||
                        (checkFolders && Directory.Exists(it)))
                    {
                        return (true);
                    }
                }
            }
            catch
            {
                return (false);
            }
            return (false);
        }

        // add string with separator
        public static string AddToString(string inValue, string addValue, string addSeparator)
        {
            // An empty addValue returns inValue unchanged, and the separator is added only when
            // inValue is non-empty: ("a", "b", "; ") gives "a; b" and ("", "b", "; ") gives "b".
            string ret = inValue;
            if (addValue.Length == 0)
            {
                return (ret);
            }
            if (inValue.Length > 0)
            {
                ret = inValue + addSeparator;
            }
            ret = ret + addValue;
            return (ret);
        }

        // запрос паролья на выполнение действия
        public static string PasswordDialogue(string msgText)
        {
            // Uses a fixed title meaning "Access restricted" and no preset password.
            return (PasswordDialogue("Доступ ограничен", msgText, ""));
        }

        // запрос паролья на выполнение действия
        public static string PasswordDialogue(string msgTitle, string msgText, string msgDefaultPassword)
        {
            string ret = "";
            try
            {
                // Reuses dlgInput with the text and voice inputs collapsed and the password box
                // shown, pre-filled with msgDefaultPassword.
                var dlg = new dlgInput();
                dlg.Title = msgTitle;
                dlg.Message.Text = msgText;
                dlg.InputText.Visibility = System.Windows.Visibility.Collapsed;
                dlg.InputVoice.Visibility = dlg.InputText.Visibility;
                dlg.InputPassword.Visibility = System.Windows.Visibility.Visible;
                dlg.InputPassword.Password = msgDefaultPassword;
                App.PlaySound("dialogue");
                // canTopInfo is false while the modal dialog is open and set back to true once
                // ShowDialog returns.
                App.canTopInfo = false;
                var x = dlg.ShowDialog();
                App.canTopInfo = true;
                // The typed password is returned only when ShowDialog returns true. Cancelling,
                // closing the window or any error gives "".
                if (x == true)
                {
                    ret = dlg.InputPassword.Password;
                }
                try
                {
                    // Close is called after the modal loop has ended; an error from it is only
                    // logged, and the password already read is still returned.
                    dlg.Close();
                }
                catch (Exception excp)
                {
                    if (DebugMode)
                    {
                        DebugMsg("СОБЫТИЕ №81:   " + excp.Message);
                    }
                }
            }
            catch (Exception excp)
            {
                if (DebugMode)
                {
                    DebugMsg("СОБЫТИЕ №82:   " + excp.Message);
                }
            }
            return (ret);
        }
    }
}
