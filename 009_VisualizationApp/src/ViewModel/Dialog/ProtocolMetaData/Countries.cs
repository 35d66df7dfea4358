/*
 * The countries the protocol meta-data dialog offers, taken from the regions of the specific
 * cultures that .NET knows. A country's name is given in a language of that country when asked
 * for it (e.g. "Deutschland" for German), else in English.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Communication.Common.Data;

namespace Visualization.App.ViewModel.Dialog.ProtocolMetaData
{
    internal class Country
    {
        private readonly Dictionary<string, string> _NativeNames;

        public string EnglishName { get; }

        public Country(string englishName, Dictionary<string, string> nativeNames)
        {
            EnglishName = englishName;
            _NativeNames = nativeNames;
        }

        public string GetLocalizedOrEnglishName(Language language)
        {
            return _NativeNames.TryGetValue(language.ToLanguageCode(), out var name) ? name : EnglishName;
        }
    }

    internal static class Countries
    {
        public static IEnumerable<Country> GetCountries()
        {
            // One region per country; its native names are keyed by the upper-case two-letter
            // language code, as Language.ToLanguageCode gives it.
            return CultureInfo.GetCultures(CultureTypes.SpecificCultures)
                              .Select(culture => (Culture: culture, Region: new RegionInfo(culture.Name)))
                              .GroupBy(x => x.Region.TwoLetterISORegionName)
                              .Select(group => new Country(
                                  group.First().Region.EnglishName,
                                  group.GroupBy(x => x.Culture.TwoLetterISOLanguageName.ToUpperInvariant())
                                       .ToDictionary(x => x.Key, x => x.First().Region.NativeName, StringComparer.Ordinal)));
        }
    }
}
