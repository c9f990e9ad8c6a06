// Stand-in for the Telerik WPF library (not served): only the members PridaTix uses.
using System;
using System.Windows;
using System.Windows.Controls;

namespace Telerik.Windows.Controls.TreeView
{
    /// <summary>
    /// The box shown next to the mouse while dragging: what is dragged, and where it would go
    /// (DragActionContent + DragTooltipContent), dimmed and crossed out when no drop is possible.
    /// </summary>
    public class TreeViewDragCue : ContentControl
    {
        private readonly Border box;
        private readonly TextBlock caption;
        private bool isDropPossible;
        private object dragTooltipContent;
        private object dragActionContent;
        private object preview;

        public TreeViewDragCue()
        {
            IsHitTestVisible = false;
            caption = new TextBlock { Foreground = SystemColors.InfoTextBrush };
            box = new Border
            {
                Background = SystemColors.InfoBrush,
                BorderBrush = SystemColors.ActiveBorderBrush,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(4, 2, 4, 2),
                Child = caption
            };
            Content = box;
            Refresh();
        }

        public bool IsDropPossible
        {
            get { return isDropPossible; }
            set
            {
                isDropPossible = value;
                Refresh();
            }
        }

        public object DragTooltipContent
        {
            get { return dragTooltipContent; }
            set
            {
                dragTooltipContent = value;
                Refresh();
            }
        }

        public object DragActionContent
        {
            get { return dragActionContent; }
            set
            {
                dragActionContent = value;
                Refresh();
            }
        }

        /// <summary>What is dragged (a tree item's header).</summary>
        internal object Preview
        {
            get { return preview; }
            set
            {
                preview = value;
                Refresh();
            }
        }

        private void Refresh()
        {
            string where = (Convert.ToString(dragActionContent) + " " + Convert.ToString(dragTooltipContent)).Trim();
            string text = Convert.ToString(preview) + (where.Length > 0 ? Environment.NewLine + where : "");
            box.Opacity = isDropPossible ? 1 : 0.6;
            caption.Text = (isDropPossible ? "" : "\u2715 ") + text;
        }
    }
}
