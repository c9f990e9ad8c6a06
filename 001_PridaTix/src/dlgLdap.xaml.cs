using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
namespace PridaTix
{
    /// <summary>
    /// Interaction logic for dlgLdap.xaml
    /// </summary>
    public partial class dlgLdap : Window
    {
        [DllImport("Ldap_Net.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, ExactSpelling = true)]
        [return: MarshalAs(UnmanagedType.SafeArray)]
        static extern string[] LdapQuery(string serverName, int port, string User, string Pass, string Base, string filter, string pkiObject, string savePath, bool userCertificate, bool cACertificate, bool crossCertificatePair, bool certificateRevocationList, bool lxMode);
        /// <summary>
        /// doQuery calls this native entry point with the assembled URL, the credentials, the
        /// temporary folder path and the mode flag. An empty result array is reported as nothing
        /// found, and a non-empty one is passed to dlgImport2.OpenBase.
        /// </summary>
        [DllImport("Ldap_Net.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, ExactSpelling = true)]
        [return: MarshalAs(UnmanagedType.SafeArray)]
        static extern string[] UrlQuery(string url, string User, string Pass, string savePath, bool lxMode);

        /// <summary>
        /// Static, so every instance of the dialog reads and writes the same ldap.ini in the
        /// profile folder.
        /// </summary>
        static public Ini.IniFile Config = new Ini.IniFile(App.AddSlashPath(App.ProfilePath) + "ldap.ini");

        /// <summary>
        /// Set in Window_Loaded, so _fields_TextChanged ignores the text-change events that fire
        /// before the window has loaded.
        /// </summary>
        public bool loaded = false;
        /// <summary>
        /// Filled only in singleCert mode, after the import dialog closes with OK, with the
        /// certificate the user picked there.
        /// </summary>
        public string importedCert = "";
        /// <summary>
        /// The caller sets this before showing the dialog. It switches the import dialog to
        /// choosing one certificate for a contact.
        /// </summary>
        public bool singleCert = false;

        /// <summary>
        /// Both defaults are replaced in the constructor by the window's real size once the XAML is
        /// loaded.
        /// </summary>
        private double OrgWidth = 250;
        private double OrgHeight = 640;

        public dlgLdap()
        {
            InitializeComponent();

            // The extra 30 is added before the size is captured, so it becomes part of the base
            // size and the minimum size that scaling multiplies.
            Height += 30;
            OrgWidth = Width;
            OrgHeight = Height;
            MinWidth = OrgWidth;
            MinHeight = OrgHeight;
            // For example, an AppScale of 125 gives 1.25, so a 250-wide base becomes 312.5 unless
            // the desktop is narrower.
            ScaleValue = App.AppScale / 100;

            _filter.ToolTip = "Например: (cn=*) или (&(cn=maxim)(sn=ivanov*))";
            cFilter.ToolTip = _filter.ToolTip;
        }
        //=====================================================================================
        // поддержка масштабирования окна и всех элементов
        //=====================================================================================
        public static readonly DependencyProperty ScaleValueProperty = DependencyProperty.Register(
            "ScaleValue",
            typeof(double),
            typeof(dlgLdap),
            new UIPropertyMetadata(
                1.0, new PropertyChangedCallback(OnScaleValueChanged),
                new CoerceValueCallback(OnCoerceScaleValue)));

        private static object OnCoerceScaleValue(DependencyObject o, object value)
        {
            dlgLdap window = o as dlgLdap;
            if (window != null)
                return window.OnCoerceScaleValue((double)value);
            else
                return value;
        }

        private static void OnScaleValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            dlgLdap window = o as dlgLdap;
            if (window != null)
                window.OnScaleValueChanged((double)e.OldValue, (double)e.NewValue);
        }

        protected virtual double OnCoerceScaleValue(double value)
        {
            // NaN falls back to 1.0, and anything below 0.1 is raised to 0.1, so the scale can
            // never reach zero or go negative.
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
            set
            {
                // A value of exactly 1.0 leaves the property, the transform and the window size as
                // they are.
                if (value == 1.0) return;
                SetValue(ScaleValueProperty, value);

                ApplicationScaleTransform.ScaleX = value;
                ApplicationScaleTransform.ScaleY = value;

                double _width = OrgWidth * value;
                double _height = OrgHeight * value;
                // The scaled size is capped at the desktop size so the window and its minimum size
                // never exceed the screen.
                if (_width >= App.deskWidth) _width = App.deskWidth;
                if (_height >= App.deskHeight) _height = App.deskHeight;

                this.MinWidth = _width;
                this.MinHeight = _height;
                this.Width = _width;
                this.Height = _height;
            }
        }
        // END =================================================================================

        private void RibbonWindow_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            try
            {
                // Runs the base key handling first, then closes the window on Escape. A close here
                // still goes through RibbonWindow_Closed and saves the settings.
                base.OnKeyDown(e);
                switch (e.Key)
                {
                    case System.Windows.Input.Key.Escape:
                        {
                            Close();
                            break;
                        }
                }
            }
            catch
            {
            }
        }

        private void ContactName_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {

        }
        public void OpenConfig()
        {
            try
            {
                _server.Text = Config.IniReadValue("Search", "Server");
                _port.Text = Config.IniReadValue("Search", "Port");
                _dn.Text = Config.IniReadValue("Search", "DN");

                _login.Text = Config.IniReadValue("Search", "Login");
                // The password is stored in encoded form, so this DecodeString must stay paired
                // with the EncodeString in SaveConfig.
                _pass.Password = App.DecodeString(Config.IniReadValue("Search", "Password"));
                // Any stored value other than "false" (in any letter case) selects LDAPv3. Only an
                // explicit false selects the other mode.
                if (Config.IniReadValue("Search", "LDAPv3").ToLower() != "false") _ldapv3.IsChecked = true;
                else _dionislx.IsChecked = true;
            }
            catch (Exception e)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №575:   " + e.Message);
            }
        }
        public void SaveConfig()
        {
            try
            {
                Config.IniWriteValue("Search", "Server", _server.Text, "");
                Config.IniWriteValue("Search", "Port", _port.Text, "");
                Config.IniWriteValue("Search", "DN", _dn.Text, "");

                Config.IniWriteValue("Search", "Login", _login.Text, "");
                Config.IniWriteValue("Search", "Password", App.EncodeString(_pass.Password), "");
                string useLDAPv2 = "False";
                // Writes "True" only when the LDAPv3 option is checked, which is the form
                // OpenConfig reads back.
                if (_ldapv3.IsChecked == true) useLDAPv2 = "True";
                Config.IniWriteValue("Search", "LDAPv3", useLDAPv2, "");
            }
            catch (Exception e)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №574:   " + e.Message);
            }
        }
        private void RibbonWindow_Closed(object sender, EventArgs e)
        {
            try
            {
                // Settings are saved on every close, whether through OK, Cancel or Escape.
                SaveConfig();
            }
            catch { }
            try
            {
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
            catch (Exception er)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №449:   " + er.Message);
            }
        }
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                DialogResult = false;
            }
            catch (Exception er)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №450:   " + er.Message);
            }
            try
            {
                Close();
            }
            catch (Exception er)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №451:   " + er.Message);
            }
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            // DialogResult is set, and the dialog closes, only when the query succeeded and the
            // import was confirmed. On failure the dialog stays open so the user can correct the
            // input.
            if (doQuery()) DialogResult = true;
        }

        public bool doQuery()
        {
            try
            {
                string serverName = _server.Text;
                // The server must be non-empty and contain no spaces, because it is pasted
                // straight into the URL.
                if (string.IsNullOrEmpty(serverName) || serverName.IndexOf(" ") >= 0)
                {
                    App.WarningDialogue("Укажите правильно адрес LDAP сервера!");
                    return false;
                }
                string svrPort = "";
                // A port that is missing or not positive leaves the port out of the URL, so the
                // default LDAP port applies.
                int port = App.StrToInt(_port.Text, 0);
                if (port > 0) svrPort = ":" + port.ToString();
                string dn = _dn.Text;
                // An empty DN is allowed. A non-empty one needs '=' after its first character, so
                // "cn=cdp" passes while "cdp" and "=cdp" are rejected.
                if (dn.Length > 0 && dn.IndexOf("=") <= 0)
                {
                    App.WarningDialogue("Укажите правильно DN базы сертификатов, например: cn=cdp");
                    return false;
                }
                string serverUser = _login.Text;
                string serverPass = _pass.Password;

                string filter = _filter.Text;

                // With no filter, every entry that has a cn attribute is matched.
                if (string.IsNullOrEmpty(filter)) filter = "(cn=*)";

                string url = "ldap://" + serverName + svrPort + "/" + dn + "???" + filter + "?userCertificate;binary";


                // The folder is emptied before each query, or created if missing, so it holds
                // nothing from an earlier search.
                string tmpPath = App.TempPath + "LdapCerts\\";
                if (System.IO.Directory.Exists(tmpPath))
                {
                    App.EmptyFolder(tmpPath, false);
                }
                else
                {
                    System.IO.Directory.CreateDirectory(tmpPath);
                    if (!System.IO.Directory.Exists(tmpPath))
                    {
                        App.WarningDialogue("Невозможно создать папку:\r\n" + tmpPath);
                        return false;
                    }

                }
                // True only when the LDAPv3 option is explicitly unchecked. It is passed to
                // UrlQuery as its lxMode argument.
                bool useLDAPv2 = _ldapv3.IsChecked == false; // ! false = true
                // The progress message is hidden on every path that follows, before any dialog is
                // shown.
                App.Inform("Идёт подключение к LDAP серверу...");
                try
                {
                    string[] dirArray = UrlQuery(url, serverUser, serverPass, tmpPath, useLDAPv2); // useLDAPv2

                    if (dirArray.Count() == 0)
                    {
                        App.InformHide();
                        string msg = "Сертификаты не найдены!";
                        // When nothing came back, a socket check on the server and port text tells
                        // an unreachable server apart from an empty search result.
                        if (!App.SocketExists(serverName, svrPort)) msg = "Сервер не доступен!";
                        App.InformDialogue("Результат импорта", msg);
                        return false;
                    }
                    else
                    {
                        dlgImport2 ImportDialog = new dlgImport2();
                        ImportDialog.urlLdap = url;
                        if (singleCert)
                        {
                            ImportDialog.singleCert = singleCert;
                            ImportDialog.msg.Text = "Выберите сертификат для контакта:";
                        }

                        // The import dialog is filled before the progress message is hidden and
                        // before it is shown modally.
                        ImportDialog.OpenBase(dirArray);
                        App.InformHide();
                        bool? res = ImportDialog.ShowDialog();
                        if (res == true)
                        {
                            if (singleCert) importedCert = ImportDialog.importedCert;
                            return true;
                        }

                        return false;
                    }
                }
                catch (Exception er)
                {
                    // Errors from the native call end here and then fall through to the final
                    // return false.
                    App.InformHide();
                    if (App.DebugMode) App.DebugMsg(er.Message);
                    // The warning is skipped only when both DebugMode and DebugShow are on.
                    if (!App.DebugMode || !App.DebugShow) App.WarningDialogue(er.Message);
                }
            }
            catch (Exception e)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №987:   " + e.Message);
                if (!App.DebugMode || !App.DebugShow) App.WarningDialogue(e.Message);
                return false;
            }
            return false;
        }

        /// <summary>
        /// Replaces backslash, asterisk, both parentheses and NUL with a backslash and two hex
        /// digits, so typed text cannot add wildcards or filter structure. For example, a*b becomes
        /// a\2ab. The input is walked one character at a time, so the order of the cases does not
        /// matter.
        /// </summary>
        private static string EscapeLdapValue(string value)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char ch in value)
            {
                switch (ch)
                {
                    case '\\': sb.Append("\\5c"); break;
                    case '*': sb.Append("\\2a"); break;
                    case '(': sb.Append("\\28"); break;
                    case ')': sb.Append("\\29"); break;
                    case '\0': sb.Append("\\00"); break;
                    default: sb.Append(ch); break;
                }
            }
            return sb.ToString();
        }

        private void _filter_TextChanged(object sender, TextChangedEventArgs e)
        {

        }

        /// <summary>
        /// Each non-empty field adds one clause. None gives an empty filter, one gives that clause
        /// alone, and several are joined under (&amp;...). For example, mail "ivan" plus sn "pet"
        /// gives (&amp;(mail=*ivan*)(sn=*pet*)).
        /// </summary>
        private void _fields_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!loaded) return;
            string likeFirst = "*";  // mail=*value or  mail=value
            string likeLast = "*";   // mail=value* or mail=value

            List<string> filterStructure = new List<string>();
            // Each non-empty field becomes a substring match with '*' on both sides. Field text is
            // escaped for the LDAP filter before it is inserted.
            if (!String.IsNullOrEmpty(_mail.Text)) filterStructure.Add("(mail=" + likeFirst + EscapeLdapValue(_mail.Text) + likeLast + ")");
            if (!String.IsNullOrEmpty(_street.Text)) filterStructure.Add("(street=" + likeFirst + EscapeLdapValue(_street.Text) + likeLast + ")");
            if (!String.IsNullOrEmpty(_cn.Text)) filterStructure.Add("(cn=" + likeFirst + EscapeLdapValue(_cn.Text) + likeLast + ")");
            if (!String.IsNullOrEmpty(_givenName.Text)) filterStructure.Add("(givenName=" + likeFirst + EscapeLdapValue(_givenName.Text) + likeLast + ")");
            if (!String.IsNullOrEmpty(_sn.Text)) filterStructure.Add("(sn=" + likeFirst + EscapeLdapValue(_sn.Text) + likeLast + ")");
            if (!String.IsNullOrEmpty(_l.Text)) filterStructure.Add("(l=" + likeFirst + EscapeLdapValue(_l.Text) + likeLast + ")");
            if (!String.IsNullOrEmpty(_st.Text)) filterStructure.Add("(st=" + likeFirst + EscapeLdapValue(_st.Text) + likeLast + ")");
            if (!String.IsNullOrEmpty(_c.Text)) filterStructure.Add("(c=" + likeFirst + EscapeLdapValue(_c.Text) + likeLast + ")");
            if (!String.IsNullOrEmpty(_o.Text)) filterStructure.Add("(o=" + likeFirst + EscapeLdapValue(_o.Text) + likeLast + ")");
            if (!String.IsNullOrEmpty(_ou.Text)) filterStructure.Add("(ou=" + likeFirst + EscapeLdapValue(_ou.Text) + likeLast + ")");
            if (!String.IsNullOrEmpty(_title.Text)) filterStructure.Add("(title=" + likeFirst + EscapeLdapValue(_title.Text) + likeLast + ")");
            if (!String.IsNullOrEmpty(_INN.Text)) filterStructure.Add("(INN=" + likeFirst + EscapeLdapValue(_INN.Text) + likeLast + ")");
            if (!String.IsNullOrEmpty(_OGRN.Text)) filterStructure.Add("(OGRN=" + likeFirst + EscapeLdapValue(_OGRN.Text) + likeLast + ")");
            if (!String.IsNullOrEmpty(_SNILS.Text)) filterStructure.Add("(SNILS=" + likeFirst + EscapeLdapValue(_SNILS.Text) + likeLast + ")");
            StringBuilder vs = new StringBuilder();
            foreach (string vl in filterStructure)
            {
                vs.Append(vl);
            }
            string filter;
            if (filterStructure.Count() > 1)
            {
                filter = "(&" + vs.ToString() + ")";
            }
            else
            {
                filter = vs.ToString();
            }
            if (string.IsNullOrEmpty(filter)) filter = "";
            // Any filter typed by hand is overwritten by the built filter. If it ends up empty,
            // doQuery falls back to (cn=*).
            _filter.Text = filter;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The flag is set before OpenConfig runs, so field edits count from this point on.
            loaded = true;
            OpenConfig();
        }
    }
}
