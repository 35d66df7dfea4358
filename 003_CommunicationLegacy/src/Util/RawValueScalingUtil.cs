/*
 * Holds per-ID scaling data for raw controller values and converts between raw and displayed
 * numbers. AddConversionInformation registers entries in one of two dictionaries chosen by
 * category, and the conversion methods look them up by category and raw ID. Actual values are
 * divided by Scaling and rounded to Decimals. Minimum, maximum and default values are divided by
 * ten to the power of Decimals. The static overload applies the same formulas to values passed in
 * directly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

using Communication.Legacy.ProtocolImpl;

using Logging;

namespace Communication.Legacy.Util
{
    internal class RawValueScalingInformation
    {
        public RawValueScalingInformation(short rawId, Category valueCategory, short scaling, short decimals)
        {
            RawId = rawId;
            ValueCategory = valueCategory;
            Scaling = scaling;
            Decimals = decimals;
        }

        public enum Category
        {
            CurrentValue = 0,

            Parameter = 1
        }

        public short RawId { get; }

        public short Scaling { get; }

        public short Decimals { get; }

        public Category ValueCategory { get; }
    }

    internal class RawValueScalingUtil
    {
        private readonly Dictionary<int, RawValueScalingInformation> _CurrentValueScalingInformation;

        private readonly Dictionary<int, RawValueScalingInformation> _ParameterScalingInformation;

        public RawValueScalingUtil()
        {
            _CurrentValueScalingInformation = new Dictionary<int, RawValueScalingInformation>();
            _ParameterScalingInformation = new Dictionary<int, RawValueScalingInformation>();
        }

        /// <summary>
        /// Any category other than CurrentValue goes to the parameter dictionary. A duplicate ID
        /// within one category throws, while the same ID in the other category is allowed.
        /// </summary>
        public void AddConversionInformation(RawValueScalingInformation information)
        {
            var storage = information.ValueCategory == RawValueScalingInformation.Category.CurrentValue
                              ? _CurrentValueScalingInformation
                              : _ParameterScalingInformation;

            if (storage.ContainsKey(information.RawId))
            {
                throw new ArgumentOutOfRangeException(nameof(information), "A conversion information with the provided ID already exists!");
            }

            // A scaling of 0 is stored as 1, so later divisions by Scaling never divide by zero.
            // The object is rebuilt because its properties are read-only.
            if (information.Scaling == 0)
            {
                information = new RawValueScalingInformation(information.RawId, information.ValueCategory, 1, information.Decimals);
            }

            storage.Add(information.RawId, information);
        }

        /// <summary>
        /// Shrinks both dictionaries to their current size. Entries can still be added afterwards.
        /// </summary>
        public void TrimExcess()
        {
            _CurrentValueScalingInformation.TrimExcess();
            _ParameterScalingInformation.TrimExcess();
        }

        public double ConvertFromRawValue(RawValueScalingInformation.Category category, int rawId, double rawValue, ValueType type = ValueType.ActualValue)
        {
            var storage = category == RawValueScalingInformation.Category.CurrentValue
                              ? _CurrentValueScalingInformation
                              : _ParameterScalingInformation;

            // Unlike the other lookups, a missing ID is only logged here, and the raw value is
            // returned unchanged.
            if (!storage.TryGetValue(rawId, out var info))
            {
                Logger.Default()
                      .Error($"No conversion information for the given ID was found. Raw-ID={rawId}, Raw-Value={rawValue}, Category={type}");
                return rawValue;
            }

            switch (type)
            {
                case ValueType.ActualValue:
                    // Raw 215 with Scaling 10 and Decimals 1 gives 21.5. Raw 217 with Scaling 3
                    // and Decimals 0 gives 72.33, which rounds to 72.
                    return Math.Round(rawValue / info.Scaling, info.Decimals);

                case ValueType.Minimum:
                case ValueType.Maximum:
                case ValueType.DefaultValue:
                    // Limits and defaults ignore Scaling: raw 500 with Decimals 1 gives 50.
                    return rawValue / Math.Pow(10, info.Decimals);

                default:
                    throw new ArgumentOutOfRangeException(nameof(type), type, "Conversion not implemented for this type.");
            }
        }

        /// <summary>
        /// Throws for an unknown ID. Otherwise it reports Decimals through the out parameter and
        /// treats any positive count as a floating-point value.
        /// </summary>
        public bool IsFloatingPointValue(RawValueScalingInformation.Category category, int rawId, out int decimals)
        {
            var storage = category == RawValueScalingInformation.Category.CurrentValue
                              ? _CurrentValueScalingInformation
                              : _ParameterScalingInformation;

            if (!storage.TryGetValue(rawId, out var info))
            {
                throw new ArgumentOutOfRangeException(nameof(rawId), "No conversion information for the given ID was found.");
            }
            decimals = info.Decimals;
            return decimals > 0;
        }

        public double ConvertToRawValue(RawValueScalingInformation.Category category, int rawId, double value)
        {
            var storage = category == RawValueScalingInformation.Category.CurrentValue
                              ? _CurrentValueScalingInformation
                              : _ParameterScalingInformation;

            if (!storage.TryGetValue(rawId, out var info))
            {
                throw new ArgumentOutOfRangeException(nameof(rawId), "No conversion information for the given ID was found.");
            }

            // Multiplies by Scaling without rounding and without using Decimals, which reverses
            // only the actual-value path: 21.5 with Scaling 10 gives 215.
            return value * info.Scaling;
        }

        public bool HasScalingInformationForId(RawValueScalingInformation.Category category, int rawId)
        {
            var storage = category == RawValueScalingInformation.Category.CurrentValue
                              ? _CurrentValueScalingInformation
                              : _ParameterScalingInformation;

            return storage.TryGetValue(rawId, out _);
        }

        public void Clear()
        {
            _CurrentValueScalingInformation?.Clear();
            _ParameterScalingInformation?.Clear();
        }

        /// <summary>
        /// Returns null when Scale is 0. Otherwise it returns VisuScale * 100 / Scale, so VisuScale
        /// 50 and Scale 200 give 25.0.
        /// </summary>
        public static double? GetDefaultTrendScaleValueAt100Percent(in CurrentValuesListEntryReply listEntry)
        {
            return listEntry.Scale.Equals((short)0)
                       ? (double?)null
                       : listEntry.VisuScale * 100.0 / listEntry.Scale;
        }

        public enum ValueType
        {
            ActualValue,

            Minimum,

            Maximum,

            DefaultValue
        }

        /// <summary>
        /// Uses the same formulas as the instance overload, but with scaling and decimals passed in
        /// directly. A zero scaling is not replaced by 1 here.
        /// </summary>
        public static double ConvertFromRawValue(double rawValue, double scaling, int decimals, ValueType type = ValueType.ActualValue)
        {
            switch (type)
            {
                case ValueType.ActualValue:
                    return Math.Round(rawValue / scaling, decimals);

                case ValueType.Minimum:
                case ValueType.Maximum:
                case ValueType.DefaultValue:
                    return rawValue / Math.Pow(10, decimals);

                default:
                    throw new ArgumentOutOfRangeException(nameof(type), type, "Conversion not implemented for this type.");
            }
        }
    }
}
