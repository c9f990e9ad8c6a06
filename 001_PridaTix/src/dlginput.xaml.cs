/*
 * Asks the user for a single value in a scaled dialog. The value is typed into the text box or the
 * password box, whichever is visible, and can be filled by speech recognition. Sizing works from
 * the recorded XAML size multiplied by App.AppScale / 100, capped at the desktop. NextStep and
 * BackStep decide how the dialog ends: OK or Return accept unless an empty value is forbidden.
 * Back or Escape return true with clickBack set when the Back button is visible, and otherwise
 * just close. On each activation the input box is focused, and focused again a second later after
 * the window is brought to the foreground.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;

namespace PridaTix
{
    public partial class dlgInput : Window, IComponentConnector
    {
        /// <summary>
        /// Win32 call that brings the given window to the foreground. It is used by the delayed
        /// step in RibbonWindow_Activated.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern void SwitchToThisWindow(IntPtr hWnd, bool fAltTab);

        /// <summary>
        /// When false, NextStep refuses an empty value in whichever input box is visible and shows
        /// NotEmptyPossibleMessage instead of closing.
        /// </summary>
        public bool EmptyPossible = true;

        public string NotEmptyPossibleMessage = "Задайте значение!";

        /// <summary>
        /// Set only by BackStep. Back and OK both end with DialogResult true, so callers read this
        /// flag to tell them apart.
        /// </summary>
        public bool clickBack;

        private double OrgWidth = 250.0;

        private double OrgHeight = 640.0;

        public static readonly DependencyProperty ScaleValueProperty = DependencyProperty.Register("ScaleValue", typeof(double), typeof(dlgInput), new UIPropertyMetadata(1.0, new PropertyChangedCallback(OnScaleValueChanged), new CoerceValueCallback(OnCoerceScaleValue)));

        public dlgInput()
        {
            InitializeComponent();
            if (!App.InternetSources)
            {
                InputVoice.Visibility = Visibility.Hidden;
            }
            // Recorded before ScaleValue is set so that scaling starts from the unscaled size.
            OrgWidth = base.Width;
            OrgHeight = base.Height;
            ScaleValue = App.AppScale / 100.0;
        }

        private static object OnCoerceScaleValue(DependencyObject o, object value)
        {
            dlgInput dlgInput = o as dlgInput;
            if (dlgInput != null)
            {
                return dlgInput.OnCoerceScaleValue((double)value);
            }
            return value;
        }

        private static void OnScaleValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            dlgInput dlgInput = o as dlgInput;
            if (dlgInput != null)
            {
                dlgInput.OnScaleValueChanged((double)e.OldValue, (double)e.NewValue);
            }
        }

        /// <summary>
        /// NaN gives 1.0, and values under 0.1 become 0.1.
        /// </summary>
        protected virtual double OnCoerceScaleValue(double value)
        {
            if (double.IsNaN(value))
            {
                return 1.0;
            }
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
                return (double)GetValue(dlgInput.ScaleValueProperty);
            }
            set
            {
                // Exactly 1.0 changes nothing. Other factors scale the content and resize the
                // window: a 300 by 200 window at 1.5 becomes 450 by 300, unless a side reaches
                // App.deskWidth or App.deskHeight, in which case that side takes the desktop
                // value.
                if (value != 1.0)
                {
                    SetValue(dlgInput.ScaleValueProperty, value);
                    ApplicationScaleTransform.ScaleX = value;
                    ApplicationScaleTransform.ScaleY = value;
                    double num = OrgWidth * value;
                    double num2 = OrgHeight * value;
                    if (num >= App.deskWidth)
                    {
                        num = App.deskWidth;
                    }
                    if (num2 >= App.deskHeight)
                    {
                        num2 = App.deskHeight;
                    }
                    base.Width = num;
                    base.Height = num2;
                }
            }
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            NextStep();
        }

        private void RibbonWindow_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                // Return and Escape go through the same NextStep and BackStep as the buttons.
                // Exceptions here are swallowed.
                OnKeyDown(e);
                switch (e.Key)
                {
                    case Key.Return:
                        NextStep();
                        break;
                    case Key.Escape:
                        BackStep();
                        break;
                }
            }
            catch
            {
            }
        }

        private void RibbonWindow_Activated(object sender, EventArgs e)
        {
            try
            {
                // Focus goes to the password box when it is shown, and to the text box otherwise.
                if (InputPassword.Visibility == Visibility.Visible)
                {
                    InputPassword.Focus();
                }
                else
                {
                    InputText.Focus();
                }
                // The handle is read on the UI thread before the worker starts, because the
                // window's members may only be touched on that thread.
                IntPtr handle = new WindowInteropHelper(this).Handle;
                System.ComponentModel.BackgroundWorker bg = new System.ComponentModel.BackgroundWorker();
                bg.DoWork += delegate
                {
                    try
                    {
                        // After a one-second delay the window is pushed to the foreground. Focus
                        // is then set again through Dispatcher.Invoke, because this code runs on a
                        // worker thread.
                        System.Threading.Thread.Sleep(1000);
                        SwitchToThisWindow(handle, fAltTab: true);
                        bg.Dispose();
                        Dispatcher.Invoke((Action)delegate
                        {
                            if (InputPassword.Visibility == Visibility.Visible)
                            {
                                InputPassword.Focus();
                            }
                            else
                            {
                                InputText.Focus();
                            }
                        });
                    }
                    catch
                    {
                    }
                };
                // Activated fires on every activation, so each activation starts its own worker.
                bg.RunWorkerAsync();
            }
            catch (Exception ex)
            {
                if (App.DebugMode)
                {
                    App.DebugMsg("СОБЫТИЕ №466:   " + ex.Message);
                }
            }
        }

        private void BackStep()
        {
            // With Back visible, the dialog returns true with clickBack set. Otherwise Close ends
            // it without a DialogResult, which ShowDialog reports as false.
            if (btnBack.Visibility == Visibility.Visible)
            {
                clickBack = true;
                base.DialogResult = true;
            }
            else
            {
                Close();
            }
        }

        private void NextStep()
        {
            // Only the visible box is checked. For example, with EmptyPossible false and an empty
            // visible password box, the warning is shown and the dialog stays open.
            if (!EmptyPossible && ((InputText.Visibility == Visibility.Visible && InputText.Text.Length == 0) || (InputPassword.Visibility == Visibility.Visible && InputPassword.Password.Length == 0)))
            {
                App.InformDialogue("Внимание!", NotEmptyPossibleMessage);
                return;
            }
            base.DialogResult = true;
        }

        private void btnBack_Click(object sender, RoutedEventArgs e)
        {
            BackStep();
        }

        private void RibbonWindow_Closed(object sender, EventArgs e)
        {
            try
            {
                // Forces a full collection and waits for finalizers after closing. Errors are
                // logged only in debug mode.
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
            catch (Exception ex)
            {
                if (App.DebugMode)
                {
                    App.DebugMsg("СОБЫТИЕ №467:   " + ex.Message);
                }
            }
        }

        private void InputPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Throws when the window was not shown with ShowDialog; Close below runs either
                // way.
                base.DialogResult = false;
            }
            catch (Exception ex)
            {
                if (App.DebugMode)
                {
                    App.DebugMsg("СОБЫТИЕ №468:   " + ex.Message);
                }
            }
            try
            {
                Close();
            }
            catch (Exception ex2)
            {
                if (App.DebugMode)
                {
                    App.DebugMsg("СОБЫТИЕ №469:   " + ex2.Message);
                }
            }
        }

        private void InputVoice_Click(object sender, MouseButtonEventArgs e)
        {
            // Queued at SystemIdle priority, so recognition starts after pending input and
            // rendering work. It then runs on the UI thread.
            base.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.SystemIdle, (Action)delegate
            {
                // Topmost is cleared while App.SpeechToText runs and is restored to its earlier
                // value afterwards.
                bool topmost = base.Topmost;
                base.Topmost = false;
                string text = App.SpeechToText();
                // An empty result leaves the text alone. Otherwise the result is appended, after a
                // space if text already exists, so "abc" plus "def" gives "abc def".
                if (text.Length > 0)
                {
                    if (InputText.Text.Length > 0)
                    {
                        InputText.Text += " ";
                    }
                    InputText.Text += text;
                }
                base.Topmost = topmost;
            });
        }
    }
}
