// Stand-in for the CSCore library's members that this program calls, handing the work to NAudio.
using System;

namespace CSCore.CoreAudioAPI
{
    /// <summary>
    /// An endpoint's master volume and mute state.
    /// </summary>
    public class AudioEndpointVolume : IDisposable
    {
        private readonly NAudio.CoreAudioApi.AudioEndpointVolume _volume;

        private AudioEndpointVolume(NAudio.CoreAudioApi.AudioEndpointVolume volume)
        {
            _volume = volume;
        }

        public static AudioEndpointVolume FromDevice(MMDevice device)
        {
            return new AudioEndpointVolume(device.Device.AudioEndpointVolume);
        }

        public bool IsMuted => _volume.Mute;

        /// <summary>
        /// Master volume from 0 to 1.
        /// </summary>
        public float MasterVolumeLevelScalar => _volume.MasterVolumeLevelScalar;

        /// <summary>
        /// Releases nothing: NAudio's device keeps its volume object and releases it itself.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
