/*
 * Dialog that lists fields as reorderable rows, each with a checkbox, and scales itself to the
 * application zoom like the confirmation dialog. AddNewField builds one row per call and appends
 * it to the Fields panel, so rows first appear in call order. Each row's up and down buttons walk
 * from the button to its row and swap that row with its neighbour in Fields. Enter or OK sets
 * DialogResult to true, Escape or No closes the window, and closing forces a garbage collection.
 * Errors are logged only in debug mode, each under its own event number.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace PridaTix
{
    public partial class dlgCheckFields : Window
    {
        // === ДИНАМИЧЕСКОЕ МАСШТАБИРОВАНИЕ ===
        public static readonly DependencyProperty ScaleValueProperty = DependencyProperty.Register("ScaleValue", typeof(double), typeof(dlgCheckFields), new UIPropertyMetadata(1.0, new PropertyChangedCallback(OnScaleValueChanged), new CoerceValueCallback(OnCoerceScaleValue)));
        private double OrgWidth = 250;
        private double OrgHeight = 640;
        public dlgCheckFields()
        {
            InitializeComponent();
            // The scaling base comes from the XAML size after InitializeComponent, not from the
            // field initializers.
            OrgWidth = this.Width;
            OrgHeight = this.Height;
            this.ScaleValue = ((double)App.AppScale / 100);
        }
        private static object OnCoerceScaleValue(DependencyObject o, object value)
        {
            dlgCheckFields mainWindow = o as dlgCheckFields;
            if (mainWindow != null)
                return mainWindow.OnCoerceScaleValue((double)value);
            else return value;
        }
        private static void OnScaleValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            dlgCheckFields mainWindow = o as dlgCheckFields;
            if (mainWindow != null)
                mainWindow.OnScaleValueChanged((double)e.OldValue, (double)e.NewValue);
        }
        /// <summary>
        /// NaN becomes 1 and values below 0.1 are raised to 0.1.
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
            set
            {
                // A scale of exactly 1 leaves the designed size untouched; any other value scales
                // the content and sets the size to OrgWidth or OrgHeight times the value, capped
                // at the desktop size, so 640 high at 2.0 gives 1280, cut to App.deskHeight if
                // that is smaller.
                if (value == 1) return;
                SetValue(ScaleValueProperty, value);
                ApplicationScaleTransform.ScaleX = value;
                ApplicationScaleTransform.ScaleY = value;
                double nw = OrgWidth * value;
                double nh = OrgHeight * value;
                if (nw >= App.deskWidth) nw = App.deskWidth;
                if (nh >= App.deskHeight) nh = App.deskHeight;
                this.Width = nw;
                this.Height = nh;
            }
        }
        // == END
        
        private void RibbonWindow_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter confirms and Escape closes; any exception raised along the way is swallowed.
            try
            {
                base.OnKeyDown(e);
                switch (e.Key)
                {
                    case Key.Return:
                        btnOk_Click();
                    break;
                    case Key.Escape:
                        btnNo_Click();
                    break;
                }
            } catch { }

        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            btnOk_Click();
        }
        private void btnOk_Click()
        {
            DialogResult = true;
        }
        private void btnNo_Click(object sender, RoutedEventArgs e)
        {
            btnNo_Click();
        }
        private void btnNo_Click()
        {
            this.Close();
        }
        private void RibbonWindow_Closed(object sender, EventArgs e)
        {
            try
            {
                GC.Collect();
                GC.WaitForPendingFinalizers();
            } catch (Exception ex)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №438:   " + ex.Message);
            }
        }
        /// <summary>
        /// Relies on the layout built by AddNewField: the button sits in a Grid inside the row's
        /// WrapPanel, and every child of Fields is a WrapPanel. Anything else throws an
        /// InvalidCastException, which is caught and logged.
        /// </summary>
        private void MoveUpField(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender == null) return;
                Button clickedButton = (Button)sender;
                if (clickedButton.Parent == null) return;
                Grid grd = (Grid)clickedButton.Parent;
                if (grd.Parent == null) return;
                WrapPanel wrp = (WrapPanel)grd.Parent;
                if (wrp.Children.Count == 0) return;
                // curIndex counts rows while the loop walks Fields, giving the clicked row's
                // position when it matches.
                int curIndex = -1;
                foreach (WrapPanel val in this.Fields.Children)
                {
                    curIndex = curIndex + 1;
                    if (val == wrp)
                    {
                        // The first row cannot move up. Example: with rows A, B, C, pressing up on
                        // C finds index 2, removes it and reinserts it at 1, giving A, C, B.
                        if (curIndex > 0)
                        {
                            var item = wrp;
                            this.Fields.Children.RemoveAt(curIndex);
                            this.Fields.Children.Insert(curIndex - 1, item);
                        }
                        // Leaving the loop right after changing Children stops the enumeration
                        // from going on over a modified collection.
                        break;
                    }
                }

            } catch (Exception ex)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №439:   " + ex.Message);
            }
        }
        private void MoveDownField(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender == null) return;
                Button clickedButton = (Button)sender;
                if (clickedButton.Parent == null) return;
                Grid grd = (Grid)clickedButton.Parent;
                if (grd.Parent == null) return;
                WrapPanel wrp = (WrapPanel)grd.Parent;
                if (wrp.Children.Count == 0) return;
                int curIndex = -1;
                foreach (WrapPanel val in this.Fields.Children)
                {
                    curIndex = curIndex + 1;
                    if (val == wrp)
                    {
                        // The last row cannot move down: with three rows, index 2 plus 1 is not
                        // below 3, so nothing changes.
                        if (curIndex + 1 < this.Fields.Children.Count)
                        {
                            var item = wrp;
                            this.Fields.Children.RemoveAt(curIndex);
                            this.Fields.Children.Insert(curIndex + 1, item);
                        }
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №440:   " + ex.Message);
            }
        }
        /// <summary>
        /// Field is the key kept in the checkbox's Tag, FieldName the shown text and FieldCheck the
        /// initial tick; the finished row is appended to the end of Fields.
        /// </summary>
        public void AddNewField(string Field, string FieldName, bool FieldCheck)
        {
            try
            {
                WrapPanel wp = new WrapPanel();
                wp.VerticalAlignment = VerticalAlignment.Top;
                wp.Margin = new Thickness(10, 5, 0, 0);
                // The row is 39 high, leaving room around the 30-pixel buttons.
                wp.Height = 1.3 * 30;
                wp.Focusable = false;

                Grid grd1 = new Grid();
                grd1.Opacity = 0.7;
                grd1.Width = 30;
                grd1.Height = 30;
                grd1.HorizontalAlignment = HorizontalAlignment.Left;
                grd1.Margin = new Thickness(0, 2, 5, 0);
                Button btn1 = new Button();
                btn1.Width = 30;
                btn1.Height = 30; 
                btn1.ToolTip = "Порядок следования - ВВЕРХ";
                // FindResource throws if the style is missing; the catch logs it, and since
                // Fields.Children.Add is never reached, no row is added.
                btn1.Style = (Style)(FindResource("EnterButtonStyle"));
                btn1.Click += (MoveUpField);
                grd1.Children.Add(btn1);
                Image imgButton1 = new Image();
                // The icon ignores hit testing, so clicks on it reach the button beneath.
                imgButton1.IsHitTestVisible = false;
                imgButton1.Opacity = 0.8;
                imgButton1.Source = new BitmapImage(new Uri("/graphics/btn_up24.png", UriKind.Relative));
                imgButton1.Width = 24;
                imgButton1.Height = 24;
                grd1.Children.Add(imgButton1);
                wp.Children.Add(grd1);

                Grid grd2 = new Grid();
                grd2.Opacity = 0.7;
                grd2.Width = 30;
                grd2.Height = 30;
                grd2.HorizontalAlignment = HorizontalAlignment.Left;
                grd2.Margin = new Thickness(0, 2, 5, 0);
                Button btn2 = new Button();
                btn2.Width = 30;
                btn2.Height = 30;
                btn2.ToolTip = "Порядок следования - ВНИЗ";
                btn2.Style = (Style)(FindResource("EnterButtonStyle"));
                btn2.Click += (MoveDownField);
                grd2.Children.Add(btn2);
                Image imgButton2 = new Image();
                imgButton2.IsHitTestVisible = false;
                imgButton2.Opacity = 0.8;
                imgButton2.Source = new BitmapImage(new Uri("/graphics/btn_down24.png", UriKind.Relative));
                imgButton2.Width = 24;
                imgButton2.Height = 24;
                grd2.Children.Add(imgButton2);
                wp.Children.Add(grd2);
                CheckBox checkBox = new CheckBox();
                checkBox.Style = (Style)(FindResource("MyCheckBox"));
                checkBox.Margin = new Thickness(5, 8, 0, 0);
                checkBox.Padding = new Thickness(7, 0, 0, 0);
                // Uid marks this as the row's field checkbox and Tag carries its key, so its tick
                // can be matched back to Field.
                checkBox.Uid = "FieldCheck";
                checkBox.Tag = Field;
                checkBox.Content = FieldName;
                checkBox.IsChecked = FieldCheck;
                checkBox.Foreground = (Brush)(FindResource("ThemeTextForeground"));
                checkBox.FontSize = 15.333;
                wp.Children.Add(checkBox);
                Fields.Children.Add(wp);
            }
            catch (Exception ex)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №441:   " + ex.Message);
            }
        }
    }
}
