/*
 * An immutable record of one machine event: machine id, event code and timestamp. ToString gives a
 * readable line that is used in logs and as the fallback event message text.
 */
using System;

namespace Plugin.OPC.Server.DataTypes
{
  internal readonly struct MachineEvent
  {
    public string MachineId { get; }
    public MachineEventCode EventCode { get; }
    public DateTime Timestamp { get; }

    public MachineEvent(string machineId, MachineEventCode eventCode, DateTime timestamp)
    {
      MachineId = machineId;
      EventCode = eventCode;
      Timestamp = timestamp;
    }

    public override string ToString()
    {
      return $"Machine {MachineId}: {EventCode} (occurred at {Timestamp:f})";
    }
  }
}
