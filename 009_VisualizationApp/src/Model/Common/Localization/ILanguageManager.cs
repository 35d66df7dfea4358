using System;
using System.Globalization;
using Communication;
using Communication.Plugin;

namespace Visualization.App.Model.Common.Localization
{
    /// <summary>
    /// The application's texts in the UI culture, and the controllers' texts from their language
    /// files.
    /// </summary>
    internal interface ILanguageManager : ILanguageFileHandler, ILanguageFileResolver
    {
        event EventHandler LanguageChanged;

        string GetString(string resourceKey);

        RegionInfo GetRegionInfo();

        CultureInfo GetCulture();

        void SetCulture(CultureInfo cultureInfo);
    }
}
