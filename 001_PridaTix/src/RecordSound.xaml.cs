/*
 * Shows the audio input devices in a tree, monitors the chosen one to drive the level gauges, and
 * records to the WAV path the caller passes in, closing with DialogResult true on finish or false
 * on cancel. The constructor fills the tree and wires the recorder events, and Loaded starts
 * monitoring through SelectedIndex. recorder_MaximumCalculated updates the peaks and gauges and
 * can start recording by itself. StartRecording toggles between BeginRecording and StopRecording,
 * and recorder_Stopped then closes, cancels or goes back to monitoring. Choosing another device
 * swaps in a new recorder through CreateRecorder, which first detaches the handlers from the old
 * one.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;

namespace PridaTix
{
    public partial class RecordSound : Window
    {
        /// <summary>
        /// Replaced by CreateRecorder when the device changes and set to null when the window
        /// closes.
        /// </summary>
        private DP_Sound_Recorder.Audio.AudioRecorder recorder = new DP_Sound_Recorder.Audio.AudioRecorder();
        private bool isRecording = false;
        /// <summary>
        /// lastPeak is the largest absolute sample of the latest block; maxPeak is the highest
        /// lastPeak seen since the window opened, and no shown code resets it.
        /// </summary>
        private float lastPeak;
        private float maxPeak;
        private string waveFileName = null;
        /// <summary>
        /// True while the auto-close box is unchecked, so ShowFinish reveals btnFinish after a stop
        /// instead of closing.
        /// </summary>
        private bool Fin2Button = false;
        /// <summary>
        /// Set by btnCancel_Click during recording so that recorder_Stopped closes with false
        /// instead of finishing.
        /// </summary>
        private bool isCanceled = false;
        /// <summary>
        /// Default path, overwritten by the constructor argument.
        /// </summary>
        private string recordedFile = @"C:\voice_message.wav";
        private string FinCaption = "Готово";
        /// <summary>
        /// The checkbox and slider handlers ignore changes made before this is set. It is set
        /// before IsChecked and setLevel.Value are assigned, so those assignments do reach the
        /// handlers when they change the value.
        /// </summary>
        private bool isLoaded = false;
        /// <summary>
        /// When true, the first signal detected starts recording once; the flag is then cleared.
        /// </summary>
        public bool AutoRecord = false;
        /// <summary>
        /// Becomes false when no devices are found, the constructor throws, or NoSoundDevices runs.
        /// </summary>
        public bool canLoaded = true;
        private ObservableCollection<string> recordingDevices;
        /// <summary>
        /// Index of the device matched to App.SoundDevice, or -1 if none matched; Loaded starts
        /// monitoring on it.
        /// </summary>
        private int SoundDevice = -1;
        /// <summary>
        /// Starts at 0, so selecting device 0 in the tree does not recreate the recorder.
        /// </summary>
        private int selectedRecordingDeviceIndex = 0;
        public static readonly DependencyProperty ScaleValueProperty =
            DependencyProperty.Register("ScaleValue", typeof(double), typeof(RecordSound),
                new UIPropertyMetadata(1.0, OnScaleValueChanged, OnCoerceScaleValue));

        private static object OnCoerceScaleValue(DependencyObject o, object value)
        {
            RecordSound mainWindow = o as RecordSound;
            if (mainWindow != null)
                return mainWindow.OnCoerceScaleValue((double)value);
            else
                return value;
        }

        private static void OnScaleValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            RecordSound mainWindow = o as RecordSound;
            if (mainWindow != null)
                mainWindow.OnScaleValueChanged((double)e.OldValue, (double)e.NewValue);
        }

        /// <summary>
        /// NaN becomes 1.0, and anything below 0.1 is raised to 0.1: 0.05 gives 0.1, while 1.5
        /// stays 1.5.
        /// </summary>
        protected virtual double OnCoerceScaleValue(double value)
        {
            if (double.IsNaN(value))
                return 1.0f;

            value = Math.Max(0.1, value);
            return value;
        }

        protected virtual void OnScaleValueChanged(double oldValue, double newValue)
        {
        }

        public double ScaleValue
        {
            get
            {
                return (double)GetValue(ScaleValueProperty);
            }
            set
            {
                // At exactly 100% nothing is stored or resized, and the window keeps its designed
                // size.
                if (value == 1.0) return;
                SetValue(ScaleValueProperty, value);
                ApplicationScaleTransform.ScaleX = value;
                ApplicationScaleTransform.ScaleY = value;
                // Scales the padded original size and clamps it to the desktop: 265 × 1.5 = 397.5,
                // unless App.deskWidth is smaller.
                double newWidth = OrgWidth * value;
                double newHeight = OrgHeight * value;
                if (newWidth >= App.deskWidth) newWidth = App.deskWidth;
                if (newHeight >= App.deskHeight) newHeight = App.deskHeight;
                this.Width = newWidth;
                this.Height = newHeight;
            }
        }

        /// <summary>
        /// Defaults only; the constructor replaces them with the window size after padding.
        /// </summary>
        double OrgWidth = 250;
        double OrgHeight = 640;
        public RecordSound(string InitPath)
        {
            InitializeComponent();

            App.Inform("Подождите...", "Подготовка аудио устройства");

            try {
                // The padding is added before the size is captured, so scaling multiplies the
                // padded size.
                this.Height += 11;
                this.Width += 15;
                OrgWidth = this.Width;
                OrgHeight = this.Height;

                // App.AppScale is a percentage, for example 125 gives 1.25.
                ScaleValue = (App.AppScale / 100d);
                recordedFile = InitPath;
                this.DataContext = new ViewModels.MainWindowViewModel();
                this.recordingDevices = new ObservableCollection<string>();

                // One tree item per input device, tagged with its index as a string; SelectDevice
                // reads that tag back.
                for (int n = 0; n < DP_Sound.Wave.WaveIn.DeviceCount; n++)
                {
                    string Name = DP_Sound.Wave.WaveIn.GetCapabilities(n).ProductName;
                    recordingDevices.Add(Name);
                    Telerik.Windows.Controls.RadTreeViewItem li;
                    li = new Telerik.Windows.Controls.RadTreeViewItem();
                    li.Focusable = false;
                    li.Header = Name;
                    // With no saved device, the first one is chosen and saved. Later devices are
                    // then matched against that saved name, case-insensitively by substring.
                    if (App.SoundDevice.Length == 0) //Инициализация устройства по умолчанию
                    {
                        App.SoundDevice = Name;
                        SoundDevice = n;
                        li.IsSelected = true;
                    }
                    else if (Name.ToLower().IndexOf(App.SoundDevice.ToLower()) >= 0)
                    {
                        // A later device whose name also contains the saved text overrides this
                        // one, so the last match wins.
                        App.SoundDevice = Name;
                        SoundDevice = n;
                        li.IsSelected = true;
                    }
                    // Attached after IsSelected is set, so the initial selection does not fire
                    // SelectDevice.
                    li.Selected += new EventHandler<Telerik.Windows.RadRoutedEventArgs>(SelectDevice);
                    li.Tag = n.ToString();
                    li.DefaultImageSrc = @"/graphics/mic16.png";
                    inDevices.Items.Add(li);
                }

                // With no devices, the constructor returns before the recorder events are wired,
                // and isLoaded stays false.
                if (inDevices.Items.Count == 0) {
                    canLoaded = false;
                    App.InformHide();
                    return;
                }

                recorder.SampleAggregator.MaximumCalculated += new EventHandler<DP_Sound_Recorder.Audio.MaxSampleEventArgs>(recorder_MaximumCalculated);
                recorder.Stopped += new EventHandler(recorder_Stopped);
                isLoaded = true;

                CloseRecordSound.IsChecked = App.RecorderAutoClose;

                setLevel.Value = App.SoundLevel;

                try
                {
                    // A level of 1 or less is treated as muted and raised to 100. Mixer errors
                    // here are swallowed so they do not fail the whole constructor.
                    if (setLevel.Value <= 1) setLevel.Value = 100;
                    if (recorder.MicrophoneLevel <= 1)
                    {
                        setLevel.Value = 100;
                        recorder.MicrophoneLevel = 100;
                    }
                }
                catch { }
            }
            catch
            {
                canLoaded = false;
            }

            App.InformHide();
        }

        /// <summary>
        /// GaugeSoundReady is reset, so BeginRecording will refuse to record until the new device
        /// has delivered some signal.
        /// </summary>
        private void CreateRecorder()
        {
            ReleaseRecorder();
            recorder = new DP_Sound_Recorder.Audio.AudioRecorder();
            recorder.SampleAggregator.MaximumCalculated += new EventHandler<DP_Sound_Recorder.Audio.MaxSampleEventArgs>(recorder_MaximumCalculated);
            recorder.Stopped += new EventHandler(recorder_Stopped);
            GaugeSoundReady.Value = 0;
        }

        private void ReleaseRecorder()
        {
            // Removing a freshly created delegate works because delegate equality compares target
            // and method.
            recorder.SampleAggregator.MaximumCalculated -= new EventHandler<DP_Sound_Recorder.Audio.MaxSampleEventArgs>(recorder_MaximumCalculated);
            recorder.Stopped -= new EventHandler(recorder_Stopped);
            // Stop ends a recording and closes its file and device; a recorder that is only
            // monitoring closes its device when it is finalized.
            try { recorder.Stop(); } catch { }
        }

        /// <summary>
        /// Reads the tree's selected item rather than the sender. It acts only when the tag's index
        /// differs from the current one, replacing the recorder and then setting SelectedIndex,
        /// which starts monitoring on the new recorder.
        /// </summary>
        private void SelectDevice(object sender, Telerik.Windows.RadRoutedEventArgs e) {
            try
            {
                Telerik.Windows.Controls.RadTreeViewItem li = (Telerik.Windows.Controls.RadTreeViewItem)inDevices.SelectedItem;
                if (li != null)
                    if (li.Tag.ToString().Length > 0)
                    {

                        int newIdx = App.StrToInt(li.Tag.ToString());
                        if (newIdx != selectedRecordingDeviceIndex)
                        {
                            CreateRecorder();
                            App.SoundDevice = li.Header.ToString();
                            this.SelectedIndex = newIdx;
                        }
                    }
            }
            catch (Exception ext)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1764:   " + ext.Message);
            }
        }

        private void RibbonWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
        }

        /// <summary>
        /// Starts monitoring the matched device. If that throws, it falls back to device 0 and
        /// re-checks the level. If the fallback also throws, the window is treated as having no
        /// devices.
        /// </summary>
        private void RibbonWindow_Loaded(object sender, RoutedEventArgs e)
        {
            if (inDevices.Items.Count > 0)
            {
                try
                {
                    this.SelectedIndex = SoundDevice;
                }
                catch
                {
                    try
                    {
                        this.SelectedIndex = 0;
                        try
                        {
                            if (setLevel.Value <= 1) setLevel.Value = 100;
                            if (recorder.MicrophoneLevel <= 1)
                            {
                                setLevel.Value = 100; 
                                recorder.MicrophoneLevel = 100;
                            }
                        }
                        catch { }
                    }
                    catch
                    {
                        NoSoundDevices();
                    }
                }
            }
            else NoSoundDevices();
        }
        /// <summary>
        /// Setting DialogResult throws when the window was not shown as a dialog; that error is
        /// caught and only logged in debug mode.
        /// </summary>
        private void NoSoundDevices()
        {
            canLoaded = false;
            App.WarningInform("У Вас отсутствуют устройства для записи звука!");
            try
            {
                this.Visibility = Visibility.Collapsed;
                this.DialogResult = false;
            }
            catch (Exception ext)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1765:   " + ext.Message);
            }
        }

        private void ShowFinish()
        {
            // Fin2Button is set only by the checkbox handlers after loading, so the button follows
            // the auto-close choice.
            if (Fin2Button)
            {
                btnFinish.Visibility = Visibility.Visible;
                btnFinish.IsHitTestVisible = true;
            }
            else
            {
                btnFinish.Visibility = Visibility.Hidden;
                btnFinish.IsHitTestVisible = false;
            }
        }

        private void btnFinish_Click(object sender, RoutedEventArgs e)
        {
            Finish();
        }

        private void Finish()
        {
            try
            {
                // Closes a modal dialog with success; outside a modal dialog the assignment throws
                // and is ignored.
                this.DialogResult = true;
            }
            catch { }
        }

        public ObservableCollection<string> RecordingDevices {
            get { return this.recordingDevices; }
        }
        
        private void recorder_MaximumCalculated(object sender, DP_Sound_Recorder.Audio.MaxSampleEventArgs e)
        {
            // A block with MaxSample 0.3 and MinSample -0.45 gives lastPeak 0.45, so
            // CurrentInputLevel is 45. The needle shows 45, and GaugeSoundReady keeps the highest
            // value since the last CreateRecorder.
            this.lastPeak = Math.Max(e.MaxSample, Math.Abs(e.MinSample));
            if (this.lastPeak > this.maxPeak) this.maxPeak = this.lastPeak;
            GaugeSoundNeedle.Value = CurrentInputLevel;
            if (CurrentInputLevel > GaugeSoundReady.Value) GaugeSoundReady.Value = CurrentInputLevel;

            //Sound wave
            if (this.recorder.RecordingState == DP_Sound_Recorder.Audio.RecordingState.Recording) inSample.SampleAggregator = this.sampleAggregator;

            // maxPeak > 0.001 corresponds to an input level of 0.1. isSignalExists repeats that
            // check and adds !isRecording, and AutoRecord is cleared so the automatic start
            // happens at most once.
            if (maxPeak > 0.001 && AutoRecord && SelectedIndex >= 0)
                if (isSignalExists()) 
                {
                    AutoRecord = false;
                    if (!isRecording) StartRecording();
                }
        }

        public string RecordedTime {
            get {
                var ts = this.recorder.RecordedTime;
                // Only the Minutes component is printed, so 1 min 5.2 s shows "01:05.200" and any
                // whole hours are not shown.
                return String.Format("{0:D2}:{1:D2}.{2:D3}", ts.Minutes, ts.Seconds, ts.Milliseconds);
            }
        }

        private void BeginMonitoring(int recordingDevice)
        {
            try
            {
                // A negative index skips monitoring. Exceptions are rethrown, so Loaded can catch
                // them and fall back.
                if (recordingDevice >= 0) this.recorder.BeginMonitoring(recordingDevice);
            }
            catch { throw; }
        }

        public double MicrophoneLevel {
            get {
                return this.recorder.MicrophoneLevel;
            }
            set {
                this.recorder.MicrophoneLevel = value;
            }
        }

        public float CurrentInputLevel {
            get {
                return this.lastPeak * 100;
            }
        }

        /// <summary>
        /// Reading this also refreshes inTime. It is read from recorder_MaximumCalculated while
        /// recording, so the elapsed time updates with each peak event.
        /// </summary>
        public DP_Sound_Recorder.Audio.SampleAggregator sampleAggregator {
            get { 
                inTime.Text = this.RecordedTime;
                return this.recorder.SampleAggregator; 
            }
        }

        public int SelectedIndex {
            get {
                return selectedRecordingDeviceIndex;
            }
            set {
                // Monitoring is restarted even when the index is unchanged, and SoundDevice is
                // kept in step with it.
                if (this.selectedRecordingDeviceIndex != value) this.selectedRecordingDeviceIndex = value;
                this.BeginMonitoring(this.selectedRecordingDeviceIndex);
                SoundDevice = value;
            }
        }

        /// <summary>
        /// Raised when the recorder stops. A cancel closes the dialog with false, auto-close
        /// finishes with true, and otherwise the controls are restored and monitoring resumes.
        /// </summary>
        private void recorder_Stopped(object sender, EventArgs e)
        {
            isRecording = false;
            if (isCanceled)
            {
                try 
                { 
                    this.DialogResult = false; 
                }
                catch (Exception ext)
                {
                    if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1767:   " + ext.Message);
                }
            }
            else if (this.CloseRecordSound.IsChecked==true) Finish();
            else
            {
                btnStart.IsEnabled = true;
                inSample.IsEnabled = true;
                AgrigateBar.Visibility = Visibility.Collapsed;
                ShowFinish();
                try { this.BeginMonitoring(this.SelectedIndex); }
                catch { }
            }
        }

        /// <summary>
        /// Reads the recorded file and writes it as WAV to fileName.
        /// </summary>
        private void SaveAs(string fileName)
        {
            var saver = new DP_Sound_Recorder.Audio.AudioSaver(recordedFile);
            saver.SaveAsWav(fileName);
        }

        private void btnStart_Click(object sender, RoutedEventArgs e)
        {
            StartRecording();
        }

        public void StartRecording()
        {
            // The flag is flipped first, and each failing branch of BeginRecording sets it back to
            // false.
            this.isRecording = !this.isRecording;
            if (isRecording) BeginRecording(); else StopRecording();
        }

        private void BeginRecording()
        {
            try
            {
                if (this.SelectedIndex >= 0)
                {
                    // GaugeSoundReady above 0.001 means some input has been seen since the
                    // recorder was created; otherwise recording is refused with a message.
                    if (GaugeSoundReady.Value > 0.001)
                    {
                        // The button caption becomes FinCaption, so the same button now stops the
                        // recording.
                        btnStartCap.Text = FinCaption;
                        btnStart.IsEnabled = false;
                        this.AgrigateBar.Visibility = Visibility.Visible;
                        this.waveFileName = this.recordedFile;

                        // Monitoring is restarted on the selected device before recording begins
                        // to the file.
                        this.BeginMonitoring(this.SelectedIndex);
                        inSample.Reset();

                        inSample.IsEnabled = true;
                        this.recorder.BeginRecording(waveFileName);
                    }
                    else
                    {
                        App.InformDialogue(this.Title, "Отсутствует звуковой сигнал на входе устройства звукозаписи!");
                        isRecording = false;
                    }
                }
                else isRecording = false;
            }
            catch
            {
                inSample.IsEnabled = false;
                this.AgrigateBar.Visibility = Visibility.Collapsed;
                isRecording = false;
            }

            // btnStart is enabled on every path out of this method, including after recording
            // starts, so it can be pressed to stop.
            btnStart.IsEnabled = true;
        }

        private void StopRecording()
        {
            try
            {
                btnStartCap.Text = "Записать";
                // Disabled only if a recording is actually running; recorder_Stopped enables it
                // again.
                if (this.recorder.RecordingState == DP_Sound_Recorder.Audio.RecordingState.Recording) btnStart.IsEnabled = false;
                this.recorder.Stop();
                isRecording = false;
            }
            catch { }
        }

        private void CloseRecordSound_Checked(object sender, RoutedEventArgs e)
        {
            // Unchecking means the dialog stays open after a stop and offers btnFinish, with the
            // caption changed to match. The choice is saved to App.RecorderAutoClose.
            if (!isLoaded) return;
            Fin2Button = false;
            FinCaption = "Готово";
            App.RecorderAutoClose = true;
        }

        private void CloseRecordSound_Unchecked(object sender, RoutedEventArgs e)
        {
            if (!isLoaded) return;
            Fin2Button = true;
            FinCaption = "Остановить";
            App.RecorderAutoClose = false;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // While recording, closing waits for recorder_Stopped, which sees isCanceled;
            // otherwise the dialog closes with false at once.
            if (this.recorder.RecordingState == DP_Sound_Recorder.Audio.RecordingState.Recording)
            {
                this.isCanceled = true;
                this.recorder.Stop();
            }
            else
                try { this.DialogResult = false; }
                catch (Exception ext)
                {
                    if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1768:   " + ext.Message);
                }
        }

        private void setLevel_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!isLoaded) return;
            // Applies the slider to the recorder and stores it in App.SoundLevel as a truncated
            // integer.
            recorder.MicrophoneLevel = setLevel.Value;
            App.SoundLevel = (int)setLevel.Value;
        }

        private void RibbonWindow_Closed(object sender, EventArgs e)
        {
            // The handlers are detached and the recorder is stopped. Forcing a collection then
            // lets a recorder that was only monitoring release its device through its finalizer.
            ReleaseRecorder();
            recorder = null;
            try { GC.Collect(); GC.WaitForPendingFinalizers(); }
            catch (Exception ext)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1769:   " + ext.Message);
            }
        }

        private void help_executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Uses the type name after the first dot as the help topic, for example
            // "PridaTix.RecordSound" gives "RecordSound".
            App.ShowHelp(this.GetType().ToString().Substring(this.GetType().ToString().IndexOf(".") + 1));
        }
        private void help_Click(object sender, RoutedEventArgs e)
        {
            help_executed(sender, null);
        }

        /// <summary>
        /// True only when no recording is running, a device index is set, and some peak above 0.001
        /// has been seen.
        /// </summary>
        public bool isSignalExists()
        {
            try
            {
                if (!isRecording && SelectedIndex >= 0 && maxPeak > 0.001)
                    return true;
            }
            catch { }
            return false;
        }
    }
}
