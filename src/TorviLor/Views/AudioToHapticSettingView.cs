/*
 * Populates the audio-to-haptic settings controls from shared application objects and forwards the
 * user's later changes to the view model's commands. The constructor fills the config,
 * capture-mode and capture-device lists once. Each handler reads the changed control, checks the
 * matching command's CanExecute with a null argument and executes it with the new value. The
 * device handler also writes the selection into the shared AudioDeviceWatcher before the command
 * runs, so the watcher and the view model get the same device.
 */
using System;
using System.Windows.Controls;
using TorviLor.Audio.Utils;
using TorviLor.ViewModel;
using TorviLor.Utils;
using TorviLor.Windows;

namespace TorviLor.Views
{
    public partial class AudioToHapticSettingView 
    {
        private Audio.AudioToHapticPlayer _audioToHapticPlayer;

        public AudioToHapticSettingView()
        {
            InitializeComponent();
            _audioToHapticPlayer = AppCtx.Get<Audio.AudioToHapticPlayer>();
            
            var list = AppCtx.Get<Bhaptics.AudioToHaptic.ConfigList>();
            SelectConfig.ItemsSource = list.List;

            // The list position is the value passed around, not the text. The player's
            // CapturingModeIndex selects the initial item and the selection handler sends
            // SelectedIndex, so index 0 is Stereo, 1 is Mono and 2 is Voice Mute. Reordering these
            // entries changes which mode each index means.
            var modes = new System.Collections.Generic.List<string>();
            modes.Add("Stereo");
            modes.Add("Mono");
            modes.Add("Voice Mute");
            CapturingMode.ItemsSource = modes;
            CapturingMode.SelectedIndex = _audioToHapticPlayer.CapturingModeIndex;

            CapturingDevice.ItemsSource = AppCtx.Get<AudioDeviceWatcher>().Devices;
            CapturingDevice.SelectedItem = AppCtx.Get<AudioDeviceWatcher>().SelectedDevice;
        }

        private void VolumeChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            var slider = sender as System.Windows.Controls.Slider;
            if (slider != null)
            {
                var vm = (AudioToHapticViewModel) DataContext;
                if (vm.VolumeChangeCommand.CanExecute(null))
                {
                    // The slider's double value is narrowed to float before it reaches the
                    // command.
                    vm.VolumeChangeCommand.Execute((float)slider.Value);
                }
            }
        }

        private void ConfigChanged(object sender, SelectionChangedEventArgs e)
        {
            var comboBox = sender as System.Windows.Controls.ComboBox;
            if (comboBox != null)
            {
                // SelectedIndex is -1 when nothing is selected, and that value is forwarded as it
                // is.
                var index = comboBox.SelectedIndex;
                var vm = (AudioToHapticViewModel) DataContext;
                if (vm.ConfigIndexChangeCommand.CanExecute(null))
                {
                    vm.ConfigIndexChangeCommand.Execute(index);
                }
            }
        }

        private void CapturingMode_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var comboBox = sender as System.Windows.Controls.ComboBox;
            if (comboBox != null)
            {
                var index = comboBox.SelectedIndex;
                var vm = (AudioToHapticViewModel) DataContext;
                if (vm.CapturingModeChangeCommand.CanExecute(null))
                {
                    vm.CapturingModeChangeCommand.Execute(index);
                }
            }
        }

        private void CapturingDeviceChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!(sender is System.Windows.Controls.ComboBox comboBox))
            {
                return;
            }

            try
            {
                AudioDeviceWatcher watcher = AppCtx.Get<AudioDeviceWatcher>();
                // A null selection, such as when the device list is cleared, also fails this type
                // test. It clears the watcher's device and shows the error instead of reaching the
                // command.
                if (!(comboBox.SelectedItem is CSCore.CoreAudioAPI.MMDevice))
                {
                    WindowMain.Main?.Notify("Problem capturing on selected audio device", MessageType.Error);
                    watcher.SelectedDevice = null;
                    return;
                }
                
                watcher.SelectedDevice = comboBox.SelectedItem as CSCore.CoreAudioAPI.MMDevice;
                
                var vm = (AudioToHapticViewModel) DataContext;
                if (vm.CapturingDeviceChangeCommand.CanExecute(null))
                {
                    vm.CapturingDeviceChangeCommand.Execute(watcher.SelectedDevice);
                }
            }
            catch (Exception exception)
            {
                WindowMain.Main?.Notify("Problem capturing on selected audio device. " + exception.Message, MessageType.Error);
            }
        }
    }
}
