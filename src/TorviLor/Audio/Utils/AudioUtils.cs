/*
 * Reads a device's master volume as a scalar from 0 to 1, used for volume coupling.
 */
using CSCore.CoreAudioAPI;

namespace TorviLor.Audio.Utils
{
    internal class AudioUtils
    {
        private static readonly log4net.ILog Logger = log4net.LogManager.GetLogger(typeof(AudioUtils));
        /// <summary>
        /// A null device or a muted endpoint gives 0; otherwise the result is
        /// MasterVolumeLevelScalar. Any exception is logged and 1.0 is returned, which is full
        /// volume.
        /// </summary>
        public static float GetVolume(MMDevice device)
        {
            try
            {
                if (device == null) return 0;

                try
                {
                    using (AudioEndpointVolume audioEndpointVolume = AudioEndpointVolume.FromDevice(device))
                    {
                        if (audioEndpointVolume.IsMuted)
                            return 0;
                        return audioEndpointVolume.MasterVolumeLevelScalar;
                    }
                }
                catch (System.Exception e)
                {
                    Logger.Error("GetVolume() " + e.Message);
                }
                

            }
            catch (System.Exception e)
            {
                Logger.Error("GetVolume() " + e.Message);
            }
            

            return 1.0f;
        }

    }
}
