/*
 * Loads a channel into the shared message list and imports contacts from two sources.
 * OpenRSSChannelAddress reads either a POP3 mailbox, when the address scheme is pop3, or an RSS
 * feed, and turns each message or feed item into a Mail row bound to myListView. It saves its
 * arguments in the lastChannel* fields so that UpdateRSSChannel can reload the same channel. Every
 * path through it, including each failure jump, ends at the _end_load_rss tail, which resets
 * timers and menus. Other handlers import Google contacts, reopen a saved search folder in the
 * search dialogue, react to the preview toggle and read a quoted-field text file of contacts into
 * group folders.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Media.Imaging;
using Telerik.Windows;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.Navigation;
using System.Xml.Linq;
using System.DirectoryServices;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Controls;
using System.ComponentModel;
using System.Windows.Documents;
using System.Windows.Threading;
using DP_Email.Net.MIME;
using WForms = System.Windows.Forms;
using System.Drawing.Imaging;
using DP_WPF;
using System.Management;

using Google.GData.Client;
using Google.GData.Extensions;

using DP_Email.Net.Mail;
using DP_Contacts;


namespace PridaTix
{
    public partial class MainForm : Window
    {
        /// <summary>
        /// Hands the request to App.SearchDialogue; this form's list and state are left untouched.
        /// </summary>
        void mFind_Click(object sender, RoutedEventArgs e)
        {
            App.SearchDialogue();
        }

        /// <summary>
        /// Replays the last opened channel with isUpdate set to true, so the current rows stay
        /// bound until the new collection replaces them.
        /// </summary>
        private void UpdateRSSChannel()
        {
            OpenRSSChannelAddress(lastChannelName, lastChannelAddress, lastChannelPostfix, lastChannelOldText, lastChannelNewText, true);
        }

        /// <summary>
        /// A fresh open passes isUpdate as false, so the list is emptied before the channel is
        /// read.
        /// </summary>
        private void OpenRSSChannelAddress(string ChannelName, string ChannelAddress, string ChannelPostfix, string ChannelOldText, string ChannelNewText)
        {
            OpenRSSChannelAddress(ChannelName, ChannelAddress, ChannelPostfix, ChannelOldText, ChannelNewText, false);
        }
        /// <summary>
        /// ChannelPostfix is appended to each RSS item link, and ChannelOldText/ChannelNewText give
        /// text substitutions applied to that link first. The result is always a new ItemsSource on
        /// success or a status note in the header on failure.
        /// </summary>
        private void OpenRSSChannelAddress(string ChannelName, string ChannelAddress, string ChannelPostfix, string ChannelOldText, string ChannelNewText, bool isUpdate)
        {
            // These fields are what UpdateRSSChannel passes back in, so they must be written
            // before any early jump to the tail.
            lastChannelName = ChannelName;
            lastChannelAddress = ChannelAddress;
            lastChannelPostfix = ChannelPostfix;
            lastChannelOldText = ChannelOldText;
            lastChannelNewText = ChannelNewText;

            // Clears the pending selection index and stops FixTimer so nothing acts on the list
            // that is about to be replaced.
            fixSelectedMail = -1;
            FixTimer.Stop();

            // Stays empty unless an RSS document is downloaded (set further down). The POP3 route
            // and every failure leave it empty.
            LastRSSAddress = "";

            // Only a fresh open binds an empty collection first. LoadingMailList is raised around
            // the swap the same way as for the final binding further down.
            if (!isUpdate)
            {
                LoadingMailList = true;

                try
                {
                    ObservableCollection<Mail> cm = new ObservableCollection<Mail>();

                    try { myListView.ItemsSource = cm; }
                    catch { }

                    SetFieldsWidths("colimp;colatt;colflag;colto;colfrom;colfile;colfsize;colmailbox;colfoldername;");
                }
                catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1116:   " + ex.Message); }

                LoadingMailList = false;
            }
            try
            {
                // The preview pane is hidden before the header and list change, whichever route is
                // taken.
                PreviewHide();

                try
                {
                    // The header starts as the bare channel name. Later steps either append the
                    // feed title or a failure note after a dash.
                    myListView_Header.Text = ChannelName;
                    imgFolder.Source = new BitmapImage(new Uri("/graphics/rssfolder.png", UriKind.Relative));
                }
                catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1117:   " + ex.Message); }

                // An empty address skips all loading and only writes a note into the header.
                if (!string.IsNullOrEmpty(ChannelAddress))
                {
                    // The scheme is read inside a try, so a conversion that yields no usable Uri
                    // leaves scheme empty and the address goes down the RSS route.
                    Uri uri = App.StringToUri(ChannelAddress);

                    String scheme = "";
                    try { scheme = uri.Scheme.ToLower(); }
                    catch { }

                    ObservableCollection<Mail> RSSMail = new ObservableCollection<Mail>();

                    if (scheme == "pop3")
                    {
                        bool isPreview = false;
                        // The word preview anywhere in the query, in any case, makes the whole
                        // message be parsed and a body shown. Without it only the header bytes are
                        // parsed.
                        if (!string.IsNullOrEmpty(uri.Query))
                            isPreview = uri.Query.ToLower().IndexOf("preview") >= 0;

                        // For a scheme .NET does not know, Uri.Port is -1 when no port is written,
                        // so the check below falls back to 110.
                        int port = 110;
                        try { port = uri.Port; }
                        catch { }
                        if (port <= 0)
                            port = 110;

                        string server = "";
                        if (!string.IsNullOrEmpty(uri.Host))
                            server = uri.Host;

                        string UserInfo = uri.UserInfo;
                        string login = "", password = "";

                        // Splits at the first colon. "bob:secret" gives both parts. "bob" or
                        // "bob:" keep the login and ask for the password. ":secret" has the colon
                        // at index 0, so the whole text ":secret" becomes the login and a password
                        // is asked for.
                        if (!string.IsNullOrEmpty(UserInfo))
                        {
                            int fi = UserInfo.IndexOf(":");
                            if (fi > 0 && fi < (UserInfo.Length - 1))
                            {
                                login = UserInfo.Substring(0, fi);
                                password = UserInfo.Substring(fi + 1);
                            }
                            else
                            {
                                login = (fi > 0) ? UserInfo.Substring(0, fi) : UserInfo;
                                password = App.InputPassword("Вход на " + server, "Введите пароль для " + UserInfo + ":");
                            }
                        }

                        try
                        {
                            // All four values must be present. An empty password, for example from
                            // a cancelled prompt, ends here with a no-access note in the header.
                            if (!string.IsNullOrEmpty(login) && !string.IsNullOrEmpty(password) && !string.IsNullOrEmpty(server) && port > 0)
                            {
                                App.Inform("Подождите...", "Чтение почты онлайн");

                                using (DP_Email.Net.POP3.Client.POP3_Client pc = new DP_Email.Net.POP3.Client.POP3_Client())
                                {
                                    try
                                    {
                                        // The third argument is true only for port 995, the usual
                                        // POP3-over-TLS port. Any other port connects with it
                                        // false.
                                        pc.Connect(server, port, port == 995);
                                        pc.Authenticate(login, password, true);

                                        // Each message on the server becomes one row, in the order
                                        // the client lists them.
                                        foreach (var m in pc.Messages)
                                        {
                                            Mail_Message mail = null;

                                            // Decodes the raw bytes as UTF-8 only to look for a
                                            // charset. An explicit encoding is passed to the
                                            // parser only when both the text and its charset
                                            // parameter mention utf-8. Otherwise the parser's
                                            // default is used. Errors during this check are
                                            // ignored.
                                            if (isPreview)
                                            {
                                                Encoding enc_m = null;

                                                try
                                                {
                                                    string ssmail = Encoding.UTF8.GetString(m.MessageToByte());
                                                    if (ssmail.ToLower().IndexOf("utf-8") >= 0)
                                                    {
                                                        string enc_m_c = App.HtmlCharsetRead(ssmail, "charset");
                                                        if (enc_m_c.Length > 0 && enc_m_c.ToLower().IndexOf("utf-8") >= 0)
                                                            enc_m = Encoding.GetEncoding(enc_m_c);
                                                    }
                                                }
                                                catch { }

                                                byte[] _mb = m.MessageToByte();

                                                if (enc_m == null)
                                                    mail = Mail_Message.ParseFromByte(_mb);
                                                else
                                                    mail = Mail_Message.ParseFromByte(_mb, enc_m);
                                            }
                                            else
                                                mail = Mail_Message.ParseFromByte(m.HeaderToByte());

                                            // The body stays empty in header-only mode. In preview
                                            // mode it is filled according to App.PreviewHTML.
                                            string _body = "";
                                            string htmlText = "";
                                            if (!string.IsNullOrEmpty(mail.BodyHtmlText))
                                                htmlText = mail.BodyHtmlText;
                                            string bodyText = "";
                                            if (!string.IsNullOrEmpty(mail.BodyText))
                                                bodyText = mail.BodyText;

                                            if (isPreview)
                                            {

                                                // With HTML preview on, HTML wins and plain text is
                                                // the fallback. With it off, plain text wins and the
                                                // fallback is the HTML with its tags stripped and
                                                // trailing line breaks removed.
                                                if (App.PreviewHTML)
                                                {
                                                    if (!string.IsNullOrEmpty(htmlText))
                                                        _body = htmlText;
                                                    else if (!string.IsNullOrEmpty(bodyText))
                                                        _body = bodyText;
                                                }
                                                else
                                                {
                                                    if (!string.IsNullOrEmpty(bodyText))
                                                        _body = bodyText;
                                                    else
                                                        _body = App.RemoveEndLineBreaks(App.StripHTML(htmlText));
                                                }
                                            }

                                            // Each address field is read in its own try, so a bad
                                            // header leaves that one field empty without dropping
                                            // the message.
                                            string _from = "";
                                            try { if (mail.From != null) _from = mail.From.ToString(); }
                                            catch { }

                                            string _to = "";
                                            try { if (mail.To != null) _to = mail.To.ToString(); }
                                            catch { }

                                            string _cc = "";
                                            try { if (mail.Cc != null) _cc = mail.Cc.ToString(); }
                                            catch { }

                                            // Cc recipients are appended to the To text with a
                                            // comma, so one column shows both.
                                            if (!string.IsNullOrEmpty(_cc))
                                                _to = _to + ", " + _cc;

                                            string _subject = "";

                                            // The raw header field's text is cut by the length of
                                            // the prefix, so "Subject: Hello" becomes "Hello". The
                                            // result then goes through DecodeString. If that
                                            // yields nothing, the parsed mail.Subject is used.
                                            string subject = "Subject: ";
                                            string _s = mail.Header.GetFirst("Subject") == null ? "" : App.RemoveEndLineBreaks(mail.Header.GetFirst("Subject").ToString());
                                            try
                                            {
                                                if (_s.Length >= subject.Length)
                                                    _s = App.RemoveEndLineBreaks(_s.Substring(subject.Length, _s.Length - subject.Length));
                                            }
                                            catch { }
                                            _subject = DecodeString(_s);
                                            if (string.IsNullOrEmpty(_subject) && !string.IsNullOrEmpty(mail.Subject))
                                                _subject = mail.Subject;

                                            string _date = "";
                                            // A date that cannot be read or formatted is replaced
                                            // by the current time, so every row has a date.
                                            try
                                            {
                                                DateTime _dd = mail.Date;
                                                _date = App.DateTimeToStr(mail.Date);
                                            }
                                            catch
                                            {
                                                _date = App.DateTimeToStr(DateTime.Now);
                                            }
                                            // Size is the byte length of the full message, even in
                                            // header-only mode. A failure leaves it at 0 before
                                            // App.SizeToFSize formats it for display.
                                            long _size = 0;
                                            try { _size = m.MessageToByte().Length; }
                                            catch { }
                                            string _fsize = App.SizeToFSize(_size.ToString());
                                            // Every POP3 row is placed in the root folder "\\".
                                            string _folder = "\\";

                                            // Rows are tagged with format "rss" like feed items.
                                            // The message UID, the channel address and the
                                            // password are each passed into the row twice.
                                            RSSMail.Add(new Mail("Normal", "rss", _folder, DecodeString(_from), DecodeString(_to), _subject, App.EncodeString(_body), _date, _fsize, m.UID, "", ChannelAddress, password, ChannelAddress, password, m.UID, "rss", "rss", "rss"));
                                        }
                                        // Only columns collapsed to zero width or less get default
                                        // widths, and only when the mailbox had at least one
                                        // message. For example, colFrom at 0 becomes 230, while a
                                        // user-set 180 is kept.
                                        if (pc.Messages.Count > 0)
                                        {
                                            if (colAtt.Width <= 0) colAtt.Width = 28;
                                            if (colFrom.Width <= 0) colFrom.Width = 230;
                                            if (colTo.Width <= 0) colTo.Width = 130;
                                            if (colFile.Width <= 0) colFile.Width = 135;
                                            if (colFSize.Width <= 0) colFSize.Width = 100;
                                        }
                                    }
                                    catch
                                    {
                                        // Any failure while connecting, logging in or reading ends
                                        // the load. The jump skips the binding, so the list keeps
                                        // what it showed before, which is empty on a fresh open.
                                        myListView_Header.Text = ChannelName + "  —  НЕ УДАЛОСЬ ПОДКЛЮЧИТЬСЯ К ТРАНСЛЯЦИИ!";
                                        goto _end_load_rss;
                                    }
                                    try
                                    {
                                        // Disconnect errors are ignored. The using block still
                                        // disposes the client afterwards.
                                        pc.Disconnect();
                                    }
                                    catch { }
                                }
                            }
                            else
                            {
                                myListView_Header.Text = ChannelName + "  —  НЕТ ДОСТУПА К ТРАНСЛЯЦИИ!";
                                goto _end_load_rss;
                            }
                        }
                        catch
                        {
                            // Catches failures outside the inner read, such as creating the
                            // client, and reports them as wrong channel settings.
                            myListView_Header.Text = ChannelName + "  —  НЕВЕРНО УКАЗАНЫ ПАРАМЕТРЫ ТРАНСЛЯЦИИ!";
                            goto _end_load_rss;
                        }
                    }
                    else
                    {
                        // Every scheme other than pop3, including an empty one, is treated as an
                        // RSS feed address.
                        App.Inform("Подождите...", "Чтение RSS новостей");

                        string uri_open = ChannelAddress;

                        // Three prefixes are tried in order: http, then https, then bare. The
                        // match may sit anywhere in the address, not only at its start.
                        string vkontakte = "http://vk.com/";
                        int smatch = ChannelAddress.ToLower().IndexOf(vkontakte);
                        if (smatch < 0)
                        {
                            vkontakte = "https://vk.com/";
                            smatch = ChannelAddress.ToLower().IndexOf(vkontakte);
                        }
                        if (smatch < 0)
                        {
                            vkontakte = "vk.com/";
                            smatch = ChannelAddress.ToLower().IndexOf(vkontakte);
                        }
                        if (smatch >= 0 && smatch + vkontakte.Length < ChannelAddress.Length)
                        {
                            string vkgroup = ChannelAddress.Substring(smatch + vkontakte.Length).Trim(new char[] { '/' });
                            if (!string.IsNullOrEmpty(vkgroup))
                                uri_open = "http://vkontakte-feed.appspot.com/feed/" + vkgroup + "/wall?foreign_posts=1&big_photos=1";
                            if (string.IsNullOrEmpty(uri_open))
                                uri_open = ChannelAddress;
                        }

                        // The address is normalised through App.StringToUri, and its original
                        // string form is what gets downloaded.
                        uri_open = App.StringToUri(uri_open).OriginalString;

                        rssDoc = App.GetRssDocument(uri_open);

                        // On success the original ChannelAddress is recorded, not the rewritten
                        // feed address.
                        if (rssDoc != null)
                            LastRSSAddress = ChannelAddress;
                        else
                        {
                            try { myListView_Header.Text = ChannelName + "  —  НЕТ ДОСТУПА К ТРАНСЛЯЦИИ!"; }
                            catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1118:   " + ex.Message); }

                            goto _end_load_rss;
                        }


                        // The last "rss" child of the document and the last "channel" child of
                        // that node are kept. A document without an rss root makes the second loop
                        // throw, and the outer catch logs it before the tail runs.
                        nodeRss = null;
                        nodeChannel = null;
                        for (int i = 0; i < rssDoc.ChildNodes.Count; i++)
                        {
                            if (rssDoc.ChildNodes[i].Name == "rss")
                                nodeRss = rssDoc.ChildNodes[i];
                        }
                        for (int i = 0; i < nodeRss.ChildNodes.Count; i++)
                        {
                            if (nodeRss.ChildNodes[i].Name == "channel")
                                nodeChannel = nodeRss.ChildNodes[i];
                        }

                        // Shows the channel name followed by the feed's own title. A feed without
                        // a title keeps the bare name.
                        try { myListView_Header.Text = ChannelName + "  —  " + nodeChannel["title"].InnerText; }
                        catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1119:   " + ex.Message); }

                        // Every item row uses the channel title as its sender.
                        string _from = "";
                        try
                        {
                            _from = nodeChannel["title"].InnerText;
                        }
                        catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1120:   " + ex.Message); }

                        // Values shared by all feed rows. Those left empty here stay empty for
                        // every item.
                        string _importance = "Normal";
                        string _format = "rss";
                        string _folder = "\\";
                        string _mailbox = App.myMailBoxName;
                        string _fsize = "";
                        string _status = "none";
                        string _message_file = "";
                        string _subject = "";
                        string _date = "";
                        string _date_delete = "";
                        string _id = "";
                        string _id_forward = "";
                        string _body = "";
                        string _attachments = "";
                        // Only "item" children become rows. A failure inside one item is logged
                        // and only that item is dropped.
                        for (int i = 0; i < nodeChannel.ChildNodes.Count; i++)
                        {
                            try
                            {
                                if (nodeChannel.ChildNodes[i].Name == "item")
                                {
                                    nodeItem = nodeChannel.ChildNodes[i];
                                    try { _subject = nodeItem["title"].InnerText; }
                                    catch { _subject = ""; }
                                    try { _body = nodeItem["description"].InnerText; }
                                    catch { _body = ""; }
                                    // The date comes from the item's pubDate, falling back to the
                                    // channel's pubDate, and stays empty if neither can be parsed.
                                    try { _date = App.DateTimeToStr(App.StrToDateTime(nodeItem["pubDate"].InnerText)); }
                                    catch { _date = ""; }
                                    if (_date.Length == 0)
                                    {
                                        try { _date = App.DateTimeToStr(App.StrToDateTime(nodeChannel["pubDate"].InnerText)); }
                                        catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1121:   " + ex.Message); }
                                    }
                                    // The row identifier is the item link, or the guid when the
                                    // link is missing or empty.
                                    _id = "";
                                    try { _id = nodeItem["link"].InnerText; }
                                    catch { _id = ""; }
                                    if (_id.Length == 0)
                                    {
                                        try { _id = nodeItem["guid"].InnerText; }
                                        catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1122:   " + ex.Message); }
                                    }
                                    if (_id.Length > 0)
                                    {
                                        try
                                        {
                                            if (ChannelOldText.Length > 0)
                                            {
                                                List<string> ChO = new List<string>();
                                                List<string> ChN = new List<string>();

                                                if (ChannelOldText.IndexOf(",") > 0 && App.CharCount(ChannelNewText, ',') == App.CharCount(ChannelOldText, ','))
                                                {
                                                    ChO = App.StringToStringList(ChannelOldText, ",");
                                                    ChN = App.StringToStringList(ChannelNewText, ",");
                                                }
                                                else
                                                {
                                                    ChO.Add(ChannelOldText);
                                                    ChN.Add(ChannelNewText);
                                                }

                                                // If the split lists differ in length, the code
                                                // falls back to one literal replacement of the whole
                                                // old text.
                                                if (ChO.Count() > 0 && ChO.Count() == ChN.Count())
                                                {
                                                    int _c_chan = -1;

                                                    foreach (string _o in ChO)
                                                    {
                                                        _c_chan++;

                                                        string _o_n = App.RemoveSpaces(_o);
                                                        string _n_n = App.RemoveSpaces(ChN[_c_chan]);

                                                        // Empty old entries are skipped, because
                                                        // String.Replace throws on an empty search value.
                                                        if (_o_n.Length > 0)
                                                            _id = _id.Replace(_o_n, _n_n);
                                                    }
                                                }
                                                else
                                                    _id = _id.Replace(ChannelOldText, ChannelNewText);
                                            }

                                            if (ChannelPostfix.Length > 0)
                                            {
                                                string _postfix = ChannelPostfix;
                                                if (_id.EndsWith("/") && _postfix.StartsWith("/"))
                                                    _postfix = _postfix.Remove(0, 1);
                                                _id = _id + _postfix;
                                            }
                                        }
                                        catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1123:   " + ex.Message); }
                                    }
                                    // The description is read again and passed twice: once encoded
                                    // through App.EncodeString and once raw.
                                    _body = "";
                                    try { _body = nodeItem["description"].InnerText; }
                                    catch { _body = ""; }

                                    // The rewritten link goes through App.ReplaceXMLTags before it
                                    // is stored as the row's identifier.
                                    RSSMail.Add(new Mail(_importance, _format, _folder, _from, _mailbox, _subject, App.EncodeString(_body), _date, _fsize, _status, _message_file, _date_delete, _id_forward, _body, _attachments, App.ReplaceXMLTags(_id), "rss", "rss", "rss"));
                                }
                            }
                            catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1124:   " + ex.Message); }
                        }
                    }
                    // Reached by both the POP3 and the RSS route when loading succeeded. The whole
                    // collection is bound at once, with LoadingMailList raised around the swap.
                    LoadingMailList = true;
                    try { myListView.ItemsSource = RSSMail; }
                    catch { }
                    LoadingMailList = false;

                    ScrollToMailItem(-1);
                }
                else
                {
                    // A channel with no address shows a note in the header, and the list is left
                    // as the fresh-open step set it.
                    try { myListView_Header.Text = ChannelName + "  —  !!! Не задан адрес трансляции !!!"; }
                    catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1125:   " + ex.Message); }
                }
            }
            catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1126:   " + ex.Message); }

        // Every path ends here, both by falling through and by each goto. The progress notice is
        // hidden, and the list is marked as not holding mail.
        _end_load_rss:

            App.InformHide();

            try
            {
                ListIsMail = false;
                // Menus are disabled first and turned back on only when rows are still selected.
                // The RSS edit, remove and update items are always enabled here.
                setMenuEnabled(false);
                // ReadTimer is stopped and ReadTime reset to 0 for the channel view.
                ReadTimer.Stop();
                ReadTime = 0;
                mRssEdit.IsEnabled = true;
                mRssRemove.IsEnabled = true;
                cmRssUpdate.IsEnabled = true;
                cmRssEdit.IsEnabled = true;
                cmRssDelete.IsEnabled = true;
                if (myListView.SelectedItems.Count > 0)
                {
                    setMenuEnabled(true);
                }
            }
            catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1127:   " + ex.Message); }
        }


        private void cmRssUpdate_Click(object sender, RadRoutedEventArgs e)
        {
            // The context-menu update reloads the last channel through the same path as a fresh
            // open, with isUpdate set to true.
            UpdateRSSChannel();
        }

        public void PreviewStatus(bool loading)
        {
        }

        /// <summary>
        /// Asks for a Google login and password, downloads all contacts, and adds each new one to
        /// the local address book, with a photo and a certificate when one can be found.
        /// </summary>
        private void _OnImportGoogle(object sender, RoutedEventArgs e)
        {
            string mDm = "Импорт новых контактов из аккаунта Google";

            try
            {
                string login = App.InputDialogue(mDm, "Логин аккаунта Google:");

                // An empty or cancelled answer at either prompt ends the import without any
                // message.
                if (string.IsNullOrEmpty(login))
                    return;

                string passwd = App.InputPassword(mDm, "Пароль для аккаунта «" + login + "»:");

                if (string.IsNullOrEmpty(passwd))
                    return;

                RequestSettings settings = new RequestSettings(App.AppName, login, passwd);
                // AutoPaging makes the request fetch every page, so cons.Entries covers all
                // contacts rather than the first page.
                settings.AutoPaging = true;

                Feed<Google.Contacts.Contact> cons = new Google.Contacts.ContactsRequest(settings).GetContacts();
                if (cons.TotalResults == 0)
                {
                    App.InformDialogue(mDm + " завершен", "В адресной книге контактов не обнаружено.");
                    return;
                }

                // The answer decides whether contacts without any valid e-mail address are
                // imported too.
                bool importAll = App.ConfirmDialogue(mDm, "Найденных контактов: " + cons.TotalResults.ToString() + "\r\nИмортировать контакты без указанных e-mail адресов?");

                // If the folder still does not exist after the create attempt, the user is told
                // and nothing is imported.
                string folderpath = App.AddSlashPath(App.AddressBookPath);
                if (!Directory.Exists(folderpath))
                    Directory.CreateDirectory(folderpath);

                if (!Directory.Exists(folderpath))
                {
                    App.InformDialogue(mDm + " невозможен!", "Невозможно создать каталог по следующему пути:   «" + folderpath + "»");
                    return;
                }

                // The contact manager must exist before any contact is created, so the address
                // book is opened first when it is missing.
                if (_contactManager == null)
                    OpenAddressBook();

                int countadd = 0;

                App.Inform("Подождите...", "Идёт импортирование...");

                foreach (Google.Contacts.Contact source_con in cons.Entries)
                {
                    string fullname = source_con.Name.FullName;

                    string email_read = "";
                    string email_first = "";
                    foreach (Google.GData.Extensions.EMail email in source_con.Emails)
                    {
                        if (!string.IsNullOrEmpty(email.Address) && email.Address.IndexOf("@") > 0)
                        {
                            if (!string.IsNullOrEmpty(email_read))
                                email_read += "; ";

                            email_read += email.Address;

                            email_first = email.Address;
                        }
                    }

                    string phone_read = "";
                    // Phone numbers and street lines are joined with "; " in the same way,
                    // skipping empty values. Only the Street part of each postal address is kept.
                    foreach (Google.GData.Extensions.PhoneNumber phone in source_con.Phonenumbers)
                    {
                        if (!string.IsNullOrEmpty(phone.Value))
                        {
                            if (!string.IsNullOrEmpty(phone_read))
                                phone_read += "; ";

                            phone_read += phone.Value;
                        }
                    }

                    string address_read = "";
                    foreach (Google.GData.Extensions.StructuredPostalAddress adress in source_con.PostalAddresses)
                    {
                        if (!string.IsNullOrEmpty(adress.Street))
                        {
                            if (!string.IsNullOrEmpty(address_read))
                                address_read += "; ";

                            address_read += adress.Street;
                        }
                    }

                    if (importAll || !string.IsNullOrEmpty(email_read))
                    {
                        // A contact without a name takes the joined address list as its display
                        // name.
                        if (string.IsNullOrEmpty(fullname) && !string.IsNullOrEmpty(email_read))
                            fullname = email_read;
                        try
                        {
                            // isNewContact is given the joined address list, and a contact is
                            // created only when it returns true.
                            if(isNewContact(email_read))
                            {
                                Contact cnt = _contactManager.CreateContact();
                                ContactInfo new_con = new ContactInfo(cnt);

                                new_con.Name.GivenName = source_con.Name.GivenName;
                                new_con.Name.FamilyName = source_con.Name.FamilyName;
                                new_con.Name.FormattedName = fullname;

                                new_con.Email.Address = email_read;

                                new_con.WorkPhone.Number = phone_read;
                                new_con.WorkAddress.Street = address_read;

                                // The photo starts from the current user's photo file. If the last
                                // valid address does not belong to the user's mailbox, or that
                                // file is missing, a photo is fetched for that address and resized
                                // into a file that is deleted after reading.
                                if (new_con.UserTile == null || new_con.UserTile.Value == null)
                                {
                                    bool _autodel = true;
                                    string imagepath = App.GetUserPhotoFile(App.UserName);

                                    if (App.AddressNotMyMailbox(email_first) || !App.SafeFileExists(imagepath))
                                    {
                                        imagepath = App.ResizePhoto(App.PhotoFromURL(email_first, "big"));
                                        _autodel = false;
                                    }

                                    if (imagepath.Length > 0 && App.SafeFileExists(imagepath))
                                    {
                                        // The bytes are read into a MemoryStream before the
                                        // temporary file is queued for deletion, so the tile no
                                        // longer depends on the file.
                                        new_con.UserTile.Value = new MemoryStream(File.ReadAllBytes(imagepath));
                                        if (!_autodel)
                                            App.WaitForDeleteFile(imagepath);
                                    }
                                }

                                // The certificate id is set before SaveToSource writes the info
                                // into the contact, and CommitChanges then persists it. Only after
                                // that is the contact added to the full list and its certificate
                                // copied to duplicates.
                                new_con.CertID.Number = FindContactCert(cnt);

                                new_con.SaveToSource();

                                cnt.CommitChanges();

                                ToAllContacts(cnt);
                                CertToDuplicates(cnt);
                                // Only contacts that reach this point are counted. A failure for
                                // one contact is logged, and the loop moves on to the next.
                                countadd += 1;
                            }
                        }
                        catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №598:   " + ex.Message); }                        
                    }
                }

                App.InformHide();

                // The address book is opened again if the manager is still missing, before the
                // final count is shown.
                if (_contactManager == null)
                    OpenAddressBook();

                ImportFinallyMessage(countadd);
            }
            catch(Exception ex)
            {
                string loc = ex.Message;
                // A server message containing "invalid credentials", in any case, is replaced by a
                // localised wrong-login text. Other errors are shown as raised.
                if (loc.ToLower().IndexOf("invalid credentials") >= 0)
                    loc = "Неверно указан логин или пароль!";

                App.InformDialogue(mDm.Replace(" аккаунта", "") + " невозможен!", loc);
            }
        }

        /// <summary>
        /// Reopens a saved search folder for editing: the search dialogue is recreated, filled with
        /// the conditions stored in the folder's XML file, and brought to the front.
        /// </summary>
        private void sfEdit_Click(object sender, RadRoutedEventArgs e)
        {
            try
            {
                // Runs only when SF is set and the context item has a non-empty Uid, and only if
                // the file path in SelItem exists.
                if (SF && ContextItemSF.Uid.Length > 0)
                {
                    string LenSelItem = ContextItemSF.HeaderStringFormat;

                    if (ContextItemSF == null || SelItem.Length == 0 || !App.SafeFileExists(SelItem))
                        return;

                    try
                    {
                        try
                        {
                            // An open search dialogue is closed first, so App.dlgsearch always
                            // refers to the single dialogue built below.
                            if (App.dlgsearch != null)
                                App.dlgsearch.Close();
                        }
                        catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1701:   " + ex.Message); }

                        App.dlgsearch = new dlgSearch2();

                        App.dlgsearch.Title = "Условия поиска «" + ContextItemSF.HeaderStringFormat + "»";

                        App.dlgsearch.EditFolderName = ContextItemSF.HeaderStringFormat;
                        App.dlgsearch.EditFolderFile = SelItem;

                        // The context item's Uid holds the search type index. Text that is not a
                        // number gives 0.
                        App.dlgsearch.SearchType.SelectedIndex = App.StrToInt(ContextItemSF.Uid, 0);

                        // Expects a SearchFolder root holding Condition elements with SearchText,
                        // SearchMailBox, SearchFolder, SearchField and SearchCriterion. The field
                        // defaults to 0 and the criterion to 1. A condition missing any element
                        // throws and is skipped on its own.
                        foreach (var ssc in from c in XDocument.Load(App.dlgsearch.EditFolderFile).Elements("SearchFolder").Elements("Condition") select c)
                        {
                            try
                            {
                                App.dlgsearch.AddNewSearch(null, App.ReplaceXMLTags(ssc.Element("SearchText").Value), App.ReplaceXMLTags(ssc.Element("SearchMailBox").Value), App.ReplaceXMLTags(ssc.Element("SearchFolder").Value), App.StrToInt(App.ReplaceXMLTags(ssc.Element("SearchField").Value), 0), App.StrToInt(App.ReplaceXMLTags(ssc.Element("SearchCriterion").Value), 1));
                            }
                            catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1702:   " + ex.Message); }
                        }

                        // The save button is relabelled so the dialogue updates the existing
                        // folder instead of creating a new one.
                        App.dlgsearch.btnSaveFolder.Text = "Обновить папку поиска";

                        App.dlgsearch.Show();

                        // The handle is taken after Show, when the window exists. A background
                        // worker waits one second, then calls SwitchToThisWindow with it to bring
                        // the dialogue to the foreground.
                        IntPtr hwnd = new System.Windows.Interop.WindowInteropHelper(App.dlgsearch).Handle;

                        BackgroundWorker bg = new BackgroundWorker();
                        bg.DoWork += delegate
                        {
                            System.Threading.Thread.Sleep(1000);
                            SwitchToThisWindow(hwnd, true);
                            bg.Dispose();
                        };
                        bg.RunWorkerAsync();
                    }
                    catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1703:   " + ex.Message); }
                }
            }
            catch { }
        }

        private void mPreview_Unchecked(object sender, RoutedEventArgs e)
        {
            // Both the checked and the unchecked event run the same status change, and both are
            // ignored while isLoad is false.
            if (!isLoad)
                return;

            mPreview_ChangeStatus();
        }

        private void mPreview_Checked(object sender, RoutedEventArgs e)
        {
            if (!isLoad)
                return;

            mPreview_ChangeStatus();
        }


        // Импорт новых контактов из Zenrenix CA
        public int ImportContactsFromZenreNixCATXT(string fn, bool dlgShow = true, bool RepaintABook = true, bool doImportSST = true)
        {
            // Reads a windows-1251 text file of contact lines and returns how many contacts were
            // added. Lines starting with "+" open a group folder and a line starting with "-"
            // closes the latest one; other qualifying lines are contacts written into the current
            // group's folder.
            string mDm = "Импорт новых контактов из Zenrenix CA";

            int countadd = 0;

            if (fn.Length > 0 && App.SafeFileExists(fn))
            {

                #region ИМПОРТ СЕРТИФИКАТОВ ZENRENIX CA ИЗ keys.sst

                // Unless disabled, keys.sst from the same folder as the input file is imported
                // into the CRL path before any contacts are read.
                if (doImportSST)
                {
                    string keysCaption = "Импорт сертификатов пользователей";
                    string pkname = "keys.sst";


                    string fromkey = App.AddSlashPath(App.ExtractFilePath(fn)) + pkname;
                    string tokey = App.AddSlashPath(App.GetPathCRL()) + pkname;

                    #region ИМПОРТ КЛЮЧЕЙ ИЗ keys.sst

                    ImportKeysSSTFromZenreNixCA(keysCaption, fromkey, tokey, dlgShow);

                    #endregion
                }

                #endregion


                // Contacts go under App.AddressBookProfile, a different root from the one used by
                // the Google import.
                string folderpath = App.AddSlashPath(App.AddressBookProfile);
                if (!Directory.Exists(folderpath))
                    Directory.CreateDirectory(folderpath);

                if (!Directory.Exists(folderpath))
                {
                    if (dlgShow) App.InformDialogue(mDm + " невозможен!", "Невозможно создать каталог по следующему пути:   «" + folderpath + "»");
                    return 0;
                }

                int countfail = 0;


                string mypath = folderpath;


                if (dlgShow) App.Inform("Подождите...", "Выполняется импорт контактов...");


                // A stack of group folder names. The current target folder is always the root plus
                // these names joined with "\\".
                List<string> ListFol = new List<string>();

                try
                {
                    using (FileStream v_f = File.OpenRead(fn))
                    {
                        using (StreamReader v_s = new StreamReader(v_f, Encoding.GetEncoding("windows-1251")))
                        {
                            string card = "";
                            while ((card = v_s.ReadLine()) != null)
                            {
                                try
                                {
                                    if (!string.IsNullOrEmpty(card))
                                    {

                                        // A "-" line pops the innermost group. Popping with no
                                        // open group does nothing.
                                        if (card.Substring(0, 1) == "-")
                                        {
                                            // Выход из группы
                                            if (ListFol.Count > 0)
                                                ListFol.RemoveAt(ListFol.Count - 1);

                                        }
                                        else if (card.Length > LEN_NOM_PORT && card.IndexOf("\"") >= 0 && App.CharCount(card, '"') >= 8)
                                        {
                                            // Only lines longer than LEN_NOM_PORT with at least
                                            // eight quote characters get here. A "+" line is a
                                            // group: if its name sits in the pattern of two empty
                                            // quoted fields, it is pushed and the line is
                                            // finished.
                                            bool v_isgroup = (card.Substring(0, 1) == "+");

                                            if (v_isgroup)
                                            {
                                                // Вход в группу
                                                string v_group_name = Core.GetTextParam(card, "\"\" \"\" \"", "\" \"\"");

                                                if (!string.IsNullOrEmpty(v_group_name))
                                                {
                                                    ListFol.Add(App.FileNameFromString(v_group_name));

                                                    mypath = folderpath + App.ListToString(ListFol, "\\", 0);
                                                    if (!Directory.Exists(mypath))
                                                        Directory.CreateDirectory(mypath);
                                                    continue;
                                                }
                                            }

                                            // quot_start
                                            int cs = card.IndexOf("\"", 0);

                                            // quot_end
                                            int ce = card.IndexOf("\" ", cs + 1);

                                            // py_start
                                            int l1 = card.IndexOf(" \"", ce + 1) + 1;

                                            // py_end
                                            int l2 = card.IndexOf("\" ", l1 + 1);

                                            // te_start
                                            int te1 = card.IndexOf(" \"", l2 + 1) + 1;

                                            // te_end
                                            int te2 = card.IndexOf("\" ", te1 + 1);

                                            // q_start
                                            int q1 = card.IndexOf(" \"", te2 + 1) + 1;

                                            // q_end
                                            int q2 = card.Length - 1;


                                            string name = "";
                                            if (ce - cs > 1) name = card.Substring(cs + 1, ce - cs - 1).Replace("\"", "");

                                            string email = "";
                                            if (l2 - l1 > 1) email = card.Substring(l1 + 1, l2 - l1 - 1).Replace("\"", "");

                                            string _label = "";
                                            if (te2 - te1 > 1) _label = card.Substring(te1 + 1, te2 - te1 - 1).Replace("\"", "");

                                            string _q = "";
                                            if (q2 - q1 > 1) _q = card.Substring(q1 + 1, q2 - q1 - 1);

                                            // A group line that did not match the empty-field
                                            // pattern uses its label as the group name.
                                            if (v_isgroup)
                                                ListFol.Add(App.FileNameFromString(_label));

                                            // The folder for the current group path is created on
                                            // demand, before it is used for a group or a contact.
                                            mypath = folderpath + App.ListToString(ListFol, "\\", 0);
                                            if (!Directory.Exists(mypath))
                                                Directory.CreateDirectory(mypath);

                                            if (v_isgroup)
                                                continue;

                                            // Each contact line counts either as added or as
                                            // failed, depending on what CreateContactAndSaveToFile
                                            // returns.
                                            if(CreateContactAndSaveToFile(name, _label, mypath, email, false, _q, true))
                                                countadd += 1;
                                            else
                                                countfail += 1;

                                            continue;
                                        }
                                    }
                                }
                                catch { }
                            }


                            v_s.Close();
                        }
                        v_f.Close();
                    }
                }
                catch(Exception ex)
                {
                    // A failure to open or read the file stops reading there. Contacts already
                    // written stay, and a warning appears only when dialogues are allowed.
                    if(dlgShow)
                        App.WarningDialogue(mDm, ex.Message, 640, 300);
                }

                if (dlgShow) App.InformHide();

                // The address book is reopened after every read of an existing file, even when
                // dialogues are off.
                OpenAddressBook();

                if (dlgShow) ImportFinallyMessage(countadd, 0, countfail);
            }

            // A missing file or an empty name returns 0 and shows no message.
            if (dlgShow) App.InformHide();

            return countadd;
        }
    }
}
