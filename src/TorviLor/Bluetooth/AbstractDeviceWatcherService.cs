/*
 * Keeps an observable list of haptic devices and turns additions, removals, connections,
 * disconnections and position changes into events for subscribers. Subclasses discover devices,
 * call the Trigger methods and handle each device's property changes. The collection-changed hook
 * attaches that handler to each device as it is added and detaches it as it is removed. Connected
 * count and connected positions are computed from the list and held in the process-wide default
 * memory cache for one second, so readers may see values up to a second old.
 */
namespace TorviLor.Bluetooth
{
    using System;
    using System.Collections.Specialized;
    using System.Linq;
    using System.ComponentModel;
    using System.Collections.ObjectModel;
    using System.Runtime.Caching;
    using log4net;
    using TorviLor.Utils;
    using Bhaptics.Tact;
    using System.Collections.Generic;
    internal abstract class AbstractDeviceWatcherService : IDisposable
    {
        private readonly ILog _logger =
            LogManager.GetLogger(typeof(AbstractDeviceWatcherService));

        public event Action<TactosyDevice> DevicesChanged;
        public event Action<TactosyDevice> DeviceAdded;
        public event Action<TactosyDevice> DeviceRemoved;
        public event Action<TactosyDevice> DeviceConnected;
        public event Action<TactosyDevice> DeviceDisconnected;
        public event Action<TactosyDevice> DevicePositionChanged;

        protected ObservableCollection<TactosyDevice> TactosyDevices { get; set; }

        private readonly ObjectCache _cache = MemoryCache.Default;
        /// <summary>
        /// A new policy is built on every access, so each cached entry expires one second after its
        /// own Set call rather than one second after type load.
        /// </summary>
        private static CacheItemPolicy CachePolicy => new CacheItemPolicy()
        {
            AbsoluteExpiration = DateTimeOffset.Now.AddSeconds(1)
        };


        private string KEY_CONNECTED_COUNT = "CONNECTED_COUNT";
        private string KEY_CONNECTED_POSITION = "CONNECTED_POSITION";

        protected AbstractDeviceWatcherService()
        {
            TactosyDevices = new ObservableCollection<TactosyDevice>();
            // Hooked here so that every device added later gets its property-change handler before
            // any Trigger event fires.
            TactosyDevices.CollectionChanged += TactosyDevicesOnCollectionChanged;
        }

        protected virtual void TactosyDevicesOnCollectionChanged(
            object sender,
            NotifyCollectionChangedEventArgs e)
        {
            // For a Reset, as raised by Clear, both NewItems and OldItems are null and no handler
            // is attached or detached.
            if (e.NewItems != null)
            {
                foreach (var device in e.NewItems)
                {
                    ((TactosyDevice) device).PropertyChanged += TactosyDevicePropertyChanged;
                }
            }

            if (e.OldItems != null)
            {
                foreach (var device in e.OldItems)
                {
                    ((TactosyDevice) device).PropertyChanged -= TactosyDevicePropertyChanged;
                }
            }
        }

        protected abstract void TactosyDevicePropertyChanged(
            object sender,
            PropertyChangedEventArgs e);

        public TactosyDevice[] GetDevices()
        {
            // Returns a copy, so callers can iterate it while devices are added or removed.
            return TactosyDevices.ToArray();
        }

        protected void TriggerAdded(TactosyDevice device)
        {
            // Adding raises the collection-changed hook first, so the device is subscribed before
            // DeviceAdded listeners run; a paired device is connected only after they have been
            // told.
            TactosyDevices.Add(device);
            DeviceAdded?.Invoke(device);

            if (device.Paired)
                device.Connect();
        }

        protected void TriggerChanged(TactosyDevice device)
        {
            DevicesChanged?.Invoke(device);
        }

        protected void TriggerDeviceConnected(TactosyDevice device)
        {
            DeviceConnected?.Invoke(device);
        }

        protected void TriggerDeviceDisconnected(TactosyDevice device)
        {
            DeviceDisconnected?.Invoke(device);
        }

        protected void TriggerRemoved(TactosyDevice device)
        {
            // If the device is not in the list, Remove changes nothing but DeviceRemoved is still
            // raised.
            TactosyDevices.Remove(device);
            DeviceRemoved?.Invoke(device);
        }

        protected void TriggerPositionChanged(TactosyDevice device)
        {
            DevicePositionChanged?.Invoke(device);
        }

        public int ConnectedCount
        {
            get
            {
                try
                {
                    // The count is cached as a string; a miss or expiry yields null and forces a
                    // recount. For example, three connected devices cache "3", and calls within
                    // the next second parse "3" without scanning the list.
                    var cached = _cache[KEY_CONNECTED_COUNT] as string;
                    int ret = 0;
                    if (cached == null)
                    {

                        ret = TactosyDevices.Count(device => device.Connected == ConnectStatus.Connected);

                        _cache.Set(KEY_CONNECTED_COUNT, ret.ToString(), CachePolicy);

                        return ret;
                    }

                    ret = int.Parse(cached);
                    return ret;
                }
                catch (Exception e)
                {
                    // Any failure is logged and reported as zero connected devices.
                    _logger.Error("ConnectedCount : " + e.Message);
                    return 0;
                }
            }
        }

        public List<PositionType> ConnectedPositions
        {
            get
            {
                try
                {

                    List<PositionType> cached = _cache[KEY_CONNECTED_POSITION] as List<PositionType>;
                    if (cached == null)
                    {
                        // The set removes duplicates, so two connected devices on the same
                        // position give a single entry.
                        HashSet<PositionType> set = new HashSet<PositionType>();
                        foreach (var device in TactosyDevices.ToArray())
                        {
                            if (device.Connected == ConnectStatus.Connected)
                                set.Add(device.PositionType);
                        }
                        var ret = set.ToList();
                        _cache.Set(KEY_CONNECTED_POSITION, ret, CachePolicy);
                        return ret;
                    }
                    // The same list instance is handed to every caller until the entry expires.
                    return cached;
                }
                catch (Exception e)
                {
                    _logger.Error("ConnectedCount : " + e.Message);
                    return new List<PositionType>();
                }
            }
        }

        public virtual void Dispose()
        {
        }
    }
}
