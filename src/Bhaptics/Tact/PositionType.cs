namespace Bhaptics.Tact
{
    /// <summary>
    /// A place on the body. The numbers go over the wire (legacy byte frames, FeedbackChanged), the
    /// names into JSON.
    /// </summary>
    public enum PositionType
    {
        All = 0,
        Left = 1,
        Right = 2,
        Vest = 3,
        Head = 4,
        VestFront = 5,
        VestBack = 6,
        HandL = 7,
        HandR = 8,
        FootL = 9,
        FootR = 10,
        ForearmL = 11,
        ForearmR = 12
    }

    public enum FeedbackMode
    {
        DOT_MODE = 0,
        PATH_MODE = 1
    }

    /// <summary>
    /// How a feedback's intensity moves over its time span; NONE keeps it flat.
    /// </summary>
    public enum PlaybackType
    {
        NONE,
        PLAYBACK_1,
        PLAYBACK_2,
        PLAYBACK_3
    }
}
