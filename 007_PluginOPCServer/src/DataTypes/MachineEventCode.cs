/*
 * An OPC enumeration of machine event codes. Undefined is zero, so a default value is Undefined,
 * which the event node ignores.
 */
using Opc.UaFx;

namespace Plugin.OPC.Server.DataTypes
{
  [OpcDataType("ns=2;s=MachineEventCode")]
  [OpcDataTypeEncoding("ns=2;s=MachineEventCode.Binary", Type = OpcEncodingType.Binary)]
  internal enum MachineEventCode
  {
    Undefined = 0,
    MachineAdded = 1,
    MachineRemoved = 2,
    StaticNodesUpdated = 3
  }
}
