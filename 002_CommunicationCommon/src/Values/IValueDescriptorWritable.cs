using System.Collections.Generic;
using Communication.Common.Api.Requests;
using Communication.Common.Data.Text;
using Communication.Common.Data;

namespace Communication.Common.Values
{
	/// <summary>
	/// Adds setters to IValueDescriptor; most are internal, so only this assembly can fill a
	/// descriptor.
	/// </summary>
	internal interface IValueDescriptorWritable : IValueDescriptor
	{
		/// <summary>The only setter here that is not internal.</summary>
		string Name { get; set; }
		internal ConfigurationInfo ConfigurationInfo { get; set; }
		/// <summary>The measurement unit's id used n the value.</summary>
		int UnitId { get; internal set; }
		/// <summary>
		/// Holds the same text id that IValueDescriptor exposes as UnitTextId.
		/// </summary>
		ITextId Unit { get; internal set; }
		/// <summary>Flag if the value can be overriden by a user.</summary>
		bool IsOverridable { get; internal set; }
		/// <summary>Value category defining the value.</summary>
		ValueCategory ValueCategory { get; internal set; }
		/// <summary>The Id referencing the caption text of the value.</summary>
		ITextId CaptionTextId { get; internal set; }
		/// <summary>The Id referencing the full qualified value.</summary>
		ITextId FullQualifiedCaptionTextId { get; internal set; }
		/// <summary>The Id referencing the info text of the value.</summary>
		ITextId InfoTextId { get; internal set; }
		/// <summary>
		/// Assigning null is allowed; the reader then reports an empty list.
		/// </summary>
		IReadOnlyList<string> ReferencedValueIds { get; internal set; }
		Permission ReadPermission { get; internal set; }
		Permission WritePermission { get; internal set; }
		TrendScaleInfo DefaultTrendScaleInfo { get; internal set; }
	}
}
