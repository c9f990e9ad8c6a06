/*
 * Exports address-book contacts as text lines in the ZenreNix CA TXT layout, switches and
 * remembers the contact list's list or grid view, sorts and filters that list, and redirects or
 * forwards selected mail. For the export, each contact becomes one quoted line, and the lines are
 * grouped into an in-memory TreeView by folder and then flattened into text with "+" and "-"
 * markers. A keys.sst file can be copied next to the output. The contact filter is debounced
 * through a one-second DispatcherTimer shared by _FilterWordwheel, FilterTimerEvent and
 * SetContactsView.
 */
using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.ComponentModel;
using System.Collections.Generic;
using DP_Contacts;

namespace PridaTix
{
	public partial class MainForm : Window
	{
		#region МЕНЮ КОНТАКТОВ

		/// <summary>
		/// Экспортировать контакты в формат ZenreNix CA TXT
		/// </summary>
		/// <param name="fn">Имя файла для сохранения</param>
		/// <param name="doExportSST">создавать файл keys.sst</param>
		/// <param name="allContacts">всегда все контакты / при false - только выбранные</param>
		public int ExportContactsToZenreNixCATXT(string fn, bool dlgShow = true, bool doExportSST = true, bool allContacts = false)
		{
			// Result codes: 0 success, 1 a selected contact failed, 2 a contact failed while
			// building the tree, 3 an outer failure, 4 writing or key copying failed, 5 empty
			// profile path. A later failure overwrites an earlier code, and the file is still
			// written when the code is 1, 2, 3 or 5.
			int result = 0;
			StringBuilder text = new StringBuilder();
			try
			{
				string profilePath = App.AddSlashPath(App.AddressBookProfile);
				string path = App.AddSlashPath(App.AddressBookProfile);
				// path1 is the prefix removed from each contact's folder, so folders are rebuilt
				// relative to the profile.
				string path1 = profilePath;
				if (path != profilePath) path1 = App.getParentFolder(path);
				
				if (!string.IsNullOrEmpty(path))
				{
					// With nothing selected the method falls back to exporting every contact, so
					// the export is never empty just because no selection was made.
					if (!allContacts)
					{
						if (_contactPanel.SelectedItems.Count > 0)
						{
							foreach (object listItem in _contactPanel.SelectedItems)
							{
								try
								{
									Contact item = listItem as Contact;
									if (item != null)
									{
										string a = ContactToZenreNixCATXT(item);
										if (!String.IsNullOrEmpty(a)) text.AppendLine(a);
									}
								}
								catch
								{
									result = 1;
								}
							}
						}
						else
							allContacts = true;
					}
					
					// If a selection was exported above, allContacts stays false here and the
					// folder tree is skipped, so the output has only flat contact lines.
					if (allContacts && AllContacts.Count > 0)
					{
						// The TreeView is never shown; it only groups contact lines by folder
						// before ContactsTreeToText turns them into nested text.
						TreeView treeView = new TreeView();

						foreach (Contact item in AllContacts)
						{
							try
							{
								string a = ContactToZenreNixCATXT(item);
								if (!String.IsNullOrEmpty(a))
								{
									string myPath = App.AddSlashPath(App.ExtractFilePath(item.Path));
									// Contacts outside the profile folder are left out. Example:
									// profile "C:\Book\" and contact folder "C:\Book\Work\Sales\"
									// leaves "Work\Sales\" after the Replace below.
									if (myPath.IndexOf(path) == 0 && myPath.IndexOf(path1) == 0)
									{
										ItemCollection curNode = treeView.Items;
										myPath = myPath.Replace(path1, "");
										if (!string.IsNullOrEmpty(myPath))
										{
											// Each segment reuses an existing "folder" node with
											// the same header or creates one, so contacts in the
											// same folder share a node. The trailing backslash
											// yields an empty segment, which is skipped.
											foreach (string curFolder in myPath.Split(new char[] { '\\' }))
											{
												if (!String.IsNullOrEmpty(curFolder))
												{
													bool bCurNodeGet = false;
													foreach (TreeViewItem nf in curNode)
														if (nf.Header.ToString() == curFolder && nf.Uid == "folder")
														{
															curNode = nf.Items;
															bCurNodeGet = true;
															break;
														}
													if (!bCurNodeGet)
													{
														TreeViewItem newFolder = new TreeViewItem();
														newFolder.Header = curFolder;
														newFolder.Uid = "folder";
														curNode.Add(newFolder);
														curNode = newFolder.Items;
													}
												}
											}
										}
										{
											// Contacts directly in the profile folder have an
											// empty relative path and land at the tree root.
											TreeViewItem nItem = new TreeViewItem();
											nItem.Header = a;
											nItem.Uid = "contact";
											curNode.Add(nItem);
										}
									}
								}
							}
							catch
							{
								result = 2;
							}
						}
						text.Append(ContactsTreeToText(treeView.Items));
					}
				}
				else
					result = 5;
			}
			catch
			{
				result = 3;
			}

			if (!String.IsNullOrEmpty(fn))
			{
				try
				{
					// Written in code page 1251 and only when a file name is given, even if some
					// contacts failed.
					App.TextToFile(text.ToString(), fn, System.Text.Encoding.GetEncoding(1251));
					// ExportKeysSST rethrows, so a failed key copy is reported as code 4.
					if (doExportSST)
						ExportKeysSST(App.ExtractFilePath(fn));
				}
				catch
				{
					result = 4;
				}
			}
			return result;
		}

		public string ContactToZenreNixCATXT(Contact contact)
		{
			try
			{
				if (contact != null)
				{
					ContactInfo cInfo = new ContactInfo(contact);
					if (cInfo != null)
					{
						// формируем строку описания пользователя
						string userName = contact.Names.Default.FormattedName;
						string cn = cInfo.CertID.Number;
						string ea = contact.EmailAddresses.Default.Address;
						string ou = cInfo.Name.Suffix;
						// Produces four quoted fields in order: formatted name, certificate
						// number, default e-mail and name suffix, e.g. "A" "123" "a@b" "X". Quotes
						// inside a value are not escaped.
						return "\"" + userName + "\" \"" + cn + "\" \"" + ea + "\" \"" + ou + "\"";
					}
				}
			}
			catch
			{
			}
			// Any exception, such as a missing default name or e-mail, returns null, and callers
			// skip null lines.
			return null;
		}

		private string ContactsTreeToText(ItemCollection items)
		{
			StringBuilder sb = new StringBuilder();
			try
			{
				foreach (TreeViewItem item in items)
				{
					if (item.Uid == "folder")
					{
						// A folder is opened with a "+" line whose third quoted field holds the
						// folder name, followed by its recursive children, and closed with a bare
						// "-" line. Example: folder Work with one contact gives +"" "" "Work" "",
						// the contact line, then -.
						sb.AppendLine("+\"\" \"\" \"" + item.Header.ToString() + "\" \"\"");
						sb.Append(ContactsTreeToText(item.Items));
						sb.AppendLine("-");
					}
					else if (item.Uid == "contact")
					{
						sb.AppendLine(item.Header.ToString());
					}
				}
			}
			catch
			{
			}
			return sb.ToString();
		}

		private void mContactsCerts_Click(object sender, RoutedEventArgs e)
		{
			OpenContactCert();
		}

		private void OpenContactCert()
		{
			try
			{
				if (_contactPanel.SelectedItems.Count == 0) return;
				foreach (object item in _contactPanel.SelectedItems)
				{
					Contact contact = item as Contact;
					if (contact != null)
					{
						ContactInfo cInfo = new ContactInfo(contact);
						// An empty number means the contact has no certificate. Otherwise the
						// certificate is looked up by that number and shown against this window's
						// handle.
						string serNum = cInfo.CertID.Number;
						if (!String.IsNullOrEmpty(serNum))
						{
							// A false return is reported as the certificate missing from the
							// certificate store.
							if (!App.mainform.factor.ViewCert(new System.Windows.Interop.WindowInteropHelper(this).Handle, serNum))
								App.WarningDialogue("Сертификат контакта " + contact.Names.Default.FormattedName +
													"\r\nотсутствует в хранилище сертификатов.");
						}
						else
							App.InformDialogue("Информация", contact.Names.Default.FormattedName + " не имеет сертификата.");
					}
				}
			}
			catch (Exception e)
			{
				if (App.DebugMode)
					App.DebugMsg("СОБЫТИЕ №599:   " + e.Message);
			}
		}

		// вид списка контактов
		private void ContactsViewList_Click(object sender, RoutedEventArgs e)
		{
			SetContactsView(true);
		}
		private void ContactsViewGrid_Click(object sender, RoutedEventArgs e)
		{
			SetContactsView(false);
		}

		public void SetContactsView(bool isList)
		{
			try
			{
				// The first call always applies a view. Later calls apply one only when the mode
				// actually changes.
				if (!firstSetContactsView || ContactsViewList != isList)
				{
					if (isList)
					{
						_contactPanel.View = FindResource("listViewTemplate") as ViewBase;
						_contactPanel.ItemsPanel = FindResource("listPanelTemplate") as ItemsPanelTemplate;
						// The button of the inactive mode is dimmed to 0.4 opacity.
						iContactsViewGrid.Opacity = 0.4;
						iContactsViewList.Opacity = 1;
					}
					else
					{
						_contactPanel.View = null;
						_contactPanel.ItemsPanel = FindResource("gridPanelTemplate") as ItemsPanelTemplate;
						iContactsViewList.Opacity = 0.4;
						iContactsViewGrid.Opacity = 1;
					}
					ContactsViewList = isList;
					// A pending filter is cancelled and the search text cleared when the view
					// changes.
					if (filterTimer != null && filterTimer.IsEnabled) filterTimer.Stop();
					_wordwheel.Text = "";
					if (!firstSetContactsView) firstSetContactsView = true;
				}
			}
			catch (Exception)
			{
			}
		}

		public void OpenContactsView()
		{
			try
			{
				int view = App.defContactListMode;
				string x = App.getConfig("profile", "Contacts_List_Fields_Width");
				// The stored value has the form "modeList=1;" as written by SaveContactsView. A
				// value of 1 selects the list view, and anything else selects the grid.
				if (!string.IsNullOrEmpty(x)) view = OpenFieldsWidth("modeList", x, App.defContactListMode);
				SetContactsView(view == 1);
			}
			catch
			{
			}
		}

		public void SaveContactsView()
		{
			int m = ContactsViewList ? 1 : 0;
			// The whole config value is replaced by the mode entry alone.
			App.setConfig("profile", "Contacts_List_Fields_Width", String.Format("modeList={0};", m));
		}

		// сортировка списка контактов
		private void lvUsersColumnHeader_Click(object sender, RoutedEventArgs e)
		{
			GridViewColumnHeader column = (sender as GridViewColumnHeader);
			// The header's Tag holds the property name to sort by.
			string sortBy = column.Tag.ToString();
			if (listViewSortCol != null)
			{
				// The previous arrow adorner and sort are removed first, so only one column is
				// sorted at a time.
				AdornerLayer.GetAdornerLayer(listViewSortCol).Remove(listViewSortAdorner);
				_contactPanel.Items.SortDescriptions.Clear();
			}
			ListSortDirection newDir = ListSortDirection.Ascending;
			// Clicking the same column while it is ascending switches to descending. Any other
			// click sorts ascending.
			if (listViewSortCol == column && listViewSortAdorner.Direction == newDir)
				newDir = ListSortDirection.Descending;

			listViewSortCol = column;
			listViewSortAdorner = new SortAdorner2(listViewSortCol, newDir);
			AdornerLayer.GetAdornerLayer(listViewSortCol).Add(listViewSortAdorner);
			_contactPanel.Items.SortDescriptions.Add(new SortDescription(sortBy, newDir));
		}

		public void ExportKeysSST(string dir)
		{
			try
			{
				if (!string.IsNullOrEmpty(dir))
				{
					// keys.sst is copied from the CRL folder into dir, replacing any existing
					// copy. If the source is absent nothing is copied and no error is raised.
					if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
					string keysFile = "keys.sst";
					string filename = App.AddSlashPath(dir) + keysFile;
					string filename2 = App.AddSlashPath(App.GetPathCRL()) + keysFile;
					if (App.SafeFileExists(filename2))
					{
						App.DeleteFile(filename);
						File.Copy(filename2, filename, true);
					}
				}
			}
			catch
			{
				throw;
			}
		}

		public bool ImportKeysSST(string dir)
		{
			bool result = false;
			// Returns false without importing when dir does not exist.
			if (Directory.Exists(dir))
			{
				string caption = "Импорт сертификатов пользователей";
				string keysFile = "keys.sst";
				string filename = App.AddSlashPath(dir) + keysFile;
				string filename2 = App.AddSlashPath(App.GetPathCRL()) + keysFile;
				result = ImportKeysSSTFromZenreNixCA(caption, filename, filename2, true);
			}
			return result;
		}

		#endregion

		#region Редактирование сообщений

		public void RedirectOriginalMessages(MailDragDropManager _objListView = null)
		{
			try
			{
				// Without an explicit list the main message list is used, and the messages are
				// treated as being in the outbox.
				bool inOutbox = _objListView == null;
				MailDragDropManager objListView = inOutbox ? myListView : _objListView;
				if (objListView == null) return;
				bool redirected = false;
				string contacts = App.ContactsDialogue("", "Укажите получателей");
				if (!string.IsNullOrEmpty(contacts))
				{
					string selMBox = "";
					List<string> mboxes = new List<string>();
					// Selected positions are read against the default collection view of the
					// list's ItemsSource.
					List<int> selItems = SelectedItemIndexes(false, _objListView);
					if (selItems.Count == 0) return;
					ListCollectionView view = (ListCollectionView)CollectionViewSource.GetDefaultView(objListView.ItemsSource);
					foreach (int i in selItems)
					{
						try
						{
							Mail mail = (Mail)view.GetItemAt(i);
							if (App.RedirectOriginalMessage(mail, contacts, inOutbox))
							{
								// Mailbox names are compared in lower case so each mailbox is
								// counted once.
								if (mboxes.IndexOf(mail.MailBox.ToLower()) < 0) mboxes.Add(mail.MailBox.ToLower());
								redirected = true;
							}
						}
						catch (Exception e)
						{
							if (App.DebugMode)
								App.DebugMsg("СОБЫТИЕ №845:   " + e.Message);
						}
					}
					if (redirected)
					{
						// If all redirected messages share one mailbox the outbox of that mailbox
						// is sent. Otherwise the user's own mailbox is used.
						if (mboxes.Count == 1)
							selMBox = mboxes[0];
						else
							selMBox = App.myMailBoxName;
						SendFromOutbox(selMBox);
					}
				}
			}
			catch (Exception e)
			{
				if (App.DebugMode)
					App.DebugMsg("СОБЫТИЕ №1051:   " + e.Message);
			}
		}

		private void mRedirect2_Click(object sender, RoutedEventArgs e)
		{
			RedirectOriginalMessages();
		}

		#endregion

		private void _RefreshList()
		{
			try
			{
				_contactPanel.ItemsSource = _contactManager.GetContactCollection();
				if (!string.IsNullOrEmpty(_wordwheel.Text))
					_FilterWordwheel(null, null);
			}
			catch { }
		}

		#region УСКОРЕНИЯ ДЛЯ КОНТАКТОВ

		// Фильтрация
		private void _FilterWordwheel(object sender, TextChangedEventArgs e)
		{
			// Each keystroke stops and restarts the one-second timer, so filtering runs only after
			// typing pauses for a second.
			if (filterTimer != null && filterTimer.IsEnabled) filterTimer.Stop();
			if (filterTimer == null)
			{
				filterTimer = new System.Windows.Threading.DispatcherTimer();
				filterTimer.Interval = TimeSpan.FromSeconds(1);
				filterTimer.Tick += FilterTimerEvent;
			}
			filterTime = 0;
			filterTimer.Start();
		}
		private void FilterTimerEvent(object sender, EventArgs e)
		{
			filterTime += 1;
			if (filterTime < 1) return;
			if (filterTimer != null && filterTimer.IsEnabled) filterTimer.Stop();
			filterTime = 0;
			List<Contact> contactsFiltered = new List<Contact>();
			// An empty search shows the full collection again.
			if (string.IsNullOrEmpty(_wordwheel.Text))
				contactsFiltered.AddRange(_contactManager.GetContactCollection());
			else
			{
				string path = App.AddressBookPath;
				App.Inform("Подождите...", "Поиск контактов...");
				try
				{
					string text = _wordwheel.Text;
					foreach (Contact contact in AllContacts)
					{
						// A contact matches when it lies under the address-book path and its
						// default formatted name or default e-mail contains the text, ignoring
						// case.
						if ((contact.Path.IndexOf(path) == 0) &&
							(((contact.Names.Default != null && contact.Names.Default.FormattedName != null &&
							   contact.Names.Default.FormattedName.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)) ||
							  (contact.EmailAddresses.Default != null && contact.EmailAddresses.Default.Address != null &&
							   contact.EmailAddresses.Default.Address.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)))
							contactsFiltered.Add(contact);
					}
				}
				catch (Exception e2)
				{
					if (App.DebugMode)
						App.DebugMsg("СОБЫТИЕ №1265:   " + e2.Message);
				}
				// The wait notice is hidden even when matching threw.
				App.InformHide();
			}
			_contactPanel.ItemsSource = contactsFiltered;
		}

		#endregion

		#region РАЗНОЕ

		private void msPreview_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			msPreview.IsDropDownPressed = true;
		}

		private void mForward1_Click(object sender, RoutedEventArgs e)
		{
			// Holding either Shift key passes true to EditMailMessage.
			EditMailMessage("redirect", (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift)));
		}

		private void mForward2_Click(object sender, RoutedEventArgs e)
		{
			EditMailMessage("forward", (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift)));
		}

		private void mForward_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			EditMailMessage("redirect", (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift)));
		}

		#endregion

		/// <summary>
		/// Экспортировать адресную книгу в файл формата ZENRENIX CA TXT
		/// </summary>
		private void _OnExportDPCATXT(object sender, RoutedEventArgs e)
		{
			string filename = App.dlgSaveFileName(new System.Windows.Interop.WindowInteropHelper(this).Handle, "AddrBookCA.txt", "Текстовая адресная книга Zenrenix CA");
			if (!string.IsNullOrEmpty(filename))
			{
				// Any existing file is deleted before exporting, and the result code is shown to
				// the user.
				App.DeleteFile(filename);
				int rez = ExportContactsToZenreNixCATXT(filename, true, true, false);
				if (rez == 0)
					App.InformDialogue("Экспорт контактов успешно завершен!");
				else
					App.WarningDialogue(String.Format("Ошибка №{0} при экспорте контактов!", rez));
			}
		}

		private void SendContactsByEmailDP(object sender, RoutedEventArgs e)
		{
			try
			{
				string filename = "AddrBookCA.txt";
				string fullname = App.AddSlashPath(App.TempPath) + filename;
				// ExportContactsToZenreNixCATXT copies keys.sst into the folder of fullname, so it
				// is attached only when that copy succeeded.
				string fullnameKeys = App.TempPath + "keys.sst";
				App.WaitForDeleteFile(fullname);
				int rez = ExportContactsToZenreNixCATXT(fullname, true, true, false);
				if ((rez == 0) && (App.SafeFileExists(fullname)))
				{
					try
					{
						List<string> fns = new List<string>();
						fns.Add(fullname);
						if (App.SafeFileExists(fullnameKeys)) fns.Add(fullnameKeys);
						List<string> text = new List<string>();
						text.Add("Во вложении текстовая адресная книга в формате ZENRENIX CA TXT.");
						CreateMessageWithContent("", "content", App.myMailBoxName, filename, fns, false, "", "", "", text, filename, "", "", "", App.DateToStr(DateTime.Now), "", "", false, true);
					}
					catch
					{
						// If building the message fails, the temporary export file is removed.
						App.WaitForDeleteFile(fullname);
					}
				}
				else
					App.WarningDialogue(String.Format("Ошибка №{0} при экспорте контактов!", rez));
			}
			catch (Exception e2)
			{
				if (App.DebugMode)
					App.DebugMsg("СОБЫТИЕ №1447:   " + e2.Message);
			}
		}
	}
}
