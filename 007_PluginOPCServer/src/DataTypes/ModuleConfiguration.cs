/*
 * A structured OPC value that pairs a module number with an address. The parameterless constructor
 * leaves both at zero.
 */
using Opc.UaFx;

namespace Plugin.OPC.Server.DataTypes
{
  [OpcDataType("ns=2;s=ModuleConfiguration")]
  [OpcDataTypeEncoding("ns=2;s=ModuleConfiguration.Binary", Type = OpcEncodingType.Binary)]
  public class ModuleConfiguration
  {
    public int Module { get; set; }

    public int Address { get; set; }

    public ModuleConfiguration()
    {
    }

    public ModuleConfiguration(int module, int address)
    {
      Module = module;
      Address = address;
    }
  }
}
