/*
 * Edits the list of watched folders whose files are mailed automatically; each folder carries an
 * enabled flag, a sender, recipients, a subject, message text and a five-character option string.
 * Each entry is held twice: as a RadTreeViewItem row in TaskList and as a ScanFolderClass object
 * in sFolders, kept in the same order and matched by case-insensitive path. Selecting a row copies
 * its entry into the Params form through folder_Selected, and form edits flow back through
 * ApplyChanges, which isLoaded and canApplyChanges block while the code itself fills the form.
 * OpenScanFolders loads the XML file, and OK runs SaveFolders, which writes the list back and
 * stores the global active flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Xml.Linq;
using System.Text;
using System.IO;
using Telerik.Windows;
using Telerik.Windows.Controls;
using DP_WPF.Controls;
using System.Windows.Interop;
using System.Windows.Automation;

namespace PridaTix
{
    public partial class dlgScanFolders : Window
    {
        public bool clickBack = false;
        /// <summary>
        /// Data entries parallel to TaskList.Items: index i here and row i in the tree describe the
        /// same folder, which btnUp_Click and btnDown_Click rely on when they move both by the same
        /// index.
        /// </summary>
        private List<ScanFolderClass> sFolders = new List<ScanFolderClass>();
        /// <summary>
        /// Stays false until the first Window_Activated; until then ApplyChanges and
        /// CheckableRadParamChanged do nothing, so events raised while the window is being filled
        /// don't write form values into entries.
        /// </summary>
        private bool isLoaded = false;
        /// <summary>
        /// Cleared while code fills the form or rearranges rows, so the change events this raises
        /// don't make ApplyChanges copy half-filled fields into an entry.
        /// </summary>
        private bool canApplyChanges = true;

        /// <summary>
        /// Base size for scaling; the constructor overwrites both values with the XAML size plus
        /// padding before ScaleValue is set.
        /// </summary>
        private double OrgWidth = 250;
        private double OrgHeight = 640;

        public dlgScanFolders()
        {
            InitializeComponent();
            // Padding is added before OrgWidth and OrgHeight are captured, so the scaled size
            // includes it: a 250x640 window becomes 270x670 before scaling.
            Height = Height + 30;
            Width = Width + 20;
            OrgWidth = Width;
            OrgHeight = Height;

            // App.AppScale is a percentage, so 125 gives a factor of 1.25; setting the property
            // also resizes the window through the ScaleValue setter.
            ScaleValue = App.AppScale / 100d;

            StyleManager.SetTheme(TaskList, App.mainform.telerik);

            // The parameter form stays hidden until a folder is selected; UpdateEmptyScanFolders
            // and folder_Selected decide its visibility later.
            Params.Visibility = Visibility.Hidden;

            // The edit lock greys out the form and blocks input to it, to the global switch and to
            // reordering; the other locks only hide their buttons, and each handler also checks
            // its lock again.
            if (App.LockFSenderEdit)
            {
                Params.IsEnabled = false;
                Params.Opacity = 0.65;
                Params.IsHitTestVisible = false;
                isEnabledScanFolders.IsEnabled = false;
                isEnabledScanFolders.IsHitTestVisible = false;
                btnUp.Visibility = Visibility.Hidden;
                btnDown.Visibility = Visibility.Hidden;
            }
            if (App.LockFSenderDelete)
            {
                btnDelete.Visibility = Visibility.Hidden;
                btnDelAll.Visibility = Visibility.Hidden;
            }
            if (App.LockFSenderNew)
            {
                btnAdd.Visibility = Visibility.Hidden;
            }

            //Заполняем FROM
            
            string sFile = App.MailFolderPath + "mailboxes.xml";
            // Fills the sender combo from mailboxes.xml; with no file the combo keeps only its
            // XAML items and any typed text.
            if (App.SafeFileExists(sFile))
            {
                // Each mailbox element must have mbName, mbMailAddress and mbExpand children;
                // Value on a missing child throws while the query runs in the loop below.
                var folders = XDocument.Load(sFile).Descendants("mailbox").Select(mailbox => new
                {
                    mbName = mailbox.Element("mbName").Value,
                    mbMailAddress = mailbox.Element("mbMailAddress").Value,
                    mbExpand = mailbox.Element("mbExpand").Value
                });

                foreach (var folder in folders)
                {
                    // The address becomes the item text, the one that lands in SendFrom.Text,
                    // while the mailbox name only shows as a tooltip.
                    RibbonComboBoxItem ri = new RibbonComboBoxItem();
                    ri.Content = folder.mbMailAddress;
                    ri.ToolTip = folder.mbName;
                    BitmapImage sourceBitmap = new BitmapImage(new Uri(@"/graphics/contacts.ico", UriKind.Relative));
                    ri.Image = sourceBitmap;
                    this.SendFrom.Items.Add(ri);
                }
            }
        }

        #region "Scale"
        /// <summary>
        /// Default scale is 1.0; values go through OnCoerceScaleValue before they are stored, and
        /// changes reach the instance hook OnScaleValueChanged.
        /// </summary>
        public static readonly DependencyProperty ScaleValueProperty = DependencyProperty.Register(
            "ScaleValue",
            typeof(double),
            typeof(dlgScanFolders),
            new UIPropertyMetadata(
                1.0,
                new PropertyChangedCallback(OnScaleValueChanged),
                new CoerceValueCallback(OnCoerceScaleValue)));
        private static object OnCoerceScaleValue(DependencyObject o, object value)
        {
            dlgScanFolders owner = o as dlgScanFolders;
            if (owner != null)
                return owner.OnCoerceScaleValue((double)value);
            else
                return value;
        }
        private static void OnScaleValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            dlgScanFolders owner = o as dlgScanFolders;
            if (owner != null)
                owner.OnScaleValueChanged((double)e.OldValue, (double)e.NewValue);
        }
        /// <summary>
        /// NaN falls back to 1.0 and anything below 0.1 is raised to 0.1, so a factor of 0.05 is
        /// stored as 0.1.
        /// </summary>
        protected virtual double OnCoerceScaleValue(double value)
        {
            if (double.IsNaN(value))
                return 1.0f;

            value = Math.Max(0.1, value);
            return value;
        }
        protected virtual void OnScaleValueChanged(double oldValue, double newValue)
        {
        }

        public double ScaleValue
        {
            get
            {
                return (double)GetValue(ScaleValueProperty);
            }
            // A value of exactly 1.0 returns at once, leaving the transform and window size as
            // they are; any other value scales the content and resizes the window from the saved
            // base size.
            set
            {
                if (value == 1.0)
                    return;

                SetValue(ScaleValueProperty, value);
                ApplicationScaleTransform.ScaleX = value;
                ApplicationScaleTransform.ScaleY = value;
                // The new size is capped at the desktop size: with OrgWidth 270 and a factor of
                // 1.5 the width would be 405, but on a 400-wide desktop it becomes 400.
                double newW = OrgWidth * value;
                double newH = OrgHeight * value;
                if (newW >= App.deskWidth)
                    newW = App.deskWidth;
                if (newH >= App.deskHeight)
                    newH = App.deskHeight;
                this.Width = newW;
                this.Height = newH;
            }
        }
        #endregion

        #region "Взаимодействие с представлением окна"
        /// <summary>
        /// Escape closes the window without saving; other keys only pass through base.OnKeyDown,
        /// and any exception is swallowed.
        /// </summary>
        private void RibbonWindow_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                base.OnKeyDown(e);
                switch (e.Key)
                {
                    case Key.Escape:
                        this.Close();
                        break;
                    default:
                        break;
                }
            }
            catch { }
        }
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
        /// <summary>
        /// Setting DialogResult to true closes the dialog with a positive result; when saving fails
        /// the window stays open after the warning.
        /// </summary>
        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            if (SaveFolders())
            {
                this.DialogResult = true;
            }
            else
            {
                App.WarningDialogue("Не удалось сохранить изменения!");
            }
        }

        /// <summary>
        /// Recomputes button states and form visibility from the current tree; called after every
        /// change to the list or the selection.
        /// </summary>
        public void UpdateEmptyScanFolders()
        {
            try
            {
                // Despite its name, Empty is true when the list has at least one row.
                bool Empty = TaskList.Items.Count > 0;
                bool SelectedFolder = Empty && TaskList.SelectedItem != null;
                int index = -1;
                int count = 0;
                if (Empty)
                {
                    index = TaskList.Items.IndexOf((RadTreeViewItem)TaskList.SelectedItem);
                    count = TaskList.Items.Count;
                }

                btnDelete.IsEnabled = SelectedFolder;
                btnDelAll.IsEnabled = Empty;
                // Example with three rows: a selected row at index 0 enables only Down, index 2
                // enables only Up, and index 1 enables both.
                btnUp.IsEnabled = SelectedFolder && index > 0;
                btnDown.IsEnabled = SelectedFolder && index < count - 1;
                Params.Visibility = Empty && TaskList.SelectedItem != null ? Visibility.Visible : Visibility.Collapsed;
            }
            catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №519:   " + ex.Message); }
        }

        /// <summary>
        /// Loads entries from App.ScanFoldersFile into the tree and into sFolders; returns true
        /// only if at least one entry was added without error.
        /// </summary>
        public bool OpenScanFolders()
        {
            int count = 0;
            // Keeps the form change events raised during loading from writing into entries.
            canApplyChanges = false;
            try
            {
                TaskList.Items.Clear();
                string sFile = App.ScanFoldersFile;
                if (App.SafeFileExists(sFile))
                {
                    // Expects a ScanFolders root with ScanFolder children; other root names yield
                    // no entries.
                    var folders = XDocument.Load(sFile).Elements("ScanFolders").Elements("ScanFolder").Select(c => c);
                    foreach (var folder in folders)
                    {
                        try
                        {
                            //Получаем значения из файла
                            string ScanFolderPath = "";
                            bool ScanFolderEnabled = true;
                            string ScanFolderTo = "";
                            string ScanFolderFrom = App.myMailBoxName;
                            string ScanFolderSubject = App.AutoSendFile_Subject;
                            string ScanFolderMessage = App.AutoSendFile_Message;
                            string ScanFolderAttributes = App.AutoSendFile_Attributes;
                            try { ScanFolderPath = folder.Element("Path").Value; } catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №523:   " + ex.Message); }
                            // Any case of "true" enables the folder; any other text disables it,
                            // and a missing element leaves it enabled.
                            try { ScanFolderEnabled = folder.Element("Enabled").Value.ToLower() == "true"; } catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №524:   " + ex.Message); }
                            try { ScanFolderTo = folder.Element("To_Address").Value; } catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №525:   " + ex.Message); }
                            try { ScanFolderFrom = folder.Element("From_Address").Value; } catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №526:   " + ex.Message); }
                            try { ScanFolderSubject = folder.Element("Subject").Value; } catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №527:   " + ex.Message); }
                            try { ScanFolderMessage = folder.Element("Message").Value; } catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №528:   " + ex.Message); }
                            try { ScanFolderAttributes = folder.Element("Attributes").Value; } catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №529:   " + ex.Message); }
                            // Duplicate paths are not added twice, yet count still increases for
                            // them, so the return value counts valid file entries rather than
                            // rows.
                            AddNewScanFolder(ScanFolderEnabled, ScanFolderPath, ScanFolderTo, ScanFolderFrom, ScanFolderSubject, ScanFolderMessage, ScanFolderAttributes);
                            count++;
                        }
                        catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №530:   " + ex.Message); }
                    }
                }
                // The global switch is shown even when the file is missing or yields no entries.
                isEnabledScanFolders.IsChecked = App.ScanFoldersActive;
            }
            catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №531:   " + ex.Message); }

            UpdateEmptyScanFolders();

            // Reset here on every path, since errors during loading are caught above.
            canApplyChanges = true;
            return count > 0;
        }
        private void RibbonWindow_Closed(object sender, EventArgs e)
        {
            try
            {
                // Forces a full collection and waits for finalizers after the window closes;
                // failures are only logged.
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
            catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №545:   " + ex.Message); }
        }
        private void help_executed(object sender, ExecutedRoutedEventArgs e)
        {
            // The help topic is the type name after the first dot: "PridaTix.dlgScanFolders" gives
            // "dlgScanFolders".
            App.ShowHelp(this.GetType().ToString().Substring(this.GetType().ToString().IndexOf(".") + 1));
        }
        private void help_Click(object sender, RoutedEventArgs e)
        {
            // The handler ignores its event arguments, so passing null is allowed.
            help_executed(sender, null);
        }
        private void abSendTo_Click(object sender, RoutedEventArgs e)
        {
            // A null result means the contacts dialog was cancelled, and the current recipients
            // are kept.
            string sendTo = App.ContactsDialogue(SendTo.Text, "Укажите получателей");
            if (sendTo != null)
            {
                SendTo.Text = sendTo;
            }
        }
        private void ShowTags_Click(object sender, RoutedEventArgs e)
        {
            // Lists the three text tags that can be used in the subject and message, each with its
            // description, in a dialog titled with the button's tooltip.
            StringBuilder strTags = new StringBuilder();
            strTags.AppendLine(App.tag_AutoSendFile + " — " + App.tagInfo_AutoSendFile);
            strTags.AppendLine(App.tag_Date + " — " + App.tagInfo_Date);
            strTags.AppendLine(App.tag_DateTime + " — " + App.tagInfo_DateTime);
            App.InformDialogue(ShowTags.ToolTip.ToString(), strTags.ToString());
        }
        private void btnAdd_Click(object sender, RoutedEventArgs e)
        {
            if (App.LockFSenderNew)
                return;

            try
            {
                // The chosen path gets a trailing slash from AddSlashPath so it compares equal to
                // stored paths; an empty or non-existent path adds nothing.
                string sFolderPath = App.AddSlashPath(App.dlgFolderPath(new WindowInteropHelper(this).Handle, "Укажите путь к папке..."));
                if (!string.IsNullOrEmpty(sFolderPath))
                {
                    if (Directory.Exists(sFolderPath))
                    {
                        canApplyChanges = false;
                        // New folders start enabled, with no recipients and with the app's current
                        // default sender, subject, message and options, and are selected at once
                        // so the user can fill the form.
                        AddNewScanFolder(true, sFolderPath, "", App.myMailBoxName, App.AutoSendFile_Subject, App.AutoSendFile_Message, App.AutoSendFile_Attributes, true);
                        canApplyChanges = true;
                    }
                }
            }
            catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №532:   " + ex.Message); }
        }
        /// <summary>
        /// Adds one folder as a tree row and a data entry in the same position; an empty path is
        /// ignored, and a path already listed (compared case-insensitively) only selects and
        /// reveals the existing row.
        /// </summary>
        public void AddNewScanFolder(bool ScanFolderEnabled, string ScanFolderPath, string ScanFolderTo, string ScanFolderFrom, string ScanFolderSubject, string ScanFolderMessage, string ScanFolderAttributes, bool openView = false)
        {
            try
            {
                if (!string.IsNullOrEmpty(ScanFolderPath))
                {
                    // Compares against row headers, which hold the folder path, so a path
                    // differing only in case counts as the same folder.
                    foreach (RadTreeViewItem c in TaskList.Items)
                    {
                        if (c.Header.ToString().ToLower() == ScanFolderPath.ToLower())
                        {
                            //Папка с таким именем уже есть! Установим на нее курсор и раскроем вкладку.
                            try
                            {
                                c.IsSelected = true;
                                TaskList.SelectedItem = c;
                                folder_Selected(c, null);
                                TaskList.BringItemIntoView(c);
                            }
                            catch { }
                            return;
                        }
                    }
                    ScanFolderClass tmpScanFolder = new ScanFolderClass(ScanFolderEnabled, ScanFolderPath, ScanFolderTo, ScanFolderFrom, ScanFolderSubject, ScanFolderMessage, ScanFolderAttributes);
                    RadTreeViewItem tmpFolder = new RadTreeViewItem();
                    tmpFolder.DefaultImageSrc = @"/graphics/folder16.png";
                    tmpFolder.Header = ScanFolderPath;
                    tmpFolder.IsChecked = ScanFolderEnabled;
                    // Each row gets handlers for selection, mouse press and its checkbox; the
                    // checkbox toggles the entry's Enabled flag through CheckableRadParamChanged.
                    tmpFolder.Selected += new EventHandler<RadRoutedEventArgs>(folder_Selected);
                    tmpFolder.PreviewMouseDown += new MouseButtonEventHandler(folder_PreviewMouseDown);
                    tmpFolder.Checked += new EventHandler<RadRoutedEventArgs>(RadTreeViewItem_Checked);
                    tmpFolder.Unchecked += new EventHandler<RadRoutedEventArgs>(RadTreeViewItem_Unchecked);
                    // Row and entry are appended together so that their indexes stay aligned.
                    TaskList.Items.Add(tmpFolder);
                    sFolders.Add(tmpScanFolder);
                    // folder_Selected is called directly because setting selection from code here
                    // is not relied on to load the form.
                    if (openView)
                    {
                        tmpFolder.IsSelected = true;
                        TaskList.SelectedItem = tmpFolder;
                        folder_Selected(tmpFolder, null);
                        TaskList.BringItemIntoView(tmpFolder);
                    }
                }
            }
            catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №516:   " + ex.Message); }
            // Runs even after a duplicate was found or an error was logged, so buttons always
            // reflect the final list.
            UpdateEmptyScanFolders();
        }
        /// <summary>
        /// Copies the first entry whose path matches the row's header into the form and shows it;
        /// when no entry matches, or on error, the form is hidden instead.
        /// </summary>
        public void folder_Selected(object sender, RadRoutedEventArgs e)
        {
            try
            {
                string ScanFolderPath = (sender as RadTreeViewItem).Header.ToString();
                if (!string.IsNullOrEmpty(ScanFolderPath))
                {
                    foreach (ScanFolderClass sFolder in sFolders)
                    {
                        if (sFolder.Path.ToLower() == ScanFolderPath.ToLower())
                        {
                            // The form's own change events fire while these fields are filled;
                            // with canApplyChanges false they don't write back into the entry.
                            canApplyChanges = false;
                            SendFrom.Text = sFolder.From_Address;
                            SendTo.Text = sFolder.To_Address;
                            SendSubject.Text = sFolder.Subject;
                            SendText.Text = sFolder.Message;
                            // The options string holds one character per flag in this order: read
                            // receipt, delivery receipt, read confirmation, importance, zip.
                            // Example: "10010" checks the first and fourth options only.
                            string attrib = sFolder.Attributes;
                            // A string shorter than five characters is replaced by the app's
                            // default options before it is split.
                            if (attrib.Length < 5)
                                attrib = App.AutoSendFile_Attributes;
                            try { mConfirmReceipt.IsChecked = (attrib.Substring(0, 1) == "1"); }
                            catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №534:   " + ex.Message); }
                            try { mConfirmReceiving.IsChecked = (attrib.Substring(1, 1) == "1"); }
                            catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №535:   " + ex.Message); }
                            try { mConfirmRead.IsChecked = (attrib.Substring(2, 1) == "1"); }
                            catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №536:   " + ex.Message); }
                            try { mImportant.IsChecked = (attrib.Substring(3, 1) == "1"); }
                            catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №537:   " + ex.Message); }
                            try { mMakeZip.IsChecked = (attrib.Substring(4, 1) == "1"); }
                            catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №538:   " + ex.Message); }
                            Params.Visibility = Visibility.Visible;
                            // The form now matches the entry, so later edits by the user may be
                            // written back.
                            canApplyChanges = true;
                            UpdateEmptyScanFolders();
                            return;
                        }
                    }
                }
            }
            catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1266:   " + ex.Message); }

            // Reached only when no entry matched or an exception was caught.
            Params.Visibility = Visibility.Hidden;
            UpdateEmptyScanFolders(); 
            canApplyChanges = true;
        }
        /// <summary>
        /// Deselects the pressed row at the preview stage, before the press reaches the row's own
        /// handling; errors, such as a sender that is not a RadTreeViewItem, are ignored.
        /// </summary>
        public void folder_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
               (sender as RadTreeViewItem).IsSelected = false;
            }
            catch { }
        }
        /// <summary>
        /// Removes the selected folder after confirmation; with no selection the header lookup
        /// throws and the error is only logged in debug mode.
        /// </summary>
        private void btnDelete_Click(object sender, RoutedEventArgs e)
        {
            if (App.LockFSenderDelete)
                return;

            try
            {
                RadTreeViewItem tmpFolder = TaskList.SelectedItem as RadTreeViewItem;
                string ScanFolderPath = tmpFolder.Header.ToString();
                if (!string.IsNullOrEmpty(ScanFolderPath))
                {
                    if (App.ConfirmDialogue("Удаление папки из списка сканируемых директорий", "Вы действительно хотите удалить\r\n'" + ScanFolderPath + "'\r\nиз списка сканируемых директорий?"))
                    {
                        // Only the first entry with a matching path is removed; the loop breaks at
                        // once, so removing inside the foreach doesn't upset the enumeration.
                        foreach (ScanFolderClass sFolder in sFolders)
                        {
                            if (sFolder.Path.ToLower() == ScanFolderPath.ToLower())
                            {
                                sFolders.Remove(sFolder);
                                break;
                            }
                        }
                        if (TaskList.Items.IndexOf(tmpFolder) >= 0)
                        {
                            TaskList.Items.Remove(tmpFolder);
                        }
                        UpdateEmptyScanFolders();
                        // Runs after the row is gone; ApplyChanges returns early if the form is
                        // hidden or no row is selected any more.
                        ApplyChanges();
                    }
                }
            }
            catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №517:   " + ex.Message); }
        }

        /// <summary>
        /// Clears both the entries and the rows after confirmation; with an empty list it only
        /// refreshes the buttons.
        /// </summary>
        private void btnDelAll_Click(object sender, RoutedEventArgs e)
        {
            if (App.LockFSenderDelete)
                return;

            try
            {
                if (TaskList.Items.Count == 0)
                {
                    UpdateEmptyScanFolders();
                    return;
                }

                if (App.ConfirmDialogue("Удаление всех папок из списка сканируемых директорий", "Вы действительно хотите удалить ВСЕ добавленные папки из списка сканируемых директорий?"))
                {
                    sFolders.Clear();
                    TaskList.Items.Clear();
                    ApplyChanges();
                    UpdateEmptyScanFolders();
                }
            }
            catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №518:   " + ex.Message); }
        }

        /// <summary>
        /// With the edit lock on, nothing is written and the save counts as successful.
        /// </summary>
        private bool SaveFolders()
        {
            if (App.LockFSenderEdit) { return true; }

            // Copies the form into the selected entry first, so the last edits are part of what is
            // saved.
            ApplyChanges();

            try
            {
                // The global switch is stored before the file is written and keeps its new value
                // even if writing fails.
                App.ScanFoldersActive = isEnabledScanFolders.IsChecked == true;

                string sFile = App.ScanFoldersFile;
                // The file is written only when it is absent after WaitForDeleteFile; if it still
                // exists the method falls through and returns false.
                App.WaitForDeleteFile(sFile);
                if (!App.SafeFileExists(sFile))
                {
                    //Нет указанного файла!
                    if (sFolders == null || sFolders.Count == 0)
                        return true;        //Нет никаких данных, а файла и не нужно
                    XDocument xfolders = null;
                    foreach (ScanFolderClass folder in sFolders)
                    {
                        // Enabled is written by XElement as lowercase true or false, which
                        // OpenScanFolders reads back; sender and recipients lose unprintable
                        // characters, and the subject also loses every line break.
                        XElement xfolder = new XElement("ScanFolder",
                            new XElement("Path", folder.Path),
                            new XElement("Enabled", folder.Enabled),
                            new XElement("To_Address", App.UnprintableRemove(folder.To_Address)),
                            new XElement("From_Address", App.UnprintableRemove(folder.From_Address)),
                            new XElement("Subject", App.UnprintableRemove(folder.Subject).Replace("\r\n", "").Replace("\r", "").Replace("\n", "").Replace(Environment.NewLine, "")),
                            new XElement("Message", folder.Message),
                            new XElement("Attributes", folder.Attributes)
                        );
                        // The document is created with the first entry and every later entry is
                        // appended under the same ScanFolders root, keeping the list order.
                        if (xfolders == null)
                            xfolders = new XDocument(
                                new XElement("ScanFolders", xfolder)
                            );
                        else
                            xfolders.Element("ScanFolders").Add(xfolder);
                    }
                    if (xfolders != null)
                        xfolders.Save(sFile);
                    // Success is judged by whether the file exists after saving.
                    return App.SafeFileExists(sFile);       //Создали!
                }
            }
            catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №533:   " + ex.Message); }
            return false;
        }
        #endregion

        #region "Взаимодействие с представлением элемента"
        /// <summary>
        /// Writes the form into the entry matching the selected row; returns false without change
        /// before the first activation, while the form is collapsed, while canApplyChanges is
        /// false, or under the edit lock.
        /// </summary>
        private bool ApplyChanges()
        {
            if (!isLoaded
                || this.Params.Visibility == Visibility.Collapsed 
                || !canApplyChanges
                || App.LockFSenderEdit
                ) { return false; }

            try
            {
                if (TaskList.SelectedItem != null)
                {
                    RadTreeViewItem ScanFolder = TaskList.SelectedItem as RadTreeViewItem;
                    string ScanFolderPath = ScanFolder.Header.ToString();
                    if (!string.IsNullOrEmpty(ScanFolderPath))
                    {
                        foreach (ScanFolderClass sFolder in sFolders)
                        {
                            if (sFolder.Path.ToLower() == ScanFolderPath.ToLower())
                            {
                                // Enabled is taken from the row's checkbox state, so it agrees
                                // with the tree.
                                sFolder.Enabled = ScanFolder.CheckState == ToggleState.On;
                                sFolder.From_Address = SendFrom.Text;
                                sFolder.To_Address = SendTo.Text;
                                sFolder.Subject = SendSubject.Text;
                                sFolder.Message = SendText.Text;
                                // Builds the five-character options string in the same order
                                // folder_Selected reads it; a flag whose read fails counts as 0.
                                string attrib = "";
                                try { attrib += mConfirmReceipt.IsChecked == true ? "1" : "0"; }
                                catch { attrib += "0"; }
                                try { attrib += mConfirmReceiving.IsChecked == true ? "1" : "0"; }
                                catch { attrib += "0"; }
                                try { attrib += mConfirmRead.IsChecked == true ? "1" : "0"; }
                                catch { attrib += "0"; }
                                try { attrib += mImportant.IsChecked == true ? "1" : "0"; }
                                catch { attrib += "0"; }
                                try { attrib += mMakeZip.IsChecked == true ? "1" : "0"; }
                                catch { attrib += "0"; }
                                // A valid five-character string also becomes the app default for
                                // new folders, so the last edited options are reused by
                                // btnAdd_Click.
                                if (attrib.Length < 5)
                                    attrib = App.AutoSendFile_Attributes;
                                else
                                    App.AutoSendFile_Attributes = attrib;
                                sFolder.Attributes = attrib;
                                return true;
                            }
                        }
                    }
                }
            }
            catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №522:   " + ex.Message); }
            return false;
        }

        /// <summary>
        /// Moves the selected folder one place up in both lists; the first folder stays where it
        /// is.
        /// </summary>
        private void btnUp_Click(object sender, RoutedEventArgs e)
        {
            if (App.LockFSenderEdit)
                return;

            try
            {
                RadTreeViewItem ScanFolder = TaskList.SelectedItem as RadTreeViewItem;
                string ScanFolderPath = ScanFolder.Header.ToString();
                if (!string.IsNullOrEmpty(ScanFolderPath))
                {
                    bool moved = false;
                    int index = -1;
                    // index ends at the position of the matching entry; example: an entry at index
                    // 2 is removed and inserted at index 1, and the row is moved to the same
                    // index.
                    foreach (ScanFolderClass sFolder in sFolders)
                    {
                        index++;
                        if (sFolder.Path.ToLower() == ScanFolderPath.ToLower())
                        {
                            if (index <= 0)
                            {
                                return;         //Первый элемент подниматься не может
                            }
                            sFolders.Remove(sFolder);
                            sFolders.Insert(index - 1, sFolder);
                            moved = true;
                            break;
                        }
                    }
                    if (moved)
                    {
                        canApplyChanges = false;
                        try
                        {
                            // Moving the row relies on the tree holding rows in the same order as
                            // sFolders.
                            TaskList.Items.Remove(ScanFolder);
                            TaskList.Items.Insert(index - 1, ScanFolder);
                            ScanFolder.IsSelected = true;
                            TaskList.SelectedItem = ScanFolder;
                            // Reloads the form from the moved entry; folder_Selected itself sets
                            // canApplyChanges back to true before the line below does.
                            folder_Selected(ScanFolder, null);
                            TaskList.BringItemIntoView(ScanFolder);
                        }
                        catch { }
                        canApplyChanges = true;
                    }
                    // Runs whether or not a move happened, writing the form into the selected
                    // entry.
                    ApplyChanges();
                    UpdateEmptyScanFolders();
                }
            }
            catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №520:   " + ex.Message); }
        }

        /// <summary>
        /// Mirror of btnUp_Click: moves the selected folder one place down, and the last folder
        /// stays where it is.
        /// </summary>
        private void btnDown_Click(object sender, RoutedEventArgs e)
        {
            if (App.LockFSenderEdit)
                return;

            try
            {
                RadTreeViewItem ScanFolder = TaskList.SelectedItem as RadTreeViewItem;
                string ScanFolderPath = ScanFolder.Header.ToString();
                if (!string.IsNullOrEmpty(ScanFolderPath))
                {
                    bool moved = false;
                    int index = -1;
                    foreach (ScanFolderClass sFolder in sFolders)
                    {
                        index++;
                        if (sFolder.Path.ToLower() == ScanFolderPath.ToLower())
                        {
                            // Example with three entries: a match at index 2 equals Count - 1, so
                            // nothing moves; a match at index 1 moves to index 2.
                            if (index >= sFolders.Count - 1)
                            {
                                return;         //Последний элемент опускаться не может
                            }
                            sFolders.Remove(sFolder);
                            sFolders.Insert(index + 1, sFolder);
                            moved = true;
                            break;
                        }
                    }
                    if (moved)
                    {
                        canApplyChanges = false;
                        try
                        {
                            TaskList.Items.Remove(ScanFolder);
                            TaskList.Items.Insert(index + 1, ScanFolder);
                            ScanFolder.IsSelected = true;
                            TaskList.SelectedItem = ScanFolder;
                            folder_Selected(ScanFolder, null);
                            TaskList.BringItemIntoView(ScanFolder);
                        }
                        catch { }
                        canApplyChanges = true;
                    }
                    ApplyChanges();
                    UpdateEmptyScanFolders();
                }
            }
            catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №521:   " + ex.Message); }
        }

        /// <summary>
        /// Each change in the form calls ApplyChanges, so the selected entry is updated on every
        /// edit, not only on OK.
        /// </summary>
        private void SendFrom_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ApplyChanges();
        }

        private void SendFrom_TextInput(object sender, TextCompositionEventArgs e)
        {
            ApplyChanges();
        }

        private void TextParamChanged(object sender, TextChangedEventArgs e)
        {
            ApplyChanges();
        }

        private void CheckableParamChanged(object sender, RoutedEventArgs e)
        {
            ApplyChanges();
        }

        private void RadTreeViewItem_Checked(object sender, RadRoutedEventArgs e)
        {
            CheckableRadParamChanged(sender, true);
        }
        private void RadTreeViewItem_Unchecked(object sender, RadRoutedEventArgs e)
        {
            CheckableRadParamChanged(sender, false);
        }

        /// <summary>
        /// Sets Enabled on every entry whose path matches the row, independent of canApplyChanges;
        /// it does nothing before the first activation or under the edit lock.
        /// </summary>
        private void CheckableRadParamChanged(object sender, bool isChecked)
        {
            try
            {
                if (isLoaded && !App.LockFSenderEdit)
                {
                    if (sender != null)
                    {
                        RadTreeViewItem ScanFolder = sender as RadTreeViewItem;
                        if (ScanFolder != null)
                        {
                            string ScanFolderPath = ScanFolder.Header.ToString();
                            if (!string.IsNullOrEmpty(ScanFolderPath))
                            {
                                foreach (ScanFolderClass sFolder in sFolders)
                                {
                                    if (sFolder.Path.ToLower() == ScanFolderPath.ToLower())
                                    {
                                        sFolder.Enabled = isChecked;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №514:   " + ex.Message); }
        }

        /// <summary>
        /// The first activation marks the window as loaded; later activations change nothing.
        /// </summary>
        private void Window_Activated(object sender, EventArgs e)
        {
            if (!isLoaded)
                isLoaded = true;
        }
        #endregion
    }
}
