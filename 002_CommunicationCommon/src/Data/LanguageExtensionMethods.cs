/*
 * Maps the Language enum to upper-case two-letter codes and maps a CultureInfo back to the enum
 * through the same set of codes. For every listed language, ToLanguage followed by ToLanguageCode
 * gives back the culture's upper-cased two-letter name.
 */
using System;
using Logging;

namespace Communication.Common.Data
{
    /// <summary>
    /// A extension to speed up the Convert from language to the two initial.
    /// If a new language get implemented both mappings must implement it
    /// </summary>
    public static class LanguageExtensionMethods
    {
        /// <summary>
        /// Converts the Language to their ISO 639-1 name
        /// https://www.loc.gov/standards/iso639-2/php/English_list.php
        /// </summary>
        /// <param name="language">The language to convert</param>
        /// <returns>The initial of the given language</returns>
        public static string ToLanguageCode(this Language language)
        {
            // Languages without a case, including Language.Default, return the literal default
            // rather than a two-letter code.
            return language switch
            {
                Language.German => "DE",
                Language.English => "EN",
                Language.French => "FR",
                Language.Italian => "IT",
                Language.Slovenian => "SL",
                Language.Czech => "CS",
                Language.Polish => "PL",
                Language.Swedish => "SV",
                Language.Spanish => "ES",
                Language.Hungarian => "HU",
                Language.Finnish => "FI",
                Language.Danish => "DA",
                Language.Dutch => "NL",
                Language.Russian => "RU",
                Language.Serbian => "SR",
                Language.Croatian => "HR",
                Language.Slovak => "SK",
                _ => "default",
            };
        }

        /// <summary>
        /// Converts a culture info object to our <see cref="Language"/> enum.
        /// </summary>
        /// <param name="info">The culture info to convert.</param>
        /// <returns>The converted language or <see cref="Language.English"/>, if no mapping exists for the culture info.</returns>
        /// <exception cref="ArgumentNullException">Thrown if the given culture info object is <see langword="null"/>.</exception>
        public static Language ToLanguage(this System.Globalization.CultureInfo info)
        {
            if (info is null)
            {
                throw new ArgumentNullException(nameof(info));
            }

            // The upper-cased neutral name is matched, so both de-AT and de-DE give DE and thus
            // German; unlisted names fall to Language.Default.
            var lang = info.TwoLetterISOLanguageName.ToUpperInvariant() switch
            {
                "DE" => Language.German,
                "EN" => Language.English,
                "FR" => Language.French,
                "IT" => Language.Italian,
                "SL" => Language.Slovenian,
                "CS" => Language.Czech,
                "PL" => Language.Polish,
                "SV" => Language.Swedish,
                "ES" => Language.Spanish,
                "HU" => Language.Hungarian,
                "FI" => Language.Finnish,
                "DA" => Language.Danish,
                "NL" => Language.Dutch,
                "RU" => Language.Russian,
                "SR" => Language.Serbian,
                "HR" => Language.Croatian,
                "SK" => Language.Slovak,
                _ => Language.Default
            };

            // Default only comes from the discard case, so this branch covers every unlisted
            // culture. It logs a warning and returns English, and callers can tell that apart from
            // a real English culture only through the log.
            if (lang == Language.Default)
            {
                Logger.Default().Warn("Language mapping not implemented for this culture info! Using english as fallback");
                return Language.English;
            }

            return lang;
        }
    }
}
