/*
 * Scans a folder of mail-client data picked by ID, where only "dipostca" is handled, and lists the
 * mailboxes and mail folders it finds in a checkable Telerik tree. On OK it imports certificates,
 * contacts, mailbox settings, folders and messages into the application's own mail storage. The
 * constructor scales the window, tries to fill the path from the registry and calls OpenBase,
 * which clears the tree and rebuilds it through OpenBase_DipostCA and AddFolder, then resizes the
 * window to match what was found. AddFolder keeps the source paths, folder IDs and plain titles in
 * the tree items' Uid, Tag, DisplayMemberPath and HeaderStringFormat, and btnOk_Click reads them
 * back when it imports. All work runs on the UI thread, and RefreshGUI pumps pending messages
 * between steps so the progress text and the greyed-out layout are shown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Xml.Linq;
using Telerik.Windows.Controls;

namespace PridaTix
{
    /// <summary>
    /// Панел импорта почтовых данных.
    /// </summary>
    public partial class dlgImport1 : System.Windows.Window
    {
        #region Изменяемые размеры окна

        /// <summary>
        /// Dependency property with a default of 1.0; every value set goes through
        /// OnCoerceScaleValue before it is stored.
        /// </summary>
        public static readonly DependencyProperty ScaleValueProperty = DependencyProperty.Register("ScaleValue", typeof(double), typeof(dlgImport1), new UIPropertyMetadata(1.0, OnScaleValueChanged, OnCoerceScaleValue));
        /// <summary>
        /// Static coerce callback required by the dependency property system; it forwards to the
        /// instance method so that a derived window can override the rule.
        /// </summary>
        private static object OnCoerceScaleValue(DependencyObject o, object value)
        {
            var control = o as dlgImport1;
            if (control != null)
                return control.OnCoerceScaleValue((double)value);
            return value;
        }
        /// <summary>
        /// Static change callback that forwards the old and new values to the overridable instance
        /// method.
        /// </summary>
        private static void OnScaleValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            var control = o as dlgImport1;
            if (control != null)
                control.OnScaleValueChanged((double)e.OldValue, (double)e.NewValue);
        }
        /// <summary>
        /// NaN becomes 1.0 and anything below 0.1 is raised to 0.1, so for example 0.05 is stored
        /// as 0.1 and 2.0 stays 2.0.
        /// </summary>
        protected virtual double OnCoerceScaleValue(double value)
        {
            if (double.IsNaN(value))
                return 1.0f;

            value = Math.Max(0.1, value);
            return value;
        }
        /// <summary>
        /// Left empty: resizing happens in the ScaleValue setter, not here.
        /// </summary>
        protected virtual void OnScaleValueChanged(double oldValue, double newValue)
        {
        }

        /// <summary>
        /// CLR wrapper that also applies the scale to the layout transform and resizes the window
        /// from the size captured in the constructor.
        /// </summary>
        public double ScaleValue
        {
            get { return (double)GetValue(ScaleValueProperty); }
            set
            {
                // A scale of exactly 1 changes nothing: the property default is already 1.0 and
                // the window keeps its designed size, so the setter returns early.
                if (value == 1)
                    return;

                // The transform and the new size use the value exactly as passed in here.
                SetValue(ScaleValueProperty, value);
                ApplicationScaleTransform.ScaleX = value;
                ApplicationScaleTransform.ScaleY = value;

                // Example: an original width of 400 at scale 1.25 gives 500, which is then cut
                // down to App.deskWidth if the desktop is narrower.
                double newWidth = OrgWidth * value;
                double newHeight = OrgHeight * value;
                // The window is never made larger than the desktop size held in App, in either
                // direction.
                if (newWidth >= App.deskWidth)
                    newWidth = App.deskWidth;
                if (newHeight >= App.deskHeight)
                    newHeight = App.deskHeight;

                Width = newWidth;
                Height = newHeight;
            }
        }
        /// <summary>
        /// Starting values only; the constructor overwrites both with the size from the XAML before
        /// any scale is applied.
        /// </summary>
        double OrgWidth = 250, OrgHeight = 640;

        #endregion
        /// <summary>
        /// The id chooses the data format. It must be stored before AutoSelectPath and OpenBase
        /// run, because both of them switch on ID.
        /// </summary>
        public dlgImport1(string id)
        {
            InitializeComponent();
            StyleManager.SetTheme(FolderList, App.mainform.telerik);
            // The designed size is captured before ScaleValue is set, so the scale multiplies the
            // XAML size and not an already scaled one.
            OrgWidth = Width;
            OrgHeight = Height;
            // App.AppScale is a percentage, so a setting of 125 becomes a factor of 1.25.
            ScaleValue = App.AppScale / 100.0;
            ID = id;
            // Fills inPath from the registry when it can. OpenBase then scans whatever path is in
            // the box, including one left empty.
            AutoSelectPath();
            OpenBase();
        }

        /// <summary>
        /// Format key passed to the constructor; "dipostca" is the only value the switches in this
        /// class react to.
        /// </summary>
        public string ID = "";
        /// <summary>
        /// Escape closes the dialog. Any exception from the key handling is swallowed, so a key
        /// press can never crash the window.
        /// </summary>
        private void RibbonWindow_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                base.OnKeyDown(e);
                switch (e.Key)
                {
                    case Key.Escape:
                        Close();
                        break;
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Cancel closes the window without setting DialogResult.
        /// </summary>
        private void btnNo_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
        /// <summary>
        /// Clicking the browse element opens the folder picker.
        /// </summary>
        private void BrowsePath_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            SelectPath();
        }
        /// <summary>
        /// Выбрать папку с почтово базой...
        /// </summary>
        private void SelectPath()
        {
            // The window handle makes this dialog the owner of the folder picker, and capPath.Text
            // is passed as its starting point.
            string bpath = App.dlgFolderPath(new WindowInteropHelper(this).Handle, capPath.Text);
            // A result that holds nothing but spaces and slashes, such as " \ " or an empty string
            // from a cancelled picker, is ignored, and the current path and tree are left as they
            // are.
            if (bpath.Replace(" ", "").Replace("/", "").Replace(@"\", "").Length > 0)
            {
                // The chosen folder replaces the path, and the tree and checkboxes are rebuilt for
                // it right away.
                inPath.Text = App.AddSlashPath(bpath);
                OpenBase();
            }
        }
        /// <summary>
        /// Автопоиск папки с почтовой базой....
        /// </summary>
        private void AutoSelectPath()
        {
            try
            {
                string rpath = ""; string rName = "";
                // Only "dipostca" has a known registry location; for any other ID rpath stays
                // empty and the method returns without touching the path.
                switch (ID)
                {
                    case "dipostca":
                        rpath = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\Dipost CA_is1";
                        rName = "InstallLocation";
                        break;
                }
                if (rpath.Length == 0)
                    return;

                // The key is opened read-only under HKEY_LOCAL_MACHINE; if it is missing, null
                // comes back and nothing changes.
                Microsoft.Win32.RegistryKey regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(rpath, false);
                if (regKey == null)
                    return;

                // The value is read inside try/finally so that the key is closed even when
                // GetValue throws.
                object regValue;
                try
                {
                    regValue = regKey.GetValue(rName);
                }
                finally
                {
                    regKey.Close();
                }
                // A missing InstallLocation value leaves the path box unchanged.
                if (regValue == null)
                    return;

                string rfile = regValue.ToString();
                // As in SelectPath, a value made only of spaces and slashes counts as empty.
                if (rfile == null || rfile.Replace(" ", "").Replace("/", "").Replace(@"\", "").Length == 0)
                    return;

                // Any registry or access exception is swallowed by the outer catch, so automatic
                // detection fails silently and the user can still browse by hand.
                inPath.Text = App.AddSlashPath(rfile);
            }
            catch
            {
            }
        }
        /// <summary>
        /// Открыть почтовую базу...
        /// </summary>
        private void OpenBase()
        {
            // Resets the tree and both checkboxes first, so a rescan of a different folder never
            // shows mailboxes or contacts left over from the previous one.
            FolderList.Items.Clear();
            MailFolders.IsEnabled = false;
            MailFolders.IsChecked = false;
            AddressBook.IsEnabled = false;
            AddressBook.IsChecked = false;
            AddressBook.Content = "Добавить контакты из адрессной книги";
            // For an ID other than "dipostca" nothing is scanned, and the dialog shrinks to its
            // empty layout below.
            switch (ID)
            {
                case "dipostca":
                    OpenBase_DipostCA();
                    break;
            }

            // The dialog height depends on the scan result: 540 when folders were found, 215 when
            // there are only contacts, and 190 when nothing was found, each times ScaleValue.
            if (FolderList.Items.Count > 0)
                maxMailBar();
            else
                minMailBar();

            // AddressBook.IsEnabled was set by the scan only when an address book file was found,
            // so it now decides whether the contacts checkbox is shown.
            if (AddressBook.IsEnabled)
            {
                maxAddressBook();

                // With contacts but no folders, this overrides the 190 set by minMailBar a few
                // lines earlier.
                if (FolderList.Items.Count == 0)
                {
                    MinHeight = 215 * ScaleValue;
                    MaxHeight = 215 * ScaleValue;
                    Height = 215 * ScaleValue;
                    // Centres the window vertically on the desktop height stored in App.
                    Top = App.deskHeight / 2 - Height / 2;
                }
            }
            else
            {
                minAddressBook();
            }
        }
        /// <summary>
        /// Layout for when at least one mailbox was found: the mail checkbox is enabled and ticked,
        /// and the tree row takes all remaining space.
        /// </summary>
        private void maxMailBar()
        {
            MailFolders.IsEnabled = true;
            MailFolders.IsChecked = true;
            FolderList.Visibility = Visibility.Visible;
            bFolderList.Visibility = Visibility.Visible;
            MailFolders.Visibility = Visibility.Visible;
            iFolderList.Visibility = Visibility.Visible;
            // A star height lets the tree row grow with the window, which can now be resized
            // between MinHeight and the desktop height.
            MailBar.Height = new GridLength(1, GridUnitType.Star);
            MaxHeight = App.deskHeight;
            MinHeight = 400 * ScaleValue;
            // Example: at scale 1.5 the wanted height is 810, so on a 768-pixel desktop the height
            // becomes 768 and Top becomes 0.
            Height = Math.Min(540 * ScaleValue, App.deskHeight);
            Top = App.deskHeight / 2 - Height / 2;
        }
        /// <summary>
        /// Layout for when no folders were found: tree, border, mail checkbox and the iFolderList
        /// element are collapsed.
        /// </summary>
        private void minMailBar()
        {
            FolderList.Visibility = Visibility.Collapsed;
            bFolderList.Visibility = Visibility.Collapsed;
            MailFolders.Visibility = Visibility.Collapsed;
            iFolderList.Visibility = Visibility.Collapsed;
            // A fixed 48-pixel row plus equal Min and Max heights locks the window to 190 times
            // the scale.
            MailBar.Height = new GridLength(48, GridUnitType.Pixel);
            MinHeight = 190 * ScaleValue;
            MaxHeight = 190 * ScaleValue;
            Height = 190 * ScaleValue;
            Top = App.deskHeight / 2 - Height / 2;
        }
        /// <summary>
        /// Shows the contacts checkbox and makes room for it by widening the bottom margins of the
        /// tree border (50) and of iFolderList (40).
        /// </summary>
        private void maxAddressBook()
        {
            AddressBook.Visibility = Visibility.Visible;
            bFolderList.Margin = new Thickness(10, 40, 10, 50);
            iFolderList.Margin = new Thickness(40, 40, 40, 40);
        }
        /// <summary>
        /// Hides the contacts checkbox and shrinks the same bottom margins to 10 and 20.
        /// </summary>
        private void minAddressBook()
        {
            AddressBook.Visibility = Visibility.Collapsed;
            bFolderList.Margin = new Thickness(10, 40, 10, 10);
            iFolderList.Margin = new Thickness(40, 40, 40, 20);
        }
        /// <summary>
        /// Открыть почтовую базу DipostCA....
        /// </summary>
        private void OpenBase_DipostCA()
        {
            // Any exception not caught by the inner blocks is swallowed here, and the progress
            // message is still hidden at the end.
            try
            {
                // An empty path, one made only of spaces and slashes, or a folder that does not
                // exist gives an empty scan, and OpenBase then shows the minimal layout.
                if (inPath.Text == null || inPath.Text.Replace(" ", "").Replace("/", "").Replace(@"\", "").Length == 0 || !Directory.Exists(inPath.Text))
                    return;

                List<string> fls = new List<string>();
                try
                {
                    // Every folder.prm below the chosen path is treated as the description of one
                    // mailbox's folders; the search goes through all subdirectories.
                    fls.AddRange(Directory.GetFiles(inPath.Text, "folder.prm", SearchOption.AllDirectories));
                    foreach (string file in fls)
                    {
                        try
                        {
                            string data = App.TextFromFile(file);
                            // A file is used only if it contains "Type=", "FoldDir=" and "adr=". A
                            // file that fails to read or parse is skipped by the catch around it,
                            // and the other files are still scanned.
                            if (data.Length == 0 || data.IndexOf("Type=") < 0 || data.IndexOf("FoldDir=") < 0)
                                continue;
                            // The mailbox address is the text after the first "adr=" in the file,
                            // up to the next carriage return.
                            int iF = data.IndexOf("adr=");
                            if (iF < 0)
                                continue;
                            // A value with no carriage return after it, such as "adr=" on an
                            // unterminated last line, makes the whole file be skipped.
                            int iL = data.IndexOf("\r", iF);
                            if (iL < 0)
                                continue;
                            // Example: for "adr=user@host\r\n" with iF at the "a", the substring
                            // starts at iF + 4 and its length is iL - iF - 4, which gives
                            // "user@host".
                            string adr = data.Substring(iF + 4, iL - iF - 4);
                            if (adr.Length == 0)
                                continue;

                            // The progress message names the mailbox being scanned, and RefreshGUI
                            // makes it appear before the file is parsed.
                            App.Inform("Подождите, пожалуйста!", "Обработка ящика:\r\n" + adr);
                            RefreshGUI();

                            // These variables hold the state of a small line-by-line INI reader;
                            // secTitle, secType and secPath belong to the section being read.
                            int i = 0;
                            string ln = "";
                            string secTitle = "";
                            int secType = 0;
                            // mb is the folder that holds this folder.prm. It is stored on the
                            // mailbox node and used later as the source of dipost.prm, crypt.ini
                            // and UserCertName.str.
                            string mb = App.AddSlashPath(App.ExtractFilePath(file));
                            string secPath = "";
                            // Collects characters into ln and handles ln whenever a line break or
                            // the last character of the data is reached.
                            for (; i < data.Length; i++)
                            {
                                // The last character is added before the line is handled, unless
                                // it is a line break, so a final line without a trailing newline
                                // is not lost.
                                if (i == data.Length - 1 && data[i] != '\r' && data[i] != '\n')
                                    ln += data[i];
                                // A CR LF pair produces an empty line for the second break, which
                                // the length test below skips.
                                if ((i == data.Length - 1) || data.Substring(i, 1) == "\r\n" || data.Substring(i, 1) == "\r" || data.Substring(i, 1) == "\n")
                                {
                                    ln = App.RemoveSpaces(App.RemoveEndLineBreaks(ln));
                                    if (ln.Length > 0)
                                    {
                                        // A line such as "[Folders\Inbox]" that is longer than two
                                        // characters and wrapped in brackets starts a new section.
                                        if (ln.Length > 2 && ln.Substring(0, 1) == "[" && ln.Substring(ln.Length - 1, 1) == "]")
                                        {
                                            // The brackets are removed, so for the example above
                                            // secTitle becomes "Folders\Inbox".
                                            secTitle = ln.Substring(1, ln.Length - 2);
                                        }
                                        else if (secTitle.Length > 0)
                                        {
                                            // Lines before the first section header, or after the
                                            // current section was reset, are ignored because
                                            // secTitle is empty.
                                            if (ln.IndexOf("Type=") == 0)
                                            {
                                                // The type is read with App.StrToInt. A zero result
                                                // means a following FoldDir line resets the section
                                                // instead of adding a folder.
                                                secType = App.StrToInt(ln.Substring(5));
                                            }
                                            else if (secType > 0 && ln.IndexOf("FoldDir=") == 0)
                                            {
                                                // Within a section, Type must come before FoldDir.
                                                // Any other line in the section, or a FoldDir with
                                                // no type before it, drops into the reset branch,
                                                // and the rest of that section is ignored.
                                                secPath = ln.Substring(8);
                                                if (secPath.Length > 0)
                                                {
                                                    // pts keeps only the part after the last backslash,
                                                    // so "Folders\Inbox" becomes "Inbox".
                                                    string pts = secTitle;
                                                    while (pts.IndexOf(@"\") >= 0)
                                                        pts = pts.Substring(pts.IndexOf(@"\") + 1);
                                                    // The known type codes map to the fixed folder IDs
                                                    // that the import uses. One code uses the short name
                                                    // itself as the ID.
                                                    string secID = "";
                                                    switch (secType)
                                                    {
                                                        case 0x20840000:
                                                            secID = "inbox";
                                                            break;
                                                        case 0x20820000:
                                                            secID = "outbox";
                                                            break;
                                                        case 0x20804000:
                                                            secID = "sent";
                                                            break;
                                                        case 0x20810000:
                                                            secID = "confirms";
                                                            break;
                                                        case 0x20802000:
                                                            secID = "failure";
                                                            break;
                                                        case 0x20880000:
                                                            secID = "deleted";
                                                            break;
                                                        case 0x20000000:
                                                            secID = pts;
                                                            break;
                                                    }
                                                    // An unknown type code falls back to the full
                                                    // section title as the ID.
                                                    if (secID.Length == 0)
                                                        secID = secTitle;
                                                    // The short name is the display title, and mb is
                                                    // passed as the mailbox source path. AddFolder
                                                    // silently ignores a FoldDir that does not exist on
                                                    // disk.
                                                    AddFolder(adr, pts, secID, secPath, mb);
                                                }
                                            }
                                            else
                                            {
                                                secTitle = "";
                                                secType = 0;
                                                secPath = "";
                                            }
                                        }
                                    }
                                    ln = "";
                                }
                                else
                                {
                                    ln += data.Substring(i, 1);
                                }
                            }
                        }
                        catch
                        {
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An access error while searching or scanning folders is reported, and the
                    // scan still goes on to look for contact files.
                    App.WarningDialogue("Импорт писем невозможен из-за проблемы доступа:\r\n\"" + ex.ToString() + "\"");
                }

                // The list is reused for the address-book search, so the folder.prm results are
                // dropped here.
                fls.Clear();
                try
                {
                    // An addrbookCA.bin anywhere below the path is preferred; addrbook.bin is
                    // searched for only when none is found. btnOk_Click uses the same rule.
                    fls.AddRange(Directory.GetFiles(inPath.Text, "addrbookCA.bin", SearchOption.AllDirectories));
                    if (fls.Count() == 0)
                        fls.AddRange(Directory.GetFiles(inPath.Text, "addrbook.bin", SearchOption.AllDirectories));
                }
                catch (Exception ex)
                {
                    App.WarningDialogue("Импорт контактов невозможен из-за проблемы доступа:\r\n\"" + ex.ToString() + "\"");
                }

                // Finding any address book file is the only thing that enables and ticks the
                // contacts checkbox, and OpenBase uses that state to pick the layout.
                if (fls.Count() > 0)
                {
                    AddressBook.IsChecked = true;
                    AddressBook.IsEnabled = true;
                }

            }
            catch
            {
            }

            // Runs after both the success and the swallowed-exception paths, so the progress
            // message opened for a mailbox is always hidden.
            App.InformHide();
        }
        /// <summary>
        /// Добавить почтовый ящик со всеми папками...
        /// </summary>
        /// <param name="adr">Адрес почтового ящика</param>
        /// <param name="secPath">Папка с сообщениями</param>
        public void AddFolder(string adr, string secTitle, string secID, string secPath, string mbPath)
        {
            // Adds one folder under its mailbox node, creating the node on first use. The node and
            // item properties carry the data that btnOk_Click reads back.
            try
            {
                // Paths shorter than two characters, missing folders and paths that make
                // Directory.Exists throw all cause a silent return, so no tree item is added.
                if (secPath.Length < 2 || !Directory.Exists(secPath))
                    return;
            }
            catch
            {
                return;
            }

            try
            {
                // Mailbox nodes are matched by a case-insensitive compare of Uid, so "A@x" and
                // "a@x" share one node.
                RadTreeViewItem box = null;
                foreach (RadTreeViewItem cont in FolderList.Items)
                    if (cont.Uid.ToLower() == adr.ToLower())
                    {
                        box = cont;
                        break;
                    }

                // A new node stores the address in Uid and Tag and the source folder in
                // DisplayMemberPath. A later folder with the same address never changes that path.
                if (box == null)
                {
                    box = new RadTreeViewItem();
                    box.Focusable = false;
                    box.Header = "Почта «" + adr + "»";
                    box.HeaderStringFormat = "Почта «" + adr + "»";
                    // Every mailbox node after the first gets a 15-pixel top margin to separate it
                    // from the one above.
                    if (FolderList.Items.Count >= 1)
                        box.Margin = new Thickness(0, 15, 0, 0);
                    box.Uid = adr;
                    box.Tag = adr;
                    // DisplayMemberPath is used here to hold a file-system path, not a binding
                    // path. btnOk_Click appends file names such as dipost.prm to it.
                    box.DisplayMemberPath = mbPath;
                    box.FontWeight = FontWeights.Normal;
                    box.IsEnabled = true;
                    box.IsExpanded = true;
                    box.CheckState = ToggleState.On;
                    box.DefaultImageSrc = "/graphics/online16.png";
                    FolderList.Items.Add(box);
                }

                if (box == null)
                    return;

                // msgs stays 0 for any other ID, and the header then shows whatever
                // App.CountMailsToText makes of zero.
                int msgs = 0;
                switch (ID)
                {
                    case "dipostca":
                        // Counts the files in the folder itself, not its subfolders, whose names
                        // start with "e" or "m".
                        msgs = Directory.GetFiles(secPath, "e*.*").Count() + Directory.GetFiles(secPath, "m*.*").Count();
                        break;
                }

                // Folder items start ticked and use the same Uid as their mailbox, so both can be
                // traced back to one address.
                RadTreeViewItem subfolder = new RadTreeViewItem();
                subfolder.Focusable = false;
                // Header is only for display and includes the message count; HeaderStringFormat
                // keeps the plain title that becomes the folder name on import.
                subfolder.Header = secTitle + "  (" + App.CountMailsToText(msgs) + ")";
                // The plain title stored here is also shown in the progress text during the
                // import.
                subfolder.HeaderStringFormat = secTitle;
                subfolder.Uid = adr;
                // Tag holds the folder ID, which btnOk_Click turns into the fEvent value of the
                // new folder entry.
                subfolder.Tag = secID;
                subfolder.FontWeight = FontWeights.Normal;
                // The source folder of the messages, read back as fld.DisplayMemberPath when the
                // messages are parsed.
                subfolder.DisplayMemberPath = secPath;
                subfolder.IsExpanded = true;
                subfolder.CheckState = ToggleState.On;

                // IDs without their own icon, including custom folder names, keep the generic
                // folder picture, and that picture is also saved as fPicture on import.
                string pic = "pack://application:,,,/Images/PridaTix/folder.png";
                switch (secID)
                {
                    case "inbox":
                        pic = "pack://application:,,,/Images/PridaTix/4Inbox.png";
                        break;
                    case "outbox":
                        pic = "pack://application:,,,/Images/PridaTix/outbox.png";
                        break;
                    case "sent":
                        pic = "pack://application:,,,/Images/PridaTix/sent.png";
                        break;
                    case "deleted":
                        pic = "pack://application:,,,/Images/PridaTix/2DeletedItems.png";
                        break;
                    case "confirms":
                        pic = "pack://application:,,,/Images/PridaTix/confirm.png";
                        break;
                    case "failure":
                        pic = "pack://application:,,,/Images/PridaTix/failure.png";
                        break;
                }
                subfolder.DefaultImageSrc = pic;

                // Any exception while building the items is swallowed, so a bad folder is simply
                // missing from the tree.
                box.Items.Add(subfolder);
            }
            catch
            {
            }
        }
        /// <summary>
        /// Заблокировать/аблокировать интерфейс диалога
        /// </summary>
        private void SetBusy(bool busy)
        {
            // IsHitTestVisible is cleared as well as IsEnabled, so the buttons cannot be clicked
            // while RefreshGUI pumps messages during the import.
            btnOk.IsEnabled = !busy;
            btnOk.IsHitTestVisible = !busy;
            btnNo.IsEnabled = !busy;
            btnNo.IsHitTestVisible = !busy;
            if (busy)
            {
                // The dimmed, click-through layout shows that the dialog is busy.
                LayoutMain.IsHitTestVisible = false;
                LayoutMain.Opacity = 0.5;
            }
            else
            {
                LayoutMain.IsHitTestVisible = true;
                LayoutMain.Opacity = 1;
            }

            RefreshGUI();
        }
        /// <summary>
        /// Перерисовка объектов....
        /// </summary>
        private void RefreshGUI()
        {
            // Exceptions from the redraw are swallowed, so a failed refresh never stops the scan
            // or the import.
            try
            {
                this.Refresh();
                this.InvalidateVisual();
            }
            catch
            {
            }

            try
            {
                // The Windows Forms message pump runs pending messages now, because the long
                // import runs on the UI thread and would otherwise freeze the window until it
                // ends.
                System.Windows.Forms.Application.DoEvents();
            }
            catch
            {
            }
        }
        /// <summary>
        /// Старт.
        /// </summary>
        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            // The dialog is locked before validation, so every early return below has to call
            // SetBusy(false).
            SetBusy(true);
            // Neither checkbox is enabled when the scan found nothing. The user is sent to the
            // folder picker, which rescans, and must press OK again.
            if (MailFolders.IsEnabled == false && AddressBook.IsEnabled == false)
            {
                App.InformDialogue(this.Title, "Укажите почтовую базу!");
                SelectPath();
                SetBusy(false);
                return;
            }
            // Something was found but both boxes were unticked, so there is nothing to import.
            if (MailFolders.IsChecked == false && AddressBook.IsChecked == false)
            {
                App.WarningDialogue("Не выбраны объекты для добавления!");
                SetBusy(false);
                return;
            }

            // The lambda below captures these counters, and they feed the summary at its end.
            int ImportedBoxes = 0;
            int ImportedFolders = 0;
            int ImportedMails = 0;
            int ImportedContacts = 0;

            App.Inform("Подождите...", "Выполняется импорт...");
            RefreshGUI();
            // SystemIdle priority lets the handler return and the progress message be drawn before
            // the queued import starts, still on the UI thread.
            Dispatcher.BeginInvoke(DispatcherPriority.SystemIdle, new Action(delegate ()
            {
                try
                {
                    // The mail checkbox counts only when it is enabled; a ticked but disabled box
                    // is treated as off.
                    bool importMail = MailFolders.IsEnabled == false ? false : MailFolders.IsChecked == true;
                    if (AddressBook.IsEnabled == true && AddressBook.IsChecked == true)
                    {
                        //Сертификаты и СОС
                        try
                        {
                            // Certificates are imported only together with contacts: every
                            // keys.sst found below the path goes to the keys.sst file in the CRL
                            // folder returned by App.GetPathCRL.
                            List<string> fls = new List<string>();
                            fls.Clear();
                            fls.AddRange(Directory.GetFiles(inPath.Text, "keys.sst", SearchOption.AllDirectories));
                            if (fls.Count > 0)
                            {
                                App.Inform("Подождите...", "Выполняется импорт сертификатов и СОС");
                                RefreshGUI();
                                // Every source file is imported into this one target path.
                                string crl = App.AddSlashPath(App.GetPathCRL()) + "keys.sst";
                                
                                // A keys.sst that fails is skipped, and a failure of the whole
                                // search is swallowed, so the contacts step always follows.
                                foreach (string file in fls)
                                {
                                    try
                                    {
                                        if (file.Length > 0 && App.SafeFileExists(file))
                                            App.mainform.ImportKeysSSTFromZenreNixCA("Импорт сертификатов пользователей", file, crl, false);
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                        }
                        catch
                        {
                        }

                        //Контакты
                        App.Inform("Подождите...", "Выполняется импорт контактов");
                        RefreshGUI();
                        try
                        {
                            List<string> fls = new List<string>();
                            fls.Clear();
                            // The same file choice as in OpenBase_DipostCA: addrbookCA.bin first,
                            // addrbook.bin only if none exists.
                            fls.AddRange(Directory.GetFiles(inPath.Text, "addrbookCA.bin", SearchOption.AllDirectories));
                            if (fls.Count() == 0)
                                fls.AddRange(Directory.GetFiles(inPath.Text, "addrbook.bin", SearchOption.AllDirectories));
                            // Each file adds the count returned by ImportContactsFromZenreNixCA. A
                            // file that throws adds nothing, and the other files are still
                            // imported.
                            foreach (string file in fls)
                            {
                                try
                                {
                                    if (file.Length > 0 && App.SafeFileExists(file))
                                        ImportedContacts += App.mainform.ImportContactsFromZenreNixCA(file, false, false, false);
                                }
                                catch
                                {
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            App.WarningDialogue("Импорт контактов невозможен из-за проблемы доступа:\r\n\"" + ex.ToString() + "\"");
                        }
                    }

                    // Redraws after the contacts step, before mail folders are processed.
                    RefreshGUI();
                    if (importMail)
                    {
                        // Counts the folders that would really be imported: ticked folders under
                        // mailboxes whose state is not Off.
                        int cntFolders = 0;
                        foreach (RadTreeViewItem mbx in FolderList.Items)
                            if (mbx.CheckState != ToggleState.Off)
                                foreach (RadTreeViewItem fld in mbx.Items)
                                    if (fld.CheckState == ToggleState.On)
                                        cntFolders++;
                        // With no folders selected the import stops, unless contacts were selected
                        // too. In that case the contacts already added are kept and the run goes
                        // on to the summary.
                        if (cntFolders == 0)
                        {
                            if (AddressBook.IsEnabled == false || AddressBook.IsChecked == false)
                            {
                                BreakImport("Не выбраны объекты для добавления!");
                                return;
                            }
                        }

                        // A mailbox is processed when its check state is On or partly on; only Off
                        // skips it.
                        foreach (RadTreeViewItem mbx in FolderList.Items)
                            if (mbx.CheckState != ToggleState.Off)
                            {
                                string box = mbx.Uid;

                                #region Импорт учетной записи ящика

                                // isExist is true when the mailbox registry in App.MailBoxesFile
                                // already has this address, compared case-insensitively.
                                bool isExist = false;
                                if (App.SafeFileExists(App.MailBoxesFile))
                                    foreach (XElement mboxes in XDocument.Load(App.MailBoxesFile).Elements("mailboxes").Elements("mailbox").Select(m => m))
                                        if (mboxes.Element("mbMailAddress").Value.ToLower() == box.ToLower())
                                        {
                                            isExist = true;
                                            break;
                                        }

                                bool Imported = false;
                                bool NewBox = false;
                                // adr is reused here as the path of the mailboxes.xml list, which
                                // gets a new entry when the account is created from the source
                                // files.
                                string adr = App.MailFolderPath + "mailboxes.xml";

                                // Target files live in a folder named after the address under
                                // App.MailFolderPath, which is created if missing.
                                string mboxPath = App.AddSlashPath(App.MailFolderPath + box);
                                string mboxFile = mboxPath + "\\" + "mailbox.xml";
                                string resFile = mboxPath + "\\" + "mailresource.xml";
                                string fldFile = mboxPath + "" + "mailfolders.xml";
                                string cryFile = mboxPath + "crypt.ini";
                                string lkeyFile = mboxPath + "UserCertName.str";

                                if (!Directory.Exists(mboxPath))
                                    Directory.CreateDirectory(mboxPath);

                                // The source files are taken from the folder that held folder.prm;
                                // it was stored on the mailbox node already ending with
                                // App.AddSlashPath.
                                string secPath = mbx.DisplayMemberPath;
                                string uboxFile = secPath + "dipost.prm";
                                string ufldFlie = secPath + "folder.prm";
                                string ucryFile = secPath + "crypt.ini";
                                string ulkeyFile = secPath + "UserCertName.str";

                                //Основные настройки
                                if (Directory.Exists(mboxPath))
                                {
                                    #region Криптографическая защита

                                    // Each of the three blocks below catches its own exceptions,
                                    // so a failure in one still lets the next one run.
                                    string errDat = "";
                                    try
                                    {
                                        if (App.SafeFileExists(ucryFile))
                                        {
                                            // Existing crypto settings are replaced only after the
                                            // user confirms; a mailbox without crypt.ini takes the
                                            // source file without asking.
                                            if (!App.SafeFileExists(cryFile) || App.ConfirmDialogue("Подтверждение", "Вы хотите загрузить настройки криптозащиты для ящика " + box + " вместо текущих настроек?"))
                                            {
                                                App.DeleteFile(cryFile);
                                                File.Copy(ucryFile, cryFile, true);
                                                // When the copied file has a RootDirL value under
                                                // [general], it is written as RootDir.
                                                Ini.IniFile ini = new Ini.IniFile(cryFile);
                                                // A missing or empty RootDirL leaves RootDir as it
                                                // was copied.
                                                string lkey = ini.IniReadValue("general", "RootDirL");
                                                if (!String.IsNullOrEmpty(lkey))
                                                    ini.IniWriteValue("general", "RootDir", lkey, "");

                                                if (App.SafeFileExists(ulkeyFile))
                                                {
                                                    App.DeleteFile(lkeyFile);
                                                    File.Copy(ulkeyFile, lkeyFile, true);
                                                }
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        errDat = errDat + ex.Message + "\r\n";
                                    }

                                    #endregion

                                    #region Соединения

                                    string crypt = "";
                                    try
                                    {
                                        // dipost.prm gives the crypto mode and the connection
                                        // settings that build mailresource.xml.
                                        if (App.SafeFileExists(uboxFile))
                                        {
                                            Ini.IniFile ini = new Ini.IniFile(uboxFile);
                                            // With DisableCrypt = 0, NeedCrypt and NeedSign add
                                            // "Encrypt0" and "Sign0", so both give "Encrypt0Sign0"
                                            // and neither gives "ReadOnly". Any other DisableCrypt
                                            // value leaves crypt empty.
                                            if (ini.IniReadValue("IKS", "DisableCrypt") == "0")
                                            {
                                                if (ini.IniReadValue("IKS", "NeedCrypt") == "1")
                                                    crypt += "Encrypt0";
                                                if (ini.IniReadValue("IKS", "NeedSign") == "1")
                                                    crypt += "Sign0";
                                                if (String.IsNullOrEmpty(crypt))
                                                    crypt = "ReadOnly";
                                            }

                                            // "LAST NAME" in [IKS] names the section that holds
                                            // the connection parameters read below.
                                            string last = ini.IniReadValue("IKS", "LAST NAME");
                                            string cfg = ini.IniReadValue(last, "Config");
                                            string pop3 = App.GetFirstText(ini.IniReadValue(last, "ADR POP3"), " ");
                                            string uPop3 = ini.IniReadValue(last, "USER POP3");
                                            string pPop3 = ini.IniReadValue(last, "PASW POP3");
                                            string smtp = App.GetFirstText(ini.IniReadValue(last, "ADRES"), " ");
                                            string auth = ini.IniReadValue(last, "AUTH");
                                            string uSmtp = ini.IniReadValue(last, "USER SMTP");
                                            string pSmtp = ini.IniReadValue(last, "PASW SMTP");
                                            string ras = ini.IniReadValue(last, "NAME RAS");
                                            string nport = ini.IniReadValue(last, "NOM PORT");
                                            string nppop = ini.IniReadValue(last, "NOM PPORT");
                                            string scen = ini.IniReadValue(last, "SCENA");
                                            string conn1 = ini.IniReadValue(last, "PROT");
                                            string conn2 = ini.IniReadValue(last, "PORT");
                                            string conn3 = ini.IniReadValue(last, "MODEM");

                                            // Empty SMTP credentials fall back to the POP3 user
                                            // and password.
                                            if (String.IsNullOrEmpty(uSmtp))
                                                uSmtp = uPop3;
                                            if (String.IsNullOrEmpty(pSmtp))
                                                pSmtp = pPop3;

                                            // method is App.GetAtt(2, cfg); a result of "1" makes
                                            // the PROT value the phone number below.
                                            string method = App.GetAtt(2, cfg);
                                            string config = "";
                                            int iComa = 0;
                                            // Copies cfg up to and including its ninth comma,
                                            // dropping whatever follows.
                                            for (int j = 0; j < cfg.Length; j++)
                                            {
                                                config += cfg[j];
                                                if (cfg[j] == ',')
                                                    iComa++;
                                                if (iComa == 9)
                                                    break;
                                            }
                                            // A cfg with exactly eight commas gets a ninth one, so
                                            // the four extra fields below can still be appended.
                                            if (iComa == 8)
                                            {
                                                config += ",";
                                                iComa++;
                                            }
                                            // Example: "a,b,c,d,e,f,g,h,i" with eight commas
                                            // becomes "a,b,c,d,e,f,g,h,i," plus nport, nppop, auth
                                            // and "0". A cfg with fewer than eight commas is kept
                                            // as it is.
                                            if (iComa == 9)
                                                config += nport + "," + nppop + "," + auth + ",0";
                                            else
                                                config = cfg;

                                            // Without method "1", the tel element gets the SMTP
                                            // server address.
                                            string tel = smtp;
                                            string zmod = "";
                                            if (method == "1")
                                                tel = conn1;

                                            // An existing mailresource.xml is never overwritten;
                                            // it is written only when missing, with an empty zmod
                                            // and empty send and receive folders.
                                            if (!App.SafeFileExists(resFile))
                                            {
                                                XDocument xres = new XDocument(new XElement("resurses",
                                                        new XElement("resurs",
                                                            new XComment("Имя ресурса"),
                                                            new XElement("name", "@" + App.GetMailDomain(box)),
                                                            new XComment("Тип ресурса"),
                                                            new XElement("tip", method),
                                                            new XComment("config:Code,TipKanal,RevSmtp,TimeOut,KolDozw,ObrFile,RevPop3,Ras,RasBreak,NomPort,NomPortPop3,Auth,s_scenar,CopyServer"),
                                                            new XElement("cfg", config),
                                                            new XComment("Сценарий соединения"),
                                                            new XElement("scen", App.DecodeString(scen)),
                                                            new XComment("Port:Id,BoudRate,Flow,StopBits,Parity,CharLen,obn_n,cont_dsr"),
                                                            new XElement("port", conn2),
                                                            new XComment("Modem:ModemNom,NaborNom,TimeSoed,ScenaRaz,InizStr"),
                                                            new XElement("mod", conn3),
                                                            new XComment("ZModem:NomProt,Paket,TimeOut,Wind,Uslov,KontS,Text,Conv,Mask"),
                                                            new XElement("zmod", zmod),
                                                            new XComment("Номер телефона"),
                                                            new XElement("tel", tel),
                                                            new XComment("Адрес сервера"),
                                                            new XElement("adr", smtp),
                                                            new XComment("Имя RAS соединения"),
                                                            new XElement("nras", ras),
                                                            new XComment("Адрес РОР3"),
                                                            new XElement("adrpop3", pop3),
                                                            new XComment("Пароль РОР3"),
                                                            new XElement("pasw", pPop3),
                                                            new XComment("Пользователь РОР3"),
                                                            new XElement("user", uPop3),
                                                            new XComment("Пользователь SMTP"),
                                                            new XElement("usersmtp", uSmtp),
                                                            new XComment("Пароль SMTP"),
                                                            new XElement("paswsmtp", pSmtp),
                                                            new XComment("Каталог передачи"),
                                                            new XElement("send_d", ""),
                                                            new XComment("Каталог приема"),
                                                            new XElement("recv_d", ""))));
                                                // Passwords are written exactly as read from
                                                // dipost.prm.
                                                xres.Save(resFile);
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        errDat = errDat + ex.Message + "\r\n";
                                    }

                                    #endregion

                                    #region Импорт учетной записи

                                    // folder.prm gives the owner address and name. A missing
                                    // address falls back to the mailbox address, and a missing
                                    // name falls back to the address.
                                    try
                                    {
                                        if (App.SafeFileExists(ufldFlie))
                                        {
                                            Ini.IniFile ini = new Ini.IniFile(ufldFlie);
                                            // uEMail may differ from box. The mailbox list and
                                            // LastCreatedMailbox use uEMail, while the target
                                            // folder and later steps keep using box.
                                            string uEMail = ini.IniReadValue("OwnerAdr", "adr");
                                            if (String.IsNullOrEmpty(uEMail))
                                                uEMail = box;
                                            string uName = ini.IniReadValue("OwnerAdr", "name");
                                            if (String.IsNullOrEmpty(uName))
                                                uName = uEMail;

                                            // mailbox.xml is created only when missing. The crypt
                                            // mode worked out above goes into CryptoAlg, and the
                                            // receive start date is set to now.
                                            if (!App.SafeFileExists(mboxFile))
                                            {
                                                XDocument xml = new XDocument(new XElement("mailbox",
                                                        new XElement("global",
                                                            new XComment("Название почтового ящика"),
                                                            new XElement("MailBoxName", "Почта «" + uEMail + "»"),

                                                            new XComment("Имя пользователя"),
                                                            new XElement("FromName", uName),
                                                            new XComment("Адрес электронной почты"),
                                                            new XElement("FromEmail", uEMail),
                                                            new XComment("Название организации пользователя"),
                                                            new XElement("FromOrg", ""),

                                                            new XComment("Имя пользователя для ответа в обратном адресе"),
                                                            new XElement("ReplyName", uName),
                                                            new XComment("Обратный адрес для ответа"),
                                                            new XElement("ReplyEmail", uEMail),

                                                            new XComment("Период начала получения сообщений с сервера"),
                                                            new XElement("ReciveDateTime", App.DateToStr(DateTime.Now)),
                                                            new XComment("Режим отложенной доставки (не доставлять автоматически)"),
                                                            new XElement("Offline_Mode", "False"),
                                                            new XComment("Очищать папку с уделёнными письмами при входе"),
                                                            new XElement("EmptyDeleted", "False"),
                                                            new XComment("Уведомлять о новых письмах анимацией на рабочем столе"),
                                                            new XElement("InformNews", "True"),

                                                            new XComment("Криптозащита электронной почты"),
                                                            new XElement("CryptoAlg", crypt))));
                                                xml.Save(mboxFile);
                                            }

                                            // A missing folder list is copied from the blank
                                            // template, but only if that template exists.
                                            if (!App.SafeFileExists(fldFile))
                                                if (App.SafeFileExists(App.path_blank_mailfolders))
                                                    File.Copy(App.path_blank_mailfolders, fldFile);

                                            // App.myMailBoxes holds lower-case addresses.
                                            // Registering a new address adds it to mailboxes.xml
                                            // and to this list, so a repeated address is
                                            // registered only once.
                                            if (App.myMailBoxes.IndexOf(uEMail.ToLower()) < 0)
                                            {
                                                XElement xbox = new XElement("mailbox",
                                                        new XComment("Название почтового ящика"),
                                                        new XElement("mbName", "Почта «" + uEMail + "»"),
                                                        new XComment("Адрес электронной почты"),
                                                        new XElement("mbMailAddress", uEMail),
                                                        new XComment("Показать почтовые папки"),
                                                        new XElement("mbExpand", "true"));

                                                // The entry is appended to the existing
                                                // mailboxes.xml, or a new file is created with it as
                                                // the only entry.
                                                XDocument xmlbox;
                                                if (App.SafeFileExists(adr))
                                                {
                                                    xmlbox = XDocument.Load(adr);
                                                    xmlbox.Element("mailboxes").Add(xbox);
                                                }
                                                else
                                                {
                                                    xmlbox = new XDocument(new XElement("mailboxes", xbox));
                                                }

                                                xmlbox.Save(adr);
                                                App.myMailBoxes.Add(uEMail.ToLower());
                                                ImportedBoxes++;

                                                Imported = true;
                                                NewBox = true;
                                                App.mainform.LastCreatedMailbox = uEMail;
                                                isExist = true;
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        errDat = errDat + ex.Message + "\r\n";
                                    }

                                    #endregion
                                }

                                // Even a listed mailbox is treated as absent when its folder or
                                // any of the three XML files is missing, so the creation dialog
                                // below runs.
                                if (!Directory.Exists(mboxPath) || !App.SafeFileExists(mboxFile) || !App.SafeFileExists(resFile) || !App.SafeFileExists(fldFile))
                                    isExist = false;

                                // When the mailbox is absent, the user is sent to the app's own
                                // mailbox creation for this address.
                                if (!isExist)
                                {
                                    Imported = true;
                                    App.InformHide();
                                    App.mainform.LastCreatedMailbox = "";
                                    // After this call LastCreatedMailbox holds the address
                                    // actually created, which may differ from the one requested.
                                    if (!App.mainform.CreateNewMailbox(box))
                                    {
                                        App.InformHide();
                                        App.WarningDialogue("Содержимое ящика " + box + " не будет импортировано, т.к. Вы его не создали!");
                                        // Continue skips only this mailbox; the mailboxes after a
                                        // declined one are still imported.
                                        continue;
                                    }

                                    // When another address was created, box and the target paths
                                    // switch to it. The crypt.ini and UserCertName.str paths are
                                    // not updated.
                                    if (App.mainform.LastCreatedMailbox.Length > 0)
                                    {
                                        box = App.mainform.LastCreatedMailbox;
                                        mboxPath = App.AddSlashPath(App.MailFolderPath + box);
                                        mboxFile = mboxPath + "\\" + "mailbox.xml";
                                        resFile = mboxPath + "\\" + "mailresource.xml";
                                        fldFile = mboxPath + "" + "mailfolders.xml";
                                    }

                                    // Creation was reported but the files are still missing, so no
                                    // mailbox is processed any further.
                                    if (!Directory.Exists(mboxPath) || !App.SafeFileExists(mboxFile) || !App.SafeFileExists(resFile) || !App.SafeFileExists(fldFile))
                                    {
                                        App.InformHide();
                                        App.WarningDialogue("Содержимое ящика " + mbx.Uid + " не будет импортировано, т.к. Вы его не создали!");
                                        // break leaves the mailbox loop, and the later mailboxes
                                        // are not imported, but the summary of what was added so
                                        // far is still shown.
                                        break;
                                    }

                                    ImportedBoxes++;
                                }
                                #endregion

                                // Folders that are On or partly on are imported; only Off ones are
                                // skipped.
                                foreach (RadTreeViewItem fld in mbx.Items)
                                    if (fld.CheckState != ToggleState.Off)
                                    {
                                        App.Inform(mbx.Uid, "Обработка папки:\r\n" + fld.HeaderStringFormat);
                                        RefreshGUI();

                                        // The folder ID from Tag, passed through
                                        // App.StringToFilename, becomes fEvent and also picks the
                                        // target message folder.
                                        string getQEvent = App.StringToFilename(fld.Tag.ToString());
                                        #region Импорт данных подпапки ящика

                                        bool foldExist = false;
                                        // The folder list is reloaded for each folder, so entries
                                        // saved for earlier folders count when checking for
                                        // duplicates.
                                        XDocument xml = XDocument.Load(fldFile);
                                        foreach (XElement fld1 in xml.Elements("folders").Elements("folder").Select(f => f))
                                            if (fld1.Element("fEvent").Value.ToLower() == getQEvent.ToLower())
                                            {
                                                foldExist = true;
                                                break;
                                            }

                                        // A folder whose fEvent already exists, compared
                                        // case-insensitively, gets no new entry, but its messages
                                        // are still imported into it below.
                                        if (!foldExist)
                                        {
                                            XElement folder = new XElement("folder",
                                                                            new XComment("Название родительской папки"),
                                                                            new XElement("fParent", ""),
                                                                            new XComment("Название папки"),
                                                                            new XElement("fName", fld.HeaderStringFormat),
                                                                            new XComment("Назначение папки"),
                                                                            new XElement("fEvent", getQEvent),
                                                                            new XComment("Пиктограмма"),
                                                                            new XElement("fPicture", fld.DefaultImageSrc.ToString()),
                                                                            new XComment("Показать вложенные папки"),
                                                                            new XElement("fExpand", "true"),
                                                                            new XComment("Место расположения файлов данных папки"),
                                                                            new XElement("fExternalMode", "0"),
                                                                            new XComment("Фиксированный путь для файлов данных папки"),
                                                                            new XElement("fExternalPath", ""),
                                                                            new XComment("Почтовый ящик"),
                                                                            new XElement("fMailBox", ""));
                                            xml.Element("folders").Add(folder);
                                            // While the save throws, the user is asked whether to
                                            // try again; declining stops the import.
                                            while (true)
                                                try
                                                {
                                                    xml.Save(fldFile);
                                                    break;
                                                }
                                                catch (Exception ex)
                                                {
                                                    if (!App.ConfirmDialogue(this.Title, "Не удалось сохранить список папок:\r\n" + ex.Message + "\r\nПовторить попытку?"))
                                                        throw;
                                                }

                                            // Counts only new folder entries, not folders that
                                            // already existed.
                                            ImportedFolders++;
                                        }

                                        #endregion

                                        #region Импорт сообщений    

                                        try
                                        {
                                            switch (ID)
                                            {
                                                case "dipostca":
                                                    {
                                                        // The source is the folder path stored on the tree
                                                        // item by AddFolder; a folder deleted since the scan
                                                        // is skipped.
                                                        string fldPath = App.AddSlashPath(fld.DisplayMemberPath);
                                                        if (Directory.Exists(fldPath))
                                                        {
                                                            // The target message folder comes from the folder ID
                                                            // and the possibly switched mailbox address.
                                                            string MailFolderPath = App.AddSlashPath(App.getMailFolderPath(getQEvent, box, false));
                                                            // Adds the number of messages reported by
                                                            // ParseMessages. An exception in one folder is
                                                            // swallowed, and the next folder continues.
                                                            ImportedMails += App.mainform.ParseMessages(box, MailFolderPath, fldPath, "", false, false, true, true);
                                                        }
                                                    }
                                                    break;
                                            }
                                        }
                                        catch
                                        {
                                        }
                                        #endregion
                                    }

                                // Refreshes the main window's view of this mailbox with its inbox
                                // selected.
                                App.mainform.SetMailFolderWithFullUpdate(box, "inbox");

                                // The offer to check settings appears only for accounts built from
                                // the source files in this run, not for ones made through
                                // CreateNewMailbox.
                                if (Imported && NewBox)
                                    if (App.ConfirmDialogue(box, "Вы хотите проверить параметры почтового ящика\r\n" + box + "?"))
                                        App.mainform.MailboxSettings(box);
                            }
                    }
                }
                catch (Exception ex)
                {
                    BreakImport("Импорт прерван из-за ошибки:\r\n\"" + ex.Message + "\"");
                    return;
                }
                App.InformHide();

                // Each non-zero count adds "\r\n• text\r\n", so neighbouring items meet as
                // "\r\n\r\n".
                string report = "";
                if (ImportedBoxes > 0)
                    report += "\r\n• " + App.CountBoxesToText(ImportedBoxes) + "\r\n";
                if (ImportedFolders > 0)
                    report += "\r\n• " + App.CountFoldersToText(ImportedFolders) + "\r\n";
                if (ImportedMails > 0)
                    report += "\r\n• " + App.CountMailsToText(ImportedMails) + "\r\n";
                if (ImportedContacts > 0)
                {
                    report += "\r\n• " + App.CountContactsToText(ImportedContacts) + "\r\n";
                    if (App.mainform._contactManager == null)
                        App.mainform.OpenAddressBook();
                }
                    
                if (report.Length > 0)
                {
                    // Example: two items give "\r\n• A\r\n\r\n• B\r\n"; the replace makes "\r\n•
                    // A,\r\n• B\r\n", and a period is added after App.RemoveEndLineBreaks.
                    report = report.Replace("\r\n\r\n", ",\r\n");
                    report = App.RemoveEndLineBreaks(report) + ".";
                    report = "В результате было добавлено:\r\n" + report;

                    App.mainform.UpdateFolders(true);
                }
                else
                {
                    report = "Ничего не добавлено.";
                }

                // InitCrypt runs after every finished import, even when nothing was added.
                App.mainform.InitCrypt();
                App.InformDialogue(this.Title, "Процесс импортирования закончен!\r\n" + report);
                SetBusy(false);
                // Setting DialogResult closes the window; in WPF this is allowed only when the
                // window was opened with ShowDialog.
                DialogResult = true;
            }));
        }
        /// <summary>
        /// Ends an import early: hides the progress message, shows the reason and unlocks the
        /// dialog. It leaves the window open with no DialogResult set.
        /// </summary>
        private void BreakImport(string msg)
        {
            App.InformHide();
            App.WarningDialogue(msg);
            SetBusy(false);
        }
    }
}
