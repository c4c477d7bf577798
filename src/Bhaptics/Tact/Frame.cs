using System.Collections.Generic;

namespace Bhaptics.Tact
{
    /// <summary>
    /// Points played at one position for DurationMillis.
    /// </summary>
    public class Frame
    {
        public PositionType Position { get; set; }
        public List<DotPoint> DotPoints { get; set; } = new List<DotPoint>();
        public List<PathPoint> PathPoints { get; set; } = new List<PathPoint>();
        public int DurationMillis { get; set; }
    }

    /// <summary>
    /// A /v2/feedbacks message: patterns to register, then what to play.
    /// </summary>
    public class PlayerRequest
    {
        public List<RegisterRequest> Register { get; set; }
        public List<SubmitRequest> Submit { get; set; }
    }

    public class RegisterRequest
    {
        public string Key { get; set; }
        public Project Project { get; set; }
    }

    public class SubmitRequest
    {
        public string Type { get; set; }
        public string Key { get; set; }
        public Frame Frame { get; set; }
        public Dictionary<string, object> Parameters { get; set; }
    }

    /// <summary>
    /// The player's state: motor values by position name, and the keys registered and playing.
    /// </summary>
    public class PlayerResponse
    {
        public Dictionary<string, int[]> Status { get; set; } = new Dictionary<string, int[]>();
        public List<string> ActiveKeys { get; set; } = new List<string>();
        public List<string> RegisteredKeys { get; set; } = new List<string>();
        public int ConnectedDeviceCount { get; set; }
        public List<PositionType> ConnectedPositions { get; set; } = new List<PositionType>();
    }
}
