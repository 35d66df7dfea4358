/*
 * Wraps the descriptor of one value a schema source can provide; it is stored as the value in the
 * combined available-values dictionary.
 */
using Communication.Common.Caching;
using Communication.Common.Values;
using System;

namespace Visualization.App.Model.SystemSchema.Source
{
    /// <summary>
    /// Represents an available value Info.
    /// </summary>
    internal readonly struct AvailableValueInfo
    {
        /// <summary>
        /// Gets the associated value descriptor.
        /// </summary>
        public IValueDescriptor ValueDescriptor { get; }

        public AvailableValueInfo(IValueDescriptor valueDescriptor)
        {
            // A null descriptor throws, so an info built with this constructor always has one.
            ValueDescriptor = valueDescriptor ?? throw new ArgumentNullException(nameof(valueDescriptor));
        }
    }
}
