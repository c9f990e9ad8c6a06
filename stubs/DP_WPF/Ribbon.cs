// Stand-in for the maker's DP_WPF library (not served): only the members PridaTix uses.
// The ribbon is a tab control: tabs hold groups side by side, groups hold buttons side by side.
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;

namespace DP_WPF.Controls
{
    public enum RibbonSize
    {
        Small,
        Large
    }

    /// <summary>
    /// Where the quick-access toolbar stands: above or below the ribbon.
    /// </summary>
    public enum QAPlacement
    {
        Top,
        Bottom
    }

    /// <summary>
    /// The ribbon: one tab per RibbonTabItem. Children that are not tabs (a group, a border) go into
    /// one tab without a title. With CanMinimize the tab contents show only while the mouse is over it.
    /// </summary>
    [ContentProperty("Children")]
    public class RibbonBar : TabControl
    {
        private RibbonTabItem looseTab;
        private bool canMinimize;

        public RibbonBar()
        {
            Children = new ChildList(Place);
            SkinManager.UseBackground(this, BackgroundProperty);
        }

        public event RoutedPropertyChangedEventHandler<int> SelectedTabIndexChanged;

        /// <summary>
        /// Tabs and loose children in the order added.
        /// </summary>
        public IList Children { get; private set; }

        public int SelectedTabIndex
        {
            get { return SelectedIndex; }
            set { SelectedIndex = value; }
        }

        public QAPlacement ToolbarPlacement { get; set; }

        /// <summary>
        /// Auto-hide: while true the ribbon is minimized.
        /// </summary>
        public bool CanMinimize
        {
            get { return canMinimize; }
            set
            {
                canMinimize = value;
                ShowTabContents(!value || IsMouseOver);
            }
        }

        public bool IsMinimized
        {
            get { return canMinimize; }
        }

        /// <summary>
        /// Size, MinSize and MaxSize of a ribbon control. Inert: the stand-in shows each control at one size.
        /// </summary>
        public static void SetSize(DependencyObject element, RibbonSize value)
        {
        }

        public static void SetMinSize(DependencyObject element, RibbonSize value)
        {
        }

        public static void SetMaxSize(DependencyObject element, RibbonSize value)
        {
        }

        protected override void AddChild(object value)
        {
            Children.Add(value);
        }

        private void Place(object value)
        {
            TabItem tab = value as TabItem;
            if (tab != null)
            {
                Items.Add(tab);
                looseTab = null;
                return;
            }
            if (looseTab == null)
            {
                looseTab = new RibbonTabItem();
                Items.Add(looseTab);
            }
            ((IAddChild)looseTab).AddChild(value);
        }

        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);
            if (e.OriginalSource != this) return;
            int oldIndex = e.RemovedItems.Count > 0 ? Items.IndexOf(e.RemovedItems[0]) : -1;
            RoutedPropertyChangedEventHandler<int> h = SelectedTabIndexChanged;
            if (h != null) h(this, new RoutedPropertyChangedEventArgs<int>(oldIndex, SelectedIndex));
        }

        protected override void OnMouseEnter(MouseEventArgs e)
        {
            base.OnMouseEnter(e);
            if (canMinimize) ShowTabContents(true);
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            if (canMinimize) ShowTabContents(false);
        }

        private void ShowTabContents(bool show)
        {
            foreach (object item in Items)
            {
                RibbonTabItem tab = item as RibbonTabItem;
                if (tab != null) tab.Panel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            }
        }
    }

    /// <summary>
    /// One ribbon tab: its groups stand side by side.
    /// </summary>
    [ContentProperty("Items")]
    public class RibbonTabItem : TabItem
    {
        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
            "Title", typeof(string), typeof(RibbonTabItem), new PropertyMetadata(null, (d, e) => ((RibbonTabItem)d).Header = e.NewValue));

        public RibbonTabItem()
        {
            Panel = new StackPanel { Orientation = Orientation.Horizontal };
            Content = Panel;
        }

        internal StackPanel Panel { get; private set; }

        public UIElementCollection Items
        {
            get { return Panel.Children; }
        }

        public string Title
        {
            get { return (string)GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }

        protected override void AddChild(object value)
        {
            Panel.Children.Add((UIElement)value);
        }
    }

    /// <summary>
    /// A titled group of ribbon controls standing side by side; ExecuteLauncher adds the corner
    /// button that opens the group's dialog.
    /// </summary>
    [ContentProperty("Items")]
    public class RibbonGroup : GroupBox
    {
        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
            "Title", typeof(string), typeof(RibbonGroup), new PropertyMetadata(null, (d, e) => ((RibbonGroup)d).title.Text = (string)e.NewValue));
        public static readonly RoutedEvent ExecuteLauncherEvent = EventManager.RegisterRoutedEvent(
            "ExecuteLauncher", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(RibbonGroup));

        private readonly StackPanel panel = new StackPanel { Orientation = Orientation.Horizontal };
        private readonly TextBlock title = new TextBlock();
        private readonly Button launcher = new Button { Content = "↘", Visibility = Visibility.Collapsed, Padding = new Thickness(2, 0, 2, 0), Margin = new Thickness(4, 0, 0, 0) };

        public RibbonGroup()
        {
            StackPanel header = new StackPanel { Orientation = Orientation.Horizontal };
            header.Children.Add(title);
            header.Children.Add(launcher);
            Header = header;
            Content = panel;
            launcher.Click += (s, e) => RaiseEvent(new RoutedEventArgs(ExecuteLauncherEvent, this));
        }

        public event RoutedEventHandler ExecuteLauncher
        {
            add
            {
                AddHandler(ExecuteLauncherEvent, value);
                launcher.Visibility = Visibility.Visible;
            }
            remove { RemoveHandler(ExecuteLauncherEvent, value); }
        }

        public UIElementCollection Items
        {
            get { return panel.Children; }
        }

        public string Title
        {
            get { return (string)GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }

        /// <summary>
        /// Icon of the group when it is shown collapsed; the stand-in never collapses a group, so it is only kept.
        /// </summary>
        public System.Windows.Media.ImageSource Image { get; set; }

        protected override void AddChild(object value)
        {
            panel.Children.Add((UIElement)value);
        }
    }

    /// <summary>
    /// A child list whose additions go to an owner (used as the XAML content of RibbonBar).
    /// </summary>
    internal class ChildList : System.Collections.ObjectModel.Collection<object>
    {
        private readonly System.Action<object> add;

        public ChildList(System.Action<object> add)
        {
            this.add = add;
        }

        protected override void InsertItem(int index, object item)
        {
            add(item);
            base.InsertItem(index, item);
        }
    }
}
