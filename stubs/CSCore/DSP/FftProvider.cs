// Stand-in for the CSCore library's members that this program calls, handing the work to NAudio.
using System;
using NAudio.Dsp;

namespace CSCore.DSP
{
    /// <summary>
    /// Number of samples an FFT takes.
    /// </summary>
    public enum FftSize
    {
        Fft4096 = 4096
    }

    /// <summary>
    /// Keeps the newest FftSize samples and turns them into a magnitude spectrum on request.
    /// </summary>
    public class FftProvider
    {
        private readonly float[] _samples;
        private readonly int _exponent;
        private readonly WindowFunction _window = (index, width) => (float) FastFourierTransform.HannWindow(index, width);
        private int _next;
        private bool _newDataAvailable;

        /// <summary>
        /// channels is the source's channel count; frames arrive through Add already split into
        /// left and right.
        /// </summary>
        public FftProvider(int channels, FftSize fftSize)
        {
            FftSize = fftSize;
            _samples = new float[(int) fftSize];
            _exponent = (int) Math.Log((int) fftSize, 2);
        }

        public FftSize FftSize { get; }

        /// <summary>
        /// Adds one frame as the mean of its two channels, replacing the oldest sample.
        /// </summary>
        public virtual void Add(float left, float right)
        {
            lock (_samples)
            {
                _samples[_next] = (left + right) / 2f;
                _next = (_next + 1) % _samples.Length;
                _newDataAvailable = true;
            }
        }

        /// <summary>
        /// Fills fftResultBuffer (at least FftSize long) with the magnitudes of the FFT of the
        /// newest FftSize samples, oldest first and Hann-windowed; samples never added count as 0.
        /// The forward FFT is scaled by 1/FftSize. Returns whether samples were added since the
        /// last call.
        /// </summary>
        public bool GetFftData(float[] fftResultBuffer)
        {
            var data = new Complex[_samples.Length];
            bool result;
            lock (_samples)
            {
                for (int i = 0; i < data.Length; i++)
                    data[i].X = _samples[(_next + i) % _samples.Length] * _window(i, data.Length);
                result = _newDataAvailable;
                _newDataAvailable = false;
            }

            FastFourierTransform.FFT(true, _exponent, data);
            for (int i = 0; i < data.Length; i++)
                fftResultBuffer[i] = (float) Math.Sqrt(data[i].X * data[i].X + data[i].Y * data[i].Y);
            return result;
        }
    }
}
