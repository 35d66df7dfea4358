namespace Communication.REST.WebSocket
{
    /// <summary>
    /// Connection state of a <see cref="WebSocketWrapper"/>.
    /// </summary>
    internal enum WebSocketState
    {
        Disconnected,
        Connecting,
        Connected,
        Disconnecting,
        Faulted
    }
}
