// Stand-in for the CSCore library's members that this program calls, handing the work to NAudio.
using System;
using CSCore.SoundIn;

namespace CSCore.Streams
{
    /// <summary>
    /// Buffers the bytes a capture delivers (up to one second; what does not fit is dropped) in
    /// NAudio's BufferedWaveProvider and hands them out by Read. The capture must be initialized
    /// first.
    /// </summary>
    public class SoundInSource : IWaveSource
    {
        private readonly NAudio.Wave.BufferedWaveProvider _buffer;

        public SoundInSource(WasapiCapture soundIn)
        {
            WaveFormat = soundIn.WaveFormat;
            _buffer = new NAudio.Wave.BufferedWaveProvider(WaveFormat.ToNAudio(), TimeSpan.FromSeconds(1))
            {
                DiscardOnBufferOverflow = true,
                ReadFully = false
            };
            soundIn.DataAvailable += (sender, e) => _buffer.AddSamples(e.Data, e.Offset, e.ByteCount);
        }

        public WaveFormat WaveFormat { get; }

        /// <summary>
        /// When true, Read pads with silence to the count asked for; when false it returns only
        /// the buffered bytes (0 when empty).
        /// </summary>
        public bool FillWithZeros
        {
            get => _buffer.ReadFully;
            set => _buffer.ReadFully = value;
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            return _buffer.Read(buffer.AsSpan(offset, count - count % WaveFormat.BlockAlign));
        }
    }
}
