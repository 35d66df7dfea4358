namespace Visualization.App.View.Helper.ValueConverters
{
    /// <summary>
    /// What a <see cref="GenericValueConverter"/> makes of a value, given as its converter parameter.
    /// </summary>
    internal enum ConvertType
    {
        StringNoUnit,
        StringWithUnit,
        OnlyUnit,
        NumericValue,
        BooleanValue
    }
}
