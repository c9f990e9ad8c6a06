/*
 * Opens the settings dialog for one mail box, fills it from the box's XML files, and writes the
 * edited values back when the user confirms. MailboxSettings reads mailbox.xml and
 * mailresource.xml from the box folder under App.MailFolderPath, converts their stored strings
 * into checkbox, combo box and text states on a MailboxForm, then shows the form modally. On
 * confirmation the same loaded XDocuments are changed in place and saved, the folder is renamed if
 * the e-mail address changed, the shared mailboxes.xml list is updated, and the main window's mail
 * list is reloaded. The load side and the save side must keep the same string formats, such as the
 * CryptoAlg markers and the comma-separated cfg field order, or a saved box will not load back the
 * same way.
 */
using System;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Linq;
using System.Xml.Linq;
using System.Windows.Interop;
using System.IO;
using DP_Archive;
using ElvaLia;
using DP_WPF.Controls;
using System.Windows.Threading;

namespace PridaTix
{
    /// <summary>
    /// Логика взаимодействия для MainWindow.xaml
    /// </summary>
    public partial class MainForm : Window
    {

        /// <summary>
        /// Reads and writes settings for the box folder named emailboxName; page picks the tab to
        /// open, where 5 opens the crypto tab and 1 the transport tab, and any other value leaves
        /// the form's own default tab. Any exception escaping the inner handlers lands in the outer
        /// catch, which logs only in debug mode, so the user sees no message for a failed load or
        /// save.
        /// </summary>
        public void MailboxSettings(string emailboxName, int page)
        {
            try
            {
                MailboxFilter mailboxFilter = new MailboxFilter();
                string box = emailboxName;
                // Clears a form-level flag shared with the rest of MainForm before the box's
                // crypto is set up again below.
                fstMsgCrypt = false;
                mailboxFilter.orgMailboxName = box;
                string boxPath = App.MailFolderPath + box + "\\";
                // The current folder name is kept before the dialog opens so the same folder can
                // be shown again after saving; an empty name falls back to "inbox" at the end.
                string folderName = XMLFolderName;

                // Without mailbox.xml the method does nothing but the final UpdateCryptoEnabled
                // call.
                if (App.SafeFileExists(boxPath + "mailbox.xml"))
                {
                    InitCrypt(box);
                    MailboxForm form = new MailboxForm();
                    form.orgMailboxName = mailboxFilter.orgMailboxName;
                    String ccert = "";
                    // These defaults stand when CryptoAlg is missing or empty: encryption and
                    // signing off, both "default" flags on.
                    bool mEnCrypt = false;
                    bool mSign = false;
                    bool mEnCryptDefault = true;
                    bool mSignDefault = true;
                    string crAlg = "";
                    try
                    {
                        // Setting the owner can fail, for example when this window is not shown
                        // yet; the failure is only logged and the dialog still opens.
                        form.Owner = this;
                    }
                    catch (Exception ex)
                    {
                        if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1346:   " + ex.Message);
                    }
                    try
                    {
                        form.Signature.ContentHtml = (App.p2br(App.getSignature(box)));
                        // The fix-up runs only when "about:" occurs after the first character of
                        // the lower-cased HTML; the box folder path is passed so FixSrcInHtml can
                        // rewrite sources against it.
                        if (form.Signature.ContentHtml.ToLower().IndexOf("about:") > 0)
                        {
                            form.Signature.ContentHtml = App.FixSrcInHtml(form.Signature.ContentHtml, 
                                App.MailFolderPath + box + "\\");
                        }
                    }
                    catch (Exception ex)
                    {
                        if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №595:   " + ex.Message);
                    }

                    // A blank notification file is created first so that RichTextBoxLoad always
                    // has a file to read.
                    if (!App.SafeFileExists(App.NotificationFile(box))) App.TextToFile(App.Blank_Notification,
                        App.NotificationFile(box), System.Text.Encoding.UTF8);
                    App.RichTextBoxLoad(App.NotificationFile(box), form.Notification);

                    // A malformed mailbox.xml throws here and goes to the outer catch, so the
                    // dialog is never shown.
                    XDocument xmailbox = XDocument.Load(boxPath + "mailbox.xml");
                    // The query is deferred, so it is enumerated once to fill the form and again
                    // on save, each time over the global elements of this loaded document.
                    var globalItems =
                        from mailitem in
                          xmailbox.Elements("mailbox").Elements("global")
                        select mailitem;

                    foreach (XElement mailbox in globalItems)
                    {
                        // These lookups assume each element exists; a missing one makes Element
                        // return null, the .Value access throws, and the outer catch ends the
                        // method without showing the dialog.
                        form.OBSH_FromEmail.Text = mailbox.Element("FromEmail").Value;
                        form.Title = "Параметры почтового ящика «" + mailbox.Element("FromEmail").Value + "»";
                        form.OBSH_MailBoxName.Text = mailbox.Element("MailBoxName").Value;
                        form.OBSH_FromOrg.Text = mailbox.Element("FromOrg").Value;
                        form.OBSH_ReplyName.Text = mailbox.Element("ReplyName").Value;
                        form.OBSH_FromName.Text = mailbox.Element("FromName").Value;
                        form.OBSH_ReplyEmail.Text = mailbox.Element("ReplyEmail").Value;
                        try
                        {
                            // A missing element gives an empty date; the current date is used only
                            // when reading throws.
                            if (mailbox.Element("ReciveDateTime") == null || mailbox.Element("ReciveDateTime").Value == null)
                            {
                                form.ReciveDateTime.Text = "";
                            }
                            else
                            {
                                form.ReciveDateTime.Text = mailbox.Element("ReciveDateTime").Value;
                            }
                        }
                        catch { form.ReciveDateTime.Text = (App.DateToStr(DateTime.Now)); }
                        // An empty reply address, or one with no "@", is replaced by the sender
                        // address.
                        if (form.OBSH_ReplyEmail.Text.Length == 0 || form.OBSH_ReplyEmail.Text.IndexOf("@") < 0)
                        {
                            form.OBSH_ReplyEmail.Text = mailbox.Element("FromEmail").Value;
                        }

                        try
                        {
                            // When deleting messages is locked, the checkbox is forced off here
                            // and hidden below, so the stored value is ignored.
                            if (App.LockDeleteMsgs)
                            {
                                form.EmptyDeleted.IsChecked = false;
                            }
                            else
                            {
                                // Only the text "true", in any case, turns this on; a missing
                                // element throws and the catch leaves it off.
                                form.EmptyDeleted.IsChecked = (mailbox.Element("EmptyDeleted").Value.ToLower() == "true");
                            }
                        }
                        catch { form.EmptyDeleted.IsChecked = false; }
                        try
                        {
                            if (App.LockDeleteMsgs)
                            {
                                form.EmptyDeleted.Visibility = Visibility.Collapsed;
                            }
                        }
                        catch (Exception ex)
                        {
                            if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1347:   " + ex.Message);
                        }

                        // The opposite rule from EmptyDeleted: anything but "false" in any case,
                        // including a missing element, turns notifications on.
                        try { form.InformNews.IsChecked = (mailbox.Element("InformNews").Value.ToLower() != "false"); }
                        catch { form.InformNews.IsChecked = true; }

                        crAlg = "";
                        // The stored value is lower-cased so the substring tests below match the
                        // mixed-case markers written on save, such as "Encrypt0Sign".
                        try { crAlg = mailbox.Element("CryptoAlg").Value.ToLower(); }
                        catch (Exception ex)
                        {
                            if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1348:   " + ex.Message);
                        }

                        if (crAlg.Length > 0)
                        {
                            // The markers are tested as substrings: "encrypt0signreadonly" is not
                            // produced by save, but "encrypt0sign" gives encrypt on with its
                            // default off, and sign on with its default on, since "sign0" is
                            // absent. A value of just "readonly" leaves both flags off and both
                            // defaults on.
                            mEnCrypt = (crAlg.IndexOf("encrypt") >= 0);
                            mSign = (crAlg.IndexOf("sign") >= 0);
                            mEnCryptDefault = (crAlg.IndexOf("encrypt0") < 0);
                            mSignDefault = (crAlg.IndexOf("sign0") < 0);
                        }
                        
                        if (mEnCrypt) form.mEncrypt.IsChecked = true; else form.mEncrypt.IsChecked = false;
                        if (mSign) form.mSign.IsChecked = true; else form.mSign.IsChecked = false;
                        if (mEnCryptDefault) form.mEncryptDefault.IsChecked = true; else form.mEncryptDefault.IsChecked = false;
                        if (mSignDefault) form.mSignDefault.IsChecked = true; else form.mSignDefault.IsChecked = false;

                        // The master crypto checkbox is on when either flag is set or the
                        // "readonly" marker is present, which is what save writes when crypto is
                        // on but neither flag is chosen.
                        if ((mEnCrypt | mSign || crAlg.IndexOf("readonly") >= 0))
                        {
                            form.mCrypt.IsChecked = true;
                        }
                        else
                        {
                            form.mCrypt.IsChecked = false;
                        }

                        // The certificate comes from an existing contact with the sender address;
                        // otherwise the own certificate ID is used when crypto is initialised, and
                        // a new contact is created with it, so ccert can stay empty.
                        if (isContactEmailExists(form.OBSH_FromEmail.Text))
                        {
                            ccert = FindContactCert(form.OBSH_FromEmail.Text);
                        }
                        else
                        {
                            if (CryptoInited) ccert = factor.GetMyCertID();
                            CreateContactAndSaveToFile(
                                form.OBSH_FromName.Text, form.OBSH_FromEmail.Text, App.AddressBookProfile, ccert, false, "", true);
                        }

                        // The online checkbox is the inverse of Offline_Mode; a missing element
                        // throws and the box is treated as online.
                        try { form.MailOnline.IsChecked = !App.StringToBool(mailbox.Element("Offline_Mode").Value); }
                        catch { form.MailOnline.IsChecked = true; }
                    }

                    // ccert and the crypto flags are declared outside the loop, so if mailbox.xml
                    // has several global elements the values from the last one are used.
                    form.SetupCertificate(ccert);

                    string resurs_xml = boxPath + "mailresource.xml";
                    string name = "";
                    string pass = "";

                    // A mailbox without mailresource.xml still opens, with no resource to show.
                    {
                        XDocument xresurs = App.SafeFileExists(resurs_xml) ? XDocument.Load(resurs_xml) : new XDocument(new XElement("resurses"));
                        var resurses =
                            from resours in
                              xresurs.Elements("resurses").Elements("resurs")
                            select resours;

                        int resursnumber = 0;
                        foreach (XElement resur in resurses)
                        {
                            resursnumber++;

                            // The stored type "2" is treated as "4" both here and on save. "0",
                            // "1", "4" and "5" select combo items 1, 2, 3 and 0; any other value
                            // leaves the current selection.
                            string socket = resur.Element("tip").Value;
                            if (socket == "2")
                                socket = "4";
                            if (socket.Length > 0)
                                switch (socket)
                                {
                                    case "0": form.resType.SelectedIndex = 1; break;
                                    case "1": form.resType.SelectedIndex = 2; break;
                                    case "4": form.resType.SelectedIndex = 3; break;
                                    case "5": form.resType.SelectedIndex = 0; break;
                                }

                            // The password is stored encoded and decoded here; save writes it back
                            // through App.EncodeString.
                            pass = App.DecodeString(resur.Element("pasw").Value.ToString());
                            form.Password.Password = pass;

                            name = resur.Element("user").Value;
                            form.User.Text = name;

                            // The fields read from cfg by position match the order of the
                            // comma-separated string built on save: 4 and 5 retry time and count,
                            // 8 auto dial, 9 disconnect, 12 the auth string, 14 the copy value. A
                            // copy value of 0 means off, -1 means on with no day count, and any
                            // other number is the day count shown.
                            int mcopy = App.StrToInt(App.GetAtt(14, resur.Element("cfg").Value));
                            bool binf = (mcopy != 0);
                            form.MailCopyServer.IsChecked = binf;
                            if (binf)
                            {
                                if (mcopy == -1)
                                {
                                    form.MailCopyServer_Panel_Days.Text = "";
                                }
                                else
                                {
                                    form.MailCopyServer_Panel_Days.Text = mcopy.ToString();
                                }
                            }

                            int iind = App.StrToInt(App.GetAtt(2, resur.Element("mod").Value));
                            // The stored dial index is used only when it fits the combo's item
                            // range; otherwise the selection is left as it is.
                            if (iind >= 0 && (form.Modem_Nabor).Items.Count - 1 >= iind)
                            {
                                (form.Modem_Nabor).SelectedIndex = iind;
                            }

                            // The port is stored zero-based while items are named like "COM3", so
                            // a stored 2 is compared with 2 + 1 and selects "COM3"; save subtracts
                            // one again.
                            iind = App.StrToInt(App.GetAtt(1, resur.Element("port").Value));
                            foreach (RibbonComboBoxItem item in form.Modem_Port.Items)
                            {
                                if (App.StrToInt(item.Content.ToString().ToLower().Replace("com", "")) == (iind + 1))
                                {
                                    item.IsSelected = true;
                                    if (form.Modem_Port.Items.IndexOf(item) >= 0)
                                        form.Modem_Port.SelectedIndex = form.Modem_Port.Items.IndexOf(item);
                                    break;
                                }
                            }

                            iind = App.StrToInt(App.GetAtt(2, resur.Element("port").Value));
                            if (iind >= 0 && (form.Modem_Skor).Items.Count - 1 >= iind)
                            {
                                (form.Modem_Skor).SelectedIndex = iind;
                            }

                            // TCP and SMTP fields are both filled from the same adr and cfg values
                            // whatever the type, so switching the type in the dialog shows the
                            // stored server and port.
                            form.TCP_Address.Text = App.GetServer(resur.Element("adr").Value);
                            form.TCP_Port.Text = App.GetAtt(KOL_SCENA_STR, resur.Element("cfg").Value);
                            form.SMTPServer.Text = App.GetServer(resur.Element("adr").Value);
                            form.POPServer.Text = App.GetServer(resur.Element("adrpop3").Value);
                            form.SMTPPort.Text = App.GetAtt(KOL_SCENA_STR, resur.Element("cfg").Value);
                            form.POPPort.Text = App.GetAtt(LEN_NOM_PORT, resur.Element("cfg").Value);
                            try
                            {
                                // Older resource entries may lack a tel element; reading it then
                                // throws and is only logged.
                                form.Modem_Phone.Text = resur.Element("tel").Value;
                            }
                            catch (Exception ex)
                            {
                                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1349:   " + ex.Message);
                            }

                            // Each recognised auth string checks a fixed combination of the four
                            // method boxes; an unrecognised string checks none of them.
                            string ini = App.GetAtt(12, resur.Element("cfg").Value);

                            if (ini == "33495267")
                            {
                                form.AuthPlain.IsChecked = true;
                            }
                            else if (ini == "33495270")
                            {
                                form.AuthLogin.IsChecked = true;
                            }
                            else if (ini == "33495274")
                            {
                                form.AuthCramMD5.IsChecked = true;
                            }
                            else if (ini == "33495282")
                            {
                                form.AuthDigestMD5.IsChecked = true;
                            }
                            else if (ini == "33495271")
                            {
                                form.AuthPlain.IsChecked = true;
                                form.AuthLogin.IsChecked = true;
                            }
                            else if (ini == "33495290")
                            {
                                form.AuthDigestMD5.IsChecked = true;
                                form.AuthCramMD5.IsChecked = true;
                            }
                            else if (ini == "33495275")
                            {
                                form.AuthPlain.IsChecked = true;
                                form.AuthCramMD5.IsChecked = true;
                            }
                            else if (ini == "33495283")
                            {
                                form.AuthPlain.IsChecked = true;
                                form.AuthDigestMD5.IsChecked = true;
                            }
                            else if (ini == "33495278")
                            {
                                form.AuthLogin.IsChecked = true;
                                form.AuthCramMD5.IsChecked = true;
                            }
                            else if (ini == "33495286")
                            {
                                form.AuthLogin.IsChecked = true;
                                form.AuthDigestMD5.IsChecked = true;
                            }
                            else if (ini == "33495279")
                            {
                                form.AuthPlain.IsChecked = true;
                                form.AuthLogin.IsChecked = true;
                                form.AuthCramMD5.IsChecked = true;
                            }
                            else if (ini == "33495287")
                            {
                                form.AuthPlain.IsChecked = true;
                                form.AuthLogin.IsChecked = true;
                                form.AuthDigestMD5.IsChecked = true;
                            }
                            else if (ini == "33495291")
                            {
                                form.AuthPlain.IsChecked = true;
                                form.AuthCramMD5.IsChecked = true;
                                form.AuthDigestMD5.IsChecked = true;
                            }
                            else if (ini == "33495294")
                            {
                                form.AuthLogin.IsChecked = true;
                                form.AuthCramMD5.IsChecked = true;
                                form.AuthDigestMD5.IsChecked = true;
                            }
                            else if (ini == "33495295")
                            {
                                form.AuthPlain.IsChecked = true;
                                form.AuthLogin.IsChecked = true;
                                form.AuthCramMD5.IsChecked = true;
                                form.AuthDigestMD5.IsChecked = true;
                            }
                            // SMTP authentication is derived, not stored: it is on when any method
                            // box ended up checked.
                            form.SMTPAuth.IsChecked = (form.AuthPlain.IsChecked == true || form.AuthLogin.IsChecked == true || form.AuthCramMD5.IsChecked == true || form.AuthDigestMD5.IsChecked == true);

                            form.cmmTryTime.Text = App.GetAtt(4, resur.Element("cfg").Value);//Время повтора
                            form.cmmTryCount.Text = App.GetAtt(5, resur.Element("cfg").Value);//Кол-во попыток
                            form.rasName.Text = resur.Element("nras").Value; //RAS-подключение
                            if (App.GetAtt(8, resur.Element("cfg").Value) == "1") { form.rasIs.IsChecked = true; } else { form.rasIs.IsChecked = false; }//Автоподключение
                            if (App.GetAtt(9, resur.Element("cfg").Value) == "1") { form.rasBreak.IsChecked = true; } else { form.rasBreak.IsChecked = false; }//Разрыв соединения
                        }

                        // The form flag is set only after every field has been filled, before the
                        // page is chosen and the dialog is shown.
                        form.isLoaded2 = true;

                        try
                        {
                            if (page == 5)
                            {
                                // A locked tab shows a warning and returns at once, so the dialog
                                // is never shown, nothing is saved, and the final
                                // UpdateCryptoEnabled call is skipped as well.
                                if (App.LockMBCrypt)
                                {
                                    App.WarningDialogue("Вам закрыт доступ к параметрам криптозащиты ящика!\r\nДля получения прав доступа обратитесь к администратору безопасности.");
                                    return;
                                }
                                else
                                {
                                    try { form.tCrypt.IsSelected = true; }
                                    catch { }
                                    // The tab index of TabProperties equals the page number passed
                                    // in.
                                    form.TabProperties.SelectedIndex = page;
                                }
                            }

                            if (page == 1)
                            {
                                if (App.LockTranspView)
                                {
                                    App.WarningDialogue("Вам закрыт доступ к траспортным параметрам ящика!\r\nДля получения прав доступа обратитесь к администратору безопасности.");
                                    return;
                                }
                                else
                                {
                                    try { form.tTransp.IsSelected = true; }
                                    catch { }
                                    form.TabProperties.SelectedIndex = page;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1351:   " + ex.Message);
                        }
                        form.ContactCert = ccert;
                        App.PlaySound("dialogue");
                        // Top-level notifications are held off while the modal dialog is open and
                        // allowed again once it returns.
                        App.canTopInfo = false;
                        bool? dialogResult = form.ShowDialog();
                        App.canTopInfo = true;
                        if (dialogResult == true)
                        {
                            // The folder is renamed only when the form accepted the address and it
                            // differs from the old one ignoring case.
                            if (form.FromEmailIsOk && mailboxFilter.orgMailboxName.ToLower() != form.OBSH_FromEmail.Text.ToLower())
                            {
                                App.MoveFolder(App.MailFolderPath + box, App.MailFolderPath + form.OBSH_FromEmail.Text);
                            }
                            // The folder for the new address must exist after the move; if it does
                            // not, or the address was rejected, the address field is set back to
                            // the old box name and the rest is saved under it.
                            if (!form.FromEmailIsOk || !System.IO.Directory.Exists(App.MailFolderPath + form.OBSH_FromEmail.Text))
                            {
                                App.WarningDialogue("Не удалось изменить e-mail адрес ящика!");
                                form.OBSH_FromEmail.Text = box;
                            }
                            // From here every path is rebuilt from the final box name, so all
                            // files below go to the renamed folder.
                            box = form.OBSH_FromEmail.Text;
                            boxPath = App.MailFolderPath + box + "\\";
                            resurs_xml = boxPath + "mailresource.xml";

                            try
                            {
                                // The signature is written as UTF-16 while the notification below
                                // is written as UTF-8.
                                App.TextToFile(form.Signature.ContentHtml, App.p2br(App.SignatureFile(box)), System.Text.Encoding.Unicode);
                            }
                            catch (Exception ex)
                            {
                                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №596:   " + ex.Message);
                            }
                            App.TextToFile(App.getRichText(form.Notification), App.NotificationFile(box), System.Text.Encoding.UTF8);

                            // The flags are written as "True"/"False" text, which the load side
                            // reads case-insensitively.
                            string OfflineMode = "False";
                            if (form.MailOnline.IsChecked == false) OfflineMode = "True";

                            string EmptyDeleted = "False";
                            if (form.EmptyDeleted.IsChecked == true) EmptyDeleted = "True";

                            string InformNews = "True";
                            if (form.InformNews.IsChecked == false) InformNews = "False";

                            // When crypto settings are locked, crAlg keeps the lower-cased value
                            // read at load time and is written back unchanged. When unlocked and
                            // the master box is off, crAlg is cleared, which switches crypto off
                            // for the box.
                            if (!App.LockMBCrypt)
                            {
                                crAlg = "";
                                if (form.mCrypt.IsChecked == true)
                                {

                                    // Crypto is initialised again under the possibly new address
                                    // before the certificate chosen in the form is taken.
                                    CryptoEnabled = true;

                                    InitCrypt(form.OBSH_FromEmail.Text);

                                    ccert = form.ContactCert;

                                    mEnCrypt = (form.mEncrypt.IsChecked == true);
                                    mSign = (form.mSign.IsChecked == true);
                                    mEnCryptDefault = (form.mEncryptDefault.IsChecked == true);
                                    mSignDefault = (form.mSignDefault.IsChecked == true);
                                    // A default flag that is off adds "0" after its marker, so
                                    // encrypt on with its default off and sign on with its default
                                    // on gives "Encrypt0Sign", which the load side reads back as
                                    // the same four states. With neither flag, "ReadOnly" marks
                                    // crypto as on.
                                    if (mEnCrypt) { crAlg += "Encrypt"; if (!mEnCryptDefault) crAlg += "0"; }
                                    if (mSign) { crAlg += "Sign"; if (!mSignDefault) crAlg += "0"; }
                                    if (crAlg.Length == 0) crAlg = "ReadOnly";

                                    CreateContactWithCert(
                                        form.OBSH_FromName.Text, form.OBSH_FromEmail.Text, ccert);
                                }
                            }

                            // The values are written into the elements of the document loaded
                            // above, so other content of mailbox.xml stays as it was.
                            foreach (XElement mailbox in globalItems)
                            {
                                try
                                {
                                    mailbox.Element("MailBoxName").Value = form.OBSH_MailBoxName.Text;
                                    mailbox.Element("FromName").Value = form.OBSH_FromName.Text;
                                    mailbox.Element("FromEmail").Value = form.OBSH_FromEmail.Text;
                                    mailbox.Element("FromOrg").Value = form.OBSH_FromOrg.Text;
                                    mailbox.Element("ReplyName").Value = form.OBSH_ReplyName.Text;
                                    mailbox.Element("ReplyEmail").Value = form.OBSH_ReplyEmail.Text;
                                    mailbox.Element("ReciveDateTime").Value = form.ReciveDateTime.Text;
                                    mailbox.Element("Offline_Mode").Value = OfflineMode;
                                    mailbox.Element("EmptyDeleted").Value = EmptyDeleted;
                                    mailbox.Element("InformNews").Value = InformNews;
                                    mailbox.Element("CryptoAlg").Value = crAlg;
                                }
                                catch
                                {
                                    // If any element is missing, the whole document is replaced by
                                    // a new one holding only these fields and their explanatory
                                    // comments, so the save below still writes a complete file.
                                    try
                                    {
                                        xmailbox = new XDocument(new XElement("mailbox",
                                            new XElement("global", 
                                                new XComment("Название почтового ящика"), 
                                                    new XElement("MailBoxName", form.OBSH_MailBoxName.Text), 
                                                new XComment("Имя пользователя"), 
                                                    new XElement("FromName", form.OBSH_FromName.Text), 
                                                new XComment("Адрес электронной почты"), 
                                                    new XElement("FromEmail", form.OBSH_FromEmail.Text), 
                                                new XComment("Название организации пользователя"), 
                                                    new XElement("FromOrg", form.OBSH_FromOrg.Text), 
                                                new XComment("Имя пользователя для ответа в обратном адресе"), 
                                                    new XElement("ReplyName", form.OBSH_ReplyName.Text), 
                                                new XComment("Обратный адрес для ответа"), 
                                                    new XElement("ReplyEmail", form.OBSH_ReplyEmail.Text), 
                                                new XComment("Период начала получения сообщений с сервера"), 
                                                    new XElement("ReciveDateTime", form.ReciveDateTime.Text), 
                                                new XComment("Режим отложенной доставки (не доставлять автоматически)"), 
                                                    new XElement("Offline_Mode", OfflineMode), 
                                                new XComment("Очищать папку с уделёнными письмами при входе"), 
                                                    new XElement("EmptyDeleted", EmptyDeleted), 
                                                new XComment("Уведомлять о новых письмах анимацией на рабочем столе"), 
                                                    new XElement("InformNews", InformNews), 
                                                new XComment("Криптозащита электронной почты"), 
                                                    new XElement("CryptoAlg", crAlg)
                                                )));
                                    }
                                    catch { }
                                }
                            }

                            // A failed save is passed on to the outer catch, so nothing further
                            // is written.
                            while (true)
                            {
                                try
                                {
                                    xmailbox.Save(boxPath + "mailbox.xml");
                                    break;
                                }
                                catch { throw; }
                            }

                            // mailboxes.xml lists all boxes; entries accepted by mailboxFilter,
                            // which holds the original box name, get the new display name and
                            // address.
                            string titleboxfile = App.MailFolderPath + "mailboxes.xml";
                            XDocument xboxes;
                            if (App.SafeFileExists(titleboxfile))
                            {
                                xboxes = XDocument.Load(titleboxfile);
                                var dboxes =
                                    from dbox in
                                      xboxes.Elements("mailboxes").Elements("mailbox")
                                    where mailboxFilter.IsMatch(dbox)
                                    select dbox;
                                foreach (XElement dbox in dboxes)
                                {
                                    dbox.Element("mbName").Value = form.OBSH_MailBoxName.Text;
                                    dbox.Element("mbMailAddress").Value = form.OBSH_FromEmail.Text;
                                }
                            }
                            else
                            {
                                // With no list file, a new one is made holding only this box,
                                // named after its address and shown expanded.
                                xboxes = new XDocument(new XElement("mailboxes",
                                    new XElement("mailbox", 
                                        new XComment("Название почтового ящика"), 
                                            new XElement("mbName", "Почта «" + form.OBSH_FromEmail.Text + "»"), 
                                        new XComment("Адрес электронной почты"), 
                                            new XElement("mbMailAddress", form.OBSH_FromEmail.Text), 
                                        new XComment("Показать почтовые папки"), 
                                            new XElement("mbExpand", "true")
                                        )));
                            }

                            // As with mailbox.xml, a failed save goes to the outer catch and the
                            // transport settings below are not written.
                            while (true)
                            {
                                try
                                {
                                    xboxes.Save(titleboxfile);
                                    break;
                                }
                                catch
                                {
                                    throw;
                                }
                            }

                            // When transport changes are locked, mailresource.xml is left
                            // untouched.
                            if (!App.LockTranspChange)
                            {
                                string SMTPAuth = App.AuthToString(
                                    (form.SMTPAuth.IsChecked == true), 
                                    (form.AuthPlain.IsChecked == true),
                                    (form.AuthLogin.IsChecked == true),
                                    (form.AuthCramMD5.IsChecked == true),
                                    (form.AuthDigestMD5.IsChecked == true));

                                string pasw = form.Password.Password.ToString();
                                string username = form.User.Text;
                                string epasw = App.EncodeString(pasw);
                                // The type is taken from the Tag of the selected item; with no
                                // selection the null-conditional gives null for socket.
                                string socket = ((RibbonComboBoxItem)form.resType.SelectedItem)?.Tag.ToString();

                                if (socket == "2") socket = "4";

                                // resurses is empty when mailresource.xml did not exist at load
                                // time; then no type is selected and nothing is saved. xresurs is
                                // saved once for each resource.
                                foreach (XElement resur in resurses)
                                {
                                    resur.Element("tip").Value = socket;
                                    resur.Element("user").Value = username;
                                    resur.Element("pasw").Value = epasw;
                                    resur.Element("usersmtp").Value = form.User.Text;
                                    resur.Element("paswsmtp").Value = epasw;
                                    string A = "";
                                    // adr holds the TCP address for type "4" and the SMTP server
                                    // for type "5"; for other types it is cleared, and adrpop3 is
                                    // filled only for type "5".
                                    if (socket == "4") A = form.TCP_Address.Text;
                                    if (socket == "5") A = form.SMTPServer.Text;
                                    resur.Element("adr").Value = A;
                                    A = "";
                                    if (socket == "5") A = form.POPServer.Text;
                                    resur.Element("adrpop3").Value = A;

                                    // Type "5" uses 1 in the two name positions of cfg, "0" for
                                    // the ports of other types and "0" for the times field, while
                                    // other types get the fixed times value.
                                    string lMyName = "0";
                                    if (socket == "5") lMyName = "1";

                                    string retryTime = form.cmmTryTime.Text;//Время повтора
                                    string retryCount = form.cmmTryCount.Text;//Кол-во попыток

                                    string lh = "0";
                                    if (socket == "4") lh = form.TCP_Port.Text;
                                    if (socket == "5") lh = form.SMTPPort.Text;
                                    string lg = "0";
                                    if (socket == "5") lg = form.POPPort.Text;
                                    string lTimes = "1111111111";
                                    if (socket == "5") lTimes = "0";

                                    // An empty RAS name leaves the stored one in place.
                                    if (form.rasName.Text.Length > 0) resur.Element("nras").Value = form.rasName.Text; //RAS-подключение
                                    string dial = "0";//Автоподключение
                                    if (form.rasIs.IsChecked == true) dial = "1";

                                    string disconnect = "0"; //Разрывать соединение
                                    if (form.rasBreak.IsChecked == true) disconnect = "1";

                                    string mCopy = "0"; //Копировать сообщения на почтовый сервер
                                    if (form.MailCopyServer.IsChecked == true)
                                    {
                                        // An empty or non-numeric day count becomes -1, which load
                                        // shows as copying on with an empty day box.
                                        mCopy = App.StrToInt(form.MailCopyServer_Panel_Days.Text, -1).ToString();
                                    }

                                    // For type "5" with retry "30", count "3", no dialling, SMTP
                                    // port "25", POP port "110" and copying off, this gives
                                    // "0,5,1,30,3,0,1,0,0,25,110," then the auth string, then
                                    // ",0,0".
                                    resur.Element("cfg").Value = "0," + socket + "," + lMyName + "," + retryTime + "," + retryCount + ",0," + lMyName + "," + dial + "," + disconnect + "," + lh + "," + lg + "," + SMTPAuth+"," + lTimes + "," + mCopy;

                                    A = "";
                                    if (socket != "5") A = "10,=>,username,=>,password,GE =>,#zsd,mail,";
                                    resur.Element("scen").Value = A;

                                    int lModemNabor = 0;
                                    if ((form.Modem_Nabor).SelectedIndex > 0) lModemNabor = ((form.Modem_Nabor).SelectedIndex);

                                    string lPort = "";

                                    string strse = "";
                                    if (socket != "4" && socket != "5")
                                    {
                                        lPort = "0,6,1,1,0,0,3,1";
                                        strse = "3," + lModemNabor +  ",60,1,$ATZ";
                                    }
                                    resur.Element("port").Value = lPort;
                                    resur.Element("mod").Value = strse;
                                    lPort = "1,256,60,1024,1,1,0,0,0";
                                    if (socket == "4") lPort = "1,0,60,0,1,1,0,0,0";
                                    if (socket == "5") lPort = "";
                                    // zmod has one value for type "4", none for type "5", and
                                    // another for the remaining types.
                                    resur.Element("zmod").Value = lPort;

                                    A = "";
                                    // For types other than "5" the script stores the user name and
                                    // the encoded password; type "5" stores an empty script.
                                    if (socket != "5") A = "10,=>," + form.User.Text + ",=>," + epasw + ",GE =>,#zsd,mail,";
                                    resur.Element("scen").Value = A;

                                    lModemNabor = 0;
                                    if ((form.Modem_Nabor).SelectedIndex > 0) lModemNabor = ((form.Modem_Nabor).SelectedIndex);

                                    lPort = "";
                                    // The port text "COM3" becomes 3 and is stored as 2, which the
                                    // load side turns back into "COM3".
                                    int lCom = App.StrToInt((form.Modem_Port).Text.ToLower().Replace("com", ""));
                                    if (lCom > 0) lCom -= 1;
                                    // With no speed selected, index 6 is stored.
                                    int lSkor = 6;
                                    if ((form.Modem_Skor).SelectedIndex >= 0) lSkor = (form.Modem_Skor).SelectedIndex;

                                    strse = "";
                                    // Only types other than "4" and "5" get port and dialling
                                    // values; for those two, both are written empty.
                                    if (socket != "4" && socket != "5")
                                    {
                                        lPort = lCom.ToString() + "," + lSkor.ToString() + ",1,0,0,3,1,1";
                                        strse = "3," + lModemNabor +  ",60,1,$ATZ";
                                    }
                                    resur.Element("port").Value = lPort;
                                    resur.Element("mod").Value = strse;
                                    A = "";
                                    if (socket == "0") A = form.Modem_Phone.Text;
                                    try
                                    {
                                        resur.Element("tel").Value = form.Modem_Phone.Text;
                                    }
                                    catch (Exception ex)
                                    {
                                        if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1352:   " + ex.Message);
                                    }
                                    // Saving inside the loop writes the whole resource document
                                    // after each resource is updated.
                                    xresurs.Save(resurs_xml);
                                }
                            }

                            {
                                // Clearing the last file path and the cached folder list makes the
                                // reload treat the folder as new, and isMailListLoading is raised
                                // around the reload and lowered even when it throws.
                                if (folderName.Length == 0) folderName = "inbox";
                                LastXMLFilePath = "";
                                oldMailsInFolder = null;
                                isMailListLoading = true;
                                try
                                {
                                    // The folder is reopened under the final address, so a renamed
                                    // box shows its mail at once.
                                    SetMailFolderWithFullUpdate(form.OBSH_FromEmail.Text, folderName);
                                }
                                catch (Exception ex)
                                {
                                    if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1353:   " + ex.Message);
                                }
                                isMailListLoading = false;
                            }
                        }

                        try
                        {
                            // The dialog has already returned here; closing it again can throw,
                            // which is only logged.
                            form.Close();
                        }
                        catch (Exception ex)
                        {
                            if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1354:   " + ex.Message);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1355:   " + ex.Message);
            }

            // Runs after a normal end or a caught exception, so the window's crypto state follows
            // whatever was saved; a locked-tab return skips it.
            UpdateCryptoEnabled();

        }

    }
}
