using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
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
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №2650:   " + ex.Message);
            }
        }

        /// <summary>(Re)runs the search on a thread and shows the result when it is done.</summary>
        public void StartSearchThread()
        {
            List<XElement> conditions = ReadConditions();
            int type = SearchType;
            int run = ++searchRun;
            StatusText.Text = "Идёт поиск...";
            Thread thread = new Thread(() =>
            {
                ObservableCollection<Mail> found = new ObservableCollection<Mail>();
                try
                {
                    string path = "", xml = "";
                    MainForm.SearchFolderMails(conditions, type, false, found, ref path, ref xml, false);
                    // The main window opens a letter of another list by the full path in File.
                    foreach (Mail mail in found) mail.File = App.getMailFolderPath(mail.Folder, mail.MailBox, false) + "\\files\\" + mail.File;
                }
                catch (Exception ex)
                {
                    if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №2651:   " + ex.Message);
                }
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (run != searchRun) return;
                    ResultsList.ItemsSource = found;
                    StatusText.Text = "Найдено писем: " + found.Count;
                }));
            });
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>The complete rows of the search dialog, as dlgSearch2 saves them for a search folder.</summary>
        List<XElement> ReadConditions()
        {
            List<XElement> list = new List<XElement>();
            if (SearchsList == null) return list;
            foreach (UIElement row in SearchsList.Children)
            {
                XElement c = null;
                // A row without a choice yet is passed over.
                try { if (row is Grid) c = dlgSearch2.RowCondition((Grid)row); } catch { }
                if (c != null) list.Add(c);
            }
            return list;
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
    }
}
