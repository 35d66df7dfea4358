using System.Diagnostics.CodeAnalysis;
using Communication.REST.Utils.Json;
using Newtonsoft.Json;

namespace Communication.REST.ModelApi.Protocol.v0_0_1.Messages.Def
{
    /// <summary>
    /// Encapsulates the change code of a model change message.
    /// </summary>
    /// <remarks>
    /// Since activehunter core still uses .NET 2.0 it is possible that a value comes along with an unknown change code 
    /// if our .NET 4.5 code already has learned about a new value. The assigned converter will use the <see cref="Unknown"/> entry 
    /// in this case.
    /// Note that [Obsolete] entries are deprecated and should not be used anymore for further sending messages.
    /// </remarks>
    [JsonConverter( typeof( SafeStringEnumConverter ), Unknown )]
    internal enum ChangeCode
    {
        /// <summary>
        /// Unknown gets int.MaxValue so no real change code can collide with it.
        /// </summary>
        [SuppressMessage( "ReSharper", "UnassignedField.Global" )]
        None   = 0,
        /// <summary>
        /// Numeric values go over the wire and must not be renumbered.
        /// </summary>
        Add    = 1,
        Remove = 2,
        Set    = 3,
        Clear  = 4,
        [SuppressMessage( "ReSharper", "UnassignedField.Global" )]
        Unknown = int.MaxValue
    }
}
