/*
 * Backs a WPF settings dialog for one mailbox. It fills the connection-type and serial-port lists,
 * shows or hides panels for the chosen connection type, extended mode, SMTP authentication and the
 * crypto options, and checks the sender address before it closes with a positive result. Choosing
 * an entry in resType drives most of the flow: it switches panels, fills default servers, ports
 * and retry values through AutoAdjustResource once isLoaded is set, and selects the matching tab.
 * The fields isLoaded, isLoaded2, SMTPAuthPanelVisibility and orgMailboxName carry state between
 * handlers, and the crypto handlers call into App.mainform only while isLoaded2 is true.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Controls.Primitives;
using System.IO;
using DP_WPF.Controls;

namespace PridaTix
{
    public partial class MailboxForm : Window
    {
        #region Var
        /// <summary>
        /// Set to true by RibbonWindow_Loaded. Until then resType_SelectionChanged skips
        /// AutoAdjustResource, so a selection made while the window is being built does not
        /// overwrite server, port or retry fields.
        /// </summary>
        public bool isLoaded = false;
        /// <summary>
        /// Gates the crypto work: while false, mCrypt_Checked and mCrypt_Unchecked only change the
        /// look of mCryptBar and make no calls into App.mainform.
        /// </summary>
        public bool isLoaded2 = false;
        /// <summary>
        /// Certificate id set by SetupCertificate, either from the crypto provider or from its
        /// CertName argument; a non-empty value is what makes SetupCertificate report success.
        /// </summary>
        public string ContactCert = "";

        /// <summary>
        /// Recomputed on every change of OBSH_FromEmail. It starts true, so a dialog whose address
        /// is never edited can still close through OK.
        /// </summary>
        public bool FromEmailIsOk = true;
        /// <summary>
        /// The mailbox name the dialog works on. When empty, the crypto handlers fill it from
        /// OBSH_FromEmail. The address checks treat an existing mailbox folder as a conflict only
        /// when this value is non-empty and differs from the typed address.
        /// </summary>
        public string orgMailboxName = "";

        /// <summary>
        /// Mirrors the SMTPAuth checkbox, so ExtendedVisibility shows SMTPAuthPanel only when
        /// authentication is on and the extended panels are shown.
        /// </summary>
        private bool SMTPAuthPanelVisibility = false;

        /// <summary>
        /// Base size that ScaleValue multiplies; the constructor replaces these defaults with the
        /// Width and Height loaded from XAML.
        /// </summary>
        private double OrgWidth = 250.0;
        private double OrgHeight = 640.0;
        #endregion
        public MailboxForm()
        {
            this.InitializeComponent();
            // Captured before the starting scale is applied, so scaling multiplies the designed
            // size and not an already scaled one. For example, App.AppScale 125 gives a scale of
            // 1.25.
            this.OrgWidth = this.Width;
            this.OrgHeight = this.Height;
            // Установить стартовый масштаб
            ScaleValue = App.AppScale / 100d;

            #region Блокировка компоновки панели сообщений
            // LockTranspView hides tTransp and sTransp and stops input on dTransp, while
            // LockTranspChange only stops input on dTransp and leaves it visible.
            if (App.LockTranspView)
            {
                this.tTransp.Visibility = System.Windows.Visibility.Collapsed;
                this.sTransp.Visibility = System.Windows.Visibility.Collapsed;
                this.dTransp.IsHitTestVisible = false;
            }
            if (App.LockTranspChange)
            {
                this.dTransp.IsHitTestVisible = false;
            }
            #endregion
            #region Блокировка криптосистемы
            // The same pattern applies to the crypto system: LockMBCrypt hides tCrypt and sCrypt
            // and blocks dCrypt.
            if (App.LockMBCrypt)
            {
                this.tCrypt.Visibility = System.Windows.Visibility.Collapsed;
                this.sCrypt.Visibility = System.Windows.Visibility.Collapsed;
                this.dCrypt.IsHitTestVisible = false;
            }
            // Encryption and signing options stay visible but disabled when their locks are set.
            if (App.LockMailCrypt)
            {
                this.mEncrypt.IsEnabled = false;
                this.mEncryptDefault.IsEnabled = false;
            }
            if (App.LockMailSign)
            {
                this.mSign.IsEnabled = false;
                this.mSignDefault.IsEnabled = false;
            }
            #endregion

            // Authentication starts with the master box and all four mechanisms unchecked, and
            // SMTPAuthPanelVisibility starts false to match.
            SMTPAuth.IsChecked = false;
            AuthPlain.IsChecked = false;
            AuthLogin.IsChecked = false;
            AuthCramMD5.IsChecked = false;
            AuthDigestMD5.IsChecked = false;

            try
            {
                // Fills resType with its four fixed entries. Each setup step is wrapped
                // separately, so a failure in one still lets the dialog open.
                this.UpdateResources();
            }
            catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №590:   " + ex.Message); }

            try
            {
                this.HardwareSettings();
            }
            catch { ;}

            try
            {
                // The extended panels start collapsed. extMode later re-shows them through its
                // Checked handler.
                this.ExtendedVisibility(System.Windows.Visibility.Collapsed);
            }
            catch { ;}

            try
            {
                // On a desktop with either side at 700 pixels or less, a normal-state window is
                // maximized. RibbonWindow_Loaded repeats the same check.
                if (this.WindowState == System.Windows.WindowState.Normal)
                {
                    if (App.deskHeight <= 700 || App.deskWidth <= 700)
                    {
                        this.ShowActivated = true;
                        this.WindowState = System.Windows.WindowState.Maximized;
                    }
                }
            }
            catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №591:   " + ex.Message); }

            // The tooltip lists the accepted input forms for the receive date, using today's date
            // as formatted by App.DateToStr as its first example.
            this.ReciveDateTime.ToolTip = "Синтаксис:\r\n" +
                App.DateToStr(DateTime.Today) + "  (начиная с даты)\r\n" +
                "День  (за прошедший день)\r\n" +
                "Неделя  (за прошедшие 7 дней)\r\n" +
                "Месяц  (за прошедший месяц)\r\n" +
                "Год  (за прошедший год)";
        }

        #region ScaleTransform

        /// <summary>
        /// Dependency property with a default of 1.0. Every stored value passes through
        /// OnCoerceScaleValue.
        /// </summary>
        public static readonly DependencyProperty ScaleValueProperty = DependencyProperty.Register("ScaleValue", typeof(double), typeof(MailboxForm), new UIPropertyMetadata(1.0, new PropertyChangedCallback(OnScaleValueChanged), new CoerceValueCallback(OnCoerceScaleValue)));
        /// <summary>
        /// The static callbacks forward to the instance methods only when the object is a
        /// MailboxForm; otherwise the value passes through unchanged.
        /// </summary>
        private static object OnCoerceScaleValue(DependencyObject o, object value) { MailboxForm thisapp = o as MailboxForm; if (thisapp != null) return thisapp.OnCoerceScaleValue((double)value); else return value; }
        private static void OnScaleValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e) { MailboxForm thisapp = o as MailboxForm; if (thisapp != null) thisapp.OnScaleValueChanged((double)e.OldValue, (double)e.NewValue); }
        protected virtual double OnCoerceScaleValue(double value)
        {
            // NaN becomes 1.0, and anything below 0.1 is raised to 0.1, so a stored 0.05 reads
            // back as 0.1.
            if (double.IsNaN(value)) return 1.0f;
            value = Math.Max(0.1, value);
            return value;
        }
        /// <summary>
        /// Does nothing here; being virtual, it can be overridden to react to scale changes.
        /// </summary>
        protected virtual void OnScaleValueChanged(double oldValue, double newValue) { }
        public double ScaleValue
        {
            get
            {
                return (double)GetValue(ScaleValueProperty);
            }
            set
            {
                // A value of exactly 1.0 is ignored, leaving the property, the transform and the
                // window size as they were, so the default scale keeps the XAML size.
                if (value == 1.0)
                {
                    return;
                }

                // The transform gets the value as passed, while the stored property holds the
                // coerced value.
                this.SetValue(ScaleValueProperty, value);
                this.ApplicationScaleTransform.ScaleX = value;
                this.ApplicationScaleTransform.ScaleY = value;

                // Window size is the base size times the scale, clamped to the desktop. For
                // example, OrgWidth 800 at 1.5 gives 1200, and with deskWidth 1024 the width
                // becomes 1024.
                double newWidth = OrgWidth * value;
                double newHeight = OrgHeight * value;
                if (newWidth >= App.deskWidth) { newWidth = (double)App.deskWidth; }
                if (newHeight >= App.deskHeight) { newHeight = (double)App.deskHeight; }

                this.Width = newWidth;
                this.Height = newHeight;
            }
        }
        #endregion

        #region HardwareSettings
        /// <summary>
        /// HardwareSettings()
        /// </summary>
        public void HardwareSettings()
        {
            // Rebuilds the port list from scratch on each call, so repeated calls do not duplicate
            // entries.
            Modem_Port.Items.Clear();

            int findExist = 0;
            int findIndex = 0;

            // GetPortNames returns the serial port names the system reports. When it returns none,
            // the list stays empty and no selection is made.
            string[] ports_list = System.IO.Ports.SerialPort.GetPortNames();
            if (ports_list.Count() > 0)
            {
                foreach (string port in ports_list)
                {
                    findExist++;

                    RibbonComboBoxItem commitem = new RibbonComboBoxItem();
                    commitem.Content = port;
                    Uri portUri = new Uri(@"/graphics/port16.gif", UriKind.Relative);
                    BitmapImage portImg = new BitmapImage(portUri);
                    commitem.Image = portImg;

                    this.Modem_Port.Items.Add(commitem);
                }
            }

            // Selects the first port whenever at least one was found, because findIndex stays 0.
            if (findIndex >= 0 && this.Modem_Port.Items.Count > 0)
            {
                // Modem_Port
                this.Modem_Port.SelectedIndex = findIndex;
            }
        }
        #endregion

        #region UpdateResources
        /// <summary>
        /// The list position (0 to 3) of each entry is what resType_SelectionChanged and
        /// TabResources use. Tag holds the id that AutoAdjustResource and ExtendedVisibility
        /// compare ("5", "0", "1", "4"), and Uid holds the 1-based position.
        /// </summary>
        public void UpdateResources()
        {
            this.resType.Items.Clear();
            int resNum;
            for (resNum = 1; resNum <= 4; resNum++)
            {
                RibbonComboBoxItem commitem = new RibbonComboBoxItem();
                switch (resNum)
                {
                    case 1: commitem.Content = "SMTP/POP3"; commitem.Tag = "5"; break;
                    case 2: commitem.Content = "Modem"; commitem.Tag = "0"; break;
                    case 3: commitem.Content = "0-Modem"; commitem.Tag = "1"; break;
                    case 4: commitem.Content = "TCP"; commitem.Tag = "4"; break;
                }
                commitem.Uid = resNum.ToString();

                Uri resUri = new Uri(@"/graphics/connection16.gif", UriKind.Relative);
                BitmapImage resImg = new BitmapImage(resUri);
                commitem.Image = resImg;

                this.resType.Items.Add(commitem);
            }
        }
        #endregion

        #region TreeProperties_Selected
        /// <summary>
        /// Each tree item's Tag holds a tab index. An empty tag or an index outside TabProperties
        /// leaves the current tab selected.
        /// </summary>
        private void TreeProperties_Selected(object sender, Telerik.Windows.RadRoutedEventArgs e)
        {
            // TreeProperties
            if (this.TreeProperties == null || this.TreeProperties.SelectedItem == null) return;
            string idx = ((Telerik.Windows.Controls.RadTreeViewItem)this.TreeProperties.SelectedItem).Tag.ToString();
            if (idx.Length > 0)
            {
                int idx2 = int.Parse(idx);
                if (idx2 >= 0 && idx2 <= this.TabProperties.Items.Count - 1)
                {
                    this.TabProperties.SelectedIndex = idx2;
                }
            }
        }
        #endregion

        private void TreeProperties_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ;
        }

        private void resType_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            ;
        }

        private void RibbonWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // From now on, changing resType also refills defaults through AutoAdjustResource.
            this.isLoaded = true;

            try
            {
                if (this.WindowState == System.Windows.WindowState.Normal)
                {
                    if (App.deskHeight <= 700 || App.deskWidth <= 700)
                    {
                        this.ShowActivated = true;
                        this.WindowState = System.Windows.WindowState.Maximized;
                    }
                }
            }
            catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №592:   " + ex.Message); }
        }

        private void resType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.resType == null) return;
            int selidx = this.resType.SelectedIndex;

            #region Режим внешнего обновления ящика
            try
            {
                // Index 0 (SMTP/POP3) shows CopyOnServer, clears and hides extMode, and collapses
                // the extended panels. Every other type hides CopyOnServer and offers extMode
                // instead.
                if (selidx == 0)
                {
                    // SMTP/POP3
                    this.CopyOnServer.Visibility = System.Windows.Visibility.Visible;
                    this.extMode.IsChecked = false;
                    this.ExtendedVisibility(System.Windows.Visibility.Collapsed);
                    this.extMode.Visibility = System.Windows.Visibility.Collapsed;
                }
                else
                {
                    this.CopyOnServer.Visibility = System.Windows.Visibility.Collapsed;
                    this.extMode.Visibility = System.Windows.Visibility.Visible;
                }
                // The test button follows CopyOnServer, so it appears only for SMTP/POP3, matching
                // the index check in bTest_Click.
                this.bTest.Visibility = this.CopyOnServer.Visibility;
            }
            catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №593:   " + ex.Message); }
            #endregion

            #region AutoAdjustResource
            try
            {
                // The range check uses the original index against the tab count, before 0-Modem is
                // remapped.
                if (this.TabResources != null && selidx >= 0 && selidx <= this.TabResources.Items.Count - 1)
                {
                    // 0-Modem reuses the Modem tab with the phone panel hidden. Choosing it turns
                    // index 2 into 1, so AutoAdjustResource runs its Modem branch with tag "1" and
                    // TabResources shows tab 1.
                    if (selidx == 2)
                    {
                        // 0-Modem
                        selidx = 1;
                        this.PanelModemPhone.Visibility = System.Windows.Visibility.Collapsed;
                    }
                    else if (selidx == 1)
                    {
                        // Modem
                        this.PanelModemPhone.Visibility = System.Windows.Visibility.Visible;
                    }

                    // The tag is read from the selected item, not derived from the remapped index,
                    // so 0-Modem keeps its own id "1".
                    string ResID = ((RibbonComboBoxItem)this.resType.SelectedItem).Tag.ToString();

                    if (isLoaded) AutoAdjustResource(selidx, ResID);

                    this.TabResources.SelectedIndex = selidx;
                }
            }
            catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №594:   " + ex.Message); }
            #endregion
        }

        /// <summary>
        /// Refills connection defaults for the tab index resNum and the type id ResID. Retry fields
        /// and fixed ports are always overwritten, while server names and addresses are only filled
        /// when empty.
        /// </summary>
        public void AutoAdjustResource(int resNum, string ResID)
        {
            string str = "";
            // Retry time is "3" for TCP ("4") and SMTP/POP3 ("5") and "10" otherwise. Retry count
            // is "0" for 0-Modem ("1") and "3" otherwise, so Modem ("0") gets 10 and 3.
            string defTryTime = "10";
            if (ResID == "4" || ResID == "5") defTryTime = "3";

            string defTryCount = "3";
            if (ResID == "1") defTryCount = "0";
            this.cmmTryTime.Text = defTryTime;
            this.cmmTryCount.Text = defTryCount;

            switch (resNum)
            {
                case 0:
                    // An empty SMTP server is taken from TCP_Address, or else from the POP server
                    // lowercased with every "pop" replaced by "smtp"; for example "Pop.Mail.Org"
                    // gives "smtp.mail.org".
                    if (this.SMTPServer.Text.Length == 0)
                    {
                        str = "";
                        if (this.TCP_Address.Text.Length > 0) str = this.TCP_Address.Text;
                        else if (this.POPServer.Text.Length > 0) str = this.POPServer.Text.ToLower().Replace("pop", "smtp");
                        this.SMTPServer.Text = str;
                    }
                    // Runs after the SMTP fill, so an empty POP server is usually derived from the
                    // SMTP name just set, with "smtp" replaced by "pop".
                    if (this.POPServer.Text.Length == 0)
                    {
                        str = "";
                        if (this.SMTPServer.Text.Length > 0) str = this.SMTPServer.Text.ToLower().Replace("smtp", "pop");
                        else if (this.TCP_Address.Text.Length > 0) str = this.TCP_Address.Text;
                        this.POPServer.Text = str;
                    }
                    // Standard SMTP and POP3 ports, reset on every call.
                    this.SMTPPort.Text = "25";
                    this.POPPort.Text = "110";
                    break;
                case 1:
                    // When nothing is selected, the Modem branch picks the last port and the last
                    // Modem_Skor entry, but the first Modem_Nabor entry.
                    if (this.Modem_Port.SelectedIndex < 0 && this.Modem_Port.Items.Count > 0)
                    {
                        this.Modem_Port.SelectedIndex = this.Modem_Port.Items.Count - 1;
                    }
                    if (this.Modem_Skor.SelectedIndex < 0 && this.Modem_Skor.Items.Count > 0)
                    {
                        this.Modem_Skor.SelectedIndex = this.Modem_Skor.Items.Count - 1;
                    }
                    if (this.Modem_Nabor.SelectedIndex < 0 && this.Modem_Nabor.Items.Count > 0)
                    {
                        this.Modem_Nabor.SelectedIndex = 0;
                    }
                    break;
                case 2:
                    // Same as the Modem branch but without Modem_Nabor. resType_SelectionChanged
                    // never passes 2 here, because it maps 0-Modem to 1.
                    if (this.Modem_Port.SelectedIndex < 0 && this.Modem_Port.Items.Count > 0)
                    {
                        this.Modem_Port.SelectedIndex = this.Modem_Port.Items.Count - 1;
                    }
                    if (this.Modem_Skor.SelectedIndex < 0 && this.Modem_Skor.Items.Count > 0)
                    {
                        this.Modem_Skor.SelectedIndex = this.Modem_Skor.Items.Count - 1;
                    }
                    break;
                case 3:
                    // An empty TCP address is derived from the SMTP server with "smtp." removed,
                    // for example "smtp.mail.org" gives "mail.org", or else from the POP server
                    // with "pop." removed.
                    if (this.TCP_Address.Text.Length == 0)
                    {
                        str = "";
                        if (this.SMTPServer.Text.Length > 0) str = this.SMTPServer.Text.ToLower().Replace("smtp.", "");
                        else if (this.POPServer.Text.Length > 0) str = this.POPServer.Text.ToLower().Replace("pop.", "");
                        this.TCP_Address.Text = str;
                    }
                    this.TCP_Port.Text = "23";
                    break;
            }
            // Re-applied because the type id may have changed, and that decides whether extRas can
            // be shown.
            this.UpdateExtendedVisibility();
        }

        private void extMode_Checked(object sender, RoutedEventArgs e)
        {
            this.ExtendedVisibility(System.Windows.Visibility.Visible);
        }

        private void extMode_Unchecked(object sender, RoutedEventArgs e)
        {
            this.ExtendedVisibility(System.Windows.Visibility.Collapsed);
        }

        public void UpdateExtendedVisibility()
        {
            // A null IsChecked on extMode counts as unchecked.
            if (this.extMode == null) return;

            // extMode.IsChecked
            if ((this.extMode.IsChecked ?? false) == true) this.ExtendedVisibility(System.Windows.Visibility.Visible);
            else this.ExtendedVisibility(System.Windows.Visibility.Collapsed);
        }

        /// <summary>
        /// The null guard covers the handler running before rasBreak is assigned. rasBreak accepts
        /// input and is fully opaque only while rasIs is checked.
        /// </summary>
        private void rasIs_Checked(object sender, RoutedEventArgs e)
        {
            if (this.rasBreak == null) return;

            // rasIs_
            this.rasBreak.IsHitTestVisible = true;
            this.rasBreak.Opacity = 1.0f;
        }

        private void rasIs_Unchecked(object sender, RoutedEventArgs e)
        {
            if (this.rasBreak == null) return;

            // rasIs_
            this.rasBreak.IsHitTestVisible = false;
            this.rasBreak.Opacity = 0.5f;
        }

        /// <summary>
        /// extModem and extCommon always follow vis. SMTPAuthPanel follows vis only while SMTP
        /// authentication is on. extRas is shown only for TCP and SMTP/POP3 ids, and for any other
        /// type rasIs is also unchecked.
        /// </summary>
        public void ExtendedVisibility(System.Windows.Visibility vis = System.Windows.Visibility.Collapsed)
        {
            if (this.extModem == null) return;

            string ResID = "";
            try
            {
                // If the tag cannot be read, ResID stays empty, so extRas is hidden whenever vis
                // is Visible.
                if (this.resType != null && this.resType.SelectedItem != null && ((RibbonComboBoxItem)this.resType.SelectedItem).Tag != null)
                {
                    ResID = ((RibbonComboBoxItem)this.resType.SelectedItem).Tag.ToString();
                }
            }
            catch { ;}

            // extModem
            this.extModem.Visibility = vis;

            // extCommon
            this.extCommon.Visibility = vis;

            if (this.SMTPAuthPanelVisibility) this.SMTPAuthPanel.Visibility = vis;
            else this.SMTPAuthPanel.Visibility = System.Windows.Visibility.Collapsed;

            // extRas
            if (vis == System.Windows.Visibility.Visible)
            {
                if (ResID == "4" || ResID == "5")
                {
                    this.extRas.Visibility = vis;
                }
                else
                {
                    // Unchecking rasIs runs rasIs_Unchecked, which dims rasBreak and blocks input
                    // to it.
                    this.rasIs.IsChecked = false;
                    this.extRas.Visibility = System.Windows.Visibility.Collapsed;
                }
            }
            else
            {
                this.extRas.Visibility = vis;
            }
        }

        private void MailCopyServer_Checked(object sender, RoutedEventArgs e)
        {
            // MailCopyServer_Panel
            if (this.MailCopyServer_Panel == null) return;

            try
            {
                // The copy-on-server settings panel is visible exactly while its checkbox is
                // checked.
                this.MailCopyServer_Panel.Visibility = System.Windows.Visibility.Visible;
            }
            catch { ;}
        }

        private void MailCopyServer_Unchecked(object sender, RoutedEventArgs e)
        {
            // MailCopyServer_Panel
            if (this.MailCopyServer_Panel == null) return;

            try
            {
                this.MailCopyServer_Panel.Visibility = System.Windows.Visibility.Collapsed;
            }
            catch { ;}
        }

        private void MailCopyServer_Panel_Days_TextChanged(object sender, TextChangedEventArgs e)
        {
            // MailCopyServer_Panel_Days_Caption;
            // MailCopyServer_Panel_Days
            try
            {
                if (this.MailCopyServer_Panel_Days_Caption == null || this.MailCopyServer_Panel_Days == null) return;

                // The caption text comes from App.MakeDaysCaption and is assigned only when it
                // differs, so an unchanged text triggers no update.
                string s = App.MakeDaysCaption(this.MailCopyServer_Panel_Days.Text);
                if (this.MailCopyServer_Panel_Days_Caption.Text != s) this.MailCopyServer_Panel_Days_Caption.Text = s;
            }
            catch { ;}
        }

        private void mCrypt_Checked(object sender, RoutedEventArgs e)
        {
            // mCryptBar
            if (this.mCryptBar == null) return;
            // The bar is enabled and opaque whenever mCrypt is checked, even before isLoaded2 lets
            // the crypto setup run.
            this.mCryptBar.IsEnabled = true;
            this.mCryptBar.Opacity = 1.0f;

            // mCrypt
            if (!this.isLoaded2) return;
            this.mCrypt_Checked();
        }

        private void mCrypt_Checked()
        {
            // mEncrypt
            if (this.mEncrypt == null) return;

            if (!this.isLoaded2) return;

            // Records whether crypto was off or not yet initialized before this call. Only in that
            // case are the encrypt and sign defaults ticked below.
            bool NewCID = (!App.mainform.CryptoEnabled || !App.mainform.CryptoInited);

            // Инициировать соединение
            App.mainform.CryptoEnabled = true;
            // The name is filled from the typed address once and is kept for later calls.
            if (this.orgMailboxName.Length == 0) this.orgMailboxName = this.OBSH_FromEmail.Text;
            App.mainform.InitCrypt(this.orgMailboxName, false, true);

            // Сертификат
            if (App.mainform.CryptoInited) this.ChangeCertificate();

            // Уст. галки на емайл по умолчанию
            if (NewCID)
            {
                // Only boxes left visible by SetupCertificate are ticked. A key whose KeyUse is
                // "sign" therefore gets signing ticked but not encryption.
                if (this.mEncrypt.Visibility == System.Windows.Visibility.Visible)
                {
                    this.mEncrypt.IsChecked = true;  // Шифр
                    this.mEncryptDefault.IsChecked = false;
                }
                if (this.mSign.Visibility == System.Windows.Visibility.Visible)
                {
                    this.mSign.IsChecked = true;  // ЭЦП
                    this.mSignDefault.IsChecked = false;
                }
            }
        }

        private void mCrypt_Unchecked(object sender, RoutedEventArgs e)
        {
            // Unchecking always dims and disables the bar. App.mainform is told to re-evaluate
            // crypto only after isLoaded2 is set.
            if (this.mCryptBar == null) return;
            this.mCryptBar.IsEnabled = false;
            this.mCryptBar.Opacity = 0.5f;

            // mCrypt
            if (!this.isLoaded2) return;
            App.mainform.UpdateCryptoEnabled();
        }

        #region bCertShow_Click / bCertChange_Click / bCryptoSys_Click
        private void bCertShow_Click(object sender, RoutedEventArgs e)
        {
            // Passes this window's native handle, obtained through WindowInteropHelper.
            App.mainform.CertShow(new System.Windows.Interop.WindowInteropHelper(this).Handle);
        }

        private void bCertChange_Click(object sender, RoutedEventArgs e)
        {
            this.ChangeCertificate();
        }

        private void bCryptoSys_Click(object sender, RoutedEventArgs e)
        {
            // Fills orgMailboxName in the same way as mCrypt_Checked. When crypto is initialized
            // afterwards, it reruns the crypto setup, which also refreshes the certificate.
            if (this.orgMailboxName.Length == 0) this.orgMailboxName = this.OBSH_FromEmail.Text;
            App.mainform.CryptoSystem(this.orgMailboxName);
            if (App.mainform.CryptoInited)
            {
                this.mCrypt_Checked();
            }
        }

        /// <summary>
        /// Calls SetupCertificate without a name, so when crypto is not initialized ContactCert
        /// becomes empty and the result is false.
        /// </summary>
        public bool ChangeCertificate()
        {
            return this.SetupCertificate();
        }
        #endregion

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            // Validation and closing happen in btnOk_Click, which may return without closing.
            this.btnOk_Click();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes a window shown with ShowDialog and reports false to the
            // caller.
            this.DialogResult = false;
        }

        private void mEncrypt_Checked(object sender, RoutedEventArgs e)
        {
            ;
        }

        private void mEncrypt_Unchecked(object sender, RoutedEventArgs e)
        {
            ;
        }

        private void mSign_Checked(object sender, RoutedEventArgs e)
        {
            ;
        }

        private void mSign_Unchecked(object sender, RoutedEventArgs e)
        {
            ;
        }

        private void RibbonWindow_Closed(object sender, EventArgs e)
        {
            ;
            try
            {
                // Forces a full collection and waits for finalizers after the dialog closes.
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
            catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №603:   " + ex.Message); }
        }

        private void SMTPAuth_Checked(object sender, RoutedEventArgs e)
        {
            this.SMTPAuthPanelVisibility = true;

            // Ticks all four mechanisms only when none is chosen; an existing partial choice is
            // kept.
            if (this.AuthPlain.IsChecked == false && this.AuthLogin.IsChecked == false && this.AuthCramMD5.IsChecked == false && this.AuthDigestMD5.IsChecked == false)
            {
                // Устанавливаем все галки в конфиге
                this.AuthPlain.IsChecked = true;
                this.AuthLogin.IsChecked = true;
                this.AuthCramMD5.IsChecked = true;
                this.AuthDigestMD5.IsChecked = true;
            }

            this.UpdateExtendedVisibility();
        }

        private void SMTPAuth_Unchecked(object sender, RoutedEventArgs e)
        {
            this.SMTPAuthPanelVisibility = false;
            // Turning authentication off clears every mechanism, so turning it on again starts
            // from all four ticked.
            this.AuthPlain.IsChecked = false;
            this.AuthLogin.IsChecked = false;
            this.AuthCramMD5.IsChecked = false;
            this.AuthDigestMD5.IsChecked = false;

            this.UpdateExtendedVisibility();
        }

        /// <summary>
        /// SetupCertificate
        /// </summary>
        /// <param name="CertName"></param>
        /// <returns></returns>
        public bool SetupCertificate(string CertName = "")
        {
            try
            {
                if (App.mainform.CryptoInited)
                {
                    ContactCert = App.mainform.factor.GetMyCertID();

                    // Шифрование
                    if (App.mainform.factor.KeyUse.ToLower() == "all")
                    {
                        this.mEncrypt.Visibility = System.Windows.Visibility.Visible;
                        this.mEncryptDefault.Visibility = System.Windows.Visibility.Visible;
                        this.mSign.Visibility = System.Windows.Visibility.Visible;
                        this.mSignDefault.Visibility = System.Windows.Visibility.Visible;
                    }
                    else if (App.mainform.factor.KeyUse.ToLower() == "sign")
                    {
                        this.mEncrypt.IsChecked = false;
                        this.mEncrypt.Visibility = System.Windows.Visibility.Collapsed;
                        this.mEncryptDefault.Visibility = System.Windows.Visibility.Collapsed;
                        this.mSign.Visibility = System.Windows.Visibility.Visible;
                        this.mSignDefault.Visibility = System.Windows.Visibility.Visible;
                    }
                    else
                    {
                        this.mEncrypt.IsChecked = false;
                        this.mEncrypt.Visibility = System.Windows.Visibility.Collapsed;
                        this.mEncryptDefault.Visibility = System.Windows.Visibility.Collapsed;
                        this.mSign.IsChecked = false;
                        this.mSign.Visibility = System.Windows.Visibility.Collapsed;
                        this.mSignDefault.Visibility = System.Windows.Visibility.Collapsed;
                    }
                }
                else
                {
                    this.ContactCert = CertName;
                }
                return (this.ContactCert.Length > 0);
            }
            catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №604:   " + ex.Message); }
            return false;
        }

        private void OBSH_FromName_TextChanged_1(object sender, TextChangedEventArgs e)
        {
            // The reply name mirrors the sender name on every edit, overwriting any reply name
            // typed earlier.
            if (this.OBSH_ReplyName != null) this.OBSH_ReplyName.Text = this.OBSH_FromName.Text;
        }

        #region Help Executed
        private void help_executed(object sender, ExecutedRoutedEventArgs e)
        {
            string addparam = "";
            // The help topic is the type name after its first dot, then the tab index, then "p"
            // plus the resType index on tab 1. For example, tab 1 with resType 2 gives
            // "MailboxForm1p2".
            if (this.TabProperties.SelectedIndex == 1) addparam = "p" + this.resType.SelectedIndex.ToString();

            App.ShowHelp(this.GetType().ToString().Substring(this.GetType().ToString().IndexOf(".") + 1) + TabProperties.SelectedIndex.ToString() + addparam);
        }
        private void help_Click(object sender, RoutedEventArgs e)
        {
            // The event args are not read by help_executed, so passing null is accepted.
            this.help_executed(sender, null);
        }
        #endregion

        private void OBSH_FromEmail_TextChanged(object sender, TextChangedEventArgs e)
        {
            // OBSH_FromEmail
            if (this.OBSH_FromEmail == null) return;

            // Spaces are stripped. Reassigning Text raises this handler again, and the second pass
            // finds no spaces.
            if (this.OBSH_FromEmail.Text.IndexOf(" ") >= 0)
            {
                this.OBSH_FromEmail.Text = this.OBSH_FromEmail.Text.Replace(" ", "");
            }
            this.Title = "Параметры почтового ящика «" + this.OBSH_FromEmail.Text + "»";
            // The reply address mirrors the sender address, overwriting any reply address typed
            // earlier.
            this.OBSH_ReplyEmail.Text = OBSH_FromEmail.Text;

            // The address is accepted when it is non-empty and passes App.CorrectEmail, and when
            // one of these holds: no original name is set, it equals the original name ignoring
            // case, or no folder App.MailFolderPath plus the address exists. Renaming a mailbox to
            // an address that already has a folder fails.
            this.FromEmailIsOk = (this.OBSH_FromEmail.Text.Length != 0
                && App.CorrectEmail(this.OBSH_FromEmail.Text)
                && (this.orgMailboxName.Length <= 0
                || this.orgMailboxName.ToLower() == this.OBSH_FromEmail.Text.ToLower()
                || !Directory.Exists(App.MailFolderPath + this.OBSH_FromEmail.Text)));

            if (this.FromEmailIsOk)
            {
                // The reply field's brush restores the normal colour; a rejected address is shown
                // in red.
                this.OBSH_FromEmail.Foreground = this.OBSH_ReplyEmail.Foreground;
            }
            else
            {
                this.OBSH_FromEmail.Foreground = new SolidColorBrush(Colors.Red);
            }
        }

        private void bTest_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Tests run only for SMTP/POP3. Both servers are tried in turn, and each result is
                // reported in its own dialog.
                if (this.resType.SelectedIndex != 0) return;

                // SMTP uses the SMTPAuth choice, with a null IsChecked counted as no
                // authentication. POP3 below always logs in. Ports are converted from text with
                // App.StrToInt.
                if (!App.CheckMailBox("smtp", this.SMTPServer.Text, App.StrToInt(this.SMTPPort.Text), this.User.Text, this.Password.Password, (this.SMTPAuth.IsChecked ?? false)))
                {
                    App.WarningDialogue("Не удалось установить соединение с SMTP сервером для отправки почты!" + "\r\n" + "Проверьте правильность введенных данных!");
                }
                else
                {
                    App.InformDialogue("SMTP - успешно!", "Успешно выполнен вход на SMTP сервер для отправки почты!");
                }
                if (!App.CheckMailBox("pop3", this.POPServer.Text, App.StrToInt(this.POPPort.Text), this.User.Text, this.Password.Password, true))
                {
                    App.WarningDialogue("Не удалось установить соединение с POP3 сервером для получения почты!" + "\r\n" + "Проверьте правильность введенных данных!");
                }
                else
                {
                    App.InformDialogue("POP3 - успешно!", "Успешно выполнен вход на POP3 сервер для получения почты!");
                }
            }
            catch {; }
        }

        private void ReciveOnlyNew_Checked(object sender, RoutedEventArgs e)
        {
            // Checking the box with an empty date fills in today's date.
            if (String.IsNullOrEmpty(this.ReciveDateTime.Text))
            {
                this.ReciveDateTime.Text = App.DateToStr(DateTime.Today);
            }
        }

        private void ReciveOnlyNew_Unchecked(object sender, RoutedEventArgs e)
        {
            // Unchecking clears the date, which in turn raises ReciveDateTime_TextChanged; that
            // handler finds the box already unchecked and changes nothing.
            if (!String.IsNullOrEmpty(this.ReciveDateTime.Text))
            {
                this.ReciveDateTime.Text = "";
            }
        }

        private void ReciveDateTime_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Keeps the box in step with the text. The box is ticked only when it is exactly
            // false, and unticked only when it is true, so each pair of handlers settles after one
            // round.
            bool flag = !String.IsNullOrEmpty(this.ReciveDateTime.Text);
            if (flag && this.ReciveOnlyNew.IsChecked == false)
            {
                this.ReciveOnlyNew.IsChecked = true;
            }
            else if (!flag && (this.ReciveOnlyNew.IsChecked ?? false) == true)
            {
                this.ReciveOnlyNew.IsChecked = false;
            }
        }

        // Основная процедура сохранения конфигурации
        private void btnOk_Click()
        {
            // When the address is rejected, the same checks as in OBSH_FromEmail_TextChanged pick
            // the message. The first failing check is reported, the dialog stays open, and a
            // generic message covers any other case.
            if (!this.FromEmailIsOk)
            {
                if (this.OBSH_FromEmail.Text.Length == 0)
                {
                    App.WarningInform("Укажите e-mail адрес почтового ящика!");
                    return;
                }
                else if (!App.CorrectEmail(this.OBSH_FromEmail.Text))
                {
                    App.WarningInform("Неверно указан e-mail адрес почтового ящика!");
                    return;
                }
                else if (this.orgMailboxName.Length > 0 && this.orgMailboxName.ToLower() != this.OBSH_FromEmail.Text.ToLower() && Directory.Exists(App.MailFolderPath + this.OBSH_FromEmail.Text))
                {
                    App.WarningInform("Введите другой e-mail адрес, т.к. на диске уже есть папка для ящика с этим адресом!");
                    return;
                }
                else
                {
                    App.WarningInform("Исправьте e-mail адрес почтового ящика!");
                    return;
                }
            }

            // DialogResult = true
            this.DialogResult = true;
        }
    }
}
