// Stand-in for the maker's DP_Capture library (DirectShow video capture; not served): only the members PridaTix uses.
// DirectShow, cameras and codecs are not reachable here, so every device list is empty and Start fails as
// on a machine without a camera.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace DP_Capture
{
    /// <summary>
    /// A capture device or compressor, known by its friendly name.
    /// </summary>
    public class Filter
    {
        public string Name { get; private set; }
    }

    public class FilterCollection
    {
        private readonly List<Filter> filters = new List<Filter>();

        public int Count
        {
            get { return filters.Count; }
        }

        public Filter this[int index]
        {
            get { return filters[index]; }
        }
    }

    /// <summary>
    /// The devices and compressors installed on this machine: none can be listed without DirectShow.
    /// </summary>
    public class Filters
    {
        public Filters()
        {
            VideoInputDevices = new FilterCollection();
            AudioInputDevices = new FilterCollection();
            VideoCompressors = new FilterCollection();
            AudioCompressors = new FilterCollection();
        }

        public FilterCollection VideoInputDevices { get; private set; }
        public FilterCollection AudioInputDevices { get; private set; }
        public FilterCollection VideoCompressors { get; private set; }
        public FilterCollection AudioCompressors { get; private set; }
    }

    public class PropertyPage
    {
        public string Name { get; protected set; }

        public virtual void Show(Control owner)
        {
        }
    }

    public class PropertyPageCollection : List<PropertyPage>
    {
    }

    /// <summary>
    /// A capture session from one video and one audio device to Filename. Without a capture graph it
    /// has no property pages, and Start throws.
    /// </summary>
    public class Capture : IDisposable
    {
        /// <summary>
        /// Raised when a started capture has been written; no capture ever starts here.
        /// </summary>
        public event EventHandler CaptureComplete
        {
            add { }
            remove { }
        }

        public Capture(Filter videoDevice, Filter audioDevice)
        {
            if (videoDevice == null && audioDevice == null)
                throw new ArgumentException("No video or audio device was given.");
        }

        public double FrameRate { get; set; }
        public Size FrameSize { get; set; }
        public string Filename { get; set; }
        public Filter VideoCompressor { get; set; }
        public Filter AudioCompressor { get; set; }
        public Control PreviewWindow { get; set; }

        public PropertyPageCollection PropertyPages
        {
            get { return null; }
        }

        public void Start()
        {
            throw new InvalidOperationException("No DirectShow capture device is available on this machine.");
        }

        public void Stop()
        {
            // Nothing was started, so there is nothing to stop and no CaptureComplete.
        }

        public void Dispose()
        {
            PreviewWindow = null;
        }
    }
}
