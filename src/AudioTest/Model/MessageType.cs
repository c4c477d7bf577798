using Bhaptics.Tact;

namespace AudioTest.Model
{
    /// <summary>
    /// Distinct from the MessageType in TorviLor.Windows used for notifications.
    /// </summary>
    public enum MessageType
    {
        Config, Status
    }
}
