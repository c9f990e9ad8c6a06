/*
 * Keeps desktop notes in an XML file at NotesPath, turns HTML message bodies into plain text,
 * builds a printable HTML copy of an unpacked message, and stores per-mailbox rule settings, the
 * spam block list and session-only mailbox passwords. Notes are found by their NoteTime text, so
 * that string is the key that CreateNote writes and DeleteNote matches. Passwords sit in pswBuffer
 * as the mailbox address joined directly to the password; PasswordMailbox fills it and
 * RemoveMailBoxPasswordFromBuffer empties it. Most methods catch their own exceptions, report them
 * through DebugMsg only when DebugMode is set, and fall back to an empty string, false or no
 * change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using Microsoft.Win32;
using System.IO;
using System.Windows.Resources;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Xml.Linq;

namespace PridaTix
{
    public partial class App : Application //class App
    {
        /// <summary>
        /// ЗАМЕТКИ - Удаление заметки из хранилища
        /// </summary>
        /// <returns></returns>
        public static bool DeleteNote(string time)
        {
            // Removes the first note whose NoteTime text equals time exactly and rewrites the file
            // at once; returns false when the file is absent, nothing matches, or loading or
            // saving throws.
            try
            {
                // Если файл есть, то выясняем, есть ли уже в нём эта заметка (по дате и времени)
                if (SafeFileExists(NotesPath))
                {
                    XDocument xdoc = XDocument.Load(NotesPath);

                    // Only note elements directly under the root notes element are examined.
                    var notes = from c in xdoc.Elements("notes").Elements("note")
                                select c;
                    int n = 0;
                    foreach (var s in notes)
                    {
                        n += 1;
                        // A note with no NoteTime child makes Element return null here, so the
                        // exception handler ends the search and the method returns false.
                        if (s.Element("NoteTime").Value == time)
                        {
                            // Returning right after Remove means the enumeration never continues
                            // past the change, and only one note is deleted even if several share
                            // the same time text.
                            s.Remove();
                            xdoc.Save(NotesPath);
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (DebugMode) { DebugMsg("СОБЫТИЕ №95:   " + ex.Message); }
            }
            return false;
        }

        /// <summary>
        /// Starts the input dialog with no preset text, through the overload chain below.
        /// </summary>
        public static bool CreateNote()
        {
            return CreateNote("");
        }
        /// <summary>
        /// Passes an empty time so the current moment is used, asks for text only when notetext is
        /// empty, and saves the note at position 0,0.
        /// </summary>
        public static bool CreateNote(string notetext)
        {
            return CreateNote("", notetext, true, true, 0, 0);
        }
        /// <summary>
        /// ЗАМЕТКИ - Создание новой заметки с сохранением в файл, с вводом текста через InputBox, а по flget - и добавление в слой
        /// </summary>
        /// <returns></returns>
        public static bool CreateNote(string notetime, string notetext, bool dlgInput, bool dlgAddToLayer, int noteX, int noteY)
        {
            try
            {
                // A time supplied by the caller is kept as is; since DeleteNote finds notes by
                // this text, two notes with the same string are told apart only by their order in
                // the file.
                if (notetime.Length == 0) { notetime = DateTimeToStr(DateTime.Now); }
                if (dlgInput)
                {
                    // The dialog opens only when no text was passed in; without dlgInput an empty
                    // text is saved as it is.
                    if (notetext.Length == 0) { notetext = InputDialogue("Новая заметка от " + notetime, "Введите текст заметки"); }
                    // Cancelling or leaving the entry empty returns false before anything is
                    // written to disk.
                    if (notetext.Length == 0)
                    {
                        return false;
                    }
                }

                // One record holds NoteTime, NoteText, NoteX and NoteY, each preceded by an XML
                // comment that labels it inside the file.
                var newTag = new XElement("note",
                                          new XComment("Время создания"), new XElement("NoteTime", notetime),
                                          new XComment("Текст заметки"),  new XElement("NoteText", notetext),
                                          new XComment("Место на экране по горизонтали"), new XElement("NoteX", noteX),
                                          new XComment("Место на экране по вертикали"), new XElement("NoteY", noteY)
                );
                XDocument xdoc;
                // Если файл есть, то сохраняем в него новую заметку, если не было файла, то создаём его вместе с первой заметкой
                if (SafeFileExists(NotesPath))
                {
                    xdoc = XDocument.Load(NotesPath);
                    xdoc.Element("notes").Add(newTag);
                }
                else
                {
                    xdoc = new XDocument(new XElement("notes", newTag));
                }
                // The file is saved before the layer is touched, so the note stays on disk even if
                // creating the layer then fails and the method returns false.
                xdoc.Save(NotesPath);

                if (dlgAddToLayer)
                {
                    // Не сохраняем новую заметку сразу на дисплей для удобства пользователя, но создаём сам слой, если его не было.
                    if (noteslayer == null) { noteslayer = new NotesLayer(); noteslayer.Show(); } // Создание слоя заметок вместе с формированием нового слоя
                    // Only time and text reach the layer; NoteX and NoteY are kept in the file but
                    // not passed here.
                    if (noteslayer != null) { noteslayer.AddNote(notetime, notetext); } // Сохранение новой заметки в слое на экране
                }
                return true;
            }
            catch (Exception ex)
            {
                if (DebugMode) { DebugMsg("СОБЫТИЕ №96:   " + ex.Message); }
                return false;
            }
        }

        public static string GetUserPhotoFile(string UsrName)
        {
            // An empty user name skips the search and yields an empty result.
            string Rp = "";
            if (UsrName.Length > 0)
            {
                // Builds the base name "profile." inside the user's folder under ProfilesPath;
                // each check below appends its extension to Rp as it stands at that moment.
                Rp = ProfilesPath + UsrName + "\\profile.";
                if (SafeFileExists(Rp + "jpg")) { Rp = Rp + "jpg"; }
                if (SafeFileExists(Rp + "gif")) { Rp = Rp + "gif"; }
                if (SafeFileExists(Rp + "bmp")) { Rp = Rp + "bmp"; }
                if (SafeFileExists(Rp + "jpeg")) { Rp = Rp + "jpeg"; }
            }
            // Clears Rp when the name it ended with is not an existing file, so an empty string
            // means no photo.
            if ((Rp.Length > 0) && (!SafeFileExists(Rp))) { Rp = ""; }
            // The result is also kept in the shared UserImg, including the empty case.
            UserImg = Rp;
            return Rp;
        }

        public static string StripHTML(string source)
        {
            try
            {
                // Steps run in a fixed order: normalize whitespace, drop head, script and style
                // blocks, turn layout tags into tabs and line breaks, remove every other tag,
                // decode a few entities, then tidy whitespace around breaks. Each step has its own
                // handler, so a failing step keeps the previous result.
                string result = source;

                // Dropping a break right before a closing paragraph keeps the pair from producing
                // two line breaks; only the all-upper and all-lower spellings are matched.
                try { result = source.Replace("<BR></P>", "</P>").Replace("<br></p>", "</p>"); } catch (Exception ex) { if (DebugMode) { DebugMsg("СОБЫТИЕ №97:   " + ex.Message); } }
                // CRLF pairs in the source become spaces, so output line breaks come only from
                // tags; since regex dot does not match \n, this also lets the block patterns below
                // reach across what were CRLF-separated lines.
                try { result = result.Replace("\r\n", " "); } catch (Exception ex) { if (DebugMode) { DebugMsg("СОБЫТИЕ №98:   " + ex.Message); } }
                try { result = result.Replace("&nbsp;", " ").Replace("&NBSP;", " "); } catch (Exception ex) { if (DebugMode) { DebugMsg("СОБЫТИЕ №99:   " + ex.Message); } }
                // Collapses runs of spaces to one, e.g. "a   b" becomes "a b".
                try { result = System.Text.RegularExpressions.Regex.Replace(result, "( )+", " "); } catch (Exception ex) { if (DebugMode) { DebugMsg("СОБЫТИЕ №100:   " + ex.Message); } }

                // Rewrites an opening tag with spaces or attributes, such as "< HEAD lang=x>", to
                // the fixed "<head>" so the removal step can match a known marker.
                try { result = System.Text.RegularExpressions.Regex.Replace(result, "<( )*head([^>])*>", "<head>", System.Text.RegularExpressions.RegexOptions.IgnoreCase); } catch (Exception ex) { if (DebugMode) { DebugMsg("СОБЫТИЕ №101:   " + ex.Message); } }
                try { result = System.Text.RegularExpressions.Regex.Replace(result, "(<( )*(/)( )*head( )*>)", "</head>", System.Text.RegularExpressions.RegexOptions.IgnoreCase); } catch (Exception ex) { if (DebugMode) { DebugMsg("СОБЫТИЕ №102:   " + ex.Message); } }
                // The greedy .* removes everything from the first <head> to the last </head> on
                // the same line.
                try { result = System.Text.RegularExpressions.Regex.Replace(result, "(<head>).*(</head>)", string.Empty, System.Text.RegularExpressions.RegexOptions.IgnoreCase); } catch (Exception ex) { if (DebugMode) { DebugMsg("СОБЫТИЕ №103:   " + ex.Message); } }

                // Same three steps as for head, here for script blocks.
                try { result = System.Text.RegularExpressions.Regex.Replace(result, "<( )*script([^>])*>", "<script>", System.Text.RegularExpressions.RegexOptions.IgnoreCase); } catch (Exception ex) { if (DebugMode) { DebugMsg("СОБЫТИЕ №104:   " + ex.Message); } }
                try { result = System.Text.RegularExpressions.Regex.Replace(result, "(<( )*(/)( )*script( )*>)", "</script>", System.Text.RegularExpressions.RegexOptions.IgnoreCase); } catch (Exception ex) { if (DebugMode) { DebugMsg("СОБЫТИЕ №105:   " + ex.Message); } }
                try { result = System.Text.RegularExpressions.Regex.Replace(result, "(<script>).*(</script>)", string.Empty, System.Text.RegularExpressions.RegexOptions.IgnoreCase); } catch (Exception ex) { if (DebugMode) { DebugMsg("СОБЫТИЕ №106:   " + ex.Message); } }

                // Same three steps again for style blocks.
                try { result = System.Text.RegularExpressions.Regex.Replace(result, "<( )*style([^>])*>", "<style>", System.Text.RegularExpressions.RegexOptions.IgnoreCase); } catch (Exception ex) { if (DebugMode) { DebugMsg("СОБЫТИЕ №107:   " + ex.Message); } }
                try { result = System.Text.RegularExpressions.Regex.Replace(result, "(<( )*(/)( )*style( )*>)", "</style>", System.Text.RegularExpressions.RegexOptions.IgnoreCase); } catch (Exception ex) { if (DebugMode) { DebugMsg("СОБЫТИЕ №108:   " + ex.Message); } }
                try { result = System.Text.RegularExpressions.Regex.Replace(result, "(<style>).*(</style>)", string.Empty, System.Text.RegularExpressions.RegexOptions.IgnoreCase); } catch (Exception ex) { if (DebugMode) { DebugMsg("СОБЫТИЕ №109:   " + ex.Message); } }

                // Opening cell tags become tabs, br and li a single \r, and div, tr and p open new
                // lines with \r\n; closing tags start with "/" and are not matched, so
                // "<tr><td>A<td>B" becomes "\r\n\tA\tB".
                try { result = System.Text.RegularExpressions.Regex.Replace(result, @"<( )*td([^>])*>", @"" + "\t", System.Text.RegularExpressions.RegexOptions.IgnoreCase); } catch (Exception ex) { if (DebugMode) { DebugMsg("СОБЫТИЕ №110:   " + ex.Message); } }
                try { result = System.Text.RegularExpressions.Regex.Replace(result, @"<( )*br( )*>", "" + "\r", System.Text.RegularExpressions.RegexOptions.IgnoreCase); } catch (Exception ex) { if (DebugMode) { DebugMsg("СОБЫТИЕ №111:   " + ex.Message); } }
                try { result = System.Text.RegularExpressions.Regex.Replace(result, @"<( )*li( )*>", "" + "\r", System.Text.RegularExpressions.RegexOptions.IgnoreCase); } catch (Exception ex) { if (DebugMode) { DebugMsg("СОБЫТИЕ №112:   " + ex.Message); } }
                try { result = System.Text.RegularExpressions.Regex.Replace(result, @"<( )*div([^>])*>", "" + "\r\n", System.Text.RegularExpressions.RegexOptions.IgnoreCase); } catch (Exception ex) { if (DebugMode) { DebugMsg("СОБЫТИЕ №113:   " + ex.Message); } }
                try { result = System.Text.RegularExpressions.Regex.Replace(result, @"<( )*tr([^>])*>", "" + "\r\n", System.Text.RegularExpressions.RegexOptions.IgnoreCase); } catch (Exception ex) { if (DebugMode) { DebugMsg("СОБЫТИЕ №114:   " + ex.Message); } }
                try { result = System.Text.RegularExpressions.Regex.Replace(result, @"<( )*p([^>])*>", "" + "\r\n", System.Text.RegularExpressions.RegexOptions.IgnoreCase); } catch (Exception ex) { if (DebugMode) { DebugMsg("СОБЫТИЕ №115:   " + ex.Message); } }

                // Every tag still left, including closing tags, is removed; this runs only after
                // the layout tags above have already become whitespace.
                try { result = System.Text.RegularExpressions.Regex.Replace(result, @"<[^>]*>", string.Empty, System.Text.RegularExpressions.RegexOptions.IgnoreCase); } catch (Exception ex) { if (DebugMode) { DebugMsg("СОБЫТИЕ №116:   " + ex.Message); } }

                try { result = System.Text.RegularExpressions.Regex.Replace(result, @" ", " ", System.Text.RegularExpressions.RegexOptions.IgnoreCase); } catch (Exception ex) { if (DebugMode) { DebugMsg("СОБЫТИЕ №117:   " + ex.Message); } }
                // Entities are decoded only after all tags are gone, so a "<" or ">" produced from
                // &lt; or &lsaquo; can never be taken for a tag and removed.
                try { result = System.Text.RegularExpressions.Regex.Replace(result, @"&bull;", " * ", System.Text.RegularExpressions.RegexOptions.IgnoreCase); } catch (Exception ex) { if (DebugMode) { DebugMsg("СОБЫТИЕ №118:   " + ex.Message); } }
                try { result = System.Text.RegularExpressions.Regex.Replace(result, @"&lsaquo;", "<", System.Text.RegularExpressions.RegexOptions.IgnoreCase); } catch (Exception ex) { if (DebugMode) { DebugMsg("СОБЫТИЕ №119:   " + ex.Message); } }
                try { result = System.Text.RegularExpressions.Regex.Replace(result, @"&rsaquo;", ">", System.Text.RegularExpressions.RegexOptions.IgnoreCase); } catch (Exception ex) { if (DebugMode) { DebugMsg("СОБЫТИЕ №120:   " + ex.Message); } }
                try { result = System.Text.RegularExpressions.Regex.Replace(result, @"&trade;", "(tm)", System.Text.RegularExpressions.RegexOptions.IgnoreCase); } catch (Exception ex) { if (DebugMode) { DebugMsg("СОБЫТИЕ №121:   " + ex.Message); } }
                try { result = System.Text.RegularExpressions.Regex.Replace(result, @"&frasl;", "/", System.Text.RegularExpressions.RegexOptions.IgnoreCase); } catch (Exception ex) { if (DebugMode) { DebugMsg("СОБЫТИЕ №122:   " + ex.Message); } }
                try { result = System.Text.RegularExpressions.Regex.Replace(result, @"&lt;", "<", System.Text.RegularExpressions.RegexOptions.IgnoreCase); } catch (Exception ex) { if (DebugMode) { DebugMsg("СОБЫТИЕ №123:   " + ex.Message); } }
                try { result = System.Text.RegularExpressions.Regex.Replace(result, @"&gt;", ">", System.Text.RegularExpressions.RegexOptions.IgnoreCase); } catch (Exception ex) { if (DebugMode) { DebugMsg("СОБЫТИЕ №124:   " + ex.Message); } }
                try { result = System.Text.RegularExpressions.Regex.Replace(result, @"&copy;", "(c)", System.Text.RegularExpressions.RegexOptions.IgnoreCase); } catch (Exception ex) { if (DebugMode) { DebugMsg("СОБЫТИЕ №125:   " + ex.Message); } }
                try { result = System.Text.RegularExpressions.Regex.Replace(result, @"&reg;", "(r)", System.Text.RegularExpressions.RegexOptions.IgnoreCase); } catch (Exception ex) { if (DebugMode) { DebugMsg("СОБЫТИЕ №126:   " + ex.Message); } }
                // Any other entity with 2 to 6 characters between & and ; is dropped, e.g. "&amp;"
                // or "&#8212;" vanish.
                try { result = System.Text.RegularExpressions.Regex.Replace(result, @"&(.{2,6});", string.Empty, System.Text.RegularExpressions.RegexOptions.IgnoreCase); } catch (Exception ex) { if (DebugMode) { DebugMsg("СОБЫТИЕ №127:   " + ex.Message); } }

                // обработка ненужных пробелов
                try { result = System.Text.RegularExpressions.Regex.Replace(result, "(\r)( )+(\r)", "" + "\r" + "\n", System.Text.RegularExpressions.RegexOptions.IgnoreCase); } catch (Exception ex) { if (DebugMode) { DebugMsg("СОБЫТИЕ №129:   " + ex.Message); } }
                // With the step before it, spaces between tabs and line breaks are removed, e.g.
                // "\t   \t" becomes "\t\t"; a line holding only tabs, "\r\t\t\r", becomes "\r\n",
                // and several tabs after \r shrink to one.
                try { result = System.Text.RegularExpressions.Regex.Replace(result, "(\t)( )+(\t)", "" + "\t" + "\t", System.Text.RegularExpressions.RegexOptions.IgnoreCase); } catch (Exception ex) { if (DebugMode) { DebugMsg("СОБЫТИЕ №130:   " + ex.Message); } }
                try { result = System.Text.RegularExpressions.Regex.Replace(result, "(\t)( )+(\r)", "" + "\t" + "\r", System.Text.RegularExpressions.RegexOptions.IgnoreCase); } catch (Exception ex) { if (DebugMode) { DebugMsg("СОБЫТИЕ №131:   " + ex.Message); } }
                try { result = System.Text.RegularExpressions.Regex.Replace(result, "(\r)( )+(\t)", "" + "\r" + "\t", System.Text.RegularExpressions.RegexOptions.IgnoreCase); } catch (Exception ex) { if (DebugMode) { DebugMsg("СОБЫТИЕ №132:   " + ex.Message); } }
                try { result = System.Text.RegularExpressions.Regex.Replace(result, "(\r)(\t)+(\r)", "" + "\r" + "\n", System.Text.RegularExpressions.RegexOptions.IgnoreCase); } catch (Exception ex) { if (DebugMode) { DebugMsg("СОБЫТИЕ №133:   " + ex.Message); } }
                try { result = System.Text.RegularExpressions.Regex.Replace(result, "(\r)(\t)+", "" + "\r" + "\t", System.Text.RegularExpressions.RegexOptions.IgnoreCase); } catch (Exception ex) { if (DebugMode) { DebugMsg("СОБЫТИЕ №134:   " + ex.Message); } }

                // A null source fails every step in its own handler and leaves result null, which
                // this line turns into an empty string.
                if (result == null) { result = ""; }
                // The text is passed through myMessageFormat; the outer handler returns the
                // untouched source through the same call.
                return myMessageFormat(result);
            }
            catch { return myMessageFormat(source); }
        }

        public static string PrintableMailFile(string unpackPath, string _subject, string _from, string _to, string _received) // подготовка печатной копии 
        { string result = "";
            // Returns the path of the new printable file, or an empty string when no body file is
            // found or any step fails.
            try
            {
                // The body is chosen in the order HFile, TFile, then unpackPath itself as a file;
                // the names are appended to unpackPath with no separator added.
                if (SafeFileExists(unpackPath + HFile) || SafeFileExists(unpackPath + TFile) || (SafeFileExists(unpackPath)))
                {
                    string TagMsgPrint = "";   // блок для сообщения перед печатной формой
                    string PrintTag = "";      // тег - "перенос страницы"
                    string filename = unpackPath + HFile; if (!SafeFileExists(filename)) filename = unpackPath + TFile; if (!SafeFileExists(filename)) filename = unpackPath;
                    if (!SafeFileExists(filename)) return "";
                    // PrintTag is "<br>" only when the plain-text body is used, and goes to
                    // InsertToHtmlFile together with the header block.
                    if (!SafeFileExists(unpackPath + HFile) && SafeFileExists(unpackPath + TFile)) PrintTag = "<br>";

                    // SetNumNameFile supplies the copy's name inside unpackPath; the header goes
                    // into the copy and the body file itself is left unchanged. File.Copy without
                    // overwrite throws if that name already exists, and the handler then leaves
                    // result empty.
                    string newfile = SetNumNameFile(unpackPath, "print.html");

                    // сначала скопируем указанный в case файл
                    File.Copy(filename, unpackPath + newfile);
                    // потом создадим блок для размещения

                    // блок начала страницы
                    TagMsgPrint += "<table><tr>";
                    // The stamp image fills the left cell only when its file exists; otherwise
                    // empty cells keep the same two-column layout.
                    if (SafeFileExists(Print_Stamp))
                    {
                        TagMsgPrint = TagMsgPrint + "<td><img src='" + Print_Stamp + "'></td>";
                        TagMsgPrint += "<td width=20>&nbsp;</td>";
                    }
                    else
                    {
                        TagMsgPrint += "<td></td>";
                        TagMsgPrint += "<td width=0></td>";
                    }

                    TagMsgPrint += "<td><table>";

                    TagMsgPrint += "<tr><td><table>";
                    // Subject and received date are HTML-encoded.
                    if (_subject.Length > 0) TagMsgPrint = TagMsgPrint + "<tr><td><b>" + System.Net.WebUtility.HtmlEncode(_subject) + "</b></td></tr>";
                    TagMsgPrint += "</table></td></tr>";

                    TagMsgPrint += "<tr><td><table>";
                    if (_from.Length > 0) TagMsgPrint = TagMsgPrint + "<tr><td valign='top'><b>От кого:&nbsp;</b></td> <td>" + _from.Replace("<", "").Replace(">", "") + "</td></tr>";
                    if (_to.Length > 0) TagMsgPrint = TagMsgPrint + "<tr><td valign='top'><b>Кому:&nbsp;</b></td> <td>" + _to.Replace(",", ", ").Replace("<", "").Replace(">", "") + "</td></tr>";
                    TagMsgPrint += "</table></td></tr>";

                    TagMsgPrint += "<tr><td><table>";
                    if (_received.Length > 0) TagMsgPrint = TagMsgPrint + "<tr><td><i>" + System.Net.WebUtility.HtmlEncode(_received) + "</i></td></tr>";
                    TagMsgPrint += "</table></td></tr>";

                    TagMsgPrint += "</table></td>";
                    TagMsgPrint += "</tr></table>";

                    TagMsgPrint += "<hr>";

                    // вставка блока перед содержимым файла (или в конец файла)
                    InsertToHtmlFile(TagMsgPrint, PrintTag, unpackPath + newfile, 0);

                    // The copy's path is returned only if it still exists after the header is
                    // inserted.
                    if (SafeFileExists(unpackPath + newfile)) result = unpackPath + newfile;
                }
            }
            catch (Exception ex) { if (DebugMode) { DebugMsg("СОБЫТИЕ №136:   " + ex.Message); } }
            return result;
        }

        public static void SearchDialogue() 
        {
            SearchDialogue(""); 
        }

        public static System.Windows.Media.Brush StringToColor(string ColorNumber)
        {
            // BrushConverter accepts WPF color strings such as "#FF0000" or "Red"; nothing catches
            // here, so an unrecognized string throws to the caller.
            System.Windows.Media.BrushConverter bc = new System.Windows.Media.BrushConverter();
            return (System.Windows.Media.Brush)bc.ConvertFrom(ColorNumber);
        }

        /// <summary>
        /// Per-mailbox files live in the MailBox folder under MailFolderPath; the parts are joined
        /// as is, with no separator added after MailFolderPath.
        /// </summary>
        public static string MailRulesFile(string MailBox) { return (MailFolderPath + MailBox + "\\mailrules.xml"); }
        public static string MailRulesSetup(string MailBox) { return (MailFolderPath + MailBox + "\\mailrules.set"); }
        public static string MailEventsFile(string MailBox) { return (MailFolderPath + MailBox + "\\mailevents.xml"); }

        public static bool isEnabledMailRules(string MailBox)
        {
            // Rules count as enabled unless the settings file text, lowercased, is exactly
            // "disabled"; any other text counts as enabled, and a failed read returns false.
            try { return (TextFromFile(MailRulesSetup(MailBox), Encoding.Default).ToLower() != "disabled"); }
            catch (Exception ex)
            {
                if (DebugMode) { DebugMsg("СОБЫТИЕ №137:   " + ex.Message); }
                return false;
            }
        }

        public static void setEnabledMailRules(string MailBox, bool setEnabled)
        {
            try
            {
                // Writes only when the requested state differs from what isEnabledMailRules
                // reports, so a setting already in effect causes no write.
                if (isEnabledMailRules(MailBox) != setEnabled)
                {
                    string ss = "disabled";
                    if (setEnabled) ss = "enabled";
                    StringToFile(ss, MailRulesSetup(MailBox), Encoding.Default);
                }
            }
            catch (Exception ex) { if (DebugMode) { DebugMsg("СОБЫТИЕ №138:   " + ex.Message); } }
        }

        public static void MailboxRules()
        {
            // The dialog opens unless creating, editing and deleting rules are all locked; any one
            // unlocked permission is enough.
            if ((LockRulesNew) && (LockRulesEdit) && (LockRulesDelete)) { return; }

            try
            {
                dlgSorter frmSorter = new dlgSorter(myMailBoxName);
                PlaySound("dialogue");
                // canTopInfo is cleared while the modal dialog is open and set back once it
                // closes.
                canTopInfo = false;
                frmSorter.ShowDialog();
                canTopInfo = true;

                try { frmSorter.Close(); } catch (Exception ex) { if (DebugMode) { DebugMsg("СОБЫТИЕ №140:   " + ex.Message); } }
            }
            catch (Exception ex) { if (DebugMode) { DebugMsg("СОБЫТИЕ №141:   " + ex.Message); } }
        }

        public static string TagToString(object tag)
        {
            return TagToString(tag, "");
        }
        public static string TagToString(object tag, string defvalue)
        {
            // Returns tag.ToString(), or defvalue when tag is null or ToString throws.
            string result = defvalue;
            try
            {
                if (tag != null) { result = tag.ToString(); }
            }
            catch { result = defvalue; }
            return result;
        }

        public static string MakeDaysCaption(string DaysCountText) //  формирует текст из слов "день", "дня" или "дней" в зависимости от размера числа  DaysCountText
        {
            // Empty text gives "всегда" instead of a word form.
            if (DaysCountText.Length == 0) return "всегда";
            string result = "дней";
            try
            {
                // The last digit and the number modulo 100 pick the form: 21 gives digit 1 and
                // remainder 21, not 11, so "день"; 11 gives "дней"; 23 gives "дня"; 5 or 10 keep
                // "дней".
                int num = StrToInt(DaysCountText);
                int numint = StrToInt(num.ToString().Substring((num.ToString().Length - 1)));
                // Each digit 1 to 4 has its own teen exclusion; for digit 2 the remainder is
                // compared with IPC_MSG.
                if ((numint == 1) && (num % 100 != 11)) { result = "день"; }
                else if ((numint == 2) && (num % 100 != IPC_MSG)) { result = "дня"; }
                else if ((numint == 3) && (num % 100 != 13)) { result = "дня"; }
                else if ((numint == 4) && (num % 100 != 14)) { result = "дня"; }
            }
            catch { }
            return result;
        }
        public static string MakeMsgCaption(int MsgCount) //  формирует текст из слов "сообщение", "сообщения" или "сообщений" в зависимости от размера числа  MsgCount
        {
            string result = "сообщений";
            try
            {
                // Zero or negative counts keep "сообщений"; 101 gives "сообщение", 111 gives
                // "сообщений", 4 gives "сообщения".
                if (MsgCount > 0)
                {
                    int numint = StrToInt(MsgCount.ToString().Substring((MsgCount.ToString().Length - 1)));
                    if ((numint == 1) && (MsgCount % 100 != 11)) { result = "сообщение"; }
                    else if ((numint == 2) && (MsgCount % 100 != IPC_MSG)) { result = "сообщения"; }
                    else if ((numint == 3) && (MsgCount % 100 != 13)) { result = "сообщения"; }
                    else if ((numint == 4) && (MsgCount % 100 != 14)) { result = "сообщения"; }
                }
            }
            catch { }
            return result;
        }

        /// <summary>
        /// О Т К Р Ы Т И Е    К О М П А К Т Н О Г О    П Р О Ф И Л Я     Р Е Ж И М    Р У Ч Н У Ю
        /// </summary>
        /// <returns></returns>
        public static void setProfilePathByNameManual()
        {
            // When ks23 is set the method returns and ProfilesPath is left as it was.
            if (ks23) { return; }
            // ProfilesPathManual chooses the location in any letter case: empty or "portable"
            // means Profiles under AppPathData, "winuser" means the AppName folder under
            // GetWinUserPath, and anything else is used as the path itself.
            if (ProfilesPathManual.Length == 0 || ProfilesPathManual.ToLower() == "portable")
            {
               ProfilesPath = AddSlashPath(AddSlashPath(AppPathData) + "Profiles");
            }
            else if (ProfilesPathManual.ToLower() == "winuser")
            {
                isWinUser = true;
                // AddPartPathPath creates the AppName folder when its base exists, so working out
                // this path can create a directory.
                ProfilesPath = AddSlashPath(AddPartPathPath(GetWinUserPath(), AppName));
                // A Profiles subfolder already inside the user's AppName folder is moved to
                // ProfilesPath when ProfilesPath does not yet exist.
                if (Directory.Exists(AddSlashPath(AddPartPathPath(AddPartPathPath(GetWinUserPath(), AppName), "Profiles"))) && !Directory.Exists(ProfilesPath)) { MoveFolder(AddSlashPath(AddPartPathPath(AddPartPathPath(GetWinUserPath(), AppName), "Profiles")), ProfilesPath); return; }
            }
            else { ProfilesPath = AddSlashPath(ProfilesPathManual); }
        }

        /// <summary>
        /// Найти путь к папке с данными пользователя относительно текущего пользователя Windows
        /// </summary>
        /// <returns></returns>
        public static string GetWinUserPath()
        {
            try
            {
                // With no CurrentUser set, the Windows roaming ApplicationData folder is used;
                // otherwise CurrentUserPath; any exception falls back to AppPathData.
                if (CurrentUser.Length == 0) { return AddSlashPath(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData)); }
                return CurrentUserPath;
            }
            catch { return AddSlashPath(AppPathData); }
        }

        /// <summary>
        /// Добавить подпапку к каталогу, если её нет, и вернуть результат
        /// Если задавать пути со слешем в конце, то они не дублируются
        /// </summary>
        /// <returns></returns>
        public static string AddPartPathPath(string Rs, string part)
        {
            try
            {
                // Only when Rs exists: for Rs "C:\Data" and part "Mail" it creates "C:\Data\Mail"
                // if needed and returns it with a trailing slash. If Rs is missing or creation
                // fails, Rs comes back unchanged, without part.
                if (Directory.Exists(Rs))
                {
                    string NewDirPath = AddSlashPath(AddSlashPath(Rs) + part);
                    if (!Directory.Exists(NewDirPath)) Directory.CreateDirectory(NewDirPath);
                    if (Directory.Exists(NewDirPath)) Rs = NewDirPath;
                }
            }
            catch (Exception ex) { if (DebugMode) { DebugMsg("СОБЫТИЕ №156:   " + ex.Message); } }
            return Rs;
        }

        /// <summary>
        /// Выделение каталога из пути заменяет, например C:\Users\XXX\SyleRa\Profiles\ -> Profiles.
        /// </summary>
        /// <returns></returns>
        public static string ExtractDirectoryName(string FullPath)
        {
            // Level 1 means the last segment of the path.
            return ExtractDirectoryName(FullPath, 1);
        }
        public static string ExtractDirectoryName(string fullPath, int LevelPath)
        {
            string result = fullPath;
            // Trailing spaces, backslashes and forward slashes are trimmed first, so
            // "C:\Users\X\Profiles\" gives "Profiles" and not an empty last segment.
            while ((result.Length > 0) && ((result.Substring(result.Length - 1) == " ") || (result.Substring(result.Length - 1) == "\\") || (result.Substring(result.Length - 1) == "/"))) { result = result.Substring(0, result.Length - 1); }            
            string Existing = result;
            try
            {   string[] patharray = result.Split(new char[] {'\\'});
                if ((patharray != null) && (patharray.Length > 0)) { Existing = patharray[patharray.Length - LevelPath]; }
            }
            catch { Existing = result; }
            return Existing;
        } // По факту пути выделяет директорию

        public static bool CreateArchive(bool folders, bool password, bool ShowResultInfo)
        {
            // Nothing happens and false is returned unless DioZip.ZipReady(true) is true.
            if (DioZip.ZipReady(true))
            {
                string psw = null; string singleFolder = "";

                // Архивируем в два этапа. Первый - выбор пароля если требуется. Второй - выбор архивируемых файлов.
                if (password) { psw = PasswordDialogue("Защита паролем...", "Задайте пароль для защиты:", ""); if (psw.Length == 0) { return false; } }

                List<string> openFiles = new List<string>();

                if (folders)
                {
                    singleFolder = AddSlashPath(dlgFolderPath(new WindowInteropHelper(mainform).Handle, "Путь к архивируемой папке с файлами..."));  // выбор непосредственно путём
                    if (singleFolder.Length < 3) { return false; } // Путь должен состоять как минимум из 2 букв и слэша
                    // In folder mode the list holds one entry, the folder path itself, passed to
                    // ZipFiles as is.
                    openFiles.Add(singleFolder); //...берём имена файлов из указанной папки
                }
                else  // или выбираем файлы через диалог
                {
                    openFiles = dlgOpenFileNames(new WindowInteropHelper(mainform).Handle, "", "Все файлы (*.*)|*.*"); // Использование системного диалога
                }
                if (openFiles.Count == 0) { return false; }

                try
                {
                    string FullArchiveName; string ArchiveName = "Архив";
                    // The suggested name is "Архив" for several files; for one folder,
                    // GetDirectoryName of "D:\Docs\" gives "D:\Docs", so the name is "Docs"; for
                    // one file, the first non-empty name without extension.
                    if (openFiles.Count == 1)
                    {
                        if (folders) { ArchiveName = ExtractDirectoryName(Path.GetDirectoryName(singleFolder)); }
                        else { foreach (string s in openFiles) { ArchiveName = ExtractFileNameWithoutExt(s); if (ArchiveName.Length >0) { break; } } }
                    }

                    // StringToFilename is applied to the suggested name; an empty result from the
                    // save dialog ends with false.
                    FullArchiveName = dlgSaveFileName(new WindowInteropHelper(mainform).Handle, StringToFilename(ArchiveName + ".zip"), "ZIP-архив"); // Windows-диалог

                    if (FullArchiveName.Length > 0)
                    {
                        // If a file with the chosen name still exists after waiting, nothing is
                        // zipped and false is returned.
                        WaitForDeleteFile(FullArchiveName); //подождём пока не будет файла с таким именем

                        if (!SafeFileExists(FullArchiveName))
                        {
                            // DioZip.wasStarted is reset after ZipFiles returns and before its
                            // result is passed back.
                            bool result = DioZip.ZipFiles(openFiles, FullArchiveName, psw); DioZip.wasStarted = false; return result;
                        }
                    }
                }
                catch (Exception ex) { if (ShowResultInfo) { InformDialogue("Внимание!", "К сожалению, архивироание невозможно из-за проблемы доступа:\r\n\"" + ex.ToString(), 60); } }
            }
            return false;
        }
        

        /// <summary>
        /// Удалить пароль к почтовому ящику из буфера на текущий сеанс
        /// </summary>
        public static void RemoveMailBoxPasswordFromBuffer(string mb_address)
        {
            try
            {
                // Entries are the address followed directly by the password; the first entry that
                // starts with the address and is longer than it is removed.
                if (mb_address.Length > 0 && pswBuffer.Count > 0)
                {
                    foreach (string p in pswBuffer)
                    {
                        if (p.Length > mb_address.Length && p.Substring(0, mb_address.Length) == mb_address)
                        {
                            // The break ends the loop right after Remove, so enumeration does not
                            // go on over the changed collection.
                            pswBuffer.Remove(p); break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (DebugMode) { DebugMsg("СОБЫТИЕ №158:   " + ex.Message); }
            }
        }

        /// <summary>
        /// Поиск пароля к почтовому ящику в буфере или запрос на его ввод
        /// </summary>
        public static string PasswordMailbox(string msgTitle, string msgText, string msgDefault, string mb_address) // Новая версия резервного пароля, когда пароль храниться для ввода на время сенса и не хранится ни в конфиге, ни в Контакте. InputBox с параметрами
        {
            string psw = "";
            try
            {
                // Поиск индексированного пароля
                if (mb_address.Length > 0 && pswBuffer.Count > 0)
                {
                    string findpsw = "";
                    foreach (string p in pswBuffer)
                    {
                        if (p.Length > mb_address.Length && p.Substring(0, mb_address.Length) == mb_address) { findpsw = p.Substring(mb_address.Length); }
                    }
                    if (findpsw.Length > 0) { return findpsw; }
                }

                // Запрос пароля
                dlgInput frmInput = new dlgInput();

                // Switches the dialog to password mode: text and voice inputs hidden, password box
                // shown with msgDefault, and EmptyPossible false with a prompt for an empty entry.
                frmInput.Title = msgTitle; frmInput.Message.Text = msgText; frmInput.InputText.Visibility = System.Windows.Visibility.Collapsed; frmInput.InputVoice.Visibility = frmInput.InputText.Visibility; frmInput.InputPassword.Visibility = System.Windows.Visibility.Visible; frmInput.InputPassword.Password = msgDefault; frmInput.EmptyPossible = false; frmInput.NotEmptyPossibleMessage = "Введите пароль к почтовому ящику!";

                PlaySound("dialogue");
                canTopInfo = false;
                if (frmInput.ShowDialog() == true)
                {
                    psw = frmInput.InputPassword.Password;
                    // Only a confirmed, non-empty password for a given address enters the buffer;
                    // cancelling returns an empty string and stores nothing.
                    if (mb_address.Length > 0 && psw.Length > 0) { pswBuffer.Add(mb_address + psw); }
                }
                canTopInfo = true;
                try { frmInput.Close(); } catch (Exception ex) { if (DebugMode) { DebugMsg("СОБЫТИЕ №159:   " + ex.Message); } }
            }
            catch (Exception ex) { if (DebugMode) { DebugMsg("СОБЫТИЕ №160:   " + ex.Message); } }
            return psw;
        }


        public static string InputPassword(string msgTitle, string msgText)
        {
            // Same password dialog as PasswordMailbox, but pswBuffer is never read or written.
            return InputPassword(msgTitle, msgText, "");
        }
        public static string InputPassword(string msgTitle, string msgText, string pswDefault)
        {
            string psw = "";
            try
            {
                // Запрос пароля
                dlgInput frmInput = new dlgInput();

                frmInput.Title = msgTitle; frmInput.Message.Text = msgText; frmInput.InputText.Visibility = System.Windows.Visibility.Collapsed; frmInput.InputVoice.Visibility = frmInput.InputText.Visibility; frmInput.InputPassword.Visibility = System.Windows.Visibility.Visible; frmInput.InputPassword.Password = pswDefault;

                PlaySound("dialogue");
                canTopInfo = false;
                // Cancelling, or any failure, returns an empty string.
                if (frmInput.ShowDialog() == true) { psw = frmInput.InputPassword.Password; }
                canTopInfo = true;
                try { frmInput.Close(); } catch (Exception ex) { if (DebugMode) { DebugMsg("СОБЫТИЕ №161:   " + ex.Message); } }
            }
            catch (Exception ex) { if (DebugMode) { DebugMsg("СОБЫТИЕ №162:   " + ex.Message); } }
            return psw;
        }

        public static void InitAntiSpam()
        {
            // Cleared first so a failure leaves an empty list rather than the previous one.
            AntiSpamBlackList = "";
            try
            {
                // Если нет списка запретов (BlackFile), то попробовать скопировать готовый (path_blank_spam) и считать если появился
                if (!SafeFileExists(BlackFile) && SafeFileExists(path_blank_spam)) { System.IO.File.Copy(path_blank_spam, BlackFile); }
                // The whole list is held as one lowercased string, whatever the letter case in the
                // file.
                AntiSpamBlackList = TextFromFile(BlackFile, DP_Encoding).ToLower();
            }
            catch (Exception ex) { if (DebugMode) { DebugMsg("СОБЫТИЕ №164:   " + ex.Message); } }
        }

        public static void SaveAntiSpam()
        {
            // Writes AntiSpamBlackList back with the same DP_Encoding that InitAntiSpam reads it
            // with; the file gets whatever is in memory, lowercased when it was loaded by
            // InitAntiSpam.
            try { TextToFile(AntiSpamBlackList, BlackFile, DP_Encoding); }
            catch (Exception ex) { if (DebugMode) { DebugMsg("СОБЫТИЕ №166:   " + ex.Message); } }
        }
    }
}
