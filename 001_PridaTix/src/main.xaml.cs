/*
 * Runs one window in two modes, chosen by the constructor flag: a logon and registration screen,
 * or a welcome screen whose buttons report a choice through WelcomeWay and DialogResult. Almost
 * every handler returns early when the Logon panel is collapsed, so in welcome mode only the
 * welcome buttons act. In logon mode, MainInit either goes straight to ShowMainForm for the
 * automatic cases or prepares the form for input. Enter, the login button and EnterInfo all lead
 * to LogonEnter, which locks the inputs and calls LogonCheck; that runs the registration wizard
 * for new names, validates the name through KnownUser, and on success ShowMainForm builds
 * App.mainform in numbered steps and closes this window. isLogonEnter blocks a second attempt
 * while one is running, loaded gates the hint and input handlers, and KnownUser writes
 * App.UserName, App.UserPsw and App.ProfilePath, restoring them when validation fails.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace PridaTix
{
    #region "Логонформа"

    public partial class Main : Window
    {
        /// <summary>
        /// A false isLogonPage switches to welcome mode: the desk size is converted to
        /// device-independent units, the Logon panel is collapsed and the Welcome panel is shown;
        /// all exceptions are swallowed so construction never fails here.
        /// </summary>
        public Main(bool isLogonPage)
        {
            InitializeComponent();

            try
            {
                if (!isLogonPage)
                {
                    try
                    {
                        // Converts only while the stored size still equals the primary screen's
                        // pixel bounds, i.e. it has not been converted yet; e.g. 1920x1080 at a
                        // factor of 1.5 becomes 1280x720, after which the equality fails and
                        // ShowMainForm's identical block leaves it alone.
                        if (App.deskWidth == System.Windows.Forms.Screen.PrimaryScreen.Bounds.Width)
                            if (App.deskHeight == System.Windows.Forms.Screen.PrimaryScreen.Bounds.Height)
                            {
                                // Uses Application.Current.MainWindow; if that window has no
                                // presentation source yet, FromVisual returns null, the access
                                // throws, and the empty catch leaves the size unconverted.
                                var M = System.Windows.PresentationSource.FromVisual(System.Windows.Application.Current.MainWindow).CompositionTarget.TransformToDevice;
                                double dpiWidthFactor = M.M11;
                                double dpiHeightFactor = M.M22;

                                // The int cast truncates, e.g. 1366 / 1.25 = 1092.8 becomes 1092.
                                App.deskWidth = (int)(App.deskWidth / dpiWidthFactor);
                                App.deskHeight = (int)(App.deskHeight / dpiHeightFactor);
                            }
                    }
                    catch { }

                    try
                    {
                        this.Title = App.AppName + App.AppPFX + " v" + App.AppVer + "  -  Настройка личного профиля";

                        // Collapsing Logon is what disables the logon logic, since nearly every
                        // method below tests Logon.Visibility first.
                        this.Logon.Visibility = Visibility.Collapsed;
                        this.Welcome.Visibility = Visibility.Visible;

                        // The greeting uses App.UserName formatted by App.StrToName with its
                        // second argument set to true, the same formatting used for the name
                        // field.
                        this.Waiting.Text = App.StrToName(App.UserName, true) + ", добро пожаловать в " + App.AppName + App.AppPFX + "!";
                        this.HelpButton.Visibility = Visibility.Collapsed;
                        this.SoftWare.Visibility = Visibility.Collapsed;
                        this.LanviTra.Visibility = Visibility.Collapsed;
                        this.Waiting.Visibility = Visibility.Visible;

                    }
                    catch { }
                }

                // In welcome mode this returns so the logon title and version text below do not
                // overwrite the welcome title.
                if (Logon.Visibility == Visibility.Collapsed) return;

                this.Title = App.AppName + App.AppPFX + " v" + App.AppVer + "  -  Авторизация";

                SoftWare.Text = App.AppName + App.AppPFX + " v" + App.AppVer;
            }
            catch { }
        }
        #region ВОЗНИКНОВЕНИЕ ФОРМЫ И ЭЛЕМЕНТОВ
        /// <summary>
        /// True while a logon attempt runs; LogonEnter sets it and the LogonCheck paths that end in
        /// ErrorStop clear it, so Enter, the button and EnterInfo are ignored in between.
        /// </summary>
        bool isLogonEnter = false;
        public bool isShowed = false;
        /// <summary>
        /// Created in OnInitialized and bound to msgItems by ShowMessage; it holds at most one
        /// message because ShowMessage clears it before adding, and other code only clears it.
        /// </summary>
        ObservableCollection<DiMessage> MsgItems;
        string MainPath;
        /// <summary>
        /// Set only at the end of MainInit's interactive setup; until then ShowGauge does nothing,
        /// so the automatic-login path, which returns before that point, shows no progress text.
        /// </summary>
        bool isLoaded = false;

        /// <summary>
        /// Returns true when the form is ready or in welcome mode, the result of ShowMainForm for
        /// the automatic cases, and false when SetProfilePath returns "[exit]" or an exception
        /// escapes.
        /// </summary>
        public bool MainInit()
        {
            try
            {
                if (Logon.Visibility == Visibility.Collapsed)
                    return true;

                MainPath = App.getFullPath + "\\";
                LanviTra.Text = App.AppCompanyCopyRight;

                // In Windows-user mode the name field is prefilled and, when KnownUser rejects the
                // stored auto-login name and password, a profile with an empty password is created
                // for App.UserName.
                if (App.isWinUser)
                {
                    this.UserNameField.Text = App.StrToName(App.UserName, true);

                    if (!KnownUser(App.AutoLoginUserName, App.AutoLoginPassword))
                    {
                        UserPasswordField.Password = "";
                        string UserName = App.UserName;
                        string UserPsw = "";

                        App.UserPsw = "";
                        App.UserImg = "";

                        // The string "[exit]" returned by SetProfilePath is a sentinel that aborts
                        // initialisation with false.
                        string tmpPath = App.SetProfilePath(App.ProfilesPath, App.UserName);

                        if (tmpPath == "[exit]")
                            return false;
                        else
                            App.ProfilePath = tmpPath;

                        App.RssPath = App.ProfilePath + "rss.xml";
                        App.NotesPath = App.ProfilePath + "notes.xml";

                        // A failed CreateUserProfile is reported as invalid characters in the
                        // login; returning true keeps the logon form open with that message shown.
                        if (!App.CreateUserProfile(UserName, UserPsw, "", false))
                        {
                            this.ErrorStop("Регистрация отклонена", "В логине недопустимые символы");
                            return true;
                        }
                    }
                }

                // Direct entry happens for ks23, for Windows-user mode, or for stored credentials
                // that KnownUser accepts together with AutoLogin equal to "yes" in any case;
                // KnownUser also sets App.UserName and the profile paths as a side effect.
                if (App.ks23 || App.isWinUser || (KnownUser(App.AutoLoginUserName, App.AutoLoginPassword) && App.AutoLogin.ToLower() == "yes"))
                {
                    // The logon window is made invisible and unclickable before ShowMainForm so it
                    // never shows while the main form is being built.
                    canShow = false;
                    this.Opacity = 0;
                    this.IsHitTestVisible = false;
                    return ShowMainForm();
                }

                if (App.isWinUser || App.ks23)
                    return true;

                this.UserNameField.Text = App.StrToName(App.UserName, true);
                // Starts the window transparent and unclickable; FormFader_Show, run from the
                // Loaded handler, raises it to 0.9 opacity.
                FormFader_Init();

                EnterInfo.Visibility = Visibility.Visible;
                BtnLogIn.Visibility = EnterInfo.Visibility;
                BtnLogIn.IsHitTestVisible = true;

                Waiting.Visibility = Visibility.Hidden;
                Waiting2.Visibility = Waiting.Visibility;
                LanviTra.Visibility = Visibility.Visible;
                SoftWare.Visibility = LanviTra.Visibility;
                gLogin.Visibility = LanviTra.Visibility;
                gPassw.Visibility = LanviTra.Visibility;

                // Resets the string state flags that OnFadeOut reads.
                ToDoOut = "";
                ToDoIn = "";
                ToDoMove = "";

                // The four transforms get names registered on the window so animations can target
                // them; RegisterName throws for a name already registered, so a second MainInit
                // call would end in the outer catch and return false.
                ScaleTransform ScaleObj = new ScaleTransform();
                ScaleObj.ScaleY = 1;
                ScaleObj.ScaleX = 1;
                this.RegisterName("Waiting2Scale", ScaleObj);

                RotateTransform RotateObj = new RotateTransform();
                RotateObj.Angle = 0;
                this.RegisterName("Waiting2Rotate", RotateObj);

                TranslateTransform TranslateObj = new TranslateTransform();
                TranslateObj.X = 0;
                TranslateObj.Y = 0;
                this.RegisterName("Waiting2Translate", TranslateObj);

                SkewTransform SkewMe = new SkewTransform();
                SkewMe.AngleX = 0;
                SkewMe.AngleY = 0;
                this.RegisterName("Waiting2Skew", SkewMe);

                // The group order is scale, rotate, translate, skew, and this order sets how the
                // parts combine.
                TransformGroup myTransformGroup = new TransformGroup();
                myTransformGroup.Children.Add(ScaleObj);
                myTransformGroup.Children.Add(RotateObj);
                myTransformGroup.Children.Add(TranslateObj);
                myTransformGroup.Children.Add(SkewMe);
                Waiting2.RenderTransform = myTransformGroup;

                // Centering the origin makes the scale and rotation pivot around Waiting2's
                // middle.
                Waiting2.RenderTransformOrigin = new Point(0.5, 0.5);

                isLoaded = true;

                // Refreshes the photo and the login/registration label for a prefilled name; the
                // helper only acts once the Loaded event has set loaded.
                if (UserNameField.Text.Length > 0)
                {
                    this.UserNameField_TextChanged();
                }

                try
                {
                    // On small screens, where either converted dimension is 700 or less, a normal
                    // window is maximised.
                    if (this.WindowState == System.Windows.WindowState.Normal)
                        if ((App.deskHeight <= 700) || (App.deskWidth <= 700))
                        {
                            this.ShowActivated = true;
                            this.WindowState = System.Windows.WindowState.Maximized;
                        }
                }
                catch (Exception ex)
                {
                    if (App.DebugMode)
                        App.DebugMsg("СОБЫТИЕ №786:   " + ex.Message);
                }

                return true;
            }
            catch { }

            return false;
        }
        /// <summary>
        /// A Left or Top of 0 means centre: with a window 500 wide, LeftPoint = 500 / 2 - 100 =
        /// 150; note that DiMessage receives the top value before the left one.
        /// </summary>
        public void ShowMessage(string Title, string Description, string Link, int Left, int Top)
        {

            try
            {
                MsgItems.Clear();

                double LeftPoint = Left;
                double TopPoint = Top;

                if (LeftPoint == 0)
                    LeftPoint = this.LogonWindow.Width / 2 - 100;

                if (TopPoint == 0)
                    TopPoint = this.LogonWindow.Height / 2 - 100;

                DiMessage tmpMsg = new DiMessage(Title, Description, Link, TopPoint, LeftPoint);
                MsgItems.Add(tmpMsg);

                msgItems.ItemsSource = MsgItems;
            }
            catch { }
        }
        /// <summary>
        /// MsgItems is created here, once initialisation completes, so ShowMessage and the key
        /// handler find a collection to clear.
        /// </summary>
        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);

            try
            {
                MsgItems = new ObservableCollection<DiMessage>();
            }
            catch { }
        }
        #endregion
        #region КОНТРОЛЬ КОМПОНЕНТОВ
        /// <summary>
        /// Set by isUserExists and forced true by LogonCheck for an empty name; it decides whether
        /// LogonCheck runs the registration wizard and which error text is shown.
        /// </summary>
        bool isNewUser = false;
        /// <summary>
        /// True for ks23 or Windows-user mode whatever the name; otherwise the profile folder and
        /// its config file must both exist, so an empty name gives false; as a side effect it sets
        /// EnterInfo's label and isNewUser, and a null name ends in the catch, leaving both
        /// unchanged.
        /// </summary>
        public bool isUserExists(string userName)
        {
            bool result = false;

            try
            {
                if ((App.ks23) || (App.isWinUser))
                    result = true;
                else if (userName.Length > 0)
                    result = (Directory.Exists(App.ProfilesPath + userName))
                       && (App.SafeFileExists(App.ProfilesPath + userName + "\\" + App.ConfigFileName));

                if (result)
                {
                    this.EnterInfo.Text = "вход ";
                    isNewUser = false;
                }
                else
                {
                    this.EnterInfo.Text = "регистрация ";
                    isNewUser = true;
                }
            }
            catch { }
            return result;
        }
        #endregion
        #region КОНРОЛЬ ВВОДА/ПОДСКАЗОК
        /// <summary>
        /// The lblUsr and lblPwd labels act as placeholders; these handlers hide the hint for the
        /// field being used and show the other, which appears only while its field is empty and
        /// unfocused.
        /// </summary>
        private void UserPasswordField_PasswordChanged(object sender, RoutedEventArgs e)
        {
            this.HidePswHint();
        }
        private void lblPwd_MouseEnter(object sender, MouseEventArgs e)
        {
            this.HideUsrHint();
            this.HidePswHint();
        }
        private void Grid_MouseEnter(object sender, MouseEventArgs e)
        {
            this.ShowUsrHint();
            this.ShowPswHint();
        }
        private void UserNameField_GotFocus(object sender, RoutedEventArgs e)
        {
            this.HideUsrHint();
            this.ShowPswHint();
        }
        private void UserPasswordField_GotFocus(object sender, RoutedEventArgs e)
        {
            this.ShowUsrHint();
            this.HidePswHint();
        }
        /// <summary>
        /// Guarded by loaded, so it does nothing before the window's Loaded event.
        /// </summary>
        private void HidePswHint()
        {
            if (!loaded) return;
            lblPwd.Visibility = Visibility.Hidden;
        }
        private void HideUsrHint()
        {
            if (!loaded) return;
            try
            {
                this.lblUsr.Visibility = Visibility.Hidden;
            }
            catch { }
        }
        private void lblUsr_MouseEnter(object sender, MouseEventArgs e)
        {
            this.HideUsrHint();
            this.ShowPswHint();
        }
        private void lblPassword_MouseEnter(object sender, MouseEventArgs e)
        {
            this.ShowUsrHint();
            this.HidePswHint();
        }
        private void Button_GotFocus(object sender, RoutedEventArgs e)
        {
            this.ShowUsrHint();
            this.ShowPswHint();
        }
        /// <summary>
        /// While the logon panel is active, re-asserts keyboard focus on whichever field holds
        /// logical focus so typing keeps reaching it.
        /// </summary>
        private void Grid_MouseMove(object sender, MouseEventArgs e)
        {
            if (!loaded) return;
            try
            {
                if (Logon.Visibility == Visibility.Collapsed) return;

                if (UserNameField.IsFocused)
                    Keyboard.Focus(UserNameField);

                if (UserPasswordField.IsFocused)
                    Keyboard.Focus(UserPasswordField);
            }
            catch { }
        }
        private void lblPwd_MouseMove(object sender, MouseEventArgs e)
        {

        }
        #endregion
        #region РАБОТА С МЕНЮ

        /// <summary>
        /// String state flags; the values the code here compares against are "AppClose",
        /// "FadeOutUserNameField", "LoginEnter", "LoginGood" and the empty string.
        /// </summary>
        string ToDoOut;
        string ToDoIn;
        string ToDoMove;

        private void OnFadeOut()
        {
            if (!loaded) return;
            try
            {
                if (ToDoOut == "AppClose")
                    System.Environment.Exit(0);

                if (ToDoOut == "FadeOutUserNameField")
                    ToDoMove = "LoginGood";

                ToDoOut = "";
            }
            catch { }
        }

        private void OnFadeIn(object sender, EventArgs e)
        {
            if (ToDoIn == "")
                ToDoIn = "";
        }

        private void OnMoveObj(object sender, EventArgs e)
        {
            if (ToDoMove == "LoginEnter")
            {
                ToDoMove = "";
            }

            if (ToDoMove == "LoginGood")
            {
                ToDoMove = "";
            }
        }

        /// <summary>
        /// Enter clears any message and starts a logon attempt; Escape only clears the message;
        /// both are ignored while an attempt is in progress.
        /// </summary>
        private void UserNameField_KeyDown(object sender, KeyEventArgs e)
        {
            if (!loaded) return;
            try
            {
                if (Logon.Visibility == Visibility.Collapsed) return;

                if (isLogonEnter) return;

                if (e.Key == Key.Enter)
                {
                    MsgItems.Clear();
                    this.LogonEnter();
                }
                if (e.Key == Key.Escape)
                {
                    MsgItems.Clear();
                }
            }
            catch { }
        }
        private void HideLogonForm()
        {
            if (!loaded) return;
            try
            {
                LogonWindow.Hide();
            }
            catch { }
        }
        private void ShowUsrHint()
        {
            if (!loaded) return;
            try
            {
                // The non-short-circuit & evaluates both tests; the hint is shown only for an
                // empty, unfocused field and is never hidden here.
                if ((UserNameField.Text == "") & (UserNameField.IsFocused == false))
                    lblUsr.Visibility = Visibility.Visible;

                this.RefreshElement();
                this.InvalidateVisual();
            }
            catch { }
        }
        private void ShowPswHint()
        {
            if (!loaded) return;
            try
            {
                if ((UserPasswordField.Password == "") & (UserPasswordField.IsFocused == false))
                    lblPwd.Visibility = Visibility.Visible;

                this.RefreshElement();
                this.InvalidateVisual();
            }
            catch { }
        }

        /// <summary>
        /// Builds and shows App.mainform in ten gauge steps, then closes this window; returns true
        /// on success or in welcome mode, and false after shutting the application down when the
        /// main form cannot be created or loaded. Most steps only log in debug mode and continue on
        /// failure.
        /// </summary>
        bool ShowMainForm()
        {
            try
            {
                if (Logon.Visibility == Visibility.Collapsed)
                    return true;

                try
                {
                    // The previous Last_Logon value is read into App.LastLogon before being
                    // overwritten with the current time, so the order of these two calls matters.
                    App.LastLogon = App.getConfig("profile", "Last_Logon");
                    App.setConfig("profile", "Last_Logon", App.DateTimeToStr(DateTime.Now));
                }
                catch (Exception ex)
                {
                    if (App.DebugMode)
                        App.DebugMsg("СОБЫТИЕ №787:   " + ex.Message);
                }

                #region КОНТРОЛЬ СОЗДАНИЯ ПРОФИЛЯ ПОЛЬЗОВАТЕЛЯ И ЗАПУСКА ПРИЛОЖЕНИЯ
                try
                {
                    // The profiles root is created before the user's own folder; failures are only
                    // logged.
                    if (!Directory.Exists(App.ProfilesPath))
                        Directory.CreateDirectory(App.ProfilesPath);

                    if (!Directory.Exists(App.ProfilePath))
                        Directory.CreateDirectory(App.ProfilePath);
                }
                catch (Exception ex)
                {
                    if (App.DebugMode)
                        App.DebugMsg("СОБЫТИЕ №788:   " + ex.Message);
                }

                try
                {
                    App.setConfig("global", "Last_Login", App.UserName);
                }
                catch (Exception ex)
                {
                    if (App.DebugMode)
                        App.DebugMsg("СОБЫТИЕ №789:   " + ex.Message);
                }
                try
                {
                    this.IsHitTestVisible = false;
                }
                catch (Exception ex)
                {
                    if (App.DebugMode)
                        App.DebugMsg("СОБЫТИЕ №790:   " + ex.Message);
                }

                // Step 1 appends a dot to the waiting text; from step 2 on, ShowGauge replaces it
                // with the greeting.
                this.ShowGauge(1);

                try
                {
                    App.mainform = new MainForm();
                    // The event is signalled right after the MainForm object is constructed,
                    // before its creation check runs.
                    mainform_StartWaitEvent.Set();
                    // A false result from MainForm_Created shows the failure through
                    // App.CanNotRunSyleRa(1) and shuts down.
                    if (!App.mainform.MainForm_Created())
                    {
                        App.CanNotRunSyleRa(1);
                        Application.Current.Shutdown();
                        return false;
                    }

                    this.ShowGauge(2);

                    // A main form that must not be shown starts transparent; making it the
                    // application's MainWindow also means the DPI lookup after Show reads the main
                    // form instead of this window.
                    if (!App.mainform.canShow)
                        App.mainform.Opacity = 0;

                    Application.Current.MainWindow = App.mainform;
                }
                catch (Exception ex)
                {
                    // Unlike the other handlers, this message is passed to DebugMsg whatever
                    // App.DebugMode says.
                    App.DebugMsg("СОБЫТИЕ №1721:   " + App.CanNotRunSyleRa(2) + "\r\n\r\n" + ex.Message);
                    Application.Current.Shutdown();
                    return false;
                }

                this.ShowGauge(3);
                try
                {
                    // MainFormLoaded returning false or throwing both end the application.
                    if (!App.mainform.MainFormLoaded())
                    {
                        Application.Current.Shutdown();
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    if (App.DebugMode)
                        App.DebugMsg("СОБЫТИЕ №1742:   " + ex.Message);
                    Application.Current.Shutdown();
                    return false;
                }

                this.ShowGauge(4);
                try
                {
                    App.mainform.OpenWindowState();
                }
                catch (Exception ex)
                {
                    if (App.DebugMode)
                        App.DebugMsg("СОБЫТИЕ №792:   " + ex.Message);
                }

                this.ShowGauge(5);
                try
                {
                    // canShow decides the path: a visible form records wasShown and restores its
                    // saved placement; a hidden one records wasShown false and, with
                    // MinimizeToTray on, takes its taskbar presence from MinToTask.
                    if (App.mainform.canShow)
                    {
                        App.mainform.wasShown = true;
                        try
                        {
                            App.mainform.OpenWindowPlace();
                        }
                        catch (Exception ex)
                        {
                            if (App.DebugMode)
                                App.DebugMsg("СОБЫТИЕ №793:   " + ex.Message);
                        }
                    }
                    else
                    {
                        App.mainform.wasShown = false;
                        try
                        {
                            if (App.MinimizeToTray)
                                App.mainform.ShowInTaskbar = App.MinToTask;
                        }
                        catch (Exception ex)
                        {
                            if (App.DebugMode)
                                App.DebugMsg("СОБЫТИЕ №794:   " + ex.Message);
                        }
                    }

                    this.ShowGauge(6);
                    try
                    {
                        App.mainform.SectionFromSession();
                    }
                    catch (Exception ex)
                    {
                        if (App.DebugMode)
                            App.DebugMsg("СОБЫТИЕ №795:   " + ex.Message);
                    }
                }
                catch (Exception ex)
                {
                    if (App.DebugMode)
                        App.DebugMsg("СОБЫТИЕ №796:   " + ex.Message);
                }

                try
                {
                    // The form is shown even when canShow is false and collapsed afterwards.
                    App.mainform.Show();

                    try
                    {
                        // Same one-time DPI conversion as in the constructor; MainWindow is now
                        // the shown main form, so it has a presentation source.
                        if (App.deskWidth == System.Windows.Forms.Screen.PrimaryScreen.Bounds.Width)
                            if (App.deskHeight == System.Windows.Forms.Screen.PrimaryScreen.Bounds.Height)
                            {
                                var M = System.Windows.PresentationSource.FromVisual(System.Windows.Application.Current.MainWindow).CompositionTarget.TransformToDevice;
                                double dpiWidthFactor = M.M11;
                                double dpiHeightFactor = M.M22;

                                App.deskWidth = (int)(App.deskWidth / dpiWidthFactor);
                                App.deskHeight = (int)(App.deskHeight / dpiHeightFactor);
                            }

                        // Window and mail editor sizes are clamped to one unit below the desk
                        // size, e.g. a width of 1400 on a 1280 desk becomes 1279.
                        if (App.mainform.Width >= App.deskWidth) App.mainform.Width = App.deskWidth - 1;
                        if (App.mainform.Height >= App.deskHeight) App.mainform.Height = App.deskHeight - 1;

                        if (App.MailEditorWidth >= App.deskWidth) App.MailEditorWidth = App.deskWidth - 1;
                        if (App.MailEditorHeight >= App.deskHeight) App.MailEditorHeight = App.deskHeight - 1;

                        if (!App.MinimizeToTray)
                            App.mainform.ShowInTaskbar = true;

                        if (!App.mainform.canShow)
                            App.mainform.Visibility = Visibility.Collapsed;
                    }
                    catch (Exception ex)
                    {
                        if (App.DebugMode)
                            App.DebugMsg("СОБЫТИЕ №572:   " + ex.Message);
                    }
                }
                catch (Exception ex1)
                {
                    // If Show fails, the main form is marked not loaded, the application is
                    // restarted through App.RestartApp and this instance shuts down.
                    try
                    {
                        App.mainform.isLoad = false;
                    }
                    catch (Exception ex2)
                    {
                        if (App.DebugMode)
                            App.DebugMsg("СОБЫТИЕ №797:   " + ex2.Message);
                    }

                    if (App.DebugMode)
                        App.DebugMsg("СОБЫТИЕ №294:   " + ex1.Message);

                    App.RestartApp();
                    Application.Current.Shutdown();
                    return false;
                }

                this.ShowGauge(7);
                try
                {
                    App.mainform.mStartup.IsChecked = App.IsStartup();
                }
                catch (Exception ex)
                {
                    if (App.DebugMode)
                        App.DebugMsg("СОБЫТИЕ №798:   " + ex.Message);
                }

                // The mMailTo item is hidden unless the process runs as a local administrator.
                if (!App.IsRunningAsLocalAdmin())
                {
                    App.mainform.mMailTo.Visibility = Visibility.Collapsed;
                }

                // ChgMailTo is held false while IsChecked is set and set back to true afterwards,
                // even when IsMailTo throws.
                App.mainform.ChgMailTo = false;
                try
                {
                    App.mainform.mMailTo.IsChecked = App.IsMailTo();
                }
                catch { }
                App.mainform.ChgMailTo = true;

                try
                {
                    // Any AutoLogin value other than "yes" or "no" in any case, including empty,
                    // is replaced by "No" and this window is collapsed; a null value throws and is
                    // only logged.
                    if ((App.AutoLogin.Length == 0) || ((App.AutoLogin.ToLower() != "yes") && (App.AutoLogin.ToLower() != "no")))
                    {
                        this.Visibility = Visibility.Collapsed;
                        try
                        {
                            App.AutoLogin = "No";
                        }
                        catch (Exception ex)
                        {
                            if (App.DebugMode)
                                App.DebugMsg("СОБЫТИЕ №799:   " + ex.Message);
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (App.DebugMode)
                        App.DebugMsg("СОБЫТИЕ №801:   " + ex.Message);
                }

                this.ShowGauge(8);
                try
                {
                    App.mainform.mAutologin.IsChecked = App.AutoLogin.ToLower() == "yes";
                }
                catch (Exception ex)
                {
                    if (App.DebugMode)
                        App.DebugMsg("СОБЫТИЕ №802:   " + ex.Message);
                }

                this.ShowGauge(9);
                try
                {
                    App.mainform.isLoad = true;
                    // A search folder restored by LoadSearchFolders loaded no list while isLoad was false.
                    if (App.mainform.SF)
                    {
                        App.mainform.LoadMailList(App.mainform.SelItem, -1);
                    }
                }
                catch (Exception ex)
                {
                    if (App.DebugMode)
                        App.DebugMsg("СОБЫТИЕ №803:   " + ex.Message);
                }

                this.ShowGauge(10);
                // FirstState is cleared only when the form was shown and is not minimised.
                if ((App.mainform.wasShown) && (App.mainform.WindowState != System.Windows.WindowState.Minimized))
                    App.mainform.FirstState = false;

                #region ПЕРВЫЙ ЗАПУСК И СИНХРОНИЗАЦИЯ

                try
                {
                    if (App.mainform != null)
                        App.mainform.AskSetMailTo();
                }
                catch { }

                try
                {
                    // The send/receive timer starts only when App.CurrentUser is empty; both calls
                    // share one try, so if starting the timer throws, this window is not closed.
                    if (App.CurrentUser.Length == 0)
                        App.mainform.SendReceiveTimer.Start();

                    this.Close();
                }
                catch (Exception ex)
                {
                    if (App.DebugMode)
                        App.DebugMsg("СОБЫТИЕ №804:   " + ex.Message);
                }
                #endregion
                #endregion

                return true;
            }
            catch { }

            return false;
        }
        private void EnterInfo_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {

        }

        /// <summary>
        /// Undoes the locked state set by LogonEnter, shows a message only when both strings are
        /// non-empty, and re-runs isUserExists so EnterInfo and isNewUser match the current name;
        /// isLogonEnter is left for the caller to clear.
        /// </summary>
        private void ErrorStop(string errTitle, string errMessage)
        {
            try
            {
                Waiting.Visibility = Visibility.Hidden;
                Waiting2.Visibility = Waiting.Visibility;
                LanviTra.Visibility = Visibility.Visible;
                SoftWare.Visibility = LanviTra.Visibility;
                gLogin.Visibility = LanviTra.Visibility;
                gPassw.Visibility = LanviTra.Visibility;

                EnterInfo.Visibility = Visibility.Visible;
                BtnLogIn.Visibility = EnterInfo.Visibility;
                BtnLogIn.IsHitTestVisible = true;

                if ((errTitle.Length > 0) && (errMessage.Length > 0))
                    this.ShowMessage(errTitle, errMessage, "", 0, 0);

                this.UserNameField.IsHitTestVisible = true;
                this.UserNameField.IsEnabled = true;

                this.UserPasswordField.IsHitTestVisible = true;
                this.UserPasswordField.IsEnabled = true;

                this.isUserExists(UserNameField.Text.ToLower());

                this.Show();
                this.IsHitTestVisible = true;
                this.Focus();
                this.Topmost = false;

                this.RefreshElement();
                this.InvalidateVisual();
            }
            catch (Exception ex)
            {
                if (App.DebugMode)
                    App.DebugMsg("СОБЫТИЕ №805:   " + ex.Message);
            }
        }

        /// <summary>
        /// The button path checks loaded, the Logon panel and isLogonEnter before starting an
        /// attempt.
        /// </summary>
        private void LogonEnterClick(object sender, RoutedEventArgs e)
        {
            if (!loaded) return;
            try
            {
                if (Logon.Visibility == Visibility.Collapsed) return;

                if (isLogonEnter)
                    return;

                this.LogonEnter();
            }
            catch { }
        }

        /// <summary>
        /// Each activation focuses the first empty field: the name first, then the password; with
        /// both filled, focus is left where it is.
        /// </summary>
        private void LogonWindow_Activated(object sender, EventArgs e)
        {
            try
            {
                if (Logon.Visibility == Visibility.Collapsed) return;

                if (UserNameField.Text.Length == 0)
                    UserNameField.Focus();
                else if (UserPasswordField.Password.Length == 0)
                    UserPasswordField.Focus();
            }
            catch (Exception ex)
            {
                if (App.DebugMode)
                    App.DebugMsg("СОБЫТИЕ №806:   " + ex.Message);
            }
        }

        /// <summary>
        /// Transparent and unclickable until FormFader_Show runs.
        /// </summary>
        private void FormFader_Init()
        {
            try
            {
                this.Opacity = 0;
                this.IsHitTestVisible = false;
            }
            catch (Exception ex)
            {
                if (App.DebugMode)
                    App.DebugMsg("СОБЫТИЕ №807:   " + ex.Message);
            }
        }
        bool FormFaderShow = true;
        bool CloseOnFade = true;

        /// <summary>
        /// Raises opacity to 0.9 and, through setFormShow, makes the window clickable unless a
        /// logon attempt is running.
        /// </summary>
        public void FormFader_Show()
        {
            try
            {
                this.Opacity = 0.9;
                setFormShow();
            }
            catch (Exception ex)
            {
                if (App.DebugMode)
                    App.DebugMsg("СОБЫТИЕ №808:   " + ex.Message);
            }

        }
        /// <summary>
        /// The flag is stored for OnFormFader; the window is collapsed only when it is true.
        /// </summary>
        public void FormFader_Hide(bool closeOnFade)
        {
            try
            {
                CloseOnFade = closeOnFade;
                if (CloseOnFade)
                {
                    this.Visibility = Visibility.Collapsed;
                }
            }
            catch { }
        }

        private void OnFormFader()
        {
            try
            {
                if (Logon.Visibility == Visibility.Collapsed) return;
                if (FormFaderShow)
                {
                    setFormShow();
                }
                else
                {
                    if (CloseOnFade)
                    {
                        this.Visibility = Visibility.Collapsed;
                    }
                }
            }
            catch { }
        }
        /// <summary>
        /// Hides the window, freezes and releases the profile image and collapses the form before
        /// focusing the main form; all of this sits in one try, so an exception at any step skips
        /// the rest.
        /// </summary>
        public void CloseForm()
        {
            try
            {
                if (Logon.Visibility == Visibility.Collapsed) return;
                try
                {
                    Hide();
                    ImgProfile.Source.Freeze();
                    ImgProfile.Source = null;
                    FormFader_Hide(true);

                    App.mainform.Focus();
                }
                catch { }
            }
            catch { }

        }
        #endregion

        /// <summary>
        /// Unlike the other entry points it does not test loaded, but LogonEnter still returns when
        /// the Logon panel is collapsed.
        /// </summary>
        private void EnterInfo_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (isLogonEnter)
                return;

            this.LogonEnter();
        }

        /// <summary>
        /// Stays 0 unless a welcome button sets 1 to 4 before closing the dialog with DialogResult
        /// true.
        /// </summary>
        public int WelcomeWay = 0;
        public bool canShow = true;

        /// <summary>
        /// Created unsignalled; ShowMainForm signals it once the MainForm object exists.
        /// </summary>
        AutoResetEvent mainform_StartWaitEvent = new AutoResetEvent(false);

        /// <summary>
        /// Does nothing in welcome mode or before MainInit finished; steps 0 and 1 append a dot and
        /// step 2 and above show the greeting, e.g. LogonCheck's step 0 plus ShowMainForm's step 1
        /// give two dots before the greeting.
        /// </summary>
        public void ShowGauge(int step)
        {
            try
            {
                if (Logon.Visibility == Visibility.Collapsed) return;
                if (isLoaded == false) return;

                try
                {
                    if (step >= 2)
                        this.Waiting.Text = App.HelloWithUserName();
                    else
                        this.Waiting.Text = this.Waiting.Text + ".";
                }
                catch { }

            }
            catch { }
        }

        /// <summary>
        /// loaded is set before the panel check, so the guarded handlers work in both modes.
        /// </summary>
        private void LogonWindow_Loaded(object sender, RoutedEventArgs e)
        {
            loaded = true;
            try
            {
                if (Logon.Visibility == Visibility.Collapsed) return;
                this.FormFader_Show();
            }
            catch { }
        }

        public bool loaded = false;

        /// <summary>
        /// Skipped while a logon attempt runs, so fading in cannot make the locked form clickable
        /// again.
        /// </summary>
        private void setFormShow()
        {
            try
            {
                if (Logon.Visibility == Visibility.Collapsed) return;
                if (isLogonEnter) return;

                try
                {
                    this.IsHitTestVisible = true;
                    this.Focus();
                    this.Topmost = false;
                }
                catch (Exception ex)
                {
                    if (App.DebugMode)
                        App.DebugMsg("СОБЫТИЕ №809:   " + ex.Message);
                }
            }
            catch { }
        }

        /// <summary>
        /// The flag is set before any other work so a second Enter or click cannot start a parallel
        /// attempt; the form is then locked, the waiting text shown, and LogonCheck runs
        /// synchronously.
        /// </summary>
        public void LogonEnter()
        {
            try
            {
                if (Logon.Visibility == Visibility.Collapsed) return;

                if (isLogonEnter) return;
                isLogonEnter = true;

                this.IsHitTestVisible = false;

                LanviTra.Visibility = Visibility.Hidden;
                SoftWare.Visibility = LanviTra.Visibility;

                EnterInfo.Visibility = Visibility.Hidden;
                BtnLogIn.Visibility = EnterInfo.Visibility;
                BtnLogIn.IsHitTestVisible = false;

                Waiting.Visibility = Visibility.Visible;
                Waiting2.Visibility = Waiting.Visibility;
                // The field groups copy LanviTra's visibility, which was just set to Hidden.
                gLogin.Visibility = LanviTra.Visibility;
                gPassw.Visibility = LanviTra.Visibility;

                UserNameField.IsHitTestVisible = false;
                UserNameField.IsEnabled = false;

                UserPasswordField.IsHitTestVisible = false;
                UserPasswordField.IsEnabled = false;

                try
                {
                    this.RefreshElement();
                    this.InvalidateVisual();
                }
                catch (Exception ex)
                {
                    if (App.DebugMode)
                        App.DebugMsg("СОБЫТИЕ №810:   " + ex.Message);
                }

                this.LogonCheck();

            }
            catch { }
        }
        /// <summary>
        /// Returns true when the attempt ended with an error shown or the main form was opened, and
        /// false when a profile path is "[exit]", ShowMainForm fails or an exception escapes.
        /// </summary>
        private bool LogonCheck()
        {
            try
            {
                if (Logon.Visibility == Visibility.Collapsed)
                    return true;

                this.HideUsrHint();
                this.HidePswHint();

                string UserName = UserNameField.Text.ToLower();
                string UserPsw = UserPasswordField.Password;

                // An empty name always goes through the registration wizard.
                if (UserName.Length == 0)
                    isNewUser = true;

                #region КОНТРОЛЬ НОВОГО ПОЛЬЗОВАТЕЛЯ

                // The wizard is prefilled with the typed name and password while this window is
                // hidden; App.canTopInfo is false only while the modal dialog is open.
                if (isNewUser)
                {
                    WizardMB2 wizMB = new WizardMB2();

                    this.Hide();
                    wizMB.uLogin.Text = App.StrToName(UserName, true);
                    wizMB.uPassword.Password = UserPsw;

                    App.PlaySound("dialogue");
                    App.canTopInfo = false;
                    bool? dialogResult = wizMB.ShowDialog();
                    App.canTopInfo = true;
                    string UserPhoto = "";

                    if (dialogResult == true)
                    {
                        UserName = wizMB.uLogin.Text.ToLower();
                        UserPsw = wizMB.uPassword.Password;
                        // The chosen photo path travels in the wizard image's Tag.
                        UserPhoto = wizMB.ImgProfile.Tag.ToString();

                        ImgProfile.Source = null;

                        // The photo is kept only if the path is non-empty and the file exists;
                        // otherwise it is cleared so the profile is created without one.
                        if ((UserPhoto.Length > 0) && (App.SafeFileExists(UserPhoto)))
                            ImgProfile.Source = App.ImageFromFile(UserPhoto);
                        else
                            UserPhoto = "";

                        try
                        {
                            wizMB.Close();
                        }
                        catch (Exception ex)
                        {
                            if (App.DebugMode)
                                App.DebugMsg("СОБЫТИЕ №811:   " + ex.Message);
                        }

                        // App.UserName comes from the field after StrToName formatting,
                        // lowercased, so it may differ from the raw wizard text.
                        this.UserNameField.Text = App.StrToName(UserName, true);
                        this.UserPasswordField.Password = UserPsw;

                        App.UserName = this.UserNameField.Text.ToLower();
                        App.UserPsw = this.UserPasswordField.Password;
                        App.UserImg = UserPhoto;

                        string tmpPath = App.SetProfilePath(App.ProfilesPath, App.UserName);

                        if (tmpPath == "[exit]")
                            return false;
                        else
                            App.ProfilePath = tmpPath;

                        App.RssPath = App.ProfilePath + "rss.xml";
                        App.NotesPath = App.ProfilePath + "notes.xml";

                        if (!App.CreateUserProfile(UserName, UserPsw, UserPhoto, false))
                        {
                            this.ErrorStop("Регистрация отклонена", "В логине недопустимые символы");
                            isLogonEnter = false;
                            return true;
                        }
                    }
                    else
                    {
                        // Cancelling the wizard restores the form with no message, since ErrorStop
                        // shows one only for non-empty strings.
                        this.ErrorStop("", "");
                        try
                        {
                            wizMB.Close();
                        }
                        catch (Exception ex)
                        {
                            if (App.DebugMode)
                                App.DebugMsg("СОБЫТИЕ №812:   " + ex.Message);
                        }
                        isLogonEnter = false;
                        return true;
                    }
                }

                #endregion

                // The same check runs after a registration, so a newly created profile must pass
                // KnownUser before the main form opens.
                if (KnownUser(UserNameField.Text.ToLower(), UserPasswordField.Password))
                {
                    ShowGauge(0);
                    MsgItems.Clear();

                    // Disabling Logon keeps the logon panel inert while ShowMainForm builds the
                    // main form.
                    Logon.IsEnabled = false;
                    canShow = false;

                    #region Отображение главного окна

                    return this.ShowMainForm();

                    #endregion
                }
                else
                {
                    // The error text depends on whether this attempt was a registration.
                    if (isNewUser)
                        this.ErrorStop("Регистрация отклонена", "Попробуйте заново");
                    else
                        this.ErrorStop("Авторизация отклонена", "Введите верный пароль");

                    isLogonEnter = false;
                    return true;
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Snapshots App.UserName, App.UserPsw and App.ProfilePath, then sets them to the candidate
        /// before reading the profile; on any rejection or exception the snapshot is restored,
        /// except that the first "[exit]" branch restores only name and password because
        /// ProfilePath was not yet changed.
        /// </summary>
        private bool KnownUser(string UsrName, string UserPsw)
        {
            string OldUserName = App.UserName;
            string OldUserPsw = App.UserPsw;
            string OldProfilePath = App.ProfilePath;

            try
            {
                // An empty name is rejected before any App state changes.
                if (UsrName.Length == 0)
                    return false;

                App.UserName = UsrName;
                App.UserPsw = UserPsw;

                string tmpPath = App.SetProfilePath(App.ProfilesPath, App.UserName);

                if (tmpPath == "[exit]")
                {
                    App.UserName = OldUserName;
                    App.UserPsw = OldUserPsw;
                    return false;
                }
                else
                    App.ProfilePath = tmpPath;

                // The & evaluates both sides, so the stored "Password" is read and decoded even
                // when the profile is missing; in Windows-user mode the password is not compared.
                bool result = (this.isUserExists(UsrName))
                    & ((App.isWinUser) || (App.UserPsw == App.DecodeString(App.getConfig("profile", "Password"))));

                if (result)
                {
                    string UserPhoto = App.GetUserPhotoFile(UsrName);

                    // App.UserImg is replaced only by an existing photo file; otherwise it keeps
                    // its previous value.
                    if ((UserPhoto.Length > 0) && (App.SafeFileExists(UserPhoto)))
                        App.UserImg = UserPhoto;

                    if (App.SetProfilePath(App.ProfilesPath, App.UserName) == "[exit]")
                    {
                        App.UserName = OldUserName;
                        App.UserPsw = OldUserPsw;
                        App.ProfilePath = OldProfilePath;
                        return false;
                    }
                    else
                        App.ProfilePath = tmpPath;

                    // The RSS and notes files live directly inside the accepted profile folder.
                    App.RssPath = App.ProfilePath + "rss.xml";
                    App.NotesPath = App.ProfilePath + "notes.xml";
                }
                else
                {
                    App.UserName = OldUserName;
                    App.UserPsw = OldUserPsw;
                    App.ProfilePath = OldProfilePath;
                }

                return result;
            }
            catch
            {
                App.UserName = OldUserName;
                App.UserPsw = OldUserPsw;
                App.ProfilePath = OldProfilePath;
                return false;
            }
        }

        private void UserNameField_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!loaded) return;
            try
            {
                if (Logon.Visibility == Visibility.Collapsed) return;
                this.UserNameField_TextChanged();
            }
            catch { }

        }

        /// <summary>
        /// Looks up the typed name's photo and profile as it changes; ImgProfile shows an existing
        /// photo, otherwise bgProfile is shown only when isUserExists reported the profile as
        /// present.
        /// </summary>
        private void UserNameField_TextChanged()
        {
            if (!loaded) return;
            try
            {
                if (Logon.Visibility == Visibility.Collapsed) return;

                this.HideUsrHint();

                string UserPhoto;
                string newUsrName = UserNameField.Text.ToLower();

                UserPhoto = App.GetUserPhotoFile(newUsrName);

                // isUsrNew receives isUserExists's result, so it is true when the profile exists;
                // the call also updates EnterInfo and isNewUser.
                bool isUsrNew = this.isUserExists(newUsrName);

                if ((UserPhoto.Length > 0) && (App.SafeFileExists(UserPhoto)))
                {
                    this.bgProfile.Opacity = 0;
                    this.ImgProfile.Opacity = 1;

                    this.ImgProfile.Source = App.ImageFromFile(UserPhoto);

                    ToDoIn = "";
                    this.OnFadeOut();
                }
                else
                {
                    if (isUsrNew)
                        this.bgProfile.Opacity = 1;
                    else
                        this.bgProfile.Opacity = 0;

                    this.ImgProfile.Opacity = 0;
                    this.ImgProfile.Source = null;

                    ToDoIn = "";
                    ToDoOut = "";

                    this.OnFadeOut();
                }
            }
            catch { }
        }
        private void LogonWindow_Closed(object sender, EventArgs e)
        {

        }

        private void help_executed(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                if (Logon.Visibility == Visibility.Collapsed) return;
                // The help topic is the type's full name after the first dot, e.g. "PridaTix.Main"
                // gives "Main".
                App.ShowHelp(this.GetType().ToString().Substring(this.GetType().ToString().IndexOf(".") + 1));
            }
            catch { }
        }

        private void help_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (Logon.Visibility == Visibility.Collapsed) return;
                // Passes null event args, which help_executed does not read.
                this.help_executed(sender, null);
            }
            catch { }
        }

        /// <summary>
        /// Each welcome button stores its choice in WelcomeWay (1 create, 2 and 3 the two imports,
        /// 4 the last import) and closes through DialogResult; setting DialogResult throws when the
        /// window was not opened with ShowDialog, and the catch swallows that.
        /// </summary>
        private void prfCreate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                WelcomeWay = 1;
                this.DialogResult = true;
            }
            catch { }
        }

        private void prfImportFile_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                WelcomeWay = 2;
                this.DialogResult = true;
            }
            catch { }
        }

        private void prfImportFolder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                WelcomeWay = 3;
                this.DialogResult = true;
            }
            catch { }
        }

        private void prfImportDipostCA_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                WelcomeWay = 4;
                this.DialogResult = true;
            }
            catch { }
        }
    }

    #endregion
}
