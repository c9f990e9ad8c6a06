/*
 * Edits the address and name of an RSS news feed and checks the address before accepting it.
 * btnOk_Click fetches the feed title to test the address, asks for confirmation if it fails, and
 * fills an empty name from the title. The window is scaled by the application factor and its
 * height switches between a collapsed and an expanded size as the parameters expander is toggled.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace PridaTix
{
    /// <summary>
    /// Диалог свойств трансляции новостей
    /// </summary>
    public partial class dlgRss
    {
        //************************************
        #region DPI & WPF
        public static readonly DependencyProperty ScaleValueProperty = DependencyProperty.Register(
               "ScaleValue", typeof(double), typeof(dlgRss), new UIPropertyMetadata(1.0,
            new PropertyChangedCallback(OnScaleValueChanged),
            new CoerceValueCallback(OnCoerceScaleValue)));

        private static object OnCoerceScaleValue(DependencyObject o, object value)
        {
            dlgRss thisProject = o as dlgRss;
            if (thisProject != null)
                return thisProject.OnCoerceScaleValue((double)value);
            else return value;
        }
        private static void OnScaleValueChanged(DependencyObject o,
                DependencyPropertyChangedEventArgs e)
        {
            dlgRss thisProject = o as dlgRss;
            if (thisProject != null)
                thisProject.OnScaleValueChanged((double)e.OldValue,
                   (double)e.NewValue);
        }
        /// <summary>
        /// NaN coerces to 1.0 and values below 0.1 are raised to 0.1.
        /// </summary>
        protected virtual double OnCoerceScaleValue(double value)
        {
            if (double.IsNaN(value))
                return 1.0f;
            value = Math.Max(0.1, value);
            return value;
        }
        protected virtual void OnScaleValueChanged(double oldValue,
            double newValue)
        {
        }
        public double ScaleValue
        {
            get { return (double)GetValue(ScaleValueProperty); }
            set
            {
                // At 1.0 nothing is set, so the transform and XAML size stay as they are.
                if (value == 1.0) return;
                SetValue(ScaleValueProperty, value);
                ApplicationScaleTransform.ScaleX = value;
                ApplicationScaleTransform.ScaleY = value;
                double OrgWidth2 = OrgWidth * value;
                double OrgHeight2 = OrgHeight * value;
                if (OrgWidth2 >= App.deskWidth) OrgWidth2 = App.deskWidth;
                if (OrgHeight2 >= App.deskHeight) OrgHeight2 = App.deskHeight;
                this.Width = OrgWidth2;
                this.Height = OrgHeight2;
            }
        }
        #endregion //DPI & WPF
        //*************************
        double OrgWidth = 250;
        double OrgHeight = 640;
        /// <summary>
        /// A height of 230 times ScaleValue is set after scaling and overrides the scaled height; the
        /// expander handlers switch between 230 and 390, both times ScaleValue.
        /// </summary>
        public dlgRss()
        {
            InitializeComponent();
            OrgWidth = Width;
            OrgHeight = Height;
            ScaleValue = ((double)App.AppScale / 100.0);
            // With AppScale 150 this height becomes 345.
            this.Height = 230 * ScaleValue;

        }

        /// <summary>
        /// An empty address is refused at once; the window stays open and nothing is fetched.
        /// </summary>
        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            if (String.IsNullOrEmpty(RssAddress.Text))
            {
                App.WarningDialogue("Укажите адрес!");
                return;
            }

            App.Inform("Подключение к трансляции...");
            // A null title means the feed could not be read at this address.
            string rssTitle = App.GetRssTitle(RssAddress.Text);
            App.InformHide();
            if (rssTitle == null) 
            {
                App.WarningDialogue("Адрес RSS трансляции указан неверно или временно недоступен!");
                // Declining keeps the dialog open; accepting saves the unreachable address as
                // typed.
                if (!App.ConfirmDialogue("Подтверждение сохранения", "Вы уверены в том, что хотите сохранить RSS трансляцию с недоступным адресом?")) return;
            }
            // A name the user typed is kept; the fetched title fills it only when it is blank.
            if (String.IsNullOrEmpty(RssName.Text) && !string.IsNullOrEmpty(rssTitle)) RssName.Text = rssTitle;

            this.DialogResult = true;
           
        }
        //при нажатии ESC закрыть форму
        private void RibbonWindow_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                base.OnKeyDown(e);
                switch (e.Key)
                {
                   
                    // Enter acts like OK; btnOk_Click does not use its event argument, so null is
                    // passed.
                    case Key.Return: btnOk_Click(sender, null); break;
                    case Key.Escape: Close(); break;
                }
            }
            catch { }
        }
        

        
        #region Кнопки окна
        private void RibbonWindow_Closed(object sender, EventArgs e)
        {
            try
            {
                // Forces a collection and waits for finalizers once the dialog is closed.
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
            catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №470:   " + ex.Message); }
        }
        private void help_executed(object sender, ExecutedRoutedEventArgs e)
        {
            // The help topic is the type name after the first dot, so PridaTix.dlgRss gives
            // dlgRss.
            App.ShowHelp(GetType().ToString().Substring(GetType().ToString().IndexOf(".") + 1));
        }
        private void help_Click(object sender, RoutedEventArgs e)
        {
            help_executed(sender, null);
        }
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult throws when the window was not shown as a dialog, so it has its
            // own try and Close still runs.
            try { this.DialogResult = false; }
            catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №471:   " + ex.Message); }
            try { Close(); }
            catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №472:   " + ex.Message); }
        }
        #endregion
        
        private void exParams_Expanded(object sender, RoutedEventArgs e)
        {
            // With ScaleValue 1.5 the expanded height is 585, against 345 when collapsed.
            this.Height = 390 * ScaleValue;
        }

        private void exParams_Collapsed(object sender, RoutedEventArgs e)
        {
            this.Height = 230 * ScaleValue;
        }

     }
}
