// Stand-in for the CSCore library's members that this program calls, handing the work to NAudio.
using System;

namespace CSCore.Utils
{
    /// <summary>
    /// Turns bytes of 32-bit float or 8/16/24/32-bit integer PCM into float samples, through
    /// NAudio's converter for the format.
    /// </summary>
    internal class WaveToSampleSource : ISampleSource, NAudio.Wave.IWaveProvider
    {
        private readonly IWaveSource _source;
        private readonly NAudio.Wave.WaveFormat _sourceFormat;
        private readonly NAudio.Wave.ISampleProvider _samples;
        private byte[] _bytes = new byte[0];

        public WaveToSampleSource(IWaveSource source)
        {
            var format = source.WaveFormat;
            if (format.IsFloat ? format.BitsPerSample != 32 : !IsPcmSize(format.BitsPerSample))
                throw new NotSupportedException("Unsupported sample format: " + format.BitsPerSample + " bits");
            _source = source;
            _sourceFormat = format.ToNAudio();
            _samples = NAudio.Wave.WaveExtensionMethods.ToSampleProvider(this);
            WaveFormat = new WaveFormat(format.SampleRate, 32, format.Channels, true);
        }

        public WaveFormat WaveFormat { get; }

        NAudio.Wave.WaveFormat NAudio.Wave.IWaveProvider.WaveFormat => _sourceFormat;

        public int Read(float[] buffer, int offset, int count)
        {
            return _samples.Read(buffer.AsSpan(offset, count));
        }

        /// <summary>
        /// The source's bytes, as NAudio's converter asks for them.
        /// </summary>
        int NAudio.Wave.IWaveProvider.Read(Span<byte> buffer)
        {
            if (_bytes.Length < buffer.Length)
                _bytes = new byte[buffer.Length];
            int read = _source.Read(_bytes, 0, buffer.Length);
            _bytes.AsSpan(0, read).CopyTo(buffer);
            return read;
        }

        internal static bool IsPcmSize(int bits)
        {
            return bits == 8 || bits == 16 || bits == 24 || bits == 32;
        }
    }

    /// <summary>
    /// Turns float samples into little-endian integer PCM bytes (8-bit unsigned, wider signed),
    /// clipping them to -1..1.
    /// </summary>
    internal class SampleToWaveSource : IWaveSource
    {
        private readonly ISampleSource _source;
        private readonly int _bytesPerSample;
        private float[] _samples = new float[0];

        public SampleToWaveSource(ISampleSource source, int bits)
        {
            if (!WaveToSampleSource.IsPcmSize(bits))
                throw new ArgumentOutOfRangeException(nameof(bits));
            _source = source;
            _bytesPerSample = bits / 8;
            // Here 32 bits give signed integer PCM, unlike CSCore, whose ToWaveSource with 32 bits
            // gives IEEE float samples.
            WaveFormat = new WaveFormat(source.WaveFormat.SampleRate, bits, source.WaveFormat.Channels, false);
        }

        public WaveFormat WaveFormat { get; }

        public int Read(byte[] buffer, int offset, int count)
        {
            int needed = count / _bytesPerSample;
            if (_samples.Length < needed)
                _samples = new float[needed];

            int samples = _source.Read(_samples, 0, needed);
            long max = (1L << (_bytesPerSample * 8 - 1)) - 1;
            for (int i = 0; i < samples; i++)
            {
                long value = (long) (Math.Max(-1f, Math.Min(1f, _samples[i])) * max);
                if (_bytesPerSample == 1)
                    value += 128;
                for (int b = 0; b < _bytesPerSample; b++)
                    buffer[offset + i * _bytesPerSample + b] = (byte) (value >> (8 * b));
            }
            return samples * _bytesPerSample;
        }
    }
}
