/*
 * Keeps the base service's device list in step with BLE scans. Devices that a scan no longer finds
 * are disconnected and removed. Newly seen devices whose advertised name maps to a Product are
 * wrapped as TactosyDevice and added. One scan runs in the constructor, then one on a timer every
 * five seconds, with a lock so they never overlap. Property changes raised by the devices become
 * connected, disconnected and position events, each followed by a general change event.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using BluetoothLE;
using log4net;
using TorviLor.Utils;

namespace TorviLor.Bluetooth
{
    /// <summary>
    /// Discovers the haptic devices in range when it is made and every few seconds after: devices
    /// that come into range are added (paired ones connect), those that leave are removed.
    /// </summary>
    internal class DeviceWatcherService : AbstractDeviceWatcherService
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(DeviceWatcherService));
        private const int ScanIntervalMillis = 5000;
        private readonly ConfigHelper _config = AppCtx.Get<ConfigHelper>();
        private readonly object _scanLock = new object();
        private readonly Timer _scanTimer;

        public DeviceWatcherService()
        {
            // The first scan finishes on the constructing thread before the timer exists, so the
            // timer's first callback comes five seconds later.
            Scan(null);
            _scanTimer = new Timer(Scan, null, ScanIntervalMillis, ScanIntervalMillis);
        }

        private void Scan(object state)
        {
            // Timer callbacks run on pool threads and could overlap when a scan takes longer than
            // the interval; the lock makes them run one after another.
            lock (_scanLock)
            {
                try
                {
                    var found = BleRadio.Scan();
                    // A device stays only if its Id equals the address of some device this scan
                    // found.
                    foreach (var device in GetDevices().Where(device => found.All(ble => ble.Address != device.Id)))
                    {
                        // The disconnect is awaited inside the lock before removal, so a slow
                        // disconnect delays the rest of the scan.
                        device.Disconnect().Wait();
                        TriggerRemoved(device);
                    }

                    foreach (var ble in found.Where(ble => GetDevices().All(device => device.Id != ble.Address)))
                    {
                        // Names whose part before '_' is no known product give null, and those
                        // devices are not added.
                        var product = Product.FromAdvertisedName(ble.Name);
                        if (product != null)
                        {
                            TriggerAdded(new TactosyDevice(ble, product, _config));
                        }
                    }
                }
                catch (Exception e)
                {
                    // An exception ends only this scan; the timer keeps running and the next scan
                    // starts over.
                    Logger.Error("Scan() " + e.Message, e);
                }
            }
        }

        protected override void TactosyDevicePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var device = (TactosyDevice) sender;
            // Connecting and Disconnecting states raise no specific event, only the general change
            // below.
            if (e.PropertyName == nameof(TactosyDevice.Connected) && device.Connected == ConnectStatus.Connected)
            {
                TriggerDeviceConnected(device);
            }
            else if (e.PropertyName == nameof(TactosyDevice.Connected) && device.Connected == ConnectStatus.Disconnected)
            {
                TriggerDeviceDisconnected(device);
            }
            else if (e.PropertyName == nameof(TactosyDevice.PositionType))
            {
                TriggerPositionChanged(device);
            }

            // Every property change ends in TriggerChanged, after any specific event.
            TriggerChanged(device);
        }

        public override void Dispose()
        {
            // Stops further scans; a scan already running is not waited for.
            _scanTimer.Dispose();
        }
    }
}
