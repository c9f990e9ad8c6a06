/*
 * Previews and records a video message from a chosen camera and microphone into the file path the
 * caller passes in, using the Capture and Filters types for devices, codecs and property pages.
 * The constructor enumerates devices, opens a working camera–microphone pair through
 * WCRecorder_Init, and fills the device trees and codec lists. Only after that does it set
 * isLoaded, so that the selection handlers start reacting. Switching a device disposes the current
 * Capture, builds a new one, reapplies the codec ids and calls UpdateSelections, which syncs the
 * controls and reattaches the preview. Device and codec names are saved on App as they are
 * applied, and OpenSession looks them up again on the next opening. The start button toggles
 * recording, and OnCaptureComplete decides whether the dialog closes with true, closes with false
 * after a cancel, or stays open.
 */
using Microsoft.Win32;
using System;
using System.Linq;
using DP_Capture;
using DP_WPF.Controls;

using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Telerik.Windows.Controls;

namespace PridaTix
{
    public partial class RecordVideo : Window
    {
        /// <summary>
        /// Output path for the capture; the constructor replaces it with InitPath, and each new
        /// Capture receives it as Filename.
        /// </summary>
        string recordedFile = "C:\\video_message.avi";
        /// <summary>
        /// Caption put on the start button when recording begins; the auto-close checkbox handlers
        /// switch it between its two texts.
        /// </summary>
        string FinCaption="Готово";

        /// <summary>
        /// Setup result readable from outside: false once device init fails, an exception escapes
        /// the constructor's body, or NoVideoDevices runs.
        /// </summary>
        public bool canLoaded = true;

        /// <summary>
        /// Unscaled window size that the ScaleValue setter multiplies; the constructor overwrites
        /// both values before the scale is applied.
        /// </summary>
        double OrgWidth = 250;
        double OrgHeight = 640;

        /// <summary>
        /// isLoaded stays false until the constructor has filled the lists, so handlers ignore the
        /// changes made while building them; isCanceled tells OnCaptureComplete that the stop came
        /// from the cancel button; Fin2Button drives ShowFinish.
        /// </summary>
        bool isRecording, Fin2Button, isCanceled, isLoaded;
        /// <summary>
        /// WinForms panel hosted inside the WPF element wpfpanelvideo; Capture draws its preview
        /// into panelvideo through PreviewWindow.
        /// </summary>
        System.Windows.Forms.Integration.WindowsFormsHost panelvideohost = new System.Windows.Forms.Integration.WindowsFormsHost();
        System.Windows.Forms.Panel panelvideo = new System.Windows.Forms.Panel();

        /// <summary>
        /// Replaced on every device switch and null after WCRecorder_Dispose_Device, so code
        /// touching it must expect null.
        /// </summary>
        Capture capture;
        Filters filters;

        /// <summary>
        /// Indices into the Filters device and compressor collections, with -1 for none; the Tag of
        /// every list item holds these ids, not list positions.
        /// </summary>
        int idWCRecorder = -1, idSNDRecorder = -1;
        int idWCCompressor = -1, idSNDCompressor = -1;

        public RecordVideo(string InitPath)
        {
            InitializeComponent();

            // The message stays up while devices are enumerated and opened and is hidden on every
            // exit path of the constructor.
            App.Inform("Подождите...", "Подготовка видео устройства");

            try
            {
                // The indices of the Filters collections are the ids used by every method below.
                filters = new Filters();

                this.Height += 11;
                this.Width += 15;

                // Read after the 15 by 11 enlargement and before ScaleValue is set, so scaling
                // multiplies the unscaled size.
                OrgWidth = this.Width;
                OrgHeight = this.Height;

                // AppScale is a percentage: 125 gives 1.25, while 100 gives 1, which the setter
                // ignores, so the window keeps its XAML size.
                ScaleValue = (double)App.AppScale / 100;
                recordedFile = InitPath;

                panelvideohost.Child = panelvideo;
                
                wpfpanelvideo.Children.Add(panelvideohost);
                
                // Runs while isLoaded is false, so its UpdateButtonsVisivility call sets the
                // buttons but attaches no preview. The lists below mark the ids it leaves as
                // selected, and on failure the constructor exits early.
                if (!WCRecorder_Init())
                {
                    canLoaded = false;
                    App.InformHide();
                    return;
                }
    
                // Tree items follow filter order, so tree position i equals device id i, which
                // UpdateSelections relies on. The Selected handler is attached after IsSelected is
                // set, so the initial selection does not run it.
                for (int i = 0; i < filters.VideoInputDevices.Count; i++)
                {
                    string filterName = filters.VideoInputDevices[i].Name;

                    RadTreeViewItem item = new RadTreeViewItem();
                    item.Focusable = false;
                    item.Header = filterName;
                    if (i == idWCRecorder)
                        item.IsSelected = true;
                    item.Selected += WC_SelectDevice;
                    item.Tag = i.ToString();
                    item.DefaultImageSrc = "/graphics/videodevice16.png";
                    inVideoDevices.Items.Add(item);
                }

                for (int i = 0; i < filters.AudioInputDevices.Count; i++)
                {
                    string filterName = filters.AudioInputDevices[i].Name;

                    RadTreeViewItem item = new RadTreeViewItem();
                    item.Focusable = false;
                    item.Header = filterName;
                    if (i == idSNDRecorder)
                        item.IsSelected = true;
                    item.Selected += SND_SelectDevice;
                    item.Tag = i.ToString();
                    item.DefaultImageSrc = "/graphics/mic16.png";
                    inAudioDevices.Items.Add(item);
                }

                // Video codecs whose names contain ffdshow, divx or xvid, in any case, are left
                // out of the list. Tag keeps the filter index, so list positions and ids differ
                // once an entry is skipped.
                for (int i = 0; i < filters.VideoCompressors.Count; i++)
                {
                    string filterName = filters.VideoCompressors[i].Name;
                    if (filterName.ToLower().IndexOf("ffdshow") < 0 &&
                        filterName.ToLower().IndexOf("divx") < 0 &&
                        filterName.ToLower().IndexOf("xvid") < 0)
                    {
                        var item = new RibbonComboBoxItem();
                        item.Content = filterName;
                        item.Tag = i.ToString();
                        BitmapImage gif = new BitmapImage(new Uri("/graphics/wav16.gif", UriKind.Relative));
                        item.Image = gif;
                        wccompressor.Items.Add(item);
                    }
                }
                // Applied only when the remembered compressor is in the list. isLoaded is still
                // false, so the SelectionChanged handler ignores this change.
                int wcPos = ListPosOfTag(wccompressor.Items, idWCCompressor);
                if (wcPos >= 0)
                    wccompressor.SelectedIndex = wcPos;

                // Only audio codecs whose names contain "microsoft adpcm" are listed, again tagged
                // with their filter index.
                for (int i = 0; i < filters.AudioCompressors.Count; i++)
                {
                    string filterName = filters.AudioCompressors[i].Name;
                    if (filterName.ToLower().IndexOf("microsoft adpcm") >= 0)
                    {
                        var item = new RibbonComboBoxItem();
                        item.Content = filterName;
                        item.Tag = i.ToString();
                        BitmapImage gif = new BitmapImage(new Uri("/graphics/wav16.gif", UriKind.Relative));
                        item.Image = gif;
                        sndcompressor.Items.Add(item);
                    }
                }
                int sndPos = ListPosOfTag(sndcompressor.Items, idSNDCompressor);
                if (sndPos >= 0)
                    sndcompressor.SelectedIndex = sndPos;

                // Handlers react from here on. The IsChecked assignment below runs the Checked or
                // Unchecked handler only if it changes the checkbox state.
                isLoaded = true;

                CloseRecordVideo.IsChecked = App.RecorderAutoClose;

                // Selects the tree items and codec entries matching the ids from WCRecorder_Init
                // and, now that isLoaded is true, attaches the preview.
                UpdateSelections();

            }
            catch
            {
                // Any exception while building leaves canLoaded false; the InformHide after the
                // catch still runs.
                canLoaded = false;
            }
            App.InformHide();
        }

        #region ScaleValue DependencyProperty
        /// <summary>
        /// Default is 1.0, and every value passes through OnCoerceScaleValue before it is stored.
        /// </summary>
        public static readonly DependencyProperty ScaleValueProperty = DependencyProperty.Register("ScaleValue", typeof(double), typeof(RecordVideo), new UIPropertyMetadata(1.0, new PropertyChangedCallback(OnScaleValueChanged), new CoerceValueCallback(OnCoerceScaleValue)));

        /// <summary>
        /// Routes coercion to the instance method; for an object of another type the value passes
        /// through unchanged.
        /// </summary>
        private static object OnCoerceScaleValue(DependencyObject o, object value)
        {
            RecordVideo zt = o as RecordVideo;
            if (zt != null)
                return zt.OnCoerceScaleValue((double)value);
            else return value;
        }

        private static void OnScaleValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            RecordVideo zt = o as RecordVideo;
            if (zt != null)
                zt.OnScaleValueChanged((double)e.OldValue, (double)e.NewValue);
        }

        /// <summary>
        /// NaN becomes 1 and anything below 0.1 becomes 0.1: 0.05 is stored as 0.1, while 1.5 stays
        /// 1.5.
        /// </summary>
        protected virtual double OnCoerceScaleValue(double value)
        {
            if (double.IsNaN(value))
                return 1.0f;

            value = Math.Max(0.1, value);
            return value;
        }

        /// <summary>
        /// Does nothing on change. The transform and window size are updated only in the CLR
        /// setter, so a value set through SetValue or a binding does not resize the window.
        /// </summary>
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
                // A scale of exactly 1 returns at once, leaving the stored value, the transform
                // and the window size as they are.
                if (value == 1)
                    return;
                SetValue(ScaleValueProperty, value);
                // The transform receives the value as passed, before coercion, while the stored
                // property holds the coerced value.
                ApplicationScaleTransform.ScaleX = value;
                ApplicationScaleTransform.ScaleY = value;

                // Example: OrgWidth 400 at scale 1.5 gives 600, and if App.deskWidth is 500 the
                // window becomes 500 wide; each axis is clamped to the desktop separately.
                double nWidth = OrgWidth*value;
                double nHeight = OrgHeight*value;

                if (nWidth >= App.deskWidth)
                    nWidth = App.deskWidth;
                if (nHeight >= App.deskHeight)
                    nHeight = App.deskHeight;

                this.Width = nWidth;
                this.Height = nHeight;
                
            }
        }
        #endregion

        /// <summary>
        /// Switches the camera when another tree item is selected. It closes the current Capture,
        /// opens a new one with the chosen camera and the current microphone, and on success stores
        /// the id and reapplies the codecs to the new Capture. On failure it reopens the previous
        /// camera after a message, and if that throws it ends in NoVideoDevices.
        /// </summary>
        void WC_SelectDevice(object sender, Telerik.Windows.RadRoutedEventArgs e)
        {
            if (!isLoaded)
                return;

            try
            {
                // Tag holds the filter index as text, as set in the constructor.
                RadTreeViewItem item = (RadTreeViewItem)inVideoDevices.SelectedItem;
                if (item != null)
                {
                    if (item.Tag.ToString().Length > 0)
                    {
                        int id = App.StrToInt(item.Tag.ToString());
                        // Selecting the item that already matches idWCRecorder, as
                        // UpdateSelections does, returns here without reopening the device.
                        if (id != idWCRecorder)
                        {
                            WCRecorder_Dispose_Device();
                            try
                            {
                                // A false return is turned into an exception, so every failure
                                // takes the recovery path in the catch below.
                                if (!WCRecorder_Init_Device(id, idSNDRecorder))
                                    throw new InvalidOperationException();
                                idWCRecorder = id;
                                idWCCompressor = WC_Set_Compressor(idWCCompressor);
                                idSNDCompressor = SND_Set_Compressor(idSNDCompressor);
                                UpdateSelections();
                                return;
                            }
                            catch
                            {
                                try
                                {
                                    try
                                    {
                                        WCRecorder_Dispose_Device();
                                    }
                                    catch (Exception error)
                                    {
                                        if (App.DebugMode)
                                            App.DebugMsg("СОБЫТИЕ №1770:   " + error.Message);
                                    }

                                    App.InformDialogue(this.Title, "Выбранное видео устройство не поддерживается!");
                                    // Only an exception from these lines reaches NoVideoDevices; a
                                    // false return from this reopen continues on to
                                    // UpdateSelections.
                                    WCRecorder_Init_Device(idWCRecorder, idSNDRecorder);
                                    idWCCompressor = WC_Set_Compressor(idWCCompressor);
                                    idSNDCompressor = SND_Set_Compressor(idSNDCompressor);
                                    UpdateSelections();
                                    return;
                                }
                                catch
                                {
                                    NoVideoDevices();
                                    return;
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
                App.WarningInform("Нет доступа к подключенному устройству видеозаписи!");
            }
        }

        /// <summary>
        /// Same flow as WC_SelectDevice for the microphone. The camera id stays as it is, the audio
        /// id changes only after the new pair opens, and on failure the previous pair is reopened.
        /// </summary>
        void SND_SelectDevice(object sender, Telerik.Windows.RadRoutedEventArgs e)
        {
            if (!isLoaded)
                return;

            try
            {
                RadTreeViewItem item = (RadTreeViewItem)inAudioDevices.SelectedItem;
                if (item != null)
                {
                    if (item.Tag.ToString().Length > 0)
                    {
                        int id = App.StrToInt(item.Tag.ToString());
                        if (id != idSNDRecorder)
                        {
                            // The device is closed before the new pair is tried, so after a
                            // failure no Capture is open until the fallback reopens one.
                            WCRecorder_Dispose_Device();
                            try
                            {
                                if (!WCRecorder_Init_Device(idWCRecorder, id))
                                    throw new InvalidOperationException();
                                idSNDRecorder = id;
                                idWCCompressor = WC_Set_Compressor(idWCCompressor);
                                idSNDCompressor = SND_Set_Compressor(idSNDCompressor);
                                UpdateSelections();
                                return;
                            }
                            catch
                            {
                                try
                                {
                                    try
                                    {
                                        WCRecorder_Dispose_Device();
                                    }
                                    catch (Exception error)
                                    {
                                        if (App.DebugMode)
                                            App.DebugMsg("СОБЫТИЕ №1771:   " + error.Message);
                                    }
                                    App.InformDialogue(this.Title, "Выбранное аудио устройство не поддерживается!");
                                    WCRecorder_Init_Device(idWCRecorder, idSNDRecorder);
                                    idWCCompressor = WC_Set_Compressor(idWCCompressor);
                                    idSNDCompressor = SND_Set_Compressor(idSNDCompressor);
                                    UpdateSelections();
                                    return;
                                }
                                catch
                                {
                                    NoVideoDevices();
                                    return;
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
                App.WarningInform("Нет доступа к подключенному устройству звукозаписи!");
            }
        }

        /// <summary>
        /// Releases the capture device before the window goes away; RibbonWindow_Closed later
        /// disposes the preview panel.
        /// </summary>
        private void RibbonWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            WCRecorder_Dispose_Device();
        }

        /// <summary>
        /// Attaches the preview once the window has loaded. If the constructor left capture null,
        /// the resulting exception is swallowed by the outer catch.
        /// </summary>
        private void RibbonWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                capture.PreviewWindow = panelvideo;
                try
                {
                    wpfpanelvideo.Visibility = Visibility.Visible;
                }
                catch (Exception error)
                {
                    if (App.DebugMode)
                        App.DebugMsg("СОБЫТИЕ №1772:   " + error.Message);
                }
            }
            catch 
            {
 
            }
        }

        /// <summary>
        /// Marks setup as failed, warns the user, hides the window and closes it with false.
        /// Setting DialogResult throws unless the window was opened with ShowDialog, and that
        /// exception is only logged.
        /// </summary>
        void NoVideoDevices()
        {
            canLoaded = false;
            App.WarningInform("Проверьте подключение устройств ауидо/видео записи!");
            try
            {
                this.Visibility = Visibility.Collapsed;
                this.DialogResult = false;
            }
            catch (Exception error)
            {
                if (App.DebugMode)
                    App.DebugMsg("СОБЫТИЕ №1773:   " + error.Message);
            }
        }

        /// <summary>
        /// Fin2Button is true after the auto-close box is unchecked; the finish button then appears
        /// when a recording completes.
        /// </summary>
        void ShowFinish()
        {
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

        /// <summary>
        /// When checked, a completed recording closes the dialog through Finish, and the choice is
        /// saved on App for the next opening.
        /// </summary>
        private void CloseRecordVideo_Checked(object sender, RoutedEventArgs e)
        {
            if (!isLoaded)
                return;

            Fin2Button = false;
            FinCaption = "Готово";
            App.RecorderAutoClose = true;
        }

        /// <summary>
        /// When unchecked, the dialog stays open after recording, and the start button shows
        /// "Остановить" while recording.
        /// </summary>
        private void CloseRecordVideo_Unchecked(object sender, RoutedEventArgs e)
        {
            if (!isLoaded)
                return;

            Fin2Button = true;
            FinCaption = "Остановить";
            App.RecorderAutoClose = false;
        }

        /// <summary>
        /// While recording, stopping is not immediate: isCanceled makes OnCaptureComplete close the
        /// dialog with false when the capture ends. Otherwise the dialog closes with false at once.
        /// </summary>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            if (isRecording)
            {
                isCanceled = true;
                capture.Stop();
            }
            else
            {
                try
                {
                    this.DialogResult = false;
                }
                catch (Exception error)
                {
                    if (App.DebugMode)
                        App.DebugMsg("СОБЫТИЕ №1774:   " + error.Message);
                }
            }
        }

        #region ВИДЕОЗАХВАТ
        /// <summary>
        /// Закрывает раннее открытое устройство видеозаписи
        /// </summary>
        public void WCRecorder_Dispose_Device()
        {
            try
            {
                if (capture != null)
                {
                    // Detaches the preview before disposing, then nulls the field, so a second
                    // call only collapses the panel again.
                    capture.PreviewWindow = null;
                    capture.Dispose();
                    capture = null;
                }
            }
            catch (Exception error)
            {
                if (App.DebugMode)
                    App.DebugMsg("СОБЫТИЕ №1775:   " + error.Message);
            }
            try
            {
                // The panel stays collapsed until UpdateButtonsVisivility or RibbonWindow_Loaded
                // attaches the preview again.
                wpfpanelvideo.Visibility = Visibility.Collapsed;
            }
            catch (Exception error)
            {
                if (App.DebugMode)
                    App.DebugMsg("СОБЫТИЕ №1776:   " + error.Message);
            }
        }

        /// <summary>
        /// Инициализирует устройство видеозаписи
        /// </summary>
        private bool WCRecorder_Init_Device(int wc_device, int snd_device)
        {
            // Closes any previous Capture first, so callers can use this method directly to switch
            // devices.
            WCRecorder_Dispose_Device();

            try
            {
                // Both arguments index the filter collections. An index they reject, such as -1,
                // throws and ends with a false return.
                capture = new Capture(
                    filters.VideoInputDevices[wc_device],
                    filters.AudioInputDevices[snd_device]
                );
                // Sets 15 frames per second; the frame size is applied later by
                // WCRecorder_Init_FrameSize through UpdateButtonsVisivility.
                capture.FrameRate = 15;
                // Each new Capture gets this handler, so OnCaptureComplete follows whichever
                // device is currently open.
                capture.CaptureComplete += new EventHandler(OnCaptureComplete);
                capture.Filename = recordedFile;

                // These names are what OpenSession searches for on the next opening.
                App.VideoDevice = filters.VideoInputDevices[wc_device].Name;
                App.SoundDevice = filters.AudioInputDevices[snd_device].Name;
                return true;
            }
            catch (Exception error)
            {
                if (App.DebugMode)
                    App.DebugMsg("СОБЫТИЕ №1777:   " + error.Message);
            }

            try
            {
                // On failure the preview area stays hidden.
                wpfpanelvideo.Visibility = Visibility.Collapsed;
            }
            catch (Exception error)
            {
                if (App.DebugMode)
                    App.DebugMsg("СОБЫТИЕ №1778:   " + error.Message);
            }
            return false;
        }

        /// <summary>
        /// Устанавливает первое поддерживаемое разрешение видео для данного устройства
        /// </summary>
        private bool WCRecorder_Init_FrameSize()
        {
            try
            {
                // Tries 320x240, then 640x480, then 1024x768, and keeps the first size the device
                // accepts. If none is accepted, including when capture is null, idWCRecorder is
                // reset to -1, and BeginRecording then ends in NoVideoDevices.
                capture.FrameSize = new System.Drawing.Size(320, 240);
            }
            catch
            {
                try 
                {
                    capture.FrameSize = new System.Drawing.Size(640, 480);
                }
                catch
                {
                    try
                    {
                        capture.FrameSize = new System.Drawing.Size(1024, 768);
                    }
                    catch
                    {
                        idWCRecorder = -1;
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Инициализирует видео компрессор
        /// </summary>
        private bool WCRecorder_Init_VideoCompressor(int id_compressor)
        {
            try
            {
                // Only the upper bound is checked, and callers pass ids of 0 or more. The codec
                // name is saved on App for OpenSession.
                if (id_compressor <= filters.VideoCompressors.Count - 1)
                {
                    capture.VideoCompressor = filters.VideoCompressors[id_compressor];
                    App.VideoCodec = filters.VideoCompressors[id_compressor].Name;
                    return true;
                }
            }
            catch (Exception error)
            {
                if (App.DebugMode)
                    App.DebugMsg("СОБЫТИЕ №1779:   " + error.Message);
            }

            return false;
        }

        /// <summary>
        /// Инициализирует аудио компрессор
        /// </summary>
        private bool WCRecorder_Init_AudioCompressor(int id_compressor)
        {
            try
            {
                // Same check as the video version; the audio codec name is saved on
                // App.SoundCodec.
                if (id_compressor <= filters.AudioCompressors.Count - 1)
                {
                    capture.AudioCompressor = filters.AudioCompressors[id_compressor];
                    App.SoundCodec = filters.AudioCompressors[id_compressor].Name;
                    return true;
                }
            }
            catch (Exception error)
            {
                if (App.DebugMode)
                    App.DebugMsg("СОБЫТИЕ №1780:   " + error.Message);
            }

            return false;
        }

        /// <summary>
        /// Инициализирует работу устройства видеозахвата
        /// </summary>
        public bool WCRecorder_Init()
        {
            // Opens the first working camera–microphone pair and applies the codecs. At least one
            // device of each kind must exist; otherwise the result is false.
            bool haveDevice = false;

            try
            {
                try
                {
                    haveDevice = filters.VideoInputDevices.Count > 0 && filters.AudioInputDevices.Count > 0;
                    if (haveDevice)
                    {
                        // Loads ids from the names saved on App. A matched id narrows the loop
                        // below to that single index.
                        OpenSession();

                        int iSND_Start = 0, 
                            iSND_Stop = filters.AudioInputDevices.Count-1;

                        if (idSNDRecorder >= 0)
                        {
                            iSND_Start = idSNDRecorder;
                            iSND_Stop = idSNDRecorder;
                        }

                        // Audio is the outer loop and video the inner one, so every camera is
                        // tried with one microphone before the next microphone. Example: with two
                        // cameras, one microphone and nothing saved, (0,0) fails and (1,0) opens,
                        // giving idWCRecorder 1 and idSNDRecorder 0.
                        for (int iSND = iSND_Start; iSND <= iSND_Stop; iSND++)
                        {
                            int iVideo_Start = 0, 
                                iVideo_Stop = filters.VideoInputDevices.Count-1;
                            if (idWCRecorder >= 0)
                            {
                                iVideo_Start = idWCRecorder;
                                iVideo_Stop = idWCRecorder;
                            }

                            for (int iVideo = iVideo_Start; iVideo <= iVideo_Stop; iVideo++)
                            {
                                haveDevice = WCRecorder_Init_Device(iVideo, iSND);
                                if (haveDevice)
                                {
                                    idWCRecorder = iVideo;
                                    idSNDRecorder = iSND;
                                    break;
                                }
                            }
                            if (haveDevice)
                                break;
                        }
                    }
                }
                catch 
                {
                    haveDevice = false;
                }

                if (haveDevice)
                {
                    // Passing the ids from OpenSession tries the saved codecs first; the setters
                    // fall back to their name searches.
                    idWCCompressor = WC_Set_Compressor(idWCCompressor);
                    idSNDCompressor = SND_Set_Compressor(idSNDCompressor);
                }
                else
                {
                    // When no pair opened, both ids become -1, which BeginRecording and
                    // UpdateSelections treat as no device.
                    idWCRecorder = -1;
                    idSNDRecorder = -1;
                }

                // Runs whether or not a device opened; with capture null it returns after the
                // frame-size attempt.
                UpdateButtonsVisivility();
            }
            catch
            {
                App.WarningInform("Невозможно инициализировать подключенное устройсво видеозаписи!");
            }

            return haveDevice;
        }

        /// <summary>
        /// Устанавливает видео компрессор
        /// </summary>
        private int WC_Set_Compressor(int _idWCCompressor)
        {
            try
            {
                // Returns the id of the codec applied to capture, or -1. A given id of 0 or more
                // is tried first; otherwise names are searched case-insensitively for divx, xvid,
                // mjpeg, intel and then dv video, and the first filter that applies wins. Example:
                // given 3 failing, with 1 "XviD" and 4 "DivX", the divx pass returns 4. With no
                // codecs, or none that applies, no compressor is set and the result is -1.
                if (filters.VideoCompressors.Count > 0)
                {
                    if ((_idWCCompressor >= 0) && !WCRecorder_Init_VideoCompressor(_idWCCompressor))
                        _idWCCompressor = -1;

                    if (_idWCCompressor < 0)
                    {
                        for (int i = 0; i < filters.VideoCompressors.Count; i++)
                        {
                            if (filters.VideoCompressors[i].Name.ToLower().IndexOf("divx") >= 0)
                                if (WCRecorder_Init_VideoCompressor(i))
                                {
                                    _idWCCompressor = i;
                                    break;
                                }
                        }
                    }
                    if (_idWCCompressor < 0)
                    {
                        for (int i = 0; i < filters.VideoCompressors.Count; i++)
                        {
                            if (filters.VideoCompressors[i].Name.ToLower().IndexOf("xvid") >= 0)
                                if (WCRecorder_Init_VideoCompressor(i))
                                {
                                    _idWCCompressor = i;
                                    break;
                                }
                        }
                    }
                    if (_idWCCompressor < 0)
                    {
                        for (int i = 0; i < filters.VideoCompressors.Count; i++)
                        {
                            if (filters.VideoCompressors[i].Name.ToLower().IndexOf("mjpeg") >= 0)
                                if (WCRecorder_Init_VideoCompressor(i))
                                {
                                    _idWCCompressor = i;
                                    break;
                                }
                        }
                    }
                    if (_idWCCompressor < 0)
                    {
                        for (int i = 0; i < filters.VideoCompressors.Count; i++)
                        {
                            if (filters.VideoCompressors[i].Name.ToLower().IndexOf("intel") >= 0)
                                if (WCRecorder_Init_VideoCompressor(i))
                                {
                                    _idWCCompressor = i;
                                    break;
                                }
                        }
                    }
                    if (_idWCCompressor < 0)
                    {
                        for (int i = 0; i < filters.VideoCompressors.Count; i++)
                        {
                            if (filters.VideoCompressors[i].Name.ToLower().IndexOf("dv video") >= 0)
                                if (WCRecorder_Init_VideoCompressor(i))
                                {
                                    _idWCCompressor = i;
                                    break;
                                }
                        }
                    }
                    return _idWCCompressor;
                }
            }
            catch
            {
            }
            return -1;
        }

        /// <summary>
        /// Устанавливает аудио компрессор
        /// </summary>
        private int SND_Set_Compressor(int _idSNDCompressor)
        {
            try
            {
                // Same pattern with a single fallback: the first codec whose name contains
                // "adpcm".
                if (filters.AudioCompressors.Count > 0)
                {
                    if ((_idSNDCompressor >= 0) && !WCRecorder_Init_AudioCompressor(_idSNDCompressor))
                        _idSNDCompressor = -1;

                    if (_idSNDCompressor < 0)
                    {
                        for (int i = 0; i < filters.AudioCompressors.Count; i++)
                        {
                            if (filters.AudioCompressors[i].Name.ToLower().IndexOf("adpcm") >= 0)
                                if (WCRecorder_Init_AudioCompressor(i))
                                {
                                    _idSNDCompressor = i;
                                    break;
                                }
                        }
                    }
                    return _idSNDCompressor;
                }
            }
            catch 
            {
            }
            return -1;
        }

        /// <summary>
        /// Обновление значений в зависимости от ситуации (на случай поломок)
        /// </summary>
        void UpdateSelections()
        {
            // Does nothing until the constructor has set isLoaded.
            if (!isLoaded)
                return;

            try
            {
                if (inVideoDevices.Items.Count < 0)
                {
                    NoVideoDevices(); return;
                }
                // A camera id outside the tree falls back to position 0, and idWCRecorder takes
                // that value without the device being reopened. Selecting that item runs
                // WC_SelectDevice, which sees the same id and returns.
                int i = idWCRecorder;
                if (idWCRecorder < 0 || idWCRecorder >= inVideoDevices.Items.Count)
                    i = 0;
                idWCRecorder = i;

                var ii = (RadTreeViewItem)inVideoDevices.Items.GetItemAt(i);
                if (!ii.IsSelected)
                    ii.IsSelected = true;
            }
            catch (Exception error)
            {
                if (App.DebugMode)
                    App.DebugMsg("СОБЫТИЕ №1781:   " + error.Message);
            }
            try
            {
                if (inAudioDevices.Items.Count < 0)
                {
                    NoVideoDevices();
                    return;
                }
                // Same clamping and selection for the microphone tree and idSNDRecorder.
                int i = idSNDRecorder;
                if (idSNDRecorder < 0 || idSNDRecorder >= inAudioDevices.Items.Count)
                    i = 0;
                idSNDRecorder = i;

                var ii = (RadTreeViewItem)inAudioDevices.Items.GetItemAt(i);
                if (!ii.IsSelected)
                    ii.IsSelected = true;
            }
            catch (Exception error)
            {
                if (App.DebugMode)
                    App.DebugMsg("СОБЫТИЕ №1782:   " + error.Message);
            }

            try
            {
                if (wccompressor.Items.Count < 0)
                {
                    NoVideoDevices();
                    return;
                }
                // Finds the list position whose Tag equals the codec id. A codec the list leaves
                // out, or -1, keeps the current selection. Setting SelectedIndex runs
                // wccompressor_SelectionChanged, which sees the same id and stops.
                int i = ListPosOfTag(wccompressor.Items, idWCCompressor);

                if (i >= 0)
                    if (wccompressor.SelectedIndex != i)
                        wccompressor.SelectedIndex = i;
            }
            catch (Exception error)
            {
                if (App.DebugMode)
                    App.DebugMsg("СОБЫТИЕ №1783:   " + error.Message);
            }

            try
            {
                if (sndcompressor.Items.Count < 0)
                {
                    NoVideoDevices();
                    return;
                }
                // Same lookup for the audio codec list.
                int i = ListPosOfTag(sndcompressor.Items, idSNDCompressor);

                if (i >= 0)
                    if (sndcompressor.SelectedIndex != i)
                        sndcompressor.SelectedIndex = i;
            }
            catch (Exception error)
            {
                if (App.DebugMode)
                    App.DebugMsg("СОБЫТИЕ №1784:   " + error.Message);
            }

            // Refreshes the buttons and reattaches the preview after every sync.
            UpdateButtonsVisivility();
        }

        /// <summary>
        /// Обновляет кнопки в зависимости от настроек выбранного устройства видеозаписи и выводит панель на экран
        /// </summary>
        private void UpdateButtonsVisivility()
        {
            try
            {
                // The frame size is set on every refresh, so each new Capture receives it here.
                WCRecorder_Init_FrameSize();
            }
            catch (Exception error)
            {
                if (App.DebugMode)
                    App.DebugMsg("СОБЫТИЕ №1785:   " + error.Message);
            }

            try
            {
                // With no open device, the buttons keep their last state and no preview is
                // attached.
                if ((capture == null) || (capture.PropertyPages == null))
                    return;

                bool fVC = false, 
                     fAC = false;

                // Page names are lowercased. A page containing "video compressor" shows btnVC and
                // one containing "audio capture" shows btnAC; a button with no matching page is
                // collapsed.
                for (int i = 0; i <= capture.PropertyPages.Count-1; i++)
                {
                    string dlgName = capture.PropertyPages[i].Name.ToLower();
                    if (dlgName.IndexOf("video compressor") >= 0)
                        fVC = true;
                    if (dlgName.IndexOf("audio capture") >= 0)
                        fAC = true;
                }

                if (fVC)
                {
                    if (btnVC.Visibility != Visibility.Visible)
                        btnVC.Visibility = Visibility.Visible;
                }
                else
                    if (btnVC.Visibility != Visibility.Collapsed)
                        btnVC.Visibility = Visibility.Collapsed;
                
                if (fAC)
                {
                    if (btnAC.Visibility != Visibility.Visible)
                        btnAC.Visibility = Visibility.Visible;
                }
                else
                    if (btnAC.Visibility != Visibility.Collapsed)
                        btnAC.Visibility = Visibility.Collapsed;

                // Reattaches the preview after WCRecorder_Dispose_Device cleared it, but only once
                // isLoaded is set.
                if ((isLoaded)&&(capture.PreviewWindow != panelvideo))
                {
                    capture.PreviewWindow = panelvideo;
                    try
                    {
                        wpfpanelvideo.Visibility = Visibility.Visible;
                    }
                    catch (Exception error)
                    {
                        if (App.DebugMode)
                            App.DebugMsg("СОБЫТИЕ №1786:   " + error.Message);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Вызывает диалоговое окно настройки/свойств устройства видеозаписи
        /// </summary>
        private void AdjustDialogue(string dlgName)
        {
            // Shows the first property page whose lowercased name contains dlgName, owned by the
            // preview panel. If no page matches, nothing is shown.
            if (dlgName.Length == 0)
                return;

            dlgName = dlgName.ToLower();

            for (int i = 0; i <= capture.PropertyPages.Count - 1; i++)
            {
                string s = capture.PropertyPages[i].Name.ToLower();
                if (s.IndexOf(dlgName) >= 0)
                {
                    capture.PropertyPages[i].Show(panelvideo);
                    break;
                }
            }
        }

        private void btnVC_Click(object sender, RoutedEventArgs e)
        {
            // Uses the same text that UpdateButtonsVisivility tests before showing btnVC.
            AdjustDialogue("video compressor");
        }

        private void btnAC_Click(object sender, RoutedEventArgs e)
        {
            AdjustDialogue("audio capture");
        }

        /// <summary>
        /// Maps a filter index stored in Tag to a list position. Example: codecs [A, DivX, B] give
        /// list entries A (tag 0) and B (tag 2), so tag 2 is at position 1 and tag 1 gives -1.
        /// Entries that are not RibbonComboBoxItem are skipped.
        /// </summary>
        private int ListPosOfTag(System.Collections.IList items, int tag)
        {
            for (int k = 0; k < items.Count; k++)
            {
                var item = items[k] as RibbonComboBoxItem;
                if (item != null && App.StrToInt(item.Tag.ToString()) == tag)
                    return k;
            }
            return -1;
        }

        private void wccompressor_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!isLoaded)
                return;

            // The position is turned into a filter index through Tag. No selection gives -1, which
            // sends WC_Set_Compressor to its name search.
            int id = wccompressor.SelectedIndex >= 0 ? App.StrToInt(((RibbonComboBoxItem)wccompressor.Items[wccompressor.SelectedIndex]).Tag.ToString()) : -1;
            try
            {
                // Equal ids, as after UpdateSelections sets the position, stop here so the codec
                // is not reapplied.
                if (id != idWCCompressor)
                {
                    try
                    {
                        // If the selected codec cannot be applied, the result is whatever the
                        // fallback search finds, or -1.
                        idWCCompressor = WC_Set_Compressor(id);
                        UpdateSelections();
                    }
                    catch
                    {
                        try
                        {
                            // On an exception, the previous codec id is reapplied; if that also
                            // throws, the dialog gives up.
                            idWCCompressor = WC_Set_Compressor(idWCCompressor);
                            UpdateSelections();
                            return;
                        }
                        catch
                        {
                            NoVideoDevices();
                            return;
                        }
                    }
                }
            }
            catch
            {
            }
        }

        private void sndcompressor_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!isLoaded)
                return;

            // Same flow as the video list, using SND_Set_Compressor and idSNDCompressor.
            int id = sndcompressor.SelectedIndex >= 0 ? App.StrToInt(((RibbonComboBoxItem)sndcompressor.Items[sndcompressor.SelectedIndex]).Tag.ToString()) : -1;
            try
            {
                if (id != idSNDCompressor)
                {
                    try
                    {
                        idSNDCompressor = SND_Set_Compressor(id);
                        UpdateSelections();
                    }
                    catch
                    {
                        try
                        {
                            idSNDCompressor = SND_Set_Compressor(idSNDCompressor);
                            UpdateSelections();
                            return;
                        }
                        catch
                        {
                            NoVideoDevices();
                            return;
                        }
                    }
                }
            }
            catch
            {
            }
        }

        #endregion

        private void btnFinish_Click(object sender, RoutedEventArgs e)
        {
            Finish();
        }

        /// <summary>
        /// Closes the dialog with true. Setting DialogResult throws unless the window was opened
        /// with ShowDialog, and that is only logged.
        /// </summary>
        private void Finish()
        {
            try
            {
                this.DialogResult = true;
            }
            catch (Exception error)
            {
                if (App.DebugMode)
                    App.DebugMsg("СОБЫТИЕ №1788:   " + error.Message);
            }
        }

        private void btnStart_Click(object sender, RoutedEventArgs e)
        {
            // One button both starts and stops: the flag is flipped before the branch is chosen.
            isRecording = !isRecording;
   
            if (isRecording)
                BeginRecording();
            else
                StopRecording();
        }

        private void BeginRecording()
        {
            try
            {
                bool fRecord = false;
                try
                {
                    // Without a microphone id recording does not start, and StopRecording resets
                    // the flag that btnStart_Click flipped.
                    if (idSNDRecorder < 0)
                    {
                        App.InformDialogue("Выберите источник записи звука!");
                        StopRecording();
                        return;
                    }

                    if ((idSNDRecorder >= 0) && (idWCRecorder >= 0))
                    {
                        // The button shows FinCaption during the recording and is disabled while
                        // Start runs. It is enabled again at the end of this method, so a second
                        // click stops the recording.
                        btnStartCap.Text = FinCaption;
                        btnStart.IsEnabled = false;
                        RecordBar.Visibility = Visibility.Visible;

                        try
                        {
                            // If Start throws, the user is pointed to the codec settings and the
                            // controls return to idle.
                            capture.Start();
                        }
                        catch 
                        {
                            App.InformDialogue("Проверьте настройки кодеков в параметрах записи!");
                            StopRecording();
                            return;
                        }
     
                        fRecord = true;
                    }
                }
                catch
                {
                    fRecord = false;
                }
                // fRecord stays false when idWCRecorder is -1 or an unexpected exception occurred;
                // that ends in NoVideoDevices, which closes the dialog.
                if (!fRecord)
                {
                    NoVideoDevices();
                    StopRecording();
                    return;
                }
            }
            catch
            {
                RecordBar.Visibility = Visibility.Collapsed;
                isRecording = false;
                StopRecording();
            }
            // Reached only after a successful start or the outer catch. The early returns above
            // rely on StopRecording to re-enable the button.
            btnStart.IsEnabled = true;
        }

        private void StopRecording()
        {
            try
            {
                // The controls are reset before capture.Stop, so they return to idle even if Stop
                // throws or capture is null. The end of the recording is handled by
                // OnCaptureComplete, which Capture raises.
                RecordBar.Visibility = Visibility.Collapsed;
                isRecording = false;
                btnStartCap.Text = "Записать";
                btnStart.IsEnabled = true;
                capture.Stop();
                isRecording = false;
            }
            catch
            {
            }
        }

        private void OnCaptureComplete( object sender, EventArgs e )
		{
			// Raised through the handler attached in WCRecorder_Init_Device. A cancel takes
			// priority over auto-close, so a cancelled recording closes with false even when the
			// box is checked.
			isRecording = false;
            if (isCanceled)
            {
                try
                {
                    this.DialogResult = false;
                }
                catch (Exception error)
                {
                    if (App.DebugMode)
                        App.DebugMsg("СОБЫТИЕ №1789:   " + error.Message);
                }
                return;
            }
            // Reads the checkbox directly, not Fin2Button.
            if (CloseRecordVideo.IsChecked == true)
            {
                Finish();
            }
            else
            {
                // Leaves the dialog open for another take; ShowFinish shows btnFinish when
                // auto-close is off.
                btnStart.IsEnabled = true;
                RecordBar.Visibility = Visibility.Collapsed;
                ShowFinish();
            }
		}

        /// <summary>
        /// Turns the names saved on App into ids by case-insensitive substring search: a filter
        /// matches when its name contains the saved name, so "usb camera" matches "USB Camera HD".
        /// The first match wins, and without a match the id keeps its current value. A null saved
        /// name throws on Length and is only logged.
        /// </summary>
        private void OpenSession()
        {
            #region Выбор сохранённого аудио устройства
            try
            {
                if (App.SoundDevice.Length > 0)
                    if (filters.AudioInputDevices.Count > 0)
                        for (int i = 0; i < filters.AudioInputDevices.Count; i++)
                            if (filters.AudioInputDevices[i].Name.ToLower().IndexOf(App.SoundDevice.ToLower()) >= 0)
                            {
                                idSNDRecorder = i;
                                break;
                            }
            }
            catch (Exception error)
            {
                if (App.DebugMode)
                    App.DebugMsg("СОБЫТИЕ №1790:   " + error.Message);
            }
            #endregion

            #region Выбор сохранённого аудио компрессора
            try
            {
                if (App.SoundCodec.Length > 0)
                    if (filters.AudioCompressors.Count > 0)
                        for (int i = 0; i < filters.AudioCompressors.Count; i++)
                            if (filters.AudioCompressors[i].Name.ToLower().IndexOf(App.SoundCodec.ToLower()) >= 0)
                            {
                                idSNDCompressor = i;
                                break;
                            }
            }
            catch (Exception error)
            {
                if (App.DebugMode)
                    App.DebugMsg("СОБЫТИЕ №1791:   " + error.Message);
            }
            #endregion

            #region Выбор сохранённого видео устройства
            try
            {
                if (App.VideoDevice.Length > 0)
                    if (filters.VideoInputDevices.Count > 0)
                        for (int i = 0; i < filters.VideoInputDevices.Count; i++)
                            if (filters.VideoInputDevices[i].Name.ToLower().IndexOf(App.VideoDevice.ToLower()) >= 0)
                            {
                                idWCRecorder = i;
                                break;
                            }
            }
            catch (Exception error)
            {
                if (App.DebugMode)
                    App.DebugMsg("СОБЫТИЕ №1792:   " + error.Message);
            }
            #endregion

            #region Выбор сохранённого видео компрессора
            try
            {
                if (App.VideoCodec.Length > 0)
                    if (filters.VideoCompressors.Count > 0)
                        for (int i = 0; i < filters.VideoCompressors.Count; i++)
                            if (filters.VideoCompressors[i].Name.ToLower().IndexOf(App.VideoCodec.ToLower()) >= 0)
                            {
                                idWCCompressor = i;
                                break;
                            }
            }
            catch (Exception error)
            {
                if (App.DebugMode)
                    App.DebugMsg("СОБЫТИЕ №1793:   " + error.Message);
            }
            #endregion
        }

        /// <summary>
        /// Disposes the WinForms preview panel, then forces a garbage collection and waits for
        /// pending finalizers, so released capture objects are finalized before the handler
        /// returns.
        /// </summary>
        private void RibbonWindow_Closed(object sender, EventArgs e)
        {
            #region DISPOSE
            #region Закрытие панели видео
            try
            {
                panelvideo.Dispose();
            }
            catch (Exception error)
            {
                if (App.DebugMode)
                    App.DebugMsg("СОБЫТИЕ №1794:   " + error.Message);
            }

            #endregion


            #region Удаление неосвобожденных указателей на объекты
            try
            {
                System.GC.Collect();
                System.GC.WaitForPendingFinalizers();
            }
            catch (Exception error)
            {
                if (App.DebugMode)
                    App.DebugMsg("СОБЫТИЕ №1795:   " + error.Message);
            }
            #endregion
            #endregion
        }

        #region HELP SYSTEM
        private void help_executed(object sender, ExecutedRoutedEventArgs e)
        {
            // The type name is "PridaTix.RecordVideo", so the text after the first dot,
            // "RecordVideo", becomes the help topic.
            App.ShowHelp(this.GetType().ToString().Substring(this.GetType().ToString().IndexOf(".") + 1));
        }
        private void help_Click(object sender, RoutedEventArgs e)
        {
            // help_executed does not read its event arguments, so null is passed.
            help_executed(sender, null);
        }
        #endregion
    }
}
