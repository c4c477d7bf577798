using CSCore.DSP;

namespace AudioTest
{
    /// <summary>
    /// Supplies FFT data and maps frequencies to band indices for spectrum consumers.
    /// </summary>
    public interface ISpectrumProvider
    {
        /// <summary>
        /// copy the fft buffer into an array of floats
        /// </summary>
        bool GetFftData(float[] fftBuffer, object context);

        /// <summary>
        /// Returns the fft band index of a specified frequency in hertz
        /// </summary>
        int GetFftBandIndex(float frequency);
    }

    /// <summary>
    /// Player's generators use Sqrt.
    /// </summary>
    public enum ScalingStrategy
    {
        Decibel,
        Linear,
        Sqrt
    }
}
