using System.Diagnostics.CodeAnalysis;
using Communication.REST.Utils.Json;
using Newtonsoft.Json;

namespace Communication.REST.ModelApi.Protocol.v0_0_1.Messages.Def
{
    /// <summary>
    /// Encapsulates the message code of a model api message as described in the model api spec.
    /// </summary>
    /// <remarks>
    /// Since activehunter core still uses .NET 2.0 it is possible that a message comes along with an unknown message code 
    /// if our .NET 4.5 code already has learned about a new message type. The assigned converter will use the <see cref="Unknown"/> entry 
    /// in this case.
    /// Note that [Obsolete] entries are deprecated and should not be used anymore for further sending messages.
    /// </remarks>
    [JsonConverter( typeof( SafeStringEnumConverter ), Unknown )]
    internal enum MessageCode
    {
        /// <summary>
        /// Values are explicit and not in declaration order: Get is 2 and Set is 11. Never
        /// renumber, because the numbers are wire values.
        /// </summary>
        [SuppressMessage( "ReSharper", "UnassignedField.Global" )]
        Get = 2,
        Add          = 0,
        Remove       = 1,
        Set          = 11,
        Subscribe    = 3,
        Unsubscribe  = 4,
        Changes      = 5,
        [SuppressMessage( "ReSharper", "UnassignedField.Global" )]
        Error = 6,
        Login        = 7,
        Logout       = 8,
        [SuppressMessage( "ReSharper", "UnassignedField.Global" )]
        Event = 9,
        [SuppressMessage( "ReSharper", "UnassignedField.Global" )]
        Custom = 10,
        /// <summary>
        /// int.MaxValue stands apart from all real codes; unknown codes become this value.
        /// </summary>
        [SuppressMessage( "ReSharper", "UnassignedField.Global" )]
        Unknown = int.MaxValue
    }
}
