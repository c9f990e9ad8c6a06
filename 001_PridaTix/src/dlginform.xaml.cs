/*
 * A small message window that can close itself after a count of seconds, or when the user presses
 * Enter or Escape or clicks Cancel. The constructor records the window's designed size and applies
 * the application-wide scale, which enlarges the content and resizes the window within the desktop
 * bounds. A one-second timer counts ticks once something starts it, and closes the window when the
 * count passes ActionTimeAlarm. When the user resizes an active window, its size is written back
 * to App fields chosen by the text in kind.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace PridaTix {
    public partial class dlgInform : Window {

        #region Основной код

        /// <summary>
        /// Ticks once a second after it is started; nothing in this class starts it.
        /// </summary>
        public DispatcherTimer ActionTimer = new DispatcherTimer();
        /// <summary>
        /// Number of ticks allowed before auto-close: with 3 the window closes on the fourth tick,
        /// and with the default 0 it closes on the first.
        /// </summary>
        public int ActionTimeAlarm = 0;
        public bool toend = false;
        private int ActionTime = 0;
        /// <summary>
        /// Matched case-insensitively by substring in the SizeChanged handler; the default "info"
        /// matches neither branch, so its size is never stored.
        /// </summary>
        public string kind = "info";

        public dlgInform() {

            InitializeComponent();

            ActionTimer.Tick += new EventHandler(ActionTimerEvent);
            ActionTimer.Interval = TimeSpan.FromSeconds(1);

            // Read after InitializeComponent so the XAML size replaces the 250 by 640 field
            // defaults and becomes the base that ScaleValue multiplies.
            OrgWidth = Width;
            OrgHeight = Height;
            ScaleValue = App.AppScale / 100d;
        }

        #region ScaleValue property

        public static readonly DependencyProperty ScaleValueProperty
            = DependencyProperty.Register("ScaleValue", typeof(double), typeof(dlgInform),
                new UIPropertyMetadata(1d, OnScaleValueChanged, OnCoerceScaleValue));


        private static object OnCoerceScaleValue(DependencyObject o, object value) {
            dlgInform thisControl = o as dlgInform;
            if (thisControl != null) {
                return thisControl.OnCoerceScaleValue((double)value);
            }

            return value;
        }

        private static void OnScaleValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e) {
            dlgInform thisControl = o as dlgInform;
            if (thisControl != null) {
                thisControl.OnScaleValueChanged((double)e.OldValue, (double)e.NewValue);
            }
        }

        /// <summary>
        /// NaN becomes 1 and anything below 0.1 is raised to 0.1, so 0.05 is stored as 0.1.
        /// </summary>
        protected virtual double OnCoerceScaleValue(double value) {
            if (double.IsNaN(value)) {
                return 1;
            }

            value = Math.Max(0.1, value);

            return value;
        }

        /// <summary>
        /// Empty hook that derived windows can override; the setter already applies the transform
        /// and size itself.
        /// </summary>
        protected virtual void OnScaleValueChanged(double oldValue, double newValue) {
        }

        public double ScaleValue {
            get {
                return (double)GetValue(ScaleValueProperty);
            }
            set {
                // A scale of 1 changes nothing, so the window keeps its XAML size and the
                // transform is left as it is.
                if (value == 1) return;
                SetValue(ScaleValueProperty, value);
                ApplicationScaleTransform.ScaleX = value;
                ApplicationScaleTransform.ScaleY = value;
                // With a designed width of 250 and a scale of 1.5 the window becomes 375 wide,
                // unless that reaches the desktop width, which then caps it.
                double Wd = OrgWidth * value;
                double Hg = OrgHeight * value;
                if (Wd >= App.deskWidth) Wd = App.deskWidth;
                if (Hg >= App.deskHeight) Hg = App.deskHeight;
                Width = Wd;
                Height = Hg;
            }
        }

        #endregion


        void ActionTimerEvent(object sender, EventArgs e) {
            try {
                ActionTime += 1;
                // ActionTime only grows and is never reset, so restarting the timer after a close
                // has no fresh count.
                if (ActionTime > ActionTimeAlarm) {
                    ActionTimer.Stop();
                    Close();
                }
            } catch {
            }
        }

        private void RibbonWindow_KeyDown(object sender, KeyEventArgs e) {
            try {
                // Enter and Escape both close the window, acting as OK and Cancel.
                base.OnKeyDown(e);
                switch (e.Key) {
                    case Key.Enter:
                        {
                            this.Close(); break;
                        }
                    case Key.Escape:
                        {
                            this.Close(); break;
                        }

                }
            } catch { }
        }

        private void RibbonWindow_KeyDown(object sender, DependencyPropertyChangedEventArgs e) {
            
        }

        private void btnOk_Click(object sender, RoutedEventArgs e) {
            
        }

        private void Message_TextChanged(object sender, TextChangedEventArgs e) {
           
        }

        private void RibbonWindow_Activated(object sender, EventArgs e) {

        }

        private void RibbonWindow_Loaded(object sender, RoutedEventArgs e) {

        }

        private void Message_SourceUpdated(object sender, DataTransferEventArgs e) {

        }

        private void Message_RequestBringIntoView(object sender, RequestBringIntoViewEventArgs e) {
           
        }

        private void Message_SelectionChanged(object sender, RoutedEventArgs e) {
            
        }

        private void Message_LayoutUpdated(object sender, EventArgs e) {
           
        }

        private void Message_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e) {

        }

        private void Message_MouseDown(object sender, MouseButtonEventArgs e) {

        }

        private void Message_PreviewMouseDown(object sender, MouseButtonEventArgs e) {

        }

        private void RibbonWindow_Closed(object sender, EventArgs e) {
            try {
                // Forces a collection and waits for finalizers as the window goes away; failures
                // are only reported in debug mode.
                GC.Collect();
                GC.WaitForPendingFinalizers();
            } catch (Exception er) {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №462:   " + er.Message);
            }
        }

        private double OrgWidth = 250d;
        private double OrgHeight = 640d;

        private void RibbonWindow_SizeChanged(object sender, SizeChangedEventArgs e) {
            try {
                // Size changes while the window is not active, such as the programmatic resize
                // from ScaleValue before it is shown, are not saved.
                if (!this.IsActive) return;
                // "header" is tested first, so a kind containing both words saves the header size;
                // sizes are truncated to whole pixels.
                if (kind.ToLower().IndexOf("header") >= 0) {
                    App.MailHeaderWidth = (int)this.ActualWidth;
                    App.MailHeaderHeight = (int)this.ActualHeight;
                } else if (kind.ToLower().IndexOf("log") >= 0) {
                    App.LogWidth = (int)this.ActualWidth;
                    App.LogHeight = (int)this.ActualHeight;
                }
            } catch (Exception er) {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №463:   " + er.Message);
            }
        }

        #endregion



        #region Стандартные кнопки формы

        private void btnCancel_Click(object sender, RoutedEventArgs e) {
            try {
                this.Close();
            } catch (Exception er) {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №465:   " + er.Message);
            }
        }


        #endregion

    }
}
