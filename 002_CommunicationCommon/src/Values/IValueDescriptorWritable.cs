using System.Collections.Generic;
using Communication.Common.Api.Requests;
using Communication.Common.Data.Text;
using Communication.Common.Data;

namespace Communication.Common.Values
{
	public interface IValueDescriptorWritable
	{
		string Name { get; set; }
		internal ConfigurationInfo ConfigurationInfo { get; set; }
		/// <summary>The measurement unit's id used n the value.</summary>
		int UnitId { get; set; }
		/// <summary>
		/// Holds the same text id that IValueDescriptor exposes as UnitTextId.
		/// </summary>
		ITextId Unit { get; set; }
		/// <summary>Flag if the value can be overriden by a user.</summary>
		bool IsOverridable { get; set; }
		/// <summary>Value category defining the value.</summary>
		ValueCategory ValueCategory { get; set; }
		/// <summary>The Id referencing the caption text of the value.</summary>
		ITextId CaptionTextId { get; set; }
		/// <summary>The Id referencing the full qualified value.</summary>
		ITextId FullQualifiedCaptionTextId { get; set; }
		/// <summary>The Id referencing the info text of the value.</summary>
		ITextId InfoTextId { get; set; }
		/// <summary>
		/// Assigning null is allowed; the reader then reports an empty list.
		/// </summary>
		IReadOnlyList<string> ReferencedValueIds { get; set; }
		Permission ReadPermission { get; set; }
		Permission WritePermission { get; set; }
		TrendScaleInfo DefaultTrendScaleInfo { get; set; }
	}
}
