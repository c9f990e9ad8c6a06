/*
 * Runs one mail session for the account in sc_email. If config attribute 3 is "1", it sends each
 * letter queued in the outbox's messages.xml over SMTP, moves the sent file into the sent or
 * confirmations folder, records it in that folder's index and removes it from the outbox index. If
 * config attribute 7 is "1", it downloads unseen POP3 messages into the inbox's TM folder and
 * waits for ParseMessages to handle each one on the UI dispatcher. It tracks received UIDs in
 * listmsgrcv.sec through a BinaryFormatter limited by RcvMsgListBinder. TranspBreak and
 * wasTranspBreak stop the session early.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using System.Xml.Linq;
using System.Windows.Threading;
using System.Runtime.Serialization.Formatters.Binary;
using DP_Email;
using DP_Email.Net.SMTP.Client;
using DP_Email.Net.MIME;
using DP_Email.Net.Mail;
using DP_Email.Net.POP3.Client;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.Gauge;
using Telerik.Windows;
using System.Windows;

namespace PridaTix
{
public partial class MainForm
{

/// <summary>
/// Допустимые типы при чтении списка полученных сообщений
/// </summary>
private sealed class RcvMsgListBinder : SerializationBinder
{
    /// <summary>
    /// Builds an assembly-qualified name from the two parts and resolves it without throwing. The
    /// resolved type is returned only when it is List&lt;RcvMsgInf&gt;, RcvMsgInf or RcvMsgInf[];
    /// every other type makes deserialization fail.
    /// </summary>
    public override Type BindToType(string assemblyName, string typeName)
    {
        // With throwOnError set to false, an unknown name gives null. Null equals none of the
        // three allowed types, so an unresolvable name also ends at the throw below.
        Type type = Type.GetType(typeName + ", " + assemblyName, false);
        if ((type == typeof(List<RcvMsgInf>)) || (type == typeof(RcvMsgInf)) || (type == typeof(RcvMsgInf[])))
            return type;
        // The exception leaves formatter.Deserialize in SecureTransp, which sets strErr there. The
        // list file is then deleted, so a file holding any other type is dropped and the received
        // list starts empty.
        throw new SerializationException("Недопустимый тип: " + typeName);
    }
}

/// <summary>
/// Обработка очереди на отправку писем (SMTP транспорт) и получение писем (POP3 транспорт)
/// </summary>
public void SecureTransp()
{
    // Everything up to Finished sits inside this try. An exception not handled deeper is logged as
    // a general error, and control then falls through to the closing log lines and FadeHide.
    try
    {
        // Данные ресурса
        string PswSMTP = sc_rs.PaswSMTP;
        // Password authenticates POP3 and PswSMTP authenticates SMTP; both come from the account
        // resource sc_rs.
        string Password = sc_rs.Pasw;
        // S24 is the SMTP port as text. It decides how TLS is used: 465 connects with SSL, 587
        // upgrades with STARTTLS, and any other port stays plain.
        string S24 = App.GetAtt(KOL_SCENA_STR, sc_rs.Config);
        // S25 is the POP3 port as text; 995 makes the connection SSL from the start.
        string S25 = App.GetAtt(LEN_NOM_PORT, sc_rs.Config);
        // SSL?
        bool SSLused = S24 == "587";

        // Port_Number is a fixed label that appears only in the session header line below.
        string Port_Number = "DIO";
        // A blank line, a timestamped header with the account and a blank line open the log block.
        // The lines after Finished close it the same way.
        doTransAndLog("", true);
        doTransAndLog("++: " + DateTime.Now.ToString() + " " + sc_email + " (" + Port_Number + "_TRANSP)", true);
        doTransAndLog("", true);

        doTransAndLog("Клиент SMTP\\POP3. Начало работы.", true);

        // Папка Входящие
        string
            InBoxFolder = App.getMailFolderPath("inbox", sc_email);
        // Stays equal to InBoxFolder unless the POP3 branch runs, which switches it to the TM
        // subfolder used to stage raw downloads.
        string InBoxFolderTM = InBoxFolder;

        // Папка Исходящие - Очередь
        string
            OutBoxFolder = App.getMailFolderPath("outbox", sc_email);

        // Paths are joined by plain concatenation with no separator added here. Each folder has a
        // files subfolder holding the letter files and a messages.xml index describing them.
        string OutBoxFolderFiles = OutBoxFolder + "files\\";
        // The index has a root "folder" element with one "mail" child per letter. The letter's
        // File child names its file inside the files subfolder.
        string OutBoxXMLFile = OutBoxFolder + "messages.xml";

        // Папка Отправленные
        string
            SentBoxFolder = App.getMailFolderPath("sent", sc_email);

        // The sent folder is the default target for successfully sent letters and their index
        // entries.
        string SentBoxFolderFiles = SentBoxFolder + "files\\";
        string SentBoxFolderXMLFile = SentBoxFolder + "messages.xml";

        // Папка Подтверждения
        string
            SentBoxConfirmsFolder = App.getMailFolderPath("sentconfirms", sc_email);

        // Letters recognised as confirmations or auto-replies go to this folder instead of the
        // sent folder.
        string SentBoxConfirmsFolderXMLFile = SentBoxConfirmsFolder + "messages.xml";
        string SentBoxConfirmsFolderFiles = SentBoxConfirmsFolder + "files\\";

        // Список уже полученных писем
        string OldListRcvFilePath = InBoxFolder + "listmsgrcv.sec";
        // If the inbox has no received-UID list but the outbox has one, the outbox copy is copied
        // into the inbox, and all later reads and writes use the inbox path. The outbox copy is
        // left where it is.
        if (!App.SafeFileExists(OldListRcvFilePath))
        {
            // Старый файл отсутствует. Проверяем исходящие, возожно, он там?
            string ListMsgRcvFilePath = OutBoxFolder + "listmsgrcv.sec";
            if (App.SafeFileExists(ListMsgRcvFilePath))
            {
                // The inbox folder may not exist yet. File.Copy needs the target directory, and
                // CreateDirectory does nothing if it is already there.
                Directory.CreateDirectory(InBoxFolder);
                File.Copy(ListMsgRcvFilePath, OldListRcvFilePath);
            }
        }

        // The outbox, sent and confirmation folders and their files subfolders are all created up
        // front. The later reads, File.Move and index saves then don't fail on a missing
        // directory.
        if (!Directory.Exists(OutBoxFolder))
            Directory.CreateDirectory(OutBoxFolder);
        if (!Directory.Exists(OutBoxFolderFiles))
            Directory.CreateDirectory(OutBoxFolderFiles);

        if (!Directory.Exists(SentBoxFolder))
            Directory.CreateDirectory(SentBoxFolder);
        if (!Directory.Exists(SentBoxFolderFiles))
            Directory.CreateDirectory(SentBoxFolderFiles);

        if (!Directory.Exists(SentBoxConfirmsFolder))
            Directory.CreateDirectory(SentBoxConfirmsFolder);
        if (!Directory.Exists(SentBoxConfirmsFolderFiles))
            Directory.CreateDirectory(SentBoxConfirmsFolderFiles);

        // DIO 370
        if ((App.GetAtt(3, sc_rs.Config) == "1") && Directory.Exists(OutBoxFolderFiles) && App.SafeFileExists(OutBoxXMLFile))
        {
            // Есть отправляемые
            //-----------------------------------------------------
            // Собираем количество сообщений
            bool BoxChecked = false;
            // dm and messages keep the parsed outbox index past the loop. The send loop matches
            // entries in messages and removes each sent entry from dm before saving dm back.
            var messagesToSend = new List<string>();
            XDocument dm = null;
            IEnumerable<XElement> messages = null;
            // Runs at most twice. A successful read breaks out at once. If the read fails, the
            // index is deleted; when the files folder still has files and LoadMailList returns at
            // least one outbox letter, BoxChecked is set and the read is tried once more. Any
            // other failure logs the error and leaves nothing to send.
            while (true) // DIO260 Проверка ящика исходящих и его пересоздание в случае ошибки
            {
                // The list and document are reset on each pass, so a retry doesn't keep paths
                // collected before a failure.
                messagesToSend = new List<string>();
                dm = null;
                messages = null;
                try
                {
                    // Считываем список
                    dm = XDocument.Load(OutBoxXMLFile);
                    // Elements("folder") matches only a root element named folder. An index with
                    // any other root yields no entries, and nothing is sent.
                    messages = dm.Elements("folder").Elements("mail").Select(mail => mail);

                    // Queues only entries whose File value is non-empty and contains "m_t" in any
                    // case. For example, "M_T12" is queued, while an entry without File or with
                    // "att1" is skipped.
                    foreach (XElement mail in messages)
                    {
                        // Извлекаем из XML имя файла для отправки
                        if (mail.Element("File") == null)
                            continue;

                        string Mes_Str_File = mail.Element("File").Value;
                        // ToLower makes the "m_t" test case-insensitive. The queued path is the
                        // files subfolder plus the name exactly as written in the index.
                        if (string.IsNullOrEmpty(Mes_Str_File) || (Mes_Str_File.ToLower().IndexOf("m_t") < 0))
                            continue;
                        // Добавляем только письма
                        messagesToSend.Add((OutBoxFolderFiles + Mes_Str_File));
                    }
                    // The index was read to the end, so the retry loop is left with dm and
                    // messages set.
                    break;
                }
                catch
                {
                    // Список не прочитан - отправка не выполняется
                    messages = null;
                    try
                    {
                        // The unreadable index is deleted before recovery is decided, so the retry
                        // reads whatever index exists afterwards.
                        App.DeleteFile(OutBoxXMLFile);
                        if (!BoxChecked)
                        { // DIO 260
                            // Ящик испорчен, создаём новый
                            // Проверяем веть ли такие файлы
                            string[] files = Directory.GetFiles(OutBoxFolderFiles);
                            // GetFiles returns an empty array for an empty folder, and that path
                            // skips the retry and logs the read error.
                            if ((files != null) && (files.Count() > 0))
                            {
                                // Loads the outbox letter list through Mail.LoadMailList. Finding
                                // at least one letter is the only case that allows the second
                                // read.
                                ObservableCollection<Mail> SMails = Mail.LoadMailList(OutBoxFolder, sc_email, "outbox", "outbox", true, true, false);
                                if ((SMails != null) && (SMails.Count > 0))
                                { // Есть запись письма. Пробуем не создавать
                                    BoxChecked = true;
                                    continue;
                                }
                            }
                        }
                        // Logged only when no retry follows, that is, on a first failure without
                        // recoverable letters or on the second failure.
                        doTransAndLog("- Ошибка чтения файла: " + OutBoxXMLFile, true);
                    }
                    catch { }
                    // Any read failure that doesn't retry ends the loop. messages stays null,
                    // which turns off sending below.
                    break;
                }
            }
            // Выполняем первичную обработку
            int filesCnt = messagesToSend.Count;
            // Both checks are needed. After a failed read, messages is null even though
            // messagesToSend may still hold paths added before the exception.
            if ((filesCnt > 0) && (messages != null))
            {
                // A gauge range of 1 shows connection progress before the real count is known.
                transpForm.ShowGauge(("Соединение с SMTP сервером"), 1);
                // smtp is created outside the try, so the BreakTransp label can call Disconnect
                // even when Connect itself failed.
                SMTP_Client smtp = new SMTP_Client();
                doTransAndLog("Клиент SMTP. Параметры проинициализированы.", true);
                try
                {
                    // SSL
                    bool SSLSession = S24 == "465";
                    // StrToInt falls back to 465 when S24 is not a number. For example, "465"
                    // connects with SSL straight away, "587" connects plain and upgrades below,
                    // and "25" stays plain.
                    smtp.Connect(sc_rs.Adress, App.StrToInt(S24, 465), SSLSession);
                    // TranspBreak is checked between protocol steps. Jumping to BreakTransp only
                    // disconnects, and unsent letters stay in the outbox folder and index for the
                    // next session.
                    if (TranspBreak) goto BreakTransp;

                    // Sends EHLO, with HELO as the fallback, passing the server address from
                    // sc_rs.
                    smtp.EhloHelo(sc_rs.Adress);
                    if (TranspBreak) goto BreakTransp;
                    // Authentication gets four tries with 3-second pauses between them, so at most
                    // about 9 seconds of waiting. After the fourth failure, sending is abandoned.
                    int attempt = 0;
                    while (true)
                    {
                        try
                        {
                            if (SSLSession)
                            { // Используется SSL?
                                // With an SSL connection, the library picks the strongest
                                // authentication method it supports for these credentials.
                                smtp.Auth(smtp.AuthGetStrongestMethod(sc_rs.UserSMTP, PswSMTP));
                            }
                            else
                            {
                                // On port 587 the session is upgraded with STARTTLS before
                                // authenticating. On other plain ports, an authentication failure
                                // is swallowed and the session goes on to send without it.
                                if (SSLused)
                                {
                                    smtp.StartTLS();
                                    if (TranspBreak) goto BreakTransp;
                                    smtp.Authenticate(sc_rs.UserSMTP, PswSMTP);
                                }
                                else
                                    try
                                    {
                                        smtp.Authenticate(sc_rs.UserSMTP, PswSMTP);
                                    }
                                    catch { }
                            }
                            // Reached once authentication succeeded or its failure was ignored,
                            // and it leaves the retry loop.
                            break;
                        }
                        catch (Exception e)
                        {
                            attempt++;
                            if (attempt < 4)
                            {
                                Thread.Sleep(3000);
                                continue;
                            }
                            // Logged only after the fourth failed try. The goto then skips all
                            // sending and disconnects.
                            doTransAndLog("- Ошибка аутентификации на SMTP сервере: " + e.Message, true);
                            goto BreakTransp;
                        }
                    }
                    doTransAndLog("Клиент SMTP. Аутентификация выполнена.", true);
                    // MakeMsgCaption supplies the noun that goes with the count in the log line.
                    doTransAndLog(String.Format("Надо отправить {0} {1}.", filesCnt, App.MakeMsgCaption(filesCnt)), true);
                    if (TranspBreak) goto BreakTransp;
                    // The gauge range is the number of queued letters, and the needle is set to
                    // each letter's position as it is handled.
                    transpForm.ShowGauge("Отправка сообщений", filesCnt);
                    // Есть письма для отправки
                    try
                    {
                        // cnt is the 1-based position of the current letter and drives the gauge.
                        // transpCnt grows after every SendMessage attempt, accepted or not, and is
                        // the number in the final total line.
                        int cnt = 0;
                        int transpCnt = 0;
                        // Letters go out in index order, and each is handled on its own: any
                        // failure is logged by the catch below, and the loop moves on to the next
                        // letter.
                        foreach (string messageName in messagesToSend)
                        {
                            if (TranspBreak) goto BreakTransp;
                            // Отправка письма на сервер SMTP
                            cnt++;
                            // The lowercased bare file name is used twice: to find this letter's
                            // entry in the index and to build its name in the target folder.
                            string extractedName = App.ExtractFileName(messageName).ToLower();
                            try
                            {
                                // Searches the index for this letter's entry. A successful send
                                // ends the search with break right after mail.Remove(), so the
                                // lazily evaluated sequence is not walked after the change. After
                                // a failed send the search goes on, and a second entry with the
                                // same File would be sent as well.
                                foreach (XElement mail in messages)
                                {
                                    if (TranspBreak) goto BreakTransp;
                                    // An entry without a File element matches no letter.
                                    if (mail.Element("File")?.Value.ToLower() == extractedName)
                                    {
                                        string fileExt = App.ExtractFileExt(messageName);
                                        if (fileExt.Length > 1)
                                            fileExt = fileExt.Substring(1).ToLower();
                                        // Письмо с файлом включения найдено, отправляем
                                        string fPath = SentBoxFolderFiles; // DIO 6.0.9
                                        // The target defaults to the sent folder. It switches to
                                        // the confirmations folder when the name or extension
                                        // contains "_confirm"; for example, "m_t7_confirm" is
                                        // filed as a confirmation.
                                        string xPath = SentBoxFolderXMLFile; // DIO 6.0.9
                                        bool toConfirm = false;
                                        if ((App.ExtractFileExt(messageName).ToLower().IndexOf("_confirm") >= 0) ||
                                            (extractedName.IndexOf("_confirm") >= 0))
                                        { // Является подтверждением
                                            toConfirm = true;
                                            fPath = SentBoxConfirmsFolderFiles;
                                            xPath = SentBoxConfirmsFolderXMLFile;
                                        }
                                        // DIO 6.0.9 *********************************************
                                        long maxMessageSize = 10000L;
                                        // Only files under 10000 bytes are read and scanned for
                                        // auto-reply markers. If the file is missing or its size
                                        // can't be read, mSize stays 0 and the scan is still
                                        // tried.
                                        long mSize = 0L;
                                        try
                                        {
                                            if (App.SafeFileExists(messageName))
                                            {
                                                var fi = new FileInfo(messageName);
                                                mSize = fi.Length;
                                            }
                                        }
                                        catch (Exception eS)
                                        {
                                            // Size errors are reported only in debug mode and
                                            // never stop the send.
                                            if (App.DebugMode)
                                                App.DebugMsg("СОБЫТИЕ №1448:   " + eS.Message);
                                        }
                                        if (mSize < maxMessageSize)
                                        {
                                            try
                                            {
                                                // The whole file is lowercased, so the header
                                                // markers below match in any case. Any one of them
                                                // marks the letter as a confirmation even when its
                                                // name didn't.
                                                string mText = App.TextFromFile(messageName).ToLower(); // DIO 6.4.3
                                                if (mText.Length > 0)
                                                { // DIO 6.1.4 Определение подтверждения по тексту письма 
                                                    if (mText.IndexOf("x-typemail: confirm of") >= 0 ||
                                                        mText.IndexOf("auto-submitted: auto-replied") >= 0 ||
                                                        mText.IndexOf("auto-submitted: auto-generated") >= 0 ||
                                                        mText.IndexOf("returned mail: ") >= 0 ||
                                                        mText.IndexOf("x-mail-autoreply") >= 0 ||
                                                        mText.IndexOf("x-autoreply") >= 0 ||
                                                        mText.IndexOf("receipt notification mail") >= 0 ||
                                                        mText.IndexOf("multipart/report") >= 0)
                                                        toConfirm = true; // Определено чек-точно
                                                }
                                            }
                                            catch (Exception eS)
                                            {
                                                // A read failure leaves toConfirm as the name check
                                                // set it. The error is reported only in debug mode.
                                                if (App.DebugMode)
                                                    App.DebugMsg("СОБЫТИЕ №1449:   " + eS.Message);
                                            } // DIO 6.0.9 *********************************************
                                        }
                                        // DIO 6.9.3
                                        if (toConfirm)
                                        {
                                            // Setting the confirmation folders again covers
                                            // letters recognised by their text, since that check
                                            // runs after the name check that first chose fPath.
                                            fPath = SentBoxConfirmsFolderFiles;
                                            xPath = SentBoxConfirmsFolderXMLFile;
                                        }
                                        // "m_t" in the lowercased name is replaced by "mst", and
                                        // SetNumNameFile is given the target folder and that name.
                                        // For example, "m_t12" is passed on as "mst12". The result
                                        // is fixed before the send and used for both the move and
                                        // the new index entry.
                                        string newFileName = App.SetNumNameFile(fPath, extractedName.Replace("m_t", "mst"));
                                        transpForm.SetGaugeNeedle(cnt);
                                        // The file is parsed so its header and recipient lists can
                                        // be read. The parsed message is disposed after the send.
                                        Mail_Message message = App.OpenMailFile(messageName, true);
                                        string mHeader = "";
                                        try
                                        {
                                            // The header goes into the log as an indented block:
                                            // each newline gets a following space. A header that
                                            // can't be read leaves mHeader empty, and only the
                                            // plain log line is written.
                                            mHeader = message.Header.ToString(); // DIO 6.0.2
                                            if (!string.IsNullOrEmpty(mHeader))
                                                mHeader = Environment.NewLine + " " +
                                                          App.RemoveEndLineBreaks(mHeader).Replace("\n", "\n "); // DIO 6.8.3
                                        }
                                        catch
                                        {
                                        }
                                        doTransAndLog("Отправляем сообщение" + mHeader, true);
                                        // The raw file is opened for the DATA phase. It is closed
                                        // after the send and before the move below.
                                        Stream stream = File.OpenRead(messageName);
                                        
                                        // The account address is always the envelope sender,
                                        // whatever the From header of the file says.
                                        smtp.MailFrom(sc_email, -1);
                                        // DIO 6.4.8 ******************************
                                        try
                                        {
                                            // Each recipient list is added in its own try block,
                                            // and each address too, so a bad address stops neither
                                            // the addresses after it nor Cc or Bcc. The envelope
                                            // gets every To, Cc and Bcc address, while the file
                                            // sent is unchanged.
                                            if (message.To != null)
                                                foreach (Mail_t_Address to in message.To)
                                                    try { smtp.RcptTo(to.ToString()); } catch { }
                                        }
                                        catch
                                        {
                                        }
                                        try
                                        {
                                            if (message.Cc != null)
                                                foreach (Mail_t_Address cc in message.Cc)
                                                    try { smtp.RcptTo(cc.ToString()); } catch { }
                                        }
                                        catch
                                        {
                                        }
                                        try
                                        {
                                            if (message.Bcc != null)
                                                foreach (Mail_t_Address bcc in message.Bcc)
                                                    try { smtp.RcptTo(bcc.ToString()); } catch { }
                                        }
                                        catch
                                        {
                                        }
                                        // DIO 6.4.8 ******************************
                                        bool sendOk = false;
                                        // Stays empty when the send succeeds or the exception has
                                        // no message. In that case the failure log line simply
                                        // ends after the subject.
                                        string sendErrorMessage = "";
                                        try
                                        {
                                            // The raw file stream is sent as it is, headers
                                            // included, except the Bcc header, which the mail
                                            // library leaves out of what it transmits.
                                            smtp.SendMessage(stream);
                                            // sendOk becomes true only when SendMessage returns
                                            // without throwing. That alone decides whether the
                                            // letter leaves the outbox.
                                            sendOk = true;
                                        } catch (Exception e)
                                        {
                                            // DIO 6.7.8
                                            sendErrorMessage = e.Message;
                                            // Adds an explanation to known rejection texts. For
                                            // example, a server message containing "spam" becomes
                                            // the quoted original, a newline and "(письмо
                                            // отбраковано сервером как СПАМ)". The result is then
                                            // prefixed with a newline and "Ответ сервера: ".
                                            if (!string.IsNullOrEmpty(sendErrorMessage))
                                            {
                                                string addErrorMessage = "";
                                                string sErrorMessage = sendErrorMessage.ToLower();
                                                if (sErrorMessage.IndexOf("503 valid rcpt command must precede data") >= 0 ||
                                                    sErrorMessage.IndexOf("it was rejected by the recipient domain") >= 0 ||
                                                    sErrorMessage.IndexOf("spam") >= 0)
                                                    addErrorMessage = "письмо отбраковано сервером как СПАМ";
                                                if (!string.IsNullOrEmpty(addErrorMessage))
                                                    sendErrorMessage = "\"" + sendErrorMessage + "\"" + Environment.NewLine + "(" + addErrorMessage + ")";
                                                if (!string.IsNullOrEmpty(sendErrorMessage))
                                                    sendErrorMessage = Environment.NewLine + "Ответ сервера: " + sendErrorMessage;
                                            }
                                                
                                        }
                                        try
                                        {
                                            // The message is disposed and the stream closed in
                                            // separate try blocks, so a failure with one doesn't
                                            // keep the other open or stop the move.
                                            if (message != null) message.Dispose();
                                        }
                                        catch
                                        {
                                        }
                                        try
                                        {
                                            if (stream != null) stream.Close();
                                        }
                                        catch
                                        {
                                        }
                                        // Marks this letter's gauge step done whatever the
                                        // outcome.
                                        transpForm.SetGaugeReady(cnt);
                                        transpCnt++;
                                        // Only an accepted letter is moved and re-indexed. A
                                        // rejected one keeps both its file and its index entry in
                                        // the outbox and is queued again next session.
                                        if (sendOk)
                                        {
                                            // DIO 6.4.7 ***********************
                                            bool IsMoved = false;
                                            // File.Move is tried first, and the existence check
                                            // confirms the file arrived at the target.
                                            try
                                            {
                                                File.Move(messageName, fPath + newFileName);
                                                IsMoved = App.SafeFileExists(fPath + newFileName);
                                            }
                                            catch
                                            {
                                                IsMoved = false;
                                            }
                                            // If the move fails, the file is copied, and the
                                            // original is deleted only if the copy exists. If the
                                            // copy fails too, the letter stays in the outbox.
                                            if (!IsMoved)
                                            {
                                                try
                                                {
                                                    File.Copy(messageName, fPath + newFileName);
                                                }
                                                catch (Exception eS)
                                                {
                                                    if (App.DebugMode)
                                                        App.DebugMsg("СОБЫТИЕ №1450:   " + eS.Message);
                                                }
                                                if (App.SafeFileExists(fPath + newFileName))
                                                    App.WaitForDeleteFile(messageName);
                                            }
                                            // The indexes change only when the file is at the
                                            // target and gone from the outbox. Otherwise the
                                            // outbox entry stays, while any copy already made
                                            // stays in the target folder.
                                            if (App.SafeFileExists(fPath + newFileName) && !App.SafeFileExists(messageName))
                                            { // DIO 6.4.7 ***********************
                                                // Записываем в SentBox
                                                XElement mt = new XElement("mail",
                                                     new XElement("Importance", mail.Element("Importance").Value),
                                                     new XElement("Read", App.ChangeReadStatus(mail.Element("Read").Value, "true")), // DIO 6.9.0
                                                     new XElement("Attachment", mail.Element("Attachment").Value),
                                                     new XElement("From", App.FromPunicode( // DIO 6.8.9
                                                                                   App.UnprintableRemove(mail.Element("From").Value))),
                                                     new XElement("To",
                                                                  App.FromPunicode( // DIO 6.8.9
                                                                                   App.UnprintableRemove(mail.Element("To").Value))),
                                                     new XElement("Subject",
                                                                    App.UnprintableRemove(mail.Element("Subject").Value).Replace(Environment.NewLine, "")
                                                                                                                        .Replace("\r", "")
                                                                                                                        .Replace("\n", "")
                                                                                                                        .Replace(Environment.NewLine, "")),
                                                     new XElement("Message", mail.Element("Message").Value),
                                                     new XElement("Received", App.DateTimeToStr(DateTime.Now)),
                                                     new XElement("Size", mail.Element("Size").Value),
                                                     new XElement("Categories", mail.Element("Categories").Value),
                                                     new XElement("Flag", mail.Element("Flag").Value),
                                                     new XElement("Charset1", mail.Element("Charset1").Value),
                                                     new XElement("Charset2", mail.Element("Charset2").Value),
                                                     new XElement("Field1", mail.Element("Field1").Value),
                                                     new XElement("Field2", mail.Element("Field2").Value),
                                                     new XElement("File", newFileName));
                                                // One counter serves whichever save branch runs. It
                                                // is reset before the outbox save, so each file gets
                                                // its own 50 tries.
                                                XDocument ds;
                                                int saveAttempt = 0;
                                                // An existing index is loaded, the entry appended
                                                // and the file saved. A missing index is created
                                                // with this entry as its only child. A Load or
                                                // Element failure isn't retried and is logged by the
                                                // per-letter catch after the file has already moved.
                                                if (App.SafeFileExists(xPath))
                                                {
                                                    ds = XDocument.Load(xPath);
                                                    // The new entry copies the outbox fields with these
                                                    // changes: Read is set through ChangeReadStatus,
                                                    // Received is the current time, From and To are
                                                    // cleaned and converted from punycode, Subject loses
                                                    // its line breaks, and File is the new name. Every
                                                    // child read from the outbox entry must exist, or
                                                    // building the entry throws.
                                                    ds.Element("folder").Add(mt);
                                                    // These save loops retry every 100 ms. After 50
                                                    // failed tries, a file that stays locked fails
                                                    // the letter, and the catch below logs it.
                                                    while (true)
                                                    {
                                                        try
                                                        {
                                                            ds.Save(xPath);
                                                            break;
                                                        }
                                                        catch
                                                        {
                                                            if (++saveAttempt >= 50) throw;
                                                            Thread.Sleep(100);
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    // A target folder with no index yet gets a new
                                                    // document with the "folder" root, so later letters
                                                    // take the load-and-append branch.
                                                    XDocument ds2 = new XDocument(new XElement("folder", mt));
                                                    while (true)
                                                    {
                                                        try
                                                        {
                                                            ds2.Save(xPath);
                                                            break;
                                                        }
                                                        catch
                                                        {
                                                            if (++saveAttempt >= 50) throw;
                                                            Thread.Sleep(100);
                                                        }
                                                    }
                                                }
                                                // Удаляем запись из messages.xml
                                                mail.Remove();
                                                // Removing the entry from dm and saving the whole
                                                // outbox index after each letter keeps sent letters
                                                // out of the queue, even if the session is
                                                // interrupted on a later letter.
                                                saveAttempt = 0;
                                                while (true)
                                                {
                                                    try
                                                    {
                                                        // dm still holds every entry not yet removed, so
                                                        // this save rewrites the entire outbox index.
                                                        dm.Save(OutBoxXMLFile);
                                                        break;
                                                    }
                                                    catch
                                                    {
                                                        if (++saveAttempt >= 50) throw;
                                                        Thread.Sleep(100);
                                                    }
                                                }
                                                App.WaitForDeleteFile(messageName);
                                                // The mail list is refreshed on the UI thread at
                                                // idle priority. BeginInvoke only queues it, so
                                                // sending goes on at once. ShowInfoBox is switched
                                                // off during the reload and then restored to its
                                                // earlier value.
                                                this.Dispatcher.BeginInvoke(DispatcherPriority.SystemIdle,
                                                                       new Action(delegate
                                                                           {
                                                                               bool showInfoBox = App.ShowInfoBox;
                                                                               App.ShowInfoBox = false;
                                                                               ReloadMailList();
                                                                               App.ShowInfoBox = showInfoBox;
                                                                           }));
                                            } // DIO 6.3.2 ***********************
                                            // Ends the index search for this letter right after
                                            // its entry was removed from dm.
                                            break;
                                        }
                                        else
                                        {
                                            // A rejected letter is logged with its cleaned subject
                                            // and the server response built above.
                                            doTransAndLog(
                                                "- Ошибка при отправке сообщения" + Environment.NewLine +
                                                "Тема: \"" +
                                                App.UnprintableRemove(mail.Element("Subject").Value).Replace(Environment.NewLine, "")
                                                                                                    .Replace("\r", "")
                                                                                                    .Replace("\n", "")
                                                                                                    .Replace(Environment.NewLine, "") + "\"" +
                                                sendErrorMessage,
                                                true);
                                        }
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                // Catches anything else for this letter, including open, move or
                                // index failures. It logs the file name and goes on to the next
                                // queued letter.
                                doTransAndLog(
                                    "- Ошибка при отправке сообщения" + Environment.NewLine +
                                    "Файл письма: " + extractedName + Environment.NewLine +
                                    "Ошибка: " + e.Message,
                                    true
                                    );
                            }
                        }
                        // Reported only when at least one send was attempted, and it counts
                        // attempts, accepted or not.
                        if (transpCnt > 0)
                            doTransAndLog(String.Format("Всего отправлено {0} {1}.", transpCnt, App.MakeMsgCaption(transpCnt)), true);
                    }
                    catch (Exception e)
                    {
                        doTransAndLog("- Ошибка при отправке сообщения (" + e.Message + ")", true);
                    }
                }
                catch (Exception e)
                {
                    // Covers connect and EHLO failures and anything else that escaped the sending
                    // try. Control then reaches BreakTransp.
                    doTransAndLog(("- Ошибка установления соединения с SMTP сервером (" + e.Message + ")"), true);
                }
            // Reached after normal sending, after a failed connect or through a goto on break or
            // authentication failure. Disconnect errors, for example when no connection was ever
            // made, are ignored.
            BreakTransp:
                try
                {
                    smtp.Disconnect();
                }
                catch
                {
                }
            }
        }

        // An interruption skips receiving completely and jumps to the closing log lines.
        if (wasTranspBreak) goto Finished; // DIO 6.3.2

        // Дата получения писем? Получить периода DIO 380
        DateTime? checkDate = null;
        // Reads the receive period from mailbox/global/ReciveDateTime in the account's
        // mailbox.xml. Any failure, or a value that matches nothing below, leaves checkDate null,
        // and then no date filter is applied.
        try
        {
            string boxFile = App.MailFolderPath + sc_email + "\\" + "mailbox.xml";
            if (App.SafeFileExists(boxFile))
            {
                XElement g = XDocument.Load(boxFile).Elements("mailbox").Elements("global").Select(c => c).FirstOrDefault();
                if ((g != null) &&
                    (g.Element("ReciveDateTime") != null) &&
                    (g.Element("ReciveDateTime").Value != null) &&
                    !string.IsNullOrEmpty(g.Element("ReciveDateTime").Value))
                {
                    // Разбор значения

                    string sRD = g.Element("ReciveDateTime").Value.ToLower();
                    // A dash after the first character makes the value an explicit date, parsed by
                    // StrToDateTime with its original case. Otherwise English or Russian keywords
                    // are matched in this order: day, week, month, year.
                    if (sRD.IndexOf("-") > 0)
                        checkDate = App.StrToDateTime(g.Element("ReciveDateTime").Value);
                    else
                    {
                        // The result is relative to today, for example yesterday for "day", seven
                        // days back for "2 weeks" and one month back for "month". "day" is checked
                        // first, so a value containing both a day word and a week word counts as a
                        // day.
                        if ((sRD.IndexOf("day") >= 0) || (sRD.IndexOf("день") >= 0) || (sRD.IndexOf("дн") >= 0))
                            checkDate = DateTime.Today.AddDays(-1);
                        else
                        {
                            if ((sRD.IndexOf("week") >= 0) || (sRD.IndexOf("недел") >= 0))
                                checkDate = DateTime.Today.AddDays(-7);
                            else
                            {
                                if ((sRD.IndexOf("month") >= 0) || (sRD.IndexOf("месяц") >= 0))
                                    checkDate = DateTime.Today.AddMonths(-1);
                                else
                                {
                                    if ((sRD.IndexOf("year") >= 0) || (sRD.IndexOf("год") >= 0) || (sRD.IndexOf("лет") >= 0))
                                        checkDate = DateTime.Today.AddYears(-1);
                                }
                            }
                        }
                    }
                }
            }
        }
        catch
        {
        }
        // Receiving runs only when config attribute 7 is "1", independently of whether sending
        // ran.
        if (App.GetAtt(7, sc_rs.Config) == "1")
        {
            // POP3
            transpForm.ShowGauge(("Соединение с POP3 сервером"), 1);

            if (!Directory.Exists(InBoxFolder))
                Directory.CreateDirectory(InBoxFolder);

            // Raw downloads are written to the TM subfolder of the inbox. ParseMessages is given
            // both the inbox and this folder.
            InBoxFolderTM = InBoxFolder + "TM\\"; // DIO 6.9.8
            if (!Directory.Exists(InBoxFolderTM))
                Directory.CreateDirectory(InBoxFolderTM);
            // pop3 is created outside the try, so the DisconnectPop3 label can always call
            // Disconnect.
            POP3_Client pop3 = new POP3_Client();
            doTransAndLog("Клиент POP3. Параметры проинициализированы.", true);
            try
            {
                //SSL
                bool SSLSession = S25 == "995";
                // StrToInt falls back to 995 when S25 is not a number, and only "995" turns on SSL
                // from the start.
                pop3.Connect(sc_rs.AdrPop3, App.StrToInt(S25, 995), SSLSession);
                doTransAndLog("Клиент POP3. Соединение установлено.", true);
                // An interruption during connect skips authentication and goes straight to
                // Disconnect.
                if (wasTranspBreak) goto DisconnectPop3;

                // Authentication gets two tries with one 3-second pause. The second failure is
                // logged and the session disconnects without reading messages.
                int connectErr = 0;
                while (true)
                {
                    try
                    {
                        pop3.Authenticate(sc_rs.User, Password, true);
                        break;
                    }
                    catch (Exception e)
                    {
                        connectErr++;
                        if (connectErr < 2)
                        {
                            if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1401:   " + e.Message);
                            Thread.Sleep(3000);
                            continue;
                        }
                        doTransAndLog("- Ошибка аутентификации на POP3 сервере: " + e.Message, true);
                        goto DisconnectPop3;
                    }
                }
                doTransAndLog("Клиент POP3. Аутентификация выполнена.", true);
                if (wasTranspBreak) goto DisconnectPop3;
                // DIO 360 Обработка Дата получения и Удалить с сервера после чтения
                int processedCnt = 0;
                // processedCnt counts messages that completed the loop body, including ones
                // already received, but not date-skipped or failed ones. parseCnt triggers parsing
                // once it reaches 1, which happens after every saved message.
                int parseCnt = 0;
                try
                {
                    // StrToInt falls back to -1 when attribute 14 is not a number. The value
                    // controls retention: -1 never deletes from the server and skips pruning, 0
                    // deletes every processed message, and a positive N deletes a message once its
                    // local receive record is more than N whole days old. Any other negative value
                    // deletes nothing but still prunes.
                    int rcvCntLastDays = App.StrToInt(App.GetAtt(14, sc_rs.Config), -1);
                    // DIO 380
                    bool RCVD_DIO_DaleAfterRead = (rcvCntLastDays != 0);
                    // For example, with a value of 3, rcvCntLastDays != 0 keeps the
                    // delete-after-read branch off, and this flag is false. Old messages are then
                    // removed through the day count in the UID loop.
                    bool RCVD_DIO_IgnoreLastDays = rcvCntLastDays == -1;
                    doTransAndLog("Чтение списка сообщений...", true);
                    List<RcvMsgInf> rcvMsgList = new List<RcvMsgInf>();
                    // The same formatter reads and writes the received list. The binder only
                    // limits which types reading may create.
                    BinaryFormatter formatter = new BinaryFormatter();
                    formatter.Binder = new RcvMsgListBinder();

                    // strErr marks a list file that couldn't be deserialized. Such a file is
                    // deleted and the list stays empty, so every message on the server is treated
                    // as not yet received unless the date filter skips it.
                    bool strErr = false;
                    if (App.SafeFileExists(OldListRcvFilePath))
                    {
                        try
                        {
                            // If the file can't be opened, the error is swallowed, the list stays
                            // empty and the file is not deleted.
                            FileStream fs = File.OpenRead(OldListRcvFilePath);
                            {
                                try
                                {
                                    rcvMsgList = (List<RcvMsgInf>)formatter.Deserialize(fs);
                                }
                                catch
                                {
                                    strErr = true;
                                }
                                fs.Close();
                            }
                        }
                        catch { }
                        if (strErr)
                            App.WaitForDeleteFile(OldListRcvFilePath);
                    }
                    // Counts every message the server lists, including ones received before and
                    // ones the date filter will skip.
                    int rcvCnt = pop3.Messages.Count;
                    doTransAndLog(String.Format("Всего на сервере {0} {1}.", rcvCnt, App.MakeMsgCaption(rcvCnt)), true);

                    int rcvSaveCount = 0;
                    if (rcvCnt > 0)
                    {
                        // The folder was created just above, so this branch is taken only if that
                        // creation did not leave a folder.
                        if (Directory.Exists(InBoxFolderTM))
                        {
                            // cnt is the gauge position over all server messages. file holds the
                            // path being written, so any catch can delete a partly written
                            // message.
                            int cnt = 0;
                            string file = "";
                            
                            try
                            {
                                transpForm.ShowGauge("Доставка сообщений", rcvCnt);
                                // 380 Актуализация списка полученных сообщений
                            IterAct38:
                                if (!RCVD_DIO_IgnoreLastDays)
                                {
                                    // Pruning drops saved UIDs the server no longer lists. After
                                    // each removal the goto restarts the whole scan, because the
                                    // foreach can't go on over a list it changed. For example,
                                    // three saved UIDs with two gone from the server take three
                                    // passes.
                                    bool oldExists = false;
                                    if (rcvMsgList.Count > 0)
                                        doTransAndLog("Актуализация списка сообщений.", true);
                                    foreach (RcvMsgInf inf in rcvMsgList)
                                    {
                                        bool exists = false;
                                        foreach (POP3_ClientMessage msg in pop3.Messages)
                                        {
                                            if (inf.msgID == msg.UID)
                                            {
                                                exists = true;
                                                break;
                                            }
                                        }
                                        if (oldExists)
                                            break;
                                        if (!exists)
                                        {
                                            rcvMsgList.Remove(inf);
                                            goto IterAct38;
                                        }
                                    }
                                    // An empty list after pruning also removes the file, and the
                                    // list saved at the end stays empty unless new messages
                                    // arrive.
                                    if (rcvMsgList.Count() == 0)
                                    {
                                        App.WaitForDeleteFile(OldListRcvFilePath);
                                        rcvMsgList = new List<RcvMsgInf>();
                                    }
                                }
                                // msearch makes "Поиск новых сообщений..." appear once per run of
                                // skipped messages. It is reset each time a new message is saved.
                                bool msearch = false;

                                string sh = "";

                                // Messages are handled in server order, and each one's errors are
                                // caught separately, so one bad message doesn't stop the rest.
                                foreach (POP3_ClientMessage msg in pop3.Messages)
                                {
                                    file = "";
                                    // An interruption jumps to the list save, so UIDs received so
                                    // far are still written to the file.
                                    if (wasTranspBreak) goto BreakTransp;

                                    cnt++;
                                    try
                                    {
                                        transpForm.SetGaugeNeedle(cnt);
                                        // DIO 360 Дата получения письма ------------------
                                        if (checkDate.HasValue && (checkDate.HasValue))
                                        {
                                            // A letter whose Date cannot be read counts as new.
                                            DateTime tD = DateTime.Now;
                                            // The header is parsed only to read the Date field.
                                            try { tD = Mail_Message.ParseFromByte(msg.HeaderToByte()).Date; } catch { }
                                            // Only calendar dates are compared. For example, with
                                            // checkDate set to yesterday, a letter dated two days
                                            // ago is skipped: it is not counted, not saved and
                                            // never marked for deletion.
                                            if (tD.Date < checkDate.Value.Date)
                                            {
                                                if (!msearch)
                                                {
                                                    msearch = true;
                                                    doTransAndLog("Поиск новых сообщений...", true);
                                                }
                                                continue;
                                            }
                                        }
                                        // DIO 360 ---------------------------------------
                                        // 380 Проверяем сообщение на получение
                                        bool notRecv = true; // DIO 370
                                        // Linear search of the saved UIDs. A match means the
                                        // message was already received, and it is checked only
                                        // against the retention period.
                                        foreach (RcvMsgInf inf in rcvMsgList)
                                        {
                                            if (inf.msgID == msg.UID)
                                            {
                                                notRecv = false;
                                                if (RCVD_DIO_IgnoreLastDays || (rcvCntLastDays <= 0))
                                                    break;
                                                DateTime timeNow = DateTime.Now;
                                                // Days counts whole days since the local receive
                                                // time. With N = 3, a record 3 days 20 hours old
                                                // gives 3 and is kept, while one 4 days old gives 4
                                                // and is marked for deletion.
                                                if (timeNow.Subtract(inf.msgReceived).Days <= rcvCntLastDays)
                                                    break;
                                                msg.MarkForDeletion();
                                                break;
                                            }
                                        }
                                        if (notRecv && (msg != null))
                                        {
                                            msearch = false; // DIO 370
                                            rcvSaveCount++;
                                            // file is set before anything is written, so every
                                            // catch below can delete a partial file through it.
                                            file = InBoxFolderTM + App.SetNumExt(InBoxFolderTM, "MNPPDU");
                                            try // DIO 6.2.6
                                            {
                                                // If the header can't be read, the message is
                                                // skipped before any file exists. Its UID isn't
                                                // recorded, so it is tried again next session, while
                                                // rcvSaveCount has already counted it in the log
                                                // numbering.
                                                sh = msg.HeaderToString();
                                                sh = App.RemoveEndLineBreaks(sh).Replace("\n", "\n "); // DIO 6.8.3
                                            }
                                            catch (Exception eR)
                                            {
                                                doTransAndLog(
                                                    "Ошибка 1 при получении сообщения N " + rcvSaveCount.ToString() + " (" + eR.Message + ")", true);
                                                continue;
                                            }
                                            doTransAndLog(String.Format("Получаем сообщение N {0}{1} {2}", rcvSaveCount, Environment.NewLine, sh), true);
                                            // CreateNew throws if a file with that name already
                                            // exists. The per-message catch below handles that.
                                            FileStream fs = new FileStream(file, FileMode.CreateNew);
                                            // The whole message is buffered in memory, with the
                                            // declared size as the initial capacity. It is rewound
                                            // and then copied to the file in 4000-byte chunks.
                                            Stream ms = new MemoryStream(msg.Size);
                                            try
                                            {
                                                msg.MessageToStream(ms);
                                                ms.Position = 0;
                                                DP_Email.Net.Net_Utils.StreamCopy(ms, fs, 4000);
                                            }
                                            catch (Exception e1)
                                            {
                                                // On a download or write failure, both streams are
                                                // released, the partial file is deleted and the UID
                                                // is not recorded, so the message is downloaded
                                                // again next session.
                                                try
                                                {
                                                    if (ms != null)
                                                        ms.Dispose();
                                                }
                                                catch
                                                {
                                                }
                                                try
                                                {
                                                    if (fs != null)
                                                        fs.Dispose();
                                                }
                                                catch
                                                {
                                                }
                                                if (!String.IsNullOrEmpty(file))
                                                {
                                                    App.WaitForDeleteFile(file);
                                                    file = "";
                                                }
                                                doTransAndLog(
                                                    "Ошибка 2 при получении сообщения N " + rcvSaveCount.ToString() + " (" + e1.Message + ")", true);
                                                continue;
                                            }
                                            ms.Dispose();
                                            fs.Dispose();
                                            transpForm.SetGaugeReady(cnt);
                                            // 380 Список полученных сообщений
                                            RcvMsgInf inf;
                                            // RcvMsgInf is a struct, so filling the fields of the
                                            // unassigned local is valid. The local receive time is
                                            // what the retention check compares later.
                                            inf.msgID = msg.UID;
                                            inf.msgReceived = DateTime.Now;
                                            rcvMsgList.Add(inf);
                                            doTransAndLog(("Получено сообщение N " + rcvSaveCount.ToString()), true);
                                            parseCnt++;
                                            // parseCnt is incremented just before this test, so
                                            // the test always passes and each saved message is
                                            // parsed before the next one is downloaded.
                                            if (parseCnt >= 1) // DIO 370
                                            {
                                                parseCnt = 0;
                                                // The flag is set before the parse is queued and
                                                // cleared by the queued delegate. The do-while below
                                                // spins on this thread until then, which relies on
                                                // SecureTransp running on a thread other than the
                                                // dispatcher's.
                                                isParsingMessages = true; // DIO 370
                                                countParsedMessages = -1;
                                                this.Dispatcher.BeginInvoke(DispatcherPriority.SystemIdle,
                                                               new Action(delegate
                                                                   {
                                                                       bool showInfoBox = App.ShowInfoBox;
                                                                       App.ShowInfoBox = false;
                                                                       // ParseMessages gets the account, the inbox and the
                                                                       // TM folder. The list is reloaded only when it
                                                                       // reports more than zero.
                                                                       if (ParseMessages(sc_email, InBoxFolder, InBoxFolderTM, "", true, true) > 0)
                                                                           ReloadMailList();
                                                                       App.ShowInfoBox = showInfoBox;
                                                                       isParsingMessages = false; // DIO 370
                                                                   }));

                                                // App.InformHide is called before the wait starts.
                                                App.InformHide(); // DIO 370 Скрываем другие информационные окна
                                                // 370
                                                do
                                                {
                                                    // An interruption leaves the wait early and jumps to
                                                    // the list save. The parse already queued can still
                                                    // run afterwards on the UI thread.
                                                    if (wasTranspBreak) goto BreakTransp;
                                                }
                                                while (isParsingMessages);
                                            }
                                        }
                                        else
                                        {
                                            // Already received messages only trigger the one-time
                                            // search message. They are still counted as processed
                                            // below.
                                            if (!msearch)
                                            {
                                                msearch = true;
                                                doTransAndLog("Поиск новых сообщений...", true);
                                            }
                                        }
                                        // DIO 360 Удалять с сервера
                                        if (!RCVD_DIO_DaleAfterRead && !RCVD_DIO_IgnoreLastDays)
                                        {
                                            // With retention 0, every processed message is marked,
                                            // whether it is new or already received. Under POP3,
                                            // marked messages are removed only when the session
                                            // ends with QUIT.
                                            try
                                            {
                                                if (msg != null)
                                                    msg.MarkForDeletion();
                                            }
                                            catch (Exception)
                                            {
                                            }
                                        }
                                        processedCnt++;
                                    }
                                    catch (Exception e)
                                    {
                                        // Deletes any partial file and logs the error with the
                                        // current save counter. The loop then goes on with the
                                        // next server message.
                                        if (!String.IsNullOrEmpty(file))
                                        {
                                            App.WaitForDeleteFile(file);
                                            file = "";
                                        }
                                        doTransAndLog(
                                            "Ошибка 3 при получении сообщения N " + rcvSaveCount.ToString() + " (" + e.Message + ")", true);
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                // Catches failures outside a single message, such as while pruning
                                // or enumerating. It ends the download loop, but the list is still
                                // saved at BreakTransp.
                                if (!String.IsNullOrEmpty(file))
                                {
                                    App.WaitForDeleteFile(file);
                                    file = "";
                                }
                                doTransAndLog(
                                    "Ошибка 4 при получении сообщения N " + rcvSaveCount.ToString() + " (" + e.Message + ")", true);
                            }
                        }
                        else
                        {
                            doTransAndLog(("- Нет доступа к локальной папке (" + InBoxFolderTM + ")"), true);
                        }
                    }
                    // The summary appears only if at least one message completed the loop. "Нет
                    // новых сообщений." means every processed message had been received before.
                    if (processedCnt > 0)
                    {
                        if (rcvSaveCount > 0)
                            doTransAndLog(String.Format("Всего получено {0} {1}.", rcvSaveCount, App.MakeMsgCaption(rcvSaveCount)), true);
                        else doTransAndLog("Нет новых сообщений.", true);
                    }
                // Reached after the loop or through an interruption goto. The received list is
                // always written back here.
                BreakTransp:
                    // 380
                    bool saveFailed = false;
                    try
                    {
                        // The old file is deleted first, and a new one is written only when the
                        // list has entries. If saving fails, the file is deleted, so a partial
                        // write is never read back, at the cost of treating every message as new
                        // next time.
                        App.WaitForDeleteFile(OldListRcvFilePath);
                        if ((rcvMsgList != null) && (rcvMsgList.Count > 0))
                        {
                            FileStream fs = File.OpenWrite(OldListRcvFilePath);
                            {
                                formatter.Serialize(fs, rcvMsgList);
                                fs.Close();
                            }
                        }

                    }
                    catch
                    {
                        saveFailed = true;
                    }
                    if (saveFailed)
                        App.WaitForDeleteFile(OldListRcvFilePath);
                    // 380
                }
                catch (Exception e)
                {
                    // Catches failures in the receiving steps that weren't handled deeper, for
                    // example while counting server messages.
                    doTransAndLog(("- Ошибка при получении сообщений (" + e.Message + ")"), true);
                }
            }
            catch (Exception e)
            {
                // Connect failures land here, before any message was read.
                doTransAndLog(("- Ошибка установления соединения с POP3 сервером (" + e.Message + ")"), true);
            }
        // Reached after normal receiving, after an authentication failure or after an early
        // interruption. Disconnect errors are ignored.
        DisconnectPop3:
            try
            {
                pop3.Disconnect();
            }
            catch
            {
            }
        }
    }
    catch (Exception e)
    {
        // The last catch for anything that escaped the sending and receiving blocks, including
        // folder setup and file copy errors.
        doTransAndLog(("- Ошибка (" + e.Message + ")"), true);
    }

// The common exit: it is reached after the whole try or from the interruption jump after sending.
// It logs the interruption if there was one, hides the transport form, writes the END_SEANS marker
// and closes the log block.
Finished:
    if (wasTranspBreak)
        doTransAndLog("- прервано пользователем", true);
    transpForm.FadeHide(true);
    doTransAndLog("END_SEANS", true);
    doTransAndLog("", true);
    doTransAndLog("--: " + DateTime.Now.ToString() + " " + sc_email, true);
    doTransAndLog("", true);
}

}

}
