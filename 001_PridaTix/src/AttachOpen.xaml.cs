/*
 * Shows a small modal dialog whose result is a string command in Tag plus DialogResult, chosen
 * either by a button click or by a key. The window's XAML size is taken as its base size, then
 * scaled by the application scale and clipped to the desktop. The InternalView check box mirrors
 * App.InternalView in both directions, but only while the box is visible. Closing the window
 * forces a garbage collection.
 */
using System;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Input;
using System.Windows.Controls;

namespace PridaTix
{
    public partial class dlgAttachOpen
    {
        public dlgAttachOpen()
        {
            InitializeComponent();

            // The check box is synced from App.InternalView only when it is shown, matching the
            // Checked/Unchecked handlers, which also write back only while it is visible.
            if (InternalView.Visibility == Visibility.Visible)
            {
                if (App.InternalView)
                {
                    InternalView.IsChecked = true;
                }
                else
                {
                    InternalView.IsChecked = false;
                }
            }

            // The XAML size replaces the 250×640 field defaults, and it must be read before
            // ScaleValue is assigned, because the setter multiplies these two fields.
            OrgWidth = this.Width;
            OrgHeight = this.Height;

            // A setting of 100 divides to 1, which the ScaleValue setter ignores, so the window
            // keeps its XAML size.
            ScaleValue = App.AppScale / 100;
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            Button b = (Button)sender;
            // The clicked button's Tag becomes the dialog's Tag, so each OK-style button in XAML
            // tells the caller which action was chosen.
            this.Tag = b.Tag.ToString();
            this.DialogResult = true;
        }

        private void RibbonWindow_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                base.OnKeyDown(e);

                switch (e.Key)
                {
                    case Key.Return:
                        this.Tag = "open";
                        this.DialogResult = true;
                        break;
                    case Key.Delete:
                        // Delete returns the "save" command only when the save button's caption,
                        // lower-cased, reads удалить; otherwise the key does nothing here.
                        if (btnSaveCaption.Text.ToLower() == "удалить")
                        {
                            this.Tag = "save";
                            this.DialogResult = true;
                        }
                        break;
                    case Key.Escape:
                        // Escape closes without setting DialogResult, so ShowDialog returns false
                        // and Tag keeps whatever it held.
                        this.Close();
                        break;
            }
            }
            catch { }
        }

        #region ManuelScale
        private double OrgWidth = 250.0;
        private double OrgHeight = 640.0;

        // Using a DependencyProperty as the backing store for ScaleValue.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty ScaleValueProperty = DependencyProperty.Register(
                "ScaleValue", typeof(double), typeof(dlgAttachOpen),
                new UIPropertyMetadata(1.0, OnScaleValueChanged, OnCoerceScaleValue));
        
        // Get the [DependencyObject], that is able to provide an event registered instance in the context
        private static Object OnCoerceScaleValue(DependencyObject o, Object value)
        {
            dlgAttachOpen dlgAttachOpen = o as dlgAttachOpen;
            if (dlgAttachOpen != null)
                return dlgAttachOpen.OnCoerceScaleValue((double)value);
            else
                return value;
        }

        // Listen on [ScaleValue] changes
        private static void OnScaleValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            dlgAttachOpen dlgAttachOpen = o as dlgAttachOpen;
            if (dlgAttachOpen != null)
                dlgAttachOpen.OnScaleValueChanged((double)e.OldValue, (double)e.NewValue);
        }

        // Event raised if [ScaleValue] needs a valid value (no values are passed)
        // If the circumstances are right, a new valid [value] is returned
        protected virtual double OnCoerceScaleValue(double value)
        {
            // A NaN scale falls back to 1, and any other value is raised to at least 0.1, so the
            // transform never collapses to zero or goes negative.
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
                // A scale of exactly 1 leaves the property, the transform and the window size
                // untouched. Resizing happens only in this setter, so setting ScaleValueProperty
                // through SetValue, a binding or an animation does not resize the window.
                if (value == 1) return;
                SetValue(ScaleValueProperty, value);
                ApplicationScaleTransform.ScaleX = value;
                ApplicationScaleTransform.ScaleY = value;
                // Example: a XAML size of 250×640 at scale 1.5 gives 375×960; on a desktop 900
                // high the height is clipped to 900.
                double newWidth = OrgWidth * value;
                double newHeight = OrgHeight * value;
                if (newWidth >= App.deskWidth) newWidth = App.deskWidth;
                if (newHeight >= App.deskHeight) newHeight = App.deskHeight;
                this.Width = newWidth;
                this.Height = newHeight;
            }
        }
        #endregion ManuelScale

        #region Closing

        private void RibbonWindow_Closed(object sender, EventArgs e)
        {
            try
            {
                // Forces a full collection and waits for finalizers each time this dialog closes.
                System.GC.Collect();
                System.GC.WaitForPendingFinalizers();
            }
            catch (Exception exc) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №431:   " + exc.Message); }
        }

        #region Avoiding User Interaction With Background Menus
        private void setFocuse()
        {
        }

        private void RibbonWindow_LostFocus(object sender, RoutedEventArgs e)
        {
            setFocuse();
        }
        private void RibbonWindow_Deactivated(object sender, EventArgs e)
        {
            setFocuse();
        }
        #endregion Avoiding User Interaction With Background Menus
        #endregion

        #region btn_Click

        // no
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Close runs in its own try, so it is still attempted if setting DialogResult
                // throws, which WPF does when the window was not opened with ShowDialog.
                this.DialogResult = false;
            }
            catch (Exception exc) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №435:   " + exc.Message); }
            try
            {
                this.Close();
            }
            catch (Exception exc) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №436:   " + exc.Message); }
        }

        #endregion btn_Click

        private void InternalView_Unchecked(object sender, RoutedEventArgs e)
        {
            // While the box is hidden, toggling it does not change the global App.InternalView
            // setting.
            if (InternalView.Visibility == Visibility.Visible)
                App.InternalView = false;
        }

        private void InternalView_Checked(object sender, RoutedEventArgs e)
        {
            if (InternalView.Visibility == Visibility.Visible)
                App.InternalView = true;
        }
    }
}
