/*
 * Sends quick replies from the preview pane and moves the pane between the right column and the
 * bottom row of the WorkTable grid. Both move methods rewrite the grid's star sizes, minimum sizes
 * and splitter hit-testing, move prvBar into the matching cell, call WorkTableResize and record
 * the result in prvPlace. When the open-mail command is disabled, they only record the requested
 * place and leave the layout as it is.
 */
#region

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

#endregion

namespace PridaTix
{
    public partial class MainForm
    {
        private void QuickReply_Click(object sender, RoutedEventArgs e)
        {
            QuickReplySend();
        }

        private void QuickReplySend()
        {
            // RSS items and an empty selection get no reply.
            if (RSS || myMailObj == null)
            {
                return;
            }
            // App.GetReplyAddress is given the stored mail file path in the mailbox's files folder
            // and the From text.
            var dest = App.GetReplyAddress(
                App.getMailFolderPath(myMailObj.Folder, myMailObj.MailBox, false) + "\\files\\" + myMailObj.File,
                myMailObj.From);
            if (App.SendQuickReply(myMailObj.MailBox, myMailObj.Subject, myMailObj.From, dest,
                                   App.DecodeString(myMailObj.Message), richText.Text, myMailObj.Received))
            {
                // The text box is cleared only when App.SendQuickReply returns true; on false the
                // typed reply stays.
                richText.Text = "";
                App.InformDialogue("Готово!", "Ваш ответ был поставлен на отправку!", 1);
            }
        }

        /// <summary>
        /// With WidthStars above 0, the pane takes one third of the width (2* against 1*), with a
        /// 36-pixel minimum and a usable splitter. With 0, the column collapses. A negative value
        /// skips both branches and leaves the right column's width as it was.
        /// </summary>
        private void prvMoveToRight(int WidthStars)
        {
            try
            {
                if (!mOpenMail.IsEnabled)
                {
                    prvPlace = "right";
                    return;
                }

                // visRight ends false only when the column already had width and WidthStars is 0
                // or less. Otherwise it becomes true or keeps its earlier value.
                if (WorkTableC2.ActualWidth > 0)
                {
                    visRight = false;
                }

                prvPlace = "";
                WorkTableR2.MinHeight = 0;
                WorkTableC1.Width = new GridLength(2, GridUnitType.Star);

                if (WidthStars > 0)
                {
                    visRight = true;
                    prvBar.Visibility = Visibility.Visible;
                    WorkTableC1.Width = new GridLength(2, GridUnitType.Star);
                    WorkTableC2.Width = new GridLength(1, GridUnitType.Star);
                    WorkTableC2.MinWidth = 36;
                    WortTableCSplitter.IsHitTestVisible = true;
                }
                else if (WidthStars == 0)
                {
                    WorkTableC2.MinWidth = 0;
                    WorkTableR2.MinHeight = 0;
                    WorkTableC1.Width = new GridLength(2, GridUnitType.Star);
                    WorkTableC2.Width = new GridLength(0, GridUnitType.Star);
                    WortTableCSplitter.IsHitTestVisible = false;
                }

                prvBar.Margin = new Thickness(4, 0, 0, 0);
                // The bottom row is set to 0* so the upper row fills the whole height.
                WorkTableR1.Height = new GridLength(1, GridUnitType.Star);
                WorkTableR2.Height = new GridLength(0, GridUnitType.Star);

                Grid.SetColumn(prvBar, 1);
                Grid.SetRow(prvBar, 0);

                WortTableRSplitter.IsHitTestVisible = false;
            }
            catch (Exception ex)
            {
                if (App.DebugMode)
                {
                    App.DebugMsg("СОБЫТИЕ №880:   " + ex.Message);
                }
            }

            // The resize, prvPlace and the menu check still run after a caught layout failure, but
            // not after the early return above.
            WorkTableResize();
            prvPlace = "right";
            if (!mprvRight.IsChecked)
            {
                mprvRight.IsChecked = true;
            }
        }

        private void prvMoveToBottom()
        {
            try
            {
                if (!mOpenMail.IsEnabled)
                {
                    prvPlace = "bottom";
                    return;
                }

                // Each grid change is tried on its own, so one failure doesn't stop the others.
                try
                {
                    WorkTableC2.MinWidth = 0;
                }
                catch (Exception ex)
                {
                    if (App.DebugMode)
                    {
                        App.DebugMsg("СОБЫТИЕ №882:   " + ex.Message);
                    }
                }
                try
                {
                    WorkTableR2.MinHeight = 0;
                }
                catch (Exception ex)
                {
                    if (App.DebugMode)
                    {
                        App.DebugMsg("СОБЫТИЕ №883:   " + ex.Message);
                    }
                }
                try
                {
                    WorkTableC2.Width = new GridLength(0, GridUnitType.Star);
                }
                catch (Exception ex)
                {
                    if (App.DebugMode)
                    {
                        App.DebugMsg("СОБЫТИЕ №884:   " + ex.Message);
                    }
                }
                try
                {
                    WorkTableC1.Width = new GridLength(2, GridUnitType.Star);
                }
                catch (Exception ex)
                {
                    if (App.DebugMode)
                    {
                        App.DebugMsg("СОБЫТИЕ №885:   " + ex.Message);
                    }
                }

                prvBar.Margin = new Thickness(0, 4, 0, 0);
                WorkTableR1.Height = new GridLength(1, GridUnitType.Star);
                // The bottom row gets half the height only while isLoad is set or oldMailsInFolder
                // is not null. Otherwise it keeps its current height.
                if (isLoad || oldMailsInFolder != null)
                {
                    WorkTableR2.Height = new GridLength(1, GridUnitType.Star);
                }

                Grid.SetColumn(prvBar, 0);
                Grid.SetRow(prvBar, 1);

                WortTableCSplitter.IsHitTestVisible = false;
                WortTableRSplitter.IsHitTestVisible = true;
                // Unlike prvMoveToRight, a failure in these later steps skips both the resize and
                // the prvPlace update.
                prvPlace = "bottom";
                WorkTableResize();
            }
            catch (Exception ex)
            {
                if (App.DebugMode)
                {
                    App.DebugMsg("СОБЫТИЕ №886:   " + ex.Message);
                }
            }
        }
    }
}
