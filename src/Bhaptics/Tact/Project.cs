/*
 * Data model of a designed haptic pattern, deserialized and then walked by HapticFeedbackPlayer's
 * Length and Render. A project holds tracks, a track holds effects, and each effect maps positions
 * to a mode. The mode carries either dot feedback (motor indices with intensities inside a
 * start/end window) or path feedback (timed points on the surface). Collection properties start
 * empty, so an absent list reads as no feedback.
 */
using System.Collections.Generic;

namespace Bhaptics.Tact
{
    /// <summary>
    /// A designed pattern: tracks of effects, each effect with a mode per position. Times are in
    /// milliseconds, intensities 0..1.
    /// </summary>
    public class Project
    {
        public List<Track> Tracks { get; set; } = new List<Track>();
    }

    public class Track
    {
        public List<Effect> Effects { get; set; } = new List<Effect>();
    }

    public class Effect
    {
        /// <summary>
        /// Feedback times inside the effect count from this start; Render subtracts it before
        /// comparing them.
        /// </summary>
        public int StartTime { get; set; }
        /// <summary>
        /// Length counts StartTime + OffsetTime as an end even when no feedback reaches that far.
        /// </summary>
        public int OffsetTime { get; set; }
        public Dictionary<PositionType, HapticEffectMode> Modes { get; set; } = new Dictionary<PositionType, HapticEffectMode>();
    }

    public class HapticEffectMode
    {
        /// <summary>
        /// Decides which of DotMode or PathMode is read; the other is not touched, and neither has
        /// a default object.
        /// </summary>
        public FeedbackMode Mode { get; set; }
        public DotMode DotMode { get; set; }
        public PathMode PathMode { get; set; }
    }

    public class DotMode
    {
        public DotModeObject[] Feedback { get; set; } = new DotModeObject[0];
    }

    public class DotModeObject
    {
        public int StartTime { get; set; }
        /// <summary>
        /// Exclusive end: Render plays the item while StartTime &lt;= t &lt; EndTime, both relative
        /// to the effect start.
        /// </summary>
        public int EndTime { get; set; }
        public PlaybackType PlaybackType { get; set; }
        public DotModeObjectCollection[] PointList { get; set; } = new DotModeObjectCollection[0];
    }

    public class DotModeObjectCollection
    {
        public int Index { get; set; }
        /// <summary>
        /// Stored as 0..1 and multiplied by 100 when rendered.
        /// </summary>
        public float Intensity { get; set; }
    }

    public class PathMode
    {
        public PathModeObject[] Feedback { get; set; } = new PathModeObject[0];
    }

    public class PathModeObject
    {
        public PlaybackType PlaybackType { get; set; }
        public PathModeObjectCollection[] PointList { get; set; } = new PathModeObjectCollection[0];
    }

    public class PathModeObjectCollection
    {
        public float X { get; set; }
        public float Y { get; set; }
        public float Intensity { get; set; }
        /// <summary>
        /// Milliseconds from the effect start; the points are read in array order, from first to
        /// last.
        /// </summary>
        public int Time { get; set; }
    }
}
