/*
 * A structured OPC value for a time of day as hours and minutes. FromTotalMinutes splits a minute
 * count; for example, 605 gives 10:05. Counts of 1440 or more give hours beyond 23.
 */
using Opc.UaFx;

namespace Plugin.OPC.Server.DataTypes
{
  [OpcDataType("ns=2;s=PointOfTime")]
  [OpcDataTypeEncoding("ns=2;s=PointOfTime.Binary", Type = OpcEncodingType.Binary)]
  public class PointOfTime
  {
    public int Hours { get; set; }
    public int Minutes { get; set; }

    public PointOfTime()
    {
    }

    public PointOfTime(int hours, int minutes)
    {
      Hours = hours;
      Minutes = minutes;
    }

    public static PointOfTime FromTotalMinutes(int totalMinutes)
    {
      int hours = totalMinutes / 60;
      int minutes = totalMinutes % 60;
      return new PointOfTime(hours, minutes);
    }
  }
}
