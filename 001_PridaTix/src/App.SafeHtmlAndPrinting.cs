/*
 * Static helpers of the application class for four jobs: switching the default mail client through
 * registry keys held in shared static fields, rewriting and filtering message HTML before it is
 * displayed, opening or printing files by their extension, and showing short notes in an overlay
 * window. The HTML path runs through SmartHtml. It strips about: prefixes from src attributes.
 * When scripts are disallowed, it calls RemoveScriptsInHtml once per tag, turns leftover tags into
 * comment markers and passes the text through XSSProtect, before it rewrites protocol-relative
 * links and hands the result to TagsHTML. PrintFile picks the printing route: images go to a
 * PrintDocument whose PrintPage handler reads the static PubFileName, HTML goes to a hidden
 * WebBrowser in PrintHtml, and anything else falls back to the shell Print verb. Most methods
 * catch their exceptions, report them through DebugMsg only when DebugMode is set, and return a
 * neutral value instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Data.SqlTypes;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Mail;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Resources;
using System.Security.Principal;
using System.Web;
using DP_Email;
using DP_Sound;
using Microsoft.Win32;
using TelerikWPF = Telerik.Windows.Controls;
using WindowsForms = System.Windows.Forms;
using HtmlAgilityPack;

namespace PridaTix
{
    /// <summary>
    /// Логика взаимодействия для App.xaml
    /// </summary>
    public partial class App : System.Windows.Application
    {
        // static fields of App: App.GlobalsAndLicense.cs and App.xaml.cs

        

        public static bool SetMailTo(bool mailto)
        {
            // ret becomes true only when both registry values for the chosen direction were
            // written. The dialog shown at the end does not depend on ret; it depends on whether
            // IsMailTo changed.
            bool ret = false;
            // ChgMailTo stays false while the registry and the mMailTo check box are being
            // changed. It is set back to true after the outer try, whether that try succeeded or
            // failed.
            mainform.ChgMailTo = false;
            // This is the state before any change; it is compared with a second IsMailTo reading
            // afterwards to choose the message for the user.
            bool objMailTo = IsMailTo();

            try
            {
                // This is called before any registry write, for both directions of the mailto
                // switch.
                UpdateSendToLink(true);

                // Registry values are written only when CurrentUser is empty. Otherwise the try
                // block does nothing more, ret stays false, and only the before-and-after IsMailTo
                // comparison decides the message.
                if (CurrentUser.Length == 0)
                {
                    //если нет активного пользователя Windows
                    // ВетвиHKEY_LOCAL_MACHINE\SOFTWARE

                    // выбор приложения по умолчанию (MAPI) в реестре                        
                    if(keyMapi != null)
                    {                       
                        // The default value of keyMapi selects the MAPI client. It is set to
                        // AppName when switching on and keyMapiApp exists. In every other case it
                        // is set to OldClient, so switching on without keyMapiApp writes back the
                        // previous client.
                        if(mailto && keyMapiApp != null) keyMapi.SetValue("", AppName); 
                        else keyMapi.SetValue("", OldClient);
                    }

                    // Without keyMailTo, only the MAPI choice above changes and ret stays false.
                    if(keyMailTo != null)
                    {
                        if(mailto)
                        {
                            try
                            {
                                // The menu check box is synchronised in its own try, so a failure
                                // in the UI does not stop the registry writes that follow.
                                if (mainform != null)
                                {
                                    // если IsChecked false, а нужно Mailto
                                    if (mainform.mMailTo.IsChecked == false)
                                        mainform.mMailTo.IsChecked = true;
                                }
                            }
                            catch (Exception ex)
                            {
                                if (DebugMode)
                                    DebugMsg("СОБЫТИЕ №327:   " + ex.Message);
                            }

                            try
                            {
                                // Each write logs its own event number and rethrows. A failure in
                                // the first write therefore skips the second write and ret = true;
                                // the enclosing catch then logs a second event.
                                try { keyMailTo.SetValue("", cmdMailTo); }
                                catch (Exception ex)
                                {
                                    if (DebugMode)
                                        DebugMsg("СОБЫТИЕ №329:   " + ex.Message);
                                    throw;
                                }
                                // When switching on, Progid is set to an empty string; switching
                                // off restores OldClient_MailtoID instead.
                                try { keyMailToId.SetValue("Progid", ""); }
                                catch (Exception ex)
                                {
                                    if (DebugMode)
                                        DebugMsg("СОБЫТИЕ №330:   " + ex.Message);
                                    throw;
                                }

                                // This is reached only when both the command and the Progid value
                                // were written.
                                ret = true;
                            }
                            catch (Exception ex)
                            {
                                if (DebugMode)
                                    DebugMsg("СОБЫТИЕ №331:   " + ex.Message);
                            }
                        }
                        else
                        {
                        // отключение mailto: через реестр
                        try
                        {
                            // As on the switch-on path, the check box is set in its own try so
                            // that a UI failure still lets the registry be restored.
                            if (mainform != null)
                            {
                                // если IsChecked true, а нужно не-Mailto
                                if (mainform.mMailTo.IsChecked == true)
                                    mainform.mMailTo.IsChecked = false;
                            }
                        }
                        catch (Exception ex)
                        {
                            if (DebugMode)
                                DebugMsg("СОБЫТИЕ №332:   " + ex.Message);
                        }

                        try
                            {
                                // Switching off writes back the saved previous handler command and
                                // ProgID, taken from OldClient_Mailto and OldClient_MailtoID.
                                try { keyMailTo.SetValue("", OldClient_Mailto); }
                                catch (Exception ex)
                                {
                                    if (DebugMode)
                                        DebugMsg("СОБЫТИЕ №334:   " + ex.Message);
                                    throw;
                                }
                                try { keyMailToId.SetValue("Progid", OldClient_MailtoID); }
                                catch (Exception ex)
                                {
                                    if (DebugMode)
                                        DebugMsg("СОБЫТИЕ №335:   " + ex.Message);
                                    throw;
                                }

                                ret = true;
                            }
                            catch (Exception ex)
                            {
                                if (DebugMode)
                                    DebugMsg("СОБЫТИЕ №336:   " + ex.Message);
                            }
                        }
                    }
                }

            }
            catch
            {
                // Any exception not handled inside, for example one from UpdateSendToLink, makes
                // the result false. Execution still continues to restore ChgMailTo and show a
                // message.
                ret = false;
            }

            mainform.ChgMailTo = true;

            // The state is read again after the writes; for the user, a change in IsMailTo counts
            // as success, not ret.
            bool CheckIs = IsMailTo();

            // If the state did not change, the warning about administrator rights appears only
            // when WinXP() is true; other systems get a generic refusal. Example: if IsMailTo went
            // from false to true, NewClient becomes AppName + AppPFX. If it went from true to
            // false, NewClient stays OldClient, and an empty OldClient picks the generic success
            // text.
            if (objMailTo != CheckIs)
            {
                string NewClient = OldClient;
                if (CheckIs) NewClient = AppName + AppPFX;

                if (NewClient.Length > 0)
                    InformDialogue(NewClient + " успешно назначен\r\nпочтовым клиентом по умолчанию!");
                else
                    InformDialogue("Почтовый клиент по умолчанию успешно назначен!");
            }
            else if (WinXP())
                WarningDialogue("Для назначения DioPost почтовым клиентом по умолчанию требуются права администратора!");
            else WarningDialogue("Назначение почтового клиента по умолчанию отклонено!");

            return ret;
        }

        public static String ReplaceBaseRefInHtml(String html)
        {
            // Result starts as the input, so every early exit and the catch return the HTML as it
            // was.
            String Result = html;

            if (Result.Length > 0)
            {
                try
                {
                    // First the quoted form base href=" is tried. Its value starts 11 characters
                    // after the match (p3), and p2 is the closing quote searched from there.
                    int p1 = html.ToLower().IndexOf("base href=" + ((char)34));
                    int p2 = -1;
                    int p3 = 11;

                    if (p1 >= 0)
                    {
                        p2 = html.ToLower().IndexOf((char)34, p1 + p3);
                    }
                    else
                    {
                        // In the unquoted form the value starts 10 characters after the match. It
                        // ends at the next '>' or, when there is none, at the next space.
                        p1 = html.ToLower().IndexOf("base href=");

                        if (p1 >= 0)
                        {
                            p3 = 10;
                            p2 = html.ToLower().IndexOf(">", p1 + p3);

                            if (p2 < 0)
                                p2 = html.ToLower().IndexOf(" ", p1 + p3);
                        }
                    }


                    // p2 > p1 holds only when an end position was found; otherwise nothing is
                    // replaced.
                    if (p1 >= 0 && p2 > p1)
                    {
                        String NewBaseRef = html.Substring(p1 + p3, p2 - (p1 + p3));

                        p1 = NewBaseRef.IndexOf("://");

                        // The scheme is dropped. If nothing follows the ://, the HTML is returned
                        // unchanged.
                        if (p1 >= 0)
                        {
                            if (p1 + 3 < NewBaseRef.Length)
                                NewBaseRef = NewBaseRef.Substring(p1 + 3);
                            else return html;
                        }

                        p1 = NewBaseRef.IndexOf("/");

                        // The text is cut at the first / and then at the first \, but only when
                        // that character is not at position 0, which leaves just the host.
                        if (p1 > 0)
                            NewBaseRef = NewBaseRef.Substring(0, p1);

                        p1 = NewBaseRef.IndexOf("\\");

                        if (p1 > 0)
                            NewBaseRef = NewBaseRef.Substring(0, p1);


                        if (NewBaseRef.Length > 1)
                        {
                            NewBaseRef = "http://" + NewBaseRef;

                            // These are plain case-sensitive string replacements over the whole
                            // text, not only inside attributes. Every =", =, =' and ( directly
                            // followed by /, and the same forms with one space after = or (, get
                            // the host inserted before the slash.
                            Result = html.Replace("=" + ((char)34) + "/", "=" + ((char)34) + NewBaseRef + "/")
                                        .Replace("=/", "=" + NewBaseRef + "/")
                                        .Replace("='/", "='" + NewBaseRef + "/")
                                        .Replace("= " + ((char)34) + "/", "= " + ((char)34) + NewBaseRef + "/")
                                        .Replace("= /", "= " + NewBaseRef + "/")
                                        .Replace("= '/", "= '" + NewBaseRef + "/")
                                        .Replace("(/", "(" + NewBaseRef + "/")
                                        .Replace("( /", "( " + NewBaseRef + "/");
                            Result = Result.Replace(NewBaseRef + "//", NewBaseRef + "/");
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (DebugMode)
                        DebugMsg("СОБЫТИЕ №337:   " + ex.Message);
                }
            }

            return Result;
        }

        /// <summary>
        /// Filters HTML text with a chain of regular-expression removals. A null input is treated
        /// as an empty string.
        /// </summary>
        public static String XSSProtect(String input)
        {
            // The calls apply innermost first. Whole script and style elements, with their
            // contents and across lines, go first. Then each listed event-attribute name followed
            // by = is deleted wherever it appears. Then any remaining on-word followed by = is
            // removed when a '>' follows with no '<' in between. Last, javascript: and vbscript:
            // are removed, with optional whitespace allowed before the colon. Only the name and
            // the = are removed, so <a onclick="x()"> becomes <a "x()">.
            return Regex.Replace(
                    Regex.Replace(
                    Regex.Replace(
                    Regex.Replace(
                    Regex.Replace(
                    Regex.Replace(
                    Regex.Replace(
                    Regex.Replace(
                    Regex.Replace(
                    Regex.Replace(
                    Regex.Replace(
                    Regex.Replace(
                    Regex.Replace(
                    Regex.Replace(
                    Regex.Replace(
                    Regex.Replace(
                    Regex.Replace(
                    Regex.Replace(
                    Regex.Replace(
                    Regex.Replace(
                    Regex.Replace(
                    Regex.Replace(
                    Regex.Replace(input ?? "", @"\<script(.*?)\>(.*?)\<\/script(.*?)\>", "", RegexOptions.IgnoreCase | RegexOptions.Singleline),
                    @"\<style(.*?)\>(.*?)\<\/style(.*?)\>", "", RegexOptions.IgnoreCase | RegexOptions.Singleline),
                    "onblur=", "", RegexOptions.IgnoreCase),
                    "onchange=", "", RegexOptions.IgnoreCase),
                    "onclick=", "", RegexOptions.IgnoreCase),
                    "onerror=", "", RegexOptions.IgnoreCase),
                    "onfocus=", "", RegexOptions.IgnoreCase),
                    "onload=", "", RegexOptions.IgnoreCase),
                    "onmouseover=", "", RegexOptions.IgnoreCase),
                    "onselect=", "", RegexOptions.IgnoreCase),
                    "onsubmit=", "", RegexOptions.IgnoreCase),
                    "onunload=", "", RegexOptions.IgnoreCase),
                    "ondblclick=", "", RegexOptions.IgnoreCase),
                    "onkeydown=", "", RegexOptions.IgnoreCase),
                    "onkeypress=", "", RegexOptions.IgnoreCase),
                    "onkeyup=", "", RegexOptions.IgnoreCase),
                    "onmousedown=", "", RegexOptions.IgnoreCase),
                    "onmousemove=", "", RegexOptions.IgnoreCase),
                    "onmouseout=", "", RegexOptions.IgnoreCase),
                    "onmouseup=", "", RegexOptions.IgnoreCase),
                    "onreset=", ""),
                    @"\bon\w+\s*=(?=[^<>]*>)", "", RegexOptions.IgnoreCase),
                    @"(java|vb)script\s*:", "", RegexOptions.IgnoreCase
                );        
        }


        /// <summary>
        /// Replaces the about: prefix of src values with myPath. This covers double-quoted,
        /// single-quoted and unquoted values, each in four case combinations of src and about. A
        /// null or empty input returns an empty string.
        /// </summary>
        public static String FixSrcInHtml(String myHtml, String myPath)
        {
            if (String.IsNullOrEmpty(myHtml)) return "";

            try
            {
                // Example: src="about:img1.png" with myPath dir/ becomes src="dir/img1.png". The
                // path is joined with no separator added. The variants with lower-case src and
                // upper-case ABOUT come out as upper-case SRC, and other mixed spellings are left
                // as they are.
                return
                    myHtml
                    .Replace("src=" + ((char)34) + "about:", "src=" + ((char)34) + myPath)
                    .Replace("SRC=" + ((char)34) + "about:", "SRC=" + ((char)34) + myPath)
                    .Replace("SRC=" + ((char)34) + "ABOUT:", "SRC=" + ((char)34) + myPath)
                    .Replace("src=" + ((char)34) + "ABOUT:", "SRC=" + ((char)34) + myPath)
                    .Replace("src='about:", "src='" + myPath)
                    .Replace("SRC='about:", "SRC='" + myPath)
                    .Replace("SRC='ABOUT:", "SRC='" + myPath)
                    .Replace("src='ABOUT:", "SRC='" + myPath)
                    .Replace("src=about:", "src=" + myPath)
                    .Replace("SRC=about:", "SRC=" + myPath)
                    .Replace("SRC=ABOUT:", "SRC=" + myPath)
                    .Replace("src=ABOUT:", "SRC=" + myPath);
            }
            catch { return myHtml; }
        }

        public static String SmartHtml(String str, List<string> attFiles)
        {
            // Length is read before any try, so a null str throws to the caller. An empty string
            // yields a bare HTML element.
            if (str.Length == 0)
            {
                return "<HTML></HTML>";
            }
            else
            {
                String myHtml = UnprintableRemove(str);

                try
                {
                    // pre blocks become paragraphs. The replacement is case-sensitive, and it also
                    // turns </pre> into </p>.
                    myHtml = myHtml.Replace("<pre", "<p").Replace("/pre>", "/p>");

                    // Unlike FixSrcInHtml, the about: prefix is simply dropped here, so
                    // src="about:image.png" becomes src="image.png".
                    myHtml = myHtml.Replace("src=" + ((char)34) + "about:", "src=" + ((char)34))
                                   .Replace("SRC=" + ((char)34) + "about:", "SRC=" + ((char)34))
                                   .Replace("SRC=" + ((char)34) + "ABOUT:", "SRC=" + ((char)34))
                                   .Replace("src=" + ((char)34) + "ABOUT:", "SRC=" + ((char)34))
                                   .Replace("src='about:", "src='")
                                   .Replace("SRC='about:", "SRC='")
                                   .Replace("SRC='ABOUT:", "SRC='")
                                   .Replace("src='ABOUT:", "SRC='")
                                   .Replace("src=about:", "src=")
                                   .Replace("SRC=about:", "SRC=")
                                   .Replace("SRC=ABOUT:", "SRC=")
                                   .Replace("src=ABOUT:", "SRC=");

                    // When AllowScripts is set, scripts, frames and event attributes are all left
                    // in place.
                    if (!AllowScripts)
                    {
                        // The nested calls run innermost first: script, noscript, iframe, then the
                        // div whose id starts with ymapsid. For the first three tags, each call
                        // drops the element and everything up to its close. For the div, only the
                        // opening tag is dropped.
                        myHtml = RemoveScriptsInHtml(
                                 RemoveScriptsInHtml(
                                 RemoveScriptsInHtml(
                                 RemoveScriptsInHtml(myHtml, "script"), "noscript"), "iframe"), "div id=" + (char)34 + "ymapsid");

                        // Any opening or closing of these tags still left, in exact lower or upper
                        // case, becomes a comment marker, which hides whatever lies between them.
                        // noindex tags are removed, but their content is kept.
                        myHtml = myHtml.Replace("<script", " <!-- ")
                                        .Replace("/script>", " --> ")
                                        .Replace("<SCRIPT", "<!-- ")
                                        .Replace("/SCRIPT>", " --> ")
                                        .Replace("<noscript", " <!-- ")
                                        .Replace("/noscript>", " --> ")
                                        .Replace("<NOSCRIPT", "<!-- ")
                                        .Replace("/NOSCRIPT>", " --> ")
                                        .Replace("<iframe", " <!-- ")
                                        .Replace("/iframe>", " --> ")
                                        .Replace("<IFRAME", " <!-- ")
                                        .Replace("/IFRAME>", " --> ")
                                        .Replace("<noindex>", "")
                                        .Replace("</noindex>", "")
                                        .Replace("<NOINDEX>", "")
                                        .Replace("</NOINDEX>", "");

                        // XSSProtect runs last on this branch, so it works on the text after the
                        // comment markers were inserted.
                        myHtml = XSSProtect(myHtml);
                    }

                    myHtml = myHtml
                    .Replace("(//", "(http://")
                    .Replace(((char)34) + "//", ((char)34) + "http://")
                    .Replace("'//", "'http://");

                    // target=_blank is removed in the exact all-lower and all-upper spellings,
                    // both quoted and unquoted.
                    myHtml = myHtml
                    .Replace("target=" + ((char)34) + "_blank" + ((char)34), "")
                    .Replace("target=_blank", "")
                    .Replace("TARGET=" + ((char)34) + "_BLANK" + ((char)34), "")
                    .Replace("TARGET=_BLANK", "");
                }

                catch (Exception ex)
                {
                    // A failure keeps whatever replacements had already been applied to myHtml,
                    // and TagsHTML still runs.
                    if (DebugMode)
                        DebugMsg("СОБЫТИЕ №338:   " + ex.Message);
                }

                // TagsHTML is outside the try, so its exceptions reach the caller.
                myHtml = TagsHTML(myHtml);

                return myHtml;
            }
        }

        //**************
        //Отрезание 999<script .......... /script>99 для ОДНОГО ТЭГА !!!
        //**************
        public static String RemoveScriptsInHtml(String html, String tag)
        {
            // The input comes back unchanged when it or tag is empty, or when '<' + tag does not
            // occur, compared without regard to case. Otherwise the text is copied character by
            // character, skipping everything inside the tag. tagInText counts open tags, so nested
            // openings need the same number of closings before copying resumes.
            String validHtml = html;

            if (validHtml.Length > 0 && tag.Length > 0 && html.ToLower().IndexOf("<" + tag.ToLower()) >= 0)
            {
                try
                {
                    StringBuilder strb = new StringBuilder();
                    int tagInText = 0;
                    int valid = 0;

                    // A tag that contains ymapsid after its first character switches to a mode in
                    // which only the opening tag is skipped. Copying stops at '<' + tag and
                    // resumes after the next '>', and close tags are not looked for.
                    bool ymapsid = tag.IndexOf("ymapsid") > 0;
                    bool ymapsid_inTag = false;


                    for (int i = 0; i < html.Length; i++)
                    {
                        try
                        {
                            // The counter is clamped at zero, so a stray closing tag before any
                            // opening one does not hide later text. The stray closing tag itself
                            // is still skipped.
                            if (tagInText < 0) tagInText = 0;

                            // An opening match only increments the counter and moves on. The rest
                            // of the tag name and its attributes are then skipped because
                            // tagInText is above zero.
                            if (i + tag.Length + 1 <= html.Length &&
                                html.Substring(i, tag.Length + 1).ToLower() == "<" + tag.ToLower()
                                )
                            {
                                tagInText++;

                                if (ymapsid && (html.Substring(i, tag.Length + 2).ToLower().IndexOf("ymapsid") >= 0))
                                    ymapsid_inTag = true;

                                continue;
                            }
                            else if (!ymapsid && i + tag.Length + 3 <= html.Length && html.Substring(i, tag.Length + 3).ToLower() == "</" + tag.ToLower() + ">")
                            {
                                // Example with tag script: at </script> the counter drops and i
                                // jumps tag.Length + 2 = 8 positions. With the loop's i++, all 9
                                // characters of </script> are passed over.
                                tagInText--;
                                i = i + tag.Length + 2;
                                continue;
                            }
                            else if (!ymapsid && i + tag.Length + 2 <= html.Length && html.Substring(i, tag.Length + 2).ToLower() == "/" + tag.ToLower() + ">")
                            {
                                // The form without '<', as in a self-contained <script
                                // .../script>, also counts as a close. Together with i++, i moves
                                // past its tag.Length + 2 characters.
                                tagInText--;
                                i = i + tag.Length + 1;
                                continue;
                            }
                            else if (ymapsid && ymapsid_inTag && html.Substring(i, 1) == ">")
                            {
                                // In ymapsid mode, the first '>' after the opening ends the skip,
                                // and that '>' is not copied.
                                tagInText--;
                                ymapsid_inTag = false;
                                continue;
                            }
                            else if (tagInText < 1)
                            {
                                // Only characters outside every matched tag reach the output.
                                strb.Append(html.Substring(i, 1));
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure at one position only skips that character; the loop goes
                            // on.
                            if (DebugMode)
                                DebugMsg("СОБЫТИЕ №339:   " + ex.Message);
                        }
                    }

                    validHtml = strb.ToString();
                }
                catch (Exception ex)
                {
                    if (DebugMode)
                        DebugMsg("СОБЫТИЕ №340:   " + ex.Message);
                }
            }
            return validHtml;
        }



        //НАЖАТИЕ НА ИКОНКУ В ПАНЕЛИ БЫСТРОГО ЗАПУСКА
        public static void RunFile(IntPtr HostedWindow, String lpApplicationName, bool ShowErrors, bool InternalRun)
        {
            // A name that is empty or made only of spaces returns at once. An exception here is
            // only logged, and execution continues.
            try { if (lpApplicationName.Replace(" ", "").Length == 0) return; }
            catch(Exception ex)
            {
                if (DebugMode)
                    DebugMsg("СОБЫТИЕ №341:   " + ex.Message);
            }

            try
            {
                // Directories pass this check too. They reach the shell launch below unless their
                // name matches one of the special cases.
                if (SafeFileExists(lpApplicationName) || System.IO.Directory.Exists(lpApplicationName))
                {
                    // fname is lower-cased, so every name and extension test below ignores case.
                    String fname = ExtractFileName(lpApplicationName).ToLower();
                    String fext = ExtractFileExt(fname);

                    // Contact and certificate files are imported only when the user confirms.
                    // Declining falls through the rest of the chain to the final else, which opens
                    // the file with the shell instead.
                    if (fname == "addrbookca.txt" && ConfirmDialogue("Открытие файла с контактами \"" + ExtractFileName(lpApplicationName) + "\"", "Вы хотите установить контакты\r\nв адресную книгу?"))
                    {
                        mainform.ImportContactsFromZenreNixCATXT(lpApplicationName, true, true, true);
                    }
                    else if (fname == "addrbookca.bin" && ConfirmDialogue("Открытие файла с контактами \"" + ExtractFileName(lpApplicationName) + "\"", "Вы хотите установить контакты\r\nв адресную книгу?"))
                    {
                        mainform.ImportContactsFromZenreNixCA(lpApplicationName, true, true, true);
                    }
                    else if (fext == ".eml") //почта
                    {
                        mainform.OpenEmailFile(lpApplicationName);
                    }
                    else if (fext == ".sst" && ConfirmDialogue("Открытие файла с сертификатами и СОС \"" + ExtractFileName(lpApplicationName) + "\"", "Вы хотите установить сертификаты и СОС\r\nв хранилище сертификатов?"))
                    {
                        String title = "Импорт сертификатов пользователей";
                        // The certificate store file keys.sst sits in the folder returned by
                        // GetPathCRL, joined to it by AddSlashPath.
                        String CrlStorePath = AddSlashPath(GetPathCRL()) + "keys.sst";
                        mainform.ImportKeysSSTFromZenreNixCA(title, lpApplicationName, CrlStorePath, true);
                    }
                    else if (fext == ".vcf" && ConfirmDialogue("Открытие файла с контактами \"" + ExtractFileName(lpApplicationName) + "\"", "Вы хотите установить контакты\r\nв адресную книгу?"))
                    {
                        mainform.ImportVcf(lpApplicationName);
                    }
                    else if (fext == ".contact" && ConfirmDialogue("Открытие файла контакта \"" + ExtractFileName(lpApplicationName) + "\"", "Вы хотите установить контакт\r\nв адресную книгу?"))
                    {
                        mainform.ImportContact(lpApplicationName);
                    }
                    else
                    {
                        // For archives the user is asked whether to extract. On yes,
                        // ExtractArchive handles the file and the method returns. On no, the
                        // archive is opened by the shell like any other file.
                        if (fext == ".zip" ||
                            fext == ".gzip" ||
                            fext == ".tar" ||
                            fext == ".bzip2"
                            )
                        {
                            if (ConfirmDialogue("Открытие архива \"" + ExtractFileName(lpApplicationName) + "\"", "Вы хотите извлечь файлы из архива?"))
                            {
                                ExtractArchive(HostedWindow, lpApplicationName);
                                return;
                            }
                        }

                        // With UseShellExecute the file opens in its registered application, or
                        // the folder opens in the shell. ErrorDialog lets Windows show its own
                        // message when the start fails.
                        Process pr_obj = new Process();
                        pr_obj.StartInfo.UseShellExecute = true;
                        pr_obj.StartInfo.FileName = lpApplicationName;
                        pr_obj.StartInfo.CreateNoWindow = false;
                        pr_obj.StartInfo.ErrorDialog = true;
                        pr_obj.Start();
                    }
                }
                else if (ShowErrors)
                    WarningInform("Нет доступа к файлу\r\n" + ExtractFileName(lpApplicationName));
            }
            catch
            {
                // Any failure, including one from the imports or from Process.Start, shows a
                // dialog only when ShowErrors is set.
                if (ShowErrors)
                    InformDialogue("Внимание!", "Невозможно выполнить:  " + lpApplicationName, 60);
            }
        }

        public static void NotifyShow()
        {
            try
            {
                // canHide is cleared both before and after extendedNotifyIcon_OnShowWindow(2), so
                // the flag ends up false whatever that call does to it.
                notifywindow.canHide = false;
                notifywindow.extendedNotifyIcon_OnShowWindow(2);
                notifywindow.canHide = false;
            }
            catch (Exception ex)
            {
                if (DebugMode)
                    DebugMsg("СОБЫТИЕ №342:   " + ex.Message);
            }
        }


        public static void InitTaskbar(int size)
        {
            // Any existing tray window is disposed before a new one is built.
            NotifyDispose();

            bool IsNotifyOk = false;

            // The body runs at most once. It breaks when tray mode is off, sets IsNotifyOk on
            // success, and breaks in the catch.
            while (!IsNotifyOk)
            {
                try
                {
                    // A tray window is created only when both MinimizeToTray and MinToTray are
                    // true.
                    if (MinimizeToTray && MinToTray)
                    {
                        MinimizeToTray = true;
                        inTray = true;

                        notifywindow = new MainNotifyWindow(size);

                        // The size given to the constructor is also kept as a string in Tag.
                        notifywindow.Tag = size.ToString();
                        // The window is shown without taking focus or activation from the main
                        // window.
                        notifywindow.Focusable = false;
                        notifywindow.ShowActivated = false;
                        notifywindow.Show();
                        notifywindow.RestoreState();

                        try
                        {
                            // In tray mode, MinToTask decides whether the main window keeps its
                            // taskbar button.
                            mainform.ShowInTaskbar = MinToTask;
                        }
                        catch (Exception ex)
                        {
                            if (DebugMode)
                                DebugMsg("СОБЫТИЕ №343:   " + ex.Message);
                        }
                        IsNotifyOk = true;
                    }
                    else break;
                }
                catch
                {
                    // On failure, the partly built tray window is disposed and the main window's
                    // taskbar button is turned back on.
                    NotifyDispose();

                    try
                    {
                        mainform.ShowInTaskbar = true;
                    }
                    catch (Exception ex)
                    {
                        if (DebugMode)
                            DebugMsg("СОБЫТИЕ №344:   " + ex.Message);
                    }

                    break;
                }
            }

            // MinimizeToTray ends up true on every path, including the one where it was false and
            // tray mode was skipped.
            MinimizeToTray = true;
        }

        /// <summary>
        /// PrintPage handler that loads the image named by the static PubFileName and draws it into
        /// the page's margin rectangle. The image is stretched to that rectangle, so its aspect
        /// ratio is not kept. HasMorePages is never set, so one page is printed.
        /// </summary>
        static void printDoc_Print(Object sender
            , System.Drawing.Printing.PrintPageEventArgs ev)
        {
            System.Drawing.Rectangle marBounds = ev.MarginBounds;
            using (System.Drawing.Image img = System.Drawing.Image.FromFile(PubFileName))
                ev.Graphics.DrawImage(img, marBounds);
        }

        public static bool PrintFile(String FileName)
        {
            try
            {
                // Existing image and HTML files are handled here. Missing files, other types,
                // failures and a false result from PrintHtml fall through to the shell Print verb
                // below.
                if (FileName.Length > 0 && SafeFileExists(FileName))
                {
                    // Example: for scan.JPG the extension .JPG becomes jpg. An extension of one
                    // character or less gives an empty type.
                    String filetype = ExtractFileExt(FileName);

                    if (filetype.Length > 1)
                        filetype = filetype.Substring(1).ToLower();
                    else filetype = "";

                    if (filetype == "jpg" || filetype == "jpeg" || filetype == "gif" || filetype == "bmp" || filetype == "tif" || filetype == "tiff" || filetype == "png" || filetype == "wmp" || filetype == "ico")
                    {
                        // PubFileName is shared static state read by printDoc_Print, so it has to
                        // be set before Print is called.
                        PubFileName = FileName;

                        // A new PrintDocument has default settings, so the default printer is used
                        // and no dialog is shown.
                        System.Drawing.Printing.PrintDocument printDoc = new System.Drawing.Printing.PrintDocument();
                        printDoc.PrintPage +=
                            new System.Drawing.Printing.PrintPageEventHandler(printDoc_Print);
                        // Print the document.
                        printDoc.Print();
                        return true;
                    }
                    else if(filetype=="htm" || filetype=="html")
                    {
                        // PrintHtml is called without a dialog. It returns true once loading has
                        // started, which is before the page is actually printed.
                        if (PrintHtml(FileName, false)) return true;
                    }
                }
              
            }
            catch (Exception ex)
            {
                if (DebugMode)
                    DebugMsg("СОБЫТИЕ №345:   " + ex.Message);
            }

            try
            {
                // In the shell fallback, the file's registered application prints it through the
                // Print verb with a hidden window. An exception, for example when the type has no
                // print verb, gives false.
                Process.Start(new ProcessStartInfo(FileName)
                {
                    Verb = "Print",
                    WindowStyle = ProcessWindowStyle.Hidden
                });
                return true;
            }
            catch { }

            return false;
        }

       
        public static bool isFilePrintable(String FileName)
        {
            // ret starts false and only the branches marked VALID set it. Archives, media, flash
            // files, executables and any unknown or empty extension therefore all give false.
            bool ret = false;
            try
            {
                // The extension is normalised as in PrintFile, with the leading dot removed and
                // the rest lower-cased.
                String filetype = ExtractFileExt(FileName);

                if (filetype.Length > 1)
                    filetype = filetype.Substring(1).ToLower();
                else
                    filetype = "";

                if (filetype == "jpg" ||
                    filetype == "jpeg" ||
                    filetype == "gif" ||
                    filetype == "bmp" ||
                    filetype == "tif" ||
                    filetype == "tiff" ||
                    filetype == "png" ||
                    filetype == "wmp" ||
                    filetype == "ico"
                    ) ret = true; // VALID

                else if (filetype == "rar" ||
                    filetype == "zip"
                    || filetype == "lzh"
                    || filetype == "arj"
                    || filetype == "tar"
                    || filetype == "gz"
                    || filetype == "uue"
                    || filetype == "bz2"
                    || filetype == "jar"
                    || filetype == "7-zip"
                    || filetype == "lha"
                    || filetype == "tar.gz"
                    || filetype == "tar.bz2"
                    || filetype == "bh"
                    || filetype == "arc"
                    || filetype == "ace"
                    || filetype == "zoo"
                    || filetype == "bzip2"
                    || filetype == "xxe"
                    || filetype == "mime"
                    || filetype == "xpi"
                    || filetype == "ear"
                    || filetype == "war"
                    || filetype == "rep"
                    || filetype == "bk"
                    )
                    ;

                else if (filetype == "xls" ||
                    filetype == "xla" ||
                    filetype == "xlb" ||
                    filetype == "xlc" ||
                    filetype == "xld" ||
                    filetype == "xlk" ||
                    filetype == "xll" ||
                    filetype == "xlm" ||
                    filetype == "xlt" ||
                    filetype == "xlv" ||
                    filetype == "xlw"
                    )
                    ret = true; // VALID
                else if (filetype == "doc" ||
                    filetype == "docx" ||
                    filetype == "dot" ||
                    filetype == "rtf"
                    )
                    ret = true; // VALID
                else if (filetype == "pdf")
                    ret = true; // VALID
                else if (filetype == "htm" || filetype == "html" || filetype == "mht")
                    ret = true; // VALID

                else if (filetype == "avi"
                    || filetype == "asf"
                    || filetype == "wmv"
                    || filetype == "avs"
                    || filetype == "mkv"
                    || filetype == "mov"
                    || filetype == "3gp"
                    || filetype == "mp4"
                    || filetype == "mpg"
                    || filetype == "ogm"
                    || filetype == "vob"
                    || filetype == "rm"
                    || filetype == "rmvb"
                    || filetype == "ts"
                    || filetype == "tp"
                    || filetype == "ifo"
                    || filetype == "nsv"
                    || filetype == "mp3"
                    || filetype == "aac"
                    || filetype == "wav"
                    || filetype == "wma"
                    || filetype == "mid"
                    || filetype == "cda"
                    || filetype == "flac"
                    || filetype == "m4a"
                    || filetype == "mka"
                    || filetype == "mp2"
                    || filetype == "mpa"
                    || filetype == "mpc"
                    || filetype == "afe"
                    || filetype == "ofr"
                    || filetype == "ogg"
                    || filetype == "ra"
                    || filetype == "wv"
                    || filetype == "tta"
                    || filetype == "ac3"
                    || filetype == "dts"
                    || filetype == "asx"
                    || filetype == "wax"
                    || filetype == "m3u"
                    || filetype == "m3u8"
                    || filetype == "pls"
                    || filetype == "kpl"
                    || filetype == "cue"
                    || filetype == "wvx"
                    || filetype == "wmx"
                    ) ;

                else if (filetype == "txt" || filetype == "djvu") ret = true; // VALID
                else if (filetype == "ppt"
                    || filetype == "pptx"
                    || filetype == "pps"
                    || filetype == "ppsx") ret = true; // VALID
                else if (filetype == "eml" || filetype == "msg") ret = true; // VALID
                else if (filetype == "flv"
                    || filetype == "fla"
                    || filetype == "swf")
                    ;
                else if (filetype == "vsd"
                    || filetype == "vss"
                    || filetype == "vst"
                    || filetype == "vdx"
                    || filetype == "vsx"
                    || filetype == "vsx")
                    ret = true; // VALID
                else if (filetype == "exe"
                    || filetype == "com"
                    || filetype == "bat"
                    || filetype == "lnk"
                    || filetype == "cmd"
                    || filetype == "msi"
                    || filetype == "cab") ; // BLOCKED
                else if (filetype == "psd") ret = true; // VALID
            }
            catch (Exception ex)
            {
                if (DebugMode)
                    DebugMsg("СОБЫТИЕ №346:   " + ex.Message);
            }

            return ret;
        }


        public static bool CheckPathAccess(String srcPath)
        {
            // The default answer is true, meaning allowed. Paths are restricted only when ks23 is
            // set and srcPath is not empty.
            try
            {
                if (ks23)
                {
                    if (srcPath.Length > 0)
                    {
                        // The path is lower-cased, forward slashes become backslashes and each
                        // pair of backslashes becomes one. This matches the way PathInFolder
                        // normalises the folder paths it compares against.
                        String wpath = srcPath.ToLower().Replace("\\\\", "\\").Replace("/", "\\");

                        // A path inside any listed user or shared folder is allowed, even if it
                        // also lies under the profile folder or the application path.
                        if (PathInFolder(wpath, Environment.SpecialFolder.Desktop)
                            || PathInFolder(wpath, Environment.SpecialFolder.CommonDesktopDirectory)
                            || PathInFolder(wpath, Environment.SpecialFolder.CommonMusic)
                            || PathInFolder(wpath, Environment.SpecialFolder.CommonPictures)
                            || PathInFolder(wpath, Environment.SpecialFolder.CommonVideos)
                            || PathInFolder(wpath, Environment.SpecialFolder.DesktopDirectory)
                            || PathInFolder(wpath, Environment.SpecialFolder.Favorites)
                            || PathInFolder(wpath, Environment.SpecialFolder.Fonts)
                            || PathInFolder(wpath, Environment.SpecialFolder.MyMusic)
                            || PathInFolder(wpath, Environment.SpecialFolder.MyPictures)
                            || PathInFolder(wpath, Environment.SpecialFolder.MyVideos)
                            || PathInFolder(wpath, Environment.SpecialFolder.CommonDocuments)
                            || PathInFolder(wpath, Environment.SpecialFolder.Personal)
                            )
                        {
                            return true;// ALLOWED
                        }
                        else
                        {
                            // Otherwise, a path containing fldWinProfiles or the lower-cased
                            // DioPostPath is refused, and anything else is allowed. fldWinProfiles
                            // is used as it stands, without lower-casing.
                            if (
                                wpath.IndexOf(fldWinProfiles) >= 0 ||
                                wpath.IndexOf(DioPostPath.ToLower()) >= 0
                               )
                            {
                                return false;
                            }
                        }
                    }
                }
            }
            catch
            {
                // An exception, for example from a null srcPath, refuses access.
                return false;
            }
            return true;
        }

  
        private static bool PathInFolder(String wpath, Environment.SpecialFolder folder)
        {
            // GetFolderPath returns an empty string for a folder that does not exist on this
            // system; the length test below then makes it never match.
            String fpath = Environment.GetFolderPath(folder).ToLower().Replace("\\\\", "\\").Replace("/", "\\");
            return fpath.Length > 0 && wpath.IndexOf(fpath) >= 0;
        }

        private static void PrintDocument(object sender, WindowsForms.WebBrowserDocumentCompletedEventArgs e)
        {

            try
            {
                // Tag "1", set by PrintHtml, asks for the print dialog; any other value prints at
                // once. If showing the dialog throws, the page is printed directly instead. The
                // control is disposed after the print call, so each WebBrowser serves one
                // document.
                if (((WindowsForms.WebBrowser)sender).Tag.ToString() == "1") // показать диалоговое окно печати
                {
                    ((WindowsForms.WebBrowser)sender).ShowPrintDialog();
                }
                else
                {
                    ((WindowsForms.WebBrowser)sender).Print();
                }
            }
            catch
            {
                ((WindowsForms.WebBrowser)sender).Print();
            }

            ((WindowsForms.WebBrowser)sender).Dispose();
        }


        public static bool PrintHtml(String htmlFilename, bool ShowDialog = true)
        {
            try
            {
                // htmlFilename is turned into a Uri, so a relative name throws and leads to the
                // warning below. A null name throws as well.
                if (htmlFilename.Length > 0)
                {

                    // The WebBrowser is never shown. Printing happens in PrintDocument when
                    // DocumentCompleted fires, and the dialog choice travels there through Tag.
                    WindowsForms.WebBrowser myWebBrowser = new WindowsForms.WebBrowser();
                    myWebBrowser.ScriptErrorsSuppressed = true;
                    myWebBrowser.Tag = "0";
                    if (ShowDialog)
                    {
                        myWebBrowser.Tag = "1";
                    }
                    myWebBrowser.DocumentCompleted += new WindowsForms.WebBrowserDocumentCompletedEventHandler(PrintDocument);
                    // Setting Url starts loading. The method returns true right here, before
                    // anything has printed.
                    myWebBrowser.Url = new System.Uri(htmlFilename);
                    return true;
                }
            }

            catch (Exception ex)
            {
                WarningInform("Ошибка печати", "Проверьте настройки печати MS Internet Explorer!\r\n\r\n" + ex.Message);
            }

            return false;
        }

        public static bool CheckAddressBookPath(String PathAB)
        {
            try
            {
                // An empty path gives false, and an existing folder gives true. A missing folder
                // is created, by copying path_blank_contacts when that template exists or as an
                // empty folder otherwise, and the result is whether the folder exists afterwards.
                // Any exception, including a null PathAB, gives false.
                if (PathAB.Length == 0)
                {
                    return false;
                }
                else if (!Directory.Exists(PathAB))
                {
                    if (Directory.Exists(path_blank_contacts))
                    {
                        CopyFolder(path_blank_contacts, PathAB);
                    }
                    else
                    {
                        Directory.CreateDirectory(PathAB);
                    }

                    return Directory.Exists(PathAB);
                }
            }
            catch { return false; }

            return true;
        }


        public static String GetParamFromText(String param, String text)
        {
            try
            {
                String res_param = "";

                // An empty name or text gives an empty string. Otherwise the name followed by ':'
                // is searched for without regard to case.
                if (param.Length == 0 || text.Length == 0) return "";

                param += ":";

                int pos = text.ToLower().IndexOf(param.ToLower());
                if (pos >= 0)
                {
                    // Exactly one character after the colon is skipped. A colon at the very end of
                    // the text makes Substring throw, and the catch returns an empty string.
                    // Example: param Subject in "Subject: Hello\r\nTo: x" gives "Hello\r\nTo: x"
                    // here, which is cut to "Hello" below before RemoveEndLineBreaks and
                    // RemoveSpaces.
                    res_param = text.Substring(pos + param.Length + 1);

                    // The value ends at the first \r or, when there is none, at the first \n.
                    pos = res_param.IndexOf("\r");
                    if (pos < 0) pos = res_param.IndexOf("\n");
                    if (pos < 0) pos = res_param.IndexOf(Environment.NewLine);
                    if (pos >= 0) res_param = res_param.Substring(0, pos);

                    res_param = RemoveSpaces(RemoveEndLineBreaks(res_param));
                    return res_param;
                }
                else return "";
            }
            catch { return ""; }
        }

        public static long GetDirectorySize(DirectoryInfo dInfo)
        {
            // This is the recursive total of file lengths in bytes across all subfolders. Nothing
            // here catches, so an inaccessible folder throws to the caller. Example: a folder with
            // a 100-byte file and a subfolder holding 50 bytes gives 150.
            return
            dInfo.EnumerateFiles().Sum(file => file.Length)
            + dInfo.EnumerateDirectories().Sum(dir => GetDirectorySize(dir));
        }


        public static void InformHide()
        {
            // InfoClicked is reset even when the info box is disabled. Notes are removed only when
            // ShowInfoBox is set and the layer exists.
            InfoClicked = false;

            if (!ShowInfoBox) return;

            try
            {
                if (noteslayer == null) return;
                noteslayer.DeleteInfoNotes();
            }
            catch (Exception ex)
            {
                if (DebugMode)
                    DebugMsg("СОБЫТИЕ №347:   " + ex.Message);
            }
        }

        /// <summary>
        /// The shorter overloads fill in an empty caption, show = true and an empty alignment
        /// suffix, and they all end in the four-argument form.
        /// </summary>
        public static void Inform(String cap, String msg)
        {
            Inform(cap, msg, true);
        }

        public static void Inform(String msg)
        {
            Inform("", msg, true);
        }

        public static void Inform(String cap, String msg, bool show)
        {
            Inform(cap, msg, show, "");
        }

        public static void Inform(String cap, String msg, bool show, String align)
        {
            // While ShowInfoBox is off nothing happens, not even the message pumping at the end.
            if (!ShowInfoBox) return;

            try
            {
                // The notes window is created on first use and kept in the static noteslayer for
                // later calls.
                if (noteslayer == null)
                {
                    noteslayer = new NotesLayer();
                    noteslayer.Show();
                }

                if (noteslayer != null)
                {
                    if (show)
                    {
                        // align is appended to the note type, so an empty align gives "info". With
                        // show = false, existing notes are removed instead of a note being added.
                        noteslayer.AddNote(cap, msg, "info" + align);
                    }
                    else
                    {
                        InformHide();
                    }
                }

              

                // The layer is set topmost and redrawn after every call, whether a note was added
                // or removed.
                noteslayer.Topmost = true;

                try
                {
                    noteslayer.RefreshElement();
                    noteslayer.InvalidateVisual();
                }
                catch { }


            }
            catch (Exception ex)
            {
                if (DebugMode)
                    DebugMsg("СОБЫТИЕ №348:   " + ex.Message);
            } 

            // DoEvents processes pending window messages, so the note can be painted even when the
            // caller keeps the UI thread busy afterwards.
            try { System.Windows.Forms.Application.DoEvents(); }
            catch { }
        }

        public static void RepaintUI()
        {
            try
            {
                //this will force the user interface to repaint 
                DispatcherFrame frame = new DispatcherFrame();
                // A callback is queued at Background priority, and it ends the nested frame. Every
                // pending operation of higher priority, rendering included, is therefore processed
                // before PushFrame returns.
                Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new DispatcherOperationCallback(delegate (object parameter)
                {
                    frame.Continue = false;
                    return null;
                }), null);
                // PushFrame blocks this call in a nested dispatcher loop until the callback sets
                // Continue to false. It has to run on the thread that owns CurrentDispatcher.
                Dispatcher.PushFrame(frame);
            }
            catch (Exception ex)
            {
                if (DebugMode)
                    DebugMsg("СОБЫТИЕ №349:   " + ex.Message);
            }
        }
    }
}
