namespace Communication.REST.ModelApi.Protocol.Shared.Def
{
    /// <summary>
    /// Interface of general model api messages being able to identify an unique message and its origin and
    /// being able to be transformed into a platform specific string representation.
    /// </summary>
    /// <remarks>
    /// Every interface must provide a unique MessageId within all possible messages.
    /// Most likely, the id will be an incrementing integer. The id must be populated by the serializer, since
    /// the respective value type changes from participant/platform to platform.
    /// </remarks>
    interface IModelApiMessage
    {
        /// <summary>
        /// Holds an unique id of the message
        /// </summary>
        string MessageId { get; }

        /// <summary>
        /// Holds a timestamp of the event.
        /// </summary>
        long Timestamp { get; }
    }
}
