using System.Collections.Generic;
using Communication.Common.Values;
using Communication.Common.Data.Text;
using Communication.Common.Api.Requests;

namespace Communication.Common.Values
{
	public interface IValueDescriptor
	{
		/// <summary>The identifier of the value.</summary>
		string Id { get; }

		/// <summary>Display name of the value.</summary>
		string Name { get; }


		/// <summary>The configuration infrmation constituting whether the value is configurable.</summary>
		internal ConfigurationInfo ConfigurationInfo { get; }

		/// <summary>Flag if the value has a minimum, either static or referenced.</summary>
		bool HasMinValue { get; }

		/// <summary>Flag if the value's minimum is a static value.</summary>
		bool HasStaticMinValue { get; }

		/// <summary>Flag if the value's minimum is a referenced value.</summary>
		bool HasReferencedMinValue { get; }

		/// <summary>Flag if the value has a maximum, either static or referenced.</summary>
		bool HasMaxValue { get; }

		/// <summary>Flag if the value's maximum is a static value.</summary>
		bool HasStaticMaxValue { get; }

		/// <summary>Flag if the value's maximum is a referenced value.</summary>
		bool HasReferencedMaxValue { get; }

		/// <summary>Flag if the value has a default value or not.</summary>
		bool HasDefaultValue { get; }



		ITextId UnitTextId { get; }

		/// <summary>The measurement unit's id used n the value.</summary>
		int UnitId { get; }

		/// <summary>Flag if the value can be overriden by a user.</summary>
		bool IsOverridable { get; }

		/// <summary>Value category defining the value.</summary>
		ValueCategory ValueCategory { get; }

		/// <summary>The Id referencing the caption text of the value.</summary>
		ITextId CaptionTextId { get; }

		/// <summary>The Id referencing the full qualified value.</summary>
		ITextId FullQualifiedCaptionTextId { get; }
		/// <summary>The Id referencing the info text of the value.</summary>
		ITextId InfoTextId { get; }

		Permission ReadPermission { get; }
		Permission WritePermission { get; }



		/// <summary>The descriptor type of the implementing value.</summary>
		DescriptorType DescriptorType { get; }

		/// <summary>List of Ids referencing values used by this value.</summary>
		IReadOnlyList<string> ReferencedValueIds { get; }



		/// <summary>Gives the referenced ids for minimum and maximum value.</summary>
		/// <param name="minId">The Id of the referenced minimum value.</param>
		/// <param name="maxId">The Id of the referenced maximum value.</param>
		void GetReferencedMinMaxValueIds(out string minId, out string maxId);

		/// <summary>
		/// Collects the own id first, then the referenced min and max ids, then the other
		/// referenced ids, giving every id this value depends on. Duplicates are not removed.
		/// </summary>
		public IReadOnlyList<string> GetAllValueIds()
		{
			List<string> ids = new(3)
			{
				Id
			};

			// Skipping this saves the call when both limits are static or missing.
			if(HasReferencedMinValue || HasReferencedMaxValue)
			{
				GetReferencedMinMaxValueIds(out string minId, out string maxId);
				if(minId != null)
					ids.Add(minId);
				if(maxId != null)
					ids.Add(maxId);
			}

			ids.AddRange(ReferencedValueIds);

			return ids;
		}

		TrendScaleInfo DefaultTrendScaleInfo { get; }
	}
}
