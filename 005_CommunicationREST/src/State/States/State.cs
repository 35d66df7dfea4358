namespace Communication.REST.State.States
{
    /// <summary>
    /// The states of a REST session, one per <see cref="AbstractState"/> implementation.
    /// </summary>
    internal enum State
    {
        InitialConnect,
        Connected,
        Reconnect,
        ConfigurationChanging,
        Closed
    }
}
