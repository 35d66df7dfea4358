namespace Communication.REST.WebSocket
{
    /// <summary>
    /// Receives every complete message of a <see cref="WebSocketWrapper"/>.
    /// </summary>
    internal interface IWebSocketReceiveCallback
    {
        void OnMessageReceived(in WebSocketMessage message);
    }
}
