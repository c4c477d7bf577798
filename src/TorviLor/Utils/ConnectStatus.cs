/*
 * Connection states: connecting, connected, disconnected and disconnecting.
 */
namespace TorviLor.Utils
{
    public enum ConnectStatus
    {
        Connecting,
        Connected,
        Disconnected,
        Disconnecting
    }
}
