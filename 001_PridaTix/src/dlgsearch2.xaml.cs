/*
 * Builds a search dialog in which each condition is one row Grid in SearchsList, holding add and
 * delete buttons, a text box and four combo boxes (mailbox, folder, field, period) that later code
 * finds by Uid rather than by position. AddNewSearch builds a row and either inserts it below the
 * row whose add button was clicked or appends it, and DeleteSearch removes a row. Both then call
 * UpdateSearchForm to resize the window. Enter or OK opens dlgSearchResults over the live row
 * panel, guarded by doFind. The create-folder button instead asks for a name, records the folder
 * in App.SearchFoldersFile, writes each complete row's RowCondition to a per-folder XML file and
 * updates the main form's search-folder tree. When EditFolderName is non-empty, that same path
 * renames an existing folder instead of adding one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using DP_WPF.Controls;
using Telerik.Windows;
using Telerik.Windows.Controls;

namespace PridaTix
{
    public partial class dlgSearch2 : Window
    {
        /// <summary>
        /// Registers ScaleValue with a default of 1.0. Every change goes through the coerce
        /// callback before the changed callback fires.
        /// </summary>
        public static readonly DependencyProperty ScaleValueProperty =
            DependencyProperty.Register("ScaleValue", typeof(double), typeof(dlgSearch2), new UIPropertyMetadata(1.0,
                new PropertyChangedCallback(OnScaleValueChanged), new CoerceValueCallback(OnCoerceScaleValue)));

        /// <summary>
        /// Static coerce hook that forwards to the instance's virtual OnCoerceScaleValue. For any
        /// other DependencyObject the value passes through unchanged.
        /// </summary>
        private static object OnCoerceScaleValue(DependencyObject d, object value)
        {
            dlgSearch2 window = d as dlgSearch2;

            if (window != null)
                return window.OnCoerceScaleValue((double)value);
            else
                return value;
        }

        /// <summary>
        /// Static change hook that unboxes the old and new doubles and hands them to the instance's
        /// virtual OnScaleValueChanged.
        /// </summary>
        private static void OnScaleValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            dlgSearch2 window = d as dlgSearch2;

            if (window != null)
                window.OnScaleValueChanged((double)e.OldValue, (double)e.NewValue);
        }

        /// <summary>
        /// Coercion rule: NaN becomes 1.0, and anything below 0.1 is raised to 0.1. For example,
        /// 0.05 becomes 0.1, while 1.25 is kept as it is.
        /// </summary>
        protected virtual double OnCoerceScaleValue(double value)
        {
            if (double.IsNaN(value))
                return 1.0f;
            value = Math.Max(0.1, value);
            return value;
        }

        /// <summary>
        /// Empty virtual hook. The resizing work is done in the ScaleValue setter, not here.
        /// </summary>
        protected virtual void OnScaleValueChanged(double oldValue, double newValue)
        {
        }

        /// <summary>
        /// CLR wrapper around ScaleValueProperty. Its setter also scales the content and resizes
        /// the window, which only happens when the value is assigned through this property.
        /// </summary>
        public double ScaleValue
        {
            get
            {
                return (double)GetValue(ScaleValueProperty);
            }
            set
            {
                // A value of exactly 1.0 returns before anything is stored or resized. The window
                // then keeps the unscaled size the constructor set, and GetValue still reads the
                // default 1.0.
                if (value == 1.0) return;

                SetValue(ScaleValueProperty, value);
                // Scales all content equally on both axes, so the layout coordinates used in
                // AddNewSearch stay valid at any scale.
                ApplicationScaleTransform.ScaleX = value;
                ApplicationScaleTransform.ScaleY = value;

                // The window size is the constructor's recorded size times the scale, capped by
                // the desktop. For example, OrgWidth 270 at 1.25 gives 337.5, which is cut to
                // App.deskWidth if the desktop is narrower. Width is pinned (Min equals Max),
                // while height only gets a floor, so UpdateSearchForm can still grow it.
                double width = OrgWidth * value;
                double height = OrgHeight * value;
                if (width >= App.deskWidth) width = App.deskWidth;
                if (height >= App.deskHeight) height = App.deskHeight;
                MinWidth = width;
                MaxWidth = width;
                MinHeight = height;
                Width = width;
                Height = height;
            }
        }
        // EVENTS

        private void RibbonWindow_KeyDown(object sender, KeyEventArgs e)
        {
            // Exceptions in the key handler are swallowed and only reported when App.DebugMode is
            // on.
            try
            {
                base.OnKeyDown(e);

                switch (e.Key)
                {
                    // Enter starts the search exactly as the OK button does. Escape closes the
                    // dialog without searching.
                    case Key.Return:
                        NextStep();
                        break;
                    case Key.Escape:
                        Close();
                        break;
                }
            }
            catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №546:   " + ex.Message); }
        }

        private void btnNo_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            NextStep();
        }
        // EVENTS

        public void AddNewSearch(object sender, String SearchText, String SearchMailBox)
        {
            // Short overload: an empty folder makes the row preselect the main form's current
            // folder, and -1 for field and period falls through to their defaults (whole message
            // and all time).
            AddNewSearch(sender, SearchText, SearchMailBox, "", -1, -1);
        }

        public void AddNewSearch(object sender, String SearchText, String SearchMailBox, String SearchFolder, int SearchField, int SearchCriterion)
        {
            try
            {
                // sFolder is shared window state that LoadFolders reads to choose the preselected
                // folder, so each new row resets it before its folder combo is filled.
                if (SearchFolder.Length > 0)
                    sFolder = SearchFolder;
                else
                    sFolder = App.mainform.xmlFolderName;

                // i is reused first as the mailbox position counter and later as a loop index for
                // the field and period lists.
                int i = 0;
                RibbonComboBoxItem cbitem = null;

                // ГРУППА ЭЛЕМЕНТОВ
                Grid gridItemg = new Grid();
                // Row container: a fixed height of 45 plus a 10-pixel bottom margin gives 55
                // pixels per row, the same step UpdateSearchForm adds per row.
                gridItemg.VerticalAlignment = VerticalAlignment.Top;
                gridItemg.Margin = new Thickness(0, 0, 0, 10);
                gridItemg.Height = 45;
                gridItemg.Focusable = false;

                // КНОПКА ДОБАВИТЬ ПОИСК
                Grid itemg1 = new Grid();
                // Add button: its Click passes the button itself as sender to AddSearch, which
                // lets AddNewSearch find this row and insert the new one directly below it.
                itemg1.Opacity = 0.7;
                itemg1.Width = 30;
                itemg1.Height = 30;
                itemg1.HorizontalAlignment = HorizontalAlignment.Left;
                itemg1.VerticalAlignment = VerticalAlignment.Top;
                itemg1.Margin = new Thickness(0, 3, 5, 0);
                Button btn1 = new Button();
                btn1.Width = 30;
                btn1.Height = 30;
                btn1.ToolTip = "Добавить условие поиска";
                // FindResource throws if the style is missing. The outer catch then drops the
                // whole row, and only the UpdateSearchForm call after the catch still runs.
                btn1.Style = (Style)FindResource("EnterButtonStyle");
                btn1.Click += new RoutedEventHandler(AddSearch);
                itemg1.Children.Add(btn1);
                Image img1 = new Image();
                img1.IsHitTestVisible = false;
                img1.Opacity = .8;
                img1.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(@"/graphics/btn_add24.png", UriKind.Relative));
                img1.Width = 24;
                img1.Height = 24;
                itemg1.Children.Add(img1);
                gridItemg.Children.Add(itemg1);

                // КНОПКА УДАЛИТЬ ПОИСК
                Grid itemg2 = new Grid();
                // Delete button, placed 35 pixels right of the add button. Its handler walks the
                // same button → cell grid → row grid chain that AddNewSearch uses.
                itemg2.Opacity = 0.7;
                itemg2.Width = 30;
                itemg2.Height = 30;
                itemg2.HorizontalAlignment = HorizontalAlignment.Left;
                itemg2.VerticalAlignment = VerticalAlignment.Top;
                itemg2.Margin = new Thickness(35, 3, 5, 0);
                Button btn2 = new Button();
                btn2.Width = 30;
                btn2.Height = 30;
                btn2.ToolTip = "Удалить это условие поиска";
                btn2.Style = (Style)FindResource("EnterButtonStyle");
                btn2.Click += new RoutedEventHandler(DeleteSearch);
                itemg2.Children.Add(btn2);
                Image img2 = new Image();
                img2.IsHitTestVisible = false;
                img2.Opacity = .8;
                img2.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(@"/graphics/btn_delete24.png", UriKind.Relative));
                img2.Width = 24;
                img2.Height = 24;
                itemg2.Children.Add(img2);
                gridItemg.Children.Add(itemg2);

                // ПОИСК ТЕКСТА
                Border b1 = new Border();
                // Caption tab under the text box. Each control's left margin steps by 165 pixels
                // (74, 239, 404, 569, 734), and each caption sits 20 pixels to the right of its
                // control and 30 pixels down.
                b1.HorizontalAlignment = HorizontalAlignment.Left;
                b1.VerticalAlignment = VerticalAlignment.Top;
                b1.Margin = new Thickness(94, 30, 650, 0);
                b1.Opacity = .8;
                b1.Width = 115;
                b1.Height = 15;
                b1.CornerRadius = new CornerRadius(0, 0, 15, 15);
                b1.Background = (Brush)FindResource("ThemeBorder");
                TextBlock tg1 = new TextBlock();
                tg1.TextAlignment = TextAlignment.Center;
                tg1.VerticalAlignment = System.Windows.VerticalAlignment.Bottom;
                tg1.IsHitTestVisible = false;
                tg1.Text = "найти текст";
                tg1.Opacity = .9;
                tg1.Width = Double.NaN;
                tg1.Height = 14;
                tg1.Margin = new Thickness(0, 0, 0, 1);
                tg1.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White);
                tg1.FontSize = 11;
                b1.Child = tg1;
                gridItemg.Children.Add(b1);

                // The Uid "SearchText" is how RowCondition finds this box. All five inputs are
                // located by Uid, so their order in the row does not matter.
                TextBox itemg = new TextBox();
                itemg.Style = (Style)FindResource("TextBoxUserStyle");
                itemg.HorizontalAlignment = HorizontalAlignment.Left;
                itemg.VerticalAlignment = VerticalAlignment.Top;
                itemg.Margin = new Thickness(74, 0, 630, 0);
                itemg.Uid = "SearchText";
                itemg.Text = SearchText;
                itemg.Width = 153;
                itemg.Height = 35;
                itemg.Foreground = (Brush)FindResource("ThemeTextForeground");
                itemg.FontSize = 17;
                gridItemg.Children.Add(itemg);




                // ПОИСК ПО ВСЕМ ЯЩИКАМ ИЛИ ОПРЕДЕЛЁННОМУ
                Border b2 = new Border();
                // Caption for the mailbox combo, built on the same pattern as the text caption,
                // one 165-pixel column to the right.
                b2.Width = 115;
                b2.HorizontalAlignment = HorizontalAlignment.Left;
                b2.VerticalAlignment = VerticalAlignment.Top;
                b2.Margin = new Thickness(259, 30, 485, -10);
                b2.Opacity = .8;
                b2.Height = 15;
                b2.CornerRadius = new CornerRadius(0, 0, 15, 15);
                b2.Background = (Brush)FindResource("ThemeBorder");
                TextBlock tg2 = new TextBlock();
                tg2.TextAlignment = TextAlignment.Center;
                tg2.VerticalAlignment = System.Windows.VerticalAlignment.Bottom;
                tg2.IsHitTestVisible = false;
                tg2.Text = "в ящике";
                tg2.Opacity = .9;
                tg2.Width = Double.NaN;
                tg2.Height = 14;
                tg2.Margin = new Thickness(0, 0, 0, 1);
                tg2.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White);
                tg2.FontSize = 11;
                b2.Child = tg2;
                gridItemg.Children.Add(b2);

                // Mailbox combo. Its item Uids ("[all]" or a mail address) are what RowCondition
                // saves as SearchMailBox.
                RibbonComboBox itemg3 = new RibbonComboBox();
                itemg3.HorizontalAlignment = HorizontalAlignment.Left;
                itemg3.VerticalAlignment = VerticalAlignment.Top;
                itemg3.Margin = new Thickness(239, 0, 465, 0);
                itemg3.Padding = new Thickness(1, 1, 1, 1);
                itemg3.Uid = "SearchMailBox";
                itemg3.ContentWidth = 153;
                itemg3.Width = 153;
                itemg3.Height = 35;
                itemg3.Foreground = (Brush)FindResource("ThemeTextForeground");
                itemg3.FontSize = 17;
                // The handler is attached before items are selected below. Those early
                // SelectionChanged calls reach MailBoxChanged while the combo has no Parent yet
                // and return there, which is why LoadFolders is called explicitly later.
                itemg3.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(MailBoxChanged);


                // mailboxes.xml is re-read for every new row. If the file is absent, this combo
                // gets no items at all.
                String mailboxesFileName = App.MailFolderPath + @"mailboxes.xml";
                if (App.SafeFileExists(mailboxesFileName))
                {
                    // Each mailbox element needs mbName, mbMailAddress and mbExpand children. A
                    // missing one makes .Value fail, and the outer catch then drops the row.
                    var seldata = from mailbox in XDocument.Load(mailboxesFileName).Descendants("mailbox")
                                  select new
                                  {
                                      mbName = mailbox.Element("mbName").Value,
                                      mbMailAddress = mailbox.Element("mbMailAddress").Value,
                                      mbExpand = mailbox.Element("mbExpand").Value
                                  };


                    i = 0;

                    // Index 0 is always the "all mailboxes" entry with Uid "[all]", so the k-th
                    // mailbox from the file ends up at index k.
                    cbitem = new RibbonComboBoxItem();
                    cbitem.Content = "Все ящики";
                    cbitem.Uid = "[all]";
                    cbitem.ToolTip = "Искать во всех почтовых ящиках";
                    itemg3.Items.Add(cbitem);

                    foreach (var item in seldata)
                    {
                        cbitem = new RibbonComboBoxItem();
                        cbitem.Content = item.mbMailAddress;
                        cbitem.Uid = item.mbMailAddress;
                        cbitem.ToolTip = item.mbName;
                        cbitem.Image = new System.Windows.Media.Imaging.BitmapImage(new System.Uri(@"/graphics/contacts.ico", System.UriKind.Relative));
                        itemg3.Items.Add(cbitem);
                        i++;

                        // Case-insensitive match on the address. Because i is incremented before
                        // the comparison, the second mailbox matched gives SelectedIndex 2. If
                        // several addresses match, the last one wins.
                        if (SearchMailBox.ToLower() == item.mbMailAddress.ToLower())
                            itemg3.SelectedIndex = i;
                    }
                    // Falls back to "all mailboxes" when no address matched the requested one.
                    if (itemg3.Items.Count > 0 && itemg3.SelectedIndex < 0) itemg3.SelectedIndex = 0;
                }
                gridItemg.Children.Add(itemg3);




                // ПОИСК В ОПРЕДЕЛЁННОЙ ПАПКЕ
                Border b3 = new Border();
                // Caption for the folder combo, in the third 165-pixel column.
                b3.Width = 115;
                b3.HorizontalAlignment = HorizontalAlignment.Left;
                b3.VerticalAlignment = VerticalAlignment.Top;
                b3.Margin = new Thickness(424, 30, 320, -10);
                b3.Opacity = .8;
                b3.Height = 15;
                b3.CornerRadius = new CornerRadius(0, 0, 15, 15);
                b3.Background = (Brush)FindResource("ThemeBorder");
                TextBlock tg3 = new TextBlock();
                tg3.TextAlignment = TextAlignment.Center;
                tg3.VerticalAlignment = System.Windows.VerticalAlignment.Bottom;
                tg3.IsHitTestVisible = false;
                tg3.Text = "из папки";
                tg3.Opacity = .9;
                tg3.Width = Double.NaN;
                tg3.Height = 14;
                tg3.Margin = new Thickness(0, 0, 0, 1);
                tg3.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White);
                tg3.FontSize = 11;
                b3.Child = tg3;
                gridItemg.Children.Add(b3);

                // Folder combo. Its items and selection come entirely from LoadFolders, keyed to
                // whatever the mailbox combo has selected.
                RibbonComboBox itemg4 = new RibbonComboBox();
                itemg4.HorizontalAlignment = HorizontalAlignment.Left;
                itemg4.VerticalAlignment = VerticalAlignment.Top;
                itemg4.Margin = new Thickness(404, 0, 300, 0);
                itemg4.Padding = new Thickness(1, 1, 1, 1);
                itemg4.Uid = "SearchFolder";
                itemg4.ContentWidth = 153;
                itemg4.Width = 153;
                itemg4.Height = 35;
                itemg4.Foreground = (Brush)FindResource("ThemeTextForeground");
                itemg4.FontSize = 17;

                // Must run after the mailbox combo has its selection, because LoadFolders reads
                // SelectedItem from it.
                LoadFolders(itemg3, itemg4);
                gridItemg.Children.Add(itemg4);




                // ПОИСК В ОПРЕДЕЛЁННОМ ПОЛЕ ИЛИ ВО ВСЁМ ПИСЬМЕ
                Border b4 = new Border();
                // Caption for the field combo, in the fourth column.
                b4.Width = 115;
                b4.HorizontalAlignment = HorizontalAlignment.Left;
                b4.VerticalAlignment = VerticalAlignment.Top;
                b4.Margin = new Thickness(589, 30, 155, -10);
                b4.Opacity = .8;
                b4.Height = 15;
                b4.CornerRadius = new CornerRadius(0, 0, 15, 15);
                b4.Background = (Brush)FindResource("ThemeBorder");
                TextBlock tg4 = new TextBlock();
                tg4.TextAlignment = TextAlignment.Center;
                tg4.VerticalAlignment = System.Windows.VerticalAlignment.Bottom;
                tg4.IsHitTestVisible = false;
                tg4.Text = "где искать";
                tg4.Opacity = .9;
                tg4.Width = Double.NaN;
                tg4.Height = 14;
                tg4.Margin = new Thickness(0, 0, 0, 1);
                tg4.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White);
                tg4.FontSize = 11;
                b4.Child = tg4;
                gridItemg.Children.Add(b4);

                RibbonComboBox itemg5 = new RibbonComboBox();
                itemg5.HorizontalAlignment = HorizontalAlignment.Left;
                itemg5.VerticalAlignment = VerticalAlignment.Top;
                itemg5.Margin = new Thickness(569, 0, 135, 0);
                itemg5.Padding = new Thickness(1, 1, 1, 1);
                itemg5.Uid = "SearchField";
                itemg5.ContentWidth = 153;
                itemg5.Width = 153;
                itemg5.Height = 35;
                itemg5.Foreground = (Brush)FindResource("ThemeTextForeground");
                itemg5.FontSize = 17;
                // Fields is window-wide and rebuilt for every row. RowCondition saves the combo's
                // SelectedIndex, so the order of these Add calls defines the SearchField numbers
                // stored in search-folder files.
                Fields.Clear();

                Fields.Add("Всё письмо");
                Fields.Add("В теме письма");
                Fields.Add("В содержании письма");
                Fields.Add("В адресе отправителя");
                Fields.Add("В адресах получателей");
                Fields.Add("В названиях вложений");
                Fields.Add("В поле «Дата/время» (2015-04-22 20:00:00)");

                i = -1;
                foreach (string sf in Fields)
                {
                    i++;
                    cbitem = new RibbonComboBoxItem();
                    cbitem.Content = sf;
                    // Every field except index 0 (the whole message) gets the code icon.
                    if (i > 0) cbitem.Image = new System.Windows.Media.Imaging.BitmapImage(new System.Uri(@"/graphics/code16.png", System.UriKind.Relative));
                    itemg5.Items.Add(cbitem);
                }
                gridItemg.Children.Add(itemg5);

                // Any out-of-range request, including the -1 passed by the short overload, selects
                // index 0.
                if (SearchField >= 0 && SearchField < itemg5.Items.Count)
                    itemg5.SelectedIndex = SearchField;
                else
                    itemg5.SelectedIndex = 0;




                // ПОИСК ПО ДАТЕ ИЛИ ВСЕГДА
                Border b5 = new Border();
                // Caption for the period combo, in the last column. Its right margin is negative
                // so it can reach past the row's edge.
                b5.Width = 115;
                b5.HorizontalAlignment = HorizontalAlignment.Left;
                b5.VerticalAlignment = VerticalAlignment.Top;
                b5.Margin = new Thickness(754, 30, -10, -10);
                b5.Opacity = .8;
                b5.Height = 15;
                b5.CornerRadius = new CornerRadius(0, 0, 15, 15);
                b5.Background = (Brush)FindResource("ThemeBorder");
                TextBlock tg5 = new TextBlock();
                tg5.TextAlignment = TextAlignment.Center;
                tg5.VerticalAlignment = System.Windows.VerticalAlignment.Bottom;
                tg5.IsHitTestVisible = false;
                tg5.Text = "за период";
                tg5.Opacity = .9;
                tg5.Width = Double.NaN;
                tg5.Height = 14;
                tg5.Margin = new Thickness(0, 0, 0, 1);
                tg5.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White);
                tg5.FontSize = 11;
                b5.Child = tg5;
                gridItemg.Children.Add(b5);

                RibbonComboBox itemg6 = new RibbonComboBox();
                itemg6.HorizontalAlignment = HorizontalAlignment.Left;
                itemg6.VerticalAlignment = VerticalAlignment.Top;
                itemg6.Margin = new Thickness(734, 0, -10, 0);
                itemg6.Padding = new Thickness(1, 1, 1, 1);
                itemg6.Uid = "SearchCriterion";
                itemg6.ContentWidth = 153;
                itemg6.Width = 153;
                itemg6.Height = 35;
                itemg6.Foreground = (Brush)FindResource("ThemeTextForeground");
                itemg6.FontSize = 17;
                // Criterions is rebuilt per row like Fields. The combo index is stored as
                // SearchCriterion, so list order is significant.
                Criterions.Clear();

                Criterions.Add("Непрочитанные");
                Criterions.Add("За всё время");
                Criterions.Add("За сутки");
                Criterions.Add("За неделю");
                Criterions.Add("За месяц");
                Criterions.Add("За полгода");
                Criterions.Add("За год");

                i = -1;
                foreach (string sc in Criterions)
                {
                    i++;
                    cbitem = new RibbonComboBoxItem();
                    cbitem.Content = sc;
                    // Index 0 (unread) gets the unread icon, index 1 (all time) gets none, and
                    // indexes 2 to 6 get the calendar icon.
                    if (i == 0) cbitem.Image = new System.Windows.Media.Imaging.BitmapImage(new System.Uri(@"/graphics/unread.gif", System.UriKind.Relative));
                    else if (i != 1) cbitem.Image = new System.Windows.Media.Imaging.BitmapImage(new System.Uri(@"/graphics/calendar.ico", System.UriKind.Relative));
                    itemg6.Items.Add(cbitem);
                }
                gridItemg.Children.Add(itemg6);

                // Default period is index 1, all time.
                if (SearchCriterion >= 0 && SearchCriterion < itemg6.Items.Count)
                    itemg6.SelectedIndex = SearchCriterion;
                else
                    itemg6.SelectedIndex = 1;

                // ADD GRIDITEMG IN TO FIELDS LIST
                if (sender != null && SearchsList.Children.Count > 1)
                {
                    // Insert-after-clicked-row path, used only when a button sender is given and
                    // more than one row exists. The sender is cast to Button, and its Parent chain
                    // is expected to be the button cell Grid and then the row Grid.
                    int fi = -1;
                    Button b = (Button)sender;
                    if (b.Parent != null)
                    {
                        Grid g = (Grid)b.Parent;
                        if (g.Parent != null)
                        {
                            Grid f = (Grid)g.Parent;
                            if (f.Children.Count > 0)
                            {
                                foreach (UIElement u in SearchsList.Children)
                                {
                                    fi++;
                                    // Finds the clicked row's index fi. With rows A, B, C,
                                    // clicking add on B gives fi 1 and inserts at 2, producing A,
                                    // B, new, C. Clicking add on C breaks out and falls through to
                                    // the append below, which gives the same result.
                                    if ((Grid)u == f)
                                    {
                                        if (fi + 1 == SearchsList.Children.Count) break;
                                        SearchsList.Children.Insert(fi + 1, gridItemg);
                                        // Puts focus on the new row's text box. A failure to focus
                                        // is ignored.
                                        try { FocusManager.SetFocusedElement(this, itemg as IInputElement); } catch { }
                                        UpdateSearchForm();
                                        // Returning from inside the try skips the UpdateSearchForm
                                        // call after the catch, which is why it is called just
                                        // above.
                                        return;
                                    }
                                }
                            }
                        }
                    }
                }
                // Append path, used for programmatic rows, for a list of zero or one rows, and for
                // a click on the last row.
                SearchsList.Children.Add(gridItemg);
                try { FocusManager.SetFocusedElement(this, itemg as IInputElement); } catch { }
            }
            catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №547:   " + ex.Message); }
            // Runs after the append and also after any exception, so the window size always
            // reflects the current row count.
            UpdateSearchForm();
        }

        /// <summary>
        /// Handler for each row's add button: adds a blank condition with App.myMailBoxName
        /// preselected, inserted below the clicked row.
        /// </summary>
        public void AddSearch(object sender, RoutedEventArgs e)
        {
            AddNewSearch(sender, "", App.myMailBoxName);
        }

        /// <summary>
        /// Programmatic entry with a null sender, so the new row is always appended at the end.
        /// </summary>
        public void AddSearch(String defText)
        {
            AddNewSearch(null, defText, App.myMailBoxName);
        }

        private void DeleteSearch(object sender, RoutedEventArgs e)
        {
            // Walks button → cell Grid → row Grid, the same chain AddNewSearch uses, and removes
            // that row from the panel.
            try
            {
                if (sender != null)
                {
                    Button b = (Button)sender;
                    if (b.Parent != null)
                    {
                        Grid g = (Grid)b.Parent;
                        if (g.Parent != null)
                        {
                            Grid f = (Grid)g.Parent;
                            // A row always contains its controls, so this guard only stops removal
                            // of an empty grid.
                            if (f.Children.Count == 0) return;
                            SearchsList.Children.Remove(f);
                        }
                    }
                }
            }
            catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №548:   " + ex.Message); }
            // Deleting the last row immediately adds a blank one, so the panel never stays empty
            // and later indexing has a row to read.
            if (SearchsList.Children.Count == 0) AddSearch("");
            UpdateSearchForm();
        }

        private void RibbonWindow_Closed(object sender, EventArgs e)
        {
            // Forces a full collection and finalizer pass when the dialog closes. Any failure is
            // only logged in debug mode.
            try { GC.Collect(); GC.WaitForPendingFinalizers(); }
            catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №549:   " + ex.Message); }
        }

        private void help_executed(object sender, ExecutedRoutedEventArgs e)
        {
            // The help topic is the type name without its namespace. For "PridaTix.dlgSearch2"
            // that is "dlgSearch2".
            App.ShowHelp(this.GetType().ToString().Substring(this.GetType().ToString().IndexOf(".") + 1));
        }

        /// <summary>
        /// The help button reuses the command handler with null arguments, which help_executed does
        /// not read.
        /// </summary>
        private void help_Click(object sender, RoutedEventArgs e)
        {
            help_executed(sender, null);
        }
        // EVENTS

        // ПОИСК СООБЩЕНИЙ
        private String sFolder = "";

        /// <summary>
        /// CreateSearchFolder hides the window before writing files. On failure the window is shown
        /// again here, and on success it is closed.
        /// </summary>
        private void btnCreateFolder_Click(object sender, RoutedEventArgs e)
        {
            if (CreateSearchFolder())
            {
                Close();
            }
            else
            {
                this.ShowInTaskbar = true;
                this.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// When a row's mailbox changes, finds the sibling in the same row whose Uid is
        /// "SearchFolder" and reloads its items for the new mailbox.
        /// </summary>
        private void MailBoxChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // Returns early for combos not yet placed in a row, which covers the selections
                // made while AddNewSearch builds the row.
                if (sender == null) return;
                RibbonComboBox box = (RibbonComboBox)sender;
                if (box.Parent == null) return;
                Grid grid = (Grid)box.Parent;
                if (grid.Children.Count == 0) return;
                foreach (UIElement u in grid.Children)
                {
                    if (u.Uid == "SearchFolder")
                    {
                        LoadFolders(box, (RibbonComboBox)u);
                        return;
                    }
                }
            }
            catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №550:   " + ex.Message); }
        }

        /// <summary>
        /// Rebuilds the folder combo. Index 0 is always "all folders" with Uid "[all]", followed by
        /// the folders of the selected mailbox's mailfolders.xml, or of App.path_blank_mailfolders
        /// when "all mailboxes" is selected or that file is missing.
        /// </summary>
        public void LoadFolders(RibbonComboBox SearchMailBox, RibbonComboBox SearchFolder)
        {
            try
            {
                // An empty sFolder falls back to the main form's current folder before matching.
                if (sFolder.Length == 0) sFolder = App.mainform.xmlFolderName;
                SearchFolder.Items.Clear();
                RibbonComboBoxItem cbitem = new RibbonComboBoxItem();
                cbitem.Content = "Все папки";
                cbitem.Uid = "[all]";
                SearchFolder.Items.Add(cbitem);
                // The selected item's Content is the mail address, which also names the mailbox's
                // directory under App.MailFolderPath. With no selection this cast fails and the
                // catch ends the reload.
                String sMailBoxName = ((RibbonComboBoxItem)SearchMailBox.SelectedItem).Content.ToString();
                String foldersFileName = App.path_blank_mailfolders;
                if ((SearchMailBox.SelectedIndex > 0) && (App.SafeFileExists(App.MailFolderPath + sMailBoxName + "\\mailfolders.xml"))) foldersFileName = App.MailFolderPath + sMailBoxName + "\\mailfolders.xml";
                if (App.SafeFileExists(foldersFileName))
                {
                    // Each folder element needs fName, fEvent and fPicture children. fEvent
                    // becomes the item Uid, which RowCondition stores as SearchFolder.
                    var seldata = from s in XDocument.Load(foldersFileName).Elements("folders").Elements("folder")
                                  select s;

                    int i = 0;

                    foreach (var item in seldata)
                    {
                        i++;
                        cbitem = new RibbonComboBoxItem();
                        cbitem.Content = item.Element("fName").Value;
                        cbitem.Uid = item.Element("fEvent").Value;
                        if (item.Element("fPicture").Value.ToString().Length > 0)
                        {
                            // A non-empty fPicture is parsed as an absolute URI. An empty one uses
                            // the bundled folder icon instead.
                            cbitem.Image = new System.Windows.Media.Imaging.BitmapImage(new System.Uri(item.Element("fPicture").Value.ToString(), System.UriKind.Absolute));
                        }
                        else
                          cbitem.Image = new System.Windows.Media.Imaging.BitmapImage(new System.Uri(@"/graphics/folder.ico", System.UriKind.Relative));

                        SearchFolder.Items.Add(cbitem);

                        // i starts at 1 for the first folder because index 0 is "all folders". The
                        // comparison ignores case, and the last match wins.
                        if (sFolder.ToLower() == cbitem.Uid.ToLower())
                            SearchFolder.SelectedIndex = i;
                    }
                }
                // No folder matched sFolder, so "all folders" is selected.
                if (SearchFolder.SelectedIndex < 0)
                    SearchFolder.SelectedIndex = 0;
            }
            catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №551:   " + ex.Message); }
        }

        /// <summary>
        /// The window is hidden, not closed, once a results window has opened, so the dialog keeps
        /// its rows.
        /// </summary>
        private void NextStep()
        {
            if (SearchMessages()) this.Hide();
        }

        /// <summary>
        /// Opens a results window. doFind blocks a second window from opening while it is true, and
        /// Window_Activated clears it.
        /// </summary>
        private bool SearchMessages()
        {
            bool success = false;
            try
            {
                if (doFind) return false;
                doFind = true;

                // dlgSearchResults receives the SearchType index and the SearchsList panel object
                // itself, so it reads the same live rows that RowCondition parses.
                new dlgSearchResults { SearchType = SearchType.SelectedIndex, SearchsList = SearchsList }.Show();
                success = true;
            }
            catch
            {
                // Any exception while opening shows a data-access error, and doFind is then reset
                // to false by the assignment below.
                App.InformDialogue("Ошибка поиска!", @"Во время поиска возникла ошибка доступа к данным! Попробуйте изменить параметры поиска.");
            }
            // doFind ends true only after a results window opened, which keeps a second search
            // blocked until the dialog is activated again.
            doFind = success;
            return success;
        }

        /// <summary>
        /// The search-folder condition of one row of SearchsList, or null while its mailbox,
        /// folder, field or period is unset; dlgSearchResults searches with the same rows.
        /// </summary>
        internal static XElement RowCondition(Grid g)
        {
            // Defaults are empty strings and -1, so a row missing any combo fails the completeness
            // check below.
            String searchText = "";
            String searchMailBox = "";
            String searchFolder = "";
            int searchField = -1;
            int searchCriterion = -1;

            // Scans the row's children by Uid. Buttons and caption borders have no matching Uid
            // and are skipped.
            foreach (UIElement w in g.Children)
            {
                if (w.Uid == "SearchText")
                {
                    searchText = ((TextBox)w).Text;
                }
                else
                    if (w.Uid == "SearchMailBox")
                    {
                        // Stores the selected item's Uid, which is "[all]" or a mail address, not
                        // its display text.
                        searchMailBox = ((RibbonComboBoxItem)((RibbonComboBox)w).SelectedItem).Uid;
                    }
                    else
                        if (w.Uid == "SearchFolder")
                        {
                            searchFolder = ((RibbonComboBoxItem)((RibbonComboBox)w).SelectedItem).Uid;
                        }
                        else
                            if (w.Uid == "SearchField")
                            {
                                // Field and period are stored as combo indexes, whose meaning
                                // comes from the Fields and Criterions order in AddNewSearch.
                                searchField = ((RibbonComboBox)w).SelectedIndex;
                            }
                            else
                                if (w.Uid == "SearchCriterion")
                                {
                                    searchCriterion = ((RibbonComboBox)w).SelectedIndex;
                                }
            }

            // Search text may be empty; only the four selections are required. A row with mailbox
            // "[all]", folder "[all]", field 0 and period 1 yields a Condition with those values
            // and the typed text.
            if ((searchMailBox.Length > 0) && (searchFolder.Length > 0) && (searchField >= 0) && (searchCriterion >= 0))
            {
                return new XElement("Condition", new object[]
                {
                    new XElement("SearchText", searchText),
                    new XElement("SearchMailBox", searchMailBox),
                    new XElement("SearchFolder", searchFolder),
                    new XElement("SearchField", searchField.ToString()),
                    new XElement("SearchCriterion", searchCriterion.ToString())
                });
            }
            // Callers skip a null result, so incomplete rows add no condition.
            return null;
        }

        /// <summary>
        /// Creates or renames a search folder. It asks for a name until it is valid and unique,
        /// hides the dialog, saves the folder index, writes the conditions file and updates the
        /// main form's tree. It returns false if the prompt is cancelled or anything fails.
        /// </summary>
        private bool CreateSearchFolder()
        {
            try
            {
                XDocument xmlDoc = null;
                IEnumerable<XElement> rowData = null;

                try
                {
                    // A missing or unreadable index leaves xmlDoc null. A new document holding
                    // only this folder is then written to App.SearchFoldersFile later.
                    if (App.SafeFileExists(App.SearchFoldersFile))
                    {
                        xmlDoc = XDocument.Load(App.SearchFoldersFile);
                        rowData = from c in xmlDoc.Elements("SearchFolders").Elements("SearchFolder") select c;
                    };
                }
                catch (Exception exc) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №552:   " + exc.Message); }

                String spName = EditFolderName;
                String spfileName = "";
                bool goodname = false;

                string anmsg = "Введите";
                // The prompt wording changes in rename mode, and the current name is offered as
                // the starting text.
                if (EditFolderName.Length > 0) anmsg = "Новое";

                // Loops until the name is valid and unique. An empty answer, which includes a
                // cleared prompt, returns false with the window still visible.
                do
                {
                    goodname = false;
                    spName = App.UnprintableRemove(App.RemoveSpaces(App.InputDialogue("Создание папки поиска", anmsg + " имя папки поиска:", spName)));
                    if (spName.Length == 0) return false;
                    else goodname = true;
                    spfileName = App.SearchFoldersPath + spName + ".xml";
                    // The name is rejected if it contains any of App.charInvalidFileChars. It is
                    // also rejected below if building a FileInfo for its target path throws.
                    if (spName.IndexOfAny(App.charInvalidFileChars) >= 0) goodname = false;

                    // checking name on forbidden symbols
                    try { if (!App.SafeFileExists(spfileName)) { FileInfo c = new System.IO.FileInfo(spfileName); } }
                    catch { goodname = false; }

                    if (!goodname) App.WarningDialogue("Недопустимые символы в названии папки!\r\nВведите другое имя.");

                    // checking name on exist folder
                    if (goodname)
                    {
                        // Duplicate check against existing index entries, normalised with
                        // App.RemoveSpaces and compared ignoring case. In rename mode the folder's
                        // own current name is allowed, so renaming "Work" to "work" passes.
                        if (rowData != null && xmlDoc != null)
                        {
                            foreach (XElement c in rowData)
                            {
                                try
                                {
                                    if (App.RemoveSpaces(App.ReplaceXMLTags(c.Element("Name").Value)).ToLower() == spName.ToLower())
                                    {
                                        if ((EditFolderName.Length == 0) || (App.RemoveSpaces(EditFolderName).ToLower() != spName.ToLower()))
                                        {
                                            App.WarningDialogue("Такая папка поиска уже есть!\r\nВведите другое имя.");
                                            goodname = false;
                                            break;
                                        }
                                    }
                                }
                                catch (Exception exc) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №553:   " + exc.Message); }

                            }
                        }
                    }

                } while (!goodname);

                // Hidden before files are written. btnCreateFolder_Click shows the window again if
                // this method returns false.
                this.ShowInTaskbar = false;
                this.Visibility = Visibility.Hidden;

                // Index entry for a new folder: no parent, the current SearchType index and
                // default message-list column widths. It is added only when not renaming.
                XElement newFolder = new XElement("SearchFolder", new object[] 
                {
                    new XElement("Name", spName),
                    new XElement("Parent", ""),
                    new XElement("SearchType", SearchType.SelectedIndex.ToString()),
                    new XElement("Message_List_Fields_Width", "colImp=18;colFlag=28;colType=28;colAtt=28;colFrom=250;colTo=250;colSubject=250;colFile=135;colReceived=125;colFSize=135;colMailBox=135;colFolderName=135;")
                });

                if (xmlDoc == null)
                {
                    xmlDoc = new XDocument(new XElement("SearchFolders", newFolder));
                }
                else
                {
                    // Rename mode edits the first index entry whose normalised name matches
                    // EditFolderName instead of adding newFolder. It then updates the matching
                    // tree item's header, Tag (the new conditions file) and Uid (the search type).
                    if ((EditFolderName.Length > 0) && (rowData != null))
                    {
                        foreach (XElement c in rowData)
                        {
                            if (App.RemoveSpaces(App.ReplaceXMLTags(c.Element("Name").Value)).ToLower() == App.RemoveSpaces(EditFolderName).ToLower())
                            {
                                c.Element("Name").Value = spName;
                                c.Element("SearchType").Value = SearchType.SelectedIndex.ToString();
                                break;
                            }
                        }

                        // update radTreeViewItem
                        foreach (RadTreeViewItem r in App.mainform.searchfolders.Items)
                        {
                            if (App.RemoveSpaces(r.HeaderStringFormat).ToLower() == App.RemoveSpaces(EditFolderName).ToLower())
                            {
                                r.Header = spName;
                                r.HeaderStringFormat = spName;
                                r.Tag = spfileName;
                                r.Uid = SearchType.SelectedIndex.ToString();
                                break;
                            }
                        }


                    }

                    // New folder: the entry is appended under the SearchFolders root.
                    if (EditFolderName.Length == 0) xmlDoc.Element("SearchFolders").Add(newFolder);
                }
                // The index is saved before the conditions file. If the conditions file then
                // fails, the index already lists the folder.
                xmlDoc.Save(App.SearchFoldersFile);

                // Both the edited folder's old conditions file and the target path go through
                // App.WaitForDeleteFile before the new conditions are written.
                App.WaitForDeleteFile(EditFolderFile);
                App.WaitForDeleteFile(spfileName);

                XDocument xmlmsgDoc = null;
                // Builds one SearchFolder document with a Condition for each complete row, in
                // panel order. If no row is complete, nothing is saved.
                foreach (UIElement u in SearchsList.Children)
                {
                    Grid g = null;
                    // A panel child that is not a Grid fails the cast, is logged, and is skipped.
                    try { g = (Grid)u; } catch (Exception exc) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №554:   " + exc.Message); }
                    if (g != null)
                    {
                        XElement condition = RowCondition(g);
                        if (condition != null)
                        {
                            if (xmlmsgDoc == null)
                                xmlmsgDoc = new XDocument(new XElement("SearchFolder", condition));
                            else
                                xmlmsgDoc.Element("SearchFolder").Add(condition);
                        }
                    }
                }
                if (xmlmsgDoc != null) xmlmsgDoc.Save(spfileName);

                // Success is judged only by the conditions file existing at spfileName after the
                // save.
                if (!App.SafeFileExists(spfileName))
                {
                    App.WarningDialogue("Невозможно создать папку поиска из-за ошибки доступа!");
                }
                else
                {
                    // canOpenSearchFolder is held false while the tree is changed and set back to
                    // true afterwards, even if the tree update throws.
                    App.mainform.canOpenSearchFolder = false;
                    try
                    {
                        // New folder: adds a tree item whose Tag is the conditions file path and
                        // whose Uid is the search type index, wired to the main form's open and
                        // mouse handlers.
                        if (EditFolderName.Length == 0)
                        {
                            RadTreeViewItem folder = new RadTreeViewItem();
                            folder.Focusable = false;
                            folder.Header = spName;
                            folder.HeaderStringFormat = spName;
                            folder.Tag = spfileName;
                            folder.Uid = SearchType.SelectedIndex.ToString();
                            folder.DefaultImageSrc = @"/graphics/searchfolder.gif";
                            folder.Selected += new EventHandler<RadRoutedEventArgs>(App.mainform.OpenSearchFolder);
                            folder.MouseDown += new MouseButtonEventHandler(App.mainform.SFolderMouseDown);
                            folder.PreviewMouseDown += new MouseButtonEventHandler(App.mainform.PreviewSearchFoldersMouseDown);
                            App.mainform.searchfolders.Items.Add(folder);

                            App.mainform.UpdateSearchFoldersVisibility();
                        }
                        else
                        {
                            // select folder in treeview
                            foreach (RadTreeViewItem folder in App.mainform.searchfolders.Items)
                            {
                                // Rename: selects and opens every tree item whose normalised
                                // header matches the new name, setting canOpenSearchFolder true
                                // first.
                                if (App.RemoveSpaces(folder.HeaderStringFormat).ToLower() == App.RemoveSpaces(spName).ToLower())
                                {
                                    App.mainform.canOpenSearchFolder = true;
                                    folder.IsSelected = true;
                                    App.mainform.OpenSearchFolder(folder, null);
                                }
                            }
                        }
                    }
                    catch (Exception exc) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №555:   " + exc.Message); }
                    App.mainform.canOpenSearchFolder = true;
                    return true;
                }
            }
            catch (Exception exc) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №556:   " + exc.Message); }
            return false;
        }
        /// <summary>
        /// A non-empty EditFolderName puts CreateSearchFolder in rename mode. EditFolderFile is the
        /// previous conditions file passed to App.WaitForDeleteFile.
        /// </summary>
        public String EditFolderName = "";
        public String EditFolderFile = "";
        /// <summary>
        /// Shared by every row and cleared before each rebuild. List positions equal the combo
        /// indexes that are saved.
        /// </summary>
        List<String> Fields = new List<String>();
        List<String> Criterions = new List<String>();

        public bool clickBack = false;
        /// <summary>
        /// Guard against opening several results windows. It is set in SearchMessages and cleared
        /// in Window_Activated.
        /// </summary>
        public bool doFind = false;

        /// <summary>
        /// Updates the caption to singular or plural. The SearchType selector is shown only with
        /// two or more rows, since a single condition needs no combining mode.
        /// </summary>
        private void UpdateSearchForm()
        {
            if (SearchsList.Children.Count > 1)
            {
                SearchTypeCap.Text = "Условия поиска:";
                SearchType.Visibility = Visibility.Visible;
            }
            else
            {
                SearchTypeCap.Text = "Условие поиска:";
                SearchType.Visibility = Visibility.Collapsed;
            }
            // The window is capped at five sixths of App.deskHeight.
            MaxHeight = App.deskHeight / 6 * 5;
            // Target height is 200 plus 55 per row, times the scale. For 3 rows at 1.25 that is
            // (200 + 165) × 1.25 = 456.25. It is applied only between MinHeight and MaxHeight, so
            // small targets below the constructor's minimum leave the height unchanged.
            Double height = (200 + SearchsList.Children.Count * 55) * ScaleValue;
            if ((height <= MaxHeight) && (height >= MinHeight)) Height = height;
            // Centres vertically using ActualHeight, the size from the last layout pass.
            Top = App.deskHeight / 2 - (this.ActualHeight / 2);
        }

        /// <summary>
        /// Placeholder sizes that the constructor replaces with the XAML size plus padding.
        /// </summary>
        double OrgWidth = 250;
        double OrgHeight = 640;
        public dlgSearch2()
        {
            InitializeComponent();
            // Adds 30 to the XAML height and 20 to the width, then records the result as the
            // unscaled size. Width is pinned and height gets a floor.
            Height += 30;
            Width += 20;
            AppScale = App.AppScale;
            OrgWidth = Width;
            OrgHeight = Height;
            MinWidth = OrgWidth;
            MaxWidth = OrgWidth;
            MinHeight = OrgHeight;
            // App.AppScale is a percentage: 125 gives 1.25 and resizes through the setter, while
            // 100 gives 1.0, which the setter ignores.
            ScaleValue = App.AppScale / 100d;
        }

        /// <summary>
        /// Copy of App.AppScale, assigned again in the constructor.
        /// </summary>
        int AppScale = App.AppScale;

        /// <summary>
        /// Each activation clears doFind, so returning to the dialog lets Enter or OK open another
        /// results window.
        /// </summary>
        private void Window_Activated(object sender, EventArgs e)
        {
            doFind = false;
        }
    }
}
