// Stand-in for the Telerik WPF library (not served): only the members PridaTix uses.
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Telerik.Windows.Controls
{
    /// <summary>Gauge frame; holds a RadialGauge.</summary>
    public class RadGauge : ContentControl
    {
    }

    /// <summary>Round gauge; holds a RadialScale.</summary>
    public class RadialGauge : ContentControl
    {
    }

    /// <summary>
    /// A 270-degree scale from Min to Max, drawn with its indicators: a RadialBar as a coloured arc
    /// and a Needle as a line from the centre.
    /// </summary>
    public class RadialScale : Control
    {
        private IndicatorList indicators;

        public RadialScale()
        {
            Max = 100;
            Indicators = new IndicatorList();
        }

        /// <summary>
        /// Min and Max are plain properties in this stub, so setting them neither redraws the scale
        /// nor can be bound, unlike Telerik's scale, where they are dependency properties.
        /// </summary>
        public double Min { get; set; }

        public double Max { get; set; }

        public IndicatorList Indicators
        {
            get { return indicators; }
            set
            {
                indicators = value;
                if (value != null)
                {
                    value.Owner = this;
                }
                InvalidateVisual();
            }
        }

        private Point At(Point centre, double radius, double value)
        {
            double span = Max - Min;
            double share = span <= 0 ? 0 : Math.Max(0, Math.Min(1, (value - Min) / span));
            double angle = (135 + 270 * share) * Math.PI / 180;
            return new Point(centre.X + radius * Math.Cos(angle), centre.Y + radius * Math.Sin(angle));
        }

        private Geometry Arc(Point centre, double radius, double from, double to)
        {
            StreamGeometry geometry = new StreamGeometry();
            double span = Max - Min;
            bool large = span > 0 && (to - from) / span * 270 > 180;
            using (StreamGeometryContext context = geometry.Open())
            {
                context.BeginFigure(At(centre, radius, from), false, false);
                context.ArcTo(At(centre, radius, to), new Size(radius, radius), 0, large, SweepDirection.Clockwise, true, false);
            }
            geometry.Freeze();
            return geometry;
        }

        protected override void OnRender(DrawingContext drawing)
        {
            double radius = Math.Min(ActualWidth, ActualHeight) / 2 - 6;
            if (radius <= 10)
            {
                return;
            }
            Point centre = new Point(ActualWidth / 2, ActualHeight / 2);
            double width = radius / 10;
            drawing.DrawGeometry(null, new Pen(Brushes.Gainsboro, width), Arc(centre, radius - width / 2, Min, Max));
            Pen tick = new Pen(Brushes.DimGray, 1);
            for (int i = 0; i <= 10; i++)
            {
                double value = Min + (Max - Min) * i / 10;
                drawing.DrawLine(tick, At(centre, radius - width * 1.2, value), At(centre, radius - width * (i % 5 == 0 ? 2.6 : 1.9), value));
            }
            // This stub draws each indicator as a fixed-colour arc or line and never places it in
            // the visual tree, so its template, brushes and size are ignored, unlike Telerik,
            // where each indicator is a templated element shown on the scale.
            foreach (UIElement indicator in indicators ?? new IndicatorList())
            {
                if (indicator is RadialBar && ((RadialBar)indicator).Value > Min)
                {
                    drawing.DrawGeometry(null, new Pen(Brushes.YellowGreen, width), Arc(centre, radius - width / 2, Min, ((RadialBar)indicator).Value));
                }
                else if (indicator is Needle)
                {
                    drawing.DrawLine(new Pen(Brushes.OrangeRed, 2), centre, At(centre, radius * 0.8, ((Needle)indicator).Value));
                }
            }
            drawing.DrawEllipse(Brushes.DimGray, null, centre, width * 0.6, width * 0.6);
        }
    }

    /// <summary>The indicators of a RadialScale; a change in one redraws the scale.</summary>
    public class IndicatorList : Collection<UIElement>
    {
        private RadialScale owner;

        internal RadialScale Owner
        {
            get { return owner; }
            set
            {
                owner = value;
                foreach (UIElement item in this)
                {
                    Attach(item);
                }
            }
        }

        protected override void InsertItem(int index, UIElement item)
        {
            base.InsertItem(index, item);
            Attach(item);
        }

        private void Attach(UIElement item)
        {
            RadialIndicator indicator = item as RadialIndicator;
            if (indicator != null)
            {
                indicator.Scale = owner;
            }
            if (owner != null)
            {
                owner.InvalidateVisual();
            }
        }
    }

    /// <summary>An indicator of a RadialScale; a change of Value redraws the scale it is in.</summary>
    public abstract class RadialIndicator : Control
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(double), typeof(RadialIndicator),
            new PropertyMetadata(0.0, (d, e) => ((RadialIndicator)d).Scale?.InvalidateVisual()));

        internal RadialScale Scale;

        public double Value
        {
            get { return (double)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }
    }

    /// <summary>A bar along the scale from Min up to Value.</summary>
    public class RadialBar : RadialIndicator
    {
    }

    /// <summary>A needle pointing at Value.</summary>
    public class Needle : RadialIndicator
    {
    }
}
