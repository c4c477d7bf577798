/*
 * Turns captured output or microphone audio into beat decisions for haptic output and keeps its
 * settings in the shared AudioToHapticConfig store. Capture opens a WASAPI stream and builds a
 * chain in SetupSampleSource that feeds every sample frame into two spectrum providers. The chain
 * is drained each time the capture raises DataAvailable. A 20 ms timer calls GenerateFeedback,
 * which asks both feedback generators for a beat, decides whether audio is present and refreshes
 * the system volume. Stop tears this down, Refresh restarts it, and IsSupport reports for each
 * body position whether output should play.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Timers;
using AudioTest;
using AudioTest.Utils;
using Bhaptics.AudioToHaptic;
using Bhaptics.Tact;
using TorviLor.Audio.Utils;
using TorviLor.Properties;
using TorviLor.Utils;
using TorviLor.Windows;
using TorviLor.WebSocket;
using CSCore;
using CSCore.CoreAudioAPI;
using CSCore.DSP;
using CSCore.SoundIn;
using CSCore.Streams;
using PropertyChangedEventArgs = System.ComponentModel.PropertyChangedEventArgs;
#pragma warning disable 1591

namespace TorviLor.Audio
{
    public class AudioToHapticPlayer : NotifyPropertyChangedBase, IDisposable
    {
        private readonly log4net.ILog Logger = log4net.LogManager.GetLogger(typeof(AudioToHapticPlayer));
        
        /// <summary>
        /// End of the processing chain: reading it pulls samples through the notification stream
        /// and so into the spectrum providers. SetupSampleSource replaces it on each Capture.
        /// </summary>
        private IWaveSource _source;
        /// <summary>
        /// Only the left generator's result drives IsAudioOn, and only its Changed event is
        /// forwarded to the StudioReceiver.
        /// </summary>
        private FeedbackGeneratorSpectrum _leftFeedbackGeneratorSpectrum;
        private FeedbackGeneratorSpectrum _rightFeedbackGeneratorSpectrum;
        /// <summary>
        /// Null until Capture creates it and again after Stop; GenerateFeedback reads its Device
        /// for the volume check.
        /// </summary>
        private WasapiCapture _soundIn;
        
        /// <summary>
        /// Keys under which each setting is saved in AudioToHapticConfig; the constructor reads
        /// them back with defaults.
        /// </summary>
        string VOLUME_KEY ="VOLUME_KEY";
        string SELECTED_CONFIG_INDEX ="SELECTED_CONFIG_INDEX";
        string IS_CLIPPING_KEY ="IS_CLIPPING_KEY";
        string IS_TACTOSY_ON = "IS_TACTOSY_ON";
        string IS_TACTOT_ON = "IS_TACTOT_ON";
        string IS_ENABLE = "IS_ENABLE";
        string CAPTURING_MODE_INDEX = "CAPTURING_MODE_INDEX";
        string IS_SOUND_COUPLING = "IS_SOUND_COUPLING";

        /// <summary>
        /// True while a timer tick is running GenerateFeedback; Stop spins on it before disposing
        /// the generators.
        /// </summary>
        private bool isRunning = false;
        
        private bool _isEnable;
        /// <summary>
        /// Whether recent ticks heard a beat; GenerateFeedback updates it once per 13-tick window
        /// and sets it false while disabled.
        /// </summary>
        public bool IsAudioOn { get; set; }

        /// <summary>
        /// Raised when enabling or a device group changes, and when detected audio changes; in that
        /// last case it is invoked on the UI thread.
        /// </summary>
        public event Action OnEnableChange;

        private float _volume = 0.3f;
        /// <summary>
        /// Endpoint volume of the capture device, from 0 to 1, read at most once a second while
        /// coupling is on; 1 while coupling is off.
        /// </summary>
        public float SystemVolume { get; set; } = 1;
        
        public bool isClipping = false;

        private bool _isTactotOn;
        private bool _isTactosyOn;
        private bool _isSoundCouplingWithSystemSound;
        private int _capturingModeIndex;
        private int _configIndex;
        
        /// <summary>
        /// A System.Timers.Timer raises Elapsed on a thread-pool thread, so GenerateFeedback runs
        /// off the UI thread. Capture starts it.
        /// </summary>
        private System.Timers.Timer timer = new System.Timers.Timer(20);

        public string CaptureDevice { get; private set; }

        /// <summary>
        /// The configuration entry currently selected by ConfigIndex.
        /// </summary>
        public ConfMap Configs { get; private set; }

        /// <summary>
        /// This setter and those below store the value, write it to AudioToHapticConfig and raise
        /// PropertyChanged.
        /// </summary>
        public bool IsSoundCouplingWithSystemSound
        {
            get => _isSoundCouplingWithSystemSound;
            set
            {
                _isSoundCouplingWithSystemSound = value;
                AppCtx.Get<AudioToHapticConfig>().SetBoolean(IS_SOUND_COUPLING, _isSoundCouplingWithSystemSound);
                OnPropertyChanged("IsSoundCouplingWithSystemSound");
            }
        }

        public int CapturingModeIndex
        {
            get => _capturingModeIndex;
            set
            {
                _capturingModeIndex = value;
                AppCtx.Get<AudioToHapticConfig>().SetInt(CAPTURING_MODE_INDEX, _capturingModeIndex);
                OnPropertyChanged("CapturingModeIndex");
            }
        }

        public int ConfigIndex
        {
            get => _configIndex;
            set
            {
                // Only the upper bound is clamped: with 3 configs, 5 becomes 2.
                _configIndex = Math.Min(value, AppCtx.Get<ConfigList>().List.Count - 1);
                Configs = AppCtx.Get<ConfigList>().List[_configIndex];
                AppCtx.Get<AudioToHapticConfig>().SetInt(SELECTED_CONFIG_INDEX,  _configIndex);
                OnPropertyChanged("ConfigIndex");

                // Every assignment, including the one in the constructor, sends the chosen config
                // to the StudioReceiver.
                AppCtx.Get<StudioReceiver>().SendAudioToHapticConfig(Configs.Config);
            }
        }

        public bool IsEnable 
        {
            get => _isEnable;
            set
            {
                _isEnable = value;
                AppCtx.Get<AudioToHapticConfig>().SetBoolean(IS_ENABLE,  _isEnable);

                try
                {
                    if (_isEnable)
                        Capture();
                    else
                        Stop();
                }
                catch (Exception ex)
                {
                    Logger.Error("IsEnable() " + ex.Message);
                }
                // Listeners are notified even when starting or stopping capture failed and was
                // logged.
                OnEnableChange?.Invoke();
                OnPropertyChanged("IsEnable");
            }
        }

        public float Volume
        {
            get => _volume;
            set
            {

                _volume = value;
                AppCtx.Get<AudioToHapticConfig>().SetFloat(VOLUME_KEY, _volume);

                OnPropertyChanged("Volume");
            }
        }

        public bool IsTactotOn
        {
            get => _isTactotOn;
            set
            {
                _isTactotOn = value;
                AppCtx.Get<AudioToHapticConfig>().SetBoolean(IS_TACTOT_ON, _isTactotOn);
                // Toggling a device group changes what IsSupport returns, so listeners are told.
                OnEnableChange?.Invoke();
                OnPropertyChanged("IsTactotOn");
            }
        }

        public bool IsTactosyOn
        {
            get => _isTactosyOn;
            set
            {
                _isTactosyOn = value;
                AppCtx.Get<AudioToHapticConfig>().SetBoolean(IS_TACTOSY_ON, _isTactosyOn);
                OnEnableChange?.Invoke();
                OnPropertyChanged("IsTactosyOn");
            }
        }

        /// <summary>
        /// Millisecond timestamp of the last system volume read.
        /// </summary>
        private long _lastCheckTime = 0;

        /// <summary>
        /// Both the enable switch and detected audio must be on. Vest positions also need
        /// IsTactotOn and forearm positions need IsTactosyOn. Any other position is never
        /// supported.
        /// </summary>
        public bool IsSupport(PositionType position)
        {
            if (!IsEnable)
            {
                return false;
            }
            switch (position)
            {
                case PositionType.Vest:
                case PositionType.VestFront:
                case PositionType.VestBack:
                    return IsAudioOn && IsTactotOn;
                case PositionType.ForearmL:
                case PositionType.ForearmR:
                    return IsAudioOn && IsTactosyOn;
                default:
                    return false;
            }
        }

        public AudioToHapticPlayer()
        {
            var audioConfig = AppCtx.Get<AudioToHapticConfig>();
            var configList = AppCtx.Get<ConfigList>();

            // Assigning _isEnable through its field skips the IsEnable setter, which would start
            // or stop capture; the saved state is acted on below.
            _volume = audioConfig.GetFloat(VOLUME_KEY, 0.3f);
            _isTactosyOn = audioConfig.GetBoolean( IS_TACTOSY_ON, true);
            _isTactotOn = audioConfig.GetBoolean(IS_TACTOT_ON, true);
            _isEnable = audioConfig.GetBoolean(IS_ENABLE, false);
            isClipping = audioConfig.GetBoolean(IS_CLIPPING_KEY, false);
            // These three go through their setters, so the loaded values are written back to the
            // config. ConfigIndex also sends its config to the StudioReceiver.
            ConfigIndex = audioConfig.GetInt(SELECTED_CONFIG_INDEX, 0);
            CapturingModeIndex = audioConfig.GetInt(CAPTURING_MODE_INDEX, (int)CaptureMode.All);
            IsSoundCouplingWithSystemSound = audioConfig.GetBoolean(IS_SOUND_COUPLING, true);

            Configs = configList.List[ConfigIndex];

            if (IsEnable)
            {
                Capture();
            }

            
            timer.Elapsed += (sender, args) =>
            {
                // Skips a tick while the previous GenerateFeedback is still running, so calls do
                // not pile up, and a tick that arrives after Stop (Stop waits for a running one).
                if (System.Threading.Interlocked.Exchange(ref isRunning, true))
                {
                    return;
                }

                if (timer.Enabled)
                {
                    GenerateFeedback();
                }
                isRunning = false;
            };
        }

        /// <summary>
        /// Picks the capture type from the watcher's selected device: loopback of the default
        /// output when nothing is selected, loopback of a render device, or direct shared-mode
        /// capture of an input device.
        /// </summary>
        void Capture()
        {
            try
            {
                var deviceWatcher = AppCtx.Get<AudioDeviceWatcher>();

                if (deviceWatcher.SelectedDevice == null)
                {
                    _soundIn = new WasapiLoopbackCapture();
                }
                else
                {
                    if (deviceWatcher.SelectedDevice.DataFlow == DataFlow.Render)
                    {
                        _soundIn = new WasapiLoopbackCapture();
                        _soundIn.Device = deviceWatcher.SelectedDevice;
                    }
                    else if (deviceWatcher.SelectedDevice.DataFlow == DataFlow.Capture)
                    {
                        _soundIn = new WasapiCapture(true, AudioClientShareMode.Shared, 0);
                        _soundIn.Device = deviceWatcher.SelectedDevice;
                    }
                }
            
                _soundIn.Initialize();
                // With nothing selected, the watcher adopts the device the loopback opened, which
                // also saves its ID.
                if (deviceWatcher.SelectedDevice == null)
                {
                    deviceWatcher.SelectedDevice = _soundIn.Device;
                }
                CaptureDevice = _soundIn.Device.FriendlyName;
                OnPropertyChanged("Capture");

                // With FillWithZeros off, Read returns only buffered bytes and returns 0 when
                // empty, which lets the drain loop in the DataAvailable handler end.
                var soundInSource = new SoundInSource(_soundIn) {FillWithZeros = false};
                var sampleSource = soundInSource.ToSampleSource();
            
                SetupSampleSource(sampleSource);

                _soundIn.Start();
                
                timer.Start();

                // The drain buffer holds a twentieth of a second. For a 48000 Hz two-channel
                // source at the 8 bits set in SetupSampleSource, that is 96000 / 20 = 4800 bytes.
                byte[] buffer = new byte[_source.WaveFormat.BytesPerSecond / 20];
                _soundIn.DataAvailable += (s, capData) =>
                {
                    // Reads until nothing is buffered. The bytes are discarded; the reads push
                    // samples through SingleBlockRead into the providers.
                    while (_source.Read(buffer, 0, buffer.Length) > 0)
                        ;
                };
            }
            catch (Exception e)
            {
                Logger.Error("Error on capturing " + e.Message, e);
                try
                {
                    // Names the device for the message, or gives No Device if the capture or its
                    // device was never created.
                    string deviceId = _soundIn != null ? _soundIn.Device != null ? _soundIn.Device.FriendlyName : "No Device" : "No Device";
                    
                    string message = string.Format(Resources.NotificationAudioCapturingFailed, deviceId);
                    
                    WindowMain.Main?.Notify(message, MessageType.Error);
                    OnPropertyChanged("Capture");

                }
                catch (Exception ex)
                {
                    Logger.Error("Error on handling " + ex.Message);
                }   
            }
        }

        /// <summary>
        /// Builds two providers with the same format and a 4096-point FFT, each paired with a
        /// generator that uses averaging, a log frequency axis and square-root scaling. The
        /// generators differ only in IsLeft and in which one forwards Changed.
        /// </summary>
        private void SetupSampleSource(ISampleSource aSampleSource)
        {
            var leftSpectrumProvider = new BasicSpectrumProvider(
                aSampleSource.WaveFormat.Channels,
                aSampleSource.WaveFormat.SampleRate,
                FftSize.Fft4096);

            var rightSpectrumProvider = new BasicSpectrumProvider(
                aSampleSource.WaveFormat.Channels,
                aSampleSource.WaveFormat.SampleRate,
                FftSize.Fft4096);
            
            _rightFeedbackGeneratorSpectrum = new FeedbackGeneratorSpectrum(FftSize.Fft4096)
            {
                SpectrumProvider = rightSpectrumProvider,
                UseAverage = true,
                IsXLogScale = true,
                ScalingStrategy = ScalingStrategy.Sqrt,
                IsLeft = false
            };

            _leftFeedbackGeneratorSpectrum = new FeedbackGeneratorSpectrum(FftSize.Fft4096)
                {
                    SpectrumProvider = leftSpectrumProvider,
                    UseAverage = true,
                    IsXLogScale = true,
                    ScalingStrategy = ScalingStrategy.Sqrt,
                    IsLeft = true
                };
            _leftFeedbackGeneratorSpectrum.Changed += status =>
            {
                AppCtx.Get<StudioReceiver>()?.SendStatus(status);
            };

            var notificationSource = new SingleBlockNotificationStream(aSampleSource);
            notificationSource.SingleBlockRead += (sender, args) =>
            {
                // The mode is read for each frame, so a changed CapturingModeIndex takes effect on
                // the next sample without a restart.
                var mode = CapturingModeIndex;

                switch (mode)
                {
                    // Each channel goes to its own provider, boosted by 1.5.
                    case (int)CaptureMode.L:
                    {
                        float left = args.Left * 1.5f;
                        float Right = args.Right * 1.5f;
                        leftSpectrumProvider.Add(left, 0);
                        rightSpectrumProvider.Add(Right, 0);
                    }
                        break;
                    // Both providers get the same pair, left and negated right, boosted by 1.6;
                    // for example L 0.5 and R 0.25 give 0.8 and -0.4.
                    case (int)CaptureMode.LPlusR:
                    {
                        float left = args.Left * 1.6f;
                        float Right = args.Right * 1.6f;
                        leftSpectrumProvider.Add(left, -Right);
                        rightSpectrumProvider.Add(left, -Right);
                    }
                        break;
                    // All, and any other index, feed a mono mix to both providers; for example L
                    // 0.5 and R 0.3 give 0.8 × 0.7 = 0.56.
                    default:
                    {
                        float center = (args.Left + args.Right) * 0.7f;
                        leftSpectrumProvider.Add(center, 0);
                        rightSpectrumProvider.Add(center, 0);
                    }
                        break;
                }
            };
            // Eight-bit wave output; Capture sizes its drain buffer from this format.
            _source = notificationSource.ToWaveSource(8);
        }

        /// <summary>
        /// Count the left generator's ticks with and without a beat in the current window.
        /// </summary>
        private int countOn = 0;
        private int countOff = 0;

        void GenerateFeedback()
        {
            try
            {
                if (_isEnable)
                {
                    var leftResult = _leftFeedbackGeneratorSpectrum.CheckBeat();
                    var rightResult = _rightFeedbackGeneratorSpectrum.CheckBeat();

                    if (leftResult)
                    {
                        countOn++;
                    }
                    else
                    {
                        countOff++;
                    }

                    // A window closes after 13 ticks, about 260 ms at 20 ms each. One beat in it
                    // is enough: 1 on and 12 off gives true.
                    if (countOn + countOff > 12)
                    {
                        bool isOn = countOn > 0;

                        countOff = 0;
                        countOn = 0;
                        
                        // Only a change is published, and OnEnableChange is invoked on the UI
                        // thread because this runs on a timer thread.
                        if(isOn != IsAudioOn)
                        {
                            IsAudioOn = isOn;

                            Utilities.RunOnUiThread(() => { OnEnableChange?.Invoke(); });
                        }

                    }

                    if (IsSoundCouplingWithSystemSound)
                    {
                        var current = CommonUtils.GetCurrentMillis();
                        // The volume is read at most once per 1000 ms; between reads the last
                        // value stays.
                        if (current - _lastCheckTime > 1000)
                        {
                            SystemVolume = AudioUtils.GetVolume(_soundIn.Device);
                            _lastCheckTime = current;
                        }
                    }
                    else
                    {
                        SystemVolume = 1;
                    }
                }
                else
                {
                    // While disabled, audio is reported off.
                    IsAudioOn = false;
                }
            }
            catch (Exception e)
            {
                Logger.Error("GenerateFeedback " + e.Message, e);
            }
        }

        void Stop()
        {
            try
            {
                // The timer stops first and a running tick is waited for, so no tick uses generators
                // that are being disposed.
                timer.Stop();
                System.Threading.SpinWait.SpinUntil(() => !isRunning);
                _leftFeedbackGeneratorSpectrum?.Dispose();
                _leftFeedbackGeneratorSpectrum = null;
                _rightFeedbackGeneratorSpectrum?.Dispose();
                _rightFeedbackGeneratorSpectrum = null;
                // The capture is stopped and released after the generators are gone, and _soundIn
                // is cleared only after listeners are told.
                _soundIn?.Stop();
                _soundIn?.Dispose();
                // CaptureDevice shows Stopped until the next Capture succeeds.
                CaptureDevice = "Stopped";
                OnPropertyChanged("Stop");
                _soundIn = null;
            }
            catch (Exception e)
            {
                Logger.Error("Stop() " + e.Message, e);
            }
        }

        /// <summary>
        /// Restarts capture so that Capture reads the watcher's current selection;
        /// AudioDeviceWatcher calls this when the default output changes.
        /// </summary>
        public void Refresh()
        {
            Stop();
            Capture();
        }

        /// <summary>
        /// Releases the capture and the generators through Stop.
        /// </summary>
        public void Dispose()
        {
            Stop();
        }
        
    }
}
