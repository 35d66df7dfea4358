namespace Visualization.App.View.Controls
{
    /// <summary>
    /// Which calculation a <see cref="TimeScheduleControlValueConverter"/> runs; passed as its converter parameter.
    /// </summary>
    internal enum TimeScheduleValueConverterMode
    {
        PhasePosition,
        PhaseLength,
        HeaderLabelPosition,
        HeaderLabelVisibility
    }
}
