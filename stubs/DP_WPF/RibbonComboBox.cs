// Stand-in for the maker's DP_WPF library (not served): only the members PridaTix uses.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DP_WPF.Controls
{
    public class RibbonComboBox : ComboBox
    {
        /// <summary>
        /// Width of the edit and drop-down part (the whole box here, which has no label).
        /// </summary>
        public double ContentWidth
        {
            get { return Width; }
            set { Width = value; }
        }
    }

    /// <summary>
    /// A combo box item with an icon before its content.
    /// </summary>
    public class RibbonComboBoxItem : ComboBoxItem
    {
        public static readonly DependencyProperty ImageProperty = DependencyProperty.Register(
            "Image", typeof(ImageSource), typeof(RibbonComboBoxItem), new PropertyMetadata(null, OnImageChanged));

        public RibbonComboBoxItem()
        {
            ContentTemplate = RibbonLook.ItemTemplate;
        }

        public ImageSource Image
        {
            get { return (ImageSource)GetValue(ImageProperty); }
            set { SetValue(ImageProperty, value); }
        }

        private static void OnImageChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            d.SetValue(RibbonLook.ShownImageProperty, e.NewValue);
        }
    }
}
