using Plugin.OPC.Server.Configuration;
using log4net;
using Logging;
using Communication.Common.Data.Text;
using Communication.Common.Values;
using Opc.UaFx;

namespace Plugin.OPC.Server.Nodes
{
    /// <summary>
    /// Specialized <see cref="OpcAnalogItemNode"/> extension for static node values.<br />
    /// Such a node can mirror an <see cref="IValueDescriptor"/> that is assigned by its
    /// value Id.
    /// </summary>
    internal class OpcStaticMappedValueNode : OpcAnalogItemNode
    {

        /// <summary>
        /// Each constructor keeps the base node's signature and adds the mirror's fixed 1-based
        /// position.
        /// </summary>
        public OpcStaticMappedValueNode(OpcName name, int position) : base(name)
        {
            Position = position;
        }

        public OpcStaticMappedValueNode(OpcName name, object value, int position) : base(name, value)
        {
            Position = position;
        }

        public OpcStaticMappedValueNode(OpcName name, OpcNodeId id, int position) : base(name, id)
        {
            Position = position;
        }

        public OpcStaticMappedValueNode(OpcName name, OpcNodeId id, object value, int position) : base(name, id, value)
        {
            Position = position;
        }

        public OpcStaticMappedValueNode(IOpcNode parent, OpcName name, int position) : base(parent, name)
        {
            Position = position;
        }

        public OpcStaticMappedValueNode(IOpcNode parent, OpcName name, object value, int position) : base(parent, name, value)
        {
            Position = position;
        }

        public OpcStaticMappedValueNode(IOpcNode parent, OpcName name, OpcNodeId id, int position) : base(parent, name, id)
        {
            Position = position;
        }

        public OpcStaticMappedValueNode(IOpcNode parent, OpcName name, OpcNodeId id, object value, int position) : base(parent, name, id, value)
        {
            Position = position;
        }

        /// <summary>
        /// Gets the position of this node in the sub-node listing.
        /// </summary>
        public int Position { get; }

        /// <summary>
        /// Gets the value Id of the value used for updating this node.
        /// </summary>
        public string? ValueId { get; private set; }

        /// <summary>
        /// Indicates whether this node mirrors a value descriptor or not.
        /// </summary>
        public bool HasAssignedValue { get; private set; }

        /// <summary>
        /// Clears the value assignment of this node.
        /// </summary>
        public void Reset()
        {
            // Returns the node to the state CreateStaticNodes gives it: out of service, no value,
            // and the browse name as display name.
            HasAssignedValue = false;
            ValueId = default;

            Status.Update(OpcStatusCode.BadOutOfService);
            Value = default;
            InstrumentRange = null;

            DisplayName = Name.Value;
            Description = string.Empty;

            EngineeringUnit = null;
            ValuePrecision = default;
            DataType = default;

            // Throws InvalidCastException if Tag is not a StaticOpcNodeMetaInfo, which the nodes
            // built by CreateStaticNodes always carry.
            ((StaticOpcNodeMetaInfo)Tag).UpdateValueDescriptor(null);
        }

        /// <summary>
        /// Applies a value assignment to this static node.
        /// </summary>
        public void ApplyAssignment(StaticNodeConfigurationEntry configEntry, OpcVariableNode? matchingNode)
        {
            // A missing source node turns into an unassigned node rather than an exception.
            if (matchingNode == null)
            {
                Logger.Default().Error($"[{nameof(OpcStaticMappedValueNode)}.{nameof(ApplyAssignment)}] Argument was null. Resetting node.");
                Reset();

                return;
            }

            // When the source has no descriptor the error is only logged and the assignment goes
            // ahead with a null descriptor.
            IValueDescriptor? valueDescriptor = (matchingNode.Tag as OpcNodeMetaInfo)?.ValueDescriptor;
            if (valueDescriptor == null)
            {
                Logger.Default().Error($"[{nameof(OpcStaticMappedValueNode)}.{nameof(ApplyAssignment)}] Value descriptor was null!");
            }

            ((StaticOpcNodeMetaInfo)Tag).UpdateValueDescriptor(valueDescriptor);

            DisplayName = matchingNode.DisplayName;
            Description = matchingNode.Description;
            // Always float, matching DoForceFloat on the tag, even when the source is integer,
            // digital or text.
            DataType = OpcDataType.Float;   // Forced to be analog if a value is assigned

            if (matchingNode is OpcAnalogItemNode analogOpcNode)
            {
                EngineeringUnit = analogOpcNode.EngineeringUnit;
                ValuePrecision = analogOpcNode.ValuePrecision;
            }
            else
            {
                // In case it's not analog
                EngineeringUnit = null;
                ValuePrecision = default;
            }

            // An inverted range is rejected and leaves the node with no instrument range; equal
            // limits are accepted.
            if (configEntry.InstrumentRangeMin > configEntry.InstrumentRangeMax)
            {
                Logger.Default().Error($"[{nameof(OpcStaticMappedValueNode)}.{nameof(ApplyAssignment)}] Instrument range min was bigger than max.\n{configEntry}");
                InstrumentRange = null;
            }
            else
            {
                // OpcValueRange takes the high limit first, so max comes before min.
                InstrumentRange = new OpcValueRange(configEntry.InstrumentRangeMax, configEntry.InstrumentRangeMin);
            }

            ValueId = configEntry.AssignedValueId;
            HasAssignedValue = true;
            // GoodNoData marks the node as assigned while it still has no value from its source.
            Status.Update(OpcStatusCode.GoodNoData);
        }

        /// <inheritdoc/>
        public override string ToString()
        {
            return $"{{ {nameof(HasAssignedValue)}={HasAssignedValue}; {nameof(DisplayName)}={DisplayName}}}";
        }
    }
}
