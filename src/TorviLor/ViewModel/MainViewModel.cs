using System.Collections.Generic;
using System.Linq;
using Bhaptics.Tact;
using TorviLor.Audio;
using TorviLor.Bluetooth;
using TorviLor.Utils;
using TorviLor.WebSocket;
using TorviLor.Windows;

namespace TorviLor.ViewModel
{
    /// <summary>
    /// The main window's state: the shown positions in two rows, the connected app count and
    /// whether audio to haptic is on. Refreshes on device, client, audio and position-setting
    /// changes.
    /// </summary>
    public class MainViewModel : ViewModelBase
    {
        public static MainViewModel Instance;

        public List<PositionItem> FirstRow { get; private set; } = new List<PositionItem>();
        public List<PositionItem> SecondRow { get; private set; } = new List<PositionItem>();
        public bool VisibleSecond { get; private set; }
        public bool AudioToHapticEnable { get; private set; }
        public int ConnectedAppCount { get; private set; }

        public MainViewModel()
        {
            Instance = this;
        }

        /// <summary>
        /// Called once the window has loaded: listens for changes and does the first refresh.
        /// </summary>
        public void ViewLoad()
        {
            var deviceWatcherService = AppCtx.Get<DeviceWatcherService>();
            // DevicesChanged comes with every change of a device, its connection and position too.
            deviceWatcherService.DevicesChanged += device => Refresh();
            deviceWatcherService.DeviceAdded += device => Refresh();
            deviceWatcherService.DeviceRemoved += device => Refresh();
            AppCtx.Get<StudioReceiver>().ClientConnectionChanged += Refresh;
            AppCtx.Get<AudioToHapticPlayer>().OnEnableChange += Refresh;
            AppCtx.Get<MainViewSettingService>().Changed += Refresh;

            Refresh();
        }

        /// <summary>
        /// The first row holds Head, Vest and the Tactosy switch's positions (the forearms and the
        /// Left/Right pair), the second row Hand and Foot. Only switched-on groups are shown, so the
        /// second row is visible when Hand or Foot is on.
        /// </summary>
        private void Refresh()
        {
            // Events come from device, server and audio threads; the lists and the window change
            // on the UI thread.
            Utilities.RunOnUiThread(() =>
            {
                var settings = AppCtx.Get<MainViewSettingService>();
                var first = new List<PositionType>();
                if (settings.IsHeadOn) first.Add(PositionType.Head);
                if (settings.IsVestOn) first.Add(PositionType.Vest);
                if (settings.IsTactosyOn) first.AddRange(new[] { PositionType.ForearmL, PositionType.ForearmR, PositionType.Left, PositionType.Right });
                var second = new List<PositionType>();
                if (settings.IsHandOn) second.AddRange(new[] { PositionType.HandL, PositionType.HandR });
                if (settings.IsFootOn) second.AddRange(new[] { PositionType.FootL, PositionType.FootR });

                var devices = AppCtx.Get<DeviceWatcherService>().GetDevices();
                var player = AppCtx.Get<AudioToHapticPlayer>();
                FirstRow = first.Select(position => new PositionItem(position, devices, player)).ToList();
                SecondRow = second.Select(position => new PositionItem(position, devices, player)).ToList();
                VisibleSecond = second.Count > 0;
                AudioToHapticEnable = player.IsEnable;
                ConnectedAppCount = AppCtx.Get<StudioReceiver>().ActiveSessionCount;

                RaisePropertyChanged("FirstRow");
                RaisePropertyChanged("SecondRow");
                RaisePropertyChanged("VisibleSecond");
                RaisePropertyChanged("AudioToHapticEnable");
                RaisePropertyChanged("ConnectedAppCount");

                WindowMain.Main?.ChangeHeight(VisibleSecond, AudioToHapticEnable);
            });
        }
    }

    /// <summary>
    /// One position in the main window: whether a device there is connected and whether audio to
    /// haptic drives it.
    /// </summary>
    public class PositionItem
    {
        public string Name { get; }
        public bool Connected { get; }
        public bool AudioToHaptic { get; }

        internal PositionItem(PositionType position, TactosyDevice[] devices, AudioToHapticPlayer player)
        {
            Name = position.ToString();
            Connected = devices.Any(device => device.PositionType == position && device.Connected == ConnectStatus.Connected);
            AudioToHaptic = Connected && player.IsSupport(position);
        }
    }
}
