/*
 * Runs a settings dialog for certificate revocation list updates and cryptographic checks, and
 * reports whether the user confirmed it through DialogResult. Each change of the three certificate
 * check boxes or the e-mail check box calls CheckCertNotify, which recomputes the shared CryptGood
 * flag and recolours a warning indicator. btnNext_Click reads that flag: weak settings need an
 * explicit confirmation, or the user can switch the recommended boxes on. The window is resized
 * from its XAML size by the application-wide scale factor through the ScaleValue property, capped
 * to the desktop size.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PridaTix
{
    public partial class CRLSetup : Window
    {
        /// <summary>
        /// Holds the result of the last CheckCertNotify run, so btnNext_Click can decide without
        /// rereading the check boxes.
        /// </summary>
        public bool CryptGood = true;

        private double OrgWidth = 550;
        private double OrgHeight = 487;

        public CRLSetup()
        {
            InitializeComponent();

            // The size loaded from XAML replaces the field defaults and is the base that
            // ScaleValue multiplies, so it must be read before ScaleValue is set.
            OrgWidth = Width;
            OrgHeight = Height;
            // App.AppScale is a percentage, so 125 becomes a factor of 1.25.
            ScaleValue = App.AppScale / 100d;
        }

        #region button Save and Exit
        private void btnNext_Click(object sender, RoutedEventArgs e)
        {
            // StrToInt results below 1 keep the dialog open with a warning, before any crypto
            // check runs.
            if (App.StrToInt(FTP_MinPeriod.Text) < 1)
            {
                App.WarningDialogue("Период обновления СОС должен быть больше нуля!");
                return;
            }

            if (CryptGood == false)
            {
                // Any answer other than 1 counts as declining the weak settings; the user then
                // either gets the recommended settings applied or stays in the dialog.
                if (App.ConfirmDialogue("Внимание! Предупреждение о настройках криптосистемы!",
                                      "Вы уверены? Такие настройки могут привести к нарушению конфиденциальности и фальсификации данных!", "Да", "Нет", "/graphics/dlgWarning.png") != 1)
                {
                    if (App.ConfirmDialogue("Внимание! Предупреждение о настройках криптосистемы!",
                                      "Установить рекомендованные настройки?"))
                    {
                        // These two boxes are the ones CheckCertNotify requires, and turning both
                        // on is what the recommended settings mean here.
                        try { CryptCheckEmail.IsChecked = true; } catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №363:   " + ex.Message); }
                        try { CheckCertV1.IsChecked = true; } catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №364:   " + ex.Message); }
                    }
                    else return;
                }
            }

            DialogResult = true;
        }

        private void btnPrev_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void RibbonWindow_Closed(object sender, EventArgs e)
        {
            try { GC.Collect(); GC.WaitForPendingFinalizers(); } catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №365:   " + ex.Message); }
        }
        #endregion

        #region Check Cert
        private void CheckCert_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                // The Checked event can fire while XAML is still being loaded and later fields are
                // unassigned, so the guard skips that case.
                if (CheckCertV1 != null)
                {
                    CheckCertNotify();
                    CheckCertV1.IsEnabled = true;
                    CheckCertV2.IsEnabled = true;
                    CheckCertV3.IsEnabled = true;
                }
            }
            catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №366:   " + ex.Message); }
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
            catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №367:   " + ex.Message); }
        }

        /// <summary>
        /// CryptGood is true only when both the e-mail check and certificate check V1 are ticked;
        /// the other two check boxes do not affect it.
        /// </summary>
        private void CheckCertNotify()
        {
            try
            {
                if (CryptCheckEmail != null &&CryptCheckEmail != null && CheckCertV1 != null)
                {
                    var bc = new BrushConverter();
                    CryptGood = (CryptCheckEmail.IsChecked == true && CheckCertV1.IsChecked == true);

                    if (CryptGood == true)
                    {
                        if (CheckCertWarnImage != null) CheckCertWarnImage.Source = new BitmapImage(new Uri("/graphics/SignalGreen32.png", UriKind.Relative));
                        if (CheckCertWarn != null) CheckCertWarn.Background = (Brush)bc.ConvertFrom("#FF0B7637");
                    }
                    else
                    {
                        if (CheckCertWarnImage != null) CheckCertWarnImage.Source = new BitmapImage(new Uri("/graphics/SignalRed32.png", UriKind.Relative));
                        if (CheckCertWarn != null) CheckCertWarn.Background = (Brush)bc.ConvertFrom("#FFB71653");
                    }
                }
            }
            catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №368:   " + ex.Message); }
        }

        private void CheckCertV(object sender, RoutedEventArgs e)
        {
            CheckCertNotify();
        }
        #endregion
      
        #region Help
        private void help_executed(object sender, ExecutedRoutedEventArgs e)
        {
            // The namespace prefix is cut off at the first dot, so "PridaTix.CRLSetup" opens the
            // help topic "CRLSetup".
            App.ShowHelp(GetType().ToString().Substring(GetType().ToString().IndexOf(".") + 1));
        }

        private void help_Click(object sender, RoutedEventArgs e)
        {
            help_executed(sender, null);
        }
        #endregion

        #region ScaleTransform
        /// <summary>
        /// The default is 1.0; every assigned value passes through OnCoerceScaleValue before it is
        /// stored.
        /// </summary>
        public static readonly DependencyProperty ScaleValueProperty = DependencyProperty.Register("ScaleValue", typeof(double), typeof(CRLSetup), new UIPropertyMetadata(1.0, OnScaleValueChanged, OnCoerceScaleValue));

        private static object OnCoerceScaleValue(DependencyObject o, object value)
        {
            var window = o as CRLSetup;
            return window != null ? window.OnCoerceScaleValue((double)value) : value;
        }

        private static void OnScaleValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            var window = o as CRLSetup;
            if (window != null)
                window.OnScaleValueChanged((double)e.OldValue, (double)e.NewValue);
        }

        protected virtual double OnCoerceScaleValue(double value)
        {
            // NaN falls back to no scaling, and anything below 0.1 is raised to 0.1.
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
                // A factor of exactly 1 returns at once, leaving the stored property, the
                // transform and the XAML size unchanged.
                if (value == 1) return;

                SetValue(ScaleValueProperty, value);
                ApplicationScaleTransform.ScaleX = value;
                ApplicationScaleTransform.ScaleY = value;

                // With OrgWidth 550 and a factor of 1.5 the width becomes 825, unless
                // App.deskWidth is smaller, in which case the desktop width is used.
                var xWidth = OrgWidth * value;
                var xHeight = OrgHeight * value;

                if (xWidth >= App.deskWidth) xWidth = App.deskWidth;
                if (xHeight >= App.deskHeight) xHeight = App.deskHeight;

                Width = xWidth;
                Height = xHeight;
            }
        }
        #endregion
    }
}
