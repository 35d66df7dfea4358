using Communication.Legacy.Ibn.Data;

namespace Visualization.App.ViewModel.SubContent.Configuration.ConfigurationFile
{
    /// <summary>
    /// One row of a configuration file: a menu caption, a value, a configuration code or a heating time.
    /// </summary>
    internal class ConfigurationFileEntryViewModel : BaseViewModel
    {
        public ConfigurationFileEntryViewModel(IbnFileMenuEntry entry)
        {
            Entry = entry;
        }

        public IbnFileMenuEntry Entry { get; }

        /// <summary>
        /// The entry as it is written to a configuration file.
        /// </summary>
        public IbnFileMenuEntry AsIbnEntry()
        {
            return Entry;
        }
    }
}
