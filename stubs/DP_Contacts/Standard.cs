// Stand-in for the helpers that come with the contacts library (namespace Standard): only the
// members PridaTix uses.
using System;
using System.Windows;

namespace Standard
{
    public static class Utility
    {
        /// <summary>Disposes the object when it is disposable and sets the reference to null.</summary>
        public static void SafeDispose<T>(ref T disposable) where T : class
        {
            IDisposable d = disposable as IDisposable;
            disposable = null;
            if (d != null) d.Dispose();
        }
    }

    /// <summary>
    /// Window glass and theme helpers. This stand-in draws no glass frame and sets no theme
    /// attribute: the window keeps its normal frame, and each call reports false.
    /// </summary>
    public static class GlassHelper
    {
        public static bool ExtendGlassFrameComplete(Window window)
        {
            return false;
        }

        public static bool SetWindowThemeAttribute(Window window, bool allowDarkMode, bool fullDarkMode)
        {
            return false;
        }
    }
}
