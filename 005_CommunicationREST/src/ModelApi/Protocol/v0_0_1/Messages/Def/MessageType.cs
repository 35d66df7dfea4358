using System.Diagnostics.CodeAnalysis;
using Communication.REST.Utils.Json;
using Newtonsoft.Json;

namespace Communication.REST.ModelApi.Protocol.v0_0_1.Messages.Def
{
    /// <summary>
    /// Encapsulates the message type of a model api message as described in the model api spec.
    /// </summary>
    /// <remarks>
    /// Since activehunter core still uses .NET 2.0 it is possible that a message comes along with an unknown message type 
    /// if our .NET 4.5 code already has learned about a new message type. The assigned converter will use the <see cref="Unknown"/> entry 
    /// in this case.
    /// Note that [Obsolete] entries are deprecated and should not be used anymore for further sending messages.
    /// </remarks>
    [JsonConverter( typeof( SafeStringEnumConverter ), Unknown )]
    internal enum MessageType
    {
        /// <summary>
        /// Explicit wire values zero to ten; new types must take unused numbers below Unknown.
        /// </summary>
        [SuppressMessage( "ReSharper", "UnassignedField.Global" )]
        ModelIds = 0,
        [SuppressMessage( "ReSharper", "UnassignedField.Global" )]
        ModelIdsWithResults = 1,
        [SuppressMessage( "ReSharper", "UnassignedField.Global" )]
        ModelTypes = 2,
        [SuppressMessage( "ReSharper", "UnassignedField.Global" )]
        Models = 3,
        [SuppressMessage( "ReSharper", "UnassignedField.Global" )]
        ModelsWithResults = 4,
        [SuppressMessage( "ReSharper", "UnassignedField.Global" )]
        ModelChanges = 5,
        [SuppressMessage( "ReSharper", "UnassignedField.Global" )]
        Text = 6,
        [SuppressMessage( "ReSharper", "UnassignedField.Global" )]
        Custom = 7,
        [SuppressMessage( "ReSharper", "UnassignedField.Global" )]
        Result = 8,
        [SuppressMessage( "ReSharper", "UnassignedField.Global" )]
        Properties = 9,
        [SuppressMessage( "ReSharper", "UnassignedField.Global" )]
        AccessorsWithResults = 10,
        /// <summary>
        /// Unrecognized message types are read as this entry, not thrown.
        /// </summary>
        [SuppressMessage( "ReSharper", "UnassignedField.Global" )]
        Unknown = int.MaxValue
    }
}
