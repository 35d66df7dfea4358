/*
 * Connection states numbered implicitly: Disconnected 0, Connected 1, ConnectedUnstable 2 and
 * Connecting 3.
 */
namespace Communication.Common.Client
{
    public enum ConnectionStatus
    {
        Disconnected,
        Connected,
        ConnectedUnstable,
        Connecting,
    }
}
