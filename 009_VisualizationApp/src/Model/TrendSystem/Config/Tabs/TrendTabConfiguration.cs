/*
 * Extends the basic tab info with the list of line settings, written to XML as a Trendlines array
 * of Trendline items, so that settings saved by older versions can be read. It can be built from a
 * plain TrendTabInfo during migration and deep-copied with Clone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

using JetBrains.Annotations;

using LiteDB;


namespace Visualization.App.Model.TrendSystem.Config.Tabs {

	[XmlRoot( ElementName = XML_ELEMENT_NAME )]
	/// <summary>Older variant of the tab config for backward compatibility for settings from older versions</summary>
	public class TrendTabConfiguration : TrendTabInfo, ICloneable {

		/// <summary>The XML root element name.</summary>
		public new const string XML_ELEMENT_NAME = "TrendTabConfiguration";

		[XmlArray( ElementName = "Trendlines" )]
		[XmlArrayItem( ElementName = "Trendline" )]
		/// <summary>The configuration settings for the trendlines</summary>
		public List<TrendLineConfiguration> LineConfigurations { get; set; } = new List<TrendLineConfiguration>();


		public TrendTabConfiguration() { }

		/// <summary>Only for backwards migration</summary>
		/// <param name="baseObj"></param>
		public TrendTabConfiguration( [CanBeNull] TrendTabInfo baseObj ) {
			// A null base leaves every default in place, including the Y-axis defaults and an
			// empty line list.
			if ( baseObj == null ) return;

			TabId                 = baseObj.TabId;
			TabName               = baseObj.TabName;
			Category              = baseObj.Category;
			IsMultiSourceEnabled  = baseObj.IsMultiSourceEnabled;
			YAxisHigh             = baseObj.YAxisHigh;
			YAxisLow              = baseObj.YAxisLow;
		}


		public object Clone() {

			// Each line is cloned on its own, so editing the copy's lines leaves the original's
			// untouched.
			List<TrendLineConfiguration> lines = LineConfigurations.Select( x => x.Clone() ).ToList();

			return new TrendTabConfiguration {
				TabId                 = TabId,
				Category              = Category,
				IsMultiSourceEnabled  = IsMultiSourceEnabled,
				TabName               = TabName,
				YAxisLow              = YAxisLow,
				YAxisHigh             = YAxisHigh,
				LineConfigurations    = lines
			};
		}
	}
}
