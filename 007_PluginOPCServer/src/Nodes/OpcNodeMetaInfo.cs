using Communication.Common.Values;

using System;

namespace Plugin.OPC.Server.Nodes
{
    /// <summary>
    /// Meta-data object providing information about an <see cref="IValueDescriptor"/> and if it is forced to be converted to float.<br/>
    /// This is to ensure, data values are being send with a certain data type (e.g. DataType: Float in a descriptor area where DType == Int).
    /// </summary>
    internal class OpcNodeMetaInfo
    {
        /// <summary>
        /// Set only by StaticOpcNodeMetaInfo after construction; the public constructor rejects
        /// null.
        /// </summary>
        public IValueDescriptor ValueDescriptor { get; protected set; }

        /// <summary>
        /// Read by NodeManager.IsNodeAccessible; false hides the node from browsing and access.
        /// </summary>
        public bool IsVisible { get; set; } = true;

        /// <summary>
        /// True only for static mirror nodes, so their values are sent as float whatever the source
        /// type.
        /// </summary>
        public bool DoForceFloat { get; protected set; }

        public OpcNodeMetaInfo(IValueDescriptor valueDescriptor)
        {
            ValueDescriptor = valueDescriptor ?? throw new ArgumentNullException(nameof(valueDescriptor));
        }

        /// <summary>
        /// Specialized constructor for extending classes.
        /// </summary>
        protected OpcNodeMetaInfo()
        {

        }
    }

    /// <summary>
    /// Meta-data object extending <see cref="OpcNodeMetaInfo"/> used for time schedule nodes.
    /// </summary>
    internal sealed class OpcNodeMetaInfoTimeSchedule : OpcNodeMetaInfo
    {
        /// <summary>
        /// Gets the target day of the week an OPC node belongs to.
        /// </summary>
        public DayOfWeek TargetDay { get; }

        public OpcNodeMetaInfoTimeSchedule(IValueDescriptor valueDescriptor, DayOfWeek targetDay) :
            base(valueDescriptor)
        {
            TargetDay = targetDay;
        }
    }

    /// <summary>
    /// Meta-data object extending the <see cref="OpcNodeMetaInfo"/> object to contain the <see cref="IValueDescriptor"/> associated with a mirrorded static node.
    /// </summary>
    internal sealed class StaticOpcNodeMetaInfo : OpcNodeMetaInfo
    {
        /// <summary>
        /// The protected base constructor leaves ValueDescriptor null until an assignment is
        /// applied.
        /// </summary>
        public StaticOpcNodeMetaInfo() : base()
        {
            IsVisible = true;
            DoForceFloat = true;
        }

        /// <summary>
        /// May be given null, which Reset does and which ApplyAssignment passes on when the source
        /// has no descriptor.
        /// </summary>
        public void UpdateValueDescriptor(IValueDescriptor valueDescriptor)
        {
            ValueDescriptor = valueDescriptor;
        }
    }
}
