/*
 * Represents one mail-list row loaded from a folder's messages.xml, and can rebuild that file from
 * the letters on disk. Rows keep every field as a non-null string and raise PropertyChanged
 * through one setter helper. LoadMailList reads each mail element through FromElement and then
 * takes one of two paths. It either filters the rows by whether their letter file exists, or, in
 * repair mode, parses each letter on the main window's dispatcher, carries over user state from
 * the old entry, and writes the result back with ToElement.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace PridaTix
{
    /// <summary>
    /// One row of the mail list: an entry of a folder's messages.xml (element names = property
    /// names) plus the mailbox, folder and folder header it came from.
    /// </summary>
    public class Mail : INotifyPropertyChanged
    {
        /// <summary>
        /// Element names of messages.xml, in the order that FromElement's indices and ToElement's
        /// value array use; adding a field means changing all three in step.
        /// </summary>
        static readonly string[] Fields = { "Importance", "Read", "Attachment", "From", "To", "Subject", "Message", "Received",
            "Size", "Categories", "Flag", "Charset1", "Charset2", "Field1", "Field2", "File" };

        string importance, read, attachment, from, to, subject, message, received, size, categories, flag,
            charset1, charset2, field1, field2, file, mailBox, folder, folderHeader;

        public event PropertyChangedEventHandler PropertyChanged;

        public Mail(string Importance, string Read, string Attachment, string From, string To, string Subject, string Message,
            string Received, string Size, string Categories, string Flag, string Charset1, string Charset2, string Field1,
            string Field2, string File, string MailBox, string Folder, string FolderHeader)
        {
            importance = Importance ?? "";
            read = Read ?? "";
            attachment = Attachment ?? "";
            from = From ?? "";
            to = To ?? "";
            subject = Subject ?? "";
            message = Message ?? "";
            received = Received ?? "";
            size = Size ?? "";
            categories = Categories ?? "";
            flag = Flag ?? "";
            charset1 = Charset1 ?? "";
            charset2 = Charset2 ?? "";
            field1 = Field1 ?? "";
            field2 = Field2 ?? "";
            file = File ?? "";
            mailBox = MailBox ?? "";
            folder = Folder ?? "";
            folderHeader = FolderHeader ?? "";
        }

        /// <summary>
        /// Unchanged values raise no event, and null is stored as an empty string so the getters
        /// never return null.
        /// </summary>
        void Set(ref string field, string value, string name)
        {
            if (field == value) return;
            field = value ?? "";
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public string Importance { get { return importance; } set { Set(ref importance, value, "Importance"); } }
        public string Read { get { return read; } set { Set(ref read, value, "Read"); } }
        public string Attachment { get { return attachment; } set { Set(ref attachment, value, "Attachment"); } }
        public string From { get { return from; } set { Set(ref from, value, "From"); } }
        public string To { get { return to; } set { Set(ref to, value, "To"); } }
        public string Subject { get { return subject; } set { Set(ref subject, value, "Subject"); } }
        public string Message { get { return message; } set { Set(ref message, value, "Message"); } }
        public string Received { get { return received; } set { Set(ref received, value, "Received"); } }
        public string Size { get { return size; } set { Set(ref size, value, "Size"); } }
        public string Categories { get { return categories; } set { Set(ref categories, value, "Categories"); } }
        public string Flag { get { return flag; } set { Set(ref flag, value, "Flag"); } }
        public string Charset1 { get { return charset1; } set { Set(ref charset1, value, "Charset1"); } }
        public string Charset2 { get { return charset2; } set { Set(ref charset2, value, "Charset2"); } }
        public string Field1 { get { return field1; } set { Set(ref field1, value, "Field1"); } }
        public string Field2 { get { return field2; } set { Set(ref field2, value, "Field2"); } }
        /// <summary>File name as messages.xml stores it (search results hold the full path).</summary>
        public string File { get { return file; } set { Set(ref file, value, "File"); } }
        public string MailBox { get { return mailBox; } set { Set(ref mailBox, value, "MailBox"); } }
        public string Folder { get { return folder; } set { Set(ref folder, value, "Folder"); } }
        public string FolderHeader { get { return folderHeader; } set { Set(ref folderHeader, value, "FolderHeader"); } }

        /// <summary>Builds a row from a &lt;mail&gt; element; a missing element reads as "".</summary>
        public static Mail FromElement(XElement mail, string mailBox, string folder, string folderHeader)
        {
            // Each name is looked up as a child element, and a missing element gives "" rather
            // than null.
            string[] v = Fields.Select(n => mail.Element(n) == null ? "" : mail.Element(n).Value).ToArray();
            return new Mail(v[0], v[1], v[2], v[3], v[4], v[5], v[6], v[7], v[8], v[9], v[10], v[11], v[12], v[13], v[14], v[15],
                mailBox, folder, folderHeader);
        }

        internal XElement ToElement()
        {
            string[] v = { Importance, Read, Attachment, From, To, Subject, Message, Received, Size, Categories, Flag,
                Charset1, Charset2, Field1, Field2, File };
            // Pairs names and values by position; for example, index 3 gives a From element
            // holding the From value.
            return new XElement("mail", Fields.Select((n, i) => new XElement(n, v[i])));
        }

        /// <summary>
        /// Loads the mail list of one folder from folderPath + "messages.xml" (folderPath ends with
        /// a backslash; the letters are in folderPath + "files\"). Without quickLoad, entries whose
        /// file is missing are left out. doRepair rebuilds messages.xml by parsing every letter of
        /// the files folder again, keeping the read state, flags and categories of entries that are
        /// still there. showProgress shows the wait notice while rebuilding (UI thread only).
        /// </summary>
        public static ObservableCollection<Mail> LoadMailList(string folderPath, string mailBox, string folder, string folderHeader,
            bool quickLoad, bool doRepair, bool showProgress)
        {
            ObservableCollection<Mail> list = new ObservableCollection<Mail>();
            string xmlFile = folderPath + "messages.xml";
            // The letters live under the files subfolder, so folderPath must end with a backslash;
            // for example, "...\inbox\" gives "...\inbox\files\".
            string filesPath = folderPath + "files\\";
            List<Mail> old = new List<Mail>();
            // A missing or unreadable messages.xml leaves old empty, and the error is only logged
            // in debug mode, so the caller gets an empty list rather than an exception.
            try
            {
                if (App.SafeFileExists(xmlFile))
                {
                    foreach (XElement m in XDocument.Load(xmlFile).Descendants("mail"))
                    {
                        old.Add(FromElement(m, mailBox, folder, folderHeader));
                    }
                }
            }
            catch (Exception ex)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №2617:   " + ex.Message);
            }

            if (!doRepair)
            {
                foreach (Mail m in old)
                {
                    // Entries without a file name are always dropped. quickLoad skips the
                    // per-entry disk check, so its rows may point at letters that no longer exist.
                    if (m.File.Length > 0 && (quickLoad || App.SafeFileExists(filesPath + m.File))) list.Add(m);
                }
                return list;
            }

            // Repair needs the files folder; without it nothing is parsed and messages.xml is left
            // as it was.
            if (!Directory.Exists(filesPath)) return list;
            if (showProgress) App.Inform("Подождите...", "Выполняется восстановление писем в папке...");
            try
            {
                // Letters are processed oldest-created first, so the rebuilt list and file follow
                // creation time, not the old order.
                foreach (string path in Directory.GetFiles(filesPath).OrderBy(f => System.IO.File.GetCreationTime(f)))
                {
                    string name = Path.GetFileName(path);
                    // Finds the old entry by file name, ignoring case. This is a linear search, so
                    // repair cost grows with the number of letters times the number of old
                    // entries.
                    Mail known = old.FirstOrDefault(m => string.Equals(m.File, name, StringComparison.OrdinalIgnoreCase));
                    Mail parsed = ParseFile(path, mailBox, folder, folderHeader);
                    // A file that cannot be parsed keeps its old entry if there is one, and is
                    // otherwise dropped from the list.
                    if (parsed == null)
                    {
                        if (known != null) list.Add(known);
                        continue;
                    }
                    if (known != null)
                    {
                        // User state comes from the old entry. Importance is taken from it only
                        // when it was set; for example, an empty old Importance keeps the value
                        // parsed from the letter.
                        parsed.Read = known.Read;
                        parsed.Importance = known.Importance.Length > 0 ? known.Importance : parsed.Importance;
                        parsed.Categories = known.Categories;
                        parsed.Flag = known.Flag;
                        parsed.Charset1 = known.Charset1;
                        parsed.Charset2 = known.Charset2;
                        parsed.Field1 = known.Field1;
                        parsed.Field2 = known.Field2;
                    }
                    list.Add(parsed);
                }
                // The rebuilt list overwrites messages.xml under a folder root element. A failure
                // here is logged in debug mode, and the list built so far is still returned.
                XDocument doc = new XDocument(new XElement("folder", list.Select(m => m.ToElement())));
                doc.Save(xmlFile);
            }
            catch (Exception ex)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №2618:   " + ex.Message);
            }
            // Hides the notice even when the rebuild threw, since the catch falls through to here.
            if (showProgress) App.InformHide();
            return list;
        }

        /// <summary>
        /// Reads the list fields of one letter file with the reader of received mail
        /// (MainForm.ReadMailFields); null when it is not a message. It reads on the main window's
        /// thread, whose readers share the Ext* fields (the outbox repair runs on the transport's).
        /// </summary>
        static Mail ParseFile(string path, string mailBox, string folder, string folderHeader)
        {
            MainForm mf = App.mainform;
            // Dispatcher.Invoke blocks until the main window's thread runs the lambda, so calls
            // made from other threads are serialised with that thread's readers.
            return mf.Dispatcher.Invoke(() =>
            {
                string importance, receiptTo;
                bool notice;
                // Only files for which FileIsMime returns 1 and ReadMailFields succeeds become
                // rows; otherwise null makes LoadMailList fall back to the old entry.
                if (App.FileIsMime(path) != 1 || !mf.ReadMailFields(path, false, out importance, out receiptTo, out notice)) return null;
                // The row takes only the file name, not the full path, matching how messages.xml
                // stores File; the read state comes from the reader's ExtRead.
                return mf.MailFromExt(importance, mf.ExtRead, Path.GetFileName(path), mailBox, folder, folderHeader);
            });
        }
    }
}
