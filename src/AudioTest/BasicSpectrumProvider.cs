using CSCore.DSP;

namespace AudioTest
{
    /// <summary>
    /// An FFT provider that knows its sample rate, so frequencies map to FFT bins.
    /// </summary>
    public class BasicSpectrumProvider : FftProvider, ISpectrumProvider
    {
        private readonly int _sampleRate;

        public BasicSpectrumProvider(int channels, int sampleRate, FftSize fftSize) : base(channels, fftSize)
        {
            _sampleRate = sampleRate;
        }

        /// <summary>
        /// Fills fftBuffer with the magnitudes of the newest samples; true when samples were added
        /// since the last read. Each provider has one reader, so context is not needed to tell
        /// readers apart.
        /// </summary>
        public bool GetFftData(float[] fftBuffer, object context)
        {
            return GetFftData(fftBuffer);
        }

        /// <summary>
        /// Bin of the frequency: bins are sampleRate / FftSize wide, e.g. 60 Hz at 48 kHz with
        /// 4096 samples gives bin 5.
        /// </summary>
        public int GetFftBandIndex(float frequency)
        {
            return (int) (frequency * (int) FftSize / _sampleRate);
        }
    }
}
