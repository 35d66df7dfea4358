// Stand-in for the OPC UA SDK (Opc.UaFx), which is not served: the types and members that the OPC
// server plug-in calls. Nodes, values, status codes and reported events are held in memory; there
// is no network stack. The licence check always refuses.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Opc.UaFx
{
    #region Licensing

    public interface ILicenseInfo
    {
        bool IsExpired { get; }
        bool IsEvaluation { get; }
    }

    public static class Licenser
    {
        private sealed class NoLicenseInfo : ILicenseInfo
        {
            /// <summary>
            /// The answers are fixed here (evaluation, not expired) whatever key is set; Opc.UaFx
            /// reports the state of the licence it was given.
            /// </summary>
            public bool IsExpired => false;
            public bool IsEvaluation => true;
        }

        /// <summary>Any key is taken, none is ever validated.</summary>
        public static string LicenseKey { get; set; }

        public static ILicenseInfo LicenseInfo { get; } = new NoLicenseInfo();

        /// <summary>
        /// Throws on every call in this stub, even with a key set; Opc.UaFx throws only when no
        /// valid licence is in force.
        /// </summary>
        public static void ThrowIfUnlicensed()
        {
            throw new InvalidOperationException("The OPC UA SDK is not licensed.");
        }
    }

    #endregion

    #region Attributes and enumerations

    public enum OpcEncodingType { Binary }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Enum | AttributeTargets.Struct)]
    public sealed class OpcDataTypeAttribute : Attribute
    {
        public string Id { get; }

        public OpcDataTypeAttribute(string id)
        {
            Id = id;
        }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Enum | AttributeTargets.Struct)]
    public sealed class OpcDataTypeEncodingAttribute : Attribute
    {
        public string Id { get; }
        public OpcEncodingType Type { get; set; }

        public OpcDataTypeEncodingAttribute(string id)
        {
            Id = id;
        }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class OpcDataTypeMemberLengthAttribute : Attribute
    {
        public string MemberName { get; }

        public OpcDataTypeMemberLengthAttribute(string memberName)
        {
            MemberName = memberName;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class OpcEnumMemberAttribute : Attribute
    {
        public string Name { get; }
        public string Description { get; set; }

        public OpcEnumMemberAttribute(string name)
        {
            Name = name;
        }
    }

    /// <summary>
    /// Only these types are named here; Opc.UaFx names many more, such as Byte, Double and Guid.
    /// </summary>
    public enum OpcDataType
    {
        Unknown = 0,
        Boolean,
        Int32,
        UInt32,
        Int64,
        UInt64,
        Integer,
        Float,
        String,
        DateTime,
        LocalizedText,
        Structure,
        ExtensionObject
    }

    /// <summary>OPC UA status codes (values as in the OPC UA specification).</summary>
    public enum OpcStatusCode : uint
    {
        Good = 0x00000000,
        GoodNoData = 0x00A50000,
        Uncertain = 0x40000000,
        UncertainLastUsableValue = 0x40900000,
        UncertainNoCommunicationLastUsableValue = 0x408F0000,
        BadInternalError = 0x80020000,
        BadNoCommunication = 0x80310000,
        BadWaitingForInitialData = 0x80320000,
        BadOutOfService = 0x808D0000,
        BadNoData = 0x809B0000
    }

    /// <summary>Event severity on the OPC UA scale 1 (lowest) to 1000 (highest).</summary>
    public enum OpcEventSeverity : ushort
    {
    }

    /// <summary>
    /// Only None exists here, while Opc.UaFx also names the attributes a client may be allowed to
    /// write.
    /// </summary>
    public enum OpcAttributeWriteAccess
    {
        None = 0
    }

    #endregion

    #region Names, ids and context

    public sealed class OpcName
    {
        public string Value { get; }
        public int NamespaceIndex { get; }

        public OpcName(string value, int namespaceIndex = 0)
        {
            Value = value;
            NamespaceIndex = namespaceIndex;
        }

        public static implicit operator OpcName(string value) => new OpcName(value);

        public override string ToString() => Value;
    }

    public sealed class OpcNodeId
    {
        public string ValueAsString { get; }

        public OpcNodeId(string value)
        {
            ValueAsString = value;
        }

        public override string ToString() => ValueAsString;
    }

    public static class OpcObjectTypes
    {
        public static readonly OpcNodeId ObjectsFolder = new OpcNodeId("i=85");
    }

    public sealed class OpcNamespace
    {
        public string Uri { get; }
        public int Index { get; }

        public OpcNamespace(string uri, int index)
        {
            Uri = uri;
            Index = index;
        }

        public OpcName GetName(string value) => new OpcName(value, Index);
    }

    /// <summary>
    /// The context of an operation. A server's context takes the events reported through it.
    /// </summary>
    public class OpcContext
    {
        public static readonly OpcContext Empty = new OpcContext(null);

        internal Action<OpcEventNode> EventSink { get; }

        public OpcContext(Action<OpcEventNode> eventSink)
        {
            EventSink = eventSink;
        }
    }

    #endregion

    #region Nodes

    public interface IOpcNodeInfo
    {
        OpcName Name { get; }
        OpcNodeId Id { get; }
    }

    public interface IOpcNode : IOpcNodeInfo
    {
        IOpcNode Parent { get; }
        string SymbolicName { get; }
        string DisplayName { get; set; }
        string Description { get; set; }
        object Tag { get; set; }
        OpcAttributeWriteAccess WriteAccess { get; set; }
        OpcAttributeWriteAccess UserWriteAccess { get; set; }
        IEnumerable<IOpcNode> Children();
        IEnumerable<IOpcNode> Children(OpcContext context);
        void AddChild(OpcContext context, IOpcNode child);
        void RemoveChild(OpcContext context, IOpcNode child);
        void AddNotifier(OpcContext context, IOpcNode notifier);
        void RemoveNotifier(OpcContext context, IOpcNode notifier);
        void ApplyChanges(OpcContext context, bool recursive = false);
    }

    /// <summary>
    /// A node of the address space. A node made with a parent is that parent's child at once.
    /// </summary>
    public abstract class OpcNode : IOpcNode
    {
        private readonly List<IOpcNode> _Children = new List<IOpcNode>();
        private readonly List<IOpcNode> _Notifiers = new List<IOpcNode>();
        private readonly OpcNodeId _Id;
        private string _DisplayName;

        protected OpcNode(IOpcNode parent, OpcName name, OpcNodeId id)
        {
            Name = name;
            _Id = id;
            parent?.AddChild(OpcContext.Empty, this);
        }

        public OpcName Name { get; }

        /// <summary>An id given on creation, else the path of names from the top node.</summary>
        public OpcNodeId Id => _Id ?? new OpcNodeId(Parent == null ? SymbolicName : $"{Parent.Id}/{SymbolicName}");

        public IOpcNode Parent { get; private set; }
        public string SymbolicName => Name?.Value;

        public string DisplayName
        {
            get => _DisplayName ?? Name?.Value;
            set => _DisplayName = value;
        }

        public string Description { get; set; }
        public object Tag { get; set; }
        public OpcAttributeWriteAccess WriteAccess { get; set; }
        public OpcAttributeWriteAccess UserWriteAccess { get; set; }

        public IEnumerable<IOpcNode> Children()
        {
            lock (_Children)
            {
                return _Children.ToList();
            }
        }

        public IEnumerable<IOpcNode> Children(OpcContext context) => Children();

        public void AddChild(OpcContext context, IOpcNode child)
        {
            lock (_Children)
            {
                if (child == null || _Children.Contains(child))
                {
                    return;
                }

                _Children.Add(child);
            }

            if (child is OpcNode node)
            {
                node.Parent = this;
            }
        }

        public void RemoveChild(OpcContext context, IOpcNode child)
        {
            bool removed;
            lock (_Children)
            {
                removed = _Children.Remove(child);
            }

            if (removed && child is OpcNode node && node.Parent == this)
            {
                node.Parent = null;
            }
        }

        public void AddNotifier(OpcContext context, IOpcNode notifier)
        {
            lock (_Notifiers)
            {
                if (!_Notifiers.Contains(notifier))
                {
                    _Notifiers.Add(notifier);
                }
            }
        }

        public void RemoveNotifier(OpcContext context, IOpcNode notifier)
        {
            lock (_Notifiers)
            {
                _Notifiers.Remove(notifier);
            }
        }

        /// <summary>Values are held in memory and read as they are, so there is nothing to push.</summary>
        public void ApplyChanges(OpcContext context, bool recursive = false)
        {
        }

        public override string ToString() => Id.ValueAsString;
    }

    public abstract class OpcInstanceNode : OpcNode
    {
        protected OpcInstanceNode(IOpcNode parent, OpcName name, OpcNodeId id) : base(parent, name, id)
        {
        }
    }

    public class OpcObjectNode : OpcInstanceNode
    {
        public OpcObjectNode(OpcName name) : base(null, name, null)
        {
        }

        public OpcObjectNode(IOpcNode parent, OpcName name) : base(parent, name, null)
        {
        }

        protected OpcObjectNode(IOpcNode parent, OpcName name, OpcNodeId id) : base(parent, name, id)
        {
        }
    }

    public class OpcFolderNode : OpcObjectNode
    {
        public OpcFolderNode(OpcName name) : base(name)
        {
        }

        public OpcFolderNode(IOpcNode parent, OpcName name) : base(parent, name)
        {
        }
    }

    public class OpcDataTypeNode<T> : OpcNode
    {
        public OpcDataTypeNode() : base(null, typeof(T).Name, null)
        {
        }
    }

    /// <summary>The status of a variable's value.</summary>
    public sealed class OpcVariableStatus
    {
        public OpcStatusCode Code { get; private set; } = OpcStatusCode.Good;

        public void Update(OpcStatusCode code)
        {
            Code = code;
        }
    }

    /// <summary>A variable holds null until it is given its first value.</summary>
    public abstract class OpcVariableNode : OpcInstanceNode
    {
        protected OpcVariableNode(IOpcNode parent, OpcName name, OpcNodeId id, object value) : base(parent, name, id)
        {
            Value = value;
        }

        public object Value { get; set; }
        public OpcVariableStatus Status { get; } = new OpcVariableStatus();
        public OpcDataType DataType { get; set; }
        public DateTime? Timestamp { get; set; }
    }

    public class OpcDataVariableNode : OpcVariableNode
    {
        public OpcDataVariableNode(IOpcNode parent, OpcName name, OpcNodeId id = null, object value = null) : base(parent, name, id, value)
        {
        }
    }

    public class OpcDataVariableNode<T> : OpcDataVariableNode
    {
        public OpcDataVariableNode(IOpcNode parent, OpcName name) : base(parent, name)
        {
        }
    }

    public class OpcPropertyNode<T> : OpcVariableNode
    {
        public OpcPropertyNode(IOpcNode parent, OpcName name) : this(parent, name, default)
        {
        }

        public OpcPropertyNode(IOpcNode parent, OpcName name, T value) : base(parent, name, null, value)
        {
        }

        public new T Value
        {
            get => base.Value is T value ? value : default;
            set => base.Value = value;
        }
    }

    public sealed class OpcEngineeringUnitInfo
    {
        public int UnitId { get; }
        public string DisplayName { get; }

        public OpcEngineeringUnitInfo(string displayName) : this(-1, displayName)
        {
        }

        public OpcEngineeringUnitInfo(int unitId, string displayName)
        {
            UnitId = unitId;
            DisplayName = displayName;
        }
    }

    public sealed class OpcValueRange
    {
        public double High { get; }
        public double Low { get; }

        public OpcValueRange(double high, double low)
        {
            High = high;
            Low = low;
        }
    }

    public class OpcAnalogItemNode : OpcDataVariableNode
    {
        public OpcAnalogItemNode(OpcName name) : base(null, name)
        {
        }

        public OpcAnalogItemNode(OpcName name, object value) : base(null, name, null, value)
        {
        }

        public OpcAnalogItemNode(OpcName name, OpcNodeId id) : base(null, name, id)
        {
        }

        public OpcAnalogItemNode(OpcName name, OpcNodeId id, object value) : base(null, name, id, value)
        {
        }

        public OpcAnalogItemNode(IOpcNode parent, OpcName name) : base(parent, name)
        {
        }

        public OpcAnalogItemNode(IOpcNode parent, OpcName name, object value) : base(parent, name, null, value)
        {
        }

        public OpcAnalogItemNode(IOpcNode parent, OpcName name, OpcNodeId id) : base(parent, name, id)
        {
        }

        public OpcAnalogItemNode(IOpcNode parent, OpcName name, OpcNodeId id, object value) : base(parent, name, id, value)
        {
        }

        public OpcEngineeringUnitInfo EngineeringUnit { get; set; }
        public double ValuePrecision { get; set; }
        public OpcValueRange InstrumentRange { get; set; }
    }

    public class OpcAnalogItemNode<T> : OpcAnalogItemNode
    {
        public OpcAnalogItemNode(IOpcNode parent, OpcName name) : base(parent, name)
        {
        }
    }

    /// <summary>
    /// An event type node: its fields are set, then reported through a context that takes events.
    /// </summary>
    public class OpcEventNode : OpcInstanceNode
    {
        public OpcEventNode(OpcName name) : base(null, name, null)
        {
        }

        public OpcEventNode(OpcName name, OpcNodeId id) : base(null, name, id)
        {
        }

        public OpcEventNode(IOpcNode parent, OpcName name) : base(parent, name, null)
        {
        }

        public OpcEventNode(IOpcNode parent, OpcName name, OpcNodeId id) : base(parent, name, id)
        {
        }

        public byte[] EventId { get; set; }
        public OpcNodeId SourceNodeId { get; set; }
        public string SourceName { get; set; }
        public DateTime Time { get; set; }
        public DateTime ReceiveTime { get; set; }
        public string Message { get; set; }
        public OpcEventSeverity Severity { get; set; }

        /// <summary>
        /// Only the context's sink sees the event here, and a context without one, such as
        /// OpcContext.Empty, drops it; Opc.UaFx sends reported events to the clients subscribed to
        /// the notifier.
        /// </summary>
        public void ReportEvent(OpcContext context)
        {
            context?.EventSink?.Invoke(this);
        }

        public void ReportEventFrom(OpcContext context, IOpcNode source)
        {
            SourceNodeId = source?.Id;
            ReportEvent(context);
        }
    }

    #endregion
}
