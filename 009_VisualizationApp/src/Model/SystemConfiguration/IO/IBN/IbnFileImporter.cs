/*
 * Reads an IBN CSV file into a flat list of entries kept in file order and wraps that list in an
 * IbnConfiguration. The base class has already consumed the file header before this runs.
 * ParseFileContent runs the sections in sequence: a pre-menu block of menu or value rows, then the
 * menu block, then any [CONFIG] and [TIMES] sections, in either order. Each section loop peeks at
 * the next row to decide whether it still belongs to the section. A row is consumed only when it
 * does not end the section, so the row that ends one section is left for the next step. Rows
 * consumed in the section loops are reported to the base class's OnLineParsed for progress.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using Communication.Common.Data.Configuration;
using Visualization.App.Model.Common.ImportExport;
using Communication.Legacy.Ibn.Data;
using Visualization.App.Model.Common.ImportExport.Csv;
using Visualization.App.Model.Common.ImportExport.Checksum;
using Visualization.App.Model.SystemConfiguration.IO.Shared;

namespace Visualization.App.Model.SystemConfiguration.IO.IBN
{
    /// <summary>
    /// Importer for IBN files.
    /// </summary>
    internal sealed class IbnFileImporter : AbstractSystemConfigurationCsvImporter
    {
        /// <inheritdoc />
        protected override (ImportResultCode Code, ISystemConfiguration ImportedConfiguration) ParseFileContent(ICsvFileImporter csvFileImporter, CultureInfo processingCulture, FileHeader parsedFileHeader, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Room for 1,000 entries is reserved up front; TrimExcess releases the unused capacity
            // once all sections are read.
            var configurationEntries = new List<IbnFileMenuEntry>(1_000);

            // Parse first section, this is a menu or value entry
            configurationEntries.AddRange(ParsePreMenuSection(csvFileImporter, cancellationToken));

            // The row with five or more fields that ended the pre-menu section was only peeked, so
            // it is still pending. NextLine is called here and counted as one parsed line before
            // menu parsing starts.
            csvFileImporter.NextLine();
            OnLineParsed();

            // Markers are compared case-insensitively, so "[config]" also matches.
            const string configurationIdentifier = "[CONFIG]";
            const string heatingTimesIdentifier = "[TIMES]";

            // Parse menu entries
            configurationEntries.AddRange(ParseMenuSection(csvFileImporter, cancellationToken));

            // Parse possible configuration codes 
            // - OR -
            // parse heating times (order in IBN file can be "swapped")
            while (true)
            {
                // The loop ends only when the importer returns no row. A marker row routes to its
                // section parser, which consumes the marker itself.
                var row = csvFileImporter.PeekNextEntry();

                if (row == null)
                {
                    break;
                }

                // An empty row is kept as a blank-caption menu entry, so the exporter writes it
                // back as a one-field empty row.
                if (row.Count == 0)
                {
                    configurationEntries.Add(new IbnFileMenuEntry
                                             {
                                                 Caption = string.Empty
                                             });
                    OnLineParsed();
                    continue;
                }

                string identifier = row[0];

                // Only the first field is compared here. This differs from the section-end checks,
                // which also require the row to have exactly one field.
                if (configurationIdentifier.Equals(identifier, StringComparison.InvariantCultureIgnoreCase))
                {
                    // Parse configuration codes
                    configurationEntries.AddRange(ParseConfigCodesSection(csvFileImporter, cancellationToken));
                }
                else if (heatingTimesIdentifier.Equals(identifier, StringComparison.InvariantCultureIgnoreCase))
                {
                    // Parse heating times
                    configurationEntries.AddRange(ParseHeatingTimesSection(csvFileImporter, cancellationToken));
                }
            }

            configurationEntries.TrimExcess();

            // The checksum state is copied to the header only when the importer is checksumming
            // and a header was parsed.
            var checksummingImporter = csvFileImporter as ChecksummingCsvImporter;
            if (checksummingImporter != null && parsedFileHeader != null)
            {
                parsedFileHeader.ChecksumState = checksummingImporter.ChecksumState;
            }

            // The controller type comes from the file header and is null when no header was
            // parsed.
            var result = new IbnConfiguration(configurationEntries, parsedFileHeader?.ControllerType);

            return (ImportResultCode.Success, result);
        }

        /// <summary>
        /// Reads leading rows until the file ends or a row has five or more fields; that row is
        /// peeked but not consumed. Rows with one to four fields become menu or value entries.
        /// Empty rows are consumed without producing an entry.
        /// </summary>
        private IReadOnlyList<IbnFileMenuEntry> ParsePreMenuSection(ICsvFileImporter importer, CancellationToken cancellationToken)
        {
            var preMenuEntries = new List<IbnFileMenuEntry>();

            bool stop = false;

            while (!stop)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var row = importer.PeekNextEntry();

                if (row == null)
                {
                    stop = true;
                    continue;
                }

                // Example: a row "Menü;ID;Bezeichnung;Wert;Einheit" ends this section, whereas
                // "Menü;ID;Bezeichnung" would be parsed as a value entry.
                if(row.Count >= 5)
                {
                    stop = true;
                    continue;
                }

                var menuEntry = ParseMenuOrValueEntry(row);
                if (menuEntry != null)
                {
                    preMenuEntries.Add(menuEntry);
                }

                importer.NextEntry();
                OnLineParsed();
            }

            return preMenuEntries;
        }

        /// <summary>
        /// Reads menu and value rows until the file ends or a row consists only of [CONFIG] or
        /// [TIMES]. That marker is left unconsumed for the dispatch loop in ParseFileContent.
        /// </summary>
        private IReadOnlyList<IbnFileMenuEntry> ParseMenuSection(ICsvFileImporter importer, CancellationToken cancellationToken)
        {
            var menuEntries = new List<IbnFileMenuEntry>();
            bool stop = false;

            while (!stop)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var row = importer.PeekNextEntry();

                if (row == null)
                {
                    stop = true;
                    continue;
                }

                const string configIdentifier = "[CONFIG]";
                const string heatingTimesIdentifier = "[TIMES]";

                // Only a one-field row counts as a marker; "[CONFIG];x" is parsed as an ordinary
                // value entry.
                if (row.Count == 1 && (configIdentifier.Equals(row[0], StringComparison.InvariantCultureIgnoreCase) || heatingTimesIdentifier.Equals(row[0], StringComparison.InvariantCultureIgnoreCase)))
                {
                    stop = true;
                    continue;
                }

                // A null result comes from an empty row, which is still consumed and counted.
                var menuEntry = ParseMenuOrValueEntry(row);
                if (menuEntry != null)
                {
                    menuEntries.Add(menuEntry);
                }

                importer.NextEntry();
                OnLineParsed();
            }

            return menuEntries;
        }

        /// <summary>
        /// The first two rows are consumed unconditionally and parsed as menu or value entries. The
        /// first is the peeked [CONFIG] marker, which becomes a one-field menu entry that the
        /// exporter writes back. If the file ends within these two rows, the entries read so far
        /// are returned.
        /// </summary>
        private IReadOnlyList<IbnFileMenuEntry> ParseConfigCodesSection(ICsvFileImporter importer, CancellationToken cancellationToken)
        {
            var configurationEntries = new List<IbnFileMenuEntry>();

            bool stop = false;

            for (var i = 0; i < 2; i++)
            {
                var row = importer.NextEntry();
                if (row == null)
                {
                    return configurationEntries;
                }
                var menuEntry = ParseMenuOrValueEntry(row);
                if (menuEntry != null)
                {
                    configurationEntries.Add(menuEntry);
                }
            }

            // Rows after those two are parsed as configuration codes until the file ends or a
            // one-field [TIMES] row appears. A [CONFIG] row does not end this loop.
            while (!stop)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var row = importer.PeekNextEntry();

                if (row == null)
                {
                    stop = true;
                    continue;
                }

                // Check for end of configuration codes
                const string heatingTimesIdentifier = "[TIMES]";

                if (row.Count == 1 && heatingTimesIdentifier.Equals(row[0], StringComparison.InvariantCultureIgnoreCase))
                {
                    stop = true;
                    continue;
                }

                var menuEntry = ParseConfigurationCodeEntry(row);
                if (menuEntry != null)
                {
                    configurationEntries.Add(menuEntry);
                }

                importer.NextEntry();
                OnLineParsed();
            }

            return configurationEntries;
        }

        /// <summary>
        /// The marker row is parsed as a menu entry, the row after it as a heating time entry.
        /// Later rows are parsed as heating times until the file ends or a one-field [CONFIG] row
        /// appears, and that row is left unconsumed.
        /// </summary>
        private IReadOnlyList<IbnFileMenuEntry> ParseHeatingTimesSection(ICsvFileImporter importer, CancellationToken cancellationToken)
        {
            var heatingTimeEntries = new List<IbnFileMenuEntry>();

            bool stop = false;
            for (var i = 0; i < 2; i++)
            {
                var row = importer.NextEntry();
                if (row == null)
                {
                    return heatingTimeEntries;
                }
                // i == 0 is the marker row, i == 1 the first heating row.
                var menuEntry = i == 0 ? ParseMenuOrValueEntry(row) : ParseHeatingTimeEntry(row);
                if (menuEntry != null)
                {
                    heatingTimeEntries.Add(menuEntry);
                }
            }

            while (!stop)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var row = importer.PeekNextEntry();

                if (row == null)
                {
                    stop = true;
                    continue;
                }

                const string configurationIdentifier = "[CONFIG]";

                if (row.Count == 1 && configurationIdentifier.Equals(row[0], StringComparison.InvariantCultureIgnoreCase))
                {
                    // Found the end of the heating times section, all heating entries are parsed
                    stop = true;
                    continue;
                }

                var menuEntry = ParseHeatingTimeEntry(row);
                if (menuEntry != null)
                {
                    heatingTimeEntries.Add(menuEntry);
                }

                importer.NextEntry();
                OnLineParsed();
            }

            return heatingTimeEntries;
        }

        /// <summary>
        /// Maps a row by its field count. No fields gives null and one field gives a plain menu
        /// entry. Two or more fields give a value entry, with missing columns left empty and
        /// columns beyond the fifth ignored. Example: "Temp;12;Setpoint;21,5" gives a value entry
        /// with Unit empty.
        /// </summary>
        private static IbnFileMenuEntry ParseMenuOrValueEntry(IReadOnlyList<string> row)
        {
            if (row == null)
            {
                return null;
            }

            int length = row.Count;

            if (row.Count == 0)
            {
                return null;
            }

            string caption = row[0] ?? string.Empty;

            if (length == 1)
            {
                return new IbnFileMenuEntry
                       {
                           Caption = caption
                       };
            }

            string internalId = string.Empty;
            string valueCaption = string.Empty;
            string value = string.Empty;
            string unit = string.Empty;

            if (length > 1)
            {
                internalId = row[1] ?? string.Empty;
            }

            if (length > 2)
            {
                valueCaption = row[2] ?? string.Empty;
            }

            if (length > 3)
            {
                value = row[3] ?? string.Empty;
            }

            if (length > 4)
            {
                // Leading whitespace is trimmed from the unit only, so " K" is stored as "K".
                unit = row[4]?.TrimStart() ?? string.Empty;
            }

            return new IbnFileValueEntry
                   {
                       Caption = caption,
                       InternalId = internalId,
                       ValueCaption = valueCaption,
                       Unit = unit,
                       Value = value
                   };
        }

        /// <summary>
        /// Two or more fields give a configuration code entry whose code and option are read as
        /// hexadecimal text, with an optional "0x" prefix. Example: "0x1F" has the prefix stripped
        /// to "1F" and parses to 31.
        /// </summary>
        private static IbnFileMenuEntry ParseConfigurationCodeEntry(IReadOnlyList<string> row)
        {
            if (row == null)
            {
                return null;
            }

            int length = row.Count;

            if (row.Count == 0)
            {
                return null;
            }

            string caption = row[0] ?? string.Empty;

            if (length == 1)
            {
                return new IbnFileMenuEntry
                       {
                           Caption = caption
                       };
            }

            string configurationGroup = string.Empty;
            string confCode = string.Empty;
            string optionCode = string.Empty;
            string infoText = string.Empty;

            if (length > 1)
            {
                configurationGroup = row[1] ?? string.Empty;
            }

            if (length > 2)
            {
                confCode = row[2] ?? string.Empty;

                // The prefix check ignores case, so "0X1F" is stripped as well.
                if (confCode.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                {
                    confCode = confCode.Substring(2, confCode.Length - 2);
                }
            }

            if (length > 3)
            {
                optionCode = row[3] ?? string.Empty;

                if (optionCode.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                {
                    optionCode = optionCode.Substring(2, optionCode.Length - 2);
                }
            }

            if (length > 4)
            {
                infoText = row[4] ?? string.Empty;
            }

            // On failure the error is logged and the value stays 0, because TryParse sets its out
            // value to 0. For example, a two-field row leaves the code empty, which fails and is
            // stored as 0.
            if (!long.TryParse(confCode, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long confCodeParsed))
            {
                Logging.Logger.Default().Error($"Could not parse configuration code: {confCode}");
            }
            if (!long.TryParse(optionCode, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long optionCodeParsed))
            {
                Logging.Logger.Default().Error($"Could not parse option code: {optionCode}");
            }

            return new IbnFileConfigurationCodeEntry
                   {
                       Caption = caption,
                       ConfigurationGroup = configurationGroup,
                       InfoText = infoText,
                       ConfigurationCode = confCodeParsed,
                       OptionCode = optionCodeParsed
                   };
        }

        /// <summary>
        /// Two or more fields give a heating time entry: the window id comes from the second field
        /// and up to four phases from the third to sixth fields. Fields beyond the sixth are
        /// ignored.
        /// </summary>
        private static IbnFileMenuEntry ParseHeatingTimeEntry(IReadOnlyList<string> row)
        {
            if (row == null)
            {
                return null;
            }

            int length = row.Count;

            if (row.Count == 0)
            {
                return null;
            }

            string caption = row[0] ?? string.Empty;

            if (length == 1)
            {
                return new IbnFileMenuEntry
                       {
                           Caption = caption
                       };
            }

            string windowId = string.Empty;
            string phase1 = string.Empty;
            string phase2 = string.Empty;
            string phase3 = string.Empty;
            string phase4 = string.Empty;

            if (length > 1)
            {
                windowId = row[1] ?? string.Empty;
            }

            if (length > 2)
            {
                phase1 = row[2] ?? string.Empty;
            }

            if (length > 3)
            {
                phase2 = row[3] ?? string.Empty;
            }

            if (length > 4)
            {
                phase3 = row[4] ?? string.Empty;
            }

            if (length > 5)
            {
                phase4 = row[5] ?? string.Empty;
            }

            // Blank or missing phases become "--:-- - --:--", the same placeholder the exporter
            // writes, so a blank phase reads back unchanged.
            if (string.IsNullOrWhiteSpace(phase1))
            {
                phase1 = "--:-- - --:--";
            }

            if (string.IsNullOrWhiteSpace(phase2))
            {
                phase2 = "--:-- - --:--";
            }

            if (string.IsNullOrWhiteSpace(phase3))
            {
                phase3 = "--:-- - --:--";
            }

            if (string.IsNullOrWhiteSpace(phase4))
            {
                phase4 = "--:-- - --:--";
            }

            return new IbnFileHeatingTimeEntry
                   {
                       Caption = caption,
                       WindowId = windowId,
                       Phase1 = phase1,
                       Phase2 = phase2,
                       Phase3 = phase3,
                       Phase4 = phase4
                   };
        }
    }
}
