/*
 * Static helpers on the application class that set up a user profile, load and save images, build
 * avatar links, handle mailbox signatures and notifications, and convert text between encodings.
 * CreateUserProfile gets the profile folder from SetProfilePath and refuses to overwrite an
 * existing config. It then creates the folders, copies a blank feed file, writes an XML config of
 * defaults taken from static App settings, and copies the chosen photo in as "profile.<ext>".
 * Signature and notification helpers build file paths under MailFolderPath per mailbox, then read
 * those files or put their text at the start of message files. The encoding helpers re-encode
 * strings by encoding name, and pick a KOI8-R or Windows-1251 reading by comparing letter-case
 * counts. Most methods catch their own exceptions, return a neutral value, and log through
 * DebugMsg only when DebugMode is on.
 */
using System;
using System.IO;
using System.Data;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Linq;
using System.Xml.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Media;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace PridaTix
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : System.Windows.Application
    {

        /// <summary>
        /// Returns true only when the config file exists at the end. It returns false when the path
        /// resolver answers "[exit]", when a config is already there, when a folder can't be
        /// created, or when anything throws. Because the config is saved before the photo is
        /// copied, a failing photo copy still returns false even though the config file was
        /// written.
        /// </summary>
        public static bool CreateUserProfile(string uLogin, string uPassword, string uImage, bool ReCreate)
        {
            try
            {

                string ProfilesDir = ProfilesPath;
                string uPath = SetProfilePath(ProfilesDir, uLogin);
                // "[exit]" is the resolver's abort answer, and no folders are created in that
                // case.
                if (uPath == "[exit]")
                {
                    return false;
                }

                string NewProfilePath = uPath;
                // File names are joined to folder paths by plain concatenation, so the folder path
                // is expected to end with a separator.
                string uConfigFile = NewProfilePath + ConfigFileName;
                // An existing config stops creation, so an existing profile is never overwritten
                // by this method.
                if (SafeFileExists(uConfigFile) == true)
                {
                    return false;
                }
                if (Directory.Exists(ProfilesDir) == false)
                {
                    Directory.CreateDirectory(ProfilesDir);
                }
                // Checked again after creation so the method returns false instead of writing into
                // a folder that isn't there.
                if (Directory.Exists(ProfilesDir) == false)
                {
                    return false;
                }
                if (Directory.Exists(NewProfilePath) == false)
                {
                    Directory.CreateDirectory(NewProfilePath);
                }
                if (Directory.Exists(NewProfilePath) == false)
                {
                    return false;
                }
                try
                {
                    // The blank feed template is copied only when no feed file exists yet and the
                    // template is present. A failure here is logged and does not stop profile
                    // creation.
                    if (SafeFileExists(RssPath) == false && SafeFileExists(path_blank_rss) == true)
                    {
                        File.Copy(path_blank_rss, RssPath);
                    }
                }
                catch (Exception e11)
                {
                    if (DebugMode)
                    {
                        DebugMsg("СОБЫТИЕ №84:   " + e11.Message);
                    }
                }

                // The password goes into the config only in the form returned by EncodeString.
                string encodePassword = EncodeString(uPassword);

                // The default window is 100 px narrower and 200 px shorter than the desktop, and
                // centred on it. For a 1280x1024 desktop: width 1180, height 824, left 640-590=50,
                // top 512-412=100, so Window_Place becomes "50,100,1180,824".
                int formWidth = deskWidth - 100;
                int formHeight = deskHeight - 200;
                int formLeft = deskWidth / 2 - formWidth / 2;
                int formTop = deskHeight / 2 - formHeight / 2;

                string uMailEditor = MailEditor1;
                // With MediaEditor off, the default editor is forced to "Simple" whatever
                // MailEditor1 holds.
                if (MediaEditor == false)
                {
                    uMailEditor = "Simple";
                }
                // Most values are written as the strings "True"/"False" or as numbers in text
                // form, and others are copied from static App settings. For AppScale, any comma is
                // replaced by a point, so 1,25 under a comma-decimal culture is stored as "1.25".
                XElement uConfigData =

                    new XElement("Profile",

                        new XElement("Last_Logon", DateTimeToStr(DateTime.Now)),
                        new XElement("Last_Section", "Mailboxes"),
                        new XElement("Last_Mailbox", ""),
                        new XElement("Last_Folder", ""),
                        new XElement("Theme_UI", App.Theme_UI),
                        new XElement("Theme_Icons", Theme_Icons),
                        new XElement("Sections_Count", "2"),
                        new XElement("QuerySetMailTo", AskSetMailTo),

                        new XElement("Password", encodePassword),
                        new XElement("Transport_LogLevel", Transport_LogLevel.ToString()),
                        new XElement("Transport_SendSockBuf", "0"),
                        new XElement("Transport_StreamBuf", "0"),
                        new XElement("AppScale", AppScale.ToString().Replace(",", ".")),
                        new XElement("Size_OpenMIME", SizeOpenMIME.ToString()),
                        new XElement("Send_Notifications", "True"),
                        new XElement("DetecEncoding_MaxAlg", "False"),
                        new XElement("Offline_Mode", "False"),
                        new XElement("Online_Startup", "True"),
                        new XElement("Online_Period", Online_Period.ToString()),
                        new XElement("Online_Show", "True"),
                        new XElement("Confirm_Delete_Message", "True"),
                        new XElement("Close_To_Tray", "False"),
                        new XElement("Log_Window_Width", ""),
                        new XElement("Log_Window_Height", ""),
                        new XElement("CM_Window_Width", "0"),
                        new XElement("CM_Window_Height", "0"),
                        new XElement("CM_Reply_Height", "34"),
                        new XElement("Window_State", "Normal"),
                        new XElement("Window_Place", formLeft.ToString() + "," + formTop.ToString() + "," + formWidth.ToString() + "," + formHeight.ToString()),
                        new XElement("Toolbar_Size", "250"),
                        new XElement("Preview_HTML", BoolToString(PreviewHTML)),
                        new XElement("Preview_Place", "bottom"),
                        new XElement("MainMenu_Place", "Top"),
                        new XElement("MainMenu_State", "Normal"),
                        new XElement("AutoExpand", "True"),
                        new XElement("AutoHide", AutoHide),
                        new XElement("AutoSaveContactsIn", BoolToString(AutoSaveContactsIn)),
                        new XElement("AutoSaveContactsSent", BoolToString(AutoSaveContactsSent)),
                        new XElement("IsWhiteList", BoolToString(IsWhiteList)),
                        new XElement("OpenContactChat", BoolToString(OpenContactChat)),
                        new XElement("ShowUnreads", BoolToString(ShowUnreads)),
                        new XElement("DoEmptyTemp", BoolToString(DoEmptyTemp)),
                        new XElement("ReceiveDateNow", BoolToString(ReceiveDateNow)),
                        new XElement("InternetSources", BoolToString(InternetSources)),
                        new XElement("MinToTray", BoolToString(MinToTray)),
                        new XElement("MinToTask", BoolToString(MinToTask)),
                        new XElement("RssExpanded", "True"),
                        new XElement("Message_Editor_ArchiveEXE", "True"),
                        new XElement("Message_Editor_Default", uMailEditor),
                        new XElement("Message_Editor_SpellCheck", "False"),
                        new XElement("Message_Editor_ToDraftsOnClose", BoolToString(SaveOnClose)),
                        new XElement("Message_Reader_State", "Normal"),
                        new XElement("Message_Reader_Width", ""),
                        new XElement("Message_Reader_Height", ""),
                        new XElement("Message_Editor_State", "Normal"),
                        new XElement("Message_Editor_Width", ""),
                        new XElement("Message_Editor_Height", ""),
                        new XElement("Message_Header_Window_Width", ""),
                        new XElement("Message_Header_Window_Height", ""),
                        new XElement("Message_Content", "Alternative"),
                        new XElement("Message_List_Fields_Width", Message_List_Fields_Width),
                        new XElement("Contacts_List_Fields_Width", Contacts_List_Fields_Width),
                        new XElement("StartMinimized", "False"),
                        new XElement("CloseReaderOnReply", "True"),
                        new XElement("Confirm_Receipt", "True"),
                        new XElement("Confirm_Receiving", "True"),
                        new XElement("Confirm_Read", "True"),
                        new XElement("Confirm_SaveLast", "True"),
                        new XElement("CryptCheckEmail", BoolToString(CryptCheckEmail)),
                        new XElement("CryptCheckEmailEvent", "1"),
                        new XElement("KeepUncryptedText", "False"),
                        new XElement("ShowInfoBox", "True"),
                        new XElement("AllowScripts", "False"),
                        new XElement("ShowHtmlAtt", "False"),
                        new XElement("AutoOpenSMime", "False"),
                        new XElement("MaxPreviewLength", "3000"),
                        new XElement("ApproveConfirms", "False"),
                        new XElement("AutoSendFile_Enabled", ScanFoldersActive),
                        new XElement("AutoSendFile_Subject", AutoSendFile_Subject),
                        new XElement("AutoSendFile_Message", AutoSendFile_Message),
                        new XElement("AutoSendFile_Attributes", AutoSendFile_Attributes),
                        new XElement("Path_Dialog_Open_Folder", Path_Dialog_Open_Folder),
                        new XElement("Path_Dialog_Open_Files", Path_Dialog_Open_Files),
                        new XElement("Path_Dialog_Save_Files", Path_Dialog_Save_Files),
                        new XElement("Path_Dialog_Save_Attachments", Path_Dialog_Save_Attachments),

                        new XElement("Recorder_AutoClose", "True"),
                        new XElement("Video_Device", ""),
                        new XElement("Video_Codec", ""),

                        new XElement("OldClient", OldClient),
                        new XElement("OldClient_Mailto", OldClient_Mailto),
                        new XElement("OldClient_MailtoID", OldClient_MailtoID),

                        new XElement("Header_XMailer", ""),
                        new XElement("Header_CustomFields", ""),

                        new XElement("Sound_Device", ""),
                        new XElement("Sound_Codec", ""),
                        new XElement("Sound_Level", "100"),
                        new XElement("Sound_Scheme", "Standard"),
                        new XElement("Sound_Effects", "True")

                    );

                // The Profile element is wrapped in a Config root, and Save creates the file or
                // replaces whatever is at that path.
                XDocument xdocConfigFile = new XDocument(new XElement("Config", uConfigData));
                xdocConfigFile.Save(uConfigFile);

                // An empty uImage means no photo, and the profile is created with the config only.
                if ((uImage).Length > 0)
                {
                    if (SafeFileExists(uImage) == true)
                    {
                        string pfa = ExtractFileName(uImage);
                        string pfx = "";
                        try
                        {
                            // The extension is taken without its dot and lowercased. If extraction
                            // throws, pfx stays empty and the photo is copied as "profile." with
                            // no extension.
                            pfx = ExtractFileExt(pfa).Substring(1).ToLower();
                        }
                        catch (Exception e)
                        {
                            if (DebugMode)
                            {
                                DebugMsg("СОБЫТИЕ №85:   " + e.Message);
                            }
                        }
                        string NewProfilePhotoPath = NewProfilePath + "profile.";

                        // Photos saved earlier as jpg, gif, bmp or jpeg are removed so the new one
                        // can take their place. Files with other extensions are left alone.
                        if (SafeFileExists(NewProfilePhotoPath + "jpg") == true)
                        {
                            WaitForDeleteFile(NewProfilePhotoPath + "jpg");
                        }
                        if (SafeFileExists(NewProfilePhotoPath + "gif") == true)
                        {
                            WaitForDeleteFile(NewProfilePhotoPath + "gif");
                        }
                        if (SafeFileExists(NewProfilePhotoPath + "bmp") == true)
                        {
                            WaitForDeleteFile(NewProfilePhotoPath + "bmp");
                        }
                        if (SafeFileExists(NewProfilePhotoPath + "jpeg") == true)
                        {
                            WaitForDeleteFile(NewProfilePhotoPath + "jpeg");
                        }
                        pfa = NewProfilePhotoPath + pfx;
                        // The copy never overwrites. If a file with the target name is still
                        // present, for example because deletion failed or the extension is not in
                        // the list above, the old photo stays.
                        if (SafeFileExists(pfa) == false)
                        {
                            File.Copy(uImage, pfa, false);
                        }
                    }
                }
                // Success is judged only by the config file being on disk, not by the photo step.
                return SafeFileExists(uConfigFile);

            }
            catch
            {
                return false;
            }

        }

        /// <summary>
        /// When ks23 is set, returns false without changing anything. If a manual path is already
        /// stored, it is applied through setProfilePathByNameManual and true is returned without
        /// looking at ManualPath. Otherwise an existing folder given in ManualPath becomes
        /// ProfilesPath and is stored as the manual path. Any other input clears the stored manual
        /// path and returns false.
        /// </summary>
        public static bool ProfilesPathManualExists(string ManualPath)
        {
            bool Result = false;
            // IsLASTThisCall stays false, so the early return inside the try block never fires and
            // the stored manual path is always updated.
            bool IsLASTThisCall = false;
            if (ks23) { return Result; }
            if (!IsLASTThisCall && ProfilesPathManual.Length > 0)
            {
                setProfilePathByNameManual();
                return true;
            }

            string pp = "";

            try
            {
                pp = ManualPath;
                // Paths of two characters or fewer are rejected, so "" or "C:" fail while "C:\"
                // (three characters) is checked against the disk.
                if (pp.Length > 2)
                {
                    if (Directory.Exists(pp))
                    {
                        Result = true;
                        if (IsLASTThisCall) { return Result; }
                        // AddSlashPath is applied before storing, so both ProfilesPath and
                        // ProfilesPathManual keep the form with the trailing separator.
                        pp = AddSlashPath(pp);
                        ProfilesPath = pp;
                    }
                    else
                    {
                        pp = "";
                    }
                }
                else
                {
                    pp = "";
                }
            }
            catch
            {
                // Any exception, including a null ManualPath, ends up clearing the stored manual
                // path.
                pp = "";
            }

            if (!IsLASTThisCall)
            {
                ProfilesPathManual = pp;
            }

            return Result;
        }

        /// <summary>
        /// Returns null when the file is missing. If decoding fails inside the inner try, it
        /// returns the half-initialised BitmapImage created before the failure instead.
        /// </summary>
        public static BitmapImage ImageFromFile(string imgFile)
        {
            BitmapImage bi = null;
            try
            {
                if (!SafeFileExists(imgFile)) { return bi; }
                if ((imgFile).Length > 0)
                {
                    if (SafeFileExists(imgFile) == true)
                    {
                        try
                        {
                            bi = new BitmapImage();
                            bi.BeginInit();
                            bi.StreamSource = new FileStream(imgFile, FileMode.Open, FileAccess.Read);
                            // OnLoad makes EndInit read the whole image into memory, which is why
                            // the stream can be disposed right afterwards without leaving the file
                            // locked.
                            bi.CacheOption = BitmapCacheOption.OnLoad;
                            bi.EndInit();
                            bi.StreamSource.Dispose();
                        }
                        catch
                        {
                            if (bi != null && bi.StreamSource != null) { bi.StreamSource.Dispose(); }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (DebugMode)
                {
                    DebugMsg("СОБЫТИЕ №86:   " + ex.Message);
                }
            }
            return bi;
        }

        /// <summary>
        /// Returns null for a null, empty or malformed URL, because the Uri constructor throws on
        /// malformed text. For a web address, BitmapImage may still be downloading when the object
        /// is returned.
        /// </summary>
        public static BitmapImage URLToBitmapImage(string imgURL)
        {
            if ((!String.IsNullOrEmpty(imgURL)))
            {
                try
                {
                    BitmapImage objImg = new BitmapImage();
                    objImg.BeginInit();
                    objImg.UriSource = new Uri(imgURL);
                    objImg.EndInit();
                    return objImg;
                }
                catch (Exception ex)
                {
                    if (DebugMode)
                    {
                        DebugMsg("СОБЫТИЕ №87:   " + ex.Message);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns null for an empty string and for text the Uri constructor rejects, including
        /// relative paths.
        /// </summary>
        public static Uri URLToUri(string imgURL)
        {
            if (imgURL.Length == 0)
            {
                return null;
            }
            try
            {
                return new Uri(imgURL);
            }
            catch (Exception ex)
            {
                if (DebugMode)
                {
                    DebugMsg("СОБЫТИЕ №88:   " + ex.Message);
                }
            }
            return null;
        }

        /// <summary>
        /// Writes the image as a JPEG at imgQuality, which JpegBitmapEncoder accepts in the range 1
        /// to 100. Out-of-range values throw and are only logged. Any existing target file is
        /// deleted first; if it still exists afterwards, the method returns without writing.
        /// </summary>
        public static void ImageToFile(BitmapImage bitmapImage, string imgFileSave, int imgQuality)
        {
            try
            {
                if (bitmapImage == null) { return; }
                WaitForDeleteFile(imgFileSave);
                if (SafeFileExists(imgFileSave)) { return; }
                using (var stream = new FileStream(imgFileSave, FileMode.Create))
                {
                    var encoder = new JpegBitmapEncoder()
                    {
                        QualityLevel = imgQuality,
                        Frames = { BitmapFrame.Create(bitmapImage) }
                    };
                    encoder.Save(stream);
                }
            }
            catch (Exception ex)
            {
                if (DebugMode)
                {
                    DebugMsg("СОБЫТИЕ №89:   " + ex.Message);
                }
            }
        }

        public static string PhotoFromURL(string EmailAddress)
        {
            // Same as the two-argument version with no size suffix.
            return PhotoFromURL(EmailAddress, "");
        }

        /// <summary>
        /// Returns "" when internet sources are turned off, when the address is empty, when the
        /// domain is not in any known group, or on any exception. Only the first address that
        /// StrToEmails finds is used, with spaces removed and lowercased.
        /// </summary>
        public static string PhotoFromURL(string EmailAddress, string size)
        {
            string Result = "";
            if (!InternetSources || string.IsNullOrEmpty(EmailAddress))
            {
                return Result;
            }

            string sizePart = "";
            try
            {
                string addr = StrToEmails(EmailAddress)[0];
                addr = RemoveSpaces(addr).ToLower();

                // Basic shape check: "@" must not be first or last, and a dot must be present but
                // not as the last character. The dot may sit in the local part.
                if (!(addr.IndexOf("@") > 0 && addr.IndexOf(".") > 0 && addr.IndexOf(".") != addr.Length - 1 && addr.IndexOf("@") != addr.Length - 1))
                {
                    return "";
                }

                int i = addr.IndexOf("@");
                string localPart = addr.Substring(0, i);
                string domain = addr.Substring(i + 1);
                // For "a.b@host" the check above passes, but the domain "host" has no dot. IndexOf
                // returns -1, Substring throws, and the catch returns "".
                string domainHost = domain.Substring(0, domain.IndexOf("."));

                // The domain lists are padded with spaces at both ends, and each domain is looked
                // up as " domain ", so only whole domains match, never parts of longer ones.
                string mailRuDomains = " mail.ru list.ru bk.ru inbox.ru ";
                string qipDomains = " pochta.ru pochta.com qip.ru fromru.com front.ru hotbox.ru hotmail.ru krovatka.su land.ru mail15.com mail333.com newmail.ru nightmail.ru nm.ru pisem.net pochtamt.ru pop3.ru rbcmail.ru smtp.ru 5ballov.ru aeterna.ru ziza.ru memori.ru photofile.ru fotoplenka.ru aeterna.ru ";
                string ramblerDomains = " rambler.ru lenta.ru myrambler.ru autorambler.ru ro.ru r0.ru ";
                string yandexDomains = " yandex.ru ya.ru ";
                if (mailRuDomains.IndexOf(" " + domain.ToLower() + " ") >= 0)
                {
                    // For the first group the size text is added directly after "_avatar". "big"
                    // maps to no suffix, so size "small" gives "_avatarsmall" while "big" and ""
                    // both give "_avatar".
                    sizePart = size;
                    if (size.ToLower() == "big")
                    {
                        sizePart = "";
                    }
                    Result = "http://avt.appsmail.ru/" + domainHost + "/" + localPart + "/_avatar" + sizePart;
                }
                else
                    if (qipDomains.IndexOf(" " + domain.ToLower() + " ") >= 0)
                {
                    Result = "http://in.avatars.qip.ru/" + addr;
                }
                else
                    if (ramblerDomains.IndexOf(" " + domain.ToLower() + " ") >= 0)
                {
                    // The third and fourth groups use a fixed size word and ignore the size
                    // argument. The second group uses the full address.
                    sizePart = "160x160";
                    Result = "http://avatars.rambler.ru/" + sizePart + "/" + addr;
                }
                else
                    if (yandexDomains.IndexOf(" " + domain.ToLower() + " ") >= 0)
                {
                    sizePart = "normal";
                    Result = "http://upics.yandex.net/get/" + localPart + "/" + sizePart;
                }

                // A built URL is passed through URLToUri and ResizePhoto to produce the returned
                // string. Unmatched domains skip this and return "".
                if (Result.Length > 0)
                {
                    Result = ResizePhoto(URLToUri(Result));
                }
            }
            catch
            {
                Result = "";
            }
            return Result;
        }

        /// <summary>
        /// Capitalises the first letter of UserName and lowercases the rest, so "aDMIN" becomes
        /// "Admin". With an empty name only the greeting and "!" are returned.
        /// </summary>
        public static string HelloWithUserName()
        {
            string Result = "Добро пожаловать";
            if (UserName.Length > 0)
            {
                Result = Result + ", " + UserName.Substring(0, 1).ToUpper();
                if (UserName.Length > 1)
                {
                    Result = Result + UserName.Substring(1).ToLower();
                }
            }
            return Result + "!";
        }

        public static string GetInternalIP()
        {
            string ipaddress = "";
            try
            {
                // Takes the first address the resolver lists for the local host, which may be an
                // IPv6 or loopback address depending on order. Returns "" on failure.
                ipaddress = Dns.GetHostEntry(Dns.GetHostName()).AddressList[0].ToString();
            }
            catch
            {
                ipaddress = "";
            }
            return ipaddress;
        }

        /// <summary>
        /// Downloads the response body from a web service and returns it as UTF-8 text, without
        /// trimming or checking it. Any network or decoding failure falls back to the local
        /// address.
        /// </summary>
        public static string GetExternalIP()
        {
            try
            {
                string website = "http://www.whatismyip.com/automation/n09230945.asp";
                WebClient w = new WebClient();
                return new UTF8Encoding().GetString(w.DownloadData(website));
            }
            catch
            {
                return GetInternalIP();
            }
        }

        public static string SignatureFile(string MailBoxName)
        {
            // The mailbox name is appended directly to MailFolderPath, and then a separator is
            // ensured before the file name.
            return AddSlashPath(MailFolderPath + MailBoxName) + SignatureFileName;
        }

        /// <summary>
        /// Returns "" when the file is missing, can't be read, or holds only spaces and line
        /// breaks. Tabs and other whitespace count as content. The file encoding is detected for
        /// each file.
        /// </summary>
        public static string getSignature(string MailBoxName)
        {
            string Result = "";
            try
            {
                string fileSignature = SignatureFile(MailBoxName);
                if (App.SafeFileExists(fileSignature))
                {
                    Result = TextFromFile(fileSignature, getFileEncoding(fileSignature));
                    if (ReplaceLineBreaks(Result, "").Replace(" ", "").Length == 0)
                    {
                        Result = "";
                    }
                }
            }
            catch
            {
                Result = "";
            }
            return Result;
        }

        public static string NotificationFile(string MailBoxName)
        {
            return AddSlashPath(MailFolderPath + MailBoxName) + NotificationFileName;
        }

        /// <summary>
        /// On first access the notification file is created from Blank_Notification in UTF-8, and
        /// it is always read back as UTF-8. Exceptions are not caught here, so they reach the
        /// caller.
        /// </summary>
        public static string getNotification(string MailBoxName)
        {
            if (!SafeFileExists(NotificationFile(MailBoxName)))
            {
                TextToFile(Blank_Notification, NotificationFile(MailBoxName), Encoding.UTF8);
            }
            return TextFromFile(NotificationFile(MailBoxName), Encoding.UTF8);
        }

        /// <summary>
        /// An empty signature leaves the file untouched.
        /// </summary>
        public static void AddSignatureIntoHtmlFile(string filepath, string signature)
        {
            try
            {
                if (signature.Length == 0)
                {
                    return;
                }

                string mySignature = "";

                int signatureCount = 0;
                System.Text.StringBuilder sbItemSignature = new System.Text.StringBuilder("");
                // Splits on "\n" and drops carriage returns from each piece. The pieces are then
                // appended one after another with nothing between them.
                foreach (string signatureitem in App.StringToStringList(signature, "\n", Environment.NewLine))
                {
                    sbItemSignature.Append(signatureitem);
                    signatureCount += 1;
                }
                // Closing paragraph markup and a break are added, then the result is passed to
                // InsertToHtmlFile with position 0, so where it lands depends on that helper.
                mySignature = mySignature + RemoveEndLineBreaks(sbItemSignature.ToString()) + "</p><br>";

                InsertToHtmlFile(mySignature, "", filepath, 0);

            }
            catch (Exception ex)
            {
                if (DebugMode)
                {
                    DebugMsg("СОБЫТИЕ №90:   " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Puts the signature at the top of a text file, followed by a line holding a single space
        /// and then the old content. The file is rewritten in its detected encoding, or in
        /// DP_Encoding when it did not exist before.
        /// </summary>
        public static void AddSignatureIntoTextFile(string filepath, string signature)
        {
            try
            {
                if (signature.Length == 0)
                {
                    return;
                }

                ArrayList Lines = new ArrayList();
                // Line endings are normalised in three steps: CRLF to LF, stray CR to LF, then
                // every LF to CRLF. So "A\r\nB\rC" becomes "A\r\nB\r\nC" and existing CRLF pairs
                // are not doubled.
                Lines.Add(signature.Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "\r\n"));
                Lines.Add(" ");
                System.Text.Encoding fileEncoding = DP_Encoding;
                if (SafeFileExists(filepath))
                {
                    fileEncoding = getFileEncoding(filepath);
                    // All old lines are read and the reader is closed before the file is reopened
                    // with FileMode.Create, which truncates it. Reversing this order would lose
                    // the content or collide with the open read handle.
                    using (System.IO.StreamReader file = new System.IO.StreamReader(filepath, fileEncoding))
                    {
                    string previewLine;
                    while ((previewLine = file.ReadLine()) != null)
                    {
                        Lines.Add(previewLine);
                    }
                    file.Close();
                    file.Dispose();
                    }
                }

                using (FileStream nfile = new FileStream(filepath, FileMode.Create))
                using (StreamWriter npfile = new StreamWriter(nfile, fileEncoding))
                {
                foreach (string line in Lines)
                {
                    // WriteLine ends every entry, including the last, with the writer's newline
                    // sequence.
                    npfile.WriteLine(line);
                }
                npfile.Close();
                npfile.Dispose();
                nfile.Dispose();
                }

            }
            catch (Exception ex)
            {
                if (DebugMode)
                {
                    DebugMsg("СОБЫТИЕ №91:   " + ex.Message);
                }
            }
        }

        public static List<String> StringToStringList(String values, String divider)
        {
            // Splits without a quoting character.
            return StringToStringList(values, divider, "");
        }

        /// <summary>
        /// Splits values on divSpace but keeps text between two divSkob characters together,
        /// divSpace included. Empty tokens are dropped and CR/LF are removed from every token.
        /// Dividers are compared one character at a time, so a divider longer than one character
        /// never matches in the loop. A null values is caught and gives an empty list.
        /// </summary>
        public static List<String> StringToStringList(String values, String divSpace, String divSkob)
        {
            List<String> lblRes = new List<String>();
            try
            {
                if (values.Length == 0)
                {
                    return lblRes;
                }
                // When neither divider occurs, the whole input comes back as one item, line breaks
                // included.
                if (values.IndexOf(divSpace) < 0 && values.IndexOf(divSkob) < 0)
                {
                    lblRes.Add(values);
                    return lblRes;
                }

                String lbl = "";
                bool IsSkobs = false;
                for (int i = 0; i < values.Length; i++)
                {
                    String ch = values.Substring(i, 1);
                    // Every divSkob toggles quoting and ends the current token. With divSpace " "
                    // and divSkob "\"", the input a "b c" d gives "a", then "b c" (kept whole),
                    // then "d".
                    if (ch == divSkob)
                    {
                        if (lbl.Length > 0)
                        {
                            lblRes.Add(lbl.Replace("\r", "").Replace("\n", ""));
                        }
                        IsSkobs = !IsSkobs;
                        lbl = "";
                    }
                    else
                        if (ch == divSpace && !IsSkobs)
                    {
                        if (lbl.Length > 0)
                        {
                            lblRes.Add(lbl.Replace("\r", "").Replace("\n", ""));
                        }
                        lbl = "";
                    }
                    else
                    {
                        lbl = lbl + ch;
                        // The final token is flushed here only when the last character is an
                        // ordinary one. A trailing divider has already flushed the token before
                        // it.
                        if (i == values.Length - 1)
                        {
                            if (lbl.Length > 0)
                            {
                                lblRes.Add(lbl.Replace("\r", "").Replace("\n", ""));
                            }
                            lbl = "";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (DebugMode)
                {
                    DebugMsg("СОБЫТИЕ №92:   " + ex.Message);
                }
            }
            return lblRes;
        }

        /// <summary>
        /// Gets the bytes of source in fromEncoding, converts them to toEncoding, and decodes the
        /// converted bytes with fromEncoding again. Any exception returns source unchanged.
        /// </summary>
        public static string ReEncode(
        System.Text.Encoding fromEncoding,
        System.Text.Encoding toEncoding,
        string source)
        {
            try
            {
                return fromEncoding.GetString(System.Text.Encoding.Convert(
                  fromEncoding,
                  toEncoding,
                  fromEncoding.GetBytes(source)));
            }
            catch
            {
            }
            return source;
        }

        /// <summary>
        /// Returns source unchanged when any argument is empty, or when a name can't be resolved.
        /// </summary>
        public static string ReEncode(string fromEncoding, string toEncoding, string source)
        {
            if (fromEncoding.Length == 0 || toEncoding.Length == 0 || source.Length == 0)
            {
                return source;
            }
            try
            {
                // Normalised names are used only to recognise the built-in cases. Other names are
                // passed to GetEncoding exactly as given, and unknown names throw
                // ArgumentException, which is caught.
                string ch_fromEncoding = RemoveSpaces(fromEncoding).ToLower();
                string ch_toEncoding = RemoveSpaces(toEncoding).ToLower();
                System.Text.Encoding fromcW, tocW;
                if (ch_fromEncoding == "ascii")
                {
                    fromcW = System.Text.Encoding.ASCII;
                }
                else
                    if (ch_fromEncoding == "unicode" || ch_fromEncoding == "uft-16")
                {
                    fromcW = System.Text.Encoding.Unicode;
                }
                else
                {
                    fromcW = System.Text.Encoding.GetEncoding(fromEncoding);
                }
                if (ch_toEncoding == "ascii")
                {
                    tocW = System.Text.Encoding.ASCII;
                }
                else
                    if (ch_toEncoding == "unicode" || ch_toEncoding == "uft-16")
                {
                    tocW = System.Text.Encoding.Unicode;
                }
                else
                {
                    tocW = System.Text.Encoding.GetEncoding(toEncoding);
                }
                return ReEncode(fromcW, tocW, source);
            }
            catch { }
            return source;
        }

        /// <summary>
        /// Re-encodes HTML from htmlCode to the charset declared in the document. The original text
        /// is returned when htmlCode has three or fewer non-space characters, when no usable
        /// charset value is found, or on any error.
        /// </summary>
        public static string HtmlEncode(string org_myHtml, string htmlCode)
        {
            string Result = org_myHtml;
            try
            {
                if (htmlCode.Replace(" ", "").Replace(Environment.NewLine, "").Length > 3 && Result.Length > 0)
                {

                    string ss = Result.ToLower();
                    // The search uses a lowercased copy, and its indexes are applied to the
                    // original text, which assumes lowercasing keeps the length the same.
                    int si = ss.IndexOf("charset=");
                    if (si >= 0)
                    {
                        si += 8;
                        int quotePos = ss.IndexOf("'", si);
                        int doubleQuotePos = ss.IndexOf('"', si);
                        int tagEndPos = ss.IndexOf('>', si);
                        int spacePos = ss.IndexOf(' ', si);
                        // The end index starts at the next single quote and moves to any earlier
                        // double quote, '>' or space after the value. For charset=utf-8' followed
                        // by '>', the name read is "utf-8".
                        int valueEnd = quotePos >= 0 ? quotePos : int.MaxValue;
                        if (doubleQuotePos > si && doubleQuotePos < valueEnd)
                        {
                            valueEnd = doubleQuotePos;
                        }
                        if (tagEndPos > si && tagEndPos < valueEnd)
                        {
                            valueEnd = tagEndPos;
                        }
                        if (spacePos > si && spacePos < valueEnd)
                        {
                            valueEnd = spacePos;
                        }
                        if (valueEnd > si)
                        {
                            string charsetName = Result.Substring(si, valueEnd - si);

                            System.Text.Encoding sourceEncoding = System.Text.Encoding.GetEncoding(htmlCode);
                            System.Text.Encoding charsetEncoding = System.Text.Encoding.GetEncoding(charsetName);

                            Result = ReEncode(sourceEncoding, charsetEncoding, Result);

                            if (htmlCode.ToLower() == "koi8-r" || htmlCode.ToLower() == "koi8_r")
                            {
                                if (charsetName.ToLower() == "windows-1251" || charsetName.ToLower() == "windows_1251")
                                {
                                    // For this KOI8-R to Windows-1251 pair the conversion runs 18
                                    // more times, 19 in total.
                                    for (int i = 2; i < 20; i++)
                                    {
                                        Result = ReEncode(sourceEncoding, charsetEncoding, Result);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
                return org_myHtml;
            }
            return Result;
        }

        /// <summary>
        /// Converts the KOI8-R bytes of the text to Windows-1251 and decodes them back as KOI8-R.
        /// The result is kept only when UpperCount does not go up compared with the source;
        /// otherwise, or on error, the source is returned.
        /// </summary>
        public static string Koi8ToWin1251(string source)
        {
            try
            {
                System.Text.Encoding koi8r = System.Text.Encoding.GetEncoding("koi8-r");
                System.Text.Encoding win1251 = System.Text.Encoding.GetEncoding("windows-1251");
                byte[] koi8rBytes = koi8r.GetBytes(source);
                byte[] win1251Bytes = System.Text.Encoding.Convert(koi8r, win1251, koi8rBytes);
                string win1251String = koi8r.GetString(win1251Bytes);
                if (UpperCount(win1251String) <= UpperCount(source))
                {
                    source = win1251String;
                }
                return source;
            }
            catch { }
            return source;
        }

        public static string MayBe_KoiToWin(string str)
        {
            try
            {
                if (str.Length == 0)
                {
                    return str;
                }
                // The conversion is taken only when LowerCount strictly increases. A tie keeps the
                // original, on top of the UpperCount test already applied inside Koi8ToWin1251.
                int Key = LowerCount(str);
                string str1 = Koi8ToWin1251(str);
                if (LowerCount(str1) > Key)
                {
                    str = str1;
                }
                return str;
            }
            catch
            {
                return str;
            }
        }

        /// <summary>
        /// Removes all spaces. A prefix is added unless the text starts with "http" or contains
        /// "ftp" or "http:" anywhere, so "myftpfolder" is left without one. The prefix written is
        /// "http:" followed by two backslashes, so "example.org" becomes "http:\\example.org".
        /// </summary>
        public static string AddHttp(string URLPath)
        {
            if (URLPath.Length == 0)
            {
                return URLPath;
            }
            string Result = RemoveSpaces(URLPath);
            string uChar = Result.ToLower();
            if (uChar.IndexOf("http") != 0 && uChar.IndexOf("ftp") < 0 && uChar.IndexOf("http:") < 0)
            {
                Result = "http:\\\\" + Result;
            }
            return Result;
        }

        /// <summary>
        /// Returns the plain text of the whole document with paragraph breaks as line breaks, so an
        /// empty box usually yields a line break instead of "". Unlike the setter, exceptions are
        /// not caught.
        /// </summary>
        public static string getRichText(System.Windows.Controls.RichTextBox richTextBox)
        {
            TextRange textRange = new TextRange(
                richTextBox.Document.ContentStart,
                richTextBox.Document.ContentEnd);
            return textRange.Text;
        }

        public static void setRichText(System.Windows.Controls.RichTextBox richTextBox, string value)
        {
            try
            {
                TextRange textRange = new TextRange(
                    richTextBox.Document.ContentStart,
                    richTextBox.Document.ContentEnd);
                // Setting the text over the whole range replaces all content and formatting with
                // plain text.
                textRange.Text = value;
            }
            catch (Exception ex)
            {
                if (DebugMode)
                {
                    DebugMsg("СОБЫТИЕ №93:   " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Reads every "note" element under the "notes" root and passes its NoteTime (as id),
        /// NoteText and NoteX/NoteY coordinates to the notes layer, then shows the layer. A note
        /// missing any of these children throws, and the catch skips the remaining notes and the
        /// Show call.
        /// </summary>
        public static void LoadNotes()
        {
            try
            {
                if (SafeFileExists(NotesPath))
                {
                    IEnumerable<XElement> OriSec = XDocument.Load(NotesPath).Elements("notes").Elements("note").Select(c => c);
                    int nc = 0;
                    foreach (XElement xElement in OriSec)
                    {
                        nc = nc + 1;
                        string id = xElement.Element("NoteTime").Value;
                        string Text = xElement.Element("NoteText").Value;
                        int X = StrToInt(xElement.Element("NoteX").Value);
                        int Y = StrToInt(xElement.Element("NoteY").Value);
                        // The layer is created lazily on the first note found, so with no notes
                        // file and no earlier layer nothing is created or shown.
                        if (noteslayer == null) { noteslayer = new NotesLayer(); }
                        if (noteslayer != null)
                        {
                            noteslayer.AddNote(id, Text, "", X, Y);
                        }
                    }
                }

                // Show also runs when the file is absent, as long as a layer already exists from
                // before. The layer is put on top, as Inform does, so the main window does not cover it.
                if (noteslayer != null)
                {
                    noteslayer.Topmost = true;
                    noteslayer.Show();
                }
            }
            catch (Exception ex)
            {
                if (DebugMode)
                {
                    DebugMsg("СОБЫТИЕ №94:   " + ex.Message);
                }
            }
        }

    }
}
