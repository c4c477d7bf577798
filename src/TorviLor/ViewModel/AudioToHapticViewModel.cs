using TorviLor.Audio;
using TorviLor.Helpers;
using TorviLor.Utils;

namespace TorviLor.ViewModel
{
    /// <summary>
    /// The audio-to-haptic views' commands, which set the player, and the player values they show.
    /// </summary>
    public class AudioToHapticViewModel : ViewModelBase
    {
        private readonly AudioToHapticPlayer _player;

        public RelayCommand VolumeChangeCommand { get; }
        public RelayCommand ConfigIndexChangeCommand { get; }
        public RelayCommand CapturingModeChangeCommand { get; }
        public RelayCommand CapturingDeviceChangeCommand { get; }

        public double Volume => _player.Volume;
        public int ConfigIndex => _player.ConfigIndex;

        public AudioToHapticViewModel()
        {
            _player = AppCtx.Get<AudioToHapticPlayer>();
            // Passes the player's changes on, so every view shows the same volume and preset.
            _player.PropertyChanged += (sender, args) => RaisePropertyChanged(args.PropertyName);

            VolumeChangeCommand = new RelayCommand(volume => _player.Volume = (float) volume);
            // -1 means nothing is selected.
            ConfigIndexChangeCommand = new RelayCommand(index =>
            {
                if ((int) index >= 0)
                {
                    _player.ConfigIndex = (int) index;
                }
            });
            CapturingModeChangeCommand = new RelayCommand(index => _player.CapturingModeIndex = (int) index);
            // The view has already made the chosen device AudioDeviceWatcher.SelectedDevice;
            // capture restarts on it only while audio to haptic is on.
            CapturingDeviceChangeCommand = new RelayCommand(device =>
            {
                if (_player.IsEnable)
                {
                    _player.Refresh();
                }
            });
        }
    }
}
