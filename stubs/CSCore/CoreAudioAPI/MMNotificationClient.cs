// Stand-in for the CSCore library's members that this program calls, handing the work to NAudio.
using System;

namespace CSCore.CoreAudioAPI
{
    /// <summary>
    /// Raises the system's endpoint change notices, on the audio service's thread.
    /// </summary>
    public class MMNotificationClient : IDisposable
    {
        private readonly NAudio.CoreAudioApi.MMDeviceNotificationClient _client;

        public event EventHandler<DeviceNotificationEventArgs> DeviceAdded;
        public event EventHandler<DeviceNotificationEventArgs> DeviceRemoved;
        public event EventHandler<DeviceNotificationEventArgs> DevicePropertyChanged;
        public event EventHandler<DefaultDeviceChangedEventArgs> DefaultDeviceChanged;

        public MMNotificationClient(MMDeviceEnumerator enumerator)
        {
            _client = enumerator.Enumerator.CreateNotificationClient(false);
            _client.DeviceAdded += (s, e) => DeviceAdded?.Invoke(this, new DeviceNotificationEventArgs(enumerator, e.DeviceId));
            _client.DeviceRemoved += (s, e) => DeviceRemoved?.Invoke(this, new DeviceNotificationEventArgs(enumerator, e.DeviceId));
            _client.PropertyValueChanged += (s, e) => DevicePropertyChanged?.Invoke(this, new DeviceNotificationEventArgs(enumerator, e.DeviceId));
            _client.DefaultDeviceChanged += (s, e) =>
                DefaultDeviceChanged?.Invoke(this, new DefaultDeviceChangedEventArgs(enumerator, e.DeviceId, (DataFlow) e.Flow));
        }

        /// <summary>
        /// Ends the notices.
        /// </summary>
        public void Dispose()
        {
            _client.Dispose();
        }
    }

    public class DeviceNotificationEventArgs : EventArgs
    {
        private readonly MMDeviceEnumerator _enumerator;

        internal DeviceNotificationEventArgs(MMDeviceEnumerator enumerator, string deviceId)
        {
            _enumerator = enumerator;
            DeviceId = deviceId;
        }

        public string DeviceId { get; }

        /// <summary>
        /// Looks the device up by DeviceId; false when it is gone (or there is no id).
        /// </summary>
        public bool TryGetDevice(out MMDevice device)
        {
            try
            {
                device = new MMDevice(_enumerator.Enumerator.GetDevice(DeviceId));
                return true;
            }
            catch (Exception)
            {
                device = null;
                return false;
            }
        }
    }

    public class DefaultDeviceChangedEventArgs : DeviceNotificationEventArgs
    {
        internal DefaultDeviceChangedEventArgs(MMDeviceEnumerator enumerator, string deviceId, DataFlow dataFlow)
            : base(enumerator, deviceId)
        {
            DataFlow = dataFlow;
        }

        public DataFlow DataFlow { get; }
    }
}
