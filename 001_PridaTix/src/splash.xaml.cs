/*
 * A startup window that shows the application name and version. The version font shrinks to 8 when
 * the version contains "portable" in any letter case. After the window closes, it forces a garbage
 * collection and waits for finalizers, and reports errors only in debug mode.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Standard;

namespace PridaTix
{
    /// <summary>
    /// Interaction logic for splash.xaml
    /// </summary>
    public partial class Splash : Window
    {

        public Splash()
        {
            InitializeComponent();
            this.Title = App.AppName + App.AppPFX + " загружается...";

            AppName.Text = App.AppName + App.AppPFX;
            AppVer.Text = App.AppVer;
            // The version is lowercased before the search, so "Portable" and "PORTABLE" both
            // match.
            if (App.AppVer.ToLower().IndexOf("portable")>=0)
            {
                AppVer.FontSize = 8;
            }
        }

        private void SplashForm_Closed(object sender, EventArgs e)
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
                    App.DebugMsg("СОБЫТИЕ №1796:   " + exc.Message);
                }
            }
        }
    }
}
