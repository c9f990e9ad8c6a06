/*
 * Runs a dialog window where a user enters a login, a password typed twice, an old password when
 * changing data, and a profile photo, and it scales its layout by the application scale. The
 * constructor loads the markup, then records the window size as the base that ScaleValue
 * multiplies and clamps to the desktop. The Next button sends the current tab to btnNavigate,
 * which checks the fields on tab 0, flashes the underline of each failing field through a new
 * storyboard, and closes the dialog with a true result only when every check passes. Prev always
 * closes it with false. Picking a photo updates ImgProfile and keeps the chosen path in its Tag,
 * and typing a login rewrites the header title.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Animation;

namespace PridaTix {

    public partial class WizardMB2 : Window {

        /// <summary>
        /// The default is 1, and coercion maps NaN to 1 and anything below 0.1 up to 0.1.
        /// </summary>
        public static readonly DependencyProperty ScaleValueProperty = DependencyProperty.Register("ScaleValue", typeof(double), typeof(WizardMB2), new UIPropertyMetadata(1d, new PropertyChangedCallback(OnScaleValueChanged), new CoerceValueCallback(OnCoerceScaleValue)));

        /// <summary>
        /// btnNavigate copies this into isNewRes and then clears it, but only on calls that don't
        /// return early from the tab 0 check.
        /// </summary>
        private bool New;
        /// <summary>
        /// UnsetMin and UnsetMax are the low and high opacities an error underline swings between
        /// while flashing.
        /// </summary>
        private double UnsetMin = 0.05;
        private double UnsetMax = 0.3;
        /// <summary>
        /// FadeSwitch stores the duration here so that FadeSwitchEvent can reuse it for the delayed
        /// fade-in.
        /// </summary>
        private double SwitchTime = 0.15;
        private bool isNewRes = true;
        /// <summary>
        /// This names the element to fade in once the fade-out finishes; an empty string means
        /// nothing follows.
        /// </summary>
        private string SwitchNewControl2Name = "";
        private Storyboard MoveObj1Animation = new Storyboard();
        private DoubleAnimation MoveObj1 = new DoubleAnimation();
        private Storyboard FadeOutC1Animation = new Storyboard();
        private DoubleAnimation FadeOutC1 = new DoubleAnimation();
        private Storyboard FadeInC2Animation = new Storyboard();
        private DoubleAnimation FadeInC2 = new DoubleAnimation();
        private double OrgWidth = 250d;
        private double OrgHeight = 640d;

        public WizardMB2() {
            InitializeComponent();
            // The 14 units are added before the size is captured, so the base size used for
            // scaling includes them.
            this.Height += 14d;
            OrgWidth = this.Width;
            OrgHeight = this.Height;
            // AppScale is a percentage, so 125 gives 1.25, while 100 gives 1, which the setter
            // ignores, leaving the window at its markup size.
            ScaleValue = App.AppScale / 100d;
            // This chains the two fades: the end of a fade-out starts the pending fade-in.
            FadeOutC1Animation.Completed += new EventHandler(FadeSwitchEvent);
            HideUsets();
        }

        private static object OnCoerceScaleValue(DependencyObject o, object value) {
            WizardMB2 window = o as WizardMB2;
            if (window != null) {
                return window.OnCoerceScaleValue((double)value);
            }
            return value;
        }

        private static void OnScaleValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e) {
            WizardMB2 window = o as WizardMB2;
            if (window != null) {
                window.OnScaleValueChanged((double)e.OldValue, (double)e.NewValue);
            }
        }

        /// <summary>
        /// For example, 0.05 becomes 0.1 and NaN becomes 1; values from 0.1 up pass unchanged.
        /// </summary>
        protected virtual double OnCoerceScaleValue(double value) {
            if (double.IsNaN(value)) {
                return 1d;
            }
            value = Math.Max(0.1, value);
            return value;
        }

        protected virtual void OnScaleValueChanged(double oldValue, double newValue) {
        }

        public double ScaleValue {
            get {
                return (double)GetValue(ScaleValueProperty);
            }
            set {
                // An exact 1 returns before SetValue, so the property, the transform and the
                // window size all keep their previous values.
                if (value == 1d) {
                    return;
                }
                SetValue(ScaleValueProperty, value);
                ApplicationScaleTransform.ScaleX = value;
                ApplicationScaleTransform.ScaleY = value;
                // The size grows from the recorded base and is capped per axis, so a width of 250
                // at scale 2 gives 500, or 400 when deskWidth is 400. The transform itself is not
                // capped.
                double width = OrgWidth * value;
                double height = OrgHeight * value;
                if (width >= App.deskWidth) {
                    width = App.deskWidth;
                }
                if (height >= App.deskHeight) {
                    height = App.deskHeight;
                }
                this.Width = width;
                this.Height = height;
            }
        }

        /// <summary>
        /// The message texts are hidden at once, while the three underlines are faded out; the
        /// second password box has no message text of its own.
        /// </summary>
        private void HideUsets() {
            uLogin_UnsetText.Opacity = 0d;
            uPassword_UnsetText.Opacity = 0d;
            UnsetHide(uLogin_UnsetLine.Name);
            UnsetHide(uPassword_UnsetLine.Name);
            UnsetHide(uPassword2_UnsetLine.Name);
        }

        /// <summary>
        /// A non-empty Control1Name is faded out and Control2Name fades in afterwards from the
        /// Completed handler. An empty Control1Name fades Control2Name in directly, and with both
        /// names empty nothing happens.
        /// </summary>
        private void FadeSwitch(string Control1Name, string Control2Name, double switchTime) {
            if (Control1Name.Length > 0) {
                SwitchNewControl2Name = Control2Name;
                SwitchTime = switchTime;
                // The running storyboard is stopped before its shared animation is retargeted.
                FadeOutC1Animation.Stop(this);
                FadeOutC1.From = 1d;
                FadeOutC1.To = 0d;
                FadeOutC1.Duration = new Duration(TimeSpan.FromSeconds(SwitchTime));
                FadeOutC1.AutoReverse = false;
                Storyboard.SetTargetName(FadeOutC1, Control1Name);
                Storyboard.SetTargetProperty(FadeOutC1, new PropertyPath(UIElement.OpacityProperty));
                FadeOutC1Animation.Children.Add(FadeOutC1);
                FadeOutC1Animation.Begin(this);
                return;
            }
            if (Control2Name.Length > 0) {
                SwitchNewControl2Name = "";
                SwitchTime = switchTime;
                FadeInC2Animation.Stop(this);
                FadeInC2.From = 0d;
                FadeInC2.To = 1d;
                FadeInC2.Duration = new Duration(TimeSpan.FromSeconds(SwitchTime));
                FadeInC2.AutoReverse = false;
                Storyboard.SetTargetName(FadeInC2, Control2Name);
                Storyboard.SetTargetProperty(FadeInC2, new PropertyPath(UIElement.OpacityProperty));
                FadeInC2Animation.Children.Add(FadeInC2);
                FadeInC2Animation.Begin(this);
            }
        }

        private void FadeSwitchEvent(object sender, EventArgs e) {
            // The direct fade-in path sets the name to empty, so no second fade-in follows it.
            if (SwitchNewControl2Name.Length > 0) {
                FadeInC2Animation.Stop(this);
                FadeInC2.From = 0d;
                FadeInC2.To = 1d;
                FadeInC2.Duration = new Duration(TimeSpan.FromSeconds(SwitchTime));
                FadeInC2.AutoReverse = false;
                Storyboard.SetTargetName(FadeInC2, SwitchNewControl2Name);
                Storyboard.SetTargetProperty(FadeInC2, new PropertyPath(UIElement.OpacityProperty));
                FadeInC2Animation.Children.Add(FadeInC2);
                FadeInC2Animation.Begin(this);
            }
        }

        /// <summary>
        /// One cycle goes from 0.05 to 0.3 and back in 0.4 s, and three repeats take 1.2 s, ending
        /// at 0.05.
        /// </summary>
        private void UnsetFlash(string ControlName) {
            // Each call builds its own storyboard and animation, so several lines can flash or
            // hide at the same time without retargeting one another.
            MoveObj1Animation = new Storyboard();
            MoveObj1 = new DoubleAnimation();
            MoveObj1.From = UnsetMin;
            MoveObj1.To = UnsetMax;
            MoveObj1.Duration = new Duration(TimeSpan.FromSeconds(0.2));
            MoveObj1.AutoReverse = true;
            MoveObj1.RepeatBehavior = new RepeatBehavior(3d);
            Storyboard.SetTargetName(MoveObj1, ControlName);
            Storyboard.SetTargetProperty(MoveObj1, new PropertyPath(UIElement.OpacityProperty));
            // The new DoubleAnimation is added to the new storyboard's Children, and the
            // storyboard is then begun targeting only ControlName.
            MoveObj1Animation.Children.Add(MoveObj1);
            MoveObj1Animation.Begin(this);
        }

        /// <summary>
        /// HideUsets uses this to set an underline's opacity to 0 through a storyboard, the same
        /// way a flash animates it.
        /// </summary>
        private void UnsetHide(string ControlName) {
            MoveObj1Animation = new Storyboard();
            MoveObj1 = new DoubleAnimation();
            MoveObj1.From = 1e-06;
            MoveObj1.To = 0d;
            MoveObj1.Duration = new Duration(TimeSpan.FromSeconds(0.1));
            MoveObj1.AutoReverse = false;
            MoveObj1.RepeatBehavior = new RepeatBehavior(0d);
            Storyboard.SetTargetName(MoveObj1, ControlName);
            Storyboard.SetTargetProperty(MoveObj1, new PropertyPath(UIElement.OpacityProperty));
            MoveObj1Animation.Children.Add(MoveObj1);
            MoveObj1Animation.Begin(this);
        }

        /// <summary>
        /// The mode comes from which box is visible: a visible login box means registration and a
        /// visible old-password box means changing data. A Step above the tab count skips all
        /// navigation.
        /// </summary>
        public void btnNavigate(int OldStep, int Step) {
            if (Step <= TabProperties.Items.Count) {
                bool valid = true;
                // Earlier error lines are cleared first so that only the failures of this check
                // flash.
                HideUsets();
                if (OldStep == 0) {
                    if (uLogin.Visibility == Visibility.Visible) {
                        if (uLogin.Text.Length == 0) {
                            valid = false;
                            uLogin_UnsetText.Text = "Не задано имя пользователя!";
                            uLogin_UnsetText.Opacity = 1d;
                            UnsetFlash(uLogin_UnsetLine.Name);
                        }
                        // This check also runs on an empty login, and when both checks fail the
                        // second message replaces the first.
                        if (App.isUserExists(uLogin.Text)) {
                            valid = false;
                            uLogin_UnsetText.Text = "Такое имя уже занято другим пользователем!";
                            uLogin_UnsetText.Opacity = 1d;
                            UnsetFlash(uLogin_UnsetLine.Name);
                        }
                    } else if (uOldPassword.Visibility == Visibility.Visible) {
                        // If both new boxes equal the old password, the user is not changing it,
                        // so the current password is not checked; with "abc" in all three boxes
                        // this test is skipped.
                        if (uPassword.Password != uOldPassword.Password || uPassword2.Password != uOldPassword.Password) {
                            if (uOldPassword.Password != App.UserPsw) {
                                valid = false;
                                uLogin_UnsetText.Text = "Неверно указан действующий пароль!";
                                uLogin_UnsetText.Opacity = 1d;
                                UnsetFlash(uLogin_UnsetLine.Name);
                            }
                        }
                    }
                    // When all three boxes are empty the condition is false, so no match check is
                    // made.
                    if (uPassword.Password != uOldPassword.Password || uPassword2.Password != uOldPassword.Password) {
                        if (uPassword.Password != uPassword2.Password) {
                            valid = false;
                            uPassword_UnsetText.Text = "Введите дважды ОДИНАКОВЫЙ пароль!";
                            uPassword_UnsetText.Opacity = 1d;
                            UnsetFlash(uPassword_UnsetLine.Name);
                            UnsetFlash(uPassword2_UnsetLine.Name);
                        }
                    }
                    if (valid) {
                        // ImgProfile must have a Source at this point, since it is frozen before
                        // the dialog closes.
                        ImgProfile.Source.Freeze();
                        // For a window shown with ShowDialog, setting DialogResult closes it and
                        // returns true.
                        DialogResult = true;
                    }
                    return;
                }
                // A Step equal to the tab count selects nothing, because only indexes below the
                // count exist.
                if (Step != OldStep && Step < TabProperties.Items.Count) {
                    TabProperties.SelectedIndex = Step;
                    // Returning to tab 0 relabels the buttons as Cancel and Done and picks
                    // tooltips by mode.
                    if (Step == 0) {
                        btnPrevCap.Text = "Отменить";
                        btnNextCap.Text = "Готово";
                        if (uLogin.Visibility == Visibility.Visible) {
                            btnPrev.ToolTip = "Отменить регистрацию";
                            btnNext.ToolTip = "Завершить регистрацию";
                        } else if (uOldPassword.Visibility == Visibility.Visible) {
                            btnPrev.ToolTip = "Отменить изменение личных данных";
                            btnNext.ToolTip = "Сохранить изменения в личных данных";
                        }
                    }
                }
            }
            isNewRes = New;
            New = false;
        }

        private void btnNext_Click(object sender, RoutedEventArgs e) {
            int oldStep = TabProperties.SelectedIndex;
            // From tab 0 the step becomes 1, which takes the validate-and-finish path rather than
            // moving to another tab.
            int step = oldStep + 1;
            btnNavigate(oldStep, step);
        }

        private void btnPrev_Click(object sender, RoutedEventArgs e) {
            DialogResult = false;
        }

        private void btnLogo_Click(object sender, RoutedEventArgs e) {
            // The dialog starts from the path kept in ImgProfile.Tag, so Tag must be non-null
            // here.
            string fileName = App.dlgOpenFileName(new WindowInteropHelper(this).Handle, ImgProfile.Tag.ToString(), App.ImageFilter);
            if (App.SafeFileExists(fileName)) {
                string photo = App.ResizePhoto(fileName);
                // The original file is used when the resize returns nothing, a missing file, or
                // the same path after spaces and slashes are removed and case is lowered:
                // "C:\Pics\A.jpg" and "c:/pics/a.jpg" both become "c:picsa.jpg".
                if (photo.Length <= 0 || !App.SafeFileExists(photo)
                    || photo.Replace(" ", "").Replace("\\", "").Replace("/", "").ToLower() == fileName.Replace(" ", "").Replace("\\", "").Replace("/", "").ToLower()) {
                    photo = fileName;
                }
                try {
                    ImgProfile.Source = App.ImageFromFile(photo);
                } catch {
                    // If loading fails, the return leaves both Source and Tag unchanged, so the
                    // Tag still matches the shown image.
                    return;
                }
                ImgProfile.Tag = photo;
            }
        }

        private void RibbonWindow_Closed(object sender, EventArgs e) {
            try {
                GC.Collect();
                GC.WaitForPendingFinalizers();
            } catch (Exception ex) {
                // Errors from the forced collection are only reported in debug mode and are
                // otherwise dropped.
                if (App.DebugMode) {
                    App.DebugMsg("СОБЫТИЕ №1863:   " + ex.Message);
                }
            }
        }

        private void uLogin_TextChanged(object sender, TextChangedEventArgs e) {
            if (uLogin.Text.Length > 0) {
                UserLoginTitle.Text = "«" + App.StrToName(uLogin.Text, true) + "»";
                UserLoginTitle.ToolTip = "Пользователь «" + uLogin.Text.ToUpper() + "»";
                return;
            }
            // An empty login falls back to showing the current App.UserName.
            UserLoginTitle.Text = "«" + App.StrToName(App.UserName, true) + "»";
            UserLoginTitle.ToolTip = "Пользователь «" + App.UserName.ToUpper() + "»";
        }
    }
}
