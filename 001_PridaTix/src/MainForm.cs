/*
 * Loads the saved "profile" settings into App's static fields and this window's controls when a
 * session opens. It also handles the menu and ribbon commands that start a message, a contact or a
 * send/receive. It runs the address book: a ContactManager is opened on the profile folder or on a
 * group folder, groups are created as subfolders, and Telerik drag-and-drop is wired between the
 * contact list and the two address-book trees. The open book is held in _contactManager and
 * App.AddressBookPath, and every switch closes the old manager before a new one is built and its
 * CollectionChanged is hooked to _RefreshList. Most failures are caught and only reported through
 * App.DebugMsg when App.DebugMode is on.
 */
using Telerik.Windows;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.DragDrop;
using Telerik.Windows.Controls.TreeView;
using DP_WPF.Controls;
using DP_HtmlEditor;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using System.Windows.Markup;
using DP_WPF;
using HtmlAgilityPack;
using System.DirectoryServices;
using System.Web;
using DP_Contacts;

namespace PridaTix
{
    public partial class MainForm : System.Windows.Window
    {
        /// <summary>
        /// Reads each setting from the "profile" config section and applies it in turn. Some
        /// settings go straight into App fields, some go through the Open* helpers, and the
        /// remaining ones change controls on this window. An exception outside the small inner try
        /// blocks ends the method there, so every setting after the failing one keeps its earlier
        /// value.
        /// </summary>
        private void OpenSession()
        {
            //--------------  Session Settings
            try
            {
                // The comparison is case-insensitive and any value other than "false" turns the
                // mailto query on.
                App.AskSetMailTo = App.getConfig("profile", "QuerySetMailTo").ToLower() != "false";

                // A stored previous client is adopted only when it names a program other than this
                // application, and only when App.OldClient is still empty or points at this
                // application itself. A different client that is already set is therefore kept.
                string str = App.RemoveEndLineBreaks(App.getConfig("profile", "OldClient"));
                if (str.Length > 0)
                {
                    if (str.ToLower() != App.AppName.ToLower())
                    {
                        if (App.OldClient.Length == 0 || App.OldClient.ToLower() == App.AppName.ToLower())
                        {
                            App.OldClient = str;
                        }
                    }
                }

                // This follows the same rule as the previous client, but compares against
                // App.cmdMailTo instead of the application name.
                str = App.RemoveEndLineBreaks(App.getConfig("profile", "OldClient_Mailto"));
                if (str.Length > 0)
                {
                    if (str.ToLower() != App.cmdMailTo.ToLower())
                    {
                        if (App.OldClient_Mailto.Length == 0 || App.OldClient_Mailto.ToLower() == App.cmdMailTo.ToLower())
                        {
                            App.OldClient_Mailto = str;
                        }
                    }
                }
                // Falls back to an Outlook command line when neither the config nor earlier code
                // supplied a mailto command.
                if (App.OldClient_Mailto.Length == 0)
                {
                    App.OldClient_Mailto = "\"outlook.exe\" -c IPM.Note /m %1";
                }

                // The mailto ID has no self-comparison: the config value is taken whenever the
                // field is still empty.
                str = App.RemoveEndLineBreaks(App.getConfig("profile", "OldClient_MailtoID"));
                if (str.Length > 0)
                {
                    if (App.OldClient_MailtoID.Length == 0)
                    {
                        App.OldClient_MailtoID = str;
                    }
                }
                if (App.OldClient_MailtoID.Length == 0)
                {
                    App.OldClient_MailtoID = "Outlook.URL.mailto";
                }

                App.Header_XMailer = App.RemoveEndLineBreaks(App.getConfig("profile", "Header_XMailer"));
                App.Header_CustomFields = App.RemoveEndLineBreaks(App.getConfig("profile", "Header_CustomFields"));

                //Last session work
                LastSessionMailBox = App.getConfig("profile", "Last_Mailbox");
                LastSessionFolder = App.getConfig("profile", "Last_Folder");
                LastSessionSection = App.getConfig("profile", "Last_Section");

                OpenTheme(App.getConfig("profile", "Theme_UI"));
                OpenThemeIcons(App.getConfig("profile", "Theme_Icons"));

                // The current App.AppScale is passed as the second argument to StrToInt. The value
                // is a percentage: for example, 125 gives ScaleValue 1.25, while 100 leaves
                // ScaleValue as it was.
                App.AppScale = App.StrToInt(App.getConfig("profile", "AppScale"), App.AppScale);
                if (App.AppScale != 100)
                {
                    ScaleValue = App.AppScale / 100.0;
                }

                // Each flag sits in its own try block, so one bad read does not stop the flags
                // after it. Flags tested with == "true" are off unless the value is exactly "true"
                // in any case. Flags tested with !(== "false") are on unless the value is "false".
                try
                {
                    App.AutoSaveContactsIn = App.getConfig("profile", "AutoSaveContactsIn").ToLower() == "true";
                }
                catch { }

                try
                {
                    App.AutoSaveContactsSent = !(App.getConfig("profile", "AutoSaveContactsSent").ToLower() == "false");
                }
                catch { }

                try
                {
                    App.IsWhiteList = App.getConfig("profile", "IsWhiteList").ToLower() == "true";
                }
                catch { }

                try
                {
                    App.OpenContactChat = App.getConfig("profile", "OpenContactChat").ToLower() == "true";
                }
                catch { }

                try
                {
                    App.ShowUnreads = !(App.getConfig("profile", "ShowUnreads").ToLower() == "false");
                }
                catch { }
                
                try
                {
                    App.DoEmptyTemp = !(App.getConfig("profile", "DoEmptyTemp").ToLower() == "false");
                }
                catch { }
                
                try
                {
                    App.ReceiveDateNow = !(App.getConfig("profile", "ReceiveDateNow").ToLower() == "false");
                }
                catch { }

                try
                {
                    App.InternetSources = App.getConfig("profile", "InternetSources").ToLower() == "true";
                }
                catch { }
                
                try
                {
                    App.MinToTray = !(App.getConfig("profile", "MinToTray").ToLower() == "false");
                }
                catch { }

                try
                {
                    App.MinToTask = !(App.getConfig("profile", "MinToTask").ToLower() == "false");
                }
                catch { }

                // Each helper here loads and applies one more setting from the profile.
                OpenOfflineMode();
                OpenOnlineStartup();
                OpenTranspWnd();
                OpenCloseToTray();
                OpenConfirmDeleteMessage();
                OpenCryptCheckEmail();                
                OpenKeepUncryptedText();
                OpenAllowScripts();
                OpenShowHtmlAtt();
                OpenShowInfoBox();
                OpenApproveConfirms();
                OpenAutoOpenSMime();
                OpenSpellCheck();
                OpenSaveOnClose();
                OpenAutoSendFileAdvance();

                // Runs only after the flags above have been loaded.
                App.DeleteTempFiles();

                OpenContactsView();
                
                // The log level keeps its current value as the fallback, while the two buffer
                // sizes are read without a fallback argument.
                App.Transport_LogLevel = App.StrToInt(App.getConfig("profile", "Transport_LogLevel"), App.Transport_LogLevel);
                App.Transport_SendSockBuf = App.StrToInt(App.getConfig("profile", "Transport_SendSockBuf"));
                App.Transport_StreamBuf = App.StrToInt(App.getConfig("profile", "Transport_StreamBuf"));

                // Negative sizes are rejected. For example, a stored -1 leaves App.SizeOpenMIME at
                // the value it had before this read.
                int ny = App.StrToInt(App.getConfig("profile", "Size_OpenMIME"), App.SizeOpenMIME);
                if (ny < 0)
                {
                    ny = App.SizeOpenMIME;
                }
                App.SizeOpenMIME = ny;

                // An empty Message_Content setting becomes "Alternative".
                App.MailAlt = App.getConfig("profile", "Message_Content");
                if (App.MailAlt.Length == 0)
                {
                    App.MailAlt = "Alternative";
                }

                // Without the media editor, the plain editor is forced. Otherwise any stored name
                // other than MailEditor2 (compared case-insensitively) is replaced by MailEditor1,
                // so only these two editor names can result.
                if (!App.MediaEditor)
                {
                    App.MailEditor = "Simple";
                }
                else
                {
                    App.MailEditor = App.getConfig("profile", "Message_Editor_Default");
                    if (App.MailEditor.ToLower() != App.MailEditor2.ToLower())
                    {
                        App.MailEditor = App.MailEditor1;
                    }
                }

                App.MailEditorWindow = App.getConfig("profile", "Message_Editor_State");
                App.MailReaderWindow = App.getConfig("profile", "Message_Reader_State");

                OpenMailEditorWidthHeight();
                OpenMailReaderWidthHeight();
                OpenMailHeaderWidthHeight();
                OpenLogWidthHeight();

                // The window width and height have no fallback argument, while the reply area
                // height falls back to 34.
                App.CMWidth = App.StrToInt(App.getConfig("profile", "CM_Window_Width"));
                App.CMHeight = App.StrToInt(App.getConfig("profile", "CM_Window_Height"));
                App.CM_Reply_Height = App.StrToInt(App.getConfig("profile", "CM_Reply_Height"), 34);

                OpenMenuRibbon();                
                OpenMenuPlace();
                OpenToolbarSize();
                OpenConfirmMode();




                // From here on, a failed read is logged through App.DebugMsg instead of being
                // silently ignored.
                try
                {
                    App.AlwaysArchiveEXE = !(App.getConfig("profile", "Message_Editor_ArchiveEXE").ToLower() == "false");
                }
                catch (Exception exc) { if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №979:   " + exc.Message); } }


                try
                {
                    App.CloseReaderOnReply = !(App.getConfig("profile", "CloseReaderOnReply").ToLower() == "false");
                }
                catch (Exception exc) { if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №980:   " + exc.Message); } };

                try
                {
                    // App.defPreviewHTML decides what an unrecognised value means. When it is
                    // true, anything but "false" enables the HTML preview; when it is false, only
                    // "true" enables it.
                    if(App.defPreviewHTML)
                    {
                        App.PreviewHTML = App.getConfig("profile", "Preview_HTML").ToLower() != "false";
                    }
                    else
                    {
                        App.PreviewHTML = App.getConfig("profile", "Preview_HTML").ToLower() == "true";
                    }
                }
                catch (Exception exc) { if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №576:   " + exc.Message); } }

                // A missing value defaults to 5.0 and a negative value is reset to 5.0; zero is
                // kept as it is.
                App.Online_Period = App.StrToDbl(App.getConfig("profile", "Online_Period"), 5.0);
                if (App.Online_Period < 0.0)
                {
                    App.Online_Period = 5.0;
                }

                App.VideoDevice = App.getConfig("profile", "Video_Device");
                App.VideoCodec = App.getConfig("profile", "Video_Codec");
                App.SoundDevice = App.getConfig("profile", "Sound_Device");
                App.SoundCodec = App.getConfig("profile", "Sound_Codec");

                // The sound level defaults to 100. MaxPreviewLength defaults to 3000, and a
                // negative value is also reset to 3000.
                App.SoundLevel = App.StrToInt(App.getConfig("profile", "Sound_Level"), 100);
                App.MaxPreviewLength = App.StrToInt(App.getConfig("profile", "MaxPreviewLength"), 3000);

                if (App.MaxPreviewLength < 0)
                {
                    App.MaxPreviewLength = 3000;
                }

                string ss1 = "";
                try
                {
                    // Unprintable characters and every kind of line break are stripped from the
                    // stored path. It is applied only when the folder still exists; otherwise
                    // App.Path_Dialog_Open_Folder keeps its previous value. The next three dialog
                    // paths follow the same rule.
                    ss1 = App.UnprintableRemove(App.getConfig("profile", "Path_Dialog_Open_Folder")).Replace(Environment.NewLine, "").Replace("\r\n", "").Replace("\r", "").Replace("\n", "");
                    if (ss1.Length > 0)
                    {
                        if (Directory.Exists(ss1))
                        {
                            App.Path_Dialog_Open_Folder = ss1;
                        }
                    }
                }
                catch (Exception exc) { if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №981:   " + exc.Message); } }

                try
                {
                    ss1 = App.UnprintableRemove(App.getConfig("profile", "Path_Dialog_Open_Files")).Replace(Environment.NewLine, "").Replace("\r\n", "").Replace("\r", "").Replace("\n", "");
                    if (ss1.Length > 0)
                    {
                        if (Directory.Exists(ss1))
                        {
                            App.Path_Dialog_Open_Files = ss1;
                        }
                    }
                }
                catch (Exception exc) { if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №982:   " + exc.Message); } }

                try
                {
                    ss1 = App.UnprintableRemove(App.getConfig("profile", "Path_Dialog_Save_Files")).Replace(Environment.NewLine, "").Replace("\r\n", "").Replace("\r", "").Replace("\n", "");
                    if (ss1.Length > 0)
                    {
                        if (Directory.Exists(ss1))
                        {
                            App.Path_Dialog_Save_Files = ss1;
                        }
                    }
                }
                catch (Exception exc) { if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №983:   " + exc.Message); } }

                try
                {
                    ss1 = App.UnprintableRemove(App.getConfig("profile", "Path_Dialog_Save_Attachments")).Replace(Environment.NewLine, "").Replace("\r\n", "").Replace("\r", "").Replace("\n", "");
                    if (ss1.Length > 0)
                    {
                        if (Directory.Exists(ss1))
                        {
                            App.Path_Dialog_Save_Attachments = ss1;
                        }
                    }
                }
                catch (Exception exc) { if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №984:   " + exc.Message); } }


                // AutoHide recognises three values, compared case-insensitively. "true" only ticks
                // the menu item, while "fulltrue" and "fullfalse" call the matching view methods.
                // Any other value leaves the view unchanged.
                App.AutoHide = App.getConfig("profile", "AutoHide");

                if(App.AutoHide.ToLower()=="true")
                {
                    mAutoHide.IsChecked = true;
                }
                else if (App.AutoHide.ToLower() == "fulltrue")
                {
                    View_FullTrue();
                }
                else if (App.AutoHide.ToLower() == "fullfalse")
                {
                    View_FullFalse();
                }

                // Each side bar starts expanded unless its setting is "false".
                sfBar.IsExpanded = !(App.getConfig("profile", "SearchFoldersExpanded").ToLower() == "false");
                mbBar.IsExpanded = !(App.getConfig("profile", "MailBoxesExpanded").ToLower() == "false");
                rssBar.IsExpanded = !(App.getConfig("profile", "RssExpanded").ToLower() == "false");

                // Both options stay on unless they are set to "false".
                App.RecorderAutoClose = App.getConfig("profile", "Recorder_AutoClose").ToLower() != "false";
                App.SendNotifications = App.getConfig("profile", "Send_Notifications").ToLower() != "false";

                OpenSoundEffects();
                OpenSoundScheme();

            }
            catch (Exception exc) { if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №985:   " + exc.Message); } }
            //--------------  Session Settings
        }

        /// <summary>
        /// Opens the message editor with no recipient.
        /// </summary>
        private void mnNewMessage1_Click(object sender, RoutedEventArgs e)
        {
            WriteMessage("");
        }

        private void mnNewContact_Click(object sender, RoutedEventArgs e)
        {
            NewContact();
        }
        
        /// <summary>
        /// Acts only when the node under the context menu has a Uid. It sets ShowTr and ManualSR
        /// before the call, then passes that Uid as the second argument of SendReceive.
        /// </summary>
        private void fldSendReceive_Click(object sender, RadRoutedEventArgs e)
        {
            if(ContextItem.Uid.Length>0)
            {
                ShowTr = true;
                ManualSR = true;
                SendReceive("", ContextItem.Uid);
            }            
        }

        private void mShowTranspLog_Click(object sender, RoutedEventArgs e)
        {
            App.ShowTransportLog();
        }

        private void _OnNewContact(object sender, System.Windows.RoutedEventArgs e)
        {
            NewContact();
        }

        #region AddressBook
        /// <summary>
        /// Selects the profile node and points App.AddressBookPath back at the profile book. It
        /// then builds a ContactManager on that path. The two Tag assignments keep the book path
        /// and the plain header text, so that abook_group_Selected can later append a group name to
        /// the header.
        /// </summary>
        public void connectAddressBook()
        {
            try
            {
                if(abook_profile.IsSelected==false)
                {
                    abook_profile.IsSelected = true;
                }
            }
            catch(Exception exc) { if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №986:   " + exc.Message); } }

            App.AddressBookPath = App.AddressBookProfile;
            myContacts_Header.Text = abook_profile.Header.ToString();

            // The result of CheckAddressBookPath is ignored here; the ContactManager is created
            // either way.
            App.CheckAddressBookPath(App.AddressBookProfile);
            _contactManager = new ContactManager(App.AddressBookProfile, false);

            MyAddressBook.Tag = App.AddressBookPath;
            myContacts_Header.Tag = myContacts_Header.Text;
        }

        /// <summary>
        /// Disposes the current manager, stops the filter timer if it is running and clears the
        /// search box. _contactManager still refers to the disposed object afterwards, so callers
        /// assign a new manager next.
        /// </summary>
        private void CloseAddressBook()
        {
            try
            {
                if (_contactManager != null)
                {
                    _contactManager.Dispose();
                }
            }
            catch { }

            try
            {
                if (filterTimer != null && filterTimer.IsEnabled)
                {
                    filterTimer.Stop();
                }
                _wordwheel.Text = "";
            }
            catch (Exception exc) { if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №988:   " + exc.Message); } }
        }

        /// <summary>
        /// The order is close, connect, hook CollectionChanged, then refresh once. This way the
        /// list shows the new book at once and also updates on later changes. FillGroupsTree sits
        /// outside the try block, so the group tree is refilled even when opening the book failed.
        /// </summary>
        public void OpenAddressBook()
        {
            try
            {
                CloseAddressBook();
                connectAddressBook();
                _contactManager.CollectionChanged +=
                    (s, cc) =>
                    {
                        _RefreshList();
                    };
                _RefreshList();
            }
            catch (Exception exc) { if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №989:   " + exc.Message); } }
            FillGroupsTree(null, "");
        }
        
        #endregion

        /// <summary>
        /// Keeps ContentBar and the ribbon tab in step with the chosen side-bar section. Section 0
        /// also runs OpenSorting once. doFirstSoft is cleared only after OpenSorting succeeds, so a
        /// failed attempt is retried on the next switch to that section.
        /// </summary>
        private void bar_SelectedSectionChanged(object sender, RoutedPropertyChangedEventArgs<OutlookSection> e)
        {
            try
            {
                if (this.IsInitialized)
                {
                    ContentBar.SelectedIndex = bar.SelectedSectionIndex;

                    // is_prvBar is saved here and restored after the index changes, so anything
                    // those changes trigger cannot leave it altered.
                    bool oldPrv = is_prvBar;
                    if (ContentBar.SelectedIndex == 0)
                    {
                        MenuRibbon.SelectedTabIndex = 0;
                        if (doFirstSoft)
                        {
                            try
                            {
                                OpenSorting();
                                doFirstSoft = false;
                            }
                            catch (Exception exc) { if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №990:   " + exc.Message); } };
                        }
                    }
                    else if (ContentBar.SelectedIndex == 1)
                    {
                        MenuRibbon.SelectedTabIndex = 1;
                    }
                    is_prvBar = oldPrv;
                }
            }
            catch (Exception exc) { if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №991:   " + exc.Message); } }
        }

        /// <summary>
        /// Mirrors bar_SelectedSectionChanged in the other direction. Field widths are saved first,
        /// and only tabs 0 and 1 map to a bar section.
        /// </summary>
        private void MenuRibbon_SelectedTabIndexChanged(object sender, RoutedPropertyChangedEventArgs<int> e)
        {
            SaveFieldsWidths(true);

            try
            {
                if (MenuRibbon.SelectedTabIndex == 0)
                {
                    bar.SelectedSectionIndex = 0;
                }
                else if (MenuRibbon.SelectedTabIndex == 1)
                {
                    bar.SelectedSectionIndex = 1;
                }
            }
            catch (Exception exc) { if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №992:   " + exc.Message); } }
        }

        private void mContactMail_Click(object sender, RoutedEventArgs e)
        {
            MessageToContact();
        }

        

        private void _OnOpenContact(object sender, System.Windows.RoutedEventArgs e)
        {
            OpenContact();
        }

        private void MessageToContact()
        {
            string tmp = "";
            if (_contactPanel.SelectedItems.Count>0)
            {
                List<string> addr_list = new List<string>();

                foreach (object item in _contactPanel.SelectedItems)
                {
                    Contact cont = item as Contact;
                    if ((cont != null) && (cont.EmailAddresses!=null) && (cont.EmailAddresses.Count>0))
                    {
                        for (int i = 0; i < cont.EmailAddresses.Count; i++)
                        {
                            EmailAddress eAddress = cont.EmailAddresses[i];
                            if (!String.IsNullOrEmpty(eAddress.Address))
                            {
                                // The list holds lower-cased addresses, so the IndexOf test
                                // compares addresses without regard to case.
                                if ((addr_list.Count == 0) || (addr_list.IndexOf(eAddress.Address.ToLower()) < 0))
                                {
                                    // A separator is added only when an address is already
                                    // present, so the string never starts with ", ".
                                    if ((tmp.Length > 0) && (eAddress.Address.Length > 0))
                                    {
                                        tmp += ", ";
                                    }
                                    tmp += eAddress.Address;
                                    addr_list.Add(eAddress.Address.ToLower());
                                }
                            }
                        }
                    }
                }
            }

            // After spaces are removed, a single trailing comma is dropped, but only when the
            // string is longer than two characters.
            tmp = App.RemoveSpaces(tmp);
            if ((tmp.Length > 2) && (tmp.Substring(tmp.Length - 1) == ","))
            {
                tmp = tmp.Substring(0, tmp.Length - 1);
            }

            WriteMessage(tmp);
        }

        /// <summary>
        /// Walks the group tree recursively. It selects every node whose Tag equals mainTag,
        /// deselects all the others and expands the ancestors of each match. A null rootItems
        /// starts the walk at the top of MyAddressBookGroups.
        /// </summary>
        private void CheckGroupsSelected(ItemCollection rootItems, string mainTag)
        {
            if (rootItems == null)
            {
                rootItems = MyAddressBookGroups.Items;
            }

            try
            {
                if (rootItems.Count > 0)
                {
                    foreach (RadTreeViewItem nd in rootItems)
                    {
                        try
                        {
                            if (nd.Tag.ToString() == mainTag)
                            {
                                try
                                {
                                    RadTreeViewItem newNd = nd;
                                    while (newNd != null)
                                    {
                                        // The climb goes on while the parent's type name contains
                                        // "radtreeviewitem" and stops at the first parent that is
                                        // not a tree item, which is the tree itself.
                                        if ((newNd.Parent == null) || (newNd.Parent.GetType().ToString().ToLower().IndexOf("radtreeviewitem") < 0))
                                        {
                                            break;
                                        }
                                        else
                                        {
                                            newNd = (RadTreeViewItem)newNd.Parent;
                                            newNd.IsExpanded = true;
                                        }
                                    }
                                }
                                catch (Exception exc) { if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №993:   " + exc.Message); } };

                                nd.IsSelected = true;
                            }
                            else
                            {
                                nd.IsSelected = false;
                            }
                            // The recursion runs for every node, whether or not it matched, so
                            // nested groups are compared too.
                            CheckGroupsSelected(nd.Items, mainTag);
                        }
                        catch (Exception exc) { if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №1416:   " + exc.Message); } }
                    }
                }
            }
            catch (Exception exc) { if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №994:   " + exc.Message); } }
        }


        /// <summary>
        /// Switches the contact list to the folder of the selected group. The work runs only while
        /// GroupTime is 0. GroupTime becomes 1 here and returns to 0 only when this handler runs
        /// for a root-level item or when a group node is pressed.
        /// </summary>
        public void abook_group_Selected(object sender, RadRoutedEventArgs e)
        {
            try
            {
                abook_profile.IsSelected = false;

                if (GroupTime == 0)
                {
                    CheckGroupsSelected(null, ((RadTreeViewItem)sender).Tag.ToString());
                    GroupTime = 1;

                    string Path1 = ((RadTreeViewItem)sender).Tag.ToString();

                    // A missing group folder is created. If it still does not exist, the method
                    // returns with GroupTime already set to 1 and the current book left open.
                    if (!Directory.Exists(Path1))
                    {
                        Directory.CreateDirectory(Path1);
                    }
                    if (!Directory.Exists(Path1))
                    {
                        return;
                    }

                    App.AddressBookPath = Path1;
                    
                    CloseAddressBook();
                    // The header becomes the saved book header, two spaces, a dash, two spaces,
                    // then the group name.
                    myContacts_Header.Text = myContacts_Header.Tag.ToString() + "  -  " + ((RadTreeViewItem)sender).Header.ToString();
                    _contactManager = new ContactManager(App.AddressBookPath, false);
                    _contactManager.CollectionChanged +=
                        (s, cc) =>
                        {
                            _RefreshList();
                        };
                    _RefreshList();
                }

                // A root-level group has no ParentItem; this resets the guard for the next
                // selection.
                if (((RadTreeViewItem)sender).ParentItem == null)
                {
                    GroupTime = 0;
                }
            }
            catch (Exception exc) { if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №995:   " + exc.Message); } }
        }

        public void abook_Selected(object sender, RadRoutedEventArgs e)
        {
            abook_Selected(sender);
        }

        public void abook_Selected(object sender)
        {
            try
            {
                OpenAddressBook();
            }
            catch (Exception exc) { if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №996:   " + exc.Message); } }
        }

        /// <summary>
        /// An already selected profile node loses its selection when it is pressed.
        /// </summary>
        public void abook_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                if (((RadTreeViewItem)sender).IsSelected)
                {
                    ((RadTreeViewItem)sender).IsSelected = false;
                }
            }
            catch (Exception exc) { if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №997:   " + exc.Message); } }
        }
        /// <summary>
        /// Pressing a group resets the GroupTime guard and deselects the node. It also records the
        /// node in ContextItem2, which mNewContactGroup_Click uses as the parent when a group is
        /// created from the context menu.
        /// </summary>
        public void abook_group_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                GroupTime = 0;
                if (sender is RadTreeViewItem)
                {
                    ContextItem2 = (RadTreeViewItem)sender;
                }
                ((RadTreeViewItem)sender).IsSelected = false;
            }
            catch (Exception exc) { if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №998:   " + exc.Message); } }
        }

        /// <summary>
        /// Asks for a group name and creates it as a folder and as a tree node. Nothing happens if
        /// the address-book path check fails or if the name entered is empty.
        /// </summary>
        private void mNewContactGroup_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!App.CheckAddressBookPath(App.AddressBookPath))
                {
                    return;
                }

                string msg = "Создание группы";
                string Password =  App.InputDialogue(msg, "Введите название группы:", "");
                if (Password.Length > 0)
                {
                    // The group name becomes a folder name under the current address book path,
                    // or, from the context menu, under the group pressed (ContextItem2, where the
                    // node goes); for example, "Work" under C:\AB gives C:\AB\Work\. An existing
                    // folder counts as a duplicate group.
                    string Path1 = (sender is RadMenuItem && ContextItem2 != null ? ContextItem2.Tag.ToString() : App.AddressBookPath + "\\") + Password + "\\";
                    if (!Directory.Exists(Path1))
                    {
                        Directory.CreateDirectory(Path1);
                        // When the folder is still missing after CreateDirectory, the user is told
                        // the name has invalid characters and the tree is left unchanged.
                        if (!Directory.Exists(Path1))
                        {
                            App.InformDialogue(msg,"В названии погруппы присутствуют недопустимые символы!");
                            return;
                        }
                        
                        // The node is built like the other group nodes. Its Tag holds the folder
                        // path with a trailing backslash, and the same Selected and
                        // PreviewMouseDown handlers are attached so it behaves as a group.
                        RadTreeViewItem newNode = new RadTreeViewItem();
                        newNode.Focusable = false;
                        newNode.Header = Password;
                        newNode.Tag = Path1;
                        newNode.IsExpanded = false;
                        newNode.DefaultImageSrc = "/Images/PridaTix/vcard_group.png";

                        newNode.Selected += new EventHandler<RadRoutedEventArgs>(abook_group_Selected);
                        newNode.PreviewMouseDown += new System.Windows.Input.MouseButtonEventHandler(abook_group_PreviewMouseDown);
                        
                        // The node goes to the tree root when the tree is empty, or when nothing
                        // is selected and the command did not come from a menu item. From a menu
                        // item with a pressed group, it goes under ContextItem2. Otherwise it goes
                        // under the selected group, which is then expanded.
                        if ((MyAddressBookGroups.Items.Count == 0) || ((MyAddressBookGroups.SelectedItems.Count == 0) && (((sender as RadMenuItem) == null))))
                        {
                            MyAddressBookGroups.Items.Add(newNode);
                        }
                        else if (((sender as RadMenuItem) != null) && (ContextItem2 != null))
                        {
                            ContextItem2.Items.Add(newNode);
                            ContextItem2.IsExpanded = true;

                        }
                        else if (MyAddressBookGroups.SelectedItems.Count > 0)
                        {
                            ((RadTreeViewItem)MyAddressBookGroups.SelectedItem).Items.Add(newNode);
                            ((RadTreeViewItem)MyAddressBookGroups.SelectedItem).IsExpanded = true;
                        }
                    }
                    else
                    {
                        App.InformDialogue(msg,"Уже есть такая группа контактов!");
                    }
                }
            }
            catch (Exception exc) { if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №999:   " + exc.Message); } }
        }

        /// <summary>
        /// Wires drag-and-drop for the address book. The contact panel is a drag source that
        /// refuses itself as a destination. Both trees accept drops through
        /// OnMyAddressBookDropQuery and OnMyAddressBookGroupsDropQuery and handle them in
        /// OnDropInsideMyAddressBookDropInfo.
        /// </summary>
        private void InitDragAB()
        {
            try
            {
                MyAddressBook.PreviewDragStarted += new Telerik.Windows.Controls.RadTreeViewDragEventHandler(HandlePreviewDragStarted);
                MyAddressBook.PreviewDragEnded += new Telerik.Windows.Controls.RadTreeViewDragEndedEventHandler(HandlePreviewDragEnded);
                MyAddressBookGroups.PreviewDragEnded += new Telerik.Windows.Controls.RadTreeViewDragEndedEventHandler(HandlePreviewDragEnded);

                RadDragAndDropManager.AddDropQueryHandler(_contactPanel, OnDropQuery);
                RadDragAndDropManager.AddDropInfoHandler(_contactPanel, OnListViewDropInfo);

                RadDragAndDropManager.AddDragQueryHandler(_contactPanel, OnMyAddressBookDragQuery);

                // The true argument makes these handlers run even after another handler has marked
                // the drop query handled.
                MyAddressBook.AddHandler(RadDragAndDropManager.DropQueryEvent, new EventHandler<DragDropQueryEventArgs>(OnMyAddressBookDropQuery), true);
                MyAddressBookGroups.AddHandler(RadDragAndDropManager.DropQueryEvent, new EventHandler<DragDropQueryEventArgs>(OnMyAddressBookGroupsDropQuery), true);

                RadDragAndDropManager.AddDropInfoHandler(MyAddressBook, new EventHandler<DragDropEventArgs>(OnDropInsideMyAddressBookDropInfo));
                RadDragAndDropManager.AddDropInfoHandler(MyAddressBookGroups, new EventHandler<DragDropEventArgs>(OnDropInsideMyAddressBookDropInfo));
            }
            catch (Exception exc) { if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №1000:   " + exc.Message); } }
           
        }

        /// <summary>
        /// Marking the preview drag start handled keeps the address-book tree from starting a drag
        /// of its own nodes.
        /// </summary>
        private void HandlePreviewDragStarted(object sender, RadTreeViewDragEventArgs e)
        {
            try
            {
                e.Handled = true;
            }
            catch (Exception exc) { if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №1001:   " + exc.Message); } }
        }

        /// <summary>
        /// Registered on both trees, so neither tree finishes a drag of its own nodes; drops are
        /// handled by the drop-info handlers instead.
        /// </summary>
        private void HandlePreviewDragEnded(object sender, RadTreeViewDragEndedEventArgs e)
        {
            try
            {
                e.Handled = true;
            }
            catch (Exception exc) { if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №1002:   " + exc.Message); } }
        }

        private void OnDropQuery(object sender, DragDropQueryEventArgs e)
        {
            try
            {
                // The contact panel refuses to be a drop target for its own drags: the destination
                // query is answered false and the source query is left alone, so dragging out of
                // the list still works.
                if (e.Options.Status == DragStatus.DropDestinationQuery)
                {
                    e.QueryResult = false;
                    e.Handled = true;
                }
            }
            catch (Exception exc) { if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №1003:   " + exc.Message); } }
        }

        /// <summary>
        /// Keeps the drag cue in step with the drop status. A possible drop shows the cue as
        /// allowed with no tooltip, and an impossible one clears both the action content and the
        /// tooltip.
        /// </summary>
        private void OnListViewDropInfo(object sender, DragDropEventArgs e)
        {
            try
            {
                TreeViewDragCue dragCue = e.Options.DragCue as TreeViewDragCue;
                if (e.Options.Status == DragStatus.DropPossible && dragCue != null)
                {
                    dragCue.IsDropPossible = true;
                    dragCue.DragTooltipContent = null;                    
                }
                if (e.Options.Status == DragStatus.DropImpossible && dragCue != null)
                {
                    dragCue.IsDropPossible = false;
                    dragCue.DragActionContent = null;
                    dragCue.DragTooltipContent = null;
                }
            }
            catch (Exception exc) { if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №1004:   " + exc.Message); } }
        }

        /// <summary>
        /// Decides whether a drag may start from the contact panel. While NoDragContact is set the
        /// drag is refused, and Handled stays false so other handlers still see the query.
        /// Otherwise the drag is accepted. When contacts are selected, the arrow cue is built from
        /// the CustomArrowTemplate resource at opacity 0.4, the tree drag cue starts as allowed,
        /// and both take the theme in telerik.
        /// </summary>
        private void OnMyAddressBookDragQuery(object sender, DragDropQueryEventArgs e)
        {
            try
            {
                if (NoDragContact)
                {
                    e.QueryResult = false;
                    e.Handled = false;
                    return;
                }
                if (e.Options.Status == DragStatus.DragQuery)
                {
                    e.QueryResult = true;
                    e.Handled = true;
                    // With nothing selected the drag is still accepted, but no arrow or drag cue
                    // is set up.
                    if (_contactPanel.SelectedItems.Count == 0)
                    {
                        return;
                    }

                    ContentControl arrowCue = RadDragAndDropManager.GenerateArrowCue();
                    arrowCue.Template = this.Resources["CustomArrowTemplate"] as ControlTemplate;
                    StyleManager.SetTheme(arrowCue, telerik);
                    e.Options.ArrowCue = arrowCue;

                    e.Options.ArrowCue.Padding = new Thickness(0, 0, 0, 0);
                    e.Options.ArrowCue.Opacity = 0.4;
                    TreeViewDragCue dragCue = new TreeViewDragCue();
                    StyleManager.SetTheme(dragCue, telerik);
                    dragCue.IsDropPossible = true;
                    e.Options.DragCue = dragCue;
                }
                // Destination queries raised through this handler are also accepted.
                if (e.Options.Status == DragStatus.DropDestinationQuery)
                {
                    e.QueryResult = true;
                    e.Handled = true;
                }
            }
            catch (Exception exc) { if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №1005:   " + exc.Message); } }
        }
    }
}
