// Stand-in for the CSCore library's members that this program calls, handing the work to NAudio.
using System;
using System.Collections.Generic;
using System.Linq;

namespace CSCore.CoreAudioAPI
{
    /// <summary>
    /// Lists the system's audio endpoints through NAudio's enumerator.
    /// </summary>
    public class MMDeviceEnumerator : IDisposable
    {
        internal NAudio.CoreAudioApi.MMDeviceEnumerator Enumerator { get; } = new NAudio.CoreAudioApi.MMDeviceEnumerator();

        public bool IsDisposed { get; private set; }

        public IEnumerable<MMDevice> EnumAudioEndpoints(DataFlow dataFlow, DeviceState stateMask)
        {
            return Enumerator.EnumerateAudioEndPoints((NAudio.CoreAudioApi.DataFlow) dataFlow, (NAudio.CoreAudioApi.DeviceState) stateMask)
                .Select(device => new MMDevice(device)).ToList();
        }

        /// <summary>
        /// Also ends the notifications of the MMNotificationClient made on it.
        /// </summary>
        public void Dispose()
        {
            Enumerator.Dispose();
            IsDisposed = true;
        }
    }
}
