// Stand-in for the maker's DP_Sound library (not served): only the members PridaTix uses.
// The audio input devices are those of the WinMM waveIn API, read through NAudio.
using NAudio.Wave;

namespace DP_Sound.Wave
{
    /// <summary>
    /// The audio capture devices of this machine, numbered 0..DeviceCount-1.
    /// </summary>
    public static class WaveIn
    {
        public static int DeviceCount
        {
            get { return WaveInEvent.DeviceCount; }
        }

        public static WaveInCapabilities GetCapabilities(int deviceIndex)
        {
            return new WaveInCapabilities(WaveInEvent.GetCapabilities(deviceIndex).ProductName);
        }
    }

    /// <summary>
    /// What is known of one capture device.
    /// </summary>
    public class WaveInCapabilities
    {
        internal WaveInCapabilities(string productName)
        {
            ProductName = productName ?? "";
        }

        public string ProductName { get; private set; }
    }
}
