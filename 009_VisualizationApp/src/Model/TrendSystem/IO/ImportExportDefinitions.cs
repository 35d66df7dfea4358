using System;
using Common.Data;

namespace Visualization.App.Model.TrendSystem.IO
{
	/// <summary>
	/// Definitions for import/export
	/// </summary>
	internal static class ImportExportDefinitions
	{
		#region Structures

		/// <summary>
		/// Keys for the data header.
		/// </summary>
		internal struct DataHeaders
		{
			/// <summary>
			/// Key for the identifier of a data entry
			/// </summary>
			public const string ID = "ID";
			/// <summary>
			/// Key for the unit of a data entry
			/// </summary>
			public const string UNIT = "Unit";
			/// <summary>
			/// Key for the value type of a data entry
			/// </summary>
			public const string TYPE = "ValueType";
			/// <summary>
			/// Key for the timestamp of a data entry
			/// </summary>
			public const string TIMESTAMP = "Timestamp";
		}

		/// <summary>
		/// Events types and states defined in the CSV file
		/// </summary>
		public struct ErrorEvents
		{
			/// <summary>
			/// Information message event row in the CSV file
			/// </summary>
			public const string EVENT_ERROR_TYPE_INFO = "Info";

			/// <summary>
			/// Warning message event row in the CSV file
			/// </summary>
			public const string EVENT_ERROR_TYPE_WARNING = "Warn";

			/// <summary>
			/// Error message event row in the CSV file
			/// </summary>
			public const string EVENT_ERROR_TYPE_ERROR = "Error";

			/// <summary>
			/// Alarm message event row in the CSV file
			/// </summary>
			public const string EVENT_ERROR_TYPE_ALARM = "Alarm";

			/// <summary>
			/// Message arrived state in a CSV file error message event row
			/// </summary>
			public const string EVENT_ERROR_STATE_ARRIVED = "Arrived";

			/// <summary>
			/// Message acknowledged (or cleared) state in a CSV file error message event row
			/// </summary>
			public const string EVENT_ERROR_STATE_ACKNOWLEDGED = "Ack";

			/// <summary>
			/// Message resolved state in a CSV file error message event row
			/// </summary>
			public const string EVENT_ERROR_STATE_RESOLVED = "Resolved";
		}

		/// <summary>
		/// Events types defined in the CSV file
		/// </summary>
		public struct ConnectionEvents
		{
			/// <summary>
			/// Information message event row in the CSV file
			/// </summary>
			public const string EVENT_CONNECTION_LOST = "ConnectionLost";
		}

		#endregion

		/// <summary>
		/// First character in an event entry to distinguish it from the header entry.
		/// </summary>
		public const string EVENT_ENTRY_START_SEQUENCE = "#";
		/// <summary>
		/// Identifier String in an event entry
		/// </summary>
		public const string EVENT_IDENTIFIER = "Event";
		/// <summary>
		/// Float value format of a value field.
		/// </summary>
		public const string FLOAT_VALUE_FORMAT = "{0:0.##}";
		/// <summary>
		/// Time string format of a timestamp field.
		/// </summary>
		public const string TIMESTAMP_FORMAT = "dd.MM.yyyy HH:mm:ss.fff";
		/// <summary>
		/// Identifier for the file format version in the header.
		/// </summary>
		public const string FILE_FORMAT_VERSION_HEADER = "Version";
		/// <summary>
		/// Supported trend export file format type
		/// </summary>
		public const string FILE_FORMAT_TYPE = "TREC";
		/// <summary>
		/// Identifier for the exported file type
		/// </summary>
		public const string FILE_FORMAT_TYPE_KEY = "Type";
		/// <summary>
		/// Cache size for data items during bulk import.
		/// </summary>
		public const int BULK_IMPORT_CACHE_SIZE = 1000;
		/// <summary>
		/// Abort import after this many "unknown" rows. An "unknown" row will be treated as something else than
		/// a data or event entry in a file and unknown to the import function.
		/// </summary>
		public const int ABORT_IMPORT_AFTER_UNKNOWN_ROWS = 100;

		/// <summary>
		/// Value type strings written to and read from the ValueType header field; they are
		/// case-sensitive constants, so changing one breaks reading files written earlier.
		/// </summary>
		internal const string VALUE_TYPE_STR_NUMERIC = "Numeric";

		/// <summary>
		/// Marker for digital values, kept separate from the boolean marker below.
		/// </summary>
		internal const string VALUE_TYPE_STR_DIGITAL = "Digital";

		/// <summary>
		/// Marker for boolean values.
		/// </summary>
		internal const string VALUE_TYPE_STR_BOOLEAN = "Boolean";

		/// <summary>
		/// Marker for the key side of a string value entry.
		/// </summary>
		internal const string VALUE_TYPE_STR_STRING_KEY = "StrKey";

		/// <summary>
		/// Marker for the value side of a string value entry, paired with the key marker above.
		/// </summary>
		internal const string VALUE_TYPE_STR_STRING_VALUE = "StrVal";

		/// <summary>
		/// What happens if a data entry has no value change for this specified time? We insert an extra data entry for
		/// such long stale data entries so that when exporting the log file, we will have a final entry for the data item as
		/// the max timestamp among all log data items is used to export the last data item state as well.
		/// </summary>
		public static readonly TimeSpan INSERT_EXTRA_ITEM_AFTER_NO_CHANGE_FOR = TimeSpan.FromMinutes(2);

		/// <summary>
		/// Opening line of the embedded trend configuration block; the importer depends on the
		/// exact dashes and spacing.
		/// </summary>
		internal const string TREND_CONFIG_BEGIN = "------BEGIN TREND CONFIG------";

		/// <summary>
		/// Closing line of the configuration block; it must match what the exporter writes,
		/// character for character.
		/// </summary>
		internal const string TREND_CONFIG_END = "------END TREND CONFIG------";
	}
}
