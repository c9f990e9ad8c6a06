/*
 * Lets the user pick a source and a target text encoding, and shows OriginalPreview converted from
 * one to the other. Each encoding has a combo box and a text box that mirror each other. Choosing
 * a list item writes its code-page name into the matching text box. Editing a text box selects the
 * item whose code page matches, and the canUpdateValue flag stops that round trip from looping.
 * Each text change calls UpdatePreview, which hands both names to App.ReEncode. The window also
 * scales itself by App.AppScale, capped to the desktop size.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Controls;

namespace PridaTix
{
	/// <summary>
	/// Interaction logic for dlgCoding.xaml
	/// </summary>

	public partial class dlgCoding : Window
	{
		/// <summary>DependencyProperty for Scale</summary>
        public static readonly DependencyProperty ScaleValueProperty = DependencyProperty.Register("ScaleValue", typeof(double), typeof(dlgCoding), new UIPropertyMetadata(1.0, new PropertyChangedCallback(OnScaleValueChanged), new CoerceValueCallback(OnCoerceScaleValue)));
        /// <summary>
        /// Cleared while a text-change handler sets a combo box's SelectedIndex, so the selection
        /// handlers return at once instead of writing the code page back into the text box being
        /// edited.
        /// </summary>
        bool canUpdateValue = true;
        /// <summary>
        /// Source text for Preview. UpdatePreview runs only from the text-change handlers, so this
        /// must be assigned before the encodings are edited. It is shown unchanged when either
        /// encoding is empty.
        /// </summary>
        public string OriginalPreview = "";

        /// <summary>
        /// Replaced in the constructor by the size from XAML. ScaleValue multiplies these values,
        /// so they must hold the unscaled size before the first scale is applied.
        /// </summary>
        double OrgWidth = 250;
        double OrgHeight = 640;

        // -------------------------------------------------------

        public dlgCoding()
        {
            InitializeComponent();
            // The 30 extra units are added before the height is stored as OrgHeight, so they are
            // scaled along with the rest of the window.
            this.Height = this.Height + 30;
            OrgWidth = this.Width;
            OrgHeight = this.Height;
            // App.AppScale is a percentage, so 125 becomes 1.25. This runs after OrgWidth and
            // OrgHeight are captured, so the setter multiplies the unscaled size.
            ScaleValue = ((double)App.AppScale) / 100;

            // Each entry goes into both lists with the display name as Content and Tag and the
            // encoding name as Uid. The text-box handlers lowercase typed text and compare it to
            // Uid, so these names are lowercase.
            AddCoding("ASCII", "ascii");
            AddCoding("Кириллица (DOS)", "cp866");
            AddCoding("Кириллица (ISO)", "iso-8859-5");
            AddCoding("Кириллица (KOI8-R)", "koi8-r");
            AddCoding("Кириллица (KOI8-U)", "koi8-u");
            AddCoding("Кириллица (Mac)", "x-mac-cyrillic");
            AddCoding("Кириллица (Windows)", "windows-1251");
            AddCoding("Unicode", "unicode");
            AddCoding("Unicode (UTF-7)", "utf-7");
            AddCoding("Unicode (UTF-8)", "utf-8");
            AddCoding("Unicode (UTF-32)", "utf-32");
        }

        /// <summary>
        /// Static coerce callback registered on ScaleValueProperty. It forwards to the instance
        /// overload when the object is a dlgCoding, and otherwise returns the value untouched.
        /// </summary>
        private static object OnCoerceScaleValue(DependencyObject o, object value)
        {
            dlgCoding owner = o as dlgCoding;
            if (owner != null)
            {
                return owner.OnCoerceScaleValue((double)value);
            }
            else
            {
                return value;
            }
        }

        /// <summary>
        /// Static change callback that passes the old and new values to the instance overload,
        /// which a subclass can override.
        /// </summary>
        private static void OnScaleValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            dlgCoding owner = o as dlgCoding;
            if (owner != null)
            {
                owner.OnScaleValueChanged((double)e.OldValue, (double)e.NewValue);
            }
        }

        /// <summary>
        /// NaN becomes 1.0, and anything below 0.1 is raised to 0.1, so 0.05 is stored as 0.1.
        /// There is no upper limit.
        /// </summary>
        protected virtual double OnCoerceScaleValue(double value)
        {
            if (double.IsNaN(value))
            {
                return 1.0f;
            }

            value = Math.Max(0.1, value);
            return value;
        }

        protected virtual void OnScaleValueChanged(double oldValue, double newValue)
        {
        }

        /// <summary>
        /// Gets or sets the ScaleValue property.
        /// </summary>
        public double ScaleValue
        {
            get { return (double)GetValue(ScaleValueProperty); }
            set
            {
                // A scale of exactly 1 returns before SetValue, so the property and the transform
                // keep their current values and the window keeps its XAML size.
                if (value == 1)
                    return;

                SetValue(ScaleValueProperty, value);
                ApplicationScaleTransform.ScaleX = value;
                ApplicationScaleTransform.ScaleY = value;

                // The window size follows the content scale but is clipped to the desktop. With
                // OrgWidth 400, scale 1.5 and App.deskWidth 500, the width becomes 500 rather than
                // 600.
                double tnWidth = OrgWidth * value;
                double tnHeight = OrgHeight * value;

                if (tnWidth >= App.deskWidth)
                    tnWidth = App.deskWidth;

                if (tnHeight >= App.deskHeight)
                    tnHeight = App.deskHeight;

                Width = tnWidth;
                Height = tnHeight;
            }
        }
        //-----------------------------------------
        public void AddCoding(string cName, string cCodePage)
        {
            // Any exception while building or adding an item is swallowed, so a failing entry can
            // end up missing from one or both lists.
            try   {
                OldCoding.Items.Add(getCodingCBI(cName, cCodePage));
                NewCoding.Items.Add(getCodingCBI(cName, cCodePage));
            }
            catch   {
            }
        }
        //-----------------------------------------
        public DP_WPF.Controls.RibbonComboBoxItem getCodingCBI(string cName, string cCodePage)
        {
            // AddCoding calls this once per list, so each list gets its own item; a single WPF
            // element can't have two parents.
            DP_WPF.Controls.RibbonComboBoxItem cbi = new DP_WPF.Controls.RibbonComboBoxItem()
            {
                Content = cName,
                Tag = cName,
                Uid = cCodePage,
            };
            // Every entry gets the same charset icon, loaded from a relative URI.
            BitmapImage bm = new BitmapImage(new Uri("/graphics/charset16.png", UriKind.Relative)); cbi.Image = bm; 
            return cbi;
        }
        //-----------------------------------------
        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes a window shown with ShowDialog and makes ShowDialog
            // return true.
            DialogResult = true;
        }

        //-----------------------------------------
        private void RibbonWindow_KeyDown(object sender, KeyEventArgs e)
        {
            try   {
                // Enter accepts like the OK button. Escape closes without setting DialogResult, so
                // ShowDialog returns false. Any exception is ignored, such as the one from setting
                // DialogResult on a window that wasn't shown modally.
                base.OnKeyDown(e);

                switch (e.Key) {
                    case Key.Enter:
                        DialogResult = true;
                        break;

                    case Key.Escape:
                        Close();
                        break;
                }
            }
            catch  {
           
            }
        }

        //-----------------------------------------
        private void OldCoding_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skipped while a text-change handler is moving the selection, so the text box being
            // typed in isn't overwritten.
            if (!canUpdateValue)
                return;

            string toTval = "";
            try  {
                // A negative SelectedIndex, or any failure while reading the item, leaves the text
                // empty.
                if (OldCoding.SelectedIndex >= 0)
                    toTval = ((DP_WPF.Controls.RibbonComboBoxItem)OldCoding.Items.GetItemAt(OldCoding.SelectedIndex)).Uid;
            }
            catch  {
                toTval = "";
            }

            // The text is assigned only when it differs. The assignment fires
            // OldCodingValue_TextChanged, which re-selects the item and rebuilds the preview.
            if (OldCodingValue.Text != toTval)
                OldCodingValue.Text = toTval;
        }

        //-----------------------------------------
        private void NewCoding_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Same flow as OldCoding_SelectionChanged, for the target encoding.
            if (!canUpdateValue)
                return;

            string toTval = "";
            try {
                if (NewCoding.SelectedIndex >= 0)
                    toTval = ((DP_WPF.Controls.RibbonComboBoxItem)NewCoding.Items.GetItemAt(NewCoding.SelectedIndex)).Uid;
            }
            catch {
                toTval = "";
            }

            if (NewCodingValue.Text != toTval)
                NewCodingValue.Text = toTval;
        }
      
        //-----------------------------------------
        private void OldCodingValue_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Typed text is lowercased and compared with each item's Uid, so "UTF-8" selects the
            // utf-8 entry. An empty box or no match leaves -1, which clears the selection.
            int findedIndex = -1;
            string cTextValue = OldCodingValue.Text.ToLower();
            if (cTextValue.Length > 0 && OldCoding.Items.Count > 0) {
                for (int i = 0; i < OldCoding.Items.Count; i++) {
                    if (((DP_WPF.Controls.RibbonComboBoxItem)OldCoding.Items.GetItemAt(i)).Uid == cTextValue) {
                        findedIndex = i;
                        break;
                    }
                }
            }

            // The flag stops OldCoding_SelectionChanged from writing the Uid back into the box
            // while the user types in it. It is restored right after, so clicks in the list work
            // again.
            canUpdateValue = false;
            OldCoding.SelectedIndex = findedIndex;
            canUpdateValue = true;                
            
            // Runs on every change, including a name that matches no list item.
            UpdatePreview();
        }

        //-----------------------------------------
        private void NewCodingValue_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Mirrors OldCodingValue_TextChanged for the target encoding.
            int findedIndex = -1;
            string cTextValue = NewCodingValue.Text.ToLower();
            if (cTextValue.Length > 0 && NewCoding.Items.Count > 0) {
                for (int i = 0; i < NewCoding.Items.Count; i++) {
                    if (((DP_WPF.Controls.RibbonComboBoxItem)NewCoding.Items.GetItemAt(i)).Uid == cTextValue) {
                        findedIndex = i;
                        break;
                    }
                }
            }

            canUpdateValue = false;
            NewCoding.SelectedIndex = findedIndex;
            canUpdateValue = true;

            UpdatePreview();
        }

        //-----------------------------------------
        private void UpdatePreview()
        {
            // Both names are lowercased the same way as in the text-change handlers.
            string SourceEncoding = OldCodingValue.Text.ToLower();
            string TargetEncoding = NewCodingValue.Text.ToLower();

            // An empty source or target shows the untouched text; btnOriginal_Click relies on this
            // to restore it.
            if (SourceEncoding.Length == 0 || TargetEncoding.Length == 0) {
                Preview.Text = OriginalPreview;
                return;
            }

            // App.ReEncode receives the names as typed, so a name not in either list is still
            // passed on.
            Preview.Text = App.ReEncode(SourceEncoding, TargetEncoding, OriginalPreview);
        }

        //-----------------------------------------
        private void btnOriginal_Click(object sender, RoutedEventArgs e)
        {
            // Clearing both boxes fires both text-change handlers, which deselect both lists and
            // show OriginalPreview unchanged.
            OldCodingValue.Text = "";
            NewCodingValue.Text = "";
        }

        //-----------------------------------------
        private void RibbonWindow_Closed(object sender, EventArgs e)
        {
            try   {
                // Forces a collection and waits for finalizers after the window closes. A failure
                // is logged only when App.DebugMode is set.
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
            catch (Exception err)  {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №442:   " + err.Message);
            }
        }

        //-----------------------------------------
        private void help_executed(object sender, ExecutedRoutedEventArgs e)
        {
            // The help topic is the type name after the first dot. For example,
            // "PridaTix.dlgCoding" becomes "dlgCoding".
            App.ShowHelp(this.GetType().ToString().Substring((this.GetType().ToString().IndexOf(".")) + 1));
        }

        //-----------------------------------------
        private void help_Click(object sender, RoutedEventArgs e)
        {
            // help_executed never reads its event arguments, so null is passed.
            help_executed(sender, null);
        }

        //-----------------------------------------
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            try {
                // Setting DialogResult to false closes a modal window. If it throws, the error is
                // logged and Close is still tried separately.
                DialogResult = false;
            }  
            catch (Exception err)  {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №443:   " + err.Message);
            }

            try {
                Close();
            }  
            catch (Exception err)  {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №444:   " + err.Message);
            }
            
        }
        //-----------------------------------------
    } // класс
} // неймспейс
