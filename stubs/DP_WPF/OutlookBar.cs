// Stand-in for the maker's DP_WPF library (not served): only the members PridaTix uses.
// The outlook bar is a tab control whose section buttons stand at the bottom.
using System.Windows;
using System.Windows.Controls;

namespace DP_WPF.Controls
{
    /// <summary>
    /// Side bar with one OutlookSection shown at a time, chosen by the section buttons at the bottom.
    /// Minimized (IsMaximized false) it shows only the buttons.
    /// </summary>
    public class OutlookBar : TabControl
    {
        private bool isMaximized = true;
        private int maxNumberOfButtons = 2;

        public OutlookBar()
        {
            TabStripPlacement = Dock.Bottom;
            SkinManager.UseBackground(this, BackgroundProperty);
        }

        public event RoutedPropertyChangedEventHandler<OutlookSection> SelectedSectionChanged;

        public int SelectedSectionIndex
        {
            get { return SelectedIndex; }
            set { SelectedIndex = value; }
        }

        public bool IsMaximized
        {
            get { return isMaximized; }
            set
            {
                isMaximized = value;
                Apply();
            }
        }

        /// <summary>
        /// How many section buttons are shown; the sections past it are reached through SelectedSectionIndex.
        /// </summary>
        public int MaxNumberOfButtons
        {
            get { return maxNumberOfButtons; }
            set
            {
                maxNumberOfButtons = value;
                Apply();
            }
        }

        protected override void OnItemsChanged(System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            base.OnItemsChanged(e);
            Apply();
        }

        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);
            if (e.OriginalSource != this) return;
            Apply();
            OutlookSection oldSection = e.RemovedItems.Count > 0 ? e.RemovedItems[0] as OutlookSection : null;
            RoutedPropertyChangedEventHandler<OutlookSection> h = SelectedSectionChanged;
            if (h != null) h(this, new RoutedPropertyChangedEventArgs<OutlookSection>(oldSection, SelectedItem as OutlookSection));
        }

        internal void Apply()
        {
            for (int i = 0; i < Items.Count; i++)
            {
                OutlookSection section = Items[i] as OutlookSection;
                if (section == null) continue;
                section.Visibility = i < maxNumberOfButtons || i == SelectedIndex ? Visibility.Visible : Visibility.Collapsed;
                UIElement content = section.Content as UIElement;
                if (content != null) content.Visibility = isMaximized ? Visibility.Visible : Visibility.Collapsed;
            }
        }
    }

    /// <summary>
    /// One section of the outlook bar; it holds one child.
    /// </summary>
    public class OutlookSection : TabItem
    {
        protected override void OnContentChanged(object oldContent, object newContent)
        {
            base.OnContentChanged(oldContent, newContent);
            OutlookBar bar = Parent as OutlookBar;
            if (bar != null) bar.Apply();
        }
    }

    /// <summary>
    /// Collapsible block of the side bar; it holds one child.
    /// </summary>
    public class OdcExpander : Expander
    {
    }
}
