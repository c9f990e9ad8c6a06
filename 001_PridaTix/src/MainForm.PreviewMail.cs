/*
 * Fills the preview pane for the single selected mail held in myMailObj. PreviewMail skips the
 * work when that mail is already in LastPreviewEmail or the pane is hidden, and it uses isNowPrv
 * to refuse re-entry. While the preview is built, the delete commands and mDeleteIsEnabled are
 * cleared; the finally block sets mDeleteIsEnabled back to true. The method fills the header
 * fields, decodes and re-encodes the body, and produces body.html in App.TempMailPath, either
 * extracted from the stored mail or generated from text. It then navigates the browser to that
 * file with ManualNavigate cleared, lays out the attachments, places the pane bottom or right per
 * prvPlace, and starts ReadTimer for unread mail.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;

#endregion

namespace PridaTix
{
    public partial class MainForm
    {
        public void PreviewMail()
        {
            // Nothing is done when this mail is already the one previewed or the preview bar isn't
            // visible.
            if (LastPreviewEmail == myMailObj || prvBar.Visibility != Visibility.Visible)
            {
                return;
            }
            // When preview is not allowed, a pane that is not yet collapsed is hidden and the
            // method ends.
            if (!canPreview)
            {
                if (prvBar.Visibility != Visibility.Collapsed)
                {
                    PreviewHide();
                }
                return;
            }
            ReadySendReply = false;
            InitSelectedMail();
            try
            {
                // Voice reply needs App.InternetSources and a non-RSS item. Quick reply and its
                // text box are hidden only for RSS items.
                if (RSS || !App.InternetSources)
                {
                    VoiceReply.Visibility = Visibility.Collapsed;
                }
                else
                {
                    VoiceReply.Visibility = Visibility.Visible;
                }
                if (RSS)
                {
                    QuickReply.Visibility = Visibility.Collapsed;
                    richText.Visibility = Visibility.Collapsed;
                }
                else
                {
                    QuickReply.Visibility = Visibility.Visible;
                    richText.Visibility = Visibility.Visible;
                }
                // isNowPrv blocks re-entry, which the DoEvents call further down can cause. The
                // visibility changes above are still applied on such a call.
                if (isNowPrv)
                {
                    return;
                }

                // previewFile is not changed below, so for non-RSS mail the finally block sets
                // LastPreviewFile to empty whenever it held something else.
                var previewFile = "";
                isNowPrv = true;
                try
                {
                    setMenuEnabled(true);
                    if (mPreview.IsChecked == true && myListView.Items.Count > 0 && myListView.SelectedIndex >= 0)
                    {
                        prvBar.Visibility = Visibility.Visible;
                    }
                    PreviewTime = 0;
                    PreviewTimer.Stop();
                    // A preview needs exactly one selected item, a mail object and the open-mail
                    // command enabled. Otherwise the pane is hidden and the guard released.
                    if (!mOpenMail.IsEnabled || myListView.SelectedItems.Count != 1 || myMailObj == null)
                    {
                        PreviewHide();
                        isNowPrv = false;
                        return;
                    }
                }
                catch (Exception ex)
                {
                    if (App.DebugMode)
                    {
                        App.DebugMsg("СОБЫТИЕ №1128:   " + ex.Message);
                    }
                }

                try
                {
                    try
                    {
                        // When mDeleteIsEnabled is already false on entry, the preview is hidden
                        // and the method leaves. In every case the finally block sets the flag
                        // back to true, including on these early returns.
                        if (!mDeleteIsEnabled)
                        {
                            PreviewHide();
                            isNowPrv = false;
                            return;
                        }
                        mDelete.IsEnabled = false;
                        mDeleteIsEnabled = false;
                        mcDelete.IsEnabled = false;
                        mcDelete.Visibility = Visibility.Collapsed;

                        // myMailObj was checked above, so this branch runs only if it has changed
                        // since. isNowPrv is cleared at the end of the method anyway.
                        if (myMailObj == null)
                        {
                            PreviewHide();
                            isNowPrv = true;
                        }
                        else
                        {
                            App.EmptyTemp(false);
                            ReadTime = 0;
                            // The read timer left running for the previous mail is stopped here;
                            // the finally block restarts it only when this mail is unread.
                            ReadTimer.Stop();
                            hSubject.Text = myMailObj.Subject;
                            hSubject.ToolTip = myMailObj.Subject;
                            hFrom.Text = myMailObj.From;
                            hDate.Text = myMailObj.Received;
                            hTo.Text = myMailObj.To;
                            hTo.ToolTip = myMailObj.To;
                            if (is_prvBar && myListView.SelectedItems.Count > 0)
                            {
                                // Attachment tiles from the previous mail are cleared before the
                                // new ones are added.
                                AttListContent.Children.Clear();
                            }

                            var attCount = 0;
                            try
                            {
                                var message = App.DecodeString(myMailObj.Message);
                                if (myMailObj.Read == "rss")
                                {
                                    var isPop3 = RSS && myMailObj != null &&
                                                 myMailObj.Charset1.ToLower().IndexOf("pop3://") >= 0;
                                    if (!App.PreviewHTML && isPop3)
                                    {
                                        message = App.RemoveEndLineBreaks(message);
                                    }
                                }
                                // Re-encoding from Charset1 to Charset2 runs only when both are
                                // set and the body isn't empty. If it fails, the decoded text is
                                // kept.
                                if (myMailObj.Charset1.Length > 0 && myMailObj.Charset2.Length > 0)
                                {
                                    try
                                    {
                                        if (message.Length > 0)
                                        {
                                            message = App.ReEncode(myMailObj.Charset1, myMailObj.Charset2, message);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        if (App.DebugMode)
                                        {
                                            App.DebugMsg("СОБЫТИЕ №1129:   " + ex.Message);
                                        }
                                    }
                                }
                                // A body made only of spaces becomes the upper-cased
                                // App.OpenForRead2 text, which is later turned into a link. A body
                                // exactly App.MaxPreviewLength long is treated as cut short and
                                // gets "....." plus that text on a new line. With a limit of 500,
                                // a 500-character body gets the suffix and a 499-character one
                                // does not.
                                if (message.Replace(" ", "").Length == 0)
                                {
                                    message = App.OpenForRead2.ToUpper();
                                }
                                else if (message.Length == App.MaxPreviewLength)
                                {
                                    message = message + "....." + Environment.NewLine + ">> " +
                                              App.OpenForRead2.ToUpper();
                                }

                                // Clearing ManualNavigate lets the Navigate call below pass
                                // webBrowser1_Navigating once.
                                ManualNavigate = false;
                                // App.ShowInfoBox is switched off during extraction. It is
                                // restored after the catch, so it comes back even if extraction
                                // throws.
                                var showInfoBox = App.ShowInfoBox;
                                App.ShowInfoBox = false;
                                // LastPreviewEmail is recorded before rendering. If a later step
                                // fails, the early check at the top still treats this mail as
                                // shown.
                                LastPreviewEmail = myMailObj;
                                prvExtracting = true;
                                prvAttList.Clear();
                                try
                                {
                                    ManualNavigate = false;
                                    var bodyFile = App.TempMailPath + "body.html";
                                    // The earlier body.html is removed first, so the checks below
                                    // only see a file written for this mail.
                                    App.WaitForDeleteFile(bodyFile);
                                    // A body is generated from the message text when HTML preview
                                    // is off, when extraction (limited by
                                    // App.maxMailSizeMBforPreview) returns false, or when no
                                    // body.html came out of it.
                                    if (!App.PreviewHTML ||
                                        !ExtractSelectedEmail(myMailObj, App.TempMailPath, "", App.maxMailSizeMBforPreview, true) ||
                                        !App.SafeFileExists(bodyFile))
                                    {
                                        // Each occurrence of the marker text becomes a link whose
                                        // target is the marker itself. webBrowser1_Navigating
                                        // recognises that target and opens the full mail.
                                        var openLink = "<a href=\"" + App.OpenForRead2.ToUpper() + "\">" +
                                                       App.OpenForRead2.ToUpper() + "</a>";
                                        // RSS bodies that already contain both '<' and '>' are
                                        // treated as HTML and written as they are. Anything else
                                        // is wrapped by App.TextToHTML together with the subject.
                                        if (myMailObj.Read == "rss" && message.IndexOf("<") >= 0 && message.IndexOf(">") >= 0)
                                        {
                                            App.TextToFile(
                                                App.SmartHtml(message.Replace(App.OpenForRead2.ToUpper(), openLink)),
                                                bodyFile, Encoding.UTF8);
                                        }
                                        else
                                        {
                                            App.TextToFile(
                                                App.SmartHtml(App.TextToHTML(myMailObj.Subject, message, "UTF-8", ks3prvBody)
                                                                 .Replace(App.OpenForRead2.ToUpper(), openLink)),
                                                bodyFile, Encoding.UTF8);
                                        }
                                    }
                                    // The browser navigates only if one of the two paths above
                                    // produced the file.
                                    if (App.SafeFileExists(bodyFile))
                                    {
                                        App.HTMLFileScale(bodyFile);
                                        browser.ScriptErrorsSuppressed = true;
                                        browser.Navigate(App.PrepareUri(bodyFile));
                                    }
                                }
                                catch (Exception ex)
                                {
                                    if (App.DebugMode)
                                    {
                                        App.DebugMsg("СОБЫТИЕ №578:   " + ex.Message);
                                    }
                                }
                                prvExtracting = false;
                                App.ShowInfoBox = showInfoBox;

                                // Attachments are listed only when the stored mail file exists in
                                // the mailbox folder's files subfolder. An empty File name leaves
                                // mailFile empty, so the list is skipped.
                                var mailFile = myMailObj.File;
                                if (mailFile.Length > 0)
                                {
                                    mailFile = App.getMailFolderPath(myMailObj.Folder, myMailObj.MailBox, false) +
                                               "\\files\\" + mailFile;
                                }
                                if (App.SafeFileExists(mailFile))
                                {
                                    // If extraction listed no attachments, the names come from
                                    // myMailObj.Attachment split on backslashes. A value of one
                                    // character or less is ignored.
                                    if (prvAttList.Count() == 0 && myMailObj.Attachment.Length > 1)
                                    {
                                        prvAttList = App.StringToStringList(myMailObj.Attachment, "\\");
                                    }
                                    var column = 0;
                                    var added = new List<string>();
                                    // Duplicate names are shown once. Tiles fill columns 0 to 3,
                                    // so the fifth distinct attachment starts again at column 0,
                                    // and attCount counts distinct names only.
                                    foreach (var att in prvAttList)
                                    {
                                        if (added.IndexOf(att) < 0)
                                        {
                                            added.Add(att);
                                            PrvAddAtt(attCount, column, att, "*" + mailFile);
                                            column++;
                                            if (column > 3)
                                            {
                                                column = 0;
                                            }
                                            attCount++;
                                        }
                                    }
                                }
                            }
                            catch
                            {
                                // Any failure while building the body or the attachments hides the
                                // pane.
                                PreviewHide();
                                isNowPrv = false;
                                return;
                            }

                            // The captions switch to the plural form when two or more attachments
                            // are shown.
                            if (attCount < 2)
                            {
                                capAttOpenAll.Text = "Открыть вложение";
                                capAttSaveAll.Text = "Сохранить вложение";
                                capAttPrintAll.Text = "Печатать вложение";
                            }
                            else
                            {
                                capAttOpenAll.Text = "Открыть все вложения";
                                capAttSaveAll.Text = "Сохранить все вложения";
                                capAttPrintAll.Text = "Печатать все вложения";
                            }

                            // wasHidden is read before the layout code below can change prvPlace.
                            // A "_hide" value triggers a forced redraw afterwards.
                            var wasHidden = prvPlace.IndexOf("hide") >= 0;
                            AttInPreview(attCount > 0);
                            cfgLoaded = true;
                            try
                            {
                                // A stored bottom place (or bottom_hide with preview on) whose row
                                // has no height gets the rows split evenly and the pane moved
                                // there. The right place is handled the same way using the right
                                // column's width.
                                if ((prvPlace == "bottom" || (prvPlace == "bottom_hide" && mPreview.IsChecked == true)) &&
                                    WorkTableR2.ActualHeight == 0)
                                {
                                    isLoaded = 3;
                                    WorkTableR1.Height = new GridLength(1, GridUnitType.Star);
                                    WorkTableR2.Height = new GridLength(1, GridUnitType.Star);
                                    WorkTableResize();
                                    prvMoveToBottom();
                                }
                                else if ((prvPlace == "right" || (prvPlace == "right_hide" && mPreview.IsChecked == true)) &&
                                         WorkTableC2.ActualWidth == 0)
                                {
                                    isLoaded = 3;
                                    prvMoveToRight(1);
                                }
                            }
                            catch (Exception ex)
                            {
                                if (App.DebugMode)
                                {
                                    App.DebugMsg("СОБЫТИЕ №1130:   " + ex.Message);
                                }
                            }
                            try
                            {
                                if (wasHidden)
                                {
                                    // Refresh, InvalidateVisual and DoEvents push the layout
                                    // through before AttInPreview runs again. DoEvents can process
                                    // other messages, which is why isNowPrv is still set at this
                                    // point.
                                    this.Refresh();
                                    InvalidateVisual();
                                    System.Windows.Forms.Application.DoEvents();
                                    AttInPreview(attCount > 0);
                                }
                            }
                            catch
                            {
                            }
                        }
                    }
                    catch
                    {
                        PreviewHide();
                        isNowPrv = false;
                        return;
                    }
                }
                finally
                {
                    // This runs on every exit from the try, including the early returns, so delete
                    // is always re-enabled.
                    mDeleteIsEnabled = true;
                    try
                    {
                        if (myMailObj != null)
                        {
                            setMenuEnabled(true);
                            if (myMailObj.Read == "rss")
                            {
                                LastPreviewFile = "";
                            }
                            else if (previewFile != LastPreviewFile)
                            {
                                LastPreviewFile = previewFile;
                            }
                            // Only mail whose Read value contains "false" and that isn't in the
                            // drafts folder starts ReadTimer, with a half-second interval.
                            if (myMailObj.Read.ToLower().IndexOf("false") >= 0 &&
                                myMailObj.Folder.ToLower() != "drafts")
                            {
                                ReadTimer.Interval = TimeSpan.FromSeconds(0.5);
                                ReadTimer.Start();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        if (App.DebugMode)
                        {
                            App.DebugMsg("СОБЫТИЕ №1131:   " + ex.Message);
                        }
                    }
                }
            }
            catch
            {
                try
                {
                    // A failure outside the inner handlers still tries to hide the pane. A second
                    // failure is only logged.
                    PreviewHide();
                }
                catch (Exception ex)
                {
                    if (App.DebugMode)
                    {
                        App.DebugMsg("СОБЫТИЕ №1132:   " + ex.Message);
                    }
                }
            }
            // Cleared on every path that reaches the end. The early returns above clear it
            // themselves.
            isNowPrv = false;
        }
    }
}
