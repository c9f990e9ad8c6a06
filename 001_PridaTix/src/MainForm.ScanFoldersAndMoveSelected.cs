/*
 * Covers several MainForm tasks: automatic mailing of files left in watched folders, deleting an
 * address-book group, rebuilding the group tree from directories, exporting a contact's
 * certificate, moving, copying or deleting selected messages, and opening message files. A scan
 * reads the scan-folders XML and, for each eligible file, writes one outgoing message into the
 * sender's outbox through NewMail.CreateEmail, then sends it at once or queues it. A message move
 * goes from the public MoveSelectedMessages through the private _MoveSelectedMessages overloads
 * down to App.MoveMailMessages, then reloads and reselects the list. These paths share form state
 * such as myListView, myMailObj, xmlFolderName, CopyMail and Connecting, and most failures are
 * only logged when App.DebugMode is on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.IO;
using System.Timers;
using System.Windows.Controls.Primitives;
using System.Web;
using System.Xml.Linq;
using Microsoft.Win32;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using Telerik.Windows.Controls; 
using System.Security;
using System.Windows.Threading;
using DP_Contacts;

namespace PridaTix
{
	public partial class MainForm : Window
	{
		/// <summary>
		/// Each ScanFolder element runs in its own try block, so a bad entry is logged and the rest
		/// are still processed. Nothing happens when scanning is off or the settings file is
		/// absent.
		/// </summary>
		public void DoScanFoldersForSendFiles()
		{
			if (!App.ScanFoldersActive || !App.SafeFileExists(App.ScanFoldersFile))
			{
				return;
			}
			try
			{
				foreach (System.Xml.Linq.XElement xe in System.Xml.Linq.XDocument.Load(App.ScanFoldersFile).Elements("ScanFolders").Elements("ScanFolder").Select(c => c))
				{
					try
					{
						// These are the defaults for optional elements. A missing element makes
						// .Value throw, the catch below logs it, and the default stays.
						string Path = "";
						bool enable = true;
						string To_Address = "";
						string From_Address = App.myMailBoxName;
						string Subject = App.AutoSendFile_Subject;
						string Message = App.AutoSendFile_Message;
						string Attributes = App.AutoSendFile_Attributes;
						try
						{
							// Enabled is compared without case to "true". If the element is
							// missing, enable stays true and the entry is processed.
							enable = xe.Element("Enabled").Value.ToLower() == "true";
						}
						catch (Exception ex)
						{
							if (App.DebugMode)
							{
								App.DebugMsg("СОБЫТИЕ №1285:   " + ex.Message);
							}
						}
						if (!enable) { continue; }
						try
						{
							Path = xe.Element("Path").Value;
							// An inaccessible path skips the entry. An empty path passes here but
							// fails the Directory.Exists test further down.
							if (Path.Length > 0 && !App.CheckPathAccess(Path)) { continue; }
						}
						catch (Exception ex)
						{
							if (App.DebugMode)
							{
								App.DebugMsg("СОБЫТИЕ №1286:   " + ex.Message);
							}
						}
						try
						{
							To_Address = xe.Element("To_Address").Value;
						}
						catch (Exception ex)
						{
							if (App.DebugMode)
							{
								App.DebugMsg("СОБЫТИЕ №1287:   " + ex.Message);
							}
						}
						try
						{
							From_Address = xe.Element("From_Address").Value;
						}
						catch (Exception ex)
						{
							if (App.DebugMode)
							{
								App.DebugMsg("СОБЫТИЕ №1288:   " + ex.Message);
							}
						}
						try
						{
							Subject = xe.Element("Subject").Value;
						}
						catch (Exception ex)
						{
							if (App.DebugMode)
							{
								App.DebugMsg("СОБЫТИЕ №1289:   " + ex.Message);
							}
						}
						try
						{
							Message = xe.Element("Message").Value;
						}
						catch (Exception ex)
						{
							if (App.DebugMode)
							{
								App.DebugMsg("СОБЫТИЕ №1290:   " + ex.Message);
							}
						}
						try
						{
							Attributes = xe.Element("Attributes").Value;
						}
						catch (Exception ex)
						{
							if (App.DebugMode)
							{
								App.DebugMsg("СОБЫТИЕ №1291:   " + ex.Message);
							}
						}
						// Both addresses are required. An explicit empty From_Address element
						// replaces the App.myMailBoxName default, so such an entry is skipped.
						if (To_Address.Length == 0 || From_Address.Length == 0) { continue; }
						// Recipients are parsed into addresses and joined again, then angle
						// brackets and spaces are removed from the result.
						To_Address = App.StringsToString(App.StrToEmails(To_Address)).Replace(">", "").Replace("<", "").Replace(" ", "");
						// From_Address names the mailbox folder under App.MailFolderPath, where
						// mailbox.xml is read from.
						string MailBoxPath = App.AddSlashPath(App.MailFolderPath + From_Address);
						if (To_Address.Replace(" ", "").Length > 0
						    && Path.Length > 0 && Directory.Exists(Path)
						    && MailBoxPath.Length > 0 && Directory.Exists(MailBoxPath)
						   )
						{
							string[] files = Directory.GetFiles(Path);
							if (files.Count() == 0) { continue; }
							// The outbox folder and its files subfolder are created on demand. If
							// either still does not exist, the entry is skipped. An exception from
							// CreateDirectory reaches the per-entry catch.
							string OutFolderPath = App.getMailFolderPath("outbox", From_Address);
							if (!Directory.Exists(OutFolderPath)) { Directory.CreateDirectory(OutFolderPath); }
							if (!Directory.Exists(OutFolderPath)) { continue; }
							// messages.xml in the outbox is the list each new message is
							// registered in. The message files themselves go into the files
							// subfolder.
							string MailList = OutFolderPath + "messages.xml";
							OutFolderPath += "files\\";
							if (!Directory.Exists(OutFolderPath)) { Directory.CreateDirectory(OutFolderPath); }
							if (!Directory.Exists(OutFolderPath)) { continue; }
							string fPref = "M_tdm";
							string MailServerList = MailBoxPath + "mailbox.xml";
							string FromName = "";
							string FromEmail = "";
							if (App.SafeFileExists(MailServerList))
							{
								// When there are several global elements, the last one wins. A
								// missing child element throws and drops the whole entry through
								// the per-entry catch.
								foreach (System.Xml.Linq.XElement xef in System.Xml.Linq.XDocument.Load(MailServerList).Elements("mailbox").Elements("global").Select(c => c))
								{
							  		FromName      = xef.Element("FromName").Value;
							  		FromEmail      = xef.Element("FromEmail").Value;
							  		string FromOrg       = xef.Element("FromOrg").Value;
							  		string ReplyName     = xef.Element("ReplyName").Value;
							  		string ReplyEmail     = xef.Element("ReplyEmail").Value;
								}
							}
							// A sender address from mailbox.xml is mandatory. An absent
							// mailbox.xml leaves it empty, so the entry is skipped.
							if (FromEmail.Length == 0) { continue; }
							// Attributes holds five one-character flags: sign, encrypt, request
							// receipt, high importance and Download, in that order. Only "1" turns
							// a flag on. A string shorter than five, such as "11", becomes
							// "11100": sign, encrypt and receipt on, normal importance, Download
							// off.
							if (Attributes.Length < 5) { Attributes = "11100"; }
							bool sign = true;
							try { sign = Attributes.Substring(0, 1) == "1"; } catch (Exception ex) { if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №1292:   " + ex.Message); } }
							bool encr = true;
							try { encr = Attributes.Substring(1, 1) == "1"; } catch (Exception ex) { if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №1293:   " + ex.Message); } }
							bool receiptRequest = true;
							try { receiptRequest = Attributes.Substring(2, 1) == "1"; } catch (Exception ex) { if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №1294:   " + ex.Message); } }
							string Importance = "Normal";
							try { if (Attributes.Substring(3, 1) == "1") { Importance = "High"; } } catch { Importance = "Normal"; }
							bool Download = true;
							try { Download = Attributes.Substring(4, 1) == "1"; } catch (Exception ex) { if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №1295:   " + ex.Message); } }
							List<string> attachments = new List<string>();
							string xSubject = Subject;
							// Only the top level of Path is read. A file is attached only if it
							// still exists, is not empty, is not read-only and is not locked, so a
							// file still being written waits for a later scan.
							foreach (string filex in files)
							{
								try
								{
									if (!App.SafeFileExists(filex))
									{
										continue;
									}
									FileInfo inf = new FileInfo(filex);
									if (inf.Length <= 0 || inf.IsReadOnly || App.IsFileLocked(inf))
									{
										continue;
									}
									attachments.Add(filex);
								}
								catch (Exception ex)
								{
									if (App.DebugMode)
									{
										App.DebugMsg("СОБЫТИЕ №1297:   " + ex.Message);
									}
								}
							}
							if (attachments.Count == 0) { continue; }
							string ReqToName = "none";
							string ReqToEmail = "";
							string IsDelivery = "false";
							// The sender's signature, stripped of HTML and preceded by three line
							// breaks, is appended to every message body.
							string plainTextBody = App.StripHTML(App.getSignature(FromEmail));
							string htmlTextBody = "\r\n " +  "\r\n " +  "\r\n " + plainTextBody;
							int kp = 0;
							// Each eligible file gets its own message. The subject and message
							// templates have the file-name, date-time and date tags replaced per
							// file. The same text is passed in both body positions, and each
							// message gets a fresh numbered file name with the "M_tdm" prefix
							// inside the files folder.
							foreach (string tAttachment in attachments)
							{
								string fName = App.ExtractFileName(tAttachment);
								string xSubject2 = xSubject.Replace(App.tag_AutoSendFile, fName)
									.Replace(App.tag_DateTime, App.DateTimeToStr(DateTime.Now))
									.Replace(App.tag_Date, App.DateToStr(DateTime.Now));
								string xMessage = Message.Replace(App.tag_AutoSendFile, fName)
									.Replace(App.tag_DateTime, App.DateTimeToStr(DateTime.Now))
									.Replace(App.tag_Date, App.DateToStr(DateTime.Now)) + htmlTextBody;
								string MailFileName = OutFolderPath + App.SetNumExt(OutFolderPath, fPref);
								if (NewMail.CreateEmail(MailFileName, MailList, App.NewMailEncoding,
								                        xSubject2, xMessage, xMessage, "", new List<string> { tAttachment }, new List<string>(), FromName, FromEmail, "",
								                        "", "", To_Address, "",  "",
								                        ReqToName, ReqToEmail, Importance, IsDelivery, sign, encr, receiptRequest
								                       ))
								{
									// Only after CreateEmail succeeds is the source file handed to
									// App.WaitForDeleteFile. A file whose message failed is left
									// in place for the next scan.
									kp++;
									App.WaitForDeleteFile(tAttachment);
								}
							}
							// When at least one message was created, unread counts are refreshed
							// and the outbox of FromEmail is flagged for a list update. Sending
							// starts now, or the mailbox is queued in RepeatTransportSendMB while
							// a connection is in progress.
							if (kp > 0)
							{
								ShowUnreads(From_Address);
								App.MailBoxUpdation = FromEmail;
								App.UpdateCurrentMailList = "outbox";
								if (Connecting)
								{
									RepeatTransportSendMB.Add(FromEmail);
								}
								else
								{
									ManualSR = false;
									SendReceive("", FromEmail, "send");
								}
							}
						}
					}
					catch (Exception ex)
					{
						if (App.DebugMode)
						{
							App.DebugMsg("СОБЫТИЕ №1298:   " + ex.Message);
						}
					}
				}
			}
			catch (Exception ex)
			{
				if (App.DebugMode)
				{
					App.DebugMsg("СОБЫТИЕ №1299:   " + ex.Message);
				}
			}
		}
		/// <summary>
		/// Deletes a contact group folder. When the click comes from a RadMenuItem, the
		/// right-clicked ContextItem2 is used instead of the tree selection. An empty folder is
		/// deleted after one confirmation. A non-empty folder needs a second dialog that decides
		/// whether its contents are discarded or copied up first.
		/// </summary>
		void mDeleteContactGroup_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				string title = "Удаление группы";
				// This stops when the tree is empty, or when nothing is selected and the click
				// does not come from the context menu, where ContextItem2 stands in.
				if (MyAddressBookGroups.Items.Count == 0 || (MyAddressBookGroups.SelectedItems.Count == 0 && !(sender is RadMenuItem)))
				{
					App.InformDialogue(title, "В начале выберите группу контактов для удаления!");
					return;
				}
				RadTreeViewItem xl = (RadTreeViewItem)MyAddressBookGroups.SelectedItem;
				if (sender is RadMenuItem && ContextItem2 != null)
				{
					xl = ContextItem2;
				}
				
				string dHeader = xl.Header.ToString();
				string dFolder = xl.Tag.ToString();
				// Tag holds the group's folder path and Header its display name. An empty name
				// ends without a dialog.
				if (dHeader.Length == 0) { return; }
				// canTopInfo is switched off for the duration of each modal dialog and switched
				// back on afterwards.
				App.canTopInfo = false;
				dlgConfirm dlg = new dlgConfirm();
				dlg.Title = title;
				dlg.dlgImage.Source = new BitmapImage(new Uri("/Images/PridaTix/vcard_delete128.png", UriKind.Relative));
				dlg.Message.Text = "Вы действительно хотите удалить погруппу контактов «" + dHeader + "» из адресной книги?";
				App.PlaySound("dialogue");
				bool? dlgResult = dlg.ShowDialog();
				App.canTopInfo = true;
				try { dlg.Close(); } catch (Exception ex) { if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №1300:   " + ex.Message); } }
				if (dlgResult == true)
				{
					// A folder with no subfolders and no files is removed after the first
					// confirmation alone.
					if (Directory.GetDirectories(dFolder).Count() == 0 && Directory.GetFiles(dFolder).Count() == 0)
					{
						// The address book is closed before its folder is touched and reopened
						// after. isInitedAllContacts is cleared so InitAllContacts rebuilds the
						// full contact list.
						CloseAddressBook();
						App.EmptyFolder(dFolder, true);
						try { if (Directory.Exists(dFolder)) { Directory.Delete(dFolder); } } catch (Exception ex) { if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №1301:   " + ex.Message); } }
						OpenAddressBook();
						isInitedAllContacts = false;
						InitAllContacts();
						return;
					}
					dlgAttachOpen dlg2 = new dlgAttachOpen();
					dlg2.InternalView.Visibility = System.Windows.Visibility.Collapsed;
					dlg2.Tag = "";
					dlg2.Title = title;
					dlg2.Message.Text = "Группа «" + dHeader + "» будет удалена из адресной книги.\nЧто сделать с входящими в неё контактами?";
					dlg2.btnOpenCaption.Text = "Оставить";
					dlg2.btnSaveCaption.Text = "Удалить";
					dlg2.btnPrint.Visibility = System.Windows.Visibility.Hidden;
					dlg2.btnPrint.IsHitTestVisible = false;
					dlg2.AttImage.Source = new BitmapImage(new Uri("/Images/PridaTix/vcard_delete128.png", UriKind.Relative));
					bool move = false;
					App.PlaySound("dialogue");
					App.canTopInfo = false;
					// The dialog reports its choice through Tag. "save" sets move to true, which
					// means the contents are deleted with the folder. Any other accepted choice
					// copies them up first. Cancelling returns with nothing deleted.
					dlgResult = dlg2.ShowDialog();
					if (dlgResult == true)
					{
						App.canTopInfo = true;
						string itmRep = dlg2.Tag.ToString();
						if (itmRep == "save")
						{
							move = true;
						}
						try { dlg2.Close(); } catch (Exception ex) { if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №1302:   " + ex.Message); } }
					}
					else
					{
						App.canTopInfo = true;
						try { dlg2.Close(); } catch (Exception ex) { if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №1303:   " + ex.Message); } }
						return;
					}
					if (!move)
					{
						// Contents are copied to the parent group's folder, or to the address book
						// root held in MyAddressBook.Tag for a top-level group. If that target is
						// missing, nothing is deleted.
						string xAddress = MyAddressBook.Tag.ToString();
						if (xl.ParentItem != null)
						{
							xAddress = xl.ParentItem.Tag.ToString();
						}
						if (!Directory.Exists(xAddress)) { return; }
						App.CopyFolder(dFolder, xAddress);
					}
					CloseAddressBook();
					App.EmptyFolder(dFolder, true);
					try { if (Directory.Exists(dFolder)) { Directory.Delete(dFolder); } } catch (Exception ex) { if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №1304:   " + ex.Message); } }
					OpenAddressBook();
					isInitedAllContacts = false;
					InitAllContacts();
				}
			}
			catch (Exception ex)
			{
				if (App.DebugMode)
				{
					App.DebugMsg("СОБЫТИЕ №1305:   " + ex.Message);
				}
			}
		}
		/// <summary>
		/// Builds the group tree depth-first from directories. A null rootItem starts at
		/// App.AddressBookPath, clears the tree and resets GroupTime. Each subdirectory becomes an
		/// item whose Header is the folder name and whose Tag is the path with a trailing slash,
		/// and the method then recurses into it. Nested calls set grRoot to false, and the
		/// top-level call sets it back to true once the whole tree is built.
		/// </summary>
		void FillGroupsTree(RadTreeViewItem rootItem, string rootPath)
		{
			string uItem = rootPath;
			if (rootItem == null) { uItem = App.AddressBookPath; }
			if (rootItem == null)
			{
				grRoot = true;
				GroupTime = 0;
				try { MyAddressBookGroups.Items.Clear(); } catch (Exception ex) { if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №1306:   " + ex.Message); } }
				try { MyAddressBookGroups.Refresh(); } catch (Exception ex) { if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №1307:   " + ex.Message); } }
			}
			else
			{
				grRoot = false;
			}
			try
			{
				if (uItem.Length > 0 && Directory.Exists(uItem))
				{
					// One try block covers the whole loop, so an exception in one subtree also
					// skips the remaining siblings at that level.
					string[] subdirs = Directory.GetDirectories(uItem);
					if (subdirs.Count() > 0)
					{
						foreach (string tdir in subdirs)
						{
							RadTreeViewItem groupItem = new RadTreeViewItem();
							groupItem.Focusable = false;
							groupItem.Header = App.ExtractFileName(tdir);
							groupItem.Tag = App.AddSlashPath(tdir);
							groupItem.IsExpanded = false;
							groupItem.DefaultImageSrc = "/Images/PridaTix/vcard_group.png";
							groupItem.Selected += new EventHandler<Telerik.Windows.RadRoutedEventArgs>(abook_group_Selected);
							groupItem.PreviewMouseDown += new MouseButtonEventHandler(abook_group_PreviewMouseDown);
							if (rootItem == null)
							{
								MyAddressBookGroups.Items.Add(groupItem);
							}
							else
							{
								rootItem.Items.Add(groupItem);
							}
							FillGroupsTree(groupItem, tdir);
						}
					}
				}
			}
			catch (Exception ex)
			{
				if (App.DebugMode)
				{
					App.DebugMsg("СОБЫТИЕ №1308:   " + ex.Message);
				}
			}
			if (rootItem == null)
			{
				grRoot = true;
				MyAddressBookGroups.Refresh();
			}
		}
		/// <summary>
		/// Works only once crypto is initialised and the contact has a certificate number. If
		/// exporting that certificate fails, the stored number is cleared and saved back to the
		/// contact, so the contact no longer points at that certificate. Exceptions are swallowed.
		/// </summary>
		void ExportCert(Contact contact, string SavePath)
		{
			if (contact == null) { return; }
			bool cRes = false;
			try
			{
				if (App.mainform.CryptoInited)
				{
					ContactInfo ksContact = new ContactInfo(contact);
					string certNum = ksContact.CertID.Number;
					if (certNum.Length > 0)
					{
						if (factor.ExportCert(certNum, SavePath))
						{
							cRes = true;
						}
						else
						{
							ksContact.CertID.Number = "";
							ksContact.SaveToSource();
							contact.CommitChanges();
						}
					}
				}
			}
			catch { cRes = false; }
			try
			{
			}
			catch (Exception ex)
			{
				if (App.DebugMode)
				{
					App.DebugMsg("СОБЫТИЕ №1309:   " + ex.Message);
				}
			}
		}

		/// <summary>
		/// For the main list (_objListView null), the action runs only while mDelete is enabled. -1
		/// is passed as curIndex.
		/// </summary>
		void MoveSelectedMessages(string OutFolder, string toMailBoxName, MailDragDropManager _objListView = null, bool fromSpam = false)
		{
			if (_objListView == null && !(this.mDelete.IsEnabled)) { return; }
			try
			{
				_MoveSelectedMessages(OutFolder, -1, toMailBoxName, _objListView, fromSpam);
			}
			catch (Exception ex)
			{
				if (App.DebugMode)
				{
					App.DebugMsg("СОБЫТИЕ №1313:   " + ex.Message);
				}
			}
		}
		/// <summary>
		/// Moves the main list's selection into the user's own mailbox.
		/// </summary>
		int _MoveSelectedMessages(string OutFolder, int curIndex)
		{
			return _MoveSelectedMessages(OutFolder, curIndex, App.myMailBoxName);
		}
		/// <summary>
		/// Returns 1 when nothing is selected. Otherwise it resolves the selection to indexes in
		/// the list's collection view.
		/// </summary>
		int _MoveSelectedMessages(string OutFolder, int curIndex, string toMailBoxName, MailDragDropManager _objListView = null, bool fromSpam = false)
		{
			bool CurMgr = (_objListView == null);
			MailDragDropManager xmgr = (_objListView == null ? this.myListView : _objListView);
			if (xmgr.SelectedItems.Count < 1) { return 1; }
			return _MoveSelectedMessages(OutFolder, this.SelectedItemIndexes(true, _objListView), curIndex, toMailBoxName, _objListView, fromSpam);
		}
		/// <summary>
		/// Return codes: 0 means done, or no indexes to process. 1 means no selection, 2 means
		/// deleting is disabled in the main list, 4 means an exception during the move, and 5 means
		/// nothing was eligible, the move was incomplete, or reselecting failed.
		/// </summary>
		int _MoveSelectedMessages(string OutFolder, List<int> Indexes, int curIndex, string toMailBoxName, MailDragDropManager _objListView = null, bool fromSpam = false)
		{
			bool CurMgr = (_objListView == null);
			MailDragDropManager xmgr = (_objListView == null ? this.myListView : _objListView);
			try
			{
				this.LastPreviewEmail = null;
				if (xmgr.SelectedItems.Count < 1) { return 1; }
				// With LockDeleteMsgs on, the main list refuses to move messages from the deleted
				// folder into deleted. For other lists the same rule is applied per message below.
				if (App.LockDeleteMsgs && CurMgr && xmlFolderName.ToLower() == "deleted" && OutFolder.ToLower() == "deleted") { return 0; }
				if (CurMgr)
				{
					if (!this.mDeleteIsEnabled) { return 2; }
				}
				// The read timer is stopped and its counter reset before the list contents change.
				this.ReadTime = 0;
				this.ReadTimer.Stop();
				string strPrm = "перемещение";
				if (CopyMail) { strPrm = "копирование"; }
				// The operation counts as a deletion for the progress text only for another list,
				// or when the main list is already showing the deleted folder of the user's own
				// mailbox. For example, inbox to deleted in the main list is still labelled as a
				// move.
				if (OutFolder.ToLower() == "deleted")
				{
					if (!CurMgr || (xmlFolderName.ToLower() == OutFolder.ToLower() && (toMailBoxName.ToLower() == "" || toMailBoxName.ToLower() == App.myMailBoxName.ToLower())))
					{
						strPrm = "удаление";
					}
				}
				App.Inform("Подождите...", "Выполняется " + strPrm + " писем...");
				if (Indexes.Count == 0)
				{
					App.InformHide();
					return 0;
				}
				int jOpErr = 0;
				string toFolder = "";
				// An empty toMailBoxName leaves toFolder empty for App.MoveMailMessages.
				if (toMailBoxName.Length > 0)
				{
					toFolder = App.getMailFolderPath(OutFolder, toMailBoxName);
				}
				bool multi = false;
				List<Mail> SelecMail = new List<Mail>();
				ListCollectionView colView = (ListCollectionView)System.Windows.Data.CollectionViewSource.GetDefaultView(xmgr.ItemsSource);
				foreach (int xidx in Indexes)
				{
					try
					{
						Mail myobj = (Mail)colView.GetItemAt(xidx);
						// In spam mode, a message outside junk is not moved. Only its sender is
						// removed from the anti-spam list.
						if (fromSpam && myobj.Folder.ToLower() != "junk")
						{
							App.RemoveFromAntiSpam(myobj.From);
							continue;
						}
						if (App.LockDeleteMsgs)
						{
							if (!CurMgr && myobj.Folder.ToLower() == "deleted" && OutFolder.ToLower() == "deleted") { continue; }
						}
						SelecMail.Add(myobj);
						// Moving from junk to inbox removes the sender from the anti-spam list,
						// and moving into junk adds the sender. The source folder is the list's
						// folder for the main list and the message's own folder otherwise.
						if ((CurMgr ? xmlFolderName : myobj.Folder).ToLower() == "junk" && OutFolder.ToLower() == "inbox")
						{
							App.RemoveFromAntiSpam(myobj.From);
						}
						else if (OutFolder.ToLower() == "junk")
						{
							if (!App.AddToAntiSpam(myobj.From)) { continue; }
						}
						// Menu items of the main list are disabled once, when the first message is
						// accepted.
						if (!multi)
						{
							try { if (CurMgr) { setMenuEnabled(false); } multi = true; } catch (Exception ex) { if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №1314:   " + ex.Message); } }
						}
					}
					catch
					{
						// Any failure while gathering messages sets jOpErr, and a nonzero jOpErr
						// skips App.MoveMailMessages entirely.
						jOpErr = LEN_NOM_PORT;
					}
				}
				if (SelecMail.Count == 0)
				{
					App.InformHide();
					return 5;
				}
				if (jOpErr == 0)
				{
					try
					{
						// The delete-source flag is the inverse of CopyMail, so copy mode keeps
						// the originals.
						jOpErr = App.MoveMailMessages(SelecMail, OutFolder, !(this.CopyMail), toMailBoxName, toFolder, CurMgr);
					}
					catch
					{
						jOpErr = KOL_SCENA_STR;
					}
				}
				if (jOpErr > 0)
				{
					try
					{
						App.InformHide();
						// The warning capitalises the first letter of the operation name and
						// appends the error code after "2-".
						App.WarningInform(strPrm.Substring(0, 1).ToUpper() + strPrm.Substring(1) + " письма было выполнено не полностью (ошибка №2-" + jOpErr.ToString() + ") !");
						return 5;
					}
					catch (Exception ex) { if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №1315:   " + ex.Message); } }
				}
				App.InformHide();
				// The current selection index is kept so the reloaded list can reposition. The
				// main list is reloaded only after a real move, because a copy leaves its contents
				// unchanged.
				int iShow = 0;
				try
				{
					iShow = xmgr.SelectedIndex;
					if (iShow >= 0)
					{
						LastViewEmail = myMailObj;
					}
					else
					{
						iShow = 0;
					}
				}
				catch (Exception ex) { if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №1316:   " + ex.Message); } }
				if (CurMgr && !(this.CopyMail))
				{
					LoadMailList(XMLFolderName, iShow, false);
				}
			}
			catch
			{
				App.InformHide();
				return 4;
			}
			// After the move, the selected item, or else the first item, becomes myMailObj and
			// gets focus when the window is active. The main list then starts its preview. An
			// emptied main list disables the menus.
			try
			{
				if (CurMgr)
				{
					QuickMailPreview();
				}
				int aIdx = -1;
				if (xmgr.SelectedItems.Count > 0)
				{
					aIdx = xmgr.SelectedIndex;
				}
				if (aIdx < 0)
				{
					if (xmgr.Items.Count > 0)
					{
						aIdx = 0;
					}
				}
				if (aIdx >= 0)
				{
					ListViewItem _listViewItem = xmgr.ItemContainerGenerator.ContainerFromItem(xmgr.Items.GetItemAt(aIdx)) as ListViewItem;
					newMailObj = (Mail)(_listViewItem.Content);
					if (myMailObj != newMailObj)
					{
						this.UnreadsMarkingNow = false;
						myMailObj = newMailObj;
						if (this.IsActive)
						{
							xmgr.Focus();
							_listViewItem.Focus();
							try { System.Windows.Input.FocusManager.SetFocusedElement(this, _listViewItem); } catch (Exception ex) { if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №1317:   " + ex.Message); } }
						}
						if (CurMgr)
						{
							PreviewStart();
						}
					}
				}
				else if (CurMgr && xmgr.Items.Count == 0)
				{
					this.setMenuEnabled(false);
				}
			}
			catch
			{
				App.InformHide();
				return 5;
			}
			ShowUnreads("");
			App.InformHide();
			return 0;
		}
		/// <summary>
		/// Wraps the move for the default mailbox, then returns keyboard focus to the container of
		/// whatever item is now selected. Errors from this refocusing are ignored.
		/// </summary>
		public void MoveSelectedMessages(string OutFolder, MailDragDropManager _objListView = null, bool fromSpam = false)
		{
			MailDragDropManager xmgr = (_objListView == null ? this.myListView : _objListView);
			MoveSelectedMessages(OutFolder, "", _objListView, fromSpam);
			try
			{
				if (xmgr.SelectedIndex < 0) { return; }
				object xdx = xmgr.Items.GetItemAt(xmgr.SelectedIndex);
				if (xdx == null) { return; }
				DependencyObject xObj = xmgr.ItemContainerGenerator.ContainerFromItem(xdx);
				if (xObj == null) { return; }
				if (this.IsActive)
				{
					ListViewItem _listViewItem = xObj as ListViewItem;
					System.Windows.Input.FocusManager.SetFocusedElement(this, _listViewItem);
				}
			}
			catch
			{
				
			}
		}
		/// <summary>
		/// FileIsMime returns 1 for a message file. 2 reports that the file is not a message, and 0
		/// reports that it is missing.
		/// </summary>
		public void OpenEmailFile(string EmailFile, string msgTitle)
		{
			try
			{
				if (EmailFile.Length > 0 && App.SafeFileExists(EmailFile))
				{
					int cMim = App.FileIsMime(EmailFile);
					if (cMim != 1)
					{
						App.InformHide();
						if (cMim == 2)
						{
							App.WarningDialogue("Файл \"" + App.ExtractFileName(EmailFile) + "\" не является письмом!");
						}
						else if (cMim == 0)
						{
							App.WarningDialogue("Отсутствует файл письма \"" + App.ExtractFileName(EmailFile) + "\"!");
						}
						return;
					}
					try
					{
						string msgStr = "";
						try
						{
							if (msgTitle.Length > 0) { msgStr = msgTitle; } else { msgStr = "Идёт чтение файла"; }
							if (msgStr.Length > 0) { App.Inform("Подождите...", msgStr); }
						}
						catch (Exception ex) { if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №1319:   " + ex.Message); } }
						ParseMessages("", "", EmailFile, "", false, false); // разбор EML-файла / результат - в глобальных переменных
						// If parsing filled none of the extracted fields, the file is rejected as
						// not being a message.
						if (ExtFrom.Length == 0 && ExtToAll.Length == 0 && ExtSbj.Length == 0 && ExtMsg.Length == 0 && ExtDate.Length == 0 && ExtSize.Length == 0
						    && ExtCategories.Length == 0 && ExtFlag.Length == 0 && ExtCharset1.Length == 0 && ExtCharset2.Length == 0
						    && ExtField1.Length == 0 && ExtField2.Length == 0)
						{
							App.InformHide();
							App.InformDialogue("Внимание!", "Указанный файл не является EML-файлом письма!");
							return;
						}
						// The parsed Ext fields feed the main OpenEmailFile overload with normal
						// importance and a read state of "true".
						OpenEmailFile(EmailFile, "Normal", "true", this.ExtAtt, this.ExtFrom, this.ExtToAll, this.ExtSbj, this.ExtMsg, this.ExtReceived, this.ExtSize, this.ExtCategories, ExtFlag, ExtCharset1, ExtCharset2, ExtField1, ExtField2, false, false, "", "", true);
					}
					catch
					{
						App.InformDialogue("Внимание!", "Возникла ошибка при открытии указанного файла письма!");
					}
					App.InformHide();
				}
			}
			catch
			{
				
			}
		}
		/// <summary>
		/// Opens the focused message, or every selected message. In the main list, a draft opens in
		/// the editor instead. For lists other than the main one, each opened message is marked as
		/// read.
		/// </summary>
		public void OpenMailMessage(MailDragDropManager _objListView = null, Mail _objMailObj = null)
		{
			try
			{
				bool CurMgr = (_objListView == null);
				MailDragDropManager xmgr = (_objListView == null) ? this.myListView : _objListView;
				Mail xMail = (_objListView == null) ? this.myMailObj : _objMailObj;
				// The current folder comes from the main list's folder name when there is no
				// message or it is an RSS item. Otherwise it is the message's own folder.
				string curFolder = (_objListView == null && (xMail == null || xMail.Read == "rss")) ? xmlFolderName : xMail.Folder;
				if (xmgr == null || xMail == null) { return; }
				if (CurMgr && xMail != null && xMail.Read != "rss" && curFolder == "drafts")
				{
					EditMailMessage("drafts", false, _objListView, _objMailObj);
					return;
				}
				if (xmgr.SelectedItems.Count < 1) { return; }
				if (xmgr.SelectedItems.Count == 1 && xMail != null && xMail.File.Length > 0)
				{
					string eFile = xMail.File;
					// Outside RSS, the main list stores a bare file name, so the full path is
					// built from the folder and mailbox plus the files subfolder.
					if (CurMgr && xMail.Read != "rss") { eFile = App.getMailFolderPath(curFolder, xMail.MailBox, false) + "\\files\\" + xMail.File; }
					OpenEmailFile(eFile, xMail.Importance, xMail.Read, xMail.Attachment, xMail.From, xMail.To, xMail.Subject, App.DecodeString(xMail.Message), xMail.Received, xMail.Size,
					              xMail.Categories, xMail.Flag, xMail.Charset1, xMail.Charset2, xMail.Field1, xMail.Field2, false, true, xMail.MailBox, curFolder, true
					             );
					if (!CurMgr) { MarkAsReadMailObj(xmgr, xMail); }
					return;
				}
				try
				{
					// With several messages selected, each one is opened in turn. The last
					// argument is true only when a single index was returned.
					List<int> idxes = SelectedItemIndexes(false, _objListView);
					if (idxes.Count == 0) { return; }
					ListCollectionView colView = (ListCollectionView)System.Windows.Data.CollectionViewSource.GetDefaultView(xmgr.ItemsSource);
					foreach (int idx in idxes)
					{
						Mail cMail = (Mail)colView.GetItemAt(idx);
						if (cMail.File.Length > 0)
						{
							string eFile = cMail.File;
							if (CurMgr != false && xMail.Read != "rss") { eFile = App.getMailFolderPath(cMail.Folder, cMail.MailBox, false) + "\\files\\" + cMail.File; }
							OpenEmailFile(eFile, cMail.Importance, cMail.Read, cMail.Attachment, cMail.From, cMail.To, cMail.Subject, App.DecodeString(cMail.Message), cMail.Received, cMail.Size,
							              cMail.Categories, cMail.Flag, cMail.Charset1, cMail.Charset2, cMail.Field1, cMail.Field2, false, true, cMail.MailBox, xMail.Read == "rss" ? curFolder : cMail.Folder, (idxes.Count == 1)
							             );
							if (!CurMgr) { MarkAsReadMailObj(xmgr, cMail); }
						}
					}
				}
				catch (Exception ex)
				{
					if (App.DebugMode)
					{
						App.DebugMsg("СОБЫТИЕ №597:   " + ex.Message);
					}
					// If opening the selection fails, the handler falls back to opening just the
					// focused message.
					if (xMail != null && xMail.File.Length > 0)
					{
						string eFile = xMail.File;
						if (CurMgr != false && xMail.Read != "rss") { eFile = App.getMailFolderPath(curFolder, xMail.MailBox, false) + "\\files\\" + xMail.File; }
						OpenEmailFile(eFile, xMail.Importance, xMail.Read, xMail.Attachment, xMail.From, xMail.To, xMail.Subject, App.DecodeString(xMail.Message), xMail.Received, xMail.Size,
						              xMail.Categories, xMail.Flag, xMail.Charset1, xMail.Charset2, xMail.Field1, xMail.Field2, false, true, xMail.MailBox, curFolder, true
						             );
						if (!CurMgr) { MarkAsReadMailObj(xmgr, xMail); }
						return;
					}
				}
				if (CurMgr)
				{
					QuickMailPreview();
				}
			}
			catch (Exception ex)
			{
				if (App.DebugMode)
				{
					App.DebugMsg("СОБЫТИЕ №1320:   " + ex.Message);
				}
			}
		}
	}
}
