namespace TorviLor.Audio
{
    /// <summary>
    /// How captured channels feed the two analysers; the numbers are the positions in the
    /// settings list "Stereo", "Mono", "Voice Mute", stored as CapturingModeIndex.
    /// </summary>
    public enum CaptureMode
    {
        /// <summary>Stereo: each channel to its own analyser.</summary>
        L = 0,

        /// <summary>Mono: both channels mixed into both analysers.</summary>
        All = 1,

        /// <summary>Voice Mute: left minus right, which cancels what both channels share.</summary>
        LPlusR = 2
    }
}
