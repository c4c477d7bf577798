using CSCore.DSP;

namespace AudioTest
{
    /// <summary>
    /// What a spectrum consumer reads: the FFT size and the provider of the FFT data. The display
    /// settings (average, log scale, scaling) are kept for the caller; nothing here reads them.
    /// </summary>
    public class SpectrumBase
    {
        public FftSize FftSize { get; protected set; }

        public ISpectrumProvider SpectrumProvider { get; set; }

        public bool UseAverage { get; set; }

        public bool IsXLogScale { get; set; }

        public ScalingStrategy ScalingStrategy { get; set; }
    }
}
