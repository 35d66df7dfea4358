/*
 * Turns values into display strings, with their unit, without it, or as the unit alone. It also
 * tries converting a value to a bool or a double, following the Try pattern of returning false
 * when conversion fails.
 */
using System;
using Communication.Common.Values;

namespace Communication.Plugin;

public interface IValueConversionUtil
{
    /// <summary>
    /// The in parameters pass their arguments by read-only reference.
    /// </summary>
    String ToString(in ValueAndDescriptor valueAndDescriptor);
    String ToString(in DayOfWeek dayOfWeek);
    String ToStringWithUnit(in ValueAndDescriptor valueAndDescriptor);
    String ToUnitString(in ValueAndDescriptor valueAndDescriptor);
    bool TryConvertToBooleanValue(in IValue value, out bool boolValue);
    bool TryConvertToNumericValue(in IValue value, out double numericValue);
}
