/*
 * Shows a saved log file as HTML in a browser control: choosing a date in the LogDates tree loads
 * that item's file, and the Send button mails the file to App.AppCompanyEmail. LoadLog converts
 * the file text to HTML, applies the app's HTML scale and, for transport logs, rewrites the markup
 * into sections. ManualNavigate lets that one programmatic navigation through, while later link
 * clicks are passed to App.RunURL. The window scales itself like the other dialogs, saves its size
 * only while active and drops Topmost when it loses focus or the mouse moves.
 */
using System;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Input;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Windows.Media;

namespace PridaTix
{
    public partial class LogForm
    {
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, UIntPtr dwExtraInfo);

        /// <summary>
        /// Starts true so link clicks are routed to App.RunURL. LoadLog sets it false just before
        /// NavigateToString, and the Navigating handler resets it after letting that one navigation
        /// through.
        /// </summary>
        public bool ManualNavigate = true;

        public LogForm()
        {
            InitializeComponent();
            this.Cursor = System.Windows.Input.Cursors.Hand;
            OrgWidth = this.Width;
            OrgHeight = this.Height;

            // A setting of 100 divides to 1, which the ScaleValue setter ignores, so the window
            // keeps its XAML size.
            ScaleValue = App.AppScale / 100;

        }

        // Using a DependencyProperty as the backing store for ScaleValue.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty ScaleValueProperty = DependencyProperty.Register(
                "ScaleValue", typeof(double), typeof(LogForm),
                new UIPropertyMetadata(1.0, OnScaleValueChanged, OnCoerceScaleValue));

        #region ManuelScale
        private double OrgWidth = 250.0;
        private double OrgHeight = 640.0;

        // Get the [DependencyObject], that is able to provide an event registered instance in the context
        private static Object OnCoerceScaleValue(DependencyObject o, Object value)
        {
            LogForm LogForm = o as LogForm;
            if (LogForm != null)
                return LogForm.OnCoerceScaleValue((double)value);
            else
                return value;
        }

        // Listen on [ScaleValue] changes
        private static void OnScaleValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            LogForm LogForm = o as LogForm;
            if (LogForm != null)
                LogForm.OnScaleValueChanged((double)e.OldValue, (double)e.NewValue);
        }

        // Event raised if [ScaleValue] needs a valid value (no values are passed)
        // If the circumstances are right, a new valid [value] is returned
        protected virtual double OnCoerceScaleValue(double value)
        {
            if (double.IsNaN(value))
                return 1.0f;

            value = Math.Max(0.1, value);
            return value;
        }

        // Event raised after the [ScaleValue] value has changed
        protected virtual void OnScaleValueChanged(double oldValue, double newValue)
        {
        }

        // [ScaleValue] exposes the DependecyProperty
        public double ScaleValue
        {
            get
            {
                return (double)GetValue(ScaleValueProperty);
            }
            set
            {
                // A scale of exactly 1 leaves the window alone. Other values scale the transform
                // and resize the XAML size captured in the constructor, clipped to the desktop:
                // 250×640 at 1.2 becomes 300×768. Resizing happens only in this setter, so setting
                // ScaleValueProperty through SetValue, a binding or an animation does not resize
                // the window.
                if (value == 1) return;
                SetValue(ScaleValueProperty, value);
                ApplicationScaleTransform.ScaleX = value;
                ApplicationScaleTransform.ScaleY = value;
                double newWidth = OrgWidth * value;
                double newHeight = OrgHeight * value;
                if (newWidth >= App.deskWidth) newWidth = App.deskWidth;
                if (newHeight >= App.deskHeight) newHeight = App.deskHeight;
                this.Width = newWidth;
                this.Height = newHeight;
            }
        }
        #endregion

        // close
        private void OK_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        public void TreeProperties_Selected(object sender, Telerik.Windows.RadRoutedEventArgs e)
        {
            try
            {
                // Each tree item's Uid holds the log file path. When nothing is selected, the cast
                // or the Uid read throws and the selection is ignored.
                Telerik.Windows.Controls.RadTreeViewItem treeItem = (Telerik.Windows.Controls.RadTreeViewItem)LogDates.SelectedItem;
                LoadLog(treeItem.Uid);
            }
            catch { /* doing nothing, just to handle the exception */ }
        }

        // Загрузка лога в право окно
        public void LoadLog(string file)
        {

            // Stays false when the path is empty, the file does not exist or the read throws. The
            // viewer is then collapsed and Send disabled.
            bool LogIsntEmpty = false;

            try
            {
                this.Cursor = System.Windows.Input.Cursors.Hand;
                this.Refresh();
                this.InvalidateVisual();

                if (!String.IsNullOrEmpty(file) && App.SafeFileExists(file))
                {

                    // создание строки из HTML-файла (конвертавтция HTML --> TEXT + Attach)
                    string html = App.TextFromFile(file, App.NewMailEncoding);
                    // A log of zero or one characters counts as empty.
                    LogIsntEmpty = html.Length > 1;
                    ManualNavigate = false;
                    // The file name without its extension is passed as the first argument,
                    // alongside the text and the main form's preview body.
                    string prv = App.TextToHTML(App.ExtractFileNameWithoutExt(file), html, "UTF-8", App.mainform.ks3prvBody);
                    prv = App.HTMLScale(prv);

                    // The rewrite applies only to a viewer whose Uid contains "transp", in any
                    // case.
                    if (viewer.Uid.ToLower().IndexOf("transp") >= 0)
                    {
                        // The replacements run in order: each "++: " marker opens a new bold,
                        // underlined fieldset, and the later replacements close those tags, drop
                        // empty breaks and fieldsets, and turn some breaks into rules. Reordering
                        // them changes which patterns still match.
                        prv = prv.Replace("++: ", "</FIELDSET><br><FIELDSET><b><u>++: ")
                            .Replace(" (DP_TRANSP DLL (V 1.0.0.0))", "</b></u>")
                            .Replace(" (SSL_TRANSP)", "</b></u>")
                            .Replace("<body ><br></FIELDSET><br>", "<body >")
                            .Replace("<br><br><br></FIELDSET>", "</FIELDSET>")
                            .Replace("<br><br> Сервер", "<hr>Сервер")
                            .Replace("<br>Получаем сообщение", "<hr>Получаем сообщение")
                            .Replace("<br><br>--: ", "<br>--: ")
                            .Replace("<a href", "</b></u><a href")
                            .Replace("<A HREF", "</b></u><A HREF")
                            .Replace("\"><br></FIELDSET>", "\">")
                            .Replace("> ", ">&nbsp;&nbsp;&nbsp;");
                    }
                    
                     viewer.NavigateToString(prv);
                }
            }
            catch (Exception exc)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №583:   " + exc.Message);
            }
            this.Cursor = System.Windows.Input.Cursors.Arrow;
            // Runs even after an exception, so the cursor is always restored and Send is enabled
            // only for a non-empty log.
            btnSend.IsEnabled = LogIsntEmpty;
            if (LogIsntEmpty) 
                viewer.Visibility = Visibility.Visible;
            else
                viewer.Visibility = Visibility.Collapsed;

        }

        private mshtml.HTMLDocument HtmlDoc
        {
            get
            {
                return (mshtml.HTMLDocument)viewer.Document;
            }
        }

        // Ctrl+F ручной вызов ПОИСКА найти текст в документе
        private void FindText()
        {
            try
            {
                // установка вебобработчика на фокус
                viewer.Focus();
                FocusManager.SetFocusedElement(this, viewer);
            }
            catch
            {/* doing nothing, just to avoid exception */ }
            try
            {
                // установка окна на фокус, чтобы готечка CTRL+F сработала именно в нем
                HtmlDoc.parentWindow.focus();
                // The HTML window is focused first, so the simulated key press reaches the
                // document's own find handling.
                App.KeyClick('f', true);
            }
            catch
            {/* doing nothing, just to avoid exception */ }
        }

        private void prvTextMessage_Navigating(object sender, System.Windows.Navigation.NavigatingCancelEventArgs e)
        {
            try
            {
                // Only the navigation started by LoadLog passes with the flag false. Any other
                // navigation is cancelled when App.RunURL reports that it handled the address.
                if (ManualNavigate)
                {
                    if (App.RunURL(e.Uri.OriginalString))
                    { e.Cancel = true; }
                }
                else
                { ManualNavigate = true; }
            }
            catch { }
        }

        private void prvTextMessage_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // && binds tighter than ||, so Ctrl+O, Ctrl+L and Ctrl+N are blocked only with Ctrl
            // alone, while F5 is blocked with any modifiers. All other keys reach the viewer.
            e.Handled = (Keyboard.Modifiers == ModifierKeys.Control 
                && (e.Key == Key.O || e.Key == Key.L || e.Key == Key.N)) || e.Key == Key.F5;
        }

        private void RibbonWindow_Loaded(object sender, RoutedEventArgs e)
        {
            this.Cursor = System.Windows.Input.Cursors.Arrow;
        }

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            try
            {
                // Size changes made while the window is inactive are not stored, including the
                // resize from ScaleValue in the constructor. Only sizes the user sets on the
                // active window reach App.LogWidth and App.LogHeight, truncated to int.
                if (!IsActive) return; // ЭТО ОЧЕНЬ ВАЖНО

                App.LogWidth = (int)this.ActualWidth;
                App.LogHeight = (int)this.ActualHeight;
            }
            catch (Exception exc)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №584:   " + exc.Message);
            }
        }

        private void Window_Deactivated(object sender, EventArgs e)
        {
            try
            {
                // This and the next three handlers only clear Topmost, so the log window stops
                // covering others once it loses activation or focus, or the mouse leaves it or
                // moves over the viewer.
                this.Topmost = false;
            }
            catch (Exception exc)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №585:   " + exc.Message);
            }
        }

        private void Window_LostFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                this.Topmost = false;
            }
            catch (Exception exc)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №586:   " + exc.Message);
            }
        }

        private void Window_MouseLeave(object sender, MouseEventArgs e)
        {
            try
            {
                this.Topmost = false;
            }
            catch (Exception exc) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №587:   " + exc.Message); }
        }

        private void viewer_MouseMove(object sender, MouseEventArgs e)
        {
            try
            {
                this.Topmost = false;
            }
            catch (Exception exc) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №588:   " + exc.Message); }
        }

        // ПЕРЕСЫЛКА СООБЩЕНИЯ
        private void Send_Click(object sender, RoutedEventArgs e)
        {
            // Requires a selected item. btnSend is enabled only after LoadLog has read a non-empty
            // log.
            Telerik.Windows.Controls.RadTreeViewItem treeItem = (Telerik.Windows.Controls.RadTreeViewItem)LogDates.SelectedItem;
            string resenddate = treeItem.Header.ToString();
            string file = treeItem.Uid;

            // The window title plus the item's header (the log date) forms the subject, which is
            // also passed as the group name.
            string subject = this.Title + " " + resenddate;

            List<string> Attaches = new List<string>();
            // The log file is attached only if it still exists; otherwise the message is created
            // with no attachment.
            if (file.Length > 0 && App.SafeFileExists(file))
            {
                Attaches.Add(file);
            }

            List<string> recipients = new List<string>();
            recipients.Add(subject);
            App.mainform.CreateMessageWithContent(
                "", // папка
                "content", // тип
                App.myMailBoxName, // отправитель
                subject, // тема
                Attaches, // вложения (список)
                false, // вопрос о подтверждении доставки
                App.AppCompanyEmail, // кому
                "", // копии
                "", // скрытые копии
                recipients, // имя_группы
                subject, // Имя_Группы_Полностью
                "", // GID_РС_Поставщика

"", // Источник_Почтовый_Адрес
                "", // строка_данных
                App.DateToStr(DateTime.Now), // дата_время
                App.AppCompanyEmail, // отправитель для восстановления
                "", // папка, куда переместить отправленное сообщение
                false, //IsSms
                true); //internalOpen
        }

        #region PRV_TEXTMESSAGE_SCROLL

        /// <summary>
        /// Gets the first child of the specified type.
        /// </summary>
        /// <param name="element">The element.</param>
        /// <param name="type">The type.</param>
        public Visual GetDescendantByType(Visual element, Type type)
        {
            if (element == null)
            {
                return null;
            }
            // The match is on the exact runtime type, so subclasses of the requested type are not
            // returned.
            if (element.GetType() == type)
            {
                return element;
            }

            Visual foundElement = null;
            // Templates are applied first, so the search can reach children that exist only inside
            // a control template.
            if (element is FrameworkElement)
            {
                (element as FrameworkElement).ApplyTemplate();
            }

            // Searches depth-first in child order and returns the first match. It returns null
            // when the subtree has none.
            for (Int32 i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
            {
                Visual visual = VisualTreeHelper.GetChild(element, i) as Visual;
                foundElement = this.GetDescendantByType(visual, type);
                if (foundElement != null)
                { break; }
            }

            return foundElement;
        }

        public void DocumentToEnd()
        {
            try
            {
                // If the viewer contains no ScrollViewer, the call on null throws and is
                // swallowed, leaving the view where it was.
                FrameworkElement view = GetDescendantByType(viewer, typeof(ScrollViewer)) as ScrollViewer;
                ((ScrollViewer)view).ScrollToEnd();
            }
            catch { /* doing nothing, just to avoid exception */ }
        }

        #endregion

        private void find_Click(object sender, RoutedEventArgs e)
        {
            FindText();
        }

        private void viewer_Navigated(object sender, System.Windows.Navigation.NavigationEventArgs e)
        {
        }
    }
}
