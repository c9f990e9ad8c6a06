/*
 * Handles the main window's settings dialog, the transport log, S/MIME opening entry points, hover
 * focus on three buttons, window closing and the refresh of one mail's message text in the list.
 * The settings handler copies values from static App fields into a new DioSetup dialog and shows
 * it modally. Only when the user confirms does it write the controls back into App (unless setup
 * is locked), save the session and rebuild views affected by the changes. Most steps sit in
 * try/catch blocks that only log the exception message, with a numbered event, when App.DebugMode
 * is on, so failures are otherwise silent.
 */
namespace PridaTix
{
    using PridaTix;

    using System;
    using System.IO;
    using System.Media;
    using System.Security.Permissions;
    using System.Web;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Data;
    using System.Windows.Forms;
    using System.Windows.Input;
    using System.Windows.Interop;
    using System.Windows.Markup;
    using System.Windows.Media;
    using System.Windows.Media.Animation;


    using System.Net.Mail;

    using System.DirectoryServices;

    using DP_Capture;
    using DP_Email.Net;
    using DP_Archive;
    using System.ComponentModel;
    using System.Net.WebSockets;
    using System.Windows.Automation.Provider;
    using System.Windows.Automation.Peers;
    using System.Security.Cryptography;

    using System.Windows.Threading;
    using System.Diagnostics.Eventing.Reader;

    using System.Data.Odbc;

    using System.Management;
    using System.Security.Principal;
    using Telerik.Windows.Controls;

    using MessageBox = System.Windows.MessageBox;
    using ListViewItem = System.Windows.Controls.ListViewItem;
    using ListBox = System.Windows.Controls.ListBox;
    using RadioButton = System.Windows.Controls.RadioButton;
    using Button = System.Windows.Controls.Button;
    using IDataObject = System.Windows.IDataObject;
    using DataFormats = System.Windows.DataFormats;
    using DragDropEffects = System.Windows.DragDropEffects;
    using Size = System.Drawing.Size;
    using Application = System.Windows.Application;
    using Image = System.Windows.Controls.Image;
    using System.Web.UI.WebControls;
    using System.Web.UI.HtmlControls;

    using Clipboard = System.Windows.Clipboard;
    using System.Windows.Automation.Peers;
    using System.Media;

    using DP_Contacts;
    using System.Net.Mime;

    /// <summary>
    /// Основная форма программы
    /// </summary>
    public partial class MainForm
    {
        #region УСТАНОВКИ
        /// <summary>
        /// Установка параметров программы
        /// </summary>
        private void mDioSetup_Click(object sender, RoutedEventArgs e)
        {
            // Any exception not caught by the inner blocks ends up here and is logged as event
            // 1251; the dialog is then abandoned with no settings written back.
            try
            {
                // The handler does nothing when the menu item is collapsed, so hiding the item is
                // enough to block the dialog even if the event is raised another way.
                if (mDioSetup.Visibility == System.Windows.Visibility.Collapsed) return;

                DioSetup setf = new DioSetup();

                // The ShowUnreads value is captured before the dialog opens so that, after a
                // confirmed dialog, the code can tell whether it changed and rebuild the folder
                // tree only in that case.
                bool prvShowUreads = App.ShowUnreads;

                // If filling the controls throws, the remaining controls keep their designer
                // defaults, but the dialog is still shown. Confirming it then writes those
                // defaults back into App.
                try
                {
                    if (App.CryptCheckEmail)
                        setf.CryptCheckEmail.IsChecked = true;
                    else
                        setf.CryptCheckEmail.IsChecked = false;

                    if (App.AutoOpenSMime)
                        setf.mAutoOpenSMime.IsChecked = true;
                    else
                        setf.mAutoOpenSMime.IsChecked = false;

                    if (App.KeepUncryptedText)
                        setf.KeepUncryptedText.IsChecked = true;
                    else
                        setf.KeepUncryptedText.IsChecked = false;

                    // Only the values 1, 2 and 3 select a radio button; any other value leaves all
                    // three unchecked, and on save that state falls back to 1.
                    if (App.CryptCheckEmailEvent == 1) setf.CheckCertV1.IsChecked = true;
                    if (App.CryptCheckEmailEvent == 2) setf.CheckCertV2.IsChecked = true;
                    if (App.CryptCheckEmailEvent == 3) setf.CheckCertV3.IsChecked = true;

                    // Locking only blocks mouse input on the two security panels, while hiding
                    // makes them invisible. In both cases the crypto write-back further down is
                    // skipped.
                    if (App.LockSecureSetup)
                    {
                        setf.panel1.IsHitTestVisible = false;
                        setf.panel2.IsHitTestVisible = false;
                    }

                    if (App.HideSecureSetup)
                    {
                        setf.tabSecure.Visibility = Visibility.Hidden;
                        setf.panel1.Visibility = Visibility.Hidden;
                        setf.panel2.Visibility = Visibility.Hidden;
                    }

                    // Numbers are shown as plain text and parsed again on save, so free text typed
                    // by the user only matters through the parsers used in the write-back.
                    setf.Online_Period.Text = App.Online_Period.ToString();
                    setf.mMaxPreviewLength.Text = App.MaxPreviewLength.ToString();

                    if (App.CloseToTrayOrg)
                        setf.Close_To_Tray.IsChecked = true;
                    else
                        setf.Close_To_Tray.IsChecked = false;

                    if (App.AllowScripts)
                        setf.AllowScripts.IsChecked = true;
                    else
                        setf.AllowScripts.IsChecked = false;

                    if (App.ShowHtmlAtt)
                        setf.ShowHtmlAtt.IsChecked = true;
                    else
                        setf.ShowHtmlAtt.IsChecked = false;

                    if (App.ShowInfoBox)
                        setf.ShowInfoBox.IsChecked = true;
                    else setf.ShowInfoBox.IsChecked = false;

                    if (App.ConfirmDeleteMessage)
                        setf.Confirm_Delete_Message.IsChecked = true;
                    else setf.Confirm_Delete_Message.IsChecked = false;

                    // This checkbox is inverted: ApproveConfirms true means automatic sending is
                    // off. The write-back inverts it again, and the OfflineMode/AutoSendReceive
                    // pair below works the same way.
                    if (App.ApproveConfirms)
                        setf.AutoSendConfirms.IsChecked = false;
                    else setf.AutoSendConfirms.IsChecked = true;

                    if (App.OfflineMode)
                        setf.AutoSendReceive.IsChecked = false;
                    else setf.AutoSendReceive.IsChecked = true;

                    if (App.DebugMode)
                        setf.mDebug.IsChecked = true;
                    else setf.mDebug.IsChecked = false;

                    // These three controls are greyed and made unclickable; the write-back also
                    // skips them under the same flag, so their App values stay unchanged.
                    if (App.LockTranspChange)
                    {
                        setf.AutoSendReceive.IsHitTestVisible = false;
                        setf.AutoSendReceive.Opacity = 0.5;
                        setf.StartupConnect.IsHitTestVisible = false;
                        setf.StartupConnect.Opacity = 0.5;
                        setf.Online_Period.IsHitTestVisible = false;
                        setf.Online_Period.Opacity = 0.5;
                    }

                    if (App.SendNotifications)
                        setf.SendConfirms.IsChecked = true;
                    else setf.SendConfirms.IsChecked = false;

                    setf.mConfirmReceipt.IsChecked = App.ConfirmReceipt;
                    setf.mConfirmReceiving.IsChecked = App.ConfirmReceiving;
                    setf.mConfirmRead.IsChecked = App.ConfirmRead;
                    setf.mConfirmSaveLast.IsChecked = App.ConfirmSaveLast;

                    // When the main window's mail-to menu item is visible, the dialog mirrors that
                    // menu item. Otherwise it shows the dialog's own prvMailTo value, which is
                    // later compared to detect a change.
                    setf.intMailTo = mMailTo.Visibility == System.Windows.Visibility.Visible;
                    if (setf.intMailTo)
                        setf.mMailTo.IsChecked = mMailTo.IsChecked == true;
                    else setf.mMailTo.IsChecked = setf.prvMailTo;
                    // With no current user name, the startup option mirrors the main menu. With a
                    // user name, it is hidden and the autologin checkbox is moved into its place.
                    if (App.CurrentUser.Length == 0)
                        setf.mStartup.IsChecked = mStartup.IsChecked == true;
                    else
                    {
                        setf.mAutologin.Margin = setf.mStartup.Margin;
                        setf.mStartup.Visibility = Visibility.Hidden;
                    }

                    setf.StartupConnect.IsChecked = App.StartupConnect;
                    setf.mSoundEffects.IsChecked = App.SoundEffects;
                    setf.StartMinimized.IsChecked = App.StartMinimized;
                    setf.mAutologin.IsChecked = mAutologin.IsChecked == true;
                    setf.mAutologin.Visibility = mAutologin.Visibility;
                    setf.CloseReaderOnReply.IsChecked = App.CloseReaderOnReply;
                    setf.AlwArchiveEXE.IsChecked = App.AlwaysArchiveEXE;
                    setf.SaveOnClose.IsChecked = App.SaveOnClose;
                    setf.AutoExpand.IsChecked = App.AutoExpand;
                    setf.mAutoSaveContactsIn.IsChecked = App.AutoSaveContactsIn;
                    setf.mAutoSaveContactsSent.IsChecked = App.AutoSaveContactsSent;
                    setf.mIsWhiteList.IsChecked = App.IsWhiteList;
                    setf.mOpenContactChat.IsChecked = App.OpenContactChat;
                    setf.mShowUnreads.IsChecked = App.ShowUnreads;
                    setf.mDoEmptyTemp.IsChecked = App.DoEmptyTemp;
                    setf.mReceiveDateNow.IsChecked = App.ReceiveDateNow;
                    setf.mInternetSources.IsChecked = App.InternetSources;
                    setf.mMinToTray.IsChecked = App.MinToTray;
                    setf.mMinToTask.IsChecked = App.MinToTask;
                    setf.PreviewHTML.IsChecked = App.PreviewHTML;

                    // Without the media editor, App.MailEditor is forced to "Simple" before the
                    // dialog opens, so this change to App happens even if the dialog is cancelled.
                    if (!App.MediaEditor)
                    {
                        App.MailEditor = "Simple";
                        setf.MailEd.IsEnabled = false;
                        setf.MailEd.IsHitTestVisible = false;
                        setf.MailEd.Opacity = 0.5;
                    }

                    // The comparison ignores case. "Simple" selects index 1, and any other value,
                    // including an empty string, selects index 0 (the HTML editor).
                    if (App.MailEditor.ToLower() == "simple")
                        setf.MailEd.SelectedIndex = 1;
                    else setf.MailEd.SelectedIndex = 0;

                    // Only "no", in any case, unchecks the splash option. Any other stored value
                    // shows it as enabled.
                    if (App.SplashScreen.ToLower() == "no")
                        setf.mSplash.IsChecked = false;
                    else setf.mSplash.IsChecked = true;

                    setf.AlwSpellCheck.IsChecked = App.AlwaysSpellCheck;

                    // Without Word the spell-check box is only greyed out. It still shows and
                    // writes back App.AlwaysSpellCheck.
                    if (!App.WinWordExists)
                    {
                        setf.AlwSpellCheck.IsHitTestVisible = false;
                        setf.AlwSpellCheck.Opacity = 0.5;
                    }

                    setf.mShowTranspProc.IsChecked = App.ShowTranspProc;

                }
                catch (Exception ex)
                {
                    if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1248:   " + ex.Message);
                }

                try
                {
                    // With LockSetup on, all four panels become unclickable and the warning is
                    // shown before the dialog. The dialog still opens read-only, and the whole
                    // write-back is skipped.
                    if (App.LockSetup)
                    {
                        // Задретушенные вкладки при просмотре настроек пользователем

                        setf.Panel1.IsHitTestVisible = false;

                        setf.Panel2.IsHitTestVisible = false;
                        setf.Panel3.IsHitTestVisible = false;
                        setf.Panel4.IsHitTestVisible = false;

                        App.WarningDialogue("У Вас отсутствуют права для изменения настроек программы!" + Environment.NewLine + "Для получения прав доступа обратитесь к администратору безопасности.");

                    }
                }
                catch (Exception ex)
                {
                    if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1249:   " + ex.Message);
                }

                // canTopInfo is cleared for as long as the modal dialog is open. It is restored
                // right after a confirmed dialog and again unconditionally further down.
                App.PlaySound("dialogue");

                App.canTopInfo = false;

                // Only a true DialogResult (the user confirmed) writes anything back. Cancel or
                // closing the window leaves App untouched and skips SaveSession.
                if (setf.ShowDialog() == true)
                {
                    App.canTopInfo = true;
                    // Set only when the crypto-check option actually flips. It triggers a reload
                    // of the current folder after the session is saved.
                    bool CryptReInit = false;

                    try
                    {

                        if (!App.LockSetup)
                        {
                            if (!App.LockTranspChange)
                            {
                                // The period is parsed with App.StrToDbl, which receives 5.0 as
                                // its second argument.
                                App.Online_Period = App.StrToDbl(setf.Online_Period.Text, 5.0);
                                App.StartupConnect = setf.StartupConnect.IsChecked == true;
                                App.OfflineMode = setf.AutoSendReceive.IsChecked == false;
                            }

                            // AppScale is a percentage, so the window scale is that value divided
                            // by 100. For example, 125 gives a ScaleValue of 1.25.
                            if (App.AppScale != setf.AppScale)
                            {
                                App.AppScale = setf.AppScale;

                                ScaleValue = App.AppScale / 100.0;

                            }

                            // Negative input is clamped to 0. For example, "-10" becomes a
                            // MaxPreviewLength of 0.
                            App.MaxPreviewLength = App.StrToInt(setf.mMaxPreviewLength.Text);
                            if (App.MaxPreviewLength < 0)
                                App.MaxPreviewLength = 0;

                            // CloseToTrayOrg keeps the user's choice, while CloseToTray is the
                            // live flag the Closing handler reads. Both are reset together here.
                            App.CloseToTrayOrg = setf.Close_To_Tray.IsChecked == true;
                            App.CloseToTray = App.CloseToTrayOrg;
                            App.AllowScripts = setf.AllowScripts.IsChecked == true;
                            App.ShowHtmlAtt = setf.ShowHtmlAtt.IsChecked == true;
                            App.ShowInfoBox = setf.ShowInfoBox.IsChecked == true;
                            App.ConfirmDeleteMessage = setf.Confirm_Delete_Message.IsChecked == true;
                            App.ApproveConfirms = setf.AutoSendConfirms.IsChecked == false;

                            App.SendNotifications = setf.SendConfirms.IsChecked == true;

                            App.ConfirmReceipt = setf.mConfirmReceipt.IsChecked == true;
                            App.ConfirmReceiving = setf.mConfirmReceiving.IsChecked == true;
                            App.ConfirmRead = setf.mConfirmRead.IsChecked == true;
                            App.ConfirmSaveLast = setf.mConfirmSaveLast.IsChecked == true;
                            App.PreviewHTML = setf.PreviewHTML.IsChecked == true;

                            // The startup and autologin checkboxes are copied back only when the
                            // matching main-menu item is visible, as when the dialog was filled.
                            if (mStartup.Visibility == System.Windows.Visibility.Visible)
                                mStartup.IsChecked = setf.mStartup.IsChecked == true;

                            App.SoundEffects = setf.mSoundEffects.IsChecked == true;

                            // In the intMailTo case only the main menu item is updated. Otherwise
                            // DP_Mapi_Set is called only when the checkbox differs from prvMailTo,
                            // after the dialog's Topmost is cleared and a note about administrator
                            // rights is shown.
                            if (setf.intMailTo)
                                mMailTo.IsChecked = setf.mMailTo.IsChecked == true;
                            else
                            {
                                if ((setf.mMailTo.IsChecked == true) != setf.prvMailTo)
                                {
                                    setf.Topmost = false;
                                    App.InformDialogue("Для назначения DioPost почтовым клиентом по умолчанию требуются права администратора!");
                                    App.DP_Mapi_Set(setf.mMailTo.IsChecked == true);
                                }
                            }

                            App.StartMinimized = setf.StartMinimized.IsChecked == true;
                            if (mAutologin.Visibility == System.Windows.Visibility.Visible)
                                mAutologin.IsChecked = setf.mAutologin.IsChecked == true;
                            App.CloseReaderOnReply = setf.CloseReaderOnReply.IsChecked == true;
                            App.AlwaysArchiveEXE = setf.AlwArchiveEXE.IsChecked == true;
                            App.SaveOnClose = setf.SaveOnClose.IsChecked == true;
                            // The selected index is mapped back to a string: index 1 gives
                            // "Simple", anything else gives "Html". The check that follows forces
                            // "Simple" again when the media editor is unavailable.
                            if (setf.MailEd.SelectedIndex == 1)
                                App.MailEditor = "Simple";
                            else
                                App.MailEditor = "Html";

                            if (!App.MediaEditor)
                                App.MailEditor = "Simple";

                            if (setf.mSplash.IsChecked == true)
                                App.SplashScreen = "Yes";
                            else
                                App.SplashScreen = "No";

                            App.AlwaysSpellCheck = setf.AlwSpellCheck.IsChecked == true;
                            App.AutoExpand = setf.AutoExpand.IsChecked == true;
                            App.AutoSaveContactsIn = setf.mAutoSaveContactsIn.IsChecked == true;
                            App.AutoSaveContactsSent = setf.mAutoSaveContactsSent.IsChecked == true;
                            App.IsWhiteList = setf.mIsWhiteList.IsChecked == true;
                            App.OpenContactChat = setf.mOpenContactChat.IsChecked == true;
                            App.ShowUnreads = setf.mShowUnreads.IsChecked == true;
                            App.DoEmptyTemp = setf.mDoEmptyTemp.IsChecked == true;
                            App.ReceiveDateNow = setf.mReceiveDateNow.IsChecked == true;
                            App.InternetSources = setf.mInternetSources.IsChecked == true;
                            App.MinToTray = setf.mMinToTray.IsChecked == true;
                            App.MinToTask = setf.mMinToTask.IsChecked == true;

                            // HideTranspProc runs only when the option goes from on to off. This
                            // works because the old App value is read before it is overwritten on
                            // the next line, so swapping these statements would stop the panel
                            // from hiding.
                            if (App.ShowTranspProc)
                            {
                                if (setf.mShowTranspProc.IsChecked == false)
                                    HideTranspProc();
                            }

                            App.ShowTranspProc = setf.mShowTranspProc.IsChecked == true;

                            // Turning debug on creates DebugFile holding "show" or "hide" (from
                            // DebugShow) only if the file is missing. Turning it off waits for the
                            // file to be deleted.
                            if (setf.mDebug.IsChecked == true)
                            {
                                App.DebugMode = true;

                                if (!App.SafeFileExists(App.DebugFile))
                                {
                                    string txt = "hide";
                                    if (App.DebugShow)
                                        txt = "show";

                                    App.TextToFile(txt, App.DebugFile);
                                }
                            }
                            else
                            {
                                App.DebugMode = false;
                                App.WaitForDeleteFile(App.DebugFile);
                            }

                            try
                            {
                                // Crypto options are written only when the security settings are
                                // neither hidden nor locked, so a locked profile keeps its stored
                                // crypto values.
                                if (!App.HideSecureSetup && !App.LockSecureSetup)
                                {
                                    bool Crypt = setf.CryptCheckEmail.IsChecked == true;
                                    if (App.CryptCheckEmail != Crypt)
                                        CryptReInit = true;

                                    App.CryptCheckEmail = Crypt;

                                    App.AutoOpenSMime = setf.mAutoOpenSMime.IsChecked == true;
                                    App.KeepUncryptedText = setf.KeepUncryptedText.IsChecked == true;

                                    // The first checked radio button wins. If none is checked, the
                                    // value falls back to 1.
                                    if (setf.CheckCertV1.IsChecked == true)
                                        App.CryptCheckEmailEvent = 1;
                                    else
                                        if (setf.CheckCertV2.IsChecked == true)
                                        App.CryptCheckEmailEvent = 2;
                                    else
                                            if (setf.CheckCertV3.IsChecked == true)
                                        App.CryptCheckEmailEvent = 3;
                                    else
                                        App.CryptCheckEmailEvent = 1;
                                }
                            }
                            catch (Exception ex)
                            {
                                if (App.DebugMode)
                                    App.DebugMsg("СОБЫТИЕ №1326:   " + ex.Message);
                            }

                        }

                    }
                    catch (Exception ex)
                    {
                        if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1250:   " + ex.Message);
                    }

                    // SaveSession(false) runs after every confirmed dialog, even when LockSetup
                    // skipped the write-back or an exception stopped it halfway.
                    SaveSession(false);

                    // The current folder is reloaded with the second argument set to true so that
                    // existing items are shown again under the new crypto-check setting.
                    if (CryptReInit)
                    {
                        RefreshMailList(XMLFolderName, true);
                    }

                    // Turning unread display on calls ShowUnreads with an empty string. Turning it
                    // off rebuilds the folders and the search folders instead.
                    if (prvShowUreads != App.ShowUnreads)
                    {
                        if (App.ShowUnreads)
                        {
                            ShowUnreads("");
                        }
                        else
                        {
                            UpdateFolders(true);
                            LoadSearchFolders();
                        }
                    }

                }

                // Reached after both confirm and cancel, so the top info is re-enabled whatever
                // the dialog result was.
                App.canTopInfo = true;

                setf.Close();

            }
            catch (Exception ex)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1251:   " + ex.Message);
            }

        }

        #endregion
        #region ТРАНСПОРТ

        /// <summary>
        /// Добавляет выдаваемые транспортом сообщения в окно транспорта
        /// </summary>
        /// <param name="Msg">Текст сообщения</param>
        public void AddTextToTranspWnd(string Msg)
        {
            // Exceptions from the filtering, including a null Msg (which makes Replace throw), are
            // logged here as event 1253.
            try
            {
                // A message passes if it is exactly one space, used as a blank spacer line, or if
                // anything remains after removing spaces and line breaks. For example, "  \r\n" is
                // dropped, while " " and "OK" are logged.
                if (Msg == " " ||
                    (Msg.Replace(" ", "").Replace("\r\n", "").Replace("\r", "").Replace("\n", "").Replace(Environment.NewLine, "").Length > 0))
                {

                    // Each log line becomes a non-focusable tree item, so adding lines does not
                    // move keyboard focus into the log.
                    RadTreeViewItem LisItemParam = new RadTreeViewItem();
                    LisItemParam.Focusable = false;

                    // Spacer lines and CRL update lines get no icon. Matching "бновление crl с"
                    // after ToLower covers both a capital and a lowercase first letter.
                    if (Msg != " " && Msg.ToLower().IndexOf("бновление crl с") < 0)
                        LisItemParam.DefaultImageSrc = "/graphics/ok16.png";

                    // The end-of-session marker is replaced with readable text before it reaches
                    // both the log string and the window.
                    if (Msg.ToLower() == "end_seans") Msg = "Конец сеанса связи.";

                    // While a CRL update is running, messages are shown in the window but not
                    // appended to TRANSP_LOG. Each appended message is preceded by a newline.
                    if (!App.isCRLUpdatingNow)
                        TRANSP_LOG = TRANSP_LOG + Environment.NewLine + Msg;

                    LisItemParam.Header = Msg;
                    try
                    {
                        // Пустые строки не заносим в окно протоколирования, но в лог они попадут
                        if (Msg == " " ||
                            LisItemParam.Header.ToString().Replace(" ", "").Length > 0)
                        {
                            // The item is scrolled into view right after being added, so the
                            // newest line stays visible. A failure here, for example when
                            // transpForm is not available, is logged separately as event 1252.
                            this.transpForm.LogList.Items.Add(LisItemParam);
                            this.transpForm.LogList.BringItemIntoView(LisItemParam);
                        }
                    } catch (Exception e)
                    {
                        if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1252:   " + e.Message);
                    }
                }
            } catch (Exception e)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1253:   " + e.Message);
            }
        }

        #endregion
        #region КРИПТОГРАФИЯ

        #region ПРОЧИТАТЬ S/MIME СООБЩЕНИЕ
        /// <summary>
        /// Открытие письма подписанного/зашифрованного по S/MIME 
        /// </summary>
        public string OpenSMimeWithoutInit(string emlFile2, string MimeHeader)
        {
            // Passes RemoveOriginal as true and skips InitCrypt, for callers that have already
            // initialised crypto.
            return OpenSMime(emlFile2, true, false,  MimeHeader);
        }
        /// <summary>
        /// Открытие письма подписанного/зашифрованного по S/MIME (с реинициализацией криптошимов)
        /// </summary>
        public string OpenSMime(string emlFile2, string MimeHeader)
        {
            // Passes true for both RemoveOriginal and crypto initialisation.
            return OpenSMime(emlFile2, true, true, MimeHeader);
        }
        /// <summary>
        /// Открытие письма подписанного/зашифрованного по S/MIME 
        /// </summary>
        public string OpenSMime(string emlFile2, bool RemoveOriginal, string MimeHeader)
        {
            // Always initialises crypto and passes RemoveOriginal through from the caller.
            return OpenSMime(emlFile2, RemoveOriginal, true, MimeHeader);
        }

        /// <summary>
        /// Открытие письма подписанного/зашифрованного по S/MIME 
        /// </summary>
        public string OpenSMime(string emlFile2, bool RemoveOriginal, bool doInitCrypt, string MimeHeader)
        {
            // OpenSMimeState and GlobalSMimeResultFile are reset at the start of every call, so
            // values from a previous message never carry over.
            OpenSMimeState = "";

            // InitCrypt is called only when doInitCrypt is true, which is the case for every
            // overload except OpenSMimeWithoutInit.
            if (doInitCrypt)
                InitCrypt();

            string Message2 = "";

            GlobalSMimeResultFile = "";

            string SignerId = string.Empty;
            string SignerSubj = string.Empty;

            // The method returns "_crypt_bad" whatever its arguments are. OpenSMimeState gets the
            // bare text from MSG.CryptNotInit, and MYMessage gets the same text with the rejection
            // heading in front.
            Message2 = "_crypt_bad";

            MYMessage = MSG.CryptNotInit();
            OpenSMimeState = MYMessage;
            MYMessage = "ПИСЬМО С КРИПТОЗАЩИТОЙ ОТБРАКОВАНО: " + Environment.NewLine + MYMessage;

            return Message2;
        }

        #endregion

        #endregion

        #region ЗАПУСК ТРАНСПОРТА

        /// <summary>
        /// Для обработки наведения указателя мыши на кнопку запуска/остановки транспорта
        /// </summary>
        private void dgTransport_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Focusing the button on hover lets keyboard input go to it without a click. A focus
            // failure is only logged, as event 1257.
            try
            {
                dgTransport.Focus();
            }
            catch (Exception ex)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1257:   " + ex.Message);
            }
        }

        /// <summary>
        /// Для обработки наведения указателя мыши на кнопку протоколирования
        /// </summary>
        private void dgCrypt_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Same hover-focus behaviour for the logging button, logged as event 1258 on failure.
            try
            {
                dgCrypt.Focus();
            }
            catch (Exception ex)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1258:   " + ex.Message);
            }
        }

        /// <summary>
        /// Для обработки наведения указателя мыши на кнопку DioPost
        /// </summary>
        private void dgDioPost_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Same hover-focus behaviour for the DioPost button, logged as event 1259 on failure.
            try
            {
                dgDioPost.Focus();
            }
            catch (Exception ex)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1259:   " + ex.Message);
            }
        }

        #endregion

        #region ЗАКРЫТИЕ ПРОГРАММЫ
        /// <summary>
        /// Действия при попытке закрыть программу
        /// </summary>
        private void RibbonWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // When close-to-tray is on and Windows is not shutting down, the close is cancelled
            // and the window is minimized. In that case no session save or cleanup happens.
            if (App.CloseToTray & !App.winShutdown)
            {
                e.Cancel = true;

                WindowState = WindowState.Minimized;

                return;
            }


            // Returning here also skips disposal, session save and temp cleanup. They happen only
            // on a later close attempt once the connection is no longer active.
            if (Connecting)    // Если идет соединение с узлами связи
            {
                e.Cancel = true;  // Отменяем закрытие главного окна

                CloseAfterStopTransport = true;  // Ставим флаг "закрыть форму после закрытия формы транспорта"

                BreakTransport();   // Останавливаем Transport

                return;
            }


            // The notification is disposed before the isLoad check, so it is released even when
            // the window never finished loading.
            App.NotifyDispose();

            // If the form never finished loading, the session is not saved and temp files are left
            // in place, so no partial state is written.
            if (!isLoad) return;

            // The session is saved before temp files are deleted. The whole temp folder is emptied
            // only when DoEmptyTemp is set.
            SaveSession(true);

            App.DeleteTempFiles();

            if (App.DoEmptyTemp)
                App.EmptyFolder(App.TempPath, false);

            // The contact manager is disposed last, after the session save that precedes it.
            Standard.Utility.SafeDispose<ContactManager>(ref _contactManager);
        }

        #endregion

        #region ОБРАБОТЧИКИ СОБЫТИЙ СПИСКА ПИСЕМ

        /// <summary>
        /// Заменяет сообщение об ошибке критографии в сообщении email на полезную информацию
        /// </summary>
        private void ChangeItemMessage(string MailFileName, string MailMessage)
        {
            // A null MailFileName makes the Length check throw, and the exception is only logged
            // here as event 1284.
            try
            {
                // An empty file name changes nothing.
                if (MailFileName.Length > 0)
                {
                    ListCollectionView lst = (ListCollectionView)CollectionViewSource.GetDefaultView(this.myListView.ItemsSource);

                    // Each item in ItemsSource is cast to Mail, and file names are compared after
                    // ToLower, so "A.EML" matches "a.eml". Only the first match is updated because
                    // of the break.
                    foreach (Mail msg in this.myListView.ItemsSource)
                    {
                        if (msg.File.ToLower() == MailFileName.ToLower())
                        {
                            msg.Message = MailMessage;

                            // The preview is rebuilt only when the preview bar is shown and at
                            // least one item is selected.
                            if (this.is_prvBar && this.myListView.SelectedItems != null && this.myListView.SelectedItems.Count > 0)
                            {
                                PreviewMail(); // В случае, если письмо в списке не выбрано, превью запускать не нужно, - это приводит к падению приложения, т.к. обращение идет к несуществующим элементам массива.
                            }

                            break;
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1284:   " + ex.Message);
            }
        }

        #endregion
    }
}
