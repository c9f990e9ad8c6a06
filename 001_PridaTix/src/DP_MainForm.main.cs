/*
 * Manages the address-book side of the main window. It handles drag-and-drop of contacts and
 * contact groups onto tree items, creates contacts in bulk from free text, builds a group mailing,
 * and imports contacts from text files or from a converter object. Contact groups are folders on
 * disk: each tree item's Tag holds the folder path, and contacts are files inside those folders.
 * The drop-query handlers decide whether a drop is allowed and set the CopyContact and
 * CopyContactGroup flags from the Ctrl key; the drop handler then reads those flags to copy or
 * move the data. After changes, the cached AllContacts list is rebuilt by clearing
 * isInitedAllContacts and calling InitAllContacts, which walks the whole folder tree again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Input;
using System.IO;
using System.Management;
using System.Runtime.CompilerServices;
using HtmlAgilityPack;
using DP_WPF;
using DP_WPF.Controls;
using DP_Contacts;
using DP_Email.Net;
using DP_Email.Net.Cmc;
using DP_Email.Net.Imap;
using DP_Email.Net.Mime;
using DP_Email.Net.Pop3;
using DP_Email.Net.Security;
using DP_Email.Net.Smtp;
using System.Windows.Interop;
using DP_Capture;
using Microsoft.VisualBasic;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.DragDrop;
using Microsoft.Win32;

namespace PridaTix
{
    public partial class MainForm : Window
    {
        #region  --  Контакты  --

        /// <summary>
        /// Drop query for the address-book tree. It refuses a drop onto the tree itself or before
        /// or after an item, so a contact can only land inside an item. Any exception is only
        /// logged in debug mode, and QueryResult is left as it was.
        /// </summary>
        private void OnMyAddressBookDropQuery(object sender, DragDropQueryEventArgs e)
        {
            try
            {
                RadTreeViewItem row = e.Options.Destination as RadTreeViewItem;
                object b = e.Options.DragCue;

                // When Destination is the RadTreeView itself, the cast above gives null, and the
                // short-circuit keeps row from being dereferenced.
                if (e.Options.Destination is RadTreeView || row.DropPosition != DropPosition.Inside)
                {
                    e.QueryResult = false;
                }
            }
            catch (Exception x)
            {
                if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №1006:   " + x.Message); }
            }

        }
        /// <summary>
        /// Drop query for the groups tree. A source whose type name contains "radtreeviewitem" is a
        /// group being dragged; any other source is a contact. The Modifiers comparison uses ==, so
        /// only Ctrl held alone means copy, and Ctrl+Shift counts as move. The flags set here are
        /// read later by OnDropInsideMyAddressBookDropInfo, and the drop cue texts follow the same
        /// choice.
        /// </summary>
        private void OnMyAddressBookGroupsDropQuery(object sender, DragDropQueryEventArgs e)
        {
            try
            {
                RadTreeViewItem row = e.Options.Destination as RadTreeViewItem;
                object b = e.Options.DragCue;

                // Type.ToString gives the full type name, which is lowercased before the substring
                // test, so any type whose name contains this text matches.
                if (e.Options.Source.GetType().ToString().ToLower().IndexOf("radtreeviewitem") >= 0)
                {
                    CopyContactGroup = (Keyboard.Modifiers == ModifierKeys.Control);
                    if (CopyContactGroup)
                    {
                        MyAddressBookGroups.TextDropAfter = "Скопировать на уровень группы ";
                        MyAddressBookGroups.TextDropBefore = "Скопировать на уровень группы ";
                        MyAddressBookGroups.TextDropIn = "Скопировать в группу ";
                    }
                    else
                    {
                        MyAddressBookGroups.TextDropAfter = "Переместить на уровень группы ";
                        MyAddressBookGroups.TextDropBefore = "Переместить на уровень группы ";
                        MyAddressBookGroups.TextDropIn = "Переместить в группу ";
                    }
                }
                else
                {
                    CopyContact = (Keyboard.Modifiers == ModifierKeys.Control);
                    if (CopyContact)
                    {
                        MyAddressBookGroups.TextDropIn = "Скопировать в группу ";
                    }
                    else
                    {
                        MyAddressBookGroups.TextDropIn = "Переместить в группу ";
                    }
                }

                // The same type test is repeated: group drops are then checked against the folder
                // paths, and contact drops against the drop position only.
                if (e.Options.Source.GetType().ToString().ToLower().IndexOf("radtreeviewitem") >= 0)
                {
                    try
                    {
                        // Example with slash-terminated tags: dragging group "Work" (Tag
                        // C:\AB\Work\) inside C:\AB\Friends\ gives C:\AB\Friends\Work\. Dropping
                        // it before or after that item uses the parent C:\AB\, which gives
                        // C:\AB\Work\. That equals the source, so the drop is refused.
                        string source_folder = ((RadTreeViewItem)(e.Options.Source)).Header.ToString();
                        string dest_folder = App.AddSlashPath(e.Options.Destination.Tag.ToString());
                        if (row.DropPosition != DropPosition.Inside)
                        {
                            dest_folder = App.getParentFolder(dest_folder);
                        }
                        dest_folder = App.AddSlashPath(dest_folder + source_folder);
                        string source_Tag = e.Options.Source.Tag.ToString();
                        source_Tag = App.AddSlashPath(source_Tag);
                        // A destination that starts with the source path lies inside the source's
                        // own subtree, and a prefix test also covers the equal case. Empty paths
                        // and a source folder that no longer exists also refuse the drop.
                        if (dest_folder.Length == 0 || source_Tag.Length == 0
                            || !Directory.Exists(source_Tag) || dest_folder.ToLower().IndexOf(source_Tag.ToLower()) == 0 || dest_folder.ToLower() == source_Tag.ToLower())
                        {
                            e.QueryResult = false; //исходная группа не может переместиться в подгруппы или в себя ли в основные группы
                            return;
                        }
                    }
                    catch (Exception x)
                    {
                        if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №1007:   " + x.Message); }
                        // Any exception while resolving paths, such as a null Tag or header,
                        // refuses the drop instead of leaving the previous result.
                        e.QueryResult = false;
                        return;
                    }
                    // This line is reached only when the checks above pass without an exception.
                    e.QueryResult = true;
                    return;
                }
                else
                {
                    // Contacts dropped on the groups tree follow the same inside-only rule as the
                    // address-book tree.
                    if (e.Options.Destination is RadTreeView || row.DropPosition != DropPosition.Inside)
                    {
                        e.QueryResult = false;
                    }
                }
            }
            catch (Exception x)
            {
                if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №1008:   " + x.Message); }
            }
        }
        /// <summary>
        /// Drop handler, acting only when the status is DropComplete. It first makes sure the
        /// target folder exists, creating it if needed, and stops if it still does not exist. A
        /// dragged group folder is then copied or moved, according to CopyContactGroup. Otherwise
        /// the contacts selected in _contactPanel are copied as files, and the originals are
        /// deleted when moving. In both cases the AllContacts cache is rebuilt at the end.
        /// </summary>
        private void OnDropInsideMyAddressBookDropInfo(object sender, DragDropEventArgs e)
        {
            try
            {
                if (e.Options.Status == DragStatus.DropComplete)
                {
                    // The quoted target name is used only in the confirmation texts below.
                    string dest_folder_name = "«" + ((RadTreeViewItem)(e.Options.Destination)).Header.ToString() + "»";
                    string dest_folder = App.AddSlashPath(e.Options.Destination.Tag.ToString());

                    if (!Directory.Exists(dest_folder))
                    {
                        Directory.CreateDirectory(dest_folder);
                        if (!Directory.Exists(dest_folder))
                        {
                            return;
                        }
                    }

                    if (e.Options.Source.GetType().ToString().ToLower().IndexOf("radtreeviewitem") >= 0)
                    {
                        string mess = "Перенос группы контактов";
                        string source_folder = ((RadTreeViewItem)(e.Options.Source)).Header.ToString();
                        RadTreeViewItem r = e.Options.Destination as RadTreeViewItem;
                        // As in the drop query, a group dropped before or after an item lands in
                        // that item's parent folder and not inside the item.
                        if (r.DropPosition != DropPosition.Inside)
                        {
                            dest_folder = App.getParentFolder(dest_folder);
                        }
                        dest_folder = App.AddSlashPath(dest_folder + source_folder);
                        string source_Tag = e.Options.Source.Tag.ToString();
                        source_Tag = App.AddSlashPath(source_Tag);

                        if (!Directory.Exists(source_Tag))
                        {
                            return;
                        }

                        // An existing folder of the same name is overlaid only after the user
                        // confirms; declining leaves everything unchanged.
                        if (Directory.Exists(dest_folder) && !App.ConfirmDialogue(mess + " «" + source_folder + "»", "Группа контактов «" + source_folder + "» уже присутствует в группе контактов " + dest_folder_name + "! Произвести наложение?"))
                        {
                            return;
                        }

                        if (!Directory.Exists(dest_folder))
                        {
                            Directory.CreateDirectory(dest_folder);
                        }
                        if (!Directory.Exists(dest_folder))
                        {
                            return;
                        }

                        // The address book is closed while folders are copied or moved and opened
                        // again afterwards. Copy and move errors are only logged, so the address
                        // book is reopened even when the operation fails.
                        CloseAddressBook();

                        if (CopyContactGroup)
                        {
                            try
                            {
                                App.CopyFolder(source_Tag, dest_folder);
                            }
                            catch (Exception x)
                            {
                                if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №1009:   " + x.Message); }
                            }
                        }
                        else
                        {
                            try
                            {
                                App.MoveFolder(source_Tag, dest_folder);
                            }
                            catch (Exception x)
                            {
                                if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №1010:   " + x.Message); }
                            }
                        }

                        OpenAddressBook();
                    }
                    else if (e.Options.Source.ToString().ToLower().IndexOf(".contact") > 0)
                    {
                        string mess = "Перенос контакта";
                        if (_contactPanel.SelectedItems.Count == 0)
                        {
                            return;
                        }

                        // The selection is snapshotted into a list first. Deleting files below may
                        // fire CollectionChanged, which runs _RefreshList, and that must not
                        // change the collection being iterated.
                        List<Contact> Cs = new List<Contact>();
                        foreach (Contact cc in _contactPanel.SelectedItems)
                        {
                            Cs.Add(cc);
                        }
                        foreach (Contact contact in Cs)
                        {
                            try
                            {
                                string source_File = contact.Path;
                                string dest_File = dest_folder + App.ExtractFileName(source_File);
                                // Dropping a contact into its own folder makes the source and
                                // destination equal (compared without case). That contact is
                                // skipped, so its file is not copied onto itself and then deleted.
                                if (App.SafeFileExists(dest_File) && dest_File.ToLower() == source_File.ToLower())
                                {
                                    continue;
                                }

                                if (!App.SafeFileExists(source_File))
                                {
                                    continue;
                                }

                                // An existing file with the same name in the target is replaced
                                // only after confirmation. Declining skips just this contact; the
                                // others are still processed.
                                if (App.SafeFileExists(dest_File))
                                {
                                    string c_name = "«" + contact.Names.Default.FormattedName + "»";
                                    if (!App.ConfirmDialogue(mess + " " + c_name, "Контакт " + c_name + " уже присутствует в группе контактов " + dest_folder_name + "! Произвести замену?"))
                                    {
                                        continue;
                                    }
                                }

                                //перенос
                                System.IO.File.Copy(source_File, dest_File, true);
                                // The copy overwrites the target; the source is then removed only
                                // on a move, and only when App.isFileDioPostSystemFile returns
                                // false for it. Errors are logged per contact, so one failure does
                                // not stop the rest.
                                if (!CopyContact && !App.isFileDioPostSystemFile(source_File))
                                {
                                    System.IO.File.Delete(source_File);
                                }
                            }
                            catch (Exception x)
                            {
                                if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №1011:   " + x.Message); }
                            }
                        }
                    }
                    // The all-contacts list is rebuilt, as deleting a group does, so moved contacts
                    // are found under their new paths.
                    isInitedAllContacts = false;
                    InitAllContacts();
                }
            }
            catch (Exception x)
            {
                if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №1012:   " + x.Message); }
            }
        }

        /// <summary>
        /// Releasing a key over the panel resets the copy flag and the cue texts to move. The drop
        /// query reads Keyboard.Modifiers again on each query anyway.
        /// </summary>
        private void _contactPanel_KeyUp(object sender, KeyEventArgs e)
        {
            CopyContact = false;
            MyAddressBook.TextDropIn = "Переместить в адресную книгу ";
            MyAddressBookGroups.TextDropIn = "Переместить в группу ";
        }
        /// <summary>
        /// Resets the group copy flag in the same way once a key is released over the groups tree.
        /// </summary>
        private void MyAddressBookGroups_KeyUp(object sender, KeyEventArgs e)
        {
            CopyContactGroup = false;
        }
        /// <summary>
        /// Creates one contact for each distinct address that App.StrToEmails finds in the text,
        /// and returns how many were created. remain always holds the text after the last processed
        /// address, so an auto-name is the text between the previous address and this one.
        /// Duplicates are compared without case, but an address is recorded only after a contact is
        /// actually created. Empty input returns 0; an exception is logged and the count reached so
        /// far is returned.
        /// </summary>
        public int NewContactsFromString(string Contacts, string ContactPath, bool ShowDialog, bool isAutoName, bool canDuplicate = true)
        {
            int c_count = 0;
            try
            {
                if (Contacts.Length > 0)
                {
                    string[] emails = App.StrToEmails(Contacts);
                    if (emails.Count() > 0)
                    {
                        string remain = Contacts;
                        List<string> emaillist = new List<string>();
                        for (int i = 0; i < emails.Count(); i++)
                        {
                            string contact_name = "";
                            string email = emails[i];
                            if (email.Length > 0)
                            {
                                if (emaillist.Count == 0 || emaillist.IndexOf(email.ToLower()) < 0)
                                {
                                    if (isAutoName)
                                    {
                                        if (remain.Length > email.Length && remain.IndexOf(email) > 0)
                                        {
                                            contact_name = remain.Substring(0, remain.IndexOf(email));
                                            contact_name = App.StringToFilename(contact_name);
                                        }
                                        // A candidate longer than 35 characters that contains a
                                        // space is cut to the part from a space onward, searching
                                        // backwards from KOL_SCENA_STR characters before the end.
                                        // Substring(ii) keeps that space at the start.
                                        if (contact_name.Length > 35 && contact_name.IndexOf(" ") > 0)
                                        {
                                            for (int ii = contact_name.Length - KOL_SCENA_STR; ii > 0; ii--)
                                            {
                                                if (contact_name.Substring(ii, 1) == " ")
                                                {
                                                    contact_name = contact_name.Substring(ii);
                                                    break;
                                                }
                                            }
                                        }
                                        // A second pass searches back from the next-to-last
                                        // character, which finds the last space. Example: a
                                        // 50-character name whose last space is at index 40
                                        // becomes its final 10 characters, starting with that
                                        // space.
                                        if (contact_name.Length > 35 && contact_name.IndexOf(" ") > 0)
                                        {
                                            for (int ii = contact_name.Length - 2; ii > 0; ii--)
                                            {
                                                if (contact_name.Substring(ii, 1) == " ")
                                                {
                                                    contact_name = contact_name.Substring(ii);
                                                    break;
                                                }
                                            }
                                        }
                                        // The fallback keeps the last 35 characters, so a
                                        // 40-character name without spaces loses its first 5.
                                        if (contact_name.Length > 35)
                                        {
                                            contact_name = contact_name.Substring(contact_name.Length - 35);
                                        }
                                        contact_name = App.RemoveSpaces(contact_name);
                                    }
                                    else
                                    {
                                        contact_name = "";
                                    }

                                    // Only addresses that isNewContact accepts are created; in
                                    // dialog mode, known addresses are reported to the user
                                    // instead.
                                    if (isNewContact(email))
                                    {
                                        if (CreateContactAndSaveToFile(contact_name, email, ContactPath, "", ShowDialog, "", canDuplicate))
                                        {
                                            c_count++;
                                            emaillist.Add(email.ToLower());
                                        }
                                    }
                                    else
                                    {
                                        if (ShowDialog)
                                        {
                                            App.InformDialogue("Создание контакта", "Адрес " + email + " уже присутствует в контактах!");
                                        }
                                    }
                                }
                                // remain advances past the current address even when it was
                                // skipped, so the next name never includes this address. The
                                // search is case-sensitive.
                                remain = remain.Substring(remain.IndexOf(email) + email.Length);
                            }
                        }
                    }
                }
            }
            catch (Exception x)
            {
                if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №1013:   " + x.Message); }
            }
            return c_count;
        }
        private void mGroupMail_Click(object sender, RoutedEventArgs e)
        {
            MessageToGroup();
        }
        /// <summary>
        /// Builds a comma-separated list of every address of the contacts in _contactPanel and
        /// opens a new message to them. Items whose container is hidden are skipped. An item
        /// without a generated container gets a null lvi and is still included. Addresses are
        /// de-duplicated without case, in the order the contacts appear.
        /// </summary>
        private void MessageToGroup()
        {
            string emails = "";

            if (_contactPanel.Items.Count > 0)
            {
                List<string> AddrList = new List<string>();

                foreach (object item in _contactPanel.Items)
                {
                    Contact contact = item as Contact;
                    try
                    {
                        ListViewItem lvi = _contactPanel.ItemContainerGenerator.ContainerFromItem(contact) as ListViewItem;
                        if (lvi != null && lvi.Visibility != System.Windows.Visibility.Visible)
                        {
                            continue;
                        }
                    }
                    catch (Exception x)
                    {
                        if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №1014:   " + x.Message); }
                    }

                    if (contact != null && contact.EmailAddresses != null && contact.EmailAddresses.Count > 0)
                    {
                        for (int i = 0; i < contact.EmailAddresses.Count; i++)
                        {
                            EmailAddress email = contact.EmailAddresses[i];
                            if (!string.IsNullOrEmpty(email.Address))
                            {
                                if (AddrList.Count == 0 || AddrList.IndexOf(email.Address.ToLower()) < 0)
                                {
                                    if (emails.Length > 0 && email.Address.Length > 0)
                                    {
                                        emails += ", ";
                                    }
                                    emails += email.Address;
                                    AddrList.Add(email.Address.ToLower());
                                }
                            }
                        }
                    }
                }
            }
            // After spaces are removed, a trailing comma is cut off when the string is longer than
            // two characters.
            emails = App.RemoveSpaces(emails);
            if (emails.Length > 2 && emails.Substring(emails.Length - 1) == ",")
            {
                emails = emails.Substring(0, emails.Length - 1);
            }

            WriteMessage(emails);

        }

        // == Импортирование контактов ==========================================================================

        private void mContactImport_MouseDown(object sender, MouseButtonEventArgs e) 
        { 
            // Keeps the import drop-down drawn as pressed while the mouse is down on it;
            // MouseLeave releases it.
            mContactImport.IsDropDownPressed = true; 
        }
        private void mContactImport_MouseLeave(object sender, MouseEventArgs e) { mContactImport.IsDropDownPressed = false; }

        public void ImportFinallyMessage(int imp) { ImportFinallyMessage(imp, 0, 0); }
        /// <summary>
        /// Builds the end-of-import summary. The certificate line comes first and is followed by a
        /// line break. Next comes either the contact count or, when nothing was imported or
        /// updated, a "no new contacts" line. The errContacts value is reported as the updated
        /// count. Example: imp 0, impCert 2, errContacts 3 gives the certificate line, then an
        /// empty line, then the updated line.
        /// </summary>
        public void ImportFinallyMessage(int imp, int impCert, int errContacts = 0)
        {      
            string s = "";
            if (impCert>0)
            {
                s += "Импортировано сертификатов: " + impCert.ToString();
            }
            if (s != "") { s += "\r\n"; }
            if (imp > 0)
            {
                s += "Импортировано контактов: " + imp.ToString();
            }
            else if (errContacts == 0)
            {
                s += "Новые контакты не импортированы!";
            }
            if (errContacts > 0)
            {
                s += "\r\nОбновлено контактов: " + errContacts.ToString();
            }
            App.InformDialogue("Процесс импортирования завершен!",s);
        }
        /// <summary>
        /// Asks whether each contact's creation should be confirmed; NewContactsFromString receives
        /// the answer as ShowDialog.
        /// </summary>
        private bool isContactsRequestImport()
        {
            return App.ConfirmDialogue("Импорт контактов", "Показывать запрос на создание каждого контакта?");
        }
        /// <summary>
        /// Asks whether the text before each address should become the contact name; the answer
        /// becomes isAutoName.
        /// </summary>
        private bool isContactsAutoNameImport()
        {
            return App.ConfirmDialogue("Импорт контактов", "Использовать находящийся перед e-mail адресом текст как имя контакта?");
        }

        // -----------------------------------------------------------------------------------------
        private void _OnImportText(object sender, RoutedEventArgs e)   // Импорт TXT
        {
            // Text import. ImportKeysSST runs once, on the folder of the first chosen file. Each
            // file is read with its detected encoding. A file that contains both "ItemType;" and
            // "Buddy;" is parsed as semicolon-separated records. Any other file is scanned for
            // addresses, with line breaks replaced by spaces and canDuplicate set to false. The
            // wait notice covers the whole loop and is hidden even after an exception.
            List<string> files = App.dlgOpenFileNames(new WindowInteropHelper(this).Handle, "", "Формат TXT|*.txt|Текстовые файлы (*.*)|*.*");
            if (files.Count() == 0) { return; }
            int imp_count = 0;
            App.Inform("Подождите...", "Идёт импортирование...");
            try
            {
                if(files!=null && files.Count>0)
                {
                    string fp = App.ExtractFilePath(files[0]);
                    ImportKeysSST(fp);
                }
                foreach (string filename in files)
                {
                    if (filename.Length > 0 && App.SafeFileExists(filename))
                    {
                        string fileContent = App.TextFromFile(filename, App.getFileEncoding(filename));
                        if (fileContent.Length > 0)
                        {
                            //проверка на Jabber
                            
                            if (fileContent.IndexOf("ItemType;") >= 0 && fileContent.IndexOf("Buddy;") >= 0)
                            {
                                // Each line is trimmed, and only lines that start with "Buddy;"
                                // and split into exactly KOL_SCENA_STR fields are turned into
                                // contacts.
                                foreach (var itemLine in fileContent.Split('\n').ToList())
                                {
                                    string IL = App.RemoveSpaces(itemLine.Replace("\r", "").Replace("\n", ""));
                                    if (IL.IndexOf("Buddy;") == 0)
                                    {
                                        int ii2 = 0;
                                        var strctArray = IL.Split(';').ToList();
                                        if (strctArray.Count == KOL_SCENA_STR)
                                        {
                                            string phonew = "";
                                            string phone = "";
                                            string fax = "";
                                            string mail = "";

                                            foreach (var itemStrct in strctArray)
                                            {
                                                string IS = App.RemoveSpaces(itemStrct.Replace(";", ""));

                                                ii2++;
                                                if (IS.Length > 0)
                                                {
                                                    switch (ii2)
                                                    {
                                                        case 2:
                                                            phone = IS;
                                                            break;
                                                        case 6:
                                                            phonew = IS;
                                                            break;
                                                        case 7:
                                                            mail = IS;
                                                            break;
                                                        case 8:
                                                            fax = IS;
                                                            break;
                                                        default: continue;
                                                    }
                                                }
                                            }
                                            // A record becomes a contact only when field 6 is not
                                            // empty.
                                            if (phonew.Length > 0)
                                            {
                                                Contact contact = _contactManager.CreateContact();
                                                contact.Names.Default = App.UnprintableRemove(phonew);

                                                // When field 7 is not an address, the first field
                                                // with "@" after its first character becomes the
                                                // mail. The value taken from that field is cleared,
                                                // but a name already assigned to the contact stays.
                                                if (mail.Length <= 0 || mail.IndexOf("@") <= 0)
                                                {
                                                    ii2 = 0;
                                                    foreach (var itemStrct in strctArray)
                                                    {
                                                        string IS = App.RemoveSpaces(itemStrct.Replace(";", ""));
                                                        ii2++;
                                                        if (IS.Length > 0 && IS.IndexOf("@") > 0)
                                                        {
                                                            switch (ii2)
                                                            {
                                                                case 2:
                                                                    phone = "";
                                                                    break;
                                                                case 6:
                                                                    phonew = "";
                                                                    break;
                                                                case 7:
                                                                    mail = "";
                                                                    break;
                                                                case 8:
                                                                    fax = "";
                                                                    break;
                                                            }
                                                            mail = IS;
                                                            break;
                                                        }
                                                    }

                                                }


                                                if (mail.Length > 0 && mail.IndexOf("@") > 0)
                                                {

                                                    contact.EmailAddresses.Default = mail;
                                                }


                                                {
                                                    // The phone falls back to the fax, whose slot is
                                                    // then emptied. A fax is stored separately only when
                                                    // it differs from the phone. The order matters:
                                                    // values are saved into the contact, the contact is
                                                    // committed, then added to the AllContacts cache,
                                                    // and certificates are copied to duplicates only
                                                    // when there is a mail.
                                                    ContactInfo contactInfo = new ContactInfo(contact);
                                                    if (phone.Length > 0)
                                                    {
                                                        contactInfo.WorkPhone.Number = phone;
                                                    }
                                                    else if (fax.Length > 0)
                                                    {
                                                        phone = fax;
                                                        contactInfo.WorkPhone.Number = phone;
                                                        fax = "";
                                                    }

                                                    if (fax.Length > 0 && fax != phone)
                                                    {
                                                        contactInfo.WorkFax.Number = fax;
                                                    }

                                                    contactInfo.SaveToSource();

                                                    contact.CommitChanges();

                                                    ToAllContacts(contact);

                                                    if (mail.Length > 0)
                                                    {
                                                        CertToDuplicates(contact);
                                                    }

                                                    imp_count++;
                                                }

                                            }
                                        }
                                    }
                                }
                            }
                            else 
                            {
                                // Both questions are asked again for every file of this kind in
                                // the selection.
                                imp_count += NewContactsFromString(App.ReplaceLineBreaks(fileContent, " "), App.AddressBookPath, isContactsRequestImport(), isContactsAutoNameImport(), false);
                            }
                           
                        }
                    }
                }
            }
            catch (Exception x) { if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №1015:   " + x.Message); } }
            App.InformHide();
            if (files.Count() > 0)
            {
                ImportFinallyMessage(imp_count);
            }
        }
        
        /// <summary>
        /// Both closing and opening the context menu set NoDragContact; only a left-button release
        /// on the panel clears it.
        /// </summary>
        private void _contactPanel_ContextMenuClosing(object sender, ContextMenuEventArgs e)
        {
            NoDragContact = true;
        }

        private void _contactPanel_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            NoDragContact = true;
        }

        /// <summary>
        /// Clears NoDragContact once the left button is released over the contact panel.
        /// </summary>
        private void _contactPanel_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            NoDragContact = false;
        }
        
        // -----------------------------------------------------------------------------------------
        private void _OnImportOutlook(object sender, RoutedEventArgs e) // Импорт Outlook
        {
            // Import through a ConvOutlookContact. The window is minimized while the converter is
            // constructed and restored afterwards. An error value of 0 means its rez table holds
            // the rows; otherwise err_soob is shown. Each row maps column 0 to the given name, 1
            // to the family name, 2 to the formatted name, 3 to the company, 4 to the address, 5
            // to the department, 6 to the street, 7 to the home fax, 8 to the work phone and 9 to
            // the home phone.
            string mess = "Импорт новых контактов из Outlook";

            this.WindowState = System.Windows.WindowState.Minimized;
            ConvOutlookContact cc = new ConvOutlookContact();
            this.WindowState = System.Windows.WindowState.Normal;

            if (cc.error == 0)
            {
                if (cc.rez.Rows.Count == 0) { App.InformDialogue(mess + " завершен", "В адресной книге MS Outlook контактов не обнаружено."); return; }
                // The address-book folder is created if missing, and the import stops with a
                // message if it still cannot be found.
                string path = App.AddSlashPath(App.AddressBookPath);
                if (!Directory.Exists(path)) { Directory.CreateDirectory(path); }
                if (!Directory.Exists(path))
                {
                    App.InformDialogue(mess + " невозможен!", "Невозможно создать каталог по следующему пути:   «" + path + "»");
                    return;
                }
                int imp_count = 0;

                App.Inform("Подождите...", "Идёт импортирование...");
                try
                {
                    for (int i = 0; i < cc.rez.Rows.Count; i++)
                    {
                        try
                        {
                            // Only rows whose address isNewContact accepts are imported. A failing
                            // row is logged and the loop moves on to the next row.
                            if (isNewContact(cc.rez.Rows[i][4].ToString()))
                            {
                                Contact contact = _contactManager.CreateContact();
                                ContactInfo contactInfo = new ContactInfo(contact);
                                contactInfo.Name.GivenName = cc.rez.Rows[i][0].ToString();
                                contactInfo.Name.FamilyName = cc.rez.Rows[i][1].ToString(); 
                                contactInfo.Name.FormattedName = cc.rez.Rows[i][2].ToString();
                                contactInfo.Job.Company = cc.rez.Rows[i][3].ToString();
                                contactInfo.Email.Address = cc.rez.Rows[i][4].ToString();
                                contactInfo.Job.Department = cc.rez.Rows[i][5].ToString();
                                contactInfo.HomeAddress.Street = cc.rez.Rows[i][6].ToString();
                                contactInfo.HomePhone.Number = cc.rez.Rows[i][9].ToString();
                                contactInfo.WorkPhone.Number = cc.rez.Rows[i][8].ToString();
                                contactInfo.HomeFax.Number = cc.rez.Rows[i][7].ToString();
                                // The user's own photo file is used only when the address is the
                                // user's mailbox and the file exists; deleting stays true for it,
                                // so it is kept. Otherwise a photo is fetched for the address and
                                // resized, deleting becomes false, and that file is passed to
                                // WaitForDeleteFile after its bytes have been read into a
                                // MemoryStream.
                                if (contactInfo.UserTile == null || contactInfo.UserTile.Value == null)
                                {
                                    bool deleting = true;
                                    string userphotofile = App.GetUserPhotoFile(App.UserName);
                                    if (App.AddressNotMyMailbox(cc.rez.Rows[i][4].ToString()) || !App.SafeFileExists(userphotofile))
                                    {
                                        userphotofile = App.ResizePhoto(App.PhotoFromURL(cc.rez.Rows[i][4].ToString(), "big"));
                                        deleting = false;
                                    }
                                    if (userphotofile.Length > 0 && App.SafeFileExists(userphotofile))
                                    {
                                        contactInfo.UserTile.Value = new MemoryStream(System.IO.File.ReadAllBytes(userphotofile));
                                        if (!deleting) { App.WaitForDeleteFile(userphotofile); }
                                    }
                                }
                                // The certificate lookup result is stored before saving. The
                                // contact is then committed, added to the cache, and its
                                // certificate copied to duplicates.
                                contactInfo.CertID.Number = FindContactCert(contact);
                                contactInfo.SaveToSource();
                                contact.CommitChanges();
                                ToAllContacts(contact);
                                CertToDuplicates(contact);
                                imp_count++;
                            }
                        }
                        catch (Exception x) { if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №1016:   " + x.Message); } }
                    }
                }
                catch (Exception x) { if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №1017:   " + x.Message); } }

                App.InformHide();

                // The address book is opened here only if no manager exists yet.
                if (_contactManager == null) { OpenAddressBook(); }

                ImportFinallyMessage(imp_count);
            }
            else
            {
                App.InformDialogue(mess + " невозможен!", cc.err_soob);
            }
        }
        /// <summary>
        /// A temporary ContactManager is used only to read the default RootDirectory into
        /// App.AddressBookPath, and is then disposed. _contactManager is used after
        /// connectAddressBook, and each change in its collection refreshes the list. One refresh
        /// also runs at once. The groups tree is then filled from App.AddressBookProfile.
        /// </summary>
        public void InitAddressBook()
        {
            ContactManager manager = new ContactManager();

            App.AddressBookPath = manager.RootDirectory;

            manager.Dispose();

            Photo.SupportNonLocalUrls = true;

            connectAddressBook();

                // subscribe to this event in order to know when an item in the source gets added / removed
                try
                {
                    _contactManager.CollectionChanged += new EventHandler<ContactCollectionChangedEventArgs>((sender, e) =>
                    {
                        _RefreshList();
                    });

                    _RefreshList();
                }
                catch(Exception x)
                {
                    if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №1018:   " + x.Message); }
                }
             
            abook_profile.Tag = App.AddressBookProfile;
            FillGroupsTree(null, "");
        }
        /// <summary>
        /// The flag is set before scanning, so after a failed scan the cache stays partial until
        /// isInitedAllContacts is cleared again.
        /// </summary>
        private void InitAllContacts()
        {
            if (isInitedAllContacts) { return; }
            AllContacts.Clear();
            isInitedAllContacts = true;

              try { 
            FindAllContacts(App.AddressBookProfile);
              }
              catch(Exception x){ if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №1019:   " + x.Message); } }
        }
        /// <summary>
        /// Depth-first walk: a folder's own contacts are added before its subfolders are visited.
        /// An exception skips the rest of that folder, including its subfolders, while sibling
        /// folders are still scanned.
        /// </summary>
        private void FindAllContacts(string rootPath)
        {
            string path = App.AddSlashPath(rootPath);

            try
            {
                if (path.Length > 0 && Directory.Exists(path))
                {
                    FillAllContacts(path);

                    string[] dirs = Directory.GetDirectories(path);

                    if (dirs.Count() > 0)
                    {
                        foreach (string dir in dirs)
                        {
                            FindAllContacts(dir);
                        }
                    }
                }
            }
            catch (Exception x) { if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №1022:   " + x.Message); } }
        }
        /// <summary>
        /// Opens a ContactManager over the single folder, passing false as its second argument, and
        /// appends every contact in its collection to AllContacts without checking for duplicates.
        /// </summary>
        private void FillAllContacts(string rootPath)
        {
            if (System.IO.Directory.Exists(rootPath))
            {
                ContactManager cm = new ContactManager(rootPath, false);

                    foreach (Contact contact in cm.GetContactCollection())
                    {
                        AllContacts.Add(contact);
                    }
            }
        }

    #endregion

   }
}
