/*
 * Adds RSS channels to an XML list stored at App.RssPath and to the rssNews tree, and opens a
 * channel when its tree item is selected. To open a channel, the code clears selections in the
 * search and mail folder trees, switches the view flags and passes the channel's stored fields to
 * OpenRSSChannelAddress. A channel's five values ride on its tree item in Header, Tag, Uid,
 * HeaderStringFormat and DisplayMemberPath, so RssAdd and OpenRSSChannel must keep the same
 * mapping. The file also holds menu handlers for read marks and select-all, a helper that stores a
 * file path on attachment buttons, and a decoder for MIME encoded-word header text with charset
 * fallbacks. It ends with EditMailFile, RedirectMessage and CreateMessageWithContent overloads
 * that fill in defaults and forward down one call chain.
 */
using System;
using System.Text;
using System.Media;
using System.Linq;
using System.Windows.Controls;
using System.Collections.Generic;
using Telerik.Windows;
using Telerik.Windows.Controls;
using System.Xml.Linq;
using System.Management;
using System.Windows;

namespace PridaTix
{
    public partial class MainForm
    {
        //----------------------------------------------------
        //--------------------    RSS    Каналы    -------------
        //----------------------------------------------------

        /// <summary>
        /// Добавляет в список адрес нового RSS канала
        /// </summary>
        private void RssAdd()
        {
            // Any exception from the dialog, the XML load or the save lands in the outer catch and
            // is only logged in debug mode; UpdateRssBarVisibility still runs afterward.
            try
            {
                string sDlgTitle = "Новая трансляция";

                dlgRss MyDialogue = new dlgRss();
                MyDialogue.Title = sDlgTitle;
                App.PlaySound("dialogue");
                // canTopInfo is cleared while the modal dialog is open and set back once
                // ShowDialog returns.
                App.canTopInfo = false;
                bool? result = MyDialogue.ShowDialog();
                App.canTopInfo = true;
                // ShowDialog returns a nullable bool; only an explicit true adds the channel,
                // while false or null just close the dialog further down.
                if ((result != null) && (result == true))
                {
                    string sName = MyDialogue.RssName.Text;
                    string sAccount = MyDialogue.RssAddress.Text;
                    string sPostfix = MyDialogue.RssPostfix.Text;
                    string sOldText = MyDialogue.RssOldText.Text;
                    string sNewText = MyDialogue.RssNewText.Text;

                    // Each child element is preceded by an XComment, and those comments are
                    // written into the saved file; the duplicate check below reads the children
                    // back by these same element names.
                    XElement NewRss = new XElement("channel", new XComment("Название трансляции"), new XElement("name", sName),
                                                       new XComment("Адрес трансляции"), new XElement("address", sAccount),
                                                       new XComment("Постфикс ссылок добавляется в конец ссылки на новость ( например:   /_Printed.htm )"), new XElement("postfix", sPostfix),
                                                       new XComment("Этот текст ищется в URL каждой новости ( например:   index )"), new XElement("oldtext", sOldText),
                                                       new XComment("Этот новый текст вставляется в URL каждой новости вместо найденного старого текста ( например:   print вместо index )"), new XElement("newtext", sNewText)
                                                       );

                    XDocument xdoc;
                    // With an existing file, the channel is appended to the rss root after the
                    // duplicate checks; without one, a new document is built whose rss root holds
                    // only this channel, so no checks are needed.
                    if (App.SafeFileExists(App.RssPath))
                    {
                        xdoc = XDocument.Load(App.RssPath);

                        IEnumerable<XElement> rssAddresses = from el in xdoc.Elements("rss").Elements("channel")
                                                             select el;

                        bool needAlert = false;
                        bool nameFound = false;

                        // All comparisons ignore case through ToLower, and every existing channel
                        // is checked. If all five fields match, the add is refused outright; if
                        // the four address fields match under another name, needAlert is set; if
                        // only the name matches, nameFound is set. Example: an existing "News" at
                        // address A, re-added as "news" at A with the same postfix and texts,
                        // matches all five fields and returns without saving.
                        foreach (XElement rssAddress in rssAddresses)
                        {
                            if (rssAddress.Element("name").Value.ToLower() == sName.ToLower())
                            {
                                nameFound = true;
                            }
                            if ((rssAddress.Element("address").Value.ToLower() == sAccount.ToLower())
                                    && (rssAddress.Element("postfix").Value.ToLower() == sPostfix.ToLower())
                                    && (rssAddress.Element("oldtext").Value.ToLower() == sOldText.ToLower())
                                    && (rssAddress.Element("newtext").Value.ToLower() == sNewText.ToLower()))
                            {
                                needAlert = true;
                            }
                            if ((rssAddress.Element("name").Value.ToLower() == sName.ToLower())
                                    && (rssAddress.Element("address").Value.ToLower() == sAccount.ToLower())
                                    && (rssAddress.Element("postfix").Value.ToLower() == sPostfix.ToLower())
                                    && (rssAddress.Element("oldtext").Value.ToLower() == sOldText.ToLower())
                                    && (rssAddress.Element("newtext").Value.ToLower() == sNewText.ToLower()))
                            {
                                App.InformDialogue(sDlgTitle, "Этот адрес уже присутствует в списке трансляций!");
                                try { MyDialogue.Close(); } catch (Exception ex) { if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №1105:   " + ex.Message); } }
                                return;
                            }
                        }

                        // needAlert wins over nameFound: when one channel shares the name and
                        // another the address, only the address question is asked. Declining
                        // either question closes the dialog and returns before the file is
                        // touched.
                        if (needAlert)
                        {
                            if (!App.ConfirmDialogue(sDlgTitle, "Такой адрес канал, но с другим названием уже есть в списке. Все равно добавить?"))
                            {
                                try { MyDialogue.Close(); } catch (Exception ex) { if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №1106:   " + ex.Message); } }
                                return;
                            }
                        }
                        else if (nameFound)
                        {
                            if (!App.ConfirmDialogue(sDlgTitle, "Канал с таким именем, но с другим адресом уже есть в списке. Все равно добавить?"))
                            {
                                try { MyDialogue.Close(); } catch (Exception ex) { if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №1107:   " + ex.Message); } }
                                return;
                            }
                        }

                        // Reached only when no exact duplicate exists and any confirmation was
                        // accepted.
                        xdoc.Element("rss").Add(NewRss);
                    }
                    else
                    {
                        xdoc = new XDocument(
                            new XElement("rss", NewRss));
                    }

                    // The loop ends through break after a successful Save; a failing Save rethrows
                    // to the outer catch, so no tree item is added for a channel that was not
                    // written.
                    while (true)
                    {
                        {
                            try { xdoc.Save(App.RssPath); break; }
                            catch { throw; }
                        }
                    }

                    // The tree item carries the channel in unrelated properties: Header holds the
                    // name, Tag the address, Uid the postfix, HeaderStringFormat the old text and
                    // DisplayMemberPath the new text. OpenRSSChannel reads them back in this
                    // order.
                    RadTreeViewItem rssNewsChannel = new RadTreeViewItem();
                    rssNewsChannel.Focusable = false;
                    rssNewsChannel.Header = sName;
                    rssNewsChannel.Tag = sAccount;
                    rssNewsChannel.Uid = sPostfix;
                    rssNewsChannel.HeaderStringFormat = sOldText;
                    rssNewsChannel.DisplayMemberPath = sNewText;
                    // Selecting the item runs OpenRSSChannel with the item as sender.
                    rssNewsChannel.Selected += OpenRSSChannel;
                    rssNewsChannel.PreviewMouseDown += PreviewRssMouseDown;
                    rssNewsChannel.DefaultImageSrc = "/graphics/rssfolder.png";
                    rssNews.Items.Add(rssNewsChannel);
                }
                // Runs for both an accepted and a cancelled dialog; a failure to close is only
                // logged.
                try { MyDialogue.Close(); } catch (Exception ex) { if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №1108:   " + ex.Message); } }
            }
            catch (Exception e)
            {
                if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №1109:   " + e.Message); }
            }
            // Runs after every outcome: added, refused, cancelled or failed.
            UpdateRssBarVisibility();
        }
        /// <summary>
        /// Демонстрация новостей из RSS канала
        /// </summary>
        private void OpenRSSChannel(object sender, RadRoutedEventArgs e)
        {
            // Column widths are saved in their own try, so a failure there does not stop the
            // channel from opening.
            try { SaveFieldsWidths(true); }
            catch (Exception ex) { if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №1111:   " + ex.Message); } }
            try
            {
                // Deselects every selected search folder so that only the RSS channel stays
                // selected.
                if (searchfolders.Items.Count > 0 && searchfolders.SelectedItems.Count > 0)
                {
                    for (int i = 0; i < searchfolders.Items.Count; i++)
                    {
                        try
                        {
                            RadTreeViewItem folderTreeItem = (RadTreeViewItem)searchfolders.Items.GetItemAt(i);
                            if (folderTreeItem.IsSelected)
                            {
                                folderTreeItem.IsSelected = false;
                            }
                        }
                        catch (Exception ex) { if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №1112:   " + ex.Message); } }
                    }
                }
                // With no remembered mail folder, the selected one is deselected and stored in
                // SelectedMailFolder. With a remembered folder, only that folder is deselected.
                // With an empty mail tree and nothing remembered, nothing changes.
                if (SelectedMailFolder == null && mailfolders.Items.Count > 0)
                {
                    for (int i = 0; i < mailfolders.Items.Count; i++)
                    {
                        try
                        {
                            RadTreeViewItem folderTreeItem = (RadTreeViewItem)mailfolders.Items.GetItemAt(i);
                            if (folderTreeItem.IsSelected)
                            {
                                folderTreeItem.IsSelected = false;
                                SelectedMailFolder = folderTreeItem;
                            }
                        }
                        catch (Exception ex) { if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №1113:   " + ex.Message); } }
                    }
                }
                else if (SelectedMailFolder != null)
                {
                    SelectedMailFolder.IsSelected = false;
                }
            }
            catch (Exception ex) { if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №1114:   " + ex.Message); } }

            try
            {
                AttInPreview(false);
                // Preview placement is saved and the preview switched on only when coming from a
                // non-RSS view; opening one channel after another keeps the current layout.
                if (!RSS)
                {
                    SavePreviewPlace();
                    if (mPreview.IsChecked == false) { mPreview.IsChecked = true; }
                }

                // RSS and SF mark which view is active; the preview file, XML path and
                // oldMailsInFolder are cleared so they hold no value from the previous view.
                RSS = true;
                SF = false;

                LastPreviewFile = "";
                LastXMLFilePath = "";

                oldMailsInFolder = null;

                // A sender that is not a RadTreeViewItem makes the cast throw into the catch
                // below; a null sender clears RssClick and stops.
                RadTreeViewItem SelectedItem = (RadTreeViewItem)sender;
                if (SelectedItem == null)
                {
                    RssClick = false;
                    return;
                }

                // RssClick is set before OpenRSSChannelAddress, so while it stays set a repeated
                // Selected event does not open the channel again. In this code it is cleared only
                // here for items without a ParentItem, and above for a null sender.
                if (!RssClick)
                {
                    RssClick = true;
                    OpenRSSChannelAddress(SelectedItem.Header.ToString(), SelectedItem.Tag.ToString(), SelectedItem.Uid, SelectedItem.HeaderStringFormat, SelectedItem.DisplayMemberPath);
                }

                if (SelectedItem.ParentItem == null) { RssClick = false; }
            }
            catch (Exception ex) { if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №1115:   " + ex.Message); } }
        }
        #region menu actions
        private void mMarkAsRead(object sender, System.Windows.RoutedEventArgs e)
        {
            // The read state is passed as the text "true" or "false", not as a bool.
            MarkReadSelectedMails("true");
        }
        private void mMarkAsUnRead(object sender, System.Windows.RoutedEventArgs e)
        {
            MarkReadSelectedMails("false");
        }
        private void mSelectAll_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // canPreview is cleared around SelectAll and set back afterward even if SelectAll
            // throws, because the empty catch swallows the error.
            canPreview = false;
            try
            {
                myListView.SelectAll();
                // The preview is hidden only when the list holds more than one item; with a single
                // item it stays visible.
                if (myListView.Items.Count > 1)
                {
                    PreviewHide();
                }
            }
            catch { }
            canPreview = true;
        }
        #endregion

        /// <summary>
        /// Stores FilePath in the Tag of every attachment button whose Uid equals FileName,
        /// ignoring case. An empty name, an empty path or an empty panel does nothing; a null
        /// argument throws and is logged in debug mode.
        /// </summary>
        public void SetPrvAttPathFile(string FileName, string FilePath)
        {
            try
            {
                if (FileName.Length > 0 && FilePath.Length > 0 && AttListContent.Children.Count > 0)
                {
                    foreach (var child in AttListContent.Children)
                    {
                        // Only children whose lowercased ToString text equals the Button type name
                        // are cast and compared.
                        if (child.ToString().ToLower() == "system.windows.controls.button")
                        {
                            Button fChild = (Button)child;

                            if (fChild.Uid.ToLower() == FileName.ToLower())
                            {
                                fChild.Tag = FilePath;
                            }
                        }
                    }

                }
            }
            catch (Exception e)
            {
                if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №1133:   " + e.Message); }
            }
        }

        /// <summary>
        /// Decodes header text. When it holds an "=?" before a "?=", the code first decodes each
        /// encoded word on its own, then tries again after merging adjacent words. If neither
        /// attempt yields text, it falls back to charset conversions of the original string.
        /// Decoding uses the Name of an attachment created with the encoded text as its name.
        /// </summary>
        private string DecodeString(string str)
        {
            string s = str;
            if (s.Length > 0)
            {
                try
                {
                    int i;
                    i = s.IndexOf("=?");
                    int j;
                    j = s.IndexOf("?=");
                    if ((i >= 0) && (j > i))
                    {
                        // Spaces are removed, line breaks become tabs, and touching words "?==?"
                        // are split by a tab, so each tab part is one encoded word. Example:
                        // "=?utf-8?B?X?= =?utf-8?B?Y?=" becomes "=?utf-8?B?X?=", a tab, then
                        // "=?utf-8?B?Y?=".
                        s = s.Replace(" ", "").Replace("\r\n", "\t").Replace("?==?", "?=\t=?");

                        try
                        {
                            StringBuilder decodedParts = new StringBuilder("");
                            // Each tab-separated part is decoded separately, and the results are
                            // joined without separators.
                            foreach (string part in App.StringToStringList(s, "\t", Environment.NewLine))
                            {
                                decodedParts.Append(System.Net.Mail.Attachment.CreateAttachmentFromString("", part).Name);
                            }
                            string decodedText = decodedParts.ToString();
                            // The joined result is accepted only if it is non-empty, has no
                            // unprintable characters and no longer contains an "=?" followed by a
                            // "?=". Otherwise the merge attempt below runs.
                            if (!string.IsNullOrEmpty(decodedText) && !App.UnprintableExists(decodedText))
                            {
                                i = decodedText.IndexOf("=?");
                                j = decodedText.IndexOf("?=");
                                if ((i < 0) || (j <= i))
                                {
                                    return decodedText;
                                }
                            }
                        }
                        catch { }

                        // The second attempt strips the separators and deletes each listed
                        // "?==?charset?X?" joint, so consecutive words with that charset prefix
                        // become one encoded word. Example: "=?utf-8?B?X?==?utf-8?B?Y?=" becomes
                        // "=?utf-8?B?XY?=".
                        s = s.Replace("\r\n", "").Replace("\t", "").Replace(" ", "").Replace("=?==?", "?==?");
                        string[] wordJoints = new string[]
                        {
                            "?==?utf-8?q?", "?==?utf-8?Q?", "?==?UTF-8?Q?",
                            "?==?utf_8?q?", "?==?utf_8?Q?", "?==?UTF_8?Q?",
                            "?==?koi8-r?q?", "?==?koi8-r?Q?", "?==?KOI8-R?Q?",
                            "?==?windows-1251?q?", "?==?windows-1251?Q?", "?==?WINDOWS-1251?Q?",
                            "?==?utf-8?b?", "?==?utf-8?B?", "?==?UTF-8?B?",
                            "?==?koi8-r?b?", "?==?koi8-r?B?", "?==?KOI8-R?B?",
                            "?==?windows-1251?b?", "?==?windows-1251?B?", "?==?WINDOWS-1251?B?"
                        };
                        foreach (string joint in wordJoints)
                        {
                            s = s.Replace(joint, "");
                        }

                        // Plain text before the first "=?" and after the last "?=" is cut off so
                        // that only the encoded span is decoded. Example: "Re:=?utf-8?Q?X?=" gives
                        // textBefore "Re:" and an empty textAfter, because "?=" ends the string.
                        i = s.IndexOf("=?");
                        string textBefore = "";
                        if (i > 0)
                        {
                            textBefore = s.Substring(0, i);
                            s = s.Substring(i);
                        }
                        j = s.LastIndexOf("?=");
                        string textAfter = "";
                        if (j < s.Length - 2)
                        {
                            textAfter = s.Substring(j + 2);
                            s = s.Substring(0, j + 2);
                        }

                        string decodedWord = "";
                        try
                        {
                            decodedWord = System.Net.Mail.Attachment.CreateAttachmentFromString("", s).Name;
                        }
                        catch { }

                        // The cut-off plain parts are joined back on with single spaces. An empty
                        // result, or an exception from the decode, falls through to the
                        // conversions below.
                        if (!string.IsNullOrEmpty(decodedWord))
                        {
                            textBefore = App.RemoveSpaces(textBefore);
                            textAfter = App.RemoveSpaces(textAfter);
                            if (!string.IsNullOrEmpty(textBefore))
                            {
                                decodedWord = textBefore + " " + App.RemoveSpaces(decodedWord);
                            }
                            if (!string.IsNullOrEmpty(textAfter))
                            {
                                decodedWord = App.RemoveSpaces(decodedWord) + " " + textAfter;
                            }
                            return decodedWord;
                        }
                    }

                    // The fallback works on the original str, not on the stripped s. Among the
                    // KOI8-R, UTF-8 and quoted-printable conversions, the shortest non-empty
                    // output wins. Example: a 10-character KOI8 result and an 8-character UTF-8
                    // result give the UTF-8 one. Quoted-printable is taken only when str names a
                    // windows-1251 Q encoding.
                    string result = App.Koi8ToWin(str);
                    string utfText = App.Utf8ToWin(str);
                    string quotedText = App.Windows1251FromQuotedPrintable(str);
                    if (utfText.Length > 0 && utfText.Length < result.Length)
                    {
                        result = utfText;
                    }
                    if (quotedText.Length > 0 && quotedText.Length < result.Length)
                    {
                        if ((str.ToLower().IndexOf("=?windows-1251?q?", 0) >= 0) || (str.ToLower().IndexOf("=?windows_1251?q?", 0) >= 0))
                        {
                            result = quotedText;
                        }
                    }
                    s = result;
                }
                catch (Exception ex)
                {
                    // After an exception, s is returned as it stood at that point, which may
                    // already have its spaces and separators stripped.
                    if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №1134:   " + ex.Message); }
                }
            }

            // Empty input comes back unchanged.
            return s;
        }

        public bool EditMailFile(string EmailFile, string EditMode, string myMailSubject, string myMailFrom, string myCharset1, string myCharset2, string myMailReceived, string myMailTo, bool isShiftPressed, bool doActiveFocus = true)
        {
            // The overloads without a mailbox name pass an empty one, and this one an empty
            // message too. The mailbox name and message are passed through unchanged to
            // CreateMessageWithContent.
            return EditMailFile(EmailFile, EditMode, "", myMailSubject, myMailFrom, myCharset1, myCharset2, myMailReceived, myMailTo, "", isShiftPressed, doActiveFocus);
        }
        /// <summary>
        /// Same as the first overload, except that the message text is passed through instead of an
        /// empty one.
        /// </summary>
        public bool EditMailFile(string EmailFile, string EditMode, string myMailSubject, string myMailFrom, string myCharset1, string myCharset2, string myMailReceived, string myMailTo, string myMailMessage, bool isShiftPressed, bool doActiveFocus = true)
        {
            return EditMailFile(EmailFile, EditMode, "", myMailSubject, myMailFrom, myCharset1, myCharset2, myMailReceived, myMailTo, myMailMessage, isShiftPressed, doActiveFocus);
        }
        public bool EditMailFile(string EmailFile, string EditMode, string FromMailBoxName, string myMailSubject, string myMailFrom, string myCharset1, string myCharset2, string myMailReceived, string myMailTo, string myMailMessage, bool isShiftPressed, bool doActiveFocus = true)
        {
            // Editing is message creation with an empty content subject, a null attachment list
            // and ContentAttsRemove false.
            return CreateMessageWithContent(EmailFile, EditMode, FromMailBoxName, "", null, false, myMailSubject, myMailFrom, myCharset1, myCharset2, myMailReceived, myMailTo, myMailMessage, isShiftPressed, doActiveFocus);
        }
        public bool RedirectMessage(string EmailFile, string EditMode, string FromMailBoxName, string myMailSubject, string myMailFrom, string myCharset1, string myCharset2, string myMailReceived, string myMailTo, bool isShiftPressed, bool doActiveFocus = true)
        {
            List<string> templist = new List<string>();
            // Passes empty To, Cc and Bcc, a new empty body list, an empty message, and false
            // where the 19-argument overload passes true.
            return CreateMessageWithContent(EmailFile, EditMode, FromMailBoxName, "", null, false, "", "", "", templist, myMailSubject, myMailFrom, myCharset1, myCharset2, myMailReceived, myMailTo, false, "", isShiftPressed, doActiveFocus);
        }
        public bool CreateMessageWithContent(string EmailFile, string EditMode, string FromMailBoxName, string ContentSbj, List<string> ContentAtts, bool ContentAttsRemove, string myMailSubject, string myMailFrom, string myCharset1, string myCharset2, string myMailReceived, string myMailTo, string myMailMessage, bool isShiftPressed, bool doActiveFocus = true)
        {
            {
                // Adds empty To, Cc and Bcc and a new empty body list, keeping the given content
                // subject and attachments.
                List<string> templist = new List<string>();
                return CreateMessageWithContent(EmailFile, EditMode, FromMailBoxName, ContentSbj, ContentAtts, ContentAttsRemove, "", "", "", templist, myMailSubject, myMailFrom, myCharset1, myCharset2, myMailReceived, myMailTo, myMailMessage, isShiftPressed, doActiveFocus);
            }
        }
        public bool CreateMessageWithContent(string EmailFile, string EditMode, string FromMailBoxName, string ContentSbj, List<string> ContentAtts, bool ContentAttsRemove, string ContentTo, string ContentCc, string ContentBcc, List<string> ContentBody, string myMailSubject, string myMailFrom, string myCharset1, string myCharset2, string myMailReceived, string myMailTo, string myMailMessage, bool isShiftPressed, bool doActiveFocus = true)
        {
            // Forwards every argument and inserts true just before the message text;
            // RedirectMessage passes false in that position.
            return CreateMessageWithContent(EmailFile, EditMode, FromMailBoxName, ContentSbj, ContentAtts, ContentAttsRemove, ContentTo, ContentCc, ContentBcc, ContentBody, myMailSubject, myMailFrom, myCharset1, myCharset2, myMailReceived, myMailTo, true, myMailMessage, isShiftPressed, doActiveFocus);
        }
    }
}
