/*
 * Holds the tab-level settings shared by all tab configurations: id, name, category, multi-source
 * flag and Y-axis range. Each setting is mapped to a LiteDB field and to an XML element. ToString
 * lists them on separate lines.
 */
using System.ComponentModel;
using System.Text;
using System.Xml.Serialization;

using LiteDB;


namespace Visualization.App.Model.TrendSystem.Config.Tabs {

	/// <summary>Basic config holding info about a tab</summary>
	public class TrendTabInfo {

		/// <summary>Tab categories</summary>
		public enum TabCategory {
			// MODIFYING OR REORDERING THESE ENUMS WILL BREAK DB RETRIEVAL!
			/// <summary>The current values.</summary>
			CurrentValues = 0,

			/// <summary>The analog output.</summary>
			AnalogOutput,

			/// <summary>The digital input.</summary>
			DigitalInput,

			/// <summary>The digital output.</summary>
			DigitalOutput,

			/// <summary>User defined.</summary>
			UserDefined
		}


		/// <summary>The XML root element name.</summary>
		public const string XML_ELEMENT_NAME = "TrendTabConfiguration";

		/// <summary>
		/// The default range of -10 to 110 reaches 10 beyond each end of 0 to 100.
		/// </summary>
		public const double DEFAULT_Y_AXIS_HIGH = 110d;

		public const double DEFAULT_Y_AXIS_LOW  = -10d;


		/// <summary>
		/// Ignored by XML, so a tab read from XML has TabId 0, and only code in this assembly can
		/// set it.
		/// </summary>
		[BsonId, XmlIgnore]
		public int TabId { get; internal set; }

		[BsonField( "name" )]
		[XmlElement( ElementName = "TabName" )]
		public string TabName { get; set; }

		/// <summary>
		/// XmlSerializer writes the category by member name, so renaming an enum member also stops
		/// older XML files from loading.
		/// </summary>
		[BsonField( "category" )]
		[XmlElement( ElementName = "TabCategory" )]
		public TabCategory Category { get; set; }

		[BsonField( "multi_source" )]
		[XmlElement( ElementName = "MultiSourceEnabled" )]
		public bool IsMultiSourceEnabled { get; set; }

		[BsonField( "y_low" )]
		[XmlElement( ElementName = "YAxisLow" )]
		public double YAxisLow { get; set; } = DEFAULT_Y_AXIS_LOW;

		[BsonField( "y_high" )]
		[XmlElement( ElementName = "YAxisHigh" )]
		public double YAxisHigh { get; set; } = DEFAULT_Y_AXIS_HIGH;


		/// <summary>
		/// Writes a header line, then one line per field with a trailing space, then a closing " }"
		/// line.
		/// </summary>
		public override string ToString() {

			var info = new StringBuilder();
			info.Append( nameof(TrendTabInfo) ).AppendLine( " {" );
			info.Append( nameof(TabId) ).Append( "=" ).Append( TabId ).AppendLine( " " );
			info.Append( nameof(TabName) ).Append( "=" ).Append( TabName ).AppendLine( " " );
			info.Append( nameof(Category) ).Append( "=" ).Append( Category ).AppendLine( " " );
			info.Append( nameof(IsMultiSourceEnabled) ).Append( "=" ).Append( IsMultiSourceEnabled ).AppendLine( " " );
			info.Append( nameof(YAxisLow) ).Append( "=" ).Append( YAxisLow ).AppendLine( " " );
			info.Append( nameof(YAxisHigh) ).Append( "=" ).Append( YAxisHigh ).AppendLine( " " ).AppendLine( " }" );

			return info.ToString();
		}
	}
}
