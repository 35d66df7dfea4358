using Communication.Common.Values;

namespace Visualization.App.Model.TrendSystem
{
    /// <summary>
    /// Describes one recorded value of a source.
    /// </summary>
    internal interface ITrendLine
    {
        enum Type
        {
            Numeric,
            Boolean,
            Digital,
            StringList,
            IntStringPair
        }

        Type ValueType { get; }

        string SourceId { get; }

        string ValueId { get; }

        string Name { get; }

        int SortingIndex { get; }

        string Unit { get; }

        TrendScaleInfo DefaultTrendScaleInfo { get; }

        ValueCategory ValueCategory { get; }

        /// <summary>The line shows on/off values.</summary>
        bool IsBinary => ValueType == Type.Boolean || ValueType == Type.Digital;

        /// <summary>The line records a text beside each key.</summary>
        bool IsStringValue => ValueType == Type.StringList || ValueType == Type.IntStringPair;
    }
}
