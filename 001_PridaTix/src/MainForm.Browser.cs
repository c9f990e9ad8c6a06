/*
 * Hosts a Windows Forms WebBrowser inside the WPF preview panel and sets how it behaves.
 * InitBrowser builds the control once, wraps it in a WindowsFormsHost placed in prvHTMLMessage,
 * and wires the navigation, key and document-completed handlers. Navigations are intercepted while
 * ManualNavigate is true. When it is false, one navigation is let through and the flag is set back
 * to true, which rearms the interception. Script errors are marked handled per loaded document,
 * and new-window requests reaching browser_NewWindow are cancelled.
 */
#region

using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Forms.Integration;

#endregion

namespace PridaTix
{
    public partial class MainForm : Window
    {
        private void browser_NewWindow(object sender, CancelEventArgs e)
        {
            // Cancels every new-window request this handler receives, so nothing opens outside the
            // preview panel.
            e.Cancel = true;
        }

        public bool InitBrowser()
        {
            try
            {
                // A second call reports success at once without building another host or browser.
                if (browser != null) return true;
                var windowsFormsHost = new WindowsFormsHost();
                browser = new WebBrowser();
                browser.ScriptErrorsSuppressed = true;
                browser.Navigating += webBrowser1_Navigating;
                // Only when App.ks23 is set is the browser's own right-click menu turned off.
                if (App.ks23)
                {
                    browser.IsWebBrowserContextMenuEnabled = false;
                }
                browser.PreviewKeyDown += webBrowser1_PreviewKeyDown;

                //----------Хитрость для того чтобы избавиться от всплывающих окошек сообщений при обработке скриптов,  //
                // а также чтобы можно было ловить событие DocumentCompleted если обработаем это отдельно           //
                SuppressScriptErrorsOnly(browser);
                //---------------------------------------------------------------------------------------------//
                windowsFormsHost.Margin = new Thickness(0);
                // The WindowsFormsHost is what lets the Windows Forms control sit inside the WPF
                // panel. It gets its child before it is added to the panel.
                windowsFormsHost.Child = browser;
                prvHTMLMessage.Children.Add(windowsFormsHost);
                return (browser != null);
            }
            catch (Exception ex)
            {
                if (App.DebugMode)
                {
                    App.DebugMsg("СОБЫТИЕ №579:   " + ex.Message);
                }
            }
            // Reached only after an exception. If the failure came after browser was assigned, a
            // later call returns true straight away because of the early check.
            return false;
        }

        private void webBrowser1_PreviewKeyDown(object sender, PreviewKeyDownEventArgs e)
        {
            // Ctrl+O, Ctrl+L, Ctrl+N and F5 turn the control's built-in shortcuts off for that key
            // press. Every other key turns them back on, so the setting always follows the last
            // key pressed.
            if ((e.Control && (e.KeyCode == Keys.O || e.KeyCode == Keys.L || e.KeyCode == Keys.N)) || e.KeyCode == Keys.F5)
            {
                browser.WebBrowserShortcutsEnabled = false;
            }
            else
            {
                browser.WebBrowserShortcutsEnabled = true;
            }
        }

        private void webBrowser1_Navigating(object sender, WebBrowserNavigatingEventArgs e)
        {
            // ManualNavigate is false only for a navigation the program starts itself (PreviewMail
            // clears it before Navigate). That one passes, and the flag is set back so that later,
            // link-driven navigations are checked.
            if (ManualNavigate)
            {
                String uri = e.Url.ToString();
                // A case-insensitive match on App.OpenForRead2 anywhere in the URL opens the full
                // message instead of navigating. PreviewMail turns that text into links in the
                // generated body.
                if (uri.ToUpper().IndexOf(App.OpenForRead2.ToUpper()) >= 0)
                {
                    OpenMailMessage(null, null);
                    e.Cancel = true;
                    return;
                }
                // Otherwise App.RunURL may handle the link itself. On true the browser's own
                // navigation is cancelled; on false it navigates normally.
                if (App.RunURL(uri))
                {
                    e.Cancel = true;
                    return;
                }
            }
            else
            {
                ManualNavigate = true;
            }
        }

        private void SuppressScriptErrorsOnly(WebBrowser browser)
        {
            try
            {
                // Turns off the control-wide suppression InitBrowser has just set. Script errors
                // are then caught per document by Window_Error.
                browser.ScriptErrorsSuppressed = false;
            }
            catch (Exception ex)
            {
                if (App.DebugMode)
                {
                    App.DebugMsg("СОБЫТИЕ №580:   " + ex.Message);
                }
            }

            //
            // Suppress any JS Errors but still get DocumentCompleted event
            //
            try
            {
                // Each completed document gets its window's Error event hooked in
                // browser_DocumentCompleted.
                browser.DocumentCompleted += browser_DocumentCompleted;
            }
            catch (Exception ex)
            {
                if (App.DebugMode)
                {
                    App.DebugMsg("СОБЫТИЕ №581:   " + ex.Message);
                }
            }
        }

        /// <summary>
        /// This complete event handler is added to surpress JS/scripte errors only, we need to be notified for DocumentCompletion event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void browser_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            // Any failure while hooking is ignored, so that document's script errors are simply
            // left without this handler.
            try
            {
                ((WebBrowser) sender).Document.Window.Error += Window_Error;
            }
            catch
            {
            }
        }

        private void Window_Error(object sender, HtmlElementErrorEventArgs e)
        {
            // Marking the error handled keeps the browser from showing its script-error dialog for
            // it.
            e.Handled = true;
        }
    }
}
