using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Resources;

namespace PridaTix
{
  public class ComboBoxEx : ComboBox
  {
    public override void OnApplyTemplate()
    {

      base.OnApplyTemplate();
      // Handlers are detached before being attached, so AdjustWidth runs once per event
      // even if the template is applied again.
      this.Loaded -= new RoutedEventHandler(AdjustWidth);
      this.Loaded += new RoutedEventHandler(AdjustWidth);
      var panel = this.Parent as FrameworkElement;
      if (null != panel)
      {
        panel.SizeChanged -= AdjustWidth;
        panel.SizeChanged += AdjustWidth;
      }
    }

    /// <summary>
    /// Moves the SizeChanged subscription to the new parent so the old one stops calling
    /// AdjustWidth.
    /// </summary>
    protected override void OnVisualParentChanged(DependencyObject oldParent)
    {

      base.OnVisualParentChanged(oldParent);
      var panel = oldParent as FrameworkElement;
      if (null != panel)
        panel.SizeChanged -= AdjustWidth;
      panel = this.Parent as FrameworkElement;
      if (null != panel)
      {
        panel.SizeChanged -= AdjustWidth;
        panel.SizeChanged += AdjustWidth;
      }
    }

    private double GetParentWidth()
    {
      if (this.Parent is Grid)
      {
        Grid parentGrid = this.Parent as Grid;
        // Uses the column's width (the grid's when it has no columns); Grid.Column defaults to 0.
        int columnNumber = (int)this.GetValue(Grid.ColumnProperty);
        if (parentGrid.ColumnDefinitions.Count == 0)
          return parentGrid.ActualWidth;
        return parentGrid.ColumnDefinitions[columnNumber].ActualWidth;
      }
      var panel = this.Parent as Panel;
      if (null == panel)
        return 0;
      else
        return panel.ActualWidth;
    }
    private double GetPreferredWidth()
    {
      double maxWith = 0.0;
      foreach (object item in this.Items)
      {
        // Items that are not ComboBoxItem are measured directly; text-only Content is
        // not a UIElement and counts as width 0.
        UIElement uiElement = (item is ComboBoxItem ? ((ComboBoxItem)item).Content : item) as UIElement;
        if (null != uiElement)
        {
          uiElement.Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));
          double currentWidth = uiElement.DesiredSize.Width;
          if (currentWidth > maxWith)
          {
            maxWith = currentWidth;
          }
        }
      }
      return maxWith;
    }
    private void AdjustWidth(object sender, EventArgs e)
    {
      double parentWidth = GetParentWidth();
      double preferredWith = GetPreferredWidth();
      // MinWidth is the widest item, capped at the parent width; example: item 180, column 120
      // gives 120.
      this.MinWidth = preferredWith < parentWidth ? preferredWith : parentWidth;
    }
  }
}
