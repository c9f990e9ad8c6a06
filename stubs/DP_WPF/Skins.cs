// Stand-in for the maker's DP_WPF library (not served): only the members PridaTix uses.
using System.Windows;
using System.Windows.Media;

namespace DP_WPF.Controls.Classes
{
    public enum SkinId
    {
        Blue,
        Windows7,
        BlackOffice,
        BlueBar
    }
}

namespace DP_WPF.Controls
{
    using DP_WPF.Controls.Classes;

    /// <summary>
    /// The skin of all DP controls: the ribbon and outlook bar take their background from it.
    /// </summary>
    public static class SkinManager
    {
        internal static readonly ComponentResourceKey BackgroundKey = new ComponentResourceKey(typeof(SkinManager), "Background");
        private static SkinId skinId;

        public static SkinId SkinId
        {
            get { return skinId; }
            set
            {
                skinId = value;
                Apply();
            }
        }

        /// <summary>
        /// Gives a control the skin background, putting the current skin in place first if none is.
        /// </summary>
        internal static void UseBackground(FrameworkElement element, DependencyProperty property)
        {
            if (Application.Current != null && !Application.Current.Resources.Contains(BackgroundKey)) Apply();
            element.SetResourceReference(property, BackgroundKey);
        }

        private static void Apply()
        {
            if (Application.Current == null) return;
            Color color;
            switch (skinId)
            {
                case SkinId.Windows7: color = Color.FromRgb(0xE9, 0xF0, 0xF8); break;
                case SkinId.BlackOffice: color = Color.FromRgb(0xC8, 0xC8, 0xC8); break;
                case SkinId.BlueBar: color = Color.FromRgb(0xBF, 0xD4, 0xEE); break;
                default: color = Color.FromRgb(0xDC, 0xE7, 0xF5); break;
            }
            SolidColorBrush brush = new SolidColorBrush(color);
            brush.Freeze();
            Application.Current.Resources[BackgroundKey] = brush;
        }
    }
}
