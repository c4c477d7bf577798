/*
 * Message kinds passed to WindowMain.Notify, such as Error for a failed audio capture.
 */
namespace TorviLor.Windows
{
    public enum MessageType
    {
        Error, Notification
    }
}
