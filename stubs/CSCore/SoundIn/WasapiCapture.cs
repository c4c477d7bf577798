// Stand-in for the CSCore library's members that this program calls, handing the work to NAudio.
using System;
using CSCore.CoreAudioAPI;

namespace CSCore.SoundIn
{
    /// <summary>
    /// Records an input endpoint through NAudio's WASAPI capture. Set Device (the default input
    /// when unset), then Initialize, then Start.
    /// </summary>
    public class WasapiCapture : IDisposable
    {
        private readonly bool _eventSync;
        private readonly AudioClientShareMode _shareMode;
        private readonly int _latency;
        private MMDevice _device;
        private NAudio.CoreAudioApi.WasapiCapture _capture;

        /// <summary>
        /// Raised on the capture thread with each block of captured bytes, in WaveFormat.
        /// </summary>
        public event EventHandler<DataAvailableEventArgs> DataAvailable;

        public WasapiCapture(bool eventSync, AudioClientShareMode shareMode, int latency)
        {
            _eventSync = eventSync;
            _shareMode = shareMode;
            _latency = latency;
        }

        protected WasapiCapture()
        {
        }

        public MMDevice Device
        {
            get => _device ?? (_device = DefaultDevice());
            set => _device = value;
        }

        /// <summary>
        /// The endpoint's mix format; set by Initialize.
        /// </summary>
        public WaveFormat WaveFormat { get; private set; }

        public void Initialize()
        {
            _capture = CreateCapture(Device.Device);
            _capture.ShareMode = (NAudio.CoreAudioApi.AudioClientShareMode) _shareMode;
            _capture.DataAvailable += (s, e) =>
                DataAvailable?.Invoke(this, new DataAvailableEventArgs(e.Buffer, 0, e.BytesRecorded));
            WaveFormat = WaveFormat.From(_capture.WaveFormat);
        }

        public void Start()
        {
            _capture.StartRecording();
        }

        public void Stop()
        {
            _capture?.StopRecording();
        }

        /// <summary>
        /// Releases NAudio's capture and its audio client.
        /// </summary>
        public void Dispose()
        {
            _capture?.Dispose();
        }

        protected virtual MMDevice DefaultDevice()
        {
            return new MMDevice(NAudio.CoreAudioApi.WasapiCapture.GetDefaultCaptureDevice());
        }

        /// <summary>
        /// A latency of 0 or less takes NAudio's default buffer of 100 ms.
        /// </summary>
        protected virtual NAudio.CoreAudioApi.WasapiCapture CreateCapture(NAudio.CoreAudioApi.MMDevice device)
        {
            return new NAudio.CoreAudioApi.WasapiCapture(device, _eventSync, _latency > 0 ? _latency : 100);
        }
    }

    /// <summary>
    /// Records what an output endpoint plays (the default output when Device is unset).
    /// </summary>
    public class WasapiLoopbackCapture : WasapiCapture
    {
        public WasapiLoopbackCapture()
        {
        }

        protected override MMDevice DefaultDevice()
        {
            return new MMDevice(NAudio.Wave.WasapiLoopbackCapture.GetDefaultLoopbackCaptureDevice());
        }

        protected override NAudio.CoreAudioApi.WasapiCapture CreateCapture(NAudio.CoreAudioApi.MMDevice device)
        {
            return new NAudio.Wave.WasapiLoopbackCapture(device);
        }
    }

    public class DataAvailableEventArgs : EventArgs
    {
        internal DataAvailableEventArgs(byte[] data, int offset, int byteCount)
        {
            Data = data;
            Offset = offset;
            ByteCount = byteCount;
        }

        public byte[] Data { get; }

        public int Offset { get; }

        public int ByteCount { get; }
    }
}
