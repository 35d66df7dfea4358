/*
 * Builds suggested export file names and paths for a data source. A naming pattern from the app
 * settings is scanned for '$'-delimited placeholders. Each is replaced by a date, the source's
 * display name, protocol metadata or the boiler type. The result gets a suffix and an extension,
 * and characters invalid in file names become '_'. GetSuggestedFilePath joins a target directory,
 * a sub-directory derived from the source name and that file name, shortens the name while the
 * path is too long, and passes the result to FileUtils.NextAvailableFilename.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using GalaSoft.MvvmLight.Ioc;
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.Model.Common.DataSources.Manager;
using Visualization.App.Model.ProtocolMetaData;
using Visualization.App.Model.Settings;
using Communication.Manager;

namespace Visualization.App.Model.Common.ImportExport.Util
{
    internal static class ExportFileNamingUtil
    {
        #region PATTERN PLACEHOLDERS

        /// <summary>
        /// The time part uses '-' instead of ':', so the formatted date adds no colon, which
        /// Windows file names forbid.
        /// </summary>
        private const string DEFAULT_DATE_FORMAT = "yyyy-MM-dd HH-mm-ss";

        /// <summary>
        /// Opens and closes every placeholder token in a naming pattern, so a custom date format
        /// cannot itself contain this character.
        /// </summary>
        private const char PLACEHOLDER_CHARACTER = '$';

        /// <summary>
        /// Upper bound, in characters, on the sub-directory name returned by
        /// GetSuggestedSubDirectory.
        /// </summary>
        private const int MAX_SUB_DIR_LENGTH = 40;

        /// <summary>
        /// Replaced by the timestamp in DEFAULT_DATE_FORMAT; a custom format is written as
        /// "$DT:[format]$" instead.
        /// </summary>
        private const string PLACEHOLDER_DEFAULT_DATE = "$DT$";

        /// <summary>
        /// All placeholders are matched case-insensitively. These customer placeholders yield an
        /// empty string when no protocol metadata is found for the source.
        /// </summary>
        private const string PLACEHOLDER_CUSTOMER_NAME = "$CUST_NAME$";
        private const string PLACEHOLDER_CUSTOMER_ID = "$CUST_NR$";
        private const string PLACEHOLDER_CUSTOMER_ADDRESS_COUNTRY = "$ADR_COUNTRY$";
        private const string PLACEHOLDER_CUSTOMER_ADDRESS_ZIP = "$ADR_ZIP$";
        private const string PLACEHOLDER_CUSTOMER_ADDRESS_CITY = "$ADR_CITY$";
        private const string PLACEHOLDER_CUSTOMER_ADDRESS_STREET = "$ADR_STREET$";

        /// <summary>
        /// CONN_NAME needs only the source info. The boiler and order placeholders need protocol
        /// metadata, even BOILER_TYPE, which reads the live connection instead.
        /// </summary>
        private const string PLACEHOLDER_SOURCE_NAME = "$CONN_NAME$";
        private const string PLACEHOLDER_BOILER_TYPE = "$BOILER_TYPE$";
        private const string PLACEHOLDER_BOILER_ID = "$BOILER_NR$";
        private const string PLACEHOLDER_BOILER_MANUFACTURER_ID = "$BOILER_PNR$";
        private const string PLACEHOLDER_ORDER_ID = "$ORDER_NR$";

        #endregion

        #region PUBLIC METHODS

        /// <summary>
        /// The suffix goes before the extension, and sanitising runs after the placeholders are
        /// filled, so characters coming from metadata values are replaced too. Example: pattern
        /// "$CONN_NAME$", source name "A/B", suffix "_x" and extension "csv" give "A/B_x" plus
        /// ".csv", then "A_B_x.csv".
        /// </summary>
        public static string GetSuggestedFileName(AbstractDataSourceInfo sourceInfo, string fileExtension, DateTime? timestamp = null, string suffix = null)
        {
            string pattern = SimpleIoc.Default.GetInstance<ISettingsModel>().AppSettings.ExportFileNamePattern;
            // Metadata is looked up only when a source is given; without one every metadata
            // placeholder becomes empty.
            IProtocolMetaData metaData = sourceInfo is null ? null : SimpleIoc.Default.GetInstance<IProtocolMetaDataModel>().GetMetaData(sourceInfo.SourceId);

            string fileName = FillPattern(pattern, sourceInfo, metaData, timestamp);
            if (!string.IsNullOrWhiteSpace(suffix)) { fileName += suffix; }

            if (string.IsNullOrWhiteSpace(fileExtension))
            {
                Logging.Logger.Default().Warn("Did not provide any file extension for file export. Using CSV as fallback.");
                fileExtension = ".csv";
            }

            string fileNameWithExtension = fileName;
            // A missing dot is added, so "csv" and ".csv" both end as ".csv".
            if (!fileExtension.StartsWith('.')) { fileNameWithExtension += "."; }
            fileNameWithExtension += fileExtension;

            foreach (char invalidChar in Path.GetInvalidFileNameChars())
            {
                fileNameWithExtension = fileNameWithExtension.Replace(invalidChar, '_');
            }

            return fileNameWithExtension;
        }

        /// <summary>
        /// Returns an empty string when there is no source or no name. Example: a source named
        /// "Boiler Room: 1" gives "Boiler-Room:-1" after the space step and "Boiler-Room_-1" after
        /// the ':' step. A longer name is cut to its first 40 characters.
        /// </summary>
        public static string GetSuggestedSubDirectory(AbstractDataSourceInfo sourceInfo)
        {
            if (sourceInfo is null) { return string.Empty; }

            var dataSourceManager = SimpleIoc.Default.GetInstance<IDataSourceManager>();
            var nameInfo = dataSourceManager.GetSourceName(sourceInfo);

            string dirName = nameInfo?.Name;
            if (dirName is null) { return string.Empty; }

            dirName = dirName.Replace(' ', '-');
            // ':' is added explicitly so a colon is replaced on every platform, not only where it
            // counts as an invalid file-name character.
            var invalidChars = Path.GetInvalidPathChars().Union(Path.GetInvalidFileNameChars()).Union(new []{ ':' });
            foreach (char invalidChar in invalidChars)
            {
                dirName = dirName.Replace(invalidChar, '_');
            }

            return new string(dirName.Take(MAX_SUB_DIR_LENGTH).ToArray());
        }

        public static string GetSuggestedFilePath(AbstractDataSourceInfo sourceInfo, string targetDirectory, string fileExtension, DateTime? timestamp = null, string suffix = null)
        {
            string subDirectory = GetSuggestedSubDirectory(sourceInfo);
            string fileName = GetSuggestedFileName(sourceInfo, fileExtension, timestamp, suffix);

            bool hasTooLongPath;
            string suggestedPath = string.Empty;
            // Each pass rebuilds the full path. If it is too long, five characters are cut from
            // the end of the name before the extension and the loop retries: "abcdefghij.csv"
            // becomes "abcde.csv". Once five or fewer characters are left, a plain Exception is
            // thrown. The extension and directories are never shortened.
            do
            {
                try
                {
                    hasTooLongPath = false;
                    // An empty sub-directory or target directory is skipped. With no target,
                    // GetFullPath resolves the result against the current working directory.
                    string pathWithoutDirectory = !string.IsNullOrWhiteSpace(subDirectory) ? Path.Combine(subDirectory, fileName) : fileName;
                    string path = !string.IsNullOrWhiteSpace(targetDirectory) ? Path.Combine(targetDirectory, pathWithoutDirectory) : pathWithoutDirectory;
                    suggestedPath = Path.GetFullPath(path);
                }
                catch (PathTooLongException)
                {
                    hasTooLongPath = true;

                    // first try to shorten the name of the file
                    string nameWithoutEndSequence = Path.GetFileNameWithoutExtension(fileName);
                    string fileExt = Path.GetExtension(fileName);
                    if (nameWithoutEndSequence.Length > 5)
                    {
                        nameWithoutEndSequence = nameWithoutEndSequence.Substring(0, nameWithoutEndSequence.Length - 5);
                        fileName = nameWithoutEndSequence + fileExt;
                    }
                    else
                    {
                        throw new Exception("Path is too long and cannot shorten file name!");
                    }
                }
            } while (hasTooLongPath);

            return global::Common.Util.FileUtils.NextAvailableFilename(suggestedPath);
        }

        private static string FillPattern(string namingPattern, AbstractDataSourceInfo sourceInfo, IProtocolMetaData metaData, DateTime? customTimeStamp)
        {
            // With no configured pattern, the default is "$DT$_$BOILER_NR$_$CONN_NAME$".
            if (string.IsNullOrWhiteSpace(namingPattern))
            {
                var builder = new StringBuilder();
                builder.Append(PLACEHOLDER_DEFAULT_DATE);
                builder.Append("_");
                builder.Append(PLACEHOLDER_BOILER_ID);
                builder.Append("_");
                builder.Append(PLACEHOLDER_SOURCE_NAME);
                namingPattern = builder.ToString();
            }

            var result = new StringBuilder();
            var placeholderBuffer = new StringBuilder();
            bool isInPlaceholder = false;
            // Each '$' toggles between text and placeholder. A token is collected with both '$'
            // characters and replaced when the closing one arrives. Example: "X_$DT$_$FOO$"
            // appends "X_", the date for "$DT$", "_", and then whatever GetReplacement returns for
            // "$FOO$".
            foreach (char ch in namingPattern)
            {
                if (ch == PLACEHOLDER_CHARACTER)
                {
                    placeholderBuffer.Append(ch);

                    if (isInPlaceholder)
                    {
                        isInPlaceholder = false;
                        var placeholder = placeholderBuffer.ToString();
                        placeholderBuffer.Clear();

                        string replacement = GetReplacement(placeholder, sourceInfo, metaData, customTimeStamp);
                        // A null replacement keeps the token literally, so an unknown "$FOO$"
                        // stays in the name when metadata is present.
                        result.Append(replacement ?? placeholder);
                    }
                    else { isInPlaceholder = true; }
                }
                else if (isInPlaceholder) { placeholderBuffer.Append(ch); }
                else { result.Append(ch); }
            }

            // An unclosed token at the end is kept as text: "a$b" yields "a", then "$b", giving
            // "a$b".
            if (placeholderBuffer.Length > 0) { result.Append(placeholderBuffer); }
            return result.ToString();
        }

        /// <summary>
        /// Returns null only when metadata exists and no case matches. When metadata is missing an
        /// unknown placeholder becomes empty, because the metaData-is-null case comes before the
        /// metadata placeholders.
        /// </summary>
        private static string GetReplacement(in string placeholder, AbstractDataSourceInfo sourceInfo, IProtocolMetaData metaData, DateTime? customTimeStamp)
        {
            if (string.IsNullOrWhiteSpace(placeholder)) { return string.Empty; }

            switch (placeholder)
            {
                case var _ when placeholder.Equals(PLACEHOLDER_DEFAULT_DATE, StringComparison.InvariantCultureIgnoreCase):
                    // Without a custom timestamp the local current time is used, so each call can
                    // produce a different name.
                    DateTime timestampDefaultDate = customTimeStamp ?? DateTime.Now;
                    try { return timestampDefaultDate.ToString(DEFAULT_DATE_FORMAT, CultureInfo.InvariantCulture); }
                    catch(Exception e)
                    {
                        Logging.Logger.Default().Error("Failed to format default date string", e);
                        return timestampDefaultDate.ToString(CultureInfo.InvariantCulture);
                    }

                case var _ when placeholder.StartsWith("$DT:[", StringComparison.InvariantCultureIgnoreCase) && placeholder.EndsWith("]$", StringComparison.InvariantCultureIgnoreCase):
                    DateTime timestampCustomDate = customTimeStamp ?? DateTime.Now;
                    try
                    {
                        // Example: "$DT:[yyyy]$" has 11 characters, and Substring(5, 4) yields
                        // "yyyy". An invalid format throws FormatException, which the catch below
                        // answers with the default format.
                        string dtFormat = placeholder.Substring(5, placeholder.Length - 7); // $DT:[<format>]$ --> skip 5 leading and 2 trailing characters
                        return timestampCustomDate.ToString(dtFormat, CultureInfo.InvariantCulture);
                    }
                    catch (Exception e)
                    {
                        Logging.Logger.Default().Error("Failed to format custom date string", e);
                        return timestampCustomDate.ToString(DEFAULT_DATE_FORMAT, CultureInfo.InvariantCulture);
                    }

                // Checked before the metadata guard, so the source name is filled in even when no
                // metadata exists.
                case var _ when !(sourceInfo is null) && placeholder.Equals(PLACEHOLDER_SOURCE_NAME, StringComparison.InvariantCultureIgnoreCase):
                    return SimpleIoc.Default.GetInstance<IDataSourceManager>().GetSourceName(sourceInfo)?.Name ?? string.Empty;

                case var _ when metaData is null: return string.Empty;

                case var _ when placeholder.Equals(PLACEHOLDER_CUSTOMER_NAME, StringComparison.InvariantCultureIgnoreCase):
                    string lastName = metaData.CustomerLastName;
                    string firstName = metaData.CustomerFirstName;

                    // Last and first names are joined with no separator, e.g. "Ab" and "Cd" give
                    // "AbCd"; whitespace-only parts count as missing.
                    if (!string.IsNullOrWhiteSpace(lastName) && !string.IsNullOrWhiteSpace(firstName)) { return lastName + firstName; }
                    else if (!string.IsNullOrWhiteSpace(lastName)) { return lastName; }
                    else if (!string.IsNullOrWhiteSpace(firstName)) { return firstName; }
                    else { return string.Empty; }

                case var _ when placeholder.Equals(PLACEHOLDER_CUSTOMER_ID, StringComparison.InvariantCultureIgnoreCase):
                    if (metaData.CustomerId.HasValue) { return metaData.CustomerId.Value.ToString(CultureInfo.InvariantCulture); }
                    else { return string.Empty; }

                case var _ when placeholder.Equals(PLACEHOLDER_CUSTOMER_ADDRESS_COUNTRY, StringComparison.InvariantCultureIgnoreCase):
                    string country = metaData.CustomerCountry;
                    if (string.IsNullOrWhiteSpace(country)) { return string.Empty; }
                    return country;

                case var _ when placeholder.Equals(PLACEHOLDER_CUSTOMER_ADDRESS_ZIP, StringComparison.InvariantCultureIgnoreCase):
                    string zip = metaData.CustomerZipCode;
                    if (string.IsNullOrWhiteSpace(zip)) { return string.Empty; }
                    return zip;

                case var _ when placeholder.Equals(PLACEHOLDER_CUSTOMER_ADDRESS_CITY, StringComparison.InvariantCultureIgnoreCase):
                    string city = metaData.CustomerCity;
                    if (string.IsNullOrWhiteSpace(city)) { return string.Empty; }
                    return city;

                case var _ when placeholder.Equals(PLACEHOLDER_CUSTOMER_ADDRESS_STREET, StringComparison.InvariantCultureIgnoreCase):
                    string street = metaData.CustomerStreet;
                    if (string.IsNullOrWhiteSpace(street)) { return string.Empty; }
                    return street;

                case var _ when placeholder.Equals(PLACEHOLDER_BOILER_TYPE, StringComparison.InvariantCultureIgnoreCase):
                    // Only a LiveDataSourceInfo leads to a connection lookup. Other source info
                    // types, a missing connection and an Unknown base type all give an empty
                    // string.
                    if(sourceInfo is LiveDataSourceInfo liveDataSourceInfo)
                    {
                        string connId = liveDataSourceInfo.SourceId;
                        var boilerType = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>().GetConnection(connId)?.ConnectionInfo.BoilerType;
                        if (!(boilerType is null) && boilerType.BaseType != Communication.Common.Data.BoilerType.Unknown)
                        {
                            return boilerType.ToString();
                        }
                    }

                    return string.Empty;

                case var _ when placeholder.Equals(PLACEHOLDER_BOILER_ID, StringComparison.InvariantCultureIgnoreCase):
                    // Written with the invariant culture, like the other numeric placeholders.
                    return metaData.BoilerId.ToString(CultureInfo.InvariantCulture);

                case var _ when placeholder.Equals(PLACEHOLDER_BOILER_MANUFACTURER_ID, StringComparison.InvariantCultureIgnoreCase):
                    return metaData.ManufacturerId.ToString(CultureInfo.InvariantCulture);

                case var _ when placeholder.Equals(PLACEHOLDER_ORDER_ID, StringComparison.InvariantCultureIgnoreCase):
                    if (metaData.OrderId.HasValue) { return metaData.OrderId.Value.ToString(CultureInfo.InvariantCulture); }
                    else { return string.Empty; }
            }

            return null;
        }

        #endregion
    }
}
