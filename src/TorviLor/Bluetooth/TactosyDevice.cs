/*
 * Wraps one BLE device as a haptic device. Its pairing and body position are kept in ConfigHelper
 * under the device address. Connection state moves through Connecting, Connected, Disconnecting
 * and Disconnected, and each step is raised as a property change that DeviceWatcherService turns
 * into events. Pair stores the settings entry and then connects; Unpair removes it and then
 * disconnects. Motor, enable and color values go to named characteristics, and motor writes happen
 * only while connected.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Bhaptics.Tact;
using BluetoothLE;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using TorviLor.Utils;

namespace TorviLor.Bluetooth
{
    /// <summary>
    /// One haptic device in range: its pairing (kept in ConfigHelper under its ID), connection,
    /// body position, and the writes it receives.
    /// </summary>
    public class TactosyDevice : NotifyPropertyChangedBase
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(TactosyDevice));
        private readonly BleDevice _device;
        private readonly ConfigHelper _config;
        private bool _paired;
        private ConnectStatus _connected = ConnectStatus.Disconnected;
        private PositionType _positionType;

        internal TactosyDevice(BleDevice device, Product product, ConfigHelper config)
        {
            _device = device;
            _config = config;
            DeviceType = product;
            // A saved position is what marks the device as paired: Pair writes one and Unpair
            // removes it.
            var saved = config.GetString(Constants.DEVICE_TAG, Id.ToString());
            _paired = saved != null;
            // A saved position that does not parse, or that this product cannot take (e.g. HandL
            // saved for a Tactal), falls back to the product's first candidate; the device still
            // counts as paired.
            _positionType = Enum.TryParse(saved, out PositionType position) && product.CandidatePositions.Contains(position)
                ? position
                : product.CandidatePositions[0];
        }

        /// <summary>
        /// The BLE address is also the settings key, in its decimal text form.
        /// </summary>
        public ulong Id => _device.Address;

        public string Name => _device.Name;

        public Product DeviceType { get; }

        /// <summary>
        /// A plain property with no change notification, so setting it raises no event.
        /// </summary>
        public bool IsOccupied { get; set; }

        public bool Paired
        {
            get => _paired;
            private set
            {
                _paired = value;
                OnPropertyChanged();
            }
        }

        [JsonConverter(typeof(StringEnumConverter))]
        public ConnectStatus Connected
        {
            get => _connected;
            private set
            {
                _connected = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// A paired device keeps its position in the settings.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public PositionType PositionType
        {
            get => _positionType;
            set
            {
                _positionType = value;
                // An unpaired device changes position only in memory; the value is stored once
                // Pair runs.
                if (Paired)
                {
                    _config.SetString(Constants.DEVICE_TAG, Id.ToString(), value.ToString());
                }
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Remembers the device with its position and name, then connects it.
        /// </summary>
        public void Pair()
        {
            // The entry is written before Paired turns true, so handlers reacting to Paired find
            // the position already saved.
            _config.SetString(Constants.DEVICE_TAG, Id.ToString(), PositionType.ToString());
            _config.SetString(Constants.DEVICE_NAME_TAG, Id.ToString(), Name);
            Paired = true;
            Connect();
        }

        /// <summary>
        /// Forgets the device and disconnects it.
        /// </summary>
        public async Task Unpair()
        {
            _config.Remove(Constants.DEVICE_TAG, Id.ToString());
            _config.Remove(Constants.DEVICE_NAME_TAG, Id.ToString());
            Paired = false;
            await Disconnect();
        }

        /// <summary>
        /// Connects in the background: Connecting, then Connected, or Disconnected on failure.
        /// </summary>
        public void Connect()
        {
            // Calls while connecting or already connected do nothing.
            if (Connected == ConnectStatus.Connected || Connected == ConnectStatus.Connecting)
            {
                return;
            }

            // Set before the task starts, so a Disconnect that comes meanwhile sees a state other
            // than Disconnected and moves it to Disconnecting.
            Connected = ConnectStatus.Connecting;
            Task.Run(() =>
            {
                // Blocks a pool thread until the BLE connect returns; property changes from here
                // are raised on that thread.
                var connected = _device.Connect();
                // Disconnected while connecting: the new link is dropped again.
                if (Connected != ConnectStatus.Connecting)
                {
                    _device.Disconnect();
                    return;
                }
                // Reached only if no Disconnect happened during the connect; on failure the state
                // goes back to Disconnected, so Connect can be retried.
                Connected = connected ? ConnectStatus.Connected : ConnectStatus.Disconnected;
                if (Connected != ConnectStatus.Connected)
                {
                    Logger.Error($"Connect() {Name} failed");
                }
            });
        }

        internal async Task Disconnect()
        {
            // Already disconnected: nothing is called and no change is raised.
            if (Connected == ConnectStatus.Disconnected)
            {
                return;
            }

            // Raised before the BLE call, so a connect task still in flight sees the change and
            // drops its new link.
            Connected = ConnectStatus.Disconnecting;
            await Task.Run(() => _device.Disconnect());
            Connected = ConnectStatus.Disconnected;
        }

        /// <summary>
        /// Runs every motor at full intensity for the given time.
        /// </summary>
        public async Task Ping(int millis)
        {
            // Vest devices take 40 motor values, others 20; e.g. a vest ping writes forty 100s and
            // then forty zeros. Both writes go through WriteMotors, so nothing is sent unless the
            // device is connected, though the delay still runs.
            var count = PositionType == PositionType.Vest ? 40 : 20;
            WriteMotors(Enumerable.Repeat((byte) 100, count).ToArray());
            await Task.Delay(millis);
            WriteMotors(new byte[count]);
        }

        public void SetEnable(bool enable)
        {
            // One byte: 1 to enable, 0 to disable.
            Write("enable", new[] { (byte) (enable ? 1 : 0) });
        }

        public Task ChangeColor(int color)
        {
            // The cast keeps only the low eight bits of color, e.g. 300 sends 44.
            return Task.Run(() => Write("color", new[] { (byte) color }));
        }

        /// <summary>
        /// Writes the motor values while connected: 40 (front then back) at Vest, 20 elsewhere.
        /// </summary>
        public void WriteMotors(byte[] values)
        {
            // Values given while connecting or disconnected are dropped without a log entry.
            if (Connected == ConnectStatus.Connected)
            {
                Write("motor", values);
            }
        }

        private void Write(string characteristic, byte[] value)
        {
            // A failed write is logged as a warning, not retried and not thrown.
            if (!_device.Write(characteristic, value))
            {
                Logger.Warn($"Write() {characteristic} to {Name} failed");
            }
        }
    }
}
