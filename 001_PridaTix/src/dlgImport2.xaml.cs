/*
 * Builds a checkable list of certificates from files fetched out of an LDAP directory and imports
 * the checked ones as contacts, or, in single-certificate mode, hands one chosen file back to the
 * caller. OpenBase fills the list, with each item's Uid holding its file path; OpenCert and
 * btnOk_Click later read that path back from the item. The singleCert flag must be set before
 * OpenBase, since it decides the items' initial check state and makes CheckCert act like a radio
 * group. The caller reads importedCert or the import counts after the dialog closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.IO;
using Telerik.Windows;
using Telerik.Windows.Controls;

namespace PridaTix
{
    /// <summary>
    /// Импорт сертификатов, полученных из базы LDAP
    /// </summary>

    public partial class dlgImport2
    {
        //************************************
        #region DPI & WPF
        public static readonly DependencyProperty ScaleValueProperty = DependencyProperty.Register(
               "ScaleValue", typeof(double), typeof(dlgImport2), new UIPropertyMetadata(1.0,
            new PropertyChangedCallback(OnScaleValueChanged),
            new CoerceValueCallback(OnCoerceScaleValue)));

        /// <summary>
        /// Coercion callback; hands the value to the instance override when the object is a
        /// dlgImport2, otherwise returns it unchanged.
        /// </summary>
        private static object OnCoerceScaleValue(DependencyObject o, object value)
        {
            dlgImport2 thisProject = o as dlgImport2;
            if (thisProject != null)
                return thisProject.OnCoerceScaleValue((double)value);
            else return value;
        }

        private static void OnScaleValueChanged(DependencyObject o,
                DependencyPropertyChangedEventArgs e)
        {
            dlgImport2 thisProject = o as dlgImport2;
            if (thisProject != null)
                thisProject.OnScaleValueChanged((double)e.OldValue,
                   (double)e.NewValue);
        }

        /// <summary>
        /// NaN coerces to 1.0 and anything under 0.1 is raised to 0.1, so 0.05 is stored as 0.1.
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

        /// <summary>
        /// Scales the content through the layout transform and resizes the window to its designed
        /// size times the factor, capped at the desktop size.
        /// </summary>
        public double ScaleValue
        {
            get { return (double)GetValue(ScaleValueProperty); }
            set
            {
                // At 1.0 nothing is set, so the window keeps its XAML size and the transform stays
                // at its default.
                if (value == 1.0) return;
                SetValue(ScaleValueProperty, value);
                ApplicationScaleTransform.ScaleX = value;
                ApplicationScaleTransform.ScaleY = value;
                // With a designed width of 400 and a value of 1.25 this gives 500, which is then
                // cut down to App.deskWidth if the desktop is narrower.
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
        public bool singleCert;
        public string urlLdap = "";
        public string importedCert = "";

        public dlgImport2()
        {
            // The themed list must exist before StyleManager touches it, and Width/Height must be
            // captured before scaling so that ScaleValue multiplies the designed size; AppScale is
            // a percentage, so 125 becomes 1.25.
            InitializeComponent();
            StyleManager.SetTheme(CertsList, App.mainform.telerik);
            OrgWidth = Width;
            OrgHeight = Height;
            ScaleValue = ((double)App.AppScale / 100.0);
        }

        private void RibbonWindow_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                base.OnKeyDown(e);
                switch (e.Key)
                {
                    case Key.Escape: Close(); break;
                }
            }
            catch { }
        }

        private void btnNo_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Each path that exists and parses as a certificate becomes one tree item; a missing or
        /// unreadable file is skipped without a message by the empty catch.
        /// </summary>
        public void OpenBase(string[] ldapCerts)
        {
            CertsList.Items.Clear();

            foreach (string xfile in ldapCerts)
            {
                try
                {
                    if (App.SafeFileExists(xfile))
                    {
                        byte[] certData;
                        // The whole file is read into memory because X509Certificate2.Import takes
                        // a byte array here.
                        using (FileStream fstream = new FileStream(xfile, FileMode.Open, FileAccess.Read))
                        {
                            int index = (int)fstream.Length;
                            certData = new Byte[index];
                            index = fstream.Read(certData, 0, index);
                            fstream.Close();
                        }
                        X509Certificate2 x509 = new X509Certificate2();
                        x509.Import(certData);

                        string subj = App.FromDN(x509.SubjectName.Name, "CN");
                        string email = App.FromDN(x509.SubjectName.Name, "E");
                        // When the DN has no E component, the e-mail name from the issuer side of
                        // the certificate is used instead.
                        if (String.IsNullOrEmpty(email)) email = x509.GetNameInfo(X509NameType.EmailName, true);
                        RadTreeViewItem contactItem = new RadTreeViewItem();
                        contactItem.Focusable = false;
                        string txtSubj = "";
                        if (!String.IsNullOrEmpty(subj)) txtSubj = subj + " ";
                        // With CN "Ivanov" and a blank e-mail the header is "Ivanov «»"; with an
                        // empty CN it is just the e-mail in guillemets.
                        txtSubj = txtSubj + "«" + email + "»";
                        contactItem.Header = txtSubj;
                        contactItem.HeaderStringFormat = email;
                        // Uid carries the file path that OpenCert and btnOk_Click use; Tag keeps
                        // the CN and HeaderStringFormat the e-mail.
                        contactItem.Uid = xfile;
                        contactItem.Tag = subj;
                        contactItem.MouseDoubleClick += new MouseButtonEventHandler(OpenCert);
                        contactItem.Checked += new EventHandler<RadRoutedEventArgs>(CheckCert);
                        contactItem.ToolTip = x509.SubjectName.Name;
                        contactItem.FontWeight = FontWeights.Normal;
                        contactItem.IsEnabled = true;
                        contactItem.IsExpanded = true;

                        // In single mode nothing starts checked so the user picks one; in bulk
                        // mode everything starts checked.
                        if (singleCert)
                        {
                            contactItem.CheckState = System.Windows.Automation.ToggleState.Off;
                        }
                        else
                        {
                            contactItem.CheckState = System.Windows.Automation.ToggleState.On;
                        }
                        contactItem.DefaultImageSrc = "/graphics/cert16.gif";
                        CertsList.Items.Add(contactItem);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Double-clicking an item opens the certificate viewer for the file in its Uid, owned by
        /// this window's handle.
        /// </summary>
        private void OpenCert(object sender, MouseButtonEventArgs e)
        {
            try
            {
                RadTreeViewItem delItem = (RadTreeViewItem)sender;
                App.ViewCert(new System.Windows.Interop.WindowInteropHelper(this).Handle, delItem.Uid);
            }
            catch { }
        }

        /// <summary>
        /// In single mode checking an item unchecks every other checked item, so at most one stays
        /// checked.
        /// </summary>
        private void CheckCert(object sender, RoutedEventArgs e)
        {
            try
            {
                if (singleCert)
                {
                    foreach (RadTreeViewItem item in CertsList.Items)
                    {
                        if (item.CheckState == System.Windows.Automation.ToggleState.On)
                        {
                            if (item != (RadTreeViewItem)sender) item.CheckState = System.Windows.Automation.ToggleState.Off;
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// An empty list closes with false; otherwise the checked items are either returned (single
        /// mode) or imported one by one.
        /// </summary>
        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            if (CertsList.Items.Count == 0) { this.DialogResult = false; return; }
            var CertUids = new List<string>();
            foreach (RadTreeViewItem item in CertsList.Items)
            {
                if (item.CheckState == System.Windows.Automation.ToggleState.On)
                {
                    // The first checked item whose file still exists is stored in importedCert and
                    // closes the dialog with true; nothing is imported here.
                    if (singleCert && !String.IsNullOrEmpty(item.Uid) && App.SafeFileExists(item.Uid))
                    {
                        importedCert = item.Uid;
                        this.DialogResult = true;
                        return;
                    }
                    CertUids.Add(item.Uid);
                }
            }
            // With nothing checked the prompt text is shown with its colon turned into "!", and
            // the dialog stays open.
            if (CertUids.Count() == 0)
            {
                App.InformDialogue(this.Title, this.msg.Text.Replace(":", "!"));
                return;
            }
            int counter = 0;
            int counterDup = 0;
            App.Inform("Подождите...", "Выполняется импорт..."); //информационное сообщение
            try
            {
                foreach (string CertUid1 in CertUids)
                {
                    if ((CertUid1.Length > 0) && App.SafeFileExists(CertUid1))
                    {
                        try
                        {
                            // The log is cleared per file so each build starts from an empty log.
                            DP_Crypto.FactorClass.Logs.log.Clear(); // очистка лога
                            // A contact is handled only when buildid returns a non-empty result
                            // and ImpContact has been filled.
                            if (App.mainform.factor.buildid(CertUid1).Length > 0 && (App.mainform.factor.ImpContact != null))
                            {
                                // Only contacts whose default address is not already known are
                                // added and counted.
                                if (App.mainform.isNewContact(App.mainform.factor.ImpContact.EmailAddresses.@Default.Address))
                                {
                                    App.mainform._contactManager.AddContact(App.mainform.factor.ImpContact);
                                    App.mainform.ToAllContacts(App.mainform.factor.ImpContact);
                                    counter++;
                                }
                                try
                                {
                                    // Duplicate handling is counted apart from new contacts, so
                                    // one certificate can raise both counters.
                                    if (App.mainform.CertToDuplicates(App.mainform.factor.ImpContact)) counterDup++;
                                }
                                catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1217:   " + ex.Message); }
                            }
                            // The audit entry is written for every existing file, even when
                            // buildid produced no contact.
                            App.mainform.SaveToCryptLog("ИМПОРТ ИЗ БАЗЫ LDAP ( " + this.urlLdap + " ) СЕРТИФИКАТА: " + App.ExtractFileName(CertUid1), System.Diagnostics.EventLogEntryType.Information);
                        }
                        catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1283:   " + ex.Message); }
                    }
                }
            }
            catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1312:   " + ex.Message); }
            // The busy message is hidden before the summary so it does not sit over it.
            App.InformHide();
            App.mainform.ImportFinallyMessage(counter, counterDup, 0);
            this.DialogResult = true;

        }
    }
}
