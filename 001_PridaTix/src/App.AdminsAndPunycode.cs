/*
 * Shared static helpers on the application class move attachment files through save dialogs, write
 * string lists to text files and rewrite message HTML and address lists. Address helpers convert
 * domains between Unicode and the ASCII "xn--" form through IdnMapping, and they pull
 * de-duplicated addresses out of free text. Access helpers fill the shared AdminUsers array with
 * the SIDs of the local administrators group's members, load per-user access settings and derive
 * the profile folder, which also serves as the clock for the trial period. Almost every method
 * catches its own exceptions, logs them only when DebugMode is set, and returns its input or a
 * neutral default instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Globalization;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using PridaTix;
using System.Windows.Interop;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Automation.Provider;
using System.Windows.Automation.Peers;
using System.Runtime.InteropServices;
using System.Xml;
using System.Xml.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Principal;
using System.DirectoryServices;

namespace PridaTix
{
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Copies an existing file to a path the user picks, without replacing anything. A missing
        /// source is reported to the user and stops here, and an empty dialog result means the user
        /// cancelled.
        /// </summary>
        public static void SaveFileAs(IntPtr HostedWindow, string SourceFullPath, string SourceFileName, string SourceFileInfo)
        { try
            {
                if(!App.SafeFileExists(SourceFullPath))
                {
                    App.WarningInform("Файл не найден:\r\n"+SourceFullPath);
                    return;
                }
                string TargetFile=dlgSaveFileName(HostedWindow, SourceFileName, SourceFileInfo);
                if(TargetFile.Length>0)
                {
                    // WaitForDeleteFile is expected to remove the old target. The existence check
                    // after it makes the copy run only once the target is gone, and overwrite is
                    // false, so a file that is still locked is left untouched rather than
                    // replaced.
                    App.WaitForDeleteFile(TargetFile);
                    if(!App.SafeFileExists(TargetFile))
                    {
                        File.Copy(SourceFullPath, TargetFile, false);
                    }
                }
            }
            catch(Exception exc){if(App.DebugMode){DebugMsg("СОБЫТИЕ №261:   "+exc.Message);}}
        }

        /// <summary>
        /// True only when the mailbox settings folder holds UserCertName.str and its text, compared
        /// in lower case, does not contain the marker word "неизвестен". Any read error gives
        /// false.
        /// </summary>
        public static bool UserCertExists(string mailbox)
        {
            try{
                string certfile=GetPathINI(mailbox)+"UserCertName.str";
                return (SafeFileExists(certfile)==true && TextFromFile(certfile).ToLower().IndexOf("неизвестен")<0);
            }catch(Exception exc){if(App.DebugMode){DebugMsg("СОБЫТИЕ №262:   "+exc.Message);}}
            
            return false;
        }

        public static void SendWindowBack(Window window)
        {
            try{
                    // Topmost has to be cleared first, because a topmost window cannot be placed
                    // under ordinary windows.
                    window.Topmost=false;
                    var moduleWindow = new WindowInteropHelper(window).Handle;
                    // Flags 0x0001 and 0x0002 are the Win32 SWP_NOSIZE and SWP_NOMOVE flags, so
                    // only the Z-order changes: the window goes to the bottom and keeps its size
                    // and position.
                    SetWindowPos(moduleWindow, HWND_BOTTOM, 0, 0, 0, 0, 0x0001 | 0x0002);
            }catch(Exception exc){if(App.DebugMode){DebugMsg("СОБЫТИЕ №263:   "+exc.Message);}}
        }
        
        /// <summary>
        /// Sets the two Word flags from whether the "Word.Application" ProgID is registered. Both
        /// are reset first, so a lookup that fails or throws leaves them false.
        /// </summary>
        public static void CheckWinWord()
        {
            App.WinWordExists=false;
            App.WinWordEditor=false;
            try{
                Type officeType = Type.GetTypeFromProgID("Word.Application");
                if (officeType != null)
                {
                    App.WinWordExists=true;
                    // Word counts as an available editor only when ks23 is false, even though Word
                    // is installed.
                    if(!App.ks23) App.WinWordEditor=true;
                }
            }catch(Exception exc){if(App.DebugMode){DebugMsg("СОБЫТИЕ №270:   "+exc.Message);}}
        }

        /// <summary>
        /// Moves a file to a path the user picks and replaces an existing target. If the move fails
        /// or leaves no target, it falls back to a copy with overwrite, and in that case the source
        /// stays where it was.
        /// </summary>
        public static void MoveFileDlg(IntPtr HostedWindow, string SourceFullPath, string SourceFileName, string SourceFileInfo)
        {
            try{
                string TargetFile=dlgSaveFileName(HostedWindow, SourceFileName, SourceFileInfo);
                if(TargetFile.Length>0)
                {
                    if(App.SafeFileExists(TargetFile))
                    {
                        App.DeleteFile(TargetFile);
                    }
                    
                    try
                    {
                        if(!App.SafeFileExists(TargetFile))
                        {
                            // File.Move throws if the target exists, so the target is deleted
                            // first and checked again before the move.
                            File.Move(SourceFullPath, TargetFile);
                        }
                    }
                    catch(Exception exc){if(App.DebugMode){DebugMsg("СОБЫТИЕ №271:   "+exc.Message);}}
                            
                    // This runs whether or not the move threw. If the move succeeded, the target
                    // now exists and the copy is skipped.
                    if(!App.SafeFileExists(TargetFile))
                    {
                        File.Copy(SourceFullPath, TargetFile, true);
                    }
                }
            }catch(Exception exc){if(App.DebugMode){DebugMsg("СОБЫТИЕ №272:   "+exc.Message);}}
        }

        /// <summary>
        /// Rewrites the file with one line per list item in App.DP_Encoding. An empty list still
        /// removes an existing file but creates no new one, and a file that cannot be removed is
        /// left as it is.
        /// </summary>
        public static void StringListToTextFile(string filepath, List<string> lines)
        {
            try{
                Encoding targetEncoding=App.DP_Encoding;
                if(App.SafeFileExists(filepath)){App.WaitForDeleteFile(filepath);}
                if(App.SafeFileExists(filepath) || lines.Count==0)return;
                using(FileStream fs=new FileStream(filepath, FileMode.Create))
                using(StreamWriter sw=new StreamWriter(fs, targetEncoding))
                {
                foreach(string item in lines){sw.WriteLine(item);}
                // Closing the writer flushes the buffered text into the file. An exception skips
                // this, and the using blocks then close the stream.
                sw.Close();sw.Dispose();fs.Dispose();
                }
            }
            catch(Exception exc){if(App.DebugMode){DebugMsg("СОБЫТИЕ №265:   "+exc.Message);}}
        }

        /// <summary>
        /// Works the same as StringListToTextFile, except that each line ends with "&lt;BR&gt;" so
        /// the lines stay separate when the file is shown as HTML.
        /// </summary>
        public static void HtmlListToTextFile(string filepath, List<string> lines)
        {
            try{
                Encoding targetEncoding=App.DP_Encoding;
                if(App.SafeFileExists(filepath)){App.WaitForDeleteFile(filepath);}
                if(App.SafeFileExists(filepath) || lines.Count==0)return;
                using(FileStream fs=new FileStream(filepath, FileMode.Create))
                using(StreamWriter sw=new StreamWriter(fs, targetEncoding))
                {
                foreach(string item in lines){sw.WriteLine(item+"<BR>");}
                sw.Close();sw.Dispose();fs.Dispose();
                }
            }
            catch(Exception exc){if(App.DebugMode){DebugMsg("СОБЫТИЕ №266:   "+exc.Message);}}
        }

        /// <summary>
        /// Turns paragraph markup into DIV blocks so messages do not get paragraph spacing. It also
        /// drops the MsoNormal class, collapses doubled table tag names and trims anything outside
        /// the html element. If a step throws, the text built up to that point is returned.
        /// </summary>
        public static string p2br(string html)
        { string returned=html;
            try{
                returned=UnprintableRemove(html).Replace(" class=MsoNormal", "").Replace(" class=msonormal", "")
                .Replace("<P ", "<DIV ")
                .Replace("<P>", "<DIV>").Replace("</P>", "</DIV>")
                .Replace("<p>", "<div>").Replace("<p ", "<div ").Replace("</p>", "</div>");
                // Only these exact spellings of a doubled tag name are collapsed, for example
                // "<tabletable" becomes "<table". Other mixed-case forms pass through unchanged.
                returned=returned.Replace("<tableTable", "<Table").Replace("<tabletable", "<table")
                .Replace("<TableTable", "<Table").Replace("<TABLETABLE", "<TABLE");
                
                // Text before "<html" is cut away only when that tag does not already start the
                // string. Only the first occurrence is used, found without regard to case.
                int j=returned.ToLower().IndexOf("<html");
                if(j>0){returned=returned.Substring(j);}
                // This search is case-sensitive and keeps everything up to the closing tag,
                // including its 7 characters. Text after "</html>" is dropped.
                j=returned.IndexOf("</html>");
                if(j>0){returned=returned.Substring(0, j+7);}
            }catch(Exception exc){if(App.DebugMode){DebugMsg("СОБЫТИЕ №267:   "+exc.Message);}}
            
            try{
                // A line break that closes a block becomes a block holding a non-breaking space,
                // so the empty line still takes up height.
                returned=returned
                .Replace("<BR></DIV>", "<DIV>&nbsp;</DIV>")
                .Replace("<br></div>", "<DIV>&nbsp;</DIV>")
                .Replace("<br></DIV>", "<DIV>&nbsp;</DIV>")
                .Replace("<BR></div>", "<DIV>&nbsp;</DIV>");
            }catch(Exception exc){if(App.DebugMode){DebugMsg("СОБЫТИЕ №268:   "+exc.Message);}}
            return returned;
        }

        /// <summary>
        /// Tries to find a file whose relative path does not exist as written. It first drops the
        /// first "..\" or "../" segment, then adds one more parent step in front of it. If neither
        /// candidate exists, the original path is returned unchanged.
        /// </summary>
        public static string RelativeFile(string path)
        {
            if(path.Replace(" ", "").Length==0) return path;
            
            string retPath=path;
            try{
                if(!App.SafeFileExists(path))
                {
                    // Backslash segments are searched first. A "../" is only looked for when no
                    // "..\" exists.
                    int i=path.IndexOf("..\\");
                    if(i<0)i=path.IndexOf("../");
                    if(i>=0)
                    { string prefix="";
                        if(i>0)prefix=path.Substring(0, i);
                        if(i+4<path.Length)
                        {
                            // For example, "a\..\b.txt" with i=2 first tries "a\b.txt". The i+4
                            // check makes sure at least two characters follow the segment.
                            retPath=prefix+path.Substring(i+3);if(App.SafeFileExists(retPath)){return retPath;}
                        }
                        // If that fails, the same example next tries "a\..\..\b.txt", one
                        // directory higher than the original.
                        retPath=prefix+"..\\"+path.Substring(i);if(App.SafeFileExists(retPath)){return retPath;}
                    }
                }
            }catch(Exception exc){if(App.DebugMode){DebugMsg("СОБЫТИЕ №269:   "+exc.Message);}}
            
            return path;
        }

        /// <summary>
        /// Replaces every "xn--" label in the text with its Unicode form, one label per pass. The
        /// scan restarts from the beginning after each replacement and stops when a pass finds
        /// nothing to replace.
        /// </summary>
        public static string FromPunicode(string text)
        {
            try{
                if(text.Replace(" ", "").Length==0)return text;
                
                // Collapses doubled angle brackets (each Replace is applied twice, so runs of up
                // to four become one), then strips the line-end breaks and spaces through the
                // helpers.
                text=RemoveSpaces(RemoveEndLineBreaks(text.Replace(">>", ">").Replace(">>", ">").Replace("<<", "<").Replace("<<", "<")));
                string search="xn--";int i;string lower;
                while(true)
                {
                    lower=text.ToLower();
                    i=lower.IndexOf(search);
                    bool replaced=false;
                    if(i>=0)
                    {
                        // The label runs from the prefix to the first quote, apostrophe, '>' or
                        // space, or to the last character of the text. The terminating character
                        // stays out of the converted part.
                        for(int j=i;j<text.Count();j++)
                        {
                            if(lower.Substring(j, 1)=="\""
                            || lower.Substring(j, 1)=="'"
                            || lower.Substring(j, 1)==">"
                            || lower.Substring(j, 1)==" "
                            || j==text.Count()-1
                            )
                            {
                                string orig=text.Substring(i, j-i);
                                // When the label reaches the end of the text with no terminator,
                                // the last character belongs to the label. For example, in
                                // "a@xn--abc" the whole "xn--abc" is converted, while in
                                // "<a@xn--abc>" the closing '>' is kept as the start of textAfter.
                                if(j==text.Count()-1 &&
                                !(lower.Substring(j, 1)=="\"")
                                && !(lower.Substring(j, 1)=="'")
                                && !(lower.Substring(j, 1)==">")
                                && !(lower.Substring(j, 1)==" "))
                                {
                                    orig=text.Substring(i, j-i+1);
                                }
                                string mod=orig;
                                
                                try{
                                    IdnMapping ime=new IdnMapping();
                                    mod=ime.GetUnicode(orig);
                                }catch(Exception exc){if(App.DebugMode){DebugMsg("СОБЫТИЕ №273:   "+exc.Message);}}
                                
                                // If the decoded text still contains the prefix (for example
                                // because GetUnicode threw and mod is still orig), its first
                                // character is dropped. The next scan then no longer matches at
                                // this spot, so the loop cannot repeat forever.
                                if(mod.ToLower().IndexOf(search)>=0)
                                {
                                    mod=mod.Substring(1);
                                }
                                
                                string textBefore="";
                                if(i>0){textBefore=text.Substring(0, i);}
                                string textAfter="";
                                // textAfter keeps the terminator and everything after it. When the label
                                // ended at the last character without a terminator, nothing
                                // follows it.
                                if(j<text.Count()-1
                                || lower.Substring(j, 1)=="\""
                                || lower.Substring(j, 1)=="'"
                                || lower.Substring(j, 1)==">"
                                || lower.Substring(j, 1)==" "
                                )
                                {
                                    textAfter=text.Substring(j);
                                }
                                
                                text=textBefore+mod+textAfter;
                                replaced=true;
                                break;
                            }
                        }
                    }
                    if(!replaced)break;
                }
            }catch(Exception exc){if(App.DebugMode){DebugMsg("СОБЫТИЕ №274:   "+exc.Message);}}
            return text;
        }
        
        public static string GetMailDomain(string address)
        { string retStr=address;
            if(!String.IsNullOrEmpty(address))
            { int i=address.IndexOf("@");
                if(i>=0 && i<address.Length-1)
                {
                    retStr=address.Substring(i+1);
                }
            }
            return retStr;
        }

        /// <summary>
        /// Returns the text before the first splitter after stripping line-end breaks. If the
        /// splitter is absent or at position 0, the whole stripped text is returned.
        /// </summary>
        public static string GetFirstText(string text, string splitter=" ")
        {
            string retStr=App.RemoveEndLineBreaks(text);
            if(!String.IsNullOrEmpty(retStr))
            {int i=retStr.IndexOf(splitter);if(i>0){retStr=retStr.Substring(0, i);}}
            return retStr;
        }

        /// <summary>
        /// Encodes only the domain after the first '@' to ASCII and leaves the local part as typed.
        /// Text without '@' is encoded as a whole. If encoding throws, the cleaned text is returned
        /// instead of the original.
        /// </summary>
        public static string ToPunicode(string text)
        {
            try{
                if(text.Replace(" ", "").Length==0)return text;
                
                text=RemoveSpaces(RemoveEndLineBreaks(text.Replace(">>", ">").Replace(">>", ">").Replace("<<", "<").Replace("<<", "<")));
                int i=text.IndexOf("@");
                if(i>=0)
                {
                    string sOne="";
                    if(i>0){sOne=text.Substring(0, i);}
                    string sTwo="";
                    if(i<text.Length-1){sTwo=text.Substring(i+1);}
                    IdnMapping idn=new IdnMapping();
                    // An empty domain, as in "a@", makes GetAscii throw. The exception is caught,
                    // so the text comes back cleaned but not encoded.
                    string ascTwo=idn.GetAscii(sTwo);
                    text=sOne+"@"+ascTwo;
                }
                else
                {
                    IdnMapping idn=new IdnMapping();
                    text=idn.GetAscii(text);
                }
            }catch(Exception exc){if(App.DebugMode){DebugMsg("СОБЫТИЕ №275:   "+exc.Message);}}
            
            return text;
        }

        /// <summary>
        /// Joins the items with ", " after removing angle brackets and spaces from each one and
        /// encoding its domain. An empty array gives "". A null item throws, and the catch then
        /// returns "" for the whole array.
        /// </summary>
        public static string StringsToPunicode(string[] strings)
        {
            string retStr="";
            try{
                if(strings.Count()>0)
                {
                    StringBuilder sbb = new StringBuilder("");
                    foreach(String bysItem in strings)
                    { if(sbb.Length > 0){sbb.Append(", ");}
                        sbb.Append(ToPunicode( bysItem.Replace(">", "").Replace("<", "").Replace(" ", "") ));
                    }
                    retStr=RemoveEndLineBreaks(sbb.ToString());
                }
            }catch(Exception exc){if(App.DebugMode){DebugMsg("СОБЫТИЕ №276:   "+exc.Message);}}
            return retStr;
        }
        
        /// <summary>
        /// Pulls e-mail addresses out of free text with a Latin-plus-Cyrillic pattern and keeps the
        /// first spelling of each address. Null input, text with no '@', or text whose first '@' is
        /// at position 0 gives an empty array.
        /// </summary>
        public static string[] StrToEmails(string str)
        {
            try{
                if(str.Length==0 || str.IndexOf("@")<=0)return new string[]{};
                
                // Line breaks become list separators, so an address cannot run across a line end.
                str=str.Replace(Environment.NewLine, ", ");
                
                // With IgnoreCase the character ranges match both letter cases. The name may hold
                // "+" and "'", so "ivan+shop@gmail.com" is not cut to "shop@gmail.com". The domain
                // before the final dot is 2 to 63 characters long, and the last part is 2 to 63
                // letters, digits, dots or hyphens, as in ".digital" or ".xn--p1ai".
                string strRegex=@"\b[A-Z0-9А-Я._+'-]+@[A-Z0-9А-Я][A-Z0-9А-Я.-]{0,61}[A-Z0-9А-Я]\.[A-Z0-9А-Я.-]{2,63}\b";
                RegexOptions myRegexOptions=RegexOptions.IgnoreCase;
                
                MatchCollection matches=Regex.Matches(str, strRegex, myRegexOptions);
                
                List<string> retList=new List<string>();
                foreach(Match match in matches)
                {
                    bool isRem=true;
                    string itm=match.ToString();
                    if(retList.Count>0)
                    {
                        foreach(string rmlst in retList)
                        {
                            if(rmlst.ToLower().Replace(" ", "")==itm.ToLower().Replace(" ", ""))
                            {isRem=false;break;}
                        }
                    }
                    if(isRem)retList.Add(itm);
                }
                
                if(retList.Count==0)return new string[]{};
                
                string[] retStr=new string[retList.Count];
                int i=0;
                foreach(string rmlst in retList)
                {
                    retStr[i]=rmlst;
                    i++;
                }
                return retStr;
            }catch{return new string[]{};}
        }
        
        /// <summary>
        /// Strips line-end breaks and spaces, then capitalises the first letter and lowercases the
        /// rest, so "iVAN" becomes "Ivan". A single character is returned unchanged.
        /// </summary>
        public static string StringToName(string str)
        {
            string retStr=RemoveSpaces(RemoveEndLineBreaks(str));
            if(retStr.Length>1)
            {
                retStr=retStr.Substring(0, 1).ToUpper()+retStr.Substring(1).ToLower();
            }
            return retStr;
        }

        /// <summary>
        /// Removes unprintable characters and every CR and LF so the subject fits on one line. Null
        /// passes through as null.
        /// </summary>
        public static string StringToSubject(string str)
        {
            if(str==null)return null;
            return UnprintableRemove(str).Replace("\r\n", "")
            .Replace("\r", "")
            .Replace("\n", "")
            .Replace(Environment.NewLine, "");
        }

        /// <summary>
        /// Reads the file line by line in Encoding.Default, which is the system ANSI code page on
        /// .NET Framework. A missing file gives an empty list, and a read error returns the lines
        /// read so far.
        /// </summary>
        public static List<string> FileToStringList(string filename)
        {
            List<string> list=new List<string>();
            try{
                if(App.SafeFileExists(filename))
                {
                    using(StreamReader src=new StreamReader(filename, Encoding.Default)){
                    string line;
                    while((line = src.ReadLine()) != null){list.Add(line);}
                    }
                }
            }
            catch(Exception exc){if(App.DebugMode){DebugMsg("СОБЫТИЕ №277:   "+exc.Message);}}
            return list;
        }

        /// <summary>
        /// Maps Environment.OSVersion to a display name by platform and major/minor version. Any
        /// combination not listed keeps "Unknown".
        /// </summary>
        private static string GetOSName()
        {
            string retOSName="Unknown";

            try{
                OperatingSystem os = Environment.OSVersion;
                PlatformID pid=os.Platform;
                switch(pid)
                {
                    case PlatformID.Win32NT:
                        switch(os.Version.Major)
                        {
                            case 3:retOSName="Windws NT 3.51";break;
                            case 4:retOSName="Windows NT 4";break;
                            case 5:
                                if(os.Version.Minor==0)
                                    retOSName="Windows 2000";
                                else
                                if(os.Version.Minor==1)
                                    retOSName="Windows XP";
                                else
                                if(os.Version.Minor==2)
                                    retOSName="Windows Server 2003";
                                break;
                            // Major version 6 starts out as "Windows Vista" and becomes "Windows
                            // 7" only for minor version 1, so any other minor value also reports
                            // Vista.
                            case 6:
                                retOSName="Windows Vista";
                                if(os.Version.Minor==0)
                                    retOSName="Windows Vista";
                                else
                                if(os.Version.Minor==1)
                                    retOSName="Windows 7";
                                break;
                        }
                    break;
                    case PlatformID.Win32Windows:
                        // For the Win9x family only the minor version tells the systems apart: 0,
                        // 10 and 90.
                        switch(os.Version.Minor)
                        {
                            case 0:retOSName="Windows 95";break;
                            case 10:retOSName="Windows 98";break;
                            case 90:retOSName="Windows ME";break;
                        }
                    break;
                }
            }catch(Exception exc){if(App.DebugMode){DebugMsg("СОБЫТИЕ №278:   "+exc.Message);}}
            return retOSName;
        }
        
        private static bool AvaibleOS()
        {
            try
            {
                GetOSName();
                return true;
            }catch(Exception exc){if(App.DebugMode){DebugMsg("СОБЫТИЕ №279:   "+exc.Message);}}
            return true;
        }

        /// <summary>
        /// Fills App.AdminUsers with the member SIDs of the local administrators group, trying
        /// localized group names in a fixed order. After the first group whose Members call
        /// enumerates without throwing, the later names are skipped.
        /// </summary>
        public static void GetAdmins()
        { 
            Stopwatch sw=new Stopwatch();
            // The 60000 ms budget is checked before each member. When it is exceeded, the user is
            // told the list may be incomplete and the loop stops.
            long ms=60000;
            try{
                sw.Start();
                int i=1;
                bool admins=true;
                
                try{
                    using(DirectoryEntry group = new DirectoryEntry("WinNT://./Администраторы" + ",group"))
                    {
                        try{
                            foreach(object member in (System.Collections.IEnumerable)group.Invoke("Members"))
                            { if (sw.ElapsedMilliseconds > ms) {InformDialogue("Тайм-аут соединения с ActiveDirectory. Список пользователей возможно не содержит всех пользователей");break;}
                                using (DirectoryEntry memberEntry = new DirectoryEntry(member))
                                {
                                    // The array grows by one slot for each member. Since i starts
                                    // at 1 on every call, the first member truncates the array to
                                    // one element, so each call rebuilds the list from the start.
                                    Array.Resize(ref AdminUsers, i);AdminUsers[i-1]=new SecurityIdentifier((byte[])memberEntry.Properties["objectSid"].Value, 0).Value;i++;
                                }
                            }
                            // This is reached only if enumeration finished without an exception. A
                            // group name that does not exist on this system throws, leaving admins
                            // true so the next name is tried.
                            admins=false;
                        }catch{}
                    }
                    
                    if(admins)
                    {
                        using(DirectoryEntry group = new DirectoryEntry("WinNT://./Administrators" + ",group"))
                        {
                            try{
                                foreach(object member in (System.Collections.IEnumerable)group.Invoke("Members"))
                                { if (sw.ElapsedMilliseconds > ms) {InformDialogue("Тайм-аут соединения с ActiveDirectory. Список пользователей возможно не содержит всех пользователей");break;}
                                    using (DirectoryEntry memberEntry = new DirectoryEntry(member))
                                    {
                                        Array.Resize(ref AdminUsers, i);AdminUsers[i-1]=new SecurityIdentifier((byte[])memberEntry.Properties["objectSid"].Value, 0).Value;i++;
                                    }
                                }
                                admins=false;
                            }catch{}
                        }
                    }
                    
                    if(admins)
                    {
                        using(DirectoryEntry group = new DirectoryEntry("WinNT://./administradores" + ",group"))
                        {
                            try{
                                foreach(object member in (System.Collections.IEnumerable)group.Invoke("Members"))
                                { if (sw.ElapsedMilliseconds > ms) {InformDialogue("Тайм-аут соединения с ActiveDirectory. Список пользователей возможно не содержит всех пользователей");break;}
                                    using (DirectoryEntry memberEntry = new DirectoryEntry(member))
                                    {
                                        Array.Resize(ref AdminUsers, i);AdminUsers[i-1]=new SecurityIdentifier((byte[])memberEntry.Properties["objectSid"].Value, 0).Value;i++;
                                    }
                                }
                                admins=false;
                            }catch{}
                        }
                    }
                    
                    if(admins)
                    {
                        using(DirectoryEntry group = new DirectoryEntry("WinNT://./administrateurs" + ",group"))
                        {
                            try{
                                foreach(object member in (System.Collections.IEnumerable)group.Invoke("Members"))
                                { if (sw.ElapsedMilliseconds > ms) {InformDialogue("Тайм-аут соединения с ActiveDirectory. Список пользователей возможно не содержит всех пользователей");break;}
                                    using (DirectoryEntry memberEntry = new DirectoryEntry(member))
                                    {
                                        Array.Resize(ref AdminUsers, i);AdminUsers[i-1]=new SecurityIdentifier((byte[])memberEntry.Properties["objectSid"].Value, 0).Value;i++;
                                    }
                                }
                                admins=false;
                            }catch{}
                        }
                    }
                    
                    if(admins)
                    {
                        using(DirectoryEntry group = new DirectoryEntry("WinNT://./Verwalter" + ",group"))
                        {
                            try{
                                foreach(object member in (System.Collections.IEnumerable)group.Invoke("Members"))
                                { if (sw.ElapsedMilliseconds > ms) {InformDialogue("Тайм-аут соединения с ActiveDirectory. Список пользователей возможно не содержит всех пользователей");break;}
                                    using (DirectoryEntry memberEntry = new DirectoryEntry(member))
                                    {
                                        Array.Resize(ref AdminUsers, i);AdminUsers[i-1]=new SecurityIdentifier((byte[])memberEntry.Properties["objectSid"].Value, 0).Value;i++;
                                    }
                                }
                                admins=false;
                            }catch{}
                        }
                    }
                }catch(Exception exc){if(App.DebugMode){DebugMsg("СОБЫТИЕ №285:   "+exc.Message);}}
                
                sw.Stop();sw.Reset();
            }catch(Exception exc){if(App.DebugMode){DebugMsg("СОБЫТИЕ №286:   "+exc.Message);}}
        }
        
        /// <summary>
        /// When ks23 is false, everyone counts as an administrator. Otherwise the administrators
        /// list is rebuilt and compared with the SID of the current Windows identity and the SIDs
        /// of its groups, so a member group counts too. Any error gives false.
        /// </summary>
        public static bool IsAdmin()
        { if(!App.ks23)return true;
            try{
                GetAdmins();
                
                WindowsIdentity current=WindowsIdentity.GetCurrent();
                foreach(string admUser in AdminUsers)
                {
                    if(admUser==current.User.Value || current.Groups.Any(g => g.Value==admUser))
                    {return true;}
                }
                
                return false;
            }catch{return false;}
        }

        /// <summary>
        /// Checks the groups of the current process token for the well-known Administrator account
        /// or BUILTIN\Administrators SID. A group that cannot be translated to a SID, or any
        /// exception, leads to false.
        /// </summary>
        public static bool IsRunningAsLocalAdmin() 
        {
            try {
                foreach (IdentityReference idRef in WindowsIdentity.GetCurrent().Groups) {
                    if (idRef.IsValidTargetType(typeof(SecurityIdentifier))) {
                        SecurityIdentifier sidInGroup = (SecurityIdentifier) idRef.Translate(typeof(SecurityIdentifier));
                        if (sidInGroup.IsWellKnown(WellKnownSidType.AccountAdministratorSid) || 
                            sidInGroup.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid)) {
                            return true;
                        }
                    }
                }
            } catch {}
            
            return false; 
        }

        /// <summary>
        /// Works out the profile folder for a login and then enforces the trial period on it. When
        /// isWinUser or ks23 is set, the root itself is the profile, and an older
        /// Profiles\&lt;login&gt; folder is merged into it. Otherwise each login gets its own
        /// subfolder under the root.
        /// </summary>
        public static string SetProfilePath(string uRootProfile, string uLogin)
        {
            string retStr=uRootProfile;
            if(App.isWinUser || App.ks23)
            {
                if(Directory.Exists(uRootProfile+"Profiles\\"+uLogin+"\\" ))
                {
                    try{
                    // The whole Profiles folder is deleted only when the merge reports success and
                    // it holds no loose files and no subfolder other than this login's own.
                    if(MoveFolder(uRootProfile+"Profiles\\"+uLogin+"\\", uRootProfile)
                    && (Directory.GetFiles(uRootProfile+"Profiles\\").Count()==0
                    && Directory.GetDirectories(uRootProfile+"Profiles\\").Count()<=(Directory.Exists(uRootProfile+"Profiles\\"+uLogin+"\\")?1:0)))
                        Directory.Delete(uRootProfile+"Profiles\\", true);}
                    catch(Exception exc){if(App.DebugMode){DebugMsg("СОБЫТИЕ №299:   "+exc.Message);}}
                }
            }
            else
            {
                retStr=uRootProfile+uLogin+"\\";
            }
            
            try{
                if(App.AppLicenseReg && App.AppTrialMode)
                {
                    if(!String.IsNullOrEmpty(retStr))
                    {
                        if(Directory.Exists(retStr))
                        {
                            // The profile folder's creation time marks the start of the trial. For
                            // example, a folder created 31 days ago with AppTrialDays set to 30
                            // gives 31 > 30, so the trial has expired.
                            TimeSpan span=DateTime.Now.Subtract(Directory.GetCreationTime(retStr));
                            if(span.TotalDays>App.AppTrialDays)
                            {
                                try{
                                    if(App.splash!=null){App.splash.Close();}
                                }catch{}
                                
                                App.BuyDioPost("Период пробной версии SyleRa истёк!");
                                App.stopBackground=true;
                                App.Current.Shutdown();
                                // "[exit]" is returned instead of a path after shutdown has been
                                // requested. Callers must check for it before using the result as
                                // a folder.
                                return "[exit]";
                            }
                        }
                    }
                }
            }catch{}
            return retStr;
        }

        /// <summary>
        /// Loads the per-user access limits only when ks23 is set and the user is not an admin. In
        /// that case it creates the Access folder under AppPathData if needed and reads its
        /// config.xml. In every other case it grants access.
        /// </summary>
        public static bool InitAccess()
        {
            try{
                if(App.ks23 && !App.admin)
                {
                    AccessPath=AddSlashPath(AppPathData)+"Access\\";
                    try{if(!Directory.Exists(AccessPath)){Directory.CreateDirectory(AccessPath);}}catch(Exception exc){if(App.DebugMode){DebugMsg("СОБЫТИЕ №300:   "+exc.Message);}}
                    return LoadConfig(AccessPath+"config.xml");
                }
                else return true;
            }catch{return false;}
        }
        
        /// <summary>
        /// Streams the settings XML and hands every text value to SetAccess together with the name
        /// of its enclosing element and a section number. A missing file counts as success, and a
        /// parse error tells the user the settings are damaged and returns false.
        /// </summary>
        static bool LoadConfig(string ConfName)
        {
            try{
                if(!App.SafeFileExists(ConfName)){return true;}
                
                XmlTextReader reader = new XmlTextReader(ConfName);
                // With no XmlResolver, external entities and DTDs referenced by the file are not
                // fetched.
                reader.XmlResolver=null;
                // mts is the section number: 1 at the start, 2 after the end tag of "Общее", and 3
                // after the end tag of "Транспорт". The same element name can therefore be handled
                // differently in each section.
                int mts=1;string nodeName="";
                try{
                while (reader.Read())
                {
                    switch (reader.NodeType){
                        case XmlNodeType.Element:
                            nodeName=reader.Name;
                        break;
                        case XmlNodeType.Text:
                            // The first value that SetAccess rejects stops the read with false.
                            // Values after it are never applied.
                            if(!SetAccess(reader.Value, nodeName, mts))
                            {
                                reader.Close();
                                return false;
                            }
                        break;
                        case XmlNodeType.EndElement:
                            if (reader.Name == "Общее") {mts=2;}
                            if (reader.Name == "Транспорт") {mts=3;}
                        break;
                    }
                }
                reader.Close();
                }catch{
                    Msg("Файл настроек данного пользователя поврежден! Настройте заново!", "");
                    reader.Close();
                return false;}
                return true;
            }catch{return false;}
        }

        /// <summary>
        /// Collects every local file referenced by a file: src attribute into AllFilesInHTML, which
        /// is cleared at the start of each call. It then rewrites those attributes to whatever
        /// ExtractFileName returns for the local path. On any failure the original HTML comes back
        /// unchanged.
        /// </summary>
        public static string RelativeHtml(string html)
        { try{
            var fragment = new StringWriter();
            HtmlAgilityPack.HtmlDocument doc = new HtmlAgilityPack.HtmlDocument();
            doc.LoadHtml(html);
            
            AllFilesInHTML.Clear();
            foreach(var element in doc.DocumentNode.Descendants())
            {
                if(element.Attributes.Contains("src"))
                {
                    string x=element.Attributes["src"].Value;
                    if(!String.IsNullOrEmpty(x))
                    {
                        if(x.ToLower().IndexOf("file:/")>=0)
                        {
                            x=x.Replace("file:///", "").Replace("FILE:///", "").Replace("/", "\\").Replace("%20", " ");
                            if(!String.IsNullOrEmpty(x))
                            {if(SafeFileExists(x)){AllFilesInHTML.Add(x);}}
                            
                            // The attribute is rewritten even when the file is not found. Only
                            // files that exist are added to the list.
                            element.Attributes["src"].Value=ExtractFileName(x);
                        }
                    }
                }
            }
            doc.Save(fragment);
            return fragment.ToString();
        }catch{return html;}}

        /// <summary>
        /// Returns the profile folder with a trailing slash. When CurrentUser is set, it returns
        /// the parent of the profile instead, so "C:\Users\name" gives "C:\Users\".
        /// </summary>
        public static string GetCurrentUserProfile()
        {
            string retStr="";
            try{
                retStr=Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                if(CurrentUser.Length>0)
                {
                    retStr=Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                    // Up to two trailing backslashes and then two trailing forward slashes are
                    // removed. Path.GetDirectoryName on a path that still ended in a separator
                    // would return the profile folder itself instead of its parent.
                    if(retStr.Length>1 && retStr.Substring(retStr.Length-1)=="\\"){retStr=retStr.Substring(0, retStr.Length-1);}
                    if(retStr.Length>1 && retStr.Substring(retStr.Length-1)=="\\"){retStr=retStr.Substring(0, retStr.Length-1);}
                    if(retStr.Length>1 && retStr.Substring(retStr.Length-1)=="/"){retStr=retStr.Substring(0, retStr.Length-1);}
                    if(retStr.Length>1 && retStr.Substring(retStr.Length-1)=="/"){retStr=retStr.Substring(0, retStr.Length-1);}
                    if(retStr.Length>1){retStr=Path.GetDirectoryName(retStr);}
                }
            }catch(Exception exc){if(App.DebugMode){DebugMsg("СОБЫТИЕ №303:   "+exc.Message);}}
            return AddSlashPath(retStr);
        }

        /// <summary>
        /// Prefers AppData\Microsoft\Windows\SendTo under the given folder and falls back to a
        /// SendTo folder in the profile returned by GetCurrentUserProfile. If neither exists, the
        /// first path is returned.
        /// </summary>
        public static string GetSendToFolder(string AppDataFolder)
        { string retStr=AddSlashPath(AppDataFolder)+"Microsoft\\Windows\\SendTo\\";
            try{
                if(!Directory.Exists(retStr))
                {string sigm=GetCurrentUserProfile()+"SendTo\\";if(Directory.Exists(sigm)){retStr=sigm;}}
            }catch(Exception exc){if(App.DebugMode){DebugMsg("СОБЫТИЕ №304:   "+exc.Message);}}
            return AddSlashPath(retStr);
        }

        /// <summary>
        /// Creates the Send To shortcut to AppPathFile when it is missing. An existing shortcut is
        /// left alone unless isRecreate is set, in which case it is deleted and created again.
        /// </summary>
        public static void UpdateSendToLink(bool isRecreate)
        {
            try{
                // CurrentUserPath is used as the base folder when it exists. Otherwise the Roaming
                // AppData folder of the current account is used.
                if(CurrentUserPath.Length>0 && Directory.Exists(CurrentUserPath))
                {SendToLinkPath=GetSendToFolder(CurrentUserPath);}else
                {SendToLinkPath=GetSendToFolder(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));}
                if(App.SafeFileExists(SendToLinkPath+SendToLinkFileName+".lnk"))
                {if(isRecreate){
                        App.WaitForDeleteFile(SendToLinkPath+SendToLinkFileName+".lnk");
                }else{return;}}
                
                // The check runs again because WaitForDeleteFile may fail to remove the old
                // shortcut. In that case the shortcut is not written over.
                if(!SafeFileExists(SendToLinkPath+SendToLinkFileName+".lnk"))
                {
                    LinkFile.Update(SendToLinkPath, AppPathFile, SendToLinkFileName, true);
                }
            }
            catch(Exception exc){if(App.DebugMode){App.DebugMsg("СОБЫТИЕ №305:   "+exc.Message);}}
        }
    }
}
