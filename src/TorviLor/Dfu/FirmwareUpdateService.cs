/*
 * Reports that firmware fetching is unavailable and that no update is needed.
 */
using System;
using System.Runtime.Caching;
using System.Threading.Tasks;
using TorviLor.Bluetooth;
using TorviLor.Utils;
using TorviLor.Windows;


namespace TorviLor.Dfu
{
    public class FirmwareUpdateService
    {

        /// <summary>
        /// Shows an error notice and returns null instead of a Task, so callers must check for null
        /// before awaiting; the callbacks are never invoked.
        /// </summary>
        public Task GetFirmware(TactosyDevice device, Action<long, long, string> progress, Action<bool, string> complete)
        {
            WindowMain.Main.Notify("In this version, GetFirmware is not supported.", MessageType.Error);
            return null;
        }

        public async Task<bool> IsNeedToUpdate(string service, Version currentVersion)
        {
            return false;
        }
    }
}
