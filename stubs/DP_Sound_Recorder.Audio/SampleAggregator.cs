// Stand-in for the maker's DP_Sound_Recorder.Audio library (not served): the peak meter fed by AudioRecorder.
using System;

namespace DP_Sound_Recorder.Audio
{
    public class MaxSampleEventArgs : EventArgs
    {
        public MaxSampleEventArgs(float minValue, float maxValue)
        {
            MinSample = minValue;
            MaxSample = maxValue;
        }

        public float MaxSample { get; private set; }
        public float MinSample { get; private set; }
    }

    /// <summary>
    /// Collects samples (-1..1) and raises MaximumCalculated with the block's extremes every
    /// NotificationCount samples (a tenth of a second of AudioRecorder's 44100 Hz).
    /// </summary>
    public class SampleAggregator
    {
        private const int NotificationCount = 4410;

        private float maxValue;
        private float minValue;
        private int count;

        public event EventHandler<MaxSampleEventArgs> MaximumCalculated;

        internal void Add(float[] samples)
        {
            foreach (float value in samples)
            {
                maxValue = Math.Max(maxValue, value);
                minValue = Math.Min(minValue, value);
                count++;
                if (count >= NotificationCount)
                {
                    EventHandler<MaxSampleEventArgs> h = MaximumCalculated;
                    if (h != null) h(this, new MaxSampleEventArgs(minValue, maxValue));
                    maxValue = minValue = 0;
                    count = 0;
                }
            }
        }
    }
}
