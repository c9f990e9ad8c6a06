// Stand-in for the maker's DP_HtmlEditor library (an MSHTML design-mode editor; not served): only the members
// PridaTix uses. It edits the HTML source in a text box: the HTML set is kept and given back, and inserted
// HTML lands at the caret.
using System.Net;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;

namespace DP_HtmlEditor
{
    /// <summary>
    /// HTML body editor: the HTML source under a command bar that the caller shows or hides.
    /// </summary>
    public class HtmlEditor : UserControl
    {
        public static readonly RoutedEvent DocumentReadyEvent = EventManager.RegisterRoutedEvent(
            "DocumentReady", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(HtmlEditor));

        private readonly TextBox source = new TextBox();
        private readonly ToolBar commandBar = new ToolBar();
        private bool ready;

        public HtmlEditor()
        {
            source.AcceptsReturn = true;
            source.AcceptsTab = true;
            source.TextWrapping = TextWrapping.Wrap;
            source.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            DockPanel panel = new DockPanel();
            DockPanel.SetDock(commandBar, Dock.Top);
            panel.Children.Add(commandBar);
            panel.Children.Add(source);
            Content = panel;
            Document = new HtmlEditorDocument(source);
            Loaded += OnLoaded;
        }

        public event RoutedEventHandler DocumentReady
        {
            add { AddHandler(DocumentReadyEvent, value); }
            remove { RemoveHandler(DocumentReadyEvent, value); }
        }

        /// <summary>
        /// The whole document as HTML; never null.
        /// </summary>
        public string ContentHtml
        {
            get { return source.Text ?? ""; }
            set { source.Text = value ?? ""; }
        }

        /// <summary>
        /// The document's text without tags, entities decoded.
        /// </summary>
        public string ContentText
        {
            get
            {
                string html = Regex.Replace(ContentHtml, @"<(script|style)[^>]*>.*?</\1\s*>", "", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                html = Regex.Replace(html, @"[\r\n]+", " ");
                html = Regex.Replace(html, @"<(br|/p|/div|/tr|/li|/h\d)\b[^>]*>", "\r\n", RegexOptions.IgnoreCase);
                html = Regex.Replace(html, @"<[^>]*>", "");
                return WebUtility.HtmlDecode(html).Replace('\u00A0', ' ');
            }
        }

        /// <summary>
        /// Folder for the files embedded in the current message.
        /// </summary>
        public string TempFolder { get; set; }

        public HtmlEditorDocument Document { get; private set; }

        public void CommandBarVisibility(Visibility visibility)
        {
            commandBar.Visibility = visibility;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (ready) return;
            ready = true;
            RaiseEvent(new RoutedEventArgs(DocumentReadyEvent, this));
        }
    }

    /// <summary>
    /// HTML signature editor; the same editor.
    /// </summary>
    public class HtmlEditor2 : HtmlEditor
    {
    }

    /// <summary>
    /// The editor's document: HTML goes in at the caret, replacing the selection.
    /// </summary>
    public class HtmlEditorDocument
    {
        private readonly TextBox source;

        internal HtmlEditorDocument(TextBox source)
        {
            this.source = source;
        }

        public void InsertHTML(string html)
        {
            int at = source.SelectionStart;
            source.SelectedText = html ?? "";
            source.CaretIndex = at + (html ?? "").Length;
        }
    }
}
