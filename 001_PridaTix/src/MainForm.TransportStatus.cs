/*
 * Keeps the main window's three status indicators, the transport log window and the mail read
 * state in step with mail transport activity. TransportTimerEvent runs on a timer and takes at
 * most one queued line from TranspTaskList per tick. It turns that line into gauge updates, log
 * entries and error dialogs, and on END_SEANS calls TranspDiag, which judges the collected
 * TRANSP_LOG and reports through DiagState. DiagState stores each indicator's state in its Uid, so
 * DiagStateRepaint and FlashTimerEvent can redraw or blink it later. The 1-based SRTask index into
 * the transport form's TaskList and the flags wasTrErr, wasTranspBreak and NoConnection carry
 * results between ticks and TranspDiag.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DP_HtmlEditor;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Windows.Automation.Peers;
using System.DirectoryServices;
using System.Xml.Linq;
using System.Web;
using System.Runtime.InteropServices.ComTypes;
using Microsoft.VisualBasic;

using Application = Microsoft.VisualBasic.ApplicationServices.WindowsFormsApplicationBase;
using Forms = System.Windows.Forms;
using Microsoft.Win32;
using System.Windows.Forms;

using Binding = System.Windows.Data.Binding;
using ListBox = System.Windows.Controls.ListBox;
using Path = System.IO.Path;
using FolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;
using OpenFileDialog = System.Windows.Forms.OpenFileDialog;
using MessageBox = System.Windows.MessageBox;
using RichTextBox = System.Windows.Controls.RichTextBox;
using ComboBox = System.Windows.Controls.ComboBox;
using TextBox = System.Windows.Controls.TextBox;
using Clipboard = System.Windows.Clipboard;
using HtmlDocument = System.Windows.Forms.HtmlDocument;
using Telerik.Windows;
using Telerik.Windows.Controls;
using HtmlAgilityPack;
using Panel = Telerik.Windows.Controls.Navigation.Panel;
using Window = System.Windows.Window;
using System.Data.Odbc;

namespace PridaTix
{
	/// <summary>
	/// MainForm.xaml
	/// </summary>
	public partial class MainForm : Window
	{
		/// <summary>
		/// Marks one mail as read in memory and in its folder's messages.xml, and refreshes the
		/// list and unread counters. Mails whose Read is already "true" are left untouched, so
		/// repeated calls do no file work. All exceptions end in a debug message only, so a failure
		/// partway can leave the in-memory flag changed while the XML is not.
		/// </summary>
		public void MarkAsReadMailObj(MailDragDropManager objListView, Mail objMailObj)
		{
			try
			{
				if (objMailObj != null && objMailObj.Read != "true")
				{
					string readStatus = objMailObj.Read;
					// The old value is kept in readStatus because the confirmation check below
					// must see the state from before this change.
					objMailObj.Read = App.ChangeReadStatus(objMailObj.Read, "true");

					// The item objects are changed in place, so the default view must be refreshed
					// for the list to redraw the new read state.
					ICollectionView view = CollectionViewSource.GetDefaultView(objListView.ItemsSource);
					view.Refresh();
					bool isConfCateg=false;
					if (objMailObj != null && readStatus != "true")
						if (App.mainform.ConfirmRead(objMailObj.MailBox, objMailObj.Categories, objMailObj.Subject, objMailObj.From))
						{
							isConfCateg = true;
							objMailObj.Categories = "";
							App.MailBoxUpdation = objMailObj.MailBox;
							App.UpdateCurrentMailList = "outbox";

							if (!App.OfflineMode)
							{
								App.StartSendReceiveMailBox = objMailObj.MailBox;
								App.StartSendReceive = true;
							}
						}

					// The index file sits in the mail's folder path with "messages.xml" appended,
					// so getMailFolderPath is expected to return a path ending in a separator.
					var fileName = App.getMailFolderPath(objMailObj.Folder, objMailObj.MailBox, false) + "messages.xml";
					if (App.SafeFileExists(fileName))
					{
					// Matching is by file name only and ignores case, so every mail element whose
					// File has the same lower-cased name is updated, including duplicates.
					string mfile = App.ExtractFileName(objMailObj.File).ToLower();
						XDocument doc = XDocument.Load(fileName);
						IEnumerable<XElement> mails = from mail in doc.Elements("folder").Elements("mail")
																				where mail.Element("File").Value.ToLower() == mfile
																				select mail;
						int readCount=0;
						foreach (XElement mail in mails)
						{
							readCount += 1;
							if (isConfCateg)
								mail.Element("Categories").Value = "";
							mail.Element("Read").Value = "true";
						}
						// The file is saved, and the unread counters recomputed, only when at
						// least one element matched; with no match the XML stays untouched.
						if (readCount > 0)
						{
							doc.Save(fileName);

							try
							{
								App.mainform.ShowUnreads(objMailObj.MailBox);
							}
							catch (Exception ex)
							{
								if (App.DebugMode)
									App.DebugMsg("СОБЫТИЕ №558:   " + ex.Message);
							}
						}
					}
				}
			}
			catch (Exception xMsg)
			{
				if (App.DebugMode)
					App.DebugMsg("СОБЫТИЕ №559:   " + xMsg.Message);
			}
		}

		/// <summary>
		/// Tree item click handler; the clicked RadTreeViewItem's Uid is passed on as the mailbox
		/// identifier. A sender of another type makes the cast throw, which is only logged in debug
		/// mode.
		/// </summary>
		private void SelectMailBox(object sender, RadRoutedEventArgs e)
		{
			try 
			{
				SelectMailBox(((RadTreeViewItem)sender).Uid);
			}
			catch (Exception xMsg)
			{
				if (App.DebugMode)
					App.DebugMsg("СОБЫТИЕ №1321:   " + xMsg.Message);
			}
		}


		/// <summary>
		/// Points the factor object at the per-mailbox INI path and the shared temp, log, library
		/// and CRL paths. The library path is also kept in factorLibPath.
		/// </summary>
		public void SetFactorPaths(string mailbox)
		{
			factorLibPath = App.DioPostPath;
			factor.PathIni = App.GetPathINI(mailbox);
			factor.PathTemp = App.TempPath;
			factor.PathLogs = App.LogFolderPath;
			factor.PathLib = factorLibPath;
			factor.PathCRL = App.GetPathCRL();
		}
		/// <summary>
		///  Инициализация СКЗИ
		/// </summary>
		public void InitCrypt()
		{
			InitCrypt(App.myMailBoxName);
		}

		/// <summary>
		/// Overload chain: a missing mailbox defaults to App.myMailBoxName, AllowInforms to true
		/// and SkipUpdateCryptoEnabled to false.
		/// </summary>
		public void InitCrypt(string mailbox)
		{
			InitCrypt(mailbox, true);
		}

		public void InitCrypt(string mailbox, bool AllowInforms)
		{
			InitCrypt(mailbox, AllowInforms, false);
		}

		/// <summary>
		/// Reads CloseAfterStopTransport inside a try. If that read throws, BeginInitCrypt is
		/// cleared; the three parameters are not used.
		/// </summary>
		public void InitCrypt(string mailbox, bool AllowInforms, bool SkipUpdateCryptoEnabled)
		{
			try
			{
				var closeAfterStop = this.CloseAfterStopTransport;
			}
			catch
			{
				this.BeginInitCrypt = false;
			}
		}

	    /// <summary>
	    /// Selects the mailbox with the second argument set to false.
	    /// </summary>
	    public void SelectMailBox(string mailbox)
	    {
	        SelectMailBox(mailbox, false);
	    }

		/// <summary>
		/// Shows the limited-functionality notice through App.BuyDioPost instead of opening any
		/// setup.
		/// </summary>
		private void mCryptoSetup_Click(object sender, RoutedEventArgs e)
		{
            App.BuyDioPost("Ограничение функционала!");
		}

		/// <summary>
		/// Redraws all three indicators from the state kept in their Uid: "0" yellow, "1" green,
		/// "2" red. For yellow and green, opacity is forced to 1. For red, opacity is left as it
		/// is, so the blink phase kept by FlashTimerEvent carries through. Any other Uid leaves the
		/// indicator unchanged, and every exception is swallowed.
		/// </summary>
		public void DiagStateRepaint()
		{
			try
			{
				switch (dgTransport.Uid)
				{
					case "0":
						dgTransport.SmallImage = new BitmapImage(new Uri(@"/" + SignalYellow, UriKind.Relative));
						dgTransport.Opacity = 1;
						break;
					case "1":
						dgTransport.SmallImage = new BitmapImage(new Uri(@"/" + SignalGreen, UriKind.Relative));
						dgTransport.Opacity = 1;
						break;
					case "2":
						dgTransport.SmallImage = new BitmapImage(new Uri(@"/" + SignalRed, UriKind.Relative));
						break;
				}
				switch (dgCrypt.Uid)
				{
					case "0":
						dgCrypt.SmallImage = new BitmapImage(new Uri(@"/" + SignalYellow, UriKind.Relative));
						dgCrypt.Opacity = 1;
						break;
					case "1":
						dgCrypt.SmallImage = new BitmapImage(new Uri(@"/" + SignalGreen, UriKind.Relative));
						dgCrypt.Opacity = 1;
						break;
					case "2":
						dgCrypt.SmallImage = new BitmapImage(new Uri(@"/" + SignalRed, UriKind.Relative));
						break;
				}
				switch (dgDioPost.Uid)
				{
					case "0":
						dgDioPost.SmallImage = new BitmapImage(new Uri(@"/" + SignalYellow, UriKind.Relative));
						dgDioPost.Opacity = 1;
						break;
					case "1":
						dgDioPost.SmallImage = new BitmapImage(new Uri(@"/" + SignalGreen, UriKind.Relative));
						dgDioPost.Opacity = 1;
						break;
					case "2":
						dgDioPost.SmallImage = new BitmapImage(new Uri(@"/" + SignalRed, UriKind.Relative));
						break;
				}
			}
			catch
			{ }
		}

		/// <summary>
		/// Sets one indicator from a state code (0 yellow, 1 green, 2 red) chosen by a substring of
		/// sysName, ignoring case. It stores the code in the indicator's Uid, sets the tooltip from
		/// sysComments, and may show sysComments as a warning. For example, DiagState("transp", 2,
		/// "x") turns the transport indicator red, starts blinking and sets the tooltip to the
		/// transport prefix followed by "x". A null sysName or sysComments throws and is only
		/// logged in debug mode.
		/// </summary>
		public void DiagState(string sysName, int sysState, string sysComments)
		{
			try
			{
				// Any name containing "crypt" returns here after clearing fstMsgCrypt, before any
				// indicator or message is touched.
				if (sysName.ToLower().IndexOf("crypt") >= 0) // Все, что касается криптоСИГНАЛ, отключен
				{
					fstMsgCrypt = false;
					return;
				}

				BrushConverter bc = new BrushConverter();
				if (sysName.ToLower().IndexOf("transp") >= 0)
				{
					// Uid holds the state as text for DiagStateRepaint and FlashTimerEvent;
					// opacity is reset only for states 0 and 1, so a healthy indicator stops
					// looking dimmed.
					dgTransport.Uid = sysState.ToString();
					switch (sysState)
					{
						case 0:
							dgTransport.SmallImage = new BitmapImage(new Uri(@"/" + SignalYellow, UriKind.Relative));
							dgTransport.Opacity = 1;
							break;
						case 1:
							dgTransport.SmallImage = new BitmapImage(new Uri(@"/" + SignalGreen, UriKind.Relative));
							dgTransport.Opacity = 1;
							break;
						case 2:
							dgTransport.SmallImage = new BitmapImage(new Uri(@"/" + SignalRed, UriKind.Relative));
							break;
					}
					// Red starts FlashTimer; nothing in this method stops it, and FlashTimerEvent
					// only blinks indicators whose Uid is "2".
					if (sysState == 2)
						FlashTimer.Start();

					// An empty comment removes the tooltip instead of showing the bare prefix.
					if (sysComments.Length > 0)
							dgTransport.ToolTip = "СОСТОЯНИЕ ТРАНСПОРТА:   " + sysComments;
					else
						dgTransport.ToolTip = null;
				}
				else if (sysName.ToLower().IndexOf("crypt") >= 0)
				{
					dgCrypt.Uid = sysState.ToString();
					switch (sysState)
					{
						case 0:
							dgCrypt.SmallImage = new BitmapImage(new Uri(@"/" + SignalYellow, UriKind.Relative));
							dgCrypt.Opacity = 1;
							break;
						case 1:
							dgCrypt.SmallImage = new BitmapImage(new Uri(@"/" + SignalGreen, UriKind.Relative));
							dgCrypt.Opacity = 1;
							break;
						case 2:
							dgCrypt.SmallImage = new BitmapImage(new Uri(@"/" + SignalRed, UriKind.Relative));
							break;
					}
					if (sysState == 2)
						FlashTimer.Start();

					if (sysComments.Length > 0)
						dgCrypt.ToolTip = "СОСТОЯНИЕ КРИПТОЗАЩИТЫ:   " + sysComments;
					else
						dgCrypt.ToolTip = null;

					try
					{
						// Certificate and LDAP contact import are enabled only when the state is 1
						// and at least one mail folder exists.
						bool isEn = (sysState == 1 && mailfolders.Items.Count > 0);
						mContactImport_cert.IsEnabled = isEn;
						mContactImport_ldap.IsEnabled = isEn;
						mContactsCerts.IsEnabled = isEn;
					}
					catch (Exception xMsg)
					{
						if (App.DebugMode)
							App.DebugMsg("СОБЫТИЕ №1329:   " + xMsg.Message);
					}
				}
				else if (sysName.ToLower().IndexOf("diopost") >= 0)
				{
					dgDioPost.Uid = sysState.ToString();
					switch (sysState)
					{
						case 0:
							dgDioPost.SmallImage = new BitmapImage(new Uri(@"/" + SignalYellow, UriKind.Relative));
							dgDioPost.Opacity = 1;
							break;
						case 1:
							dgDioPost.SmallImage = new BitmapImage(new Uri(@"/" + SignalGreen, UriKind.Relative));
							dgDioPost.Opacity = 1;
							break;
						case 2:
							dgDioPost.SmallImage = new BitmapImage(new Uri(@"/" + SignalRed, UriKind.Relative));
							break;
					}

					if (sysState == 2)
						FlashTimer.Start();

					if (sysComments.Length > 0)
						dgDioPost.ToolTip = "СОСТОЯНИЕ ПРОГРАММЫ DIOPOST:   " + sysComments;
					else
						dgDioPost.ToolTip = null;
				}
				else
					return;

				bool mfstMsgCrypt = fstMsgCrypt;
				// These flags look for "not inserted" and "password not given" in the comment.
				// Together with fstMsgCrypt, they decide whether a crypt message is suppressed.
				bool IsNoCert = sysComments.ToLower().IndexOf("не вставлен") >= 0;
				bool IsNoPin = sysComments.ToLower().IndexOf("не указан пароль") >= 0;
				if (sysName.ToLower().IndexOf("msg") >= 0 && sysName.ToLower().IndexOf("crypt") >= 0)
				{
					if (!fstMsgCrypt && (IsNoCert || IsNoPin))
						return;
					else
						fstMsgCrypt = false;
				}

				//Отображение сообщения об ошибке работы с СКЗИ (в т.ч. о неверном пароле или необходимости инициализации)
				if (sysName.ToLower().IndexOf("bmsg") >= 0)
					App.WarningInform(sysComments);
				else if (sysName.ToLower().IndexOf("msg") >= 0)
					App.WarningDialogue(sysComments);

				// Uses fstMsgCrypt as it was on entry, captured in mfstMsgCrypt before the block
				// above could clear it.
				if (mfstMsgCrypt && sysName.ToLower().IndexOf("msg") >= 0)
					InitCrypt(App.myMailBoxName, false);
			}
			catch (Exception xMsg)
			{
				if (App.DebugMode)
					App.DebugMsg("СОБЫТИЕ №1330:   " + xMsg.Message);
			}
		}

		// Индикаторы мигают при ошибках
		// Событие переключения цвета (да/нет)
		private void FlashTimerEvent(object sender, EventArgs e)
		{
			try
			{
				if (dgTransport.Uid == "2")
				{
					if (dgTransport.Opacity == 1)
						dgTransport.Opacity = 0.2;
					else
						dgTransport.Opacity = 1;
				}
				if (dgCrypt.Uid == "2")
				{
					if (dgCrypt.Opacity == 1)
						dgCrypt.Opacity = 0.2;
					else
						dgCrypt.Opacity = 1;
				}
				if (dgDioPost.Uid == "2")
				{
					if (dgDioPost.Opacity == 1)
						dgDioPost.Opacity = 0.2;
					else
						dgDioPost.Opacity = 1;
				}
			}
			catch (Exception xMsg)
			{
				if (App.DebugMode)
					App.DebugMsg("СОБЫТИЕ №1331:   " + xMsg.Message);
			}
		}

		// Событие таймера системного контроля трансфера
		private void TransportTimerEvent(object sender, EventArgs e)
		{
			// Watchdog: a non-negative TransportTime counts ticks, and -1 disarms it. Once the log
			// holds more than one entry it disarms. If 1001 ticks pass with at most one log entry,
			// for example when the session never produced output, the transfer is broken off and
			// stopped.
			if (TransportTime >= 0)
			{
				if (TransportTime <= 1000)
				{
					TransportTime += 1;
					if (transpForm.LogList.Items.Count > 1)
						TransportTime = -1;
				}
				else
				{
					TransportTime = -1;
					if (transpForm.LogList.Items.Count <= 1)
					{
						BreakTransport();
						StopTransport();
					}
				}
			}

			try
			{
				// Runs when a line is queued or a break is pending or already happened; with an
				// empty queue transplog stays "".
				if (TranspTaskList.Count > 0 || TranspBreak || wasTranspBreak)
				{
					string transplog = "";
					if (TranspTaskList.Count > 0)
					{
						// Takes the first queued line and removes it, giving FIFO order. A line
						// identical to the previous one is dropped, so consecutive duplicates are
						// shown once.
						foreach (string task in TranspTaskList)
						{
							transplog = task;
							break;
						}
						TranspTaskList.RemoveAt(0);
						if (transplog == LastTLog)
							return;
					}

					LastTLog = transplog;

					// Lines starting with "++:" or "--:" are consumed but not displayed.
					if (transplog.ToLower().IndexOf("++:") == 0 || transplog.ToLower().IndexOf("--:") == 0)
						return;
					if (transplog.ToLower().IndexOf("устанавливаем") >= 0 ||
						transplog.ToLower().IndexOf("закрыт") >= 0
						)
						transpForm.ShowLogo();

					// "Interrupted by user" in the text raises the break flags only once per
					// session, because wasTranspBreak guards it.
					if (transplog.ToLower().IndexOf("прервано пользователем", 0) >= 0 && !this.wasTranspBreak)
					{
						this.TranspBreak = true;
						this.wasTranspBreak = true;
					}

					// A pending break is sent to the transport channel when the DLL is in use;
					// TranspBreak is then cleared so the break is sent once, while wasTranspBreak
					// stays set.
					if (this.TranspBreak)
					{
						try
						{
							if (UseTranspDLL)
								DP_BreakTransp(NumTranspKanal); //прервать передачу в канале
						}
						catch (Exception xMsg)
						{
							if (App.DebugMode)
								App.DebugMsg("СОБЫТИЕ №1332:   " + xMsg.Message);
						}
						this.TranspBreak = false;

						this.wasTranspBreak = true;
					}

					//Команда ТранспСервиса отработала и прислала ответ
					if (transplog.IndexOf("END_SEANS", 0) >= 0)
					{
						TranspDiag();
						// SRTask is 1-based, hence the -1 when indexing the task list.
						RadTreeViewItem mtask = (RadTreeViewItem)transpForm.TaskList.Items.GetItemAt(SRTask - 1);
						if (wasTrErr)
						{
							mtask.DefaultImageSrc = "/graphics/break16.png";
							var mlog = new RadTreeViewItem();
							mlog.Focusable = false;
							string headMlog = "Проблемы доступа к почтовому ящику на сервере";
							mlog.Header = headMlog;
							mlog.DefaultImageSrc = "/graphics/break16.png";
							if (isDPTransp)
								doTransAndLog(headMlog, false);

							var converter = new BrushConverter();
							mlog.Foreground = (SolidColorBrush)converter.ConvertFromString("#FFDB4035");
							try
							{
								if (mlog.Header.ToString().Replace(" ", "").Length > 0)
								{
									transpForm.LogList.Items.Add(mlog);
									transpForm.LogList.BringItemIntoView(mlog);
								}
							}
							catch (Exception xMsg)
							{
								if (App.DebugMode)
									App.DebugMsg("СОБЫТИЕ №1333:   " + xMsg.Message);
							}
						}
						else
						{
						mtask.DefaultImageSrc = "/graphics/ok16.png";
						}
						if (wasTranspBreak)
						{
							var mlog = new RadTreeViewItem();
							mlog.Focusable = false;
							string headMlog;
							if (isBreakByUser)
								headMlog = "Пользователь прервал сеанс связи";
							else
								headMlog = "Сеанс связи прерван";
							mlog.Header = headMlog;

							var converter = new BrushConverter();
							mlog.Foreground = (SolidColorBrush)converter.ConvertFromString("#FFDB4035");
							mlog.DefaultImageSrc = "/graphics/break16.png";
							if (isDPTransp)
								doTransAndLog(headMlog, false);
							try
							{
								if (mlog.Header.ToString().Replace(" ", "").Length > 0)
								{
									transpForm.LogList.Items.Add(mlog);
									transpForm.LogList.BringItemIntoView(mlog);
								}
							}
							catch (Exception xMsg)
							{
								if (App.DebugMode)
									App.DebugMsg("СОБЫТИЕ №1334:   " + xMsg.Message);
							}
						}
						bool strt = false;
						// Without the DLL the channel checks are skipped and twp keeps its
						// constructed values. With the DLL, a valid channel number and a
						// non-negative DP_GetWorkPrm result are needed.
						if (!this.UseTranspDLL || this.NumTranspKanal >= 0)
						{
							TRANSP_WORK_PRM twp = new TRANSP_WORK_PRM();
							int retcode = -1;
							if (UseTranspDLL)
								retcode = DP_GetWorkPrm(NumTranspKanal, ref twp);
							if (!UseTranspDLL || retcode >= 0)
							{
								int cerr = 0;
								if (twp.SostTerm == 0)
								{
									try
									{
										TranspDiag();
									}
									catch (Exception xMsg)
									{
										if (App.DebugMode)
											App.DebugMsg("СОБЫТИЕ №1335:   " + xMsg.Message);
									}
									if (!this.UseTranspDLL || this.NumTranspKanal >= 0)
									{
										if (UseTranspDLL)
											retcode = DP_StopTransp(NumTranspKanal, ref cerr);
										// If no break happened and more tasks remain, SRTask moves
										// to the next task. LastTLog is cleared so its first line
										// is not taken as a duplicate, and a blank separator entry
										// is added to the log before SendReceive starts it.
										if (!wasTranspBreak && SRTask < transpForm.TaskList.Items.Count)
										{
											SRTask++;
											LastTLog = "";

											var mlog = new RadTreeViewItem();
											mlog.Focusable = false;
											mlog.Header = "";
											try
											{
												transpForm.LogList.Items.Add(mlog);
												transpForm.LogList.BringItemIntoView(mlog);
											}
											catch
											{ }

											ManualSR = false;
											if (SendReceive(App.MailFolderPath) >= 0)
											{
												strt = false;
											}

										}
										else if (!this.UseTranspDLL || retcode >= 0 && retcode < 2)
											strt = true;
									}
								}
							}
						}
						// After a break, every task from the current one to the last is marked
						// with the break icon, since those tasks were not completed.
						if (wasTranspBreak)
							for (int evntask = SRTask; evntask <= transpForm.TaskList.Items.Count; evntask++)
								((RadTreeViewItem)transpForm.TaskList.Items.GetItemAt(evntask - 1)).DefaultImageSrc
									= "/graphics/break16.png";

						if (strt || wasTranspBreak)
							StopTransport(wasTranspBreak);
					}
					else if (transplog.Length > 1 && transplog.Substring(0, 1) == "#")
					{
						int inum = Int32.Parse(transplog.Substring(1, transplog.Length - 1));
						if (inum > 0)
							transpForm.ShowGauge("Доставка сообщений", inum);
					}
					else if (transplog.ToLower().IndexOf(transpForm.CmdReceive) >= 0 && transplog.Length > transpForm.CmdReceive.Length)
					{
						int inum = App.StrToInt(transplog.Substring(transpForm.CmdReceive.Length));
						if (inum > 0)
							transpForm.SetGaugeNeedle(inum);
					}
					// This chain is separate from the one above, so a line may match both. "<-" is
					// tested before plain "<" so its tail is not read as a number by the general
					// branch.
					if (transplog.Length > 2 && transplog.Substring(0, 2) == "<-")
					{
						int inum = App.StrToInt(transplog.Substring(2, transplog.Length - 2));
						if (inum > 0)
							transpForm.SetGaugeNeedle(inum);
					}
					else if (transplog.Length > 1 && transplog.Substring(0, 1) == "<"
						&& App.StrToInt(transplog.Substring(1, transplog.Length - 1)) > 0)
					{
						int inum = App.StrToInt(transplog.Substring(1, transplog.Length - 1));
						if (inum > 1)
							transpForm.SetGaugeReady(inum - 1);
						transpForm.SetGaugeNeedle(inum);
					}
					else if (transplog.Length > 2 && transplog.Substring(0, 2) == "<|")
					{
						int inum = Int32.Parse(transplog.Substring(2, transplog.Length - 2));
						if (inum > 0)
						{
							RadTreeViewItem stask = (RadTreeViewItem)this.transpForm.TaskList.Items.GetItemAt(SRTask - 1);
							transpForm.SetGaugeReady(inum);
						}
					}
					else if (transplog.Length > 2 && transplog.Substring(0, 2) == "- ")
					{
						RadTreeViewItem stask = (RadTreeViewItem)this.transpForm.TaskList.Items.GetItemAt(SRTask - 1);
						string tlog = transplog.Substring(2, transplog.Length - 2);
						// notip is the text without spaces and in lower case, so the later phrase
						// tests work regardless of spacing.
						string notip = tlog.Replace(" ", "").ToLower();
						
						// Messages about the end of message receipt or about a user interruption
						// are cleared, since the bulk task window reports those.
						if (tlog.ToLower().IndexOf("завершения приема сообщения") >= 0
							|| tlog.ToLower().IndexOf("завершения получения сообщения") >= 0
							|| tlog.ToLower().IndexOf("рервано пользователем") >= 0
							)
						{
							tlog = ""; // Остальную информацию выдает окно массовой задачи
							notip = "";
						}

						// Timeouts and lines mentioning readiness or reading are not treated as
						// errors.
						if (notip.Length > 0 && notip.IndexOf("(timeout)") < 0
							&& notip.IndexOf("готовности") < 0 && notip.IndexOf("чтения") < 0
							)
						{
							// A password-related error drops the cached password of the mailbox
							// named by the current task's header, so the next attempt does not
							// reuse it.
							if (tlog.ToLower().IndexOf("пароль") >= 0)
								App.RemoveMailBoxPasswordFromBuffer(stask.Header.ToString());
							// Too many attempts or a connection error sets NoConnection for
							// TranspDiag and clears tlog, so no dialog or log entry is added here.
							if (tlog.ToLower().IndexOf("превышено число попыток") >= 0
								|| notip.ToLower().IndexOf("ошибкаустановлениясоединения") >= 0
								)
							{
								NoConnection = true;
								isBreakByUser = false;
								tlog = "";
							}
							if (tlog.Length > 0 && tlog.ToLower().IndexOf("ошибка выполнения команды") < 0
								&& App.ShowInfoBox && tlog.IndexOf("не получен нужный отклик") < 0
								)
							{
								tlog = App.TranspErr(tlog);
								// Authentication errors are still counted and logged but get no
								// pop-up dialog.
								if (tlog.IndexOf("шибка аутентификации на") < 0)
									App.InformDialogue(stask.Header.ToString() + " - ошибка доставки", tlog, 60);
								wasTrErr = true;
								wasTrErrs = true;

								((RadTreeViewItem)transpForm.TaskList.Items.GetItemAt(SRTask - 1)).DefaultImageSrc = "/graphics/break16.png";
								var mlog = new RadTreeViewItem();
								mlog.Focusable = false;
								mlog.Header = tlog;
								mlog.DefaultImageSrc = "/graphics/break16.png";
								if (isDPTransp)
									doTransAndLog(tlog, false);

								var converter = new BrushConverter();
								mlog.Foreground = (SolidColorBrush)converter.ConvertFromString("#FFDB4035");
								try
								{
									if (mlog.Header.ToString().Replace(" ", "").Length > 0)
									{
										transpForm.LogList.Items.Add(mlog);
										transpForm.LogList.BringItemIntoView(mlog);
									}
								}
								catch (Exception xMsg)
								{
									if (App.DebugMode)
										App.DebugMsg("СОБЫТИЕ №365:   " + xMsg.Message);
								}
							}
						}
					}
					else if (
						transplog.IndexOf("канал закрыт", 0) < 0
						)
					{
						var mlog = new RadTreeViewItem();
						mlog.Focusable = false;
						mlog.DefaultImageSrc = "/graphics/ok16.png";
						if (transplog.ToLower() == "end_seans")
							transplog = "Конец сеанса связи.";
						TRANSP_LOG += System.Environment.NewLine + transplog;
						if (isDPTransp)
							doTransAndLog(transplog, false);
						mlog.Header = transplog;
						try
						{
							if (mlog.Header.ToString().Replace(" ", "").Length > 0)
							{
								transpForm.LogList.Items.Add(mlog);
							}
						}
						catch (Exception xMsg)
						{
							if (App.DebugMode)
								App.DebugMsg("СОБЫТИЕ №1336:   " + xMsg.Message);
						}
					}
				}
			}
			catch
			{ }
		}

		// Оценка состояния трансфера
		private void TranspDiag()
		{
			try
			{
				if (!wasTranspBroken)
				{
					// Diagnosis runs only when a connection failure is already known or the log
					// has text other than spaces and line breaks.
					if (NoConnection
					|| (TRANSP_LOG.Replace(" ", "").Replace(System.Environment.NewLine, "").Length > 0)
					)
					{
						// No connection is assumed when the log mentions a POP3 or SMTP channel
						// but shows none of the readiness, identification or establishment
						// markers. It is also assumed when an access error appears without any
						// POP3 or SMTP mention.
						if (!NoConnection && TRANSP_LOG.Length > 0 && TRANSP_LOG.ToLower().IndexOf("канал") >= 0
							&& (TRANSP_LOG.ToLower().IndexOf("pop3") >= 0 || TRANSP_LOG.ToLower().IndexOf("smtp") >= 0)
							&& (TRANSP_LOG.ToLower().IndexOf("сервер перешёл в состояние готовности") < 0
							&& TRANSP_LOG.ToLower().IndexOf("идентифицирован") < 0
							&& (TRANSP_LOG.ToLower().IndexOf("станавливаем") < 0
							||
							(TRANSP_LOG.ToLower().IndexOf("установлен") < 0 && TRANSP_LOG.ToLower().IndexOf("р готов к") < 0
							&& TRANSP_LOG.ToLower().IndexOf("л в состояние готов") < 0 && TRANSP_LOG.ToLower().IndexOf("идентифицирован") < 0
							&& TRANSP_LOG.ToLower().IndexOf("инициализирован") < 0))) ||
							((TRANSP_LOG.ToLower().IndexOf("шибка доступа") >= 0
							) && TRANSP_LOG.ToLower().IndexOf("pop3") < 0 && TRANSP_LOG.ToLower().IndexOf("smtp") < 0)
							)
						{
							NoConnection = true;
						}
						// Also no connection: a POP3 channel was created but no server-side reply
						// appears, or one was reset. Or SMTP was being set up with mail to send
						// but the server never reported ready.
						if ((TRANSP_LOG.ToLower().IndexOf("создан pop3 канал") >= 0
							&& (TRANSP_LOG.ToLower().IndexOf("на сервере") < 0 || TRANSP_LOG.ToLower().IndexOf("сброшен") >= 0))
						|| (TRANSP_LOG.ToLower().IndexOf("устанавливаем smtp") >= 0
							&& TRANSP_LOG.ToLower().IndexOf("надо отправить") >= 0 && TRANSP_LOG.ToLower().IndexOf("сервер готов") < 0))
						{
							NoConnection = true;
						}

						// Outcomes in order of priority: no connection, no connection address, no
						// dial tone, earlier errors in this run, success. Only the no-address and
						// no-dial-tone cases set wasTranspBroken, which blocks later diagnoses.
						if (NoConnection)
						{
							wasTrErrs = true;
							wasTrErr = true;
							isBreakByUser = false;
							DiagState("transp", 2, "Проблемы в последнем сеансе связи");
						}
						else if (TRANSP_LOG.Length > 0 && TRANSP_LOG.ToLower().IndexOf("ет адреса соединения") >= 0)
						{
							wasTranspBroken = true;
							DiagState("transp", 2, "Нет адреса соединения с сервером. Проверьте транспортные параметры почтового ящика " + srMailBox);
						}
						else if (TRANSP_LOG.Length > 0 && TRANSP_LOG.ToLower().IndexOf("no dial tone") >= 0)
						{
							wasTranspBroken = true;
							DiagState("transp", 2, "Нет гудка в линии. Проверьте транспортные параметры подключения по модему для почтового ящика " + srMailBox);
						}
						else if (wasTrErrs)
							DiagState("transp", 2, "Сеанс связи завершился с ошибками " + App.DateTimeToStr(System.DateTime.Now));
						else
							DiagState("transp", 1, "Последний сеанс связи был " + App.DateTimeToStr(System.DateTime.Now));
					}
				}
			}
			catch (Exception xMsg)
			{
				if (App.DebugMode)
					App.DebugMsg("СОБЫТИЕ №1337:   " + xMsg.Message);
			}
			NoConnection = false;
			TRANSP_MB = "";
			TRANSP_LOG = "";
		}

		/// <summary>
		/// Uses the current mailbox App.myMailBoxName.
		/// </summary>
		public void UpdateCryptoEnabled()
		{
			UpdateCryptoEnabled(App.myMailBoxName);
		}
	}
}
