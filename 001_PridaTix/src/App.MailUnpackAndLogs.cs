/*
 * Unpacks forwarded mail into the innermost message file, repairs underscore spellings of the
 * koi8-r, windows-1251 and utf-8 charset names in place, and tests whether a file parses as a MIME
 * message. It also reads and appends folder entries in a mailbox's mailfolders.xml, where each
 * folder element's fEvent is the key and fName the display name. The remaining helpers show the
 * transport and crypto logs, message headers, warnings and plain text in dialogs, append lines to
 * log files, and check addresses and file masks. ExtractMailFile writes the static OrgHeader, and
 * ShowMailHeader calls ExtractMailFile and then deletes any unpacked file it returns.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Diagnostics;
using Microsoft.Win32;
using System.Windows.Documents;
using Telerik.Windows;
using Telerik.Windows.Controls;
using System.Management;
using System.Windows.Controls.Primitives;
using System.Security.Cryptography;
using System.Net.Mail;
using DP_Email.Net.MIME;
using DP_Email.Net.Mail;
using DP_Contacts;
using DP_Email.Net;
using DP_Crypto;
using System.Media;
using DP_Email;

namespace PridaTix
{
		/// <summary>
		/// Interaction logic for App.xaml
		/// </summary>
		public partial class App : Application
		{
				/// <summary>
				/// Repeatedly opens the file and, while its plain body looks like a forwarded
				/// message, writes that body into a new temp file and carries on with it. It
				/// returns the deepest file that still passed the checks, or the input path when
				/// nothing applies or the file is missing. Header-less, bounce and partial-header
				/// messages stop the descent.
				/// </summary>
				public static string ExtractMailFile(string emlFile, bool FirstParse)
				{
						// The caller's original path is kept so the cleanup below never deletes
						// the file that was passed in, only intermediate unpacked copies.
						string orgEml = emlFile;
						// OrgHeader is shared static state: it is cleared here and ends up holding
						// the header of the last message parsed, even when that message is later
						// rejected.
						OrgHeader = "";
						string result = emlFile;
						try
						{
								// The body of this loop always ends in a return, so it runs at
								// most once and works as an "if" for a non-empty path to an
								// existing file.
								while (emlFile.Length > 0 && SafeFileExists(emlFile))
								{
										string ddir = TempPath;
										Mail_Message m;
										while (true)
										{
												// The inner loop restarts on the same file after a
												// charset repair and continues with the unpacked
												// file after a forwarded body is split off.
												m = OpenMailFile(emlFile, false);
												OrgHeader =m.Header.ToString();
												string headerText = "";
												//--проверка на наличие заголовка пиьма (заготовка для проверки других выводов)
												try
												{
														if (!String.IsNullOrEmpty(m.Subject))
														{
																headerText += m.Subject;
														}
												}
												catch (Exception e) { if (DebugMode) DebugMsg("СОБЫТИЕ №190:   " + e.Message); } //--ДЛЯ ОТЛАДКИ!!!
												try
												{
														headerText += m.From.ToString();
												}
												catch (Exception e) { if (DebugMode) DebugMsg("СОБЫТИЕ №191:   " + e.Message); } //--ДЛЯ ОТЛАДКИ!!!
												try
												{
														headerText += m.To.ToString();
												}
												catch (Exception e) { if (DebugMode) DebugMsg("СОБЫТИЕ №192:   " + e.Message); } //--ДЛЯ ОТЛАДКИ!!!

												// When subject, From and To together give only
												// whitespace, or the raw header is blank, the
												// current file is not a usable message. The previous
												// accepted file is returned instead.
												if (headerText.Replace(" ","").Replace("\n","").Replace("\r","").Replace(Environment.NewLine,"").Length == 0 ||
														OrgHeader.Replace(" ","").Replace("\n","").Replace("\r","").Replace(Environment.NewLine,"").Length == 0
													)
												{
														try
														{
																m.Dispose();
														}
														catch (Exception e) { if (DebugMode) DebugMsg("СОБЫТИЕ №193:   " + e.Message); } //--ДЛЯ ОТЛАДКИ!!!
														// result still names the file accepted on the
														// previous pass, so a freshly unpacked file that
														// failed the check above is deleted here. The
														// caller's own file is never deleted.
														if (result != emlFile && orgEml != emlFile)
																WaitForDeleteFile(emlFile); //--удаляем файл 
														return result;
												}

												//--проверка на наличие кодовых титульников
												result = emlFile;
												// The whole message text is lowercased and searched
												// for underscore charset spellings such as "koi8_r".
												string hdr = m.ToString().ToLower();
												if (hdr.IndexOf("koi8_r") >= 0 || hdr.IndexOf("windows_1251") >= 0 || hdr.IndexOf("utf_8") >= 0)
												{
														try
														{
																m.Dispose();
														}
														catch (Exception e) { if (DebugMode) DebugMsg("СОБЫТИЕ №194:   " + e.Message); } //--ДЛЯ ОТЛАДКИ!!!
														// The || chain short-circuits, so only the first
														// spelling that is present and successfully replaced
														// is fixed on this pass. continue reparses the
														// rewritten file, which catches any other spelling
														// next time. If no replacement succeeds, the file is
														// returned as is.
														if ((hdr.IndexOf("koi8_r") >= 0 && ReplaceInFile(emlFile, "koi8_r", "koi8-r")) || (hdr.IndexOf("windows_1251") >= 0 && ReplaceInFile(emlFile, "windows_1251", "windows-1251")) || (hdr.IndexOf("utf_8") >= 0 && ReplaceInFile(emlFile, "utf_8", "utf-8")))
																continue;
														return emlFile;
												}
												//--проверка на отсутствующий заголовок
												string displ = "";
												try
												{
														if (m != null && m.BodyText != null && m.BodyText.Length > 0)
																displ = UnprintableRemove(m.BodyText);
												}
												catch (Exception e) { if (DebugMode) DebugMsg("СОБЫТИЕ №195:   " + e.Message); } //--ДЛЯ ОТЛАДКИ!!!
												bool newMime = false;
												try
												{
														// Reading Date may throw. newMime becomes true
														// either way, so the test below rests on the header
														// text alone.
														DateTime t = m.Date;
														newMime = true; ;
												}
												catch
												{
														newMime = true;
												}
												// A header containing "Received: " but never "
												// Received: " with a leading space is treated as one
												// whose start is missing, and the file is returned
												// untouched.
												if (newMime && m.Header != null && m.Header.ToString().IndexOf("Received: ") >= 0 && m.Header.ToString().IndexOf(" Received: ") < 0)
												{
														try
														{
																m.Dispose();
														}
														catch (Exception e) { if (DebugMode) DebugMsg("СОБЫТИЕ №196:   " + e.Message); } //--ДЛЯ ОТЛАДКИ!!!
														return emlFile; //--никаких действий (начало заголовка отсутствует)
												}
												//--проверка на некорректные письма
												if (m.Subject != null)
												{
														// Headers mentioning "notification" or "returned
														// mail:" mark delivery reports; these are never
														// unpacked.
														if (m.Header.ToString().ToLower().IndexOf("notification", 0) >= 0 || m.Header.ToString().ToLower().IndexOf("returned mail:", 0) >= 0)
														{
																try
																{
																		m.Dispose();
																}
																catch (Exception e) { if (DebugMode) DebugMsg("СОБЫТИЕ №197:   " + e.Message); } //--ДЛЯ ОТЛАДКИ!!!
																return emlFile;
														}
												}
												//--проверяем пересланное письмо		
												bool forwMail = false;
												string displ1 = displ.ToLower();
												// A plain body holding "from:", "to:" and "date:" is
												// taken as a forwarded message. The exception is a
												// subject that begins with "SMTP-MAILER
												// notification".
												if (displ1.IndexOf("from:") >= 0 && displ1.IndexOf("to:") >= 0 && displ1.IndexOf("date:") >= 0)
												{
														if (String.IsNullOrEmpty(m.Subject) || m.Subject.IndexOf("SMTP-MAILER notification") != 0)
														{
																forwMail = true;
														}
												}
												if (!forwMail)
														break;

												//--отделяем вложенное письмо от оригинального					

												// Each unpacking step writes to a new temp name, so a
												// deeper step does not overwrite the file an earlier
												// step accepted.
												string unpackPath = AddSlashPath(ddir) + SetNumNameFile(ddir, ExtractFileName(emlFile));
												MimeBodyToFile(m.Body, unpackPath);
												if (!SafeFileExists(unpackPath))
														break;
												// The next pass parses the unpacked file. result is
												// only moved to it once it passes the checks at the
												// top of the loop.
												emlFile = unpackPath;
												try
												{
														m.Dispose();
												}
												catch (Exception e) { if (DebugMode) DebugMsg("СОБЫТИЕ №198:   " + e.Message); } //--ДЛЯ ОТЛАДКИ!!!
										}
										try
										{
												m.Dispose();
										}
										catch (Exception e) { if (DebugMode) DebugMsg("СОБЫТИЕ №199:   " + e.Message); } //--ДЛЯ ОТЛАДКИ!!!
										// Reached after a break: emlFile is the deepest file that
										// was not split further.
										return emlFile;
								}
						}
						catch
						{
								// Any unexpected failure falls back to the last file that passed
								// the checks.
								emlFile = result;
						}
						return emlFile;
				}

				public static string DecodeQuotedPrintable(string encoded)
				{
						// A string is decoded only if it contains one of these markers; anything
						// else, including an empty string, is returned unchanged.
						if ((encoded.Length == 0) || (encoded.IndexOf("3D") < 0 && encoded.IndexOf("=20") < 0 && encoded.IndexOf("=B7") < 0 && encoded.IndexOf("=2E") < 0))
						{
								return encoded;
						}
						// A run of escapes is turned into text as a whole through the system's
						// default ANSI encoding, so a character written as several bytes stays one
						// character.
						// Decodes encoded string replacing all occurrences of '=<newline>' or a run
						// of '=XX', where X is hexadecimal digit, with the corresponding characters.
						return System.Text.RegularExpressions.Regex.Replace(encoded, "=(\r\n?|\n)|((?:=[A-F0-9]{2})+)", m =>
						{
								// For a soft line break ("=" followed by a newline), group 2 is
								// empty and the match is replaced by nothing, which joins the
								// lines. The regex only matches upper-case hex digits.
								if (m.Groups[2].Length == 0)
								{
										return String.Empty;
								}
								// Example: "a=20b" matches "=20", the byte 0x20 is parsed, and the
								// result is "a b".
								var buffer = new byte[m.Groups[2].Length / 3];
								for (int i = 0; i < buffer.Length; i++)
										buffer[i] = Convert.ToByte(m.Groups[2].Value.Substring(i * 3 + 1, 2), 16);
								return System.Text.Encoding.Default.GetString(buffer);
						}
						);
				}

				public static string getMailFolderHeader(string fldName, string MailBoxName)
				{
						// An empty mailbox name or a folder named "virtual" in any case has no
						// header and yields an empty string.
						if (MailBoxName == "" || fldName.ToLower() == "virtual") return "";
						// Reads the same mailbox-level mailfolders.xml that AddFolderToXML
						// creates.
						return ReadFldHeader(MailFolderPath + MailBoxName + "\\" + "mailfolders.xml", fldName);
				}

				/// <summary>
				/// Looks up the display name of the folder whose fEvent equals fldtype. If the file
				/// is missing, has no match or fails to load, fldtype itself is returned.
				/// </summary>
				public static string ReadFldHeader(string fldxml, string fldtype)
				{
						string result = fldtype;
						try
						{
								if (fldtype.Length > 0 && SafeFileExists(fldxml))
								{
										try
										{
												// Only folder elements under a root named "folders"
												// are searched, and the fEvent comparison is
												// case-sensitive.
												var xderoot = XDocument.Load(fldxml).Elements("folders").Elements("folder").Where(ft => ft.Element("fEvent").Value == fldtype);

												foreach (XElement element in xderoot)
												{
														result = element.Element("fName").Value;
														// When several entries share the same fEvent, the
														// first one in document order wins.
														break;
												}
										}
										catch (Exception e) { if (DebugMode) DebugMsg("СОБЫТИЕ №201:   " + e.Message); } //--ДЛЯ ОТЛАДКИ!!!
								}
						}
						catch (Exception e) { if (DebugMode) DebugMsg("СОБЫТИЕ №202:   " + e.Message); } //--ДЛЯ ОТЛАДКИ!!!
						return result;
				}

				//--проверка файла на принадлежность к формату MIME
				public static int FileIsMime(string emlFile2)
				{
						int result = 0;
						try
						{
								// In RSS mode every file is accepted as MIME without opening it.
								if (mainform.RSS)
										return 1;
								if (emlFile2.Length > 0 && SafeFileExists(emlFile2))
								{
										try
										{
												Mail_Message m = null;
												// When SizeOpenMIME is positive, only that many
												// leading bytes are parsed, so large messages need
												// not be read in full. Any failure there leaves m
												// null and the full file is opened instead.
												if (SizeOpenMIME > 0)
												{
														byte[] m_buff = new byte[SizeOpenMIME];
														try
														{
																using (FileStream fff = new FileStream(emlFile2, FileMode.Open, System.IO.FileAccess.Read))
																{
																		fff.Read(m_buff, 0, m_buff.Length);
																		fff.Close();
																}
																// A file shorter than the buffer leaves the rest of
																// the buffer as zero bytes after the read data.
																m = Mail_Message.ParseFromByte(m_buff);
														}
														catch
														{
														}
												}
												if (m == null)
														m = OpenMailFile(emlFile2, false);
												bool newMime = false;
												try
												{
														// Reading Date may throw, but newMime is true in
														// both branches, so only a non-null header decides
														// the result.
														DateTime t = m.Date;
														newMime = true;
												}
												catch
												{
														newMime = true;
												}
												// The method returns 1 for a parsed message with a
												// header and 0 for a missing file or any error; it
												// never returns other values.
												if (m != null && newMime && m.Header != null)
												{
														result = 1;
												}
												m.Dispose();
										}
										catch (Exception e) { if (DebugMode) DebugMsg("СОБЫТИЕ №203:   " + e.Message); } //--ДЛЯ ОТЛАДКИ!!!
								}
						}
						catch (Exception e) { if (DebugMode) DebugMsg("СОБЫТИЕ №204:   " + e.Message); } //--ДЛЯ ОТЛАДКИ!!!
						return result;
				}

				//--исправляем имя файла перед открытием в системном приложении
				// internet address, a local file name, а for example 
				// file:///C:/MyPage.htm
				public static string PrepareUri(string inAddress)
				{
						if (inAddress.ToLower().IndexOf(":") >= 0 || inAddress.ToLower().IndexOf("www.") >= 0)
								return inAddress;
						return "file:///" + inAddress.Replace("\\\\", "\\");
				}

				public static string StrToName(string str, bool AllWordsNames = true)
				{
						string result = "";
						try
						{
								if (!String.IsNullOrEmpty(str))
								{
										// Title-cases the string: the first character is
										// upper-cased and the rest lower-cased.
										result = str.Substring(0, 1).ToUpper();
										if (str.Length > 1)
										{
												result += str.Substring(1).ToLower();
										}
										if (AllWordsNames && result.Length > 1 && result.IndexOf(" ") >= 0)
										{
												string resultn = "";
												for (int i = 0; i < result.Length; i++)
												{
														// With AllWordsNames, every character that follows a
														// space is also upper-cased. For example, "jOHN
														// smith" becomes "John smith" and then "John Smith".
														// Hyphens and other separators do not start a new
														// word.
														if (i > 0 && result.Substring(i - 1, 1) == " ")
														{
																resultn += result.Substring(i, 1).ToUpper();
														}
														else
														{
																resultn += result.Substring(i, 1);
														}
												}
												if (resultn.Length > 0)
														result = resultn;
										}
								}
						}
						catch
						{
								result = str;
						}
						return result;
				}

        //--вывод письма на экран
        public static void SaveMailMessage(IntPtr HostedWindow, string SourceFile, string unpackPath, string _subject, string _from, string _to, string _received, bool isRss)
        {
            Mail Mailbag0 = null;
            // Convenience overload: it passes no Mail object and false for the last flag of the
            // full overload.
            SaveMailMessage(HostedWindow, Mailbag0, SourceFile, unpackPath, _subject, _from, _to, _received, isRss, false);
        }

        public static void FileUpgraded(string oldPath)
				{
						string logPath = AddSlashPath(ProfilePath) + "dpca_upgrade.log";
						string msg = "";
						if (SafeFileExists(logPath))
						{
								// The whole log is read and rewritten rather than appended, using
								// DP_Encoding both ways.
								msg = TextFromFile(logPath, DP_Encoding);
						}
						// Each path goes on its own line. The first entry in a new log therefore
						// starts with an empty line.
						msg += Environment.NewLine + oldPath;
						TextToFile(msg, logPath, DP_Encoding);
				}

				public static void AddFolderToXML(string _fEvent, string mbPath)
				{
						// The normalised event name is both the folder's directory name under
						// mbPath and its fEvent key. Only the display name and icon change for
						// known types.
						string fname1 = StringToFilename(_fEvent);
						string fname = fname1;
						string sPath = mbPath + fname1;
						string _fParent = "";
						string fname2 = mbPath + "mailfolders.xml";
						//--корректировка вариантов типа папок
						string PictPath = "pack://application:,,,/Images/PridaTix/folder.png";
						// Known folder types get a Russian display name and their own icon. Any
						// other name keeps its own text and the generic folder icon.
						switch (fname1)
						{
								case "inbox":
										fname = "Входящие";
										PictPath = "pack://application:,,,/Images/PridaTix/4Inbox.png";
										break;
								case "outbox":
										fname = "Исходящие";
										PictPath = "pack://application:,,,/Images/PridaTix/outbox.png";
										break;
								case "sent":
										fname = "Отправленные";
										PictPath = "pack://application:,,,/Images/PridaTix/sent.png";
										break;
								case "deleted":
										fname = "Удаленные";
										PictPath = "pack://application:,,,/Images/PridaTix/2DeletedItems.png";
										break;
								case "confirms":
										fname = "Уведомления";
										PictPath = "pack://application:,,,/Images/PridaTix/confirm.png";
										break;
								case "failure":
										fname = "Отбракованные";
										PictPath = "pack://application:,,,/Images/PridaTix/failure.png";
										break;
								case "drafts":
										fname = "Черновики";
										PictPath = "pack://application:,,,/Images/PridaTix/3Drafts.png";
										break;
								case "junk":
										fname = "Нежелательная почта";
										PictPath = "pack://application:,,,/Images/PridaTix/junk.png";
										break;
								case "sentconfirms":
										fname = "Отправленные уведомления";
										// The sent-confirmations folder is the only one created as
										// a child, placed under the folder whose fEvent is
										// "confirms".
										_fParent = "confirms";
										PictPath = "pack://application:,,,/Images/PridaTix/confirm.png";
										break;
						}
						//--создаем папку
						if (!Directory.Exists(sPath))
						{
								// The directory is created before the XML entry, so a later
								// failure writing the XML leaves the directory in place.
								Directory.CreateDirectory(sPath);
						}
						//--записываем в XML-файл
						XElement folder = new XElement("folder",
																		 new XComment("Название родительской папки"),
																						new XElement("fParent", _fParent),
																		 new XComment("Название папки"),
																						new XElement("fName", fname),
																		 new XComment("Назначение папки"),
																						new XElement("fEvent", fname1),
																		 new XComment("Пиктограмма"),
																						new XElement("fPicture", PictPath),
																		 new XComment("Показать вложенные папки"),
																						new XElement("fExpand", "true"),
																		 new XComment("Место расположения файлов данных папки"),
																						new XElement("fExternalMode", "0"),
																		 new XComment("Фиксированный путь для файлов данных папки"),
																						new XElement("fExternalPath", ""),
																		 new XComment("Почтовый ящик"),
																						new XElement("fMailBox", "")
															 );
						XDocument nodes = null;
						if (!SafeFileExists(fname2))
						{
								nodes = new XDocument(
																		new XElement("folders", folder));
						}
						else
						{
								// An existing file is appended to without checking for an entry
								// with the same fEvent, so repeated calls add duplicate folder
								// elements; ReadFldHeader uses the first.
								nodes = XDocument.Load(fname2);
								nodes.Element("folders").Add(folder);
						}
						nodes.Save(fname2);
				}
				//--вхождение текста в текст
				public static int StrInStr_Count(string AllText, string Str)
				{
						int result = 0;
						try
						{
								// Counts case-insensitive occurrences of Str in AllText. Empty
								// inputs, or a search string longer than the text, give 0.
								if (AllText.Length == 0 || Str.Length == 0 || Str.Length > AllText.Length)
										return 0;
								string AllText1 = AllText.ToLower();
								string Str1 = Str.ToLower();
								// Texts of equal length can only match as a whole, so they give 1
								// or 0 without scanning.
								if (AllText1 == Str1)
								{
										return 1;
								}
								if (AllText1.Length == Str1.Length)
								{
										return 0;
								}
								// Each start position is tested, so overlapping matches count:
								// "aaa" contains "aa" twice, at 0 and 1.
								for (int i = 0; i <= (AllText1.Length - Str1.Length); i++)
								{

										if (AllText1.Substring(i, Str1.Length) == Str1)
										{
												result++;
										}
								}
						}
						catch (Exception e) { if (DebugMode) DebugMsg("СОБЫТИЕ №208:   " + e.Message); } //--ДЛЯ ОТЛАДКИ!!!
						return result;
				}
				public static int StrInStr_Index(string AllText, string Str, int NumStr)
				{
						//---$B ЕСЛИ STR ЕСТЬ В АЛЛ ТЕКСТ, ТО ФУНКЦИЯ ВОЗВРАЩАЕТ ПОЗИЦИЮ ЕГО NUMSTR-го ВХОЖДЕНИЯ
						try
						{
								// Returns the zero-based position of the NumStr-th match, counting
								// from 1, or -1 when NumStr is out of range.
								int count = StrInStr_Count(AllText, Str);
								if (count == 0 || NumStr < 1 || NumStr > count)
										return -1;

								string AllText1 = AllText.ToLower();
								string Str1 = Str.ToLower();
								int current = 0;
								for (int i = 0; i <= (AllText1.Length - Str1.Length); i++)
								{
										if (AllText1.Substring(i, Str1.Length) == Str1)
										{
												current++;
										}
										// current only changes at a match, so it first equals
										// NumStr at that match's position. For example, "bc" in
										// "abcABC" with NumStr 2 gives 4.
										if (current == NumStr)
										{
												return i;
										}
								}
						}
						catch (Exception e) { if (DebugMode) DebugMsg("СОБЫТИЕ №209:   " + e.Message); } //--ДЛЯ ОТЛАДКИ!!!
						return -1;
				}

				//--проверка, работаем ли мы сейчас как почтовый клиент
				public static bool IsMailTo()
				{
						try
						{
								// The registry check runs only with no current user set; otherwise
								// the method returns false.
								if (CurrentUser.Length == 0)
								{
										// Without an opened mailto key, the decision is left to
										// isDioPostMailtoClient.
										if (keyMailTo == null)
										{
												return isDioPostMailtoClient();											
										}
										string mlto = (string)keyMailTo.GetValue("");
										if (mlto == null || mlto.Length == 0)
												return false;
										string val1 = "";
										if (keyMapi != null)
										{
												try
												{
														val1 = UnprintableRemove((string)keyMapi.GetValue(""));
												}
												catch
												{
												}
										}
										// Both the MAPI key's default value (with unprintable
										// characters removed) must equal AppName and the mailto
										// command must equal cmdMailTo, compared
										// case-insensitively.
										if (val1 != null && val1.ToLower() == AppName.ToLower() && mlto.ToLower() == cmdMailTo.ToLower())
										{
												return true;
										}
										else
										{
												return false;
										}
								}
						}
						catch (Exception e) { if (DebugMode) DebugMsg("СОБЫТИЕ №211:   " + e.Message); } //--ДЛЯ ОТЛАДКИ!!!
						return false;
				}

				//--всплывающее окно разработчику для обработки нештатных ситуаций работы приложения
				public static void WarningInform(string msgText)
				{
						//--выводим диалоговое окно внимания
						WarningInform("Внимание!", msgText, 0, 0);
				}
				public static void WarningInform(string msgTitle, string msgText)
				{
						//--выводим диалоговое окно внимания
						WarningInform(msgTitle, msgText, 0, 0);
				}

				/// <summary>
				/// A width or height of 0 or less keeps the dialog's own size for that dimension.
				/// </summary>
				public static void WarningInform(string msgTitle, string msgText, int dlgWidth, int dlgHeight)
				{
						try
						{
								//--выводим диалоговое окно внимания
								dlgInform dlg = new dlgInform();
								if (dlgWidth > 0)
								{
										dlg.Width = dlgWidth;
								}
								if (dlgHeight > 0)
								{
										dlg.Height = dlgHeight;
								}
								dlg.dlgLogo.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/graphics/dlgWarning.png", UriKind.Relative));
								dlg.Title = msgTitle;
								FlowDocument fd = new FlowDocument();
								fd.Blocks.Add(new Paragraph(new Run(msgText)));
								dlg.Message.Document = fd;
								PlaySound("dialogue");
								dlg.Show();
								// The dialog is shown modelessly, so this method returns at once.
								// Its timer is then armed with a value of 120 and started.
								dlg.ActionTimeAlarm = 120;
								dlg.ActionTimer.Start();

						}
						catch (Exception e) { if (DebugMode) DebugMsg("СОБЫТИЕ №212:   " + e.Message); } //--ДЛЯ ОТЛАДКИ!!!
				}
				public static string SmartHtml(string str)
				{
						// Runs the list-taking overload with a fresh empty list and strips
						// unprintable characters from its output.
						return UnprintableRemove(SmartHtml(str, new List<string>()));
				}
				//--запись в файл добавлением
				public static bool AddTextToFile(string filepath, string str)
				{
						try
						{
								if (str.Length > 0 && filepath.Length > 0)
								{
										FileStream textFile = null;
										// Appends to an existing file or creates a new one. Each
										// call writes the text plus a line break in
										// NewMailEncoding.
										if (App.SafeFileExists(filepath))
										{
												textFile = new FileStream(filepath, FileMode.Append);
										}
										else
										{
												textFile = new FileStream(filepath, FileMode.Create);
										}
										// Closing the writer also flushes the text, so nothing is
										// lost before the method returns.
										using (textFile)
										using (StreamWriter wr = new StreamWriter(textFile, NewMailEncoding))
										{
										wr.WriteLine(str);
										wr.Close();
										wr.Dispose();
										textFile.Dispose();
										}
										return true;
								}
						}
						catch
						{
						}
						// Returns false for an empty path or text and for any I/O exception, which
						// is swallowed.
						return false;
				}
				//--добавление записи в лог-файл
				public static void AddToLog(string LogType, string Msg)
				{
						try
						{
								// The log type is matched by substring, case-insensitively.
								// "crypt" goes to the crypto event log and "transp" to the
								// transport window and file; a type containing both goes to both,
								// and other types are ignored.
								if (LogType.ToLower().IndexOf("crypt") >= 0)
								{
										DP_Crypto.FactorClass.Logs.log.AddAndSave(Msg, EventLogEntryType.Information);
								}
						}
						catch (Exception e) { if (DebugMode) DebugMsg("СОБЫТИЕ №215:   " + e.Message); } //--ДЛЯ ОТЛАДКИ!!!
						try
						{
								// A failure in the window update does not stop the line from being
								// written to the transport log file.
								if (LogType.ToLower().IndexOf("transp") >= 0)
								{
										try
										{
												mainform.AddTextToTranspWnd(Msg);
										}
										catch (Exception e) { if (DebugMode) DebugMsg("СОБЫТИЕ №216:   " + e.Message); } //--ДЛЯ ОТЛАДКИ!!!
										try
										{
												AddTextToFile(LogTransportPath(), Msg);
										}
										catch (Exception e) { if (DebugMode) DebugMsg("СОБЫТИЕ №217:   " + e.Message); } //--ДЛЯ ОТЛАДКИ!!!
								}
						}
						catch (Exception e) { if (DebugMode) DebugMsg("СОБЫТИЕ №218:   " + e.Message); } //--ДЛЯ ОТЛАДКИ!!!

				}

				//--отобразить журнал криптосистемы
				public static void ShowCryptLog()
				{
						try
						{
								DP_Crypto.FactorClass.ShowEventsCryptLog();
						}
						catch
						{
						}
				}

				//--отобразить журнал транспортной системы
				public static void ShowTransportLog()
				{
						ShowLog("Журнал транспортной системы", "transp");

				}
				public static void ShowLog(string LogTitle, string LogType)
				{
						// If the menu item for this log type is hidden, the method returns without
						// showing anything, not even the "nothing to show" message.
						if (LogType.ToLower().IndexOf("transp") >= 0 && mainform.mShowTranspLog.Visibility == Visibility.Collapsed)
								return;
						if (LogType.ToLower().IndexOf("crypt") >= 0 && mainform.mShowCryptLog.Visibility == Visibility.Collapsed)
								return;

						bool haveLog = false;
						string LogFolder = LogFolderPath;
						if (LogFolder.Length > 0 && Directory.Exists(LogFolder))
						{
								LogForm dlg = new LogForm();
								dlg.viewer.Uid = LogType;
								try
								{
										dlg.Owner = mainform;
								}
								catch (Exception e) { if (DebugMode) DebugMsg("СОБЫТИЕ №219:   " + e.Message); } //--ДЛЯ ОТЛАДКИ!!!
								try
								{
										// Log files are expected to be named "<type>
										// (<part>).log". The tree shows only the part in brackets:
										// "transp (abc).log" appears as "abc".
										string LogFilter = LogType + " (";
										string LogFilter1 = ").log";
										string[] files = Directory.GetFiles(LogFolder, LogFilter + "*.log");
										int cnt = 0;
										foreach (string s in files)
										{
												cnt++;
												try
												{
														string s1 = ExtractFileName(s).ToLower();
														RadTreeViewItem TreeItem = new RadTreeViewItem();
														// The file name is lower-cased before the prefix is
														// removed, so the prefix only comes off when LogType
														// is lower-case.
														TreeItem.Header = s1.Replace(LogFilter, "").Replace(LogFilter1, "");
														TreeItem.Uid = s;
														TreeItem.IsExpanded = true;
														//--событие выбора файла
														TreeItem.Selected += new EventHandler<RadRoutedEventArgs>(dlg.TreeProperties_Selected);
														// Only the last file returned by GetFiles is
														// selected and loaded into the viewer when the
														// dialog opens.
														if (cnt == files.Count())
														{
																try
																{
																		TreeItem.IsSelected = true;
																}
																catch (Exception e) { if (DebugMode) DebugMsg("СОБЫТИЕ №220:   " + e.Message); } //--ДЛЯ ОТЛАДКИ!!!
																dlg.LoadLog(s);
														}
														if (files.Count() == 0)
																dlg.LogDates.Items.Add(TreeItem);
														else
																dlg.LogDates.Items.Insert(0, TreeItem);
														haveLog = true;
												}
												catch (Exception e) { if (DebugMode) DebugMsg("СОБЫТИЕ №221:   " + e.Message); } //--ДЛЯ ОТЛАДКИ!!!
										}
								}
								catch (Exception e) { if (DebugMode) DebugMsg("СОБЫТИЕ №222:   " + e.Message); } //--ДЛЯ ОТЛАДКИ!!!
								if (haveLog)
								{
										int w = 0;
										int h = 0;
										// Saved log window sizes are applied only when positive;
										// otherwise the form keeps its designed size.
										if (LogWidth > 0)
										{
												w = LogWidth;
										}
										if (LogHeight > 0)
										{
												h = LogHeight;
										}
										if (w > 0)
												dlg.Width = w;
										if (h > 0)
												dlg.Height = h;
										dlg.Title = LogTitle;
										dlg.Show();
								}
								else
								{
										try
										{
												dlg.Close();
										}
										catch (Exception e) { if (DebugMode) DebugMsg("СОБЫТИЕ №223:   " + e.Message); } //--ДЛЯ ОТЛАДКИ!!!
								}
						}
						if (!haveLog)
								InformDialogue(LogTitle, "Пока нет сведений для отображения!");

				}

				//--вывод заголовков писем на экран
				public static void ShowMailHeader(string emlfilePath, string FormTitle, string MailHeader)
				{
						try
						{
								// A header is read from the file only when the caller passed none.
								// A header that is supplied is shown directly after unprintable
								// characters are removed.
								if (MailHeader.Length == 0 && emlfilePath.Length > 0 && SafeFileExists(emlfilePath))
								{
										string fname = emlfilePath;
										//--пробуем открыть письмо
										try
										{
												Mail_Message m = null;
												// The header is parsed from a leading
												// SizeOpenMIME-byte chunk, as in FileIsMime. Any
												// failure leaves m null for the full-file fallback
												// below.
												if (SizeOpenMIME > 0)
												{
														byte[] m_buff = new byte[SizeOpenMIME];
														try
														{
																using (FileStream fff = new FileStream(fname, FileMode.Open, System.IO.FileAccess.Read))
																{
																		fff.Read(m_buff, 0, m_buff.Length);
																		fff.Close();
																}
																m = Mail_Message.ParseFromByte(m_buff);
																try
																{
																		// A subject containing unprintable characters is
																		// taken as wrongly decoded. The same bytes are
																		// parsed again with NewMailEncoding.
																		if (UnprintableExists(m.Subject))
																		{
																				m.Dispose();
																				m = Mail_Message.ParseFromByte(m_buff, NewMailEncoding);
																		}
																}
																catch (Exception e) { if (DebugMode) DebugMsg("СОБЫТИЕ №224:   " + e.Message); } //--ДЛЯ ОТЛАДКИ!!!
														}
														catch
														{
														}
												}

												if (m == null)
														m = OpenMailFile(fname, false);
												try
												{

														if (m.BodyHtmlText == null || m.BodyHtmlText == "")
														{
																// A text-only message without attachments whose body
																// looks forwarded is unpacked, and the header of the
																// innermost message is shown instead of the outer
																// one.
																if (m.Attachments.Count() == 0 && m.BodyText != null && m.BodyText.ToLower().IndexOf("from:") >= 0 && m.BodyText.ToLower().IndexOf("to:") >= 0 && m.BodyText.ToLower().IndexOf("date:") >= 0)
																{
																		if (String.IsNullOrEmpty(m.Subject) || m.Subject.IndexOf("SMTP-MAILER notification") != 0)
																		{
																				//--распаковываем письмо и выводим распакованный заголовок
																				m.Dispose();
																				// The file returned may be a temp copy; it is
																				// deleted below once its header has been read.
																				fname = ExtractMailFile(emlfilePath);
																				m = null;
																				if (SizeOpenMIME > 0)
																				{

																						byte[] m_buff = new byte[SizeOpenMIME];
																						try
																						{
																								using (FileStream fff = new FileStream(fname, FileMode.Open, System.IO.FileAccess.Read))
																								{
																										fff.Read(m_buff, 0, m_buff.Length);
																										fff.Close();
																								}
																								m = Mail_Message.ParseFromByte(m_buff);
																								try
																								{
																										if (UnprintableExists(m.Subject))
																										{
																												m.Dispose();
																												m = Mail_Message.ParseFromByte(m_buff, NewMailEncoding);
																										}
																								}
																								catch (Exception e) { if (DebugMode) DebugMsg("СОБЫТИЕ №225:   " + e.Message); } //--ДЛЯ ОТЛАДКИ!!!
																						}
																						catch
																						{
																						}
																				}
																				if (m == null)
																						m = OpenMailFile(fname, false);
																		}
																}
														}
												}
												catch (Exception e) { if (DebugMode) DebugMsg("СОБЫТИЕ №226:   " + e.Message); } //--ДЛЯ ОТЛАДКИ!!!
												MailHeader = m.Header.ToString();
												m.Dispose();
										}
										catch (Exception e) { if (DebugMode) DebugMsg("СОБЫТИЕ №227:   " + e.Message); } //--ДЛЯ ОТЛАДКИ!!!
										// Only a path that differs from the caller's file,
										// compared case-insensitively, is deleted, so the original
										// message is never removed.
										if (fname.Length > 0 && fname.ToLower() != emlfilePath.ToLower())
												WaitForDeleteFile(fname); //--удаляем файл 

								}
								MailHeader = UnprintableRemove(MailHeader);
								if (MailHeader.Length > 0)
								{
										// Defaults of 600 by 500 apply unless the saved header
										// window size is positive.
										int w = 600;
										int h = 500;
										if (MailHeaderWidth > 0)
										{
												w = MailHeaderWidth;
										}
										if (MailHeaderHeight > 0)
										{
												h = MailHeaderHeight;
										}
										InformDialogue("Письмо: «" + ExtractFileName(emlfilePath) + "» - " + FormTitle, MailHeader, false, w, h, "MailHeader");
								}
						}
						catch (Exception e) { if (DebugMode) DebugMsg("СОБЫТИЕ №228:   " + e.Message); } //--ДЛЯ ОТЛАДКИ!!!
				}
				public static void ShowText(string FormTitle, string FormMessage)
				{
						try
						{
								// Text made only of spaces is not shown. Otherwise the header
								// window's size settings and the same "MailHeader" argument are
								// reused.
								if (FormMessage.Replace(" ", "").Length > 0)
								{
										int w = 600;
										int h = 500;
										if (MailHeaderWidth > 0)
										{
												w = MailHeaderWidth;
										}
										if (MailHeaderHeight > 0)
										{
												h = MailHeaderHeight;
										}
										InformDialogue(FormTitle, FormMessage, false, w, h, "MailHeader");
								}
						}
						catch (Exception e) { if (DebugMode) DebugMsg("СОБЫТИЕ №229:   " + e.Message); } //--ДЛЯ ОТЛАДКИ!!!
				}
				//--проверка корректности email-адреса
				public static bool CorrectEmail(string sEmail)
				{
						// можно и проще проверять, убираем угловые скобки и проверяем на соответствие маске
						string address = StringsToString(StrToEmails(sEmail)).Replace(">", "").Replace("<", "").Replace(" ", "");
						if (address.Length < 3 || address.IndexOf("@") <= 0 || (address.IndexOf(".") <= 0 || address.IndexOf(".") == address.Length - 1 || address.IndexOf("@") == address.Length - 1))
						{
								return false;
						}
						return true;
				}
				//--перевод кодов ошибок работы транспортной системы в текст для пользователя
				public static string TranspErr(string srcError)
				{
						string result = srcError;
						try
						{
								if (srcError.Length > 0)
								{
										string err1 = srcError.ToLower();
										// Matching uses lower-cased substrings of the server's
										// error text. Unrecognised errors are returned unchanged.
										if (err1.IndexOf("команда 'mail from' не выполнена") >= 0)
										{
												result = "Письмо не отправлено из-за" + Environment.NewLine + "неверно указанного отправителя!";
										}
										else if (err1.IndexOf("сервер не переведен с состояние 'data") >= 0)
										{
												result = "Отсутствует соединение с сервером!";
										}
								}
						}
						catch (Exception e) { if (DebugMode) DebugMsg("СОБЫТИЕ №230:   " + e.Message); } //--ДЛЯ ОТЛАДКИ!!!
						return result;
				}
				//--проверка файла на соответствие маске
				public static bool isFileMask(string path, string zattmask)
				{
						try
						{
								if (path.Length > 0)
								{
										// An empty mask or one containing "*.*" accepts every
										// file; an empty path is always rejected.
										if (zattmask.Length == 0 || zattmask.IndexOf("*.*") >= 0)
										{
												return true;
										}
										string fext = ExtractFileExt(path).ToLower();
										// Files whose extension is empty or lacks a dot never
										// match a specific mask.
										if (fext.Length <= 1 || fext.IndexOf(".") < 0)
										{
												return false;
										}
										string lowerMask = zattmask.ToLower();
										// A plain substring test on the lower-cased mask: ".doc"
										// is found in "*.txt;*.doc", so "a.doc" matches at once.
										if (lowerMask.IndexOf(fext) >= 0)
										{
												return true;
										}
										else
										{
												string s = "";
												// Otherwise the mask is cut into tokens at each "."
												// and at its final position. Each token has its
												// spaces removed, gets a leading dot if it has none,
												// and is tested as a substring of the extension.
												for (int j = 0; j < lowerMask.Length; j++)
												{
														if (s.Length > 0)
														{
																// The character at a boundary is not added to the
																// token just finished; a "." starts the next token.
																// At the last position, a final character other than
																// "." is appended before the token is tested.
																if (lowerMask.Substring(j, 1) == "." || j == lowerMask.Length - 1)
																{
																		if (lowerMask.Substring(j, 1) != ".")
																				s += lowerMask.Substring(j, 1);
																		s = RemoveSpaces(s);
																		if (s.IndexOf(".") < 0)
																		{
																				s = "." + s;
																		}
																		if (s.Length > 1 && fext.IndexOf(s) >= 0)
																		{
																				return true;
																		}
																		s = "";
																		continue;
																}
														}
														s += lowerMask.Substring(j, 1);
												}
										}
								}
						}
						catch (Exception e) { if (DebugMode) DebugMsg("СОБЫТИЕ №231:   " + e.Message); } //--ДЛЯ ОТЛАДКИ!!!
						return false;
				}

		}

}
