/*
 * Saves and restores user-profile settings for the main window and the application through
 * App.setConfig and App.getConfig under the "profile" section. Save methods take a flag or value
 * held in static App fields or on window controls and write it as text. Open methods read the text
 * back, parse it and assign it, and each one picks its own default for empty or unrecognised
 * values. Most boolean flags are written as "True" or "False" and read back case-insensitively.
 * Config access is mostly wrapped in try/catch blocks that post a numbered debug message only when
 * App.DebugMode is on, so a bad value leaves the previous setting in place instead of stopping the
 * caller. OpenWindowPlace restores the window rectangle, then calls OpenPreviewPlace to lay out
 * the preview pane.
 */
using System;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.IO;
using System.Text;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.Navigation;
using System.Windows.Markup;
using System.Linq;
using System.Xml.Linq;
using DP_WPF;
using DP_WPF.Controls;


namespace PridaTix
{
   public partial class MainForm : Window
   {
      #region Version 4.4.3

      /// <summary>
      /// Chooses where the preview pane sits from the saved Preview_Place value: right or bottom,
      /// optionally with the "_hide" suffix. It also sets the placement menu check marks to match.
      /// An empty value falls back to "bottom".
      /// </summary>
      private void OpenPreviewPlace()
      {
         try
         {
            string configValue = App.getConfig("profile", "Preview_Place");
            if (configValue.Length == 0)
               configValue = "bottom";
            // Adapts the saved place to the desktop shape. On a narrow, tall desktop (width under
            // 700, height over 700) "right" becomes "bottom", so "right_hide" turns into
            // "bottom_hide". On a wide, short desktop "bottom" becomes "right". A dimension of
            // exactly 700 leaves the value unchanged.
            if (App.deskWidth < 700 && App.deskHeight > 700 && configValue.IndexOf("right") >= 0)
               configValue = configValue.Replace("right", "bottom");
            else if (App.deskWidth > 700 && App.deskHeight < 700 && configValue.IndexOf("bottom") >= 0)
               configValue = configValue.Replace("bottom", "right");
            int vLoaded = isLoaded;
            if (configValue.Length > 0)
            {
               // The three checks run one after another, not as alternatives, so a "_hide" value
               // first goes through its side's branch and then also through the hide branch.
               // Tracing "right_hide": prvMoveToRight(0) runs and mprvRight is checked. Then every
               // placement item is cleared, mprvNone is checked, mPreview is unchecked and prvBar
               // is collapsed. A value matching none of the four names changes no menu items.
               prvPlace = configValue;
               if (prvPlace == "bottom" || prvPlace == "bottom_hide")
               {
                  prvMoveToBottom();
                  mprvRight.IsChecked = false;
                  mprvBottom.IsChecked = true;
                  mprvUpdateIsHitTestVisible();
               }
               prvPlace = configValue;
               if (prvPlace == "right" || prvPlace == "right_hide")
               {
                  prvMoveToRight(0);
                  mprvBottom.IsChecked = false;
                  mprvRight.IsChecked = true;
                  mprvUpdateIsHitTestVisible();
               }
               prvPlace = configValue;
               if (prvPlace == "bottom_hide" || prvPlace == "right_hide")
               {
                  mprvRight.IsChecked = false;
                  mprvBottom.IsChecked = false;
                  mprvNone.IsChecked = true;
                  mPreview.IsChecked = false;
                  mprvUpdateIsHitTestVisible();

                  prvBar.Visibility = Visibility.Collapsed;
               }
               // Called for every non-empty value, unknown names included, with whatever
               // visibility the branches above left on prvBar.
               prvBarVisibleChanged(prvBar.Visibility, true);
               // isLoaded ends as 2 once a place has been applied. When configValue is empty this
               // whole block is skipped and isLoaded keeps its earlier value.
               vLoaded = 2;
               isLoaded = vLoaded;
               if (isLoaded == 0)
                  isLoaded = 1;
            }
         }
         catch (Exception ex)
         {
            if (App.DebugMode)
               App.DebugMsg("СОБЫТИЕ №915:   " + ex.Message);
         }
      }
      /// <summary>
      /// Stores the ribbon state as "Autohide" when MenuRibbon is minimized, otherwise as "Normal".
      /// </summary>
      private void SaveMenuRibbon()
      {
         try
         {
            string configValue = "Normal";
            if (MenuRibbon.IsMinimized)
               configValue = "Autohide";
            App.setConfig("profile", "MainMenu_State", configValue);
         }
         catch (Exception ex)
         {
            if (App.DebugMode)
               App.DebugMsg("СОБЫТИЕ №916:   " + ex.Message);
         }
      }
      private void OpenMenuRibbon()
      {
         try
         {
            string configValue = App.getConfig("profile", "MainMenu_State");
         }
         catch (Exception ex)
         {
            if (App.DebugMode)
               App.DebugMsg("СОБЫТИЕ №917:   " + ex.Message);
         }
      }
      /// <summary>
      /// Stores the toolbar placement as "Bottom" when MenuRibbon.ToolbarPlacement is
      /// QAPlacement.Bottom, otherwise as "Top".
      /// </summary>
      private void SaveMenuPlace()
      {
         try
         {
            string configValue = "Top";
            if (MenuRibbon.ToolbarPlacement == QAPlacement.Bottom)
               configValue = "Bottom";
            App.setConfig("profile", "MainMenu_Place", configValue);
         }
         catch (Exception ex)
         {
            if (App.DebugMode)
               App.DebugMsg("СОБЫТИЕ №918:   " + ex.Message);
         }
      }
      private void OpenMenuPlace()
      {
         try
         {
            // Compared in lower case, so the "Bottom" written by SaveMenuPlace matches. Any other
            // value, including "top" or empty, leaves the current placement untouched rather than
            // forcing it to the top.
            string configValue = App.getConfig("profile", "MainMenu_Place").ToLower();
            if (configValue == "bottom")
               MenuRibbon.ToolbarPlacement = QAPlacement.Bottom;
         }
         catch (Exception ex)
         {
            if (App.DebugMode)
               App.DebugMsg("СОБЫТИЕ №919:   " + ex.Message);
         }
      }
      /// <summary>
      /// Loads the saved editor size into App.MailEditorWidth and App.MailEditorHeight. Each
      /// dimension has its own try block. A non-numeric width makes Convert.ToInt32 throw
      /// FormatException, and a number past the Int32 range throws OverflowException; either is
      /// logged and the height is still read. An empty value keeps the current App field.
      /// </summary>
      private void OpenMailEditorWidthHeight()
      {
         string vValue;
         try
         {
            // Получаем ширину окна

            vValue = App.getConfig("profile", "Message_Editor_Width");
            // Only a non-empty value is converted; empty text leaves the existing width.
            if (vValue.Length > 0)
               App.MailEditorWidth = Convert.ToInt32(vValue);
         }
         catch (Exception ex)
         {
            if (App.DebugMode)
               App.DebugMsg("СОБЫТИЕ №920:   " + ex.Message);
         }
         try
         {
            // Получаем высоту окна

            vValue = App.getConfig("profile", "Message_Editor_Height");
            if (vValue.Length > 0)
               App.MailEditorHeight = Convert.ToInt32(vValue);
         }
         catch (Exception ex)
         {
            if (App.DebugMode)
               App.DebugMsg("СОБЫТИЕ №921:   " + ex.Message);
         }
      }
      /// <summary>
      /// Same pattern as the editor size, for the reader window. Here conversion failures are
      /// dropped with no debug message.
      /// </summary>
      private void OpenMailReaderWidthHeight()
      {
         string vValue;
         try
         {
            // Получаем ширину окна

            vValue = App.getConfig("profile", "Message_Reader_Width");
            if (vValue.Length > 0)
               App.MailReaderWidth = Convert.ToInt32(vValue);
         }
         catch {}
         try
         {
            // Получаем высоту окна

            vValue = App.getConfig("profile", "Message_Reader_Height");
            if (vValue.Length > 0)
               App.MailReaderHeight = Convert.ToInt32(vValue);
         }
         catch {}
      }
      /// <summary>
      /// Header window size, read like the editor size: width and height are independent, an empty
      /// value keeps the current field and a bad number is logged.
      /// </summary>
      private void OpenMailHeaderWidthHeight()
      {
         string vValue;
         try
         {
            // Получаем ширину окна

            vValue = App.getConfig("profile", "Message_Header_Window_Width");
            if (vValue.Length > 0)
               App.MailHeaderWidth = Convert.ToInt32(vValue);
         }
         catch (Exception ex)
         {
            if (App.DebugMode)
               App.DebugMsg("СОБЫТИЕ №922:   " + ex.Message);
         }
         try
         {
            // Получаем высоту окна

            vValue = App.getConfig("profile", "Message_Header_Window_Height");
            if (vValue.Length > 0)
               App.MailHeaderHeight = Convert.ToInt32(vValue);
         }
         catch (Exception ex)
         {
            if (App.DebugMode)
               App.DebugMsg("СОБЫТИЕ №923:   " + ex.Message);
         }
      }
      /// <summary>
      /// Log window size, read with the same independent width and height steps as the other
      /// windows.
      /// </summary>
      private void OpenLogWidthHeight()
      {
         string vValue;
         try
         {
            // Получаем ширину окна

            vValue = App.getConfig("profile", "Log_Window_Width");
            if (vValue.Length > 0)
               App.LogWidth = Convert.ToInt32(vValue);
         }
         catch (Exception ex)
         {
            if (App.DebugMode)
               App.DebugMsg("СОБЫТИЕ №924:   " + ex.Message);
         }
         try
         {
            // Получаем высоту окна

            vValue = App.getConfig("profile", "Log_Window_Height");
            if (vValue.Length > 0)
               App.LogHeight = Convert.ToInt32(vValue);
         }
         catch (Exception ex)
         {
            if (App.DebugMode)
               App.DebugMsg("СОБЫТИЕ №925:   " + ex.Message);
         }
      }
      /// <summary>
      /// Writes App.OfflineMode as "True" or "False". OpenOfflineMode reads it back with false as
      /// the default.
      /// </summary>
      private void SaveOfflineMode()
      {
         try
         {
            // Сохраняем признак автономного режима

            string vValue = "False";
            if (App.OfflineMode == true)
               vValue = "True";
            App.setConfig("profile", "Offline_Mode", vValue);
         }
         catch (Exception ex)
         {
            if (App.DebugMode)
               App.DebugMsg("СОБЫТИЕ №926:   " + ex.Message);
         }
      }
      /// <summary>
      /// Writes App.StartupConnect under the Online_Startup key as "True" or "False".
      /// </summary>
      private void SaveOnlineStartup()
      {
         try
         {
            // Получаем признак автоматического подключения к серверу при запуске

            string vValue = "False";
            if (App.StartupConnect == true)
               vValue = "True";
            App.setConfig("profile", "Online_Startup", vValue);
         }
         catch (Exception ex)
         {
            if (App.DebugMode)
               App.DebugMsg("СОБЫТИЕ №927:   " + ex.Message);
         }
      }
      /// <summary>
      /// Saves the four confirmation flags through App.BoolToString, each in its own try, so one
      /// failed write does not stop the others. OpenConfirmMode reads all four back.
      /// </summary>
      private void SaveConfirmMode()
      {
         try
         {
            // Сохраняем признак автоматического запроса подтверждения о получении

            App.setConfig("profile", "Confirm_Receipt", App.BoolToString(App.ConfirmReceipt));
         }
         catch (Exception ex)
         {
            if (App.DebugMode)
               App.DebugMsg("СОБЫТИЕ №929:   " + ex.Message);
         }
         try
         {
            // Сохраняем признак автоматического запроса уведомления о получении

            App.setConfig("profile", "Confirm_Receiving", App.BoolToString(App.ConfirmReceiving));
         }
         catch (Exception ex)
         {
            if (App.DebugMode)
               App.DebugMsg("СОБЫТИЕ №930:   " + ex.Message);
         }
         try
         {
            // Сохраняем признак автоматического запроса уведомления о прочтении

            App.setConfig("profile", "Confirm_Read", App.BoolToString(App.ConfirmRead));
         }
         catch (Exception ex)
         {
            if (App.DebugMode)
               App.DebugMsg("СОБЫТИЕ №931:   " + ex.Message);
         }
         try
         {
            // Сохраняем признак автоматического запроса действия

            App.setConfig("profile", "Confirm_SaveLast", App.BoolToString(App.ConfirmSaveLast));
         }
         catch (Exception ex)
         {
            if (App.DebugMode)
               App.DebugMsg("СОБЫТИЕ №932:   " + ex.Message);
         }
      }
      /// <summary>
      /// Saves the automatic file-sending settings, each write isolated in its own try. The enabled
      /// flag comes from App.ScanFoldersActive, which OpenAutoSendFileAdvance restores from the
      /// same key.
      /// </summary>
      private void SaveAutoSendFileAdvance()
      {
         try
         {
            App.setConfig("profile", "AutoSendFile_Enabled", App.BoolToString(App.ScanFoldersActive));
         }
         catch (Exception ex)
         {
            if (App.DebugMode)
               App.DebugMsg("СОБЫТИЕ №933:   " + ex.Message);
         }
         try
         {
            // Subject and message text are stored exactly as held in App, with no trimming or
            // length check.
            App.setConfig("profile", "AutoSendFile_Subject", App.AutoSendFile_Subject);
         }
         catch (Exception ex)
         {
            if (App.DebugMode)
               App.DebugMsg("СОБЫТИЕ №935:   " + ex.Message);
         }
         try
         {
            App.setConfig("profile", "AutoSendFile_Message", App.AutoSendFile_Message);
         }
         catch (Exception ex)
         {
            if (App.DebugMode)
               App.DebugMsg("СОБЫТИЕ №936:   " + ex.Message);
         }
         try
         {
            App.setConfig("profile", "AutoSendFile_Attributes", App.AutoSendFile_Attributes);
         }
         catch (Exception ex)
         {
            if (App.DebugMode)
               App.DebugMsg("СОБЫТИЕ №937:   " + ex.Message);
         }
      }
      private void SaveSoundEffects()
      {
         try
         {
            // Получаем признак проигрывания звуковых эффектов

            string vValue = "False";
            if (App.SoundEffects == true)
               vValue = "True";
            App.setConfig("profile", "Sound_Effects", vValue);
         }
         catch (Exception ex)
         {
            if (App.DebugMode)
               App.DebugMsg("СОБЫТИЕ №938:   " + ex.Message);
         }
      }
      private void OpenSoundEffects()
      {
         try
         {
            // Any value other than "false" in any letter case, including empty, turns sound
            // effects on, so they default to on.
            string vValue = App.getConfig("profile", "Sound_Effects");
            App.SoundEffects = !(vValue.ToLower() == "false");
         }
         catch { }
      }
      private void OpenAutoSendFileAdvance()
      {
         try
         {
            // Получаем признак контроля папок

            App.ScanFoldersActive = !(App.getConfig("profile", "AutoSendFile_Enabled").ToLower() == "false");
            try
            {
               // Assigned directly, so an empty stored subject overwrites the current one.
               // Attributes, below, are checked first.
               App.AutoSendFile_Subject = App.getConfig("profile", "AutoSendFile_Subject");
            }
            catch (Exception ex)
            {
               if (App.DebugMode)
                  App.DebugMsg("СОБЫТИЕ №939:   " + ex.Message);
            }
            try
            {
               App.AutoSendFile_Message = App.getConfig("profile", "AutoSendFile_Message");
            }
            catch (Exception ex)
            {
               if (App.DebugMode)
                  App.DebugMsg("СОБЫТИЕ №940:   " + ex.Message);
            }
            try
            {
               string vTemp = App.getConfig("profile", "AutoSendFile_Attributes");
               // Attributes shorter than five characters, empty included, are ignored and the
               // current App.AutoSendFile_Attributes is kept.
               if (vTemp.Length >= 5)
                  App.AutoSendFile_Attributes = vTemp;
            }
            catch (Exception ex)
            {
               if (App.DebugMode)
                  App.DebugMsg("СОБЫТИЕ №941:   " + ex.Message);
            }
         }
         catch (Exception ex)
         {
            if (App.DebugMode)
               App.DebugMsg("СОБЫТИЕ №942:   " + ex.Message);
         }
      }
      /// <summary>
      /// Loads a named sound scheme. Its sounds live in the folder sounds_path plus the scheme
      /// name, with a trailing slash added by AddSlashPath, and the descriptor is sounds_path plus
      /// the name plus ".xml". Nothing changes unless both the folder and the file exist.
      /// </summary>
      private void OpenSoundScheme()
      {
         try
         {
            string vValue = App.getConfig("profile", "Sound_Scheme");
            string vName = "";
            vName = App.sounds_path + vValue + ".xml";
            string vPath = App.AddSlashPath(App.sounds_path + vValue);
            if (Directory.Exists(vPath) == true && App.SafeFileExists(vName) == true)
            {
               try
               {
                  var xdoc = XDocument.Load(vName);
                  // Every Scheme/Sounds element is applied in document order, so with several
                  // elements the last one's names win. App.setFileName receives the scheme folder,
                  // the current sound value and the new name.
                  var ff = xdoc.Elements("Scheme").Elements("Sounds").Select(c => c);
                  int kol = 0;
                  foreach (var vv in ff)
                  {
                     kol++;
                     // If a child element such as call is missing, reading .Value on null throws
                     // NullReferenceException. Sounds assigned before it in that pass stay
                     // changed, and the catch below falls back to the standard scheme.
                     App.Snd_logon = App.setFileName(vPath, App.Snd_logon, vv.Element("logon").Value);
                     App.Snd_mail_transport = App.setFileName(vPath, App.Snd_mail_transport, vv.Element("mail_transport").Value);
                     App.Snd_mail_finish = App.setFileName(vPath, App.Snd_mail_finish, vv.Element("mail_finish").Value);
                     App.Snd_call = App.setFileName(vPath, App.Snd_call, vv.Element("call").Value);
                  }
                  // The scheme name and path are recorded only if at least one Sounds element was
                  // found. An XML file without one leaves the previous scheme in place.
                  if (kol > 0)
                  {
                     App.sounds_scheme = vValue;
                     App.sounds_scheme_path = vPath;
                  }
               }
               catch
               {
                  // Any load or parse error selects "standard" and rebuilds its folder path the
                  // same way as above.
                  App.sounds_scheme = "standard";
                  App.sounds_scheme_path = App.AddSlashPath(App.sounds_path + App.sounds_scheme);
               }
            }
         }
         catch { }
      }
      // Открытие активности режима Offline
      private void OpenOfflineMode()
      {
         try
         {
            // Defaults to false: only "true", in any letter case, enables offline mode.
            App.OfflineMode = (App.getConfig("profile", "Offline_Mode").ToLower() == "true");
         }
         catch (Exception ex)
         {
            if (App.DebugMode)
               App.DebugMsg("СОБЫТИЕ №943:   " + ex.Message);
         }
      }
      // Сохраняем признак отображения процесса обмена
      private void SaveTranspWnd()
      {
         try
         {
            string vValue = "False";
            if (App.ShowTranspProc == true)
               vValue = "True";
            App.setConfig("profile", "Online_Show", vValue);
         }
         catch (Exception ex)
         {
            if (App.DebugMode)
               App.DebugMsg("СОБЫТИЕ №944:   " + ex.Message);
         }
      }
      // Сохраняем признак подтверждения удаления писем
      private void SaveConfirmDeleteMessage()
      {
         try
         {
            string vValue = "False";
            if (App.ConfirmDeleteMessage == true)
               vValue = "True";
            App.setConfig("profile", "Confirm_Delete_Message", vValue);
         }
         catch (Exception ex)
         {
            if (App.DebugMode)
               App.DebugMsg("СОБЫТИЕ №945:   " + ex.Message);
         }
      }
      // Открытие активности подтверждения удаления писем
      private void OpenConfirmDeleteMessage()
      {
         try
         {
            // Defaults to true; only a stored "false" turns delete confirmation off.
            App.ConfirmDeleteMessage = App.getConfig("profile", "Confirm_Delete_Message").ToLower() != "false";
         }
         catch (Exception ex)
         {
            if (App.DebugMode)
               App.DebugMsg("СОБЫТИЕ №946:   " + ex.Message);
         }
      }
      // Сохраняем признак проверки орфографии
      private void SaveSpellCheck()
      {
         try
         {
            // Three-state value. "Always" is written when AlwaysSpellCheck is set, and this
            // overrides canSpellCheck. Otherwise "True" or "False" follows canSpellCheck. Example:
            // canSpellCheck false with AlwaysSpellCheck true still writes "Always".
            string vValue = "True";
            if (App.canSpellCheck == false) vValue = "False";
            if (App.AlwaysSpellCheck == true) vValue = "Always";
            App.setConfig("profile", "Message_Editor_SpellCheck", vValue);
         }
         catch (Exception ex)
         {
            if (App.DebugMode)
               App.DebugMsg("СОБЫТИЕ №947:   " + ex.Message);
         }
      }
      // Открытие активности проверки орфографии
      private void OpenSpellCheck()
      {
         try
         {
            string vValue = App.getConfig("profile", "Message_Editor_SpellCheck").ToLower();
            // "always" turns on both flags, so the pair written by SaveSpellCheck round-trips. Any
            // other value clears AlwaysSpellCheck and enables spell checking only for "true", so
            // an empty value means off.
            if (vValue == "always")
            {
               App.AlwaysSpellCheck = true;
               App.canSpellCheck = true;
            }
            else
            {
               App.AlwaysSpellCheck = false;
               App.canSpellCheck = vValue == "true";
            }
         }
         catch (Exception ex)
         {
            if (App.DebugMode)
               App.DebugMsg("СОБЫТИЕ №948:   " + ex.Message);
         }
      }
      // Сохраняем признак разрешения активных сценариев
      private void SaveAllowScripts()
      {
         try
         {
            string vValue = "False";
            if (App.AllowScripts == true) vValue = "True";
            App.setConfig("profile", "AllowScripts", vValue);
         }
         catch (Exception ex)
         {
            if (App.DebugMode)
               App.DebugMsg("СОБЫТИЕ №949:   " + ex.Message);
         }
      }
      // Открытие активности сценариев
      private void OpenAllowScripts()
      {
         try
         {
            // Defaults to false; scripts are allowed only when "true" is stored.
            App.AllowScripts = App.getConfig("profile", "AllowScripts").ToLower() == "true";
         }
         catch (Exception ex)
         {
            if (App.DebugMode)
               App.DebugMsg("СОБЫТИЕ №950:   " + ex.Message);
         }
      }
      // Сохраняем признак наличия вложений в html письмах
      private void SaveShowHtmlAtt()
      {
         try
         {
            string vValue = "False";
            if (App.ShowHtmlAtt == true)
               vValue = "True";
            App.setConfig("profile", "ShowHtmlAtt", vValue);
         }
         catch (Exception ex)
         {
            if (App.DebugMode)
               App.DebugMsg("СОБЫТИЕ №951:   " + ex.Message);
         }
      }
      // Открытие активности вложений в html письмах
      private void OpenShowHtmlAtt()
      {
         try
         {
            // Defaults to false; only "true" enables the setting.
            App.ShowHtmlAtt = App.getConfig("profile", "ShowHtmlAtt").ToLower() == "true";
         }
         catch (Exception ex)
         {
            if (App.DebugMode)
               App.DebugMsg("СОБЫТИЕ №952:   " + ex.Message);
         }
      }
      // Сохраняем признак выдачи подсказок
      private void SaveShowInfoBox()
      {
         try
         {
            string vValue = "True";
            if (App.ShowInfoBox == false) vValue = "False";
            App.setConfig("profile", "ShowInfoBox", vValue);
         }
         catch (Exception ex)
         {
            if (App.DebugMode)
               App.DebugMsg("СОБЫТИЕ №953:   " + ex.Message);
         }
      }
      // Открытие активности выдачи подсказок
      private void OpenShowInfoBox()
      {
         try
         {
            // Defaults to true; only "false" turns the info boxes off.
            App.ShowInfoBox = App.getConfig("profile", "ShowInfoBox").ToLower() != "false";
         }
         catch (Exception ex)
         {
            if (App.DebugMode)
               App.DebugMsg("СОБЫТИЕ №954:   " + ex.Message);
         }
      }
      // Сохраняем признак автоматической расшифровки/декодирования
      private void SaveCryptCheckEmail()
      {
         try
         {
            string vValue = "True";
            if (App.CryptCheckEmail == false) vValue = "False";
            App.setConfig("profile", "CryptCheckEmail", vValue);
            // CryptCheckEmailEvent is stored as its integer text and validated when
            // OpenCryptCheckEmail reads it back.
            App.setConfig("profile", "CryptCheckEmailEvent", App.CryptCheckEmailEvent.ToString());
         }
         catch (Exception ex)
         {
            if (App.DebugMode)
               App.DebugMsg("СОБЫТИЕ №955:   " + ex.Message);
         }
      }
      // Открытие активности расшифровки/декодирования
      private void OpenCryptCheckEmail()
      {
         try
         {
            // The default depends on App.AppTrialMode. In trial mode only an explicit "true"
            // enables the check. Otherwise anything but "false" enables it. So a missing value
            // means off in trial mode and on in full mode.
            if (App.AppTrialMode == true)
               App.CryptCheckEmail = (App.getConfig("profile", "CryptCheckEmail").ToLower() == "true");
            else
               App.CryptCheckEmail = App.getConfig("profile", "CryptCheckEmail").ToLower() != "false";
            // App.StrToInt is given 1 as its second argument, and any result other than 1, 2 or 3
            // is reset to 1. Example: a stored "7" becomes 1.
            App.CryptCheckEmailEvent = App.StrToInt(App.getConfig("profile", "CryptCheckEmailEvent"), 1);
            if (App.CryptCheckEmailEvent != 1 && App.CryptCheckEmailEvent != 2 && App.CryptCheckEmailEvent != 3)
               App.CryptCheckEmailEvent = 1;
         }
         catch (Exception ex)
         {
            if (App.DebugMode)
               App.DebugMsg("СОБЫТИЕ №956:   " + ex.Message);
         }
      }
      // Сохраняем признак сохранения незашифрованного текста
      private void SaveKeepUncryptedText()
      {
         try
         {
            string vValue = "False";
            if (App.KeepUncryptedText == true) vValue = "True";
            App.setConfig("profile", "KeepUncryptedText", vValue);
         }
         catch (Exception ex)
         {
            if (App.DebugMode)
               App.DebugMsg("СОБЫТИЕ №957:   " + ex.Message);
         }
      }
      // Открытие активности сохранения незашифрованного текста
      private void OpenKeepUncryptedText()
      {
         try
         {
            // Defaults are the reverse of OpenCryptCheckEmail. In trial mode anything but "false"
            // keeps the text; in full mode only "true" does.
            if (App.AppTrialMode == true)
               App.KeepUncryptedText = App.getConfig("profile", "KeepUncryptedText").ToLower() != "false";
            else
               App.KeepUncryptedText = App.getConfig("profile", "KeepUncryptedText").ToLower() == "true";
         }
         catch (Exception ex)
         {
            if (App.DebugMode)
               App.DebugMsg("СОБЫТИЕ №958:   " + ex.Message);
         }
      }
      // Сохраняем признак автоматического согласования запросов о подтверждении
      private void SaveApproveConfirms()
      {
         try
         {
            string vValue = "False";
            if (App.ApproveConfirms == true) vValue = "True";
            App.setConfig("profile", "ApproveConfirms", vValue);
         }
         catch (Exception ex)
         {
            if (App.DebugMode)
               App.DebugMsg("СОБЫТИЕ №959:   " + ex.Message);
         }
      }
      // Открытие активности автоматического согласования запросов о подтверждении
      private void OpenApproveConfirms()
      {
         try
         {
            // Defaults to false; only "true" turns automatic approval on.
            App.ApproveConfirms = App.getConfig("profile", "ApproveConfirms").ToLower() == "true";
         }
         catch (Exception ex)
         {
            if (App.DebugMode)
               App.DebugMsg("СОБЫТИЕ №960:   " + ex.Message);
         }
      }
      // Сохраняем признак автоматического открытия зашифрованных писем
      private void SaveAutoOpenSMime()
      {
         try
         {
            string vValue = "False";
            if (App.AutoOpenSMime == true) vValue = "True";
            App.setConfig("profile", "AutoOpenSMime", vValue);
         }
         catch (Exception ex)
         {
            if (App.DebugMode)
               App.DebugMsg("СОБЫТИЕ №961:   " + ex.Message);
         }
      }
      // Открытие активности автоматического открытия зашифрованных писем
      private void OpenAutoOpenSMime()
      {
         try
         {
            // In trial mode the flag is on unless "false" is stored; in full mode only "true"
            // turns it on.
            if (App.AppTrialMode == true)
               App.AutoOpenSMime = App.getConfig("profile", "AutoOpenSMime").ToLower() != "false";
            else
               App.AutoOpenSMime = App.getConfig("profile", "AutoOpenSMime").ToLower() == "true";
         }
         catch (Exception ex)
         {
            if (App.DebugMode)
               App.DebugMsg("СОБЫТИЕ №962:   " + ex.Message);
         }
      }
      // Сохраняем признак автоматического сохранения писем в черновиках при закрытии окна
      private void SaveSaveOnClose()
      {
         try
         {
            string vValue = "True";
            if (App.SaveOnClose == false) vValue = "False";
            App.setConfig("profile", "Message_Editor_ToDraftsOnClose", vValue);
         }
         catch (Exception ex)
         {
            if (App.DebugMode)
               App.DebugMsg("СОБЫТИЕ №963:   " + ex.Message);
         }
      }
      // Открытие активности автоматического сохранения писем в черновиках при закрытии окна
      private void OpenSaveOnClose()
      {
         try
         {
            // Defaults to false; only "true" enables saving to drafts on close.
            App.SaveOnClose = App.getConfig("profile", "Message_Editor_ToDraftsOnClose").ToLower() == "true";
         }
         catch (Exception ex)
         {
            if (App.DebugMode)
               App.DebugMsg("СОБЫТИЕ №964:   " + ex.Message);
         }
      }
      // Сохраняем выдачу уведомлений о свернутом окне
      private void SaveCloseToTray()
      {
         try
         {
            string vValue = "False";
            // Writes CloseToTrayOrg, not CloseToTray. OpenCloseToTray sets both from the stored
            // value, so a runtime change made only to CloseToTray is not what gets saved.
            if (App.CloseToTrayOrg == true) vValue = "True";
            App.setConfig("profile", "Close_To_Tray", vValue);
         }
         catch (Exception ex)
         {
            if (App.DebugMode)
               App.DebugMsg("СОБЫТИЕ №965:   " + ex.Message);
         }
      }
      // Сохраняем признак внутреннего просмотра вложений
      private void SaveInternalView()
      {
         try
         {
            string vValue = "True";
            if (App.InternalView == false) vValue = "False";
            App.setConfig("profile", "Internal_View", vValue);
         }
         catch (Exception ex)
         {
            if (App.DebugMode)
               App.DebugMsg("СОБЫТИЕ №966:   " + ex.Message);
         }
      }
      private void SaveInternalViewExt()
      {
         try
         {
            // Stores the extension list as App.InternalViewExt holds it. OpenInternalViewExt
            // lower-cases it on load.
            App.setConfig("profile", "Internal_View_Ext", App.InternalViewExt);
         }
         catch (Exception ex)
         {
            if (App.DebugMode)
               App.DebugMsg("СОБЫТИЕ №967:   " + ex.Message);
         }
      }
      private void SaveMinimizeToTray()
      {
      }
      private void OpenMinimizeToTray()
      {
         // Sets App.MinimizeToTray to true unconditionally; no profile value is read.
         App.MinimizeToTray = true;
      }
      // Открытие активности отображения процесса обмена
      private void OpenTranspWnd()
      {
         try
         {
            // Defaults to true; only "false" hides the exchange progress.
            App.ShowTranspProc = App.getConfig("profile", "Online_Show").ToLower() != "false";
         }
         catch (Exception ex)
         {
            if (App.DebugMode)
               App.DebugMsg("СОБЫТИЕ №968:   " + ex.Message);
         }
      }
      // Открытие активности выдачи уведомлений о свернутом окне
      private void OpenCloseToTray()
      {
         try
         {
            // Defaults to false. The chained assignment gives CloseToTray and CloseToTrayOrg the
            // same starting value.
            App.CloseToTrayOrg = App.CloseToTray = (App.getConfig("profile", "Close_To_Tray").ToLower() == "true");
         }
         catch (Exception ex)
         {
            if (App.DebugMode)
               App.DebugMsg("СОБЫТИЕ №969:   " + ex.Message);
         }
      }
      private void OpenInternalView()
      {
         try
         {
            // Defaults to false; only "true" enables the internal view.
            App.InternalView = App.getConfig("profile", "Internal_View").ToLower() == "true";
         }
         catch (Exception ex)
         {
            if (App.DebugMode)
               App.DebugMsg("СОБЫТИЕ №970:   " + ex.Message);
         }
      }
      private void OpenInternalViewExt()
      {
         try
         {
            string vValue = App.getConfig("profile", "Internal_View_Ext");
            // A value that is empty or contains only spaces is ignored, so the current extension
            // list survives. Otherwise the list is stored in lower case.
            if (vValue.Replace(" ", "").Length > 0)
               App.InternalViewExt = vValue.ToLower();
         }
         catch (Exception ex)
         {
            if (App.DebugMode)
               App.DebugMsg("СОБЫТИЕ №971:   " + ex.Message);
         }
      }
      private void OpenConfirmMode()
      {
         // All four flags default to true unless stored as "false". They share this one try, so an
         // exception on one read skips every read after it.
         try
         {
            // Возвращаем признак автоматического запроса подтверждения о получении

            App.ConfirmReceipt = !(App.getConfig("profile", "Confirm_Receipt").ToLower() == "false");

            // Возвращаем признак автоматического запроса уведомления о получении

            App.ConfirmReceiving = !(App.getConfig("profile", "Confirm_Receiving").ToLower() == "false");

            // Возвращаем признак автоматического запроса уведомления о прочтении

            App.ConfirmRead = !(App.getConfig("profile", "Confirm_Read").ToLower() == "false");

            // Возвращаем признак автоматического запроса действия

            App.ConfirmSaveLast = !(App.getConfig("profile", "Confirm_SaveLast").ToLower() == "false");
         }
         catch (Exception ex)
         {
            if (App.DebugMode)
               App.DebugMsg("СОБЫТИЕ №972:   " + ex.Message);
         }
      }
      /// <summary>
      /// Writes the window rectangle as "left,top,width,height", the text OpenWindowPlace parses.
      /// </summary>
      private void SaveWindowPlace()
      {
         try
         {
            // Skips saving while the window is minimized or maximized, before it has been shown,
            // while canShow is false, or when Left or Top is zero or negative. Such a position
            // therefore never overwrites the last stored one. State is read from App.mainform, but
            // the coordinates come from this window.
            if (App.mainform.WindowState == System.Windows.WindowState.Minimized || App.mainform.WindowState == WindowState.Maximized ||
               App.mainform.wasShown == false || App.mainform.canShow == false || (int)Left <= 0 || (int)Top <= 0)
               return;
            int newLeft = (int)Left;
            int newTop = (int)Top;
            // Also skips when the window's corner is within 50 pixels of the desktop's right or
            // bottom edge. Example: with deskWidth 1920, a Left of 1880 is not saved.
            if (newLeft > App.deskWidth - 50 || newTop > App.deskHeight - 50)
               return;
            // Width and Height are preferred when positive, with ActualWidth and ActualHeight as
            // the fallback. The int casts truncate fractions, so 1024.6 becomes 1024.
            int newWidth = (int)ActualWidth;
            int newHeight = (int)ActualHeight;
            try
            {
               int w = (int)Width;
               if (w > 0)
                  newWidth = w;
            }
            catch (Exception ex)
            {
               if (App.DebugMode)
                  App.DebugMsg("СОБЫТИЕ №973:   " + ex.Message);
            }
            try
            {
               int h = (int)Height;
               if (h > 0)
                  newHeight = h;
            }
            catch (Exception ex)
            {
               if (App.DebugMode)
                  App.DebugMsg("СОБЫТИЕ №974:   " + ex.Message);
            }
            App.setConfig("profile", "Window_Place", newLeft.ToString() + "," + newTop.ToString() +
               "," + newWidth.ToString() + "," + newHeight.ToString());
         }
         catch (Exception ex)
         {
            if (App.DebugMode)
               App.DebugMsg("СОБЫТИЕ №975:   " + ex.Message);
         }
      }
      /// <summary>
      /// Restores the window size and position from Window_Place, then lays out the preview pane
      /// and calls App.NotifyDispose. Without usable stored numbers the window gets 1024 by 768,
      /// with KOL_SCENA_STR for both left and top.
      /// </summary>
      public void OpenWindowPlace()
      {
         int v = 1;
         int resultWidth = 1024;
         int resultHeight = 768;
         int resultLeft = KOL_SCENA_STR;
         int resultTop = KOL_SCENA_STR;
         try
         {
            string s;
            string vTemp = "";
            string vValue = App.getConfig("profile", "Window_Place");
            // Parsing needs a comma somewhere after the first character; otherwise every default
            // stands.
            if (vValue.Length > 0 && vValue.IndexOf(",") >= 1)
            {
               // Scans one character at a time, keeping only digits, so minus signs and spaces are
               // dropped and "-20" reads as 20. A number is flushed at each comma and at the last
               // character, which is appended before the flush check. Example: "100,50,1280,900"
               // gives left 100, top 50, width 1280 and height 900.
               for (int i = 0; i < vValue.Length; i++)
               {
                  s = vValue.Substring(i, 1);
                  if (s == "0" || s == "1" || s == "2" || s == "3" || s == "4" || s == "5" || s == "6" || s == "7" || s == "8" || s == "9")
                     vTemp += s;
                  if (s == "," || i == vValue.Length - 1)
                  {
                     // An empty segment does not advance v, so the numbers after it shift into
                     // earlier slots. Example: "100,,1280,900" gives left 100, top 1280 and width
                     // 900, and leaves height at 768. Numbers past the fourth fall outside the
                     // switch and are ignored.
                     if (vTemp.Length > 0)
                     {
                        try
                        {
                           int z = Convert.ToInt32(vTemp);
                           switch (v)
                           {
                              case 1:
                                 resultLeft = z;
                                 break;
                              case 2:
                                 resultTop = z;
                                 break;
                              case 3:
                                 resultWidth = z;
                                 break;
                              case 4:
                                 resultHeight = z;
                                 break;
                           }
                        }
                        catch (Exception ex)
                        {
                           if (App.DebugMode)
                              App.DebugMsg("СОБЫТИЕ №976:   " + ex.Message);
                        }
                        // The reset and the slot advance run even when Convert.ToInt32 overflowed.
                        // A too-long number therefore leaves its slot at the default without
                        // shifting the numbers after it.
                        vTemp = "";
                        v++;
                     }
                  }
               }
            }
         }
         catch (Exception ex)
         {
            if (App.DebugMode)
               App.DebugMsg("СОБЫТИЕ №977:   " + ex.Message);
         }

         try
         {
            // Width is applied only above 300 and height only above LEN_RESURS_NAME; smaller
            // stored values keep the window's current size. Left and top have no lower bound here.
            // They are replaced with KOL_SCENA_STR when within 50 pixels of the desktop's right or
            // bottom edge, the same margin SaveWindowPlace checks.
            if (resultWidth > 300)
               Width = Convert.ToDouble(resultWidth);
            if (resultHeight > LEN_RESURS_NAME)
               Height = Convert.ToDouble(resultHeight);
            if (resultLeft > App.deskWidth - 50)
               resultLeft = KOL_SCENA_STR;
            if (resultTop > App.deskHeight - 50)
               resultTop = KOL_SCENA_STR;
            Top = Convert.ToDouble(resultTop);
            Left = Convert.ToDouble(resultLeft);
         }
         catch (Exception ex)
         {
            if (App.DebugMode)
               App.DebugMsg("СОБЫТИЕ №978:   " + ex.Message);
         }

         // Outside the try blocks, so the preview layout and App.NotifyDispose run even when
         // parsing or applying the rectangle failed.
         OpenPreviewPlace();
         App.NotifyDispose();
      }
      /// <summary>
      /// Sets App.DP_Encoding to the system default, then replaces it with the encoding named in
      /// Code_Page when one is stored. An unknown name makes Encoding.GetEncoding throw, and the
      /// catch restores the default.
      /// </summary>
      private void OpenCodePage()
      {
         try
         {
            // Установка параметров кодовой страницы
            App.DP_Encoding = Encoding.Default;
            String vValue = App.getConfig("profile", "Code_Page");
            // Получаем выбор кодовой страницы
            if (vValue.Length > 0)
               App.DP_Encoding = Encoding.GetEncoding(vValue);
         }
         catch { App.DP_Encoding = Encoding.Default; }
      }

      #endregion
   }
}
