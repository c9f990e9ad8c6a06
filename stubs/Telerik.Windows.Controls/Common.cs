// Stand-in for the Telerik WPF library (not served): only the members PridaTix uses.
using System;
using System.Windows;
using System.Windows.Controls;

namespace Telerik.Windows
{
    /// <summary>Arguments of the stand-in's own routed events (Selected, Click, drag and drop ...).</summary>
    public class RadRoutedEventArgs : RoutedEventArgs
    {
        internal RadRoutedEventArgs(RoutedEvent routedEvent, object source)
            : base(routedEvent, source)
        {
        }

        protected override void InvokeEventHandler(Delegate genericHandler, object genericTarget)
        {
            InvokeHandler<RadRoutedEventArgs>(genericHandler, genericTarget);
        }

        /// <summary>Calls an EventHandler&lt;T&gt; with these arguments; any other handler goes to RoutedEventArgs.</summary>
        protected void InvokeHandler<T>(Delegate genericHandler, object genericTarget) where T : RadRoutedEventArgs
        {
            EventHandler<T> handler = genericHandler as EventHandler<T>;
            if (handler != null)
            {
                handler(genericTarget, (T)this);
            }
            else
            {
                base.InvokeEventHandler(genericHandler, genericTarget);
            }
        }
    }
}

namespace Telerik.Windows.Controls
{
    /// <summary>Where a dragged item lands relative to the item under the mouse.</summary>
    public enum DropPosition
    {
        Before,
        After,
        Inside,
        In = Inside
    }

    /// <summary>Kind of option element a tree shows next to its items.</summary>
    public enum OptionListType
    {
        CheckList
    }

    /// <summary>Theme base; the stand-in draws every control in the plain WPF look.</summary>
    public class Theme
    {
    }

    public class Office_BlueTheme : Theme
    {
    }

    public class Office_BlackTheme : Theme
    {
    }

    public class Windows7Theme : Theme
    {
    }

    /// <summary>Theme switching. Themes are inert in the stand-in, so setting one changes nothing.</summary>
    public static class StyleManager
    {
        public static Theme ApplicationTheme { get; set; }

        public static void SetTheme(DependencyObject element, Theme theme)
        {
            // inert: the stand-in has one look
        }
    }

    public class RadSlider : Slider
    {
    }

    public class RadProgressBar : ProgressBar
    {
    }

    public delegate void RadTreeViewDragEventHandler(object sender, RadTreeViewDragEventArgs e);

    public delegate void RadTreeViewDragEndedEventHandler(object sender, RadTreeViewDragEndedEventArgs e);

    /// <summary>Raised by a tree before one of its items starts to be dragged; Handled stops the drag.</summary>
    public class RadTreeViewDragEventArgs : RadRoutedEventArgs
    {
        internal static readonly RoutedEvent Event = EventManager.RegisterRoutedEvent("RadPreviewDragStarted",
            RoutingStrategy.Direct, typeof(RadTreeViewDragEventHandler), typeof(RadTreeView));

        internal RadTreeViewDragEventArgs(object source)
            : base(Event, source)
        {
        }
    }

    /// <summary>Raised by a tree before it moves a dropped item; Handled keeps the item where it is.</summary>
    public class RadTreeViewDragEndedEventArgs : RadRoutedEventArgs
    {
        internal static readonly RoutedEvent Event = EventManager.RegisterRoutedEvent("RadPreviewDragEnded",
            RoutingStrategy.Direct, typeof(RadTreeViewDragEndedEventHandler), typeof(RadTreeView));

        internal RadTreeViewDragEndedEventArgs(object source)
            : base(Event, source)
        {
        }
    }
}
