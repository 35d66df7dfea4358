/*
 * A structured OPC data type that pairs an on/off state with a ValueMode.
 */
using Opc.UaFx;

namespace Plugin.OPC.Server.DataTypes
{
  [OpcDataTypeEncoding("ns=2;s=Digital.Binary", Type = OpcEncodingType.Binary)]
  [OpcDataType("ns=2;s=Digital")]
  public class Digital
  {
    public bool IsTurnedOn { get; set; }

    public ValueMode Mode { get; set; }

    public Digital()
    {
    }

    public Digital(bool isTurnedOn, ValueMode mode)
    {
      IsTurnedOn = isTurnedOn;
      Mode = mode;
    }
  }
}
