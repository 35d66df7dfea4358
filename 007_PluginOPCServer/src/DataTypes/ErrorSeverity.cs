/*
 * An OPC enumeration of error severities in rising order, with Unknown for unmapped source values.
 */
using Opc.UaFx;

namespace Plugin.OPC.Server.DataTypes
{
  [OpcDataType("ns=2;s=ErrorSeverity")]
  [OpcDataTypeEncoding("ns=2;s=ErrorSeverity.Binary", Type = OpcEncodingType.Binary)]
  public enum ErrorSeverity
  {
    Unknown = 0,
    Info = 1,
    Warning = 2,
    Error = 3,
    Alarm = 4
  }
}
