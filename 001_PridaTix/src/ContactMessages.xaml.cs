using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace PridaTix
{
    /// <summary>
    /// Non-modal window with the messages of one folder of a mailbox that were sent by or to one
    /// address. The rows hold the full path of each letter in File, as the main window expects
    /// for lists other than its own.
    /// </summary>
    public partial class ContactMessages : Window
    {
        readonly string folder, contactEmail, mailBox;

        public ContactMessages(string Folder, string ContactEmail, string MailBox)
        {
            InitializeComponent();
            folder = string.IsNullOrEmpty(Folder) ? "inbox" : Folder;
            contactEmail = (ContactEmail ?? "").Trim();
            mailBox = MailBox ?? "";
            LoadMessages();
        }

        void LoadMessages()
        {
            string header = App.getMailFolderHeader(folder, mailBox);
            string path = App.getMailFolderPath(folder, mailBox, false) + "\\";
            ObservableCollection<Mail> mails = new ObservableCollection<Mail>(
                Mail.LoadMailList(path, mailBox, folder, header, false, false, false)
                .Where(m => m.From.IndexOf(contactEmail, StringComparison.OrdinalIgnoreCase) >= 0
                    || m.To.IndexOf(contactEmail, StringComparison.OrdinalIgnoreCase) >= 0));
            foreach (Mail m in mails)
            {
                m.File = path + "files\\" + m.File;
            }
            MessagesList.ItemsSource = mails;
            Title = "Письма контакта " + contactEmail + " (" + header + ")";
            StatusText.Text = "Писем: " + mails.Count;
        }

        void MessagesList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            mOpen_Click(sender, e);
        }

        void MessagesList_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter) mOpen_Click(sender, e);
        }

        void mOpen_Click(object sender, RoutedEventArgs e)
        {
            if (MessagesList.SelectedItem is Mail && App.mainform != null)
            {
                App.mainform.OpenMailMessage(MessagesList, (Mail)MessagesList.SelectedItem);
            }
        }
    }
}
