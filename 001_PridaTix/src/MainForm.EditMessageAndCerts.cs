/*
 * Matches email addresses against the address book, creates contacts that carry certificate
 * numbers, redirects or edits the selected letters, opens letter files, and drives the mailbox
 * wizard and the new-mail notification for this window. Every address comparison lowercases the
 * text, splits it with App.StrToEmails, and strips angle brackets and spaces before comparing.
 * Lookups stop at the first hit in AllContacts order. The bulk redirect re-parses each selected
 * letter, rewrites its headers, writes it into the outbox files folder of its own mailbox, and
 * appends a matching mail element to that outbox's messages.xml before requesting a send/receive.
 * Nearly every method catches all exceptions, logs the message through App.DebugMsg only in debug
 * mode, and falls back to an empty, false or no-op result.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Windows;
using System.Windows.Data;
using Telerik.Windows.Controls;
using DP_Contacts;
using DP_Email.Net.Mail;
using DP_Email.Net.MIME;

namespace PridaTix
{
    public partial class MainForm : Window
    {
        /// <summary>
        /// Returns the certificate number of the first contact whose default address matches any
        /// address in CertOwner's default address, or an empty string when nothing matches. The
        /// outer loop runs over the owner's addresses, so the earliest owner address that has any
        /// matching contact decides the result. A null owner or an unreadable default address
        /// throws inside the outer try and also ends in an empty string.
        /// </summary>
        public string FindContactCert(Contact CertOwner)
        {
            try
            {
                // With no contacts there is nothing to search, so the method returns before
                // touching CertOwner.
                if (AllContacts.Count == 0)
                {
                    return "";
                }

                string[] emails = App.StrToEmails(CertOwner.EmailAddresses.Default.Address.ToLower());
                if (emails.Count() == 0)
                {
                    return "";
                }

                foreach (string item in emails)
                {
                    string singleMail = item.Replace(">", "").Replace("<", "").Replace(" ", "");
                    if (singleMail.Length > 0)
                    {
                        foreach (Contact mycont in AllContacts)
                        {
                            // Each contact is checked inside its own try. A contact whose default
                            // address or ContactInfo cannot be read is logged and skipped, so one
                            // bad entry does not end the search.
                            try
                            {
                                string[] emailsCont = App.StrToEmails(mycont.EmailAddresses.Default.Address.ToLower());
                                if (emailsCont.Count() == 0)
                                {
                                    continue;
                                }
                                else
                                {
                                    foreach (string itemCont in emailsCont)
                                    {
                                        if (itemCont.Replace(">", "").Replace("<", "").Replace(" ", "") == singleMail)
                                        {
                                            // Returns on the first equal pair. Later contacts
                                            // sharing the same address are never examined.
                                            return new ContactInfo(mycont).CertID.Number;
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                if (App.DebugMode)
                                {
                                    App.DebugMsg("СОБЫТИЕ №1193:   " + ex.Message);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (App.DebugMode)
                {
                    App.DebugMsg("СОБЫТИЕ №1194:   " + ex.Message);
                }
            }
            return "";
        }

        /// <summary>
        /// True when any address parsed from contactEmail equals any contact's default address
        /// after lowercasing. Both sides have brackets and spaces removed. An empty
        /// input or an empty contact list gives false.
        /// </summary>
        public bool isContactEmailExists(string contactEmail)
        {
            try
            {
                // A null contactEmail throws on Length here and lands in the outer catch, which
                // also gives false.
                if (AllContacts.Count == 0 || contactEmail.Length == 0)
                {
                    return false;
                }

                string[] emails = App.StrToEmails(contactEmail.ToLower());                
                if (emails.Count() == 0)
                {
                    return false;
                }

                foreach (Contact mycont in AllContacts)
                {
                    // The per-contact try keeps one unreadable contact from aborting the whole
                    // check; that contact is logged and the loop moves on.
                    try
                    {
                        string[] emailsCont = App.StrToEmails(mycont.EmailAddresses.Default.Address.ToLower());
                        if (emailsCont.Count() == 0)
                        {
                            continue;
                        }
                        else
                        {
                            foreach (string itemCont in emailsCont)
                            {
                                string singleContactEmail = itemCont.Replace(">", "").Replace("<", "").Replace(" ", "");
                                foreach (string email in emails)
                                {
                                    if (singleContactEmail == email.Replace(">", "").Replace("<", "").Replace(" ", ""))
                                    {
                                        return true;
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        if (App.DebugMode)
                        {
                            App.DebugMsg("СОБЫТИЕ №1195:   " + ex.Message);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (App.DebugMode)
                {
                    App.DebugMsg("СОБЫТИЕ №1196:   " + ex.Message);
                }
            }
            return false;
        }

        /// <summary>
        /// True when some contact's certificate number equals contactCert exactly, with no trimming
        /// or case folding. An empty argument or an empty contact list gives false. Contacts whose
        /// ContactInfo or CertID cannot be read are logged and skipped.
        /// </summary>
        public bool isContactCertExists(string contactCert)
        {
            try
            {
                if (AllContacts.Count == 0 || contactCert.Length == 0)
                {
                    return false;
                }

                foreach (Contact mycont in AllContacts)
                {
                    try
                    {
                        if (new ContactInfo(mycont).CertID.Number == contactCert)
                        {
                            return true;
                        }
                    }
                    catch (Exception ex)
                    {
                        if (App.DebugMode)
                        {
                            App.DebugMsg("СОБЫТИЕ №1197:   " + ex.Message);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (App.DebugMode)
                {
                    App.DebugMsg("СОБЫТИЕ №1198:   " + ex.Message);
                }
            }
            return false;
        }

        /// <summary>
        /// Adds a contact with the given name, email and certificate unless the email is empty or
        /// already known. An empty email counts as success and changes nothing. A known email with
        /// a non-empty certificate is passed to CertToDuplicates and also returns true. Only the
        /// new-contact case depends on CreateContactAndSaveToFile, and any exception gives false.
        /// </summary>
        public bool CreateContactWithCert(string ContactName, string ContactEmail, string ContactCert)
        {
            try
            {
                if (ContactEmail.Length == 0)
                {
                    return true;
                }
                else if (isContactEmailExists(ContactEmail))
                {
                    // A known address with no certificate is left as it is but still reported as
                    // success.
                    if (ContactCert.Length > 0)
                    {
                        CertToDuplicates(ContactEmail, ContactCert);
                    }
                    return true;
                }
                else
                {
                    // New contacts go into App.AddressBookProfile. The fixed false, "" and true
                    // arguments are passed unchanged to CreateContactAndSaveToFile.
                    return CreateContactAndSaveToFile(ContactName, ContactEmail, App.AddressBookProfile, ContactCert, false, "", true);
                }
            }
            catch (Exception ex)
            {
                if (App.DebugMode)
                {
                    App.DebugMsg("СОБЫТИЕ №1199:   " + ex.Message);
                }
            }
            return false;
        }

        public string FindContactCert(string ContactEmail)
        {
            try
            {
                if (AllContacts.Count == 0)
                {
                    return "";
                }

                string singleMail = ContactEmail.Replace(">", "").Replace("<", "").Replace(" ", "").ToLower();
                // An input made only of brackets and spaces strips down to empty and returns ""
                // without scanning contacts.
                if (singleMail.Length == 0)
                {
                    return "";
                }

                foreach (Contact mycont in AllContacts)
                {
                    // As in the Contact overload, a failing contact is logged and the scan
                    // continues with the next one.
                    try
                    {
                        string[] emailsCont = App.StrToEmails(mycont.EmailAddresses.Default.Address.ToLower());
                        if (emailsCont.Count() == 0)
                        {
                            continue;
                        }
                        else
                        {
                            foreach (string itemCont in emailsCont)
                            {
                                if (itemCont.Replace(">", "").Replace("<", "").Replace(" ", "") == singleMail)
                                {
                                    return new ContactInfo(mycont).CertID.Number;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        if (App.DebugMode)
                        {
                            App.DebugMsg("СОБЫТИЕ №1200:   " + ex.Message);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (App.DebugMode)
                {
                    App.DebugMsg("СОБЫТИЕ №1201:   " + ex.Message);
                }
            }
            return "";
        }

        /// <summary>
        /// Forwards to the full overload with PrintAfterOpen false, followed by true,
        /// App.myMailBoxName, xmlFolderName and true as the remaining arguments.
        /// </summary>
        public void OpenEmailFile(string EmailFile, string eMailImportance, string eMailRead, string eMailAttachment, string eMailFrom, string eMailTo, string eMailSubject, string eMailMessage, string eMailReceived, string eMailSize, string eMailCategories, string eMailFlag, string Charset1, string Charset2, string Field1, string Field2)

        {
            OpenEmailFile(EmailFile, eMailImportance, eMailRead, eMailAttachment, eMailFrom, eMailTo, eMailSubject, eMailMessage, eMailReceived, eMailSize, eMailCategories, eMailFlag, Charset1, Charset2, Field1, Field2, false, true, App.myMailBoxName, xmlFolderName, true);
        }

        /// <summary>
        /// Same forwarding as the shorter overload, except that the caller's PrintAfterOpen is
        /// passed through.
        /// </summary>
        public void OpenEmailFile(string EmailFile, string eMailImportance, string eMailRead, string eMailAttachment, string eMailFrom, string eMailTo, string eMailSubject, string eMailMessage, string eMailReceived, string eMailSize, string eMailCategories, string eMailFlag, string Charset1, string Charset2, string Field1, string Field2, bool PrintAfterOpen)
        {
            OpenEmailFile(EmailFile, eMailImportance, eMailRead, eMailAttachment, eMailFrom, eMailTo, eMailSubject, eMailMessage, eMailReceived, eMailSize, eMailCategories, eMailFlag, Charset1, Charset2, Field1, Field2, PrintAfterOpen, true, App.myMailBoxName, xmlFolderName, true);
        }

        /// <summary>
        /// Reloads FolderName's letter list with QuickLoad temporarily set to _QuickLoad. Both try
        /// blocks catch everything, so the earlier QuickLoad value is restored whether or not
        /// loading fails.
        /// </summary>
        public void RefreshMailList(string FolderName, bool _QuickLoad)
        {
            bool _QuickLoad_old = QuickLoad;
            QuickLoad = _QuickLoad;
            try
            {
                try
                {
                    // When a row is selected, the letter currently shown is remembered as
                    // LastViewEmail before the list is rebuilt. A failure while reading the
                    // selection is logged and does not stop the reload.
                    if (myListView.SelectedIndex >= 0)
                    {
                        LastViewEmail = myMailObj;
                    }
                }
                catch (Exception ex)
                {
                    if (App.DebugMode)
                    {
                        App.DebugMsg("СОБЫТИЕ №1202:   " + ex.Message);
                    }
                }

                // Clears the cached XML path, the previous folder contents and the preview letter
                // before the list is loaded again.
                LastXMLFilePath = "";
                oldMailsInFolder = null;
                LastPreviewEmail = null;

                LoadMailList(FolderName);
            }
            catch (Exception ex)
            {
                if (App.DebugMode)
                {
                    App.DebugMsg("СОБЫТИЕ №1203:   " + ex.Message);
                }
            }

            QuickLoad = _QuickLoad_old;
        }

        #region Создание почтового ящика

        /// <summary>
        /// Runs the mailbox wizard with no preset address.
        /// </summary>
        private bool CreateNewMailbox()
        {
            return CreateNewMailbox("");
        }

        /// <summary>
        /// Shows the WizardMB1 wizard, prefilled with the user's name and mbAddress. On OK it
        /// switches to the new mailbox's inbox, records the address in LastCreatedMailbox, opens
        /// mailbox settings if DetailProperties is checked, and returns true. If the wizard is
        /// cancelled and reports "E-mail exists", the existing mailbox's folder is selected and
        /// opened instead. Every path other than OK returns false.
        /// </summary>
        public bool CreateNewMailbox(string mbAddress)
        {
            try
            {
                // Reset at the start so that after the call it holds an address only if this run
                // created a mailbox.
                LastCreatedMailbox = "";

                WizardMB1 dlg = new WizardMB1();
                dlg.OBSH_FromName.Text = App.StringToName(App.UserName);
                dlg.OBSH_FromEmail.Text = mbAddress;

                App.PlaySound("dialogue");
                // App.canTopInfo is turned off while the modal wizard is shown and switched back
                // on when ShowDialog returns.
                App.canTopInfo = false;
                bool? result = dlg.ShowDialog();
                App.canTopInfo = true;
                if (result == true)
                {
                    SetMailFolderWithFullUpdate(dlg.OBSH_FromEmail.Text, "inbox");
                    LastCreatedMailbox = dlg.OBSH_FromEmail.Text;
                    if (dlg.DetailProperties.IsChecked == true)
                    {
                        MailboxSettings(dlg.OBSH_FromEmail.Text);
                    }
                    return true;
                }
                else
                {
                    string DlgRetStr = dlg.dlgReturnCode.Text;
                    string gotoMailBox = dlg.OBSH_FromEmail.Text;

                    if (DlgRetStr.Length > 0 && DlgRetStr == "E-mail exists")
                    {
                        // Walks the top-level nodes of the mailbox tree and compares each node's
                        // Tag with the wizard's address, ignoring case. The match is selected and
                        // opened, and every other node is deselected.
                        for (int i = 0; i < mailfolders.Items.Count; i++)
                        {
                            var folder = (RadTreeViewItem)mailfolders.Items.GetItemAt(i);
                            if (folder.Tag.ToString().ToLower() == gotoMailBox.ToLower())
                            {
                                folder.IsSelected = true;
                                SelTree = mailfolders.Name;
                                OpenFolder(folder);
                            }
                            else
                            {
                                folder.IsSelected = false;
                            }
                        }
                    }
                }

                // Only the non-OK path reaches this close, because OK has already returned. An
                // error while closing is logged.
                try
                {
                    dlg.Close();
                }
                catch (Exception ex)
                {
                    if (App.DebugMode)
                    {
                        App.DebugMsg("СОБЫТИЕ №1205:   " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                if (App.DebugMode)
                {
                    App.DebugMsg("СОБЫТИЕ №1206:   " + ex.Message);
                }
            }

            return false;
        }

        /// <summary>
        /// Starts a new message, passing the context item's Uid as the second argument when it is
        /// non-empty.
        /// </summary>
        private void cmNewMessage_Click(object sender, Telerik.Windows.RadRoutedEventArgs e)
        {
            if (ContextItem.Uid.Length > 0)
            {
                WriteMessage("", ContextItem.Uid);
            }
            else
            {
                WriteMessage("");
            }
        }

        /// <summary>
        /// Always starts a blank new message, without the context item.
        /// </summary>
        private void cmNewMessage2_Click(object sender, Telerik.Windows.RadRoutedEventArgs e)
        {
            WriteMessage("");
        }

        /// <summary>
        /// Presses where the right button is down are ignored. Any other mouse press on the button
        /// starts send/receive.
        /// </summary>
        private void mSendReceive_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.RightButton == System.Windows.Input.MouseButtonState.Pressed)
            {
                return;
            }
            SendReceive_Click();
        }
        #endregion

        /// <summary>
        /// Applies EditMode to the selected letters. A redirect of more than one letter is handled
        /// here in bulk: recipients are asked for once, each letter is rewritten and queued in its
        /// mailbox's outbox, and a send/receive is flagged. Any other mode, or a single selected
        /// letter, hands each letter's file to EditMailFile, whose last argument is true only when
        /// exactly one letter is selected.
        /// </summary>
        public void EditMailMessage(string EditMode, bool isShiftPressed, MailDragDropManager _objListView = null, Mail _objMailObj = null)
        {
            try
            {
                // A null _objListView means the call comes from the main window and uses its list,
                // current letter. Otherwise the passed-in list and letter are used. Each letter's
                // file is found under its own folder and mailbox.
                bool isMainWindow = _objListView == null;
                MailDragDropManager objListView = isMainWindow ? myListView : _objListView;
                Mail objMailObj = isMainWindow ? myMailObj : _objMailObj;
                if (objListView == null || objMailObj == null)
                {
                    return;
                }

                // Nothing happens with an empty selection or an empty EditMode.
                if (objListView.SelectedItems.Count < 1 || EditMode.Length == 0)
                {
                    return;
                }

                // The returned values are row indexes, read back below through the list's default
                // collection view with GetItemAt.
                var mails = SelectedItemIndexes(false, _objListView);
                if (mails.Count == 0)
                {
                    return;
                }

                // The bulk path needs the mode "redirect" (any case), at least two selected
                // letters, and a current letter objMailObj whose Read value is not "rss". The RSS
                // test looks only at that current letter.
                if (EditMode.ToLower() == "redirect" && mails.Count > 1 && objMailObj.Read != "rss")
                {
                    string gotoAddress = "";

                    App.canTopInfo = false;
                    dlgContacts dlgContacts = new dlgContacts();
                    dlgContacts.Header.Text = "Укажите получателей пересылаемых писем";
                    bool? result = dlgContacts.ShowDialog();
                    // Cancelling the recipient dialog closes it and leaves without changing
                    // anything. On OK the chosen address list is kept and the dialog is closed
                    // below.
                    if (result == true)
                    {
                        App.canTopInfo = true;
                        gotoAddress = dlgContacts.AddressList.Text;
                    }
                    else
                    {
                        App.canTopInfo = true;

                        try
                        {
                            dlgContacts.Close();
                        }
                        catch (Exception ex)
                        {
                            if (App.DebugMode)
                            {
                                App.DebugMsg("СОБЫТИЕ №1210:   " + ex.Message);
                            }
                        }
                        return;
                    }
                    try
                    {
                        dlgContacts.Close();
                    }
                    catch (Exception ex)
                    {
                        if (App.DebugMode)
                        {
                            App.DebugMsg("СОБЫТИЕ №1211:   " + ex.Message);
                        }
                    }

                    // Parses the chosen recipients, joins them back into one string, and strips
                    // brackets and spaces. An empty result aborts before any file is read or
                    // written.
                    string emailForward = App.StringsToString(App.StrToEmails(gotoAddress)).Replace(">", "").Replace("<", "").Replace(" ", "");
                    if (emailForward.Length == 0)
                    {
                        return;
                    }

                    int countForwarded = 0;
                    // mailBox starts as the current mailbox and is used only to read the sender
                    // display name. Inside the loop it is replaced by each letter's own mailbox,
                    // so after the loop it holds the mailbox of the last letter processed.
                    string mailBox = App.myMailBoxName;

                    string forwardByName = "";
                    string mailBoxXMLFilePath1 = App.MailFolderPath + mailBox + "\\" + "mailbox.xml";
                    if (App.SafeFileExists(mailBoxXMLFilePath1))
                    {
                        // The sender name is the FromName of the last global element in
                        // mailbox.xml. A missing file leaves the name empty.
                        foreach (XElement xmail in from c in XDocument.Load(mailBoxXMLFilePath1).Elements("mailbox").Elements("global") select c)
                        {
                            forwardByName = xmail.Element("FromName").Value;
                        }
                    }

                    // The wait message stays on screen until InformHide runs after the loop.
                    App.Inform("Подождите...", "Производится перессылка писем", true);
                    var MessList = (ListCollectionView)CollectionViewSource.GetDefaultView(objListView.ItemsSource);
                    foreach (int i in mails)
                    {
                        Mail getMailObj = (Mail)MessList.GetItemAt(i);
                        // Letters with no file name are skipped.
                        if (getMailObj.File.Length == 0)
                        {
                            continue;
                        }
                        string fileName = getMailObj.File;
                        if (fileName.Length == 0)
                        {
                            continue;
                        }

                        // The new subject is the original subject with App.Tag_Fw added through
                        // App.AddTagToSubject.
                        string forwardMailTopic = App.AddTagToSubject(getMailObj.Subject, App.Tag_Fw);

                        mailBox = getMailObj.MailBox;

                        // From the main window the file is looked up in the letter's own folder
                        // and mailbox under "files". Otherwise File already holds the path.
                        string fromMail = isMainWindow ? App.getMailFolderPath(getMailObj.Folder, mailBox, false) + "\\files\\" + fileName : fileName;
                        if (App.SafeFileExists(fromMail))
                        {
                            // The outbox and its files folder are created when missing. Its path
                            // is joined directly to "messages.xml" and "files\", with no separator
                            // added.
                            string toFolder = App.getMailFolderPath("outbox", mailBox);
                            if (!Directory.Exists(toFolder))
                            {
                                Directory.CreateDirectory(toFolder);
                            }
                            if (Directory.Exists(toFolder))
                            {
                                string toFolderXMLFilePath = toFolder + "messages.xml";
                                toFolder = toFolder + "files\\";
                                if (!Directory.Exists(toFolder))
                                {
                                    Directory.CreateDirectory(toFolder);
                                }
                                if (Directory.Exists(toFolder))
                                {
                                    // The new letter's file name is chosen by App.SetNumExt for
                                    // the outbox files folder.
                                    string toFolderMailFile = toFolder + App.SetNumExt(toFolder, "M_tdm");

                                    try
                                    {
                                        string sourceMailFile = fromMail;

                                        Mail_Message msg;

                                        // Parses with the file's detected encoding when
                                        // App.doGetFileEncoding is set. Otherwise the file is read
                                        // through App.OpenMailFile.
                                        if (App.doGetFileEncoding)
                                        {
                                            msg = Mail_Message.ParseFromFile(sourceMailFile, App.getFileEncoding(sourceMailFile));
                                        }
                                        else
                                        {
                                            msg = App.OpenMailFile(sourceMailFile, false);
                                        }

                                        #region Повреждённое письмо
                                        // A letter with no HTML body, no attachments, and a plain
                                        // body containing "from:", "to:" and "date:" is treated as
                                        // a wrapped letter. Unless its subject starts with
                                        // "SMTP-MAILER notification", the inner file is pulled out
                                        // with App.ExtractMailFile and parsed in its place. An
                                        // exception here is logged and the redirect goes on.
                                        try
                                        {
                                            if (msg.BodyHtmlText == null || msg.BodyHtmlText == "")
                                            {
                                                if (msg.Attachments.Count() == 0 && msg.BodyText != null && msg.BodyText.ToLower().IndexOf("from:") >= 0 && msg.BodyText.ToLower().IndexOf("to:") >= 0 && msg.BodyText.ToLower().IndexOf("date:") >= 0)
                                                {
                                                    if (string.IsNullOrEmpty(msg.Subject) || msg.Subject.IndexOf("SMTP-MAILER notification") != 0)
                                                    {
                                                        msg.Dispose();
                                                        sourceMailFile = App.ExtractMailFile(fromMail);
                                                        if (App.doGetFileEncoding)
                                                        {
                                                            msg = Mail_Message.ParseFromFile(sourceMailFile, App.getFileEncoding(sourceMailFile));
                                                        }
                                                        else
                                                        {
                                                            msg = App.OpenMailFile(sourceMailFile, false);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            if (App.DebugMode)
                                            {
                                                App.DebugMsg("СОБЫТИЕ №1212:   " + ex.Message);
                                            }
                                        }
                                        #endregion

                                        // The headers are rewritten. The subject is encoded, To
                                        // receives one entry per forward address with an empty
                                        // display name, Cc and Bcc are emptied, and From becomes
                                        // the sender name with the letter's own mailbox.
                                        msg.Subject = NewMail.EncodeStr(forwardMailTopic, App.NewMailEncoding);
                                        msg.To = new Mail_t_AddressList();

                                        foreach (string to in App.ListInString(emailForward))
                                        {
                                            msg.To.Add(new Mail_t_Mailbox(NewMail.EncodeStr("", App.NewMailEncoding), to));
                                        }
                                        msg.Cc = new Mail_t_AddressList();
                                        msg.Bcc = new Mail_t_AddressList();

                                        msg.From = new Mail_t_MailboxList();
                                        msg.From.Add(new Mail_t_Mailbox(NewMail.EncodeStr(forwardByName, App.NewMailEncoding), mailBox));

                                        // The rewritten letter is saved into the outbox and
                                        // disposed before the index is touched.
                                        msg.ToFile(toFolderMailFile, null, App.NewMailEncoding);
                                        msg.Dispose();

                                        // An index entry is added only if the file was actually
                                        // written. It copies the list fields of the source letter,
                                        // except: Read goes through ChangeReadStatus with "false",
                                        // From, To and Subject are the new values with line breaks
                                        // removed from the subject, Received is now, and File is
                                        // the new file name.
                                        if (App.SafeFileExists(toFolderMailFile))
                                        {
                                            XElement xelFolder;

                                            xelFolder = new XElement("mail",
                                                new XElement("Importance", getMailObj.Importance),
                                                new XElement("Read", App.ChangeReadStatus(getMailObj.Read, "false")),
                                                new XElement("Attachment", getMailObj.Attachment),
                                                new XElement("From", App.UnprintableRemove(mailBox)),
                                                new XElement("To", App.UnprintableRemove(emailForward)),
                                                new XElement("Subject", App.UnprintableRemove(forwardMailTopic).Replace("\r\n", "").Replace("\r", "").Replace("\n", "").Replace(Environment.NewLine, "")),
                                                new XElement("Message", getMailObj.Message),
                                                new XElement("Received", App.DateTimeToStr(DateTime.Now)),
                                                new XElement("Size", getMailObj.Size),
                                                new XElement("Categories", getMailObj.Categories),
                                                new XElement("Flag", getMailObj.Flag),
                                                new XElement("Charset1", getMailObj.Charset1),
                                                new XElement("Charset2", getMailObj.Charset2),
                                                new XElement("Field1", getMailObj.Field1),
                                                new XElement("Field2", getMailObj.Field2),
                                                new XElement("File", App.ExtractFileName(toFolderMailFile))
                                                );

                                            // An existing outbox index gets the new mail element
                                            // appended under its folder root.
                                            if (App.SafeFileExists(toFolderXMLFilePath))
                                            {
                                                XDocument XMLFile = XDocument.Load(toFolderXMLFilePath);
                                                XMLFile.Element("folder").Add(xelFolder);
                                                // A failed save is left to the per-letter catch
                                                // below, so that letter is not counted.
                                                XMLFile.Save(toFolderXMLFilePath);
                                            }
                                            else
                                            {
                                                XDocument XMLFile = new XDocument(new XElement("folder", xelFolder));
                                                // Same single save as above, for the case where
                                                // the outbox index does not exist yet and is created
                                                // holding only this letter.
                                                XMLFile.Save(toFolderXMLFilePath);
                                                // If even a freshly created index is not found after
                                                // saving, this letter is not counted as forwarded.
                                                if (!App.SafeFileExists(toFolderXMLFilePath))
                                                {
                                                    continue;
                                                }
                                            }

                                            countForwarded++;
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        if (App.DebugMode)
                                        {
                                            App.DebugMsg("СОБЫТИЕ №1213:   " + ex.Message);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    App.InformHide();

                    // If nothing was forwarded, a warning is shown. Otherwise the mailbox of the
                    // last letter and the outbox list are marked for update, and outside offline
                    // mode folder scanning is paused and a send/receive is started with an empty
                    // StartSendReceiveMailBox.
                    if (countForwarded == 0)
                    {
                        App.WarningDialogue("Не удалось переслать выбранные письма!");
                    }
                    else
                    {
                        App.MailBoxUpdation = mailBox;
                        App.UpdateCurrentMailList = "outbox";
                        if (!App.OfflineMode)
                        {
                            canDoScanFolders = false;
                            App.StartSendReceiveMailBox = "";
                            App.StartSendReceive = true;
                        }
                    }
                    return;
                }

                // Every other mode, including a single redirect, goes through EditMailFile one
                // letter at a time.
                var MessageList = (ListCollectionView)CollectionViewSource.GetDefaultView(objListView.ItemsSource);
                foreach (int i in mails)
                {
                    Mail getMailObj = (Mail)MessageList.GetItemAt(i);
                    if (getMailObj.File.Length > 0)
                    {
                        string fileName = getMailObj.File;
                        // For RSS items the stored File value is passed unchanged and the subject
                        // is kept in ExtSbj. Other letters get the full path, built the same way
                        // as in the bulk redirect.
                        if (getMailObj.Read == "rss")
                        {
                            ExtSbj = getMailObj.Subject;
                        }
                        else
                        {
                            fileName = isMainWindow ? App.getMailFolderPath(getMailObj.Folder, getMailObj.MailBox, false) + "\\files\\" + getMailObj.File : getMailObj.File;
                        }
                        EditMailFile(fileName, EditMode, getMailObj.Subject, getMailObj.From, getMailObj.Charset1, getMailObj.Charset2, getMailObj.Received, getMailObj.To, App.DecodeString(getMailObj.Message), isShiftPressed, mails.Count == 1);
                    }
                }
            }
            catch (Exception ex)
            {
                if (App.DebugMode)
                {
                    App.DebugMsg("СОБЫТИЕ №1214:   " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Lets the user pick one or more .eml or .mht files and opens each one App.FileIsMime
        /// rates as 1. A result of 2 warns that the file is not a letter, 0 warns that the file is
        /// missing, and any other value is skipped silently. RSS is cleared while the files are
        /// opened and restored afterwards, including after an error handled by the catch.
        /// </summary>
        private void mOpenEmailFile_Click(object sender, RoutedEventArgs e)
        {
            bool _RSS = RSS;
            try
            {
                var strList = App.dlgOpenFileNames(new System.Windows.Interop.WindowInteropHelper(this).Handle, "",
                    "EML-файлы писем (*.eml; *.mht)|*.eml;*.mht" +
                    "|Все файлы (*.*)|*.*");

                if (strList.Count() == 0)
                {
                    return;
                }
                int i = 0;
                RSS = false;
                foreach (string item in strList)
                {
                    i++;

                    int FileIs = App.FileIsMime(item);
                    if (FileIs != 1)
                    {
                        App.InformHide();
                        if (FileIs == 2)
                        {
                            App.WarningDialogue("Файл \"" + App.ExtractFileName(item) + "\" не является письмом!");
                            continue;
                        }
                        if (FileIs == 0)
                        {
                            App.WarningDialogue("Отсутствует файл письма \"" + App.ExtractFileName(item) + "\"!");
                            continue;
                        }
                        continue;
                    }

                    string inform = "";
                    // Progress text is built only for two or more files, for example the second of
                    // three files with its file name. A single file is opened with an empty
                    // message.
                    if (strList.Count() >= 2)
                    {
                        inform = "Идёт чтение " + i.ToString() + "-го файла из " + strList.Count().ToString() + Environment.NewLine + App.ExtractFileName(item) + "..." + Environment.NewLine + Environment.NewLine + "(это займёт некоторое время)";
                    }

                    OpenEmailFile(item, inform);
                }
            }
            catch
            {
                App.InformDialogue("Внимание!", "Возникла ошибка при открытии указанного файла письма!");
            }

            RSS = _RSS;
        }

        /// <summary>
        /// Opens one letter file with no progress text.
        /// </summary>
        public void OpenEmailFile(string EmailFile)
        {
            OpenEmailFile(EmailFile, "");
        }

        /// <summary>
        /// Stops the selection fix timer and clears fixSelectedMail. Then, only while the app sits
        /// in the tray, it refreshes the notify window with NewMessages and shows the popup when
        /// some mailbox allows it. The finishing sound plays whenever _NewMessages is positive, in
        /// the tray or not.
        /// </summary>
        private void NotifyNewMail()
        {
            fixSelectedMail = -1;
            FixTimer.Stop();

            try
            {
                if (App.inTray)
                {
                    // If the notify list already shows as many items as NewMessages holds, the
                    // method returns before any resize, popup or sound.
                    if (NewMessages.Count == App.notifywindow.myListView.Items.Count)
                    {
                        return;
                    }

                    try
                    {
                        // With new letters, the notify list is bound to NewMessages and its
                        // columns are set to show From and size while hiding To and Received.
                        if (NewMessages.Count > 0)
                        {
                            App.InitTaskbar(368);

                            App.notifywindow.myListView.ItemsSource = NewMessages;
                            App.notifywindow.colFrom.Width = 150;
                            App.notifywindow.colTo.Width = 0;
                            App.notifywindow.colReceived.Width = 0;
                            App.notifywindow.colFSize.Width = 135;
                        }
                        else
                        {
                            // With no new letters, it returns early when the window's Tag already
                            // reads 110. That skips re-initialization, the popup and the sound.
                            if (App.StrToInt(App.notifywindow.Tag.ToString()) == 110)
                            {
                                return;
                            }
                            App.InitTaskbar(110);
                        }
                    }
                    catch (Exception ex)
                    {
                        if (App.DebugMode)
                        {
                            App.DebugMsg("СОБЫТИЕ №1215:   " + ex.Message);
                        }
                    }

                    if (_NewMessages != 0)
                    {
                        if (NewMessagesMB.Count > 0)
                        {
                            bool okShow = false;
                            // okShow makes NotifyShow run at most once. The first mailbox in
                            // NewMessagesMB whose mailbox.xml does not set InformNews to "false"
                            // triggers it. A missing file, a missing element or a read error all
                            // count as enabled.
                            foreach (var mb in NewMessagesMB)
                            {
                                if (!okShow)
                                {
                                    bool NewsEnable = true;
                                    try
                                    {
                                        string mailBoxXMLFilePath1 = App.MailFolderPath + mb + "\\" + "mailbox.xml";
                                        if (App.SafeFileExists(mailBoxXMLFilePath1))
                                        {
                                            foreach (XElement xmail in from c in XDocument.Load(mailBoxXMLFilePath1).Elements("mailbox").Elements("global") select c)
                                            {
                                                try
                                                {
                                                    NewsEnable = xmail.Element("InformNews").Value.ToLower() != "false";
                                                }
                                                catch
                                                {
                                                    NewsEnable = true;
                                                }
                                            }
                                        }
                                    }
                                    catch
                                    {
                                        NewsEnable = true;
                                    }

                                    if (NewsEnable)
                                    {
                                        App.NotifyShow();
                                        okShow = true;
                                    }
                                }
                            }
                        }
                    }
                }

                // Played on every call with a positive count that gets this far, independent of
                // the tray and popup branches.
                if (_NewMessages > 0)
                {
                    App.PlaySound("mail_finish");
                }
            }
            catch (Exception ex)
            {
                if (App.DebugMode)
                {
                    App.DebugMsg("СОБЫТИЕ №1216:   " + ex.Message);
                }
            }
        }

        #region Панель инструментов - Письмо

        /// <summary>
        /// Runs on any key release in the letter list, whichever key it was.
        /// </summary>
        private void myListView_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // сбрасываем копирование письма
            unsetCopyMail();
        }
        #endregion
    }
}
