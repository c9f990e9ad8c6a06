using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

namespace PridaTix
{
    /// <summary>
    /// Tray notice of the program: owns the tray icon (extendedNotifyIcon) and a small window in
    /// the corner of the screen that lists new mail (myListView). Height 368 shows the list, 110
    /// only the caption.
    /// </summary>
    public partial class MainNotifyWindow : Window
    {
        public System.Windows.Forms.NotifyIcon extendedNotifyIcon;

        /// <summary>When true the window hides itself as soon as the mouse leaves it.</summary>
        public bool canHide = true;

        /// <summary>While true, closing only hides the window (App.NotifyDispose clears it).</summary>
        public bool stopClose = true;

        public MainNotifyWindow(int height)
        {
            InitializeComponent();
            Height = height;
            myListView.Visibility = height > 110 ? Visibility.Visible : Visibility.Collapsed;
            caption.Text = App.AppName;

            extendedNotifyIcon = new System.Windows.Forms.NotifyIcon();
            try
            {
                extendedNotifyIcon.Icon = System.Drawing.Icon.ExtractAssociatedIcon(App.AppPathFile);
            }
            catch
            {
                extendedNotifyIcon.Icon = System.Drawing.SystemIcons.Application;
            }
            string tip = App.AppName;
            extendedNotifyIcon.Text = tip.Length > 63 ? tip.Substring(0, 63) : tip;
            extendedNotifyIcon.MouseClick += (s, e) =>
            {
                if (IsVisible) Hide();
                else extendedNotifyIcon_OnShowWindow(1);
            };
            extendedNotifyIcon.DoubleClick += (s, e) => RestoreMainForm();
            extendedNotifyIcon.Visible = true;
        }

        /// <summary>Puts the window into the lower right corner of the work area and hides it.</summary>
        public void RestoreState()
        {
            PlaceWindow();
            Hide();
        }

        /// <summary>
        /// Shows the window above the tray. mode 1: opened by the user from the tray icon, it
        /// hides again when the mouse leaves it; mode 2: opened by the program (new mail), it stays
        /// until it is closed or the main window is restored.
        /// </summary>
        public void extendedNotifyIcon_OnShowWindow(int mode)
        {
            canHide = mode == 1;
            PlaceWindow();
            Show();
            Topmost = true;
        }

        /// <summary>Brings the main window back from the tray.</summary>
        public void RestoreMainForm()
        {
            Hide();
            MainForm form = App.mainform;
            if (form == null) return;
            form.Show();
            form.ShowInTaskbar = true;
            form.WindowState = form.MaxMode ? WindowState.Maximized : WindowState.Normal;
            form.Activate();
        }

        void PlaceWindow()
        {
            Rect area = SystemParameters.WorkArea;
            Left = area.Right - Width - 8;
            Top = area.Bottom - Height - 8;
        }

        void Window_MouseLeave(object sender, MouseEventArgs e)
        {
            if (canHide) Hide();
        }

        void Window_Closing(object sender, CancelEventArgs e)
        {
            if (stopClose)
            {
                e.Cancel = true;
                Hide();
            }
            else if (extendedNotifyIcon != null)
            {
                try { extendedNotifyIcon.Dispose(); } catch { }
                extendedNotifyIcon = null;
            }
        }

        void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Hide();
        }

        void btnOpen_Click(object sender, RoutedEventArgs e)
        {
            RestoreMainForm();
        }

        void myListView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            RestoreMainForm();
        }
    }
}
