/*
 * Holds the saved settings of one plotted trend line, identified by a source ID and a value ID.
 * Attributes map each setting to a LiteDB document field and to an XML element or attribute. The
 * color is kept as a WPF Color and is exposed to both serializers as a hex string that is
 * converted on every read and write. Apply copies display settings between entries whose IDs
 * match, and Clone makes a full copy. Equality compares all settings but hashes only the two IDs.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;

using JetBrains.Annotations;

using LiteDB;

using Visualization.App.Utils;


namespace Visualization.App.Model.TrendSystem.Config.Tabs {

	[XmlRoot( ElementName = "Trendline" )]
	/// <summary>The configuration class that holds the persisted settings for a trend line</summary>
	public class TrendLineConfiguration : ICloneable, IEquatable<TrendLineConfiguration> {

		/// <summary>The default enabled state.</summary>
		public const bool DEFAULT_IS_ENABLED = true;

		/// <summary>The default selection state.</summary>
		public const bool DEFAULT_IS_SELECTED = false;

		/// <summary>The default value offset.</summary>
		public const double DEFAULT_OFFSET = 0;

		/// <summary>The default value at 100 percent.</summary>
		public const double DEFAULT_VALUE_AT_100_PERCENT = 100;

		/// <summary>The default value at 0 percent.</summary>
		public const double DEFAULT_VALUE_AT_0_PERCENT = 0;

		/// <summary>The default line thickness.</summary>
		public const double DEFAULT_LINE_THICKNESS = 1;

		/// <summary>The default axis visibility.</summary>
		public const bool DEFAULT_IS_AXIS_VISIBLE = false;


		// Default constructor for LiteDB and XML serializer
		public TrendLineConfiguration() { }

		/// <summary>
		/// Assigning LineColorHex here parses the string into LineColor, so the color passed in
		/// replaces the black default.
		/// </summary>
		public TrendLineConfiguration([NotNull] string valueId, [NotNull] string sourceId, [NotNull] string colorHex) {
			ValueId       = valueId;
			SourceId      = sourceId;
			LineColorHex = colorHex;
		}


		/// <summary>
		/// DatabaseId and SortingIndex are ignored by XML, so XML files keep neither, and a line
		/// read from XML has both at 0.
		/// </summary>
		[BsonId, XmlIgnore]
		/// <summary>The database id</summary>
		public long DatabaseId { get; set; }

		[BsonField("idx"), XmlIgnore]
		/// <summary>Sorting index of the line</summary>
		public int                 SortingIndex { get; set; }

		[BsonField( "val_id" )]
		[XmlAttribute( AttributeName = "ID" )]
		/// <summary>The ID of the value of the associated source containing it</summary>
		public string ValueId { get; set; }

		[BsonField( "src_id" )]
		[XmlAttribute( AttributeName = "Source" )]
		/// <summary>The source ID</summary>
		public string SourceId { get; set; }

		/// <summary>
		/// For each property with a DefaultValue, XmlSerializer leaves the element out when the
		/// value equals that default, and a missing element leaves the initializer's value in
		/// place. The initializer and the DefaultValue must therefore stay equal, or a default
		/// value would read back differently.
		/// </summary>
		[BsonField("enabled")]
		[XmlElement( ElementName = "Enabled" )]
		[DefaultValue( DEFAULT_IS_ENABLED )]
		/// <summary>Flag for whether the line is visible in the UI</summary>
		public bool IsEnabled { get; set; } = DEFAULT_IS_ENABLED;

		[BsonField("selected")]
		[XmlElement( ElementName = "Selected" )]
		[DefaultValue( DEFAULT_IS_SELECTED )]
		/// <summary>Determines whether the line is shown in the plot</summary>
		public bool IsSelected { get; set; }

		[BsonField("offset")]
		[XmlElement( ElementName = "Offset" )]
		[DefaultValue( DEFAULT_OFFSET )]
		/// <summary>value offset used when plotting</summary>
		public double Offset { get; set; } = DEFAULT_OFFSET;

		[BsonField("val_100")]
		[XmlElement( ElementName = "Pct100" )]
		[DefaultValue( DEFAULT_VALUE_AT_100_PERCENT )]
		/// <summary>The value that is 100 Percent of the Y-axis</summary>
		public double ValueAt100 { get; set; } = DEFAULT_VALUE_AT_100_PERCENT;

		[BsonField("val_0")]
		[DefaultValue( DEFAULT_VALUE_AT_0_PERCENT )]
		[XmlElement( ElementName = "Pct0" )]
		/// <summary>The value that is 0 (zero) Percent of the Y-axis</summary>
		public double ValueAt0 { get; set; } = DEFAULT_VALUE_AT_0_PERCENT;

		/// <summary>
		/// Every read converts LineColor again, so the hex string holds no state of its own, and
		/// both LiteDB and XML persist the color only through this property.
		/// </summary>
		[BsonField("color")]
		[XmlElement( ElementName = "Color" )]
		/// <summary>The line color HTML hex string</summary>
		public string LineColorHex {
			get => ColorConversion.ToHexString( LineColor );
			set => LineColor = ColorConversion.SWMColorFromHtml( value );
		}

		/// <summary>
		/// Defaults to fully opaque black (alpha 0xFF, all channels 0).
		/// </summary>
		[BsonIgnore, XmlIgnore]
		/// <summary>The line color (not serialized!)</summary>
		public System.Windows.Media.Color LineColor { get; set; } =
			System.Windows.Media.Color.FromArgb( 0xFF, 0x00, 0x00, 0x00 );

		[BsonField("thickness")]
		[XmlElement( ElementName = "Thickness" )]
		[DefaultValue( DEFAULT_LINE_THICKNESS )]
		/// <summary>The line thickness.</summary>
		public double LineThickness { get; set; } = DEFAULT_LINE_THICKNESS;

		/// <summary>
		/// Joins the IDs with a colon: SourceId "S1" and ValueId "temp" give "S1:temp", and a null
		/// ID adds an empty part.
		/// </summary>
		[BsonIgnore, XmlIgnore]
		/// <summary>Gets the combined id.</summary>
		public string CombinedId => SourceId + ":" + ValueId;

		[BsonField("axis")]
		[DefaultValue( DEFAULT_IS_AXIS_VISIBLE )]
		[XmlElement( ElementName = "AxisVisible" )]
		/// <summary>Gets a value indicating whether the axis is visible.</summary>
		public bool IsAxisVisible { get; set; }

		/// <summary>
		/// Compares ordinally, so case matters. The IDs of this instance are dereferenced, so its
		/// ValueId must be set, and its SourceId too unless that check is skipped. An ID on the
		/// other object may be null, and then the result is false.
		/// </summary>
		[MethodImpl( MethodImplOptions.AggressiveInlining )]
		/// <summary>API for whether another object with the same IDs as this trend line is equivalent w.r.t. IDs </summary>
		public bool EqualsIds(
			[CanBeNull] TrendLineConfiguration other,
			                  bool             doSkipSourceIdCheck = false
		) {
			if ( other == null ) return false;

			// Matching by value ID alone lets settings saved for one source be found for a line of
			// another source.
			if ( doSkipSourceIdCheck ) return ValueId.Equals( other.ValueId, StringComparison.Ordinal );

			return ValueId.Equals( other.ValueId,   StringComparison.Ordinal )
				&& SourceId.Equals( other.SourceId, StringComparison.Ordinal );
		}


		/// <summary>
		/// Copies the display and scaling settings from configuration into this line and never
		/// changes this line's IDs or DatabaseId. The ID check runs on configuration, so its
		/// ValueId, and its SourceId unless skipped, must be set.
		/// </summary>
		public void Apply(
			[NotNull] TrendLineConfiguration configuration,
			                                 bool             doSkipSourceIdCheck = false,
			                                 bool             fullApply = false
		) {
			if ( configuration == null ) throw new ArgumentNullException( nameof(configuration) );

			if ( !configuration.EqualsIds( this, doSkipSourceIdCheck ) )
				throw new ArgumentException( "IDs do not match for TrendLineConfiguration!" );

			IsEnabled     = configuration.IsEnabled;
			IsSelected    = configuration.IsSelected;
			// The color is copied as a Color value, not through the hex string, so no conversion
			// takes place.
			LineColor     = configuration.LineColor;
			LineThickness = configuration.LineThickness;
			Offset        = configuration.Offset;
			IsAxisVisible = configuration.IsAxisVisible;
			ValueAt0      = configuration.ValueAt0;
			ValueAt100    = configuration.ValueAt100;

			// Only apply on new user-created entries because this would override persisted sorting indices
			if ( fullApply ) SortingIndex = configuration.SortingIndex;
		}

		/// <summary>
		/// Produces text such as TrendLineConfiguration {(S1:temp) IsSelected=False}; the doubled
		/// braces print as single ones.
		/// </summary>
		public override string ToString() {
			return $"{nameof(TrendLineConfiguration)} {{({CombinedId}) IsSelected={IsSelected}}}";
		}


		object ICloneable.Clone() {
			return Clone();
		}

		/// <summary>
		/// The constructor sets the color from the hex string, and the initializer then assigns
		/// LineColor directly, so the copy gets the exact color even if the hex form loses detail.
		/// DatabaseId and SortingIndex are copied too, so the clone carries the same database id.
		/// </summary>
		public TrendLineConfiguration Clone() {
			return new TrendLineConfiguration( ValueId, SourceId, LineColorHex ) {
				IsEnabled     = IsEnabled,
				IsSelected    = IsSelected,
				LineColor     = LineColor,
				LineThickness = LineThickness,
				Offset        = Offset,
				IsAxisVisible = IsAxisVisible,
				ValueAt0      = ValueAt0,
				ValueAt100    = ValueAt100,
				DatabaseId    = DatabaseId,
				SortingIndex  = SortingIndex
			};
		}


		#region Equality members

		/// <summary>
		/// Compares every persisted setting except DatabaseId, so two records with different
		/// database ids but identical settings are equal.
		/// </summary>
		public bool Equals(TrendLineConfiguration other) {
			if ( ReferenceEquals( other, null ) ) return false;
			if ( ReferenceEquals( this,  other ) ) return true;

			return ValueId == other.ValueId
				&& SourceId == other.SourceId
				&& IsEnabled == other.IsEnabled
				&& IsSelected == other.IsSelected
				&& Offset.Equals( other.Offset )
				&& LineThickness.Equals( other.LineThickness )
				&& LineColor.Equals( other.LineColor )
				&& IsAxisVisible == other.IsAxisVisible
				&& ValueAt0.Equals( other.ValueAt0 )
				&& ValueAt100.Equals( other.ValueAt100 )
				&& SortingIndex == other.SortingIndex;
		}

		public override bool Equals(object obj) {
			if ( ReferenceEquals( null, obj ) ) return false;
			if ( ReferenceEquals( this, obj ) ) return true;
			// Requires the exact same runtime type, so an instance of a derived type never equals
			// a base instance through this overload.
			if ( obj.GetType() != GetType() ) return false;

			return Equals( (TrendLineConfiguration)obj );
		}

		/// <summary>
		/// Hashes only the two IDs, which is consistent with Equals because equal objects share
		/// their IDs. Changing ValueId or SourceId while the object is in a hash set or used as a
		/// dictionary key changes its hash.
		/// </summary>
		public override int GetHashCode() {
			HashCode hash = new HashCode();
			hash.Add( ValueId );
			hash.Add( SourceId );
			return hash.ToHashCode();
		}

		/// <summary>
		/// The two-argument Equals here is object.Equals. It returns true for two nulls and false
		/// for one null, and otherwise calls the Equals(object) override.
		/// </summary>
		public static bool operator ==(TrendLineConfiguration left, TrendLineConfiguration right) {
			return Equals( left, right );
		}

		public static bool operator !=(TrendLineConfiguration left, TrendLineConfiguration right) {
			return !Equals( left, right );
		}

		#endregion

	}
}
