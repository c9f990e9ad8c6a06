/*
 * Edits the list of actions (events) attached to one mail rule and writes them to the mailbox's
 * events XML file. Each action is one WrapPanel row in RuleEvents, built by AddNewEvent: four
 * buttons, an event-kind combo whose selected index is the stored kind number, and parameter
 * controls tagged "kind_N" that are shown only for kind N. The row buttons, SetEvent and
 * event_kinds_SelectionChanged all find things by walking Button → Grid → WrapPanel and by
 * matching Uid strings, so the row layout and the Uid tags must stay in step. NextStep validates
 * the rows, writes them to a ".new" copy of the events file, asks for a name when the rule is new,
 * then replaces the real file and hands control back to ParentRule.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.IO;
using Telerik.Windows.Controls;
using Microsoft.Win32;
using System.Xml.Linq;
using DP_WPF.Controls;
using DP_WPF;

namespace PridaTix
{
    public partial class dlgRuleEvent : Window
    {
        /// <summary>
        /// Scale factor for the whole window; 1.0 is the default and the value the coercion falls
        /// back to for NaN.
        /// </summary>
        public static readonly DependencyProperty ScaleValueProperty =
            DependencyProperty.Register("ScaleValue", typeof(double), typeof(dlgRuleEvent),
              new UIPropertyMetadata(1.0, OnScaleValueChanged, OnCoerceScaleValue));

        /// <summary>
        /// Set to true by BackStep and by a successful NextStep; RibbonWindow_Closed reads it to
        /// decide whether the parent rule dialog is re-enabled (true) or closed along with this one
        /// (false).
        /// </summary>
        public bool clickBack;
        /// <summary>
        /// Owning rule dialog; BackStep, NextStep and RibbonWindow_Closed dereference it with no
        /// null check, so it must be assigned before the window is shown.
        /// </summary>
        public dlgRule ParentRule;
        /// <summary>
        /// Mailbox whose folder list, events file and rules file are used; copied from
        /// App.myMailBoxName when the instance is created.
        /// </summary>
        public string myMailBoxName = App.myMailBoxName;
        /// <summary>
        /// Filled only when a new rule is named in NextStep's name dialog.
        /// </summary>
        public string RuleName = "";
        /// <summary>
        /// True makes NextStep compute a fresh EventID and ask for a rule name; false makes it
        /// first remove every stored event whose ID equals EventID, then write the rows under that
        /// same ID.
        /// </summary>
        public bool isNewRule = true;
        /// <summary>
        /// ID shared by every event row of this rule in the events file; NextStep replaces it for
        /// new rules and sets it to 0 when a new rule ends up with no saved file.
        /// </summary>
        public int EventID = 1;

        /// <summary>
        /// Unscaled window size; the initial numbers are overwritten in the constructor, and the
        /// ScaleValue setter multiplies these values.
        /// </summary>
        double OrgWidth = 250, OrgHeight = 640;

        public dlgRuleEvent()
        {
            InitializeComponent();

            // The enlargement happens before OrgWidth/OrgHeight are captured, so the extra 30 and
            // 10 are scaled along with the rest.
            this.Height += 30;
            this.Width += 10;

            // Captured after the XAML size is loaded and enlarged, so scaling always starts from
            // this size, not from a size already scaled.
            OrgWidth = this.Width;
            OrgHeight = this.Height;

            // App.AppScale is a percentage; the cast to double happens before the division, so 125
            // gives 1.25 rather than an integer result. At 100 the setter returns early and the
            // window keeps its current size.
            ScaleValue = (double)App.AppScale / 100;           
        }

        /// <summary>
        /// Static coercion callback registered with the property; forwards to the instance
        /// override, and returns the value unchanged when the object is not a dlgRuleEvent.
        /// </summary>
        static object OnCoerceScaleValue(DependencyObject o, object value)
        {
            dlgRuleEvent rb = o as dlgRuleEvent;
            if (rb != null)
                return rb.OnCoerceScaleValue((double)value);
            else
                return value;
        }

        static void OnScaleValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            dlgRuleEvent rb = o as dlgRuleEvent;
            if (rb != null)
                rb.OnScaleValueChanged((double)e.OldValue, (double)e.NewValue);
        }

        /// <summary>
        /// Keeps the stored scale usable: NaN becomes 1.0 and anything below 0.1 is raised to 0.1,
        /// so 0.05 is stored as 0.1.
        /// </summary>
        protected virtual double OnCoerceScaleValue(double value)
        {
            if (double.IsNaN(value))
                return 1.0f;

            value = Math.Max(0.1, value);
            return value;
        }

        /// <summary>
        /// Empty hook called by the static change callback; overriding it is the place to react
        /// after a scale change.
        /// </summary>
        protected virtual void OnScaleValueChanged(double oldValue, double newValue)
        { }

        /// <summary>
        /// The setter does more than store the value: it also drives the layout transform and
        /// resizes the window from the unscaled size.
        /// </summary>
        public double ScaleValue
        {
            get
            {
                return (double)GetValue(ScaleValueProperty);
            }
            set
            {
                // A scale of exactly 1.0 changes nothing here, so the transform and window size
                // stay as they are.
                if (value == 1.0f)
                    return;

                // SetValue runs the coercion callback before the value is stored.
                SetValue(ScaleValueProperty, value);
                ApplicationScaleTransform.ScaleX = value;
                ApplicationScaleTransform.ScaleY = value;
                // Example: with OrgWidth 260 and OrgHeight 670 and a scale of 1.5, the requested
                // size is 390 by 1005 before clamping.
                double tmp = OrgWidth * value;
                double tmp2 = OrgHeight * value;

                // Each dimension is clamped separately to the desktop size kept in App, so a large
                // scale cannot make the window larger than the screen area.
                if (tmp >= App.deskWidth)
                    tmp = App.deskWidth;

                if (tmp2 >= App.deskHeight)
                    tmp2 = App.deskHeight;

                this.Width = tmp;
                this.Height = tmp2;
            }
        }

        /// <summary>
        /// Keyboard shortcuts: Return runs the same path as the OK button, Escape the same as the
        /// back button; any exception from those steps is swallowed here.
        /// </summary>
        private void RibbonWindow_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                // Base key handling runs first, before the shortcut switch.
                this.OnKeyDown(e);

                switch (e.Key)
                {
                    case Key.Return:
                        NextStep();
                        break;

                    case Key.Escape:
                        BackStep();
                        break;

                    default:
                        break;
                }
            }
            catch { }
        }

        /// <summary>
        /// Closing without setting clickBack makes RibbonWindow_Closed close the parent rule dialog
        /// too.
        /// </summary>
        private void btnNo_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            NextStep();
        }

        /// <summary>
        /// Click handler of a row's add button; passing the button as sender makes the new row
        /// appear right after the clicked row.
        /// </summary>
        private void AddEvent(object sender, RoutedEventArgs e)
        {
            AddNewEvent(sender);
        }

        /// <summary>
        /// Parameterless form used when no row is the anchor; the new row is always appended at the
        /// end.
        /// </summary>
        public void AddNewEvent()
        {
            AddNewEvent(null);
        }

        /// <summary>
        /// Builds one entry of the event-kind list; entries carry only text and the shared icon, so
        /// an event kind is identified solely by its position in the list. FindResource throws if
        /// the theme brush key is missing.
        /// </summary>
        private RibbonComboBoxItem NewEventKindItem(string header)
        {
            RibbonComboBoxItem it = new RibbonComboBoxItem();
            it.Content = header;
            // Relative URI resolved against the application, giving every entry the same icon.
            BitmapImage strUrl = new BitmapImage(new Uri(@"/graphics/createrule.gif", UriKind.Relative));
            it.Image = strUrl;
            it.Opacity = 0.8;
            it.Foreground = (Brush)FindResource("ThemeTextForeground");
            return it;
        }

        /// <summary>
        /// Builds one event row and places it in RuleEvents. Order of children matters: the four
        /// button grids come first, then the kind combo, then the parameter controls, because
        /// SetEvent expects to meet the kind combo before the "kind_" controls. Any exception is
        /// logged in debug mode and the row is not added.
        /// </summary>
        public void AddNewEvent(object sender)
        {
            try
            {
                // Row container; its Uid is not set, rows are found by reference through the
                // button's parent chain.
                WrapPanel wPanel = new WrapPanel();
                wPanel.VerticalAlignment = VerticalAlignment.Top;
                wPanel.Margin = new Thickness(0, 0, 0, 10);
                wPanel.Height = 35;
                wPanel.Focusable = false;

                // Each button sits inside its own Grid with an icon on top; DeleteEvent,
                // MoveUpEvent, MoveDownEvent and the insertion code below rely on button.Parent
                // being this Grid and Grid.Parent being the row WrapPanel.
                Grid addtoGrid = new Grid();
                addtoGrid.Opacity = 0.7;
                addtoGrid.Width = 30;
                addtoGrid.Height = 30;
                addtoGrid.HorizontalAlignment = HorizontalAlignment.Left;
                addtoGrid.Margin = new Thickness(0, 0, 5, 0);
                Button addButtonBar = new Button();
                addButtonBar.Width = 30;
                addButtonBar.Height = 30;
                addButtonBar.ToolTip = "Добавить событие";
                addButtonBar.Style = (Style)FindResource("EnterButtonStyle");
                addButtonBar.Click += new RoutedEventHandler(AddEvent);
                addtoGrid.Children.Add(addButtonBar);
                Image addimgB = new Image();
                // The icon ignores hit testing so clicks pass through to the button underneath.
                addimgB.IsHitTestVisible = false;
                addimgB.Opacity = 0.8;
                addimgB.Source = new BitmapImage(new Uri("/graphics/btn_add24.png", UriKind.Relative));
                addimgB.Width = 24;
                addimgB.Height = 24;
                addtoGrid.Children.Add(addimgB);
                wPanel.Children.Add(addtoGrid);

                Grid deleteGrid = new Grid();
                deleteGrid.Opacity = 0.7;
                deleteGrid.Width = 30;
                deleteGrid.Height = 30;
                deleteGrid.HorizontalAlignment = HorizontalAlignment.Left;
                deleteGrid.Margin = new Thickness(0, 0, 5, 0);
                Button deleteButtonBar = new Button();
                deleteButtonBar.Width = 30;
                deleteButtonBar.Height = 30;
                deleteButtonBar.ToolTip = "Удалить событие";
                deleteButtonBar.Style = (Style)FindResource("EnterButtonStyle");
                deleteButtonBar.Click += new RoutedEventHandler(DeleteEvent);
                deleteGrid.Children.Add(deleteButtonBar);
                Image deleteimgB = new Image();
                deleteimgB.IsHitTestVisible = false;
                deleteimgB.Opacity = 0.8;
                deleteimgB.Source = new BitmapImage(new Uri("/graphics/btn_delete24.png", UriKind.Relative));
                deleteimgB.Width = 24;
                deleteimgB.Height = 24;
                deleteGrid.Children.Add(deleteimgB);
                wPanel.Children.Add(deleteGrid);

                Grid upGrid = new Grid();
                upGrid.Opacity = 0.7;
                upGrid.Width = 30;
                upGrid.Height = 30;
                upGrid.HorizontalAlignment = HorizontalAlignment.Left;
                upGrid.Margin = new Thickness(0, 0, 5, 0);
                Button upButtonBar = new Button();
                upButtonBar.Width = 30;
                upButtonBar.Height = 30;
                upButtonBar.ToolTip = "Порядок выполнения события - ВВЕРХ";
                upButtonBar.Style = (Style)FindResource("EnterButtonStyle");
                upButtonBar.Click += new RoutedEventHandler(MoveUpEvent);
                upGrid.Children.Add(upButtonBar);
                Image upimgB = new Image();
                upimgB.IsHitTestVisible = false;
                upimgB.Opacity = 0.8;
                upimgB.Source = new BitmapImage(new Uri("/graphics/btn_up24.png", UriKind.Relative));
                upimgB.Width = 24;
                upimgB.Height = 24;
                upGrid.Children.Add(upimgB);
                wPanel.Children.Add(upGrid);

                Grid downGrid = new Grid();
                downGrid.Opacity = 0.7;
                downGrid.Width = 30;
                downGrid.Height = 30;
                downGrid.HorizontalAlignment = HorizontalAlignment.Left;
                downGrid.Margin = new Thickness(0, 0, 5, 0);
                Button downButtonBar = new Button();
                downButtonBar.Width = 30;
                downButtonBar.Height = 30;
                downButtonBar.ToolTip = "Порядок выполнения события - ВНИЗ";
                downButtonBar.Style = (Style)FindResource("EnterButtonStyle");
                downButtonBar.Click += new RoutedEventHandler(MoveDownEvent);
                downGrid.Children.Add(downButtonBar);
                Image downimgB = new Image();
                downimgB.IsHitTestVisible = false;
                downimgB.Opacity = 0.8;
                downimgB.Source = new BitmapImage(new Uri("/graphics/btn_down24.png", UriKind.Relative));
                downimgB.Width = 24;
                downimgB.Height = 24;
                downGrid.Children.Add(downimgB);
                wPanel.Children.Add(downGrid);

                // Event-kind selector; its Uid "EventKindsComboBox" is how every other method
                // finds it in a row.
                RibbonComboBox EventKindsComboBox = new RibbonComboBox();
                EventKindsComboBox.ToolTip = "Событие";
                EventKindsComboBox.Uid = "EventKindsComboBox";
                EventKindsComboBox.SelectionChanged += new SelectionChangedEventHandler(event_kinds_SelectionChanged);
                EventKindsComboBox.Width = 210;
                EventKindsComboBox.ContentWidth = 210;
                EventKindsComboBox.Opacity = 0.8;
                EventKindsComboBox.Foreground = (Brush)FindResource("ThemeTextForeground");
                EventKindsComboBox.FontSize = 15.333;
                EventKindsComboBox.Margin = new Thickness(5, 0, 0, 0);
                EventKindsComboBox.MaxDropDownHeight = 500;
                // Item order defines the stored kind numbers: index 0 is the folder move, which
                // uses the kind_0 folder combo, and the indices that have parameter controls below
                // match their "kind_N" Uids.
                EventKindsComboBox.Items.Add(NewEventKindItem("поместить в папку"));
                EventKindsComboBox.Items.Add(NewEventKindItem("уведомление на экране"));
                EventKindsComboBox.Items.Add(NewEventKindItem("открыть письмо"));
                EventKindsComboBox.Items.Add(NewEventKindItem("распечатать письмо"));
                EventKindsComboBox.Items.Add(NewEventKindItem("автоответчик"));
                EventKindsComboBox.Items.Add(NewEventKindItem("переслать письмо"));
                EventKindsComboBox.Items.Add(NewEventKindItem("удалить письмо"));
                EventKindsComboBox.Items.Add(NewEventKindItem("открыть в программе..."));
                EventKindsComboBox.Items.Add(NewEventKindItem("извлечь вложения"));
                EventKindsComboBox.Items.Add(NewEventKindItem("сохранить контакт"));
                EventKindsComboBox.Items.Add(NewEventKindItem("пометить как прочитанное"));
                EventKindsComboBox.Items.Add(NewEventKindItem("очистить папку Удалённые"));
                EventKindsComboBox.Items.Add(NewEventKindItem("не сохранять письмо"));
                wPanel.Children.Add(EventKindsComboBox);

                // Parameter control for kind 0; starts collapsed and becomes visible only when
                // index 0 is picked in the kind combo.
                RibbonComboBox FolderKindsComboBox = new RibbonComboBox();
                FolderKindsComboBox.SelectionChanged += new SelectionChangedEventHandler(SelectionFieldChanged);
                FolderKindsComboBox.ToolTip = "Папка для размещения письма";
                // The number after "kind_" is parsed and compared with the kind combo's
                // SelectedIndex, so it must equal the position of the matching item in the kind
                // list.
                FolderKindsComboBox.Uid = "kind_0";
                FolderKindsComboBox.Visibility = Visibility.Collapsed;
                FolderKindsComboBox.Width = 210;
                FolderKindsComboBox.ContentWidth = 210; ;
                FolderKindsComboBox.Opacity = 0.8;
                FolderKindsComboBox.Foreground = (Brush)FindResource("ThemeTextForeground");
                FolderKindsComboBox.FontSize = 15.333;
                FolderKindsComboBox.Margin = new Thickness(5, 0, 0, 0);
                try
                {
                    // Folder list read from the mailbox's mailfolders.xml; if the file is missing
                    // the combo stays empty, and NextStep then rejects a kind-0 row because
                    // nothing can be selected.
                    string mfilepath = App.MailFolderPath + myMailBoxName + "\\" + "mailfolders.xml";
                    if (File.Exists(mfilepath))
                    {
                        XDocument xFolders = XDocument.Load(mfilepath);
                        // Expects the layout <folders><folder>…</folder></folders>; each folder
                        // needs fEvent, fName and fPicture children.
                        var folders = from c in xFolders.Elements("folders").Elements("folder")
                                      select c;

                        if (folders.Count() > 0)
                        {
                            RibbonComboBoxItem it;
                            foreach (XElement folder in folders)
                            {
                                try
                                {
                                    // Folders whose fEvent is "virtual" in any letter case are
                                    // left out of the list.
                                    if (folder.Element("fEvent").Value.ToLower() != "virtual")
                                    {
                                        it = new RibbonComboBoxItem();
                                        it.Content = folder.Element("fName").Value;
                                        // The folder's fEvent text becomes the item Uid; that Uid
                                        // is what SetEvent matches against and what NextStep
                                        // stores as the event value.
                                        it.Uid = folder.Element("fEvent").Value;
                                        string picturePath = @"pack://application:,,,/Images/PridaTix/folder.png";
                                        // A non-empty fPicture overrides the default packaged
                                        // icon.
                                        if (folder.Element("fPicture").Value.ToString().Length > 0)
                                            picturePath = @"" + folder.Element("fPicture").Value.ToString();
                                        // If the stored picture path cannot be turned into a URI
                                        // or image, the packaged default icon is used instead.
                                        try
                                        {
                                            it.Image = new BitmapImage(new Uri(picturePath));
                                        }
                                        catch
                                        {
                                            picturePath = @"pack://application:,,,/Images/PridaTix/folder.png";
                                            it.Image = new BitmapImage(new Uri(picturePath));
                                        }
                                        it.Opacity = 0.8;
                                        it.Foreground = (Brush)FindResource("ThemeTextForeground");
                                        FolderKindsComboBox.Items.Add(it);
                                    }
                                }
                                catch (Exception ee)
                                {
                                    // A folder lacking fEvent, fName or fPicture throws here and
                                    // is skipped; the remaining folders are still added.
                                    if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №479:   " + ee.Message);
                                }
                            }
                        }
                    }
                }
                catch (Exception ew)
                {
                    if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №480:   " + ew.Message);
                }

                wPanel.Children.Add(FolderKindsComboBox);

                // Parameter TextBoxes for the text-valued kinds; each shows a pink background
                // while empty through TextFieldChanged, and only the one whose "kind_N" matches
                // the selected kind is visible.
                TextBox msgTextField = new TextBox();
                msgTextField.TextChanged += new TextChangedEventHandler(TextFieldChanged);
                msgTextField.Style = (Style)FindResource("TextBoxUserStyle");
                msgTextField.Margin = new Thickness(5, 0, 0, 0);
                msgTextField.ToolTip = "Текст экранного уведомления (диалоговое информационное окно с указанным Вами текстом)";
                // Kind numbers tagged on the TextBoxes (1, 4, 5, 7, 8) are the ones
                // isTextableEvent accepts, which guards the TextBox casts elsewhere.
                msgTextField.Uid = "kind_1";
                msgTextField.Visibility = Visibility.Collapsed;
                msgTextField.Opacity = 0.8;
                msgTextField.Height = 35;
                msgTextField.Width = 210;
                msgTextField.Foreground = (Brush)FindResource("ThemeTextForeground");
                msgTextField.FontSize = 15.333;
                wPanel.Children.Add(msgTextField);

                TextBox replyTextField = new TextBox();
                replyTextField.TextChanged += new TextChangedEventHandler(TextFieldChanged);
                replyTextField.Style = (Style)FindResource("TextBoxUserStyle");
                replyTextField.Margin = new Thickness(5, 0, 0, 0);
                replyTextField.ToolTip = "Текст письма для ответа";
                replyTextField.Uid = "kind_4";
                replyTextField.Visibility = Visibility.Collapsed;
                replyTextField.Opacity = 0.8;
                replyTextField.Height = 35;
                replyTextField.Width = 210;
                replyTextField.Foreground = (Brush)FindResource("ThemeTextForeground");
                replyTextField.FontSize = 15.333;
                wPanel.Children.Add(replyTextField);

                TextBox forwardTextField = new TextBox();
                forwardTextField.TextChanged += new TextChangedEventHandler(TextFieldChanged);
                forwardTextField.Style = (Style)FindResource("TextBoxUserStyle");
                forwardTextField.Margin = new Thickness(5, 0, 0, 0);
                forwardTextField.ToolTip = "Кому переслать (ДВАЖДЫ КЛИКНИТЕ для выбора e-mail адрес получателя)";
                // Double-click opens the contact picker and writes the chosen addresses back into
                // this box.
                forwardTextField.PreviewMouseDoubleClick += new MouseButtonEventHandler(BrowseContacts);
                forwardTextField.Uid = "kind_5";
                forwardTextField.Visibility = Visibility.Collapsed;
                forwardTextField.Opacity = 0.8;
                forwardTextField.Height = 35;
                forwardTextField.Width = 210;
                forwardTextField.Foreground = (Brush)FindResource("ThemeTextForeground");
                forwardTextField.FontSize = 15.333;
                wPanel.Children.Add(forwardTextField);

                TextBox openfileTextField = new TextBox();
                openfileTextField.TextChanged += new TextChangedEventHandler(TextFieldChanged);
                openfileTextField.Style = (Style)FindResource("TextBoxUserStyle");
                openfileTextField.Margin = new Thickness(5, 0, 0, 0);
                openfileTextField.ToolTip = "Программа для открытия файла письма (ДВАЖДЫ КЛИКНИТЕ для выбора пути к исполняемому файлу программы)";
                openfileTextField.PreviewMouseDoubleClick += new MouseButtonEventHandler(BrowseFile);
                openfileTextField.Uid = "kind_7";
                openfileTextField.Visibility = Visibility.Collapsed;
                openfileTextField.Opacity = 0.8;
                openfileTextField.Height = 35;
                openfileTextField.Width = 210;
                openfileTextField.Foreground = (Brush)FindResource("ThemeTextForeground");
                openfileTextField.FontSize = 15.333;
                wPanel.Children.Add(openfileTextField);

                TextBox savepathTextField = new TextBox();
                savepathTextField.TextChanged += new TextChangedEventHandler(TextFieldChanged);
                savepathTextField.Style = (Style)FindResource("TextBoxUserStyle");
                savepathTextField.Margin = new Thickness(5, 0, 0, 0);
                savepathTextField.ToolTip = "Путь к папке (дважды кликните для выбора папки)";
                savepathTextField.PreviewMouseDoubleClick += new MouseButtonEventHandler(BrowseFolder);
                savepathTextField.Uid = "kind_8";
                savepathTextField.Visibility = Visibility.Collapsed;
                savepathTextField.Opacity = 0.8;
                savepathTextField.Height = 35;
                savepathTextField.Width = 210;
                savepathTextField.Foreground = (Brush)FindResource("ThemeTextForeground");
                savepathTextField.FontSize = 15.333;
                wPanel.Children.Add(savepathTextField);

                // Anchored insert: only when called from a row's add button and there are at least
                // two rows; otherwise the row is appended.
                if (sender != null)
                {
                    if (RuleEvents.Children.Count > 1)
                    {
                        int rowIndex = -1;
                        Button tButton = (Button)sender;
                        if (tButton.Parent != null)
                        {
                            Grid tGrid = (Grid)tButton.Parent;
                            if (tGrid.Parent != null)
                            {
                                WrapPanel thisEvent = (WrapPanel)tGrid.Parent;
                                if (thisEvent.Children.Count > 0)
                                {
                                    foreach (UIElement child in RuleEvents.Children)
                                    {
                                        rowIndex++;
                                        if (child == thisEvent)
                                        {
                                            // When the clicked row is the last one, the loop stops
                                            // and the row is appended below, which gives the same
                                            // position.
                                            if (rowIndex + 1 == RuleEvents.Children.Count)
                                                break;

                                            // Returning immediately after Insert keeps the foreach
                                            // from continuing over the collection it just changed.
                                            // Example: rows A, B, C, click add on A → A, new, B,
                                            // C.
                                            RuleEvents.Children.Insert(rowIndex + 1, wPanel);
                                            return;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // Reached when there is no anchor, the anchor is the last row, or the clicked row
                // was not found.
                RuleEvents.Children.Add(wPanel);
            }
            catch (Exception ttt)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №481:   " + ttt.Message);
            }
        }

        /// <summary>
        /// Double-click handler for the program path box; the box text changes only when a file is
        /// chosen and exists, so cancelling leaves the old text.
        /// </summary>
        private void BrowseFile(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (sender == null)
                    return;

                TextBox box = (TextBox)sender;
                // Passing this window's handle makes the open-file dialog owned by this window.
                string path = App.dlgOpenFileName(new System.Windows.Interop.WindowInteropHelper(this).Handle, "", "Все файлы (*.*)|*.*");
                if (path.Length > 0 && File.Exists(path))
                {
                    box.Text = path;
                }
            }
            catch (Exception ttt)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №482:   " + ttt.Message);
            }
        }

        /// <summary>
        /// Double-click handler for the save-path box; the chosen folder goes through
        /// App.AddSlashPath and is written only if that directory exists.
        /// </summary>
        private void BrowseFolder(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (sender == null)
                    return;

                TextBox box = (TextBox)sender;
                string path = App.AddSlashPath(App.dlgFolderPath(new System.Windows.Interop.WindowInteropHelper(this).Handle, "Укажите путь к папке..."));
                if (path.Length > 0 && Directory.Exists(path))
                {
                    box.Text = path;
                }
            }
            catch (Exception ttt)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №483:   " + ttt.Message);
            }
        }

        /// <summary>
        /// Removes the clicked button's row after confirmation; the row is found through the Button
        /// → Grid → WrapPanel parent chain.
        /// </summary>
        private void DeleteEvent(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender == null)
                    return;

                // The casts throw if the button is not placed inside a Grid within a WrapPanel;
                // the exception is logged and nothing is removed.
                Button tButton = (Button)sender;
                if (tButton.Parent == null)
                    return;

                Grid tGrid = (Grid)tButton.Parent;
                if (tGrid.Parent == null)
                    return;

                WrapPanel thisEvent = (WrapPanel)tGrid.Parent;

                if (thisEvent.Children.Count == 0)
                    return;

                // Only the kind combo is needed here, for the confirmation text; a row without one
                // is never removed.
                foreach (UIElement child in thisEvent.Children)
                {
                    if (child.Uid == "EventKindsComboBox")
                    {
                        RibbonComboBox cb = (RibbonComboBox)child;
                        string EventName = cb.Text;
                        string FormTitile = "это событие";
                        // With no kind chosen the prompt uses a generic wording; otherwise the
                        // upper-cased kind name is quoted.
                        if (EventName.Length > 0)
                            FormTitile = @"событие «" + EventName.ToUpper() + @"»";

                        if (App.ConfirmDialogue("Удаление события", "Вы действительно хотите удалить " + FormTitile + @"?"))
                            RuleEvents.Children.Remove(thisEvent);

                        // Keeps at least one row on screen: deleting the last row adds a fresh
                        // empty one.
                        if (RuleEvents.Children.Count == 0)
                            AddNewEvent();

                        break;
                    }
                }
            }
            catch (Exception d)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №484:   " + d.Message);
            }
        }

        /// <summary>
        /// Moves the clicked row one place earlier in RuleEvents; the first row stays where it is.
        /// </summary>
        private void MoveUpEvent(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender == null)
                    return;

                Button tButton = (Button)sender;
                if (tButton.Parent == null)
                    return;

                Grid tGrid = (Grid)tButton.Parent;
                if (tGrid.Parent == null)
                    return;

                WrapPanel thisEvent = (WrapPanel)tGrid.Parent;

                if (thisEvent.Children.Count == 0)
                    return;

                // Index of the current child; starts at -1 so the first increment gives 0.
                int rowIndex = -1;
                foreach (UIElement child in RuleEvents.Children)
                {
                    rowIndex++;
                    if (child == thisEvent)
                    {
                        if (rowIndex > 0)
                        {
                            // Example: rows A, B, C and up on C (index 2): RemoveAt(2) gives A, B,
                            // Insert(1, C) gives A, C, B. The loop breaks right after, since the
                            // collection has changed.
                            WrapPanel VarSwap = thisEvent;
                            RuleEvents.Children.RemoveAt(rowIndex);
                            RuleEvents.Children.Insert(rowIndex - 1, VarSwap);
                        }
                        break;
                    }
                }
            }
            catch (Exception d)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №485:   " + d.Message);
            }

        }

        /// <summary>
        /// Moves the clicked row one place later; the last row stays where it is.
        /// </summary>
        private void MoveDownEvent(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender == null)
                    return;

                Button tButton = (Button)sender;
                if (tButton.Parent == null)
                    return;

                Grid tGrid = (Grid)tButton.Parent;
                if (tGrid.Parent == null)
                    return;

                WrapPanel thisEvent = (WrapPanel)tGrid.Parent;

                if (thisEvent.Children.Count == 0)
                    return;

                int rowIndex = -1;
                foreach (UIElement child in RuleEvents.Children)
                {
                    rowIndex++;
                    if (child == thisEvent)
                    {
                        // After RemoveAt(i) the old next row sits at i, so inserting at i+1 puts
                        // this row after it. Example: A, B, C and down on A: remove gives B, C,
                        // insert at 1 gives B, A, C.
                        if (rowIndex + 1 < RuleEvents.Children.Count)
                        {
                            WrapPanel VarSwap = thisEvent;
                            RuleEvents.Children.RemoveAt(rowIndex);
                            RuleEvents.Children.Insert(rowIndex + 1, VarSwap);
                        }
                        break;
                    }
                }
            }
            catch (Exception d)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №486:   " + d.Message);
            }
        }

        /// <summary>
        /// Shorthand that appends a new row and fills it.
        /// </summary>
        private bool SetEvent(int evnKind, string evnValue)
        {
            return SetEvent(null, evnKind, evnValue);
        }
        /// <summary>
        /// Fills a row with an event kind and its parameter; with ruleEvent null a new row is
        /// appended and used. Returns true only when a kind-0 row is set and the folder list has
        /// items; for other kinds the selection and text are still applied but the method ends at
        /// return false.
        /// </summary>
        public bool SetEvent(WrapPanel ruleEvent, int evnKind, string evnValue)
        {
            try
            {
                // Negative kinds are rejected before any row is created.
                if (evnKind < 0)
                    return false;

                // AddNewEvent() without a sender always appends, so the wanted row is the last
                // child of RuleEvents.
                if (ruleEvent == null)
                {
                    AddNewEvent();
                    if (RuleEvents.Children.Count == 0)
                        return false;

                    // Counts children until reaching the last one; a last child that is not a
                    // WrapPanel leaves ruleEvent null and the method returns false.
                    int ww = 0;
                    foreach (UIElement child in RuleEvents.Children)
                    {
                        ww++;
                        if (ww == RuleEvents.Children.Count)
                        {
                            try
                            {
                                ruleEvent = (WrapPanel)child;
                            }
                            catch (Exception e)
                            {
                                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №487:   " + e.Message);
                            }
                            break;
                        }
                    }
                }

                if (ruleEvent == null || ruleEvent.Children.Count == 0)
                    return false;

                bool isEvent = false,
                     isField = false;

                // Relies on the kind combo coming before the "kind_" controls in the row, so
                // isEvent is already set when the folder control is reached.
                foreach (UIElement child in ruleEvent.Children)
                {
                    if (child.Uid == "EventKindsComboBox")
                    {
                        RibbonComboBox cb = (RibbonComboBox)child;

                        // The kind list has 13 items, so kinds 13 and above return false without
                        // selecting anything.
                        if (cb.Items.Count < evnKind + 1)
                            return false;

                        // Selecting fires event_kinds_SelectionChanged, which reveals the matching
                        // parameter control and can reset the selection to -1 for a second kind-0
                        // row; that reset is caught by the check below.
                        cb.SelectedIndex = evnKind;
                        if (cb.SelectedIndex < 0)
                            return false;

                        isEvent = true;

                        if (isEvent && isField)
                            return true;
                    }

                    // Parameter controls are recognised by a Uid longer than five characters
                    // starting with "kind_".
                    if (child.Uid != null && child.Uid.Length > 5)
                    {
                        if (child.Uid.IndexOf("kind_") == 0)
                        {
                            // Results below -1, such as the -2 passed as the second argument,
                            // never equal a valid evnKind.
                            int numComp = App.StrToInt(child.Uid.Substring(5), -2);

                            if (numComp == evnKind)
                            {
                                if (numComp == 0)
                                {
                                    RibbonComboBox tFolder = (RibbonComboBox)child;
                                    // The length test passes for any non-null evnValue; a null one
                                    // throws and the method returns false through the catch. An
                                    // empty folder list skips this block and ends with false.
                                    if (evnValue.Length >= 0 && tFolder.Items.Count > 0)
                                    {
                                        int pp = -1;
                                        foreach (ComboBoxItem it in tFolder.Items)
                                        {
                                            pp++;
                                            // Matches the stored value against folder item Uids
                                            // (the fEvent text); if none matches, no folder is
                                            // selected but the method still returns true.
                                            if (it.Uid == evnValue)
                                            {
                                                tFolder.SelectedIndex = pp;
                                                break;
                                            }
                                        }

                                        isField = true;
                                        if (isEvent && isField)
                                            return true;
                                        else
                                            continue;
                                    }
                                }
                                else
                                {
                                    // isTextableEvent guarantees the control is a TextBox before
                                    // the cast; kinds without parameters have no matching control
                                    // and leave nothing to fill.
                                    if (isTextableEvent(numComp))
                                    {
                                        TextBox tFolder = (TextBox)child;
                                        tFolder.Text = evnValue;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception d)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №488:   " + d.Message);
            }

            return false;
        }

        /// <summary>
        /// Runs whenever a row's kind changes: enforces that kind 0 is used by at most one row and
        /// shows only the parameter control tagged with the chosen kind.
        /// </summary>
        void event_kinds_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                RibbonComboBox EventKind = (RibbonComboBox)sender;
                int EventIndex = EventKind.SelectedIndex;

                // The cast throws if the combo is not inside a WrapPanel; the exception is logged
                // and nothing changes.
                WrapPanel thisEvent = (WrapPanel)EventKind.Parent;
                if (thisEvent == null || thisEvent.Children.Count == 0)
                    return;

                // Only kind 0 is limited to one row; every other kind may repeat.
                if (EventIndex == 0 && RuleEvents.Children.Count > 1)
                {
                    int kinds = 0;
                    // Every RuleEvents child is cast to WrapPanel, so RuleEvents must contain only
                    // event rows.
                    foreach (WrapPanel ev in RuleEvents.Children)
                    {
                        if (ev.Children.Count > 0)
                        {
                            foreach (UIElement child in ev.Children)
                            {
                                if (child.Uid == "EventKindsComboBox")
                                {
                                    int checkValue = ((RibbonComboBox)child).SelectedIndex;

                                    // The changed combo already holds its new index, so it counts
                                    // itself; kinds greater than 1 means another row already has
                                    // kind 0.
                                    if (checkValue >= 0 && checkValue == EventIndex)
                                        kinds++;

                                    break;
                                }
                            }
                        }
                    }

                    if (kinds > 1)
                    {
                        App.InformDialogue("Внимание!", "Такое событие нельзя выставлять дважды для одного письма!");
                        // Resetting to -1 fires this handler again, which collapses every
                        // parameter control of the row.
                        EventKind.SelectedIndex = -1;
                        return;
                    }
                }

                // With EventIndex -1 no control matches, so all parameter controls of the row end
                // up collapsed.
                foreach (UIElement child in thisEvent.Children)
                {
                    if (child.Uid != null && child.Uid.Length > 5)
                    {
                        if (child.Uid.IndexOf("kind_") == 0)
                        {
                            int numComp = App.StrToInt(child.Uid.Substring(5), -2);

                            // Controls whose number did not parse (results below -1) keep their
                            // visibility unchanged.
                            if (numComp >= -1)
                            {
                                if (numComp >= 0 && numComp == EventIndex)
                                    child.Visibility = Visibility.Visible;
                                else
                                    child.Visibility = Visibility.Collapsed;
                            }
                        }
                    }
                }
            }
            catch (Exception d)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №489:   " + d.Message);
            }
        }

        /// <summary>
        /// Kinds whose row has no parameter control; NextStep saves them with a single-space value
        /// without looking for a field.
        /// </summary>
        private bool isEventWithoutFields(int NumEvent)
        {
            switch (NumEvent)
            {
                case 2:
                case 3:
                case 6:
                case 9:
                case 10:
                case 11:
                case 12:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Kinds whose parameter is a TextBox; used to guard the TextBox casts in SetEvent and
        /// NextStep.
        /// </summary>
        private bool isTextableEvent(int NumEvent)
        {
            switch (NumEvent)
            {
                case 1:
                case 4:
                case 5:
                case 7:
                case 8:
                case 13:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Lets the user pick recipients for the forward box; the box text is pre-loaded into the
        /// picker and replaced only when the picker returns true.
        /// </summary>
        private void BrowseContacts(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (sender == null)
                    return;

                TextBox addressBox = (TextBox)sender;

                dlgContacts dWin = new dlgContacts();
                dWin.AddressList.Text = addressBox.Text;
                // App.canTopInfo is cleared while the modal picker is open and set back
                // afterwards, whatever the picker's result.
                App.canTopInfo = false;
                if (dWin.ShowDialog() == true)
                    addressBox.Text = dWin.AddressList.Text;

                App.canTopInfo = true;
                // Close is called after ShowDialog has already returned; any exception from it is
                // only logged.
                try
                { dWin.Close(); }
                catch (Exception d)
                {
                    if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №490:   " + d.Message);
                }
            }
            catch (Exception d)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №491:   " + d.Message);
            }
        }

        /// <summary>
        /// Marks an empty parameter box with a pink background and clears the mark as soon as it
        /// has text.
        /// </summary>
        void TextFieldChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                TextBox b = (TextBox)sender;
                if (b.Text.Length == 0)
                    b.Background = App.StringToColor("#FFFFE3E3");
                else
                    b.Background = Brushes.Transparent;
            }
            catch (Exception d)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №492:   " + d.Message);
            }
        }

        /// <summary>
        /// Any selection in the folder combo clears the pink mark NextStep puts on it when the
        /// parameter is missing.
        /// </summary>
        void SelectionFieldChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                RibbonComboBox b = (RibbonComboBox)sender;
                b.Background = Brushes.Transparent;
            }
            catch (Exception d)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №493:   " + d.Message);
            }
        }

        private void btnBack_Click(object sender, RoutedEventArgs e)
        {
            BackStep();
        }

        /// <summary>
        /// Returns to the parent rule dialog; clickBack must be set before Hide so that a later
        /// close of this window re-enables the parent instead of closing it.
        /// </summary>
        private void BackStep()
        {
            clickBack = true;
            Hide();
            // Control passes to the parent rule dialog after this window is hidden.
            ParentRule.BackFromEvents();
        }

        /// <summary>
        /// Decides what happens to the parent: after Back or a successful save it is made clickable
        /// again, otherwise closing this dialog closes the parent too. A null ParentRule throws
        /// here, outside the try.
        /// </summary>
        private void RibbonWindow_Closed(object sender, EventArgs e)
        {
            if (clickBack)
                ParentRule.IsHitTestVisible = true;
            else
                ParentRule.Close();

            try
            {
                // Forces a collection and waits for finalizers once the dialog is gone.
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
            catch (Exception d)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №494:   " + d.Message);
            }
        }

        /// <summary>
        /// Validates the rows, writes this rule's events to the mailbox events file and returns to
        /// the parent dialog. The file is never edited in place: all changes go to RealFileName +
        /// ".new", which replaces the real file only at the end, and every early exit after the
        /// copy is made removes the ".new" file again. Any exception shows a generic data-access
        /// error and leaves the dialog open.
        /// </summary>
        void NextStep()
        {
            bool isEvent = false;
            try
            {
                // First pass is validation only; each row with a chosen kind sets isEvent, and
                // each kind-0 row must also have a folder selected or the method stops with a
                // message.
                if (RuleEvents.Children.Count > 0)
                {
                    foreach (WrapPanel ev in RuleEvents.Children)
                    {
                        if (ev.Children.Count > 0)
                        {
                            foreach (UIElement child in ev.Children)
                            {
                                if (child.Uid == "EventKindsComboBox")
                                {
                                    RibbonComboBox current_RuleKind = (RibbonComboBox)child;

                                    int selectKind = current_RuleKind.SelectedIndex;
                                    // A row counts only if a kind is selected and its text is
                                    // non-empty; rows with no kind are ignored here and when
                                    // saving.
                                    if (selectKind >= 0 && current_RuleKind.Text.Length > 0)
                                    {
                                        isEvent = true;

                                        if (selectKind == 0)
                                        {
                                            foreach (UIElement childF in ev.Children)
                                            {
                                                if (childF.Uid != null && childF.Uid == "kind_0")
                                                {
                                                    RibbonComboBox current_Folder = (RibbonComboBox)childF;
                                                    if (current_Folder.SelectedIndex >= 0 && (current_Folder.Text != null && current_Folder.Text.Length > 0))
                                                    {
                                                        break;
                                                    }
                                                    else
                                                    {
                                                        App.InformDialogue("Внимание!", @"Не указана папка назначения для события «" + current_RuleKind.Text.ToUpper() + @"»!");
                                                        return;
                                                    }
                                                }
                                            }
                                        }

                                        // Leaves the row's child loop once its kind combo has been
                                        // handled; the outer loop goes on to check the next row.
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }

                // Nothing is written when no row has a chosen kind.
                if (!isEvent)
                {
                    App.InformDialogue("Внимание!", "Необходимо задать хотя бы одно событие для правила!");
                    return;
                }

                if (RuleEvents.Children.Count > 0)
                {
                    // makeFirstEvent mirrors isNewRule and later decides whether the rule-name
                    // dialog is shown.
                    bool makeFirstEvent = false;
                    if (isNewRule) makeFirstEvent = true;

                    if (!isNewRule || makeFirstEvent)
                    {
                        // Path of the mailbox events file comes from App.MailEventsFile;
                        // eventsfilename is switched to the ".new" working copy below while
                        // RealFileName keeps the real path.
                        string eventsfilename = App.MailEventsFile(myMailBoxName);
                        string RealFileName = eventsfilename;

                        XDocument xDoc = null;
                        // File.Copy throws when the target exists, so any leftover ".new" file is
                        // cleared first; the copy is then loaded so edits start from the current
                        // events.
                        if (File.Exists(eventsfilename))
                        {
                            eventsfilename = RealFileName + ".new";
                            App.WaitForDeleteFile(eventsfilename);
                            File.Copy(RealFileName, eventsfilename);
                            xDoc = XDocument.Load(eventsfilename);
                        }
                        else
                        {
                            // With no events file, xDoc stays null and a new document is created
                            // when the first row is saved.
                            eventsfilename = RealFileName + ".new";
                            App.WaitForDeleteFile(eventsfilename);
                        }

                        // New rules get an ID one above the highest ID used by any stored event or
                        // any rule's EventID. Example: event IDs 3 and 7 and a rule EventID of 5
                        // give 8; with neither file present the ID is 1.
                        if (isNewRule)
                        {
                            int maxid = 0;
                            try
                            {
                                if (xDoc != null)
                                {
                                    // An event lacking an ID element throws inside the inner try
                                    // and is skipped.
                                    var xDocEvents = xDoc.Elements("events").Elements("event");
                                    foreach (XElement events in xDocEvents)
                                    {
                                        try
                                        {
                                            int eventId = App.StrToInt(events.Element("ID").Value);
                                            if (eventId > maxid)
                                                maxid = eventId;
                                        }
                                        catch (Exception e)
                                        {
                                            if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №495:   " + e.Message);
                                        }
                                    }
                                }
                            }
                            catch (Exception d)
                            {
                                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №496:   " + d.Message);
                            }

                            // Rules file from App.MailRulesFile is read as <rules><rule> elements,
                            // each with an EventID child.
                            string tfilepath = App.MailRulesFile(myMailBoxName);
                            if (File.Exists(tfilepath))
                            {
                                XDocument tDoc = XDocument.Load(tfilepath);
                                var tRulesDoc = from c in tDoc.Elements("rules").Elements("rule")
                                                select c;

                                foreach (XElement rules in tRulesDoc)
                                {
                                    try
                                    {
                                        int eventId = App.StrToInt(rules.Element("EventID").Value);
                                        if (eventId > maxid)
                                            maxid = eventId;
                                    }
                                    catch (Exception e)
                                    {
                                        if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №497:   " + e.Message);
                                    }
                                }
                            }

                            EventID = maxid + 1;
                        }

                        bool savedDoc = false;
                        // Editing an existing rule: every stored event with this rule's ID is
                        // removed before the current rows are written, so rows deleted in the
                        // dialog disappear from the file.
                        if (!isNewRule && xDoc != null)
                        {
                            var xDocEvents = xDoc.Elements("events").Elements("event");

                            bool removedEvent = true;
                            // Removing an element while enumerating the query is unsafe, so each
                            // pass removes one match and breaks; passes repeat until one finds
                            // nothing.
                            while (removedEvent)
                            {
                                removedEvent = false;
                                foreach (XElement events in xDocEvents)
                                {
                                    if (events.Element("ID").Value == EventID.ToString())
                                    {
                                        events.Remove();
                                        savedDoc = true;
                                        removedEvent = true;
                                        break;
                                    }
                                }
                            }

                            if (xDoc != null && savedDoc)
                            {
                                // The pruned document is saved to the ".new" copy here; savedDoc
                                // is reset so the later save depends only on rows actually
                                // written.
                                xDoc.Save(eventsfilename);
                                savedDoc = false;
                            }
                        }

                        bool isReady = false;
                        string current_EventValue = " ";
                        int current_EventKindInt = -1;
                        int geteventNum = 0;

                        // Second pass builds one <event> per row in on-screen order, so the up and
                        // down buttons decide the order in the file. All rows share EventID.
                        foreach (WrapPanel ev in RuleEvents.Children)
                        {
                            if (ev.Children.Count > 0)
                            {
                                geteventNum++;
                                current_EventValue = " ";
                                current_EventKindInt = -1;

                                // isReady is reset for every child so a row is written only when
                                // its kind combo was processed successfully.
                                foreach (UIElement child in ev.Children)
                                {
                                    isReady = false;

                                    if (child.Uid == "EventKindsComboBox")
                                    {
                                        RibbonComboBox current_RuleKind = (RibbonComboBox)child;

                                        int selectKind = current_RuleKind.SelectedIndex;
                                        if (selectKind >= 0)
                                        {
                                            // Kinds without parameters are ready at once with a
                                            // single-space value; the break ends the row's child
                                            // loop.
                                            if (isEventWithoutFields(selectKind))
                                            {
                                                current_EventKindInt = selectKind;
                                                current_EventValue = " ";
                                                isReady = true;
                                                break;
                                            }

                                            current_EventValue = " ";
                                            current_EventKindInt = -1;
                                            isReady = false;
                                            // Scans the same row again for the "kind_N" control
                                            // matching the selected kind to read the parameter.
                                            foreach (UIElement childF in ev.Children)
                                            {
                                                isReady = false;

                                                if (childF.Uid != null && childF.Uid.Length > 5)
                                                {
                                                    if (childF.Uid.IndexOf("kind_") == 0)
                                                    {
                                                        // current_EventKindInt is overwritten for each
                                                        // "kind_" control; it keeps a usable value only when
                                                        // the matching control makes the row ready.
                                                        current_EventKindInt = App.StrToInt(childF.Uid.Substring(5), -2);

                                                        if (current_EventKindInt >= -1)
                                                        {
                                                            if (current_EventKindInt >= 0 && current_EventKindInt == selectKind)
                                                            {
                                                                if (current_EventKindInt == 0)
                                                                {
                                                                    RibbonComboBox current_Folder = (RibbonComboBox)childF;
                                                                    // The folder's Uid, taken from its fEvent element,
                                                                    // becomes the stored value, not the folder's display
                                                                    // name.
                                                                    if (current_Folder.Items.Count > 0 && current_Folder.SelectedIndex >= 0 && current_Folder.Text.Length > 0)
                                                                    {
                                                                        int itemIndex = -1;
                                                                        foreach (ComboBoxItem it in current_Folder.Items)
                                                                        {
                                                                            itemIndex++;
                                                                            if (itemIndex == current_Folder.SelectedIndex)
                                                                            {
                                                                                // The assignment inside the if both records
                                                                                // readiness and tests it: an empty Uid marks the
                                                                                // combo pink and aborts the save.
                                                                                current_EventValue = it.Uid;
                                                                                if (isReady = (current_EventValue.Length > 0))
                                                                                {
                                                                                    current_Folder.Background = Brushes.Transparent;
                                                                                    break;
                                                                                }
                                                                                else
                                                                                {
                                                                                    current_Folder.Background = App.StringToColor("#FFFFE3E3");
                                                                                    App.InformDialogue("Внимание!", "Не задан параметр для события!");
                                                                                    try { current_Folder.Focus(); }
                                                                                    catch (Exception e)
                                                                                    {
                                                                                        if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №498:   " + e.Message);
                                                                                    }

                                                                                    // Aborting removes the ".new" working copy; the real
                                                                                    // events file has not been touched.
                                                                                    App.WaitForDeleteFile(eventsfilename);

                                                                                    return;
                                                                                }
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                                else
                                                                {
                                                                    // A TextBox parameter must be non-empty; an empty
                                                                    // one is marked, focused and aborts the whole save
                                                                    // in the same way.
                                                                    if (isTextableEvent(current_EventKindInt))
                                                                    {
                                                                        TextBox eventForm = (TextBox)childF;
                                                                        current_EventValue = eventForm.Text;
                                                                        if (current_EventValue.Length == 0)
                                                                        {
                                                                            eventForm.Background = App.StringToColor("#FFFFE3E3");
                                                                            App.InformDialogue("Внимание!", "Не задан параметр для события!");
                                                                            try { eventForm.Focus(); }
                                                                            catch (Exception e)
                                                                            {
                                                                                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №499:   " + e.Message);
                                                                            }

                                                                            App.WaitForDeleteFile(eventsfilename);
                                                                            return;
                                                                        }
                                                                        else
                                                                        {
                                                                            eventForm.Background = Brushes.Transparent;
                                                                            isReady = true;
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                }

                                                if (isReady)
                                                    break;
                                            }

                                            if (isReady)
                                                break;
                                        }
                                    }
                                }

                                // A row is written only when ready with a valid kind; rows without
                                // a chosen kind produce nothing.
                                if (isReady && current_EventKindInt >= 0)
                                {
                                    // An empty value is stored as a single space, the same as
                                    // kinds without parameters.
                                    if (current_EventValue.Length == 0)
                                        current_EventValue = " ";

                                    // Entry layout: <event><ID>rule ID</ID><Event>kind
                                    // index</Event><Value>parameter</Value></event>.
                                    XElement newEvent = new XElement("event",
                                                        new XElement("ID", EventID.ToString()),
                                                        new XElement("Event", current_EventKindInt.ToString()),
                                                        new XElement("Value", current_EventValue)
                                                    );

                                    // The first row saved when no events file existed creates the
                                    // document with the <events> root; later rows are appended to
                                    // it.
                                    if (xDoc != null)
                                        xDoc.Element("events").Add(newEvent);
                                    else
                                        xDoc = new XDocument(new XElement("events", newEvent));

                                    savedDoc = true;
                                }

                                isReady = false;
                            }
                        }

                        // Only a document that gained rows is saved; with no rows written, an
                        // existing rule keeps only the pruned copy saved earlier, if any.
                        if (xDoc != null && savedDoc)
                        {
                            //окно вопроса об имени нового правила
                            while (true)
                            {
                                // The loop repeats until App.CanCreateRule accepts the entered
                                // name; editing an existing rule skips the dialog.
                                if (makeFirstEvent)
                                {
                                    dlgInput retForm = new dlgInput();
                                    retForm.Title = "Имя правила";
                                    retForm.Message.Text = "Имя для созданного правила";
                                    retForm.InputText.Text = "Моё правило";
                                    retForm.btnBack.Visibility = Visibility.Visible;
                                    retForm.EmptyPossible = false;
                                    retForm.NotEmptyPossibleMessage = "Обязательно задайте имя для правила!";
                                    retForm.clickBack = false;
                                    App.canTopInfo = false;
                                    // Cancel or Back in the name dialog removes the ".new" file
                                    // and returns, leaving this dialog open with the rows intact.
                                    if (retForm.ShowDialog() != true || retForm.clickBack)
                                    {
                                        App.canTopInfo = true;
                                        try { retForm.Close(); }
                                        catch (Exception e)
                                        {
                                            if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №500:   " + e.Message);
                                        }
                                        App.WaitForDeleteFile(eventsfilename);
                                        return;
                                    }
                                    else
                                    {
                                        App.canTopInfo = true;
                                        try { retForm.Close(); }
                                        catch (Exception e)
                                        {
                                            if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №501:   " + e.Message);
                                        }
                                    }

                                    // A rejected name shows the name dialog again with its default
                                    // text.
                                    if (App.CanCreateRule(retForm.InputText.Text))
                                    {
                                        RuleName = retForm.InputText.Text;

                                        break;
                                    }
                                }
                                else
                                    break;
                            }

                            // The events are saved only after a name was accepted, so cancelling
                            // never writes a file.
                            xDoc.Save(eventsfilename);
                        }

                        if (isNewRule && !File.Exists(eventsfilename))
                            EventID = 0;//обнуляем идентификатор события, поскольку правило не будет сохранено

                        // Set before Hide so the Close below re-enables the parent rule dialog
                        // instead of closing it.
                        clickBack = true;
                        Hide();
                        // The parent is notified before the ".new" copy replaces the real events
                        // file.
                        ParentRule.SavedEvents();

                        // File.Move fails if the destination exists, so the real file is removed
                        // first and the working copy then takes its name.
                        if (File.Exists(eventsfilename))
                        {
                            if (File.Exists(RealFileName))
                                App.WaitForDeleteFile(RealFileName);

                            File.Move(eventsfilename, RealFileName);
                        }

                        // Reached in both branches, so the dialog closes whether or not any file
                        // was written.
                        Close();
                    }
                    else
                    {
                        Close();
                    }
                }
                else
                {
                    App.InformDialogue("Внимание!", "Задайте хотя бы одно событие!");
                }
            }
            catch
            {
                // Any exception during validation or file handling ends here with a generic
                // message; the dialog stays open so the user can change the events and try again.
                App.InformDialogue("Ошибка!", "Возникла ошибка доступа к данным! Попробуйте изменить параметры события!");
            }
        }
    }
}
