/*
 * A settings dialog window that checks its input before closing with a true result, and scales its
 * own content and size from a slider. Moving the slider with the mouse only previews the new scale
 * on SampleScale, and the ScaleValue dependency property is set when the button is released;
 * keyboard or code changes apply at once. On the security tab, CheckCertNotify recomputes
 * SecureGood from two checkboxes and colours a warning panel. btnNext_Click reads SecureGood when
 * deciding whether to ask about security settings. Checking mMailTo shows or hides a notice by
 * comparing the box with the state read at startup.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace PridaTix
{
    /// <summary>
    /// Interaction logic for DioSetup.xaml
    /// </summary>
    public partial class DioSetup : Window
    {
        /// <summary>
        /// Starts true, so Next asks nothing about security until CheckCertNotify has found a
        /// required checkbox cleared.
        /// </summary>
        public bool SecureGood = true;
        /// <summary>
        /// The mMailTo notice can only appear while this is false; nothing shown here changes it.
        /// </summary>
        public bool intMailTo = true; // изначальное состояние программы почтовым клиентом
        public bool prvMailTo = App.isDioPostMailtoClient(); // текущее состояние программы почтовым клиентом
        public int AppScale = App.AppScale;
        /// <summary>
        /// Placeholder sizes; the constructor replaces both with the window's real size, which is
        /// the base for every later scaling.
        /// </summary>
        private double OrgWidth = 720;
        private double OrgHeight = 445;

        public DioSetup()
        {
            InitializeComponent();
            // сохраняем размеры окна
            OrgWidth = this.Width;
            OrgHeight = this.Height;
            // масштаб контролов
            AppScale = App.AppScale;
            // Setting the slider can raise mScale_ValueChanged, which may already set ScaleValue;
            // the assignment below then sets the same scale again.
            mScale.Value = AppScale;
            if (AppScale != 100)
            {
                // For example, AppScale 125 gives 1.25, so a 720-wide window becomes 900 wide
                // unless that exceeds App.deskWidth.
                ScaleValue = (AppScale / 100.0);
            }
        }

        private void btnPrev_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult to false closes the dialog as cancelled.
            DialogResult = false;
        }

        #region События окна
        private void RibbonWindow_Closed(object sender, EventArgs e)
        {
            try
            {
                // Обнуляем Mem
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
            catch (Exception ex)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №377:   " + ex.Message);
            }
        }
        #endregion
        #region Элементы меню и др

        private void Close_To_Tray_Checked(object sender, RoutedEventArgs e)
        {
        }

        private void MinimizeToTray_Unchecked(object sender, RoutedEventArgs e)
        {
        }

        private void help_executed(object sender, ExecutedRoutedEventArgs e)
        {
            // The help key is the full type name with everything up to the first dot removed, so
            // "PridaTix.DioSetup" becomes "DioSetup".
            App.ShowHelp(this.GetType().ToString().Substring(this.GetType().ToString().IndexOf(".") + 1));
        }
        private void help_Click(object sender, RoutedEventArgs e)
        {
            // The arguments are passed on but never read, so null is harmless here.
            help_executed(sender, null);
        }

        private void mMailTo_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                // For example, if startup state prvMailTo is true and the box is cleared, the
                // states differ and the notice shows; checking it again hides it.
                if (!intMailTo && (mMailTo.IsChecked == true) != prvMailTo)
                {
                    admMailTo.Visibility = Visibility.Visible;
                }
                else
                {
                    admMailTo.Visibility = Visibility.Collapsed;
                }
            }
            catch { }
        }
        #endregion
        #region Масштаб окна и элементов интерфейса

        /// <summary>
        /// The static callback forwards to the instance's virtual coercion; other object types get
        /// the value back unchanged.
        /// </summary>
        private static object OnCoerceScaleValue(DependencyObject o, object value)
        {
            DioSetup zoomableCanvas = o as DioSetup;
            if (null != zoomableCanvas)
                return zoomableCanvas.OnCoerceScaleValue((double)value);
            else
                return value;
        }

        private static void OnScaleValueChanged(DependencyObject o,
            DependencyPropertyChangedEventArgs e)
        {
            DioSetup zoomableCanvas = o as DioSetup;
            if (null != zoomableCanvas)
                zoomableCanvas.OnScaleValueChanged((double)e.OldValue,
                    (double)e.NewValue);
        }

        /// <summary>
        /// NaN becomes 1.0, and any value below 0.1 is raised to 0.1; for example, 0.05 becomes
        /// 0.1.
        /// </summary>
        protected virtual double OnCoerceScaleValue(double value)
        {
            if (double.IsNaN(value))
                return 1.0f;

            value = Math.Max(0.1, value);
            return value;
        }

        /// <summary>
        /// An empty hook that derived windows may override.
        /// </summary>
        protected virtual void OnScaleValueChanged(double oldValue, double newValue)
        {
        }

        /// <summary>
        /// Registered with a default of 1.0, which means no scaling.
        /// </summary>
        public static readonly DependencyProperty ScaleValueProperty = DependencyProperty.Register("ScaleValue", typeof(double), typeof(DioSetup),
            new UIPropertyMetadata(1.0, new PropertyChangedCallback(OnScaleValueChanged), new CoerceValueCallback(OnCoerceScaleValue)));

        public double ScaleValue
        {
            get
            {
                return (double)GetValue(ScaleValueProperty);
            }
            set
            {
                // Clears any drag preview first, so the preview and the new real scale are not
                // stacked on each other.
                if (SampleScale != null)
                {
                    SampleScale.ScaleX = 1;
                    SampleScale.ScaleY = 1;
                }
                SetValue(ScaleValueProperty, value);
                ApplicationScaleTransform.ScaleX = value;
                ApplicationScaleTransform.ScaleY = value;
                // The window keeps its starting proportions, and each dimension is capped at the
                // desktop size.
                double wnWidth = OrgWidth * value;
                double wnHeight = OrgHeight * value;
                if (wnWidth >= App.deskWidth) wnWidth = App.deskWidth;
                if (wnHeight >= App.deskHeight) wnHeight = App.deskHeight;
                this.Width = wnWidth;
                this.Height = wnHeight;
                // The label shows the AppScale field, not the value just set, so callers update
                // AppScale first.
                tScale.Text = "Масштаб: " + AppScale.ToString() + "%";
            }
        }

        /// <summary>
        /// Set by the slider's preview mouse-down and cleared on mouse-up; while true, slider
        /// changes only preview.
        /// </summary>
        bool isMouseDown = false;
        private void mScale_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            AppScale = (int)mScale.Value;
            // Snaps values near 100 to exactly 100, so 97 becomes 100 and 94 stays 94.
            if (AppScale >= 95 && AppScale <= 105) AppScale = 100;
            tScale.Text = "Масштаб: " + AppScale.ToString() + "%";
            double scl = AppScale / 100.0;
            if (isMouseDown && SampleScale != null)
            {
                // The preview is relative to the current real scale; with ScaleValue 1.25 and the
                // slider at 150, SampleScale becomes 1.2.
                double mltpl = scl / ScaleValue;

                SampleScale.ScaleX = mltpl;
                SampleScale.ScaleY = mltpl;
            }
            // Convert.ToInt32 rounds, so 1.25 compares as 125 and no redundant rescale happens.
            if (!isMouseDown && (Convert.ToInt32(ScaleValue * 100) != AppScale))
            {
                ScaleValue = scl;
            }
        }

        private void mScale_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            isMouseDown = true;
        }

        private void mScale_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Pushing the snapped value back while isMouseDown is still true only refreshes the
            // preview; the real scale is applied just below.
            mScale.Value = AppScale;
            isMouseDown = false;
            if (Convert.ToInt32(ScaleValue * 100) != AppScale)
            {
                double scl = AppScale / 100.0;
                ScaleValue = scl;
            }
        }
        #endregion

        #region Основные состояния кнопок

        private void btnNext_Click(object sender, RoutedEventArgs e)
        {
            if (Online_Period.Text.Length == 0)
            {
                App.WarningDialogue("Не задан 'Период автодоставки'");
                return;
            }
            // Any negative result blocks closing, and the dialog stays open.
            if (App.StrToDbl(Online_Period.Text, -85621) < 0)
            {
                App.WarningDialogue("Проверьте правильность ввода\r\n'Периода автодоставки'!");
                return;
            }
            if (AllowScripts.IsChecked == true)
                if (!App.ConfirmDialogue("Внимание!", "Включение активных скриптов предоставляет угрозу информационной безопасности! Продолжить?"))
                {
                    return;
                }
            // Runs only when security setup is not locked, the security tab (index 4) is selected,
            // and SecureGood is false.
            if (!App.LockSecureSetup && !SecureGood && TabProperties.SelectedIndex == 4)
            {
                string strEventTitle = "Внимание! Безопасность под угрозой.";
                // Any answer except 1 leads to the second question; yes sets the recommended boxes
                // and the dialog closes, no returns and keeps it open.
                if (App.ConfirmDialogue(strEventTitle, "Вы действительно хотите использовать установленные параметры безопасности?", "Да", "Нет", "/graphics/dlgWarning.png") != 1)
                    if (App.ConfirmDialogue(strEventTitle, "Установить рекомендованные параметры безопасности?"))
                    {
                        try
                        {
                            // Checking the box fires its Checked handler, which recomputes
                            // SecureGood.
                            CryptCheckEmail.IsChecked = true;
                        }
                        catch (Exception ex)
                        {
                            if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №363:   " + ex.Message);
                        }
                        try
                        {
                            CheckCertV1.IsChecked = true;
                        }
                        catch (Exception ex)
                        {
                            if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №364:   " + ex.Message);
                        }
                    }
                    else
                    {
                        return;
                    }
            }
            DialogResult = true;

        }

        #endregion

        #region Вкладка Secure

        private void CheckCert_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                // Checked can fire during InitializeComponent before later controls exist, so the
                // handler waits until CheckCertV1 is created.
                if (CheckCertV1 != null)
                {
                    CheckCertNotify();
                    CheckCertV1.IsEnabled = true;
                    CheckCertV2.IsEnabled = true;
                    CheckCertV3.IsEnabled = true;
                }
            }
            catch (Exception ex)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №366:   " + ex.Message);
            }
        }
        private void CheckCert_Unchecked(object sender, RoutedEventArgs e)
        {
            try
            {
                CheckCertNotify();
                CheckCertV1.IsEnabled = false;
                CheckCertV2.IsEnabled = false;
                CheckCertV3.IsEnabled = false;
            }
            catch (Exception ex)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №367:   " + ex.Message);
            }
        }
        private void CheckCertNotify()
        {
            try
            {
                if (CryptCheckEmail != null && CryptCheckEmail != null && CheckCertV1 != null)
                {
                    BrushConverter bc = new BrushConverter();
                    // Security is good only when both CryptCheckEmail and CheckCertV1 are checked;
                    // either one cleared turns the panel red.
                    SecureGood = (CryptCheckEmail.IsChecked == true && CheckCertV1.IsChecked == true);
                    if (SecureGood)
                    {
                        if (CheckCertWarnImage != null)
                            CheckCertWarnImage.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/graphics/SignalGreen32.png", UriKind.Relative));
                        if (CheckCertWarn != null)
                            CheckCertWarn.Background = (Brush)bc.ConvertFrom("#FF0B7637");
                    }
                    else
                    {
                        if (CheckCertWarnImage != null)
                            CheckCertWarnImage.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/graphics/SignalRed32.png", UriKind.Relative));
                        if (CheckCertWarn != null)
                            CheckCertWarn.Background = (Brush)bc.ConvertFrom("#FFB71653");
                    }
                }
            }
            catch (Exception ex)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №368:   " + ex.Message);
            }
        }

        /// <summary>
        /// A shared handler for the certificate option checkboxes; each change refreshes the
        /// indicator and SecureGood.
        /// </summary>
        private void CheckCertV(object sender, RoutedEventArgs e)
        {
            CheckCertNotify();
        }
        #endregion




    }
}
