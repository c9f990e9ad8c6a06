/*
 * Builds the main window's mail tree from XML files on disk and handles the commands for the
 * message list, attachments and contacts. LoadMailBoxes reads mailboxes.xml and adds one node per
 * mailbox. It reads that mailbox's global settings into _emptydeleted, then calls LoadFolderList,
 * which reads that flag while hanging folder nodes under the mailbox node. doFirstOpenFolders is
 * cleared only when the whole load ends. The contact methods save an edited Contact and copy its
 * certificate number to other contacts that share one of its email addresses.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Xml.Serialization;
using PridaTix;
using Telerik.Windows;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.Docking;
using Telerik.Windows.Controls.Navigation;
using DP_Contacts;
namespace PridaTix {
	public partial class MainForm : Window, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector {

		/// <summary>
		/// myFolderName is the XAML name of the RadTreeView to fill, looked up through
		/// LayoutRoot.FindName. An empty name skips the tree load but still runs the final steps
		/// (ShowUnreads, crypto init, clearing doFirstOpenFolders).
		/// </summary>
		private void LoadMailBoxes(string myFolderName)
		{
			try {
				// Every folder and message command starts disabled. LoadFolderList turns them back
				// on once a mailbox's folder list holds an inbox or at least one valid folder.
				this.fldSendReceive.IsEnabled = false;
				// Each of these chained assignments copies the control before it, so the whole
				// chain ends up false.
				this.fldReReceive.IsEnabled = this.fldSendReceive.IsEnabled;
				this.cmNewMessage.IsEnabled = this.fldSendReceive.IsEnabled;
				this.cmNewMessage2.IsEnabled = this.cmNewMessage.IsEnabled;
				this.fldNew.IsEnabled = false;
				this.CryptoEnabled = false;
				this.fldDelete.IsEnabled = false;
				this.fldEdit.IsEnabled = false;
				this.fldInfo.IsEnabled = this.fldEdit.IsEnabled;
				this.fldDeleteMessages.IsEnabled = false;
				this.fldExport.IsEnabled = this.fldDeleteMessages.IsEnabled;
				this.fldRepareMessages.IsEnabled = this.fldInfo.IsEnabled;
				this.ReadTime = 0;
				this.ReadTimer.Stop();
				this.ContextItem = null;
				if (myFolderName.Length > 0) {
					string mailboxesXml = App.MailFolderPath + "mailboxes.xml";
					if (App.SafeFileExists(mailboxesXml)) {
						object treeObject = this.LayoutRoot.FindName(myFolderName);
						if (treeObject is RadTreeView) {
							RadTreeView radTreeView = (RadTreeView)treeObject;
							((ItemsControl)radTreeView).Items.Clear();
							// The query is deferred, so it only runs inside the foreach below. A
							// mailbox element that lacks mbName, mbMailAddress or mbExpand throws
							// there, outside the per-mailbox try, which ends the whole loop.
							var mailboxes = 
								from mailbox in XDocument.Load(mailboxesXml).Descendants("mailbox")
								select new {
								mbName = mailbox.Element("mbName").Value,
								mbMailAddress = mailbox.Element("mbMailAddress").Value,
								mbExpand = mailbox.Element("mbExpand").Value
							};
							// This is a 1-based position among the mailboxes. A value of 1 marks
							// the first mailbox, which is the default selection and enables
							// fldNew.
							int mailboxIndex = 0;
							bool mailboxSelected = false;
							// The list is rebuilt from scratch on every load and holds lower-cased
							// addresses in file order.
							App.myMailBoxes.Clear();
							foreach (var mb in mailboxes) {
								try {
									mailboxIndex++;
									App.myMailBoxes.Add(mb.mbMailAddress.ToLower());
									RadTreeViewItem radTreeViewItem = new RadTreeViewItem();
									((UIElement)radTreeViewItem).Focusable = false;
									((HeaderedItemsControl)radTreeViewItem).Header = mb.mbName;
									((HeaderedItemsControl)radTreeViewItem).HeaderStringFormat = mb.mbName;
									// The 15-pixel top margin depends on the item count of the
									// mailfolders control, not of the tree being filled.
									if (((ItemsControl)this.mailfolders).Items.Count >= 1) {
										((FrameworkElement)radTreeViewItem).Margin = new Thickness(0.0, 15.0, 0.0, 0.0);
									}
									((UIElement)radTreeViewItem).Uid = mb.mbMailAddress;
									((FrameworkElement)radTreeViewItem).Tag = mb.mbMailAddress;
									((ItemsControl)radTreeViewItem).DisplayMemberPath = "";
									((Control)radTreeViewItem).FontWeight = FontWeights.Normal;
									((UIElement)radTreeViewItem).PreviewMouseDown += new MouseButtonEventHandler(PreviewFolderMouseDown);
									radTreeViewItem.Selected += new EventHandler<RadRoutedEventArgs>(OpenFolder);
									((UIElement)radTreeViewItem).MouseRightButtonDown += new MouseButtonEventHandler(MailBoxRightButtonDown);
									radTreeViewItem.Collapsed += new EventHandler<RadRoutedEventArgs>(MailFolderExpand);
									radTreeViewItem.Expanded += new EventHandler<RadRoutedEventArgs>(MailFolderExpand);
									((UIElement)radTreeViewItem).IsEnabled = true;
									// Only the exact lower-case text "true" expands the node; any
									// other value leaves it collapsed.
									if (mb.mbExpand == "true") {
										radTreeViewItem.IsExpanded = true;
									} else {
										radTreeViewItem.IsExpanded = false;
									}
									// This local ends up holding the negation of the stored
									// Offline_Mode setting. A missing file, a missing element or a
									// parse failure leaves it true, which gives the online16 icon.
									bool Offline_Mode = true;
									// The flag is reset for each mailbox, so one mailbox's
									// EmptyDeleted setting cannot carry over to the next. If
									// several global elements exist, the last one wins.
									this._emptydeleted = false;
									try {
										string mailboxXml = (App.MailFolderPath + mb.mbMailAddress + "\\") + "mailbox.xml";
										if (App.SafeFileExists(mailboxXml)) {
											XDocument xdoc = XDocument.Load(mailboxXml);
											foreach (XElement el in from c in (from e in xdoc.Elements("mailbox").Elements("global")
																				select e).AsEnumerable()
																 select c) {
												try {
													Offline_Mode = !App.StringToBool(el.Element("Offline_Mode").Value);
												} catch {
													Offline_Mode = true;
												}
												try {
													this._emptydeleted = (el.Element("EmptyDeleted").Value.ToLower() == "true");
												} catch {
													this._emptydeleted = false;
												}
											}
										}
									} catch {
										Offline_Mode = true;
									}
									// Besides the icon, the two states also get slightly different
									// opacity values, 1.0 and 0.999.
									if (Offline_Mode) {
										radTreeViewItem.DefaultImageSrc = "/graphics/online16.png";
										((UIElement)radTreeViewItem).Opacity = 1.0;
									} else {
										radTreeViewItem.DefaultImageSrc = "/graphics/user16.png";
										((UIElement)radTreeViewItem).Opacity = 0.999;
									}
									// fstMsgCrypt stays true while mailboxes are being added and
									// is set back to false after the loop.
									this.fstMsgCrypt = true;
									if (this.FirstInitSection.Length == 0 && !mailboxSelected && (this.LastSessionMailBox.Length == 0 && mailboxIndex == 1 || this.LastSessionMailBox.Length > 0 && this.LastSessionMailBox.ToLower().Replace(" ", "") == mb.mbMailAddress.ToLower().Replace(" ", ""))) {
										radTreeViewItem.IsSelected = true;
										this.LastSessionMailBox = mb.mbMailAddress;
										this.SelectMailBox(this.LastSessionMailBox, true);
										mailboxSelected = true;
										// Setting "mb" blocks any further selection in this loop
										// and triggers the deferred InitCrypt call after the loop.
										this.FirstInitSection = "mb";
									} else {
										// Every mailbox that is not selected gets InitCrypt with
										// true right away. The selected one gets it with false
										// after all mailboxes are loaded.
										this.InitCrypt(mb.mbMailAddress, true);
									}
									((ItemsControl)radTreeView).Items.Add(radTreeViewItem);
									string basePath = App.MailFolderPath + mb.mbMailAddress + "\\";
									string xmlFolders = basePath + "mailfolders.xml";
									// A missing mailfolders.xml is restored from its "~" copy if
									// one exists, otherwise from the blank template at
									// App.path_blank_mailfolders. If neither exists, the folder
									// list is skipped.
									if (!App.SafeFileExists(xmlFolders)) {
										string blank = xmlFolders + "~";
										if (!App.SafeFileExists(blank)) {
											blank = App.path_blank_mailfolders;
										}
										if (App.SafeFileExists(blank)) {
											File.Copy(blank, xmlFolders);
										}
									}
									// A leftover "~" copy is removed once the real file exists or
									// was restored from it.
									if (App.SafeFileExists(xmlFolders + "~")) {
										App.isFileDeleted(xmlFolders + "~");
									}
									if (mailboxIndex == 1) {
										this.fldNew.IsEnabled = true;
									}
									if (App.SafeFileExists(xmlFolders)) {
										// Passing the path and the file name makes LoadFolderList
										// read this mailbox's own folder file instead of a file
										// named after the tree. The inbox and its TM subfolder are
										// then parsed for this mailbox.
										this.LoadFolderList(myFolderName, mb.mbMailAddress, radTreeViewItem, basePath, "mailfolders.xml");
										this.ParseMessages(mb.mbMailAddress, App.getMailFolderPath("inbox", mb.mbMailAddress, false), App.getMailFolderPath("inbox", mb.mbMailAddress, false) + "TM\\", "", true, true);
									}
								} catch {
								}
							}
						}
					}
				}
				// Unread counts are refreshed once, after every mailbox has been loaded.
				this.ShowUnreads("");
				this.fstMsgCrypt = false;
				App.CanUseCert_NoRequest = true;
				if (this.FirstInitSection == "mb" && this.LastSessionMailBox.Length > 0) {
					this.InitCrypt(this.LastSessionMailBox, false);
				}
			} catch {
			}
			// This sits outside the try, so it runs even when the load fails. As a result, the
			// Deleted folder is emptied only during the first load.
			this.doFirstOpenFolders = false;
		}
		/// <summary>
		/// Adds one tree node per valid folder element. Each node is nested under its parent folder
		/// when FindParentFolder succeeds, otherwise under its mailbox node, otherwise at the tree
		/// root.
		/// </summary>
		private void LoadFolderList(string myFolderName, string myMBox, RadTreeViewItem tvi_parent, string path_to_xml, string xml_file_name)
		{
			try {
				this.ReadTime = 0;
				this.ReadTimer.Stop();
				this.ContextItem = null;
				// file_xml starts as the tree name, so the fallback path is that name plus .xml;
				// for example, "favorites" becomes MailFolderPath + "favorites.xml".
				string file_xml = myFolderName;
				if (file_xml.Length > 0) {
					if (path_to_xml.Length > 0 && xml_file_name.Length > 0 && App.SafeFileExists(path_to_xml + xml_file_name)) {
						file_xml = path_to_xml + xml_file_name;
					} else {
						file_xml = App.MailFolderPath + file_xml + ".xml";
					}
					if (App.SafeFileExists(file_xml)) {
						object treeObject = this.LayoutRoot.FindName(myFolderName);
						if (treeObject is RadTreeView) {
							RadTreeView radTreeView = (RadTreeView)treeObject;
							var folders = 
								from c in (from e in XDocument.Load(file_xml).Elements("folders").Elements("folder")
								select e).AsEnumerable()
							select c;
							bool added = false;
							int folderIndex = 0;
							// This carries the mailbox for the current row. It is reset to myMBox
							// for every row that has no fMailBox of its own.
							string myMailBox = myMBox;
							foreach (XElement row in folders) {
								string valEvent = row.Element("fEvent").Value;
								// Rows with an empty fEvent or fName are skipped and do not
								// advance folderIndex. A missing child element throws instead and
								// ends the whole list through the outer catch.
								if (!string.IsNullOrEmpty(valEvent) && !string.IsNullOrEmpty(row.Element("fName").Value)) {
									folderIndex++;
									RadTreeViewItem radTreeViewItem = new RadTreeViewItem();
									((UIElement)radTreeViewItem).Focusable = false;
									((HeaderedItemsControl)radTreeViewItem).Header = (object)row.Element("fName").Value;
									((HeaderedItemsControl)radTreeViewItem).HeaderStringFormat = row.Element("fName").Value;
									try {
										if (row.Element("fMailBox") != null && !string.IsNullOrEmpty(row.Element("fMailBox").Value)) {
											myMailBox = row.Element("fMailBox").Value.ToString();
										} else {
											myMailBox = myMBox;
										}
									} catch {
										myMailBox = myMBox;
									}
									((UIElement)radTreeViewItem).Uid = myMailBox;
									((FrameworkElement)radTreeViewItem).Tag = valEvent;
									((Control)radTreeViewItem).FontWeight = FontWeights.Normal;
									radTreeViewItem.Selected += new EventHandler<RadRoutedEventArgs>(OpenFolder);
									((UIElement)radTreeViewItem).PreviewMouseDown += new MouseButtonEventHandler(PreviewFolderMouseDown);
									((UIElement)radTreeViewItem).MouseDown += FolderMouseDown;
									radTreeViewItem.Collapsed += new EventHandler<RadRoutedEventArgs>(MailFolderExpand);
									radTreeViewItem.Expanded += new EventHandler<RadRoutedEventArgs>(MailFolderExpand);
									// The Deleted folder is emptied only on the first load, only
									// when this mailbox's EmptyDeleted setting is true, and only
									// while App.LockDeleteMsgs is off.
									if (this.doFirstOpenFolders && valEvent.ToLower() == "deleted" && this._emptydeleted && !App.LockDeleteMsgs) {
										string path_to_folder2 = App.getMailFolderPath("deleted", myMailBox, false);
										if (path_to_folder2.Length > 0) {
											App.EmptyFolder(path_to_folder2, false);
										}
									}
									// DisplayMemberPath carries the folder's external path when
									// fExternalMode is "1" and a path is given, and App.ks23 is
									// false.
									if (!App.ks23 && row.Element("fExternalMode").Value.ToString() == "1" && row.Element("fExternalPath").Value.ToString().Length > 0) {
										((ItemsControl)radTreeViewItem).DisplayMemberPath = row.Element("fExternalPath").Value.ToString();
									} else {
										((ItemsControl)radTreeViewItem).DisplayMemberPath = "";
									}
									if (row.Element("fExpand").Value == "true") {
										radTreeViewItem.IsExpanded = true;
									} else {
										radTreeViewItem.IsExpanded = false;
									}
									if (row.Element("fPicture").Value.ToString().Length > 0) {
										radTreeViewItem.DefaultImageSrc = (object)row.Element("fPicture").Value.ToString();
									} else {
										radTreeViewItem.DefaultImageSrc = "/Images/PridaTix/folder.png";
									}
									// In the favorites tree, a top-level folder is selected when
									// it is the first valid row or its event equals XMLFolderName,
									// so both may be selected in one pass. The selection also sets
									// the MailFolder header.
									if (row.Element("fParent").Value.ToString().Length == 0 && myFolderName == "favorites" && (folderIndex == 1 || row.Element("fEvent").Value == this.XMLFolderName)) {
										radTreeViewItem.IsSelected = true;
										this.MailFolder.Header = row.Element("fName").Value;
									}
									// FindParentFolder is tried first. When it fails, only the
									// top-level items are searched for the mailbox node.
									if (!FindParentFolder(myFolderName, myMailBox, null, radTreeViewItem, row.Element("fParent").Value, false)) {
										added = false;
										if (((ItemsControl)radTreeView).Items.Count > 0) {
											for (int i = 0; i < ((ItemsControl)radTreeView).Items.Count; i++) {
												RadTreeViewItem mailboxItem = (RadTreeViewItem)((ItemsControl)radTreeView).Items.GetItemAt(i);
												if (((UIElement)mailboxItem).Uid == ((FrameworkElement)mailboxItem).Tag.ToString() && ((UIElement)mailboxItem).Uid == myMailBox) {
													((ItemsControl)mailboxItem).Items.Add(radTreeViewItem);
													added = true;
													break;
												}
											}
										}
										if (!added) {
											((ItemsControl)radTreeView).Items.Add(radTreeViewItem);
										}
									}
									// Finding an inbox re-enables the send/receive and new-message
									// commands that LoadMailBoxes disabled.
									if (row.Element("fEvent").Value.ToLower() == "inbox") {
										this.fldSendReceive.IsEnabled = true;
										this.fldReReceive.IsEnabled = this.fldSendReceive.IsEnabled;
										this.cmNewMessage.IsEnabled = this.fldSendReceive.IsEnabled;
										this.cmNewMessage2.IsEnabled = this.cmNewMessage.IsEnabled;
									}
									// The first valid folder enables the folder commands. A list
									// with no valid rows leaves them disabled.
									if (folderIndex == 1) {
										this.fldNew.IsEnabled = true;
										this.fldDelete.IsEnabled = true;
										this.fldEdit.IsEnabled = true;
										this.fldInfo.IsEnabled = this.fldEdit.IsEnabled;
									}
								}
							}
						}
					}
				}
			}
			catch (Exception exc) {
				if (App.DebugMode) {
					App.DebugMsg("СОБЫТИЕ №1175:   " + exc.Message);
				};
			}
		}
		/// <summary>
		/// A null list means the main message list. Only then do the Deleted-folder lock and the
		/// mDelete state apply.
		/// </summary>
		public void ManualDeleteMessages(MailDragDropManager _objListView = null)
		{
			bool isMainListBox = _objListView == null;
			MailDragDropManager objListView = isMainListBox ? this.myListView : _objListView;
			if (App.LockDeleteMsgs && isMainListBox && (xmlFolderName.ToLower() == "deleted")) {
				return;
			}
			try {
				int selectedItemsCount = objListView.SelectedItems.Count;
				// Nothing happens with no selection, or when the main list's delete command is
				// disabled.
				if (selectedItemsCount < 1 || (isMainListBox && !this.mDelete.IsEnabled)) {
					return;
				}
				if (App.ConfirmDeleteMessage) {
					// The dialog's title and text switch between singular and plural wording based
					// on the selection count.
					string s_zag = "письма";
					string s_msg = "выбранное письмо";
					if (selectedItemsCount > 1) {
						s_msg = "выделенные письма";
						s_zag = "писем";
					}
					App.canTopInfo = false;
					dlgConfirm attDialog = new dlgConfirm();
					attDialog.Title = ("Удаление " + s_zag);
					attDialog.Message.Text = (("Вы хотите удалить" + Environment.NewLine) + s_msg + "?");
					attDialog.AlwaysConfirm.Visibility = Visibility.Visible;
					// The checkbox starts checked. Unchecking it clears App.ConfirmDeleteMessage,
					// so later deletions skip the dialog.
					attDialog.AlwaysConfirm.IsChecked = new System.Nullable<bool>(true);
					App.PlaySound("dialogue");
					App.canTopInfo = false;
					bool? result = attDialog.ShowDialog();
					App.canTopInfo = true;
					App.ConfirmDeleteMessage = (attDialog.AlwaysConfirm.IsChecked == true);
					try {
						attDialog.Close();
					} catch (Exception exc) {
						if (App.DebugMode) {
							App.DebugMsg("СОБЫТИЕ №1176:   " + exc.Message);
						};
					}
					// Any result other than true, including closing the dialog, cancels the
					// deletion.
					if (result != true) {
						return;
					}
				}
				// Deleting moves the messages to the deleted folder. The original argument is
				// passed on, so null still means the main list there.
				this.MoveSelectedMessages("deleted", _objListView, false);
			} catch (Exception exc) {
				if (App.DebugMode) {
					App.DebugMsg("СОБЫТИЕ №1177:   " + exc.Message);
				};
			}
		}
		private void mScanFolders_Click(object sender, RoutedEventArgs e)
		{
			App.ShowScanFolders();
		}
		/// <summary>
		/// Adds a mailbox name unless one equal to it ignoring case is already present. The first
		/// spelling seen is the one kept.
		/// </summary>
		private void NewMessagesMBAdd(string MbName)
		{
			if (this.NewMessagesMB.Count > 0) {
				foreach (var item in this.NewMessagesMB) {
					if (item.ToLower() == MbName.ToLower()) {
						return;
					}
				}
			}
			this.NewMessagesMB.Add(MbName);
		}
		private void mMarkAsReadAll(object sender, RoutedEventArgs e)
		{
			// canrefresh stays false for the whole operation and is restored even when marking
			// throws.
			this.canrefresh = false;
			try {
				// canPreview is held false only while SelectAll runs. The preview pane is hidden
				// when more than one message is in the list.
				this.canPreview = false;
				try {
				this.myListView.SelectAll();
				if (this.myListView.Items.Count > 1) {
					this.PreviewHide();
				}	} catch {
				}
				this.canPreview = true;
				// The read state is passed as the string "true"; the unread handler passes
				// "false".
				this.MarkReadSelectedMails("true", null, false, null);
			} catch (Exception exc) {
				if (App.DebugMode) {
					App.DebugMsg("СОБЫТИЕ №1179:   " + exc.Message);
				};
			}
			this.canrefresh = true;
		}
		private void mMarkAsUnReadAll(object sender, RoutedEventArgs e)
		{
			this.canrefresh = false;
			try {
				this.canPreview = false;
				try {
					this.myListView.SelectAll();
					if (this.myListView.Items.Count > 1) {
						this.PreviewHide();
					}
				} catch {
				}
				this.canPreview = true;
				this.MarkReadSelectedMails("false", null, false, null);
			} catch (Exception exc) {
				if (App.DebugMode) {
					App.DebugMsg("СОБЫТИЕ №1180:   " + exc.Message);
				};
			}
			this.canrefresh = true;
		}
		private void mSpamAll_Click(object sender, RoutedEventArgs e)
		{
			this.canrefresh = false;
			try {
				this.canPreview = false;
				try {
					this.myListView.SelectAll();
					if (this.myListView.Items.Count > 1) {
						this.PreviewHide();
					}
				} catch {
				}
				this.canPreview = true;
				// Selects every message in the current list and moves them all to junk.
				this.MoveSelectedMessages("junk", null, false);
			} catch (Exception exc) {
				if (App.DebugMode) {
					App.DebugMsg("СОБЫТИЕ №1181:   " + exc.Message);
				};
			}
			this.canrefresh = true;
		}
		private void mNotSpamAll_Click(object sender, RoutedEventArgs e)
		{
			this.canrefresh = false;
			try {
				this.canPreview = false;
				try {
					this.myListView.SelectAll();
					if (this.myListView.Items.Count > 1) {
						this.PreviewHide();
					}
				} catch {
				}
				this.canPreview = true;
				// Every message is selected regardless of folder, but the move back to inbox
				// happens only when the current folder is junk.
				if (this.xmlFolderName.ToLower() == "junk") {
					this.MoveSelectedMessages("inbox", null, false);
				}
			} catch (Exception exc) {
				if (App.DebugMode) {
					App.DebugMsg("СОБЫТИЕ №1182:   " + exc.Message);
				};
			}
			this.canrefresh = true;
		}
		/// <summary>
		/// With exactly two children, one button is presumably the only attachment and is handled
		/// directly. Otherwise each file is extracted again from the message, then opened, with a 3-second pause
		/// between files.
		/// </summary>
		private void btnAttOpenAll_Click(object sender, RoutedEventArgs e)		{			try {				if (this.AttListContent.Children.Count > 0) {					foreach (object ch in AttListContent.Children) {						if (ch.ToString().ToLower() == "system.windows.controls.button") {							var btn = (Button)ch;							if (this.AttListContent.Children.Count == 2) {								App.btnAtt_Click(new WindowInteropHelper(this).Handle, btn, "open");								return;							}							string filename = btn.Tag.ToString();							if (filename.Length > 0) {								filename = App.AddSlashPath(App.TempMailPath) + btn.Uid;								this.extEditMode = true;								App.WaitForDeleteFile(filename);									this.ExtractEmail(App.getMailFolderPath(myMailObj.Folder, myMailObj.MailBox, false) + "\\files\\" + myMailObj.File, App.TempMailPath, "preview", true);								if (App.SafeFileExists(filename)) {									App.RunFile(new WindowInteropHelper(this).Handle, filename);								}								System.Threading.Thread.Sleep(3000);							}						}					}				}			} catch (Exception exc) {				if (App.DebugMode) {					App.DebugMsg("СОБЫТИЕ №1183:   " + exc.Message);				};			}		}
		private void btnAttPrintAll_Click(object sender, RoutedEventArgs e)
		{
			this.PrintAttsForPreview();
		}
		/// <summary>
		/// Collects every attachment path, extracting each file again from the message, then
		/// saves them together.
		/// </summary>
		private void btnAttSaveAll_Click(object sender, RoutedEventArgs e)		{			try {				if (this.AttListContent.Children.Count > 0) {					List<string> file_names = new List<string>();					foreach (object ch in AttListContent.Children) {						if (ch.ToString().ToLower() == "system.windows.controls.button") {							var btn = (Button)ch;							if (this.AttListContent.Children.Count == 2) {								App.btnAtt_Click(new WindowInteropHelper(this).Handle, btn, "save");								return;							}							string filename = btn.Tag.ToString();							if (filename.Length > 0) {								filename = App.AddSlashPath(App.TempMailPath) + btn.Uid;								this.extEditMode = true;								App.WaitForDeleteFile(filename);									this.ExtractEmail(App.getMailFolderPath(myMailObj.Folder, myMailObj.MailBox, false) + "\\files\\" + myMailObj.File, App.TempMailPath, "preview", true);								file_names.Add(filename);							}						}					}					App.SaveAllFilesTo(new WindowInteropHelper(this).Handle, file_names);				}			} catch (Exception exc) {				if (App.DebugMode) {					App.DebugMsg("СОБЫТИЕ №1184:   " + exc.Message);				};			}		}
		private void mSaveAttachments_Click(object sender, RoutedEventArgs e)
		{
			this.SaveEmailsAttachments(null);
		}
		/// <summary>
		/// Extracts the attachments of every selected message into one folder the user chooses. A
		/// null list means the main list and also requires mcSaveAttachments to be enabled.
		/// </summary>
		public void SaveEmailsAttachments(MailDragDropManager _objListView = null)
		{
			try {
				bool isMainForm = _objListView == null;
				MailDragDropManager objListView = isMainForm ? this.myListView : _objListView;
				if (objListView.SelectedItems.Count < 1 || (isMainForm && !this.mcSaveAttachments.IsEnabled)) {
					return;
				}
				List<int> selitems = this.SelectedItemIndexes(false, _objListView);
				if (selitems.Count == 0) {
					return;
				}
				// Path_Dialog_Open_Folder is swapped so the folder dialog opens at the last save
				// location. The chosen folder is then stored as the save location and the
				// open-folder path is restored.
				string prev_path = App.Path_Dialog_Open_Folder;
				App.Path_Dialog_Open_Folder = App.Path_Dialog_Save_Files;
				string fPath = App.dlgFolderPath(new WindowInteropHelper(this).Handle, "Путь для сохранения вложенных файлов...") + "\\";
				App.Path_Dialog_Save_Files = App.Path_Dialog_Open_Folder;
				App.Path_Dialog_Open_Folder = prev_path;
				// A dialog result of fewer than two characters, with the appended backslash, stays
				// under three characters and stops here. "C:" becomes "C:\" and passes.
				if (fPath.Length < 3) {
					return;
				}
				// The indexes from SelectedItemIndexes are positions in the list's default
				// collection view, so each Mail is read from that same view.
				ListCollectionView dataView = (ListCollectionView)CollectionViewSource.GetDefaultView(objListView.ItemsSource);
				foreach (int i in selitems) {
					var msg = (Mail)dataView.GetItemAt(i);
					string filename = msg.File;
					if (filename.Length > 0) {
						this.extEditMode = true;
						// For the main list, the message file is found under its mailbox folder's
						// files subfolder. For other lists, File is used as given.
						string c_filename = isMainForm ? App.getMailFolderPath(msg.Folder, msg.MailBox, false) + "\\files\\" + filename : filename;
						ExtractEmail(c_filename, fPath, "", true);
					}
				}
			} catch (Exception exc) {
				if (App.DebugMode) {
					App.DebugMsg("СОБЫТИЕ №1185:   " + exc.Message);
				};
			}
		}
		/// <summary>
		/// Creates a contact and opens an editor dialog for it. Only an OK result saves the contact
		/// and adds it to AllContacts.
		/// </summary>
		private void NewContact()
		{
			Contact mailContact = null;
			mailContact = this._contactManager.CreateContact();
			ContactDisplay attDialog = new ContactDisplay(true){SourceContact = mailContact};
			App.PlaySound("dialogue");
			App.canTopInfo = false;
			bool? result = attDialog.ShowDialog();
			if ((true == result)) {
				App.canTopInfo = true;
				// When the user left the certificate unchanged and gave an email, the number found
				// by FindContactCert is stored on the contact before committing.
				if (!attDialog.CertChanged && attDialog.ContactEmail.Text.Length > 0) {
					ContactInfo info = new ContactInfo(mailContact);
					info.CertID.Number = this.FindContactCert(mailContact);
					info.SaveToSource();
				}
				mailContact.CommitChanges();
				this.ToAllContacts(mailContact);
				// When the certificate was changed, it is copied to other contacts that share the
				// email.
				if (attDialog.CertChanged && attDialog.ContactEmail.Text.Length > 0) {
					this.CertToDuplicates(mailContact);
				}
			}
			// canTopInfo is restored on both the OK and cancel paths.
			App.canTopInfo = true;
			try {
				attDialog.Close();
			} catch (Exception exc) {
				if (App.DebugMode) {
					App.DebugMsg("СОБЫТИЕ №1186:   " + exc.Message);
				};
			}
		}
		private void OpenContact()
		{
			try {
				if (this._contactPanel.SelectedItems.Count == 0) {
					return;
				}
				foreach (object item in this._contactPanel.SelectedItems) {
					// Each selected contact gets a thread whose only job is to queue its editor on
					// the UI dispatcher at SystemIdle priority. The dialogs therefore open on the
					// UI thread after this handler returns, one per contact.
					new Thread((ThreadStart)delegate {
					base.Dispatcher.BeginInvoke(DispatcherPriority.SystemIdle, new Action(delegate
					{
						try {
							Contact contact = item as Contact;
						if (contact != null) {
						ContactDisplay attDialog = new ContactDisplay(false){SourceContact = contact};
						App.PlaySound("dialogue");
						// The contact is removed from AllContacts before editing and added back
						// after, whether or not the edit was accepted.
						this.RemoveFromAllContacts(contact);
						App.canTopInfo = false;
						Nullable<bool> result = attDialog.ShowDialog();
						if ((true == result)) {
						contact.CommitChanges();
					}
					App.canTopInfo = true;
					this.ToAllContacts(contact);
					if (attDialog.CertChanged) {
						CertToDuplicates(contact);
					}
					try {
						attDialog.Close();
					} catch {
					}
				}	} catch (Exception exc) {
					if (App.DebugMode) {
						App.DebugMsg("СОБЫТИЕ №1187:   " + exc.Message);
					};
		}
		}));
		}).Start();
		}	} catch (Exception exc) {
			if (App.DebugMode) {
				App.DebugMsg("СОБЫТИЕ №1188:   " + exc.Message);
			};
		}
		}
		/// <summary>
		/// Returns true if at least one other contact received the owner's formatted name and
		/// certificate number.
		/// </summary>
		public bool CertToDuplicates(Contact CertOwner)
		{
			bool result = false;
			try {
				if (CertOwner == null || this.AllContacts.Count == 0 || CertOwner.EmailAddresses.Default.Address.Length == 0) {
					return false;
				}
				string[] emails = App.StrToEmails(CertOwner.EmailAddresses.Default.Address.ToLower());
				if (emails.Count() == 0) {
					return false;
				}
				string certnum = new ContactInfo(CertOwner).CertID.Number;
				foreach (string email_ in emails) {
					string email = email_.Replace(">", "").Replace("<", "").Replace(" ", "");
					if (email.Length == 0) {
						continue;
					}
					foreach (Contact contact in this.AllContacts) {
						try {
							// The owner itself is skipped, so only duplicates are changed.
							if (contact == CertOwner) {
								continue;
							}
							string[] contactEmails = App.StrToEmails(contact.EmailAddresses.Default.Address.ToLower());
							if (contactEmails.Count() == 0) {
								continue;
							}
							foreach (string contactEmail in contactEmails) {
								if (contactEmail.Replace(">", "").Replace("<", "").Replace(" ", "") == email) {
									ContactInfo info = new ContactInfo(contact);
									try {
										info.Name.FormattedName = CertOwner.Names.Default.FormattedName;
										info.CertID.Number = certnum;
										info.SaveToSource();
										contact.CommitChanges();
										result = true;
									} catch {
									}
									// After the first matching address, this contact is done; any
									// other addresses it has are not checked.
									break;
								}
							}
						} catch (Exception exc) {
							if (App.DebugMode) {
								App.DebugMsg("СОБЫТИЕ №1189:   " + exc.Message);
							};
						}
					}
				}
			} catch (Exception exc) {
				if (App.DebugMode) {
					App.DebugMsg("СОБЫТИЕ №1190:   " + exc.Message);
				};
			}
			return result;
		}
		/// <summary>
		/// Variant that uses one email and a known certificate number, and copies only the number,
		/// not the name. Any contact with a matching address is updated, with no owner to skip.
		/// </summary>
		public void CertToDuplicates(string ContactEmail, string ContactCert)
		{
			try {
				if (this.AllContacts.Count == 0 || ContactCert.Length == 0) {
					return;
				}
				// The email is lower-cased here, and contact addresses are lower-cased before
				// splitting, so the match ignores case.
				string email = ContactEmail.Replace(">", "").Replace("<", "").Replace(" ", "").ToLower();
				if (email.Length == 0) {
					return;
				}
				foreach (Contact contact in this.AllContacts) {
					try {
						string[] contactEmails = App.StrToEmails(contact.EmailAddresses.Default.Address.ToLower());
						if (contactEmails.Count() == 0) {
							continue;
						}
						foreach (string contactEmail in contactEmails) {
							if (contactEmail.Replace(">", "").Replace("<", "").Replace(" ", "") == email) {
								ContactInfo info = new ContactInfo(contact);
								// A contact that already holds this number is left untouched,
								// which avoids an unneeded save and commit.
								if (info.CertID.Number == ContactCert) {
									break;
								}
								info.CertID.Number = ContactCert;
								info.SaveToSource();
								contact.CommitChanges();
								break;
							}
						}
					} catch (Exception exc) {
						if (App.DebugMode) {
							App.DebugMsg("СОБЫТИЕ №1191:   " + exc.Message);
						};
					}
				}
			} catch (Exception exc) {
				if (App.DebugMode) {
					App.DebugMsg("СОБЫТИЕ №1192:   " + exc.Message);
				};
			}
		}
	}

}
