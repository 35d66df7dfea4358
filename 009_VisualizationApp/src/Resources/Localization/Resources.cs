/*
 * Strongly typed access to the application's texts in Resources.resx. The texts are read by key
 * through the ResourceManager (LanguageManager, ErrorLogsMailer).
 */
using System.Globalization;
using System.Resources;

namespace Visualization.App.Resources.Localization
{
    internal static class Resources
    {
        private static ResourceManager _ResourceManager;

        public static ResourceManager ResourceManager
            => _ResourceManager ??= new ResourceManager("Visualization.App.Resources.Localization.Resources", typeof(Resources).Assembly);

        public static CultureInfo Culture { get; set; }
    }
}
