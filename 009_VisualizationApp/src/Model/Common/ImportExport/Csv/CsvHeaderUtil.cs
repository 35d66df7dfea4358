/*
 * Reads and writes the key/value header block at the top of CSV files. ParseCsvHeader skips
 * leading empty rows and checks that the first row looks like a header. It also detects a numbered
 * layout in which each row starts with a numeric cell and the key sits in the second cell.
 * ParseHeaderValues then consumes rows into a FileHeader builder until the technician row or a row
 * too wide for the header. SerializeCsvHeader writes the keys in a fixed order, prefixing every
 * row with "0" for CFG files. consumedLines reports how many lines the header took.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Communication.Common.Api.Requests.Info;
using Communication.Common.Data;
using Version = Communication.Common.Data.Version;
using BoilerControllerType = Common.BoilerControllerType;
using Logging;

namespace Visualization.App.Model.Common.ImportExport.Csv
{
    /// <summary>
    /// Utility class for parsing and serializing TREC/IBN file headers.
    /// </summary>
    internal static class CsvHeaderUtil
    {
        /// <summary>
        /// Zero-padded widths: for example, order id 4711 is written as "00004711", and boiler,
        /// equipment or customer id 4711 as "000004711".
        /// </summary>
        private const string ORDER_ID_FORMAT = "{0:00000000}";
        private const string BOILER_ID_FORMAT = "{0:000000000}";
        private const string CUSTOMER_ID_FORMAT = "{0:000000000}";

        /// <summary>
        /// Keys are matched case-insensitively on import, while file type and controller type
        /// values are matched exactly by switch.
        /// </summary>
        private const string FILE_TYPE_KEY = "Type";
        private const string FILE_TYPE_VALUE_FPR = "ERR";
        private const string FILE_TYPE_VALUE_IBN = "IBN";
        private const string FILE_TYPE_VALUE_CFG = "CFG";
        private const string FILE_TYPE_VALUE_TREC = "TREC";

        private const string CUSTOMER_ID_KEY = "Kundennummer";

        /// <summary>
        /// Both timestamp keys are accepted on import; only TIMESTAMP_KEY_1 is written.
        /// </summary>
        private const string TIMESTAMP_KEY_1 = "Datum/Zeit";
        private const string TIMESTAMP_KEY_2 = "Timestamp";

        private const string BOILER_TYPE_KEY = "Kesseltyp";

        private const string BOILER_CONTROLLER_TYPE_KEY = "Regelungstyp";
        private const string BOILER_CONTROLLER_TYPE_VALUE_SPS4000 = "SPS4000";
        private const string BOILER_CONTROLLER_TYPE_VALUE_LTC3200 = "LTC3200";
        private const string BOILER_CONTROLLER_TYPE_VALUE_NXG = "NxG";

        private const string CONTROLLER_SOFTWARE_VERSION_KEY = "Softwareversion";
        private const string SOFTWARE_LOCK_KEY = "Softwarelock";
        private const string BOILER_STATE_KEY = "Kesselzustand";
        private const string SYSTEM_STATE_KEY = "Anlagenzustand";
        private const string ORDER_ID_KEY = "Auftrag";
        private const string BOILER_ID_KEY = "KesselNr";
        private const string BOILER_NAME_KEY = "Kesselbezeichnung";
        private const string MATERIAL_KEY = "Material";
        private const string WATER_VOLUME_CONTENT_KEY = "Wassergehalt";

        private const string ADDRESS_KEY = "Adresse";
        private const string TECHNICIAN_KEY = "Techniker";

        private const string FILE_TYPE_VERSION_KEY = "Version";

        private const string EXPORTER_SOFTWARE_INFO_KEY = "Exporter";
        /// <summary>
        /// A row counts as header only if it has at most this many cells, not counting one trailing
        /// blank cell. The numbered layout allows one more cell for its leading number.
        /// </summary>
        private const int HEADER_COLUMNS_MAX_DEFAULT = 3;
        private const int HEADER_COLUMNS_MAX_SPS_FORMAT = 4;

        /// <summary>
        /// Returns null if the input ends before any non-empty row, or if the first non-empty row
        /// has fewer than two or more than three non-blank cells. Otherwise parsing continues at
        /// that same row, which was only peeked.
        /// </summary>
        public static FileHeader ParseCsvHeader(ICsvFileImporter importer, out int consumedLines)
        {
            consumedLines = 0;

            // TREC files can have empty lines before the header section:
            IReadOnlyList<string> values;
            // PeekNextEntry does not advance, so each empty row is consumed with NextLine and
            // counted in consumedLines.
            do
            {
                values = importer.PeekNextEntry();
                if (values != null && values.Count == 0)
                {
                    consumedLines += 1;
                    importer.NextLine();
                }
            } while (values != null && values.Count == 0);

            if (values == null)
            {
                return null;
            }

            // TREC files can have empty cells at the end of a line:
            values = values.Where(x => !string.IsNullOrWhiteSpace(x)).ToList();

            // The check runs on a copy with blank cells removed; ParseHeaderValues peeks the same
            // row again unfiltered.
            if (values.Count < 2
                || values.Count > 3)
            {
                return null;
            }

            
            // For example, the row "0;Type;CFG" gives three cells with a numeric first cell and
            // exactly "Type" second, which selects the numbered layout; "Type;TREC" uses the
            // default layout.
            bool isSpsHeaderFormat = values.Count == 3 && int.TryParse(values[0], out _) && values[1] == FILE_TYPE_KEY;
            return ParseHeaderValues(importer, isSpsHeaderFormat, ref consumedLines);
        }

        /// <summary>
        /// A null exporter or header only logs a warning. A missing file type or version, or an
        /// unsupported file type, throws before anything is written. An unsupported controller type
        /// throws after six rows are already out.
        /// </summary>
        public static void SerializeCsvHeader(ICsvFileExporter exporter, FileHeader header)
        {
            if (exporter == null || header == null)
            {
                Logger.Default()
                    .Warn(
                        "Failed to serialize CSV file header. Exporter or header information was null.");
                return;
            }

            var typeValue = string.Empty;
            if (header.FileType == null || header.FileTypeVersion == null)
            {
                throw new InvalidOperationException("You need to specify new file type and version for new files!");
            }

            switch (header.FileType.Value)
            {
                case FileType.TrendRecording:
                    typeValue = FILE_TYPE_VALUE_TREC;
                    break;
                
                case FileType.ErrorLog:
                    typeValue = FILE_TYPE_VALUE_FPR;
                    break;
                    
                case FileType.SystemConfigurationIbn:
                    typeValue = FILE_TYPE_VALUE_IBN;
                    break;
                
                case FileType.SystemConfigurationCfg:
                    typeValue = FILE_TYPE_VALUE_CFG;
                    break;
                    
                default:
                    throw new ArgumentOutOfRangeException(nameof(header), "File type not implemented!");
            }

            var isCfg = header.FileType.Value == FileType.SystemConfigurationCfg;

            
            // For CFG files every row gets a leading "0" cell, so {"Type","CFG"} is written as
            // {"0","Type","CFG"}, which ParseCsvHeader recognises as the numbered layout. Other
            // file types pass rows through unchanged.
            Func<string[], string[]> extendEntry = (entries) =>
            {
                if(isCfg) {
                    string[] newEntries = new string[entries.Length + 1];
                    newEntries[0] = "0";
                    for(int i = 0; i < entries.Length; i++) {
                        newEntries[i + 1] = entries[i];
                    }
                    return newEntries;
                } else
                {
                    return entries;
                }
            };

            exporter.Write(extendEntry(new[] {FILE_TYPE_KEY, typeValue}));

            exporter.Write(extendEntry(new[]
            {
                FILE_TYPE_VERSION_KEY,
                header.FileTypeVersion.Value.ToString(CultureInfo.InvariantCulture)
            }));

            // A missing customer id writes an empty value, which the parser's long.TryParse then
            // rejects, leaving the id unset.
            exporter.Write(extendEntry(new[]
            {
                CUSTOMER_ID_KEY,
                header.CustomerId == null
                    ? string.Empty
                    : string.Format(
                        CultureInfo.InvariantCulture,
                        CUSTOMER_ID_FORMAT,
                        header.CustomerId.Value)
            }));

            exporter.Write(extendEntry(new[] {TIMESTAMP_KEY_1, header.Timestamp ?? string.Empty}));

            exporter.Write(extendEntry(new[] {EXPORTER_SOFTWARE_INFO_KEY, header.ExporterSoftwareInfo ?? string.Empty}));

            // VersionToString returns null for a missing version, so the row then carries an empty
            // value.
            exporter.Write(extendEntry(new[]
            {
                CONTROLLER_SOFTWARE_VERSION_KEY,
                VersionToString(header.ControllerSoftwareVersion) ?? string.Empty
            }));

            string controllerTypeValue;
            // Unknown and null both write an empty value, which the parser's switch maps to no
            // controller type.
            switch (header.ControllerType)
            {
                case BoilerControllerType.Ltc3200:
                    controllerTypeValue = BOILER_CONTROLLER_TYPE_VALUE_LTC3200;
                    break;
                case BoilerControllerType.Sps4000:
                    controllerTypeValue = BOILER_CONTROLLER_TYPE_VALUE_SPS4000;
                    break;
                case BoilerControllerType.Nxg:
                    controllerTypeValue = BOILER_CONTROLLER_TYPE_VALUE_NXG;
                    break;
                case BoilerControllerType.Unknown:
                    controllerTypeValue = string.Empty;
                    break;
                case null:
                    controllerTypeValue = string.Empty;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(header), "Controller type not implemented!");
            }

            exporter.Write(extendEntry(new[] {BOILER_CONTROLLER_TYPE_KEY, controllerTypeValue}));

            exporter.Write(extendEntry(new[] {BOILER_TYPE_KEY, header.BoilerType ?? string.Empty}));
            exporter.Write(extendEntry(new[] {BOILER_NAME_KEY, header.BoilerName ?? string.Empty}));

            // IBN files omit the boiler and system state rows, and only CFG files get the software
            // lock row.
            if (header.FileType.Value != FileType.SystemConfigurationIbn)
            {
                exporter.Write(extendEntry(new[] {BOILER_STATE_KEY, header.BoilerState ?? string.Empty}));
                exporter.Write(extendEntry(new[] {SYSTEM_STATE_KEY, header.SystemState ?? string.Empty}));
            }
            if (isCfg)
            {
                exporter.Write(extendEntry(new[] { SOFTWARE_LOCK_KEY, header.SoftwareLock ?? string.Empty }));
            }

            exporter.Write(extendEntry(new[]
            {
                ORDER_ID_KEY,
                header.OrderId == null ? string.Empty : string.Format(CultureInfo.InvariantCulture, ORDER_ID_FORMAT, header.OrderId.Value)
            }));

            // Boiler and equipment ids share one row as two value cells; the parser reads them as
            // its first and second value.
            exporter.Write(extendEntry(new[]
            {
                BOILER_ID_KEY,
                header.BoilerId == null ? string.Empty : string.Format(CultureInfo.InvariantCulture, BOILER_ID_FORMAT, header.BoilerId.Value),
                header.EquipmentId == null ? string.Empty : string.Format(CultureInfo.InvariantCulture, BOILER_ID_FORMAT, header.EquipmentId.Value)
            }));


            exporter.Write(extendEntry(new[] {MATERIAL_KEY, header.Material ?? string.Empty}));

            // This is the widest row: three cells, or four with the CFG prefix, exactly matching
            // the parser's column limits. The "%" cell is ignored on import.
            exporter.Write(extendEntry(new[]
            {
                WATER_VOLUME_CONTENT_KEY, (header.WaterVolumeContent?.ToString(CultureInfo.InvariantCulture) ?? string.Empty), "%"
            }));

            // Spacer rows: CFG files get single "0" rows instead of empty lines. The parser
            // consumes both kinds and skips them as too short.
            if (isCfg)
            {
                exporter.Write(new[] { "0" });
                exporter.Write(new[] { "0" });
            } else
            {
                exporter.WriteEmptyLine();
                exporter.WriteEmptyLine();
            }

            // The name is written as "Last, First", and the parser splits at the comma to recover
            // both parts.
            exporter.Write(
                extendEntry(
                    new[]
                    {
                        ADDRESS_KEY,
                        (header.CustomerLastName ?? string.Empty) + ", " + (header.CustomerFirstName ?? string.Empty)
                    }));

            // Requires header.CustomerAddress to be non-null. The street and the "zip-city" rows
            // carry no key; the parser reads them positionally as the two lines after the address
            // row.
            exporter.Write(extendEntry(new[] {header.CustomerAddress.Street ?? string.Empty}));
            exporter.Write(
                extendEntry(new[]
                    {(header.CustomerAddress.ZipCode ?? string.Empty) + "-" + (header.CustomerAddress.City ?? string.Empty)})
            );

            // The country row is written only when set; on import, a third line that is not the
            // technician row is taken as the country.
            if (!string.IsNullOrWhiteSpace(header.CustomerAddress.Country))
            {
                exporter.Write(extendEntry(new[] {header.CustomerAddress.Country}));
            }

            // The technician row is always written, with "?" when unknown, because on import it is
            // the row that ends header parsing.
            exporter.Write(extendEntry(new[] {TECHNICIAN_KEY, header.Technician ?? "?"}));


            if (isCfg)
            {
                exporter.Write(new[] { "0" });
                exporter.Write(new[] { "0" });
            } else
            {
                exporter.WriteEmptyLine();
                exporter.WriteEmptyLine();
            }
        }

        /// <summary>
        /// Builds the FileHeader from recognised keys. Rows with unknown keys or unparsable values
        /// are consumed and ignored. The loop stops at the technician row, at a row wider than the
        /// header limit, or at end of input.
        /// </summary>
        private static FileHeader ParseHeaderValues(ICsvFileImporter importer, bool isSpsHeaderFormat, ref int consumedLines)
        {
            var header = FileHeader.CreateBuilder();
            var aborted = false;

            IReadOnlyList<string> values;
            while (!aborted && (values = importer.PeekNextEntry()) != null)
            {
                var valueCount = values.Count;
                // Only one trailing blank cell is discounted here, unlike the caller, which drops
                // every blank cell before its own check.
                if (valueCount > 0 && string.IsNullOrWhiteSpace(values[valueCount - 1]))
                {
                    // TREC files can have empty cells at the end of a line:
                    valueCount--;
                }

                if (valueCount > (isSpsHeaderFormat ? HEADER_COLUMNS_MAX_SPS_FORMAT : HEADER_COLUMNS_MAX_DEFAULT))
                {
                    // The file header only contains a limited number of columns, beyond that the
                    // data lines start. Probably we got a wrong file where the headers exceed the limit:
                    aborted = true;

                    // With aborted set, the over-wide row stays peeked but unconsumed, so the
                    // caller's next read starts at the first data row.
                    continue;
                }

                // From here the row counts as consumed, even if it is skipped below.
                importer.NextEntry();
                consumedLines++;

                if (values.Count < 1)
                {
                    continue;
                }

                if (isSpsHeaderFormat && values.Count < 2)
                {
                    continue;
                }

                // The key is in cell 1 for numbered rows and in cell 0 otherwise; values are the
                // cells after it, trimmed, with missing ones as null.
                var key = values[isSpsHeaderFormat ? 1 : 0];
                if (key == null)
                {
                    Logger.Default()
                        .Warn("CSV header key is null!");
                    continue;
                }

                key = key.Trim();

                string[] valueList = values.Skip(isSpsHeaderFormat ? 2 : 1).ToArray();
                var firstValue = valueList.Length == 0 ? null : valueList[0]?.Trim();
                var secondValue = valueList.Length < 2 ? null : valueList[1]?.Trim();

                // Rows without a value are skipped, except the technician row, which must still
                // end parsing when empty.
                if (firstValue == null
                    && !key.Equals(TECHNICIAN_KEY, StringComparison.InvariantCultureIgnoreCase))
                {
                    continue;
                }

                if (key.Equals(FILE_TYPE_KEY, StringComparison.InvariantCultureIgnoreCase))
                {
                    FileType? fileType;
                    // An unrecognised type string leaves the builder's file type unset rather than
                    // failing.
                    switch (firstValue)
                    {
                        case FILE_TYPE_VALUE_TREC:
                            fileType = FileType.TrendRecording;
                            break;

                        case FILE_TYPE_VALUE_IBN:
                            fileType = FileType.SystemConfigurationIbn;
                            break;
                        
                        case FILE_TYPE_VALUE_CFG:
                            fileType = FileType.SystemConfigurationCfg;
                            break;

                        case FILE_TYPE_VALUE_FPR:
                            fileType = FileType.ErrorLog;
                            break;
                            
                        default:
                            fileType = null;
                            break;
                    }

                    if (fileType.HasValue)
                    {
                        header.SetFileType(fileType.Value);
                    }
                }
                else if (key.Equals(FILE_TYPE_VERSION_KEY, StringComparison.InvariantCultureIgnoreCase))
                {
                    if (int.TryParse(firstValue, out var val))
                    {
                        header.SetFileTypeVersion(val);
                    }
                }
                else if (key.Equals(CUSTOMER_ID_KEY, StringComparison.InvariantCultureIgnoreCase))
                {
                    if (firstValue != null && long.TryParse(firstValue, out var val))
                    {
                        header.SetCustomerId(val);
                    }
                }
                else if (key.Equals(TIMESTAMP_KEY_1, StringComparison.InvariantCultureIgnoreCase)
                         || key.Equals(TIMESTAMP_KEY_2, StringComparison.InvariantCultureIgnoreCase))
                {
                    header.SetTimestamp(firstValue);
                }
                else if (key.Equals(CONTROLLER_SOFTWARE_VERSION_KEY, StringComparison.InvariantCultureIgnoreCase))
                {
                    var version = Version.Parse(firstValue);
                    header.SetControllerSoftwareVersion(version);
                }
                else if (key.Equals(SOFTWARE_LOCK_KEY, StringComparison.InvariantCultureIgnoreCase))
                {
                    header.SetSoftwareLock(firstValue);
                }
                else if (key.Equals(BOILER_TYPE_KEY, StringComparison.InvariantCultureIgnoreCase))
                {
                    header.SetBoilerType(firstValue);
                }
                else if (key.Equals(BOILER_CONTROLLER_TYPE_KEY, StringComparison.InvariantCultureIgnoreCase))
                {
                    BoilerControllerType? boilerControllerType;
                    switch (firstValue)
                    {
                        case BOILER_CONTROLLER_TYPE_VALUE_SPS4000:
                            boilerControllerType = BoilerControllerType.Sps4000;
                            break;
                        case BOILER_CONTROLLER_TYPE_VALUE_LTC3200:
                            boilerControllerType = BoilerControllerType.Ltc3200;
                            break;
                        case BOILER_CONTROLLER_TYPE_VALUE_NXG:
                            boilerControllerType = BoilerControllerType.Nxg;
                            break;
                        default:
                            boilerControllerType = null;
                            break;
                    }
                    if (boilerControllerType != null)
                    {
                        header.SetControllerType(boilerControllerType.Value);
                    }
                }
                else if (key.Equals(BOILER_ID_KEY, StringComparison.InvariantCultureIgnoreCase))
                {
                    // The first value is the boiler id; a second, non-blank value is the equipment
                    // id, and each is set only if it parses as long.
                    if (long.TryParse(firstValue, out var val))
                    {
                        header.SetBoilerId(val);
                    }
                    if(!string.IsNullOrWhiteSpace(secondValue) && long.TryParse(secondValue, out var secVal))
                    {
                        header.SetEquipmentId(secVal);
                    }
                }
                else if (key.Equals(BOILER_NAME_KEY, StringComparison.InvariantCultureIgnoreCase))
                {
                    header.SetBoilerName(firstValue);
                }
                else if (key.Equals(SYSTEM_STATE_KEY, StringComparison.InvariantCultureIgnoreCase))
                {
                    header.SetSystemState(firstValue);
                }
                else if (key.Equals(BOILER_STATE_KEY, StringComparison.InvariantCultureIgnoreCase))
                {
                    header.SetBoilerState(firstValue);
                }
                else if (key.Equals(ORDER_ID_KEY, StringComparison.InvariantCultureIgnoreCase))
                {
                    if (long.TryParse(firstValue, out var val))
                    {
                        header.SetOrderId(val);
                    }
                }
                else if (key.Equals(WATER_VOLUME_CONTENT_KEY, StringComparison.InvariantCultureIgnoreCase))
                {
                    // Only values that parse as int are kept; anything else leaves the water
                    // content unset.
                    if (int.TryParse(firstValue, out var val))
                    {
                        header.SetWaterVolumeContent(val);
                    }
                }
                else if (key.Equals(MATERIAL_KEY, StringComparison.InvariantCultureIgnoreCase))
                {
                    header.SetMaterial(firstValue);
                }
                else if (key.Equals(EXPORTER_SOFTWARE_INFO_KEY, StringComparison.InvariantCultureIgnoreCase))
                {
                    header.SetExporterSoftwareInfo(firstValue);
                }
                else if (key.Equals(ADDRESS_KEY, StringComparison.InvariantCultureIgnoreCase))
                {
                    // Local helper that logs and swallows exceptions, so a malformed name or
                    // address block does not stop the rest of the header from being parsed.
                    void SafeExecute(Action action)
                    {
                        try
                        {
                            action();
                        }
                        catch (Exception ex)
                        {
                            Logger.Default()
                                .Warn("Failed to parse file header field. Key=" + ADDRESS_KEY, ex);
                        }
                    }

                    SafeExecute(() =>
                    {
                        // The value is split at every comma and only the first two parts are used.
                        // For example, "Smith, Anna" gives lastName "Smith" and firstName " Anna",
                        // trimmed to "Anna".
                        var values = (firstValue ?? ",").Split(",");
                        var lastName = values.Length > 0 ? values[0] : "";
                        var firstName = values.Length > 1 ? values[1] : "";
                        // Leading dashes and one trailing semicolon are removed from each name
                        // part before trimming.
                        while(firstName.StartsWith("-", StringComparison.Ordinal))
                        {
                            firstName = firstName.Substring(1, firstName.Length - 1);
                        }
                        if (firstName.EndsWith(";", StringComparison.Ordinal))
                        {
                            firstName = firstName.Substring(0, firstName.Length - 1);
                        }
                        while(lastName.StartsWith("-", StringComparison.Ordinal))
                        {
                            lastName = lastName.Substring(1, lastName.Length - 1);
                        }
                        if (lastName.EndsWith(";", StringComparison.Ordinal))
                        {
                            lastName = lastName.Substring(0, lastName.Length - 1);
                        }
                        header.SetCustomerName(lastName.Trim(), firstName.Trim());
                    });
                    // Counts the street and city lines read below, even if reading them fails.
                    consumedLines += 2;

                    SafeExecute(() =>
                    {
                        // The street and zip-city lines are read raw with NextLine. The next line
                        // is only peeked, so a country line stays for the main loop, which sees it
                        // as a key with no value and skips it.
                        var street = importer.NextLine().Trim();
                        var cityArea = importer.NextLine().Trim();
                        var country = string.Empty;

                        var potentialCountryLine = importer.PeekNextLine()?.Trim();
                        // A line counts as the country unless it is blank or starts the technician
                        // row in either layout.
                        if (!string.IsNullOrWhiteSpace(potentialCountryLine)
                            && !potentialCountryLine.StartsWith(TECHNICIAN_KEY, StringComparison.InvariantCulture)
                            && !potentialCountryLine.StartsWith("0;Techniker", StringComparison.InvariantCulture))
                        {
                            // There appears to be an additional field for the customer's contry:
                            country = potentialCountryLine;
                        }

                        // In the numbered layout the raw lines still start with the "0;" cell,
                        // which is removed here because NextLine returns unsplit text.
                        if (isSpsHeaderFormat)
                        {
                            if (street.StartsWith("0;", StringComparison.Ordinal))
                            {
                                street = street.Substring(2, street.Length - 2);
                            }

                            if (cityArea.StartsWith("0;", StringComparison.Ordinal))
                            {
                                cityArea = cityArea.Substring(2, cityArea.Length - 2);
                            }

                            if (cityArea.StartsWith("0;", StringComparison.Ordinal))
                            {
                                cityArea = cityArea.Substring(2, cityArea.Length - 2);
                            }

                            if (country.StartsWith("0;", StringComparison.Ordinal))
                            {
                                country = country.Substring(2, country.Length - 2);
                            }
                        }

                        var newAddr = new Address {Country = country};
                        // Like the name parts, the street loses leading dashes and one trailing
                        // semicolon; an empty street leaves the address's street unset.
                        while(street.StartsWith("-", StringComparison.Ordinal))
                        {
                            street = street.Substring(1, street.Length - 1);
                        }

                        if (street.EndsWith(";", StringComparison.Ordinal))
                        {
                            street = street.Substring(0, street.Length - 1);
                        }
                        
                        
                        if (!string.IsNullOrEmpty(street))
                        {
                            newAddr.Street = street;
                        }

                        // The text splits at the first '-'. For example, "12345-Town" gives
                        // ZipCode "12345" and City "Town"; "-Town" sets no zip code; text without
                        // '-' becomes the city as a whole.
                        if (cityArea.Contains('-', StringComparison.Ordinal))
                        {
                            var index = cityArea.IndexOf('-', StringComparison.Ordinal);

                            if (index != 0)
                            {
                                var code = cityArea.Substring(0, index);
                                newAddr.ZipCode = code.Trim();
                            }

                            if (index < cityArea.Length)
                            {
                                var city = cityArea.Remove(0, index + 1).Trim();
                                while(city.StartsWith("-", StringComparison.Ordinal))
                                {
                                    city = city.Substring(1, city.Length - 1);
                                }

                                if (city.EndsWith(";", StringComparison.Ordinal))
                                {
                                    city = city.Substring(0, city.Length - 1);
                                }
                                if (!string.IsNullOrWhiteSpace(city))
                                {
                                    newAddr.City = city.Trim();
                                }
                            }
                        }
                        else
                        {
                            newAddr.City = cityArea.Trim();
                        }

                        header.SetCustomerAddress(newAddr);
                    });
                }
                else if (key.Equals(TECHNICIAN_KEY, StringComparison.InvariantCultureIgnoreCase))
                {
                    // The technician row ends parsing whether or not it has a value; rows after it
                    // are left for the caller.
                    if (firstValue != null)
                    {
                        header.SetTechnician(firstValue);
                    }
                    aborted = true;
                }
            }

            return header.Build();
        }

        /// <summary>
        /// For example, major 1, minor 2, build 3 and revision 4 give "V01.02 B03.04". A release
        /// date is appended as ", dd-MM-yyyy", and a null version gives null.
        /// </summary>
        private static string VersionToString(Version version)
        {
            if (version == null)
            {
                return null;
            }

            var versionString =
                $"V{version.Major:D2}.{version.Minor:D2} B{version.Build:D2}.{version.Revision:D2}";

            if (version.ReleaseDate != null)
            {
                versionString += ", " + version.ReleaseDate.Value.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture);
            }

            return versionString;
        }
    }
}
