using Communication.Common.Api.Requests;
using Communication.Common.Api.Requests.Values;
using Communication.Common.Data.Text;

using System.Collections.Generic;

namespace Communication.Common.Values
{
    /// <summary>
    /// Adds setters to IValueDescriptor; most are internal, so only this assembly can fill a
    /// descriptor.
    /// </summary>
    internal interface IValueDescriptorWritable : IValueDescriptor
    {
        /// <summary>
        /// The only setter here that is not internal.
        /// </summary>
        public string Name { get; set; }

        internal ConfigurationInfo ConfigurationInfo { get; set; }

        ITextId Unit { get; internal set; }

        int UnitId { get; internal set; }

        bool IsOverridable { get; internal set; }

        ValueCategory ValueCategory { get; internal set; }

        ITextId CaptionTextId { get; internal set; }

        ITextId FullQualifiedCaptionTextId { get; internal set; }

        ITextId InfoTextId { get; internal set; }

        Api.Requests.Permission ReadPermission { get; internal set; }

        Api.Requests.Permission WritePermission { get; internal set; }

        /// <summary>
        /// Ids of other values this descriptor refers to.
        /// </summary>
        IReadOnlyList<string> ReferencedValueIds { get; internal set; }

        TrendScaleInfo DefaultTrendScaleInfo { get; internal set; }
    }
}
