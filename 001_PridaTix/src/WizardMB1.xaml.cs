/*
 * Drives a multi-page dialog that sets up a new mail account: the e-mail identity, a connection
 * resource, that resource's server or modem parameters and the mailbox folder tree, and at the end
 * it writes the mailbox files. Every Next or Back press goes through btnNavigate, which validates
 * the page being left, picks the page to show and updates the button captions, the Finish button
 * and the logo. Resources are read from and written to the shared App.path_blank_resources file
 * (UpdateResources, LoadResource, SaveResource), and folders move between
 * App.path_blank_mailfolders and the MailFolders tree (UpdateMailfolders, SaveMailFolders). Flags
 * such as New, Ajust, isNewRes and the KnownSel fields carry state from one handler to the next,
 * so the order in which handlers run matters. CreateMailBox runs last, from Next on the final
 * page, from Finish or from Enter in the password box, and builds a per-address directory holding
 * its own folder, mailbox and resource files.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Linq;
using System.Xml.Linq;
using System.Collections.Generic;
using System.IO;
using Telerik.Windows;
using Telerik.Windows.Controls;
using DP_WPF.Controls;

namespace PridaTix
{

    public partial class WizardMB1 : Window
    {
        /// <summary>
        /// Window-level zoom factor with a default of 1.0. Both callbacks pass through to the
        /// instance methods below, so a derived window can change how the value is clamped or react
        /// when it changes.
        /// </summary>
        public static readonly DependencyProperty ScaleValueProperty =
            DependencyProperty.Register(
                "ScaleValue",
                typeof(double),
                typeof(WizardMB1),
                new UIPropertyMetadata(
                    1.0,
                    new PropertyChangedCallback(WizardMB1.OnScaleValueChanged),
                    new CoerceValueCallback(WizardMB1.OnCoerceScaleValue)));

        /// <summary>
        /// Static coerce callback. It hands the value to the instance override when the object is a
        /// WizardMB1 and returns the value unchanged for any other object.
        /// </summary>
        private static object OnCoerceScaleValue(DependencyObject o, object value)
        {
            WizardMB1 mainWindow = o as WizardMB1;
            if (mainWindow != null)
                return mainWindow.OnCoerceScaleValue((double)value);
            else
                return value;
        }

        /// <summary>
        /// Static change callback. It forwards old and new values to the virtual instance hook, and
        /// only when the object is a WizardMB1.
        /// </summary>
        private static void OnScaleValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            WizardMB1 mainWindow = o as WizardMB1;
            if (mainWindow != null)
                mainWindow.OnScaleValueChanged((double)e.OldValue, (double)e.NewValue);
        }

        /// <summary>
        /// Clamps the stored scale. NaN becomes 1.0 and anything below 0.1 is raised to 0.1. For
        /// example, 0.05 is stored as 0.1, while 1.5 is left as it is.
        /// </summary>
        protected virtual double OnCoerceScaleValue(double value)
        {
            if (double.IsNaN(value))
                return 1.0f;

            value = Math.Max(0.1, value);
            return value;
        }

        /// <summary>
        /// Empty hook that derived windows can override to react to a new scale.
        /// </summary>
        protected virtual void OnScaleValueChanged(double oldValue, double newValue)
        {
        }

        /// <summary>
        /// The getter reads the dependency property. The setter also applies the scale to
        /// ApplicationScaleTransform and resizes the window, so setting the CLR property and
        /// calling SetValue directly do not have the same effect.
        /// </summary>
        public double ScaleValue
        {
            get
            {
                return (double)GetValue(ScaleValueProperty);
            }
            set
            {
                // A value of exactly 1.0 is skipped entirely: nothing is stored and the window
                // keeps the size it has from XAML.
                if (value != 1.0)
                { 
                    SetValue(ScaleValueProperty, value); 
                    ApplicationScaleTransform.ScaleX = value;
                    ApplicationScaleTransform.ScaleY = value;

                    // The window size is the original XAML size times the scale, capped at the
                    // desktop size. Example: OrgWidth 250 at scale 1.25 gives 312.5, unless
                    // App.deskWidth is smaller, in which case the desktop width is used.
                    double Wx = OrgWidth * value;
                    double Wy = OrgHeight * value;
                    if (Wx >= App.deskWidth) Wx = App.deskWidth;
                    if (Wy >= App.deskHeight) Wy = App.deskHeight;
                    this.Width = Wx;
                    this.Height = Wy;
                }
            }
        }

        //=========================================================================================================

        public bool MailCrypt_Encrypt = false;
        public bool MailCrypt_Sign = false;
        /// <summary>
        /// Set by btnAjust_Click and btnNewTR_Click. btnPrev_Click reads it to decide whether Back
        /// from page 3 stops on page 2 or goes on to page 1, and then resets it after every back
        /// step.
        /// </summary>
        private bool Ajust = false;
        /// <summary>
        /// True while a resource is being set up from scratch. btnNavigate copies it into isNewRes
        /// and then clears it, so only the navigation that directly follows btnAjust_Click or
        /// btnNewTR_Click sees it as true.
        /// </summary>
        private bool New = false;
        /// <summary>
        /// Starts false. Login_KeyDown sets it once App.isModiferKey reports a key in the login
        /// box, and this class never clears it again. After that, editing the e-mail address no
        /// longer overwrites Login.
        /// </summary>
        private bool ManualLogin = false;
        /// <summary>
        /// Set the first time page 3 is reached. SaveMailFolders then takes a folder's parent name
        /// from the parent item's Tag instead of from the stored DisplayMemberPath.
        /// </summary>
        private bool ShowenFolders = false;
        /// <summary>
        /// Passed to App.mainform.CreateContactWithCert. CreateMailBox empties it just before that
        /// call.
        /// </summary>
        public string ContactCert = "";

        /// <summary>
        /// Placeholders only. The constructor replaces both with the window size taken from XAML
        /// before any scaling is applied.
        /// </summary>
        private double OrgWidth = 250;
        private double OrgHeight = 640;
        /// <summary>
        /// Opacity range that UnsetFlash pulses a hint line through.
        /// </summary>
        private double UnsetMin = 0.05;
        private double UnsetMax = 0.3;
        /// <summary>
        /// Fade duration in seconds. FadeSwitch overwrites it, and FadeSwitchEvent reuses it for
        /// the fade-in that follows a fade-out.
        /// </summary>
        private double SwitchTime = 0.15;
        /// <summary>
        /// Passed to SaveResource when page 2 is left. True makes SaveResource replace any record
        /// with the same name and type rather than update it.
        /// </summary>
        bool isNewRes = true;
        /// <summary>
        /// True when the folder editor is creating a folder and false when it is editing the
        /// selected one. btnFolderSave_Click reads it and then resets it to true.
        /// </summary>
        bool isNewFolder = true;
        /// <summary>
        /// Gate in SelectRes: the Finish button is only re-evaluated when this is true. Selecting a
        /// top-level type node sets it back to true.
        /// </summary>
        bool sel = true;
        /// <summary>
        /// Name and type tag of the resource that isKnownDomain matched. SetResName, CheckMailBox
        /// and CreateMailBox fall back to them when the tree has no usable selection.
        /// </summary>
        private string KnownSelResName = "";
        private string KnownSelResID = "";

        /// <summary>
        /// Storyboard/animation pairs. UnsetFlash and UnsetHide replace the first pair on every
        /// call, while FadeSwitch and FadeSwitchEvent reuse the fade pairs.
        /// </summary>
        private System.Windows.Media.Animation.Storyboard MoveObj1Animation = new System.Windows.Media.Animation.Storyboard();
        private System.Windows.Media.Animation.DoubleAnimation MoveObj1 = new System.Windows.Media.Animation.DoubleAnimation();
        private System.Windows.Media.Animation.Storyboard FadeOutC1Animation = new System.Windows.Media.Animation.Storyboard();
        private System.Windows.Media.Animation.DoubleAnimation FadeOutC1 = new System.Windows.Media.Animation.DoubleAnimation();
        private System.Windows.Media.Animation.Storyboard FadeInC2Animation = new System.Windows.Media.Animation.Storyboard();
        private System.Windows.Media.Animation.DoubleAnimation FadeInC2 = new System.Windows.Media.Animation.DoubleAnimation();

        /// <summary>
        /// Name of the control that FadeSwitchEvent fades in once the fade-out finishes. An empty
        /// string means nothing follows.
        /// </summary>
        private string SwitchNewControl2Name = "";

        public WizardMB1()
        {
            // Must run first, because every named control used below is created here.
            InitializeComponent();

            // The size is captured before ScaleValue is set, because the setter multiplies this
            // size by the scale.
            OrgWidth = this.Width;
            OrgHeight = this.Height;
            // App.AppScale is in percent, so 125 becomes a scale of 1.25.
            ScaleValue = App.AppScale / 100d;

            // Wired once here. Each later FadeSwitch fade-out relies on this handler to start the
            // matching fade-in.
            FadeOutC1Animation.Completed += new System.EventHandler(FadeSwitchEvent);

            // Loading order: the resource tree and type list, the folder tree, and then the serial
            // ports for the modem pages.
            UpdateResources();
            UpdateMailfolders();
            HardwareSettings();

            HideUsets();
            // The folder list starts visible and the folder editor starts hidden. The fade pair
            // Folders1/Folders2 swaps these two later.
            Folders1.Opacity = 1;
            Folders2.Opacity = 0;

            MailCopyServer.IsChecked = true;
            MailCopyServer_Panel_Days.Text = "";
            // The tooltip lists the accepted forms for the receive start: a date (shown with
            // today's date), or the words for the past day, week, month or year.
            ReciveDateTime.ToolTip = "Синтаксис:\r\n" + App.DateToStr(DateTime.Today) + "  (начиная с даты)\r\nДень  (за прошедший день)\r\nНеделя  (за прошедшие 7 дней)\r\nМесяц  (за прошедший месяц)\r\nГод  (за прошедший год)";
        }


        /// <summary>
        /// All hint lines and texts start invisible. The folder-name hint is not included here, and
        /// btnFolderNew_Click and btnFolderAjust_Click hide it instead.
        /// </summary>
        private void HideUsets()
        {
            OBSH_FromEmail_UnsetLine.Opacity = 0;
            OBSH_FromEmail_UnsetText.Opacity = 0;
            TreeConnections_UnsetLine.Opacity = 0;
            TreeConnections_UnsetText.Opacity = 0;
            Folder_UnsetLine.Opacity = 0;
            Folder_UnsetText.Opacity = 0;
            resName_UnsetLine.Opacity = 0;
            resName_UnsetText.Opacity = 0;
            Login_UnsetLine.Opacity = 0;
            Login_UnsetText.Opacity = 0;
        }

        /// <summary>
        /// Two modes. A non-empty Control1Name fades that control out and remembers Control2Name,
        /// which FadeSwitchEvent fades in once the fade-out completes. With an empty Control1Name,
        /// Control2Name is faded in directly. If both are empty, nothing happens. Controls are
        /// found by name in this window's namescope, so both must be named elements of this window.
        /// </summary>
        private void FadeSwitch(string Control1Name, string Control2Name, double switchTime)
        {
            if (Control1Name.Length > 0)
            {
                // Picked up by FadeSwitchEvent, which runs when FadeOutC1Animation completes.
                SwitchNewControl2Name = Control2Name;
                SwitchTime = switchTime;

                FadeOutC1Animation.Stop(this);
                FadeOutC1.From = 1f;
                FadeOutC1.To = 0f;
                FadeOutC1.Duration = new System.Windows.Duration(TimeSpan.FromSeconds(SwitchTime));
                FadeOutC1.AutoReverse = false;
                System.Windows.Media.Animation.Storyboard.SetTargetName(FadeOutC1, Control1Name);
                Storyboard.SetTargetProperty(FadeOutC1, new PropertyPath(UIElement.OpacityProperty));
                FadeOutC1Animation.Children.Add(FadeOutC1);
                FadeOutC1Animation.Begin(this);
            }
            else if (Control2Name.Length > 0)
            {
                // Cleared so that a later completed fade-out does not fade in an earlier target a
                // second time.
                SwitchNewControl2Name = "";
                SwitchTime = switchTime;

                FadeInC2Animation.Stop(this);
                FadeInC2.From = 0f;
                FadeInC2.To = 1f;
                FadeInC2.Duration = new System.Windows.Duration(TimeSpan.FromSeconds(SwitchTime));
                FadeInC2.AutoReverse = false;
                System.Windows.Media.Animation.Storyboard.SetTargetName(FadeInC2, Control2Name);
                Storyboard.SetTargetProperty(FadeInC2, new PropertyPath(UIElement.OpacityProperty));
                FadeInC2Animation.Children.Add(FadeInC2);
                FadeInC2Animation.Begin(this);
            }
        }

        /// <summary>
        /// Runs after a fade-out has finished. Folders1 returns to the folder list, clears its hint
        /// and selects TabFolders page 0. Folders2 selects page 1, which btnNext_Click and
        /// btnPrev_Click read to route to save or cancel. After that, the remembered control is
        /// faded in over the same duration.
        /// </summary>
        private void FadeSwitchEvent(object sender, EventArgs e)
        {
            if (SwitchNewControl2Name.Length > 0)
            {
                switch (SwitchNewControl2Name)
                {
                    case "Folders1":
                        Folder_UnsetText.Opacity = 0;
                        UnsetHide(Folder_UnsetLine.Name);
                        TabFolders.SelectedIndex = 0;
                       break;
                    case "Folders2":
                        TabFolders.SelectedIndex = 1;
                        break;
                }

                FadeInC2Animation.Stop(this);
                FadeInC2.From = 0f;
                FadeInC2.To = 1f;
                FadeInC2.Duration = new System.Windows.Duration(TimeSpan.FromSeconds(SwitchTime));
                FadeInC2.AutoReverse = false;
                System.Windows.Media.Animation.Storyboard.SetTargetName(FadeInC2, SwitchNewControl2Name);
                Storyboard.SetTargetProperty(FadeInC2, new PropertyPath(UIElement.OpacityProperty));
                FadeInC2Animation.Children.Add(FadeInC2);
                FadeInC2Animation.Begin(this);
            }
        }

        /// <summary>
        /// Pulses a hint line's opacity between 0.05 and 0.3. Each pass runs forward and back in
        /// 0.2 s each, and three passes take 1.2 s in total. With AutoReverse the animation ends at
        /// the start value, so the line is held faintly visible at 0.05 until UnsetHide replaces
        /// the animation.
        /// </summary>
        private void UnsetFlash(string ControlName)
        {
            // Each call builds its own storyboard and animation, so several lines can flash or
            // hide at the same time without retargeting one another.
            MoveObj1Animation = new Storyboard();
            MoveObj1 = new DoubleAnimation();
            MoveObj1.From = UnsetMin;
            MoveObj1.To = UnsetMax;
            MoveObj1.Duration = new System.Windows.Duration(TimeSpan.FromSeconds(0.2));
            MoveObj1.AutoReverse = true;
            MoveObj1.RepeatBehavior = new System.Windows.Media.Animation.RepeatBehavior(3);
            System.Windows.Media.Animation.Storyboard.SetTargetName(MoveObj1, ControlName);
            Storyboard.SetTargetProperty(MoveObj1, new PropertyPath(UIElement.OpacityProperty));
            MoveObj1Animation.Children.Add(MoveObj1);
            MoveObj1Animation.Begin(this);
        }

        /// <summary>
        /// Hides a hint line by starting an animation that ends at 0. A held flash animation would
        /// mask a plain local Opacity assignment, whereas a new storyboard on the same property
        /// replaces the old one by default.
        /// </summary>
        private void UnsetHide(string ControlName)
        {
            // Each call builds its own storyboard and animation, so several lines can flash or
            // hide at the same time without retargeting one another.
            MoveObj1Animation = new Storyboard();
            MoveObj1 = new DoubleAnimation();
            MoveObj1.From = 1e-06;
            MoveObj1.To = 0;
            MoveObj1.Duration = new System.Windows.Duration(TimeSpan.FromSeconds(0.1));
            MoveObj1.AutoReverse = false;
            MoveObj1.RepeatBehavior = new System.Windows.Media.Animation.RepeatBehavior(0);
            System.Windows.Media.Animation.Storyboard.SetTargetName(MoveObj1, ControlName);
            Storyboard.SetTargetProperty(MoveObj1, new PropertyPath(UIElement.OpacityProperty));
            MoveObj1Animation.Children.Add(MoveObj1);
            MoveObj1Animation.Begin(this);
        }


        public string GetMyDomain()
        {
            string Domain = OBSH_FromEmail.Text.ToLower();
            int a = Domain.IndexOf("@", 0);
            if (a == Domain.Length - 1) return "";
            if (a >= 0) Domain = Domain.Substring(a, Domain.Length - a);
            return Domain;
        }



        /// <summary>
        /// Single entry point for changing pages. OldStep is the page being left and Step is the
        /// page requested. It first validates OldStep and may keep it, then it updates the tab, the
        /// captions, the Finish button and the logo. Entering page 1 passes straight through to
        /// another page.
        /// </summary>
        public void btnNavigate(int OldStep, int Step)
        {
            // A request for page 3 becomes page 4 when moving forward and page 2 when moving back,
            // so this method does not select page 3. Example: Next on page 1 asks for 3, and since
            // 1 < 3 page 4 is shown.
            if (Step == 3)
            {
                if (OldStep < Step) Step = 4;
                else Step = 2;
            }

            // The target must be a valid tab index. If it is not, only the New/isNewRes update and
            // the page-1 handling further down run.
            if (Step < TabProperties.Items.Count)
            {
                // The resource-name hint only matters on page 2, so it is hidden whenever the
                // target is any other page.
                if (Step != 2)
                {
                    resName_UnsetText.Opacity = 0;
                    UnsetHide(resName_UnsetLine.Name);
                }

                // Validates the page being left. A failed check sets Step back to OldStep, so the
                // tab selection below does not change.
                switch (OldStep)
                {
                    case 0:

                        // CanFinish(true) flashes hints for a missing, malformed or already
                        // configured address, or for an empty login.
                        if (!CanFinish(true))
                        {
                            Step = OldStep;
                        }
                        else
                        {
                            // The display name defaults to the e-mail address when left empty.
                            if (OBSH_FromName.Text.Length == 0)
                                OBSH_FromName.Text = OBSH_FromEmail.Text;
                        }
                        break;

                    case 1:

                        // The "choose a connection" hint goes away when moving back, when
                        // something is selected, or while a new resource is being set up.
                        if (Step <= OldStep || TreeConnections.SelectedItems.Count != 0 || New)
                        {
                            TreeConnections_UnsetText.Opacity = 0;
                            UnsetHide(TreeConnections_UnsetLine.Name);
                        }

                        if (Step == 2)
                        {
                            // On entering page 2 with no name, the domain part ("@example.org") is
                            // proposed as the resource name.
                            if (resName.Text == "") resName.Text = GetMyDomain();
                        }
                        break;

                    case 3:

                        string ErrorMsg = "";

                        // Folder checks run only when moving forward. Each required folder type
                        // must appear exactly once, checked in this fixed order, and the first
                        // failure found becomes the message. The messages say either that no
                        // folder is assigned for the type or that two folders share it.
                        if (Step > OldStep)
                        {
                            int k = CountFolderType(null, "inbox", 0);
                            if (k == 0) ErrorMsg = "Не назначена папка для входящих!";
                            else if (k > 1) ErrorMsg = "Две одинаковых папки для входящих!";
                            else
                            {
                                k = CountFolderType(null, "outbox", 0);
                                if (k == 0) ErrorMsg = "Не назначена папка для исходящих!";
                                else if (k > 1) ErrorMsg = "Две одинаковых папки для исходящих!";
                                else
                                {
                                    k = CountFolderType(null, "sent", 0);
                                    if (k == 0) ErrorMsg = "Не назначена папка для отправленных!";
                                    else if (k > 1) ErrorMsg = "Две одинаковых папки для отправленных!";
                                    else
                                    {
                                        k = CountFolderType(null, "deleted", 0);
                                        if (k == 0) ErrorMsg = "Не назначена папка для удаленных!";
                                        else if (k > 1) ErrorMsg = "Две одинаковых папки для удаленных!";
                                        else
                                        {
                                            k = CountFolderType(null, "drafts", 0);
                                            if (k == 0) ErrorMsg = "Не назначена папка для черновиков!";
                                            else if (k > 1) ErrorMsg = "Две одинаковых папки для черновиков!";
                                            else
                                            {
                                                k = CountFolderType(null, "confirms", 0);
                                                if (k == 0) ErrorMsg = "Не назначена папка для заказных уведомлений!";
                                                else if (k > 1) ErrorMsg = "Две одинаковых папки для заказных уведомлений!";
                                                else
                                                {
                                                    k = CountFolderType(null, "sentconfirms", 0);
                                                    if (k == 0) ErrorMsg = "Не назначена папка для отправленных уведомлений!";
                                                    else if (k > 1) ErrorMsg = "Две одинаковых папки для отправленных уведомлений!";
                                                    else
                                                    {
                                                        k = CountFolderType(null, "junk", 0);
                                                        if (k == 0) ErrorMsg = "Не назначена папка для спама!";
                                                        else if (k > 1) ErrorMsg = "Две одинаковых папки для спама!";
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // Moving back is always allowed, even with an error. When
                        // isSetFoldersAsDefault is ticked, the current tree is written over the
                        // shared blank folder file. isNewFile true makes the first written folder
                        // start a new document.
                        if (ErrorMsg.Length == 0 || Step <= OldStep)
                        {
                            Folder_UnsetText.Opacity = 0;
                            UnsetHide(Folder_UnsetLine.Name);
                            if (isSetFoldersAsDefault.IsChecked == true) 
                                SaveMailFolders(App.path_blank_mailfolders, null, true);
                        }
                        else if (ErrorMsg.Length > 0)
                        {
                            // Stays on the folder page and shows the first error message found.
                            Step = OldStep;
                            Folder_UnsetText.Text = ErrorMsg;
                            Folder_UnsetText.Opacity = 1;
                            UnsetFlash(Folder_UnsetLine.Name);
                        }


                        break;

                }


                if (Step == 3 && OldStep < 3)
                {
                    FadeSwitch("Folders2", "Folders1", 0);
                }

                // KnownDomain is only computed for pages 0 and 1. isKnownDomain is not a pure
                // test: on a match it selects the resource in the tree and loads its fields.
                bool KnownDomain = false;

                if (Step != OldStep)
                {
                    if (Step <= 1)
                    {
                        KnownDomain = isKnownDomain();
                    }

                    // Actually switches the visible page.
                    TabProperties.SelectedIndex = Step;

                    if (Step == 0)
                    {
                        // On the first page the Back button becomes Cancel. btnPrev_Click at index
                        // 0 closes the dialog with DialogResult false.
                        btnPrevCap.Text = "Отменить";
                        btnPrev.ToolTip = "Не создавать новую учётную запись";
                    }
                    else
                    {
                        btnPrevCap.Text = "Назад";
                        btnPrev.ToolTip = "Вернуться к предыдущему шагу создания новой учётной записи";
                    }

                    if (Step == 0)
                    {
                        if (btnFinish.Visibility == System.Windows.Visibility.Visible) btnNextCap.Text = "Параметры";
                        else btnNextCap.Text = "Далее";
                        btnNext.ToolTip = "Перейти к настройке коммуникационных параметров";
                    }
                    else if (Step < 4)
                    {
                        btnNextCap.Text = "Далее";
                        btnNext.ToolTip = "Перейти к следующему шагу создания новой учётной записи";
                    }
                    else
                    {
                        btnNextCap.Text = "Готово";
                        btnNext.ToolTip = "Завершить создание новой учётной записи";
                    }

                    // && binds tighter than ||, so this reads (KnownDomain on pages 0–2) or (page
                    // 3), always together with a valid form. Example: on page 4 Finish is hidden
                    // even when the form is valid.
                    if (CanFinish(false) && (KnownDomain && Step >= 0 && Step < 3 || Step > 2 && Step < 4))
                    {
                        btnFinish.Visibility = System.Windows.Visibility.Visible;
                        btnFinish.IsHitTestVisible = true;
                    }
                    else
                    {
                        btnFinish.Visibility = System.Windows.Visibility.Hidden;
                        btnFinish.IsHitTestVisible = false;
                    }

                    // This caption rule runs after the per-page captions above. The Next button
                    // reads "Параметры" whenever Finish is visible and "Далее" otherwise.
                    if (btnFinish.Visibility == System.Windows.Visibility.Visible) btnNextCap.Text = "Параметры";
                    else btnNextCap.Text = "Далее";

                    // The logo file number is the page index plus one, so page 2 shows
                    // WizardMB3.png. Page 1 keeps whatever logo was shown before.
                    int IdImage = Step + 1;
                    if (Step != 1)
                    {
                        var LogoSource = new BitmapImage(new Uri("/graphics/WizardMB" + IdImage + ".png", UriKind.Relative));
                        WizardLogo.Source = LogoSource;                    
                    }
                }
            }

            // Records whether this navigation came from a new-resource setup. New is then cleared,
            // so the flag does not leak into later navigations.
            isNewRes = New;
            New = false;

            if (!ShowenFolders && Step == 3)
            {
                ShowenFolders = true;
            }

            // Page 1 is never left on screen. The else belongs to the inner if. When arriving
            // forward, an unknown domain starts a new resource through btnNewTR_Click, and a known
            // domain (whose resource isKnownDomain has just selected) opens it through
            // btnAjust_Click. Both of these navigate on to page 2. When arriving backward, Back is
            // pressed again to continue to page 0.
            if (Step == 1)
            {
                if (OldStep < Step) if (!isKnownDomain())
                {
                    TreeConnections.SelectedItem = null;
                    btnNewTR_Click(null, null);
                }
                else
                {
                    btnAjust_Click(null, null);
                }

                if (OldStep >= Step) btnPrev_Click(null, null);
            }


        }

        /// <summary>
        /// Next button. On the folder page with the editor open it saves the folder. Otherwise it
        /// validates and moves forward, and on the last page it creates the mailbox and closes the
        /// dialog.
        /// </summary>
        private void btnNext_Click(object sender, RoutedEventArgs e)
        {
            if (TabProperties.SelectedIndex == 3 && TabFolders.SelectedIndex == 1)
            {
                btnFolderSave_Click(sender, e);
                return;
            }

            if (TabProperties.SelectedIndex < TabProperties.Items.Count - 1)
            {
                int Step = TabProperties.SelectedIndex;
                int nextStep = Step + 1;
                int Ok = 0;

                // From the connection page, Next asks for page 3, which btnNavigate turns into
                // page 4.
                if (Step == 1) nextStep = 3;

                int k = -1;

                // k is 0 or more when the selected tree item's parent is itself a tree item,
                // meaning a concrete resource under a type node. It is negative for a type node or
                // when nothing is selected.
                if (TreeConnections.SelectedItem != null && ((RadTreeViewItem)TreeConnections.SelectedItem).Parent != null)
                    k = ((RadTreeViewItem)TreeConnections.SelectedItem).Parent.GetType().ToString().IndexOf("RadTreeViewItem");

                // On page 1 without a concrete resource, the adjust path handles it: it either
                // flashes the "choose" hint or sets up a new resource from the selected type.
                if (k < 0 && Step == 1)
                {
                    btnAjust_Click(sender, null);
                }
                else
                {

                    // Leaving page 2 saves the resource to the shared file. If the save fails, the
                    // page stays.
                    if (Step == 2)
                        if (!SaveResource(isNewRes)) Ok = 2;

                    if (Ok == 0) btnNavigate(Step, nextStep);
                }
            }
            else
            {
                // Last page: CreateMailBox writes all files. DialogResult true closes the dialog,
                // and an exception from that assignment, which WPF throws for a window not shown
                // with ShowDialog, is only logged in debug mode.
                if (CreateMailBox())
                {
                    try
                    {
                        this.DialogResult = true;
                    }
                    catch (Exception E)
                    {
                        if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1840:   " + E.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Back button. Like Next, it routes to the folder editor's cancel when the editor is open.
        /// </summary>
        private void btnPrev_Click(object sender, RoutedEventArgs e)
        {
            if (TabProperties.SelectedIndex == 4)
            {
                // Back from page 4 is handled as a move from page 2 to page 1. Trace:
                // btnNavigate(2,1) selects page 1, sees OldStep >= Step and presses Back again,
                // which calls btnNavigate(1,0) and lands on page 0.
                btnNavigate(2, 1);
                return;
            }

            if (TabProperties.SelectedIndex == 3 && TabFolders.SelectedIndex == 1)
            {
                btnFolderCancel_Click(sender, e);
                return;
            }

            if (TabProperties.SelectedIndex > 0)
            {
                int Step = TabProperties.SelectedIndex;
                int nextStep = Step - 1;
                // Outside adjust mode, Back from page 3 skips page 2 and asks for page 1.
                if (Ajust == false && nextStep == 2) nextStep = 1;
                btnNavigate(Step, nextStep);
                // Adjust mode lasts only until the next back step.
                Ajust = false;
            }
            else
            {
                try
                {
                    // Back on the first page cancels the dialog. A failure to set DialogResult is
                    // only logged in debug mode.
                    this.DialogResult = false;
                }
                catch (Exception E)
                {
                    if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1841:   " + E.Message);
                }
            }
        }

        /// <summary>
        /// Opens the selected tree item on page 2. A type node starts a new resource of that type,
        /// and a resource node loads its stored values. With nothing selected, it flashes the
        /// connection hint and stays.
        /// </summary>
        private void btnAjust_Click(object sender, RoutedEventArgs e)
        {
            if (TreeConnections == null) return;
            if (TreeConnections.SelectedItems == null) return;

            if (TreeConnections.SelectedItems.Count == 0)
            {
                TreeConnections_UnsetText.Opacity = 1;
                UnsetFlash(TreeConnections_UnsetLine.Name);
                return;
            }
            else
            {
                TreeConnections_UnsetText.Opacity = 0;
                UnsetHide(TreeConnections_UnsetLine.Name);
            }

            Ajust = true;
            New = false;

            // s is negative when the selected item sits directly in the tree, meaning it is a type
            // node, and 0 or more when its parent is a type node.
            int s = ((RadTreeViewItem)TreeConnections.SelectedItem).Parent.GetType().ToString().IndexOf("RadTreeViewItem");
            int n = 0;
            string tag = "";
            if (s < 0)
            {
                New = true;
                resName.Text = "";
                ClearFields();
                // Type nodes carry a 1-based Uid from UpdateResources, which matches the resType
                // order. A resource node uses its parent's Uid.
                tag = ((UIElement)TreeConnections.SelectedItem).Uid;
            }
            else
                tag = ((UIElement)((RadTreeViewItem)TreeConnections.SelectedItem).Parent).Uid;

            // Uid minus one is the resType index. Example: the TCP node has Uid "4", which gives
            // index 3. An empty Uid keeps index 0.
            if (tag.Length > 0) n = Convert.ToInt32(tag) - 1;

            // Changing the index raises resType_SelectionChanged. That handler only resets the
            // fields when page 2 is already showing.
            resType.SelectedIndex = n;

            if (!New)
            {
                // If loading a stored resource fails, the item is treated as a new resource with
                // cleared fields.
                bool Ok = LoadResource((RadTreeViewItem)TreeConnections.SelectedItem);
                if (!Ok)
                {
                    New = true;
                    resName.Text = "";
                    ClearFields();
                }
            }

            // New stays true through this navigation, so btnNavigate records it in isNewRes, and
            // is cleared afterwards.
            btnNavigate(TabProperties.SelectedIndex, 2);
            New = false;
        }

        /// <summary>
        /// Starts a fresh resource of the selected type. When nothing is selected, the first root
        /// is used, which UpdateResources creates as SMTP/POP3.
        /// </summary>
        private void btnNewTR_Click(object sender, RoutedEventArgs e)
        {
            if (TreeConnections == null) return;
            if (TreeConnections.SelectedItem == null) TreeConnections.SelectedItem = TreeConnections.Items[0];

            Ajust = true;
            New = true;
            resName.Text = "";
            ClearFields();

            // As in btnAjust_Click, a negative s means a type node is selected. Otherwise the
            // parent type node's Tag is used.
            int s = ((RadTreeViewItem)TreeConnections.SelectedItem).Parent.GetType().ToString().IndexOf("RadTreeViewItem");
            int n = 0;
            try
            {
                string tag = "5";
                if (s < 0)
                    tag = ((RadTreeViewItem)TreeConnections.SelectedItem).Tag.ToString();
                else
                    tag = ((RadTreeViewItem)((RadTreeViewItem)TreeConnections.SelectedItem).Parent).Tag.ToString();

                // Tags map to resType indexes in UpdateResources order: "0" gives 1, "1" gives 2,
                // "4" (and "2", which is folded into "4") gives 3, and "5" or anything else gives
                // 0. A missing Tag throws, and the catch then falls back to index 0.
                if (tag == "2")
                    tag = "4";

                switch (tag)
                {
                    case "0":
                        n = 1;
                        break;
                    case "1":
                        n = 2;
                        break;
                    case "4":
                        n = 3;
                        break;
                    case "5":
                        n = 0;
                        break;
                    default:
                        n = 0;
                        break;
                }
            }
            catch
            {
                n = 0;
            }

            resType.SelectedIndex = n;

            btnNavigate(TabProperties.SelectedIndex, 2);
            New = false;
        }

        /// <summary>
        /// Copies the selected tree item's header into the resource name. When no item is selected,
        /// the cast yields null and reading Header throws, so the name remembered by isKnownDomain
        /// is used instead.
        /// </summary>
        private void SetResName()
        {
            if (TabProperties == null) return;

            string s = "";

            try
            {
                if (TabProperties.SelectedIndex >= 0)
                    s = ((RadTreeViewItem)TreeConnections.SelectedItem).Header.ToString();
            }
            catch
            {
                s = KnownSelResName;
            }

            resName.Text = s;
        }

        private void TreeConnections_Selected(object sender, RadRoutedEventArgs e)
        {
            if (TreeConnections == null) return;

            SetResName();
        }

        private void TreeConnections_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        private void resType_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {

        }


        /// <summary>
        /// Keeps the parameter tabs in step with the resource type. On page 2, changing the type
        /// also starts a fresh resource: it clears the tree selection and fields, proposes the
        /// domain as the name and tries to load a stored resource with that name and type.
        /// </summary>
        private void resType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (resType == null) return;

            int n = resType.SelectedIndex;

            // Index −1, which appears after the items are cleared, and indexes beyond the tab
            // count are ignored.
            if (TabResources != null)
                if (n >= 0 && n <= TabResources.Items.Count - 1)
                {
                    if (TabProperties.SelectedIndex == 2)
                    {
                        New = true;
                        isNewRes = true;
                        TreeConnections.SelectedItem = null;
                        New = true;
                        ClearFields();
                        resName.Text = GetMyDomain();
                        // Type tag of the chosen combo item: "5", "0", "1" or "4", as set in
                        // UpdateResources.
                        string tag = ((RibbonComboBoxItem)resType.SelectedItem).Tag.ToString();
                        LoadResource(resName.Text, tag);
                    }

                    // Indexes 1 and 2 share parameter tab 1. Index 2 differs only in hiding the
                    // phone panel. Example: n=2 shows tab 1 without the phone number, and n=1
                    // shows tab 1 with it.
                    if (n == 2)
                    {
                        n = 1;
                        PanelModemPhone.Visibility = System.Windows.Visibility.Collapsed;
                    }
                    else if (n == 1)
                    {
                        PanelModemPhone.Visibility = System.Windows.Visibility.Visible;
                    }
                    TabResources.SelectedIndex = n;
                }
        }

        /// <summary>
        /// Double-clicking a resource node in the tree opens it for adjusting.
        /// </summary>
        public void GoAjust(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            btnAjust_Click(sender, null);
        }

        private void ClearFields()
        {
            if (resName == null) return;
            resName.Text = "";
            resName.Tag = "";

            string TestDomain = MakeDomain().ToLower();
            string SMTP = "smtp";
            string POP = "pop";
            // One specific domain uses a different host prefix for both servers.
            if (TestDomain == "lanvitra.ru")
            {
                SMTP = "dionis";
                POP = "dionis";
            }

            SMTPServer.Text = SMTP + "." + TestDomain;
            POPServer.Text = POP + "." + TestDomain;

            SMTPPort.Text = "25";
            POPPort.Text = "110";
            SMTPAuth.IsChecked = true;
        }

        /// <summary>
        /// Rebuilds the resource tree and the type combo from scratch. Four fixed type nodes come
        /// first, then one child per stored resource under the type it names.
        /// </summary>
        public void UpdateResources()
        {
            if (TreeConnections == null) return;
            if (TreeConnections.Items == null) return;
            TreeConnections.Items.Clear();
            // Clearing the combo leaves index −1, which resType_SelectionChanged ignores. The
            // later assignment of index 0 raises it again, and when page 2 is showing, that
            // handler clears and reloads the fields.
            resType.Items.Clear();

            // Tree roots and combo items are built side by side with the same Tag and Uid, so
            // combo index = Uid − 1. btnAjust_Click and btnNewTR_Click depend on this alignment.
            for (int DivX = 1; DivX <= 4; DivX++)   // Настройка типа ресурса
            {
                RadTreeViewItem r = new RadTreeViewItem();
                r.Focusable = false;
                switch (DivX)
                {
                    case 1:
                        r.Header = "SMTP/POP3";
                        r.Tag = "5";
                        // The first root starts selected, so the tree has a selection straight
                        // after loading.
                        r.IsSelected = true;
                        break;
                    case 2:
                        r.Header = "Modem";
                        r.Tag = "0";
                        break;
                    case 3:
                        r.Header = "0-Modem";
                        r.Tag = "1";
                        break;
                    case 4:
                        r.Header = "TCP";
                        r.Tag = "4";
                        break;
                }
                r.Uid = DivX.ToString();
                r.Selected += new EventHandler<Telerik.Windows.RadRoutedEventArgs>(SelectRes);
                r.DefaultImageSrc = "/graphics/connection16.gif";

                TreeConnections.Items.Add(r);

                RibbonComboBoxItem rr = new RibbonComboBoxItem();
                rr.Content = r.Header;
                rr.Tag = r.Tag;
                rr.Uid = r.Uid;
                var bitmap = new BitmapImage(new Uri("/graphics/connection16.gif", UriKind.Relative));
                rr.Image = bitmap;
                resType.Items.Add(rr);

            }
            if (resType.Items.Count > 0) resType.SelectedIndex = 0;

            string Path_Resources = App.path_blank_resources;

            if (App.SafeFileExists(Path_Resources))  // Настройка конкретного ресурса
            {
                // Expects a resurses root element with resurs children, each holding tip and name.
                // A resurs without tip throws here.
                var DivXX1 = XDocument.Load(Path_Resources).Elements("resurses").Elements("resurs").Select(resurs => resurs);

                string ResID = "";
                string ResType = "";

                foreach (XElement resurs in DivXX1)
                {

                    ResID = "";
                    ResType = resurs.Element("tip").Value;
                    // Only tip values 0, 1, 4 and 5 are shown. Records of any other type are
                    // skipped.
                    switch (ResType)
                    {
                        case "0":
                            ResID = "Modem";
                            break;
                        case "1":
                            ResID = "0-Modem";
                            break;
                        case "4":
                            ResID = "TCP";
                            break;
                        case "5":
                            ResID = "SMTP/POP3";
                            break;
                    }

                    // A record is attached under the root whose header equals the type's display
                    // name.
                    if (ResID.Length > 0)
                        for (int i = 0; i <= TreeConnections.Items.Count - 1; i++)
                        {
                            RadTreeViewItem r = (RadTreeViewItem)TreeConnections.Items.GetItemAt(i);
                            if (r.Header.ToString() == ResID)
                            {
                                RadTreeViewItem rr = new RadTreeViewItem();
                                rr.Focusable = false;
                                rr.Selected += new EventHandler<Telerik.Windows.RadRoutedEventArgs>(SelectRes);
                                rr.Header = resurs.Element("name").Value;
                                rr.DefaultImageSrc = "/graphics/connected.ico";
                                // A child keeps its root's Tag, so the type code can be read from
                                // any item.
                                rr.Tag = r.Tag;
                                rr.MouseDoubleClick += new MouseButtonEventHandler(GoAjust);
                                r.Items.Add(rr);
                            }
                        }
                }
            }
        }

        public string MakeLogin()
        {
            string Login = "";
            if (OBSH_FromEmail.Text.Length > 0)
            {
                int a = OBSH_FromEmail.Text.Length;
                int b = OBSH_FromEmail.Text.IndexOf("@", 0);
                if (b >= 0) a = b;

                if (a > 0)
                {
                    Login = OBSH_FromEmail.Text.Substring(0, a);
                    // There must be at least one character after '@' before the domain is
                    // compared.
                    if (OBSH_FromEmail.Text.Length - a - 1 >= 1)
                    {
                        string Domain = OBSH_FromEmail.Text.Substring(a + 1, OBSH_FromEmail.Text.Length - a - 1);
                        // Spaces are added on both sides of the domain, so only a whole entry in
                        // the list matches and a partial name does not.
                        if (" yandex.ru ya.ru narod.ru ro.ru r0.ru rambler.ru myrambler.ru autorambler.com lenta.ru gmail.com hotmail.com outlook.com gmx.de gmx.net gmx.com ymail.com yahoo.com rocketmail.com pochta.ru pochta.com qip.ru fromru.com front.ru hotbox.ru hotmail.ru krovatka.su land.ru mail15.com mail333.com newmail.ru nightmail.ru nm.ru pisem.net pochtamt.ru pop3.ru rbcmail.ru smtp.ru 5ballov.ru aeterna.ru ziza.ru memori.ru photofile.ru fotoplenka.ru aeterna.ru km.ru freemail.ru boymail.ru girlmail.ru safebox.ru bosdiopost.ru megabox.ru ".IndexOf(" " + Domain.ToLower() + " ") >= 0)
                            Login = OBSH_FromEmail.Text;
                    }
                }
            }
            return Login;
        }

        public string MakeDomain()
        {
            string Domain = "";
            if (OBSH_FromEmail.Text.Length > 0)
            {
                int a = 0;
                int b = OBSH_FromEmail.Text.IndexOf("@", 0);
                if (b >= 0) a = OBSH_FromEmail.Text.Length - b - 1;
                if (a > 0) Domain = OBSH_FromEmail.Text.Substring(b + 1, a);
            }
            return Domain;
        }

        /// <summary>
        /// Once a key in the login box satisfies App.isModiferKey, automatic login filling from the
        /// e-mail address stops for the rest of the dialog.
        /// </summary>
        private void Login_KeyDown(object sender, KeyEventArgs e)
        {
            if (!ManualLogin) ManualLogin = App.isModiferKey(e);
        }

        private void Login_GotFocus(object sender, RoutedEventArgs e)
        {

        }

        private void POPServer_TextChanged(object sender, TextChangedEventArgs e)
        {

        }

        private void POPServer_GotFocus(object sender, RoutedEventArgs e)
        {

        }

        private void POPProtocol_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }

        /// <summary>
        /// Depth-first search for the first folder whose header equals ParentName. NewItem is added
        /// as that folder's child and true is returned. Matching is by display name, so with
        /// duplicate names the first found in tree order wins. An empty ParentName or an empty
        /// level returns Ok unchanged.
        /// </summary>
        public bool FindParentFolder(RadTreeViewItem SearchItem, RadTreeViewItem NewItem, string ParentName, bool Ok)
        {
            bool isOk = Ok;
            ItemCollection ic = MailFolders.Items;
            if (SearchItem != null) ic = SearchItem.Items;

            if (ParentName.Length > 0 && ic.Count > 0)
            {
                for (int i = 0; i < ic.Count; i++)
                {
                    RadTreeViewItem r = (RadTreeViewItem)ic.GetItemAt(i);

                    if (r.Header.ToString() == ParentName)
                    {
                        r.Items.Add(NewItem);
                        isOk = true;
                        break;
                    }
                    else if (r.Items.Count > 0)
                    {
                        // The result of the subtree search is carried forward, so the loop stops
                        // as soon as the item has been placed.
                        isOk = FindParentFolder(r, NewItem, ParentName, isOk);
                        if (isOk) break;
                    }
                }
            }
            return isOk;
        }

        /// <summary>
        /// Rebuilds the folder tree from the shared blank folder file. A folder whose parent has
        /// not been built yet goes to the top level, so the file must list parents before their
        /// children, which is the order SaveMailFolders writes.
        /// </summary>
        public void UpdateMailfolders()
        {
            if (MailFolders == null) return;
            if (MailFolders.Items == null) return;

            MailFolders.Items.Clear();

            if (App.SafeFileExists(App.path_blank_mailfolders))  // Папки почтового ящика
            {
                var DivXX = XDocument.Load(App.path_blank_mailfolders).Elements("folders").Elements("folder").Select(folder => folder);

                foreach (XElement folder in DivXX)
                {
                    // Entries without a type (fEvent) or name are skipped. The other elements read
                    // below must exist, or the lookup throws.
                    if (!String.IsNullOrEmpty(folder.Element("fEvent").Value) && !String.IsNullOrEmpty(folder.Element("fName").Value))
                    {
                        RadTreeViewItem r = new RadTreeViewItem();
                        r.Focusable = false;
                        r.Header = folder.Element("fName").Value;
                        // The folder type goes into Uid, which CountFolderType counts and
                        // SaveMailFolders writes back as fEvent.
                        r.Uid = folder.Element("fEvent").Value;
                        r.ToolTip = GetFolderTypeInfo(r.Uid); 
                        r.MouseDoubleClick += new MouseButtonEventHandler(FolderDoubleClick);

                        if (folder.Element("fExpand").Value == "true")
                            r.IsExpanded = true;
                        else r.IsExpanded = false;

                        // A folder without its own picture gets the default folder icon.
                        if (folder.Element("fPicture").Value.ToString().Length > 0)
                            r.DefaultImageSrc = folder.Element("fPicture").Value.ToString();
                        else
                            r.DefaultImageSrc = "/Images/PridaTix/folder.png";

                        // With App.ks23 set, the external location mode is forced to "0" and the
                        // path to empty, whatever the file says.
                        if (App.ks23)
                        {
                            r.HeaderStringFormat = "0";
                            r.Tag = "";
                        }
                        else
                        {
                            // HeaderStringFormat holds the location-mode index and Tag holds the
                            // external path. The folder editor reads both back.
                            r.HeaderStringFormat = folder.Element("fExternalMode").Value;
                            r.Tag = folder.Element("fExternalPath").Value;
                        }


                        // DisplayMemberPath keeps the parent name from the file, and
                        // SaveMailFolders writes it back as fParent.
                        r.DisplayMemberPath = folder.Element("fParent").Value;

                        if (!FindParentFolder(null, r, folder.Element("fParent").Value, false))
                            MailFolders.Items.Add(r);
                    }
                }
            }

        }

        private void Browse_Click(object sender, RoutedEventArgs e)
        {
            // The chosen path is kept only if it is non-empty and the directory exists.
            string newPath = App.dlgFolderPath(new System.Windows.Interop.WindowInteropHelper(this).Handle, "");
            if (newPath.Length > 0 && Directory.Exists(newPath)) FolderPath.Text = newPath;
        }

        private void FolderPathType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (TabFolderPathType != null)
            {
                TabFolderPathType.SelectedIndex = FolderPathType.SelectedIndex;
            }
        }

        /// <summary>
        /// FolderType indexes 7 and 8 show parameter tab 0, and every other type shows tab 1.
        /// </summary>
        private void FolderType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (FolderType == null || TabFolderType == null) return;

            if (TabFolderType != null)
            {
                int a = 1;
                switch (FolderType.SelectedIndex)
                {
                    case 7:
                        a = 0;
                        break;
                    case 8:
                        a = 0;
                        break;
                }

                TabFolderType.SelectedIndex = a;
            }
        }

        private void FolderDoubleClick(object sender, MouseButtonEventArgs e)
        {
            btnFolderAjust_Click(sender, null);
        }

        /// <summary>
        /// Opens the folder editor empty for a new folder. The fade-out of the list then selects
        /// TabFolders page 1 through FadeSwitchEvent.
        /// </summary>
        private void btnFolderNew_Click(object sender, RoutedEventArgs e)
        {
            FolderName.Text = "";
            FolderType.SelectedIndex = 0;
            FolderPathType.SelectedIndex = 0;
            FolderPath.Text = "";
            Folder_UnsetText.Opacity = 0;
            UnsetHide(Folder_UnsetLine.Name);
            FolderName_UnsetText.Opacity = 0;
            UnsetHide(FolderName_UnsetLine.Name);

            isNewFolder = true;
            FadeSwitch("Folders1", "Folders2", 0.15);
        }

        /// <summary>
        /// Opens the selected folder in the editor. It is refused with a flashed hint when no
        /// folder is selected.
        /// </summary>
        private void btnFolderAjust_Click(object sender, RoutedEventArgs e)
        {
            bool Ok = true;

            if (MailFolders.SelectedItems.Count < 1)
            {
                Ok = false;
                Folder_UnsetText.Text = "В начале укажите папку!";
                Folder_UnsetText.Opacity = 1;
                UnsetFlash(Folder_UnsetLine.Name);
            }
            else
            {
                Folder_UnsetText.Opacity = 0;
                UnsetHide(Folder_UnsetLine.Name);
            }

            if (Ok)
            {
                RadTreeViewItem SelectedItem = (RadTreeViewItem)MailFolders.SelectedItem;
                FolderName.Text = SelectedItem.Header.ToString();

                string folderType = SelectedItem.Uid;

                int j = 0;
                // The last FolderType item whose Tag equals the Uid wins. If nothing matches,
                // index 0 (inbox) is used.
                for (int i = 0; i < FolderType.Items.Count; i++)
                {
                    if (((RibbonComboBoxItem)FolderType.Items.GetItemAt(i)).Tag.ToString() == folderType)
                        j = i;
                }

                FolderType.SelectedIndex = j;

                j = 0;
                // HeaderStringFormat holds the location-mode index as text. A non-numeric value
                // makes Convert.ToInt32 throw. Values below zero or above the item count fall back
                // to 0.
                folderType = SelectedItem.HeaderStringFormat;
                if (folderType.Length > 0)
                {
                    j = Convert.ToInt32(folderType);
                    if (j < 0 || j > FolderPathType.Items.Count) j = 0;
                }
                FolderPathType.SelectedIndex = j;

                // Tag holds the folder's external path.
                FolderPath.Text = SelectedItem.Tag.ToString();

                Folder_UnsetText.Opacity = 0;
                UnsetHide(Folder_UnsetLine.Name);
                FolderName_UnsetText.Opacity = 0;
                UnsetHide(FolderName_UnsetLine.Name);

                isNewFolder = false;
                FadeSwitch("Folders1", "Folders2", 0.15);
            }
        }

        /// <summary>
        /// Deletes the selected folder after confirmation. Its subfolders go with it, because they
        /// are its child items.
        /// </summary>
        private void btnFolderDelete_Click(object sender, RoutedEventArgs e)
        {
            bool Ok = true;

            if (MailFolders.SelectedItems.Count < 1)
            {
                Ok = false;
                Folder_UnsetText.Text = "В начале укажите папку!";
                Folder_UnsetText.Opacity = 1;
                UnsetFlash(Folder_UnsetLine.Name);
            }
            else
            {
                Folder_UnsetText.Opacity = 0;
                UnsetHide(Folder_UnsetLine.Name);
            }

            if (Ok)
            {
                RadTreeViewItem SelectedItem = (RadTreeViewItem)MailFolders.SelectedItem;
                string FolderName = SelectedItem.Header.ToString();

                if (App.ConfirmDialogue("Удаление папки «" + FolderName + "»", "Вы действительно хотите удалить папку «" + FolderName + "»?"))
                {
                    ItemCollection icP = MailFolders.Items;
                    // A nested folder is removed from its parent's children, and a top-level one
                    // from the tree itself.
                    if (SelectedItem.ParentItem != null) icP = SelectedItem.ParentItem.Items;
                    icP.Remove(SelectedItem);
                }
            }
        }

        /// <summary>
        /// Saves the folder editor into the tree and returns to the list. The name must be
        /// non-empty and must not be one App.IsSystemFolder accepts.
        /// </summary>
        private void btnFolderSave_Click(object sender, RoutedEventArgs e)
        {
            bool Ok = true;

            if (FolderName.Text.Length == 0)
            {
                Ok = false;
                FolderName_UnsetText.Text = "Не забудьте указать название папки!";
                FolderName_UnsetText.Opacity = 1;
                UnsetFlash(FolderName_UnsetLine.Name);
            }
            else if (App.IsSystemFolder(FolderName.Text))
            {
                Ok = false;
                FolderName_UnsetText.Text = "Измените название папки на другое!";
                FolderName_UnsetText.Opacity = 1;
                UnsetFlash(FolderName_UnsetLine.Name);
            }
            else
            {
                FolderName_UnsetText.Opacity = 0;
                UnsetHide(FolderName_UnsetLine.Name);
            }


            if (Ok)
            {
                RadTreeViewItem FolderItem = new RadTreeViewItem();
                FolderItem.Focusable = false;
                FolderItem.Header = FolderName.Text;

                // Uid is the type tag for types that App.IsSystemFolder recognises, and the folder
                // name otherwise. The Uid is what the type checks on page 3 count.
                if (!App.IsSystemFolder(((RibbonComboBoxItem)FolderType.SelectedItem).Tag.ToString()))
                    FolderItem.Uid = FolderName.Text;
                else
                    FolderItem.Uid = ((RibbonComboBoxItem)FolderType.SelectedItem).Tag.ToString();

                FolderItem.MouseDoubleClick += new MouseButtonEventHandler(FolderDoubleClick);
                FolderItem.IsExpanded = false;
                // The folder icon is taken from the chosen type's combo item.
                FolderItem.DefaultImageSrc = ((RibbonComboBoxItem)FolderType.SelectedItem).Image;
                FolderItem.IsSelected = true;
                // The Uid of the chosen location-mode item becomes the folder's mode string, which
                // btnFolderAjust_Click later parses as an index.
                FolderItem.HeaderStringFormat = ((RibbonComboBoxItem)FolderPathType.SelectedItem).Uid;
                FolderItem.ToolTip = ((RibbonComboBoxItem)FolderType.SelectedItem).Content.ToString();
                FolderItem.Tag = FolderPath.Text;


                // Editing overwrites the fields of the selected item in place, so its children and
                // position are kept. Its DisplayMemberPath, the parent name loaded from file, is
                // not touched.
                if (!isNewFolder && MailFolders.SelectedItems.Count > 0)
                {
                    RadTreeViewItem SelectedItem = (RadTreeViewItem)MailFolders.SelectedItem;
                    SelectedItem.Header = FolderItem.Header.ToString();
                    SelectedItem.Uid = FolderItem.Uid;
                    SelectedItem.ToolTip = FolderItem.ToolTip.ToString();
                    SelectedItem.DefaultImageSrc = ((RibbonComboBoxItem)FolderType.SelectedItem).Image;
                    SelectedItem.IsSelected = true;
                    SelectedItem.HeaderStringFormat = FolderItem.HeaderStringFormat;
                    SelectedItem.Tag = FolderItem.Tag.ToString();
                }
                else
                {
                    // The next editor session defaults to creating a folder.
                    isNewFolder = true;

                    if (MailFolders.SelectedItems.Count > 0)
                    {
                        RadTreeViewItem SelectedItem = (RadTreeViewItem)MailFolders.SelectedItem;
                        // A new folder becomes a sibling of the selected folder, at the top level
                        // if that folder has no parent. The parent is expanded so the new folder
                        // is visible.
                        if (SelectedItem.ParentItem == null) MailFolders.Items.Add(FolderItem);
                        else
                        {
                            SelectedItem.ParentItem.Items.Add(FolderItem);
                            SelectedItem.ParentItem.IsExpanded = true;
                        }
                    }
                    else
                        MailFolders.Items.Add(FolderItem);
                }

                FadeSwitch("Folders2", "Folders1", 0.15);
            }
        }

        private void btnFolderCancel_Click(object sender, RoutedEventArgs e)
        {
            // Leaves the tree untouched and fades back to the list.
            FadeSwitch("Folders2", "Folders1", 0.15);
        }

        /// <summary>
        /// Returns the display text of the first folder type whose Tag equals the id. It returns
        /// null when none matches or the id is empty, which leaves that folder without a tooltip.
        /// </summary>
        public string GetFolderTypeInfo(string FolderTypeID)
        {
            string folderType = null;
            if (FolderTypeID.Length > 0 && FolderType.Items.Count > 0)
            {
                for (int i = 0; i < FolderType.Items.Count; i++)
                {
                    var r = (RibbonComboBoxItem)FolderType.Items.GetItemAt(i);
                    if (r.Tag.ToString() == FolderTypeID)
                    {
                        folderType = r.Content.ToString();
                        break;
                    }
                }
            }
            return folderType;
        }

        /// <summary>
        /// Counts the items whose Uid equals TypeName in the tree or subtree, adding to startCount. The
        /// children of a matching item are not searched. Page 3 requires a count of exactly 1.
        /// </summary>
        public int CountFolderType(RadTreeViewItem SearchItem, string TypeName, int startCount)
        {
            // Example: an inbox folder at the top level plus another inside a subfolder gives a
            // count of 2, which the page-3 check reports as a duplicate.
            int count = startCount;
            ItemCollection ic = MailFolders.Items;
            if (SearchItem != null) ic = SearchItem.Items;

            if (TypeName.Length > 0 && ic.Count > 0)
            {
                for (int i = 0; i < ic.Count; i++)
                {
                    RadTreeViewItem r = (RadTreeViewItem)ic.GetItemAt(i);

                    if (r.Uid == TypeName) 
                    {
                        count++; 
                    }
                    else if (r.Items.Count > 0)
                    {
                        count = count + CountFolderType(r, TypeName, 0);
                    }
                }
            }

            return count;
        }

        /// <summary>
        /// After confirmation, the tree is reloaded from the shared blank folder file, which drops
        /// any unsaved edits.
        /// </summary>
        private void btnFolderDefault_Click(object sender, RoutedEventArgs e)
        {
            if (App.ConfirmDialogue("Вернуть исходную структуру папок «по умолчанию»", "Вы действительно хотите восстановить исходную структуру папок?"))
            {
                UpdateMailfolders();
                Folder_UnsetText.Opacity = 0;
                UnsetHide(Folder_UnsetLine.Name);
            }
        }

        /// <summary>
        /// Writes the folder tree depth first, parents before children, so that UpdateMailfolders
        /// can rebuild it. Every folder causes a full load, append and save of the file. With
        /// isNewFile true, the first written folder starts a new document that replaces any
        /// existing file.
        /// </summary>
        public void SaveMailFolders(string path_mailfolders, RadTreeViewItem SearchItem, bool isNewFile)
        {
            ItemCollection ic = MailFolders.Items;
            if (SearchItem != null) ic = SearchItem.Items;
            
            if (ic.Count > 0)
            {
                for (int i = 0; i < ic.Count; i++)
                {
                    RadTreeViewItem folder = (RadTreeViewItem)ic.GetItemAt(i);

                    // Folders with an empty type or a null Tag are not written, and
                    // neither are their subfolders.
                    if (!string.IsNullOrEmpty(folder.Uid) && folder.Tag != null)
                    {
                        XDocument folders;

                        // The parent name defaults to the one loaded from file. After page 3 has
                        // been shown, the parent item's Tag text is used instead, and a failure to
                        // read it keeps the loaded name.
                        string parentFolderName = folder.DisplayMemberPath;

                        string folderExpand = "false";

                        if (ShowenFolders)
                        {
                            if (folder.ParentItem != null)
                                try
                                {
                                    parentFolderName = folder.ParentItem.Tag.ToString();
                                }
                                catch (Exception E)
                                {
                                    if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1842:   " + E.Message);
                                }
                        }

                        if (folder.IsExpanded)
                            folderExpand = "true";
                        else
                            folderExpand = "false";

                        // If the file is missing when appending, the first write creates it
                        // instead.
                        if (!App.SafeFileExists(path_mailfolders) && !isNewFile) 
                            isNewFile = true;

                        string externalMode = "0";
                        string externalPath = "";

                        // With App.ks23 set, the mode "0" and an empty path are written, matching
                        // what UpdateMailfolders loads in that case.
                        if (!App.ks23)
                        {
                            externalMode = folder.HeaderStringFormat;
                            externalPath = folder.Tag.ToString();
                        }

                        if (isNewFile)
                        {
                            folders = new XDocument(
                            new XElement("folders",
                            new XElement("folder",
                            new XComment("Название родительской папки"),
                            new XElement("fParent", parentFolderName),
                            new XComment("Название папки"),
                            new XElement("fName", folder.Header.ToString()),
                            new XComment("Назначение папки"),
                            new XElement("fEvent", folder.Uid),
                            new XComment("Пиктограмма"),
                            new XElement("fPicture", folder.DefaultImageSrc.ToString()),
                            new XComment("Показать вложенные папки"),
                            new XElement("fExpand", folderExpand),
                            new XComment("Место расположения файлов данных папки"),
                            new XElement("fExternalMode", externalMode),
                            new XComment("Фиксированный путь для файлов данных папки"),
                            new XElement("fExternalPath", externalPath),
                            new XComment("Почтовый ящик"),
                            new XElement("fMailBox", ""))));

                            // Every later folder, including those in subtrees, is appended to the
                            // document just saved.
                            isNewFile = false;
                        }
                        else
                        {
                            folders = XDocument.Load(path_mailfolders);
                            folders.Element("folders").Add(
                            new XElement("folder",
                            new XComment("Название родительской папки"),
                            new XElement("fParent", parentFolderName),
                            new XComment("Название папки"),
                            new XElement("fName", folder.Header.ToString()),
                            new XComment("Назначение папки"),
                            new XElement("fEvent", folder.Uid),
                            new XComment("Пиктограмма"),
                            new XElement("fPicture", folder.DefaultImageSrc.ToString()),
                            new XComment("Показать вложенные папки"),
                            new XElement("fExpand", folderExpand),
                            new XComment("Место расположения файлов данных папки"),
                            new XElement("fExternalMode", externalMode),
                            new XComment("Фиксированный путь для файлов данных папки"),
                            new XElement("fExternalPath", externalPath),
                            new XComment("Почтовый ящик"),
                            new XElement("fMailBox", "")));
                        }

                        folders.Save(path_mailfolders);

                        // The recursion gets the current isNewFile, which is false once this
                        // folder has been written.
                        if (folder.Items.Count > 0) SaveMailFolders(path_mailfolders, folder, isNewFile);
                    }
                }
            }
        }

        private void TabProperties_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // On Tab, the current page index is stored as text in the TabControl's Uid.
            if (e.Key == Key.Tab) ((TabControl)sender).Uid = ((TabControl)sender).SelectedIndex.ToString();
        }

        private void TabItem_PreviewKeyDown(object sender, KeyEventArgs e)
        {
        }

        private void btnFinish_Click(object sender, RoutedEventArgs e)
        {
            Finish();
        }

        /// <summary>
        /// Same end step as Next on the last page: create the mailbox, then close with DialogResult
        /// true.
        /// </summary>
        private void Finish()
        {
            if (CreateMailBox())
            {
                try
                {
                    this.DialogResult = true;
                }
                catch (Exception E)
                {
                    if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1843:   " + E.Message);
                }
            }
        }

        /// <summary>
        /// Fills the modem port list with the serial port names the system reports and selects the
        /// first one, if there are any.
        /// </summary>
        public void HardwareSettings()
        {
            Modem_Port.Items.Clear();
            int n = 0;
            int a = 0;
            string[] ArPorts = System.IO.Ports.SerialPort.GetPortNames();

            if (ArPorts.Count() > 0)
                foreach (string Port in ArPorts)
                {
                    n++;
                    RibbonComboBoxItem PortItem = new RibbonComboBoxItem();
                    PortItem.Content = Port;
                    var bitmap = new BitmapImage(new Uri("/graphics/port16.gif", UriKind.Relative));
                    PortItem.Image = bitmap;
                    Modem_Port.Items.Add(PortItem);
                }

            if (a >= 0 && Modem_Port.Items.Count > 0) Modem_Port.SelectedIndex = a;
        }


        /// <summary>
        /// Saves to the shared resource file. With true, any record with the same name and type is
        /// replaced by a fresh one.
        /// </summary>
        public bool SaveResource(bool NewResource)
        {
            return SaveResource(NewResource, "");
        }

        /// <summary>
        /// Updates the records in an existing per-mailbox resource file, as CreateMailBox does
        /// after copying a record there.
        /// </summary>
        public bool SaveResource(string mbrFile)
        {
            return SaveResource(false, mbrFile);
        }

        /// <summary>
        /// Two modes. With an existing mbrFile, every record in that file is updated from the form,
        /// its name is kept, a login script is added for non-SMTP types, and the method returns
        /// true after saving. Otherwise the shared file is used: the record with the current name
        /// and type is created or updated, the tree is rebuilt and the saved item reselected. It
        /// returns false when no record matched or on any exception.
        /// </summary>
        public bool SaveResource(bool NewResource, string mbrFile)
            // если (NewResource = true), то всегда будет создана новая запись, иначе  обновит существующую запись. Если (NewResource = false) и запись существует, то обновит запись
        {
            bool isOK = true;
            try
            {
                bool NeedSave = mbrFile.Length > 0 && App.SafeFileExists(mbrFile);
                // Shared-file mode needs a resource name. Without one, the hint asks for a mail
                // domain and nothing is written.
                if (!NeedSave && resName.Text.Length == 0)
                {
                    resNameCap.Visibility = System.Windows.Visibility.Visible;
                    resName.Visibility = System.Windows.Visibility.Visible;
                    resName_UnsetLine.Visibility = System.Windows.Visibility.Visible;
                    resName_UnsetText.Visibility = System.Windows.Visibility.Visible;
                    resName_UnsetText.Text = "укажите почтовый домен, например: @mail.ru, @yandex.ru, @...";
                    resName_UnsetText.Opacity = 1;
                    UnsetFlash(resName_UnsetLine.Name);
                    return false;
                }

                int n = 0;
                string ResName = resName.Text;

                // OldResource starts as NewResource. When true, matching records are removed and
                // an empty template is appended below before being filled.
                bool OldResource = NewResource;
                // When updating, a loaded record is found by its original name in resName.Tag, so
                // a rename changes that record instead of adding one. Example: "@example.org" is
                // loaded and "@example.net" is typed. The old record is found and its name element
                // becomes "@example.net".
                if (!NeedSave && resName.Tag.ToString().Length > 0 && !OldResource) ResName = resName.Tag.ToString(); // имя модифицированного исходного ящика

                string ResID = ((RibbonComboBoxItem)resType.SelectedItem).Tag.ToString();

                // Type "2" is always stored as "4".
                if (ResID == "2") ResID = "4";

                string Path_Resources = App.path_blank_resources;

                if (NeedSave) Path_Resources = mbrFile;

                XDocument doc1;

                if (App.SafeFileExists(Path_Resources)) // Если файл ресурсов существует
                {
                    doc1 = XDocument.Load(Path_Resources);
                    // A per-mailbox file is updated in place and never gets the remove-and-append
                    // step.
                    if (NeedSave) OldResource = false;
                }
                else
                {
                    // A missing file is created with one empty record for this name and type and
                    // saved at once. n starts at 1 in that case.
                    n = 1;
                    OldResource = false;
                    doc1 = new XDocument(
                        new XElement("resurses",
                                    new XElement("resurs",
                                        new XComment("Имя ресурса"), new XElement("name", ResName),
                                        new XComment("Тип ресурса"), new XElement("tip", ResID),
                                        new XComment("config:Code,TipKanal,RevSmtp,TimeOut,KolDozw,ObrFile,RevPop3,Ras,RasBreak,NomPort,NomPortPop3,Auth,s_scenar,CopyServer"),
                                        new XElement("cfg", ""),
                                        new XComment("Сценарий соединения"),
                                        new XElement("scen", ""),
                                        new XComment("Port:Id,BoudRate,Flow,StopBits,Parity,CharLen,obn_n,cont_dsr"),
                                        new XElement("port", ""),
                                        new XComment("Modem:ModemNom,NaborNom,TimeSoed,ScenaRaz,InizStr"),
                                        new XElement("mod", ""),
                                        new XComment("ZModem:NomProt,Paket,TimeOut,Wind,Uslov,KontS,Text,Conv,Mask"),
                                        new XElement("zmod", ""),
                                        new XComment("Номер телефона"),
                                        new XElement("tel", ""),
                                        new XComment("Адрес сервера"),
                                        new XElement("adr", ""),
                                        new XComment("Имя RAS соединения"),
                                        new XElement("nras", ""),
                                        new XComment("Адрес РОР3"),
                                        new XElement("adrpop3", ""),
                                        new XComment("Пароль РОР3"),
                                        new XElement("pasw", ""),
                                        new XComment("Пользователь РОР3"),
                                        new XElement("user", ""),
                                        new XComment("Пользователь SMTP"),
                                        new XElement("usersmtp", ""),
                                        new XComment("Пароль SMTP"),
                                        new XElement("paswsmtp", ""),
                                        new XComment("Каталог передачи"),
                                        new XElement("send_d", ""),
                                        new XComment("Каталог приема"),
                                        new XElement("recv_d", ""))));
                    doc1.Save(Path_Resources);
                }


                if (OldResource)
                {
                    try
                    {
                        // Removes every record with the same name and type. Exceptions, for
                        // example from a record without a name element, are ignored and the append
                        // still happens.
                        var ft = doc1.Elements("resurses")
                                    .Elements("resurs")
                                    .Where(resurs => resurs.Element("name").Value == ResName && resurs.Element("tip").Value == ResID);

                        foreach (XElement Rz in ft.ToList()) Rz.Remove();
                    }
                    catch
                    {
                    }

                    doc1.Element("resurses").Add(new XElement("resurs",
                                                new XComment("Имя ресурса"), new XElement("name", ResName),
                                                new XComment("Тип ресурса"), new XElement("tip", ResID),
                                                new XComment("config:Code,TipKanal,RevSmtp,TimeOut,KolDozw,ObrFile,RevPop3,Ras,RasBreak,NomPort,NomPortPop3,Auth,s_scenar,CopyServer"),
                                                new XElement("cfg", ""),
                                                new XComment("Сценарий соединения"),
                                                new XElement("scen", ""),
                                                new XComment("Port:Id,BoudRate,Flow,StopBits,Parity,CharLen,obn_n,cont_dsr"),
                                                new XElement("port", ""),
                                                new XComment("Modem:ModemNom,NaborNom,TimeSoed,ScenaRaz,InizStr"),
                                                new XElement("mod", ""),
                                                new XComment("ZModem:NomProt,Paket,TimeOut,Wind,Uslov,KontS,Text,Conv,Mask"),
                                                new XElement("zmod", ""),
                                                new XComment("Номер телефона"),
                                                new XElement("tel", ""),
                                                new XComment("Адрес сервера"),
                                                new XElement("adr", ""),
                                                new XComment("Имя RAS соединения"),
                                                new XElement("nras", ""),
                                                new XComment("Адрес РОР3"),
                                                new XElement("adrpop3", ""),
                                                new XComment("Пароль РОР3"),
                                                new XElement("pasw", ""),
                                                new XComment("Пользователь РОР3"),
                                                new XElement("user", ""),
                                                new XComment("Пользователь SMTP"),
                                                new XElement("usersmtp", ""),
                                                new XComment("Пароль SMTP"),
                                                new XElement("paswsmtp", ""),
                                                new XComment("Каталог передачи"),
                                                new XElement("send_d", ""),
                                                new XComment("Каталог приема"),
                                                new XElement("recv_d", "")));

                    doc1.Save(Path_Resources);
                }

                if (!NeedSave)
                {
                    resName_UnsetText.Opacity = 0;
                    UnsetHide(resName_UnsetLine.Name);
                }

                var article1 = from resurs in doc1.Elements("resurses").Elements("resurs")
                               select resurs;

                foreach (XElement resurs in article1)
                {
                    // In per-mailbox mode every record is updated. Otherwise only records with the
                    // same name and type are.
                    if (NeedSave || (resurs.Element("name").Value == ResName && resurs.Element("tip").Value == ResID))
                    {
                        n++;
                        // The name is rewritten from the text box, which applies a rename found
                        // through resName.Tag.
                        if (!NeedSave) resurs.Element("name").Value = resName.Text;

                        string Temp = "";

                        // The server address is the TCP address for types "2" and "4", the SMTP
                        // server for "5", and empty for modem types.
                        if (ResID == "2") Temp = TCP_Address.Text;
                        if (ResID == "4") Temp = TCP_Address.Text;
                        if (ResID == "5") Temp = SMTPServer.Text;

                        resurs.Element("adr").Value = Temp;

                        Temp = "";

                        if (ResID == "5") Temp = POPServer.Text;
                        resurs.Element("adrpop3").Value = Temp;


                        string okTLS_SMTP = "0";
                        if (ResID == "5") okTLS_SMTP = "1";

                        string RevSmtp = "10";
                        if (ResID == "4" || ResID == "5") RevSmtp = "3";

                        string KolDozw = "3";
                        if (ResID == "1") KolDozw = "0";

                        Temp = "0";
                        if (ResID == "4") Temp = TCP_Port.Text;
                        if (ResID == "5") Temp = SMTPPort.Text;

                        string Temp1 = "0";
                        if (ResID == "5") Temp1 = POPPort.Text;

                        string Temp2 = "0";
                        string Temp3 = "1111111111";
                        if (ResID == "5")
                        {
                            Temp2 = App.AuthFull;
                            if (SMTPAuth.IsChecked == false)
                            {
                                Temp2 = App.AuthNone;
                            }
                            Temp3 = "0";
                        }

                        string CopyServer = "0";
                        // With server copies on, the day count from the text box is parsed with a
                        // fallback of −1. With them off, "0" is stored.
                        if (MailCopyServer.IsChecked == true) CopyServer = App.StrToInt(MailCopyServer_Panel_Days.Text, -1).ToString();

                        // Fourteen comma-separated fields in the order of the cfg comment. Counted
                        // from 1, positions 10, 11 and 12 hold the SMTP or TCP port, the POP port
                        // and the authentication mode, the positions LoadResource reads back.
                        // Example for type "5" with ports 25 and 110, authentication on and no
                        // server copy: "0,5,1,3,3,0,1,0,0,25,110," + App.AuthFull + ",0,0".
                        resurs.Element("cfg").Value = "0," + ResID + "," + okTLS_SMTP + "," + RevSmtp + "," + KolDozw + ",0," + okTLS_SMTP + ",0,0," + Temp + "," + Temp1 + "," + Temp2 + "," + Temp3 + "," + CopyServer;

                        Temp = "";

                        // Login script for non-SMTP types, written only to the per-mailbox file.
                        // It embeds the login and the password encoded by App.EncodeString.
                        if (ResID != "5" && NeedSave)
                        {
                            Temp = "10,=>," + Login.Text + ",=>," + App.EncodeString(Password.Password) + ",GE =>,#zsd,mail,";
                        }
                        resurs.Element("scen").Value = Temp;

                        int com = 0;
                        // The dial setting index is stored only when above 0. Otherwise 0 is used.
                        if (Modem_Nabor.SelectedIndex > 0) com = Modem_Nabor.SelectedIndex;

                        Temp = "";

                        // The port is stored zero-based. Example: "COM3" becomes 3 and is stored
                        // as 2. LoadResource adds 1 back when it selects the port.
                        int NPort = App.StrToInt(Modem_Port.Text.ToLower().Replace("com", ""), 0);
                        if (NPort > 0) NPort = NPort - 1;

                        int Mt = 6; // 6 - в числе CBR_9600
                        if (Modem_Skor.SelectedIndex >= 0) Mt = Modem_Skor.SelectedIndex;

                        string Mod = "";
                        // Port and modem settings are written only for modem types "0" and "1".
                        // TCP and SMTP records get empty values.
                        if (ResID != "4" && ResID != "5")
                        {
                            Temp = NPort.ToString() + "," + Mt.ToString() + ",1,0,0,3,1,1";
                            Mod = "3," + com.ToString() + ",60,1,$ATZ";
                        }
                        resurs.Element("port").Value = Temp;
                        resurs.Element("mod").Value = Mod;

                        Temp = "";
                        if (ResID == "0") Temp = Modem_Phone.Text;
                        try
                        {
                            resurs.Element("tel").Value = Modem_Phone.Text;
                        }
                        catch (Exception E)
                        {
                            if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1856:   " + E.Message);
                        }

                        // Transfer settings: one default set for modem types, another for TCP, and
                        // empty for SMTP/POP3.
                        Temp = "1,256,60,1024,1,1,0,0,0";
                        if (ResID == "4") Temp = "1,0,60,0,1,1,0,0,0";
                        if (ResID == "5") Temp = "";
                        resurs.Element("zmod").Value = Temp;
                    }
                }

                // In shared mode the file is saved only when a record was updated.
                if (NeedSave || n > 0)
                {
                    doc1.Save(Path_Resources);
                    if (NeedSave) return true;
                }

                if (n == 0) isOK = false;

                // Rebuilding the tree shows a renamed or new resource under its type.
                if (isOK) UpdateResources();

                // Reselects the saved resource, matching its header case-insensitively and its
                // root's type tag. Its root is expanded, all roots passed over are collapsed, and
                // SelectRes updates the Finish button.
                string ssResName = resName.Text;
                int x = TreeConnections.Items.Count;
                if (x > 0)
                {
                    bool ok = false;

                    for (int j = 0; j <= x - 1; j++)
                    {
                        RadTreeViewItem r = (RadTreeViewItem)TreeConnections.Items.GetItemAt(j);
                        r.IsExpanded = false;
                        if (!ok)
                        {
                            int y = r.Items.Count;
                            if (y > 0)
                            {
                                for (int i = 0; i <= y - 1; i++)
                                {
                                    RadTreeViewItem rr = (RadTreeViewItem)r.Items.GetItemAt(i);
                                    if (rr.Header.ToString().ToLower() == ssResName.ToLower() && r.Tag.ToString() == ResID)
                                    {
                                        r.IsExpanded = true;
                                        rr.IsSelected = true;
                                        TreeConnections.SelectedItem = rr;
                                        SelectRes(rr, null);
                                        ok = true;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }

                return isOK;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A null item loads nothing and returns false. Otherwise the item's header and type tag
        /// identify the record.
        /// </summary>
        public bool LoadResource(RadTreeViewItem ResItem)
        {
            if (ResItem != null)
            {
                string ResName = ResItem.Header.ToString();
                string ResID = ResItem.Tag.ToString();
                return LoadResource(ResName, ResID);
            }
            else return false;
        }


        /// <summary>
        /// Selects the type in the combo, then fills the parameter fields from every record in the
        /// shared file with exactly this name and type, so the last one wins. It returns true when
        /// at least one record was found. resName.Tag gets the loaded name, which SaveResource uses
        /// to update this record on a rename.
        /// </summary>
        public bool LoadResource(string ResName, string ResID)
        {
            bool isOK = false;

            if (ResID == "2") ResID = "4";

            // Types map to combo indexes as in UpdateResources: "0" to 1, "1" to 2, "4" to 3 and
            // "5" to 0. An unknown type leaves the combo as it was.
            switch (ResID)
            {
                case "0":
                    resType.SelectedIndex = 1;
                    break;
                case "1":
                    resType.SelectedIndex = 2;
                    break;
                case "4":
                    resType.SelectedIndex = 3;
                    break;
                case "5":
                    resType.SelectedIndex = 0;
                    break;
            }


            if (App.SafeFileExists(App.path_blank_resources))
            {
                var article1 = XDocument.Load(App.path_blank_resources).Elements("resurses").Elements("resurs")
                .Where(resurs => resurs.Element("name").Value == ResName && resurs.Element("tip").Value == ResID);

                foreach (XElement resurs in article1)
                {
                    isOK = true;
                    resName.Text = resurs.Element("name").Value;
                    resName.Tag = resName.Text;

                    if (ResID != "4" && ResID != "5")
                    {
                        // Modem records only: the dial index comes from the mod field, while the
                        // COM port and speed come from the port field. Indexes outside the lists
                        // are ignored.
                        int s = App.StrToInt(App.GetAtt(2, resurs.Element("mod").Value)); // таблица инициализации модема
                        if (s >= 0) if (s <= Modem_Nabor.Items.Count - 1) Modem_Nabor.SelectedIndex = s;

                        s = App.StrToInt(App.GetAtt(1, resurs.Element("port").Value));

                        foreach (RibbonComboBoxItem item in Modem_Port.Items)
                        {
                            // The stored port is zero-based, so stored value s selects the item
                            // named "COM" followed by s+1.
                            if (App.StrToInt(item.Content.ToString().ToLower().Replace("com", "")) == s + 1)
                            {
                                item.IsSelected = true;
                                if (Modem_Port.Items.IndexOf(item) < 0) break;
                                Modem_Port.SelectedIndex = Modem_Port.Items.IndexOf(item);
                                break;
                            }
                        }

                        s = App.StrToInt(App.GetAtt(2, resurs.Element("port").Value)); // порт 2.
                        if (s >= 0) if (s <= Modem_Skor.Items.Count - 1) Modem_Skor.SelectedIndex = s;
                    }

                    // Each field is read inside its own try, so a missing element skips only that
                    // field.
                    switch (ResID)
                    {
                        case "0":
                            try
                            {
                                Modem_Phone.Text = resurs.Element("tel").Value;
                            }
                            catch (Exception E)
                            {
                                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1844:   " + E.Message);
                            }
                            break;

                        case "4":
                            try
                            {
                                TCP_Address.Text = App.GetServer(resurs.Element("adr").Value);
                            }
                            catch (Exception E)
                            {
                                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1846:   " + E.Message);
                            }

                            try
                            {
                                TCP_Port.Text = App.GetAtt(10, resurs.Element("cfg").Value);
                            }
                            catch (Exception E)
                            {
                                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1847:   " + E.Message);
                            }
                            break;

                        case "5":
                            try
                            {
                                SMTPServer.Text = App.GetServer(resurs.Element("adr").Value);
                            }
                            catch (Exception E)
                            {
                                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1848:   " + E.Message);
                            }
                            try
                            {
                                POPServer.Text = App.GetServer(resurs.Element("adrpop3").Value);
                            }
                            catch (Exception E)
                            {
                                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1849:   " + E.Message);
                            }

                            try
                            {
                                SMTPPort.Text = App.GetAtt(10, resurs.Element("cfg").Value);
                            }
                            catch (Exception E)
                            {
                                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1850:   " + E.Message);
                            }
                            try
                            {
                                POPPort.Text = App.GetAtt(11, resurs.Element("cfg").Value);
                            }
                            catch (Exception E)
                            {
                                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1851:   " + E.Message);
                            }

                            try
                            {
                                // Authentication is ticked only when the stored mode equals
                                // App.AuthFull.
                                SMTPAuth.IsChecked = App.GetAtt(12, resurs.Element("cfg").Value) == App.AuthFull;
                            }
                            catch (Exception E)
                            {
                                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1852:   " + E.Message);
                            }

                            break;
                    }
                }
            }

            return isOK;
        }

        /// <summary>
        /// Shows Finish when the form is valid and the selected item has a parent, meaning it is a
        /// concrete resource and not a type node. Because of the sel gate, after one resource is
        /// selected, further resource selections are not re-evaluated until a type node has been
        /// selected.
        /// </summary>
        private void SelectRes(object sender, RadRoutedEventArgs e)
        {
            try
            {
                if (btnFinish == null) return;
                if (sender == null) return;
                if (sel)
                {
                    sel = false;
                    bool gasParent = ((RadTreeViewItem)sender).ParentItem != null;
                    // Non-short-circuit &, so CanFinish always runs. With false it shows no hints.
                    if (CanFinish(false) & gasParent)
                    {
                        btnFinish.Visibility = System.Windows.Visibility.Visible;
                        btnFinish.IsHitTestVisible = true;
                    }
                    else
                    {
                        btnFinish.Visibility = System.Windows.Visibility.Hidden;
                        btnFinish.IsHitTestVisible = false;
                    }

                    if (btnFinish.Visibility == System.Windows.Visibility.Visible) btnNextCap.Text = "Параметры";
                    else btnNextCap.Text = "Далее";
                }
                // Only a type node, which has no parent item, reopens the gate.
                if (((RadTreeViewItem)sender).ParentItem == null) sel = true;
            }
            catch 
            { 
            }
        }

        /// <summary>
        /// Returns while Login is still unassigned. After that, each change re-proposes the login,
        /// unless the user has typed one, and shows Finish only for a valid address whose domain
        /// matches a stored resource.
        /// </summary>
        private void OBSH_FromEmail_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (Login == null) return;
            if (!ManualLogin) Login.Text = MakeLogin();

            // isKnownDomain runs on every change of the address and may select and load a matching
            // resource each time.
            if (isKnownDomain() && CanFinish(false))
            {
                btnFinish.Visibility = System.Windows.Visibility.Visible;
                btnFinish.IsHitTestVisible = true;
            }
            else
            {
                btnFinish.Visibility = System.Windows.Visibility.Hidden;
                btnFinish.IsHitTestVisible = false;
            }

            if (btnFinish.Visibility == System.Windows.Visibility.Visible) btnNextCap.Text = "Параметры";
            else btnNextCap.Text = "Далее";
        }

        private bool isKnownDomain()
        {
            bool Ok = false;
            try
            {
                if (OBSH_FromEmail.Text.IndexOf("@") < 0) return false;
                string Domain = GetMyDomain();

                if (Domain.Length == 0) return false;

                int x = TreeConnections.Items.Count;
                if (x > 0)
                {
                    bool isFocuced = false;
                    try
                    {
                        // Focus calls are wrapped in try blocks, so a failure there does not stop
                        // the search.
                        TreeConnections.Focus();
                    }
                    catch
                    {

                    }

                    for (int j = 0; j <= x - 1; j++)
                    {
                        RadTreeViewItem r = (RadTreeViewItem)TreeConnections.Items.GetItemAt(j);
                        // Roots are collapsed as they are scanned. Only the root of the match is
                        // expanded, and roots after it are left alone.
                        r.IsExpanded = false;
                        if (!isFocuced)
                        {
                            int y = r.Items.Count;
                            if (y > 0)
                            {
                                for (int i = 0; i <= y - 1; i++)
                                {
                                    RadTreeViewItem rr = (RadTreeViewItem)r.Items.GetItemAt(i);
                                    if (rr.Header.ToString().ToLower().Contains(Domain.ToLower()))
                                    {
                                        r.IsExpanded = true;
                                        rr.IsSelected = true;
                                        TreeConnections.SelectedItem = rr;
                                        SelectRes(rr, null);
                                        Ok = LoadResource(rr);
                                        KnownSelResName = rr.Header.ToString();
                                        KnownSelResID = rr.Tag.ToString();
                                        try
                                        {
                                            TreeConnections.SelectedItem = rr;
                                            rr.Focus();
                                        }
                                        catch
                                        {
                                        }
                                        isFocuced = true;
                                        SetResName();
                                        return Ok;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception E)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1854:   " + E.Message);
            }
            return false;
        }

        /// <summary>
        /// Offers a live connection test before the mailbox is created, but only for SMTP/POP3
        /// resources with a non-empty password, and only if the user agrees. It returns false when
        /// a test fails and the user does not confirm the entered data, which stops CreateMailBox.
        /// </summary>
        public bool CheckMailBox()
        {
            bool Ok = true;
            try
            {
                if (!String.IsNullOrEmpty(Password.Password))
                {
                    RadTreeViewItem SelectedItem = (RadTreeViewItem)TreeConnections.SelectedItem;
                    string SelectedResID = KnownSelResID;
                    // The type comes from the selected tree item, or from the resource
                    // isKnownDomain matched when nothing is selected.
                    if (SelectedItem != null && SelectedItem.Tag != null)  SelectedResID = SelectedItem.Tag.ToString();

                    if (SelectedResID == "5" && App.ConfirmDialogue("Вопрос", "Проверить соединение с сервером?"))
                    {
                        // пытаемся установить соединение с сервером отправки SMTP
                        App.Inform("Подождите...", "Проверка соединения...");
                        bool OkSMTP = App.CheckMailBox("smtp", SMTPServer.Text, App.StrToInt(SMTPPort.Text), Login.Text, Password.Password, SMTPAuth.IsChecked == true);
                        // POP3 is always tested with authentication, while SMTP follows the
                        // checkbox.
                        bool OkPOP = App.CheckMailBox("pop3", POPServer.Text, App.StrToInt(POPPort.Text), Login.Text, Password.Password, true);
                        App.InformHide();
                        // Short-circuit: a failed test asks the user to confirm the data, and a
                        // decline on SMTP skips the POP question. Example: SMTP fails, the user
                        // confirms, POP succeeds, and the result is true.
                        Ok = (OkSMTP || App.ConfirmDialogue("Внимание!", "Не удалось установить соединение с\r\nSMTP сервером для отправки почты!\r\n\r\nВы уверены в правильности введенных данных?")) && (OkPOP || App.ConfirmDialogue("Внимание!", "Не удалось установить соединение с\r\nPOP3 сервером для получения почты!\r\n\r\nВы уверены в правильности введенных данных?"));

                        if (OkSMTP && OkPOP) App.InformDialogue("Успешно!", "Проверка выполнена успешно!\r\nСоединение установлено.");
                    }
                }
            }
            catch
            {
                // On an exception the progress message is hidden and the current result is
                // returned.
                App.InformHide();
            }
            return Ok;
        }

        /// <summary>
        /// Creates the mailbox on disk and registers it. The steps are: reload the selected
        /// resource into the form, run the optional connection test, create a directory named after
        /// the address, write its folder, mailbox and resource files, append it to the mailbox
        /// list, and add the address to App.myMailBoxes so CanFinish rejects it next time. Any
        /// exception shows an error dialog and returns false, and files written before the failure
        /// stay on disk.
        /// </summary>
        public bool CreateMailBox()
        {
            try
            {
                try
                {
                    // Reloads the selected resource so the fields match the stored record.
                    // Failures are ignored.
                    if (TreeConnections != null && TreeConnections.SelectedItem != null)
                        LoadResource((RadTreeViewItem)TreeConnections.SelectedItem);
                }
                catch
                {

                }

                if (!CheckMailBox()) return false;

                string MailBoxPath = OBSH_FromEmail.Text;
                // The directory name is the e-mail address exactly as typed, appended to
                // App.MailFolderPath.
                string MailBoxAppPath = App.MailFolderPath + MailBoxPath;                   // папка почтового ящика
                System.IO.Directory.CreateDirectory(MailBoxAppPath);

                string MailFolderFile = MailBoxAppPath + @"\mailfolders.xml";               // новый файл с папками

                // true makes the folder tree start a new file for this mailbox.
                SaveMailFolders(MailFolderFile, null, true);

                string OnlineDel = "False";
                // Offline_Mode is "True" when the online option is unticked.
                if (MailOnline.IsChecked == false) OnlineDel = "True";

                string Crypto = "";

                ContactCert = "";


                App.mainform.CreateContactWithCert(OBSH_FromName.Text, OBSH_FromEmail.Text, ContactCert);

                string MailGlobalsFile = MailBoxAppPath + @"\mailresource.xml";

                RadTreeViewItem SelectedItem = (RadTreeViewItem)TreeConnections.SelectedItem;
                // The shared resource file must exist here, or Load throws and the whole creation
                // fails.
                XDocument mailresources = XDocument.Load(App.path_blank_resources);

                string ResName = "";
                string ResID = "";
                try
                {
                    // The resource is identified by the tree selection, or by the resource
                    // isKnownDomain matched when there is no selection or reading it fails.
                    if (SelectedItem != null)
                    {
                        ResName = SelectedItem.Header.ToString();
                        ResID = SelectedItem.Tag.ToString();
                    }
                    else
                    {
                        ResName = KnownSelResName;
                        ResID = KnownSelResID;
                    }

                }
                catch
                {
                    ResName = KnownSelResName;
                    ResID = KnownSelResID;
                }

                string mailBoxFile = MailBoxAppPath + @"\mailbox.xml";

                // The per-mailbox global settings. The receive start date is stored only for
                // SMTP/POP3 resources.
                XDocument MailBoxInfo = new XDocument(
                new XElement("mailbox",
                new XElement("global",
                new XComment("Название почтового ящика"), new XElement("MailBoxName", "Почта «" + OBSH_FromEmail.Text + "»"),
                new XComment("Имя пользователя"), new XElement("FromName", OBSH_FromName.Text),
                new XComment("Адрес электронной почты"), new XElement("FromEmail", OBSH_FromEmail.Text),
                new XComment("Название организации пользователя"), new XElement("FromOrg", ""),
                new XComment("Имя пользователя для ответа в обратном адресе"), new XElement("ReplyName", OBSH_FromName.Text),
                new XComment("Обратный адрес для ответа"), new XElement("ReplyEmail", OBSH_FromEmail.Text),
                new XComment("Период начала получения сообщений с сервера"), new XElement("ReciveDateTime", (ResID == "5" ? ReciveDateTime.Text : "")),
                new XComment("Режим отложенной доставки (не доставлять автоматически)"), new XElement("Offline_Mode", OnlineDel),
                new XComment("Очищать папку с уделёнными письмами при входе"), new XElement("EmptyDeleted", "False"),
                new XComment("Уведомлять о новых письмах анимацией на рабочем столе"), new XElement("InformNews", "True"),
                new XComment("Криптозащита электронной почты"), new XElement("CryptoAlg", Crypto))));

                MailBoxInfo.Save(mailBoxFile);

                var article1 = from resurs in mailresources.Elements("resurses").Elements("resurs")
                               select resurs;
                foreach (XElement resurs in article1)
                {
                    // For each record with this name and type, credentials are set in the
                    // in-memory copy, with the password passed through App.EncodeString for both
                    // POP and SMTP. The shared file itself is not saved here.
                    if (resurs.Element("name").Value == ResName && resurs.Element("tip").Value == ResID)
                    {
                        resurs.Element("user").Value = Login.Text;
                        resurs.Element("pasw").Value = App.EncodeString(Password.Password);
                        resurs.Element("usersmtp").Value = Login.Text;
                        resurs.Element("paswsmtp").Value = App.EncodeString(Password.Password);
                        string Temp = "";
                        if (ResID != "5")
                        {
                            Temp = "10,=>," + Login.Text + ",=>," + App.EncodeString(Password.Password) + ",GE =>,#zsd,mail,";

                        }
                        resurs.Element("scen").Value = Temp;

                        // Because the record still belongs to the loaded document, LINQ to XML
                        // adds a copy of it to this new one.
                        XDocument MailResourceInfo = new XDocument(
                        new XElement("resurses", resurs));

                        MailResourceInfo.Save(MailGlobalsFile);

                        // Applies the current form values to the copied record and writes the
                        // login script for non-SMTP types.
                        SaveResource(MailGlobalsFile);
                    }
                }

                string boxesPath = App.MailFolderPath + @"mailboxes.xml";

                XElement mailbox = new XElement("mailbox",
                                    new XComment("Название почтового ящика"), new XElement("mbName", "Почта «" + OBSH_FromEmail.Text + "»"),
                                    new XComment("Адрес электронной почты"), new XElement("mbMailAddress", OBSH_FromEmail.Text),
                                    new XComment("Показать почтовые папки"), new XElement("mbExpand", "true"));

                XDocument NewMailBoxes;

                // Appends to the existing mailbox list, or starts a new one with this mailbox as
                // its only entry.
                if (App.SafeFileExists(boxesPath))
                {
                    NewMailBoxes = XDocument.Load(boxesPath);
                    NewMailBoxes.Element("mailboxes").Add(mailbox);
                }
                else
                {
                    NewMailBoxes = new XDocument(new XElement("mailboxes", mailbox));
                }

                NewMailBoxes.Save(boxesPath);

                // Stored in lower case, matching the lower-case lookup in CanFinish.
                App.myMailBoxes.Add(OBSH_FromEmail.Text.ToLower());

                return true;
            }
            catch
            {
                App.InformDialogue("Ошибка!", "Возникла ошибка при настройке нового ящика!");
            }

            return false;
        }

        private void MailCopyServer_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                // The null guard covers calls made before the panel is assigned.
                if (MailCopyServer_Panel == null) return;
                MailCopyServer_Panel.Visibility = Visibility.Visible;
            }
            catch (Exception E)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1857:   " + E.Message);
            }
        }

        private void MailCopyServer_Unchecked(object sender, RoutedEventArgs e)
        {
            try
            {
                if (MailCopyServer_Panel == null) return;
                MailCopyServer_Panel.Visibility = Visibility.Collapsed;
            }
            catch (Exception E)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1858:   " + E.Message);
            }
        }

        private void MailCopyServer_Panel_Days_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                if (MailCopyServer_Panel_Days == null) return;
                if (MailCopyServer_Panel_Days_Caption == null) return;

                // The caption is derived from the day count by App.MakeDaysCaption and is assigned
                // only when it differs.
                string NewDes = App.MakeDaysCaption(MailCopyServer_Panel_Days.Text);

                if (MailCopyServer_Panel_Days_Caption.Text != NewDes) MailCopyServer_Panel_Days_Caption.Text = NewDes;
            }
            catch (Exception E)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1859:   " + E.Message);
            }
        }



        private void MailCrypt_Checked(object sender, RoutedEventArgs e)
        {

        }




        private void RibbonWindow_Closed(object sender, EventArgs e)
        {
            try
            {
                // Forces a full collection and waits for finalizers after the window closes. Any
                // failure is only logged in debug mode.
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
            catch (Exception E)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1861:   " + E.Message);
            }
        }

        private void MailCrypt_Unchecked(object sender, RoutedEventArgs e)
        {
            App.mainform.UpdateCryptoEnabled();
        }

        private void RibbonWindow_LostFocus(object sender, RoutedEventArgs e)
        {
            RemoveTopmost();
        }

        /// <summary>
        /// Shared by the focus, deactivation and mouse-leave handlers. It clears Topmost only when
        /// it is set.
        /// </summary>
        private void RemoveTopmost()
        {
            try
            {
                if (!Topmost) return;
                Topmost = false;
            }
            catch (Exception E)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1862:   " + E.Message);
            }
        }

        private void RibbonWindow_Deactivated(object sender, EventArgs e)
        {
            RemoveTopmost();
        }

        private void RibbonWindow_MouseLeave(object sender, MouseEventArgs e)
        {
            RemoveTopmost();
        }

        private void help_executed(object sender, ExecutedRoutedEventArgs e)
        {
            // The help topic is the class name without its namespace, followed by the page index.
            // For example, "PridaTix.WizardMB1" on page 2 gives "WizardMB12".
            App.ShowHelp(this.GetType().ToString().Substring(this.GetType().ToString().IndexOf(".") + 1) + TabProperties.SelectedIndex);
        }

        private void help_Click(object sender, RoutedEventArgs e)
        {
            // The help button shows the same page-specific topic as the help command.
            help_executed(sender, null);
        }

        private void Password_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                // Enter in the password box finishes directly, but only with a password and only
                // when Finish is visible. Errors are swallowed.
                if (e.Key == Key.Return && Password.Password.Length > 0 && btnFinish.Visibility == System.Windows.Visibility.Visible) Finish();
            }
            catch
            {; }
        }

        /// <summary>
        /// Checks, in order: the address is not empty, App.CorrectEmail accepts it, it is not
        /// already configured (compared in lower case against App.myMailBoxes), and the login is
        /// not empty. The first failure returns false. With ShowVisual, a failed check flashes its
        /// hint and a passed check hides it. Without ShowVisual, nothing on screen changes. Any
        /// exception returns false.
        /// </summary>
        private bool CanFinish(bool ShowVisual)
        {
            try
            {
                if (OBSH_FromEmail.Text.Length == 0)
                {
                    if (ShowVisual)
                    {
                        OBSH_FromEmail_UnsetText.Text = "Не забудьте указать Ваш E-mail адрес!";
                        OBSH_FromEmail_UnsetText.Opacity = 1;
                        UnsetFlash(OBSH_FromEmail_UnsetLine.Name);
                    }
                    return false;
                }
                else if (ShowVisual)
                {
                    OBSH_FromEmail_UnsetText.Opacity = 0;
                    UnsetHide(OBSH_FromEmail_UnsetLine.Name);
                }

                if (!App.CorrectEmail(OBSH_FromEmail.Text))
                {
                    if (ShowVisual)
                    {
                        OBSH_FromEmail_UnsetText.Text = "Некорректно введен E-mail адрес!";
                        OBSH_FromEmail_UnsetText.Opacity = 1;
                        UnsetFlash(OBSH_FromEmail_UnsetLine.Name);
                    }
                    return false;
                }
                else if (ShowVisual)
                {
                    OBSH_FromEmail_UnsetText.Opacity = 0;
                    UnsetHide(OBSH_FromEmail_UnsetLine.Name);
                }


                if (App.myMailBoxes.IndexOf(OBSH_FromEmail.Text.ToLower()) >= 0)
                {
                    if (ShowVisual)
                    {
                        string s = "Уже был ранее настроен ящик для такого E-mail адреса!";
                        OBSH_FromEmail_UnsetText.Text = s;
                        OBSH_FromEmail_UnsetText.Opacity = 1;
                        UnsetFlash(OBSH_FromEmail_UnsetLine.Name);
                        // For an address that is already configured, the user may close the wizard
                        // to view that mailbox instead. dlgReturnCode then holds "E-mail exists"
                        // and DialogResult is false. Either way the check fails.
                        if (App.ConfirmDialogue("Повторная настройка почтового ящика!", s + " Вы желаете перейти к просмотру писем в почтовом ящике?"))
                        {
                            dlgReturnCode.Text = "E-mail exists";
                            try
                            {
                                this.DialogResult = false;
                            }
                            catch (Exception E)
                            {
                                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1839:   " + E.Message);
                            }
                            return false;
                        }
                    }
                    return false;
                }
                else if (ShowVisual)
                {
                    OBSH_FromEmail_UnsetText.Opacity = 0;
                    UnsetHide(OBSH_FromEmail_UnsetLine.Name);
                }

                if (Login.Text.Length == 0)
                {
                    if (ShowVisual)
                    {
                        Login_UnsetText.Opacity = 1;
                        UnsetFlash(Login_UnsetLine.Name);
                    }
                    return false;
                }
                else if (ShowVisual)
                {
                    Login_UnsetText.Opacity = 0;
                    UnsetHide(Login_UnsetLine.Name);
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The checkbox and the date text are kept in step. Ticking fills in today's date when the
        /// text is empty.
        /// </summary>
        private void ReciveOnlyNew_Checked(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(ReciveDateTime.Text))
                ReciveDateTime.Text = App.DateToStr(DateTime.Today);
        }

        private void ReciveOnlyNew_Unchecked(object sender, RoutedEventArgs e)
        {
            // Unticking clears the date.
            if (!string.IsNullOrEmpty(ReciveDateTime.Text)) 
                ReciveDateTime.Text = "";
        }

        /// <summary>
        /// A non-empty date ticks the box, and an empty one unticks it. Each handler only assigns
        /// when the value differs, so the handlers stop after one round. Example: the user clears
        /// the text, the box is unticked, and the Unchecked handler finds the text already empty
        /// and changes nothing.
        /// </summary>
        private void ReciveDateTime_TextChanged(object sender, TextChangedEventArgs e)
        {
            bool ok = !string.IsNullOrEmpty(ReciveDateTime.Text);
            if (ok)
            {
                if (ReciveOnlyNew.IsChecked == false) ReciveOnlyNew.IsChecked = true;
            }
            else
            {
                if (ReciveOnlyNew.IsChecked == true) ReciveOnlyNew.IsChecked = false;
            }
        }

    }
}
