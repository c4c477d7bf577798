// Stand-in for the CSCore library's members that this program calls, handing the work to NAudio.
namespace CSCore.CoreAudioAPI
{
    /// <summary>
    /// Direction of an endpoint's audio (same numbers as NAudio's).
    /// </summary>
    public enum DataFlow
    {
        Render = 0,
        Capture = 1,
        All = 2
    }

    /// <summary>
    /// Endpoint states to enumerate (same bits as NAudio's).
    /// </summary>
    public enum DeviceState
    {
        Active = 1
    }

    public enum AudioClientShareMode
    {
        Shared = 0
    }

    /// <summary>
    /// An audio endpoint (output or input), wrapping NAudio's.
    /// </summary>
    public class MMDevice
    {
        internal MMDevice(NAudio.CoreAudioApi.MMDevice device)
        {
            Device = device;
        }

        internal NAudio.CoreAudioApi.MMDevice Device { get; }

        public string DeviceID => Device.ID;

        public string FriendlyName => Device.FriendlyName;

        public DataFlow DataFlow => (DataFlow) Device.DataFlow;

        /// <summary>
        /// The name shown in the settings' device list.
        /// </summary>
        public override string ToString()
        {
            return FriendlyName;
        }
    }
}
