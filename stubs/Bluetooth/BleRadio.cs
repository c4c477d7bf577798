// Stand-in for the computer's Bluetooth LE radio and the haptic devices in its range (no device
// is rebuilt): the devices in range are the ones listed in ble-devices.txt beside the program, one
// a line, "address name" (address as 12 hex digits, colons allowed; '#' starts a comment).
// Connecting, disconnecting and every write are logged, so a run shows what a device would get.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using log4net;

namespace BluetoothLE
{
    public static class BleRadio
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(BleRadio));

        public static readonly string DeviceListPath = Path.Combine(AppContext.BaseDirectory, "ble-devices.txt");

        /// <summary>
        /// The devices in range now: the list file read afresh, lines that do not parse skipped.
        /// </summary>
        public static List<BleDevice> Scan()
        {
            var devices = new List<BleDevice>();
            if (!File.Exists(DeviceListPath))
            {
                Logger.Warn("No device list at " + DeviceListPath);
                return devices;
            }

            foreach (var line in File.ReadAllLines(DeviceListPath))
            {
                var parts = line.Split('#')[0].Trim().Split((char[]) null, 2, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 2 && ulong.TryParse(parts[0].Replace(":", ""), NumberStyles.HexNumber, null, out var address))
                {
                    devices.Add(new BleDevice(address, parts[1].Trim()));
                }
            }
            return devices;
        }
    }

    public class BleDevice
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(BleDevice));

        public ulong Address { get; }
        public string Name { get; }
        public bool IsConnected { get; private set; }

        public BleDevice(ulong address, string name)
        {
            Address = address;
            Name = name;
        }

        /// <summary>
        /// Succeeds while the device is still listed (in range).
        /// </summary>
        public bool Connect()
        {
            IsConnected = BleRadio.Scan().Any(device => device.Address == Address);
            Logger.Info($"{Name} ({Address:X12}) {(IsConnected ? "connected" : "not in range")}");
            return IsConnected;
        }

        public void Disconnect()
        {
            IsConnected = false;
            Logger.Info($"{Name} ({Address:X12}) disconnected");
        }

        /// <summary>
        /// Writes the value to the named characteristic; false when not connected.
        /// </summary>
        public bool Write(string characteristic, byte[] value)
        {
            if (!IsConnected)
            {
                Logger.Warn($"{Name} ({Address:X12}) not connected, {characteristic} not written");
                return false;
            }
            Logger.Info($"{Name} ({Address:X12}) {characteristic} <- {BitConverter.ToString(value)}");
            return true;
        }
    }
}
