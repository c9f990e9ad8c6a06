// Stand-in for the maker's DP_WPF library (not served): only the members PridaTix uses.
// Ribbon buttons show their large (else small) image above their content.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;

namespace DP_WPF.Controls
{
    /// <summary>
    /// The image and content template shared by the ribbon buttons and combo box items.
    /// </summary>
    internal static class RibbonLook
    {
        public static readonly DependencyProperty ShownImageProperty = DependencyProperty.RegisterAttached(
            "ShownImage", typeof(ImageSource), typeof(RibbonLook));

        public static readonly DataTemplate ButtonTemplate = ImageAndContent(Orientation.Vertical, 32);
        public static readonly DataTemplate ItemTemplate = ImageAndContent(Orientation.Horizontal, 16);

        public static void ImageChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ImageSource large = (ImageSource)d.GetValue(RibbonButton.LargeImageProperty);
            d.SetValue(ShownImageProperty, large ?? (ImageSource)d.GetValue(RibbonButton.SmallImageProperty));
        }

        private static DataTemplate ImageAndContent(Orientation orientation, double size)
        {
            FrameworkElementFactory panel = new FrameworkElementFactory(typeof(StackPanel));
            panel.SetValue(StackPanel.OrientationProperty, orientation);
            FrameworkElementFactory image = new FrameworkElementFactory(typeof(Image));
            image.SetValue(FrameworkElement.MaxHeightProperty, size);
            image.SetValue(FrameworkElement.MaxWidthProperty, size);
            image.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            image.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            image.SetBinding(Image.SourceProperty, new Binding
            {
                Path = new PropertyPath("(0)", ShownImageProperty),
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(Control), 1)
            });
            FrameworkElementFactory content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetBinding(ContentPresenter.ContentProperty, new Binding());
            content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetValue(FrameworkElement.MarginProperty, new Thickness(2, 0, 2, 0));
            panel.AppendChild(image);
            panel.AppendChild(content);
            DataTemplate template = new DataTemplate { VisualTree = panel };
            template.Seal();
            return template;
        }
    }

    public class RibbonButton : Button
    {
        public static readonly DependencyProperty SmallImageProperty = DependencyProperty.Register(
            "SmallImage", typeof(ImageSource), typeof(RibbonButton), new PropertyMetadata(null, RibbonLook.ImageChanged));
        public static readonly DependencyProperty LargeImageProperty = DependencyProperty.Register(
            "LargeImage", typeof(ImageSource), typeof(RibbonButton), new PropertyMetadata(null, RibbonLook.ImageChanged));

        public RibbonButton()
        {
            ContentTemplate = RibbonLook.ButtonTemplate;
        }

        public ImageSource SmallImage
        {
            get { return (ImageSource)GetValue(SmallImageProperty); }
            set { SetValue(SmallImageProperty, value); }
        }

        public ImageSource LargeImage
        {
            get { return (ImageSource)GetValue(LargeImageProperty); }
            set { SetValue(LargeImageProperty, value); }
        }
    }

    public class RibbonToggleButton : ToggleButton
    {
        public static readonly DependencyProperty SmallImageProperty = RibbonButton.SmallImageProperty.AddOwner(typeof(RibbonToggleButton));
        public static readonly DependencyProperty LargeImageProperty = RibbonButton.LargeImageProperty.AddOwner(typeof(RibbonToggleButton));

        public RibbonToggleButton()
        {
            ContentTemplate = RibbonLook.ButtonTemplate;
        }

        public ImageSource SmallImage
        {
            get { return (ImageSource)GetValue(SmallImageProperty); }
            set { SetValue(SmallImageProperty, value); }
        }

        public ImageSource LargeImage
        {
            get { return (ImageSource)GetValue(LargeImageProperty); }
            set { SetValue(LargeImageProperty, value); }
        }
    }

    /// <summary>
    /// A button with a drop-down menu of RibbonMenuItems. A left press does not click it: it raises
    /// MouseDown/MouseLeftButtonDown for the caller's main action. The menu opens with the right button
    /// or when IsDropDownPressed is set; PopupOpened and PopupClosed follow the menu.
    /// </summary>
    [ContentProperty("Items")]
    public class RibbonSplitButton : RibbonButton
    {
        public static readonly RoutedEvent PopupOpenedEvent = EventManager.RegisterRoutedEvent(
            "PopupOpened", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(RibbonSplitButton));
        public static readonly RoutedEvent PopupClosedEvent = EventManager.RegisterRoutedEvent(
            "PopupClosed", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(RibbonSplitButton));

        private readonly ContextMenu menu = new ContextMenu();
        private bool isDropDownPressed;

        public RibbonSplitButton()
        {
            menu.PlacementTarget = this;
            menu.Opened += (s, e) => RaiseEvent(new RoutedEventArgs(PopupOpenedEvent, this));
            menu.Closed += (s, e) => RaiseEvent(new RoutedEventArgs(PopupClosedEvent, this));
            ContextMenu = menu;
        }

        public event RoutedEventHandler PopupOpened
        {
            add { AddHandler(PopupOpenedEvent, value); }
            remove { RemoveHandler(PopupOpenedEvent, value); }
        }

        public event RoutedEventHandler PopupClosed
        {
            add { AddHandler(PopupClosedEvent, value); }
            remove { RemoveHandler(PopupClosedEvent, value); }
        }

        public ItemCollection Items
        {
            get { return menu.Items; }
        }

        /// <summary>
        /// Setting it true opens the menu under the button; false only releases the pressed state
        /// (the menu closes when an item is chosen or the user clicks elsewhere).
        /// </summary>
        public bool IsDropDownPressed
        {
            get { return isDropDownPressed; }
            set
            {
                isDropDownPressed = value;
                if (value && !menu.IsOpen && menu.Items.Count > 0)
                {
                    menu.Placement = PlacementMode.Bottom;
                    menu.IsOpen = true;
                }
            }
        }

        protected override void AddChild(object value)
        {
            menu.Items.Add(value);
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            // Not handled here, so MouseDown and MouseLeftButtonDown reach the caller's handlers.
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
        }
    }

    public class RibbonMenuItem : MenuItem
    {
        public static readonly DependencyProperty ImageProperty = DependencyProperty.Register(
            "Image", typeof(ImageSource), typeof(RibbonMenuItem), new PropertyMetadata(null, OnImageChanged));

        /// <summary>
        /// The menu icon (16 px).
        /// </summary>
        public ImageSource Image
        {
            get { return (ImageSource)GetValue(ImageProperty); }
            set { SetValue(ImageProperty, value); }
        }

        private static void OnImageChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ImageSource source = (ImageSource)e.NewValue;
            ((RibbonMenuItem)d).Icon = source == null ? null : new Image { Source = source, Width = 16, Height = 16 };
        }
    }
}
