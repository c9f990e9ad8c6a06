// Stand-in for the Telerik WPF library (not served): only the members PridaTix uses.
using System;
using System.Windows;
using System.Windows.Controls;

namespace Telerik.Windows.Controls
{
    /// <summary>
    /// Context menu. SetContextMenu hands the menu to the element's own FrameworkElement.ContextMenu,
    /// so a right click on the element opens it.
    /// </summary>
    public class RadContextMenu : ContextMenu
    {
        public static void SetContextMenu(DependencyObject element, RadContextMenu value)
        {
            FrameworkElement target = element as FrameworkElement;
            if (target != null)
            {
                target.ContextMenu = value;
            }
        }
    }

    /// <summary>Menu item whose Click handlers take RadRoutedEventArgs; IsSeparator draws it as a line.</summary>
    public class RadMenuItem : MenuItem
    {
        private static readonly RoutedEvent ClickRadEvent = EventManager.RegisterRoutedEvent("RadClick",
            RoutingStrategy.Bubble, typeof(EventHandler<RadRoutedEventArgs>), typeof(RadMenuItem));

        private static ControlTemplate separatorTemplate;
        private bool isSeparator;

        public bool IsSeparator
        {
            get { return isSeparator; }
            set
            {
                isSeparator = value;
                if (value)
                {
                    if (separatorTemplate == null)
                    {
                        FrameworkElementFactory line = new FrameworkElementFactory(typeof(Separator));
                        line.SetValue(FrameworkElement.MarginProperty, new Thickness(2, 2, 2, 2));
                        separatorTemplate = new ControlTemplate(typeof(RadMenuItem)) { VisualTree = line };
                        separatorTemplate.Seal();
                    }
                    Template = separatorTemplate;
                    Focusable = false;
                    IsHitTestVisible = false;
                }
                else
                {
                    ClearValue(TemplateProperty);
                    ClearValue(FocusableProperty);
                    ClearValue(IsHitTestVisibleProperty);
                }
            }
        }

        public new event EventHandler<RadRoutedEventArgs> Click
        {
            add { AddHandler(ClickRadEvent, value); }
            remove { RemoveHandler(ClickRadEvent, value); }
        }

        protected override void OnClick()
        {
            base.OnClick();
            RaiseEvent(new RadRoutedEventArgs(ClickRadEvent, this));
        }
    }
}
