namespace Visualization.App.ViewModel.SubContent.Configuration
{
    /// <summary>
    /// The pages of the configuration sub content.
    /// </summary>
    internal enum ConfigurationSubContentNavigationState
    {
        ConfigurationFile,
        OpcSettings,
        FactoryReset
    }
}
