using Opc.UaFx;

namespace Plugin.OPC.Server.DataTypes;

/// <summary>
/// This type represents a value mode with specific values.
/// </summary>
/// <remarks>
/// This enumeration uses a numeric data type.
/// </remarks>
/// <seealso cref="T:Opc.UaFx.OpcDataTypeAttribute" />
[OpcDataType("ns=2;s=ValueMode")]
public enum ValueMode
{
    /// <summary>
    /// The value mode is currently unknown.
    /// </summary>
    [OpcEnumMemberAttribute("Unknown")]
    Unknown = 0,
    /// <summary>
    /// The value was set automatically.
    /// </summary>
    [OpcEnumMemberAttribute("Automatic", Description = "The value was set automatically.")]
    Automatic = 1,
    /// <summary>
    /// The value was set manually by a person.
    /// </summary>
    [OpcEnumMemberAttribute("Manual", Description = "The value was set manually by a person.")]
    Manual = 2
}
