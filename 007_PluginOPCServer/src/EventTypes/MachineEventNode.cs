/*
 * Publishes machine lifecycle events as OPC events. ReportEvent fills the shared event fields and
 * two child properties from a MachineEvent, then reports and applies them under one lock. Encoded
 * packs the timestamp, a three-digit code and the machine id into one semicolon-separated string,
 * and EventCode exposes the raw code. Initialize runs in every constructor and creates the
 * children and a placeholder state, which ReportEvent relies on.
 */
using System;
using System.Globalization;
using Plugin.OPC.Server.DataTypes;
using Logging;
using Opc.UaFx;
using Plugin.OPC.Server.Nodes;

namespace Plugin.OPC.Server.EventTypes
{
  internal class MachineEventNode : OpcEventNode
  {
    /// <summary>
    /// Formatting uses the invariant culture, so the date layout stays fixed. The code part is
    /// zero-padded to three digits; for example, MachineAdded with machine "M1" gives
    /// "&lt;timestamp&gt;;001;M1".
    /// </summary>
    private const string MACHINE_EVENT_FORMAT_STRING = "{0:dd.MM.yyyy HH:mm:ss.fff};{1:D3};{2}";

    /// <summary>
    /// One node instance carries the fields of every report, so concurrent callers must not
    /// interleave setting the fields with reporting them.
    /// </summary>
    private readonly object _ReportLock = new object();

    public MachineEventNode(OpcName name) : base(name) {
      Initialize();
    }

    public MachineEventNode(OpcName name, OpcNodeId id) : base(name, id) {
      Initialize();
    }

    public MachineEventNode(IOpcNode parent, OpcName name) : base(parent, name) {
      Initialize();
    }

    public MachineEventNode(IOpcNode parent, OpcName name, OpcNodeId id) : base(parent, name, id) {
      Initialize();
    }

    public OpcPropertyNode<string> Encoded { get; private set; }

    public OpcPropertyNode<MachineEventCode> EventCode { get; private set; }

    public void ReportEvent(MachineEvent machineEvent, OpcConnectionNode sourceNode, OpcContext context)
    {
      // Undefined events are dropped here, so every reported event carries severity 500.
      if (machineEvent.EventCode == MachineEventCode.Undefined)
      {
        return;
      }

      // Taken before the lock, so the receive time does not include time spent waiting for another
      // report.
      DateTime receiveTime = DateTime.Now;
      lock (_ReportLock)
      {
        Logger.Default().Info($"[{nameof(MachineEventNode)}.{nameof(ReportEvent)}] {machineEvent}");

        // EventId is the code as four big-endian bytes whatever the host byte order; for example,
        // MachineRemoved (2) becomes 00 00 00 02.
        var eventId = BitConverter.GetBytes((int)machineEvent.EventCode);
        if (BitConverter.IsLittleEndian)
        {
          Array.Reverse(eventId);
        }

        EventId = eventId;
        // A null source node leaves SourceNodeId null.
        SourceNodeId = sourceNode?.Id;
        Time = machineEvent.Timestamp;
        ReceiveTime = receiveTime;
        Message = GetMessage(machineEvent);
        Severity = GetSeverity(machineEvent.EventCode);

        Encoded.Value = EncodeToString(machineEvent);
        EventCode.Value = machineEvent.EventCode;

        ReportEvent(context);
        ApplyChanges(context, true);
      }
    }

    private void Initialize()
    {
      EventId = new byte[4];
      Message = "Initial state";
      Severity = (OpcEventSeverity)1;

      // The placeholder has an empty machine id and the code Undefined, so its encoded string ends
      // in ";000;".
      string initialValue = EncodeToString(new MachineEvent("", MachineEventCode.Undefined, DateTime.UtcNow));
      Encoded = new OpcPropertyNode<string>(this, "Encoded", "") {
        Description =
          "This node contains the most important event properties encoded into a single string with the following format: <timestamp>;<event_code>;<machine_id>",
        DataType = OpcDataType.String,
        Value = initialValue
      };

      EventCode = new OpcPropertyNode<MachineEventCode>(this, "EventCode", MachineEventCode.Undefined) {
        Description = "This node contains the application (Alribex Visualization) specific event code."
      };

      AddChild(OpcContext.Empty, Encoded);
      AddChild(OpcContext.Empty, EventCode);
    }

    private static string GetMessage(MachineEvent machineEvent)
    {
      string machineId = machineEvent.MachineId;
      // Codes without a fixed sentence fall back to the event's own ToString text.
      string eventText = machineEvent.EventCode switch
      {
        MachineEventCode.MachineAdded => "The machine was added.",
        MachineEventCode.MachineRemoved => "The machine was removed.",
        MachineEventCode.StaticNodesUpdated => "The static nodes were updated.",
        _ => machineEvent.ToString()
      };

      return $"Machine event for '{machineId}': {eventText}";
    }

    private static OpcEventSeverity GetSeverity(MachineEventCode eventCode)
    {
      return eventCode == MachineEventCode.Undefined ? (OpcEventSeverity)0 : (OpcEventSeverity)500;
    }

    private static string EncodeToString(MachineEvent machineEvent)
    {
      DateTime timeStamp = machineEvent.Timestamp;
      var eventCode = (int)machineEvent.EventCode;
      string machineId = machineEvent.MachineId;
      return string.Format(CultureInfo.InvariantCulture, MACHINE_EVENT_FORMAT_STRING, timeStamp, eventCode, machineId);
    }
  }
}
