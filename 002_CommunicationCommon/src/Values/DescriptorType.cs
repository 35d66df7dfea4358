/*
 * Kinds of value descriptor numbered implicitly from Unknown at 0 to Currency at 14, so adding
 * members at the end keeps the existing values.
 */
namespace Communication.Common.Values
{
    public enum DescriptorType
    {
        Unknown,
        AnalogOutput,
        Boolean,
        Digital,
        FloatValue,
        IntValue,
        IntStringPair,
        ManualOperation,
        ModuleConfiguration,
        StringSelection,
        StringValue,
        TimeSchedule,
        PointOfTime,
        DateTime,
        Currency
    }
}
