/*
 * Shows a confirmation window with OK and No buttons whose behaviour depends on public flags set
 * by the caller. When ItIsWaitingForm is set, every way of dismissing the window only hides it, so
 * it can be shown again. When BreakTransportOnCancel is set, OK sets App.mainform.TranspBreak
 * instead of returning a result. After loading, a one-second timer keeps pulling focus back to the
 * window and its OK button until the window closes, subject to canTopInfo and App.canTopInfo. The
 * window scales itself by App.AppScale as dlgCoding does.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls.Primitives;
using System.ComponentModel;

namespace PridaTix
{
	/// <summary>
	/// Interaction logic for dlgConfirm.xaml
	/// </summary>
	public partial class dlgConfirm : Window
	{
        /// <summary>
        /// When true, OK sets the transport break flag and leaves the window open rather than
        /// setting DialogResult.
        /// </summary>
        public bool BreakTransportOnCancel = false;
        /// <summary>
        /// When true, OK, No, Enter, Escape and closing all hide the window instead of closing it.
        /// </summary>
        public bool ItIsWaitingForm = false;
        /// <summary>
        /// Set when OK, Enter, No or Escape is used on a window that isn't waiting. It stays false
        /// when the window is closed any other way.
        /// </summary>
        public bool ButtonPressed = false;
        /// <summary>
        /// When false, the timer no longer activates the window, though the OK button still gets
        /// focus if the window is already active.
        /// </summary>
        public bool canTopInfo = true;

        /// <summary>DependencyProperty for Scale</summary>
        public static readonly DependencyProperty ScaleValueProperty = DependencyProperty.Register("ScaleValue", typeof(double), typeof(dlgConfirm), new UIPropertyMetadata(1.0, new PropertyChangedCallback(OnScaleValueChanged), new CoerceValueCallback(OnCoerceScaleValue)));
        /// <summary>
        /// Started in RibbonWindow_Loaded and stopped in RibbonWindow_Closed; each tick calls
        /// setFocuse.
        /// </summary>
        System.Windows.Threading.DispatcherTimer ShowTimer = new System.Windows.Threading.DispatcherTimer();

        double OrgWidth = 250;
        double OrgHeight = 640;

        //---------------------------------------------------------
        public dlgConfirm()
		{
			this.InitializeComponent();
            OrgWidth = this.Width;
            OrgHeight = this.Height;
            // App.AppScale is a percentage, applied after the unscaled size is captured.
            ScaleValue = ((double)App.AppScale) / 100;
        }

        private static object OnCoerceScaleValue(DependencyObject o, object value)
        {
            dlgConfirm owner = o as dlgConfirm;
            if (owner != null)
            {
                return owner.OnCoerceScaleValue((double)value);
            }
            else
            {
                return value;
            }
        }

        private static void OnScaleValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            dlgConfirm owner = o as dlgConfirm;
            if (owner != null)
            {
                owner.OnScaleValueChanged((double)e.OldValue, (double)e.NewValue);
            }
        }

        /// <summary>
        /// NaN becomes 1.0 and values below 0.1 are raised to 0.1.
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
                // A scale of exactly 1 keeps the XAML size and skips the transform.
                if (value == 1)
                    return;

                SetValue(ScaleValueProperty, value);
                ApplicationScaleTransform.ScaleX = value;
                ApplicationScaleTransform.ScaleY = value;

                // The scaled size is clipped to App.deskWidth and App.deskHeight.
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
        private void RibbonWindow_KeyDown(object sender, KeyEventArgs e)
        {
            try {
                base.OnKeyDown(e);

                switch (e.Key) {
                    case Key.Enter:
                        // Enter acts as OK and Escape as No; exceptions from either are ignored.
                        btnOk_Click();
                        break;

                    case Key.Escape:
                        btnNo_Click(null, null);
                        break;
                }
            }
            catch {

            }
        }

        //-----------------------------------------
        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            btnOk_Click();
        }

        private void btnOk_Click()
        {
            // A waiting form is only hidden, and ButtonPressed stays unchanged.
            if (ItIsWaitingForm) {
                Hide();
                return;
            }

            ButtonPressed = true;

            // ButtonPressed is already true here. The main form's break flag is set and the window
            // stays open.
            if (BreakTransportOnCancel) {
                StopTransport();
                return;
            }

            if (ItIsWaitingForm) {
                Hide();
                return;
            }

            // Setting DialogResult closes the modal window and makes ShowDialog return true.
            DialogResult = true;
        }

        private void StopTransport()
        {
            App.mainform.TranspBreak = true;
        }

        //-----------------------------------------
        private void btnNo_Click(object sender, RoutedEventArgs e)
        {
            // Hides a waiting form without recording a button press.
            if (ItIsWaitingForm) {
                Hide();
                return;
            }

            ButtonPressed = true;
            btnNo_Click();
        }

        //-----------------------------------------
        public void btnNo_Click()
        {
            if (ItIsWaitingForm) {
                Hide();
                return;
            }

            ItIsWaitingForm = false;
            // Closes without a DialogResult, so ShowDialog returns false. ItIsWaitingForm is false
            // here, so RibbonWindow_Closing lets the close go ahead.
            Close();
        }

        //-----------------------------------------
        private void RibbonWindow_Closing(object sender, CancelEventArgs e)
        {
            // Cancelling keeps a waiting form alive, so closing it from the title bar or through
            // Close only hides it.
            if (ItIsWaitingForm)
            {
                e.Cancel = true;
                Hide();
                return;
            }
        }

        //-----------------------------------------
        private void RibbonWindow_Closed(object sender, EventArgs e)
        {
            // Stops the focus timer so it no longer ticks once the window has closed.
            ShowTimer.Stop();
        }

        //-----------------------------------------
        private void setFocuse() {
            try  {
                // Only a visible window is focused and activated. A waiting form also needs
                // App.canTopInfo, so setting that to false keeps it from being activated.
                if (canTopInfo && this.Visibility == Visibility.Visible) {
                    if (ItIsWaitingForm && !App.canTopInfo)
                        return;

                    try  {
                        this.Focus();
                    }   
                    catch (Exception err)  {
                        if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №446:   " + err.Message);
                    }

                    try  {
                        Activate();
                        
                    }   
                    catch (Exception err)  {
                        if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №447:   " + err.Message);
                    }
                }
            }
            catch  {
                 
            }

            // Runs whatever the checks above decided. When the window is active, OK gets keyboard
            // focus and also becomes the window's logical focus.
            try {
                if (IsActive)
                    btnOk.Focus();

                try {
                    FocusManager.SetFocusedElement(this, btnOk);
                }
                catch  {
                    
                }
            }
            catch {
                 
            }
        }

        //-----------------------------------------
        private void RibbonWindow_LostFocus(object sender, RoutedEventArgs e)
        {
        }

        //-----------------------------------------
        private void RibbonWindow_Deactivated(object sender, EventArgs e)
        {
        }

        //-----------------------------------------
        private void RibbonWindow_Loaded(object sender, RoutedEventArgs e)
        {
            setFocuse();
            // Once a second the window re-runs setFocuse, so it keeps coming back to the front
            // while visible and allowed.
            ShowTimer.Interval = TimeSpan.FromSeconds(1);
            ShowTimer.Tick += new EventHandler(ShowTimerEvent);
            ShowTimer.Start();
        }

        //-----------------------------------------
        private void ShowTimerEvent(object sender, EventArgs e)
        {
            setFocuse();
        }

        //-----------------------------------------
        private void Window_GotFocus(object sender, RoutedEventArgs e)
        {
            try {
                // Focus arriving anywhere in the window is passed on to the OK button when the
                // window is active.
                if (IsActive == true) btnOk.Focus();

                try {
                    FocusManager.SetFocusedElement(this, btnOk);
                }
                catch  {
                    
                }
            } catch {
            }
        }
        //-----------------------------------------
    }
}
