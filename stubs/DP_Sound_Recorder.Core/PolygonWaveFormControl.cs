// Stand-in for the maker's DP_Sound_Recorder.Core library (not served): only the members PridaTix uses.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using DP_Sound_Recorder.Audio;

namespace DP_Sound_Recorder.Core
{
    /// <summary>
    /// Scrolling wave form: each MaximumCalculated of the aggregator adds one column from the
    /// block's minimum to its maximum; the oldest columns scroll out on the left.
    /// </summary>
    public class PolygonWaveFormControl : UserControl
    {
        private const double Step = 2;
        private readonly Polygon polygon = new Polygon();
        private readonly List<Point> peaks = new List<Point>();
        private SampleAggregator sampleAggregator;

        public PolygonWaveFormControl()
        {
            polygon.Fill = Brushes.SteelBlue;
            polygon.Stroke = Brushes.SteelBlue;
            polygon.StrokeThickness = 1;
            Canvas canvas = new Canvas { ClipToBounds = true, Background = Brushes.Transparent };
            canvas.Children.Add(polygon);
            Content = canvas;
            SizeChanged += (s, e) => Redraw();
        }

        public SampleAggregator SampleAggregator
        {
            get { return sampleAggregator; }
            set
            {
                if (sampleAggregator == value) return;
                if (sampleAggregator != null) sampleAggregator.MaximumCalculated -= OnMaximumCalculated;
                sampleAggregator = value;
                if (sampleAggregator != null) sampleAggregator.MaximumCalculated += OnMaximumCalculated;
            }
        }

        public void Reset()
        {
            peaks.Clear();
            Redraw();
        }

        private void OnMaximumCalculated(object sender, MaxSampleEventArgs e)
        {
            if (!IsEnabled) return;
            peaks.Add(new Point(e.MinSample, e.MaxSample));
            int visible = Math.Max(1, (int)(ActualWidth / Step));
            if (peaks.Count > visible) peaks.RemoveRange(0, peaks.Count - visible);
            Redraw();
        }

        private void Redraw()
        {
            PointCollection points = new PointCollection();
            double middle = ActualHeight / 2;
            for (int i = 0; i < peaks.Count; i++)
                points.Add(new Point(i * Step, middle - peaks[i].Y * middle));
            for (int i = peaks.Count - 1; i >= 0; i--)
                points.Add(new Point(i * Step, middle - peaks[i].X * middle));
            polygon.Points = points;
        }
    }
}
