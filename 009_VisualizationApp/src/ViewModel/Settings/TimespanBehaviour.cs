namespace Visualization.App.ViewModel.Settings
{
    /// <summary>
    /// When error log mails are sent.
    /// </summary>
    internal enum TimespanBehaviour
    {
        Immediately,
        Hourly,
        HourlyAlarm
    }
}
