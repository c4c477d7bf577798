/*
 * Drives haptic output from two tabs, path mode and dot mode. In path mode, dragging with the left
 * button draws a polyline on PathModeCanvas and streams the normalized pointer position to the
 * vest under the key "_path". In dot mode, a 5 by 4 grid of clickable circles toggles intensities
 * into a 20-byte array, which is submitted whole under "_dot". The Power slider sets both the
 * intensity and the line thickness. Output stops when the control's visibility changes, when the
 * stroke ends, when the tab changes to path mode, or after the dot grid has been idle for a while.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Bhaptics.Tact;
using TorviLor.Utils;
using log4net;

// ReSharper disable RedundantExtendsListEntry
namespace TorviLor.Views {
    /// <summary>
    ///     Interaction logic for DrawingTest.xaml
    /// </summary>
    public partial class DrawingTest : UserControl {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(DrawingTest));

        /// <summary>
        /// Holds only the 20 clickable motors, so ClearDotCanvas can reset each of them; the
        /// background copies are not kept here.
        /// </summary>
        private readonly List<Motor> _motorList;
        /// <summary>
        /// The last submitted point and its time; Draw compares against these and updates them only
        /// when it submits.
        /// </summary>
        private int _prevX;
        private int _prevY;
        private long _prevTimeMillis;
        /// <summary>
        /// Indexed by Motor.Index (0 to 19), and each entry is that dot's intensity, with 0 meaning
        /// off.
        /// </summary>
        private byte[] _dotBytes = new byte[20];

        private readonly HapticFeedbackPlayer _hapticPlayer;

        private readonly ResourceDictionary _bhapticsResourceDictionary;

        public DrawingTest () {
            InitializeComponent ();

            _bhapticsResourceDictionary = new ResourceDictionary {
                Source = new Uri ("/TorviLor;component/Resources/Bhaptics.xaml", UriKind.RelativeOrAbsolute)
            };

            _hapticPlayer = AppCtx.Get<HapticFeedbackPlayer> ();

            IsVisibleChanged += (sender, args) => { TurnOff (); };
            // Plain mouse moves are ignored; only moves with the left button held extend the line.
            PathModeCanvas.MouseMove += (sender, args) => {
                if (args.LeftButton == MouseButtonState.Pressed) {
                    var c = sender as Canvas;
                    if (c == null) {
                        return;
                    }

                    Draw (c, args.GetPosition (c));
                }
            };

            // Releasing the button or leaving the canvas removes the line and stops output, so the
            // next drag starts a new polyline.
            PathModeCanvas.MouseUp += ClearCanvas;
            PathModeCanvas.MouseLeave += ClearCanvas;

            _motorList = new List<Motor> ();

            // The timer ticks every 3 s, but it clears only when more than 6 s have passed since
            // the last dot click or clear. A click at 0 s with ticks at 3, 6 and 9 s is cleared at
            // the 9 s tick at the earliest. refreshTimeMillis is a captured local shared with the
            // click handlers below.
            var dotResetTimer = new System.Timers.Timer {
                Interval = 3000
            };

            long refreshTimeMillis = CommonUtils.GetCurrentMillis ();
            dotResetTimer.Elapsed += delegate {
                var now = CommonUtils.GetCurrentMillis ();
                if (now - refreshTimeMillis > 6000) {
                    refreshTimeMillis = now;
                    // Elapsed is raised off the UI thread, so clearing the ellipses must be
                    // marshalled back to it.
                    Utilities.RunOnUiThread (() => { ClearDotCanvas (); });
                    
                }
            };

            // Runs only while the control is in view: a tab that is never opened, another tab or
            // a closed window leaves it stopped, so it does not keep the control alive.
            Loaded += delegate { dotResetTimer.Start (); };
            Unloaded += delegate { dotResetTimer.Stop (); };

            // Creates 20 motors in row-major order, so the index is row * 4 + column.
            for (int row = 0; row < 5; row++) {
                for (int column = 0; column < 4; column++) {
                    var motor = new Motor (row, column, Power);
                    motor.Ellipse.MouseDown += (sender, args) => {
                        try {
                            motor.Toggle ();
                            // Each click sends the whole grid again: all nonzero entries are
                            // turned into DotPoints and resubmitted for 10000 ms, and zero entries
                            // are left out.
                            _dotBytes[motor.Index] = motor.Value;

                            var points = new List<DotPoint> ();
                            for (var i = 0; i < _dotBytes.Length; i++) {
                                if (_dotBytes[i] > 0) {
                                    points.Add (new DotPoint (i, _dotBytes[i]));
                                }
                            }
                            _hapticPlayer.Submit ("_dot", PositionType.Vest, points, 10000);
                            // Restarts the idle clock, so the timer does not clear a grid that was
                            // just changed.
                            refreshTimeMillis = CommonUtils.GetCurrentMillis ();
                        } catch (Exception e) {
                            _logger.Error ($"Exception : {e.Message}", e);
                        }
                    };

                    DotCanvas.Children.Add (motor.Label);
                    DotCanvas.Children.Add (motor.Ellipse);
                    _motorList.Add (motor);

                    // Drawn at the same spot on Background but never wired or stored, so clicks
                    // and clears never touch it.
                    var dummy = new Motor (row, column, Power);
                    Background.Children.Add (dummy.Ellipse);
                }
            }

            // Shown again only when MenuSelected sees the dot tab selected.
            EraseButton.Visibility = Visibility.Hidden;
        }

        private void ClearCanvas (object sender, MouseEventArgs e) {
            var canvas = sender as Canvas;
            if (canvas == null) {
                return;
            }

            // Emptying the canvas makes Draw create a fresh polyline on the next move.
            canvas.Children.RemoveRange (0, canvas.Children.Count);
            TurnOff ();
        }

        /// <summary>
        /// Fire-and-forget: callers continue at once, and both keys are turned off after a 20 ms
        /// delay whichever mode is active.
        /// </summary>
        private async void TurnOff () {
            _logger.Debug ("Play(Empty)");
            await System.Threading.Tasks.Task.Delay (20);
            _hapticPlayer.TurnOff ("_dot");
            _hapticPlayer.TurnOff ("_path");
        }

        /// <summary>
        /// The canvas's only child is the polyline created on the first move. Its thickness is 2 +
        /// Power / 5, so a power of 50 gives 12.
        /// </summary>
        private void Draw (Canvas canvas, Point currentPoint) {
            var currentTimeMillis = CommonUtils.GetCurrentMillis ();
            Polyline line;
            if (canvas.Children.Count == 0) {
                line = new Polyline {
                    Stroke = (Brush) _bhapticsResourceDictionary[
                        "BhapticsYelloBrush"
                    ],
                    StrokeThickness = 2 + Power.Value / 5,
                    Points = new PointCollection (),
                    FillRule = FillRule.EvenOdd,
                    StrokeLineJoin = PenLineJoin.Round
                };
                canvas.Children.Add (line);
            }

            line = (Polyline) canvas.Children[0];

            var x = (int) currentPoint.X;
            var y = (int) currentPoint.Y;

            // Compared in whole pixels against the last submitted point, so moves inside the same
            // pixel add nothing.
            if (y == _prevY && x == _prevX) {
                return;
            }

            // The point is drawn even when the throttle below skips the haptic submit.
            line.Points.Add (currentPoint);

            // Submits are at least 5 ms apart; moves closer in time only extend the line.
            if (Math.Abs (currentTimeMillis - _prevTimeMillis) < 5) {
                return;
            }

            // Position is a fraction of the canvas rounded to two places, then clamped to 0 to 1.
            // For example, x = 150 on a 300-wide canvas gives 0.5.
            double xRatio = Math.Round (x / canvas.ActualWidth, 2);
            double yRatio = Math.Round (y / canvas.ActualHeight, 2);

            float px = (float) Math.Max (0, Math.Min (1, xRatio));
            float py = (float) Math.Max (0, Math.Min (1, yRatio));
            _hapticPlayer.Submit ("_path", PositionType.Vest, new PathPoint (px, py, (int) Power.Value, 3), 200);

            _prevX = x;
            _prevY = y;
            _prevTimeMillis = currentTimeMillis;
        }

        private void ClickErase (object sender, RoutedEventArgs e) {
            ClearDotCanvas ();
        }

        /// <summary>
        /// Turns every motor off, replaces the byte array with all zeros and stops output, so the
        /// next click starts from an empty grid.
        /// </summary>
        private void ClearDotCanvas () {
            foreach (var motor in _motorList) {
                motor.TurnOff ();
            }

            _dotBytes = new byte[20];

            TurnOff ();
        }

        /// <summary>
        /// One grid cell: a circle plus a number label, with its on/off state and intensity.
        /// </summary>
        private class Motor {
            public readonly Ellipse Ellipse;
            public readonly Label Label;
            public readonly int Index;
            private readonly Slider _power;
            public byte Value { get; private set; }

            private SolidColorBrush borderBrush = new SolidColorBrush (Color.FromRgb (74, 74, 74));
            private SolidColorBrush ColorOff = new SolidColorBrush (Color.FromArgb (100, 255, 255, 255));

            public Motor (int row, int column, Slider power) {
                Ellipse = new Ellipse ();
                // For example, row 2, column 1 gives index 9, and the label shows 10.
                Index = row * 4 + column;
                _power = power;
                Value = 0;

                const double size = 30.0;
                double offset = size;
                Ellipse.Width = size;
                Ellipse.Height = size;
                Ellipse.Fill = ColorOff;
                Ellipse.Stroke = borderBrush;
                // Cells are 60 px apart with a 30 px margin: column 2 sits at 2 * 30 + 2 * 30 + 30
                // = 150.
                Canvas.SetLeft (Ellipse, column * size + column * 30 + size);
                Canvas.SetTop (Ellipse, offset + row * size + row * 30);

                Label = new Label {
                    Foreground = new SolidColorBrush (Color.FromArgb (255, 255, 204, 0)),
                    Content = Index + 1,
                    FontSize = 15,
                    Height = size,
                    HorizontalContentAlignment = HorizontalAlignment.Center,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Width = size,
                    VerticalAlignment = VerticalAlignment.Top,
                    HorizontalAlignment = HorizontalAlignment.Left
                };
                Canvas.SetLeft (Label, column * size + column * 30 + size);
                Canvas.SetTop (Label, offset + row * size + row * 30);
            }

            internal void Toggle () {
                // A cell counts as off only while its fill is this instance's ColorOff brush;
                // TurnOff and Toggle assign that same brush back.
                if (Ellipse.Fill.Equals (ColorOff)) {
                    Value = (byte) _power.Value;

                    // Alpha scales with the power value: a power of 40 gives 40 * 255 / 100 = 102.
                    var opacity = Value * 255 / 100;
                    Ellipse.Fill = new SolidColorBrush (Color.FromArgb ((byte) opacity, 255, 204, 0));
                } else {
                    Value = 0;
                    Ellipse.Fill = ColorOff;
                }
            }

            public void TurnOff () {
                Value = 0;
                Ellipse.Fill = ColorOff;
            }
        }

        /// <summary>
        /// e.Source is checked because SelectionChanged also bubbles up from nested selectors.
        /// Switching to path mode clears the dot grid so the two outputs do not mix.
        /// </summary>
        private void MenuSelected (object sender, SelectionChangedEventArgs e) {
            if (e.Source is TabControl) {
                if (DotModeGrid.IsSelected) {
                    EraseButton.Visibility = Visibility.Visible;
                } else if (PathModeGrid.IsSelected) {
                    ClearDotCanvas ();
                    EraseButton.Visibility = Visibility.Hidden;
                }
            }
        }
    }
}
