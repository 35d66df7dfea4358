/*
 * A structured OPC data type holding a day's schedule as an array of time frames, with
 * TimeFramesCount as the encoded array length. The constructor turns null into an empty array, so
 * the count matches the array it stores.
 */
using System;
using Opc.UaFx;

namespace Plugin.OPC.Server.DataTypes
{
  [OpcDataType("ns=2;s=DayTimeSchedule")]
  [OpcDataTypeEncoding("ns=2;s=DayTimeSchedule.Binary", Type = OpcEncodingType.Binary)]
  public class DayTimeSchedule
  {
    public int TimeFramesCount { get; set; }

    [OpcDataTypeMemberLength(nameof(TimeFramesCount))]
    public TimeScheduleFrame[] TimeFrames { get; set; }

    public DayTimeSchedule()
    {
    }

    public DayTimeSchedule(TimeScheduleFrame[] timeFrames)
    {
      timeFrames ??= Array.Empty<TimeScheduleFrame>();
      TimeFrames = timeFrames;
      TimeFramesCount = timeFrames.Length;
    }
  }
}
