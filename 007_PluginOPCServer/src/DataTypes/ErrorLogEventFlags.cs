/*
 * An OPC flag enumeration of what changed in an error-log entry. The bits combine, so
 * Created|Acknowledged is 3.
 */
using System;
using Opc.UaFx;

namespace Plugin.OPC.Server.DataTypes
{
  [OpcDataType("ns=2;s=ErrorLogEventFlags")]
  [OpcDataTypeEncoding("ns=2;s=ErrorLogEventFlags.Binary", Type = OpcEncodingType.Binary)]
  [Flags]
  public enum ErrorLogEventFlags
  {
    None = 0x0,
    Created = 0x1,
    Acknowledged = 0x2,
    Solved = 0x4,
    Deleted = 0x8
  }
}
