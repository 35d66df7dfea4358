namespace Visualization.App.Model.SystemSchema.PageData
{
    /// <summary>
    /// Default applies when no threshold rule matches; the others compare the value with a
    /// threshold.
    /// </summary>
    internal enum FormatSettingsKind
    {
        Default,
        BelowThreshold,
        AboveThreshold,
        Equals,
        /// <summary>A setting that came without a kind.</summary>
        Undefined
    }
}
