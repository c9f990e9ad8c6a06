/*
 * Builds outgoing mail as MIME files on disk and records each one as a <mail> entry in a folder's
 * XML index shaped like the sample below, optionally signing and/or encrypting the file first. The
 * public CreateEmail overloads all funnel into the full overload. Two of them first call
 * UpdateCrypto, which reads the sender mailbox's mailbox.xml and sets the static crypto flags they
 * then pass on. The full overload normalizes recipients and checks crypto preconditions through
 * App.mainform. It then has Create_Message assemble the Mail_Message, writes it out, runs it
 * through the factor object into a temp file that replaces the plain one, and appends the index
 * entry. EMailMessage is static state shared across calls: CreateEmail sets it as the preview or
 * failure text, and the parameterless SaveResultToLog reads it. RtfToText and RtfToHtml convert
 * RTF through a WinForms RichTextBox, while EncodeStr and MakeReport format header words and error
 * reports.
 */
#region

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Forms;
using System.Xml.Linq;
using PridaTix;
using DP_Email.Net.Mail;
using DP_Email.Net.MIME;
using static DP_Crypto.FactorClass;
using RichTextBox = System.Windows.Forms.RichTextBox;

#endregion

/*
        <?xml version="1.0" encoding="UTF-8" ?>
        <folder>
	        <mail>
		        <Importance>normal / high / low </Importance>
		        <Read>yes/no</Read>
		        <Attachment>\file.exe\file.zip\</Attachment>
		        <From>from</From>
		        <To>to</To>
		        <Subject>Сообщение</Subject>
                <Message/>
		        <Received>27.05.2008 10:22:19
		        </Received>
		        <Size>12 КБ</Size>
		        <Categories> Без категорий </Categories>
		        <Flag>Нет</Flag>
		        <Charset1>UTF-8</Charset1>
		        <Charset2 />
		        <Field1/>
		        <Field2/>
                <File>20100521142029.659-1683539921F5112910006021.eml</File>
            </mail>
	        <mail>
		        <Importance>normal</Importance>
		        <Read>no</Read>
		        <Attachment>\</Attachment>
		        <From>from</From>
		        <To>to</To>
		        <Subject> ТЕСТ ТЕСТ </Subject>
                <Message/>
		        <Received>14.06.2010 6:29:11
		        </Received>
		        <Size>5 КБ</Size>
		        <Categories> Без категорий </Categories>
		        <Flag>Нет</Flag>
		        <Charset1>windows-1251</Charset1>
		        <Charset2 />
		        <Field1/>
		        <Field2/>
                <File>20100521142201.707-20021350114E208E32755700021.eml</File>
            </mail>
        </folder>
*/

namespace PridaTix
{
    /// <summary>
    /// Holds no instance state: every member is static, so the crypto flags and EMailMessage keep
    /// their values from one call to the next.
    /// </summary>
    public class NewMail
    {

        public static void UpdateCrypto(string fromMailBox)
        {
            // Both flags are cleared before reading, so a missing file, a missing or empty
            // CryptoAlg, or a caught exception leaves encryption and signing off.
            MailCrypt_Encrypt = false;
            MailCrypt_Sign = false;

            try
            {
                string nowAdr = fromMailBox.Replace(">", "").Replace("<", "").Replace(" ", "").ToLower();
                string fileName = App.MailFolderPath + nowAdr + "\\" + "mailbox.xml";
                if (App.SafeFileExists(fileName))
                {
                    foreach (XElement element in XDocument.Load(fileName).Elements("mailbox").Elements("global"))
                    {
                        string cryptoAlg = "";
                        try
                        {
                            // A <global> without a CryptoAlg child makes Element return null, and
                            // reading Value then throws; the catch leaves cryptoAlg empty, which
                            // the next line turns into a break.
                            cryptoAlg = element.Element("CryptoAlg").Value.ToLower();
                        }
                        catch (Exception ex) { if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №1749:   " + ex.Message); } }
                        if (cryptoAlg.Length <= 0) break;
                        // These are plain substring tests: "encrypt" switches encryption on unless
                        // "encrypt0" also appears anywhere in the text. For example,
                        // "encrypt1,sign0" gives Encrypt true and Sign false.
                        MailCrypt_Encrypt = cryptoAlg.IndexOf("encrypt") >= 0 && cryptoAlg.IndexOf("encrypt0") < 0 ? true : false;
                        MailCrypt_Sign = cryptoAlg.IndexOf("sign") >= 0 && cryptoAlg.IndexOf("sign0") < 0 ? true : false;
                        break;
                    }
                }
                // MailCrypt is true when either operation is on, and the callers pass it as the
                // sMime switch. If loading the XML throws, this line is skipped and MailCrypt
                // keeps the value it had after the previous call.
                MailCrypt = MailCrypt_Encrypt || MailCrypt_Sign;
            }
            catch (Exception ex) { if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №1750:   " + ex.Message); } }
        }

        /// <summary>
        /// Written only by UpdateCrypto and read by the two overloads that call it immediately
        /// beforehand.
        /// </summary>
        static bool MailCrypt = false;
        static bool MailCrypt_Encrypt = false;
        static bool MailCrypt_Sign = false;


        /// <summary>
        /// Takes the crypto choice from the sender mailbox's settings via UpdateCrypto and passes
        /// an empty extended-header list. MailCrypt becomes the sMime argument.
        /// </summary>
        public static bool CreateEmail(
            string SavePathFile, string SavePathXML, Encoding SaveEncoding,
            string eMailSubject, string eMailMessage,
            string mMessageText, string mMessageHTML,
            List<string> Attachments, List<string> FilesInHTML,
            string mFromName,
            string mFromEmail,
            string mToName,
            string mCcName,
            string mBccName,
            string mToEmail,
            string mCc,
            string mBcc,
            string eMailCategories,
            string eMailFlag,
            string eMailImportance,
            string eMailRead,
            bool ConfirmReceipt,
            bool ConfirmReceiving,
            bool ConfirmRead)
        {
            // Must run before the flags are read in the call below, since the flags are shared
            // statics left over from the previous message.
            UpdateCrypto(mFromEmail);
            return CreateEmail(SavePathFile, SavePathXML, SaveEncoding,
                               eMailSubject, eMailMessage,
                               mMessageText, mMessageHTML,
                               Attachments, FilesInHTML,
                               mFromName,
                               mFromEmail,
                               mToName,
                               mCcName,
                               mBccName,
                               mToEmail,
                               mCc,
                               mBcc,
                               eMailCategories,
                               eMailFlag,
                               eMailImportance,
                               eMailRead,
                               ConfirmReceipt,
                               ConfirmReceiving,
                               ConfirmRead,
                               new List<string>(),
                               MailCrypt, MailCrypt_Encrypt, MailCrypt_Sign);
        }


        /// <summary>
        /// The caller supplies sMime, mCrypt and mSign directly, so mailbox.xml is not consulted.
        /// No extended headers are added.
        /// </summary>
        public static bool CreateEmail(
            string SavePathFile, string SavePathXML, Encoding SaveEncoding,
            string eMailSubject, string eMailMessage,
            string mMessageText, string mMessageHTML,
            List<string> Attachments, List<string> FilesInHTML,
            string mFromName,
            string mFromEmail,
            string mToName,
            string mCcName,
            string mBccName,
            string mToEmail,
            string mCc,
            string mBcc,
            string eMailCategories,
            string eMailFlag,
            string eMailImportance,
            string eMailRead,
            bool ConfirmReceipt,
            bool ConfirmReceiving,
            bool ConfirmRead,
            bool sMime, bool mCrypt, bool mSign)
        {
            return CreateEmail(SavePathFile, SavePathXML, SaveEncoding,
                               eMailSubject, eMailMessage,
                               mMessageText, mMessageHTML,
                               Attachments, FilesInHTML,
                               mFromName,
                               mFromEmail,
                               mToName,
                               mCcName,
                               mBccName,
                               mToEmail,
                               mCc,
                               mBcc,
                               eMailCategories,
                               eMailFlag,
                               eMailImportance,
                               eMailRead,
                               ConfirmReceipt,
                               ConfirmReceiving,
                               ConfirmRead,
                               new List<string>(),
                               sMime, mCrypt, mSign);
        }


        /// <summary>
        /// Same as the first overload, but the caller's extra header lines are passed through to
        /// Create_Message.
        /// </summary>
        public static bool CreateEmail(
            string SavePathFile, string SavePathXML, Encoding SaveEncoding,
            string eMailSubject, string eMailMessage,
            string mMessageText, string mMessageHTML,
            List<string> Attachments, List<string> FilesInHTML,
            string mFromName,
            string mFromEmail,
            string mToName,
            string mCcName,
            string mBccName,
            string mToEmail,
            string mCc,
            string mBcc,
            string eMailCategories,
            string eMailFlag,
            string eMailImportance,
            string eMailRead,
            bool ConfirmReceipt,
            bool ConfirmReceiving,
            bool ConfirmRead,
            List<string> ExtendedHeaders)
        {
            UpdateCrypto(mFromEmail);
            return CreateEmail(SavePathFile, SavePathXML, SaveEncoding,
                               eMailSubject, eMailMessage,
                               mMessageText, mMessageHTML,
                               Attachments, FilesInHTML,
                               mFromName,
                               mFromEmail,
                               mToName,
                               mCcName,
                               mBccName,
                               mToEmail,
                               mCc,
                               mBcc,
                               eMailCategories,
                               eMailFlag,
                               eMailImportance,
                               eMailRead,
                               ConfirmReceipt,
                               ConfirmReceiving,
                               ConfirmRead, ExtendedHeaders,
                               MailCrypt, MailCrypt_Encrypt, MailCrypt_Sign);
        }


        /// <summary>
        /// Preview text written into the index's &lt;Message&gt; element. On a crypto failure it
        /// holds the warning shown to the user, and it is the text logged by SaveResultToLog(). It
        /// is reset near the start of each CreateEmail call.
        /// </summary>
        public static string EMailMessage = "";
        /// <summary>
        /// Full worker. Returns true only if the mail file exists after writing and, when
        /// savePathXML is non-empty, the index file exists after saving. Signing and encryption
        /// happen only inside the index branch, so they are applied only when savePathXML is
        /// non-empty. Any false result that reaches the end deletes the written mail file.
        /// </summary>
        public static bool CreateEmail(
            string savePathFile, string savePathXML, Encoding SaveEncoding,
            string eMailSubject, string eMailMessage,
            string mmessageText, string mMessageHTML,
            List<string> _Attachments, List<string> _FilesInHTML,
            string mFromName,
            string mFromEmail,
            string mToName,
            string mCcName,
            string mBccName,
            string _mtoEmail,
            string _mcc,
            string _mbcc,
            string eMailCategories,
            string eMailFlag,
            string eMailImportance,
            string eMailRead,
            bool ConfirmReceipt,
            bool ConfirmReceiving,
            bool ConfirmRead,
            List<string> ExtendedHeaders,
            bool sMime, bool mCrypt, bool mSign)
        {

            // FilesInHTML is deduplicated first because its deduplicated result is handed to the
            // attachment call as a second list.
            List<string> FilesInHTML = App.ListWithoutDublicates(_FilesInHTML);
            List<string> Attachments = App.ListWithoutDublicates(_Attachments, FilesInHTML);

            // Each recipient string is parsed into addresses and converted to punycode. These
            // converted forms are used for the crypto recipient check, the MIME headers and the To
            // column of the index.
            string mToEmail = App.StringsToPunicode(App.StrToEmails(_mtoEmail));
            string mCc = App.StringsToPunicode(App.StrToEmails(_mcc));
            string mBcc = App.StringsToPunicode(App.StrToEmails(_mbcc));

            string eMailMessageInReport = "";
            // Line endings are unified in three passes: CRLF to LF, lone CR to LF, then every LF
            // to CRLF. Running CRLF first keeps "\r\n" from doubling, so "a\r\nb\rc\nd" becomes
            // "a\r\nb\r\nc\r\nd".
            string mMessageText = mmessageText.Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "\r\n");

            // очищаем log 
            Logs.log.Clear();

            // Encryption needs at least one well-formed address among To, Cc and Bcc. When none
            // qualifies, the warning is stored in EMailMessage, shown in a dialog, and the call
            // ends before any file is written.
            if (mCrypt && !(App.CorrectEmail(mToEmail) || App.CorrectEmail(mCc) || App.CorrectEmail(mBcc)))
            {
                EMailMessage = "ВНИМАНИЕ! " + System.Environment.NewLine + "Некорректно указан адрес получателя для зашифрования письма.";
                App.WarningInform("КРИПТОЗАЩИТА ПИСЬМА: " + eMailSubject + " для " + mToEmail + " " + mCc + " " + mBcc, EMailMessage, 600, 400);
                return false;
            }

            bool result = false;
            string SavePath_File = savePathFile;
            // The caller's bare file name is kept in fileNameOrig for the renames further down,
            // even when SavePath_File is redirected.
            string fileNameOrig = App.ExtractFileName(SavePath_File);

            // имя временного файла удфляем, так как файл уже используется Outlook\Mail Express
            if (fileNameOrig.ToLower().IndexOf("m_tdm") >= 0)
            {
                // A name containing "m_tdm" in any case is replaced by a "new-" prefixed name in
                // the same directory, made unique by SetNumNameFile.
                SavePath_File = App.AddSlashPath(Path.GetDirectoryName(SavePath_File)) + App.SetNumNameFile(Path.GetDirectoryName(SavePath_File), "new-" + fileNameOrig);
            }

            string SavePath_XML = savePathXML;
            // The same normalization as in UpdateCrypto. The result is used to look up contact
            // certificates and the mailbox's failure folder.
            string nowMailBoxName = mFromEmail.Replace(">", "").Replace("<", "").Replace(" ", "").ToLower();


            #region проверки и подготовки данных, если используется s/mime

            // Cleared per call so that text from the previous message cannot end up in this
            // message's preview or log.
            EMailMessage = "";
            string mTypeMsg = "";
            // Heading for the log entries. It names the operation and the original file name, and
            // stays empty when neither flag is set.
            if (mCrypt && mSign) mTypeMsg = "ФОРМИРОВАНИЕ ЭП И ШИФРОВАНИЕ ПИСЬМА: " + App.ExtractFileName(savePathFile);
            else if (mCrypt) mTypeMsg = "ШИФРОВАНИЕ ПИСЬМА: " + App.ExtractFileName(savePathFile);
            else if (mSign) mTypeMsg = "ФОРМИРОВАНИЕ ЭП ПИСЬМА: " + App.ExtractFileName(savePathFile);

            // The non-short-circuit | gives the same result as || for these two bools.
            if (mCrypt | mSign)
            {
                if (mTypeMsg.Length > 0) mTypeMsg = mTypeMsg + "\r\n     ОТ КОГО: " + mFromEmail + "    КОМУ: " + mToEmail + " " + mCc + "   ТЕМА: " + eMailSubject;

                // The mailbox name that owns the sender address is what InitCrypt loads keys for.
                string sendMailbox = App.getMyMailBoxByEmailAddress(mFromEmail);

                //инициализируем факторКрипто
                App.mainform.fstMsgCrypt = true;
                // fstMsgCrypt is raised only for the duration of this initialization.
                App.mainform.InitCrypt(sendMailbox, true);
                App.mainform.fstMsgCrypt = false;

                // From here on, every failure exit calls InitCrypt(App.myMailBoxName) before
                // returning false, so the crypto state is switched back to the application's own
                // mailbox.
                if (!App.mainform.CryptoInited)
                {
                    mCrypt = false;
                    mSign = false;
                    SaveResultToLog(mTypeMsg + Environment.NewLine + "!!! Криптосистема не инициализирована для " + sendMailbox + " !!!", System.Diagnostics.EventLogEntryType.Error);
                    App.mainform.InitCrypt(App.myMailBoxName);
                    return false;
                }

                // The certificate of the freshly initialised factor must pass CanUseCert for this
                // sender. CanUseCert_NoRequest is cleared beforehand, and on refusal
                // CanUseCert_ResMsg holds the text that gets logged.
                string myCert = App.mainform.factor.getEmailMyCert();
                App.CanUseCert_NoRequest = false;
                if (!App.CanUseCert("new message", mFromEmail, myCert))
                {
                    SaveResultToLog(App.CanUseCert_ResMsg, System.Diagnostics.EventLogEntryType.Error);
                    App.mainform.InitCrypt(App.myMailBoxName);
                    return false;
                }

                // The key-usage checks apply only when encryption is requested. A key marked "no"
                // or "sign" rejects it, while a signing-only request passes whatever KeyUse says.
                if (mCrypt && App.mainform.factor.KeyUse.ToLower() == "no")
                {
                    mCrypt = false;
                    mSign = false;
                    SaveResultToLog(mTypeMsg + Environment.NewLine + "!!! Ключ НЕ предназначен для ЭП или зашифрования сообщений !!!", System.Diagnostics.EventLogEntryType.Error);
                    App.mainform.InitCrypt(App.myMailBoxName);
                    return false;
                }

                if (mCrypt && App.mainform.factor.KeyUse.ToLower() == "sign")
                {
                    mCrypt = false;
                    SaveResultToLog(mTypeMsg + Environment.NewLine + "!!! Ключ предназначен только для ЭП !!!", System.Diagnostics.EventLogEntryType.Error);
                    App.mainform.InitCrypt(App.myMailBoxName);
                    return false;
                }


                // Crypto initialization is checked again after the certificate and key-usage
                // steps, with the standard not-initialised message.
                if (!App.mainform.CryptoInited)
                {
                    SaveResultToLog(mTypeMsg + Environment.NewLine + MSG.CryptNotInit(), System.Diagnostics.EventLogEntryType.Error);
                    App.mainform.InitCrypt(App.myMailBoxName);
                    return false;
                }
            }

            // With S/MIME active, contact certificates are looked up for the sender's normalized
            // mailbox. The log is cleared first, and lookup exceptions are ignored.
            if (sMime && (mCrypt | mSign))
            {

                Logs.log.Clear();
                try
                {
                    App.mainform.FindContactCert(nowMailBoxName);
                }
                catch { }
            }

            #endregion



            Mail_Message message = null;
            // X-Priority is 1 for "high" in any case and 3 otherwise, so "low" and "normal" both
            // give 3.
            int _priority = 3;
            if (eMailImportance.ToLower() == "high") _priority = 1;

            // Only the sender address is punycoded here; the raw mFromEmail is kept for the
            // index's From column.
            message = Create_Message(
                            mFromName, App.ToPunicode(mFromEmail),
                            mToName, mCcName, mBccName,
                            mToEmail, mCc, mBcc,
                            eMailSubject, mMessageText, mMessageHTML,
                            Attachments, FilesInHTML, SaveEncoding,
                            ConfirmReceipt, ConfirmReceiving, ConfirmRead, _priority, ExtendedHeaders);

            // A null result means an attachment or inline file could not be read even through a
            // temp copy, and the user has already been warned. Crypto is restored when it had been
            // initialised.
            if (message == null)
            {
                if (mCrypt | mSign) App.mainform.InitCrypt(App.myMailBoxName);
                return false;
            }

            //Save message to file.
            message.ToFile(SavePath_File, null, SaveEncoding);

            // Success at this point is judged only by whether the file now exists on disk.
            result = App.SafeFileExists(SavePath_File);

            #region если используется s/mime

            // Everything below, including crypto processing and the index entry, runs only when
            // the file was written and an index path was given.
            if (result && SavePath_XML.Length > 0)
            {

                string writeFlagsText = "";
                // The preview defaults to the caller's message text; crypto failures below replace
                // it with a warning.
                EMailMessage = eMailMessage;

                // если нужна защита письма
                if (sMime && (mCrypt | mSign))
                {
                    // copying to Temp directory 
                    string tempPath = App.AddSlashPath(App.TempPath) + App.SetNumNameFile(App.TempPath, App.ExtractFileName(SavePath_File));
                    // The factor reads the plain mail at SavePath_File and writes its result to
                    // tempPath, a fresh numbered name in the temp folder. TempFile1 is a second
                    // numbered scratch file.
                    App.mainform.factor.OutputFile = tempPath;
                    App.mainform.factor.InputFile = SavePath_File;
                    App.mainform.factor.InputMail = SavePath_File;
                    App.mainform.factor.InContentType = "smime";
                    App.mainform.factor.TempFile1 = App.AddSlashPath(App.TempPath) + App.SetNumNameFile(App.TempPath, "tempcrypt.tmp");

                    // mAct describes the operation in the busy notice and in the exception
                    // warning.
                    string mAct = "установка криптозащиты для";
                    if (mCrypt && mSign) mAct = "зашифрование и формирование ЭП";
                    else if (mCrypt) mAct = "зашифрование";
                    else if (mSign) mAct = "формирование ЭП";

                    try
                    {
                        // The busy notice is shown only while the main window is not minimized,
                        // and errors from showing it are ignored.
                        if (App.mainform.WindowState != System.Windows.WindowState.Minimized) App.Inform("Подождите...", "Выполняется " + mAct + " письма...");
                    }
                    catch (Exception ex) { if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №1751:   " + ex.Message); } }

                    try
                    {
                        string myMsg = "";
                        if (mCrypt && mSign)
                        {
                            // Each branch runs one factor operation, and the operation's report
                            // comes back in eMailMessageInReport. writeFlagsText records the
                            // outcome and is later appended to the Read field, so "no" plus
                            // "_sign_good" is stored as "no_sign_good". On failure, MakeReport
                            // trims the report into the warning.
                            bool resultCrypto = App.mainform.factor.DoEncryptSign(out eMailMessageInReport);
                            myMsg = eMailMessageInReport;
                            if (resultCrypto) writeFlagsText = "_crypt_sign_good";
                            else
                            {
                                writeFlagsText = "_crypt_sign_bad";
                                EMailMessage = "ВНИМАНИЕ! " + Environment.NewLine + "Невозможно зашифровать и сформировать ЭП для письма! Проверьте наличие действующих сертификатов для контактов." + Environment.NewLine + MakeReport(myMsg); 
                            }
                        }
                        else if (mCrypt)
                        {
                            bool resultCrypto = App.mainform.factor.EncryptFile(out eMailMessageInReport);
                            myMsg = eMailMessageInReport;
                            if (resultCrypto) writeFlagsText = "_crypt_good";
                            else
                            {
                                writeFlagsText = "_crypt_bad";
                                EMailMessage = "ВНИМАНИЕ! " +Environment.NewLine +"Невозможно зашифровать письмо! Проверьте наличие действующих сертификатов для контактов." + Environment.NewLine + MakeReport(myMsg);
                            }
                        }
                        else if (mSign)
                        {
                            bool resultCrypto = App.mainform.factor.DoSign(out eMailMessageInReport);
                            myMsg = eMailMessageInReport;
                            if (resultCrypto) writeFlagsText = "_sign_good";
                            else
                            {
                                writeFlagsText = "_sign_bad";
                                EMailMessage = "ВНИМАНИЕ! " + Environment.NewLine +"Невозможно сформировать ЭП для письма!" +Environment.NewLine + MakeReport(myMsg);
                            }
                        }

                    }
                    catch
                    {
                        // Any exception from the factor counts as failure for every requested
                        // operation; with both flags set the suffix is "_crypt_sign_bad".
                        result = false;
                        writeFlagsText = (mCrypt ? "_crypt" : "") + (mSign ? "_sign" : "") + "_bad";
                        EMailMessage = "ВНИМАНИЕ! " + Environment.NewLine + "Невозможно выполнить " + mAct + " письма!";
                    }

                    if (mCrypt | mSign)
                    {
                        // The log entry's severity follows whether the outcome suffix contains
                        // "bad".
                        bool t = writeFlagsText.ToLower().IndexOf("bad") >= 0;
                        SaveResultToLog( mTypeMsg, t ? EventLogEntryType.Error : EventLogEntryType.Information);
                    }
                    // Crypto goes back to the application's own mailbox and the busy notice is
                    // hidden, whether the operation succeeded or not.
                    App.mainform.InitCrypt(App.myMailBoxName);
                    App.InformHide();



                    // After a failed signing or encryption, the plain mail file is deleted and the
                    // call returns false with a warning, so no unprotected copy stays at the
                    // target path.
                    if (writeFlagsText.IndexOf("_bad") >= 0)
                    {
                        App.WaitForDeleteFile(SavePath_File);

                        App.WarningInform("КРИПТОЗАЩИТА ПИСЬМА: " + eMailSubject + " для " + mToEmail + " " + mCc + " " + mBcc, EMailMessage, 600, 400);
                        return false;
                    }

                    // On success, the plain file is deleted and replaced by the factor's output.
                    // If the factor produced no output file, the plain file stays and is indexed
                    // as it is.
                    if (App.SafeFileExists(tempPath))
                    {
                        App.WaitForDeleteFile(SavePath_File);
                        if (writeFlagsText.IndexOf("_bad") >= 0 && writeFlagsText.IndexOf("_crypt") >= 0)
                        {
                            string failureBox = App.getMailFolderPath("failure", nowMailBoxName);
                            if (failureBox.Length > 0 && !Directory.Exists(failureBox)) Directory.CreateDirectory(failureBox);
                            if (failureBox.Length > 0 && Directory.Exists(failureBox))
                            {
                                    string failureBoxFiles = App.AddSlashPath(failureBox + "files");
                                    if (failureBoxFiles.Length > 0 && !Directory.Exists(failureBoxFiles)) Directory.CreateDirectory(failureBoxFiles);
                                    if (failureBoxFiles.Length > 0 && Directory.Exists(failureBoxFiles))
                                    {
                                        SavePath_File = App.AddSlashPath(failureBoxFiles) + App.SetNumNameFile(failureBoxFiles, fileNameOrig);
                                        SavePath_XML = failureBox + "messages.xml";
                                    }
                            }
                        }

                        // When the target path is taken, a new numbered name is chosen before the
                        // temp file is moved.
                        if (App.SafeFileExists(SavePath_File))
                        {
                            SavePath_File = App.AddSlashPath(Path.GetDirectoryName(SavePath_File)) + App.SetNumNameFile(Path.GetDirectoryName(SavePath_File), fileNameOrig);
                        }
                        if (!App.SafeFileExists(SavePath_File))
                        {
                            // Move is tried first. If the target still does not exist, a copy with
                            // overwrite is tried, and the temp file is deleted only once the copy
                            // has landed.
                            try { File.Move(tempPath, SavePath_File); }
                            catch (Exception ex) { if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №1752:   " + ex.Message); } }
                            if (!App.SafeFileExists(SavePath_File))
                            {
                                try { File.Copy(tempPath, SavePath_File, true); }
                                catch (Exception ex) { if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №1753:   " + ex.Message); } }
                                if (App.SafeFileExists(SavePath_File)) App.WaitForDeleteFile(tempPath);
                            }
                        }
                    }
                }
                #endregion

                //calculate receive time
                string rt = App.DateTimeToStr(DateTime.Now);
                // The size is taken from the final file, so after crypto it reflects the protected
                // file, not the plain one.
                FileInfo fileNameSize = new FileInfo(SavePath_File);
                string st = App.SizeToFSize(fileNameSize.Length.ToString());

                // From is shown as "Name <address>". The To column joins To, Cc and Bcc with ", "
                // and skips empty lists, so To "a@x", Cc "" and Bcc "b@y" give "a@x, b@y".
                string strFrom = mFromName + " <" + mFromEmail + ">";
                string strTo = mToEmail;
                if (mCc.Length > 0) strTo = strTo + ", " + mCc;
                if (mBcc.Length > 0) strTo = strTo + ", " + mBcc;
                // Attachment names are placed between backslashes, matching the sample: no
                // attachments give "\", and two give "\a.pdf\b.zip\". Inline HTML files are not
                // listed.
                string str = "\\";
                if (Attachments.Count > 0)
                {
                    foreach (string attachment in Attachments)
                    {
                        str = str + App.ExtractFileName(attachment) + "\\";
                    }

                }
                try
                {
                    // With S/MIME encryption and KeepUncryptedText off, the preview is emptied so
                    // the plain body is not stored in the index.
                    if (sMime && mCrypt && !App.KeepUncryptedText)
                    {
                        EMailMessage = "";
                    }


                    // переименовываем в случае несовпадения имен файла и файла xml
                    if (App.SafeFileExists(SavePath_File))
                    {
                        // The file is moved to a name SetNumNameFile builds from fileNameOrig in
                        // the same folder, and SavePath_File follows only if the moved file
                        // exists, so <File> names the file actually on disk. A throwing Move lands
                        // in the outer catch, which fails the call.
                        string fileTestName = App.AddSlashPath(Path.GetDirectoryName(SavePath_File)) + App.SetNumNameFile(Path.GetDirectoryName(SavePath_File), fileNameOrig);
                        File.Move(SavePath_File, fileTestName);
                        if (App.SafeFileExists(fileTestName)) SavePath_File = fileTestName;
                    }


                    // Subject line breaks are removed so it stays a single line. From and To are
                    // converted back from punycode for display. The preview goes through
                    // SmartPreviewMessage and then EncodeString, and the charset and spare fields
                    // are written empty.
                    XElement elm = new XElement("mail",
                        new XElement("Importance", eMailImportance),
                        new XElement("Read", eMailRead + writeFlagsText),
                        new XElement("Attachment", str),
                        new XElement("From", App.FromPunicode(App.UnprintableRemove(strFrom))),
                        new XElement("To", App.FromPunicode(App.UnprintableRemove(strTo))),
                        new XElement("Subject", App.UnprintableRemove(eMailSubject).Replace("\r\n", "").Replace("\r", "").Replace("\n", "").Replace(Environment.NewLine, "")),
                        new XElement("Message", App.EncodeString(App.SmartPreviewMessage(EMailMessage))),
                        new XElement("Received", rt),
                        new XElement("Size", st),
                        new XElement("Categories", eMailCategories),
                        new XElement("Flag", eMailFlag),
                        new XElement("Charset1", ""),
                        new XElement("Charset2", ""),
                        new XElement("Field1", ""),
                        new XElement("Field2", ""),
                        new XElement("File", App.ExtractFileName(SavePath_File)));

                    // An existing index must have a <folder> root. Otherwise Element returns null,
                    // Add throws, and the outer catch turns the call into a failure.
                    if (App.SafeFileExists(SavePath_XML))
                    {
                        XDocument xdoc = XDocument.Load(SavePath_XML);
                        xdoc.Element("folder").Add(elm);
                        while (true)
                        {
                            // The save is retried while the file is busy. Other errors end the
                            // loop and fail the call.
                            try { xdoc.Save(SavePath_XML); break; }
                            catch (DirectoryNotFoundException) { throw; }
                            catch (PathTooLongException) { throw; }
                            catch (IOException) { }
                        }
                    }
                    else
                    {
                        // A new index is created with a single <folder> holding this entry.
                        XDocument xdoc = new XDocument(new XElement("folder", elm));

                        // Same save rule as the append branch: a busy file is retried, while a
                        // missing directory or an overlong path fails the call.
                        while (true) { try { xdoc.Save(SavePath_XML); break; } catch (DirectoryNotFoundException) { throw; } catch (PathTooLongException) { throw; } catch (IOException) { } }
                    }

                    // Success now depends on the index file existing after the save.
                    result = App.SafeFileExists(SavePath_XML);
                }
                catch { EMailMessage = ""; result = false; }

            }

            // delete object
            try
            {
                // The message object is disposed on every path that reaches here; an exception
                // while disposing only clears the preview.
                message.Dispose();
            }
            catch (Exception)
            {
                EMailMessage = ""; 
            }
            // A failed call removes whatever mail file is at SavePath_File now, which may be the
            // renamed or replaced file.
            if (!result) App.WaitForDeleteFile(SavePath_File);

            return result;
        }



        /// <summary>
        /// Logs the current EMailMessage as an Information entry; nothing is written when it is
        /// empty.
        /// </summary>
        public static void SaveResultToLog()
        {
            SaveResultToLog(EMailMessage, EventLogEntryType.Information);
        }

        public static void SaveResultToLog(string writeText, EventLogEntryType infoType = EventLogEntryType.Information)
        {
            // Empty text is skipped, so callers can pass an unset heading without creating blank
            // log entries.
            if (writeText.Length == 0) return;
            Logs.log.AddAndSave(writeText, infoType);
        }



        /// <summary>
        /// The control parses the RTF, and its Text is normalized to CRLF by collapsing CRLF to LF
        /// first and then expanding every LF.
        /// </summary>
        public static string RtfToText(string rtfText)
        {

            using (RichTextBox richTextBox = new RichTextBox())
            {
                richTextBox.Rtf = rtfText;
                return richTextBox.Text.Replace("\r\n", "\n").Replace("\n", "\r\n");
            }
        }

        /// <summary>
        /// Produces one &lt;div&gt; per run of characters that share font name, size, style,
        /// foreground and background color, wrapped in &lt;html&gt; with no head or body. Empty RTF
        /// text yields just "&lt;html&gt;\r\n&lt;/html&gt;\r\n".
        /// </summary>
        public static string RtfToHtml(string rtfText) 
        {
            using (RichTextBox richTextBox = new RichTextBox())
            {
                richTextBox.Rtf = rtfText;
                StringBuilder sb = new StringBuilder();

                sb.Append("<html>\r\n");

                // The first character's formatting becomes the style of the first run.
                richTextBox.SelectionStart = 0;
                richTextBox.SelectionLength = 1;

                System.Drawing.Font st_font = richTextBox.SelectionFont;
                System.Drawing.Color st_color = richTextBox.SelectionColor;
                System.Drawing.Color st_bgcolor = richTextBox.SelectionBackColor;

                int i = 0;

                // SelectionStart moves forward one character per pass. When it reaches the end or
                // lands on a character styled differently, the run from i up to that position is
                // emitted. For "ab" in plain text followed by a bold "C", the run "ab" is emitted
                // at position 2 and "C" at position 3, which equals the length and ends the loop.
                while (richTextBox.Text.Length > richTextBox.SelectionStart)
                {
                    richTextBox.SelectionStart++;
                    richTextBox.SelectionLength = 1;

                    if (richTextBox.Text.Length == richTextBox.SelectionStart
                    || st_font.Name != richTextBox.SelectionFont.Name
                    || st_font.Size != richTextBox.SelectionFont.Size
                    || st_font.Style != richTextBox.SelectionFont.Style
                    || st_color != richTextBox.SelectionColor
                    || st_bgcolor != richTextBox.SelectionBackColor)
                    {
                        // The run spans from i up to the character whose style differs. Ampersands
                        // and angle brackets are escaped and newlines become <br/>.
                        string text_span = 
                            richTextBox.Text.Substring(i, richTextBox.SelectionStart - i)
                            .Replace("&", "&amp;")
                            .Replace("<", "&lt;")
                            .Replace(">", "&gt;")
                            .Replace("\n", "<br/>");

                        // Colors are written as two-digit uppercase hex per channel, so R=255,
                        // G=0, B=128 gives "#FF0080".
                        string span_color = "#" + st_color.R.ToString("X2") + st_color.G.ToString("X2") + st_color.B.ToString("X2");
                        string span_bgcolor = "#" + st_bgcolor.R.ToString("X2") + st_bgcolor.G.ToString("X2") + st_bgcolor.B.ToString("X2");
                        // Each set style flag adds an opening tag around the run's text and a
                        // matching closing tag after it.
                        string bold_start = "";
                        string bold_end = "";

                        if (st_font.Bold)
                        {
                            bold_start += "<b>";
                            bold_end += "</b>";
                        }
                        if (st_font.Italic)
                        {
                            bold_start += "<i>";
                            bold_end += "</i>";
                        }
                        if (st_font.Underline)
                        {
                            bold_start += "<u>";
                            bold_end += "</u>";
                        }


                        // The size comes from the run's Font.Size in points, and the family from
                        // its FontFamily name.
                        sb.Append("<div style=\"color:" + span_color + "; font-size:" + st_font.Size + "pt; font-family:" + st_font.FontFamily.Name + "; background-color:" + span_bgcolor + ";\">" + bold_start + text_span + bold_end);
                        // The next run starts at the character that changed, and the tracked style
                        // becomes that character's style.
                        i = richTextBox.SelectionStart;

                        st_font = richTextBox.SelectionFont;
                        st_color = richTextBox.SelectionColor;
                        st_bgcolor = richTextBox.SelectionBackColor;
                        sb.Append("</div>\r\n");
                    }
                }

                sb.Append("</html>\r\n");

                return sb.ToString();
            }
        }


        /// <summary>
        ///  Создаём письмо по RFC 2822
        /// </summary> 
        /// <param name="mFromName">от кого (название)</param> 
        /// <param name="mFromEmail">от кого (Email адрес)</param> 
        /// <param name="mToName">кому (название)</param> 
        /// <param name="mCcName">в копию (название)</param> 
        /// <param name="mBccName">в скрытую копию (название)</param> 
        /// <param name="mToEmail">кому (список через ;)</param> 
        /// <param name="mCc">в копию (список через ;)</param> 
        /// <param name="mBcc">в скрытую копию (список через ;)</param> 
        /// <param name="mSubject">тема письма (без разницы используем Unicode или нет)</param> 
        /// <param name="_mMessageText">тело письма в текстовом варианте</param> 
        /// <param name="_mMessageHTML">тело письма в HTML варианте</param> 
        /// <param name="Attachments">список вкладываемых файлов</param> 
        /// <param name="code">кодировка для русских букв</param> 
        /// <returns>возвращает объект письмо по RFC 2822 или null</returns> 
        public static Mail_Message Create_Message(string mFromName, string mFromEmail,
                                                  string mToName, string mCcName, string mBccName,
                                                  string mToEmail, string mCc, string mBcc,
                                                  string mSubject,
                                                  string _mMessageText, string _mMessageHTML,
                                                  List<string> Attachments, List<string> FilesInHTML, Encoding code,
                                                  bool ConfirmReceipt, bool ConfirmReceiving, bool ConfirmRead, int priority,
                                                  List<string> ExtendedHeaders)
        {

            // Unprintable characters are stripped from both bodies, and the HTML body is
            // additionally passed through TagsHTML.
            string mMessageText = App.UnprintableRemove(_mMessageText);
            string mMessageHTML = App.TagsHTML(App.UnprintableRemove(_mMessageHTML));


            #region замена URL картинок с BODY.FILES\XXXX.JPG на cid

            // The "body.files" folder prefix is removed in six fixed casings. Only the first
            // separator form found is stripped, checked from doubled backslash down to the bare
            // name, so src="body.files/img.png" becomes src="img.png".
            if (mMessageHTML.Length > 0)
            {
                if (mMessageHTML.ToLower().IndexOf("body.files\\\\") >= 0) mMessageHTML = mMessageHTML.Replace("body.files\\\\", "").Replace("Body.files\\\\", "").Replace("Body.Files\\\\", "").Replace("BODY.FILES\\\\", "").Replace("BODY.files\\\\", "").Replace("body.FILES\\\\", "");
                else if (mMessageHTML.ToLower().IndexOf("body.files\\") >= 0) mMessageHTML = mMessageHTML.Replace("body.files\\", "").Replace("Body.files\\", "").Replace("Body.Files\\", "").Replace("BODY.FILES\\", "").Replace("BODY.files\\", "").Replace("body.FILES\\", "");
                else if (mMessageHTML.ToLower().IndexOf("body.files//") >= 0) mMessageHTML = mMessageHTML.Replace("body.files//", "").Replace("Body.files//", "").Replace("Body.Files//", "").Replace("BODY.FILES//", "").Replace("BODY.files//", "").Replace("body.FILES//", "");
                else if (mMessageHTML.ToLower().IndexOf("body.files/") >= 0) mMessageHTML = mMessageHTML.Replace("body.files/", "").Replace("Body.files/", "").Replace("Body.Files/", "").Replace("BODY.FILES/", "").Replace("BODY.files/", "").Replace("body.FILES/", "");
                else if (mMessageHTML.ToLower().IndexOf("body.files") >= 0) mMessageHTML = mMessageHTML.Replace("body.files", "").Replace("Body.files", "").Replace("Body.Files", "").Replace("BODY.FILES", "").Replace("BODY.files", "").Replace("body.FILES", "");

                // Each distinct inline file name, compared case-insensitively, is rewritten to
                // "cid:name@" plus its 1-based position in FilesInHTML padded to 7 digits.
                // Duplicates are skipped but still advance the counter, so the number matches the
                // Content-ID given later. For example, the third file "logo.gif" gets
                // "cid:logo.gif@0000003".
                if (mMessageHTML.Length > 0 && FilesInHTML.Count > 0)
                {
                    int i = 0;
                    List<string> fileLists = new List<string>();
                    foreach (string HTMLFile in FilesInHTML)
                    {
                        i++;
                        string lstFile = App.ExtractFileName(HTMLFile).Replace("\\..\\", "").Replace("..\\", "").Replace("/../", "").Replace("../", "");
                        string lstFileLow = lstFile.ToLower();
                        bool fl = true;
                        foreach (string fn in fileLists) { if (fn == lstFileLow) { fl = false;  break; } }
                        if (fl) 
                        {
                            fileLists.Add(lstFileLow);
                            mMessageHTML = App.ReplaceCid(mMessageHTML, lstFile, "cid:" + lstFile + "@" + i.ToString("0000000"));
                        }
                    }
                }
            }

            #endregion


            // MIME version, current date and a generated Message-ID are set on every message.
            Mail_Message message = new Mail_Message();
            message.MimeVersion = "1.0";
            message.Date = DateTime.Now;
            message.MessageID = MIME_Utils.CreateMessageID();

            // From is set only when a sender address is present, with the display name encoded by
            // EncodeStr.
            if (mFromEmail.Length > 0)
            {
                message.From = new Mail_t_MailboxList();
                message.From.Add(new Mail_t_Mailbox(EncodeStr(mFromName, code), mFromEmail));
            }

            // Every address in a list gets the same display name; an empty name encodes to an
            // empty string.
            if (mToEmail.Length > 0)
            {
                message.To = new Mail_t_AddressList();
                List<string> to = App.ListInString(mToEmail).ToList();
                foreach (string email in to)
                {
                    message.To.Add(new Mail_t_Mailbox(EncodeStr(mToName, code), email));
                }
            }

            if (mCc.Length > 0)
            {
                message.Cc = new Mail_t_AddressList();
                List<string> cc = App.ListInString(mCc).ToList();
                foreach (string email in cc)
                {
                    message.Cc.Add(new Mail_t_Mailbox(EncodeStr(mCcName, code), email));
                }
            }

            if (mBcc.Length > 0)
            {
                message.Bcc = new Mail_t_AddressList();
                List<string> bcc = App.ListInString(mBcc).ToList();
                foreach (string email in bcc)
                {
                    message.Bcc.Add(new Mail_t_Mailbox(EncodeStr(mBccName, code), email));
                }
            }


            // The subject is always written as a base64 encoded word in the chosen charset,
            // whatever its characters.
            if (mSubject.Length > 0)
            {
                message.Subject = EncodeStr(mSubject, code);
            }

            //Ставим приоритеты письму:
            message.Header.Add("X-Priority: " + priority.ToString());

            // всё остальное пользовательское
            try
            {
                // Extra header lines from App.Header_CustomFields are added one per line, as
                // given.
                string headerText = App.Header_CustomFields;
                if (headerText.Replace(" ", "").Replace("\n", "").Replace("\r", "").Replace(Environment.NewLine, "").Length >= 0)
                {
                    List<string> headerLines = App.LinesToStringList(headerText, true, false);
                    foreach(string headerLine in headerLines) 
                    {
                        if(headerLine.Replace(" ", "").Replace("\n", "").Replace("\r", "").Replace(Environment.NewLine, "").Length >= 0)
                        {
                            message.Header.Add(headerLine);
                        }
                    }
                }
            }
            catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1754:   " + ex.Message); }

            // вендор письма:
            string mailer = App.Header_XMailer;
            // X-Mailer comes from the settings, or from GetAppInfo when that setting is blank or
            // only spaces.
            if (mailer.Replace(" ", "").Length == 0) mailer = App.GetAppInfo();
            message.Header.Add("X-Mailer: " + mailer);


            // Each confirmation header carries the rendered From list as its target address.
            if (ConfirmReceipt) message.Header.Add("Return-Receipt-To: " + message.From.ToString());
            if (ConfirmRead)
            {
                message.Header.Add("X-Confirm-Reading-To: " + message.From.ToString());
                message.Header.Add("Disposition-Notification-To: " + message.From.ToString());
            }

            if (ConfirmReceiving) message.Header.Add("X-Confirm-Receiving-To: " + message.From.ToString());

            // Caller-supplied header lines are added verbatim after the standard ones, and empty
            // entries are skipped.
            if (ExtendedHeaders.Count > 0)
            {
                foreach (string tag in ExtendedHeaders)
                {
                    if (tag.Length > 0) message.Header.Add(tag);
                }
            }


            // Without files, the body is multipart/alternative when both bodies exist, HTML alone
            // when only HTML exists, and otherwise plain text, even if that text is empty.
            if (Attachments.Count == 0 && FilesInHTML.Count == 0)
            {
                if (mMessageHTML.Length > 0 && mMessageText.Length > 0)
                {
                    // The boundary is a new GUID with its dashes replaced by dots, so each message
                    // gets its own.
                    MIME_b_MultipartAlternative multipartAlternative = new MIME_b_MultipartAlternative(new MIME_h_ContentType(MIME_MediaTypes.Multipart.alternative) { Param_Boundary = Guid.NewGuid().ToString().Replace('-', '.') });
                    message.Body = multipartAlternative;

                    MIME_Entity entity_text_plain = new MIME_Entity();
                    MIME_b_Text t_plain = new MIME_b_Text(MIME_MediaTypes.Text.plain);
                    entity_text_plain.Body = t_plain;

                    // All text parts use base64 transfer encoding in the charset passed as code.
                    t_plain.SetText(MIME_TransferEncodings.Base64, code, mMessageText);
                    multipartAlternative.BodyParts.Add(entity_text_plain);

                    MIME_Entity entity_text_html = new MIME_Entity();
                    MIME_b_Text t_html = new MIME_b_Text(MIME_MediaTypes.Text.html);
                    entity_text_html.Body = t_html;

                    t_html.SetText(MIME_TransferEncodings.Base64, code, mMessageHTML);
                    multipartAlternative.BodyParts.Add(entity_text_html);
                }
                else if (mMessageHTML.Length > 0)
                {
                    MIME_b_Text t = new MIME_b_Text(MIME_MediaTypes.Text.html);
                    message.Body = t;

                    t.SetText(MIME_TransferEncodings.Base64, code, mMessageHTML);
                }
                else
                {
                    MIME_b_Text t = new MIME_b_Text(MIME_MediaTypes.Text.plain);
                    message.Body = t;

                    t.SetText(MIME_TransferEncodings.Base64, code, mMessageText);
                }
            }
            else
            {
                // With files, the root is multipart/mixed. It holds the text (either an
                // alternative pair or a single part), then the attachments, then the inline
                // images.
                MIME_b_MultipartMixed multipartMixed = new MIME_b_MultipartMixed(new MIME_h_ContentType(MIME_MediaTypes.Multipart.mixed) { Param_Boundary = Guid.NewGuid().ToString().Replace('-', '.') });

                message.Body = multipartMixed;

                //Create textual body part

                MIME_Entity entity_text_plain = new MIME_Entity();
                // Both text entities are built up front, and only the ones selected below are
                // attached.
                MIME_b_Text t_plain = new MIME_b_Text(MIME_MediaTypes.Text.plain);
                entity_text_plain.Body = t_plain;

                t_plain.SetText(MIME_TransferEncodings.Base64, code, mMessageText);

                MIME_Entity entity_text_html = new MIME_Entity();
                MIME_b_Text t_html = new MIME_b_Text(MIME_MediaTypes.Text.html);
                entity_text_html.Body = t_html;

                t_html.SetText(MIME_TransferEncodings.Base64, code, mMessageHTML);

                if (mMessageHTML.Length > 0 && mMessageText.Length > 0)
                {
                    MIME_Entity entity_text = new MIME_Entity();
                    MIME_b_MultipartAlternative multipartAlternative = new MIME_b_MultipartAlternative(new MIME_h_ContentType(MIME_MediaTypes.Multipart.alternative) { Param_Boundary = Guid.NewGuid().ToString().Replace('-', '.') });
                    entity_text.Body = multipartAlternative;

                    multipartMixed.BodyParts.Add(entity_text);

                    multipartAlternative.BodyParts.Add(entity_text_plain);
                    multipartAlternative.BodyParts.Add(entity_text_html);
                }
                else if (mMessageHTML.Length > 0)
                {
                    multipartMixed.BodyParts.Add(entity_text_html);
                }
                else
                {
                    multipartMixed.BodyParts.Add(entity_text_plain);
                }

                // Attachments
                if (Attachments.Count > 0)
                {
                    // Each attachment path is resolved through RelativeFile. If adding it fails, a
                    // copy in the temp folder is attached and then removed. If that also fails,
                    // the user is warned and the whole message is abandoned with null.
                    foreach (string att in Attachments)
                    {
                        string t = App.RelativeFile(att);
                        try
                        {
                            multipartMixed.BodyParts.Add(MIME_Message.CreateAttachment(t));
                        }
                        catch (Exception) 
                        {
                            try
                            {
                                string p = App.TempPath + App.ExtractFileName(t);
                                App.WaitForDeleteFile(p);
                                if (App.SafeFileExists(p)) p = App.AddSlashPath(App.TempPath) + App.SetNumNameFile(App.TempPath, App.ExtractFileName(t));
                                File.Copy(t, p);
                                multipartMixed.BodyParts.Add(MIME_Message.CreateAttachment(p));
                                App.WaitForDeleteFile(p);
                            }
                            catch (Exception)
                            {
                                App.WarningInform("Вкладываемый файл «" + App.ExtractFileName(t) + "» заблокирован другим процессом!" + Environment.NewLine + t);
                                return null; 
                            }
                        }
                    }
                }


                // FilesInHTML
                if (mMessageHTML.Length > 0 && FilesInHTML.Count > 0)
                {
                    //	<IMG height="39" hspace="0" src="body.files/image-4baada647f370c3325cc59eab3a83a87.bmp" width="553" alt="" border="0"/>
                    int i = 0;
                    foreach (string HTMLFile in FilesInHTML)
                    {
                        i++;
                        // Inline files are added only when an HTML body exists to reference them.
                        string pathHTMLFile = App.RelativeFile(HTMLFile);
                        string o = App.ExtractFileName(pathHTMLFile);
                        // The Content-ID is "<name@" plus the same 7-digit counter used for the
                        // cid URLs above, so each image matches its reference in the HTML.
                        string f = "<" + o + "@" + i.ToString("0000000") + ">";
                        string et = "";
                        // The extension is taken without its dot and lowercased. If it cannot be
                        // extracted, the catch leaves it empty and the file goes down the fallback
                        // chain.
                        try { et = App.ExtractFileExt(o).Substring(1).ToLower(); }
                        catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1755:   " + ex.Message); }

                        try
                        {
                            //inline attachment image
                            MIME_Entity attachInlineEnt = new MIME_Entity();
                            attachInlineEnt.ContentDisposition = new MIME_h_ContentDisposition(MIME_DispositionTypes.Inline);
                            attachInlineEnt.ContentDisposition.Param_FileName = o;
                            attachInlineEnt.ContentID = f;

                            // Only the listed extensions map directly to JPEG, GIF or TIFF. Any
                            // other file is tried as JPEG, then GIF, then TIFF, then as a plain
                            // attachment, and finally as a temp copy; when all fail, the message
                            // is abandoned with null.
                            if (et == "jpg" || et == "jpeg")
                            {
                                MIME_b_Image bodyPartAttachInline = new MIME_b_Image(MIME_MediaTypes.Image.jpeg);
                                attachInlineEnt.Body = bodyPartAttachInline;
                                bodyPartAttachInline.SetDataFromFile(pathHTMLFile, MIME_TransferEncodings.Base64);

                                // Add inline attachment to multpart/mixed.
                                multipartMixed.BodyParts.Add(attachInlineEnt);
                            }
                            else if (et == "gif")
                            {
                                MIME_b_Image bodyPartAttachInline = new MIME_b_Image(MIME_MediaTypes.Image.gif);
                                attachInlineEnt.Body = bodyPartAttachInline;
                                bodyPartAttachInline.SetDataFromFile(pathHTMLFile, MIME_TransferEncodings.Base64);
                                // Add inline attachment to multpart/mixed.
                                multipartMixed.BodyParts.Add(attachInlineEnt);
                            }
                            else if (et == "tif" || et == "tiff")
                            {
                                MIME_b_Image bodyPartAttachInline = new MIME_b_Image(MIME_MediaTypes.Image.tiff);
                                attachInlineEnt.Body = bodyPartAttachInline;
                                bodyPartAttachInline.SetDataFromFile(pathHTMLFile, MIME_TransferEncodings.Base64);
                                // Add inline attachment to multpart/mixed.
                                multipartMixed.BodyParts.Add(attachInlineEnt);
                            }
                            else
                            {
                                try
                                {
                                    MIME_b_Image bodyPartAttachInline = new MIME_b_Image(MIME_MediaTypes.Image.jpeg);
                                    attachInlineEnt.Body = bodyPartAttachInline;
                                    bodyPartAttachInline.SetDataFromFile(pathHTMLFile, MIME_TransferEncodings.Base64);
                                    multipartMixed.BodyParts.Add(attachInlineEnt);
                                }
                                catch (Exception)
                                {
                                    try
                                    {
                                        MIME_b_Image bodyPartAttachInline = new MIME_b_Image(MIME_MediaTypes.Image.gif);
                                        attachInlineEnt.Body = bodyPartAttachInline;
                                        bodyPartAttachInline.SetDataFromFile(pathHTMLFile, MIME_TransferEncodings.Base64);
                                        multipartMixed.BodyParts.Add(attachInlineEnt);
                                    }
                                    catch (Exception)
                                    {
                                        try
                                        {
                                            MIME_b_Image bodyPartAttachInline = new MIME_b_Image(MIME_MediaTypes.Image.tiff);
                                            attachInlineEnt.Body = bodyPartAttachInline;
                                            bodyPartAttachInline.SetDataFromFile(pathHTMLFile, MIME_TransferEncodings.Base64);
                                            multipartMixed.BodyParts.Add(attachInlineEnt);
                                        }
                                        catch (Exception)
                                        {
                                            try
                                            {
                                                multipartMixed.BodyParts.Add(MIME_Message.CreateAttachment(pathHTMLFile));
                                            }
                                            catch (Exception)
                                            {
                                                try
                                                {
                                                    string p = App.TempPath + App.ExtractFileName(pathHTMLFile);
                                                    App.WaitForDeleteFile(p);
                                                    if (App.SafeFileExists(p)) p = App.AddSlashPath(App.TempPath) + App.SetNumNameFile(App.TempPath, App.ExtractFileName(pathHTMLFile));
                                                    File.Copy(pathHTMLFile, p);
                                                    multipartMixed.BodyParts.Add(MIME_Message.CreateAttachment(p));
                                                    App.WaitForDeleteFile(p);
                                                }
                                                catch (Exception)
                                                {
                                                    App.WarningInform("Файл «" + App.ExtractFileName(pathHTMLFile) + "» заблокирован другим процессом!" + Environment.NewLine + pathHTMLFile);
                                                    return null; 
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception)
                        {
                            // A failure in one of the known-type branches falls back to a plain
                            // attachment, then to a temp copy, then to a warning and a null
                            // result.
                            try
                            {
                                multipartMixed.BodyParts.Add(MIME_Message.CreateAttachment(pathHTMLFile));
                            }
                            catch (Exception)
                            {
                                try
                                {
                                    string p = App.TempPath + App.ExtractFileName(pathHTMLFile);
                                    App.WaitForDeleteFile(p);
                                    if (App.SafeFileExists(p)) p = App.AddSlashPath(App.TempPath) + App.SetNumNameFile(App.TempPath, App.ExtractFileName(pathHTMLFile));
                                    File.Copy(pathHTMLFile, p);
                                    multipartMixed.BodyParts.Add(MIME_Message.CreateAttachment(p));
                                    App.WaitForDeleteFile(p);
                                }
                                catch (Exception)
                                {
                                    App.WarningInform("Файл «" + App.ExtractFileName(pathHTMLFile) + "» заблокирован другим процессом!" + Environment.NewLine + pathHTMLFile);
                                    return null; 
                                }
                            }
                        }
                    }
                }
            }
            return message;
        }


        /// <summary>
        /// Builds a base64 encoded word: "=?", the encoding's HeaderName, "?B?", the base64 text,
        /// then "?=". An empty string or a null encoding returns "", which leaves display names
        /// empty.
        /// </summary>
        public static string EncodeStr(string str, Encoding code)
        {
            string result = "";
            if (str.Length > 0 && code != null)
            {
                result = "=?" + code.HeaderName + "?B?" + App.ToBase64(str, code) + "?=";
            }

            return result;
        }



        /// <summary>
        /// Cuts an error text down to what follows the first "детали:" marker, matched in any case.
        /// The cut happens only when something comes after the marker, and trailing line breaks are
        /// removed. A non-empty result gets the "ОТЧЁТ:" prefix, while empty input returns ""
        /// unchanged.
        /// </summary>
        public static string MakeReport(string errText)
        {
            string report = errText;
            if(report.Length > 0)
            {
                string start = "детали:";
                // Text no longer than the marker cannot hold a marker followed by content, so it
                // is kept whole.
                if (report.Length > start.Length)
                {
                    int i = report.ToLower().IndexOf(start);
                    if (i >= 0 && (i + start.Length) < report.Length)
                    {
                        report = report.Substring(i + start.Length);
                    }
                }
                // Trailing line breaks are removed before the emptiness check, so a report of bare
                // line breaks gets no prefix.
                report = App.RemoveEndLineBreaks(report);
                if (report.Length > 0) 
                {
                    report = "ОТЧЁТ:   " + report;
                }
            }

            return report;
        }
    }
}
