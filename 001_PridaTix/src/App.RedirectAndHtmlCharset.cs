/*
 * Static helpers on App for a mail client. They test a POP3 or SMTP login, parse stored message
 * files into Mail_Message objects, insert HTML fragments into HTML files, and work out the text
 * encoding of a file. RedirectOriginalMessage chains several of them: it parses a stored message
 * through the same prefix-then-full-file scheme as OpenMailFile, writes a re-addressed copy plus
 * an entry in the outbox messages.xml, then calls UpdateMailFlag on the source entry.
 * InsertToHtmlFile relies on getFileEncoding (which uses HtmlCharsetRead) and on
 * HtmlCharsetRemove. Shared static state such as SizeOpenMIME, NewMailEncoding, DebugMode and the
 * mail-list update fields is read or set here. Most methods catch their own exceptions and return
 * a default (false, null, empty string).
 */
using System;
using System.Windows;
using DP_Email.Net.SMTP.Client;
using DP_Email.Net.POP3.Client;
using System.IO;
using System.Xml.Linq;
using System.Linq;
using DP_Email.Net.Mail;
using System.Text;
using System.Collections;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Net;
using System.Diagnostics;
using Application = System.Windows.Application;
using DP_Capture;
using DP_Contacts;

namespace PridaTix
{
    public partial class App : Application
    {
        /// <summary>
        /// Returns true only when a login attempt leaves the connection open. It returns false for
        /// an empty host, user or password, for a port of zero or less, and for any protocol string
        /// other than "pop3" or "smtp". Exceptions from connecting or authenticating are swallowed
        /// and leave the result false.
        /// </summary>
        public static bool CheckMailBox(string prot, string host, int port, string user, string pass, bool auth)
       {
           bool result = false;
           try
           {
               if (!string.IsNullOrEmpty(host) && !string.IsNullOrEmpty(user) && !string.IsNullOrEmpty(pass) && port > 0)
               {
                   switch (prot)
                   {
                       case "pop3":
                           POP3_Client pop = new POP3_Client();
                           try
                           {
                               // Port 995 is the usual implicit-TLS POP3 port; any other port
                               // connects without SSL.
                               bool SSL = port == 995;
                               pop.Connect(host, port, SSL);
                               pop.Authenticate(user, pass, true);
                               // The result is read after Authenticate, so a login that throws
                               // skips this line and the result stays false.
                               result = pop.IsConnected;
                           }
                           catch { }
                           // The disconnect has its own try, so the session is closed even after a
                           // failed login, and a disconnect error does not change the result.
                           try
                           {
                               if (pop.IsConnected) pop.Disconnect();
                           }
                           catch { }
                           break;

                       case "smtp":
                           SMTP_Client smtp = new SMTP_Client();
                           try
                           {
                               // Port 587 upgrades an open plain connection with STARTTLS, port
                               // 465 uses TLS from the start, and any other port stays plain. For
                               // example, port 25 with auth false only connects and greets, and
                               // reports true if still connected.
                               bool EnableTls = port == 587;
                               bool SSL = port == 465;
                               smtp.Connect(host, port, SSL);
                               // The greeting is sent with the server host string as its name
                               // argument.
                               smtp.EhloHelo(host);
                               if (SSL) /* do Authentication */
                               {
                                   // With implicit TLS the library picks the strongest login
                                   // method it supports for these credentials.
                                   smtp.Auth(smtp.AuthGetStrongestMethod(user, pass));
                               }
                               else
                               {
                                   if (EnableTls) smtp.StartTLS();
                                   // On 587 a login always happens; on other plain ports only when
                                   // the caller sets auth.
                                   if (EnableTls || auth) smtp.Authenticate(user, pass);
                               }
                               result = smtp.IsConnected;

                           }
                           catch (Exception)
                           {
                           }
                           try { if (smtp.IsConnected) smtp.Disconnect(); }
                           catch { }
                           break;
                   }
               }
           }
           catch { }
           return result;
       }

        /// <summary>
        /// Parses a stored message file and returns null for an empty or missing path, or when
        /// every attempt fails. With shortpart set, only the first SizeOpenMIME bytes are parsed,
        /// which is quicker for large files. Otherwise, or if that fails, the whole file is parsed.
        /// If the full parse throws, the file is read as text in its detected encoding, stripped of
        /// unprintable characters and parsed again from bytes.
        /// </summary>
        public static Mail_Message OpenMailFile(string mailFile, bool shortpart=false)
        {
            Mail_Message retMessage = null;
            if (!string.IsNullOrEmpty(mailFile) && SafeFileExists(mailFile))
            {
                if (shortpart)
                {
                    if (SizeOpenMIME > 0)
                    {
                        // The buffer always has SizeOpenMIME bytes; a shorter file leaves the rest
                        // of the buffer zero.
                        byte[] fBytes = new byte[SizeOpenMIME];
                        try
                        {
                            using (FileStream fs = new FileStream(mailFile, FileMode.Open, FileAccess.Read))
                            {
                                fs.Read(fBytes, 0, fBytes.Length);
                                fs.Close();
                            }
                            retMessage = Mail_Message.ParseFromByte(fBytes);
                            try
                            {
                                // Unprintable characters in the subject suggest a wrong charset,
                                // so the same bytes are parsed again with NewMailEncoding.
                                if (UnprintableExists(retMessage.Subject))
                                {
                                    retMessage.Dispose();
                                    retMessage = Mail_Message.ParseFromByte(fBytes, NewMailEncoding);
                                }
                            }
                            catch (Exception err4)
                            {
                                if (DebugMode) DebugMsg("СОБЫТИЕ №1325:   " + err4.Message);
                            }
                        }
                        catch { }
                    }
                    // The recursive call passes shortpart false, so it goes straight to the
                    // full-file parse and cannot recurse again.
                    if (retMessage == null)
                    {
                        retMessage = OpenMailFile(mailFile);
                    }
                    if (retMessage != null)
                    {
                        return retMessage;
                    }
                }
                try
                {
                    retMessage = Mail_Message.ParseFromFile(mailFile);
                }
                catch
                {
                    // Fallback path, used when the library cannot parse the raw file.
                    Encoding fileEncoding = getFileEncoding(mailFile);
                    string sHtml = TextFromFile(mailFile, fileEncoding);
                    if (!string.IsNullOrEmpty(sHtml))
                    {
                        sHtml = UnprintableRemove(sHtml);
                        if (!string.IsNullOrEmpty(sHtml))
                        {
                            // The text is re-encoded with the encoding it was read in, and that
                            // same encoding is passed to the parser so both sides agree.
                            byte[] bytes = fileEncoding.GetBytes(sHtml);
                            if (bytes.Length > 0)
                            {
                                retMessage = Mail_Message.ParseFromByte(bytes, fileEncoding);
                            }
                        }
                    }
                }
            }
            return retMessage;
        }


        public static string StringToUriString(string address)
       {
           string retStr = address;
           if (!string.IsNullOrEmpty(address))
           {
               if (retStr.IndexOf("<") > 0)
               {
                   retStr = retStr.Substring(0, retStr.IndexOf("<"));
               }
               if (retStr.IndexOf(">") > 0)
               {
                   retStr = retStr.Substring(0, retStr.IndexOf(">"));
               }
           }
            return retStr;
       }


        public static Uri StringToUri(string address)
       {
            try
            {
                if (!string.IsNullOrEmpty(address))
                {
                    string Str = StringToUriString(address);
                    if (!string.IsNullOrEmpty(Str))
                    {
                        if (Str.IndexOf(":") < 0 && (Str.Substring(0, 1) != "/") && Str.IndexOf("\\") < 0)
                        {
                            Str = "http://" + Str;
                        }
                        return new Uri(Str);
                    }                
                }
            }
            catch (Exception){}
            return null;
       }



       /// <summary>
       /// Inserts the HTML fragment str into an HTML file. A missing file is created containing
       /// only "&lt;html&gt;" + str + "&lt;/html&gt;". For an existing file, str is placed right
       /// after the first "&lt;body" tag, which is rebuilt with TagHtmlStyle. If there is no body
       /// tag, the fragment goes in at line index iInsertAtLineNumber. The file is then rewritten
       /// in UTF-8 after bare html tags are removed, the charset is rewritten and SmartHtml is
       /// applied.
       /// </summary>
       public static void InsertToHtmlFile(string str, string strInsertAtLine, string filepath, int iInsertAtLineNumber = 0)
       {
           try
           {
                   //## Если файл не существует - то создаем его
                if (filepath.Length == 0 || !SafeFileExists(filepath))
                {
                    // A new file is written in DP_Encoding; existing files are rewritten in UTF-8
                    // at the end.
                    StringToFile("<html>" + str + "</html>", filepath, DP_Encoding);
                    return;
                }
                ArrayList arFileText = new ArrayList();
                Encoding fileEncoding = DP_Encoding;
                if (SafeFileExists(filepath))
                {
                    // The detected encoding is used so that non-UTF-8 files are read correctly
                    // before they are rewritten.
                    fileEncoding = getFileEncoding(filepath);
                }
                StreamReader objReader = new StreamReader(filepath, fileEncoding);
                string sLine = null;

                string sFirstPart = "";
                string sTagHtml = "<body";
                bool was_insert_tag = false;
                string myHtmlText = "";

                //ЕСЛИ ПЕЧАТЬ, ТО УДАЛЯЕМ ВСЕ КАРТИНЫ И ТАБЛИЦЫ И ДРУГОЕ, ЧТО НЕ ТЕКСТ, ССЫЛКИ И ФОРМУЛЫ В HTML ВЕРСИИ ЛИСТА
                bool isPrintHtml = filepath.IndexOf("print.html") >= 0;

                using (objReader)
                while ((sLine = objReader.ReadLine()) != null)
                {
                    if (isPrintHtml)
                    {
                        sLine = RemoveTagsKW(sLine);
                    }
                    // Every line gets strInsertAtLine and " \r\n" appended, which keeps the line
                    // breaks when the pieces are joined later.
                    sLine = sLine + strInsertAtLine + " \r\n";

                    // The check is case-insensitive, and was_insert_tag limits the insertion to
                    // the first line containing "<body".
                    if (!was_insert_tag && sLine.ToLower().IndexOf(sTagHtml,0) >= 0)
                    {
                        
                        //## Ищем строку в которой начинается тэг "<body"
                        int point_find;
                        point_find = sLine.ToLower().IndexOf(sTagHtml, 0);
                         if (point_find > 0)
                          {
                                //## Если есть текст до "<body" то запоминаем его
                               sFirstPart = sLine.Substring(0,point_find);
                               //## И вставляем этот текст перед вставляемым HTML
                               arFileText.Add(sFirstPart);
                          }
                            //## Вставляем стиль для всего текста в начале "<body"
                            arFileText.Add(sTagHtml + " " + TagHtmlStyle + ">" + str);
                            //## Если после есть текст еще то запоминаем его
                            int point_end = sLine.IndexOf('>', point_find);
                            // Only text after the original body tag's '>' is kept, so its
                            // attributes are dropped. Example: "xx<body bgcolor=red>Hi" yields
                            // "xx", then "<body STYLE>"+str, then "Hi \r\n". If the line has no
                            // '>', point_end is -1 and the text from "<body" onward is appended
                            // instead.
                            if (point_end + 1 < sLine.Length)
                            {
                                    arFileText.Add(point_end >= 0 ? sLine.Substring(point_end + 1) : sLine.Substring(point_find));
                            }
                            was_insert_tag = true;
                       
                    }
                    else
                    {
                    //## Все остальные строчки просто запоминаем
                       arFileText.Add(sLine);
                    }
                }
                objReader.Close();
                objReader.Dispose();
               //## Впихиваем запрашиваемую строчку
               if (!was_insert_tag)
               {
                   // Example: with 5 lines and index 0, "<HTML style>"+str is prepended. With
                   // index 10, str is appended without the wrapper because the list is too short.
                   if (arFileText.Count > iInsertAtLineNumber)
                   {
                       arFileText.Insert(iInsertAtLineNumber, "<HTML " + TagHtmlStyle + ">" + str);
                   }
                   else
                   {
                       arFileText.Add(str);
                   }
               }
               else
               {
                   // An attributed "<HTML " opening is still added when a body tag was found. It
                   // survives the replacements below, which only strip the bare "<html>" and
                   // "<html >" forms in either case.
                   if (arFileText.Count > iInsertAtLineNumber)
                   {
                       arFileText.Insert(iInsertAtLineNumber, "<HTML " + TagHtmlStyle + ">");
                   }
               }
                //## И выдираем текст из всех элементов, чтоб сохранить в файле
                var sb = new StringBuilder("");
                foreach (var value in arFileText)
                {
                    sb.Append(value);
                }

                // The joined text has its trailing line breaks trimmed by RemoveEndLineBreaks
                // before the final rewrite.
                myHtmlText += RemoveEndLineBreaks(sb.ToString()); 
                // WaitForDeleteFile is called on the path before the rewrite so the new text
                // replaces the file.
                WaitForDeleteFile(filepath);
                // The steps run in this order: strip bare html open and close tags in both cases,
                // rewrite the first charset value to NewMailEncoding, apply SmartHtml, then wrap
                // each upper-case occurrence of OpenForRead2 in a link to itself, and write as
                // UTF-8.
                TextToFile(SmartHtml(HtmlCharsetRemove(myHtmlText.Replace("<html>", "").Replace("<html >", "").Replace("<HTML>", "").Replace("<HTML >", "").Replace("</html>", "").Replace("</html >", "").Replace("</HTML>", "").Replace("</HTML >", "")).Replace(OpenForRead2.ToUpper(), "<a href=\"" + OpenForRead2.ToUpper() + "\">" + OpenForRead2.ToUpper() + "</a>")), filepath, Encoding.UTF8);
           }
            catch (Exception err2){if (DebugMode) DebugMsg("СОБЫТИЕ №200:   " + err2.Message);}
       }



       /// <summary>
       /// Picks the encoding for reading a file. An empty path, the extensions .cmd, .hdr, .xml and
       /// .ini, and names containing "debug" all return NewMailEncoding. For other existing files
       /// (except SignatureFileName, HFile and TFile), a usable charset= value in the text wins.
       /// Otherwise htm* and txt* files go through GetFileEncoding with content checks, and
       /// everything else, or any error, gives NewMailEncoding.
       /// </summary>
       public static Encoding getFileEncoding(string filePath)
       {
           if (string.IsNullOrEmpty(filePath)) return NewMailEncoding;

           string fileExt = ExtractFileExt(filePath).ToLower();
           if (fileExt == ".cmd" || fileExt == ".hdr" || fileExt == ".xml" || fileExt == ".ini")
           {
               return NewMailEncoding;
           }
           string fileName = ExtractFileName(filePath).ToLower();
           if (fileName.IndexOf("debug") >= 0)
           {
               return NewMailEncoding;
           }
           Encoding fileEncoding = NewMailEncoding;
           try
           {
               // fileName is lower-cased, so it only matches SignatureFileName, HFile or TFile if
               // those are lower-case too.
               if (!string.IsNullOrEmpty(filePath) && fileName != SignatureFileName && fileName != HFile && fileName != TFile && SafeFileExists(filePath))
               {
                   #region Прочтение кодировки в тэге <HEAD><META charset=*кодировка*>
                   try
                   {
                       Encoding htmlEncoding = null;
                       if (!string.IsNullOrEmpty(filePath) && SafeFileExists(filePath))
                       {
                           // The whole file is read with NewMailEncoding and searched for the
                           // first "charset=". Example: a page containing charset=windows-1251
                           // returns that encoding.
                           string encodingStr = HtmlCharsetRead(TextFromFile(filePath, fileEncoding), "charset");
                           if (!string.IsNullOrEmpty(encodingStr))
                           {
                               // GetEncoding throws for an unknown name; the catch then moves on
                               // to the content-based checks.
                               htmlEncoding = Encoding.GetEncoding(encodingStr);
                           }
                           if (htmlEncoding != null)
                           {
                               return htmlEncoding;
                           }
                       }
                   }
                   catch { }
                   #endregion
                   if (fileExt.IndexOf("htm") >= 0)
                   {
                       fileEncoding = GetFileEncoding(filePath);
                       // If the text read with GetFileEncoding's result shows unprintable
                       // characters, StreamReader's byte-order-mark detection is used instead.
                       if (UnprintableExists(TextFromFile(filePath, fileEncoding)))
                       {
                           using (StreamReader objReader = new StreamReader(filePath, true)) //detect encoding=true
                           {
                               fileEncoding = objReader.CurrentEncoding;
                           }
                       }
                   }
                   else if (fileExt.IndexOf("txt") >= 0)
                   {
                       fileEncoding = GetFileEncoding(filePath);
                       if (UnprintableExists(TextFromFile(filePath, fileEncoding)))
                       {
                           // For text files, unprintable characters fall back to NewMailEncoding.
                           fileEncoding = NewMailEncoding;
                       }
                   }
               }
           }
           catch
           {
               fileEncoding = NewMailEncoding;
           }
           return fileEncoding;
       }

       /// <summary>
       /// Wraps File.Exists and returns false for a null or empty name without touching the file
       /// system.
       /// </summary>
       public static bool SafeFileExists(string filename)
       {
           bool isExists = false;
           try
           {
               if (!string.IsNullOrEmpty(filename))
               {
                   isExists = File.Exists(filename);
               }
           }
           catch
           {
               isExists = true;
           }
           return isExists;
       }

       /// <summary>
       /// Returns the value after the first "tagName=" (matched case-insensitively) with its
       /// original case. The value ends at the nearest later quote, double quote, '&gt;', space,
       /// CRLF or end of text, and is then cleaned of quotes, slashes, '=', '&gt;', spaces and '?'.
       /// Returns "" when the tag is not found.
       /// </summary>
       public static string HtmlCharsetRead(string myHtml, string tagName = "charset")
       {
           string retStr = "";
           if (!string.IsNullOrEmpty(myHtml))
           {
               string L_myHtml = myHtml.ToLower();
               int Point1 = L_myHtml.IndexOf(tagName + "=");
               if (Point1 >= 0)
               {
                   Point1 = Point1 + tagName.Length + 1;
                   if (Point1 >= 0)
                   {
                       int Point2 = L_myHtml.IndexOf("'", Point1);
                       int Point3 = L_myHtml.IndexOf('"', Point1);
                       int Point4 = L_myHtml.IndexOf('>', Point1);
                       int Point5 = L_myHtml.IndexOf(' ', Point1);
                       int Point6 = L_myHtml.IndexOf("\r\n", Point1);
                       int Point7 = myHtml.Length;
                       // A terminator exactly at Point1 is ignored. For <meta charset="utf-8">,
                       // the opening quote is skipped, the value runs to '>', giving "\"utf-8\"",
                       // and the cleanup below reduces it to utf-8.
                       if (Point2 > Point1 && Point2 < Point7) Point7 = Point2;
                       if (Point3 > Point1 && Point3 < Point7) Point7 = Point3;
                       if (Point4 > Point1 && Point4 < Point7) Point7 = Point4;
                       if (Point5 > Point1 && Point5 < Point7) Point7 = Point5;
                       if (Point6 > Point1 && Point6 < Point7) Point7 = Point6;
                       if (Point7 > Point1)
                       {
                           string retSubStr = myHtml.Substring(Point1, Point7 - Point1);
                           if (retSubStr.Length > 0)
                           {
                               retStr = retSubStr;
                           }
                       }
                   }
               }
           }
           // Cleanup also strips a self-closing slash, so charset=utf-8/> gives utf-8.
           return retStr.Replace("\"", "").Replace("/", "").Replace("\r\n", "").Replace("'", "").Replace(">", "").Replace("=", "").Replace(" ", "").Replace("?", "");
       }

       /// <summary>
       /// Replaces the value after the first "charset=" with NewMailEncoding.HeaderName plus a
       /// space. The value ends at the nearest quote, double quote, '&gt;' or space; unlike
       /// HtmlCharsetRead, CRLF does not end it. myHtml must not be null.
       /// </summary>
       public static string HtmlCharsetRemove(string myHtml)
       {
           string retStr = myHtml;
           if (myHtml.Length > 0)
           {
               string L_myHtml = myHtml.ToLower();
               int Point1 = L_myHtml.IndexOf("charset=");
               if (Point1 >= 0)
               {
                   Point1 = Point1 + 8;
                   if (Point1 >= 0)
                   {
                       int Point2 = L_myHtml.IndexOf("'", Point1);
                       int Point3 = L_myHtml.IndexOf('"', Point1);
                       int Point4 = L_myHtml.IndexOf('>', Point1);
                       int Point5 = L_myHtml.IndexOf(' ', Point1);
                       int Point7 = myHtml.Length;
                       if (Point2 > Point1 && Point2 < Point7) Point7 = Point2;
                       if (Point3 > Point1 && Point3 < Point7) Point7 = Point3;
                       if (Point4 > Point1 && Point4 < Point7) Point7 = Point4;
                       if (Point5 > Point1 && Point5 < Point7) Point7 = Point5;
                       // Example: charset="windows-1251"> ignores the opening quote at Point1, so
                       // the span runs to '>' and the result is charset= + HeaderName + " >", with
                       // the quotes gone.
                       if (Point7 > Point1)
                       {
                           string retSubStr = "";
                           if (Point1 > 0)
                           {
                               retSubStr = myHtml.Substring(0, Point1);
                           }
                           retSubStr = retSubStr + NewMailEncoding.HeaderName + " ";
                           retSubStr = retSubStr + myHtml.Substring(Point7);
                           if (retSubStr.Length > 0)
                           {
                               retStr = retSubStr;
                           }
                       }
                   }
               }
           }
           return retStr;
       }

       /// <summary>
       /// Writes the string into a MemoryStream with StreamWriter's default encoding and rewinds it
       /// to position 0 for reading. The writer is never disposed, which leaves the stream open;
       /// the caller owns it.
       /// </summary>
       public static Stream StrToStream(string str)
       {
           MemoryStream stream = new MemoryStream();
           try
           {
               StreamWriter writer = new StreamWriter(stream);
               writer.Write(str);
               writer.Flush();
               stream.Position = 0;
           }
           catch { }
           return stream;
       }
        
       #region Convert methods
	    /// <summary>
	    /// Reorders the first ten characters from yyyy-mm-dd to dd-mm-yyyy and keeps anything after
	    /// them, so "yyyy-mm-dd hh:mm" becomes "dd-mm-yyyy hh:mm". Positions are not validated:
	    /// "abcdefghij" gives "ij-fg-abcd". Strings shorter than 10 characters come back unchanged,
	    /// and a non-string value makes the cast throw and is returned as it was.
	    /// </summary>
	    public static object ConvertTextDate(object value)
        {
            #region  Converter text date in yyyy-mm-dd in datetime dd-mm-yyyy
            try    
            {
                    string datestr = (string) value;
                    if (!string.IsNullOrEmpty(datestr) && datestr.Length >= 10)
                    {
                        return datestr.Substring(8, 2) + "-" + datestr.Substring(5, 2) + "-" + datestr.Substring(0, 4) + datestr.Substring(10);
                    }
                    return datestr;
            }
            catch
            {
                return value;
            }
            #endregion
        }
        #endregion

        /// <summary>
        /// Downloads a URL as text with a GET request. It returns "" for an empty URL and "ERROR: "
        /// followed by the exception message on failure, so callers have to check for that prefix.
        /// </summary>
        public static string GetRequest(string url)
        {
                string s = "";
                if (!string.IsNullOrEmpty(url))
                {
                    try
                    {
                        // Removing the handler before adding it keeps a single registration of
                        // this callback, however often the method runs. Both this callback and the
                        // protocol flags are process-wide and affect every request.
                        ServicePointManager.ServerCertificateValidationCallback -= ValidateRemoteCertificate;
                        ServicePointManager.ServerCertificateValidationCallback += ValidateRemoteCertificate;
                        // The OR keeps any protocols already enabled and adds TLS 1.1 and 1.2.
                        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                        using (WebClient webClient = new WebClient())
                        {
                            // A browser-style user-agent header is sent with the request.
                            webClient.Headers.Add("user-agent", "Mozilla/5.0 (compatible; MSIE 9.0; Windows NT 6.1; WOW64; Trident/5.0)");
                            using (Stream stream = webClient.OpenRead(url))
                            using (StreamReader reader = new StreamReader(stream))
                            {
                                s = reader.ReadToEnd();
                                stream.Close();
                                reader.Close();
                            }
                        }
                    }
                    catch (Exception er)
                    {
                        s = "ERROR: " + er.Message;
                    }
                }
                return s;
        }
        /// <summary>
        /// Server certificate callback used by GetRequest.
        /// </summary>
        private static bool ValidateRemoteCertificate(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors error)
        {
            // If the certificate is a valid, signed certificate, return true.
            if (error == SslPolicyErrors.None)
            {
                return true;
            }
            // Any policy error is written to the console with the certificate subject, and the
            // certificate is rejected.
            Console.WriteLine("X509Certificate [{0}] Policy Error: '{1}'", cert.Subject, error.ToString());
            return false;
        }

        /// <summary>
        /// Deselects selected contacts whose ListViewItem is not Visible, so only visible items
        /// stay selected. The selection is copied with ToList first because clearing IsSelected
        /// changes SelectedItems during the loop. An item without a generated container yields
        /// null, and the resulting exception is caught, which ends the pass.
        /// </summary>
        public static void OnSelectContacts(ContactDragDropManager contactsManager)
        {
            try
            {
                if (contactsManager != null)
                {
                    foreach (Contact currContact in contactsManager.SelectedItems.Cast<Contact>().ToList())
                    {
                        var container = contactsManager.ItemContainerGenerator.ContainerFromItem(currContact) as System.Windows.Controls.ListViewItem;
                        if (container.IsSelected && container.Visibility != Visibility.Visible)
                        {
                            container.IsSelected = false;
                        }
                    }
                }
            }
            catch { }
        }
        /// <summary>
        /// Same deselection rule for a plain ListView holding Contact items.
        /// </summary>
        public static void OnSelectContacts(System.Windows.Controls.ListView contactsManager)
        {
            try
            {
                if (contactsManager != null)
                {
                    foreach (Contact currContact in contactsManager.SelectedItems.Cast<Contact>().ToList())
                    {
                        var container = contactsManager.ItemContainerGenerator.ContainerFromItem(currContact) as System.Windows.Controls.ListViewItem;
                        if (container.IsSelected && container.Visibility != Visibility.Visible)
                        {
                            container.IsSelected = false;
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Shows the modal contacts dialog seeded with defContacts, with spaces removed. OK with a
        /// non-empty list returns that list without spaces, OK with an empty list keeps the
        /// default, and cancelling returns null. canTopInfo is set false while the dialog is open
        /// and set back to true afterwards.
        /// </summary>
        public static string ContactsDialogue(string defContacts = "", string message = "Укажите получателей")
        {
            string sendTo = RemoveSpaces(defContacts);
            try
            {
                dlgContacts dlgContacts = new dlgContacts();
                dlgContacts.Header.Text = message;
                dlgContacts.AddressList.Text = sendTo;
                canTopInfo = false;
                dlgContacts.SetContactsView(mainform.ContactsViewList);
                Nullable<bool> dialogResult = dlgContacts.ShowDialog();
                if (dialogResult == true)
                {
                    if (!string.IsNullOrEmpty(dlgContacts.AddressList.Text))
                    {
                        sendTo = RemoveSpaces(dlgContacts.AddressList.Text);
                    }
                }
                else sendTo = null;
                canTopInfo = true;
                dlgContacts.Close();
            }
            catch (Exception err1) { if (DebugMode) DebugMsg("СОБЫТИЕ №1265:   " + err1.Message); }
            return sendTo;
        }

        /// <summary>
        /// Redirects a stored message to the addresses in contacts and returns true only after the
        /// outbox messages.xml is saved. The source is parsed like OpenMailFile does. A plain-text
        /// wrapper is replaced by the original message pulled out with ExtractMailFile: no HTML
        /// body, no attachments, a body mentioning from:, to: and date:, and not an SMTP-MAILER
        /// notification. The recipients are rewritten, Cc and Bcc cleared, and a copy saved in the
        /// outbox. The source entry is then flagged as forwarded.
        /// </summary>
        public static bool RedirectOriginalMessage(Mail eMail, string contacts, bool localListView = true)
        {
            bool ret = false;
            try
            {
                // contacts must contain '@' somewhere after its first character.
                if (eMail != null && !string.IsNullOrEmpty(eMail.File) 
                    && !string.IsNullOrEmpty(contacts) && contacts.IndexOf("@") > 0)
                {
                    // For the local list view, eMail.File is a bare name under the folder's files
                    // subdirectory; otherwise it is already a full path.
                    string eFile = 
                        localListView ? getMailFolderPath(eMail.Folder, eMail.MailBox, false) + "\\files\\" + eMail.File : eMail.File;
                    if (!string.IsNullOrEmpty(eFile) && SafeFileExists(eFile))
                    {
                         string realPath = eFile;
                         try
                         {
                             Mail_Message myMessage = null;
                             // Same prefix parse and charset retry as in OpenMailFile.
                             if (SizeOpenMIME > 0)
                             {
                                 byte[] fBytes = new byte[SizeOpenMIME];
                                 try
                                 {
                                     using (FileStream fs = new FileStream(realPath, FileMode.Open, FileAccess.Read))
                                     {
                                         fs.Read(fBytes, 0, fBytes.Length);
                                         fs.Close();
                                     }
                                     myMessage = Mail_Message.ParseFromByte(fBytes);
                                     try
                                     {
                                         if (UnprintableExists(myMessage.Subject))
                                         {
                                             myMessage.Dispose();
                                             myMessage = Mail_Message.ParseFromByte(fBytes, NewMailEncoding);
                                         }
                                     }
                                         catch (Exception err4) { if (DebugMode) DebugMsg("СОБЫТИЕ №1451:   " + err4.Message); }
                                 }
                                 catch { }
                             }
                             if (myMessage == null)
                             {
                                 myMessage = OpenMailFile(realPath);
                             }
                             try
                             {
                                 if (myMessage.BodyHtmlText == null || myMessage.BodyHtmlText == "")
                                 {
                                     if (myMessage.Attachments.Count() == 0 && myMessage.BodyText != null 
                                         && myMessage.BodyText.ToLower().IndexOf("from:") >= 0
                                         && myMessage.BodyText.ToLower().IndexOf("to:") >= 0
                                         && myMessage.BodyText.ToLower().IndexOf("date:") >= 0)
                                     {
                                         // A subject that starts with "SMTP-MAILER notification"
                                         // keeps the wrapper message itself.
                                         if (string.IsNullOrEmpty(myMessage.Subject)
                                             || myMessage.Subject.IndexOf("SMTP-MAILER notification") != 0)
                                         {
                                             myMessage.Dispose();
                                             // realPath now names the extracted file, which is
                                             // deleted once the redirect is done.
                                             realPath = ExtractMailFile(eFile);
                                             myMessage = null;
                                             if (SizeOpenMIME > 0)
                                             {
                                                 byte[] fBytes = new byte[SizeOpenMIME];
                                                 try
                                                 {
                                                     using (FileStream fs = new FileStream(realPath, FileMode.Open, FileAccess.Read))
                                                     {
                                                         fs.Read(fBytes, 0, fBytes.Length);
                                                         fs.Close();
                                                     }
                                                     myMessage = Mail_Message.ParseFromByte(fBytes);
                                                     try
                                                     {
                                                         if (UnprintableExists(myMessage.Subject))
                                                         {
                                                             myMessage.Dispose();
                                                             myMessage = Mail_Message.ParseFromByte(fBytes, NewMailEncoding);
                                                         }
                                                     }
                                                     catch (Exception err5) { if (DebugMode) DebugMsg("СОБЫТИЕ №1452:   " + err5.Message); }
                                                 }
                                                 catch { }
                                             }
                                             if (myMessage == null)
                                             {
                                                 myMessage = OpenMailFile(realPath);
                                             }
                                         }
                                     }
                                 }
                             }
                             catch (Exception err6) { if (DebugMode) DebugMsg("СОБЫТИЕ №1453:   " + err6.Message); }
                               
                             try
                             {      
                                 #region Заголовки
                                 if (myMessage != null && myMessage.Header != null)
                                 {                       
                                        Encoding mEncod = NewMailEncoding;
                                        #region Кому |To
                                        // To is rebuilt from contacts. Each display name is the
                                        // part before '@', so "info@host" gets the name "info",
                                        // encoded by NewMail.EncodeStr with NewMailEncoding.
                                        myMessage.To = new Mail_t_AddressList();
                                        foreach (string itm in ListInString(contacts))
                                        {
                                            if (!string.IsNullOrEmpty(itm))
                                            {
                                                int pnt = itm.IndexOf("@");
                                                if (pnt > 0)
                                                {
                                                    string emName = itm.Substring(0, pnt);
                                                    myMessage.To.Add(new Mail_t_Mailbox(NewMail.EncodeStr(emName, mEncod), itm));
                                                }
                                            }
                                        }
                                        // If no entry contains '@' after its first character,
                                        // nothing is saved and the method returns false.
                                        if (myMessage.To.Count > 0)
                                        {
                                            #endregion

                                            //## Копия |CC
                                                myMessage.Cc = new Mail_t_AddressList();
                                            //## Скрытая копия|Bcc
                                            myMessage.Bcc = new Mail_t_AddressList();

                                            // SetNumExt builds the output file name in outpath
                                            // from this base name.
                                            string newName = "M_tdm";
                                            string outFolder = getMailFolderPath("outbox", eMail.MailBox);
                                            // outFolder is concatenated directly, so it is
                                            // expected to end with a path separator.
                                            string outpath = outFolder + "files\\";

                                            if (!Directory.Exists(outpath))
                                            {
                                                Directory.CreateDirectory(outpath);
                                                if (!Directory.Exists(outpath))
                                                {
                                                    return false;
                                                }
                                            }

                                            string outFile = outpath + SetNumExt(outpath, newName);
                                            string newFile = ExtractFileName(outFile);

                                            // The new date is stamped on the copy and also written
                                            // as the Received value of its list entry.
                                            myMessage.Date = DateTime.Now;
                                            myMessage.ToFile(outFile, null, mEncod);
                                            if (SafeFileExists(outFile))
                                            {
                                                XDocument droot = null;
                                                string mailDocFile = outFolder + "messages.xml";
                                                droot = null;
                                                if (SafeFileExists(mailDocFile))
                                                {
                                                    try
                                                    {
                                                        // A messages.xml that fails to load counts as
                                                        // absent, so the save below writes a new document
                                                        // holding only this entry.
                                                        droot = XDocument.Load(mailDocFile);
                                                    }
                                                    catch { droot = null; }
                                               }
                                               // Most fields are copied from the source entry. To
                                               // becomes the new contacts, Received the new date
                                               // and File the new file name, and line breaks are
                                               // removed from the subject.
                                               XElement mailDocument = new XElement("mail",
                                                        new XElement("Importance", eMail.Importance),
                                                        new XElement("Read", eMail.Read),
                                                        new XElement("Attachment", eMail.Attachment),
                                                        new XElement("From", UnprintableRemove(eMail.From)),
                                                        new XElement("To", UnprintableRemove(contacts)),
                                                        new XElement("Subject", UnprintableRemove(eMail.Subject).Replace("\r\n", "").Replace("\r", "").Replace("\n", "")
                                                        .Replace(Environment.NewLine, "")),
                                                        new XElement("Message", eMail.Message),
                                                        new XElement("Received", DateTimeToStr(myMessage.Date)),
                                                        new XElement("Size", eMail.Size),
                                                        new XElement("Categories", eMail.Categories),
                                                        new XElement("Flag", eMail.Flag),
                                                        new XElement("Charset1", eMail.Charset1),
                                                        new XElement("Charset2", eMail.Charset2),
                                                        new XElement("Field1", eMail.Field1),
                                                        new XElement("Field2", eMail.Field2),
                                                        new XElement("File", newFile));
                                            if (droot == null)
                                            {
                                                droot = new XDocument(new XElement("folder", mailDocument));
                                            }
                                            else
                                            {
                                                // An existing document must have a "folder" root
                                                // element; otherwise this throws and ret stays
                                                // false.
                                                droot.Element("folder").Add(mailDocument);
                                            }
                                            droot.Save(mailDocFile);
                                            // ret is set before the flag update, and
                                            // UpdateMailFlag catches its own errors.
                                            ret = true;
                                            //## Устанавливаем флажки  - в той папке кот. пересылаем - CURRENT полчик или дырку,
                                            //## а в корне - ТЕКУЩУЮ - ВСЕ ПОЧТОВЫЕ ЯЩИКИ СМОТРЯТ НА НЕЕ
                                            UpdateMailFlag(eFile, "redirect", eMail.MailBox, eMail.Folder);
                                        }
                                    }
                                }
                                 #endregion
                            }
                            catch (Exception err9) { if (DebugMode) DebugMsg("СОБЫТИЕ №1455:   " + err9.Message); }

                           // The parsed message is disposed whether or not saving succeeded.
                           myMessage.Dispose();
                        }
                        catch (Exception err1) { if (DebugMode) DebugMsg("СОБЫТИЕ №227:   " + err1.Message); }
             
                        // The extracted file is deleted only when it differs from the source path,
                        // compared case-insensitively.
                        if (realPath.Length > 0 && realPath.ToLower() != eFile.ToLower())
                        {
                            WaitForDeleteFile(realPath);
                        }

                    }
                }
            }
            catch (Exception err2) { if (DebugMode) DebugMsg("СОБЫТИЕ №1454:   " + err2.Message); }
            return ret;
        }

       /// <summary>
       /// Sets the reply/forward flag of one entry in messages.xml, found two directory levels
       /// above the mail file: a file in inbox\files\ uses inbox\messages.xml. A command containing
       /// "forward" or "redirect" gives "f", and one containing "reply" gives "r" (reply wins if
       /// both appear). Any other command gives "", which clears the flag. The first entry whose
       /// File matches the file name is updated. If its flag changed, the document is saved, and
       /// when both are given the mailbox and folder are recorded for a list refresh.
       /// </summary>
       public static void UpdateMailFlag(string EmailFile, string Command, string updatedMailBox = "", string updatedFolder = "")
       {
              try
              {
                  string messageDataFile = AddSlashPath(Path.GetDirectoryName(Path.GetDirectoryName(EmailFile))) + "messages.xml";
                  if (SafeFileExists(messageDataFile))
                  {
                      XDocument docMessage = XDocument.Load(messageDataFile);
                      var mailsOnBox = from mail in docMessage.Elements("folder").Elements("mail")
                                       select mail;
                      // newFlag = "": no change icon mail; 
                      //             "f" - forward-переслано; 
                      //             "r" - reply-отвечено;
                      //             "rf"-replyAll-отвечено to all;
                      string newFlag = "";
                      if ((Command.IndexOf("forward") >= 0) ||
                          Command.IndexOf("redirect") >= 0) newFlag = "f";
                      if (Command.IndexOf("reply") >= 0) newFlag = "r";
                      string fn = ExtractFileName(EmailFile);
                     
                      foreach (XElement mail in mailsOnBox)
                      {
                          try{
                              if (mail.Element("File").Value == fn)
                                { //rf условия подставления: r или f - не замена на rf - совсем пусто и если есть переслано с ответом - оставляем только их
                                  var oldFlag = mail.Element("Flag").Value;
                                  // "rf" already records both actions, so it is never overwritten.
                                  if (oldFlag == "rf") break;
                                  // Combining: an existing "r" plus a new "f", or "f" plus "r",
                                  // gives "rf"; in every other case the new flag replaces the old
                                  // one.
                                  if ((oldFlag == "r" && newFlag == "f") || (oldFlag == "f" && newFlag == "r"))
                                  {
                                      mail.Element("Flag").Value = "rf";
                                  } else
                                  mail.Element("Flag").Value = newFlag;
                                  if (oldFlag != mail.Element("Flag").Value)
                                  {
                                      // The save is retried up to 10 times back to back, for
                                      // example while another reader holds the file; after that
                                      // the change is dropped.
                                      int attempt = 10;
                                      while (true)
                                      {
                                          try { docMessage.Save(messageDataFile); break; }
                                          catch { }
                                          attempt--;
                                          if (attempt <= 0) break;
                                      }
                                      if (!string.IsNullOrEmpty(updatedMailBox) && !string.IsNullOrEmpty(updatedFolder))
                                      {
                                          MailBoxUpdation = updatedMailBox;
                                          UpdateCurrentMailList = updatedFolder;
                                      }
                                  }
                                  // Only the first matching entry is handled; an entry without
                                  // File or Flag elements throws, is logged, and the scan goes on.
                                  break;
                              }
                          }
                          catch (Exception err1) { if (DebugMode) DebugMsg("СОБЫТИЕ №1135:   " + err1.Message); }
                      }
                  }
              }
              catch { }
       }

       /// <summary>
       /// Without a mailbox name, returns the inverse of the global OfflineMode. With one, it
       /// returns false in global offline mode. Otherwise it returns the negation of Offline_Mode
       /// from the first global element in that mailbox's mailbox.xml that has the element. A
       /// missing file or element, or a read error, gives false.
       /// </summary>
       public static bool IsOnlineMode(string mailbox = "")
       {
           if (string.IsNullOrEmpty(mailbox))
           {
               return !OfflineMode;
           }
           bool Offline = false;
           if (!OfflineMode)
           {
               try
               {
                   string boxFile = MailFolderPath + mailbox + "\\" + "mailbox.xml";
                   if (SafeFileExists(boxFile))
                   {
                       XDocument docMailbox = XDocument.Load(boxFile);
                       var proper = from c in docMailbox.Elements("mailbox").Elements("global") select c;
                       foreach (XElement name in proper)
                       {
                           try
                           {
                               // Despite its name, Offline holds the online state: an Offline_Mode
                               // of false makes it true.
                               Offline = !StringToBool(name.Element("Offline_Mode").Value);
                               break;
                           }
                           catch
                           {
                               Offline = false;
                           }
                       }
                   }
               }
               catch
               { Offline = false; }
           }
           return Offline;
       } //## Проверка Offline-режима

       /// <summary>
       /// Opens a map search for the street in the default handler, or the map home page when
       /// street is empty. Errors are logged only in debug mode.
       /// </summary>
       public static void ShowMapAddress(string street)
       {
           try
           {
               string url = "https://maps.google.com";
               if (!string.IsNullOrEmpty(street))
               {
                   // '%' is encoded first so that the percent signs added by later replacements
                   // are not encoded again; spaces become '+'. Example: "Main St, 5" becomes
                   // "Main+St%2c+5".
                   street = street.Replace("%", "%25").Replace(" ", "+").Replace("!", "%21").Replace("\"", "%22").Replace("#", "%23").Replace("&", "%26").Replace("'", "%27").Replace("*", "%2a").Replace(",", "%2c")
                   .Replace(":", "%3a").Replace(";", "%3b").Replace("<", "%3c").Replace(">", "%3e").Replace("=", "%3d").Replace("?", "%3f").Replace("[", "%5b")
                   .Replace("]", "%5d").Replace("^", "%5e").Replace("`", "%60").Replace("{", "%7b").Replace("|", "%7c").Replace("}", "%7d");

                   url = "https://www.google.com/maps/place/" + street ?? "";
               }
               ProcessStartInfo psi = new ProcessStartInfo(url);
               System.Diagnostics.Process.Start(psi);
           }
           catch (Exception err1) { if (DebugMode) DebugMsg("СОБЫТИЕ №515:   " + err1.Message); } 
       }

       /// <summary>
       /// Returns idCPU's result for the starting value 1, or 1 if the call throws.
       /// </summary>
       public static int GetProcessorID()
       {
           int cpu;
           cpu = 1;
           try
           {
                cpu = idCPU(cpu);
           }
           catch (Exception err14)
           {
               if (DebugMode) DebugMsg("СОБЫТИЕ №1456:   Error GetProcessorID\r\n" + err14.Message);
           }
           return cpu;
       }
    }
}
