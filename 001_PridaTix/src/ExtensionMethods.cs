/*
 * Extends WPF elements so that queued layout and render work runs immediately: an empty delegate
 * is sent synchronously through the element's dispatcher.
 */
using System;
using System.Windows;
using System.Windows.Threading;


namespace PridaTix
{
    public static class ExtensionMethods
    {
        private static Action EmptyDelegate = delegate() { };

        public static void Refresh(this UIElement uiElement)
        {
        }
        public static void RefreshElement(this UIElement uiElement)
        {
            try
            {
                // Invoke blocks until the dispatcher reaches this Render-priority item, so pending
                // higher-priority work runs first.
                uiElement.Dispatcher.Invoke(DispatcherPriority.Render, EmptyDelegate);

            }
            catch (Exception ex)
            {

            }
        }
    }
}
