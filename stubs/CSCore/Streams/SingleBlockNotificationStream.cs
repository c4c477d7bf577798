// Stand-in for the CSCore library's members that this program calls, handing the work to NAudio.
using System;

namespace CSCore.Streams
{
    /// <summary>
    /// Passes samples through unchanged and raises SingleBlockRead for every frame read.
    /// </summary>
    public class SingleBlockNotificationStream : ISampleSource
    {
        private readonly ISampleSource _source;

        /// <summary>
        /// Raised per frame: Left is the first channel, Right the second (the same as Left for
        /// mono); further channels are not reported.
        /// </summary>
        public event EventHandler<SingleBlockReadEventArgs> SingleBlockRead;

        public SingleBlockNotificationStream(ISampleSource source)
        {
            _source = source;
        }

        public WaveFormat WaveFormat => _source.WaveFormat;

        public int Read(float[] buffer, int offset, int count)
        {
            int channels = WaveFormat.Channels;
            int read = _source.Read(buffer, offset, count - count % channels);
            for (int i = offset; i + channels <= offset + read; i += channels)
                SingleBlockRead?.Invoke(this, new SingleBlockReadEventArgs(buffer[i], buffer[channels > 1 ? i + 1 : i]));
            return read;
        }
    }

    public class SingleBlockReadEventArgs : EventArgs
    {
        internal SingleBlockReadEventArgs(float left, float right)
        {
            Left = left;
            Right = right;
        }

        public float Left { get; }

        public float Right { get; }
    }
}
