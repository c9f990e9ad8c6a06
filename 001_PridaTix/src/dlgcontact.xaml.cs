/*
 * Shows a contact dialog whose content and window size follow the application scale setting. The
 * constructor records the window's XAML size, then sets ScaleValue from App.AppScale; the setter
 * scales the content through ApplicationScaleTransform and resizes the window within the desktop
 * bounds. OK and Return close the dialog with DialogResult true, Cancel sets it to false, and
 * Escape just closes. When App.InternetSources is off, the search button is hidden.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Markup;

namespace PridaTix
{
    public partial class dlgContact : Window, IComponentConnector
    {
        /// <summary>
        /// Base size for scaling. The constructor replaces these defaults with the window's real
        /// size before the first scale is applied.
        /// </summary>
        private double OrgWidth = 250.0;

        private double OrgHeight = 640.0;

        public static readonly DependencyProperty ScaleValueProperty = DependencyProperty.Register("ScaleValue", typeof(double), typeof(dlgContact), new UIPropertyMetadata(1.0, new PropertyChangedCallback(OnScaleValueChanged), new CoerceValueCallback(OnCoerceScaleValue)));

        public dlgContact()
        {
            InitializeComponent();
            // The extra 30 is added before the size is recorded, so it is scaled along with the
            // rest of the window.
            base.Height += 30.0;
            // Must be captured before ScaleValue is set, or the scaled size would become the base
            // and scaling would compound.
            OrgWidth = base.Width;
            OrgHeight = base.Height;
            // App.AppScale is a percentage, so 125 gives a factor of 1.25.
            ScaleValue = App.AppScale / 100.0;
            if (!App.InternetSources)
            {
                xxxFinder.Visibility = Visibility.Hidden;
            }
        }

        private static object OnCoerceScaleValue(DependencyObject o, object value)
        {
            dlgContact dlgContact = o as dlgContact;
            if (dlgContact != null)
            {
                return dlgContact.OnCoerceScaleValue((double)value);
            }
            return value;
        }

        private static void OnScaleValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            dlgContact dlgContact = o as dlgContact;
            if (dlgContact != null)
            {
                dlgContact.OnScaleValueChanged((double)e.OldValue, (double)e.NewValue);
            }
        }

        /// <summary>
        /// NaN becomes 1.0, and anything below 0.1 is raised to 0.1; for example, 0.05 is stored as
        /// 0.1.
        /// </summary>
        protected virtual double OnCoerceScaleValue(double value)
        {
            if (double.IsNaN(value))
            {
                return 1.0;
            }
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
                // Exactly 1.0 is skipped entirely, leaving the XAML transform and size unchanged.
                if (value != 1.0)
                {
                    SetValue(ScaleValueProperty, value);
                    ApplicationScaleTransform.ScaleX = value;
                    ApplicationScaleTransform.ScaleY = value;
                    // Each side is the base size times the factor, capped at the desktop size.
                    // With base width 400 and factor 1.5, the width is 600, or App.deskWidth if
                    // that is 600 or less.
                    double num = OrgWidth * value;
                    double num2 = OrgHeight * value;
                    if (num >= App.deskWidth)
                    {
                        num = App.deskWidth;
                    }
                    if (num2 >= App.deskHeight)
                    {
                        num2 = App.deskHeight;
                    }
                    base.Width = num;
                    base.Height = num2;
                }
            }
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            base.DialogResult = true;
        }

        private void RibbonWindow_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                OnKeyDown(e);
                switch (e.Key)
                {
                    // On a window shown with ShowDialog, setting DialogResult also closes it. Any
                    // exception in this handler is discarded by the empty catch.
                    case Key.Return:
                        base.DialogResult = true;
                        break;
                    case Key.Escape:
                        Close();
                        break;
                }
            }
            catch
            {
            }
        }

        private void ContactName_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
        }

        private void RibbonWindow_Closed(object sender, EventArgs e)
        {
            try
            {
                // Forces a full collection and waits for finalizers once the dialog has closed.
                // Failures are reported only in debug mode.
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
            catch (Exception ex)
            {
                if (App.DebugMode)
                {
                    App.DebugMsg("СОБЫТИЕ №449:   " + ex.Message);
                }
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Throws if the window was not opened with ShowDialog. The catch logs that in
                // debug mode, and Close below still runs.
                base.DialogResult = false;
            }
            catch (Exception ex)
            {
                if (App.DebugMode)
                {
                    App.DebugMsg("СОБЫТИЕ №450:   " + ex.Message);
                }
            }
            try
            {
                Close();
            }
            catch (Exception ex2)
            {
                if (App.DebugMode)
                {
                    App.DebugMsg("СОБЫТИЕ №451:   " + ex2.Message);
                }
            }
        }

        private void xxxFinder_Click(object sender, RoutedEventArgs e)
        {
            // Searches using the text of the ContactEmail field.
            SearchInSocial.FindAllAndOpenResult(ContactEmail.Text);
        }
    }
}
