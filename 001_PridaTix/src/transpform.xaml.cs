/*
 * A progress window for a mail transport run that the rest of the application drives through its
 * public methods. FadeShow, ShowGauge, SetGaugeNeedle and FadeHide queue their work on the
 * window's dispatcher at idle priority, so they may be called from other threads, and they run in
 * the order they were queued. Closing is cancelled and turned into Hide, so one instance is shown
 * and hidden again and again. Scaling sets both a minimum size and a current size from fixed and
 * designed dimensions, each capped to the desktop. On small desktops the window is maximized both
 * in the constructor and on load.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using DP_Email;
using System.Windows.Threading;
using Telerik.Windows.Controls.Gauge;

namespace PridaTix {
    public partial class TranspForm : Window {

        /// <summary>
        /// Static, so every instance shares the mailbox name that FadeShow stores and ShowGauge
        /// appends to the status text.
        /// </summary>
        public static string MailBox = "";
        public bool ManualOpened = false;
        public string CmdReceive = "получаем сообщение n ";

        #region ScaleValue property

        public static readonly DependencyProperty ScaleValueProperty
            = DependencyProperty.Register("ScaleValue", typeof(double), typeof(TranspForm),
                new UIPropertyMetadata(1d, OnScaleValueChanged, OnCoerceScaleValue));


        private static object OnCoerceScaleValue(DependencyObject o, object value) {
            TranspForm thisControl = o as TranspForm;
            if (thisControl != null) {
                return thisControl.OnCoerceScaleValue((double)value);
            }

            return value;
        }

        private static void OnScaleValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e) {
            TranspForm thisControl = o as TranspForm;
            if (thisControl != null) {
                thisControl.OnScaleValueChanged((double)e.OldValue, (double)e.NewValue);
            }
        }

        protected virtual double OnCoerceScaleValue(double value) {
            if (double.IsNaN(value)) {
                return 1;
            }

            value = Math.Max(0.1, value);

            return value;
        }

        protected virtual void OnScaleValueChanged(double oldValue, double newValue) {
        }

        private double OrgWidth = 250d;
        private double OrgHeight = 640d;
        /// <summary>
        /// Fixed base for the minimum size; unlike OrgWidth and OrgHeight, these are not taken from
        /// the XAML.
        /// </summary>
        private double mWidth = 640d;
        private double mHeight = 385d;
        public double ScaleValue {
            get {
                return (double)GetValue(ScaleValueProperty);
            }
            set {
                if (value == 1) return;
                SetValue(ScaleValueProperty, value);
                ApplicationScaleTransform.ScaleX = value;
                ApplicationScaleTransform.ScaleY = value;
                // At scale 1.5 the minimum becomes 960 by 577.5, capped to the desktop, before the
                // current size is set from the designed size.
                double Wd = mWidth * value;
                double Hg = mHeight * value;
                if (Wd >= App.deskWidth) Wd = App.deskWidth;
                if (Hg >= App.deskHeight) Hg = App.deskHeight;
                this.MinWidth = Wd;
                this.MinHeight = Hg;
                Wd = OrgWidth * value;
                Hg = OrgHeight * value;
                if (Wd >= App.deskWidth) Wd = App.deskWidth;
                if (Hg >= App.deskHeight) Hg = App.deskHeight;
                Width = Wd;
                Height = Hg;
            }
        }

        #endregion

        public TranspForm() {
            
            InitializeComponent();
            OrgWidth = Width;
            OrgHeight = Height;
            ScaleValue = App.AppScale / 100d;
            // Queued at idle priority, so the reset and the hiding of the stop button happen after
            // construction, once the dispatcher is idle.
            FadeHide(true);
            try {
                if (this.WindowState == System.Windows.WindowState.Normal) {
                    // A desktop of 1024 by 600 is maximized because its height is at most 700;
                    // either side being that small is enough.
                    if ((App.deskHeight <= 700) || (App.deskWidth <= 700)) {
                        ShowActivated = true;
                        WindowState = System.Windows.WindowState.Maximized;
                    }
                }
            } catch (Exception er) {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1797:   " + er.Message);
            }
        }


        #region Основной код

        private void RibbonWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e) {
            ManualOpened = false;
            // Cancelling and hiding keeps the instance alive for the next run; ManualOpened is
            // cleared so callers see it as no longer opened by hand.
            e.Cancel = true;
            this.Hide();
        }

        private void RibbonWindow_Closed(object sender, EventArgs e) {
            try {
                GC.Collect();
                GC.WaitForPendingFinalizers();
            } catch (Exception er) {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1801:   " + er.Message);
            }
        }

        #endregion

        #region Стандартная кнопка справки

        private void help_executed(object sender, ExecutedRoutedEventArgs e) {
            // Uses the type name after the first dot, so "PridaTix.TranspForm" gives "TranspForm"
            // as the help topic.
            App.ShowHelp(this.GetType().ToString().Substring(this.GetType().ToString().IndexOf(".") + 1));
        }

        private void help_Click(object sender, RoutedEventArgs e) {
            // Passing null is fine because help_executed does not read its event arguments.
            help_executed(sender, null);
        }

        private void RibbonWindow_Loaded(object sender, RoutedEventArgs e) {
            try {
                if (this.WindowState == System.Windows.WindowState.Normal) {
                    if ((App.deskHeight <= 700) || (App.deskWidth <= 700)) {
                        ShowActivated = true;
                        WindowState = System.Windows.WindowState.Maximized;
                    }
                }
            } catch (Exception er) {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1800:   " + er.Message);
            }
        }
        #endregion

        private void btnHide_Click(object sender, RoutedEventArgs e) {
            // Goes through the Closing handler, so the window is only hidden.
            Close();
        }

        private void btnDayLog_Click(object sender, RoutedEventArgs e) {
            App.ShowTransportLog();
        }

        private void btnStop_Click(object sender, RoutedEventArgs e) {
            App.mainform.BreakTransport();
        }

        public void ShowLogo() {
            SetGaugeNeedle(0d);
        }

        public void ShowGauge(string statusText, int cnt) {
            // Empty status text leaves the current status line as it is; cnt becomes the progress
            // maximum, so later needle values are counted against it.
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.SystemIdle, new Action(delegate {

                if (!String.IsNullOrEmpty(statusText)) {
                    status.Text = statusText;
                    if (!String.IsNullOrEmpty(MailBox)) status.Text += " (" + MailBox + ")";
                }
                // SetGaugeNeedle queues its own update, so the reset runs after this delegate
                // finishes, not inside it.
                SetGaugeNeedle(0d);
                progress.Maximum = (double)cnt;
            }));
        }

        public void SetGaugeReady(double value) {
            SetGaugeNeedle(value);
        }

        public void SetGaugeNeedle(double value) {
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.SystemIdle, new Action(delegate {
                // Assigns only when the value differs and also makes the info bar visible, so the
                // first needle update is what reveals the bar.
                if (progress.Value != value) progress.Value = value;
                if (InfoBar.Visibility != System.Windows.Visibility.Visible) InfoBar.Visibility = System.Windows.Visibility.Visible;
            }));
        }

        public void FadeShow(string mailbox) {
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.SystemIdle, new Action(delegate {
                MailBox = mailbox;
                status.Text = "Подключение к ящику " + MailBox;
                SetGaugeNeedle(0d);
                // While a run is active the task list ignores mouse input and the stop button is
                // offered.
                TaskList.IsHitTestVisible = false;
                btnStop.Visibility = Visibility.Visible;
            }));
        }

        public void FadeHide(bool FullHide) {
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.SystemIdle, new Action(delegate {
                MailBox = "";
                status.Text = "";
                progress.Value = 0;
                // A Collapsed bar is left collapsed; a visible bar becomes Hidden, which keeps its
                // layout space.
                if (InfoBar.Visibility != System.Windows.Visibility.Collapsed) InfoBar.Visibility = System.Windows.Visibility.Hidden;
                TaskList.IsHitTestVisible = true;
                // With FullHide false the stop button stays visible after the reset.
                if (FullHide) {
                    btnStop.Visibility = Visibility.Hidden;
                }
            }));
        }

    }
}
