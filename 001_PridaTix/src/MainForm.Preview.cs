using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Telerik.Windows.Controls;

namespace PridaTix
{
    /// <summary>
    /// Чтение писем: выбор ящика и письма, область просмотра, сортировка списка писем.
    /// </summary>
    public partial class MainForm
    {
        #region Поля чтения

        /// <summary>
        /// Fields of the letter last read by ParseMessages (parse-only call) or ExtractEmail; the
        /// names follow the messages.xml elements.
        /// </summary>
        public string ExtAtt = "", ExtFrom = "", ExtToAll = "", ExtSbj = "", ExtMsg = "", ExtDate = "", ExtReceived = "", ExtSize = "";
        public string ExtCategories = "", ExtFlag = "", ExtCharset1 = "", ExtCharset2 = "", ExtField1 = "", ExtField2 = "";
        public string ExtRead = "", ExtHeader = "";
        /// <summary>Arguments of the last ExtractEmail call, kept for its repeat (MainForm.ExtractEmail.cs).</summary>
        private string g_emlFile2 = "", g_tmpPath = "", g_purpose = "", g_myMessage = "";
        public string GlobalSMimeResultFile = "", MYMessage = "", OpenSMimeState = "";
        /// <summary>Attachments extracted for the open letter (full paths) and for the preview (names).</summary>
        public List<string> AttsOpenMail = new List<string>();
        public List<string> prvAttList = new List<string>();
        /// <summary>"bottom" / "right", with "_hide" when the pane is switched off.</summary>
        private string prvPlace = "bottom";
        /// <summary>The user wants the preview pane (mPreview); PreviewHide only collapses it.</summary>
        public bool is_prvBar = true;
        private bool visRight;
        public bool canPreview = true;
        /// <summary>Cleared while many letters are marked in one pass, so the view is refreshed once.</summary>
        public bool canrefresh = true;
        /// <summary>
        /// False while PreviewMail loads a letter, with mDelete disabled: deleting and moving wait
        /// for it.
        /// </summary>
        private bool mDeleteIsEnabled = true;
        private bool ManualNavigate;
        public string ks3prvBody = "";
        private int fixSelectedMail = -1;
        private string LastPreviewFile = "";
        /// <summary>State of the shown list: folder, its index file and the moment it was read.</summary>
        public string XMLFolderName = "inbox";
        private string XMLFileName = "";
        private string LastXMLFilePath = "";
        private DateTime LastXMLFileTime;
        private string LastXMLFolderName = "";
        private string LastmyMailBoxName = "";
        private string HFile = "", TFile = "";
        public bool QuickLoad;
        public bool ListIsMail = true;
        private bool canCheckSelAll = true;
        /// <summary>Signalled when OpenEmailFile has created a reader window.</summary>
        private System.Threading.AutoResetEvent mailreader_StartWaitEvent = new System.Threading.AutoResetEvent(false);
        private GridViewColumnHeader mailSortCol;
        private SortAdorner mailSortAdorner;

        #endregion

        #region Выбор ящика и письма

        /// <summary>
        /// Makes the mailbox current. With isOpening false (a click on the mailbox itself) its
        /// node is selected too, which opens its inbox; with true the caller is already opening
        /// one of its folders.
        /// </summary>
        public void SelectMailBox(string mailbox, bool isOpening)
        {
            if (mailbox == null) return;
            bool changed = App.myMailBoxName.ToLower() != mailbox.ToLower();
            App.myMailBoxName = mailbox;
            MarkSelectedMailBox();
            if (changed && mailbox.Length > 0) InitCrypt(mailbox, !isOpening);
            if (isOpening || mailbox.Length == 0) return;
            try
            {
                foreach (RadTreeViewItem mb in mailfolders.Items)
                {
                    if (mb.Uid.ToLower() == mailbox.ToLower())
                    {
                        if (!mb.IsSelected) mb.IsSelected = true;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №2500:   " + ex.Message);
            }
        }

        /// <summary>
        /// Shows the current mailbox in bold in the folder tree and the others in normal weight.
        /// </summary>
        private void MarkSelectedMailBox()
        {
            try
            {
                foreach (RadTreeViewItem mb in mailfolders.Items)
                {
                    mb.FontWeight = mb.Uid.ToLower() == App.myMailBoxName.ToLower() && App.myMailBoxName.Length > 0
                                    ? FontWeights.Bold : FontWeights.Normal;
                }
            }
            catch (Exception ex)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №2501:   " + ex.Message);
            }
        }

        /// <summary>
        /// Rebuilds the folder tree (after a mailbox was created, edited or imported) and opens
        /// the folder of that mailbox, or the mailbox itself when the folder is not in the tree.
        /// </summary>
        public void SetMailFolderWithFullUpdate(string mailbox, string folder)
        {
            try
            {
                UpdateFolders(false);
                RadTreeViewItem found = null;
                foreach (RadTreeViewItem mb in mailfolders.Items)
                {
                    if (mb.Uid.ToLower() != mailbox.ToLower()) continue;
                    found = FindFolderItem(mb, folder.ToLower()) ?? mb;
                    break;
                }
                if (found == null) return;
                for (RadTreeViewItem p = found.ParentItem; p != null; p = p.ParentItem) p.IsExpanded = true;
                isSelItem = false;
                if (found.IsSelected) OpenFolder(found);
                else found.IsSelected = true;
            }
            catch (Exception ex)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №2502:   " + ex.Message);
            }
        }

        private RadTreeViewItem FindFolderItem(RadTreeViewItem parent, string folder)
        {
            foreach (object o in parent.Items)
            {
                RadTreeViewItem item = o as RadTreeViewItem;
                if (item == null) continue;
                if (item.Tag != null && item.Tag.ToString().ToLower() == folder) return item;
                RadTreeViewItem sub = FindFolderItem(item, folder);
                if (sub != null) return sub;
            }
            return null;
        }

        /// <summary>
        /// Takes the selected letter of the list as myMailObj: the single selected one, the first
        /// one when myMailObj is no longer among several selected, none for an empty selection.
        /// </summary>
        public void InitSelectedMail()
        {
            try
            {
                int cnt = myListView.SelectedItems.Count;
                if (cnt == 0)
                {
                    myMailObj = null;
                }
                else if (cnt == 1 || myMailObj == null || !myListView.SelectedItems.Contains(myMailObj))
                {
                    myMailObj = myListView.SelectedItem as Mail;
                }
                if (myMailObj != null) LastViewEmail = myMailObj;
            }
            catch (Exception ex)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №2503:   " + ex.Message);
            }
        }

        /// <summary>
        /// Selects the row at the index of the shown (sorted) list and scrolls it into view; a
        /// negative index clears the selection and scrolls to the top.
        /// </summary>
        public void ScrollToMailItem(int index)
        {
            try
            {
                if (myListView.Items.Count == 0)
                {
                    myMailObj = null;
                    return;
                }
                if (index < 0)
                {
                    myListView.SelectedItems.Clear();
                    myMailObj = null;
                    myListView.ScrollIntoView(myListView.Items.GetItemAt(0));
                    return;
                }
                if (index >= myListView.Items.Count) index = myListView.Items.Count - 1;
                object item = myListView.Items.GetItemAt(index);
                myListView.SelectedItems.Clear();
                myListView.SelectedItem = item;
                myMailObj = item as Mail;
                if (myMailObj != null) LastViewEmail = myMailObj;
                myListView.ScrollIntoView(item);
                myListView.UpdateLayout();
                ListViewItem row = myListView.ItemContainerGenerator.ContainerFromIndex(index) as ListViewItem;
                if (row != null && IsActive) row.Focus();
            }
            catch (Exception ex)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №2504:   " + ex.Message);
            }
        }

        /// <summary>
        /// Positions of the selected rows in the default view of the list (the sorted, filtered
        /// order in which GetItemAt reads them back), ascending when ordered; the main list when
        /// no list is given.
        /// </summary>
        public List<int> SelectedItemIndexes(bool ordered = false, MailDragDropManager _objListView = null)
        {
            List<int> idx = new List<int>();
            try
            {
                MailDragDropManager lv = _objListView ?? myListView;
                if (lv == null || lv.ItemsSource == null || lv.SelectedItems.Count == 0) return idx;
                ICollectionView view = CollectionViewSource.GetDefaultView(lv.ItemsSource);
                ListCollectionView lview = view as ListCollectionView;
                foreach (object item in lv.SelectedItems)
                {
                    int i = lview != null ? lview.IndexOf(item) : lv.Items.IndexOf(item);
                    if (i >= 0 && idx.IndexOf(i) < 0) idx.Add(i);
                }
                if (ordered) idx.Sort();
            }
            catch (Exception ex)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №2505:   " + ex.Message);
            }
            return idx;
        }

        /// <summary>
        /// Reloads the shown list (after letters were changed from another list, such as search
        /// results); a feed list is left alone.
        /// </summary>
        public void UpdateMailList()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(UpdateMailList));
                return;
            }
            App.UpdateMailList = false;
            try
            {
                if (RSS) return;
                if (SF && SelectedSearchFolder != null) LoadMailList(SelectedSearchFolder.Tag.ToString(), 0);
                else if (XMLFolderName.Length > 0) LoadMailList(XMLFolderName);
            }
            catch (Exception ex)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №2506:   " + ex.Message);
            }
        }

        /// <summary>
        /// A click into the mail list while the contacts tab is on brings back the messages tab.
        /// </summary>
        private void SetMailsPage()
        {
            try
            {
                if (ContentBar.SelectedIndex == 0 && MenuRibbon.SelectedTabIndex == 1) MenuRibbon.SelectedTabIndex = 0;
            }
            catch (Exception ex)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №2507:   " + ex.Message);
            }
        }

        #endregion

        #region Сортировка

        /// <summary>Mail property sorted by a column header, and the key SaveSorting / OpenSorting use.</summary>
        private string MailSortField(GridViewColumnHeader header, out string key)
        {
            string[,] map = {
                { "Importance", "importance" }, { "Flag", "flag" }, { "Read", "read" }, { "Attachment", "attachment" },
                { "From", "from" }, { "To", "to" }, { "Subject", "subject" }, { "File", "file" }, { "Received", "received" },
                { "Size", "size" }, { "MailBox", "mailbox" }, { "FolderHeader", "foldername" } };
            GridViewColumnHeader[] cols = { colHImp, colHFlag, colHType, colHAtt, colHFrom, colHTo, colHSubject, colHFile,
                                            colHReceived, colHFSize, colHMailBox, colHFolderName };
            int i = Array.IndexOf(cols, header);
            if (i < 0) i = 8;
            key = map[i, 1];
            return map[i, 0];
        }

        /// <summary>
        /// Sorts the mail list by the column of the header and marks the header with the sort
        /// arrow; secsort adds newest-first as the second key.
        /// </summary>
        public void PerformSort(GridViewColumnHeader header, ListSortDirection dir, bool secsort)
        {
            string key;
            string field = MailSortField(header, out key);
            try
            {
                if (mailSortCol != null && mailSortAdorner != null)
                {
                    AdornerLayer old = AdornerLayer.GetAdornerLayer(mailSortCol);
                    if (old != null) old.Remove(mailSortAdorner);
                }
                mailSortCol = null;
                mailSortAdorner = null;
                if (myListView.ItemsSource != null)
                {
                    ICollectionView view = CollectionViewSource.GetDefaultView(myListView.ItemsSource);
                    using (view.DeferRefresh())
                    {
                        view.SortDescriptions.Clear();
                        view.SortDescriptions.Add(new SortDescription(field, dir));
                        if (secsort && field != "Received") view.SortDescriptions.Add(new SortDescription("Received", ListSortDirection.Descending));
                    }
                }
                if (header != null)
                {
                    mailSortCol = header;
                    mailSortAdorner = new SortAdorner(header, dir, field, 1);
                    AdornerLayer layer = AdornerLayer.GetAdornerLayer(header);
                    if (layer != null) layer.Add(mailSortAdorner);
                }
            }
            catch (Exception ex)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №2508:   " + ex.Message);
            }
        }

        #endregion

        #region Область просмотра

        /// <summary>
        /// Starts the short delay after which the selected letter is shown in the pane, so that
        /// moving through the list does not load every letter on the way.
        /// </summary>
        public void PreviewStart()
        {
            try
            {
                PreviewTime = 0;
                PreviewTimer.Stop();
                if (!is_prvBar || !canPreview) return;
                PreviewTimer.Interval = TimeSpan.FromMilliseconds(250);
                PreviewTimer.Start();
            }
            catch (Exception ex)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №2509:   " + ex.Message);
            }
        }

        /// <summary>
        /// Shows the selected letter in the pane now (after printing, moving, reloading); with no
        /// single selection or the pane switched off the pane is emptied.
        /// </summary>
        public void QuickMailPreview()
        {
            try
            {
                PreviewTimer.Stop();
                LastPreviewEmail = null;
                InitSelectedMail();
                if (is_prvBar && canPreview && myMailObj != null && myListView.SelectedItems.Count == 1)
                {
                    if (prvBar.Visibility != Visibility.Visible)
                    {
                        prvBar.Visibility = Visibility.Visible;
                        prvBarVisibleChanged(Visibility.Visible, false);
                    }
                    PreviewMail();
                }
                else
                {
                    PreviewHide();
                }
            }
            catch (Exception ex)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №2510:   " + ex.Message);
            }
        }

        /// <summary>
        /// Opens the collapsed pane again (when a letter becomes selectable) and shows the letter
        /// after the usual delay.
        /// </summary>
        public void PreviewShow()
        {
            try
            {
                if (!is_prvBar) return;
                prvBar.Visibility = Visibility.Visible;
                prvBarVisibleChanged(Visibility.Visible, false);
                LastPreviewEmail = null;
                if (myListView.SelectedItems.Count == 1) PreviewStart();
            }
            catch (Exception ex)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №2511:   " + ex.Message);
            }
        }

        /// <summary>
        /// Empties and collapses the pane; is_prvBar stays as it is, so the pane comes back with
        /// the next selected letter.
        /// </summary>
        public void PreviewHide()
        {
            try
            {
                PreviewTimer.Stop();
                PreviewTime = 0;
                ReadTimer.Stop();
                ReadTime = 0;
                LastPreviewEmail = null;
                LastPreviewFile = "";
                hSubject.Text = "";
                hSubject.ToolTip = null;
                hFrom.Text = "";
                hTo.Text = "";
                hTo.ToolTip = null;
                hDate.Text = "";
                prvAttList.Clear();
                AttListContent.Children.Clear();
                AttInPreview(false);
                try
                {
                    ManualNavigate = false;
                    if (browser != null) browser.Navigate("about:blank");
                }
                catch { }
                if (prvBar.Visibility != Visibility.Collapsed)
                {
                    prvBar.Visibility = Visibility.Collapsed;
                    prvBarVisibleChanged(Visibility.Collapsed, false);
                }
            }
            catch (Exception ex)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №2512:   " + ex.Message);
            }
        }

        /// <summary>
        /// Follows the pane's visibility in the layout: a shown pane gets its row or column back
        /// (per prvPlace), a hidden one gives the whole table to the list. fromSettings (start-up)
        /// also takes the shown state as the user's choice for mPreview, and leaves the sizes set
        /// by the placement.
        /// </summary>
        private void prvBarVisibleChanged(Visibility vis, bool fromSettings)
        {
            try
            {
                if (fromSettings)
                {
                    is_prvBar = vis == Visibility.Visible;
                    mPreview.IsChecked = is_prvBar;
                }
                bool right = prvPlace.IndexOf("right") >= 0;
                if (vis == Visibility.Visible)
                {
                    if (!fromSettings)
                    {
                        if (right && WorkTableC2.ActualWidth == 0) prvMoveToRight(1);
                        else if (!right && WorkTableR2.ActualHeight == 0) prvMoveToBottom();
                    }
                }
                else
                {
                    WorkTableR2.MinHeight = 0;
                    WorkTableR2.Height = new GridLength(0, GridUnitType.Star);
                    WorkTableC2.MinWidth = 0;
                    WorkTableC2.Width = new GridLength(0, GridUnitType.Star);
                    WortTableCSplitter.IsHitTestVisible = false;
                    WortTableRSplitter.IsHitTestVisible = false;
                }
            }
            catch (Exception ex)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №2513:   " + ex.Message);
            }
            WorkTableResize();
        }

        /// <summary>
        /// The checked placement item is not clickable, so a second click cannot uncheck it.
        /// </summary>
        private void mprvUpdateIsHitTestVisible()
        {
            try
            {
                mprvRight.IsHitTestVisible = !mprvRight.IsChecked;
                mprvBottom.IsHitTestVisible = !mprvBottom.IsChecked;
                mprvNone.IsHitTestVisible = !mprvNone.IsChecked;
            }
            catch (Exception ex)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №2514:   " + ex.Message);
            }
        }

        /// <summary>
        /// mPreview switched: on places the pane where it was and shows the selected letter, off
        /// hides it and keeps the place with "_hide". The choice is saved at once.
        /// </summary>
        private void mPreview_ChangeStatus()
        {
            try
            {
                is_prvBar = mPreview.IsChecked == true;
                string place = prvPlace.Replace("_hide", "");
                if (place.Length == 0) place = mprvRight.IsChecked ? "right" : "bottom";
                if (is_prvBar)
                {
                    mprvNone.IsChecked = false;
                    mprvRight.IsChecked = place == "right";
                    mprvBottom.IsChecked = place != "right";
                    prvBar.Visibility = Visibility.Visible;
                    if (place == "right") prvMoveToRight(1);
                    else prvMoveToBottom();
                    QuickMailPreview();
                }
                else
                {
                    mprvRight.IsChecked = false;
                    mprvBottom.IsChecked = false;
                    mprvNone.IsChecked = true;
                    PreviewHide();
                    prvPlace = place + "_hide";
                }
                mprvUpdateIsHitTestVisible();
                SavePreviewPlace();
            }
            catch (Exception ex)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №2515:   " + ex.Message);
            }
        }

        /// <summary>
        /// Stores the pane place in the profile (Preview_Place, read by OpenPreviewPlace).
        /// </summary>
        private void SavePreviewPlace()
        {
            try
            {
                string place = prvPlace.Replace("_hide", "");
                if (place.Length == 0) place = mprvRight.IsChecked ? "right" : "bottom";
                if (!is_prvBar) place += "_hide";
                App.setConfig("profile", "Preview_Place", place);
            }
            catch (Exception ex)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №2516:   " + ex.Message);
            }
        }

        /// <summary>
        /// Lays out the work table after a placement change or resize: the splitters (placed once by
        /// PlacePreviewParts) are shown only where they can be dragged, and the pane can never take
        /// the whole table from the list.
        /// </summary>
        private void WorkTableResize()
        {
            try
            {
                bool shown = prvBar.Visibility == Visibility.Visible;
                WortTableCSplitter.Visibility = shown && WortTableCSplitter.IsHitTestVisible ? Visibility.Visible : Visibility.Collapsed;
                WortTableRSplitter.Visibility = shown && WortTableRSplitter.IsHitTestVisible ? Visibility.Visible : Visibility.Collapsed;
                if (WorkTable.ActualHeight > 0) WorkTableR2.MaxHeight = Math.Max(0, WorkTable.ActualHeight - 80);
                if (WorkTable.ActualWidth > 0) WorkTableC2.MaxWidth = Math.Max(36, WorkTable.ActualWidth - 160);
            }
            catch (Exception ex)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №2517:   " + ex.Message);
            }
        }

        /// <summary>
        /// Adds one attachment tile (four per row) to the pane. The Uid holds the file name and the
        /// Tag the source: "*" + letter file until the attachment is extracted, which
        /// App.btnAtt_Click understands; SetPrvAttPathFile later puts the extracted path there.
        /// The button has no content, so SetPrvAttPathFile recognises it.
        /// </summary>
        private void PrvAddAtt(int attCount, int column, string att, string tag)
        {
            try
            {
                int row = attCount / 4;
                Thickness pos = new Thickness(2 + column * 50, 2 + row * 60, 0, 0);
                Button btn = new Button();
                object style = TryFindResource("AttButton");
                if (style is Style) btn.Style = (Style)style;
                btn.Width = 48;
                btn.Height = 58;
                btn.Margin = pos;
                btn.HorizontalAlignment = HorizontalAlignment.Left;
                btn.VerticalAlignment = VerticalAlignment.Top;
                btn.Uid = att;
                btn.Tag = tag;
                btn.ToolTip = att;
                btn.Click += App.btnAtt_Click;
                AttListContent.Children.Add(btn);

                // Icon and name lie over the button as one element, so a tile is two children,
                // as the "all attachments" handlers count them.
                StackPanel face = new StackPanel();
                face.Width = 46;
                face.Margin = new Thickness(pos.Left + 1, pos.Top + 4, 0, 0);
                face.HorizontalAlignment = HorizontalAlignment.Left;
                face.VerticalAlignment = VerticalAlignment.Top;
                face.IsHitTestVisible = false;
                AttListContent.Children.Add(face);

                Image img = new Image();
                img.Width = 32;
                img.Height = 32;
                try { img.Source = new BitmapImage(new Uri(PrvAttIcon(att), UriKind.Relative)); }
                catch { }
                face.Children.Add(img);

                TextBlock txt = new TextBlock();
                txt.Text = att;
                txt.FontSize = 9;
                txt.TextTrimming = TextTrimming.CharacterEllipsis;
                txt.TextAlignment = TextAlignment.Center;
                txt.Margin = new Thickness(0, 4, 0, 0);
                object fg = TryFindResource("ThemeTextForeground");
                if (fg is Brush) txt.Foreground = (Brush)fg;
                face.Children.Add(txt);
            }
            catch (Exception ex)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №2518:   " + ex.Message);
            }
        }

        /// <summary>File type icon of an attachment, by extension (its own groups; those of App.btnAtt_Click differ).</summary>
        private static string PrvAttIcon(string name)
        {
            string ext = App.ExtractFileExt(name).TrimStart('.').ToLower();
            string[][] groups = {
                new[] { "picture", "jpg", "jpeg", "gif", "bmp", "tif", "tiff", "png", "ico" },
                new[] { "archive", "rar", "zip", "arj", "tar", "gz", "bz2", "7z", "cab", "uue" },
                new[] { "excel", "xls", "xlsx", "csv" }, new[] { "word", "doc", "docx", "rtf" },
                new[] { "acrobat", "pdf" }, new[] { "html", "htm", "html", "mht" },
                new[] { "video", "avi", "mpg", "mpeg", "mp4", "wmv", "mov", "mkv" },
                new[] { "sound", "wav", "mp3", "wma", "ogg" }, new[] { "text", "txt", "log", "ini", "xml" },
                new[] { "powerpoint", "ppt", "pptx", "pps" }, new[] { "email", "eml", "msg" },
                new[] { "flash", "swf", "flv" }, new[] { "visio", "vsd", "vss" },
                new[] { "prog", "exe", "com", "bat", "cmd", "msi" }, new[] { "photoshop", "psd" },
                new[] { "dlgContact", "vcf", "contact" } };
            foreach (string[] g in groups)
                if (g.Skip(1).Contains(ext)) return "/graphics/filetype/" + g[0] + ".png";
            return "/graphics/attachment32.png";
        }

        #endregion
    }
}
