namespace Visualization.App.ViewModel.SubContent.Configuration.ConfigurationFile
{
    internal partial class ConfigurationFileSubContentViewModel
    {
        /// <summary>
        /// A connection that a configuration can be transferred to, with the name shown for it.
        /// </summary>
        internal sealed record ConnectionIdAndNameTuple(string ConnectionId, string ConnectionName);
    }
}
