/*
 * A structured OPC data type for one schedule frame, given as start and end hours and minutes. The
 * second constructor splits minutes since midnight; for example, 450 becomes 7 h 30 min.
 */
using Opc.UaFx;

namespace Plugin.OPC.Server.DataTypes
{
  [OpcDataTypeEncoding("ns=2;s=TimeScheduleFrame.Binary", Type = OpcEncodingType.Binary)]
  [OpcDataType("ns=2;s=TimeScheduleFrame")]
  public class TimeScheduleFrame
  {
    public int StartHour { get; set; }
    public int StartMinute { get; set; }
    public int EndHour { get; set; }
    public int EndMinute { get; set; }

    public TimeScheduleFrame()
    {
    }

    public TimeScheduleFrame(int startTotalMinutes, int endTotalMinutes)
    {
      StartHour = startTotalMinutes / 60;
      StartMinute = startTotalMinutes % 60;
      EndHour = endTotalMinutes / 60;
      EndMinute = endTotalMinutes % 60;
    }
  }
}
