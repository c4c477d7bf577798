// Stand-in for the CSCore library's members that this program calls, handing the work to NAudio.
using CSCore.Utils;

namespace CSCore
{
    /// <summary>
    /// The format of a stream: its channels, sample rate and sample encoding.
    /// </summary>
    public class WaveFormat
    {
        internal WaveFormat(int sampleRate, int bitsPerSample, int channels, bool isFloat)
        {
            SampleRate = sampleRate;
            BitsPerSample = bitsPerSample;
            Channels = channels;
            IsFloat = isFloat;
        }

        public int Channels { get; }

        public int SampleRate { get; }

        public int BytesPerSecond => SampleRate * BlockAlign;

        internal int BitsPerSample { get; }

        /// <summary>
        /// True for IEEE float samples, false for integer PCM.
        /// </summary>
        internal bool IsFloat { get; }

        /// <summary>
        /// Bytes of one frame (one sample of every channel).
        /// </summary>
        internal int BlockAlign => Channels * BitsPerSample / 8;

        /// <summary>
        /// The same format as NAudio gives it.
        /// </summary>
        internal NAudio.Wave.WaveFormat ToNAudio()
        {
            return IsFloat
                ? NAudio.Wave.WaveFormat.CreateIeeeFloatWaveFormat(SampleRate, Channels)
                : new NAudio.Wave.WaveFormat(SampleRate, BitsPerSample, Channels);
        }

        /// <summary>
        /// Takes over an NAudio format; an extensible format is read as the plain one it wraps.
        /// </summary>
        internal static WaveFormat From(NAudio.Wave.WaveFormat format)
        {
            var standard = format is NAudio.Wave.WaveFormatExtensible extensible ? extensible.ToStandardWaveFormat() : format;
            return new WaveFormat(standard.SampleRate, standard.BitsPerSample, standard.Channels,
                standard.Encoding == NAudio.Wave.WaveFormatEncoding.IeeeFloat);
        }
    }

    /// <summary>
    /// A stream of bytes in its WaveFormat.
    /// </summary>
    public interface IWaveSource
    {
        WaveFormat WaveFormat { get; }

        /// <summary>
        /// Reads up to count bytes (whole frames); returns the number read, 0 when none are ready.
        /// </summary>
        int Read(byte[] buffer, int offset, int count);
    }

    /// <summary>
    /// A stream of float samples from -1 to 1, channels interleaved.
    /// </summary>
    public interface ISampleSource
    {
        WaveFormat WaveFormat { get; }

        int Read(float[] buffer, int offset, int count);
    }

    public static class FluentExtensions
    {
        /// <summary>
        /// Reads the bytes of waveSource as float samples.
        /// </summary>
        public static ISampleSource ToSampleSource(this IWaveSource waveSource)
        {
            return new WaveToSampleSource(waveSource);
        }

        /// <summary>
        /// Reads the samples of sampleSource as integer PCM bytes of the given size (8, 16, 24 or 32).
        /// </summary>
        public static IWaveSource ToWaveSource(this ISampleSource sampleSource, int bits)
        {
            return new SampleToWaveSource(sampleSource, bits);
        }
    }
}
