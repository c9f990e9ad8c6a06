/*
 * A modal window for editing one contact. Assigning SourceContact wraps the contact in a
 * ContactInfo view and makes it the DataContext; nearly every handler casts DataContext back to
 * ContactInfo. Photo actions replace or clear the view's UserTile stream. Certificate actions set
 * or clear CertID.Number, mark CertChanged and refresh button and read-only state through
 * UpdateCertificateVisibility. Saving validates e-mail, name and certificate, may fill a missing
 * photo, then copies the view to the contact, commits it and closes with DialogResult true.
 * ScaleValue scales the layout and resizes the window within the desktop size.
 */
using System;
using System.IO;
using System.Windows;
using Standard;
using DP_WPF;
using System.Windows.Interop;
using System.Windows.Input;
using System.Windows.Controls;
using System.Security.Principal;
using DP_Contacts;

namespace PridaTix
{
    public partial class ContactDisplay : Window
    {

        /// <summary>
        /// Defaults to 1.0. The static change and coerce callbacks forward to the instance virtuals
        /// further down.
        /// </summary>
        public static readonly DependencyProperty ScaleValueProperty = DependencyProperty.Register(
    "ScaleValue",
    typeof(double),
    typeof(ContactDisplay),
    new UIPropertyMetadata(1.0, OnScaleValueChanged, OnCoerceScaleValue), null);

        /// <summary>
        /// These are the base size that ScaleValue multiplies. OrgHeight is overwritten in the
        /// constructor with the actual window height.
        /// </summary>
        double OrgWidth = 640;
        double OrgHeight = 720;

        /// <summary>
        /// This is set when the user clears the photo, so saving does not look up a replacement
        /// photo.
        /// </summary>
        private bool PhotoWasDeleted = false;
        /// <summary>
        /// Becomes true when a certificate reference is set or removed. Nothing in this window
        /// resets it.
        /// </summary>
        public bool CertChanged = false;

        #region Constructors

        private ContactInfo _contactView;
        private Contact _contact;
        /// <summary>
        /// When true, the e-mail box stays editable even when a certificate is set (see
        /// UpdateCryptoNameEnabled).
        /// </summary>
        public bool ModeCreate = false;

        /// <summary>
        /// The order matters here. The small-screen height cut happens before OrgHeight is
        /// captured, and OrgHeight is captured before ScaleValue is set, so scaling starts from the
        /// reduced height. For example, AppScale 125 gives 1.25 and a width of 640 × 1.25 = 800. An
        /// AppScale of 100 gives 1.0, which the setter ignores.
        /// </summary>
        public ContactDisplay(bool modeCreate)
            : base()
        {
            InitializeComponent();

            ModeCreate = modeCreate;

            this.Title = App.AppName + App.AppPFX + "   -   Контакт";
            if (App.isSmallScreen()) this.Height = this.Height - 100;

            OrgHeight = this.Height;
            ScaleValue = App.AppScale / 100.0;

            if (!App.InternetSources)
            {
                xxxFinder.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        /// <summary>
        /// This disables both input and hit testing and dims the control to opacity 0.3; enabled
        /// controls get 0.8. A null or non-Control argument makes the cast yield null, and the
        /// resulting exception is swallowed, so the call has no effect.
        /// </summary>
        public void ButtonEnabled(object button, bool enabled)
        {
            try
            {
                (button as Control).IsEnabled = enabled ? true : false;
                (button as Control).IsHitTestVisible = enabled ? true : false;


                if (enabled)
                {
                    (button as Control).Opacity = 0.8;
                }
                else
                {
                    (button as Control).Opacity = 0.3;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Hidden controls are Collapsed, so they take no layout space. Exceptions are swallowed
        /// the same way as in ButtonEnabled.
        /// </summary>
        public void ButtonVisible(object button, bool visible)
        {
            try
            {
                (button as Control).Visibility = visible ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            }
            catch
            {
            }
        }

        public Contact SourceContact
        {
            get
            {
                return _contact;
            }
            // Each assignment builds a fresh ContactInfo. Edits live in that view and reach the
            // contact only when _OnSaveChanges calls SaveToSource.
            set
            {
                _contact = value;
                _contactView = new ContactInfo(value);
                // bind controls to the contact view
                this.DataContext = _contactView;
            }
        }

        /// <summary>
        /// The glass frame and theme attribute are applied here because the window handle exists
        /// only once the source is initialized.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            // Extend the glass frame to cover the whole window
            GlassHelper.ExtendGlassFrameComplete(this);
            GlassHelper.SetWindowThemeAttribute(this, allowDarkMode: false, fullDarkMode: false);
        }

        #endregion


        #region EventHandlers

        /// <summary>
        /// DragMove is valid only while the left mouse button is down, which this handler's event
        /// guarantees.
        /// </summary>
        void _OnMouseLeftButtonDown(object sender, RoutedEventArgs e)
        {
            // begin dragging the window
            DragMove();
        }


        private void _workPhoneBox2_TextChanged(object sender, TextChangedEventArgs e)
        {

        }

        private void _workPhoneBox_TextChanged(object sender, TextChangedEventArgs e)
        {

        }

        /// <summary>
        /// PhotoDelete.IsTabStop decides both whether the delete button is enabled and whether it
        /// is shown. The same pair of calls runs after every photo change.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            ButtonEnabled(PhotoDelete, PhotoDelete.IsTabStop);
            ButtonVisible(PhotoDelete, PhotoDelete.IsTabStop);

            UpdateCertificateVisibility();
        }

        private void _OnCancelChanges(object sender, RoutedEventArgs e)
        {
            this.Close();
        }


        /// <summary>
        /// Lets the user pick an image, disposes the old photo stream and resizes the picked file.
        /// The bytes are loaded into memory so that a temporary resized copy can be deleted
        /// afterwards. Failures are reported only in debug mode.
        /// </summary>
        private void _OnUserTileClick(object source, RoutedEventArgs e)
        {
            try
            {

                string FName = App.dlgOpenFileName((new WindowInteropHelper(this)).Handle,
                        "",
                        "Все рисунки|*.BMP;*.GIF;*.JPEG;*.JPG;*.JPE;*.JFIF;*.PNG;*.TIF;*.TIFF;*.ICO|" +
                        "Bitmap Files (*.BMP)|*.BMP|" +
                        "GIF (*.GIF)|*.GIF|" +
                        "JPEG (*.JPEG;*.JPG;*.JPE;*.JFIF)|*.JPEG;*.JPG;*.JPE;*.JFIF|"+
                        "PNG (*.PNG)|*.PNG|"+
                        "TIFF (*.TIF;*.TIFF)|*.TIF;*.TIFF|" +
                        "ICO (*.ICO)|*.ICO|"+
                        "All Files|*");

                if (FName.Length > 0 && App.SafeFileExists(FName))
                {
                    ContactInfo contact = (ContactInfo)DataContext;
                    
                    var tileStream = contact.UserTile.Value;
                    // The previous stream is disposed before it is replaced, so the old photo data
                    // is not left open.
                    Utility.SafeDispose(ref tileStream);

                    string sFile = App.ResizePhoto(FName);
                    bool need_delete = false;
                    // The resized path counts as a separate temporary file only when it differs
                    // from the source after removing spaces and slashes and lowercasing. For
                    // example, "C:\A b\p.jpg" and "c:/ab/P.JPG" both become "c:abp.jpg", so the
                    // original is used and not deleted.
                    if (sFile.Length > 0 && App.SafeFileExists(sFile) && sFile.Replace(" ", "").Replace("\\", "").Replace("/", "").ToLower() != FName.Replace(" ", "").Replace("\\", "").Replace("/", "").ToLower())
                    {
                        need_delete = true;
                    }
                    else
                    {
                        sFile = FName;
                    }
                    // Reading the whole file into a MemoryStream releases the file, which lets
                    // WaitForDeleteFile remove the temporary copy.
                    contact.UserTile.Value = new MemoryStream(File.ReadAllBytes(sFile));
                    
                    if (need_delete)
                    {
                        App.WaitForDeleteFile(sFile);
                    }
                }
            }
            catch (Exception exc)
            {
                if (App.DebugMode)
                {
                    App.DebugMsg("СОБЫТИЕ №359:   " + exc.Message);
                }
            }

            // This runs whether or not the pick succeeded, so the delete button matches the
            // current photo.
            ButtonEnabled(PhotoDelete, PhotoDelete.IsTabStop);
            ButtonVisible(PhotoDelete, PhotoDelete.IsTabStop);
        }

        void _OnUserTileClear(object source, RoutedEventArgs e)
        {
            try
            {
                // The flag is set first, so a later save skips the automatic photo lookup even if
                // clearing the photo throws.
                PhotoWasDeleted = true;
                ContactInfo contact = (ContactInfo)DataContext;
                var tileStream = contact.UserTile.Value;
                Utility.SafeDispose(ref tileStream);
                contact.UserTile.Clear();
            }
            catch
            {
            }
            ButtonEnabled(PhotoDelete, PhotoDelete.IsTabStop);
            ButtonVisible(PhotoDelete, PhotoDelete.IsTabStop);
        }

        /// <summary>
        /// Validation runs in this order: e-mail required when a certificate is set, then name,
        /// then e-mail format, then the certificate-to-e-mail check. Any failure returns and keeps
        /// the window open. Any exception shows a warning and also leaves the window open.
        /// </summary>
        void _OnSaveChanges(object source, RoutedEventArgs e)
        {
            try
            {

                ContactInfo obj = (ContactInfo)DataContext;

                if (ContactEmail.Text.Length == 0 && obj.CertID.Number.Length > 0)
                {
                    App.InformDialogue("Внимание!", "Заполните «E-mail адрес» контакта");
                    return;
                }

                // An empty name is derived from the e-mail only when no certificate is set. If the
                // name is still empty afterwards, saving stops.
                if (ContactName.Text.Length == 0)
                {
                    if (obj.CertID.Number.Length == 0)
                    {
                        ContactName.Text = Core.EmailToUserName(ContactEmail.Text);
                    }

                    if (ContactName.Text.Length == 0)
                    {
                        App.InformDialogue("Внимание!", "Заполните «Имя контакта»");
                        return;
                    }
                }

                // Because of the first check, the e-mail is already non-empty here whenever a
                // certificate is set, so the format check runs whenever an e-mail is present.
                if (ContactEmail.Text.Length > 0 || (obj.CertID.Number.Length > 0 && App.mainform.CryptoInited))
                {
                    if (!App.CorrectEmail(ContactEmail.Text))
                    {
                        App.InformDialogue("Внимание!", "Заполните правильно «E-mail адрес» контакта");
                        return;
                    }
                }

                // CanUseCert compares the typed e-mail with the e-mail stored in the referenced
                // certificate. A false result stops the save.
                if (obj.CertID.Number.Length > 0 && App.mainform.CryptoInited)
                {
                    string email1 = ContactEmail.Text;
                    string email2 = App.mainform.factor.getEmailIDCert(obj.CertID.Number);
                    if (!App.CanUseCert("contact", email1, email2))
                    {
                        return;
                    }
                }

                ((Button)source).Focus();

                // A missing photo is filled only if the user did not delete one. The local user
                // photo file is used when the address is the user's own mailbox and that file
                // exists. Otherwise a photo is fetched by address and resized, and that temporary
                // file is deleted after it is read.
                if (!PhotoWasDeleted)
                {
                    if (_contactView.UserTile == null || _contactView.UserTile.Value == null)
                    {
                        bool fromlocal = true;
                        string mPhoto = App.GetUserPhotoFile(App.UserName);
                        if (App.AddressNotMyMailbox(_contactView.Email.Address) || !App.SafeFileExists(mPhoto))
                        {
                            mPhoto = App.ResizePhoto(App.PhotoFromURL(_contactView.Email.Address, "big"));
                            fromlocal = false;
                        }
                        if (mPhoto.Length > 0 && App.SafeFileExists(mPhoto))
                        {
                            _contactView.UserTile.Value = new MemoryStream(File.ReadAllBytes(mPhoto));
                            if (!fromlocal)
                            {
                                App.WaitForDeleteFile(mPhoto);
                            }
                        }
                    }
                }

                // The view is copied to the contact first, then the contact is committed.
                // Reversing this order would commit stale data.
                _contactView.SaveToSource();
                _contact.CommitChanges();

                // DialogResult true tells the ShowDialog caller that the save succeeded.
                this.DialogResult = true;
                this.Close();
            }
            catch
            {
                App.WarningInform("Невозможно сохранить контакт!");
            }
        }

        #endregion


        #region Scale Value Related Methods

        /// <summary>
        /// Coercion is delegated to the instance virtual. Objects that are not a ContactDisplay
        /// pass through unchanged.
        /// </summary>
        private static object OnCoerceScaleValue(DependencyObject o, object value)
        {
            ContactDisplay control = o as ContactDisplay;
            if (control != null)
                return control.OnCoerceScaleValue((double)value);
            else
                return value;
        }

        private static void OnScaleValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            ContactDisplay control = o as ContactDisplay;
            if (control != null)
                control.OnScaleValueChanged((double)e.OldValue, (double)e.NewValue);
        }

        /// <summary>
        /// NaN becomes 1.0 and anything below 0.1 is raised to 0.1. For example, 0.05 becomes 0.1
        /// and 2.0 stays 2.0.
        /// </summary>
        protected virtual double OnCoerceScaleValue(double value)
        {
            if (double.IsNaN(value))
                return 1.0f;

            value = Math.Max(0.1, value);

            return value;
        }

        protected virtual void OnScaleValueChanged(double oldValue, double newValue)
        {

        }

        public double ScaleValue
        {
            get
            {
                return (double)GetValue(ScaleValueProperty);
            }
            // A value of 1.0 is ignored, so the window keeps its XAML size. Otherwise the layout
            // transform is scaled and the window is resized to base × value, capped at the desktop
            // size. For example, 1.5 × 640 = 960, which becomes 900 on a desktop 900 wide.
            set
            {
                if (value == 1.0) return;
                SetValue(ScaleValueProperty, value);
                ApplicationScaleTransform.ScaleX = value;
                ApplicationScaleTransform.ScaleY = value;

                double newwidth = OrgWidth * value;
                double newheight = OrgHeight * value;

                if (newwidth >= App.deskWidth) newwidth = App.deskWidth;
                if (newheight >= App.deskHeight) newheight = App.deskHeight;

                this.Width = newwidth;
                this.Height = newheight;
            }
        }
        #endregion

        private void CertOpen_Click(object sender, RoutedEventArgs e)
        {
            CertShow();
        }

        private void CertChange_Click(object sender, RoutedEventArgs e)
        {
            ChangeCertificate();
        }

        /// <summary>
        /// Requires crypto to be initialized. A successful ViewCert ends the method. An empty id, a
        /// false ViewCert result or an exception instead asks whether to pick another certificate
        /// via ChangeCertificate.
        /// </summary>
        private void CertShow()
        {
            bool use_cert = false;
            if (!App.mainform.CryptoInited)
            {
                App.InformDialogue("Внимание!",  MSG.CryptNotInit());
                return;
            }
            try
            {
                string cert_id = ((ContactInfo)DataContext).CertID.Number;
                if (cert_id.Length > 0)
                {
                    if (App.mainform.factor.ViewCert((new WindowInteropHelper(this)).Handle, cert_id))
                    {
                        return;
                    }
                }
                use_cert = true;
            } 
            catch
            {
                use_cert = true;
            }

            try
            {
                if (use_cert && App.ConfirmDialogue(App.msgCertForContact, "Выбранный сертификат отсутствует в хранилище сертификатов!" + Environment.NewLine + "Вы хотите выбрать другой сертификат?"))
                {
                    ChangeCertificate();
                }
            }
            catch (Exception exc)
            {
                if (App.DebugMode)
                {
                    App.DebugMsg("СОБЫТИЕ №360:   " + exc.Message);
                }
            }
        }

        /// <summary>
        /// Forces a garbage collection and waits for finalizers once the window has closed. Errors
        /// are reported only in debug mode.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            try
            {
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
            catch (Exception exc)
            {
                if (App.DebugMode)
                {
                    App.DebugMsg("СОБЫТИЕ №361:   " + exc.Message);
                }
            }
        }

        /// <summary>
        /// The read-only state of the name and e-mail boxes is refreshed first. Change buttons need
        /// only initialized crypto; open, export and delete also need a non-empty certificate id.
        /// </summary>
        public void UpdateCertificateVisibility()
        {

            UpdateCryptoNameEnabled();

            try
            {
                var obj = (ContactInfo)DataContext;
                ButtonEnabled(CertChange, App.mainform.CryptoInited);
                ButtonEnabled(CertChangeLDAP, App.mainform.CryptoInited);
                bool _cert = (App.mainform.CryptoInited && obj.CertID.Number.Length > 0);
                ButtonEnabled(CertOpen, _cert);
                ButtonEnabled(CertExport, _cert);
                ButtonEnabled(CertDelete, _cert);
            }
            catch (Exception exc)
            {
                if(App.DebugMode)
                {
                    App.DebugMsg("СОБЫТИЕ №362:   " + exc.Message);
                }
            }
        }

        /// <summary>
        /// Clears the certificate id after confirmation and refreshes the buttons. The success
        /// message appears only if the id is actually empty afterwards.
        /// </summary>
        private void CertDelete_Click(object sender, RoutedEventArgs e)
        {
            if (!App.mainform.CryptoInited) return;

            if (App.ConfirmDialogue("Подтверждение", "Вы действительно хотите убрать у контакта ссылку на сертификат?"))
            {
                try
                {
                    var obj = (ContactInfo)DataContext;

                    obj.CertID.Number = "";
                    CertChanged = true;

                    UpdateCertificateVisibility();

                    if (obj.CertID.Number.Length == 0)
                    {
                        App.InformDialogue("Ссылка на сертификат контакта удалена!");
                    }

                }
                catch
                {
                    UpdateCertificateVisibility();
                }
            }
        }

        /// <summary>
        /// Flow: pick a .cer or .crt file, check it against a typed e-mail if there is one, then
        /// build an id from the file. An empty id changes nothing. On success, name and e-mail may
        /// be filled from the certificate. Every exit path refreshes the button state.
        /// </summary>
        public void ChangeCertificate()
        {
            if (!App.mainform.CryptoInited) return;
            var obj = (ContactInfo)DataContext;
            try
            {
                string file_cert = App.dlgOpenFileName((new WindowInteropHelper(this)).Handle, "", "Сертификат (*.cer *.crt)|*.cer;*.crt");

                if (file_cert.Length > 0 && App.SafeFileExists(file_cert))
                {

                    // Spaces are removed so an e-mail of only spaces counts as none, which skips
                    // the match check and allows the e-mail to be filled in.
                    string email1 = App.RemoveSpaces(ContactEmail.Text);
                    if (email1.Length > 0)
                    {
                        string email2 = App.mainform.factor.getEmailFileCert(file_cert);
                        if (!App.CanUseCert("contact", email1, email2))
                        {
                            UpdateCertificateVisibility();
                            return;
                        }
                    }

                    string newid = App.mainform.factor.buildid(file_cert);
                    if (newid.Length > 0)
                    {

                        obj.CertID.Number = newid;
                        CertChanged = true;

                        UpdateCertificateVisibility();

                        if (obj.CertID.Number.Length > 0)
                        {

                            // When the contact is blank, the fields are filled without asking.
                            // Otherwise MSG.InfoFromCertToContact decides. A non-null ImpContact
                            // always overwrites the name but supplies the e-mail only when none
                            // was typed.
                            if (IsCleanContact() || MSG.InfoFromCertToContact())
                            {
                                if (App.mainform.factor.ImpContact != null)
                                {
                                    ContactName.Text = App.mainform.factor.ImpContact.Names.Default.FormattedName;
                                    if (email1.Length == 0)
                                    {
                                        ContactEmail.Text = App.mainform.factor.ImpContact.EmailAddresses.Default.Address;
                                    }
                                }
                                else if (email1.Length == 0)
                                {
                                    ContactEmail.Text = App.mainform.factor.getEmailFileCert(file_cert);
                                }
                            }

                            UpdateCertificateVisibility();
                            App.InformDialogue("Сертификат успешно установлен!");
                            return;
                        }
                    }
                }
                UpdateCertificateVisibility();
            }
            catch
            {
                UpdateCertificateVisibility();
            }
        }

        /// <summary>
        /// The contact is blank when both the name and the e-mail are empty after removing spaces.
        /// For example, "  " and "" count as blank.
        /// </summary>
        private bool IsCleanContact()
        {
            return (ContactName.Text.Replace(" ", "").Length == 0 && ContactEmail.Text.Replace(" ", "").Length == 0);
        }

        /// <summary>
        /// The help topic is the type name after the first dot, so "PridaTix.ContactDisplay"
        /// becomes "ContactDisplay".
        /// </summary>
        private void help_executed(object sender, ExecutedRoutedEventArgs e)
        {
            App.ShowHelp(this.GetType().ToString().Substring(this.GetType().ToString().IndexOf(".") + 1));
        }

        private void help_Click(object sender, RoutedEventArgs e)
        {
            help_executed(sender, null);
        }

        /// <summary>
        /// The default file name is the e-mail, else the contact name, else "user-cert", plus
        /// ".cer". Any existing file at the chosen path is deleted before export. A failed export
        /// or an exception offers to pick another certificate, the same way CertShow does.
        /// </summary>
        private void CertSave()
        {
            bool use_cert = false;
            bool success = false;
            if (!App.mainform.CryptoInited)
            {
                App.InformDialogue("Внимание!", MSG.CryptNotInit());
                return;
            }
            try
            {
                string cert_id = ((ContactInfo)DataContext).CertID.Number;
                if (cert_id.Length > 0)
                {
                    string mail_ad = "user-cert";
                    if (!string.IsNullOrEmpty(ContactEmail.Text))
                    {
                        mail_ad = ContactEmail.Text;
                    }
                    else if (!string.IsNullOrEmpty(ContactName.Text))
                    {
                        mail_ad = ContactName.Text;
                    }

                    string newname = App.dlgSaveFileName((new WindowInteropHelper(this)).Handle, App.StringToFilename(mail_ad + ".cer"), "Сертификат (*.cer)");

                    if (string.IsNullOrEmpty(newname))
                    {
                        return;
                    }

                    App.WaitForDeleteFile(newname);
                    success = App.mainform.factor.ExportCert(cert_id, newname);

                    if (success)
                    {
                        return;
                    }
                }
                use_cert = true;
            }
            catch
            {
                use_cert = true;
            }
            try
            {
                if (use_cert && App.ConfirmDialogue(App.msgCertForContact, "Выбранный сертификат отсутствует в хранилище сертификатов!" + Environment.NewLine + "Вы хотите выбрать другой сертификат?"))
                {
                    ChangeCertificate();
                }
            }
            catch (Exception exc)
            {
                if (App.DebugMode)
                {
                    App.DebugMsg("СОБЫТИЕ №573:   " + exc.Message);
                }
            }
        }

        private void CertExport_Click(object sender, RoutedEventArgs e)
        {
            CertSave();
        }

        /// <summary>
        /// Same flow as ChangeCertificate, but the certificate file comes from dlgLdap, pre-filled
        /// with the typed e-mail and limited to a single certificate. canTopInfo is switched off
        /// and the info display is hidden while the modal dialog is open.
        /// </summary>
        public void ChangeCertificateLDAP()
        {
            if (!App.mainform.CryptoInited) return;
            var obj = (ContactInfo)DataContext;
            try
            {
                var dlg = new dlgLdap();

                dlg.loaded = true;
                dlg._mail.Text = ContactEmail.Text;

                dlg.singleCert = true;

                App.PlaySound("dialogue");
                App.canTopInfo = false;
                App.InformHide();
                
                var dialogRes = dlg.ShowDialog();

                App.canTopInfo = true;

                // Only an explicit false result ends the method here. A null result falls through
                // to the checks on importedCert.
                if (dialogRes == false || string.IsNullOrEmpty(dlg.importedCert) || !App.SafeFileExists(dlg.importedCert))
                {
                    return;
                }

                string email1 = App.RemoveSpaces(ContactEmail.Text);
                if (email1.Length > 0)
                {
                    string email2 = App.mainform.factor.getEmailFileCert(dlg.importedCert);
                    if (!App.CanUseCert("contact", email1, email2))
                    {
                        UpdateCertificateVisibility();
                        return;
                    }
                }

                string newid = App.mainform.factor.buildid(dlg.importedCert);
                if (newid.Length > 0)
                {

                    obj.CertID.Number = newid;
                    CertChanged = true;

                    UpdateCertificateVisibility();

                    if (obj.CertID.Number.Length > 0)
                    {

                        if (IsCleanContact() || MSG.InfoFromCertToContact())
                        {
                            if (App.mainform.factor.ImpContact != null)
                            {
                                ContactName.Text = App.mainform.factor.ImpContact.Names.Default.FormattedName;
                                if (email1.Length == 0)
                                {
                                    ContactEmail.Text = App.mainform.factor.ImpContact.EmailAddresses.Default.Address;
                                }
                            }
                            else if (email1.Length == 0)
                            {
                                ContactEmail.Text = App.mainform.factor.getEmailFileCert(dlg.importedCert);
                            }
                        }

                        UpdateCertificateVisibility();
                        App.InformDialogue("Сертификат успешно установлен!");
                        return;
                    }
                }
                UpdateCertificateVisibility();
            }
            catch
            {
                UpdateCertificateVisibility();
            }
        }

        private void CertChangeLDAP_Click(object sender, RoutedEventArgs e)
        {
            ChangeCertificateLDAP();
        }

        /// <summary>
        /// Marking the event handled stops the hyperlink from navigating.
        /// </summary>
        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            e.Handled = true;
        }

        private void xxxFinder_Click(object sender, RoutedEventArgs e)
        {
            SearchInSocial.FindAllAndOpenResult(ContactEmail.Text);
        }

        private void Window_Activated(object sender, EventArgs e)
        {
            UpdateCryptoNameEnabled();
        }

        /// <summary>
        /// A certificate locks the name only when it already has non-space text, so an empty name
        /// can still be typed. The e-mail is locked when a certificate is set and the window is not
        /// in create mode. For example, certificate set, ModeCreate false and name "Ann" lock both
        /// boxes.
        /// </summary>
        public void UpdateCryptoNameEnabled()
        {
            try
            {
                bool usecert = false;

                usecert = (((ContactInfo)DataContext).CertID.Number.Length > 0);

                if (App.RemoveSpaces(ContactName.Text).Length > 0)
                {
                    ContactName.IsReadOnly = usecert;
                }
                else
                {
                    ContactName.IsReadOnly = false;
                }


                ContactEmail.IsReadOnly = !ModeCreate & usecert;
            }
            catch(Exception exc)
            {
                if (App.DebugMode)
                {
                    App.DebugMsg("СОБЫТИЕ №1267:   " + exc.Message);
                }
            }
        }

        private void ContactName_GotFocus(object sender, RoutedEventArgs e)
        {
            UpdateCryptoNameEnabled();

        }

        /// <summary>
        /// Rechecking on every text change means that when code fills the name from a certificate,
        /// the box locks immediately.
        /// </summary>
        private void ContactName_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateCryptoNameEnabled();
        }
    } // class ContactDisplay
} // namespace PridaTix
