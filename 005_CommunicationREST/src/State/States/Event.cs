namespace Communication.REST.State.States
{
    /// <summary>
    /// Events that move the session from one <see cref="State"/> to the next.
    /// </summary>
    internal enum Event
    {
        WebsocketConnected,
        WebsocketInterrupted,
        RestApiAuthError,
        RestApiRepeatedTimeouts,
        StateTransitionError,
        ConfigurationInvalid,
        ConfigurationReloaded,
        CloseRequested
    }
}
