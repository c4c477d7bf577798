// Stand-in for the CSCore library's members that this program calls, handing the work to NAudio.
using System;

namespace CSCore.Utils
{
    /// <summary>
    /// Turns bytes of 32-bit float or 8/16/24/32-bit integer PCM into float samples.
    /// </summary>
    internal class WaveToSampleSource : ISampleSource
    {
        private readonly IWaveSource _source;
        private readonly int _bytesPerSample;
        private byte[] _bytes = new byte[0];

        public WaveToSampleSource(IWaveSource source)
        {
            var format = source.WaveFormat;
            if (format.IsFloat ? format.BitsPerSample != 32 : !IsPcmSize(format.BitsPerSample))
                throw new NotSupportedException("Unsupported sample format: " + format.BitsPerSample + " bits");
            _source = source;
            _bytesPerSample = format.BitsPerSample / 8;
            WaveFormat = new WaveFormat(format.SampleRate, 32, format.Channels, true);
        }

        public WaveFormat WaveFormat { get; }

        public int Read(float[] buffer, int offset, int count)
        {
            int needed = count * _bytesPerSample;
            if (_bytes.Length < needed)
                _bytes = new byte[needed];

            int samples = _source.Read(_bytes, 0, needed) / _bytesPerSample;
            for (int i = 0; i < samples; i++)
                buffer[offset + i] = ToSample(_bytes, i * _bytesPerSample);
            return samples;
        }

        private float ToSample(byte[] bytes, int index)
        {
            if (_source.WaveFormat.IsFloat)
                return BitConverter.ToSingle(bytes, index);
            switch (_bytesPerSample)
            {
                case 1:
                    return (bytes[index] - 128) / 128f;
                case 2:
                    return BitConverter.ToInt16(bytes, index) / 32768f;
                case 3:
                    return (bytes[index] | bytes[index + 1] << 8 | (sbyte) bytes[index + 2] << 16) / 8388608f;
                default:
                    return BitConverter.ToInt32(bytes, index) / 2147483648f;
            }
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
