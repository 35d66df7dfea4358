namespace Communication.REST.WebSocket
{
    /// <summary>
    /// Is told every change of <see cref="WebSocketWrapper.CurrentState"/>.
    /// </summary>
    internal interface IWebSocketStatusListener
    {
        void OnWebSocketStateChanged(WebSocketState state);
    }
}
