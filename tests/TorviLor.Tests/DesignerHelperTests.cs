/*
 * Checks DesignerHelper's conversions: scaling a whole Project into a new copy, splitting a side
 * position between the vest halves, and turning a vest path point by a rotation. DotProject builds
 * one track with one effect that has dot feedback on VestFront and path feedback on VestBack, so
 * one ConvertTo call covers both kinds.
 */
using System.Collections.Generic;
using Bhaptics.Tact;
using TorviLor.Designer;
using Xunit;

namespace TorviLor.Tests
{
    public class DesignerHelperTests
    {
        /// <summary>
        /// Every number here is known, so the scaled results can be worked out by hand: times 100,
        /// 200, 200 and 50, and intensities 0.8 and 0.3.
        /// </summary>
        private static Project DotProject()
        {
            var effect = new Effect { StartTime = 100, OffsetTime = 200 };
            effect.Modes[PositionType.VestFront] = new HapticEffectMode
            {
                Mode = FeedbackMode.DOT_MODE,
                DotMode = new DotMode
                {
                    Feedback = new[]
                    {
                        new DotModeObject
                        {
                            StartTime = 0, EndTime = 200,
                            PointList = new[] { new DotModeObjectCollection { Index = 3, Intensity = 0.8f } }
                        }
                    }
                }
            };
            effect.Modes[PositionType.VestBack] = new HapticEffectMode
            {
                Mode = FeedbackMode.PATH_MODE,
                PathMode = new PathMode
                {
                    Feedback = new[]
                    {
                        new PathModeObject
                        {
                            PointList = new[] { new PathModeObjectCollection { X = 0.5f, Y = 0.5f, Intensity = 0.3f, Time = 50 } }
                        }
                    }
                }
            };
            var project = new Project();
            project.Tracks.Add(new Track { Effects = new List<Effect> { effect } });
            return project;
        }

        [Fact]
        public void ConvertToScalesTimesAndCapsIntensityWithoutChangingItsInput()
        {
            var project = DotProject();

            // The asserts show that the second ScaleOption value multiplies times and the first
            // multiplies intensities: 100 becomes 150, 200 becomes 300, 50 becomes 75, and 0.3
            // becomes 0.6.
            var scaled = DesignerHelper.ConvertTo(project, new ScaleOption(2, 1.5f));

            var effect = scaled.Tracks[0].Effects[0];
            Assert.Equal(150, effect.StartTime);
            Assert.Equal(300, effect.OffsetTime);
            var dot = effect.Modes[PositionType.VestFront].DotMode.Feedback[0];
            Assert.Equal(300, dot.EndTime);
            // 0.8 times 2 is 1.6, which ConvertTo caps at 1.
            Assert.Equal(1f, dot.PointList[0].Intensity);
            var path = effect.Modes[PositionType.VestBack].PathMode.Feedback[0].PointList[0];
            Assert.Equal(75, path.Time);
            // Compared to three decimals, so float rounding in the scaling does not fail the
            // check.
            Assert.Equal(0.6f, path.Intensity, 3);

            // The input project keeps its old values, so ConvertTo works on a copy and the input
            // can be reused.
            var original = project.Tracks[0].Effects[0];
            Assert.Equal(100, original.StartTime);
            Assert.Equal(0.8f, original.Modes[PositionType.VestFront].DotMode.Feedback[0].PointList[0].Intensity);
        }

        [Fact]
        public void BackwardSplitsTheSidesBetweenFrontAndBack()
        {
            // An argument of 4 maps to both vest halves, each with 0.5 as its second component. An
            // argument of 2 maps to the front half only, with 0.5 as its first component.
            var side = DesignerHelper.Backward(4f);
            Assert.Equal(0.5f, side[PositionType.VestFront].Item2);
            Assert.Equal(0.5f, side[PositionType.VestBack].Item2);

            var front = DesignerHelper.Backward(2f);
            Assert.Single(front);
            Assert.Equal(0.5f, front[PositionType.VestFront].Item1);
        }

        [Fact]
        public void ConvertWithOptionTurnsAVestPointAroundTheBody()
        {
            // A quarter turn moves the middle of the front to the side, shared by both halves.
            var turned = DesignerHelper.ConvertWithOption(PositionType.VestFront, new PathPoint(0.5f, 0.5f, 100), new RotationOption(90, 0));
            // The intensity of 100 is split evenly, 50 to each half, rather than copied to both.
            Assert.Equal(2, turned.Count);
            Assert.Equal(50, turned[PositionType.VestFront].Intensity);
            Assert.Equal(50, turned[PositionType.VestBack].Intensity);

            var unturned = DesignerHelper.ConvertWithOption(PositionType.VestFront, new PathPoint(0.5f, 0.5f, 100), new RotationOption(0, 0));
            Assert.Single(unturned);
            Assert.Equal(0.5f, unturned[PositionType.VestFront].X);

            // With a second RotationOption value of 0.5, the point at Y 0.2 yields null instead of
            // a map, so callers must check for null.
            Assert.Null(DesignerHelper.ConvertWithOption(PositionType.VestFront, new PathPoint(0.5f, 0.2f, 100), new RotationOption(0, 0.5f)));
        }
    }
}
