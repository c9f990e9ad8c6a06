/*
 * Turns one stored mail file into preview files in a temporary folder: body.html and body.txt plus
 * the attachment files, while filling prvAttList and AttsOpenMail with the names it lists.
 * ExtractEmail parses the file into a Mail_Message and reparses a plain-text body that carries its
 * own header block. For pkcs7 content it runs OpenSMime and reparses the result file named by
 * GlobalSMimeResultFile. It then points HTML image sources at the saved parts, decodes uuencoded
 * blocks and side files, writes the body files in UTF-16 and deletes intermediate copies. A
 * successful "preopen" run stores its arguments in the g_ fields and queues an attachments-only
 * pass on the dispatcher; GetAttachName supplies part names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DP_Email.Net.Mail;

namespace PridaTix
{
    public partial class MainForm
    {
        /// <summary>
        /// Returns false early for a missing or non-mail file, an HTML-less message while
        /// prvExtracting is set, a failed S/MIME reparse, an access refusal with crypto
        /// initialised, or a body file that can't be replaced. Otherwise the result is whether
        /// body.html or body.txt exists afterwards, or simply true in attachments-only mode.
        /// purpose is compared with "preopen", "preopen2", "openmsg" and "preview"; a non-empty
        /// OpenInApp makes each written attachment open in that program.
        /// </summary>
        public bool ExtractEmail(string emlFile2, string tmpPath, string purpose, bool OnlySaveAttachments, string myMessage, string OpenInApp = null)
        {
            // Every return path below calls PreviewStatus(false) before leaving, so this busy
            // state is switched off again; keep that pairing when adding another early exit.
            PreviewStatus(true);
            
            
            // Cleared before any check, so a failed call leaves no names from an earlier message;
            // names are added only in the attachment listing loop further down.
            prvAttList.Clear();

            bool bResult = false, SMIMEmode = false;
            // ExtRead begins as "true" and later gets the S/MIME result text appended; ExtHeader
            // stays empty unless the parsed header can be read.
            ExtRead = "true";
            ExtHeader = "";

            try
            {
                // emlFileX tracks the file currently being parsed, which can move to unwrapped or
                // extracted copies; oldEmlFileX keeps the input path for the second extraction and
                // the folder lookup in the S/MIME branch.
                string emlFileX = emlFile2, oldEmlFileX = emlFile2;
                // GlobalSMimeResultFile starts as the input path and changes only in the S/MIME
                // branch, so for other messages the raw-text read and the uudecode step further
                // down read the input file, even when emlFileX has moved on to an unwrapped copy.
                GlobalSMimeResultFile = emlFileX;

                // An empty path, or a file that App.SafeFileExists rejects, ends the call with
                // false and no dialogue.
                if (emlFileX.Length == 0 || !App.SafeFileExists(emlFileX))
                {
                    PreviewStatus(false);
                    return false;        
                }

                // Only a result of 1 lets parsing go on: 2 and 0 each raise their own warning
                // naming the file, and any other value returns false silently.
                int fileMimeType = App.FileIsMime(emlFile2);
                if (fileMimeType != 1)
                {
                    App.InformHide();
                    
                    if (fileMimeType == 2) App.WarningDialogue("Файл \"" + App.ExtractFileName(emlFile2) + "\" не является письмом!");
                    else if (fileMimeType == 0) App.WarningDialogue("Отсутствует файл письма \"" + App.ExtractFileName(emlFile2) + "\"!");

                    PreviewStatus(false);
                    return false;
                }

                // The temporary folder is emptied only on a full extraction into a given folder,
                // outside the "openmsg" pass, and when App.DoEmptyTemp is set. The test runs on
                // the raw tmpPath, before a separator is appended.
                if (!OnlySaveAttachments && tmpPath.Length > 0 && purpose != "openmsg" && App.DoEmptyTemp)
                {
                    App.EmptyFolder(tmpPath);
                }

                // From here on tmpPath ends in a separator, which every later tmpPath + name
                // concatenation relies on.
                tmpPath = App.AddSlashPath(tmpPath);

                // Fixed output names; an attachment that carries either name gets a numbered name
                // when it is saved, so it can't overwrite these files.
                string bodyHTMLFile = tmpPath + "body.html";
                string bodyTEXTFile = tmpPath + "body.txt";
                string bodyHTML = "", bodyTEXT = "", MessageBody = "", attachName = "", charSet = "";

                try
                {
                    emlFileX = emlFile2 = emlFileX;

                    System.Text.Encoding enc;
                    DP_Email.Net.Mail.Mail_Message mailMessage = null;

                    // Each pass parses emlFileX once. If the result has no HTML body and no
                    // attachments, its text body holds "from:", "to:" and "date:", and its subject
                    // doesn't start with the notification marker, the body is written to a new
                    // file in App.TempPath. That file becomes emlFileX and the loop parses again;
                    // any other outcome, including an exception in the test, reaches the break. A
                    // body nested three times this way takes three extra passes.
                    while (true)
                    {
                        // enc is reset on each pass; the value left after the last detection is
                        // also used for the S/MIME reparse, the KOI8 test and the raw-text read
                        // further down.
                        enc = App.DP_Encoding;
                        mailMessage = null;

                        App.Inform("Подождите...", "Идёт загрузка...");

                        // With SizeOpenMIME above zero, "preopen2" parses only a buffer of that
                        // many bytes filled by one Read from the start of the file. Example: a cap
                        // of 65536 on a 2 MB file parses at most the first 64 KiB, while a 10 KB
                        // file leaves the rest of the buffer as zero bytes. A failure while
                        // reading or parsing falls back to parsing the whole file.
                        if (purpose == "preopen2")
                        {
                            if (App.doGetFileEncoding)
                            {
                                // With doGetFileEncoding set, App.getFileEncoding picks the
                                // encoding the parser is given for this file.
                                enc = App.getFileEncoding(emlFileX);
                                
                                if (App.SizeOpenMIME <= 0) mailMessage = Mail_Message.ParseFromFile(emlFileX, enc);
                                else
                                {
                                    byte[] byteMsg = new byte[App.SizeOpenMIME];
                                    try 
                                    {
                                        using (System.IO.FileStream fs = new System.IO.FileStream(emlFileX, System.IO.FileMode.Open, System.IO.FileAccess.Read)) { fs.Read(byteMsg, 0, byteMsg.Length); fs.Close(); }
                                        mailMessage = Mail_Message.ParseFromByte(byteMsg, enc);
                                    }
                                    catch { mailMessage = Mail_Message.ParseFromFile(emlFileX, enc); }
                                }
                            }
                            else
                            {
                                // Without encoding detection and without a cap, the whole file is
                                // opened through App.OpenMailFile.
                                if (App.SizeOpenMIME <= 0) mailMessage = App.OpenMailFile(emlFileX);
                                else
                                {
                                    byte[] byteMsg = new byte[App.SizeOpenMIME];
                                    try
                                    {
                                        using (System.IO.FileStream fs = new System.IO.FileStream(emlFileX, System.IO.FileMode.Open, System.IO.FileAccess.Read)) { fs.Read(byteMsg, 0, byteMsg.Length); fs.Close(); }

                                        // Without a detected encoding, the buffer is first parsed
                                        // with the parser's default.
                                        mailMessage = Mail_Message.ParseFromByte(byteMsg);

                                        try
                                        {
                                            // If that default parse yields a subject with
                                            // unprintable characters, the same bytes are parsed
                                            // again with App.NewMailEncoding; an error here keeps
                                            // the first parse and is only logged in debug mode.
                                            if (App.UnprintableExists(mailMessage.Subject))
                                            {
                                                mailMessage.Dispose();
                                                mailMessage = Mail_Message.ParseFromByte(byteMsg, App.NewMailEncoding);                                    
                                            }
                                        }
                                        catch (Exception ee) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1616:   " + ee.Message); }
                                    }
                                    catch
                                    {
                                        // If the capped read or parse throws, the whole file is
                                        // opened through App.OpenMailFile instead.
                                        mailMessage = App.OpenMailFile(emlFileX);
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Every purpose other than "preopen2" parses the whole file, with no
                            // size cap.
                            if (App.doGetFileEncoding)
                            {
                                enc = App.getFileEncoding(emlFileX);
                                mailMessage = Mail_Message.ParseFromFile(emlFileX, enc);
                            }
                            else mailMessage = App.OpenMailFile(emlFileX);
                        }

                        try
                        {
                            if (String.IsNullOrEmpty(mailMessage.BodyHtmlText) && !String.IsNullOrEmpty(mailMessage.BodyText))
                            {
                                string bodyTextOnLower = mailMessage.BodyText.ToLower();
                                if (mailMessage.BodyHtmlText == null || mailMessage.BodyHtmlText == "")
                                {
                                    if (mailMessage.Attachments.Count() == 0 && mailMessage.BodyText != null &&
                                        bodyTextOnLower.IndexOf("from:") >= 0 &&
                                        bodyTextOnLower.IndexOf("to:") >= 0 &&
                                        bodyTextOnLower.IndexOf("date:") >= 0
                                    )
                                    {
                                        // IndexOf(...) != 0 means the subject doesn't start with
                                        // the marker; a message whose subject starts with it is
                                        // kept as parsed, body and all.
                                        if (String.IsNullOrEmpty(mailMessage.Subject) || mailMessage.Subject.IndexOf("SMTP-MAILER notification") != 0)
                                        {
                                            string tempPath = App.TempPath;
                                            // The body goes to a name built by App.SetNumNameFile
                                            // from the current file's name inside App.TempPath;
                                            // App.MimeBodyToFile writes the body entity there.
                                            string tempFile = App.AddSlashPath(tempPath) + App.SetNumNameFile(tempPath, App.ExtractFileName(emlFileX));

                                            App.MimeBodyToFile(mailMessage.Body, tempFile);

                                            if (App.SafeFileExists(tempFile))
                                            {
                                                string prevEmlFileX = emlFileX;
                                                emlFileX = tempFile;
                                                try { mailMessage.Dispose(); }
                                                catch { }
                                                // The file just unwrapped is deleted unless it is
                                                // the caller's input, compared case-insensitively,
                                                // so each nested level removes its predecessor while
                                                // the input file is kept.
                                                if (prevEmlFileX.ToLower() != emlFile2.ToLower()) App.WaitForDeleteFile(prevEmlFileX);

                                                continue;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch { }
                        // Reached when the message needs no unwrapping, the temp copy wasn't
                        // created, or the test threw.
                        break;
                    }

                    try
                    {
                        // While prvExtracting is set, a message without HTML body text ends the
                        // call with false, unless myMailObj.Attachment mentions winmail.dat; if
                        // myMailObj can't be read, the exception is swallowed and processing goes
                        // on.
                        if (prvExtracting && !myMailObj.Attachment.ToLower().Contains("winmail.dat"))
                        {
                            if (mailMessage == null || String.IsNullOrEmpty(mailMessage.BodyHtmlText))
                            {
                                PreviewStatus(false);
                                return false;
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }

                    try
                    {
                        // The loop continues whenever this same test holds and its temp copy
                        // exists, so the test can still hold here only when that copy wasn't
                        // written. Then App.ExtractMailFile(oldEmlFileX) supplies another file,
                        // which is parsed with the same strategy as above.
                        if (mailMessage.BodyHtmlText == null || mailMessage.BodyHtmlText == "")
                        {
                            if (mailMessage.Attachments.Count() == 0 && mailMessage.BodyText != null &&
                                mailMessage.BodyText.ToLower().IndexOf("from:") >= 0 &&
                                mailMessage.BodyText.ToLower().IndexOf("to:") >= 0 &&
                                mailMessage.BodyText.ToLower().IndexOf("date:") >= 0
                            )
                            {
                                if (String.IsNullOrEmpty(mailMessage.Subject) || mailMessage.Subject.IndexOf("SMTP-MAILER notification") != 0)
                                {
                                    mailMessage.Dispose();
                                    // The current message is released and its file removed before
                                    // the replacement is parsed, unless that file is the input.
                                    if (emlFileX.ToLower() != emlFile2.ToLower()) App.WaitForDeleteFile(emlFileX);

                                    emlFileX = App.ExtractMailFile(oldEmlFileX);

                                    if (purpose == "preopen2")
                                    {
                                        if (App.doGetFileEncoding)
                                        {
                                            enc = App.getFileEncoding(emlFileX);
                                            if (App.SizeOpenMIME <= 0) mailMessage = Mail_Message.ParseFromFile(emlFileX, enc);
                                            else
                                            {
                                                byte[] byteMsg = new byte[App.SizeOpenMIME];
                                                try
                                                {
                                                    using (System.IO.FileStream fs = new System.IO.FileStream(emlFileX, System.IO.FileMode.Open, System.IO.FileAccess.Read)) { fs.Read(byteMsg, 0, byteMsg.Length); fs.Close(); }
                                                    mailMessage = Mail_Message.ParseFromByte(byteMsg, enc);
                                                }
                                                catch { mailMessage = Mail_Message.ParseFromFile(emlFileX, enc); }
                                            }
                                        }
                                        else
                                        {
                                            if (App.SizeOpenMIME <= 0) mailMessage = App.OpenMailFile(emlFileX);
                                            else
                                            {
                                                byte[] byteMsg = new byte[App.SizeOpenMIME];
                                                try
                                                {
                                                    using (System.IO.FileStream fs = new System.IO.FileStream(emlFileX, System.IO.FileMode.Open, System.IO.FileAccess.Read)) { fs.Read(byteMsg, 0, byteMsg.Length); fs.Close(); }

                                                    mailMessage = Mail_Message.ParseFromByte(byteMsg);

                                                    try
                                                    {
                                                        if (App.UnprintableExists(mailMessage.Subject))
                                                        {
                                                            mailMessage.Dispose();
                                                            mailMessage = Mail_Message.ParseFromByte(byteMsg, App.NewMailEncoding);
                                                        }
                                                    }
                                                    catch (Exception eei) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1617:   " + eei.Message); }
                                                }
                                                catch { mailMessage = App.OpenMailFile(emlFileX); }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        if (App.doGetFileEncoding)
                                        {
                                            enc = App.getFileEncoding(emlFileX);
                                            mailMessage = Mail_Message.ParseFromFile(emlFileX, enc);
                                        }
                                        else mailMessage = App.OpenMailFile(emlFileX);
                                    }
                                }
                            }
                        }
                    }
                    catch(Exception ej) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1618:   " + ej.Message); }

                    // ExtHeader keeps the header text for OpenSMime below; it stays empty if
                    // reading the header throws.
                    try { ExtHeader = mailMessage.Header.ToString(); }
                    catch (Exception ek) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1619:   " + ek.Message); }

                    List<string> treplacedFiles = new List<string>();
                    string execRes = "";
                    try
                    {
                        // S/MIME mode needs a content-type header whose ContentType text contains
                        // "pkcs7" in lower case, so application/pkcs7-mime and
                        // application/x-pkcs7-mime both qualify.
                        if (mailMessage.Header.ToString().ToLower().IndexOf("content-type", 0) >= 0 &&
                            mailMessage.ContentType.ToString().ToLower().IndexOf("pkcs7") >= 0
                        ) SMIMEmode = true;
                    }
                    catch (Exception el) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1620:   " + el.Message); }

                    // Called for each message found in S/MIME mode, before any decryption is tried
                    // and whether or not crypto ends up initialised.
                    if (SMIMEmode) App.BuyDioPost("Ограничение функционала!");

                    // Crypto is initialised lazily: only for an S/MIME message, only when
                    // CryptoEnabled is set, and only if it isn't initialised yet.
                    if (SMIMEmode && !CryptoInited && CryptoEnabled) InitCrypt();

                    // The parsed message is disposed because it is replaced by a parse of the file
                    // OpenSMime leaves behind.
                    if (SMIMEmode && CryptoInited)
                    {
                        try { mailMessage.Dispose(); }
                        catch (Exception em) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1621:   " + em.Message); }

                        string folderName = "";
                        try
                        {
                            // A folder name from App.ExtractDirectoryName over the input file's
                            // directory with argument 2, lower-cased; "outbox" makes the second
                            // argument of OpenSMime false, while any other name or a failure
                            // leaves it true.
                            folderName = App.ExtractDirectoryName(System.IO.Path.GetDirectoryName(oldEmlFileX), 2).ToLower();
                        }
                        catch (Exception en) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1622:   " + en.Message); }

                        bool IsOutbox = folderName == "outbox";
                        // Cleared so the checks that follow see only text produced from this
                        // message's S/MIME result.
                        MYMessage = "";

                        GlobalSMimeResultFile = emlFileX;

                        // The returned text steers what follows: "good" in any case fills
                        // MYMessage below, while "_bad", "crypt" and "sign" decide the access
                        // warning.
                        execRes = OpenSMime(emlFileX, !IsOutbox, ExtHeader);

                        ExtRead += execRes;

                        // OpenSMime may point GlobalSMimeResultFile elsewhere; if the named file
                        // doesn't exist, the undecrypted file is parsed instead.
                        if (!App.SafeFileExists(GlobalSMimeResultFile)) GlobalSMimeResultFile = emlFileX;

                        try
                        {
                            // The result file is parsed under the same size-cap and encoding rules
                            // as the original, but enc isn't detected again: the encoding found
                            // for emlFileX is reused.
                            if (purpose == "preopen2")
                            {
                                if (App.doGetFileEncoding)
                                {
                                    if (App.SizeOpenMIME <= 0) mailMessage = Mail_Message.ParseFromFile(GlobalSMimeResultFile, enc);
                                    else
                                    {
                                        byte[] byteMsg = new byte[App.SizeOpenMIME];
                                        try
                                        {
                                            using (System.IO.FileStream fs = new System.IO.FileStream(GlobalSMimeResultFile, System.IO.FileMode.Open, System.IO.FileAccess.Read)) { fs.Read(byteMsg, 0, byteMsg.Length); fs.Close(); }
                                            mailMessage = Mail_Message.ParseFromByte(byteMsg, enc);
                                        }
                                        catch { mailMessage = Mail_Message.ParseFromFile(GlobalSMimeResultFile, enc); }
                                    }
                                }
                                else
                                {
                                    if (App.SizeOpenMIME <= 0) mailMessage = App.OpenMailFile(GlobalSMimeResultFile);
                                    else
                                    {
                                        byte[] byteMsg = new byte[App.SizeOpenMIME];
                                        try
                                        {
                                            using (System.IO.FileStream fs = new System.IO.FileStream(GlobalSMimeResultFile, System.IO.FileMode.Open, System.IO.FileAccess.Read)) { fs.Read(byteMsg, 0, byteMsg.Length); fs.Close(); }

                                            mailMessage = Mail_Message.ParseFromByte(byteMsg);

                                            try
                                            {
                                                if (App.UnprintableExists(mailMessage.Subject))
                                                {
                                                    mailMessage.Dispose();
                                                    mailMessage = Mail_Message.ParseFromByte(byteMsg, App.NewMailEncoding);
                                                }
                                            }
                                            catch (Exception een) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1623:   " + een.Message); }
                                        }
                                        catch { mailMessage = App.OpenMailFile(GlobalSMimeResultFile); }
                                    }
                                }
                            }
                            else
                            {
                                if (App.doGetFileEncoding)
                                {
                                    mailMessage = Mail_Message.ParseFromFile(GlobalSMimeResultFile, enc);
                                }
                                else mailMessage = App.OpenMailFile(GlobalSMimeResultFile);
                            }

                            // MYMessage prefers the plain-text body, then the HTML body stripped
                            // of tags, then empty; it is set only when the S/MIME result reports
                            // success.
                            if (execRes.ToLower().IndexOf("good") >= 0)
                            {
                                if (mailMessage.BodyText != null) MYMessage = App.UnprintableRemove(mailMessage.BodyText);
                                else if (mailMessage.BodyHtmlText != null) MYMessage = App.StripHTML(App.UnprintableRemove(mailMessage.BodyHtmlText));
                                else MYMessage = "";
                                if (MYMessage == null) MYMessage = "";
                            }
                        }
                        catch
                        {
                            // Any failure while reparsing or reading the result ends the call with
                            // false.
                            App.InformHide();

                            PreviewStatus(false);
                            return false;
                        }
                    }

                    // This block also runs when crypto isn't initialised; mailMessage is then
                    // still the original, undisposed parse.
                    if (SMIMEmode)
                    {
                        string subj = "";
                        try
                        {
                            // Subject and sender are read separately, so a failure in either only
                            // leaves that value empty in the warning.
                            subj = mailMessage.Subject;
                        }
                        catch (Exception eo) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1625:   " + eo.Message); }

                        string from = "";
                        try { from = mailMessage.From.ToString(); }
                        catch (Exception ep) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1626:   " + ep.Message); }

                        // The warning needs "_bad" and "crypt" but not "sign" in the result,
                        // compared case-sensitively, and the fixed negative-result phrase in the
                        // lower-cased MYMessage.
                        if (execRes.IndexOf("_bad") >= 0 &&
                            execRes.IndexOf("crypt") >= 0 &&
                            execRes.IndexOf("sign") < 0 && MYMessage.ToLower().IndexOf("результат отрицательный") >= 0
                        )
                        {
                            // Without crypto the text comes from MSG.CryptNotInit plus the mailbox
                            // name; with crypto but no text, a fixed no-access line is used.
                            if (!CryptoInited) MYMessage = MSG.CryptNotInit() + " для ящика " + App.myMailBoxName;
                            else if (MYMessage.Length == 0) MYMessage = "У Вас нет доступа к этому письму!";

                            App.WarningInform("ВНИМАНИЕ! Ограничен доступ к письму  «" + App.ExtractFileName(emlFile2) + "»",
                                "ПИСЬМО: «" + subj + "» от " + from + System.Environment.NewLine + App.RemoveEndLineBreaks(MYMessage) + "\r\n\r\nКод события: 3",

                                600, 400
                            );
                            // With crypto initialised the refusal is final and false is returned;
                            // without it, processing goes on and the message is shown as parsed.
                            if (CryptoInited)
                            {
                                App.InformHide();

                                PreviewStatus(false);
                                return false;
                            }
                        }
                    }

                    bool gotServer = false;
                    try
                    {
                        // gotServer becomes true only for a message DioTask.isTask accepts as
                        // "DP_BugReport", in a session whose lower-cased user name matches a fixed
                        // account, and when App.gp is already true or the typed password equals
                        // DioTask.tsk. It gates the decryption of "tempfile.tmp" parts and of the
                        // body text further down.
                        if (DioTask.isTask(mailMessage, "DP_BugReport") && System.Environment.UserName.ToLower() == "devuser")
                        {
                            if (App.gp || App.PasswordDialogue("Пароль пользователя", "Введите личный пароль:", "") == DioTask.tsk) gotServer = true;
                        }
                    }
                    catch (Exception eq) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1630:   " + eq.Message); }

                    bool foundCharsetInHeader = false;

                    bool contentIsntHTML = false;
                    try
                    {
                        // True when there is no HTML body text at all, or the top-level type
                        // mentions neither "multipart" nor "html"; a null mailMessage or an
                        // exception leaves it false. It decides whether body.html is written,
                        // whether Content-ID parts are relinked, and which parts are listed.
                        contentIsntHTML = 
                            mailMessage != null &&
                            (
                                mailMessage.BodyHtmlText == null ||
                                (mailMessage.ContentType != null &&
                                mailMessage.ContentType.ToString().ToLower().IndexOf("multipart") < 0 &&
                                mailMessage.ContentType.ToString().ToLower().IndexOf("html") < 0
                            ));

                    }
                    catch (Exception er) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1631:   " + er.Message); }



                    // A charset on the top-level Content-Type is taken first; a charset from the
                    // first HTML part may replace it below.
                    try
                    {
                        if (mailMessage.Header.ToString().ToLower().IndexOf("content-type", 0) >= 0 &&
                            mailMessage.ContentType.ToString().ToLower().IndexOf("charset", 0) >= 0
                        )
                        {
                            foundCharsetInHeader = true;
                            charSet = mailMessage.ContentType.Param_Charset;
                        }
                    }
                    catch (Exception es) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1632:   " + es.Message); }

                    bool isXDioPostEncoding_uu = false;
                    try
                    {
                        // The header is scanned once in lower case. The uu header marker or "begin
                        // 666 " flags uuencoded content, and that flag, an encoded word ("=?" with
                        // "?="), or "charset=" anywhere also counts as a charset being present.
                        // Example: a header whose only non-ASCII field is "Subject:
                        // =?utf-8?B?...?=" sets foundCharsetInHeader even though Content-Type has
                        // no charset.
                        string hh = mailMessage.Header.ToString().ToLower();
                        isXDioPostEncoding_uu = hh.IndexOf("x-dipost-encoding: uu") >= 0 || hh.IndexOf("begin 666 ") >= 0;
                        if (!foundCharsetInHeader)
                        {
                            if (isXDioPostEncoding_uu || (hh.IndexOf("=?") >= 0 && hh.IndexOf("?=") >= 0) || hh.IndexOf("charset=") >= 0)
                                foundCharsetInHeader = true;
                        }
                    }
                    catch (Exception et) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1633:   " + et.Message); }
                    // kolAtt counts attachment candidates and numbers generated names; savedAtt
                    // cycles 1, 2, 3, 0 as files are listed, while attCount grows without limit.
                    var kolAtt = 0;
                    var attCount = 0;
                    var savedAtt = 0;
                    var htmlBodyFailed = false;

                    try
                    {
                        // If reading BodyHtmlText throws, htmlBodyFailed makes the entity scan
                        // below rebuild the HTML from the raw first HTML part.
                        if (mailMessage.BodyHtmlText != null && mailMessage.BodyHtmlText.Length > 0) bodyHTML = App.UnprintableRemove(mailMessage.BodyHtmlText);
                    }
                    catch { htmlBodyFailed = true; }

                    // Any HTML body text overrides the content-type test: with HTML text in hand,
                    // the message is treated as HTML.
                    if (bodyHTML.Length > 0) contentIsntHTML = false;

                    if (!OnlySaveAttachments)
                    {
                        try
                        {
                            foreach (DP_Email.Net.MIME.MIME_Entity ent in mailMessage.AllEntities)
                            {
                                try
                                {
                                    if (ent.Header.ToString().ToLower().IndexOf("content-location: http://") >= 0 ||
                                        ent.Header.ToString().ToLower().IndexOf("application/x-pkcs7-signature") >= 0
                                    ) continue;
                                }
                                catch (Exception ev) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1634:   " + ev.Message); }

                                try
                                {
                                    if (ent != null && ent.ContentType != null && ent.ContentType.ToString().ToLower().IndexOf("html", 0) >= 0)
                                    {
                                        if (htmlBodyFailed)
                                        {
                                            try
                                            {
                                                // The part's text past the length of its header
                                                // string is decoded as quoted-printable to stand in
                                                // for the HTML body that couldn't be read.
                                                bodyHTML = App.DecodeQuotedPrintable(ent.ToString().Substring(ent.Header.ToString().Length));
                                            }
                                            catch (Exception ew) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1635:   " + ew.Message); }
                                        }

                                        if (ent.Header.ToString().ToLower().IndexOf("content-type", 0) >= 0 &&
                                            ent.ContentType.ToString().ToLower().IndexOf("charset", 0) >= 0
                                        )
                                        {
                                            // The part's charset replaces the top-level one only
                                            // when the part isn't quoted-printable. Example:
                                            // text/html; charset=utf-8 sent as base64 sets charSet
                                            // to "utf-8", while the same part sent as
                                            // quoted-printable keeps the earlier value.
                                            bool foundQP = false;
                                            try
                                            {
                                                if (ent.Header.ToString().ToLower().IndexOf("content-transfer-encoding", 0) >= 0 &&
                                                    ent.ContentTransferEncoding.ToString().ToLower().IndexOf("quoted-printable", 0) >= 0
                                                )
                                                {
                                                    foundQP = true;
                                                }
                                            }
                                            catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1636:   " + ex.Message); }

                                            if (!foundQP) charSet = ent.ContentType.Param_Charset;
                                        }

                                        break;
                                    }
                                }
                                catch (Exception ee2) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1637:   " + ee2.Message); }
                            }
                        }
                        catch (Exception ey) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1638:   " + ey.Message); }
                    }

                    try
                    {
                        // bodyTEXT is filled from the plain-text body with unprintable characters
                        // removed; a null result becomes empty.
                        if (mailMessage.BodyText != null && mailMessage.BodyText.Length > 0) bodyTEXT = App.UnprintableRemove(mailMessage.BodyText);
                        if (bodyTEXT == null) bodyTEXT = "";
                    }
                    catch (Exception ez) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1639:   " + ez.Message); }

                    // Only a full extraction clears AttsOpenMail; in attachments-only mode the
                    // list keeps the entries it already has.
                    if (!OnlySaveAttachments) { AttsOpenMail.Clear(); }

                    // MessageBody keeps the parsed text for comparison with the raw file text
                    // later, while bodyTEXT is what gets written.
                    MessageBody = bodyTEXT;

                    #region frmUPLOAD

                    // Turns VML image tags into img tags so the src rewriting below reaches them;
                    // it is a plain text replace over the whole HTML string.
                    bodyHTML = bodyHTML.Replace("v:imagedata", "img");


                    System.IO.StringWriter strWriter = new System.IO.StringWriter();
                    HtmlAgilityPack.HtmlDocument documentHTML;


                    documentHTML = new HtmlAgilityPack.HtmlDocument();
                    try
                    {
                        // For each img that has both src and data-mce-src, src takes the
                        // data-mce-src value. An exception stops this loop quietly, and the
                        // document is still saved back after the attachment loop.
                        documentHTML.LoadHtml(bodyHTML);

                        foreach (HtmlAgilityPack.HtmlNode s in documentHTML.DocumentNode.Descendants("img"))
                        {
                            if (s.Attributes.Contains("src") && s.Attributes["src"].Value != null)
                            {
                                if (s.Attributes.Contains("data-mce-src") && s.Attributes["data-mce-src"].Value != null)
                                {
                                    s.Attributes["src"].Value = s.Attributes["data-mce-src"].Value;
                                }
                            }
                        }
                    }
                    catch { }


                    try
                    {
                        bool isAllEntities = false;
                        DP_Email.Net.MIME.MIME_Entity[] atts = mailMessage.Attachments;
                        if (atts == null || atts.Count() == 0)
                        {
                            isAllEntities = true;
                            atts = mailMessage.AllEntities;
                        }

                        foreach (DP_Email.Net.MIME.MIME_Entity ent in atts)
                        {
                            try
                            {
                                if (isAllEntities)
                                {
                                    if (ent.Header.ToString().ToLower().IndexOf("filename=") < 0 && ent.Header.ToString().ToLower().IndexOf("attachment") < 0) continue;
                                }

                                if (ent.Header.ToString().ToLower().IndexOf("content-location: http://") >= 0 ||
                                    ent.Header.ToString().ToLower().IndexOf("application/x-pkcs7-signature") >= 0
                                ) continue;
                            }
                            catch (Exception ea) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1640:   " + ea.Message); }

                            try
                            {
                                // kolAtt is bumped before naming, so it numbers the candidates: a
                                // third part without a name is named by App.GenEntityFileName(ent,
                                // "-3"), and a third part without a ContentType becomes "file-3".
                                kolAtt += 1;
                                if (ent.ContentType != null)
                                {
                                    attachName = GetAttachName(ent, null);
                                    bool neededName = attachName.Length > 0;

                                    // A nameless part of a message that has no text or HTML body,
                                    // whose media type mentions "disposition" or "notification",
                                    // is taken as the message text: everything after its first
                                    // blank line becomes the body, and the part itself is neither
                                    // saved nor listed.
                                    if (!neededName)
                                    {
                                        try
                                        {
                                            if (MessageBody.Length == 0)
                                            {
                                                if (mailMessage.BodyText == null || mailMessage.BodyText.Length == 0)
                                                {
                                                    if (mailMessage.BodyHtmlText == null || mailMessage.BodyHtmlText.Length == 0)
                                                    {
                                                        if (ent != null && ent.Body != null)
                                                        {
                                                            if (ent.Body.MediaType.ToLower().IndexOf("disposition") >= 0 ||
                                                              ent.Body.MediaType.ToLower().IndexOf("notification") >= 0
                                                            )
                                                            {
                                                                string splStr = "" + System.Environment.NewLine + "" + System.Environment.NewLine;
                                                                // The split is two Environment.NewLine sequences, a
                                                                // CRLF blank line on Windows; a match at index 0 is
                                                                // ignored, so the part's text must not start with
                                                                // the blank line.
                                                                int nextCh = ent.Body.Entity.ToString().IndexOf(splStr);
                                                                if (nextCh > 0)
                                                                {
                                                                    splStr = ent.Body.Entity.ToString().Substring(nextCh + splStr.Length);
                                                                    if (splStr.Length > 0)
                                                                    {
                                                                        MYMessage = splStr;
                                                                        MessageBody = splStr;
                                                                        bodyTEXT = splStr;
                                                                        // Assigning myMessage changes only this call's copy,
                                                                        // which reaches g_myMessage if a "preopen" second
                                                                        // pass is queued at the end.
                                                                        myMessage = splStr;

                                                                        continue;
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        catch { }
                                        attachName = App.GenEntityFileName(ent, "-" + kolAtt.ToString());
                                    }
                                }
                                else attachName = "file-" + kolAtt.ToString();

                                // The name is decoded and made file-safe, then backslash, <, >, :,
                                // * and | become "-" and "/" is dropped. Example: "a/b:c.txt"
                                // becomes "ab-c.txt".
                                attachName = App.StringToFilename(DecodeString(attachName));
                                if (attachName.Length > 0)
                                {
                                    string oldName = attachName;
                                    attachName = attachName.Replace("\\", "-").Replace("/", "").Replace("<", "-").Replace(">", "-").Replace(":", "-").Replace("*", "-").Replace("|", "-");

                                    // body.html and body.txt get a numbered name from
                                    // App.SetNumNameFile so the body files aren't overwritten. Any
                                    // other name is skipped when empty, or when it contains
                                    // "tempfile.tmp" and that file is already in tmpPath, and
                                    // otherwise goes to App.SetNumName as base name and extension.
                                    if (attachName.ToLower() == "body.html" || attachName.ToLower() == "body.txt")
                                    {
                                        attachName = App.SetNumNameFile(tmpPath, attachName);
                                    }
                                    else
                                    {
                                        if (attachName.Length == 0 || (attachName.IndexOf("tempfile.tmp") >= 0 && App.SafeFileExists(tmpPath + attachName))) continue;
                                        attachName = App.SetNumName(tmpPath, App.ExtractFileNameWithoutExt(attachName), App.ExtractFileExt(attachName));
                                    }

                                    // The extension comes with its dot, as the ".eml" comparison
                                    // further down also assumes; the dot is stripped here, so
                                    // ".JPG" gives "jpg", while "." and "" stay as they are.
                                    string att_ext = App.ExtractFileExt(attachName).ToLower();
                                    if (att_ext.Length > 1) att_ext = att_ext.Substring(1).ToLower();


                                    // treplacedFiles collects attachment names for App.SmartHtml
                                    // when body.html is produced.
                                    if (App.IndexOfString(treplacedFiles, attachName) <= 0) treplacedFiles.Add(attachName);


                                    bool needSave = true;

                                    if (!OnlySaveAttachments && !String.IsNullOrEmpty(ent.ContentID) && !contentIsntHTML)
                                    {
                                        string contentID = ent.ContentID.Replace("<", "cid:").Replace(">", "").ToLower();
                                        string onLowerFileName = attachName.ToLower();

                                        try
                                        {
                                            foreach (HtmlAgilityPack.HtmlNode m in documentHTML.DocumentNode.Descendants())
                                            {
                                                if (m.Attributes.Contains("src") && m.Attributes["src"].Value != null)
                                                {
                                                    if (m.Attributes["src"].Value.ToLower().IndexOf(contentID) >= 0 || m.Attributes["src"].Value.ToLower().IndexOf(onLowerFileName) >= 0)
                                                    {
                                                        m.Attributes["src"].Value = "file:///" + tmpPath + attachName;
                                                        needSave = false;
                                                    }
                                                }
                                            }
                                        }
                                        catch { }
                                    }

                                    {
                                        List<string> filesTNEF = new List<string>();
                                        {

                                            try
                                            {
                                               
                                                if (ent.Body != null)
                                                {
                                                    // With gotServer, a "tempfile.tmp" part is written
                                                    // to App.TempPath, decrypted with DioTask.tsk into a
                                                    // zip, and unpacked into a ".files" folder. That
                                                    // folder is zipped again into tmpPath under the part
                                                    // name with ".tmp" changed to ".zip", which becomes
                                                    // attachName. If decryption fails or the new zip
                                                    // isn't created, the undecrypted file is moved into
                                                    // tmpPath under the old name.
                                                    if (gotServer && attachName.IndexOf("tempfile.tmp") >= 0)
                                                    {
                                                        string attFile = App.TempPath + App.SetNumNameFile(App.TempPath, "tempfile.tmp");
                                                        App.MimeBodyToFile(ent.Body, attFile);
                                                        if (App.SafeFileExists(attFile))
                                                        {
                                                            string zipFile = App.TempPath + App.SetNumNameFile(App.TempPath, "tempfile.zip");
                                                            if (CryptString.Decrypt(attFile, zipFile, DioTask.tsk))
                                                            {
                                                                string fldName = App.AddSlashPath(App.TempPath + App.ExtractFileName(zipFile) + ".files");
                                                                try
                                                                {
                                                                    DioZip2 dioZip = new DioZip2();
                                                                    if (dioZip.UnZipFiles(zipFile, DioTask.tsk, DioTask.tsk, fldName, true))
                                                                    {
                                                                        List<string> Files = new List<string>();
                                                                        Files.Add(fldName);

                                                                        string newZipFile = App.StringToFilename(attachName.Replace(".tmp", ".zip"));

                                                                        dioZip.ZipFiles(Files, "", tmpPath + newZipFile, "", "");
                                                                        if (App.SafeFileExists(tmpPath + newZipFile))
                                                                        {
                                                                            attachName = newZipFile;
                                                                            App.WaitForDeleteFile(zipFile);
                                                                            App.WaitForDeleteFile(attFile);
                                                                        }
                                                                        else System.IO.File.Move(attFile, tmpPath + attachName);
                                                                    }
                                                                }
                                                                catch (Exception e32) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1644:   " + e32.Message); }

                                                                // A background thread keeps emptying the unpacked
                                                                // folder until it no longer exists, then deletes the
                                                                // zip and the encrypted temp file; the same two
                                                                // deletions are also requested on this thread right
                                                                // after it starts.
                                                                System.Threading.Thread thr = new System.Threading.Thread(() =>
                                                                {
                                                                    if (System.IO.Directory.Exists(fldName))
                                                                    {
                                                                        do
                                                                        {
                                                                            App.EmptyFolder(fldName, true);
                                                                        }
                                                                        while (System.IO.Directory.Exists(fldName));
                                                                    }

                                                                    App.WaitForDeleteFile(zipFile);

                                                                    App.WaitForDeleteFile(attFile);
                                                                }
                                                                );
                                                                thr.Start();
                                                            }
                                                            else System.IO.File.Move(attFile, tmpPath + attachName);

                                                            App.WaitForDeleteFile(zipFile);
                                                        }
                                                        App.WaitForDeleteFile(attFile);
                                                    }
                                                    else
                                                    {
                                                        // With prvExtracting off, every part goes to disk;
                                                        // with it on, only parts linked into the HTML
                                                        // (needSave false) and winmail.dat are written, and
                                                        // for the others LastExtractedEmail is cleared
                                                        // instead. A file that already exists under the name
                                                        // is never overwritten.
                                                        if (!prvExtracting || !needSave || oldName.ToLower() == "winmail.dat")
                                                        {
                                                            if (!App.SafeFileExists(tmpPath + attachName))
                                                            {
                                                                // In the "preopen" pass of a message outside S/MIME
                                                                // mode, only the listed picture, page, text and
                                                                // flash types are written; the "openmsg" pass that a
                                                                // successful preopen schedules isn't limited by this
                                                                // list. Example: report.pdf is skipped at preopen,
                                                                // while photo.png is written at once.
                                                                if (SMIMEmode || (purpose != "preopen" ||
                                                                    att_ext == "jpg" ||
                                                                    att_ext == "jpeg" ||
                                                                    att_ext == "gif" ||
                                                                    att_ext == "bmp" ||
                                                                    att_ext == "tif" ||
                                                                    att_ext == "tiff" ||
                                                                    att_ext == "png" ||
                                                                    att_ext == "wmp" ||
                                                                    att_ext == "ico" ||
                                                                    att_ext == "html" ||
                                                                    att_ext == "htm" ||
                                                                    att_ext == "css" ||
                                                                    att_ext == "mht" ||
                                                                    att_ext == "txt" ||
                                                                    att_ext == "flv" ||
                                                                    att_ext == "fla" ||
                                                                    att_ext == "swf"
                                                                ))
                                                                {
                                                                    App.MimeBodyToFile(ent.Body, tmpPath + attachName);

                                                                    // A winmail.dat part is written and then unpacked by
                                                                    // App.TNEFExtract into tmpPath; its returned files,
                                                                    // not winmail.dat itself, are opened with OpenInApp
                                                                    // and listed below.
                                                                    if (oldName.ToLower() == "winmail.dat") filesTNEF = App.TNEFExtract(tmpPath + attachName, tmpPath);
                                                                    if (!String.IsNullOrEmpty(OpenInApp))
                                                                    {
                                                                        if (oldName.ToLower() == "winmail.dat")
                                                                        {
                                                                            if (filesTNEF != null)
                                                                            {
                                                                                foreach (string s in filesTNEF)
                                                                                {
                                                                                    if (App.SafeFileExists(s)) App.RunFileWithParam(OpenInApp, s);
                                                                                }
                                                                            }

                                                                        }
                                                                        else App.RunFileWithParam(OpenInApp, tmpPath + attachName);
                                                                    }
                                                                }
                                                            }
                                                        }
                                                        else
                                                        {
                                                            try
                                                            {
                                                                if (prvExtracting && needSave)
                                                                {
                                                                    LastExtractedEmail = null;
                                                                }
                                                            }
                                                            catch { }
                                                        }
                                                    }
                                                }
                                            }
                                            catch (Exception es2) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1645:   " + es2.Message); }

                                            // Without TNEF output the list holds just attachName,
                                            // so ordinary parts pass through the same listing
                                            // loop.
                                            if (filesTNEF.Count() == 0) filesTNEF.Add(attachName);

                                            foreach (string s2 in filesTNEF)
                                            {
                                                // Entries may be full paths from TNEF output or bare
                                                // names inside tmpPath. A "preview" call records
                                                // each name and path through SetPrvAttPathFile,
                                                // whether or not a file was written above.
                                                string s2File = System.IO.Path.IsPathRooted(s2) ? s2 : tmpPath + s2;
                                                string s2Name = System.IO.Path.GetFileName(s2File);
                                                if (purpose == "preview") SetPrvAttPathFile(s2Name, s2File);

                                                if (!OnlySaveAttachments)
                                                {
                                                    // A part is listed only on a full extraction, and
                                                    // inline Content-ID parts of an HTML message are
                                                    // left out unless App.ShowHtmlAtt is set.
                                                    if (contentIsntHTML || String.IsNullOrEmpty(ent.ContentID) || App.ShowHtmlAtt)
                                                    {
                                                        this.prvAttList.Add(s2Name);
                                                        AttsOpenMail.Add(s2File);

                                                        savedAtt += 1;
                                                        if (savedAtt > 3) savedAtt = 0;

                                                        attCount += 1;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            catch (Exception e3) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1646:   " + e3.Message); }
                        }
                    }
                    catch (Exception e4) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1647:   " + e4.Message); }

                    try
                    {
                        // Writes the relinked HTML back into bodyHTML; if saving throws, the
                        // earlier string stays.
                        documentHTML.Save(strWriter);
                        bodyHTML = strWriter.ToString();
                    }
                    catch { }
                    #endregion


                    bool isHtmlFileInAttachment = false, isTxtFileInAttachment = false;
                    // With no attachment part found, a side-file layout is tried: the input name
                    // starts with "e" in any case, its extension isn't ".eml", and the header
                    // holds "FileName: ". Files in the same folder named "f", then the rest of the
                    // input's base name, anything, and the same extension are taken as
                    // attachments. Example: "E0001.msg" is matched against "f0001*.msg".
                    if (kolAtt == 0)
                    {
                        try
                        {
                            string oldFileName = App.ExtractFileName(emlFile2);
                            string att_ext = App.ExtractFileExt(oldFileName);
                            if (oldFileName.Length > 0 && oldFileName.ToLower().Substring(0, 1) == "e" && oldFileName.Length > 1 && att_ext.ToLower() != ".eml" && mailMessage.Header.ToString().IndexOf("FileName: ") >= 0)
                            {
                                try
                                {

                                    int prAtt = 0;
                                    // attN is the header's filename value, cleaned; its Nth line,
                                    // with spaces and commas removed, names the Nth matched file.
                                    string attN = App.RemoveEndLineBreaks(App.UnprintableRemove(mailMessage.Header.GetFirst("filename").ValueToString()));
                                    string[] attN2 = System.IO.Directory.GetFiles(System.IO.Path.GetDirectoryName(emlFile2), "f" + App.ExtractFileNameWithoutExt(oldFileName).Substring(1) + "*" + att_ext);

                                    foreach (string o in attN2)
                                    {
                                        prAtt += 1;
                                        int t2 = 0;
                                        string t3 = "";
                                        foreach (string s in App.LinesToStringList(attN, true, false))
                                        {
                                            t2 += 1;
                                            if (t2 == prAtt)
                                            {
                                                t3 = App.RemoveSpaces(App.RemoveChar(App.RemoveSpaces(s), ','));
                                                break;
                                            }
                                        }
                                        if (t3.Length == 0)
                                        {
                                            // Without such a line, a single matched file with a
                                            // one-line, comma-free value takes the whole value as
                                            // its name; otherwise the file's own name is used.
                                            if (attN2.Count() == 1 && attN.IndexOf(",") < 0 && attN.IndexOf(System.Environment.NewLine) < 0) t3 = attN;
                                            else t3 = App.ExtractFileName(o);
                                        }

                                        if (t3.Length > 0)
                                        {
                                            bool annexedAdded = false;
                                            int poz = t3.IndexOf(".");
                                            // poz > 1 needs at least two characters before the
                                            // first dot and something after it. An htm or mht file
                                            // fills bodyHTML when there is none, a txt file fills
                                            // an empty bodyTEXT, each read as UTF-8; a read
                                            // failure clears the flag, and the file is then
                                            // handled as an attachment.
                                            if (poz > 1 && poz < t3.Length - 1)
                                            {
                                                string c2 = t3.Substring(poz + 1).ToLower();
                                                isHtmlFileInAttachment = bodyHTML.Length == 0 && (c2.IndexOf("htm") >= 0 || c2.IndexOf("mht") >= 0);

                                                isTxtFileInAttachment = bodyTEXT.Length == 0 && c2.IndexOf("txt") >= 0;
                                                if (isHtmlFileInAttachment)
                                                {
                                                    try
                                                    {
                                                        bodyHTML = App.TextFromFile(o, System.Text.Encoding.UTF8);
                                                    }
                                                    catch { isHtmlFileInAttachment = false; }
                                                }
                                                else if (isTxtFileInAttachment)
                                                {
                                                    try
                                                    {
                                                        bodyTEXT = App.TextFromFile(o, System.Text.Encoding.UTF8);
                                                    }
                                                    catch { isTxtFileInAttachment = false; }
                                                }

                                                annexedAdded = isHtmlFileInAttachment || isTxtFileInAttachment;
                                            }

                                            // Other files are copied into tmpPath under a numbered
                                            // name and listed on a full extraction; an empty text
                                            // body is set to App.HaveAttach.
                                            if (!annexedAdded)
                                            {
                                                if (bodyTEXT.Length == 0) bodyTEXT = App.HaveAttach;

                                                t3 = App.SetNumNameFile(tmpPath, t3);
                                                string tt = tmpPath + t3;

                                                System.IO.File.Copy(o, tt);
                                                if (!OnlySaveAttachments)
                                                {
                                                    AttsOpenMail.Add(tt);
                                                    savedAtt += 1;

                                                    if (savedAtt > 3) savedAtt = 0;

                                                    attCount += 1;
                                                }
                                            }
                                        }
                                    }
                                }
                                catch (Exception e5) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1648:   " + e5.Message); }
                            }
                        }
                        catch (Exception e6) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1649:   " + e6.Message); }
                    }

                    // A message with no body text at all still yields a text file: a single space,
                    // or App.HaveAttach when attachment parts were counted.
                    if (bodyHTML.Length == 0 && bodyTEXT.Length == 0)
                    {
                        bodyTEXT = " ";
                        if (kolAtt > 0) bodyTEXT = App.HaveAttach;
                    }

                    bResult = true;
                    if (!OnlySaveAttachments)
                    {
                        if (!contentIsntHTML && !isHtmlFileInAttachment)
                        {
                            // An old body file must go: if it can't be deleted, the call returns
                            // false rather than leave an earlier body in place of this message's.
                            if (App.SafeFileExists(bodyHTMLFile)) App.isFileDeleted(bodyHTMLFile);
                            if (App.SafeFileExists(bodyHTMLFile))
                            {
                                App.InformHide();
                                PreviewStatus(false);
                                return false;
                            }
                        }
                        if (!isTxtFileInAttachment)
                        {
                            if (App.SafeFileExists(bodyTEXTFile)) App.isFileDeleted(bodyTEXTFile);
                            if (App.SafeFileExists(bodyTEXTFile))
                            {
                                App.InformHide();
                                PreviewStatus(false);
                                return false;
                            }
                        }

                        // A charset of three characters or fewer, after removing spaces and line
                        // breaks, is cleared: " utf" becomes "", while "utf-8" stays.
                        if (charSet.Replace(" ", "").Replace(System.Environment.NewLine, "").Length <= 3) charSet = "";

                        if (!contentIsntHTML && bodyHTML.Length > 0)
                        {
                            Encoding enfFile3 = Encoding.Unicode;
                            // App.SmartHtml receives the saved attachment names along with the
                            // HTML.
                            string bodyHtmlFile = App.SmartHtml(bodyHTML, treplacedFiles);

                            // With no charset in the headers and a KOI8 encoding detected, the
                            // HTML is converted by App.Win1251ToKoi8, and the conversion is kept
                            // when it has fewer upper-case letters. Example: 15 against 120 in the
                            // original keeps the converted text.
                            if (!foundCharsetInHeader)
                            {
                                try
                                {
                                    if (enc.BodyName.ToLower().IndexOf("koi8") >= 0)
                                    {
                                        string toTestKoi = App.Win1251ToKoi8(bodyHtmlFile);
                                        if (toTestKoi.Length > 0 && App.UpperCount(toTestKoi) < App.UpperCount(bodyHtmlFile)) bodyHtmlFile = toTestKoi;
                                    }
                                }
                                catch { }
                            }

                            // body.html is written in UTF-16 (Encoding.Unicode).
                            App.StringToFile(bodyHtmlFile, bodyHTMLFile, enfFile3);
                        }
                    }

                    if (bodyTEXT.Length > 0 || bodyHTML.Length == 0)
                    {

                        // The uudecode and raw-read steps need the input file to exist and some
                        // text body.
                        if (App.SafeFileExists(emlFile2) && bodyTEXT.Length > 0)
                        {
                            // A uuencoded block is found by "begin 666 " in the parsed text. Text
                            // before it stays as the body and text after its end line is appended;
                            // a block at position 0 leaves the body empty. The slice from uuePos +
                            // KOL_SCENA_STR onward is kept in uue for the fallback decode.
                            int uuePos = MessageBody.IndexOf("begin 666 ");
                            if (uuePos >= 0)
                            {
                                string uue = "";
                                ElvaLia.UUEncode uul;

                                if (uuePos > 0)
                                {
                                    try
                                    {
                                        bodyTEXT = MessageBody.Substring(0, uuePos);
                                        uue = App.RemoveEndLineBreaks(MessageBody.Substring(uuePos + KOL_SCENA_STR));


                                        // The search starts at the beginning of the string that
                                        // has already been cut after uuePos. Both terminators,
                                        // "\nend\n" and "\nend\r", are five characters long, and
                                        // the +4 skip keeps the last character, the "\n" or "\r".
                                        int endPosChechUUEnoCod = uue.ToLower().IndexOf("\nend\n");
                                        if (endPosChechUUEnoCod < 0) endPosChechUUEnoCod = uue.ToLower().IndexOf("\nend\r");

                                        if (endPosChechUUEnoCod > 0)
                                        {
                                            bodyTEXT += App.RemoveEndLineBreaks(uue.Substring(endPosChechUUEnoCod + 4));
                                            uue = App.RemoveEndLineBreaks(uue.Substring(0, endPosChechUUEnoCod));
                                        }


                                        MessageBody = bodyTEXT;
                                    }
                                    catch (Exception e7) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1653:   " + e7.Message); }
                                }
                                else
                                {
                                    bodyTEXT = "";
                                    MessageBody = bodyTEXT;
                                }

                                // The decoder reads GlobalSMimeResultFile, not the parsed text,
                                // and writes into tmpPath; each file it reports is listed, in
                                // attachments-only mode too.
                                uul = new ElvaLia.UUEncode();
                                try
                                {
                                    uul.Decode(GlobalSMimeResultFile, tmpPath);
                                    if (uul.files.Count > 0)
                                    {
                                        foreach (string s in uul.files)
                                        {
                                            AttsOpenMail.Add(s);
                                            savedAtt += 1;

                                            if (savedAtt > 3) savedAtt = 0;
                                            attCount += 1;
                                        }
                                    }
                                    else
                                    {
                                        try
                                        {
                                            string newUueFName = "";
                                            // Fallback when that decoder reports nothing: the
                                            // first line of uue, with spaces removed and any path
                                            // stripped, is the file name, and the rest is decoded
                                            // into tmpPath. Example: "pic.jpg\nM..." writes
                                            // tmpPath + "pic.jpg"; an empty first line or a name
                                            // of "." or ".." skips the decode.
                                            int needPos = uue.IndexOf("\n");
                                            if (needPos > 0)
                                            {
                                                newUueFName = System.IO.Path.GetFileName(App.RemoveSpaces(uue.Substring(0, needPos)));
                                                if (newUueFName == "." || newUueFName == "..") newUueFName = "";
                                                uue = App.RemoveEndLineBreaks(uue.Substring(needPos));
                                            }
                                            if (!String.IsNullOrEmpty(uue) && !String.IsNullOrEmpty(newUueFName))
                                            {
                                                string attFile = tmpPath + newUueFName;
                                                Uuencode.UUDecode(uue, attFile);

                                                if (App.SafeFileExists(attFile))
                                                {
                                                    AttsOpenMail.Add(attFile);
                                                    savedAtt += 1;

                                                    if (savedAtt > 3) savedAtt = 0;
                                                    attCount += 1;
                                                }
                                            }
                                        }
                                        catch { }
                                    }
                                }
                                catch { }
                            }


                            // When the text is uuencoded or no charset was found, the raw file
                            // text is read, with enc if detection is on, to compare with the
                            // parsed body.
                            if (isXDioPostEncoding_uu || !foundCharsetInHeader)
                            {
                                try
                                {
                                    string newMAIL_TEXT = "";
                                    string att = "";

                                    if (App.doGetFileEncoding) newMAIL_TEXT = App.TextFromFile(GlobalSMimeResultFile, enc);
                                    else newMAIL_TEXT = App.TextFromFile(GlobalSMimeResultFile);

                                    if (uuePos >= 0)
                                    {
                                        // The uu block is cut from the raw text the same way: the
                                        // text before "begin 666 " is kept together with what
                                        // follows the end line, and a block at position 0 empties
                                        // the raw text.
                                        uuePos = newMAIL_TEXT.IndexOf("begin 666 ");
                                        int endPosChechUUEnoCod = newMAIL_TEXT.ToLower().IndexOf("\nend\n", uuePos);
                                        if (endPosChechUUEnoCod < 0) endPosChechUUEnoCod = newMAIL_TEXT.ToLower().IndexOf("\nend\r", uuePos);

                                        if (endPosChechUUEnoCod > 0)
                                        {
                                            att = App.RemoveEndLineBreaks(newMAIL_TEXT.Substring(endPosChechUUEnoCod + 4));
                                        }

                                        if (uuePos > 0)
                                        {
                                            try
                                            {
                                                newMAIL_TEXT = newMAIL_TEXT.Substring(0, uuePos) + att;

                                            }
                                            catch (Exception ev) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1655:   " + ev.Message); }
                                        }
                                        else
                                        {
                                            newMAIL_TEXT = "";
                                        }
                                    }

                                    try
                                    {
                                        // Only the tail of the raw text matching the parsed body's
                                        // length is kept. Example: 5000 raw characters against a
                                        // 1200-character body keeps the last 1200.
                                        if (MessageBody.Length > 0 && newMAIL_TEXT.Length > MessageBody.Length)
                                            newMAIL_TEXT = newMAIL_TEXT.Substring(newMAIL_TEXT.Length - MessageBody.Length);
                                    }
                                    catch (Exception ew) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1656:   " + ew.Message); }

                                    // The raw text replaces the body only when the parsed text
                                    // contains "????", the raw text has no more '?' characters
                                    // than it, and the header lacks "charset="; when this block
                                    // runs, bodyTEXT and MessageBody both end up holding the raw
                                    // text.
                                    if (MessageBody.IndexOf("????") >= 0 &&
                                        App.CharCount(newMAIL_TEXT, '?') <= App.CharCount(MessageBody, '?') && mailMessage.Header.ToString().ToLower().IndexOf("charset=") < 0
                                    )
                                    {

                                        MessageBody = newMAIL_TEXT;
                                        if (
                                            newMAIL_TEXT != MessageBody &&
                                            App.CharCount(newMAIL_TEXT, '?') <= App.CharCount(MessageBody, '?') &&
                                            App.CharCount(newMAIL_TEXT, '=') <= App.CharCount(MessageBody, '=')
                                        ) bodyTEXT = newMAIL_TEXT;
                                        else
                                        {
                                            bodyTEXT = newMAIL_TEXT;
                                            if (
                                                App.LowerCount(newMAIL_TEXT) >= App.LowerCount(MessageBody) &&
                                                App.CharCount(newMAIL_TEXT, '?') <= App.CharCount(MessageBody, '?') &&
                                                App.CharCount(newMAIL_TEXT, '=') <= App.CharCount(MessageBody, '=')
                                            ) MessageBody = newMAIL_TEXT;
                                        }
                                    }
                                }
                                catch (Exception ef) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1657:   " + ef.Message); }
                            }
                        }

                        if (!OnlySaveAttachments)
                        {
                            if (SMIMEmode) myMessage = MYMessage;
                            // body.txt is written in UTF-16 with unprintable characters and
                            // trailing line breaks removed; attachments-only calls don't write it.
                            App.StringToFile(App.RemoveEndLineBreaks(App.UnprintableRemove(bodyTEXT, 0)), bodyTEXTFile, System.Text.Encoding.Unicode);
                        }
                    }

                    if (!OnlySaveAttachments)
                    {
                        // On a full extraction the result is whether a body file now exists; in
                        // attachments-only mode it stays true once this point is reached.
                        bResult = App.SafeFileExists(bodyHTMLFile) || App.SafeFileExists(bodyTEXTFile);
                        try
                        {
                            // For a "DP_BugReport" message body.txt is overwritten with the
                            // decrypted body when gotServer is set, and with empty text otherwise.
                            // Line endings become CRLF: "a\rb\nc" turns into "a\r\nb\r\nc". App.gp
                            // is set to whether decryption gave text, and the gotServer check
                            // above skips the password prompt while App.gp is true.
                            if (DioTask.isTask(mailMessage, "DP_BugReport"))
                            {
                                string tmpMsg = "";
                                try
                                {
                                    if (gotServer)
                                    {
                                        tmpMsg = CryptString.DecryptS(App.UnprintableRemove(mailMessage.BodyText));
                                        App.gp = tmpMsg.Length > 0;
                                    }
                                }
                                catch (Exception eg) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1658:   " + eg.Message); }

                                App.StringToFile(App.UnprintableRemove(tmpMsg, 0).Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "\r\n"), bodyTEXTFile, System.Text.Encoding.Unicode);
                            }
                        }
                        catch (Exception eh) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1659:   " + eh.Message); }
                    }

                    try
                    {
                        // Reached only when the steps above finish; an exception earlier goes to
                        // the outer catch and is only logged.
                        mailMessage.Dispose();
                    }
                    catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1660:   " + ex.Message); }
                }
                catch (Exception ei) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1661:   " + ei.Message); }

                // Intermediate files are deleted when their path differs case-insensitively from
                // the input's: an unwrapped or extracted copy in emlFileX, and an S/MIME result in
                // GlobalSMimeResultFile.
                if (emlFileX.Length > 0 && emlFileX.ToLower() != (emlFile2).ToLower())
                {
                    App.WaitForDeleteFile(emlFileX);
                }

                if (GlobalSMimeResultFile.Length > 0 && GlobalSMimeResultFile.ToLower() != (emlFile2).ToLower())
                {
                    App.WaitForDeleteFile(GlobalSMimeResultFile);
                }

                if (oldEmlFileX.Length > 0 && oldEmlFileX.ToLower() != (emlFile2).ToLower())
                {
                    App.WaitForDeleteFile(oldEmlFileX);
                }
            }
            catch (Exception ej) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1662:   " + ej.Message); }

            App.InformHide();

            // A successful "preopen" outside S/MIME mode queues a second pass. The g_ fields get
            // this call's input, folder and message with purpose "openmsg" and attachments-only
            // set, and a short-lived thread posts the parameterless ExtractEmail to this window's
            // dispatcher at SystemIdle, so it runs on the dispatcher thread once pending work is
            // done.
            if (bResult && !SMIMEmode)
            {
                if (purpose == "preopen")
                {

                    try
                    {
                        g_emlFile2 = emlFile2;
                        g_tmpPath = tmpPath;
                        g_purpose = "openmsg";
                        g_myMessage = myMessage;
                        g_OnlySaveAttachments = true;

                        System.Threading.Thread th3 = new System.Threading.Thread(delegate()
                        {
                            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.SystemIdle, new System.Action(() =>
                            {
                                ExtractEmail();
                            }
                            ));
                        });

                        th3.Start();
                    }
                    catch (Exception e72) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1664:   " + e72.Message); }
                }
            }

            PreviewStatus(false);
            return bResult;
        }

        /// <summary>
        /// The name of an attachment part: the Content-Disposition filename, then the Content-Type
        /// name, then any content-type parameter spelled like "filename"; without one, the name
        /// App.GenEntityFileName gives with the suffix part, or "" when part is null. The name
        /// comes decoded (DecodeString) and fit for a file name.
        /// </summary>
        public string GetAttachName(DP_Email.Net.MIME.MIME_Entity ent, string part)
        {
            string attachName = "";
            bool neededName = false;
            try
            {
                // A Content-Disposition filename that is present but empty leaves neededName
                // false, so the Content-Type name is tried next.
                if (ent.ContentDisposition != null && ent.ContentDisposition.Param_FileName != null)
                {
                    attachName = ent.ContentDisposition.Param_FileName;
                    neededName = attachName.Length > 0;
                }
                else neededName = false;
            }
            catch (Exception eb) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1641:   " + eb.Message); }

            if (!neededName)
            {
                try
                {
                    // A null ent or ContentType yields "" here; an exception at any step is only
                    // logged in debug mode and leads to the next source.
                    if (ent != null && ent.ContentType != null && ent.ContentType.Param_Name != null) attachName = ent.ContentType.Param_Name;
                    else attachName = "";
                    neededName = attachName != null && attachName.Length > 0;
                }
                catch (Exception ec) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1642:   " + ec.Message); }
            }

            if (!neededName)
            {
                try
                {
                    // Parameter names are compared in lower case against four spellings, and a
                    // later match overwrites an earlier one, so the last wins; if that one is
                    // empty, the fallback below applies. Example: filename=a.txt followed by an
                    // empty file_name ends with the fallback name.
                    foreach (DP_Email.Net.MIME.MIME_h_Parameter repl in ent.ContentType.Parameters)
                    {
                        if (repl.Name.ToLower() == "filename" || repl.Name.ToLower() == "file-name" || repl.Name.ToLower() == "file name" || repl.Name.ToLower() == "file_name")
                        {
                            attachName = repl.Value;
                            neededName = attachName.Length > 0;
                        }
                    }
                }
                catch (Exception eg) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1643:   " + eg.Message); }
            }
            // ExtractEmail passes null for part, so a nameless part comes back as "" and the
            // caller builds its own numbered name.
            if (!neededName) attachName = part == null ? "" : App.GenEntityFileName(ent, part);
            return App.StringToFilename(DecodeString(attachName));
        }
    }
}
