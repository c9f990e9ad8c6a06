/*
 * Confirmation dialog that scales itself to the application zoom and answers to Enter, Escape or
 * its two buttons. The constructor records the designed window size, then applies App.AppScale
 * through ScaleValue, which scales the content and resizes the window within the desktop. OK sets
 * DialogResult to true, but when BreakTransportOnCancel is set it only raises the main form's
 * TranspBreak flag and leaves the window open. No closes the window without setting a result, and
 * closing forces a garbage collection.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace PridaTix
{
    public partial class dlgCheckConfirms : Window
    {
        // === ДИНАМИЧЕСКОЕ МАСШТАБИРОВАНИЕ ===
        public static readonly DependencyProperty ScaleValueProperty = DependencyProperty.Register("ScaleValue", typeof(double), typeof(dlgCheckConfirms), new UIPropertyMetadata(1.0, new PropertyChangedCallback(OnScaleValueChanged), new CoerceValueCallback(OnCoerceScaleValue)));
        private double OrgWidth = 250;
        private double OrgHeight = 640;
        /// <summary>
        /// Must be set before the user presses OK; when true, OK signals a transport break instead
        /// of confirming.
        /// </summary>
        public bool BreakTransportOnCancel = false;
        public dlgCheckConfirms()
        {
            InitializeComponent();
            // Width and Height are read after InitializeComponent, so the XAML size replaces the
            // 250 by 640 defaults and becomes the base for scaling.
            OrgWidth = this.Width;
            OrgHeight = this.Height;
            // AppScale is a percentage, so 125 gives a scale of 1.25.
            this.ScaleValue = ((double)App.AppScale / 100);
        }
        private static object OnCoerceScaleValue(DependencyObject o, object value)
        {
            dlgCheckConfirms mainWindow = o as dlgCheckConfirms;
            if (mainWindow != null)
                return mainWindow.OnCoerceScaleValue((double)value);
            else return value;
        }
        private static void OnScaleValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            dlgCheckConfirms mainWindow = o as dlgCheckConfirms;
            if (mainWindow != null)
                mainWindow.OnScaleValueChanged((double)e.OldValue, (double)e.NewValue);
        }
        /// <summary>
        /// NaN falls back to 1 and anything below 0.1 is raised to 0.1, so 0.05 becomes 0.1.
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
                // At exactly 1 the setter returns before SetValue, so the transform and size stay
                // as designed. The transform and size use the value as passed, not the coerced
                // one. Example: a designed width of 250 at 1.5 gives 375, cut to App.deskWidth if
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
            // Returning here skips DialogResult, so the window stays open after the break is
            // signalled.
            if (BreakTransportOnCancel)
            {
                StopTransport();
                return;
            }
            DialogResult = true;
        }
        private void StopTransport()
        {
            App.mainform.TranspBreak = true;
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
                // WaitForPendingFinalizers blocks until the finalizers queued by this collection
                // have run.
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
            catch (Exception ex)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №437:   " + ex.Message);
            }
        }
    }
}
