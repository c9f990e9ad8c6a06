/*
 * Keeps the main window in step with the message list. ReloadMailList reloads the current folder's
 * list under a re-entry guard with the info box muted, then refreshes unread counts and calls
 * InitSelectedMail. setMenuEnabled then sets which main-menu and context-menu commands are enabled
 * and visible, based on the selection flag, ListIsMail, the RSS flag, the open message and the
 * current folder; it hands the attachment command to SaveAttachmentsEnabled. OpenSorting restores
 * a per-folder sort read from a text file, and fldInfo_Click shows statistics for a right-clicked
 * folder taken from two XML files. Most failures are caught and, in debug mode, reported through
 * App.DebugMsg with a numbered event tag.
 */
using Telerik.Windows.Controls;
using HtmlAgilityPack;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using System.Windows.Media.Animation;
using DP_Contacts;
using DP_Email.Net;
using DP_WPF;
using DP_HtmlEditor;
using System.Linq;
using System.Windows.Interop;
using System.Web;
using System.Net.Mail;
using System.Windows.Controls.Primitives;
using Telerik.Windows.Controls.Navigation;
using System.Management;
using System.Windows.Markup;
using System.Xml.Linq;


namespace PridaTix
{
    /// <summary>
    /// MainForm.xaml
    /// </summary>
    public partial class MainForm : System.Windows.Window, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
    {
		/// <summary>
		/// Reloads the visible message list for whatever folder or search folder is current and
		/// tries to keep the selection position. It ends by calling InitSelectedMail so the menus
		/// and preview match the reloaded list.
		/// </summary>
		private void ReloadMailList()
		{
			// Re-entry guard: a call that arrives while a reload is already running returns at
			// once instead of nesting a second LoadMailList.
			if (this.isReloaded)
			{
				return;
			}
			// The flag is cleared at the end of the method. Every exception inside is swallowed by
			// the outer catch, so the reset is always reached.
			this.isReloaded = true;

			try
			{
				if (!App.winShutdown)
				{
					// -1 means no selection. It is passed on to LoadMailList and stays -1 if
					// reading SelectedIndex throws.
					int a = -1;
					try
					{
						a = this.myListView.SelectedIndex;
						if ((a >= 0))
						{
							// Remembers the currently open message as the last viewed one before
							// the list is rebuilt, but only when a row is actually selected.
							this.LastViewEmail = this.myMailObj;
						}
					}
					catch
					{
						a = -1;
					}

                    // The info box is switched off for the reload and the previous value is put
                    // back afterwards. Both risky calls in between have their own catch blocks, so
                    // the restore line is reached even if they fail.
                    bool showInfo = App.ShowInfoBox;
                    App.ShowInfoBox = false;

                    try
                    {
                        // When SF is set, the list is loaded from the selected search folder's
                        // Tag, not from XMLFolderName.
                        if (this.SF)
                        {
                            this.LoadMailList(((System.Windows.FrameworkElement)this.SelectedSearchFolder).Tag.ToString(), a, false);
                        }

                        else if ((this.XMLFolderName.ToLower() == "inbox") ||
                            (this.XMLFolderName.ToLower() == "outbox") ||
                            (this.XMLFolderName.ToLower() == "sent") ||
                            (this.XMLFolderName.ToLower() == "confirms"))
                        {
                            // The four standard folders are compared case-insensitively and are
                            // always reloaded.
                            this.LoadMailList(this.XMLFolderName, a, false);

                        }
                        else
                        {
                            // Any other folder is reloaded only if the current mailbox appears in
                            // NewMessagesMB. The comparison ignores case, and the loop stops at
                            // the first match so the list loads at most once.
                            foreach (string MB in this.NewMessagesMB)
                            {
                                if (MB.ToLower() == App.myMailBoxName.ToLower())
                                {
                                    this.LoadMailList(this.XMLFolderName, a, false);
                                    break;
                                }

                            }

                        }
                    }
                    catch (Exception exM_RML)
                    {
                        if (App.DebugMode)
                            App.DebugMsg("СОБЫТИЕ №1409:   " + exM_RML.Message);
                    }

                    try
                    {
                        // Unread counters are refreshed even when the list load above failed.
                        this.ShowUnreads("");
                    }
                    catch { }

                    App.ShowInfoBox = showInfo;
					// Resets the send/receive timer after every reload that was not skipped by
					// App.winShutdown.
					this.SendReceiveTime = 0.0000000;
				}

				this.InitSelectedMail();
			}
			catch
			{
			}

			this.isReloaded = false;
		}

		/// <summary>
		/// Sets IsEnabled and Visibility for the main-menu items (m…) and context-menu items (mc…).
		/// Three inputs drive it: the enabled argument, ListIsMail and RSSpop3. Folder-management
		/// commands depend only on whether the folder tree has any items.
		/// </summary>
		private void setMenuEnabled(bool enabled)
		{
			// Mailbox and folder commands ignore the enabled argument. They are enabled whenever
			// mailfolders holds at least one item, even with no message selected.
			var NotEmptyFolders = ((System.Windows.Controls.ItemsControl)mailfolders).Items.Count > 0;

			((System.Windows.UIElement)mMailboxDelete).IsEnabled = NotEmptyFolders;
			((System.Windows.UIElement)mMailboxSettings).IsEnabled = NotEmptyFolders;
			((System.Windows.UIElement)mMailboxRules).IsEnabled = NotEmptyFolders;
			((System.Windows.UIElement)mScanFolders).IsEnabled = NotEmptyFolders;

			((System.Windows.UIElement)mImport_emls).IsEnabled = NotEmptyFolders;
			((System.Windows.UIElement)mExport_emls).IsEnabled = NotEmptyFolders;
			((System.Windows.UIElement)mExport_folders).IsEnabled = NotEmptyFolders;


			((System.Windows.UIElement)mOpenMail).IsEnabled = enabled;
			((System.Windows.UIElement)mPrint).IsEnabled = enabled;
			((System.Windows.UIElement)mSave).IsEnabled = enabled;

			((System.Windows.UIElement)mForward).IsEnabled = enabled;
			((System.Windows.UIElement)mForward1).IsEnabled = enabled;

			this.mcOpenMail.IsEnabled = enabled;
			this.mcPrint.IsEnabled = enabled;
			this.mcSave.IsEnabled = enabled;

			this.mcForward.IsEnabled = enabled;
			this.mcMoveToFolder.IsEnabled = enabled;
			this.mcRename.IsEnabled = enabled;

			// var_0 turns the enabled argument into a visibility value. It is recomputed further
			// down after enabled may have been forced to false.
			System.Windows.Visibility var_0 = System.Windows.Visibility.Visible;
			if ((!enabled))
			{
				var_0 = System.Windows.Visibility.Collapsed;
			}


			this.mcOpenMail.Visibility = var_0;
			this.mcPrint.Visibility = var_0;
			this.mcSave.Visibility = var_0;
			this.mcForward.Visibility = var_0;
			this.mcSearchMails2.Visibility = this.mcForward.Visibility;

			if ((this.RSS))
			{
				((System.Windows.Controls.ContentControl)mSave).Content = (object)"Сохранить";
			}
			else
			{
				((System.Windows.Controls.ContentControl)mSave).Content = (object)"Сохранить сообщение";
				// Refresh is called only on the non-RSS branch, after the label changes to the
				// longer text.
				this.mSave.Refresh();
			}

			try
			{
				// Brings the preview pane back when a message becomes usable while the pane is
				// collapsed. The single & evaluates every operand, so prvBar.Visibility is read
				// even when is_prvBar is false.
				if (((this.is_prvBar && (this.prvBar.Visibility == System.Windows.Visibility.Collapsed)) & enabled))
				{
					this.PreviewShow();
				}
			}
			catch (Exception exM_1461)
			{
				if (App.DebugMode)
					App.DebugMsg("СОБЫТИЕ №1461:   " + exM_1461.Message);
			}


			System.Windows.Visibility var_3 = System.Windows.Visibility.Visible;

			// When the list does not hold mail, enabled is forced false and var_3 is Collapsed.
			// Every command set after this point therefore needs both a usable selection and a
			// mail list. For example, enabled=true with ListIsMail=false leaves Open/Print/Save
			// (set above) enabled, but disables and hides Reply, Forward and Redirect.
			if ((!this.ListIsMail))
			{
				enabled = false;
				var_3 = System.Windows.Visibility.Collapsed;
			}

			bool RSSpop3 = (((this.RSS && (this.myMailObj != null) && !(this.myMailObj.Charset1.ToLower().IndexOf("pop3://") < 0))));

			((System.Windows.UIElement)mForward2).IsEnabled = enabled;
			((System.Windows.UIElement)mRedirect2).IsEnabled = enabled;
			this.mcRedirect2.IsEnabled = enabled;

			// For such items, Reply and Reply All are enabled and shown whatever the enabled
			// argument or list type.
			if (RSSpop3)
			{
				this.mcReply.IsEnabled = true;
				this.mcReplyAll.IsEnabled = true;
				((System.Windows.UIElement)mReply2).IsEnabled = true;
				((System.Windows.UIElement)mReplyAll).IsEnabled = true;
			}
			else
			{
				this.mcReply.IsEnabled = enabled;
				this.mcReplyAll.IsEnabled = enabled;
				((System.Windows.UIElement)mReply2).IsEnabled = enabled;
				((System.Windows.UIElement)mReplyAll).IsEnabled = enabled;
			}


			((System.Windows.UIElement)mMailHeader).IsEnabled = enabled;

			((System.Windows.UIElement)mSaveContact).IsEnabled = enabled;

			((System.Windows.UIElement)mContactMessages).IsEnabled = (enabled && this.myMailObj != null && this.myMailObj.From.Replace(" ", "") != "");

			this.mcMailHeader.IsEnabled = enabled;
			this.mcSaveContact.IsEnabled = enabled;

			// var_0 is recomputed here because enabled may have changed since the first
			// computation.
			var_0 = System.Windows.Visibility.Visible;
			if ((!enabled))
			{
				var_0 = System.Windows.Visibility.Collapsed;
			}
			this.mcSaveContact.Visibility = var_0;


			((System.Windows.UIElement)mForward2).Visibility = var_3;
			((System.Windows.UIElement)mRedirect2).Visibility = var_3;
			this.mcRedirect2.Visibility = var_3;

			if (RSSpop3)
			{
				this.mcReply.Visibility = System.Windows.Visibility.Visible;
				this.mcReplyAll.Visibility = System.Windows.Visibility.Visible;
				((System.Windows.UIElement)mReply2).Visibility = System.Windows.Visibility.Visible;
				((System.Windows.UIElement)mReplyAll).Visibility = System.Windows.Visibility.Visible;
			}
			else
			{
				// Outside the RSSpop3 case, the context-menu Reply items follow the combined
				// enabled state, while the main-menu Reply items follow only the list type.
				this.mcReply.Visibility = var_0;
				this.mcReplyAll.Visibility = var_0;
				((System.Windows.UIElement)mReply2).Visibility = var_3;
				((System.Windows.UIElement)mReplyAll).Visibility = var_3;
			}

			this.mcMailHeader.Visibility = var_0;
			((System.Windows.UIElement)mMailHeader).Visibility = var_3;

			this.mcMoveToFolder.Visibility = var_3;
			this.mcRename.Visibility = var_3;

			// Save is hidden for RSSpop3 items, and also when the list is not mail and
			// App.WinWordExists is false. The context-menu Save copies the main-menu result.
			if ((RSSpop3 || ((!App.WinWordExists && (!this.ListIsMail)))))
			{
				((System.Windows.UIElement)mSave).Visibility = System.Windows.Visibility.Collapsed;
			}
			else
			{
				((System.Windows.UIElement)mSave).Visibility = System.Windows.Visibility.Visible;
			}

			this.mcSave.Visibility = ((System.Windows.UIElement)mSave).Visibility;


			this.SaveAttachmentsEnabled(enabled);


			// With App.LockDeleteMsgs set, deleting is disabled in the "deleted" folder whatever
			// the selection.
			if (App.LockDeleteMsgs && xmlFolderName.ToLower() == "deleted")
			{
				((System.Windows.UIElement)mDelete).IsEnabled = false;
				this.mcDelete.IsEnabled = false;
			}
			else
			{
                ((System.Windows.UIElement)mDelete).IsEnabled = enabled;
                this.mcDelete.IsEnabled = enabled;
            }

			((System.Windows.UIElement)mNotSpam).IsEnabled = enabled;
			((System.Windows.UIElement)mSpam).IsEnabled = enabled;

			this.mcNotSpam.IsEnabled = enabled;
			this.mcSpam.IsEnabled = enabled;


			var_0 = System.Windows.Visibility.Visible;
			if ((!enabled))
			{
				var_0 = System.Windows.Visibility.Collapsed;
			}

			this.mcSaveAttachments.Visibility = var_0;

			// Delete and the folder's delete/repair entries are shown only for mail lists. In the
			// "deleted" folder with App.LockDeleteMsgs set, they are hidden as well.
			if (var_3 == System.Windows.Visibility.Visible)
			{
				if (App.LockDeleteMsgs && xmlFolderName.ToLower() == "deleted")
				{
					((System.Windows.UIElement)mDelete).Visibility = System.Windows.Visibility.Collapsed;
					this.mcDelete.Visibility = System.Windows.Visibility.Collapsed;
					((System.Windows.UIElement)fldDeleteMessages).Visibility = System.Windows.Visibility.Collapsed;
					((System.Windows.UIElement)fldRepareMessages).Visibility = System.Windows.Visibility.Collapsed;
					((System.Windows.UIElement)fldSeparator4).Visibility = System.Windows.Visibility.Collapsed;
				}
				else
				{
					((System.Windows.UIElement)mDelete).Visibility = var_3;
					this.mcDelete.Visibility = var_0;
					((System.Windows.UIElement)fldDeleteMessages).Visibility = var_3;
					((System.Windows.UIElement)fldRepareMessages).Visibility = var_3;
					((System.Windows.UIElement)fldSeparator4).Visibility = var_3;
				}
			}
			else
			{
				((System.Windows.UIElement)mDelete).Visibility = System.Windows.Visibility.Collapsed;
				this.mcDelete.Visibility = System.Windows.Visibility.Collapsed;
				((System.Windows.UIElement)fldDeleteMessages).Visibility = System.Windows.Visibility.Collapsed;
				((System.Windows.UIElement)fldRepareMessages).Visibility = System.Windows.Visibility.Collapsed;
				((System.Windows.UIElement)fldSeparator4).Visibility = System.Windows.Visibility.Collapsed;
			}

			this.mcNotSpam.Visibility = var_0;
			this.mcSpam.Visibility = var_0;

			// After this assignment, the context-menu Save Attachments visibility follows the list
			// type. Its enabled state is still decided by SaveAttachmentsEnabled.
			this.mcSaveAttachments.Visibility = var_3;
			((System.Windows.UIElement)mSaveContact).Visibility = var_3;
			((System.Windows.UIElement)mContactMessages).Visibility = var_3;

			if (var_3 == System.Windows.Visibility.Collapsed)
			{
				((System.Windows.UIElement)mSpam).Visibility = var_3;
				((System.Windows.UIElement)mNotSpam).Visibility = var_3;
			}
			else
			{
				// With exactly one message selected that has a sender, Spam or Not Spam is chosen
				// by the sender. A sender that App.AddressNotMyMailbox rejects gets neither entry.
				// Otherwise Not Spam is shown when App.canRemoveFromAntiSpam accepts the sender,
				// and Spam is shown when it does not.
				if (this.myMailObj != null && this.myListView.SelectedItem != null && this.myListView.SelectedItems.Count == 1 && !(string.IsNullOrEmpty(this.myMailObj.From)))
				{
					if (App.AddressNotMyMailbox(this.myMailObj.From))
					{
						if (App.canRemoveFromAntiSpam(this.myMailObj.From))
						{
							((System.Windows.UIElement)mSpam).Visibility = System.Windows.Visibility.Collapsed;
							((System.Windows.UIElement)mNotSpam).Visibility = System.Windows.Visibility.Visible;
						}
						else
						{
							((System.Windows.UIElement)mSpam).Visibility = System.Windows.Visibility.Visible;
							((System.Windows.UIElement)mNotSpam).Visibility = System.Windows.Visibility.Collapsed;
						}
					}
					else
					{
						((System.Windows.UIElement)mSpam).Visibility = System.Windows.Visibility.Collapsed;
						((System.Windows.UIElement)mNotSpam).Visibility = System.Windows.Visibility.Collapsed;
					}
				}
				else
				{
					// Without a single sender to judge, the folder decides: the "junk" folder
					// offers Not Spam, and every other folder offers Spam.
					if (this.xmlFolderName.ToLower() == "junk")
					{
						((System.Windows.UIElement)mSpam).Visibility = System.Windows.Visibility.Collapsed;
						((System.Windows.UIElement)mNotSpam).Visibility = System.Windows.Visibility.Visible;
					}
					else
					{
						((System.Windows.UIElement)mSpam).Visibility = System.Windows.Visibility.Visible;
						((System.Windows.UIElement)mNotSpam).Visibility = System.Windows.Visibility.Collapsed;
					}

				}
			}

			// The menu group is hidden only when all three of its commands (Spam, Not Spam,
			// Delete) ended up collapsed, so no empty group is left visible.
			if (((System.Windows.UIElement)mSpam).Visibility == System.Windows.Visibility.Collapsed && ((System.Windows.UIElement)mNotSpam).Visibility == System.Windows.Visibility.Collapsed && ((System.Windows.UIElement)mDelete).Visibility == System.Windows.Visibility.Collapsed)
			{
				((System.Windows.UIElement)mGroup1_3).Visibility = System.Windows.Visibility.Collapsed;
			}
			else
			{
				((System.Windows.UIElement)mGroup1_3).Visibility = System.Windows.Visibility.Visible;
			}

		}

		/// <summary>
		/// Enables the context-menu Save Attachments command only if at least one selected message
		/// has an attachment. When enabled is false, it is simply disabled.
		/// </summary>
		protected void SaveAttachmentsEnabled(bool enabled)
		{
			if (enabled)
			{
				bool SelectedAttachment = false;

				try
				{
					// The returned indexes are positions in the list's default collection view, so
					// they are resolved through that view to reach the sorted or filtered items.
					List<int> SelectedIndexes = SelectedItemIndexes(true, null);

					if (SelectedIndexes.Count > 0)
					{
						ListCollectionView ListView = (ListCollectionView)CollectionViewSource.GetDefaultView(myListView.ItemsSource);

						foreach (int indx in SelectedIndexes)
						{
							Mail SelectedMail = (Mail)ListView.GetItemAt(indx);
							// An Attachment value that is empty or exactly a single backslash
							// counts as no attachment. The scan stops at the first message that
							// has one.
							SelectedAttachment = SelectedMail.Attachment.Length > 0 && SelectedMail.Attachment != "\\";

							if (SelectedAttachment) break;
						}
					}
				}
				catch (Exception ex)
				{
					// If an exception interrupts the scan, the flag keeps the last value computed,
					// which is false when no message was checked yet.
					if (App.DebugMode)
						App.DebugMsg("СОБЫТИЕ №1462:   " + ex.Message);
				}

				((System.Windows.UIElement)this.mcSaveAttachments).IsEnabled = SelectedAttachment;
			}
			else
			{
				((System.Windows.UIElement)this.mcSaveAttachments).IsEnabled = false;
			}
		}

		/// <summary>
		/// Applies the saved sort for the current list by calling PerformSort once on the matching
		/// column header. If nothing is applied, it falls back to Received descending.
		/// </summary>
		public void OpenSorting()
		{
			bool HaveSort = false;
			try
			{
				// With RSS set, no file is read and the default sort below applies.
				if (!this.RSS)
				{
					// With SF set, the sort file is App.SearchFieldsFile. Otherwise it is
					// fields.srt inside the current folder of the current mailbox.
					string path = App.SearchFieldsFile;
					if ((!this.SF))
					{
						path = App.getMailFolderPath(this.xmlFolderName, App.myMailBoxName, false) + "fields.srt";
					}

					if ((path.Length > 0 && App.SafeFileExists(path)))
					{
						string xfld = App.TextFromFile(path, App.DP_Encoding).ToLower();
						if ((xfld.Length > 0))
						{
							// The file text is lowercased, so keywords match in any case. The
							// direction is descending unless the text contains "[ascending]"
							// anywhere.
							ListSortDirection dir = ListSortDirection.Descending;
							if ((xfld.IndexOf("[ascending]") >= 0))
							{
								dir = ListSortDirection.Ascending;
							}

							// secsort is always true here and is passed to every PerformSort call,
							// including the fallback.
							bool secsort = true;
							// Keywords are substring tests checked in a fixed order: importance,
							// flag, read, attachment, from, to, subject, file, received, size,
							// mailbox, foldername. The first one found wins. For example, "Subject
							// [Ascending]" becomes "subject [ascending]", matches none of the
							// earlier keywords, and sorts by Subject ascending. A text containing
							// both "from" and "subject" sorts by From.
							if ((xfld.IndexOf("importance") >= 0))
							{
								try
								{
									this.PerformSort(this.colHImp, dir, secsort);
									HaveSort = true;
								}
								catch (Exception exM_1465)
								{
									if (App.DebugMode)
										App.DebugMsg("СОБЫТИЕ №1465:   " + exM_1465.Message);
								}
							}
							else
							{
								if ((xfld.IndexOf("flag") >= 0))
								{
									try
									{
										this.PerformSort(this.colHFlag, dir, secsort);
										HaveSort = true;
									}
									catch (Exception exM_1466)
									{
										if (App.DebugMode)
											App.DebugMsg("СОБЫТИЕ №1466:   " + exM_1466.Message);
									}
								}
								else
								{
									if ((xfld.IndexOf("read") >= 0))
									{
										try
										{
											this.PerformSort(this.colHType, dir, secsort);
											HaveSort = true;
										}
										catch (Exception exM_1467)
										{
											if (App.DebugMode)
												App.DebugMsg("СОБЫТИЕ №1467:   " + exM_1467.Message);
										}
									}

									else
									{
										if ((xfld.IndexOf("attachment") >= 0))
										{
											try
											{
												this.PerformSort(this.colHAtt, dir, secsort);
												HaveSort = true;
											}
											catch (Exception exM_1468)
											{
												if (App.DebugMode)
													App.DebugMsg("СОБЫТИЕ №1468:   " + exM_1468.Message);
											}
										}
										else
										{
											if ((xfld.IndexOf("from") >= 0))
											{
												try
												{
													this.PerformSort(this.colHFrom, dir, secsort);
													HaveSort = true;
												}
												catch (Exception exM_1469)
												{
													if (App.DebugMode)
														App.DebugMsg("СОБЫТИЕ №1469:   " + exM_1469.Message);
												}
											}
											else
											{
												if ((xfld.IndexOf("to") >= 0))
												{
													try
													{
														this.PerformSort(this.colHTo, dir, secsort);
														HaveSort = true;
													}
													catch (Exception exM_1470)
													{
														if (App.DebugMode)
															App.DebugMsg("СОБЫТИЕ №1470:   " + exM_1470.Message);
													}
												}
												else
												{
													if ((xfld.IndexOf("subject") >= 0))
													{
														try
														{
															this.PerformSort(this.colHSubject, dir, secsort);
															HaveSort = true;
														}
														catch (Exception exM_1471)
														{
															if (App.DebugMode)
																App.DebugMsg("СОБЫТИЕ №1471:   " + exM_1471.Message);
														}
													}
													else
													{
														if ((xfld.IndexOf("file") >= 0))
														{
															try
															{
																this.PerformSort(this.colHFile, dir, secsort);
																HaveSort = true;
															}
															catch (Exception exM_1476)
															{
																if (App.DebugMode)
																	App.DebugMsg("СОБЫТИЕ №1476:   " + exM_1476.Message);
															}
														}
														else
														{

															if ((xfld.IndexOf("received") >= 0))
															{
																try
																{
																	this.PerformSort(this.colHReceived, dir, secsort);
																	HaveSort = true;
																}
																catch (Exception exM_1472)
																{
																	if (App.DebugMode)
																		App.DebugMsg("СОБЫТИЕ №1472:   " + exM_1472.Message);
																}
															}
															else
															{
																if ((xfld.IndexOf("size") >= 0))
																{
																	try
																	{
																		this.PerformSort(this.colHFSize, dir, secsort);
																		HaveSort = true;
																	}
																	catch (Exception exM_1473)
																	{
																		if (App.DebugMode)
																			App.DebugMsg("СОБЫТИЕ №1473:   " + exM_1473.Message);
																	}
																}
																else
																{
																	if ((xfld.IndexOf("mailbox") >= 0))
																	{
																		try
																		{
																			this.PerformSort(this.colHMailBox, dir, secsort);
																			HaveSort = true;
																		}
																		catch (Exception exM_1474)
																		{
																			if (App.DebugMode)
																				App.DebugMsg("СОБЫТИЕ №1474:   " + exM_1474.Message);
																		}
																	}
																	else
																	{
																		if ((xfld.IndexOf("foldername") >= 0))
																		{
																			try
																			{
																				this.PerformSort(this.colHFolderName, dir, secsort);
																				HaveSort = true;
																			}
																			catch (Exception exM_1475)
																			{
																				if (App.DebugMode)
																					App.DebugMsg("СОБЫТИЕ №1475:   " + exM_1475.Message);
																			}
																		}
																	}
																}
															}
														}
													}
												}
											}
										}
									}
								}
							}
						}
					}
				}
			}
			catch (Exception exOSo_1477)
			{
				if (App.DebugMode)
					App.DebugMsg("СОБЫТИЕ №1477:   " + exOSo_1477.Message);
			}

			// Reached when RSS is set, the file is missing or empty, no keyword matched, or the
			// chosen PerformSort threw.
			if ((!HaveSort))
			{
				try
				{
					this.PerformSort(this.colHReceived, ListSortDirection.Descending, true);
				}
				catch (Exception exM_1478)
				{
					if (App.DebugMode)
						App.DebugMsg("СОБЫТИЕ №1478:   " + exM_1478.Message);
				}
			}
		}

		/// <summary>
		/// Shows a dialog of statistics for the folder tree item in ContextItem: message count,
		/// unread count, distinct senders and recipients, disk size, location and number of nested
		/// folders.
		/// </summary>
		private void fldInfo_Click(object sender, Telerik.Windows.RadRoutedEventArgs e)
		{
			try
			{
				if ((((System.Windows.UIElement)this.ContextItem).Uid.Length > 0))
				{
					// Returns for a top-level item whose Tag equals its Uid, ignoring case. Only
					// other items get the statistics.
					if ((this.ContextItem == null || (this.ContextItem.ParentItem == null && ((System.Windows.FrameworkElement)this.ContextItem).Tag.ToString().ToLower() == ((System.Windows.UIElement)this.ContextItem).Uid.ToLower())))
					{
						return;
					}


					string FormName = "«" + ((System.Windows.Controls.HeaderedItemsControl)this.ContextItem).HeaderStringFormat + "»";
					string mbName = App.myMailBoxName;
					string str = "Сведения о почтовой папке " + FormName + " ящика «" + mbName + "»";
					// The folder tree of the current mailbox is read from mailfolders.xml in that
					// mailbox's directory. Without the file, nothing is shown.
					string xmlfile = App.MailFolderPath + mbName + @"\mailfolders.xml";

					if (!App.SafeFileExists(xmlfile)) return;

					App.Inform("Подождите...", "Идёт сбор сведений о почтовой папке...");

                    // Each folder element is expected to carry fEvent, fName and fParent children.
                    // These are read with Element(...).Value, so a missing child throws and the
                    // outer catch ends the method.
                    IEnumerable<System.Xml.Linq.XElement> collection = from c in System.Xml.Linq.XDocument.Load(xmlfile).Elements("folders").Elements("folder")
                                                                          select c;

					List<System.Xml.Linq.XElement> folders = new List<System.Xml.Linq.XElement>();

					foreach (System.Xml.Linq.XElement t2 in collection)
					{
						// The first folder collected is the one whose fEvent matches the item's
						// Tag and whose fName matches its HeaderStringFormat, both ignoring case.
						// Until that match is found, no folder is collected.
						if (folders.Count < 1)
						{
							if (t2.Element("fEvent").Value.ToLower() == ((System.Windows.FrameworkElement)this.ContextItem).Tag.ToString().ToLower() && t2.Element("fName").Value.ToLower() == ((System.Windows.Controls.HeaderedItemsControl)this.ContextItem).HeaderStringFormat.ToLower())
							{
								folders.Add(t2);
							}
						}

						else
						{
							// Later folders are added when their fParent equals the fEvent of any
							// folder already collected. This gathers all descendants, not only
							// direct children, but only those that appear after their ancestor in
							// the file.
							string pRef = t2.Element("fParent").Value.ToLower();
							if (pRef.Length > 0)
							{
								foreach (System.Xml.Linq.XElement f in folders)
								{
									string fRef = f.Element("fEvent").Value.ToLower();
									if (pRef == fRef)
									{
										folders.Add(t2);
										break;
									}
								}
							}
						}
					}

					if (folders.Count == 0)
					{
						App.InformHide();
						return;
					}

					// Every collected folder except the clicked one counts as nested. For example,
					// one child with one grandchild gives 3 - 1 = 2.
					int subFCount = (folders.Count - 1);
					string xVal = "";

					// The counts and size come from the right-clicked folder, through its Tag.
					string fldPath = App.getMailFolderPath(((System.Windows.FrameworkElement)this.ContextItem).Tag.ToString(), mbName, false);
					int mCount = 0;
					int mUnreads = 0;
					List<string> Senders = new List<string>();
					List<string> Recips = new List<string>();

					string cfl = fldPath + "messages.xml";

					if (App.SafeFileExists(cfl))
					{
						try
						{
                            IEnumerable<System.Xml.Linq.XElement> collection2 = from mail in System.Xml.Linq.XDocument.Load(cfl).Elements("folder").Elements("mail")
                                                                                  select mail;
							foreach (System.Xml.Linq.XElement mail in collection2)
							{
								try
								{
									// A message counts as unread when its Read text contains
									// "false". If the Read element is missing, the exception skips
									// the message entirely, so it is not counted at all.
									xVal = mail.Element("Read").Value.ToLower();
									if (xVal.Length > 0 && xVal.ToLower().IndexOf("false") >= 0)
									{
										mUnreads = (mUnreads + 1);
									}

									// The message is counted before From and To are read. A
									// message without From still adds to the total, but its
									// senders and recipients are skipped.
									mCount = (mCount + 1);

									xVal = mail.Element("From").Value.ToLower();
									if (xVal.Length > 0)
									{
										foreach (string adr in App.StrToEmails(xVal))
										{
											string sAdr = adr.ToLower().Replace(">", "").Replace("<", "").Replace(" ", "");

											bool NotFound = true;
											foreach (string uAdr in Senders)
											{
												if (uAdr.ToLower() == sAdr)
												{
													NotFound = false;
													break;
												}
											}

											// Senders and Recips hold only distinct normalized
											// addresses. Their counts are the figures shown in the
											// dialog.
											if (NotFound) Senders.Add(sAdr);
										}
									}

									xVal = mail.Element("To").Value.ToLower();
									if (xVal.Length > 0)
									{
										foreach (string adr in App.StrToEmails(xVal))
										{
											string sAdr = adr.ToLower().Replace(">", "").Replace("<", "").Replace(" ", "");

											bool NotFound = true;
											foreach (string uAdr in Recips)
											{
												if (uAdr.ToLower() == sAdr)
												{
													NotFound = false;
													break;
												}
											}

											if (NotFound) Recips.Add(sAdr);
										}
									}
								}
								catch { }
							}
						}
						catch (Exception exM_1479)
						{
							if (App.DebugMode)
								App.DebugMsg("СОБЫТИЕ №1479:   " + exM_1479.Message);
						}
					}
					string infoT = "";
					infoT += "ПАПКА:   " + FormName + "\r\n\r\n";
					infoT += "ВСЕГО ПИСЕМ:   " + mCount.ToString() + "\r\n";
					infoT += "НОВЫХ ПИСЕМ:   " + mUnreads.ToString() + "\r\n\r\n";
					infoT += "ОТПРАВИТЕЛЕЙ:   " + Senders.Count + "\r\n";
					infoT += "ПОЛУЧАТЕЛЕЙ:   " + Recips.Count + "\r\n\r\n";

					try
					{
						// The directory size goes through App.SizeToFSize for display. If
						// measuring fails, the size line is left out and the rest of the report is
						// still shown.
						infoT += "РАЗМЕР НА ДИСКЕ:   " + App.SizeToFSize(App.GetDirectorySize(new DirectoryInfo(fldPath)).ToString()) + "\r\n\r\n";
					}
					catch (Exception exM_1480)
					{
						if (App.DebugMode)
							App.DebugMsg("СОБЫТИЕ №1480:   " + exM_1480.Message);
					}

					infoT += "РАСПОЛОЖЕНИЕ:   " + fldPath + "\r\n\r\n";
					infoT += "ВЛОЖЕННЫХ ПАПОК:   " + subFCount.ToString();


					// The waiting notice is hidden before the modal dialog opens. It is hidden
					// again at the end of the method, which also covers failures after it was
					// shown.
					App.InformHide();
					App.InformDialogue(str, infoT, true, 640, 450);

				}
			}
			catch
			{
			}


			App.InformHide();
		}

		/// <summary>
		/// Shorter overload that forwards its six arguments and fixes the two extra parameters of
		/// the full ParseMessages to false and true.
		/// </summary>
		public int ParseMessages(string MbName, string InPath, string TmPath, string CurrentFile, bool isNewEMail, bool isReceiving)
		{
			return ParseMessages(MbName, InPath, TmPath, CurrentFile, isNewEMail, isReceiving, false, true);
		}

    }//Class
}//Namespace
