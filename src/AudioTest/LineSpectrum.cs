/*
 * Draws the spectrum as Border elements on CanvasElement, each bar's height being its bottom
 * border thickness from CalculateSpectrumPoints. The colour overload reads the canvas size, the
 * size overload refreshes the bar layout when that size changed and reads FFT data, and the
 * internal method creates the bars once, then only updates their thickness and brush.
 * CanvasElement must be set before either overload is called.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CSCore.DSP;

namespace AudioTest
{
    public class LineSpectrum : SpectrumBase
    {
        private int _barCount;
        private double _barSpacing;
        private double _barWidth;
        private Size _currentSize;
        private SolidColorBrush _brushColor = Brushes.SkyBlue;
        /// <summary>
        /// Borders currently on the canvas, reused each frame instead of adding new children.
        /// </summary>
        private List<Border> rectangles;

        public LineSpectrum(FftSize fftSize)
        {
            FftSize = fftSize;
        }

        [System.ComponentModel.Browsable(false)]
        public double BarWidth
        {
            get
            {
                return _barWidth;
            }
        }

        public Canvas CanvasElement { get; set; }

        public SolidColorBrush BrushColor
        {
            get { return _brushColor; }
            set
            {
                _brushColor = value;
            }
        }

        public double BarSpacing
        {
            get
            {
                return _barSpacing;
            }
            set
            {
                if (value < 0)
                    throw new ArgumentOutOfRangeException("value");

                _barSpacing = value;
                UpdateFrequencyMapping();
                RaisePropertyChanged("BarSpacing");
                RaisePropertyChanged("BarWidth");
            }
        }

        public int BarCount
        {
            get
            {
                return _barCount;
            }
            set
            {
                if (value <= 0)
                    throw new ArgumentOutOfRangeException("value");

                _barCount = value;
                // BarCount also becomes the base class's SpectrumResolution.
                SpectrumResolution = value;
                UpdateFrequencyMapping();
                RaisePropertyChanged("BarCount");
                RaisePropertyChanged("BarWidth");
            }
        }

        [System.ComponentModel.Browsable(false)]
        public Size CurrentSize
        {
            get { return _currentSize; }
            protected set
            {
                _currentSize = value;
                RaisePropertyChanged("CurrentSize");
            }
        }

        /// <summary>
        /// Returns null for a size with zero width or height, and an empty list when no FFT data is
        /// read; bars from earlier frames then stay on the canvas.
        /// </summary>
        public List<Border> CreateSpectrumLine(Size size, Brush brush, Color background, bool highQuality)
        {
            if (!UpdateFrequencyMappingIfNecessary(size))
                return null;

            float[] fftBuffer = new float[(int)FftSize];

            //pass the fft data to the spectrum result processor
            if (SpectrumProvider.GetFftData(fftBuffer, this))
            {
                return CreateSpectrumLineInternal(fftBuffer, size, brush);
            }

            return new List<Border>();
        }

        /// <summary>
        /// Bars are painted with color1 as a solid brush; for a zero-sized canvas this overload
        /// returns an empty list, not null.
        /// </summary>
        public List<Border> CreateSpectrumLine(Color color1, Color color2, Color background, bool highQuality)
        {
            var size = new Size(CanvasElement.ActualWidth, CanvasElement.ActualHeight);

            if (!UpdateFrequencyMappingIfNecessary(size))
                return new List<Border>();

            var brush = new SolidColorBrush(color1);

            return CreateSpectrumLine(size, brush, background, highQuality);
        }

        private List<Border> CreateSpectrumLineInternal(float[] fftBuffer, Size size, Brush brush)
        {
            var height = size.Height;

            var spectrumPoints = CalculateSpectrumPoints(height, fftBuffer);

            // The bars are created and positioned once, and again when BarCount changes the number
            // of points. Later changes to size or BarSpacing alone do not rebuild or move them.
            if (rectangles == null || rectangles.Count != spectrumPoints.Length)
            {
                // Old bars leave the canvas first, so the children on the canvas match the new
                // point count.
                rectangles?.ForEach(CanvasElement.Children.Remove);
                rectangles = new List<Border>();
                foreach (var p in spectrumPoints)
                {
                    var i = p.SpectrumPointIndex;
                    var graphic = new Border()
                    {
                        BorderBrush = _brushColor,
                        Width = _barWidth,
                        VerticalAlignment = VerticalAlignment.Top,
                        Height = height
                    };
                    graphic.VerticalAlignment = VerticalAlignment.Bottom;
                    rectangles.Add(graphic);
                    CanvasElement.Children.Add(graphic);
                    // Bar i sits after i+1 gaps and i widths, plus half a width: spacing 5 and
                    // width 19.75 put bar 0 at 14.875, truncated to 14.
                    var x = BarSpacing * (i + 1) + _barWidth * i + _barWidth / 2;
                    Canvas.SetLeft(graphic, (int)x);
                }
            }

            for (int i = 0; i < spectrumPoints.Length; i++)
            {
                var spectrumPointData = spectrumPoints[i];
                // Only the bottom border is thick, so this value sets the drawn bar height in the
                // canvas's units.
                rectangles[i].BorderThickness = new Thickness(0, 0, 0, spectrumPointData.Value);
                rectangles[i].BorderBrush = brush;
            }

            return rectangles;
        }

        protected  override void UpdateFrequencyMapping()
        {
            // Width left after BarCount+1 gaps, split evenly: width 500, spacing 5 and 20 bars
            // give (500 - 105) / 20 = 19.75; the floor keeps it positive when the gaps fill the
            // width.
            _barWidth = Math.Max(((_currentSize.Width - BarSpacing * (BarCount + 1)) / BarCount), 0.00001);   // abs min value 1.0E-05;

            base.UpdateFrequencyMapping();
        }

        /// <summary>
        /// Recomputes the mapping only when the size differs from the last one, and reports whether
        /// the size is drawable.
        /// </summary>
        private bool UpdateFrequencyMappingIfNecessary(Size newSize)
        {
            if (newSize != CurrentSize)
            {
                CurrentSize = newSize;
                UpdateFrequencyMapping();
            }

            return newSize.Width > 0 && newSize.Height > 0;
        }
    }
}
