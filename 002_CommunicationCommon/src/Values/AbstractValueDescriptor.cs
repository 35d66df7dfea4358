using Communication.Common.Values;
using Communication.Common.Data;
using Communication.Common.Data.Text;
using System;
using System.Collections.Generic;

using Communication.Common.Api.Requests;


namespace Communication.Common.Values
{
	[Serializable]
	public abstract class AbstractValueDescriptor<T> : IValueDescriptor, IValueDescriptorWritable
	{
		/// <summary>
		/// A static field is never part of instance serialization anyway; the shared empty list is
		/// returned whenever no referenced ids were assigned.
		/// </summary>
		[NonSerialized]
		private static readonly IReadOnlyList<string> EMPTY_REFERENCED_IDS = new List<string>(0);

		/// <summary>
		/// Stays null until assigned through the writable interface; readers should use
		/// ReferencedValueIds, which maps null to an empty list.
		/// </summary>
		protected IReadOnlyList<string> ReferencedIds;

		private ConfigurationInfo _ConfigurationInfo;
		private readonly T _DefaultValue;
		private ITextId _BackingFieldFullQualifiedCaptionTextId;

		public string Id { get; }

		public string Name { get; private set; }
		string IValueDescriptorWritable.Name { get => Name; set => Name = value; }

		ConfigurationInfo IValueDescriptor.ConfigurationInfo => _ConfigurationInfo;
		ConfigurationInfo IValueDescriptorWritable.ConfigurationInfo { get => _ConfigurationInfo; set => _ConfigurationInfo = value; }

		public bool HasMinValue => this.MinValue != null;
		/// <summary>
		/// A limit is either a static value (left) or the id of another value supplying it (right);
		/// a null limit means there is no bound.
		/// </summary>
		public bool HasStaticMinValue => this.MinValue != null && this.MinValue.IsLeft();
		public bool HasReferencedMinValue => this.MinValue != null && this.MinValue.IsRight();

		public Variant<T, string> MinValue { get; internal set; }

		public bool HasMaxValue => this.MaxValue != null;
		public Variant<T, string> MaxValue { get; internal set; }
		public bool HasStaticMaxValue => this.MaxValue != null && this.MaxValue.IsLeft();
		public bool HasReferencedMaxValue => this.MaxValue != null && this.MaxValue.IsRight();


		/// <summary>
		/// For a value-type T, default(T) is never null, so this is always true even when no
		/// default was passed in.
		/// </summary>
		public bool HasDefaultValue => this.DefaultValue != null;
		public T DefaultValue => _DefaultValue;

		public ITextId UnitTextId { get; private set; }
		ITextId IValueDescriptorWritable.Unit { get => UnitTextId; set => UnitTextId = value; }

		public int UnitId { get; private set; }
		int IValueDescriptorWritable.UnitId { get => UnitId; set => UnitId = value; }


		public bool IsOverridable { get; private set; }
		bool IValueDescriptorWritable.IsOverridable { get => IsOverridable; set => IsOverridable = value; }




		public ValueCategory ValueCategory { get; private set; }
		ValueCategory IValueDescriptorWritable.ValueCategory { get => this.ValueCategory; set => this.ValueCategory = value; }

		public ITextId CaptionTextId { get; private set; }
		ITextId IValueDescriptorWritable.CaptionTextId { get => CaptionTextId; set => CaptionTextId = value; }

		public ITextId FullQualifiedCaptionTextId
		{
			// Falls back to the plain caption when no fully qualified caption was set; assigning
			// null restores that fallback.
			get => _BackingFieldFullQualifiedCaptionTextId ?? CaptionTextId;
			set => _BackingFieldFullQualifiedCaptionTextId = value;
		}

		ITextId IValueDescriptorWritable.FullQualifiedCaptionTextId
		{
			get => _BackingFieldFullQualifiedCaptionTextId ?? CaptionTextId;
			set => _BackingFieldFullQualifiedCaptionTextId = value;
		}

		public ITextId InfoTextId { get; private set; }
		ITextId IValueDescriptorWritable.InfoTextId { get => InfoTextId; set => InfoTextId = value; }

		public Permission ReadPermission { get; private set; }
		Permission IValueDescriptorWritable.ReadPermission { get => ReadPermission; set => ReadPermission = value; }

		/// <summary>
		/// Writing is denied unless a write permission is set explicitly, while reading keeps the
		/// enum's default member.
		/// </summary>
		public Permission WritePermission { get; private set; } = Permission.Nobody;
		Permission IValueDescriptorWritable.WritePermission { get => WritePermission; set => WritePermission = value; }

		public IReadOnlyList<string> ReferencedValueIds
		{
			get => this.ReferencedIds ?? EMPTY_REFERENCED_IDS;
			private set => this.ReferencedIds = value;
		}

		IReadOnlyList<string> IValueDescriptorWritable.ReferencedValueIds { get => this.ReferencedValueIds; set => this.ReferencedValueIds = value; }


		public TrendScaleInfo DefaultTrendScaleInfo { get; private set; }
		TrendScaleInfo IValueDescriptorWritable.DefaultTrendScaleInfo { get => DefaultTrendScaleInfo; set => DefaultTrendScaleInfo = value; }



		public abstract DescriptorType DescriptorType { get; }

		/// <summary>
		/// Constructors without limits leave MinValue and MaxValue null, so the Has*Value flags
		/// report no bound.
		/// </summary>
		protected AbstractValueDescriptor(string id)
		{
			this.Id = id;
			_DefaultValue = default;
		}

		protected AbstractValueDescriptor(string id, T defaultValue)
		{
			this.Id = id;
			_DefaultValue = defaultValue;
		}

		protected AbstractValueDescriptor(string id, T minValue, T maxValue)
		{
			Id = id;
			this.MaxValue = new Variant<T, string>(maxValue);
			this.MinValue = new Variant<T, string>(minValue);
			_DefaultValue = default;
		}

		protected AbstractValueDescriptor(string id, T minValue, T maxValue, T defaultValue)
		{
			Id = id;
			this.MaxValue = new Variant<T, string>(maxValue);
			this.MinValue = new Variant<T, string>(minValue);
			_DefaultValue = defaultValue;
		}

		/// <summary>
		/// Ids passed here name other values whose current readings serve as the limits at runtime.
		/// </summary>
		protected AbstractValueDescriptor(string id, string minValueId, string maxValueId, T defaultValue)
		{
			Id = id;
			this.MinValue = new Variant<T, string>(minValueId);
			this.MaxValue = new Variant<T, string>(maxValueId);
			_DefaultValue = defaultValue;
		}

		protected AbstractValueDescriptor(string id, T minValue, string maxValueId, T defaultValue)
		{
			Id = id;
			this.MinValue = new Variant<T, string>(minValue);
			this.MaxValue = new Variant<T, string>(maxValueId);
			_DefaultValue = defaultValue;
		}

		protected AbstractValueDescriptor(string id, string minValueId, T maxValue, T defaultValue)
		{
			Id = id;
			this.MinValue = new Variant<T, string>(minValueId);
			this.MaxValue = new Variant<T, string>(maxValue);
			_DefaultValue = defaultValue;
		}

		/// <summary>
		/// Either out parameter is null when that limit is missing or static, so callers must check
		/// each one separately.
		/// </summary>
		public void GetReferencedMinMaxValueIds(out string minId, out string maxId)
		{
			if(HasReferencedMinValue)
				MinValue.Get(out minId);
			else
				minId = null;
			if(HasReferencedMaxValue)
				MaxValue.Get(out maxId);
			else
				maxId = null;
		}

		public override string ToString() =>
				$"[{GetType().Name}]";

	}
}
