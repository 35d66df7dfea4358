/*
 * An OPC enumeration of error groups. Unknown (0) is used when a source group has no match.
 */
using Opc.UaFx;

namespace Plugin.OPC.Server.DataTypes
{
  [OpcDataType("ns=2;s=ErrorGroup")]
  [OpcDataTypeEncoding("ns=2;s=ErrorGroup.Binary", Type = OpcEncodingType.Binary)]
  public enum ErrorGroup
  {
    Unknown = 0,
    Boiler = 1,
    Delivery = 2,
    Environment = 3
  }
}
