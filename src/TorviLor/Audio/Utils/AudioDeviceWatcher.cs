/*
 * Tracks active audio endpoints of every data flow and which one is selected for capture, saving
 * the selection by device ID in AudioToHapticConfig. A notification client rebuilds the Devices
 * list on the UI thread whenever a device is added, removed or changes a property. The constructor
 * restores the saved selection by ID and leaves it null when no device matches. When the default
 * output changes while a different device is selected, the selection follows the new default and
 * the AudioToHapticPlayer restarts capture.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using AudioTest.Utils;
using TorviLor.Utils;
using CSCore.CoreAudioAPI;

namespace TorviLor.Audio.Utils
{    
#pragma warning disable 1591

    public class AudioDeviceWatcher : NotifyPropertyChangedBase, IDisposable
    {
        log4net.ILog Logger = log4net.LogManager.GetLogger(typeof(AudioDeviceWatcher));
        
        string CAPTURING_DEVICE_ID ="CAPTURING_DEVICE_ID";
        private ObservableCollection<MMDevice> _devices;

        /// <summary>
        /// Created on first access, so it is never null.
        /// </summary>
        public ObservableCollection<MMDevice> Devices => _devices ?? (_devices = new ObservableCollection<MMDevice>());

        private MMDevice _selectedDevice;

        public MMDevice SelectedDevice
        {
            get { return _selectedDevice; }
            set
            {
                _selectedDevice = value;
                // A null selection is saved as an empty string.
                AppCtx.Get<AudioToHapticConfig>().SetString(CAPTURING_DEVICE_ID,_selectedDevice == null ? "" :_selectedDevice.DeviceID);
                OnPropertyChanged();
            }
        }

        private readonly MMDeviceEnumerator _deviceEnumerator;

        private readonly MMNotificationClient _notificationClient;

        public AudioDeviceWatcher()
        {
            _deviceEnumerator = new MMDeviceEnumerator();
            _notificationClient = new MMNotificationClient(_deviceEnumerator);

            _notificationClient.DeviceAdded += (s, e) => { UpdateDevices(); };

            _notificationClient.DeviceRemoved += (s, e) => { UpdateDevices(); };

            _notificationClient.DevicePropertyChanged += (s, e) => { UpdateDevices(); };

            _notificationClient.DefaultDeviceChanged += (sender, args) =>
            {
                // A change is followed only for output devices, and only when a device is already
                // selected and differs from the new default.
                if (args.DataFlow == DataFlow.Render)
                {
                    if (SelectedDevice != null && SelectedDevice.DeviceID != args.DeviceId)
                    {
                        try
                        {
                            if (args.TryGetDevice(out MMDevice device))
                            {
                                SelectedDevice = device;
                                OnPropertyChanged("SelectedDevice");
                                Logger.Error("Changed " + args.DeviceId + " " + SelectedDevice.FriendlyName);
                                // Capture is restarted so it opens the newly selected device.
                                AppCtx.Get<AudioToHapticPlayer>().Refresh();
                            }
                        }
                        catch (Exception e)
                        {
                            Logger.Error("DefaultDeviceChanged() " + e.Message);
                        }
                    }
                }
            };
            
            UpdateDevices();

            var deviceId = AppCtx.Get<AudioToHapticConfig>().GetString(CAPTURING_DEVICE_ID);

            try
            {
                // First throws when no device has the saved ID, and the catch turns that into no
                // selection. Assigning the field avoids saving the setting again.
                _selectedDevice = Devices.First(device => device.DeviceID == deviceId);
            }
            catch (Exception e)
            {
                try
                {
                    _selectedDevice = null;
                    Logger.Error("AudioDeviceWatcher() default selected. " + e.Message);
                }
                catch (Exception ex)
                {
                    Logger.Error("AudioDeviceWatcher() while selecting default. " + ex.Message, ex);
                }
            }
        }
        
        /// <summary>
        /// Clears Devices and refills it with every active endpoint, running on the UI thread;
        /// errors are logged.
        /// </summary>
        private void UpdateDevices()
        {
            TorviLor.Utils.Utilities.RunOnUiThread(() =>
            {
                try
                {
                    Devices.Clear();
                    foreach (var device in _deviceEnumerator.EnumAudioEndpoints(DataFlow.All, DeviceState.Active))
                    {
                        Devices.Add(device);
                    }
                }
                catch (Exception e)
                {
                    Logger.Error("UpdateDevices(). " + e.Message, e);
                }
            });
        }

        /// <summary>
        /// Releases the notification client before the enumerator it was built on; errors are
        /// logged.
        /// </summary>
        public void Dispose()
        {
            try
            {
                _notificationClient.Dispose();
                if (!_deviceEnumerator.IsDisposed)
                {
                    _deviceEnumerator.Dispose();
                }
            }
            catch (Exception e)
            {
                Logger.Error("Dispose(). " + e.Message, e);
            }
        }
    }
}
