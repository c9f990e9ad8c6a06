/*
 * Applies the main window's visual theme and makes the theme and icon-set menu items behave like
 * radio groups. The Checked handlers show a wait notice and pass the item's Uid to OpenTheme or
 * OpenThemeIcons. The Unchecked handlers re-check the item matching the stored App setting when
 * the group would otherwise be left empty. OpenTheme records the choice in App.Theme_UI and
 * App.Theme_Color, switches the skin and Telerik theme, and applies it to named controls. It then
 * copies colour-specific brushes into the shared Theme* application resources, and any errors are
 * reported only in debug mode.
 */
using System;
using System.Data.SqlClient;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;


using TelerikRibbonWindow = System.Windows.Window;
using System.Windows.Interop;
using System.Windows.Controls.Primitives;
using System.Security.Principal;


using DP_Email.Net;

using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Authentication;


using DP_WPF;

using DP_WPF.Controls;
using DP_WPF.Controls.Classes;


using System.IO.Compression;


namespace PridaTix
{
  /// <summary>
  /// Логика взаимодействия для MainForm.xaml
  /// </summary>
  public partial class MainForm : TelerikRibbonWindow
  {
    /// <summary>
    /// Предотвращаем непроизвольный вывод диалога сочетаниями клавиш
    /// </summary>
    private void prvTextMessage_PreviewKeyDown(object sender, KeyEventArgs e)
    {
      // Ctrl+O, Ctrl+L and Ctrl+N are swallowed only when Control alone is held, while F5 is
      // swallowed with any modifiers, because && binds tighter than ||.
      e.Handled = Keyboard.Modifiers == ModifierKeys.Control && (e.Key == Key.O || e.Key == Key.L || e.Key == Key.N ) ||
                  e.Key == Key.F5;
    }

 

    /// <summary>
    /// Обработчик события - переключение пункта меню
    /// </summary>
    private void mTheme_Checked(object sender, RoutedEventArgs e)
    {
      // Nothing happens while isLoad is false, so check changes made at that time, including
      // OpenTheme's own IsChecked assignments, do not load a theme.
      if (!isLoad) return;

      try
      {
	if (isLoad) App.Inform("Подождите...", "Идёт загрузка интерфейса...");
	// OpenTheme treats the item's Uid as the theme name. When it later sets IsChecked on the
	// matching item, this handler runs again, and the nested call returns at its first check
	// because Theme_UI and Theme_Color already match.
	OpenTheme(((RibbonMenuItem)sender).Uid);
	App.InformHide();
      }
      catch (Exception Hz)
      {
        if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1704:   " + Hz.Message);
      }
    }



    /// <summary>
    /// Обработчик события - выключение пункта меню
    /// </summary>
    private void mTheme_Unchecked(object sender, RoutedEventArgs e)
    {
      try
      {
        // This runs only when neither the Blue nor the Gray item is checked, and then re-checks
        // the item named by App.Theme_UI. An unrecognised Theme_UI matches no case and leaves the
        // items as they are.
        if (mTheme_Blue.IsChecked == false && mTheme_Gray.IsChecked == false)
        {
          switch (App.Theme_UI.ToLower())
          {
            case "gray":
              mTheme_Gray.IsChecked = true; break;
            case "blue":
              mTheme_Blue.IsChecked = true; break;
            case "gray2":
              mTheme_Gray2.IsChecked = true; break;
            case "blue2":
              mTheme_Blue2.IsChecked = true; break;
          }
        }
      }
      catch (Exception Hz)
      {
        if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1705:   " + Hz.Message);
      }
    }



    private void SetThemeRes(string resPartName)
    {
      // Copies the colour-specific resource into the generic key. For example, with Theme_Color
      // "Blue" and part "Border", the value of ThemeBlueBorder is stored under ThemeBorder.
      Application.Current.Resources["Theme" + resPartName] = Application.Current.Resources["Theme" + App.Theme_Color + resPartName];
    }

    /// <summary>
    /// Открыть тему
    /// </summary>
    public void OpenTheme(string ThemeName)
    {
      try
      {
        string TN = ThemeName;
        // Reselecting the current theme does nothing, but while Theme_Color is still empty the
        // theme is applied even when the name matches, so a first call with the current name still
        // takes effect.
        if (TN.ToLower() == App.Theme_UI.ToLower() && App.Theme_Color.Length > 0) return;

        // Unknown names fall back to the current Theme_UI, so the switch below always reapplies a
        // known theme. If Theme_UI is itself unknown, no case matches and skinId and telerik keep
        // their previous values.
        if (TN.ToLower() != "blue" && TN.ToLower() != "gray" && TN.ToLower() != "gray2" && TN.ToLower() != "blue2")
        {
          TN = App.Theme_UI;
        }
        else
        {
	  App.Theme_UI = TN;
        }

	// Default colour, which stays Black if no case below matches.
	App.Theme_Color = "Black";

	BrushConverter bc = new BrushConverter();

        // By this point TN equals Theme_UI on both branches, so switching on Theme_UI is the same
        // as switching on TN. Each case unchecks the other three items so only one remains
        // checked.
        switch (App.Theme_UI.ToLower())
        {
          case "blue":
            skinId = SkinId.Blue;
            this.telerik = new Telerik.Windows.Controls.Office_BlueTheme();
	    App.Theme_Color = "Blue";
	    mTheme_Blue.IsChecked = true;
	    mTheme_Gray.IsChecked = false;
	    mTheme_Gray2.IsChecked = false;
	    mTheme_Blue2.IsChecked = false;

	    break;

          case "blue2":
            skinId = SkinId.Windows7;
            this.telerik = new Telerik.Windows.Controls.Windows7Theme();
	    App.Theme_Color = "Blue";
            mTheme_Blue2.IsChecked = true;
            mTheme_Blue.IsChecked = false;
            mTheme_Gray2.IsChecked = false;
            mTheme_Gray.IsChecked = false;
            break;

          case "gray":
            skinId = SkinId.BlackOffice;
            this.telerik = new Telerik.Windows.Controls.Office_BlackTheme();
	    App.Theme_Color = "Black";
            mTheme_Gray.IsChecked = true;
            mTheme_Blue.IsChecked = false;
            mTheme_Blue2.IsChecked = false;
            mTheme_Gray2.IsChecked = false;
            break;

          case "gray2":
            skinId = SkinId.BlueBar;
            this.telerik = new Telerik.Windows.Controls.Office_BlackTheme();
	    App.Theme_Color = "Black";
            mTheme_Blue.IsChecked = false;
            mTheme_Gray.IsChecked = false;
            mTheme_Blue2.IsChecked = false;
            mTheme_Gray2.IsChecked = true;
            break;
        }

        // The global skin and application theme are set first, and the SetTheme calls then apply
        // the same Telerik theme directly to each listed control, including the two lists owned by
        // transpForm.
        SkinManager.SkinId = skinId;
        Telerik.Windows.Controls.StyleManager.ApplicationTheme = this.telerik;

        Telerik.Windows.Controls.StyleManager.SetTheme(this.searchfolders, this.telerik);
        Telerik.Windows.Controls.StyleManager.SetTheme(this.SFcontextMenu, this.telerik);
        Telerik.Windows.Controls.StyleManager.SetTheme(this.mailfolders, this.telerik);
        Telerik.Windows.Controls.StyleManager.SetTheme(this.contextMenu, this.telerik);
        Telerik.Windows.Controls.StyleManager.SetTheme(this.rssNews, this.telerik);
        Telerik.Windows.Controls.StyleManager.SetTheme(this.RsscontextMenu, this.telerik);
        Telerik.Windows.Controls.StyleManager.SetTheme(this.MyAddressBook, this.telerik);
        Telerik.Windows.Controls.StyleManager.SetTheme(this.MyAddressBookGroups, this.telerik);
        Telerik.Windows.Controls.StyleManager.SetTheme(this.transpForm.TaskList, this.telerik);
        Telerik.Windows.Controls.StyleManager.SetTheme(this.transpForm.LogList, this.telerik);

	// Устанавливаем цвета текста и кнопок в зависимости от темы
	SetThemeRes("TextForeground");

	SetThemeRes("Background");
	SetThemeRes("LightBackground");
	SetThemeRes("HorBack");
	SetThemeRes("VrtBack");
	SetThemeRes("VrtWaveBack");
	SetThemeRes("BarGradientBrush");

	SetThemeRes("Border");
	SetThemeRes("BorderLight");
	SetThemeRes("BackLight");

	SetThemeRes("ButtonBackground");
	SetThemeRes("ButtonStyle");
	SetThemeRes("ButtonsPanel");

	SetThemeRes("NotifyBackground");
	SetThemeRes("NotifyLightBackground");


	// This must follow the SetThemeRes calls, or they would overwrite it. For gray2, the
	// background and button background both take the light background brush just copied from the
	// Black set.
	if (App.Theme_UI.ToLower() == "gray2")
	{
	  Application.Current.Resources["ThemeBackground"] = Application.Current.Resources["ThemeLightBackground"];
	  Application.Current.Resources["ThemeButtonBackground"] = Application.Current.Resources["ThemeLightBackground"];
	}

	// Runs last, once every theme resource above is in place.
	MarkSelectedMailBox();
      }
      catch (Exception Hz)
      {
        // Failures are reported only in debug mode, and the window keeps whatever theme state was
        // reached before the error.
        if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1706:   " + Hz.Message);
      }
    }



    /// <summary>
    /// Обработчик события - переключение пункта меню
    /// </summary>
    private void mThemeIcons_Checked(object sender, RoutedEventArgs e)
    {
      if (!isLoad) return;

      try
      {
	if (isLoad) App.Inform("Подождите...", "Идёт загрузка интерфейса...");
	// Same pattern as mTheme_Checked, with the item's Uid passed as the icon-set name.
	OpenThemeIcons(((RibbonMenuItem)sender).Uid);
	App.InformHide();
      }
      catch (Exception Hz)
      {
        if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1704:   " + Hz.Message);
      }
    }


    /// <summary>
    /// Обработчик события - выключение пункта меню
    /// </summary>
    private void mThemeIcons_Unchecked(object sender, RoutedEventArgs e)
    {
      try
      {
	// When all three icon items are unchecked, the one named by App.Theme_Icons is re-checked,
	// compared case-insensitively. An unrecognised name leaves all three unchecked.
	if (mTheme_Icons1.IsChecked == false && mTheme_Icons2.IsChecked == false && mTheme_Icons3.IsChecked == false)
	{
	  switch (App.Theme_Icons.ToLower())
	  {
	    case "iconset1":
	      mTheme_Icons1.IsChecked = true; break;
	    case "iconset2":
	      mTheme_Icons2.IsChecked = true; break;
	    case "iconset3":
	      mTheme_Icons3.IsChecked = true; break;
	  }
	}
      }
      catch (Exception Hz)
      {
	if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1705:   " + Hz.Message);
      }
    }

  }



}
