/*
 * Turns an error-log entry from the communication layer into an OPC event node. UpdateProperties
 * copies the entry's error into a structured Error property and its change flags into a
 * LogEventFlags property. It then sets the base event's Severity, Message and times from the same
 * entry. Every constructor runs Initialize, so both child properties exist before UpdateProperties
 * touches them. The node is reused, so each call overwrites the values from the previous entry.
 */
using System;
using Communication.Common.Api.Requests.Errors;
using Plugin.OPC.Server.DataTypes;
using Opc.UaFx;
using Error = Plugin.OPC.Server.DataTypes.Error;
using ErrorLogEventFlags = Plugin.OPC.Server.DataTypes.ErrorLogEventFlags;

namespace Plugin.OPC.Server.EventTypes
{
  public class ErrorLogEventNode : OpcEventNode
  {
    public ErrorLogEventNode(OpcName name) : base(name)
    {
      Initialize();
    }

    public ErrorLogEventNode(OpcName name, OpcNodeId id) : base(name, id)
    {
      Initialize();
    }

    public ErrorLogEventNode(IOpcNode parent, OpcName name) : base(parent, name)
    {
      Initialize();
    }

    public ErrorLogEventNode(IOpcNode parent, OpcName name, OpcNodeId id) : base(parent, name, id)
    {
      Initialize();
    }

    public OpcPropertyNode<Error> Error { get; private set; }
    public OpcPropertyNode<ErrorLogEventFlags> LogEventFlags { get; private set; }

    /// <summary>
    /// Needs Initialize to have run first. The order inside matters because Message is read from
    /// the Error value that the first line builds.
    /// </summary>
    public void UpdateProperties(ErrorLogEntry logEntry)
    {
      Error.Value = GetError(logEntry);
      LogEventFlags.Value = GetLogEventFlags(logEntry);

      // Maps the source severity onto the OPC UA 1–1000 severity scale; for example, Warning
      // becomes 500. Any unlisted source value is reported as 0.
      Severity = logEntry.Error.Severity switch
      {
        Communication.Common.Api.Requests.Errors.Severity.Info => (OpcEventSeverity)100,
        Communication.Common.Api.Requests.Errors.Severity.Warning => (OpcEventSeverity)500,
        Communication.Common.Api.Requests.Errors.Severity.Error => (OpcEventSeverity)900,
        Communication.Common.Api.Requests.Errors.Severity.Alarm => (OpcEventSeverity)1000,
        _ => (OpcEventSeverity)0
      };

      Message = Error.Value.Message;
      // ReceiveTime is the local server time at the moment of the update, while Time keeps the
      // entry's own timestamp.
      ReceiveTime = DateTime.Now;
      Time = logEntry.TimeStamp;
    }

    private void Initialize()
    {
      // Error starts as null, so clients read no error until the first UpdateProperties call.
      Error = new OpcPropertyNode<Error>(this, "Error", null);
      LogEventFlags = new OpcPropertyNode<ErrorLogEventFlags>(this, "LogEventFlags");

      AddChild(OpcContext.Empty, Error);
      AddChild(OpcContext.Empty, LogEventFlags);
    }

    private static Error GetError(ErrorLogEntry logEntry)
    {
      var error = new Error
      {
        ErrorId = logEntry.Error.Key.Id,
        ErrorPath = logEntry.Error.Key.Path,
        IsAcknowledged = logEntry.Error.IsAcknowledged,
        IsSolved = logEntry.Error.IsSolved
      };

      // Message stays null when the entry has no text, and that null then becomes the event
      // Message as well.
      if (logEntry.ErrorText.TryGet(out string message)) {
        error.Message = message;
      }

      error.ErrorSeverity = logEntry.Error.Severity switch {
        Communication.Common.Api.Requests.Errors.Severity.Info => ErrorSeverity.Info,
        Communication.Common.Api.Requests.Errors.Severity.Warning => ErrorSeverity.Warning,
        Communication.Common.Api.Requests.Errors.Severity.Error => ErrorSeverity.Error,
        Communication.Common.Api.Requests.Errors.Severity.Alarm => ErrorSeverity.Alarm,
        _ => ErrorSeverity.Unknown
      };

      // Source groups with no counterpart here fall back to Unknown instead of failing.
      error.Group = logEntry.Error.Key.Group switch {
        Communication.Common.Api.Requests.Errors.ErrorGroup.Boiler => DataTypes.ErrorGroup.Boiler,
        Communication.Common.Api.Requests.Errors.ErrorGroup.Delivery => DataTypes.ErrorGroup.Delivery,
        Communication.Common.Api.Requests.Errors.ErrorGroup.Environment => DataTypes.ErrorGroup.Environment,
        _ => DataTypes.ErrorGroup.Unknown
      };
      return error;
    }

    /// <summary>
    /// Copies each known bit by name instead of casting, so the two enums may use different bit
    /// values. Source bits other than these four are dropped. For example, Created|Solved becomes
    /// 0x1|0x4 = 0x5.
    /// </summary>
    private static ErrorLogEventFlags GetLogEventFlags(ErrorLogEntry logEntry)
    {
      Communication.Common.Api.Requests.Errors.ErrorLogEventFlags eventFlags = logEntry.EventFlags;

      ErrorLogEventFlags flags = ErrorLogEventFlags.None;
      if (eventFlags.HasFlag(Communication.Common.Api.Requests.Errors.ErrorLogEventFlags.Acknowledged)) {
        flags |= ErrorLogEventFlags.Acknowledged;
      }
      if (eventFlags.HasFlag(Communication.Common.Api.Requests.Errors.ErrorLogEventFlags.Created)) {
        flags |= ErrorLogEventFlags.Created;
      }
      if (eventFlags.HasFlag(Communication.Common.Api.Requests.Errors.ErrorLogEventFlags.Deleted)) {
        flags |= ErrorLogEventFlags.Deleted;
      }
      if (eventFlags.HasFlag(Communication.Common.Api.Requests.Errors.ErrorLogEventFlags.Solved)) {
        flags |= ErrorLogEventFlags.Solved;
      }
      return flags;
    }
  }
}
