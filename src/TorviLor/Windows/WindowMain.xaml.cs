/*
 * Code-behind for the main window, which publishes itself through the static Main so that other
 * windows can reach it. On load it starts the studio receiver server and then checks for updates.
 * If the server fails to start, it shows an error and closes five seconds later. Minimizing can
 * hide the window behind a tray icon that restores it. Closing disposes the tray icon and the
 * application context and closes any open settings window.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using TorviLor.Audio;
using TorviLor.Bluetooth;
using TorviLor.Properties;
using TorviLor.Utils;
using TorviLor.ViewModel;
using TorviLor.WebSocket;
using log4net;
using Brushes = System.Windows.Media.Brushes;
using ContextMenu = System.Windows.Controls.ContextMenu;
using Cursors = System.Windows.Input.Cursors;
using MenuItem = System.Windows.Controls.MenuItem;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;

namespace TorviLor.Windows
{
    /// <summary>
    ///     Interaction logic for WindowMain.xaml
    /// </summary>
    public partial class WindowMain
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(WindowMain));
        /// <summary>
        /// The one settings window opened through SettingClicked, or null; its Closed handler
        /// resets this field so that the next click builds a new window.
        /// </summary>
        private Setting _setting;
        /// <summary>
        /// Created on the first AddTrayIcon and reused afterwards; RemoveTrayIcon only hides it,
        /// and OnClosed disposes it.
        /// </summary>
        private System.Windows.Forms.NotifyIcon _trayIcon;

        /// <summary>
        /// Assigned in the constructor; Setting reads Main.Height to place itself, so this window
        /// must be constructed before any Setting.
        /// </summary>
        public static WindowMain Main;

        /// <summary>
        /// Millisecond timestamp of the latest Notify call, checked after the delay so that an
        /// older call does not clear a newer message.
        /// </summary>
        private long time = 0;
        /// <summary>
        /// Becomes true once ChangeHeight has placed the window, so later height changes leave the
        /// position alone.
        /// </summary>
        private bool isInit = false;

        public WindowMain()
        {
            // The window can be minimized but not resized.
            ResizeMode = ResizeMode.CanMinimize;

            InitializeComponent();
            Loaded += OnLoaded;
            Closed += OnClosed;
            Main = this;
            ShowActivated = false;
        }

        public void AddTrayIcon()
        {
            // The icon and its handlers are attached only once, so repeated minimizes do not stack
            // duplicate DoubleClick or MouseDown handlers.
            if (_trayIcon == null)
            {
                _trayIcon = new System.Windows.Forms.NotifyIcon
                {
                    Icon = Properties.Resources.bhaptics_icon
                };

                _trayIcon.DoubleClick +=
                    (sender, args) =>
                    {
                        Show();
                        WindowState = WindowState.Normal;
                    };

                _trayIcon.MouseDown += TrayIconOnMouseDown;
            }

            _trayIcon.Visible = true;
        }

        public void RemoveTrayIcon()
        {
            if (_trayIcon != null)
            {
                _trayIcon.Visible = false;
            }
        }


        private void TrayIconOnMouseDown(object sender, System.Windows.Forms.MouseEventArgs args)
        {
            if ((args.Button & System.Windows.Forms.MouseButtons.Right) != 0)
            {
                // The menu is looked up by key on each click, and FindResource throws if no
                // NotifierContextMenu resource is reachable from this window.
                var contextMenu = (ContextMenu) FindResource("NotifierContextMenu");
                contextMenu.IsOpen = true;
            }
        }

        private void Menu_Open(object sender, RoutedEventArgs e)
        {
            Show();
            WindowState = WindowState.Normal;
        }

        private void Menu_Close(object sender, RoutedEventArgs e)
        {
            Close();
        }

        protected override void OnStateChanged(EventArgs e)
        {
            // Minimize to tray defaults to off when the key is missing; when it is on, the window
            // hides and the tray icon becomes the way back.
            if (WindowState == WindowState.Minimized)
            {
                var isMinimizeToTray = AppCtx.Get<ConfigHelper>().GetBoolean(Constants.CONFIG_TAG, Constants.KeyIsMinimizeToTray, false);
                if (isMinimizeToTray)
                {
                    Hide();
                    AddTrayIcon();
                }
            }

            base.OnStateChanged(e);
        }

        private void OnClosed(object sender, EventArgs eventArgs)
        {
            GaUtilities.TrackEvent("Close");
            _trayIcon?.Dispose();
            AppCtx.Dispose();
            try
            {
                // Closing the settings window fires its Closed handler, which sets _setting to
                // null; an exception here is only logged, so the close still completes.
                _setting?.Close();
            }
            catch (Exception e)
            {
                _logger.Error("OnClosed() " + e.Message, e);
            }
        }

        private async void OnLoaded(object sender, RoutedEventArgs routedEventArgs)
        {
            var studioReceiver = AppCtx.Get<StudioReceiver>();
            try
            {
                studioReceiver.StartServer();
                // Runs only after the server has started, and is skipped when
                // MainViewModel.Instance is null.
                MainViewModel.Instance?.ViewLoad();
            }
            catch (Exception e)
            {
                Notify(Properties.Resources.NotificationInternalError);
                _logger.Error("Exception StartServer(): " + e.Message, e);

                // The wait keeps the error visible for the same five seconds that Notify shows it,
                // before Close triggers OnClosed.
                await Task.Delay(5000);
                Close();

                return;
            }

            if (!UpdateConstants.IsSupported())
            {
                MessageBox.Show(string.Format(Properties.Resources.NotificationNotSupportedWindowsVersion, Utilities.GetOsName(), Utilities.GetReleaseId()));
            }

            var service = AppCtx.Get<UpdateService>();
            Title = string.Format(Properties.Resources.MenuTitle, service.CurrentVersion.Version) + UpdateConstants.SupportVersionStr;

            // Without update info the method returns early, so no update check runs and the Start
            // event is not tracked.
            var info = await service.GetUpdateInfo(false);
            if (info == null)
            {
                _logger.Error("Getting Update Info Failed.");

                return;
            }

            _logger.Info($"UpdateInfo : {info}");
            var updateNeeded = await service.IsUpdateNeeded();
            if (updateNeeded)
            {
                _logger.Error("Something to download");
                // Auto-update defaults to on here, the same default that Setting uses when
                // deciding whether to show its own update button.
                if (AppCtx.Get<ConfigHelper>().GetBoolean(Constants.CONFIG_TAG, Constants.KeyIsAutoUpdate, true))
                {
                    new WindowUpdateConfirm(info).Show();
                }
            }

            GaUtilities.TrackEvent("Start");
        }

        private void CloseClicked(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void MinimizeClicked(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void HeaderMouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                DragMove();
            }
            catch (Exception exception)
            {
                _logger.Error("HeaderMouseDown() " + exception.Message , exception);
            }
        }

        private async void PingClick(object sender, RoutedEventArgs e)
        {
            var deviceWatcherService = AppCtx.Get<DeviceWatcherService>();
            // Only devices with status Connected are pinged, each with the argument 2000; the
            // pings run at the same time, and the handler resumes once all of them have finished.
            var list = deviceWatcherService.GetDevices().Where(device => device.Connected == ConnectStatus.Connected)
                .Select(device => device.Ping(2000)).ToList();
            await Task.WhenAll(list);
        }

        private void SettingClicked(object sender, RoutedEventArgs e)
        {
            // A second click restores the existing window and brings it forward instead of opening
            // another.
            if (_setting == null)
            {
                _setting = new Setting();
                _setting.Closed += (o, args) => { _setting = null; };
                _setting.Show();
            }
            else
            {
                _setting.WindowState = WindowState.Normal;
                _setting.Focus();
                _setting.Activate();
            }
        }

        private async void UnpairAllClicked(object sender, RoutedEventArgs e)
        {
            _logger.Warn("Unpair all");
            var deviceWatcherService = AppCtx.Get<DeviceWatcherService>();
            var devices = deviceWatcherService.GetDevices();
            // Devices are unpaired one at a time; if an Unpair throws, the remaining devices and
            // the config cleanup below are skipped.
            foreach (var tactosyDevice in devices)
            {
                await tactosyDevice.Unpair();
            }

            var config = AppCtx.Get<ConfigHelper>();
            // Removes every stored device entry and device name from the config.
            config.RemoveAll(Constants.DEVICE_TAG);
            config.RemoveAll(Constants.DEVICE_NAME_TAG);
        }

        public async void Notify(string message, MessageType type = MessageType.Error)
        {
            // Example: calls at 0 ms and 3000 ms leave time at 3000; the first call's check at
            // 5000 sees 2000 ms and keeps the text, and the second call's check at 8000 sees 5000
            // ms and clears it.
            time = Utilities.GetCurrentMillis();
            Utilities.RunOnUiThread(() =>
            {
                // Error messages get a dark red background; any other type gets the dark gray that
                // clearing also restores.
                if (type == MessageType.Error)
                {
                    ErrorMessage.Content = message;
                    ErrorColor.Background = new SolidColorBrush(Color.FromArgb(255, 98, 3, 0));
                    return;
                }

                ErrorMessage.Content = message;
                ErrorColor.Background = new SolidColorBrush(Color.FromArgb(255, 37, 37, 37));
            });

            await Task.Delay(5000);
            if (Utilities.GetCurrentMillis() - time > 4500)
            {
                Utilities.RunOnUiThread(() =>
                {
                    ErrorMessage.Content= "";
                    ErrorColor.Background = new SolidColorBrush(Color.FromArgb(255, 37, 37, 37));
                });
            }
        }

        public void ChangeHeight(bool visibleSecond, bool audioToHapticEnable)
        {
            // Each flag adds a fixed amount to a base of 145: the second section adds 55 and
            // audio-to-haptic adds 70, which gives 200, 215, or 270 with both.
            if (audioToHapticEnable)
            {
                if (visibleSecond)
                {
                    Main.Height = 270;
                }
                else{
                    Main.Height = 215;
                }

            }else if (visibleSecond)
            {
                Main.Height = 200;
            }
            else
            {
                Main.Height = 145;
            }

            // Only the first call places the window 10 px from the work area's bottom-right
            // corner, using the height just set.
            if (!isInit)
            {
                isInit = true;
                Rect workArea = SystemParameters.WorkArea;

                Top = workArea.Bottom - Height - 10;
                Left = workArea.Right - Width - 10;
            }
        }

        private void ToggleAudioToHaptic(object sender, RoutedEventArgs e)
        {
            var audioToHapticPlayer = AppCtx.Get<AudioToHapticPlayer>();
            audioToHapticPlayer.IsEnable = !audioToHapticPlayer.IsEnable;
        }
    }
}
