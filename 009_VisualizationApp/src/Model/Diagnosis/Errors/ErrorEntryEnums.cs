namespace Visualization.App.Model.Diagnosis.Errors
{
    public enum ErrorEntryType
    {
        Unknown,
        Info,
        Warning,
        Error,
        Alert
    }

    public enum ErrorEntryState
    {
        Unknown,
        Present,
        Acknowledged,
        Solved,
        Deleted
    }

    /// <summary>
    /// The part of the plant an error belongs to.
    /// </summary>
    public enum ErrorEntryScope
    {
        Unknown,
        Boiler,
        Delivery,
        Environment,
        Hydraulics,
        Modules
    }
}
