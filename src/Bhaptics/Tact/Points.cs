namespace Bhaptics.Tact
{
    /// <summary>
    /// One motor by its index, with an intensity of 0..100.
    /// </summary>
    public class DotPoint
    {
        public int Index { get; set; }
        public int Intensity { get; set; }

        public DotPoint(int index, int intensity)
        {
            Index = index;
            Intensity = intensity;
        }
    }

    /// <summary>
    /// A point on a position's surface: X and Y from 0 to 1, an intensity of 0..100, and how many
    /// of the nearest motors share it.
    /// </summary>
    public class PathPoint
    {
        public float X { get; set; }
        public float Y { get; set; }
        public int Intensity { get; set; }
        public int MotorCount { get; set; }

        public PathPoint(float x, float y, int intensity, int motorCount = 3)
        {
            X = x;
            Y = y;
            Intensity = intensity;
            MotorCount = motorCount;
        }
    }

    public class ScaleOption
    {
        public float Intensity { get; set; }
        public float Duration { get; set; }

        public ScaleOption(float intensity = 1, float duration = 1)
        {
            Intensity = intensity;
            Duration = duration;
        }
    }

    public class RotationOption
    {
        public float OffsetAngleX { get; set; }
        public float OffsetY { get; set; }

        public RotationOption(float offsetAngleX = 0, float offsetY = 0)
        {
            OffsetAngleX = offsetAngleX;
            OffsetY = offsetY;
        }
    }
}
