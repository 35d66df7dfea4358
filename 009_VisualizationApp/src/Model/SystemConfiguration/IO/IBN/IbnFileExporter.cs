/*
 * Writes an IbnConfiguration as CSV rows. WriteConfiguration walks the configuration's entries in
 * order and picks a row writer by each entry's runtime type. Menu entries get one field, value
 * entries three or five, configuration code entries five and heating time entries six, with null
 * texts written as empty strings. A column header row is inserted once, just before the first
 * entry whose caption starts with "- ". The two progress counters are instance state shared
 * between WriteConfiguration and OnEntryWritten, which passes a percentage to the base class's
 * UpdateProgress after each entry.
 */
using System;
using System.Collections.Generic;
using Visualization.App.Model.Common.ImportExport;
using Communication.Legacy.Ibn.Data;
using Visualization.App.Model.Common.ImportExport.Csv;
using Visualization.App.Model.SystemConfiguration.IO.Shared;

namespace Visualization.App.Model.SystemConfiguration.IO.IBN
{
    /// <summary>
    /// A configuration exporter writing IBN files.
    /// </summary>
    internal class IbnFileExporter : AbstractSystemConfigurationCsvExporter<IbnConfiguration>
    {
        /// <summary>
        /// The current supported file format version number.
        /// </summary>
        internal const int FILE_FORMAT_VERSION = 1;

        /// <summary>
        /// The number of entries to write in total.
        /// </summary>
        private int _TotalEntriesToWrite;

        /// <summary>
        /// The number of entries written so far.
        /// </summary>
        private int _WrittenEntries;


        /// <inheritdoc />
        protected override int GetFileFormatVersion()
        {
            return FILE_FORMAT_VERSION;
        }

        /// <inheritdoc />
        protected override ExportResult WriteConfiguration(ICsvFileExporter exporter, IbnConfiguration configuration)
        {
            // Write entries
            IReadOnlyList<IbnFileMenuEntry> entries = configuration.ConfigurationEntries;

            // An empty list is reported as NothingToExport before any row is written, which also
            // keeps the total used as divisor in OnEntryWritten from being zero.
            if (entries.Count == 0)
            {
                Logger.Error("Configuration had no entries to export.");
                return ExportResult.FromError(ExportResultCode.NothingToExport, null);
            }

            // Divisor for the progress percentage computed in OnEntryWritten.
            _TotalEntriesToWrite = entries.Count;

            // Local state, so each call inserts the header at most once.
            bool writtenHeader = false;

            foreach (IbnFileMenuEntry entry in entries)
            {
                // Check if entry is null
                if (entry == null)
                {
                    // A null entry writes no row but is still counted, so the written count keeps
                    // pace with the total.
                    OnEntryWritten();
                    continue;
                }

                // Check if it is a header
                if (!writtenHeader)
                {
                    // Leading whitespace is ignored, but the dash must be followed by a space: "
                    // - Heating" triggers the header, while "-Heating" does not.
                    if (!string.IsNullOrWhiteSpace(entry.Caption) && entry.Caption.TrimStart().StartsWith("- ", StringComparison.InvariantCulture))
                    {
                        // The header goes through the value-entry writer with all five columns, so
                        // its columns line up with the value rows written after it.
                        WriteValueEntry(exporter, new IbnFileValueEntry
                                                  {
                                                      Caption = "Menü",
                                                      InternalId = "ID",
                                                      ValueCaption = "Bezeichnung",
                                                      Value = "Wert",
                                                      Unit = "Einheit",
                                                  }, true);
                        writtenHeader = true;
                    }
                }

                switch (entry)
                {
                    // Check if it is a value entry
                    case IbnFileValueEntry valueEntry:
                        // Value entries met before the header has been written get three fields,
                        // without Value and Unit. Value entries met after it get all five.
                        WriteValueEntry(exporter, valueEntry, writtenHeader);
                        break;

                    // Check if it is a configuration code entry
                    case IbnFileConfigurationCodeEntry configurationCodeEntry:
                        WriteConfigurationCodeEntry(exporter, configurationCodeEntry);
                        break;

                    // Check if it is a heating time entry
                    case IbnFileHeatingTimeEntry heatingTimeEntry:
                        WriteHeatingTimeEntry(exporter, heatingTimeEntry);
                        break;

                    // Write only a simple menu entry
                    default:
                        // Plain menu entries and any subtype not matched above write only their
                        // caption. This includes the one-field [CONFIG] and [TIMES] marker rows
                        // that the importer keeps as menu entries.
                        WriteMenuEntry(exporter, entry);
                        break;
                }

                OnEntryWritten();
            }

            return ExportResult.FromSuccess();
        }

        private static void WriteConfigurationCodeEntry(ICsvFileExporter exporter, IbnFileConfigurationCodeEntry entry)
        {
            // Codes are written from the entry's hex text properties, not from the numeric values
            // the importer stores.
            string[] values = { entry.Caption ?? string.Empty, entry.ConfigurationGroup ?? string.Empty, entry.ConfigurationCodeHex ?? string.Empty, entry.OptionCodeHex ?? string.Empty, entry.InfoText ?? string.Empty };
            exporter.Write(values);
        }

        private static void WriteHeatingTimeEntry(ICsvFileExporter exporter, IbnFileHeatingTimeEntry entry)
        {
            // Blank phases are written as "--:-- - --:--", the same text the importer substitutes
            // for blank phases.
            string[] values = {
                                entry.Caption ?? string.Empty, entry.WindowId ?? string.Empty, string.IsNullOrWhiteSpace(entry.Phase1) ? "--:-- - --:--" : entry.Phase1,
                                string.IsNullOrWhiteSpace(entry.Phase2) ? "--:-- - --:--" : entry.Phase2, string.IsNullOrWhiteSpace(entry.Phase3) ? "--:-- - --:--" : entry.Phase3,
                                string.IsNullOrWhiteSpace(entry.Phase4) ? "--:-- - --:--" : entry.Phase4
                              };
            exporter.Write(values);
        }

        private static void WriteValueEntry(ICsvFileExporter exporter, IbnFileValueEntry entry, bool doIncludeValueAndUnit = true)
        {
            string[] values;

            if (doIncludeValueAndUnit)
            {
                values = new[]
                         {
                             entry.Caption ?? string.Empty, entry.InternalId ?? string.Empty, entry.ValueCaption ?? string.Empty, entry.Value ?? string.Empty,
                             entry.Unit ?? string.Empty
                         };
            }
            else
            {
                values = new[] { entry.Caption ?? string.Empty, entry.InternalId ?? string.Empty, entry.ValueCaption ?? string.Empty };
            }

            exporter.Write(values);
        }

        private static void WriteMenuEntry(ICsvFileExporter exporter, IbnFileMenuEntry entry)
        {
            string[] values = { entry.Caption ?? string.Empty };
            exporter.Write(values);
        }


        #region Progress

        /// <summary>
        /// Called when a new entry has been written.
        /// </summary>
        /// <param name="numberOfEntries">Number of entries.</param>
        private void OnEntryWritten(int numberOfEntries = 1)
        {
            _WrittenEntries += numberOfEntries;

            // Example: with 4 entries, the third call gives 3 / 4 * 100 = 75.
            double relativeProgressInPercent = ((double)_WrittenEntries / _TotalEntriesToWrite) * 100.0;

            UpdateProgress(relativeProgressInPercent);
        }

        #endregion
    }
}
