using System;
using Newtonsoft.Json.Linq;

namespace Communication.REST.ModelApi.Data.Shared
{
    /// <summary>
    /// Common definitions used during model deserialization.
    /// </summary>
    internal static class CommonDefinitions
    {
        /// <summary>
        /// Tolerance used when comparing float minimum and maximum values.
        /// </summary>
        internal const float FLOAT_TOLERANCE_MIN_MAX = 1e-06f;

        /// <summary>
        /// Common unit related definitions.
        /// </summary>
        internal static class Units
        {
            /// <summary>
            /// Indicates unknown units.
            /// </summary>
            internal const int UNIT_ID_UNKNOWN = 0;

            /// <summary>
            /// Indicates a null value for units.
            /// </summary>
            internal const int UNIT_ID_NO_UNIT = 5130572;

            /// <summary>
            /// Whether to include the given unit id or not.
            /// </summary>
            /// <param name="unitId">Unit id to consider. May be null.</param>
            /// <returns>Should include unit?</returns>
            internal static bool ShouldIncludeUnit(int? unitId) => unitId switch
            {
                null            => false,
                UNIT_ID_UNKNOWN => false,
                UNIT_ID_NO_UNIT => false,
                _               => true
            };
        }

        /// <summary>
        /// Common weekday related definitions.
        /// </summary>
        internal static class Weekday
        {
            /// <summary>Monday according to weekday JSON numbering.</summary>
            private const int MONDAY_INT    = 1;
            /// <summary>Tuesday according to weekday JSON numbering.</summary>
            private const int TUESDAY_INT   = 2;
            /// <summary>Wednesday according to weekday JSON numbering.</summary>
            private const int WEDNESDAY_INT = 3;
            /// <summary>Thursday according to weekday JSON numbering.</summary>
            private const int THURSDAY_INT  = 4;
            /// <summary>Friday according to weekday JSON numbering.</summary>
            private const int FRIDAY_INT    = 5;
            /// <summary>Saturday according to weekday JSON numbering.</summary>
            private const int SATURDAY_INT  = 6;
            /// <summary>Sunday according to weekday JSON numbering.</summary>
            private const int SUNDAY_INT    = 0;

            /// <summary>
            /// Gets the .NET <see cref="DayOfWeek"/> equivalent from the given Model API weekday integer.
            /// </summary>
            /// <param name="weekdayInt">Method API equivalent integer.</param>
            /// <returns>The .NET <see cref="DayOfWeek"/> equivalent.</returns>
            internal static DayOfWeek GetDayOfWeekFromInt(int weekdayInt) => weekdayInt switch {
                MONDAY_INT      => DayOfWeek.Monday,
                TUESDAY_INT     => DayOfWeek.Tuesday,
                WEDNESDAY_INT   => DayOfWeek.Wednesday,
                THURSDAY_INT    => DayOfWeek.Thursday,
                FRIDAY_INT      => DayOfWeek.Friday,
                SATURDAY_INT    => DayOfWeek.Saturday,
                SUNDAY_INT      => DayOfWeek.Sunday,
                _ => throw new ArgumentOutOfRangeException(nameof(weekdayInt), $"Invalid weekday value (int): {weekdayInt}")
            };
        }
    }

    /// <summary>
    /// Interface for model API data classes that are based on a base model.
    /// The base model does not provide any data, but offers the possibility to convert to a <see cref="JObject"/> for deserializing.
    /// </summary>
    internal interface IBaseModel
    {
        /// <summary>
        /// Gets and sets the Id for this model, may be set to any String value.
        /// </summary>
        String? Id { get; set; }

        /// <summary>
        /// Convert this model instance to a <see cref="JObject"/> for model API deserialization.
        /// </summary>
        /// <returns>The <see cref="JObject"/> for deserialization.</returns>
        JObject ToJObject();
    }
}
