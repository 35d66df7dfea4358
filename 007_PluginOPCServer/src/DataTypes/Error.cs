/*
 * A structured OPC value for one error-log error: key id and path, group, severity, solved and
 * acknowledged state, and optional message text.
 */
using Opc.UaFx;

namespace Plugin.OPC.Server.DataTypes
{
  [OpcDataType("ns=2;s=Error")]
  [OpcDataTypeEncoding("ns=2;s=Error.Binary", Type = OpcEncodingType.Binary)]
  public class Error
  {
    public int ErrorId { get; set; }
    public string ErrorPath { get; set; }
    public ErrorGroup Group { get; set; }
    public ErrorSeverity ErrorSeverity { get; set; }
    public bool IsSolved { get; set; }
    public bool IsAcknowledged { get; set; }
    public string Message { get; set; }
  }
}
