// Stand-in for the CSCore library's members that this program calls, handing the work to NAudio.
using System;
using CSCore.SoundIn;

namespace CSCore.Streams
{
    /// <summary>
    /// Buffers the bytes a capture delivers (up to one second; what does not fit is dropped) and
    /// hands them out by Read. The capture must be initialized first.
    /// </summary>
    public class SoundInSource : IWaveSource
    {
        private readonly byte[] _buffer;
        private int _count;

        public SoundInSource(WasapiCapture soundIn)
        {
            WaveFormat = soundIn.WaveFormat;
            _buffer = new byte[WaveFormat.BytesPerSecond];
            soundIn.DataAvailable += OnDataAvailable;
        }

        public WaveFormat WaveFormat { get; }

        /// <summary>
        /// When true, Read pads with silence to the count asked for; when false it returns only
        /// the buffered bytes (0 when empty).
        /// </summary>
        public bool FillWithZeros { get; set; }

        public int Read(byte[] buffer, int offset, int count)
        {
            count -= count % WaveFormat.BlockAlign;
            lock (_buffer)
            {
                int read = Math.Min(count, _count);
                Buffer.BlockCopy(_buffer, 0, buffer, offset, read);
                Buffer.BlockCopy(_buffer, read, _buffer, 0, _count - read);
                _count -= read;
                if (!FillWithZeros)
                    return read;
                Array.Clear(buffer, offset + read, count - read);
                return count;
            }
        }

        private void OnDataAvailable(object sender, DataAvailableEventArgs e)
        {
            lock (_buffer)
            {
                int length = Math.Min(e.ByteCount, _buffer.Length - _count);
                length -= length % WaveFormat.BlockAlign;
                Buffer.BlockCopy(e.Data, e.Offset, _buffer, _count, length);
                _count += length;
            }
        }
    }
}
