/*
 * Combines a TextBox and a ComboBox into one canvas control that suggests entries for the last
 * item typed into a list of addresses. Each text change starts a search, either at once or after a
 * delay kept by a System.Timers timer. The private TextChanged method takes the fragment after the
 * last complete e-mail address from TextLast, fills the combo box with matching entries from
 * autoCompletionList, and opens its drop-down. Picking an item writes it back through the TextLast
 * setter and returns focus to the text box. The insertText flag is shared by all these paths: code
 * that changes the text sets it, so the next TextChanged event is ignored and no new search
 * starts.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Collections.ObjectModel;
using System.Timers;
using System.Windows.Threading;

namespace PridaTix
{
    public partial class AutoCompleteTextBox : Canvas
    {
        /// <summary>
        /// Signature matching the parameterless TextChanged method, so that method can be passed to
        /// Dispatcher.BeginInvoke.
        /// </summary>
        private delegate void TextChangedCallback();

        /// <summary>
        /// Holds the two child controls as this panel's visual children; index 0 is the combo box
        /// and index 1 the text box, in the order the constructor adds them.
        /// </summary>
        VisualCollection controls;
        TextBox textBox;
        ComboBox comboBox;
        /// <summary>
        /// Entries searched by TextChanged; filled only through AddItem.
        /// </summary>
        ObservableCollection<AutoCompleteEntry> autoCompletionList;

        /// <summary>
        /// Used only when DelayTime is above zero.
        /// </summary>
        Timer keypressTimer;

        /// <summary>
        /// Set to true just before code changes the text box, so textBox_TextChanged consumes that
        /// one change and resets the flag instead of searching.
        /// </summary>
        bool insertText;
        /// <summary>
        /// Delay in milliseconds; 0, the default, makes every text change search at once.
        /// </summary>
        int delayTime;
        /// <summary>
        /// Minimum length of the fragment returned by TextLast before a search runs.
        /// </summary>
        int searchThreshold;

        public AutoCompleteTextBox()
        {
            controls = new VisualCollection(this);
            InitializeComponent();

            // Initialise objects
            autoCompletionList = new ObservableCollection<AutoCompleteEntry>();
            searchThreshold = 1; // Default

            // Delay timer
            keypressTimer = new Timer();
            keypressTimer.Elapsed += new ElapsedEventHandler(OnTimedEvent);

            // Setup components
            comboBox = new ComboBox();
            comboBox.IsSynchronizedWithCurrentItem = true;
            comboBox.IsTabStop = false;
            comboBox.SelectionChanged += new SelectionChangedEventHandler(comboBox_SelectionChanged);
            comboBox.ContextMenuClosing += comboBox_ContextMenuClosing;

            comboBox.HorizontalAlignment = HorizontalAlignment.Stretch;

            textBox = new TextBox();
            textBox.FontSize = 11;
            textBox.TextWrapping = TextWrapping.Wrap;
            textBox.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            textBox.AcceptsReturn = true;
            textBox.TextAlignment = TextAlignment.Left;
            textBox.VerticalContentAlignment = VerticalAlignment.Top;
            // FindResource throws if no resource with this key is reachable from the control, so
            // the control must sit where ThemeTextForeground is defined.
            textBox.Foreground = (Brush)this.FindResource("ThemeTextForeground");

            textBox.TextChanged += new TextChangedEventHandler(textBox_TextChanged);
            textBox.PreviewKeyDown += new KeyEventHandler(textBox_KeyDown);

            // The text box is added last, so it is drawn above the combo box that ArrangeOverride
            // lays over the same rectangle.
            controls.Add(comboBox);
            controls.Add(textBox);
        }

        public string Text
        {
            get
            {
                // Reads through App.RemoveSpaces, so the value can differ from the raw text box
                // content, while the setter stores the value unchanged.
                return App.RemoveSpaces(this.textBox.Text);
            }
            set
            {
                // Marks the change as coming from code, so it does not open suggestions.
                insertText = true;
                this.textBox.Text = value;
            }
        }

        /// <summary>
        /// The getter returns the fragment typed after the last e-mail address; the setter appends
        /// a chosen address to the list unless it is already there.
        /// </summary>
        private string TextLast
        {
            get
            {
                string text = this.Text; // = address1; a2; a3; a4...
                if (!string.IsNullOrEmpty(text))
                {
                    // Text with no "@" after its first character is returned whole, as the
                    // fragment being typed.
                    if (text.IndexOf("@") > 0) // If there is email
                    {
                        string[] emails = App.StrToEmails(this.Text);
                        if (emails.Count() > 0) // If User = Email
                        {
                            string lastEmail = emails[emails.Count() - 1];
                            // StrToEmails lists a repeated address only once, so the address that
                            // ends last in the text is taken.
                            foreach (string email in emails)
                                if (text.ToLower().LastIndexOf(email.ToLower()) + email.Length > text.ToLower().LastIndexOf(lastEmail.ToLower()) + lastEmail.Length)
                                    lastEmail = email;
                            if (lastEmail.IndexOf("@") > 0) // If User = Last Email
                            {
                                // This finds the last occurrence, so the tail is cut after the
                                // final address even if it also appears earlier.
                                int i = text.ToLower().LastIndexOf(lastEmail.ToLower());
                                if (i >= 0)
                                {
                                    if (i + lastEmail.Length <= text.Length - 1)
                                    {
                                        text = text.Substring(i + lastEmail.Length).Replace(",", "").Replace(";", "").Replace(" ", "");
                                    }
                                    else
                                    {
                                        text = "";
                                    }
                                }
                            }
                        }
                    }
                }
                return text; // = a4...
            }
            set
            {
                insertText = true;

                // Both the new value and the current text pass through App.StringsToEmails before
                // they are compared.
                string strValue = App.StringsToEmails(value);
                if (!string.IsNullOrEmpty(strValue))
                {
                    string strText = App.StringsToEmails(this.Text);
                    if (!string.IsNullOrEmpty(strText))
                    {
                        // Если адрес уже указан - не вставляем его еще раз.
                        if (strText.ToLower().IndexOf(strValue.ToLower()) == 0 || strText.ToLower().IndexOf(";" + strValue.ToLower()) >= 0 || strText.ToLower().IndexOf("," + strValue.ToLower()) >= 0 || strText.ToLower().IndexOf(" " + strValue.ToLower()) >= 0)
                        {
                            insertText = false;
                            return;
                        }

                        strText += "; ";
                    }
                    // The value also gets a trailing "; ", so the box ends ready for the next
                    // address.
                    strText += strValue + "; ";
                    // Assigning Text sets insertText again, so the resulting TextChanged event
                    // does not reopen the drop-down.
                    this.Text = strText; // text1; text2; value
                }
            }
        }

        public int DelayTime
        {
            get { return this.delayTime; }
            set { this.delayTime = value; }
        }

        public int Threshold
        {
            get { return this.searchThreshold; }
            set { this.searchThreshold = value; }
        }

        public void AddItem(AutoCompleteEntry entry)
        {
           this.autoCompletionList.Add(entry);
        }


        // Events:

        private void comboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedItem is null when the items are cleared or nothing is chosen; such changes
            // are ignored.
            if (this.comboBox.SelectedItem != null)
            {
                insertText = true;
                ComboBoxItem selected = (ComboBoxItem)comboBox.SelectedItem;
                // Every item is a ComboBoxItem built in TextChanged, so the cast holds; its text
                // is passed to the TextLast setter.
                this.TextLast = selected.Content.ToString();
                // Reuses the focus handler to send typing back to the text box with the caret at
                // the end.
                comboBox_ContextMenuClosing(sender, null);
            }
        }
         
        private void comboBox_ContextMenuClosing(object sender, ContextMenuEventArgs e)
        {
            try
            {
                FocusManager.SetFocusedElement(this, this.textBox); // textBox set focus
                // The caret is placed at the end of the text.
                this.textBox.CaretIndex = this.textBox.Text.Length;
            }
            catch { }
        }

        /// <summary>
        /// Update the items source of the combobox to match the entries that can be auto-completed
        /// </summary>
        private void TextChanged()
        {
            try
            {
                // Old suggestions are cleared on every call, even when the fragment is too short
                // to search.
                this.comboBox.Items.Clear();
                string text = TextLast;
                
                // Ony search if there are n letters
                if (text.Length >= this.searchThreshold)
                {

                    foreach (AutoCompleteEntry entry in this.autoCompletionList)
                    {
                        foreach (string str in entry.KeywordStrings)
                        {
                            // Case-insensitive substring match against each keyword; the break
                            // adds an entry at most once even if several keywords match, and the
                            // item shows entry.ToString(), not the keyword.
                            if (str.ToLower().IndexOf(text.ToLower()) >= 0)
                            {
                                var item = new ComboBoxItem();
                                item.Content = entry.ToString();
                                this.comboBox.Items.Add(item);
                                break;
                            }
                        }
                    }

                    // Only shows the box if there are items
                    comboBox.IsDropDownOpen = comboBox.HasItems;
                }
                else
                    comboBox.IsDropDownOpen = false;
            }
            catch { }
        }

        /// <summary>
        /// Delay timer has ellapsed event 
        /// </summary>
        void OnTimedEvent(object source, ElapsedEventArgs e)
        {
            // Stopping first makes the timer fire once per wait instead of repeating every
            // interval.
            keypressTimer.Stop();

            // Need to use the dispatcher to invoke the method in the 
            // main gui thread as this is running on a timer thread
            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new TextChangedCallback(TextChanged));
        }
        
        /// <summary>
        /// Text change event
        /// </summary>
        void textBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (insertText)
            {
                insertText = false;
                return;
            }

            if (this.delayTime > 0)
            {
                // Each keystroke sets Interval from the current DelayTime and starts the timer;
                // the search then runs on the UI thread through OnTimedEvent.
                this.keypressTimer.Interval = this.delayTime;
                this.keypressTimer.Start();
            }
            else
            {
                this.TextChanged();
            }
        }

        /// <summary>
        /// If the down arrow is pressed, set focus to the combo box
        /// </summary>
        void textBox_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                base.OnKeyDown(e);

                switch (e.Key)
                {
                    case Key.Down:
                        // Down moves focus to the list only while suggestions are shown; otherwise
                        // the key reaches the text box as usual.
                        if (comboBox.IsDropDownOpen)
                        {
                            FocusManager.SetFocusedElement(this, this.comboBox); // comboBox set focus
                        }
                        break;
                }
            }
            catch { }
        }

        protected override Size ArrangeOverride(Size arrangeSize)
        {
            // Both children get the full rectangle, so the text box lies exactly over the combo
            // box.
            this.textBox.Arrange(new Rect(arrangeSize));
            this.comboBox.Arrange(new Rect(arrangeSize));
            return base.ArrangeOverride(arrangeSize);
        }

        protected override Visual GetVisualChild(int index)
        {
            // Together with VisualChildrenCount, this exposes the two controls in the collection
            // to WPF for rendering and hit testing.
            return controls[index];
        }

        protected override int VisualChildrenCount
        {
            get { return controls.Count; }
        }

        private void Canvas_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Both children take the canvas's current width, so they stay the same size as it
            // changes.
            var widht = this.canvas.ActualWidth;
            this.comboBox.Width = widht;
            this.textBox.Width = widht;
        }
    }
}
