// Stand-in for the maker's DP_Sound_Recorder.Audio library (not served): only the members PridaTix uses.
// Recording and level metering hand on to NAudio (WinMM waveIn); events reach the thread that began monitoring.
using System;
using System.Threading;
using NAudio.Mixer;
using NAudio.Wave;

namespace DP_Sound_Recorder.Audio
{
    public enum RecordingState
    {
        Stopped,
        Monitoring,
        Recording,
        RequestedStop
    }

    /// <summary>
    /// Records from one capture device to a WAV file. BeginMonitoring opens the device and feeds
    /// SampleAggregator; BeginRecording also writes the samples; Stop ends the recording and raises
    /// Stopped. A recorder that is dropped while monitoring closes its device when it is finalized.
    /// </summary>
    public class AudioRecorder
    {
        private readonly object sync = new object();
        private readonly SampleAggregator sampleAggregator = new SampleAggregator();
        private readonly WaveFormat recordingFormat = new WaveFormat(44100, 16, 1);
        private WaveInEvent waveIn;
        private int deviceNumber = -1;
        private WaveFileWriter writer;
        private UnsignedMixerControl volumeControl;
        private double microphoneLevel = 100;
        private long recordedBytes;
        private SynchronizationContext context;

        public event EventHandler Stopped;

        public AudioRecorder()
        {
            RecordingState = RecordingState.Stopped;
        }

        ~AudioRecorder()
        {
            WaveInEvent w = waveIn;
            if (w != null)
            {
                try { w.Dispose(); } catch { }
            }
        }

        public SampleAggregator SampleAggregator
        {
            get { return sampleAggregator; }
        }

        public RecordingState RecordingState { get; private set; }

        public TimeSpan RecordedTime
        {
            get { return TimeSpan.FromSeconds((double)Interlocked.Read(ref recordedBytes) / recordingFormat.AverageBytesPerSecond); }
        }

        /// <summary>
        /// Input volume of the device in percent (0..100). Without a mixer control the value is only
        /// kept and applied when the device is opened.
        /// </summary>
        public double MicrophoneLevel
        {
            get
            {
                if (volumeControl != null)
                {
                    try { return volumeControl.Percent; } catch { }
                }
                return microphoneLevel;
            }
            set
            {
                microphoneLevel = Math.Max(0, Math.Min(100, value));
                if (volumeControl != null)
                {
                    try { volumeControl.Percent = microphoneLevel; } catch { }
                }
            }
        }

        public void BeginMonitoring(int deviceIndex)
        {
            if (RecordingState == RecordingState.Recording || RecordingState == RecordingState.RequestedStop)
                throw new InvalidOperationException("The recorder is recording.");
            if (RecordingState == RecordingState.Monitoring)
            {
                if (deviceIndex == deviceNumber) return;
                CloseDevice();
            }
            context = SynchronizationContext.Current;
            WaveInEvent w = new WaveInEvent { DeviceNumber = deviceIndex, WaveFormat = recordingFormat };
            // The device thread holds the recorder only weakly, so a dropped recorder can be finalized.
            Pump pump = new Pump(this);
            w.DataAvailable += pump.DataAvailable;
            w.RecordingStopped += pump.RecordingStopped;
            waveIn = w;
            deviceNumber = deviceIndex;
            FindVolumeControl();
            w.StartRecording();
            RecordingState = RecordingState.Monitoring;
        }

        public void BeginRecording(string waveFilePath)
        {
            if (RecordingState != RecordingState.Monitoring)
                throw new InvalidOperationException("BeginMonitoring must come first.");
            lock (sync)
            {
                writer = new WaveFileWriter(waveFilePath, recordingFormat);
                Interlocked.Exchange(ref recordedBytes, 0);
            }
            RecordingState = RecordingState.Recording;
        }

        /// <summary>
        /// Ends a recording; Stopped follows once the device has stopped. Monitoring alone is not ended.
        /// </summary>
        public void Stop()
        {
            if (RecordingState == RecordingState.Recording)
            {
                RecordingState = RecordingState.RequestedStop;
                waveIn.StopRecording();
            }
        }

        private void FindVolumeControl()
        {
            volumeControl = null;
            try
            {
                MixerLine line = waveIn.GetMixerLine();
                foreach (MixerControl control in line.Controls)
                {
                    if (control.ControlType == MixerControlType.Volume)
                    {
                        volumeControl = control as UnsignedMixerControl;
                        if (volumeControl != null)
                        {
                            volumeControl.Percent = microphoneLevel;
                        }
                        break;
                    }
                }
            }
            catch
            {
                volumeControl = null;
            }
        }

        private void CloseDevice()
        {
            WaveInEvent w = waveIn;
            waveIn = null;
            deviceNumber = -1;
            volumeControl = null;
            RecordingState = RecordingState.Stopped;
            if (w != null) w.Dispose();
        }

        private void OnData(byte[] buffer, int count)
        {
            lock (sync)
            {
                if (writer != null)
                {
                    writer.Write(buffer, 0, count);
                    Interlocked.Add(ref recordedBytes, count);
                }
            }
            float[] samples = new float[count / 2];
            for (int i = 0; i < samples.Length; i++)
                samples[i] = BitConverter.ToInt16(buffer, i * 2) / 32768f;
            Post(() => sampleAggregator.Add(samples));
        }

        private void OnStopped(WaveInEvent source)
        {
            lock (sync)
            {
                if (writer != null && source == waveIn)
                {
                    writer.Dispose();
                    writer = null;
                }
            }
            Post(() =>
            {
                if (source != waveIn) return;
                bool wasRecording = RecordingState != RecordingState.Monitoring;
                CloseDevice();
                EventHandler h = Stopped;
                if (wasRecording && h != null) h(this, EventArgs.Empty);
            });
        }

        private void Post(Action action)
        {
            if (context != null) context.Post(_ => action(), null);
            else action();
        }

        private class Pump
        {
            private readonly WeakReference<AudioRecorder> owner;

            public Pump(AudioRecorder recorder)
            {
                owner = new WeakReference<AudioRecorder>(recorder);
            }

            public void DataAvailable(object sender, WaveInEventArgs e)
            {
                AudioRecorder r;
                if (owner.TryGetTarget(out r) && sender == r.waveIn) r.OnData(e.Buffer, e.BytesRecorded);
                else ((WaveInEvent)sender).StopRecording();
            }

            public void RecordingStopped(object sender, StoppedEventArgs e)
            {
                AudioRecorder r;
                if (owner.TryGetTarget(out r)) r.OnStopped((WaveInEvent)sender);
            }
        }
    }

    /// <summary>
    /// Copies a recorded WAV file.
    /// </summary>
    public class AudioSaver
    {
        private readonly string inputFile;

        public AudioSaver(string inputWavFile)
        {
            inputFile = inputWavFile;
        }

        public void SaveAsWav(string outputFile)
        {
            using (WaveFileReader reader = new WaveFileReader(inputFile))
            {
                WaveFileWriter.CreateWaveFile(outputFile, reader);
            }
        }
    }
}
