using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml.Linq;

namespace PridaTix
{
    /// <summary>
    /// Non-modal window with the results of a dlgSearch2 search. It reads the conditions from the
    /// live rows of the search dialog (SearchsList), searches the messages.xml of the chosen
    /// mailboxes and folders on a thread with the rules of a search folder (SearchType 0: all
    /// conditions, 1: any condition) and lets the main window open, mark, save, print and delete
    /// the found mails. The result rows hold the full path of each letter in File.
    /// </summary>
    public partial class dlgSearchResults : Window
    {
        /// <summary>Index of the search dialog's match mode: 0 = all conditions (AND), 1 = any (OR).</summary>
        public int SearchType;

        /// <summary>The rows of the search dialog (one Grid per condition).</summary>
        public StackPanel SearchsList;

        int searchRun;

        class Condition
        {
            public string Text, MailBox, Folder;
            public int Field, Criterion;
        }

        public dlgSearchResults()
        {
            InitializeComponent();
        }

        void Window_Loaded(object sender, RoutedEventArgs e)
        {
            StartSearchThread();
        }

        void Window_Closed(object sender, EventArgs e)
        {
            // The search dialog was only hidden so that its rows stay alive; it comes back now.
            try
            {
                Window search = SearchsList == null ? null : GetWindow(SearchsList);
                if (search != null && search != this) search.Show();
            }
            catch (Exception ex)
            {
                if (App.DebugMode) App.DebugMsg("dlgSearchResults: " + ex.Message);
            }
        }

        /// <summary>(Re)runs the search on a thread and shows the result when it is done.</summary>
        public void StartSearchThread()
        {
            List<Condition> conditions = ReadConditions();
            int type = SearchType;
            int run = ++searchRun;
            StatusText.Text = "Идёт поиск...";
            Thread thread = new Thread(() =>
            {
                List<Mail> found;
                try
                {
                    found = Search(conditions, type);
                }
                catch (Exception ex)
                {
                    if (App.DebugMode) App.DebugMsg("dlgSearchResults: " + ex.Message);
                    found = new List<Mail>();
                }
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (run != searchRun) return;
                    ResultsList.ItemsSource = new ObservableCollection<Mail>(found);
                    StatusText.Text = "Найдено писем: " + found.Count;
                }));
            });
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>The complete rows of the search dialog, as dlgSearch2 saves them for a search folder.</summary>
        List<Condition> ReadConditions()
        {
            List<Condition> list = new List<Condition>();
            if (SearchsList == null) return list;
            foreach (UIElement row in SearchsList.Children)
            {
                Grid g = row as Grid;
                if (g == null) continue;
                Condition c = new Condition { Text = "", MailBox = "", Folder = "", Field = -1, Criterion = -1 };
                foreach (UIElement w in g.Children)
                {
                    ComboBox cb = w as ComboBox;
                    FrameworkElement sel = cb == null ? null : cb.SelectedItem as FrameworkElement;
                    if (w.Uid == "SearchText" && w is TextBox) c.Text = ((TextBox)w).Text;
                    else if (w.Uid == "SearchMailBox" && sel != null) c.MailBox = sel.Uid;
                    else if (w.Uid == "SearchFolder" && sel != null) c.Folder = sel.Uid;
                    else if (w.Uid == "SearchField" && cb != null) c.Field = cb.SelectedIndex;
                    else if (w.Uid == "SearchCriterion" && cb != null) c.Criterion = cb.SelectedIndex;
                }
                if (c.MailBox.Length > 0 && c.Folder.Length > 0 && c.Field >= 0 && c.Criterion >= 0) list.Add(c);
            }
            return list;
        }

        static bool Matches(Condition c, XElement m)
        {
            Func<string, string> f = n => m.Element(n) == null ? "" : m.Element(n).Value.ToLower();
            return App.CheckConditions(c.Text.ToLower(), c.Field, c.Criterion, f("Subject"),
                App.ReplaceLineBreaks(App.DecodeString(m.Element("Message") == null ? "" : m.Element("Message").Value).ToLower(), " "),
                f("From"), f("To"), f("Attachment"), f("Received"), f("Read"));
        }

        /// <summary>Same selection as a search folder of the main window ("[all]" expands mailboxes and folders).</summary>
        static List<Mail> Search(List<Condition> conditions, int type)
        {
            List<Mail> found = new List<Mail>();
            HashSet<string> keys = new HashSet<string>();
            foreach (Condition c in conditions)
            {
                List<string> boxes = c.MailBox == "[all]" ? new List<string>(App.myMailBoxes) : new List<string> { c.MailBox };
                foreach (string box in boxes)
                {
                    List<string> folders = new List<string>();
                    if (c.Folder == "[all]")
                    {
                        string mf = App.MailFolderPath + box + "\\mailfolders.xml";
                        if (App.SafeFileExists(mf))
                        {
                            folders.AddRange(XDocument.Load(mf).Elements("folders").Elements("folder")
                                .Where(x => x.Element("fEvent") != null).Select(x => x.Element("fEvent").Value));
                        }
                    }
                    else
                    {
                        folders.Add(c.Folder);
                    }
                    foreach (string folder in folders)
                    {
                        try
                        {
                            string path = App.getMailFolderPath(folder, box, false) + "\\";
                            string xml = path + "messages.xml";
                            if (!App.SafeFileExists(xml)) continue;
                            string header = App.getMailFolderHeader(folder, box);
                            foreach (XElement m in XDocument.Load(xml).Descendants("mail"))
                            {
                                string file = m.Element("File") == null ? "" : m.Element("File").Value;
                                string key = box.ToLower() + folder.ToLower() + file.ToLower();
                                if (file.Length == 0 || keys.Contains(key) || !App.SafeFileExists(path + "files\\" + file)) continue;
                                bool match = false;
                                if (type == 1)
                                {
                                    match = Matches(c, m);
                                }
                                else if (type == 0)
                                {
                                    foreach (Condition c2 in conditions.Where(x => x.MailBox.ToLower() == c.MailBox.ToLower() && x.Folder.ToLower() == c.Folder.ToLower()))
                                    {
                                        match = Matches(c2, m);
                                        if (!match) break;
                                    }
                                }
                                if (!match) continue;
                                keys.Add(key);
                                Mail mail = Mail.FromElement(m, box, folder, header);
                                mail.File = path + "files\\" + file;
                                found.Add(mail);
                            }
                        }
                        catch (Exception ex)
                        {
                            if (App.DebugMode) App.DebugMsg("dlgSearchResults: " + folder + ": " + ex.Message);
                        }
                    }
                }
            }
            return found;
        }

        void ResultsList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            mOpen_Click(sender, e);
        }

        void ResultsList_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter) mOpen_Click(sender, e);
            else if (e.Key == Key.Delete) mDelete_Click(sender, e);
        }

        void mOpen_Click(object sender, RoutedEventArgs e)
        {
            if (ResultsList.SelectedItem is Mail && App.mainform != null)
            {
                App.mainform.OpenMailMessage(ResultsList, (Mail)ResultsList.SelectedItem);
            }
        }

        void mRead_Click(object sender, RoutedEventArgs e)
        {
            if (App.mainform != null) App.mainform.MarkReadSelectedMails("true", ResultsList, false, this);
        }

        void mUnread_Click(object sender, RoutedEventArgs e)
        {
            if (App.mainform != null) App.mainform.MarkReadSelectedMails("false", ResultsList, false, this);
        }

        void mSave_Click(object sender, RoutedEventArgs e)
        {
            if (App.mainform != null) App.mainform.SaveEmails(ResultsList);
        }

        void mPrint_Click(object sender, RoutedEventArgs e)
        {
            if (App.mainform != null) App.mainform.PrintEmails(ResultsList);
        }

        void mDelete_Click(object sender, RoutedEventArgs e)
        {
            if (App.mainform == null || ResultsList.SelectedItems.Count == 0) return;
            App.mainform.ManualDeleteMessages(ResultsList);
            StartSearchThread();
        }

        void btnRefresh_Click(object sender, RoutedEventArgs e)
        {
            StartSearchThread();
        }
    }
}
