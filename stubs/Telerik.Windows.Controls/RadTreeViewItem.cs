// Stand-in for the Telerik WPF library (not served): only the members PridaTix uses.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Telerik.Windows.Controls
{
    /// <summary>
    /// Tree item. Its template (Themes/Generic.xaml) shows Header without HeaderStringFormat, which
    /// 001 uses as a data slot; it shows a check box when the tree has IsOptionElementsEnabled and
    /// the image named by DefaultImageSrc. A mouse press selects it even when it is not focusable.
    /// </summary>
    public class RadTreeViewItem : System.Windows.Controls.TreeViewItem
    {
        internal static readonly RoutedEvent SelectedRadEvent = Register("RadSelected", RoutingStrategy.Bubble);
        internal static readonly RoutedEvent PreviewSelectedRadEvent = Register("RadPreviewSelected", RoutingStrategy.Tunnel);
        internal static readonly RoutedEvent ExpandedRadEvent = Register("RadExpanded", RoutingStrategy.Bubble);
        internal static readonly RoutedEvent CollapsedRadEvent = Register("RadCollapsed", RoutingStrategy.Bubble);
        internal static readonly RoutedEvent CheckedRadEvent = Register("RadChecked", RoutingStrategy.Bubble);
        internal static readonly RoutedEvent UncheckedRadEvent = Register("RadUnchecked", RoutingStrategy.Bubble);

        private static readonly Dictionary<string, ImageSource> images = new Dictionary<string, ImageSource>();

        private ToggleState checkState = ToggleState.Off;
        private object defaultImageSrc;
        private FrameworkElement header;
        private CheckBox option;
        private Image icon;

        static RadTreeViewItem()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(RadTreeViewItem), new FrameworkPropertyMetadata(typeof(RadTreeViewItem)));
        }

        private static RoutedEvent Register(string name, RoutingStrategy strategy)
        {
            return EventManager.RegisterRoutedEvent(name, strategy, typeof(EventHandler<RadRoutedEventArgs>), typeof(RadTreeViewItem));
        }

        public new event EventHandler<RadRoutedEventArgs> Selected
        {
            add { AddHandler(SelectedRadEvent, value); }
            remove { RemoveHandler(SelectedRadEvent, value); }
        }

        public event EventHandler<RadRoutedEventArgs> PreviewSelected
        {
            add { AddHandler(PreviewSelectedRadEvent, value); }
            remove { RemoveHandler(PreviewSelectedRadEvent, value); }
        }

        public new event EventHandler<RadRoutedEventArgs> Expanded
        {
            add { AddHandler(ExpandedRadEvent, value); }
            remove { RemoveHandler(ExpandedRadEvent, value); }
        }

        public new event EventHandler<RadRoutedEventArgs> Collapsed
        {
            add { AddHandler(CollapsedRadEvent, value); }
            remove { RemoveHandler(CollapsedRadEvent, value); }
        }

        public event EventHandler<RadRoutedEventArgs> Checked
        {
            add { AddHandler(CheckedRadEvent, value); }
            remove { RemoveHandler(CheckedRadEvent, value); }
        }

        public event EventHandler<RadRoutedEventArgs> Unchecked
        {
            add { AddHandler(UncheckedRadEvent, value); }
            remove { RemoveHandler(UncheckedRadEvent, value); }
        }

        /// <summary>The item this one sits in; null for a root item (whose Parent is the tree).</summary>
        public RadTreeViewItem ParentItem
        {
            get { return Parent as RadTreeViewItem; }
        }

        /// <summary>Position in the parent's Items, -1 when not in a tree.</summary>
        public int Index
        {
            get
            {
                ItemsControl parent = Parent as ItemsControl;
                return parent == null ? -1 : parent.Items.IndexOf(this);
            }
        }

        /// <summary>Where a drag over this item would drop, set while a drag passes over it.</summary>
        public DropPosition DropPosition { get; internal set; }

        /// <summary>The icon: an ImageSource, an Image, a Uri or a path string ("/graphics/x.png", pack URI); kept as given.</summary>
        public object DefaultImageSrc
        {
            get { return defaultImageSrc; }
            set
            {
                defaultImageSrc = value;
                UpdateIcon();
            }
        }

        /// <summary>Check state; On raises Checked, Off raises Unchecked. With IsTriStateMode, children follow and parents sum up.</summary>
        public ToggleState CheckState
        {
            get { return checkState; }
            set { SetCheckState(value, true, true); }
        }

        /// <summary>The same state as CheckState: true = On, false = Off, null = Indeterminate.</summary>
        public bool? IsChecked
        {
            get { return checkState == ToggleState.On ? true : checkState == ToggleState.Off ? (bool?)false : null; }
            set { CheckState = value == true ? ToggleState.On : value == false ? ToggleState.Off : ToggleState.Indeterminate; }
        }

        internal RadTreeView ParentTreeView
        {
            get
            {
                DependencyObject node = Parent;
                while (node is RadTreeViewItem)
                {
                    node = ((RadTreeViewItem)node).Parent;
                }
                return node as RadTreeView;
            }
        }

        private void SetCheckState(ToggleState value, bool down, bool up)
        {
            if (value == checkState)
            {
                return;
            }
            checkState = value;
            UpdateOption();
            if (value != ToggleState.Indeterminate)
            {
                RaiseEvent(new RadRoutedEventArgs(value == ToggleState.On ? CheckedRadEvent : UncheckedRadEvent, this));
            }
            RadTreeView tree = ParentTreeView;
            if (tree == null || !tree.IsTriStateMode)
            {
                return;
            }
            if (down && value != ToggleState.Indeterminate)
            {
                foreach (object child in Items)
                {
                    RadTreeViewItem item = child as RadTreeViewItem;
                    if (item != null)
                    {
                        item.SetCheckState(value, true, false);
                    }
                }
            }
            RadTreeViewItem parent = ParentItem;
            if (up && parent != null)
            {
                int on = 0, off = 0;
                foreach (object child in parent.Items)
                {
                    RadTreeViewItem item = child as RadTreeViewItem;
                    if (item != null && item.checkState == ToggleState.On) on++;
                    else if (item != null && item.checkState == ToggleState.Off) off++;
                }
                int count = parent.Items.Count;
                parent.SetCheckState(on == count ? ToggleState.On : off == count ? ToggleState.Off : ToggleState.Indeterminate, false, true);
            }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            if (option != null)
            {
                option.Click -= OnOptionClick;
            }
            header = GetTemplateChild("PART_Header") as FrameworkElement;
            option = GetTemplateChild("PART_Option") as CheckBox;
            icon = GetTemplateChild("PART_Icon") as Image;
            if (option != null)
            {
                option.Click += OnOptionClick;
            }
            UpdateOption();
            UpdateIcon();
        }

        private void OnOptionClick(object sender, RoutedEventArgs e)
        {
            SetCheckState(checkState == ToggleState.On ? ToggleState.Off : ToggleState.On, true, true);
        }

        private void UpdateOption()
        {
            if (option != null)
            {
                RadTreeView tree = ParentTreeView;
                option.Visibility = tree != null && tree.IsOptionElementsEnabled ? Visibility.Visible : Visibility.Collapsed;
                option.IsChecked = IsChecked;
            }
        }

        private void UpdateIcon()
        {
            if (icon != null)
            {
                icon.Source = ToImage(defaultImageSrc);
                icon.Visibility = icon.Source == null ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        private static ImageSource ToImage(object src)
        {
            if (src == null || src is ImageSource)
            {
                return src as ImageSource;
            }
            if (src is Image)
            {
                return ((Image)src).Source;
            }
            string key = src.ToString();
            ImageSource image;
            if (!images.TryGetValue(key, out image))
            {
                try
                {
                    Uri uri = src as Uri ?? new Uri(key, UriKind.RelativeOrAbsolute);
                    if (!uri.IsAbsoluteUri)
                    {
                        uri = new Uri("pack://application:,,," + (key.StartsWith("/") ? "" : "/") + key);
                    }
                    image = new BitmapImage(uri);
                    image.Freeze();
                }
                catch (Exception)
                {
                    image = null;
                }
                images[key] = image;
            }
            return image;
        }

        /// <summary>Drop position for a drag at the given point: upper quarter Before, lower quarter After, else Inside.</summary>
        internal DropPosition PositionAt(DragEventArgs e)
        {
            FrameworkElement part = header ?? this;
            double y = e.GetPosition(part).Y;
            double height = part.ActualHeight;
            return y < height / 4 ? DropPosition.Before : y > height * 3 / 4 ? DropPosition.After : DropPosition.Inside;
        }

        // Only the item under the mouse reacts (the press reaches every ancestor item too), and it
        // selects itself whether or not it can take focus. The press stays unhandled, so MouseDown
        // handlers on items and on the tree still run.
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            DependencyObject node = e.OriginalSource as DependencyObject;
            while (node != null && !(node is RadTreeViewItem))
            {
                node = node is Visual ? VisualTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node);
            }
            if (e.Handled || !IsEnabled || node != this)
            {
                return;
            }
            IsSelected = true;
            if (Focusable)
            {
                Focus();
            }
            if (e.ClickCount % 2 == 0 && HasItems)
            {
                IsExpanded = !IsExpanded;
            }
        }

        protected override void OnSelected(RoutedEventArgs e)
        {
            base.OnSelected(e);
            // PreviewSelected is raised here only after the item is already selected, so setting
            // Handled on it cancels nothing, unlike Telerik, where handling PreviewSelected keeps
            // the item from being selected.
            RaiseEvent(new RadRoutedEventArgs(PreviewSelectedRadEvent, this));
            RaiseEvent(new RadRoutedEventArgs(SelectedRadEvent, this));
        }

        protected override void OnExpanded(RoutedEventArgs e)
        {
            base.OnExpanded(e);
            RaiseEvent(new RadRoutedEventArgs(ExpandedRadEvent, this));
        }

        protected override void OnCollapsed(RoutedEventArgs e)
        {
            base.OnCollapsed(e);
            RaiseEvent(new RadRoutedEventArgs(CollapsedRadEvent, this));
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new RadTreeViewItem();
        }
    }
}
