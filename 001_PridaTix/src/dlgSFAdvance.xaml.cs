/*
 * Shows a modal dialog with a subject line that scrolls back and forth like a marquee, driven by a
 * DispatcherTimer started in the constructor. Each tick moves the Marquee scroll viewer by _delta
 * and reverses the direction at either end. Clicking the subject pauses or resumes the scrolling
 * by toggling PlaySubject. Return or OK confirms the dialog, while Escape or Cancel closes it. The
 * window is scaled by the application percentage the same way as other dialogs. Closing the window
 * stops the timer.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace PridaTix
{
    public partial class dlgSFAdvance : Window
    {
        /// <summary>
        /// Ticks every 10 ms on the UI thread, so the scrolling code can touch Marquee directly.
        /// </summary>
        private DispatcherTimer _timer;
        /// <summary>
        /// Pixels moved per tick; at 10 ms per tick this gives about 100 pixels per second.
        /// </summary>
        private int _delta = 1;
        /// <summary>
        /// Public, so a caller can set the starting direction before the dialog is shown.
        /// </summary>
        public bool Forward = true;
        private bool PlaySubject = true;
        private double OrgWidth = 250;
        private double OrgHeight = 640;

        public dlgSFAdvance()
        {
            InitializeComponent();
            // The 30 extra units are added before OrgHeight is captured, so they are scaled along
            // with the rest of the height.
            Height = Height + 30;
            OrgWidth = Width;
            OrgHeight = Height;
            ScaleValue = App.AppScale / 100d;

            _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(10) };
            _timer.Tick += (s, o) =>
            {
                if (PlaySubject)
                {
                    // Scrolling starts only when the text overflows by more than 20 units; an
                    // offset that is not zero still lets the text scroll back home after the
                    // overflow shrinks.
                    if (Marquee.ScrollableWidth > 20 || Marquee.HorizontalOffset != 0)
                    {
                        if (Forward)
                        {
                            Marquee.ScrollToHorizontalOffset(Marquee.HorizontalOffset + _delta);
                            // The ViewportWidth check stops the direction from flipping before
                            // layout has measured the viewer, when ScrollableWidth is still 0.
                            if (Marquee.ViewportWidth > 0 && Marquee.HorizontalOffset >= Marquee.ScrollableWidth)
                            {
                                Forward = !Forward;
                            }
                        }
                        else
                        {
                            Marquee.ScrollToHorizontalOffset(Marquee.HorizontalOffset - _delta);
                            // At the left edge the direction flips again, so the text keeps
                            // bouncing between both ends.
                            if (Marquee.HorizontalOffset <= 0)
                            {
                                Forward = !Forward;
                            }
                        }
                    }
                }
            };
            _timer.Start();
        }

        #region ScaleTransform
        public static readonly DependencyProperty ScaleValueProperty = DependencyProperty.Register("ScaleValue", typeof(double), typeof(dlgSFAdvance), new UIPropertyMetadata(1.0, OnScaleValueChanged, OnCoerceScaleValue));

        private static object OnCoerceScaleValue(DependencyObject o, object value)
        {
            var window = o as dlgSFAdvance;
            return window != null ? window.OnCoerceScaleValue((double)value) : value;
        }

        private static void OnScaleValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            var window = o as dlgSFAdvance;
            if (window != null)
                window.OnScaleValueChanged((double)e.OldValue, (double)e.NewValue);
        }

        protected virtual double OnCoerceScaleValue(double value)
        {
            if (double.IsNaN(value))
                return 1.0;

            value = Math.Max(0.1, value);
            return value;
        }

        protected virtual void OnScaleValueChanged(double oldValue, double newValue)
        {
        }

        public double ScaleValue
        {
            get { return (double)GetValue(ScaleValueProperty); }
            set
            {
                // As in the other dialogs, a factor of exactly 1 leaves the size taken from XAML
                // untouched.
                if (value == 1) return;

                SetValue(ScaleValueProperty, value);
                ApplicationScaleTransform.ScaleX = value;
                ApplicationScaleTransform.ScaleY = value;

                var xWidth = OrgWidth * value;
                var xHeight = OrgHeight * value;

                if (xWidth >= App.deskWidth) xWidth = App.deskWidth;
                if (xHeight >= App.deskHeight) xHeight = App.deskHeight;

                Width = xWidth;
                Height = xHeight;
            }
        }
        #endregion

        #region button Save and Exit
        private void btnOk_Click(object sender, RoutedEventArgs e)
        {            
            DialogResult = true;
        }        

        private void RibbonWindow_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                base.OnKeyDown(e);
                switch (e.Key)
                {
                    // Setting DialogResult closes a dialog opened with ShowDialog; Escape closes
                    // the window without setting a result.
                    case Key.Return:
                        DialogResult = true;
                        break;
                    case Key.Escape:
                        Close();
                        break;
                }
            }
            catch { }
        }
        #endregion

        private void SFA_Subject_TextChanged(object sender, TextChangedEventArgs e)
        {

        }

        private void hSubject_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // A click pauses the marquee where it is, and another click resumes it in the same
            // direction.
            PlaySubject = !PlaySubject;
        }

        private void RibbonWindow_Closed(object sender, EventArgs e)
        {
            // The running timer would keep ticking against the closed window, so it is stopped
            // first.
            _timer.Stop();
            try { GC.Collect(); GC.WaitForPendingFinalizers(); } catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №569:   " + ex.Message); }
        }

        #region Help
        private void help_executed(object sender, ExecutedRoutedEventArgs e)
        {
            App.ShowHelp(GetType().ToString().Substring(GetType().ToString().IndexOf(".") + 1));
        }

        private void help_Click(object sender, RoutedEventArgs e)
        {
            help_executed(sender, null);
        }
        #endregion

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // DialogResult throws when the window was not opened with ShowDialog; the separate
            // Close call still closes the window in that case.
            try { DialogResult = false; } catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №570:   " + ex.Message); }
            try { Close(); } catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №571:   " + ex.Message); }
        }
    }
}
