namespace Communication.REST.ModelApi.Protocol.Shared.Def
{
    /// <summary>
    /// Interface for message serializers being able to transform model api messages into a string representation.
    /// See <see cref="Communication"/> for more information.
    /// </summary>
    interface IMessageSerializer
    {
        /// <summary>
        /// MessageId is filled in here, since its type depends on the platform.
        /// </summary>
        string SerializeMessage(IModelApiMessage message);
    }
}
