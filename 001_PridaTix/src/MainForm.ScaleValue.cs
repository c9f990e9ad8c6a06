/*
 * Defines the window's ScaleValue dependency property, with a default of 1.0. Its setter applies
 * the value to ApplicationScaleTransform and shifts LayoutRoot up by 25 units times the scale.
 * Coercion turns NaN into 1 and raises anything below 0.1 to 0.1, through virtual hooks.
 */
using System.Windows;

namespace PridaTix
{
    public partial class MainForm
    {
        #region ScaleValue DependencyProperty

        public static readonly DependencyProperty ScaleValueProperty =
            DependencyProperty.Register("ScaleValue", typeof (double), typeof (MainForm),
                                        new UIPropertyMetadata(1.0, OnScaleValueChanged, OnCoerceScaleValue));

        /// <summary>
        /// The static callbacks forward to the instance overrides. For any object that is not a
        /// MainForm, the value passes through unchanged.
        /// </summary>
        private static object OnCoerceScaleValue(DependencyObject o, object value)
        {
            var mainWindow = o as MainForm;
            if (mainWindow != null)
                return mainWindow.OnCoerceScaleValue((double) value);
            return value;
        }

        private static void OnScaleValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            var mainWindow = o as MainForm;
            if (mainWindow != null)
                mainWindow.OnScaleValueChanged((double) e.OldValue, (double) e.NewValue);
        }

        protected virtual double OnCoerceScaleValue(double value)
        {
            if (double.IsNaN(value))
                return 1.0f;

            // For example, 0.05 becomes 0.1 and 1.5 stays 1.5.
            value = System.Math.Max(0.1, value);
            return value;
        }

        protected virtual void OnScaleValueChanged(double oldValue, double newValue)
        {
        }

        public double ScaleValue
        {
            get { return (double) GetValue(ScaleValueProperty); }
            set
            {
                try
                {
                    SetValue(ScaleValueProperty, value);
                    // Reading ScaleValue back here means the coerced value is what gets applied.
                    ApplicationScaleTransform.ScaleX = ScaleValue;
                    ApplicationScaleTransform.ScaleY = ScaleValue;
                    // At a scale of 1.5 the top margin is -37.5.
                    LayoutRoot.Margin = new Thickness(0, -25*ScaleValue, 0, 0);

                    if (transpForm != null)
                    {
                        // transpForm gets App.AppScale/100 rather than the value just set; an
                        // AppScale of 125 gives 1.25.
                        transpForm.ScaleValue = App.AppScale/100.0;
                    }
                }
                catch
                {
                }
            }
        }

        #endregion
    }
}
